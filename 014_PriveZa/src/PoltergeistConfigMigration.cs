/*
 * Carries an older Poltergeist config forward into the current layout, then tidies the current
 * file. TryMigrate hands LegacyConfigMigrator a LegacyMigrationSpec whose Build callback copies
 * chosen settings into the new sections. RetuneUntouchedDefaults drops entries that are still at
 * an old default, but only when the file's own recorded default agrees. RetireReplacedEntries
 * first moves Combat.AttackRange and the old hidden-seconds pair into their replacements, then
 * removes retired keys. Decisions read the raw file lines through TryReadStoredEntry and
 * FindEntryLines, which also see the "# Default value:" comment beside each entry, and every
 * direct rewrite of the file is followed by Reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace PriveZa
{
    /// <summary>
    /// Config settings written before this release are worth carrying over. This replaces the matching
    /// defaults in the new file; settings that were already at a default simply take the new default.
    /// </summary>
    internal static class PoltergeistConfigMigration
    {
        /// <summary>
        /// Every log line from this class starts with this name in square brackets.
        /// </summary>
        private const string CreatureName = "Passenger";
        /// <summary>
        /// This is the prefix of the comment BepInEx writes above each entry. TryReadStoredEntry
        /// takes the trimmed text after it as that entry's recorded default.
        /// </summary>
        private const string DefaultValueComment = "# Default value:";

        // Distinguishes "the entry is absent" from an entry whose stored value is the empty string.
        private const string AbsentSentinel = "\0absent";

        // Combat.AttackRange was replaced by Combat.StandOff.
        private const string SectionCombat = "Combat";
        /// <summary>
        /// MoveAttackRangeToStandOff treats a stored value as an untouched AttackRange default when
        /// it equals the file's recorded default and that default is either 1.9 or 2.2. Build
        /// checks only against 2.2.
        /// </summary>
        private const string OldAttackRangeDefault = "2.2";
        private const string StandOffDefault = "1.9";
        /// <summary>
        /// A moved AttackRange is clamped into this inclusive range. For example, 12 becomes 8 and
        /// 0.1 becomes 0.5.
        /// </summary>
        private const float StandOffMin = 0.5f;
        private const float StandOffMax = 8f;
        /// <summary>
        /// These section names belong to the current layout. Numbered names such as "50 - Combat"
        /// appear only in the legacy spec below.
        /// </summary>
        private const string SectionAbilities = "Abilities";
        private const string SectionHaunt = "Haunt";
        private const string SectionPresentation = "Audio and Presentation";
        private const string SectionPossession = "Possession";

        // Abilities.HiddenSecondsMin and HiddenSecondsMax moved to Haunt.HiddenWindowMinSeconds and
        // HiddenWindowMaxSeconds.
        private const string OldHiddenSecondsMinDefault = "8";
        private const string OldHiddenSecondsMaxDefault = "15";
        /// <summary>
        /// Carried hidden-window values must lie within 2 to 300, inclusive, and a set new entry is
        /// clamped into the same range. The two defaults are used for an unset side when checking
        /// that the window's minimum stays at or below its maximum.
        /// </summary>
        private const float HiddenWindowRangeMin = 2f;
        private const float HiddenWindowRangeMax = 300f;
        private const float HiddenWindowMinDefault = 15f;
        private const float HiddenWindowMaxDefault = 45f;

        // Old defaults that re-tune to the current default while an entry is still at them.
        private const string OldScreamRangeDefault = "7";
        /// <summary>
        /// These old defaults are matched through RetunedDefaults, where one key can appear with
        /// several old defaults. The old defaults for a key all differ numerically, so a stored
        /// value can match at most one of them.
        /// </summary>
        private const string OldScreamConeDegreesDefault = "40";
        private const string OldHiddenWindowMinDefault = "40";
        private const string OldAmbientIntervalMaxDefault = "40";

        /// <summary>
        /// These are further old defaults for HiddenWindowMaxSeconds and StareMinSeconds. They sit
        /// in RetunedDefaults next to the other old defaults for the same keys.
        /// </summary>
        private const string W8B2HiddenWindowMaxDefault = "90";
        private const string W8B2StareMinDefault = "6";

        /// <summary>
        /// These are old defaults for eight different Haunt settings, and each one is paired with
        /// its key in RetunedDefaults.
        /// </summary>
        private const string W8E1HiddenWindowMinDefault = "4";
        private const string W8E1HiddenWindowMaxDefault = "12";
        private const string W8E1VisibleFloorDefault = "0.5";
        private const string W8E1VisibleCeilingDefault = "0.8";
        private const string W8E1AmbientIntervalMinDefault = "10";
        private const string W8E1AmbientIntervalMaxDefault = "30";
        private const string W8E1StareMinDefault = "8";
        private const string W8E1StareMaxDefault = "20";

        /// <summary>
        /// These are old defaults for Combat.LiftHoldSeconds and
        /// Abilities.PossessionDurationSeconds, both retuned through RetunedDefaults.
        /// </summary>
        private const string OldLiftHoldSecondsDefault = "1.2";
        private const string OldPossessionDurationSecondsDefault = "20";

        /// <summary>
        /// This is the old default for Possession.DiveMinRange, retuned through RetunedDefaults.
        /// </summary>
        private const string OldDiveMinRangeDefault = "6";

        internal static bool TryMigrate(ConfigFile config, ManualLogSource log)
        {
            // The result of LegacyConfigMigrator for Spec is passed through unchanged. The log
            // argument may be null here and in every method of this class, since each log call
            // uses ?. .
            return LegacyConfigMigrator.TryMigrate(config, log, Spec);
        }

        /// <summary>
        /// Re-tunes entries that are still at an old default, so they take the current default.
        /// A changed value stays.
        /// </summary>
        internal static void RetuneUntouchedDefaults(ConfigFile config, ManualLogSource log)
        {
            // Without a file nothing is stored, so no entry can be at an old default.
            string path = config.ConfigFilePath;
            if (!File.Exists(path))
            {
                return;
            }

            // A failed read keeps every value as stored rather than guessing which entries are
            // untouched.
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                // Message is the only detail logged, and the method returns without changing
                // anything.
                log?.LogWarning("[" + CreatureName + "] Could not read the config to apply " +
                    "changed defaults: " + ex.Message + " Stored values are kept.");
                return;
            }

            // The lines are read once, before this loop, so every pair for the same key tests the
            // same stored text. At most one pair matches per key.
            foreach (KeyValuePair<ConfigDefinition, string> entry in RetunedDefaults)
            {
                string value;
                string recordedDefault;

                // Both the stored value and the file's recorded default must equal the old
                // default. For example, HiddenWindowMaxSeconds = 90 under "# Default value: 90" is
                // retuned, but 90 under "# Default value: 120" was set by hand and stays. An entry
                // with no default comment directly above it never matches, because IsExactly
                // returns false for a null recorded default.
                if (TryReadStoredEntry(lines, entry.Key, out value, out recordedDefault) &&
                    IsExactly(value, entry.Value) &&
                    IsExactly(recordedDefault, entry.Value))
                {
                    // Binding claims the stored entry, and Remove then drops it from the config,
                    // so a later bind of this key finds no stored value and takes its current
                    // default. The default passed to Bind does not matter, because the entry is
                    // known to be stored.
                    config.Bind(entry.Key, value);
                    config.Remove(entry.Key);
                    log?.LogInfo("[" + CreatureName + "] " + entry.Key.Section + "." + entry.Key.Key +
                        " was still at the old default " + value +
                        " and now uses the current default.");
                }
            }
        }

        /// <summary>
        /// Moves the old attack range into its replacement, then removes retired settings.
        /// </summary>
        internal static void RetireReplacedEntries(ConfigFile config, ManualLogSource log)
        {
            // These three run first because each reads and removes its own retired keys and logs
            // its own outcome. MoveAttackRangeToStandOff, in particular, reads the AttackRange
            // line from the file before the loop below binds and removes that key.
            MoveAttackRangeToStandOff(config, log);
            RetireHiddenCadence(config, log);
            RetirePossessionRange(config, log);

            foreach (ConfigDefinition retired in RetiredEntries)
            {
                // Binding with AbsentSentinel as the default returns the stored text when the key
                // exists and the sentinel when it does not. A stored empty string is therefore
                // still reported as removed.
                string stored = config.Bind(retired, AbsentSentinel).Value;
                config.Remove(retired);

                // AttackRange was already reported when it moved.
                if (stored != AbsentSentinel && !retired.Equals(AttackRange))
                {
                    // MoveAttackRangeToStandOff also logs AttackRange when it keeps an existing
                    // StandOff or drops a default or non-numeric value, so this loop never logs
                    // that key a second time.
                    log?.LogInfo("[" + CreatureName + "] Removed retired setting " + retired.Section + "." +
                        retired.Key + " = " + stored + ". It no longer has any effect.");
                }
            }
        }

        /// <summary>
        /// Removes Abilities.GhostConcealSeconds and GhostCrossingSeconds, then moves Abilities.HiddenSecondsMin
        /// and HiddenSecondsMax into the Haunt hidden window. A value is carried only when its new entry is not
        /// set, it is a number in the new range other than its old default, and the pair stays ordered.
        /// An unreadable file leaves the window at its defaults.
        /// </summary>
        private static void RetireHiddenCadence(ConfigFile config, ManualLogSource log)
        {
            // The two ghost timings are only reported. Unlike the hidden pair, they never carry
            // into a new entry.
            foreach (ConfigDefinition retired in new[] { GhostConcealSeconds, GhostCrossingSeconds })
            {
                // A null result means the key was not stored, so nothing is logged for it.
                string stored = TakeStored(config, retired);
                if (stored != null)
                {
                    log?.LogInfo("[" + CreatureName + "] Removed retired setting " + retired.Section +
                        "." + retired.Key + " = " + stored + ". It no longer has any effect.");
                }
            }

            // TakeStored removes both old entries from the config before the file is touched, so
            // they are gone even when the move below throws.
            string min = TakeStored(config, HiddenSecondsMin);
            string max = TakeStored(config, HiddenSecondsMax);
            // When neither old entry was stored there is nothing to move, and the file is not
            // read.
            if (min == null && max == null)
            {
                return;
            }

            try
            {
                // There is no existence check before this read. A missing or unreadable file
                // throws into the catch below, which only logs a warning.
                string[] lines = File.ReadAllLines(config.ConfigFilePath);

                bool minIsSet;
                // A new entry present in the file counts as set even when its text is not a
                // number. A set entry is never overwritten by an old value.
                float partnerMin = StoredHiddenWindow(lines, HiddenWindowMin,
                    HiddenWindowMinDefault, out minIsSet);
                bool maxIsSet;
                float partnerMax = StoredHiddenWindow(lines, HiddenWindowMax,
                    HiddenWindowMaxDefault, out maxIsSet);

                float carriedMin = 0f;
                float carriedMax = 0f;
                // An old value carries only if it was stored, its new entry is unset, and
                // IsCarriable accepts it. For example, HiddenSecondsMin = 20 with no
                // HiddenWindowMinSeconds line gives carriedMin 20, while HiddenSecondsMin = 8.0
                // equals its old default 8 and is dropped.
                bool minCarriable = min != null && !minIsSet && IsCarriable(min, OldHiddenSecondsMinDefault, out carriedMin);
                bool maxCarriable = max != null && !maxIsSet && IsCarriable(max, OldHiddenSecondsMaxDefault, out carriedMax);

                // Each carried value is checked against the partner it will end up with.
                string minConflict = null;
                string maxConflict = null;
                // The minimum is checked first, against the maximum it will sit beside: the set
                // maximum (clamped), else the carried maximum, else the default 45. For example, a
                // minimum of 50 with a maximum of 15 (the old default, so not carried) meets the
                // default 45, and the minimum is refused.
                float effectiveMax = maxIsSet ? partnerMax : maxCarriable ? carriedMax : HiddenWindowMaxDefault;
                if (minCarriable && carriedMin > effectiveMax)
                {
                    minCarriable = false;
                    minConflict = "which is above " + HiddenWindowMax.Section + "." + HiddenWindowMax.Key +
                        " (" + FormatSeconds(effectiveMax) + ")";
                }
                // The maximum is checked next, against the minimum that survived, so a refused
                // minimum no longer counts. For example, with min 100 and max 60 and both new
                // entries unset, 100 > 60 refuses the minimum. The effective minimum then becomes
                // the default 15, and 60 carries.
                float effectiveMin = minIsSet ? partnerMin : minCarriable ? carriedMin : HiddenWindowMinDefault;
                if (maxCarriable && carriedMax < effectiveMin)
                {
                    maxCarriable = false;
                    maxConflict = "which is below " + HiddenWindowMin.Section + "." + HiddenWindowMin.Key +
                        " (" + FormatSeconds(effectiveMin) + ")";
                }

                // Each old value that was stored is reported, minimum first and then maximum,
                // whether or not it carries. Only carried values are written to the file.
                var carried = new List<KeyValuePair<ConfigDefinition, string>>();
                if (min != null)
                {
                    ReportHiddenWindow(log, HiddenSecondsMin, HiddenWindowMin, min,
                        OldHiddenSecondsMinDefault, HiddenWindowMinDefault, minIsSet, minCarriable, minConflict);
                    if (minCarriable)
                    {
                        carried.Add(new KeyValuePair<ConfigDefinition, string>(HiddenWindowMin, min));
                    }
                }
                if (max != null)
                {
                    ReportHiddenWindow(log, HiddenSecondsMax, HiddenWindowMax, max,
                        OldHiddenSecondsMaxDefault, HiddenWindowMaxDefault, maxIsSet, maxCarriable, maxConflict);
                    if (maxCarriable)
                    {
                        carried.Add(new KeyValuePair<ConfigDefinition, string>(HiddenWindowMax, max));
                    }
                }

                // When nothing carries, the file stays as it was read. The old entries are already
                // out of the config through TakeStored.
                if (carried.Count > 0)
                {
                    WriteCarriedHiddenWindow(config, lines, carried);
                }
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, so the warning shows the innermost
                // cause.
                log?.LogWarning("[" + CreatureName + "] Could not move " +
                    HiddenSecondsMin.Section + "." + HiddenSecondsMin.Key + " and " + HiddenSecondsMax.Key +
                    " to " + HiddenWindowMin.Section + ": " + ex.GetBaseException().Message +
                    " The hidden window uses its defaults.");
            }
        }

        /// <summary>
        /// Returns the stored value of a retired entry and removes the entry, or null when it has no stored value.
        /// </summary>
        private static string TakeStored(ConfigFile config, ConfigDefinition retired)
        {
            // This is the same sentinel bind as in RetireReplacedEntries. Remove follows
            // unconditionally, so the temporary binding made for an absent key is dropped again.
            string stored = config.Bind(retired, AbsentSentinel).Value;
            config.Remove(retired);
            return stored == AbsentSentinel ? null : stored;
        }

        private static bool TryParseFinite(string text, out float value)
        {
            // The invariant culture makes "2.5" parse the same under any system locale. NaN and
            // the infinities, which float.TryParse can produce, are rejected.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                   !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// A stored hidden-window end carries forward only when it differs from its old default and is a
        /// finite number in the new range.
        /// </summary>
        private static bool IsCarriable(string stored, string oldDefault, out float value)
        {
            // The old-default test compares numbers through IsExactly, so "15.0" counts as the
            // default 15. The bounds are inclusive: 2 and 300 carry, while 1.9 and 301 do not.
            return TryParseFinite(stored, out value) && !IsExactly(stored, oldDefault) &&
                   value >= HiddenWindowRangeMin && value <= HiddenWindowRangeMax;
        }

        /// <summary>
        /// The effective value of one side of the hidden window. A set entry is clamped to the range;
        /// anything else is the fallback.
        /// </summary>
        private static float StoredHiddenWindow(string[] lines, ConfigDefinition definition,
            float fallback, out bool isSet)
        {
            string value;
            string recordedDefault;
            // If the key appears more than once, the last matching line decides, because
            // TryReadStoredEntry keeps overwriting on each match.
            isSet = TryReadStoredEntry(lines, definition, out value, out recordedDefault);

            float seconds;
            // An entry that is present but not a number reports isSet as true and still returns
            // the fallback. It blocks carrying, yet its side is judged by the default:
            // HiddenWindowMaxSeconds = abc makes the effective maximum 45.
            if (!isSet || !TryParseFinite(value, out seconds))
            {
                return fallback;
            }
            // A stored 500 counts as 300, and 0.5 counts as 2, when a carried partner is checked
            // against it.
            return Math.Max(HiddenWindowRangeMin, Math.Min(HiddenWindowRangeMax, seconds));
        }

        private static string FormatSeconds(float seconds)
        {
            // Invariant formatting keeps a dot as the decimal separator in log text under any
            // locale.
            return seconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reports how one retired setting was settled.
        /// </summary>
        private static void ReportHiddenWindow(ManualLogSource log, ConfigDefinition from, ConfigDefinition to,
            string stored, string oldDefault, float toDefault, bool toIsSet, bool carry, string conflict)
        {
            string fromRef = from.Section + "." + from.Key;
            string toRef = to.Section + "." + to.Key;
            // Every branch that neither keeps a set entry nor carries a value ends at the new
            // entry's default, so one note serves them all.
            string note = toRef + " uses its default " + FormatSeconds(toDefault) + ".";

            // The branches follow the carry rules in order: a set new entry wins first, then a
            // carry, then the reason for refusal. The last branch can only be a finite number, not
            // the old default and not in conflict, which leaves a value outside 2 to 300.
            if (toIsSet)
            {
                log?.LogInfo("[" + CreatureName + "] Removed " + fromRef + " = " + stored + "; " + toRef +
                    " is already set and is kept.");
            }
            else if (carry)
            {
                log?.LogInfo("[" + CreatureName + "] Moved " + fromRef + " = " + stored + " to " + toRef + ".");
            }
            else
            {
                float seconds;
                if (!TryParseFinite(stored, out seconds))
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + fromRef + " = " + stored +
                        ", which is not a number; " + note);
                }
                else if (IsExactly(stored, oldDefault))
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + fromRef + " (still at its default); " + note);
                }
                else if (conflict != null)
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + fromRef + " = " + stored + ", " + conflict +
                        "; " + note);
                }
                else
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + fromRef + " = " + stored +
                        ", which is outside the range " + FormatSeconds(HiddenWindowRangeMin) + "-" +
                        FormatSeconds(HiddenWindowRangeMax) + " of " + toRef + "; " + note);
                }
            }
        }

        /// <summary>
        /// Writes the file directly: the retired entry lines are dropped and the carried values are inserted
        /// under the Haunt section, which is added when missing. The config is then reloaded.
        /// </summary>
        private static void WriteCarriedHiddenWindow(ConfigFile config, string[] lines,
            List<KeyValuePair<ConfigDefinition, string>> carried)
        {
            // This collects the line indices of all four old Abilities entries, including
            // duplicates. Only those key = value lines are dropped, and the comment lines above
            // them stay.
            var replaced = new HashSet<int>();
            foreach (ConfigDefinition definition in new[]
                     { GhostConcealSeconds, GhostCrossingSeconds, HiddenSecondsMin, HiddenSecondsMax })
            {
                replaced.UnionWith(FindEntryLines(lines, definition));
            }

            // The capacity covers the kept lines plus the carried entries, a possible blank line
            // and a possible new header.
            var output = new List<string>(lines.Length + carried.Count + 2);
            for (int i = 0; i < lines.Length; i++)
            {
                if (!replaced.Contains(i))
                {
                    output.Add(lines[i]);
                }
            }

            // Each line is trimmed and compared ordinally against the exact "[Haunt]" header.
            int hauntHeader = output.FindIndex(
                delegate(string line) { return string.Equals(line.Trim(), "[" + SectionHaunt + "]", StringComparison.Ordinal); });
            if (hauntHeader < 0)
            {
                // A blank line goes before the new section unless the file is empty or already
                // ends with a blank line.
                if (output.Count > 0 && output[output.Count - 1].Trim().Length > 0)
                {
                    output.Add(string.Empty);
                }
                output.Add("[" + SectionHaunt + "]");
                hauntHeader = output.Count - 1;
            }
            // Each insert goes directly under the header and pushes earlier inserts down. When
            // both values carry, the maximum line ends up above the minimum line.
            foreach (KeyValuePair<ConfigDefinition, string> entry in carried)
            {
                // The stored text is copied verbatim in "Key = value" form, so "20.0" stays
                // "20.0".
                output.Insert(hauntHeader + 1, entry.Key.Key + " = " + entry.Value);
            }

            // UTF8Encoding(false) writes no byte order mark. Reload makes the ConfigFile reread
            // the rewritten file, so it sees the carried values.
            File.WriteAllLines(config.ConfigFilePath, output, new System.Text.UTF8Encoding(false));
            config.Reload();
        }

        /// <summary>
        /// Removes Abilities.PossessionRange. A value still at its recorded default (3 when none is recorded)
        /// is reported as untouched; any other value is reported with its number.
        /// </summary>
        private static void RetirePossessionRange(ConfigFile config, ManualLogSource log)
        {
            // This is the same sentinel bind and unconditional Remove as TakeStored. An absent
            // entry returns before the file is read.
            var definition = new ConfigDefinition(SectionAbilities, "PossessionRange");
            string stored = config.Bind(definition, AbsentSentinel).Value;
            config.Remove(definition);
            if (stored == AbsentSentinel)
            {
                return;
            }

            string recordedDefault = null;
            bool readable = true;

            try
            {
                // A missing file leaves recordedDefault null, and the check below then compares
                // against 3.
                if (File.Exists(config.ConfigFilePath))
                {
                    TryReadStoredEntry(File.ReadAllLines(config.ConfigFilePath), definition,
                        out string _, out recordedDefault);
                }
            }
            catch (Exception)
            {
                // Without the file the recorded default cannot be determined.
                readable = false;
            }

            // Untouched requires a readable file, a finite stored number and numeric equality with
            // the recorded default, or with 3 when none is recorded. For example, "3.0" with no
            // default comment is untouched, while "3" under "# Default value: 4" is reported with
            // its number. After any failed read the value is reported with its number too.
            bool untouched = readable && float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture,
                out float storedValue) && !float.IsNaN(storedValue) && !float.IsInfinity(storedValue) &&
                float.TryParse(recordedDefault ?? "3", NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float defaultValue) && storedValue == defaultValue;
            // Both messages point to the dive-range settings, but only the untouched one leaves
            // out the stored value.
            log?.LogInfo("[" + CreatureName + "] Removed " + SectionAbilities + "." +
                definition.Key + (untouched
                ? " (still at its default). The possession dive uses Possession.DiveMinRange and Possession.DiveMaxRange."
                : " = " + stored +
                    ". It has no effect: the possession dive uses Possession.DiveMinRange and Possession.DiveMaxRange."));
        }

        /// <summary>
        /// Moves a stored Combat.AttackRange value into Combat.StandOff. A set StandOff is kept; an AttackRange
        /// still at its default or not a number is removed; any other value moves, limited to StandOff's range.
        /// </summary>
        private static void MoveAttackRangeToStandOff(ConfigFile config, ManualLogSource log)
        {
            // A missing file means there is no stored AttackRange to move, and nothing is logged.
            string path = config.ConfigFilePath;
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(path);

                string stored;
                string recordedDefault;
                // The method returns silently when the file has no AttackRange line in the Combat
                // section.
                if (!TryReadStoredEntry(lines, AttackRange, out stored, out recordedDefault))
                {
                    return;
                }

                string refAttackRange = AttackRange.Section + "." + AttackRange.Key;
                string refStandOff = StandOff.Section + "." + StandOff.Key;

                string existing;
                string existingDefault;
                // Any StandOff line in Combat wins, whatever its value. The AttackRange line stays
                // in the file here, and the retire loop in RetireReplacedEntries removes that key
                // from the config afterwards.
                if (TryReadStoredEntry(lines, StandOff, out existing, out existingDefault))
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + refAttackRange + " = " + stored + "; " +
                        refStandOff + " is already set and is kept.");
                    return;
                }

                // Untouched requires the stored value to equal the file's recorded default and
                // that default to be 1.9 or 2.2. For example, "2.2" under "# Default value: 2.2"
                // is dropped, but "2.2" under "# Default value: 3", or with no default comment at
                // all, moves as 2.2.
                if (IsExactly(stored, recordedDefault) && (IsExactly(recordedDefault, StandOffDefault) || IsExactly(recordedDefault, OldAttackRangeDefault)))
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + refAttackRange + " (still at its default); " +
                        refStandOff + " uses its default 1.9.");
                    return;
                }

                float seconds;
                if (!float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) ||
                    float.IsNaN(seconds) || float.IsInfinity(seconds))
                {
                    log?.LogInfo("[" + CreatureName + "] Removed " + refAttackRange + " = " + stored +
                        ", which is not a number; " + refStandOff + " uses its default 1.9.");
                    return;
                }

                // When the number is already in range, the original text is written unchanged, so
                // "3.50" stays "3.50". Otherwise the clamped number is formatted with the
                // invariant culture.
                float clamped = Math.Max(StandOffMin, Math.Min(StandOffMax, seconds));
                string value = clamped == seconds ? stored : clamped.ToString(CultureInfo.InvariantCulture);

                // This list is never empty here, because FindEntryLines applies the same section
                // and key rules as the TryReadStoredEntry call that found the line. StandOff takes
                // the place of the last AttackRange line, so it lands in the Combat section, and
                // earlier duplicates are dropped.
                List<int> replaced = FindEntryLines(lines, AttackRange);
                int insertAt = replaced[replaced.Count - 1];
                var output = new List<string>(lines.Length);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i == insertAt)
                    {
                        output.Add(StandOff.Key + " = " + value);
                    }
                    else if (!replaced.Contains(i))
                    {
                        output.Add(lines[i]);
                    }
                }

                // The file is written without a byte order mark and reloaded, so the ConfigFile
                // sees the new StandOff line.
                File.WriteAllLines(path, output, new System.Text.UTF8Encoding(false));
                config.Reload();

                log?.LogInfo("[" + CreatureName + "] Moved " + refAttackRange + " = " + stored + " to " + refStandOff +
                    (clamped == seconds ? "." : ", limited to its range: " + value + "."));
            }
            catch (Exception ex)
            {
                // Read and write failures both land here. Only a warning is logged, and the retire
                // loop in RetireReplacedEntries still runs afterwards.
                log?.LogWarning("[" + CreatureName + "] Could not move Combat.AttackRange to Combat.StandOff: " +
                    ex.GetBaseException().Message + " StandOff uses its default 1.9.");
            }
        }

        /// <summary>
        /// Line numbers of the entry lines for one key. A duplicated key yields all of its lines.
        /// </summary>
        private static List<int> FindEntryLines(string[] lines, ConfigDefinition definition)
        {
            // The parsing matches TryReadStoredEntry: comment lines are skipped, a bracketed line
            // starts a section, and a line matches when its text before the first '=' trims to the
            // key. Entries above any header belong to the empty section.
            var matches = new List<int>();
            string section = string.Empty;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split >= 0 && string.Equals(section, definition.Section, StringComparison.Ordinal) &&
                    string.Equals(line.Substring(0, split).Trim(), definition.Key, StringComparison.Ordinal))
                {
                    matches.Add(i);
                }
            }
            return matches;
        }

        private static readonly ConfigDefinition AttackRange = new ConfigDefinition("Combat", "AttackRange");
        private static readonly ConfigDefinition StandOff = new ConfigDefinition("Combat", "StandOff");

        /// <summary>
        /// Every line is scanned, so with a duplicated key the last occurrence decides both the
        /// value and the recorded default. The method returns false, with both outputs null, when
        /// the key is absent.
        /// </summary>
        private static bool TryReadStoredEntry(string[] lines,
            ConfigDefinition definition, out string value, out string recordedDefault)
        {
            value = null;
            recordedDefault = null;
            bool found = false;
            string section = string.Empty;
            string comment = null;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (line.StartsWith(DefaultValueComment, StringComparison.Ordinal))
                    {
                        // This keeps only the latest default comment. Other comment lines in
                        // between, such as a description, do not clear it.
                        comment = line.Substring(DefaultValueComment.Length).Trim();
                    }
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    // A default-value comment directly above the section header is not for its first entry.
                    comment = null;
                    continue;
                }
                int split = line.IndexOf('=');
                if (split >= 0 && string.Equals(section, definition.Section, StringComparison.Ordinal) &&
                    string.Equals(line.Substring(0, split).Trim(), definition.Key, StringComparison.Ordinal))
                {
                    // The value is everything after the first '=', trimmed, so "Key = a=b" reads
                    // as "a=b".
                    value = line.Substring(split + 1).Trim();
                    recordedDefault = comment;
                    found = true;
                }
                // Every non-comment line ends the pending default comment, whether or not it
                // matched, and blank lines count. A comment separated from its entry by a blank
                // line is therefore not recorded.
                comment = null;
            }

            return found;
        }

        /// <summary>
        /// Values compare as floats under the invariant culture when both parse, so "2.20" equals
        /// "2.2". Failing that, they compare as booleans, so "True" equals "true"; otherwise as
        /// trimmed text. A null value always gives false, and a null expected fails all three tests
        /// and gives false too.
        /// </summary>
        private static bool IsExactly(string value, string expected)
        {
            if (value == null)
            {
                return false;
            }

            float storedNumber;
            float expectedNumber;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out storedNumber) &&
                float.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out expectedNumber))
            {
                return storedNumber == expectedNumber;
            }

            bool storedFlag;
            bool expectedFlag;
            if (bool.TryParse(value, out storedFlag) && bool.TryParse(expected, out expectedFlag))
            {
                return storedFlag == expectedFlag;
            }

            // Other values compare after trimming, ignoring case.
            return string.Equals(value.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RetireReplacedEntries binds each of these with the sentinel, removes it and logs it when
        /// stored. AttackRange is listed so that its key leaves the config even when it did not
        /// move.
        /// </summary>
        private static readonly ConfigDefinition[] RetiredEntries = new ConfigDefinition[]
        {
            new ConfigDefinition("Combat", "AttackDamage"),
            new ConfigDefinition("Combat", "AttackCooldown"),
            AttackRange,
            new ConfigDefinition("Combat", "WallPassAttackChance"),
            new ConfigDefinition("Combat", "AttackFeintWeight"),
            new ConfigDefinition("Combat", "WallAssaultWeight"),
            new ConfigDefinition("Combat", "GhostSolidWeight"),
            new ConfigDefinition("Combat", "LungeMaxHits"),
            new ConfigDefinition("Combat", "LungeChance"),

            new ConfigDefinition("Combat", "FakeOutEnabled"),
            new ConfigDefinition("Combat", "FakeOutChance"),
            new ConfigDefinition("Combat", "FakeOutCooldownSeconds"),
            new ConfigDefinition("Haunt", "VisibleBudgetFraction"),
            new ConfigDefinition("Haunt", "RevealsPerTwoMinutes"),
            new ConfigDefinition("Abilities", "PossessionHealthThreshold"),
            new ConfigDefinition("Abilities", "StealthPossessionEnabled"),
            new ConfigDefinition("Haunt", "DiveDuringRevealChance"),
            new ConfigDefinition("Haunt", "MoanWeight"),
            new ConfigDefinition("Haunt", "ChatterWeight"),
            new ConfigDefinition("Haunt", "BreathWeight"),
            new ConfigDefinition("Haunt", "BehindYouWeight"),
            new ConfigDefinition("Audio and Presentation", "MoanVolume"),
            new ConfigDefinition("Audio and Presentation", "ChatterVolume"),
            new ConfigDefinition("Audio and Presentation", "ChatterRange"),
            new ConfigDefinition("Audio and Presentation", "PresenceLoopEnabled"),
            new ConfigDefinition("Abilities", "VanishRepositionEnabled"),
            new ConfigDefinition("Combat", "GhostRecoverySeconds"),
            new ConfigDefinition("Combat", "GhostSolidSeconds"),
            new ConfigDefinition("Combat", "GhostRelocationSeconds"),
            new ConfigDefinition("Combat", "SightingRetreatChance")
        };

        /// <summary>
        /// The two ghost timings are only removed. HiddenSecondsMin and HiddenSecondsMax may carry
        /// into the Haunt pair on the two lines below them.
        /// </summary>
        private static readonly ConfigDefinition GhostConcealSeconds = new ConfigDefinition("Abilities", "GhostConcealSeconds");
        private static readonly ConfigDefinition GhostCrossingSeconds = new ConfigDefinition("Abilities", "GhostCrossingSeconds");
        private static readonly ConfigDefinition HiddenSecondsMin = new ConfigDefinition("Abilities", "HiddenSecondsMin");
        private static readonly ConfigDefinition HiddenSecondsMax = new ConfigDefinition("Abilities", "HiddenSecondsMax");
        private static readonly ConfigDefinition HiddenWindowMin = new ConfigDefinition("Haunt", "HiddenWindowMinSeconds");
        private static readonly ConfigDefinition HiddenWindowMax = new ConfigDefinition("Haunt", "HiddenWindowMaxSeconds");

        /// <summary>
        /// Each pair is a setting and one of its old defaults, tried in this order by
        /// RetuneUntouchedDefaults. A key can appear more than once, always with differing old
        /// defaults.
        /// </summary>
        private static readonly KeyValuePair<ConfigDefinition, string>[] RetunedDefaults = new[]
        {
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionPresentation, "ScreamRange"), OldScreamRangeDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionPresentation, "ScreamConeDegrees"), OldScreamConeDegreesDefault),
            new KeyValuePair<ConfigDefinition, string>(
                HiddenWindowMin, OldHiddenWindowMinDefault),
            new KeyValuePair<ConfigDefinition, string>(
                HiddenWindowMin, W8E1HiddenWindowMinDefault),
            new KeyValuePair<ConfigDefinition, string>(
                HiddenWindowMax, W8B2HiddenWindowMaxDefault),
            new KeyValuePair<ConfigDefinition, string>(
                HiddenWindowMax, W8E1HiddenWindowMaxDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "VisibleFloorFraction"), W8E1VisibleFloorDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "VisibleCeilingFraction"), W8E1VisibleCeilingDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "StareMinSeconds"), W8B2StareMinDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "StareMinSeconds"), W8E1StareMinDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "StareMaxSeconds"), W8E1StareMaxDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "AmbientIntervalMinSeconds"), W8E1AmbientIntervalMinDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "AmbientIntervalMaxSeconds"), OldAmbientIntervalMaxDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "AmbientIntervalMaxSeconds"), W8E1AmbientIntervalMaxDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionCombat, "LiftHoldSeconds"), OldLiftHoldSecondsDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionAbilities, "PossessionDurationSeconds"), OldPossessionDurationSecondsDefault),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionPossession, "DiveMinRange"), OldDiveMinRangeDefault),

            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "VisibleFloorFraction"), "0.25"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "VisibleCeilingFraction"), "0.35"),
            new KeyValuePair<ConfigDefinition, string>(
                HiddenWindowMin, "30"),
            new KeyValuePair<ConfigDefinition, string>(
                HiddenWindowMax, "120"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "PhaseAMinSeconds"), "60"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "PhaseAMaxSeconds"), "120"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "PhaseBMinSeconds"), "60"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "PhaseBMaxSeconds"), "120"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "PhaseCMinSeconds"), "60"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "PhaseCMaxSeconds"), "120"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "RevealIntervalMinSeconds"), "30"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "RevealIntervalMaxSeconds"), "90"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "ContactIntervalMinSeconds"), "45"),
            new KeyValuePair<ConfigDefinition, string>(
                new ConfigDefinition(SectionHaunt, "ContactIntervalMaxSeconds"), "120")
        };

        /// <summary>
        /// This is the legacy spawn weight in the numbered "10 - Spawning" section. It is listed in
        /// the spec and passed again to CarrySpawnWeightMultiplier in Build.
        /// </summary>
        private static readonly ConfigDefinition LegacySpawnWeight = new ConfigDefinition("10 - Spawning", "SpawnWeight");

        /// <summary>
        /// The spec names "Poltergeist", lists the legacy spawn weight, passes null as its third
        /// argument, maps settings from the numbered legacy sections to value strings, and supplies
        /// Build.
        /// </summary>
        private static readonly LegacyMigrationSpec Spec = new LegacyMigrationSpec(
            "Poltergeist",
            new[] { LegacySpawnWeight },
            null,
            new Dictionary<ConfigDefinition, string>
            {
                { new ConfigDefinition("10 - Spawning", "LevelMask"), "-1" },
                { new ConfigDefinition("20 - Core Stats", "ModelScale"), "1.0" },
                { new ConfigDefinition("30 - Detection", "SightConeWidth"), "75" },
                { new ConfigDefinition("30 - Detection", "ProximityAwarenessRange"), "4" },
                { new ConfigDefinition("30 - Detection", "LoseTargetSeconds"), "6" },
                { new ConfigDefinition("30 - Detection", "LoseTargetDistance"), "55" },
                { new ConfigDefinition("30 - Detection", "RoamSearchWidth"), "50" },
                { new ConfigDefinition("30 - Detection", "RoamSearchPrecision"), "6" },
                { new ConfigDefinition("40 - Movement", "TurnSpeed"), "380" },
                { new ConfigDefinition("40 - Movement", "Acceleration"), "16" },
                { new ConfigDefinition("50 - Combat", "AttackDamageDelay"), "0.42" },
                { new ConfigDefinition("50 - Combat", "FleeSeconds"), "9" },
                { new ConfigDefinition("50 - Combat", "FleeBackpedalSeconds"), "1.2" },
                { new ConfigDefinition("50 - Combat", "TacticCommitSeconds"), "3" },
                { new ConfigDefinition("50 - Combat", "TacticStalkHoldDistance"), "11" },
                { new ConfigDefinition("50 - Combat", "TacticAmbushRange"), "6.5" },
                { new ConfigDefinition("50 - Combat", "TacticPlayerGazeAngle"), "50" },
                { new ConfigDefinition("50 - Combat", "TacticWeightDirect"), "16" },
                { new ConfigDefinition("50 - Combat", "TacticWeightFlank"), "22" },
                { new ConfigDefinition("50 - Combat", "TacticWeightStalk"), "16" },
                { new ConfigDefinition("50 - Combat", "TacticWeightAmbush"), "20" },
                { new ConfigDefinition("50 - Combat", "TacticWeightWithdraw"), "16" },
                { new ConfigDefinition("50 - Combat", "TacticWeightPhaseReposition"), "22" },
                { new ConfigDefinition("60 - Abilities", "PhasePathRatioThreshold"), "1.7" },
                { new ConfigDefinition("60 - Abilities", "PhaseMinDistance"), "4" },
                { new ConfigDefinition("60 - Abilities", "PhaseMaxDistance"), "18" },
                { new ConfigDefinition("60 - Abilities", "PhaseDriftSpeed"), "3.2" },
                { new ConfigDefinition("60 - Abilities", "PhaseRepositionPathRatio"), "1.2" },
                { new ConfigDefinition("60 - Abilities", "PhaseImpulseChance"), "0.35" },
                { new ConfigDefinition("60 - Abilities", "PhaseWhileRoaming"), "true" },
                { new ConfigDefinition("60 - Abilities", "PhaseRoamPathRatio"), "1.5" },
                { new ConfigDefinition("60 - Abilities", "PossessionCastSeconds"), "1.6" },
                { new ConfigDefinition("60 - Abilities", "PossessionBreakHealthFloor"), "20" },
                { new ConfigDefinition("60 - Abilities", "PuppetWalkSpeed"), "3.5" },
                { new ConfigDefinition("60 - Abilities", "PuppetSprintDistance"), "6" },
                { new ConfigDefinition("60 - Abilities", "PuppetSprintMultiplier"), "2.25" },
                { new ConfigDefinition("60 - Abilities", "PossessionExtensionSeconds"), "10" },
                { new ConfigDefinition("60 - Abilities", "PossessionExtensionRange"), "2.5" },
                { new ConfigDefinition("60 - Abilities", "PuppetTurretAvoidRadius"), "5" },
                { new ConfigDefinition("60 - Abilities", "PuppetMineAvoidRadius"), "2.5" },
                { new ConfigDefinition("60 - Abilities", "PossessedAttackRange"), "2.2" },
                { new ConfigDefinition("60 - Abilities", "PossessionShipSafeRadius"), "20" },
                { new ConfigDefinition("60 - Abilities", "StealthSneakAbortDistance"), "4" },
                { new ConfigDefinition("60 - Abilities", "StealthSneakCooldownSeconds"), "12" },
                { new ConfigDefinition("70 - Audio and Presentation", "MatchAnimationToMovement"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "AuthoredWalkSpeed"), "1.9" },
                { new ConfigDefinition("70 - Audio and Presentation", "DeathDissipateDelay"), "0.9" },
                { new ConfigDefinition("70 - Audio and Presentation", "DeathDissipateSeconds"), "2" },
                { new ConfigDefinition("70 - Audio and Presentation", "AuthoredRunSpeed"), "4.2" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseVfxVariant"), "0" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseBreachAlignAxis"), "0" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseBreachScale"), "1" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseForceHdrpParticleShaders"), "false" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseBreachLingerSeconds"), "2.5" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseLightIntensity"), "14" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseLightRange"), "7" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseLightColor"), "#6FA8FF" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseDissolveEnabled"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseDissolveOffsetAxis"), "0" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseDissolveDepth"), "0.65" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseDissolveEdgeWidth"), "0.5" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseDissolveEdgeIntensity"), "40" },
                { new ConfigDefinition("70 - Audio and Presentation", "PhaseDissolveEdgeColor"), "#6FA8FF" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionMergeVfxEnabled"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionMergeSeconds"), "0.7" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionEmergeSeconds"), "0.9" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionMergeMinScale"), "0.12" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionRelocateOnRelease"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionVisorGlowIntensity"), "10" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionVisorGlowRange"), "3" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoicePitch"), "0.68" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceDistortionV2"), "0.35" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceEchoDelayV2"), "110" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceEchoDecayV2"), "0.45" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceEchoWetMixV2"), "0.45" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceDemonLayerMix"), "0.8" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceRingModHzV2"), "48" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceRingModMixV2"), "0.5" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceNoiseGateMix"), "0.12" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceBitcrushMixV2"), "0.25" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedVoiceDriveV2"), "1.6" },
                { new ConfigDefinition("70 - Audio and Presentation", "SpectralArmsEnabled"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "SpectralArmsScale"), "0.8" },
                { new ConfigDefinition("70 - Audio and Presentation", "SpectralArmsHeightOffset"), "0.08" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedHandsOutEnabled"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedHandsOutWeight"), "1" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionBlurIntensity"), "0.75" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessionAudioLowPassCutoff"), "1000" },
                { new ConfigDefinition("70 - Audio and Presentation", "UpdateBoundsWhenOffscreen"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "AlwaysAnimate"), "true" },
                { new ConfigDefinition("70 - Audio and Presentation", "PossessedHitVolume"), "0.9" }
            },
            Build);

        /// <summary>
        /// Writes the new layout from the legacy values. Each Carry names a section and key in the
        /// current layout, grouped under comments that name the numbered legacy section.
        /// Combat.StandOff is the one value computed here.
        /// </summary>
        private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
        {
            // 10 - Spawning
            output.Carry("General", "Enabled");
            output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 14f);
            output.Carry("Spawning", "MoonWeightOverrides");
            output.Carry("Spawning", "MaxCount");
            output.Carry("Spawning", "PowerLevel");

            // 20 - Core Stats
            output.Carry("Core Stats", "Health");

            // 30 - Detection
            output.Carry("Detection", "SightRange");

            // 40 - Movement
            output.Carry("Movement", "RoamSpeed");
            output.Carry("Movement", "StalkSpeed");
            output.Carry("Movement", "ChaseSpeed");
            output.Carry("Movement", "FleeSpeed");

            // 50 - Combat: a stored StandOff wins; otherwise AttackRange carries forward unless it is
            // still at its old 2.2 default.
            string standOffValue = values.Find(SectionCombat, StandOff.Key);
            string attackRangeValue = values.Find(SectionCombat, AttackRange.Key);
            // For example, with no stored StandOff, an AttackRange of "2.20" matches 2.2
            // numerically and null is written, while "3" is written as "3". A stored StandOff is
            // written as found. When neither key is found, IsExactly returns false for the null
            // AttackRange and null is written.
            output.Write(SectionCombat, StandOff.Key, standOffValue ?? (IsExactly(attackRangeValue, OldAttackRangeDefault) ? null : attackRangeValue));

            output.Carry("Combat", "TacticsEnabled");

            // 60 - Abilities
            output.Carry("Abilities", "WallPhasingEnabled");
            output.Carry("Abilities", "PhaseCooldown");
            output.Carry("Abilities", "PossessionEnabled");
            output.Carry("Abilities", "PossessionHealthThreshold");
            output.Carry("Abilities", "PossessionDurationSeconds");
            output.Carry("Abilities", "PossessionRange");
            output.Carry("Abilities", "PossessionCooldownPerPlayerSeconds");
            output.Carry("Abilities", "PossessedFriendlyFire");
            output.Carry("Abilities", "PossessedAttacksEnabled");
            output.Carry("Abilities", "PossessedAttackCooldownSeconds");
            output.Carry("Abilities", "PossessedAttackDamage");
            output.Carry("Abilities", "StealthPossessionEnabled");

            // 70 - Audio and Presentation
            output.Carry("Audio and Presentation", "PhaseVfxEnabled");
            output.Carry("Audio and Presentation", "PossessionLoopVolume");
            output.Carry("Audio and Presentation", "PossessedVoiceFilterEnabled");

            output.Carry("Diagnostics", "DebugLogs");
            output.Carry("Diagnostics", "PhaseDiagnostics");
            output.Carry("Diagnostics", "PhaseDiagnosticsSeconds");
            output.Carry("Diagnostics", "PossessionDiagnostics");
            output.Carry("Diagnostics", "PossessionDebugAllowSolo");
        }

    }
}
