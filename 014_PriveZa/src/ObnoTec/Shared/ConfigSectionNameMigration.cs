/*
 * Renames known numbered section headers in a BepInEx config file on disk. The text is read and
 * only header lines matching a multiline regex built from the same dictionary are rewritten. If
 * anything changed, the original is copied to an unused backup path, the result is written as
 * UTF-8 without BOM, and the ConfigFile is reloaded. If a failure happens after the backup exists,
 * the backup is copied back and reloaded. Every failure is logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Performs a one-time migration for configs saved by earlier versions, whose sections
    /// all carried numeric category prefixes such as [20 - Core Stats].
    /// BepInEx reads sections from disk and bound entries from desired definitions,
    /// so an updated header name would create a second default section rather than
    /// rename or retain the player's values.
    /// </summary>
    internal static class ConfigSectionNameMigration
    {
        // Explicit names map each numbered section to its current name.
        private static readonly IReadOnlyDictionary<string, string> SectionNames = new Dictionary<string, string>(StringComparer.Ordinal)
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
        /// The keys are joined unescaped; they contain only letters, digits, spaces and hyphens,
        /// which are literal outside a character class. With Multiline, $ matches before \n but not
        /// \r, so \r is captured and restored to keep CRLF endings: "  [20 - Core Stats]\r" becomes
        /// "  [Core Stats]\r".
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new(
            "^(?<leading>[ \\t]*)\\[(?<section>" +
            string.Join("|", SectionNames.Keys) +
            ")\\](?<trailing>[ \\t]*)(?<carriage>\\r?)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

        /// <summary>
        /// Migrates only structural section headers. Preserving the original bytes
        /// outside those lines avoids rewriting a player's entries and comments.
        /// </summary>
        /// <returns>True when headers were rewritten and the refreshed config could be loaded.</returns>
        internal static bool TryMigrate(ConfigFile config, ManualLogSource log, string creatureName)
        {
            string configPath = config.ConfigFilePath;
            // A missing file has nothing to migrate.
            if (!File.Exists(configPath)) return false;

            string backupPath = null;
            try
            {
                string text = File.ReadAllText(configPath);
                string migrated = RenameSectionHeaders(text, out int replacements);
                // If no header matched, the file stays untouched and no backup is made.
                if (replacements == 0) return false;

                backupPath = GetBackupPath(configPath);
                // overwrite: false means the backup never replaces an existing file; GetBackupPath
                // has already chosen an unused name.
                File.Copy(configPath, backupPath, overwrite: false);
                File.WriteAllText(configPath, migrated, new UTF8Encoding(false));
                // Reloads so the in-memory ConfigFile reads the renamed sections.
                config.Reload();

                log?.LogInfo(
                    $"[{creatureName}] Removed numeric prefixes from {replacements} config section header(s). " +
                    $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception ex)
            {
                string recovery = "The original config was not modified.";
                // A restore is attempted only if a backup file exists. If the failure came from
                // reading or from the backup copy itself, the original was never written.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        // overwrite: true replaces whatever the failed write left behind.
                        File.Copy(backupPath, configPath, overwrite: true);
                        config.Reload();
                        recovery = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreException)
                    {
                        recovery =
                            $"Automatic restore also failed ({restoreException.Message}). " +
                            $"Restore '{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning($"[{creatureName}] Could not remove numeric config section prefixes: {ex.Message} {recovery}");
                return false;
            }
        }

        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            int count = 0;
            string result = NumberedSectionHeader.Replace(text, match =>
            {
                string oldName = match.Groups["section"].Value;
                // The alternation admits only dictionary keys, so the lookup is expected to
                // succeed. Otherwise the line returns unchanged and is not counted.
                if (!SectionNames.TryGetValue(oldName, out string newName))
                    return match.Value;

                count++;
                // Only the bracket contents change; the surrounding whitespace and carriage return
                // are kept.
                return match.Groups["leading"].Value + "[" + newName + "]" +
                       match.Groups["trailing"].Value + match.Groups["carriage"].Value;
            });

            replacementCount = count;
            return result;
        }

        private static string GetBackupPath(string configPath)
        {
            // If the plain .bak name and .1.bak already exist, the loop returns
            // ".pre-section-names.2.bak".
            string candidate = configPath + ".pre-section-names.bak";
            int suffix = 1;
            while (File.Exists(candidate))
            {
                candidate = configPath + string.Format(CultureInfo.InvariantCulture, ".pre-section-names.{0}.bak", suffix);
                suffix++;
            }

            return candidate;
        }
    }
}
