/*
 * Resets config entries that still hold a superseded default so they pick up the current one,
 * while leaving values the user changed alone. RetuneUntouchedDefaults reads the config file as
 * raw text, and for each listed old default asks TryReadStoredEntry for the entry's stored value
 * and the default recorded in its comment. The entry is reset only when both match that old number
 * exactly, as checked by IsExactly. A missing or unreadable file changes nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace DalteBex;

/// <summary>
/// Carries across exactly the defaults that were tuned after the first public release, without mistaking
/// ordinary configuration for one of those defaults.
/// </summary>
internal static class ModerConfigMigration
{
    /// <summary>
    /// Used only as the prefix of log messages.
    /// </summary>
    private const string CreatureName = "Moder";
    private const string DefaultValueComment = "# Default value:";

    /// <summary>
    /// Each pair is one old default to look for, not the current value. A key may appear more than
    /// once, as HuntWeight does with 40 and 60, so an entry left at either older default qualifies.
    /// </summary>
    private static readonly KeyValuePair<ConfigDefinition, float>[] RetunedDefaults =
    {
        new(new ConfigDefinition("Movement", "RunSpeed"), 7f),
        new(new ConfigDefinition("Movement", "ChargeSpeed"), 8f),
        new(new ConfigDefinition("Presentation", "EyeEmission"), 3f),
        new(new ConfigDefinition("Moods", "HuntWeight"), 40f),
        new(new ConfigDefinition("Moods", "HuntWeight"), 60f),
        new(new ConfigDefinition("Moods", "StalkWeight"), 30f),
        new(new ConfigDefinition("Moods", "StalkWeight"), 20f),
        new(new ConfigDefinition("Moods", "StareWeight"), 20f),
        new(new ConfigDefinition("Moods", "StareWeight"), 15f),
        new(new ConfigDefinition("Moods", "SiegeWeight"), 5f),
        new(new ConfigDefinition("Combat", "StareChargeRange"), 10f),
    };

    internal static void RetuneUntouchedDefaults(ConfigFile config, ManualLogSource? log)
    {
        string path = config.ConfigFilePath;
        // With no file yet there are no stored values, so there is nothing to carry across.
        if (!File.Exists(path))
        {
            return;
        }

        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (System.Exception e)
        {
            log?.LogWarning($"[{CreatureName}] Could not read the config to apply changed defaults: {e.Message} Stored values are kept.");
            return;
        }

        foreach (KeyValuePair<ConfigDefinition, float> retuned in RetunedDefaults)
        {
            // Both checks are needed. If only the stored value matched, a user who typed the old
            // number by hand would be reset. If only the comment matched, any customised value
            // would be lost.
            if (TryReadStoredEntry(lines, retuned.Key, out string? stored, out string? recordedDefault)
                && IsExactly(stored, retuned.Value)
                && IsExactly(recordedDefault, retuned.Value))
            {
                // Binding and then removing the entry discards the value read from the file, so
                // the setting no longer holds the old number.
                config.Bind(retuned.Key, stored!);
                config.Remove(retuned.Key);
                log?.LogInfo($"[{CreatureName}] {retuned.Key.Section}.{retuned.Key.Key} was still at the old default {stored} and now uses the current default.");
            }
        }
    }

    // BepInEx stores the value type and default beside each entry, avoiding heuristics based on a
    // value merely being "small".
    private static bool TryReadStoredEntry(string[] lines, ConfigDefinition definition,
        out string? value, out string? recordedDefault)
    {
        value = null;
        recordedDefault = null;
        bool found = false;
        // Section and pendingDefault follow the file top to bottom. A default comment applies only
        // to the key line directly after it.
        string section = string.Empty;
        string? pendingDefault = null;

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (line.StartsWith("#", System.StringComparison.Ordinal))
            {
                if (line.StartsWith(DefaultValueComment, System.StringComparison.Ordinal))
                {
                    pendingDefault = line.Substring(DefaultValueComment.Length).Trim();
                }
                continue;
            }

            // Entering a new section drops any default comment seen before it, so it cannot attach
            // to a key in another section.
            if (line.StartsWith("[", System.StringComparison.Ordinal) && line.EndsWith("]", System.StringComparison.Ordinal))
            {
                section = line.Substring(1, line.Length - 2);
                pendingDefault = null;
                continue;
            }

            int separator = line.IndexOf('=');
            if (separator >= 0
                && string.Equals(section, definition.Section, System.StringComparison.Ordinal)
                && string.Equals(line.Substring(0, separator).Trim(), definition.Key, System.StringComparison.Ordinal))
            {
                // Every matching line overwrites the earlier ones, so if a key is repeated, the
                // last occurrence wins.
                value = line.Substring(separator + 1).Trim();
                recordedDefault = pendingDefault;
                found = true;
            }
            // Any non-comment line clears the pending default, including a blank line. For
            // example, "# Default value: 7" followed by a blank line and then "RunSpeed = 7"
            // yields a null recorded default, and the entry is not reset.
            pendingDefault = null;
        }

        return found;
    }

    /// <summary>
    /// The parse uses the invariant culture and compares floats exactly, so "7.0" matches 7 but
    /// "7.01" does not. A null or unparseable value never matches.
    /// </summary>
    private static bool IsExactly(string? value, float expected) =>
        value is not null
        && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
        && parsed == expected;
}
