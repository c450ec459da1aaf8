/*
 * Renames config section headers such as "[20 - Core Stats]" to their plain titles such as "[Core
 * Stats]" inside an existing config file. TryMigrate reads the text and passes it to
 * RenameSectionHeaders, which counts the renamed headers. If there is at least one, it copies the
 * file to a backup path that is not yet taken, writes the new text, and reloads the ConfigFile. If
 * any step throws, it copies the backup back when one exists and logs what happened.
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
    /// Converts only top-level section headers that exactly match one previously generated numbered section title into the corresponding
    /// user-facing title. The original file is backed up first and restored if the migration fails.
    /// </summary>
    internal static class ConfigSectionNameMigration
    {
        /// <summary>
        /// Maps each numbered title to its new title. The keys must be kept in step with the
        /// alternation in NumberedSectionHeader, because a header only becomes a candidate if the
        /// regex lists it.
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
        /// With Multiline, ^ and $ match at each line. Leading and trailing spaces or tabs, and a
        /// '\r' before the '\n', are captured and written back. Only whole header lines match, so a
        /// title inside a value or comment is left alone.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
                "^(?<leading>[ \\t]*)\\[(?<section>"
                        + "00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection"
                        + "|30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat"
                        + "|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation"
                        + "|99 - Diagnostics)\\](?<trailing>[ \\t]*)(?<carriage>\\r?)$",
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

        internal static bool TryMigrate(ConfigFile config, ManualLogSource log, string creatureName)
        {
            string configPath = config.ConfigFilePath;
            if (!File.Exists(configPath))
            {
                // A missing file has nothing to migrate, and the caller gets false.
                return false;
            }

            string? backupPath = null;
            try
            {
                string text = File.ReadAllText(configPath);
                string migrated = RenameSectionHeaders(text, out int replacementCount);
                if (replacementCount == 0)
                {
                    // When no header matched, no backup is made and the file is left untouched.
                    return false;
                }

                backupPath = GetBackupPath(configPath);
                // The backup path is always one that does not exist yet. With overwrite false, an
                // earlier backup is never replaced.
                File.Copy(configPath, backupPath, overwrite: false);

                // All other characters are preserved exactly; only matching header lines are
                // edited. Reload then lets BepInEx read the migrated text.
                File.WriteAllText(configPath, migrated, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // The rewritten file is written without a byte order mark.
                config.Reload();

                log?.LogInfo(
                        $"[{creatureName}] Removed numeric prefixes from {replacementCount} config section header(s). "
                        + $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception exception)
            {
                // This default message holds when the failure came before any backup existed, for
                // example in the read or the rename.
                string recovery = "The original config was not modified.";
                // A restore is attempted only after the backup was actually written, since only
                // then could the write have changed the original.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Copy(backupPath, configPath, overwrite: true);
                        config.Reload();
                        recovery = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreException)
                    {
                        recovery = $"Automatic restore also failed ({restoreException.Message}). "
                                + $"Restore '{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning(
                        $"[{creatureName}] Could not remove numeric config section prefixes: {exception.Message} "
                        + recovery);
                return false;
            }
        }

        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            int count = 0;
            // The callback runs once per matched header. The closure counts only those that were
            // really renamed.
            string result = NumberedSectionHeader.Replace(text, match =>
            {
                string section = match.Groups["section"].Value;
                if (!SectionNames.TryGetValue(section, out string? renamedSection))
                {
                    // This path is reached only if the regex lists a title that the map lacks. The
                    // header is then kept as it is and is not counted.
                    return match.Value;
                }

                count++;
                // For example, "  [20 - Core Stats]\t\r" becomes "  [Core Stats]\t\r".
                return match.Groups["leading"].Value
                        + "[" + renamedSection + "]"
                        + match.Groups["trailing"].Value
                        + match.Groups["carriage"].Value;
            });
            replacementCount = count;
            return result;
        }

        private static string GetBackupPath(string configPath)
        {
            string candidate = configPath + ".pre-section-names.bak";
            // Tries "x.cfg.pre-section-names.bak" first, then "x.cfg.pre-section-names.1.bak",
            // ".2.bak" and so on, until it finds a name that does not exist.
            for (int suffix = 1; File.Exists(candidate); suffix++)
            {
                candidate = configPath + $".pre-section-names.{suffix}.bak";
            }
            return candidate;
        }
    }
}
