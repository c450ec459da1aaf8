/*
 * Two helpers for a creature's BepInEx config. BeginBinding returns a ConfigPersistence that turns
 * off SaveOnConfigSet, so binding entries does not write the file after each set. Disposing it
 * turns autosave on, saves once and logs the outcome. ConfigSectionNameMigration works on the file
 * on disk: it rewrites numbered section headers to plain names after copying a backup, reloads the
 * ConfigFile, and restores from the backup if a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

/// <summary>
/// Owns config persistence for a creature. Autosave is held off while entries are bound,
/// then switched on and the file saved once.
/// </summary>
internal sealed class ConfigPersistence : IDisposable
{
    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private readonly string _creatureName;
    /// <summary>
    /// Recorded before anything saves, so the "Created config" message fires only when the file did
    /// not exist when binding began.
    /// </summary>
    private readonly bool _configExisted;
    private readonly bool _autosaveWasEnabled;
    private bool _disposed;

    private ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName)
    {
        // A null config throws. A null log is tolerated, because every log call uses ?.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log;
        _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        _configExisted = File.Exists(config.ConfigFilePath);
        _autosaveWasEnabled = config.SaveOnConfigSet;
        // Suppresses a file write on every entry set while binding is in progress.
        config.SaveOnConfigSet = false;
    }

    internal static ConfigPersistence BeginBinding(ConfigFile config, ManualLogSource log, string creatureName)
        => new(config, log, creatureName);

    public void Dispose()
    {
        // Repeated disposal is a no-op, so the file is saved at most once per instance.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Autosave ends up on regardless of its earlier state, with a warning when it had been
        // off.
        _config.SaveOnConfigSet = true;
        if (!_autosaveWasEnabled)
        {
            _log?.LogWarning(
                $"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");
        }

        // A failed save is logged as an error and skips the creation message.
        try
        {
            _config.Save();
        }
        catch (Exception exception)
        {
            _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {exception.Message}");
            return;
        }

        if (!_configExisted)
        {
            _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
        }
    }
}

/// <summary>
/// Removes the numeric prefixes from older config section names.
/// Only ordinary section header lines are changed; entry keys, comments, and values
/// are never changed.
/// </summary>
internal static class ConfigSectionNameMigration
{
    /// <summary>
    /// Ordinal, exact-match keys. Shared numbers such as "30 -" or "60 -" map to different plain
    /// names.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SectionNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["00 - General"] = "General",
            ["10 - Spawning"] = "Spawning",
            ["20 - Core Stats"] = "Core Stats",
            ["20 - Video"] = "Video",
            ["30 - Detection"] = "Detection",
            ["30 - Encounter Pacing"] = "Encounter Pacing",
            ["30 - Encounter Rules"] = "Encounter Rules",
            ["40 - Movement"] = "Movement",
            ["50 - Combat"] = "Combat",
            ["60 - Abilities"] = "Abilities",
            ["60 - Presentation"] = "Presentation",
            ["60 - Audio"] = "Audio",
            ["70 - Audio and Presentation"] = "Audio and Presentation",
            ["99 - Diagnostics"] = "Diagnostics"
        };

    /// <summary>
    /// Matches a whole line holding only one of the known keys in brackets, with optional spaces or
    /// tabs around it. The optional \r is captured because Multiline $ matches before \n, which
    /// keeps CRLF endings intact. The keys are inserted into the pattern as written.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumberedSectionHeader = new(
        @"^(?<leading>[ \t]*)\[(?<section>" + string.Join("|", SectionNames.Keys) + @")\](?<trailing>[ \t]*)(?<carriage>\r?)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.Multiline |
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns true only when the file was actually rewritten and reloaded.
    /// </summary>
    internal static bool TryMigrate(ConfigFile config, ManualLogSource log, string creatureName)
    {
        string path = config.ConfigFilePath;
        if (!File.Exists(path))
        {
            return false;
        }

        string backupPath = null;
        try
        {
            string currentText = File.ReadAllText(path);
            string renamedText = RenameSectionHeaders(currentText, out int count);
            // With no match, neither a backup nor a rewrite is made.
            if (count == 0)
            {
                return false;
            }

            backupPath = GetBackupPath(path);
            // overwrite:false, together with the unique name from GetBackupPath, preserves any
            // earlier backups.
            File.Copy(path, backupPath, overwrite: false);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, renamedText, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Reload from disk so this session uses the same plain section names as later
            // sessions.
            config.Reload();
            log?.LogInfo(
                $"[{creatureName}] Removed numeric prefixes from {count.ToString(CultureInfo.InvariantCulture)} config section header(s). " +
                $"The previous config is backed up at '{backupPath}'.");
            return true;
        }
        catch (Exception exception)
        {
            // This message applies when the failure happened before a backup existed, so the file
            // was never touched.
            string restoreMessage = "The original config was not modified.";
            if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
            {
                try
                {
                    File.Copy(backupPath, path, overwrite: true);
                    config.Reload();
                    restoreMessage = "The original config was restored from its backup.";
                }
                catch (Exception restoreException)
                {
                    restoreMessage =
                        $"Automatic restore also failed ({restoreException.Message}). Restore '{backupPath}' manually before editing the config.";
                }
            }

            log?.LogWarning(
                $"[{creatureName}] Could not remove numeric config section prefixes: {exception.Message} {restoreMessage}");
            return false;
        }
    }

    /// <summary>
    /// Pure text transform. Example: "  [40 - Movement]  \r" becomes "  [Movement]  \r" and counts
    /// 1. A line already reading "[Movement]", or a header followed by other text, does not match
    /// and is left alone.
    /// </summary>
    internal static string RenameSectionHeaders(string text, out int replacementCount)
    {
        int count = 0;
        string renamed = NumberedSectionHeader.Replace(text, match =>
        {
            string currentName = match.Groups["section"].Value;
            if (!SectionNames.TryGetValue(currentName, out string plainName))
            {
                return match.Value;
            }

            count++;
            return match.Groups["leading"].Value + "[" + plainName + "]" +
                   match.Groups["trailing"].Value + match.Groups["carriage"].Value;
        });

        replacementCount = count;
        return renamed;
    }

    /// <summary>
    /// Example: if "x.cfg.pre-section-names.bak" exists, the method tries
    /// "x.cfg.pre-section-names.1.bak", then ".2.bak", and so on until the name is free.
    /// </summary>
    private static string GetBackupPath(string configPath)
    {
        string candidate = configPath + ".pre-section-names.bak";
        for (int suffix = 1; File.Exists(candidate); suffix++)
        {
            candidate = configPath + ".pre-section-names." +
                        suffix.ToString(CultureInfo.InvariantCulture) + ".bak";
        }

        return candidate;
    }
}
