/*
 * Keeps a creature's BepInEx config in order around binding and renames old numbered section
 * headers. BeginBinding is called before entries are bound: it turns autosave off and notes
 * whether the file already existed. Disposing the result turns autosave back on and saves once.
 * ConfigSectionNameMigration rewrites headers such as "[10 - Spawning]" to "[Spawning]" in the raw
 * file text, keeps a backup and reloads the ConfigFile so the in-memory entries see the new names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Scoped persistence policy for one creature plugin instance.
    /// Autosave is switched off while binding; Dispose switches it on again (warning when it
    /// was off before binding), then calls ConfigFile.Save so all defaults written while
    /// binding reach disk.
    /// </summary>
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        /// <summary>
        /// Read before any Bind writes the file, so Dispose can tell a first run, which logs
        /// "Created", from an existing config.
        /// </summary>
        private readonly bool _configExisted;
        /// <summary>
        /// The caller's earlier autosave setting, kept only for the warning in Dispose; autosave
        /// ends up on either way.
        /// </summary>
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            _configExisted = File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;
            // With autosave off, each Bind that adds a default does not rewrite the file; Dispose
            // does one save instead.
            config.SaveOnConfigSet = false;
        }

        internal static ConfigPersistence BeginBinding(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            return new ConfigPersistence(config, log, creatureName);
        }

        public void Dispose()
        {
            // A repeat Dispose returns here, so the warning and the save happen once.
            if (_disposed)
                return;

            _disposed = true;
            _config.SaveOnConfigSet = true;

            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning(
                    $"[{_creatureName}] Config autosave was disabled before binding. " +
                    "It has been enabled so changes made through config UIs persist.");
            }

            // A failed save is logged and ends Dispose early, so a new file is never reported as
            // created when the write did not land.
            try
            {
                _config.Save();
            }
            catch (Exception error)
            {
                _log?.LogError(
                    $"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {error.Message}");
                return;
            }

            if (!_configExisted)
            {
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }

    internal static class ConfigSectionNameMigration
    {
        /// <summary>
        /// Old numbered section names and their replacements; each key also appears in the
        /// NumberedSectionHeader pattern, so the lookup in RenameSectionHeaders finds every matched
        /// name.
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
        /// Multiline makes ^ and $ match at each line, and $ sits before \n, so a CRLF file's \r is
        /// captured as 'carriage' and written back, as are leading and trailing blanks. Only a
        /// whole header line matches: "[10 - Spawning] x" is left alone.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
            @"^(?<leading>[ \t]*)\[(?<section>00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|99 - Diagnostics)\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

        internal static bool TryMigrate(ConfigFile config, ManualLogSource log, string creatureName)
        {
            var configPath = config.ConfigFilePath;
            // No file yet means there is nothing to rename.
            if (!File.Exists(configPath)) return false;

            string backupPath = null;
            try
            {
                var source = File.ReadAllText(configPath);
                var migrated = RenameSectionHeaders(source, out var replacementCount);
                // Nothing renamed: the file is left untouched and no backup is made.
                if (replacementCount == 0) return false;

                backupPath = GetBackupPath(configPath);
                // overwrite is false because GetBackupPath already chose an unused name, so an
                // earlier backup is never replaced.
                File.Copy(configPath, backupPath, false);
                // Written as UTF-8 without a byte order mark; Reload then makes the ConfigFile
                // read the renamed sections.
                File.WriteAllText(configPath, migrated, new UTF8Encoding(false));
                config.Reload();
                log?.LogInfo(
                    $"[{creatureName}] Removed numeric prefixes from {replacementCount} config section header(s). " +
                    $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception error)
            {
                // backupPath is still null when reading or renaming failed, so this default
                // message holds; once a backup file exists, it is copied back over the config and
                // reloaded.
                var detail = "The original config was not modified.";
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Copy(backupPath, configPath, true);
                        config.Reload();
                        detail = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreError)
                    {
                        detail = $"Automatic restore also failed ({restoreError.Message}). Restore " +
                            $"'{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning(
                    $"[{creatureName}] Could not remove numeric config section prefixes: {error.Message} {detail}");
                return false;
            }
        }

        /// <summary>
        /// Example: "  [60 - Audio]\r" becomes "  [Audio]\r" and counts 1; a header already named
        /// "[Audio]" does not match and counts 0.
        /// </summary>
        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            var count = 0;
            var migrated = NumberedSectionHeader.Replace(text, match =>
            {
                var oldSection = match.Groups["section"].Value;
                if (!SectionNames.TryGetValue(oldSection, out var newSection))
                    return match.Value;

                count++;
                return match.Groups["leading"].Value + "[" + newSection + "]" +
                    match.Groups["trailing"].Value + match.Groups["carriage"].Value;
            });
            replacementCount = count;
            return migrated;
        }

        private static string GetBackupPath(string configPath)
        {
            // The first choice is the config path plus ".pre-section-names.bak"; if that exists,
            // ".1.bak", ".2.bak" and so on until a free name turns up.
            var candidate = configPath + ".pre-section-names.bak";
            for (var attempt = 1; File.Exists(candidate); attempt++)
                candidate = configPath + $".pre-section-names.{attempt}.bak";
            return candidate;
        }
    }
}
