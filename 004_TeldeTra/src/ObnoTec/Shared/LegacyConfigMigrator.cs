/*
 * Rewrites an old-layout BepInEx config file into the current layout. TryMigrate reads the file
 * into LegacyConfigValues and stops if the file already holds the marker key or the spec finds
 * nothing legacy. Otherwise it has the spec's build callback emit new text through
 * MigratedConfigWriter and checks that the marker was written. It then backs up the original,
 * overwrites the file and reloads the config. On failure it restores from the backup when one
 * exists. Afterwards it warns about removed keys whose values were customized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    internal static class LegacyConfigMigrator
    {
        /// <summary>
        /// The presence of this key marks a file as current layout, and TryMigrate requires every
        /// migration to write it.
        /// </summary>
        internal static readonly ConfigDefinition CurrentLayoutMarker = new ConfigDefinition(
            "Spawning", "SpawnWeightMultiplier");

        /// <summary>
        /// Accepts the key only under the exact section or under "&lt;digits&gt; -
        /// &lt;section&gt;". For example, "3 - Spawning" gives prefixLength 12 - 8 - 3 = 1, ends
        /// with "Spawning", has " - " at index 1, and its prefix "3" is a digit, so it returns
        /// true.
        /// </summary>
        internal static bool IsCurrentLayoutMarker(string section, string key)
        {
            if (!string.Equals(key, CurrentLayoutMarker.Key, StringComparison.Ordinal))
            {
                return false;
            }

            string expected = CurrentLayoutMarker.Section;
            if (string.Equals(section, expected, StringComparison.Ordinal))
            {
                return true;
            }

            // Numbered "<digits> - <section>" labels.
            int prefixLength = section.Length - expected.Length - 3;
            // A prefixLength of 0 or less rejects sections too short to hold at least one digit
            // plus the separator. It is checked before CompareOrdinal indexes into the string.
            if (prefixLength <= 0 ||
                !section.EndsWith(expected, StringComparison.Ordinal) ||
                string.CompareOrdinal(section, prefixLength, " - ", 0, 3) != 0)
            {
                return false;
            }

            // Every prefix character must be an ASCII digit, so "x - Spawning" is rejected.
            for (int i = 0; i < prefixLength; i++)
            {
                if (section[i] < '0' || section[i] > '9')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the file was rewritten. A missing file, a current layout, no
        /// legacy content or any failure returns false, and failures are logged rather than thrown.
        /// </summary>
        internal static bool TryMigrate(ConfigFile config, ManualLogSource log, LegacyMigrationSpec spec)
        {
            string path = config.ConfigFilePath;
            if (!File.Exists(path))
            {
                return false;
            }

            LegacyConfigValues existing;
            // backupPath stays null until a backup name is chosen, which decides whether the catch
            // block attempts a restore.
            string backupPath = null;

            try
            {
                existing = LegacyConfigValues.Read(path);
                if (existing.ContainsCurrentLayoutMarker() || !spec.IsLegacy(existing))
                {
                    return false;
                }

                var writer = new MigratedConfigWriter(existing);
                spec.Build(existing, writer);
                // Throwing here happens before any backup or write, so the original file is
                // untouched. Without the marker, ContainsCurrentLayoutMarker would not recognize
                // the rewritten file.
                if (!writer.HasWritten(CurrentLayoutMarker))
                {
                    throw new InvalidOperationException(
                        $"The migrated config does not contain {CurrentLayoutMarker.Section}.{CurrentLayoutMarker.Key}.");
                }

                backupPath = GetBackupPath(path, spec.CreatureName);
                // File.Copy without overwrite never replaces an earlier backup; GetBackupPath
                // supplies an unused name.
                File.Copy(path, backupPath);
                // UTF8Encoding(false) writes the text without a byte-order mark.
                File.WriteAllText(path, writer.ToString(), new UTF8Encoding(false));
                // Reload makes the ConfigFile pick up the rewritten text.
                config.Reload();
            }
            catch (Exception ex)
            {
                string restore = "The original config was not modified.";
                // A restore is attempted only if the backup actually exists, so a failure during
                // the copy itself leaves the file as it was.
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
                        restore = $"Automatic restore also failed: {restoreEx.GetBaseException().Message}. Recover manually from {backupPath}.";
                    }
                }

                log?.LogWarning($"[{spec.CreatureName}] Could not migrate legacy config: {ex.GetBaseException().Message} {restore}");
                return false;
            }

            log?.LogInfo($"[{spec.CreatureName}] Migrated legacy config to the compact DawnLib layout. Backup: {backupPath}");
            // Uses the values read before migration, so the report reflects the user's original
            // settings.
            var dropped = spec.FindCustomizedDroppedKeys(existing);
            if (dropped.Count > 0)
            {
                log?.LogWarning($"[{spec.CreatureName}] These customized legacy settings are now authored source tuning and were not carried forward: {string.Join(", ", dropped)}");
            }

            return true;
        }

        /// <summary>
        /// Tries ".pre-dawn.bak" first, then ".pre-dawn.2.bak" through ".pre-dawn.999.bak". The
        /// IOException when all are taken is caught by TryMigrate as a migration failure.
        /// </summary>
        private static string GetBackupPath(string configPath, string creatureName)
        {
            string candidate = configPath + ".pre-dawn.bak";
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            for (int i = 2; i < 1000; i++)
            {
                candidate = configPath + $".pre-dawn.{i}.bak";
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new IOException($"Could not allocate a {creatureName} config backup filename.");
        }
    }

    internal sealed class LegacyMigrationSpec
    {
        private readonly IReadOnlyList<ConfigDefinition> _legacyDefinitions;
        private readonly IReadOnlyList<string> _legacySections;
        private readonly IReadOnlyDictionary<ConfigDefinition, string> _removedDefaults;
        private readonly Action<LegacyConfigValues, MigratedConfigWriter> _build;

        /// <summary>
        /// Per-creature rules: which keys or sections mark a file as legacy, how to build the new
        /// layout, and which removed keys to report with their default values.
        /// </summary>
        internal LegacyMigrationSpec(
            string creatureName,
            IReadOnlyList<ConfigDefinition> legacyDefinitions,
            IReadOnlyList<string> legacySections,
            IReadOnlyDictionary<ConfigDefinition, string> removedDefaults,
            Action<LegacyConfigValues, MigratedConfigWriter> build)
        {
            CreatureName = creatureName;
            // A null list or dictionary becomes empty, so that criterion never matches; only the
            // build callback is required.
            _legacyDefinitions = legacyDefinitions ?? Array.Empty<ConfigDefinition>();
            _legacySections = legacySections ?? Array.Empty<string>();
            _removedDefaults = removedDefaults ?? new Dictionary<ConfigDefinition, string>();
            _build = build ?? throw new ArgumentNullException(nameof(build));
        }

        internal string CreatureName { get; }

        /// <summary>
        /// A file is legacy if any listed key, any listed section or any removed key is present.
        /// Lookups match section and key text exactly and case-sensitively.
        /// </summary>
        internal bool IsLegacy(LegacyConfigValues values)
        {
            for (int i = 0; i < _legacyDefinitions.Count; i++)
            {
                if (values.Contains(_legacyDefinitions[i]))
                {
                    return true;
                }
            }

            for (int i = 0; i < _legacySections.Count; i++)
            {
                if (values.ContainsSection(_legacySections[i]))
                {
                    return true;
                }
            }

            foreach (var key in _removedDefaults.Keys)
            {
                if (values.Contains(key))
                {
                    return true;
                }
            }

            return false;
        }

        internal void Build(LegacyConfigValues values, MigratedConfigWriter writer)
        {
            _build(values, writer);
        }

        /// <summary>
        /// Reports present removed keys whose value differs from the recorded default, as
        /// "Section.Key", sorted case-insensitively. Absent keys are skipped.
        /// </summary>
        internal List<string> FindCustomizedDroppedKeys(LegacyConfigValues values)
        {
            var dropped = new List<string>();
            foreach (var pair in _removedDefaults)
            {
                if (!values.TryGet(pair.Key, out string value))
                {
                    continue;
                }

                if (!ValuesEquivalent(value, pair.Value))
                {
                    dropped.Add($"{pair.Key.Section}.{pair.Key.Key}");
                }
            }

            dropped.Sort(StringComparer.OrdinalIgnoreCase);
            return dropped;
        }

        /// <summary>
        /// Text is compared first, trimmed and case-insensitive, then numbers within 0.0001. For
        /// example, "1.0" and "1" differ as text but parse to equal floats, so they count as
        /// equivalent.
        /// </summary>
        private static bool ValuesEquivalent(string left, string right)
        {
            if (string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return float.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out float leftFloat) &&
                float.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out float rightFloat) &&
                Math.Abs(leftFloat - rightFloat) < 0.0001f;
        }
    }

    internal sealed class LegacyConfigValues
    {
        /// <summary>
        /// _values is keyed by the section exactly as written in the file. _numberedValues holds
        /// the same values under the renamed section name.
        /// </summary>
        private readonly Dictionary<(string Section, string Key), string> _values = new Dictionary<(string Section, string Key), string>();
        private readonly Dictionary<(string Section, string Key), string> _numberedValues = new Dictionary<(string Section, string Key), string>();
        private readonly HashSet<string> _sections = new HashSet<string>(StringComparer.Ordinal);

        private LegacyConfigValues()
        {
        }

        internal static LegacyConfigValues Read(string path)
        {
            var values = new LegacyConfigValues();
            string section = string.Empty;
            // Values under a numbered section header are also recorded under its renamed section.
            string numberedSection = null;

            // INI-style parse that trims each line and skips blanks and "#" comments. A bracketed
            // line sets the current section. Keys before any header fall under the empty section,
            // and a repeated key keeps its last value.
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    values._sections.Add(section);
                    string normalizedHeader = ConfigSectionNameMigration.RenameSectionHeaders(line, out int renamedHeaders);
                    // When the header was rewritten, the rewritten name without brackets becomes
                    // the alias for the values that follow. Otherwise the alias is cleared so
                    // values are not filed under the previous section's alias.
                    numberedSection = renamedHeaders > 0
                        ? normalizedHeader.Substring(1, normalizedHeader.Length - 2)
                        : null;
                    continue;
                }

                int equals = line.IndexOf('=');
                // Skips lines with no "=" (index -1) and lines with an empty key (index 0). The
                // split is at the first "=", so a value may itself contain "=".
                if (equals <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                values._values[(section, key)] = value;
                if (numberedSection != null)
                {
                    values._numberedValues[(numberedSection, key)] = value;
                }
            }

            return values;
        }

        internal bool Contains(ConfigDefinition definition)
        {
            return _values.ContainsKey((definition.Section, definition.Key));
        }

        internal bool ContainsSection(string section)
        {
            return _sections.Contains(section);
        }

        /// <summary>
        /// Whether the file already holds the current layout's marker key, under its named or a
        /// numbered section.
        /// </summary>
        internal bool ContainsCurrentLayoutMarker()
        {
            // Scans every stored key, so the marker is found under the exact section or a numbered
            // one.
            foreach (var key in _values.Keys)
            {
                if (LegacyConfigMigrator.IsCurrentLayoutMarker(key.Section, key.Key))
                {
                    return true;
                }
            }

            return false;
        }

        internal bool TryGet(ConfigDefinition definition, out string value)
        {
            return _values.TryGetValue((definition.Section, definition.Key), out value);
        }

        /// <summary>
        /// Checks the new names first, then values read under numbered sections that rename to
        /// them, then the historical names.
        /// </summary>
        internal string Find(string section, string key, params ConfigDefinition[] legacy)
        {
            // Find("Spawning", "X", old) returns the value from "[Spawning]" if present, else one
            // read under a numbered header renamed to Spawning, else the first legacy definition
            // found. It returns null when none is found.
            if (_values.TryGetValue((section, key), out string value))
            {
                return value;
            }

            if (_numberedValues.TryGetValue((section, key), out value))
            {
                return value;
            }

            for (int i = 0; i < legacy.Length; i++)
            {
                if (_values.TryGetValue((legacy[i].Section, legacy[i].Key), out value))
                {
                    return value;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Builds INI text in call order. A section header is emitted only when the section differs
    /// from the previous write, so writes should be grouped by section; returning to an earlier
    /// section emits a second header.
    /// </summary>
    internal sealed class MigratedConfigWriter
    {
        private readonly LegacyConfigValues _values;
        private readonly StringBuilder _text = new StringBuilder();
        private readonly HashSet<(string Section, string Key)> _written = new HashSet<(string Section, string Key)>();
        private string _section;

        internal MigratedConfigWriter(LegacyConfigValues values)
        {
            _values = values;
        }

        internal void Write(string section, string key, string value)
        {
            // A null value writes nothing and is not recorded, so carrying an absent setting
            // leaves it out of the new file.
            if (value == null)
            {
                return;
            }

            if (!string.Equals(section, _section, StringComparison.Ordinal))
            {
                // Puts a blank line between sections but not before the first one.
                if (_text.Length > 0)
                {
                    _text.AppendLine();
                }

                _text.Append('[').Append(section).AppendLine("]");
                _section = section;
            }

            _text.Append(key).Append(" = ").AppendLine(value);
            // Recorded so that HasWritten can confirm the marker was emitted.
            _written.Add((section, key));
        }

        internal void Carry(string section, string key, params ConfigDefinition[] legacy)
        {
            Write(section, key, _values.Find(section, key, legacy));
        }

        /// <summary>
        /// Keeps an existing nonblank marker value. Otherwise it derives one from the legacy weight
        /// divided by legacyBaseWeight, clamped to [0, 5], with at most three decimals, and falls
        /// back to "1" if the legacy value is missing or unparseable. For example, 30 / 20 gives
        /// "1.5" and 200 / 20 clamps to "5".
        /// </summary>
        internal void CarrySpawnWeightMultiplier(ConfigDefinition legacyWeight, float legacyBaseWeight)
        {
            string value = _values.Find(
                LegacyConfigMigrator.CurrentLayoutMarker.Section,
                LegacyConfigMigrator.CurrentLayoutMarker.Key);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "1";
                if (_values.TryGet(legacyWeight, out string legacyValue) &&
                    float.TryParse(legacyValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float legacyFloat))
                {
                    value = Math.Max(0f, Math.Min(5f, legacyFloat / legacyBaseWeight))
                        .ToString("0.###", CultureInfo.InvariantCulture);
                }
            }

            // Always writes the marker, so a build callback that calls this method passes
            // TryMigrate's HasWritten check.
            Write(LegacyConfigMigrator.CurrentLayoutMarker.Section, LegacyConfigMigrator.CurrentLayoutMarker.Key, value);
        }

        internal bool HasWritten(ConfigDefinition definition)
        {
            return _written.Contains((definition.Section, definition.Key));
        }

        public override string ToString()
        {
            // The accumulated text is exactly what TryMigrate writes to the config file.
            return _text.ToString();
        }
    }
}
