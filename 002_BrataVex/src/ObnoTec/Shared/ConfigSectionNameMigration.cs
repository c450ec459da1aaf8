/*
 * Rewrites the numbered section headers of an existing config file to their unnumbered names, then
 * reloads the ConfigFile so its entries read the renamed sections. TryMigrate reads the whole file
 * and passes the text to RenameSectionHeaders. Only when at least one header changed does it copy
 * the file to an unused backup path from GetBackupPath, write the new text and reload. If a step
 * throws after the backup exists, the backup is copied back and reloaded. Failures are logged and
 * reported as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

/// <summary>
/// Migrates one mod's old numbered config section headers to plain names. The previous
/// file is backed up first and the config is reloaded after the rename; on failure the
/// backup is restored.
/// </summary>
internal static class ConfigSectionNameMigration
{
    /// <summary>
    /// Keys are matched exactly with ordinal comparison and are also joined, unescaped, into the
    /// header pattern below. Adding a pair here is therefore enough to have it matched, as long as
    /// the key holds no regex metacharacters, as none of the current ones do.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> SectionNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "00 - General", "General" },
        { "10 - Spawning", "Spawning" },
        { "20 - Core Stats", "Core Stats" },
        { "20 - Video", "Video" },
        { "30 - Detection", "Detection" },
        { "30 - Encounter Pacing", "Encounter Pacing" },
        { "30 - Encounter Rules", "Encounter Rules" },
        { "40 - Movement", "Movement" },
        { "50 - Combat", "Combat" },
        { "60 - Abilities", "Abilities" },
        { "60 - Presentation", "Presentation" },
        { "60 - Audio", "Audio" },
        { "70 - Audio and Presentation", "Audio and Presentation" },
        { "99 - Diagnostics", "Diagnostics" },
    };
    /// <summary>
    /// Multiline makes ^ and $ match at every line, but $ stops before \n only, so an optional \r
    /// is captured to keep CRLF endings. For example "  [10 - Spawning]\r" becomes "
    /// [Spawning]\r". A line with any other text around the brackets does not match.
    /// </summary>
    static readonly Regex NumberedSectionHeader = new(
        @"^(?<leading>[ \t]*)\[(?<section>" + string.Join("|", SectionNames.Keys) + @")\](?<trailing>[ \t]*)(?<carriage>\r?)$",
        RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.Compiled);

    internal static bool TryMigrate(ConfigFile config, ManualLogSource log, string creatureName)
    {
        string configPath = config.ConfigFilePath;
        // With no file on disk there is nothing to rename; Bind will create the file later with
        // the plain names.
        if (!File.Exists(configPath))
            return false;

        // Stays null until a backup name is chosen; the catch block uses it to decide whether a
        // restore is possible.
        string backupPath = null;
        try
        {
            string original = File.ReadAllText(configPath);
            string migrated = RenameSectionHeaders(original, out int replacementCount);
            // Nothing matched: the file is left untouched and no backup is made.
            if (replacementCount == 0)
                return false;

            backupPath = GetBackupPath(configPath);
            // Overwrite is off because GetBackupPath already picked a name no file uses, so
            // earlier backups survive.
            File.Copy(configPath, backupPath, overwrite: false);
            File.WriteAllText(configPath, migrated, new UTF8Encoding(false));
            // Reloading makes the in-memory entries read values from the renamed sections instead
            // of keeping the old ones.
            config.Reload();
            log?.LogInfo($"[{creatureName}] Removed numeric prefixes from {replacementCount} config section header(s). " +
                         $"The previous config is backed up at '{backupPath}'.");
            return true;
        }
        catch (Exception ex)
        {
            // Kept when the failure came before a backup existed, that is, while reading, renaming
            // or copying the backup.
            string restoreResult = "The original config was not modified.";
            if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
            {
                try
                {
                    File.Copy(backupPath, configPath, overwrite: true);
                    config.Reload();
                    restoreResult = "The original config was restored from its backup.";
                }
                catch (Exception restoreEx)
                {
                    // A failed restore is only reported; the method still returns false without
                    // throwing.
                    restoreResult = $"Automatic restore also failed ({restoreEx.Message}). Restore '{backupPath}' manually before editing the config.";
                }
            }

            log?.LogWarning($"[{creatureName}] Could not remove numeric config section prefixes: {ex.Message} {restoreResult}");
            return false;
        }
    }

    internal static string RenameSectionHeaders(string text, out int replacementCount)
    {
        int count = 0;
        // The count is kept in a closure because Regex.Replace gives no match total. Because the
        // pattern is built from the same keys, the lookup finds every match and the unchanged
        // branch is only a guard.
        string renamed = NumberedSectionHeader.Replace(text, match =>
        {
            string section = match.Groups["section"].Value;
            if (!SectionNames.TryGetValue(section, out string normalized))
                return match.Value;

            count++;
            return match.Groups["leading"].Value + "[" + normalized + "]" +
                   match.Groups["trailing"].Value + match.Groups["carriage"].Value;
        });
        replacementCount = count;
        return renamed;
    }

    /// <summary>
    /// For "x.cfg" the first choice is "x.cfg.pre-section-names.bak", then
    /// "x.cfg.pre-section-names.1.bak", "x.cfg.pre-section-names.2.bak" and so on until a free name
    /// turns up.
    /// </summary>
    static string GetBackupPath(string configPath)
    {
        string basePath = configPath + ".pre-section-names.bak";
        if (!File.Exists(basePath))
            return basePath;

        for (int copy = 1; ; copy++)
        {
            string candidate = configPath + $".pre-section-names.{copy}.bak";
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}
