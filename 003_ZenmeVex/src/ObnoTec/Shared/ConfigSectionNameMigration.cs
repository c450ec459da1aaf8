/*
 * Rewrites section header lines in an existing config file, dropping the numeric prefix from a
 * fixed set of names, while other lines keep their text. TryMigrate reads the text and lets
 * RenameSectionHeaders replace and count the matching headers. Only when at least one header
 * changed does it copy the file to an unused backup name, write the result and reload the
 * ConfigFile. A failure after the backup exists copies the backup back and reloads again, so the
 * in-memory config matches the file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared {
    /// <summary>
    /// Renames already-written numeric section headers only. No config key is changed; other
    /// sections are left untouched. The original file is copied before the one-time write and
    /// restored if the write fails.
    /// </summary>
    internal static class ConfigSectionNameMigration {
        /// <summary>
        /// Maps each prefixed header to its new name. The keys mirror the alternation in
        /// NumberedSectionHeader, and a match with no entry here is returned unchanged.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> SectionNames =
            new Dictionary<string, string>(StringComparer.Ordinal) {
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
        /// The Multiline option makes every line a candidate. Only spaces or tabs may surround the
        /// bracketed name, and a trailing carriage return is captured so CRLF endings survive. For
        /// example '  [30 - Detection]' followed by a tab becomes '  [Detection]' followed by the
        /// same tab, while '[30 - Detection] # note' does not match.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
            @"^(?<leading>[ \t]*)\[(?<section>00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|99 - Diagnostics)\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.Multiline);

        internal static bool TryMigrate(
            ConfigFile config,
            ManualLogSource log,
            string creatureName) {
            string configPath = config.ConfigFilePath;
            if (!File.Exists(configPath)) {
                return false;
            }

            string backupPath = null;
            try {
                string text = File.ReadAllText(configPath);
                string renamed = RenameSectionHeaders(text, out int replacements);
                // With nothing to rename, no backup is made and the file is not touched, so
                // startups after the first migration do nothing.
                if (replacements == 0) {
                    return false;
                }

                backupPath = GetBackupPath(configPath);
                // Because overwrite is false and GetBackupPath picks an unused name, an earlier
                // backup is never replaced.
                File.Copy(configPath, backupPath, overwrite: false);
                // The text is written as UTF-8 without a byte order mark, and Reload then makes
                // the ConfigFile reflect the rewritten sections.
                File.WriteAllText(configPath, renamed, new UTF8Encoding(false));

                config.Reload();
                log?.LogInfo($"[{creatureName}] Removed numeric prefixes from {replacements} config section header(s). " +
                    $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception ex) {
                string recovery = "The original config was not modified.";
                // backupPath is set only just before the copy, so a failure while reading or
                // renaming skips the restore. Once the backup file exists, a failure in the write
                // or in Reload copies it back.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath)) {
                    try {
                        File.Copy(backupPath, configPath, overwrite: true);
                        config.Reload();
                        recovery = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreEx) {
                        recovery = $"Automatic restore also failed ({restoreEx.Message}). Restore '{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning($"[{creatureName}] Could not remove numeric config section prefixes: {ex.Message} {recovery}");
                return false;
            }
        }

        internal static string RenameSectionHeaders(string text, out int replacementCount) {
            int count = 0;
            // The evaluator increments count, which it captures, only for headers it actually
            // renames.
            string renamed = NumberedSectionHeader.Replace(text, match => {
                string oldName = match.Groups["section"].Value;
                if (!SectionNames.TryGetValue(oldName, out string newName)) {
                    return match.Value;
                }

                count++;
                return match.Groups["leading"].Value + "[" + newName + "]" +
                       match.Groups["trailing"].Value + match.Groups["carriage"].Value;
            });
            replacementCount = count;
            return renamed;
        }

        private static string GetBackupPath(string configPath) {
            // Returns the first unused name: '.pre-section-names.bak', then
            // '.pre-section-names.1.bak', '.2.bak' and so on, with no upper bound.
            string backupPath = configPath + ".pre-section-names.bak";
            int suffix = 1;
            while (File.Exists(backupPath)) {
                backupPath = configPath + $".pre-section-names.{suffix}.bak";
                suffix++;
            }

            return backupPath;
        }
    }
}
