/*
 * Renames numbered config section headers such as "[10 - Spawning]" to their bare names directly
 * in the file text, leaving other lines as written. TryMigrate reads the file and calls
 * RenameSectionHeaders. Only when something changed does it copy the original to an unused backup
 * path, write the result and reload the ConfigFile so its sections follow. If a step fails once
 * the backup file exists, the backup is copied back and the config reloaded; every failure is
 * logged and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Removes numeric prefixes from config section headers by renaming exact section header lines.
    /// Existing entries remain intact because the rename is restricted to the section lines. The
    /// original file is backed up before it is replaced and restored from that backup if the
    /// replacement fails.
    /// </summary>
    internal static class ConfigSectionNameMigration
    {
        /// <summary>
        /// Keys are compared ordinally. Several prefixes are shared by different sections (20, 30,
        /// 60), so the full name including its prefix is the key.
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
                ["99 - Diagnostics"] = "Diagnostics",
            };
        /// <summary>
        /// Matches a whole line holding only a listed header, with optional leading and trailing
        /// spaces or tabs. Multiline makes ^ and $ work per line, but $ stops before \n and not
        /// before \r, so the optional \r is captured and written back to keep CRLF endings. Names
        /// are escaped and ordered longest first before being joined into the alternation.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
            @"^(?<leading>[ \t]*)\[(?<section>" + string.Join("|",
                SectionNames.Keys.OrderByDescending(name => name.Length).Select(Regex.Escape)) + @")\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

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
                string text = File.ReadAllText(path);
                int replacements;
                string migrated = RenameSectionHeaders(text, out replacements);
                // Nothing to rename: no backup is made and the file is left untouched.
                if (replacements == 0)
                {
                    return false;
                }

                backupPath = GetBackupPath(path);
                // With overwrite false the copy fails instead of replacing an existing backup;
                // GetBackupPath has already picked an unused name.
                File.Copy(path, backupPath, false);
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(path, migrated, new UTF8Encoding(false));
                // Reloaded so that the ConfigFile's entries and later saves use the renamed
                // sections.
                config.Reload();
                log?.LogInfo($"[{creatureName}] Removed numeric prefixes from {replacements} config section header(s). " +
                             $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception ex)
            {
                // If the failure came before the backup file existed, the original had not yet
                // been written, so this default message holds.
                string restore = "The original config was not modified.";
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Copy(backupPath, path, true);
                        config.Reload();
                        restore = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreEx)
                    {
                        restore = $"Automatic restore also failed ({restoreEx.Message}). Restore '{backupPath}' manually before editing the config.";
                    }
                }
                log?.LogWarning($"[{creatureName}] Could not remove numeric config section prefixes: {ex.Message} {restore}");
                return false;
            }
        }

        /// <summary>
        /// Renames bare section headers, keeping their indentation, trailing whitespace and line
        /// ending. Headers followed by other text, such as inline comments, are left untouched.
        /// </summary>
        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            int count = 0;
            string migrated = NumberedSectionHeader.Replace(text, match =>
            {
                string oldName = match.Groups["section"].Value;
                if (!SectionNames.TryGetValue(oldName, out string newName))
                {
                    return match.Value;
                }

                // For example, "  [10 - Spawning]\t\r" becomes "  [Spawning]\t\r", while "[10 -
                // Spawning] ; note" does not match and stays as it is.
                count++;
                return match.Groups["leading"].Value + "[" + newName + "]" +
                       match.Groups["trailing"].Value + match.Groups["carriage"].Value;
            });
            replacementCount = count;
            return migrated;
        }

        private static string GetBackupPath(string configPath)
        {
            // For example, if "x.cfg.pre-section-names.bak" exists,
            // "x.cfg.pre-section-names.1.bak" is tried, then ".2.bak", until a free name is found.
            string path = configPath + ".pre-section-names.bak";
            int attempt = 1;
            while (File.Exists(path))
            {
                path = configPath + $".pre-section-names.{attempt}.bak";
                attempt++;
            }
            return path;
        }
    }
}
