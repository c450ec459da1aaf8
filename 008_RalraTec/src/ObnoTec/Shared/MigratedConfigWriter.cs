namespace ObnoTec.Shared
{
    using System;
    using System.Globalization;
    using System.Text;
    using BepInEx.Configuration;

    /// <summary>
    /// Accumulates the text of a migrated config file: a section heading whenever the section
    /// changes, then one <c>key = value</c> line per setting.
    /// </summary>
    internal sealed class MigratedConfigWriter
    {
        /// <summary>
        /// Read-only source for Carry and CarrySpawnWeightMultiplier; the writer never changes it.
        /// </summary>
        private readonly LegacyConfigValues _values;
        private readonly StringBuilder _text = new StringBuilder();
        private string _section;

        /// <summary>
        /// Records each (section, key) that got a line, so HasWritten can tell which settings still
        /// need a default. Sections and keys are compared case-sensitively.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(string, string)> _written =
            new System.Collections.Generic.HashSet<(string, string)>();

        /// <param name="values">Preserved values of the settings being migrated.</param>
        internal MigratedConfigWriter(LegacyConfigValues values)
        {
            this._values = values;
        }

        /// <summary>Appends one raw line, opening a section the first time it appears.</summary>
        internal void Write(string section, string key, string value)
        {
            // A null value means there is nothing to carry, so the key gets no line and HasWritten
            // stays false for it.
            if (value == null)
            {
                return;
            }

            // A heading is opened only when the section differs from the previous call, so callers
            // must write each section's keys together; returning to an earlier section writes that
            // heading a second time.
            if (!string.Equals(section, this._section, StringComparison.Ordinal))
            {
                // A blank line separates sections, but none goes before the first heading.
                if (this._text.Length > 0)
                {
                    this._text.AppendLine();
                }

                this._text.Append('[').Append(section).AppendLine("]");
                this._section = section;
            }

            this._text.Append(key).Append(" = ").AppendLine(value);
            this._written.Add((section, key));
        }

        /// <summary>Writes the preserved value, falling back to the legacy keys the definition replaced.</summary>
        internal void Carry(string section, string key, params ConfigDefinition[] legacy)
        {
            this.Write(section, key, this._values.Find(section, key, legacy));
        }

        /// <summary>
        /// Converts a pre-existing fixed weight into a multiplier of <paramref name="legacyBaseWeight"/>,
        /// clamped to 0..5. Without a usable legacy weight the multiplier is 1.
        /// </summary>
        internal void CarrySpawnWeightMultiplier(
            ConfigDefinition legacyWeight,
            float legacyBaseWeight)
        {
            // A value already stored under the current-layout key is kept as it is and not
            // recomputed.
            var multiplier = this._values.Find(
                LegacyConfigMigrator.CurrentLayoutMarker.Section,
                LegacyConfigMigrator.CurrentLayoutMarker.Key);

            if (string.IsNullOrWhiteSpace(multiplier))
            {
                // Without a usable legacy weight, or when it doesn't parse, the neutral multiplier
                // 1 is written.
                multiplier = "1";
                if (this._values.TryGet(legacyWeight, out var weight)
                    && float.TryParse(
                        weight,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var parsedWeight))
                {
                    // Example: a legacy weight of 30 with a base of 10 gives 3; a weight of 80
                    // gives 8, clamped to 5. A base of 0 gives infinity, which clamps to 5 (or NaN
                    // for a weight of 0).
                    multiplier = Math.Max(0f, Math.Min(5f, parsedWeight / legacyBaseWeight))
                        .ToString("0.###", CultureInfo.InvariantCulture);
                }
            }

            this.Write(
                LegacyConfigMigrator.CurrentLayoutMarker.Section,
                LegacyConfigMigrator.CurrentLayoutMarker.Key,
                multiplier);
        }

        /// <summary>True when <paramref name="definition"/> was given a line.</summary>
        internal bool HasWritten(ConfigDefinition definition)
        {
            return this._written.Contains((definition.Section, definition.Key));
        }

        public override string ToString()
        {
            return this._text.ToString();
        }
    }
}
