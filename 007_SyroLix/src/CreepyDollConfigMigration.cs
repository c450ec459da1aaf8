/*
 * Migrates player config files across layout changes, working partly on the raw text of the file
 * and partly through BepInEx bindings. TryMigrate detects an old-layout file by parsing every
 * section/key pair into a dictionary. It then backs the file up under an unused name, rewrites it
 * with only the compact sections, reloads it, and puts the backup back if any step throws.
 * RenameReplacedEntries edits lines in place to move renamed keys, RetireReplacedEntries binds and
 * then removes retired entries, and the two default migrations retune values still at old stock
 * defaults once, each guarded by a version entry under "Internal". ValuesEquivalent is the shared
 * test of whether a stored value still equals a stock value: it compares text ignoring case, then
 * numbers within a small tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SyroLix
{
    // One-shot migration for config files written by the old plugin to the
    // compact DawnLib layout. Existing preferred entries win.
    internal static class CreepyDollConfigMigration
    {
        /// <summary>
        /// Stamp written to Internal.WalkRampDefaultsVersion once the walk-ramp retune has run; a
        /// stored value at or above it skips the retune on later loads.
        /// </summary>
        private const int CurrentWalkRampDefaultsVersion = 1;
        /// <summary>
        /// Stamp written to Internal.ObstacleGraceDefaultsVersion once the grace retune has run; a
        /// stored value at or above it skips the retune.
        /// </summary>
        private const int CurrentObstacleGraceDefaultsVersion = 1;
        /// <summary>
        /// The obstacle grace value that counts as the old stock default; only a stored value
        /// exactly equal to it is replaced.
        /// </summary>
        private const float OldObstacleGraceStockSeconds = 2.5f;
        /// <summary>
        /// Former key for contact range, read as the last lookup before the 2.15 fallback when the
        /// compact Combat section is built.
        /// </summary>
        private const string RenamedContactRangeKey = "NeckSlashRange";

        /// <summary>
        /// The old spawning entry. Its presence alone marks a file as legacy, and its value is
        /// scaled into SpawnWeightMultiplier when the compact key is absent.
        /// </summary>
        private static readonly ConfigDefinition LegacySpawnWeight =
            new ConfigDefinition("Spawning", "SpawnWeight");

        /// <summary>
        /// Old-layout entries whose values still have a slot in the compact layout; any one of them
        /// being present marks the file as legacy.
        /// </summary>
        private static readonly ConfigDefinition[] RetainedLegacyDefinitions =
        {
            new ConfigDefinition("Head Tracking", "HeadSightRange"),
            new ConfigDefinition("Head Tracking", "HeadHearingRange"),
            new ConfigDefinition("Audio", "FootstepVolume"),
            new ConfigDefinition("Debug", "DebugLogs")
        };

        /// <summary>
        /// Old-layout entries with no slot in the compact layout, each paired with its former stock
        /// value. Any key present marks the file as legacy, and a stored value that differs from
        /// the stock value is named in the warning after migration.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> RemovedDefaults =
            new Dictionary<ConfigDefinition, string>
            {
                { new ConfigDefinition("Gaze", "HypnosisOnsetDelaySeconds"), "0.5" },
                { new ConfigDefinition("Gaze", "GazeRange"), "80" },
                { new ConfigDefinition("Possession", "PossessedWalkSpeed"), "0.85" },
                { new ConfigDefinition("Possession", "MovementLockDelay"), "3" },
                { new ConfigDefinition("Possession", "MindControlVisualIntensity"), "0.65" },
                { new ConfigDefinition("Internal", "ConfigSchemaVersion"), "4" },
                { new ConfigDefinition("Movement", "Acceleration"), "22.5" },
                { new ConfigDefinition("Movement", "AngularSpeed"), "150" },
                { new ConfigDefinition("Gaze", "GazeRequiredSeconds"), "2" },
                { new ConfigDefinition("Gaze", "GazeHalfAngleDegrees"), "18" },
                { new ConfigDefinition("Gaze", "GazeFrontHalfAngleDegrees"), "85" },
                { new ConfigDefinition("Possession", "PossessionStrafeSeconds"), "2" },
                { new ConfigDefinition("Possession", "PossessedStrafeSpeed"), "0.75" },
                { new ConfigDefinition("Possession", "PossessedLookTurnSpeed"), "280" },
                { new ConfigDefinition("Movement", "RoamRadius"), "18" },
                { new ConfigDefinition("Movement", "RoamRepathSeconds"), "5" },
                { new ConfigDefinition("Head Tracking", "HeadTrackingEnabled"), "true" },
                { new ConfigDefinition("Head Tracking", "HeadTrackingRange"), "80" },
                { new ConfigDefinition("Head Tracking", "HeadVisionConeDegrees"), "30" },
                { new ConfigDefinition("Head Tracking", "HeadProximityAwareness"), "3" },
                { new ConfigDefinition("Head Tracking", "HeadRearAwarenessRange"), "4.5" },
                { new ConfigDefinition("Head Tracking", "HeadSightHoldSeconds"), "3.5" },
                { new ConfigDefinition("Head Tracking", "HeadRearTurnDelaySeconds"), "1.2" },
                { new ConfigDefinition("Head Tracking", "SpotConfirmSeconds"), "0.28" },
                { new ConfigDefinition("Head Tracking", "SpotConfirmGraceSeconds"), "0.45" },
                { new ConfigDefinition("Head Tracking", "HeadYawLimitDegrees"), "78" },
                { new ConfigDefinition("Head Tracking", "HeadPitchLimitDegrees"), "32" },
                { new ConfigDefinition("Head Tracking", "HeadSnapSpeed"), "520" },
                { new ConfigDefinition("Head Tracking", "HeadTrackSpeed"), "120" },
                { new ConfigDefinition("Head Tracking", "HeadBodyFollowDelay"), "3" },
                { new ConfigDefinition("Head Tracking", "HeadBodyFollowSpeed"), "60" },
                { new ConfigDefinition("Combat", "AttackRange"), "2.35" },
                { new ConfigDefinition("Combat", "NeckSlashKillDelay"), "2" },
                { new ConfigDefinition("Combat", "NeckSlashContactDistance"), "2.75" },
                { new ConfigDefinition("Combat", "PlayAttackAnimation"), "true" },
                { new ConfigDefinition("Debug", "StaticVisualTestMode"), "false" },
                { new ConfigDefinition("Debug", "VisualYawOffsetDegrees"), "0" },
                { new ConfigDefinition("Debug", "StabilizeVisualRoot"), "true" },
                { new ConfigDefinition("Debug", "StabilizeVisualHorizontal"), "false" },
                { new ConfigDefinition("Debug", "VisualGroundOffset"), "-0.04" },
                { new ConfigDefinition("Head Tracking", "HeadPoseAuthority"), "0.85" },
                { new ConfigDefinition("Head Tracking", "HeadRestPitchTrimDegrees"), "0" },
                { new ConfigDefinition("Head Tracking", "HeadRollLimitDegrees"), "18" },
                { new ConfigDefinition("Animation", "IdleExamineEnabled"), "true" },
                { new ConfigDefinition("Animation", "IdleScanYawRangeDegrees"), "55" },
                { new ConfigDefinition("Animation", "IdleScanPitchRangeDegrees"), "12" },
                { new ConfigDefinition("Animation", "IdleScanRollDegrees"), "6" },
                { new ConfigDefinition("Animation", "IdleScanSpeedDegreesPerSecond"), "26" },
                { new ConfigDefinition("Animation", "IdleScanHoldMinSeconds"), "2.5" },
                { new ConfigDefinition("Animation", "IdleScanHoldMaxSeconds"), "6" },
                { new ConfigDefinition("Animation", "IdleScanGlanceChance"), "0.2" },
                { new ConfigDefinition("Animation", "DoorwayDuckEnabled"), "true" },
                { new ConfigDefinition("Animation", "DoorwayDuckProbeDistance"), "1.15" },
                { new ConfigDefinition("Animation", "DoorwayDuckAngleDegrees"), "32" },
                { new ConfigDefinition("Animation", "DoorwayDuckClearanceMargin"), "0.08" },
                { new ConfigDefinition("Animation", "DoorwayDuckDegreesPerMeter"), "55" },
                { new ConfigDefinition("Animation", "DoorwayPeekEnabled"), "true" },
                { new ConfigDefinition("Animation", "DoorwayPeekYawDegrees"), "40" },
                { new ConfigDefinition("Animation", "DoorwayPeekRollDegrees"), "14" },
                { new ConfigDefinition("Animation", "DoorwayPeekLookaheadDistance"), "3" },
                { new ConfigDefinition("Animation", "DoorwayPeekMinimumTurnDegrees"), "45" },
                { new ConfigDefinition("Debug", "DevSnapSpawnNearPlayer"), "false" },
                { new ConfigDefinition("Debug", "DevSpawnDistance"), "6" }
            };

        // Entries that intentionally lost their old slot. Each is bound under its
        // historical section/key and removed at once; a non-default value is reported.
        private static readonly Dictionary<ConfigDefinition, string> RetiredEntries =
            new Dictionary<ConfigDefinition, string>
            {
                { new ConfigDefinition("Abilities", "HypnosisOnsetDelay"), "0.5" },
                { new ConfigDefinition("Detection", "GazeRange"), "80" },
                { new ConfigDefinition("Movement", "MoveSpeed"), "0.6" },
                { new ConfigDefinition("Movement", "PullSpeed"), "0.85" },
                { new ConfigDefinition("Abilities", "HypnosisEyeContactSeconds"), "2" },
                { new ConfigDefinition("Abilities", "MovementLockDelay"), "3" },
                { new ConfigDefinition("Audio and Presentation", "MindControlVisualIntensity"), "0.65" }
            };

        // Renamed entries carry the old value forward only when the player never
        // set the replacement. The final tuple item, when not null, is the former
        // stock value: an old value equal to it is dropped rather than moved.
        private static readonly (string Section, string OldKey, string NewKey, string StockValue)[] RenamedEntries =
        {
            ("Combat", "NeckSlashRange", "ContactRange", null),
            ("Movement", "StalkSpeed", "WalkSpeedMin", "0.8"),
            ("Movement", "RushSpeed", "CrawlSpeedMax", "6"),
            ("Movement", "RushRampSeconds", "CrawlRampSeconds", "1")
        };

        /// <summary>
        /// Returns true only when a legacy file was found and rewritten. A missing file, a file
        /// already in the current layout, or any exception returns false.
        /// </summary>
        internal static bool TryMigrate(ConfigFile config, ManualLogSource log)
        {
            var configPath = config.ConfigFilePath;
            // Nothing is read or backed up when the file does not exist yet.
            if (!File.Exists(configPath)) return false;

            // Declared outside the try so the catch can tell whether a backup was made, and so the
            // dropped-key scan after the try can reuse the parsed values.
            Dictionary<ConfigDefinition, string> values = null;
            string backupPath = null;
            try
            {
                values = ReadValues(configPath);
                // Detection runs before any backup, so a file already in the current layout is
                // left untouched and gets no backup copy.
                if (!ContainsLegacyConfig(values)) return false;

                backupPath = GetBackupPath(configPath);
                // The backup is taken before the original is overwritten. GetBackupPath picks a
                // name no file uses, and overwrite is off, so an existing file is never replaced.
                File.Copy(configPath, backupPath, false);

                var compact = BuildMigratedConfig(values);
                // UTF8Encoding(false) writes the text without a byte-order mark.
                File.WriteAllText(configPath, compact, new UTF8Encoding(false));
                // Reload makes the ConfigFile reflect the rewritten file instead of the values it
                // loaded earlier.
                config.Reload();
            }
            catch (Exception ex)
            {
                // This default note covers failures before a backup existed, when the original
                // file had not yet been written.
                var restoreNote = "The original config was not modified.";
                // A restore is attempted only when a backup path was chosen and that file exists
                // on disk.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        // Overwrite is on so the backup replaces whatever the failed write left in
                        // the config.
                        File.Copy(backupPath, configPath, true);
                        config.Reload();
                        restoreNote = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreError)
                    {
                        // If the restore also throws, the warning names the backup path so the
                        // player can recover by hand.
                        restoreNote =
                            "Automatic restore also failed: " +
                            restoreError.GetBaseException().Message +
                            ". Recover manually from " + backupPath + ".";
                    }
                }
                log?.LogWarning("[Hushdoll] Could not migrate legacy config: " +
                    ex.GetBaseException().Message + " " + restoreNote);
                return false;
            }

            // Runs only after a successful rewrite; values still holds the contents the file had
            // before migration.
            var droppedCustomized = FindCustomizedDroppedKeys(values);
            log?.LogInfo(
                "[Hushdoll] Migrated legacy config to the compact DawnLib layout. Backup: " + backupPath);
            // Only RemovedDefaults entries changed from their stock value are listed; entries left
            // at stock are dropped silently.
            if (droppedCustomized.Count > 0)
            {
                log?.LogWarning(
                    "[Hushdoll] These customized legacy settings are now authored source tuning or were retired, and were not carried forward: " +
                    string.Join(", ", droppedCustomized));
            }
            return true;
        }

        /// <summary>
        /// Moves values from old keys to new keys within the same section by rewriting the file's
        /// lines. A first pass records, for each rename, whether the new key exists and which line
        /// holds the old key, and flags that line for deletion. A second pass turns the old line
        /// into "NewKey = value" and unflags it when the new key is absent and the value is not the
        /// former stock value. The file is written and reloaded only when some old key was found,
        /// and each rename found is then logged.
        /// </summary>
        internal static void RenameReplacedEntries(ConfigFile config, ManualLogSource log)
        {
            // Operate on the physical file, not BepInEx's binding table.
            var path = config.ConfigFilePath;
            if (!System.IO.File.Exists(path)) return;
            try
            {
                var lines = System.IO.File.ReadAllLines(path);
                // Per-rename state kept in arrays parallel to RenamedEntries; -1 in
                // oldLineByRename means the old key was not seen.
                var oldLineByRename = new int[RenamedEntries.Length];
                var replacementExistsForRename = new bool[RenamedEntries.Length];
                // Lines still flagged here are left out when the file is written back.
                var lineWasMigrated = new bool[lines.Length];
                for (var i = 0; i < oldLineByRename.Length; i++) oldLineByRename[i] = -1;

                // Keys that appear before any header fall under the empty section, which matches
                // no rename.
                var section = string.Empty;
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }

                    var delimiter = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose '=' is the first character, which
                    // would give an empty key.
                    if (delimiter <= 0) continue;
                    var key = line.Substring(0, delimiter).Trim();
                    for (var r = 0; r < RenamedEntries.Length; r++)
                    {
                        var rename = RenamedEntries[r];
                        // Section and key matches are both ordinal and case-sensitive, so
                        // "movement" does not match "Movement".
                        if (!string.Equals(section, rename.Section, StringComparison.Ordinal)) continue;
                        if (key == rename.NewKey)
                        {
                            replacementExistsForRename[r] = true;
                        }
                        else if (key == rename.OldKey)
                        {
                            oldLineByRename[r] = i;
                            lineWasMigrated[i] = true;
                        }
                    }
                }

                var changed = false;
                for (var r = 0; r < RenamedEntries.Length; r++)
                {
                    var oldLine = oldLineByRename[r];
                    if (oldLine < 0) continue;
                    // Set for any old key found, even one that is then dropped, because dropping
                    // still deletes a line.
                    changed = true;
                    var rename = RenamedEntries[r];
                    // The value is everything after the first '=', trimmed.
                    var value = lines[oldLine].Substring(lines[oldLine].IndexOf('=') + 1).Trim();

                    // A value equal to the former stock value is not a preference
                    // and is dropped instead of being carried forward.
                    if (!replacementExistsForRename[r] &&
                        (rename.StockValue == null || !ValuesEquivalent(value, rename.StockValue)))
                    {
                        // Example: in Movement, "StalkSpeed = 1.2" with no WalkSpeedMin line
                        // becomes "WalkSpeedMin = 1.2" at the same position. "StalkSpeed = 0.80"
                        // equals the stock 0.8 numerically and is removed. ContactRange has no
                        // stock value, so any NeckSlashRange value moves.
                        lines[oldLine] = rename.NewKey + " = " + value;
                        // Unflagging keeps the rewritten line in the output, now under the new
                        // key.
                        lineWasMigrated[oldLine] = false;
                    }
                }

                if (!changed) return;
                var migrated = new System.Collections.Generic.List<string>(lines.Length);
                for (var i = 0; i < lines.Length; i++)
                    if (!lineWasMigrated[i]) migrated.Add(lines[i]);

                System.IO.File.WriteAllLines(path, migrated, new System.Text.UTF8Encoding(false));
                // Reload so bindings made after this point read the new keys.
                config.Reload();

                for (var r = 0; r < RenamedEntries.Length; r++)
                {
                    var oldLine = oldLineByRename[r];
                    if (oldLine < 0) continue;
                    var rename = RenamedEntries[r];
                    // Reads the rewritten lines array. A carried line now starts with the new key,
                    // but only the text after '=' is used, and it is the same value either way.
                    var suffixes = lines[oldLine].Substring(lines[oldLine].IndexOf('=') + 1).Trim();
                    // An unflagged line means the value was carried. A flagged line with an
                    // existing replacement means the player's new value was kept. A flagged line
                    // otherwise means a stock value was discarded.
                    var action = !lineWasMigrated[oldLine]
                        ? "carried value " + suffixes + " to " + rename.Section + "." + rename.NewKey + "."
                        : replacementExistsForRename[r]
                            ? "dropped; the existing " + rename.Section + "." + rename.NewKey + " value was kept."
                            : "dropped stock value " + suffixes + "; " + rename.Section + "." + rename.NewKey + " uses its new default.";
                    log?.LogInfo("[Hushdoll] Replaced setting " + rename.Section + "." + rename.OldKey + ": " + action);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller continues.
                log?.LogWarning("[Hushdoll] Could not rename replaced config settings: " + ex.GetBaseException().Message);
            }
        }

        internal static void RetireReplacedEntries(ConfigFile config, ManualLogSource log)
        {
            foreach (var retired in RetiredEntries)
            {
                // Binding with the former stock value as default yields the stored value when the
                // key exists, or that default when it does not. An absent key therefore never
                // triggers the warning.
                var capturedEntry = config.Bind(retired.Key, retired.Value, null);
                var previousValue = capturedEntry.Value;
                // The binding is removed straight after reading, so the retired key is no longer
                // held as a live entry.
                config.Remove(retired.Key);

                // Example: Movement.MoveSpeed stored as "0.60" matches "0.6" and is removed
                // silently, while "0.9" is reported as having no effect.
                if (!ValuesEquivalent(previousValue, retired.Value))
                {
                    log?.LogWarning("[Hushdoll] Removed retired setting " +
                                    retired.Key.Section + "." + retired.Key.Key +
                                    " = " + previousValue + ". It no longer has any effect.");
                }
            }
        }

        /// <summary>
        /// Runs once per config. When the version entry is below 1, a walkSpeedMax of exactly 2
        /// becomes 3 and a walkRampSeconds of exactly 20 becomes 10, and any other values stay as
        /// they are.
        /// </summary>
        internal static void MigrateWalkRampDefaults(ConfigFile config, ConfigEntry<float> walkSpeedMax, ConfigEntry<float> walkRampSeconds)
        {
            // Retune only values still at the old stock defaults.
            var walkDefaultsVersion = config.Bind("Internal", "WalkRampDefaultsVersion", 0,
                "Tracks completed walk-default migrations. Managed automatically.");
            // A config without the entry binds it at its default 0, so the retune also runs on the
            // first load of a new file.
            if (walkDefaultsVersion.Value >= CurrentWalkRampDefaultsVersion) return;
            // Exact float comparison works here because 2 and 20 parse to exact float values.
            if (walkSpeedMax.Value == 2f) walkSpeedMax.Value = 3f;
            if (walkRampSeconds.Value == 20f) walkRampSeconds.Value = 10f;
            // Stamped even when neither value changed, so a later player edit back to 2 or 20 is
            // kept on the next load.
            walkDefaultsVersion.Value = CurrentWalkRampDefaultsVersion;
        }

        /// <summary>
        /// Same once-only scheme for obstacle grace: a stored value of exactly 2.5 seconds becomes
        /// 3.5, and the change is logged.
        /// </summary>
        internal static void MigrateObstacleGraceDefault(
            ConfigFile config, ConfigEntry<float> obstacleGraceSeconds)
        {
            var graceDefaultsVersion = config.Bind("Internal", "ObstacleGraceDefaultsVersion", 0,
                "Tracks completed obstacle-grace default migrations. Managed automatically.");
            // A config without the entry binds it at its default 0, so the retune also runs on a
            // new file.
            if (graceDefaultsVersion.Value >= CurrentObstacleGraceDefaultsVersion) return;

            // 2.5 is exactly representable as a float, so a stored "2.5" compares equal.
            if (obstacleGraceSeconds.Value == OldObstacleGraceStockSeconds)
            {
                obstacleGraceSeconds.Value = 3.5f;
                // Both numbers are formatted with one decimal in the invariant culture, giving
                // "2.5 -> 3.5" in the log.
                Plugin.Log?.LogInfo("[Hushdoll] Config: " + "Detection.ObstacleGraceSeconds" + " " +
                    OldObstacleGraceStockSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " -> " +
                    (3.5f).ToString("0.0", CultureInfo.InvariantCulture) + " (old stock default, #403).");
            }

            // Stamped whether or not the value was changed, so the check runs once only.
            graceDefaultsVersion.Value = CurrentObstacleGraceDefaultsVersion;
        }

        /// <summary>
        /// Returns false as soon as any key is accepted by the shared IsCurrentLayoutMarker, even
        /// when legacy keys are also present. Otherwise it returns true when the old spawn weight,
        /// any retained legacy entry, or any removed-default entry exists.
        /// </summary>
        private static bool ContainsLegacyConfig(
            Dictionary<ConfigDefinition, string> values)
        {
            foreach (var key in values.Keys)
                if (ObnoTec.Shared.LegacyConfigMigrator
                        .IsCurrentLayoutMarker(key.Section, key.Key))
                    return false;

            if (values.ContainsKey(LegacySpawnWeight)) return true;
            foreach (var key in RetainedLegacyDefinitions)
                if (values.ContainsKey(key)) return true;
            foreach (var key in RemovedDefaults.Keys)
                if (values.ContainsKey(key)) return true;
            return false;
        }

        /// <summary>
        /// Builds the compact file text. Each entry takes the compact key if present, else its old
        /// location, else a stock fallback. Entries whose lookup yields null are left out by
        /// AppendSection.
        /// </summary>
        private static string BuildMigratedConfig(
            Dictionary<ConfigDefinition, string> values)
        {
            var spawnMultiplier = GetValue(values,
                new ConfigDefinition("10 - Spawning", "SpawnWeightMultiplier"),
                null, null);
            // The multiplier is derived from the old weight only when the compact key is missing
            // or blank.
            if (string.IsNullOrWhiteSpace(spawnMultiplier))
            {
                float legacy;
                if (float.TryParse(
                    GetValue(values, LegacySpawnWeight, null, "0"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out legacy))
                {
                    // Example: a legacy SpawnWeight of 20 gives 20/5 = "4", 12 gives "2.4", and 30
                    // gives 6, clamped to "5". Zero, a negative value, or a missing key (fallback
                    // "0") gives "1".
                    spawnMultiplier = legacy <= 0f
                        ? "1"
                        : Math.Max(0f, Math.Min(5f, legacy / 5f)).ToString(
                            "0.###", CultureInfo.InvariantCulture);
                }
                else
                {
                    // An unparsable legacy weight also maps to the neutral multiplier "1".
                    spawnMultiplier = "1";
                }
            }

            var moveSpeed = GetValue(values,
                new ConfigDefinition("40 - Movement", "MoveSpeed"),
                new ConfigDefinition("Movement", "MoveSpeed"), "0.6");
            // A schema below 4 resets MoveSpeed to "0.6" whatever was stored. A missing schema
            // falls back to "4" and keeps the stored speed.
            int schema;
            if (int.TryParse(
                GetValue(values, new ConfigDefinition("Internal", "ConfigSchemaVersion"),
                    null, "4"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out schema) && schema < 4)
            {
                moveSpeed = "0.6";
            }

            var builder = new StringBuilder();
            // Sections are written in this fixed order, each with its numeric prefix.
            AppendSection(builder, "00 - General",
                new KeyValuePair<string, string>("Enabled",
                    GetValue(values, new ConfigDefinition("00 - General", "Enabled"), null, "true")));
            // Unlike the other entries, MoonWeightOverrides checks the old "Spawning" section
            // first and the compact section second, and it is omitted when neither exists.
            AppendSection(builder, "10 - Spawning",
                new KeyValuePair<string, string>("SpawnWeightMultiplier", spawnMultiplier),
                new KeyValuePair<string, string>("MoonWeightOverrides",
                    GetValue(values,
                        new ConfigDefinition("Spawning", "MoonWeightOverrides"),
                        new ConfigDefinition("10 - Spawning", "MoonWeightOverrides"),
                        null)),
                new KeyValuePair<string, string>("MaxCount",
                    GetValue(values,
                        new ConfigDefinition("10 - Spawning", "MaxCount"), null, "1")),
                new KeyValuePair<string, string>("PowerLevel",
                    GetValue(values,
                        new ConfigDefinition("10 - Spawning", "PowerLevel"), null, "2")));
            AppendSection(builder, "30 - Detection",
                new KeyValuePair<string, string>("SightRange",
                    GetValue(values,
                        new ConfigDefinition("30 - Detection", "SightRange"),
                        new ConfigDefinition("Head Tracking", "HeadSightRange"), "18")),
                new KeyValuePair<string, string>("HearingRange",
                    GetValue(values,
                        new ConfigDefinition("30 - Detection", "HearingRange"),
                        new ConfigDefinition("Head Tracking", "HeadHearingRange"), "20")));
            // StalkSpeed, RushSpeed and RushRampSeconds have no fallback, so each is written only
            // when found. These are the old keys that RenamedEntries maps to new names.
            AppendSection(builder, "40 - Movement",
                new KeyValuePair<string, string>("MoveSpeed", moveSpeed),
                new KeyValuePair<string, string>("StalkSpeed",
                    GetValue(values,
                        new ConfigDefinition("40 - Movement", "StalkSpeed"),
                        new ConfigDefinition("Movement", "StalkSpeed"), null)),
                new KeyValuePair<string, string>("RushSpeed",
                    GetValue(values,
                        new ConfigDefinition("40 - Movement", "RushSpeed"),
                        new ConfigDefinition("Movement", "RushSpeed"), null)),
                new KeyValuePair<string, string>("RushRampSeconds",
                    GetValue(values,
                        new ConfigDefinition("40 - Movement", "RushRampSeconds"),
                        new ConfigDefinition("Movement", "RushRampSeconds"), null)));
            AppendSection(builder, "50 - Combat",
                new KeyValuePair<string, string>("AttackCooldown",
                    GetValue(values,
                        new ConfigDefinition("50 - Combat", "AttackCooldown"),
                        new ConfigDefinition("Combat", "AttackCooldown"), "2.4")),
                new KeyValuePair<string, string>("ContactRange",
                    GetValue(values,
                        new ConfigDefinition("50 - Combat", "ContactRange"),
                        new ConfigDefinition("Combat", "ContactRange"),
                        GetValue(values,
                            new ConfigDefinition("50 - Combat", RenamedContactRangeKey),
                            new ConfigDefinition("Combat", RenamedContactRangeKey), "2.15"))),
                new KeyValuePair<string, string>("CatchBackAngle",
                    GetValue(values,
                        new ConfigDefinition("50 - Combat", "CatchBackAngle"),
                        new ConfigDefinition("Combat", "CatchBackAngle"), "90")));
            AppendSection(builder, "70 - Audio and Presentation",
                new KeyValuePair<string, string>("FootstepVolume",
                    GetValue(values,
                        new ConfigDefinition("70 - Audio and Presentation", "FootstepVolume"),
                        new ConfigDefinition("Audio", "FootstepVolume"), "1")));
            AppendSection(builder, "99 - Diagnostics",
                new KeyValuePair<string, string>("DebugLogs",
                    GetValue(values,
                        new ConfigDefinition("99 - Diagnostics", "DebugLogs"),
                        new ConfigDefinition("Debug", "DebugLogs"), "false")));
            return builder.ToString();
        }

        /// <summary>
        /// Writes "[section]", then one "Key = Value" line per non-null entry, then a blank line. A
        /// section whose entries are all null is still written as a bare header.
        /// </summary>
        private static void AppendSection(StringBuilder output, string section,
            params KeyValuePair<string, string>[] entries)
        {
            output.Append('[').Append(section).AppendLine("]");
            for (var i = 0; i < entries.Length; i++)
            {
                if (entries[i].Value == null) continue;
                output.Append(entries[i].Key)
                    .Append(" = ").AppendLine(entries[i].Value);
            }
            output.AppendLine();
        }

        /// <summary>
        /// Checks preferred first, then legacy, then returns the fallback; passing null for either
        /// definition skips that lookup.
        /// </summary>
        private static string GetValue(
            Dictionary<ConfigDefinition, string> values,
            ConfigDefinition preferred, ConfigDefinition legacy, string fallback)
        {
            string value;
            if (preferred != null && values.TryGetValue(preferred, out value)) return value;
            if (legacy != null && values.TryGetValue(legacy, out value)) return value;
            return fallback;
        }

        /// <summary>
        /// Parses INI-style text: each line is trimmed, blank and '#' lines are skipped, the
        /// current [section] is tracked, and each entry is split at its first '='. A repeated
        /// section/key overwrites the earlier value.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> ReadValues(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            // Keys before any header are stored under the empty section.
            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var delimiter = line.IndexOf('=');
                if (delimiter <= 0) continue;
                var key = line.Substring(0, delimiter).Trim();
                var value = line.Substring(delimiter + 1).Trim();
                values[new ConfigDefinition(section, key)] = value;
            }
            return values;
        }

        // Reports a dropped setting the player changed from a former stock value, so the deletion is named.
        private static List<string> FindCustomizedDroppedKeys(
            Dictionary<ConfigDefinition, string> values)
        {
            var names = new List<string>();
            foreach (var removed in RemovedDefaults)
            {
                string value;
                if (!values.TryGetValue(removed.Key, out value)) continue;
                if (ValuesEquivalent(value, removed.Value)) continue;
                names.Add(removed.Key.Section + "." + removed.Key.Key);
            }
            // Sorted ignoring case so the warning lists names in a stable order.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Example: "True" and "true" match as text, "2.50" and "2.5" match as numbers, and "abc"
        /// against "2" fails both tests. Numbers count as equal when they differ by less than
        /// 0.0001.
        /// </summary>
        private static bool ValuesEquivalent(string left, string right)
        {
            // Both sides are trimmed for the text test. NumberStyles.Float already allows
            // surrounding whitespace, so the numeric test needs no trim.
            if (string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            float leftNumber, rightNumber;
            return float.TryParse(left, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out leftNumber) &&
                   float.TryParse(right, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out rightNumber) &&
                   Math.Abs(leftNumber - rightNumber) < 0.0001f;
        }

        /// <summary>
        /// Tries "&lt;path&gt;.pre-dawn.bak", then ".pre-dawn.2.bak" up to ".pre-dawn.999.bak".
        /// When all of them exist it throws, and TryMigrate catches this before the original has
        /// been written.
        /// </summary>
        private static string GetBackupPath(string configPath)
        {
            var backupPath = configPath + ".pre-dawn.bak";
            if (!File.Exists(backupPath)) return backupPath;
            for (var i = 2; i < 1000; i++)
            {
                var candidate = configPath + string.Format(".pre-dawn.{0}.bak", i);
                if (!File.Exists(candidate)) return candidate;
            }
            throw new IOException("Could not allocate a Hushdoll config backup filename.");
        }
    }
}
