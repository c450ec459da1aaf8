/*
 * Rewrites a config file's text so that known numbered section headers such as "[10 - Spawning]"
 * lose their prefix, then reloads the ConfigFile. TryMigrate reads the file and has
 * RenameSectionHeaders rewrite and count the headers. Only when at least one header changed does
 * it copy the file to an unused backup path, write the new text and reload. If any step throws, it
 * tries to copy the backup back and reload, then logs a warning that says which outcome happened
 * and returns false.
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
    /// Removes the numeric sorting prefixes from existing config section
    /// headers. Keys are left unmodified, so the rename preserves values that
    /// were previously stored under headers like "[00 - General]".
    /// </summary>
    internal static class ConfigSectionNameMigration
    {
        /// <summary>
        /// Maps each prefixed header to its plain name with ordinal, case-sensitive lookup. The
        /// regex below lists the same names; a matched name missing from this map is left unchanged
        /// by RenameSectionHeaders.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> SectionNames =
            new Dictionary<string, string>(StringComparer.Ordinal)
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
                { "99 - Diagnostics", "Diagnostics" }
            };

        /// <summary>
        /// Matches a whole line: optional indentation, a bracketed name from the fixed list,
        /// optional trailing spaces or tabs, and an optional \r. Multiline makes ^ and $ work per
        /// line, and $ sits before \n, so the \r is captured and CRLF files keep their endings.
        /// Example: "  [50 - Combat] \r" becomes "  [Combat] \r".
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
            @"^(?<leading>[ \t]*)\[(?<section>" +
            "00 - General|10 - Spawning|20 - Core Stats|20 - Video|" +
            "30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|" +
            "40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|" +
            "60 - Audio|70 - Audio and Presentation|99 - Diagnostics" +
            @")\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled |
            RegexOptions.Multiline);

        internal static bool TryMigrate(
            ConfigFile config, ManualLogSource log, string creatureName)
        {
            string configPath = config.ConfigFilePath;
            // With no file there is nothing to migrate, so this returns false without logging.
            if (!File.Exists(configPath)) return false;

            // Stays null until a backup path is chosen, so the catch block can tell whether there
            // is anything to restore from.
            string backupPath = null;
            try {
                string original = File.ReadAllText(configPath);
                string migrated = RenameSectionHeaders(
                    original, out int replacementCount);
                // A file that already uses plain names is left untouched: no backup, no write, no
                // reload.
                if (replacementCount == 0) return false;

                backupPath = GetBackupPath(configPath);
                // Copies without overwrite. GetBackupPath has picked a name that does not exist
                // yet, so an earlier backup is kept.
                File.Copy(configPath, backupPath);
                // The config is written only after the backup copy succeeded. UTF8Encoding(false)
                // writes no byte-order mark.
                File.WriteAllText(
                    configPath, migrated, new UTF8Encoding(false));
                // Makes the in-memory ConfigFile read the renamed sections from disk, so its
                // stored values sit under the new headers.
                config.Reload();

                log?.LogInfo(
                    "[" + creatureName + "] Removed numeric prefixes from " +
                    replacementCount + " config section header(s). " +
                    "The previous config is backed up at '" + backupPath + "'.");
                return true;
            } catch (Exception ex) {
                // Default message for a failure with no backup file on disk. The write comes after
                // the backup copy, so the config is still unchanged in that case.
                string restoreResult = "The original config was not modified.";

                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath)) {
                    try {
                        // Overwrites the possibly half-written config with the backup, then
                        // reloads so memory matches the restored file.
                        File.Copy(backupPath, configPath, true);
                        config.Reload();
                        restoreResult = "The original config was restored from its backup.";
                    } catch (Exception restoreEx) {
                        // If the restore also fails, the warning names the backup path so it can
                        // be restored by hand.
                        restoreResult = "Automatic restore also failed (" +
                            restoreEx.Message + "). Restore '" + backupPath +
                            "' manually before editing the config.";
                    }
                }

                log?.LogWarning(
                    "[" + creatureName + "] Could not remove numeric config section prefixes: " +
                    ex.Message + " " + restoreResult);
                return false;
            }
        }

        /// <summary>
        /// Returns the rewritten text and, through replacementCount, the number of renamed headers.
        /// Zero means the text came back unchanged. The count is kept in a local because an out
        /// parameter cannot be used inside the lambda.
        /// </summary>
        internal static string RenameSectionHeaders(
            string text, out int replacementCount)
        {
            int count = 0;
            string migrated = NumberedSectionHeader.Replace(text, match => {
                string oldName = match.Groups["section"].Value;
                // A regex match with no map entry is returned as it was and is not counted.
                if (!SectionNames.TryGetValue(oldName, out string newName)) {
                    return match.Value;
                }

                count++;
                // The captured leading whitespace, trailing whitespace and optional \r are put
                // back around the new name.
                return match.Groups["leading"].Value + "[" + newName + "]" +
                    match.Groups["trailing"].Value +
                    match.Groups["carriage"].Value;
            });
            replacementCount = count;
            return migrated;
        }

        private static string GetBackupPath(string configPath)
        {
            // For "X.cfg" this tries "X.cfg.pre-section-names.bak", then
            // "X.cfg.pre-section-names.1.bak", then ".2.bak", and so on until a name is free.
            string path = configPath + ".pre-section-names.bak";
            for (int duplicate = 1; File.Exists(path); duplicate++) {
                path = configPath + ".pre-section-names." +
                    duplicate + ".bak";
            }
            return path;
        }
    }
}
