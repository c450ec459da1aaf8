/*
 * Rewrites numbered section headers such as "[10 - Spawning]" into plain ones such as "[Spawning]"
 * directly in a config file's text. TryMigrate reads the file and runs RenameSectionHeaders on it.
 * It continues only if at least one header changed. Then it copies the file to an unused backup
 * name, writes the new text and reloads the ConfigFile. If anything throws after the backup
 * exists, the backup is copied back and the config is reloaded again. Keys, values and all other
 * lines are left as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

internal static class ConfigSectionNameMigration
{
    /// <summary>
    /// Lists the same fourteen headers as the regex alternation. A header that the regex matches
    /// but this table lacks is returned unchanged and is not counted.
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

    // BepInEx stores the full [section] text as its definition key, and Configuration Manager
    // derives typed keys and GUI categories from it. Only the exact numbered headers listed here change.
    private static readonly Regex NumberedSectionHeader = new(
        @"^(?<leading>[ \t]*)\[(?<section>" +
        @"00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection|" +
        @"30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat|" +
        @"60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|" +
        @"99 - Diagnostics)\](?<trailing>[ \t]*)(?<carriage>\r?)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.Multiline);

    internal static bool TryMigrate(
        ConfigFile config,
        ManualLogSource log,
        string creatureName)
    {
        string path = config.ConfigFilePath;
        // With no file there is nothing to migrate; the method returns false without logging.
        if (!File.Exists(path))
        {
            return false;
        }

        // Stays null until a backup name is chosen, so the catch block attempts a restore only
        // when a backup may exist.
        string backup = null;
        try
        {
            string original = File.ReadAllText(path);
            string updated = RenameSectionHeaders(original, out int replacements);
            // Without numbered headers, no backup is made and the file is not touched, so later
            // runs after a migration are no-ops.
            if (replacements == 0)
            {
                return false;
            }

            backup = GetBackupPath(path);
            // GetBackupPath chose an unused name. With overwrite false, a file appearing there
            // makes Copy throw instead of replacing an earlier backup.
            File.Copy(path, backup, overwrite: false);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, updated, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Reload makes the in-memory ConfigFile read the renamed sections from the rewritten
            // file.
            config.Reload();
            log?.LogInfo(
                $"[{creatureName}] Removed numeric prefixes from {replacements} config section header(s). " +
                $"The previous config is backed up at '{backup}'.");
            return true;
        }
        catch (Exception ex)
        {
            string recovery = "The original config was not modified.";
            // If the exception came before or during the backup copy, the write never ran, so the
            // default message stays accurate.
            if (!string.IsNullOrEmpty(backup) && File.Exists(backup))
            {
                try
                {
                    File.Copy(backup, path, overwrite: true);
                    config.Reload();
                    recovery = "The original config was restored from its backup.";
                }
                catch (Exception restoreException)
                {
                    recovery = $"Automatic restore also failed ({restoreException.Message}). Restore '{backup}' manually before editing the config.";
                }
            }

            log?.LogWarning(
                $"[{creatureName}] Could not remove numeric config section prefixes: {ex.Message} {recovery}");
            return false;
        }
    }

    /// <summary>
    /// Counts replacements through the captured local. Example: "  [10 - Spawning]\r" becomes "
    /// [Spawning]\r" with a count of 1, while "[Spawning]" or "[10 - Spawning] x" do not match and
    /// count 0.
    /// </summary>
    internal static string RenameSectionHeaders(string text, out int replacementCount)
    {
        int count = 0;
        string result = NumberedSectionHeader.Replace(text, match =>
        {
            string original = match.Groups["section"].Value;
            if (!SectionNames.TryGetValue(original, out string updated))
            {
                return match.Value;
            }

            count++;
            // Rebuilt from the captured pieces so indentation, trailing blanks and a CRLF line's
            // \r survive. With Multiline, $ matches before \n but not before \r, which is why \r
            // has its own group.
            return match.Groups["leading"].Value +
                   "[" + updated + "]" +
                   match.Groups["trailing"].Value +
                   match.Groups["carriage"].Value;
        });
        replacementCount = count;
        return result;
    }

    private static string GetBackupPath(string configPath)
    {
        // For a path p, tries p.pre-section-names.bak first, then p.pre-section-names.1.bak,
        // .2.bak and so on until an unused name turns up, so no earlier backup is overwritten.
        string firstChoice = configPath + ".pre-section-names.bak";
        if (!File.Exists(firstChoice))
        {
            return firstChoice;
        }

        for (int suffix = 1; ; suffix++)
        {
            string candidate = configPath + $".pre-section-names.{suffix}.bak";
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }
}
