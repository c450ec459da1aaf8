using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using ObnoTec.Shared;

namespace EyeMonster
{
    /// <summary>
    /// Migrates an existing EyeMonster.cfg in place onto the committed schema. It is deliberately
    /// a table: each new key names where its value historically lived and the old visible values
    /// that still mean deliberate user tuning. The core writes every surviving value back into its
    /// new location, so current tuning and disabled spawning do not reset.
    /// </summary>
    internal static class EyeMonsterConfigMigration
    {
        /// <summary>
        /// Kept as a field because both the legacy key list and the Build step refer to it.
        /// </summary>
        private static readonly ConfigDefinition LegacySpawnWeight = new("Spawning", "SpawnWeight");
        /// <summary>
        /// Each old key is paired with its old default. Values matching that default are dropped
        /// without a warning.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, float> RetiredEntries = new()
        {
            { new ConfigDefinition("Movement", "FleeSpeed"), 7f },
            { new ConfigDefinition("Abilities", "FleeDuration"), 6f }
        };

        /// <summary>
        /// The first list holds legacy keys that are read. The dictionary maps obsolete keys to old
        /// default values. Build writes the survivors to their new locations.
        /// </summary>
        private static readonly LegacyMigrationSpec Spec = new(
            "Eye Monster",
            new[]
            {
                LegacySpawnWeight,
                new ConfigDefinition("Combat", "EnemyHP"),
                new ConfigDefinition("Detection", "AggroRange"),
                new ConfigDefinition("Detection", "PlayerGazeAngle"),
                new ConfigDefinition("Detection", "FlashlightDetectionRange"),
                new ConfigDefinition("Behavior", "FleeDuration")
            },
            null,
            new Dictionary<ConfigDefinition, string>
            {
                { new ConfigDefinition("Movement", "InvestigateSpeed"), "2.6" },
                { new ConfigDefinition("Combat", "AttackRange"), "2.5" },
                { new ConfigDefinition("Detection", "NoticeViewAngle"), "52" },
                { new ConfigDefinition("Behavior", "InvestigationStopDistance"), "4.5" },
                { new ConfigDefinition("Behavior", "InvestigationDecisionDelay"), "0.8" },
                { new ConfigDefinition("Detection", "FlashlightDetectionAngle"), "25" },
                { new ConfigDefinition("Behavior", "LoseTargetSeconds"), "3.5" },
                { new ConfigDefinition("Behavior", "FailedNoticeCooldown"), "4" },
                { new ConfigDefinition("Movement", "FleeSpeed"), "7" },
                { new ConfigDefinition("Abilities", "FleeDuration"), "6" },
                { new ConfigDefinition("Behavior", "FleeDuration"), "6" }
            },
            Build);

        internal static bool TryMigrate(ConfigFile config, ManualLogSource log)
        {
            return LegacyConfigMigrator.TryMigrate(config, log, Spec);
        }

        /// <summary>
        /// Entries that were removed outright: the old file row stops binding to anything, so it
        /// would linger as dead config forever. They are read once here and removed. Anything
        /// other than the old default is reported, because a removal has no new value to carry
        /// it onto.
        /// </summary>
        internal static void RetireRemovedEntries(ConfigFile config, ManualLogSource log)
        {
            foreach (KeyValuePair<ConfigDefinition, float> retired in RetiredEntries)
            {
                // Binding with the old default reads the stored value if one is present. If not,
                // it reads the default and no warning follows.
                string value = config.Bind(retired.Key,
                        retired.Value.ToString(CultureInfo.InvariantCulture), (ConfigDescription)null).Value;
                // Removed straight after being read, so the row leaves the config.
                config.Remove(retired.Key);
                // Anything that does not parse, such as a non-numeric edit, is treated as
                // non-default and reported.
                if (!IsApproximately(value, retired.Value))
                {
                    log?.LogWarning("[Eye Monster] Removed retired setting " +
                        retired.Key.Section + "." + retired.Key.Key + " = " + value +
                        ". It has no replacement.");
                }
            }
        }

        private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
        {
            output.Carry("General", "Enabled");
            // The old absolute SpawnWeight is turned into the new multiplier using the 40 given
            // here as the reference value.
            output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 40f);
            output.Carry("Spawning", "MoonWeightOverrides");
            output.Carry("Spawning", "MaxCount");
            output.Carry("Spawning", "PowerLevel");
            // These carries are also renames: the second definition names the old key that feeds
            // the new one.
            output.Carry("Core Stats", "Health", new ConfigDefinition("Combat", "EnemyHP"));
            output.Carry("Detection", "NoticeRange", new ConfigDefinition("Detection", "AggroRange"));
            output.Carry("Detection", "GazeAngle", new ConfigDefinition("Detection", "PlayerGazeAngle"));
            output.Carry("Detection", "FlashlightRange", new ConfigDefinition("Detection", "FlashlightDetectionRange"));
            output.Carry("Movement", "RoamSpeed");
            output.Carry("Movement", "ChaseSpeed");
            output.Carry("Combat", "AttackDamage");
            output.Carry("Combat", "AttackCooldown");
            output.Carry("Diagnostics", "DebugLogs");
        }

        private static bool IsApproximately(string value, float expected)
        {
            // Parsed with the invariant culture, and a tolerance of 0.01 absorbs float formatting,
            // so a stored 7 or 7.0 both count as the old default 7.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                && Math.Abs(parsed - expected) < 0.01f;
        }
    }

}
