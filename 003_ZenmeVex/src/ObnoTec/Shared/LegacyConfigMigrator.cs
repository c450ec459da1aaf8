/*
 * Rewrites an old-layout creature config file into the current layout once, keeping a backup.
 * TryMigrate reads the raw values and skips files that already carry the marker entry or that the
 * LegacyMigrationSpec does not call legacy. Otherwise it lets the spec's build callback fill a
 * MigratedConfigWriter and writes only when that output contains the marker. It then reloads the
 * ConfigFile and warns about removed settings whose old values differed from their defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared {
    internal static class LegacyConfigMigrator {
        /// <summary>
        /// Spawning.SpawnWeightMultiplier marks the current layout; IsCurrentLayoutMarker also
        /// accepts it under a numbered section name.
        /// </summary>
        internal static readonly ConfigDefinition CurrentLayoutMarker = new ConfigDefinition("Spawning", "SpawnWeightMultiplier");

        internal static bool IsCurrentLayoutMarker(string section, string key) {
            if (!string.Equals(key, CurrentLayoutMarker.Key, StringComparison.Ordinal)) {
                return false;
            }

            string expected = CurrentLayoutMarker.Section;
            if (string.Equals(section, expected, StringComparison.Ordinal)) {
                return true;
            }

            // Only '<digits> - Spawning' gets past this check. For '10 - Spawning' the length is
            // 13, so prefix is 13 - 8 - 3 = 2. The section ends with 'Spawning', characters 2 to 4
            // are ' - ', and '1' and '0' are digits, so the result is true. ' - Spawning' gives
            // prefix 0, and 'x0 - Spawning' fails the digit loop.
            int prefix = section.Length - expected.Length - 3;
            if (prefix <= 0 || !section.EndsWith(expected, StringComparison.Ordinal) ||
                string.CompareOrdinal(section, prefix, " - ", 0, 3) != 0) {
                return false;
            }

            for (int i = 0; i < prefix; i++) {
                char value = section[i];
                if (value < '0' || value > '9') {
                    return false;
                }
            }

            return true;
        }

        internal static bool TryMigrate(ConfigFile config, ManualLogSource log,
            LegacyMigrationSpec spec) {
            string configPath = config.ConfigFilePath;
            if (!File.Exists(configPath)) {
                return false;
            }

            LegacyConfigValues old;
            string backupPath = null;

            try {
                old = LegacyConfigValues.Read(configPath);
                // A file already in the current layout, or not recognized as legacy, is left alone
                // and false is returned.
                if (old.ContainsCurrentLayoutMarker() || !spec.IsLegacy(old)) {
                    return false;
                }

                MigratedConfigWriter writer = new MigratedConfigWriter(old);
                spec.Build(old, writer);
                // A build that leaves out the marker throws here, before any backup or write, so
                // the catch reports the original as unmodified.
                if (!writer.HasWritten(CurrentLayoutMarker)) {
                    throw new InvalidOperationException(
                        $"The migrated config does not contain {CurrentLayoutMarker.Section}.{CurrentLayoutMarker.Key}.");
                }

                // If no backup name is free, this throws inside the try and is reported like any
                // other failure.
                backupPath = GetBackupPath(configPath, spec.CreatureName);
                File.Copy(configPath, backupPath, overwrite: false);
                // The writer's text replaces the whole file as UTF-8 without a byte order mark,
                // and Reload then makes the ConfigFile use the new layout.
                File.WriteAllText(configPath, writer.ToString(), new UTF8Encoding(false));
                config.Reload();
            }
            catch (Exception ex) {
                string recovery = "The original config was not modified.";
                // A restore happens only if the backup was made, which covers failures in the
                // write or in Reload.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath)) {
                    try {
                        File.Copy(backupPath, configPath, overwrite: true);
                        config.Reload();
                        recovery = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreEx) {
                        // GetBaseException gives the message of the innermost exception.
                        recovery = $"Automatic restore also failed: {restoreEx.GetBaseException().Message}. " +
                            $"Recover manually from {backupPath}.";
                    }
                }

                log?.LogWarning($"[{spec.CreatureName}] Could not migrate legacy config: " +
                    $"{ex.GetBaseException().Message} {recovery}");
                return false;
            }

            // This is reached only after a successful write. The dropped-setting check uses the
            // values read before migration.
            log?.LogInfo($"[{spec.CreatureName}] Migrated legacy config to the compact DawnLib layout. Backup: {backupPath}");
            List<string> dropped = spec.FindCustomizedDroppedKeys(old);
            if (dropped.Count > 0) {
                log?.LogWarning($"[{spec.CreatureName}] These customized legacy settings are now authored source tuning " +
                    $"and were not carried forward: {string.Join(", ", dropped)}");
            }

            return true;
        }

        private static string GetBackupPath(string configPath, string creatureName) {
            string first = configPath + ".pre-dawn.bak";
            if (!File.Exists(first)) {
                return first;
            }

            // Tries '.pre-dawn.bak', then '.pre-dawn.2.bak' through '.pre-dawn.999.bak'; there is
            // no '.1' name.
            for (int i = 2; i < 1000; i++) {
                string numbered = configPath + $".pre-dawn.{i}.bak";
                if (!File.Exists(numbered)) {
                    return numbered;
                }
            }

            throw new IOException($"Could not allocate a {creatureName} config backup filename.");
        }
    }

    internal sealed class LegacyMigrationSpec {
        private readonly IReadOnlyList<ConfigDefinition> _legacyDefinitions;
        private readonly IReadOnlyList<string> _legacySections;
        private readonly IReadOnlyDictionary<ConfigDefinition, string> _removedDefaults;
        private readonly Action<LegacyConfigValues, MigratedConfigWriter> _build;

        internal LegacyMigrationSpec(
            string creatureName,
            IReadOnlyList<ConfigDefinition> legacyDefinitions,
            IReadOnlyList<string> legacySections,
            IReadOnlyDictionary<ConfigDefinition, string> removedDefaults,
            Action<LegacyConfigValues, MigratedConfigWriter> build) {
            CreatureName = creatureName;
            // Missing lists become empty, so the checks below need no null tests; only the build
            // callback is required.
            _legacyDefinitions = legacyDefinitions ?? Array.Empty<ConfigDefinition>();
            _legacySections = legacySections ?? Array.Empty<string>();
            _removedDefaults = removedDefaults ?? new Dictionary<ConfigDefinition, string>();
            _build = build ?? throw new ArgumentNullException(nameof(build));
        }

        internal string CreatureName { get; }

        /// <summary>
        /// A file counts as legacy if it holds any listed legacy entry, any listed legacy section
        /// or any entry whose default was removed.
        /// </summary>
        internal bool IsLegacy(LegacyConfigValues values) {
            for (int i = 0; i < _legacyDefinitions.Count; i++) {
                if (values.Contains(_legacyDefinitions[i])) {
                    return true;
                }
            }

            for (int i = 0; i < _legacySections.Count; i++) {
                if (values.ContainsSection(_legacySections[i])) {
                    return true;
                }
            }

            foreach (ConfigDefinition dropped in _removedDefaults.Keys) {
                if (values.Contains(dropped)) {
                    return true;
                }
            }

            return false;
        }

        internal void Build(LegacyConfigValues values, MigratedConfigWriter writer) {
            _build(values, writer);
        }

        /// <summary>
        /// Lists each removed entry that is present in the old file with a value different from its
        /// recorded default, formatted as 'Section.Key' and sorted case-insensitively. Entries
        /// still at their old default are dropped without a warning.
        /// </summary>
        internal List<string> FindCustomizedDroppedKeys(LegacyConfigValues values) {
            List<string> customized = new List<string>();
            foreach (KeyValuePair<ConfigDefinition, string> dropped in _removedDefaults) {
                if (values.TryGet(dropped.Key, out string current) &&
                    !ValuesEquivalent(current, dropped.Value)) {
                    customized.Add(dropped.Key.Section + "." + dropped.Key.Key);
                }
            }

            customized.Sort(StringComparer.OrdinalIgnoreCase);
            return customized;
        }

        /// <summary>
        /// Text equality ignores case and surrounding whitespace, so ' True' matches 'true'.
        /// Otherwise both values must parse as invariant floats within 0.0001 of each other, so
        /// '1.50' matches '1.5' and '0.5' matches '0.50005'.
        /// </summary>
        private static bool ValuesEquivalent(string left, string right) {
            if (string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            return float.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out float leftFloat) &&
                float.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out float rightFloat) &&
                Math.Abs(leftFloat - rightFloat) < 0.0001f;
        }
    }
}
