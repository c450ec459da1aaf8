/*
 * Reads the BepInEx config file as raw text and, for a fixed table of settings, drops each entry
 * whose stored value and recorded "# Default value:" comment both still parse to the table's old
 * default, so the currently bound default applies instead. RetuneUntouchedDefaults reads all lines
 * once, then for each table row asks TryReadStoredEntry for the value and default comment of that
 * section and key, and IsExactly compares both strings with the old default as invariant-culture
 * floats. A qualifying entry is bound and then removed from the ConfigFile. A missing or
 * unreadable file leaves every stored value as it is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace LorriLia
{
    internal static class ToyZombieConfigMigration
    {
        private const string CreatureName = "Toy Zombies";
        /// <summary>
        /// Prefix of the comment line whose remainder is taken as the recorded default of the next
        /// key line.
        /// </summary>
        private const string DefaultValueComment = "# Default value:";

        /// <summary>
        /// Each pair is a section and key together with the old default it is checked against. Only
        /// a setting where both the stored value and the recorded default equal this number is
        /// dropped, so a user who changed the value keeps it.
        /// </summary>
        private static readonly KeyValuePair<ConfigDefinition, float>[] RetunedDefaults =
        {
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Health", "BearHits"), 7f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Health", "MouseMaskHits"), 9f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Health", "MikeHits"), 9f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Health", "PulpHits"), 16f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Health", "MannequinHits"), 32f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Combat", "DamageMin"), 25f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Combat", "DamageMax"), 35f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("MouseMask", "MaskDamageMultiplier"), 3f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Revive", "ChancePercent"), 50f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Kinds", "MikeWeight"), 1f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Kinds", "PulpWeight"), 1f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Kinds", "MannequinWeight"), 1f)
        };

        // A setting whose stored value and recorded default both still equal the old default is
        // dropped from the file, so the current default applies to it.
        internal static void RetuneUntouchedDefaults(ConfigFile config, ManualLogSource log)
        {
            string path = config.ConfigFilePath;
            if (!File.Exists(path))
            {
                return;
            }

            string[] lines;
            try
            {
                // The file is read once and the same lines are scanned for every table row.
                lines = File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                log?.LogWarning("[Toy Zombies] Could not read the config to apply changed defaults: " + e.Message + " Stored values are kept.");
                return;
            }

            foreach (KeyValuePair<ConfigDefinition, float> settingDefault in RetunedDefaults)
            {
                string value;
                string recordedDefault;
                if (!TryReadStoredEntry(lines, settingDefault.Key, out value, out recordedDefault))
                {
                    continue;
                }

                float oldDefault = settingDefault.Value;
                // Both strings must match, so an entry without a default comment (recordedDefault
                // null) never qualifies, because IsExactly fails to parse null.
                if (!IsExactly(value, oldDefault) || !IsExactly(recordedDefault, oldDefault))
                {
                    continue;
                }

                // The setting is bound first so that Remove has an entry under this definition to
                // take out of the ConfigFile.
                config.Bind(settingDefault.Key, value, null);
                config.Remove(settingDefault.Key);
                log?.LogInfo("[Toy Zombies] " + settingDefault.Key.Section + "." + settingDefault.Key.Key
                    + " was still at the old default " + value + " and now uses the current default.");
            }
        }

        /// <summary>
        /// Walks the lines top to bottom, tracking the current section and the latest default
        /// comment. It returns true if the key was found in the section. Example: "[Health]", "#
        /// Default value: 7", "BearHits = 7" gives value "7" and recordedDefault "7". If the key
        /// appears more than once in the section, the last occurrence wins.
        /// </summary>
        private static bool TryReadStoredEntry(string[] lines, ConfigDefinition definition, out string value, out string recordedDefault)
        {
            value = null;
            recordedDefault = null;
            bool found = false;
            string section = string.Empty;
            string comment = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (line.StartsWith(DefaultValueComment, StringComparison.Ordinal))
                    {
                        // Other comment lines leave the remembered default in place, so
                        // description comments between it and the key line don't detach it.
                        comment = line.Substring(DefaultValueComment.Length).Trim();
                    }

                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // Entering a section forgets any pending default, so a comment never carries
                    // across a header.
                    section = line.Substring(1, line.Length - 2);
                    comment = null;
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator >= 0)
                {
                    if (string.Equals(section, definition.Section, StringComparison.Ordinal)
                        && string.Equals(line.Substring(0, separator).Trim(), definition.Key, StringComparison.Ordinal))
                    {
                        value = line.Substring(separator + 1).Trim();
                        recordedDefault = comment;
                        found = true;
                    }
                }

                // Every non-comment line, including a blank one, clears the pending default, so a
                // default only attaches to the first key line after it.
                comment = null;
            }

            return found;
        }

        /// <summary>
        /// Parses with the invariant culture and compares exactly, so "7" and "7.0" both match 7f,
        /// while "7.5" or an unparsable string does not.
        /// </summary>
        private static bool IsExactly(string value, float expected)
        {
            float read;
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out read) && read == expected;
        }
    }
}
