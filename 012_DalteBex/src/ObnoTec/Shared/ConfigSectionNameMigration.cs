/*
 * Rewrites the numbered section headers of an existing BepInEx config file to their plain names.
 * TryMigrate reads the file, and RenameSectionHeaders changes the text and counts the changes.
 * Only a nonzero count leads to a backup under a free name, a rewrite and a reload. Any exception
 * is caught, logged as a warning and answered with false, and the backup is copied back first if
 * one exists.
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
    /// Removes the obsolete numeric section prefixes from one existing BepInEx config file.
    /// </summary>
    /// <remarks>
    /// BepInEx does not rename existing sections when setting file options are bound, so an
    /// upgraded config would otherwise retain its original numbered categories. The file is
    /// backed up before replacement, then reloaded into the already-bound Entry handles. A
    /// failed migration restores the backup and never prevents the configured creature body
    /// from spawning.
    /// </remarks>
    internal static class ConfigSectionNameMigration
    {
        /// <summary>
        /// Maps each old header to its new name. The keys match the regex alternatives one for one,
        /// and a match without a key is left unchanged. Different old headers can share a number,
        /// as 20 - Core Stats and 20 - Video do.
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
        /// Multiline makes ^ and $ match at every line. Because $ stops before the newline, a CRLF
        /// file's carriage return is captured and written back, and spaces and tabs around the
        /// brackets are kept. Only a line holding exactly one listed header matches: '  [30 -
        /// Detection]' becomes '  [Detection]'. A header with other text on its line is left alone.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new(
            @"^(?<leading>[ \t]*)\[(?<section>" +
                @"00 - General|10 - Spawning|20 - Core Stats|20 - Video|" +
                @"30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|" +
                @"40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|99 - Diagnostics" +
                @")\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

        internal static bool TryMigrate(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            string path = config.ConfigFilePath;
            if (!File.Exists(path))
                return false;

            // Set just before the copy; the handler restores only when the path is set and the
            // backup file exists.
            string backupPath = null;
            try
            {
                string original = File.ReadAllText(path);
                string renamed = RenameSectionHeaders(original, out int replacementCount);
                // With no numbered header, nothing is backed up or written.
                if (replacementCount == 0)
                    return false;

                backupPath = GetBackupPath(path);
                // Copies without overwrite; GetBackupPath has picked a name that is not yet
                // present.
                File.Copy(path, backupPath);

                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(path, renamed, new UTF8Encoding(false));
                config.Reload();
                log?.LogInfo(
                    $"[{creatureName}] Removed numeric prefixes from {replacementCount} config " +
                    $"section header(s). The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception exception)
            {
                string restoreResult = "The original config was not modified.";
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        // Overwrites the partly migrated file with the backup, then reloads so the
                        // bound entries match the restored text.
                        File.Copy(backupPath, path, overwrite: true);
                        config.Reload();
                        restoreResult = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreException)
                    {
                        restoreResult =
                            $"Automatic restore also failed ({restoreException.Message}). " +
                            $"Restore '{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning(
                    $"[{creatureName}] Could not remove numeric config section prefixes: " +
                    $"{exception.Message} {restoreResult}");
                // Failure shows only in the log and the false result; no exception leaves this
                // method.
                return false;
            }
        }

        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            int replacements = 0;
            // The evaluator counts only the headers it actually renames.
            string renamed = NumberedSectionHeader.Replace(text, match =>
            {
                string oldName = match.Groups["section"].Value;
                if (!SectionNames.TryGetValue(oldName, out string newName))
                    return match.Value;

                replacements++;
                return match.Groups["leading"].Value +
                    "[" + newName + "]" +
                    match.Groups["trailing"].Value +
                    match.Groups["carriage"].Value;
            });

            replacementCount = replacements;
            return renamed;
        }

        private static string GetBackupPath(string configPath)
        {
            // The first free name wins. If X.cfg.pre-section-names.bak exists,
            // X.cfg.pre-section-names.1.bak is tried, then .2, so earlier backups are never
            // overwritten.
            string backupPath = configPath + ".pre-section-names.bak";
            int attempt = 1;
            while (File.Exists(backupPath))
            {
                backupPath = configPath +
                    $".pre-section-names.{attempt}.bak";
                attempt++;
            }

            return backupPath;
        }
    }
}
