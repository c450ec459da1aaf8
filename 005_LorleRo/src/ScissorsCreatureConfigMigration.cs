using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace LorleRo;

/// <summary>
/// One-time migration from the legacy setting layout onto the shared monster config template.
/// Old value defaults are retired: an existing user's value was chosen against a now-removed
/// default, so carrying it forward keeps the same behaviour, while a user who never touched the
/// file holds the old default and receives the new one on load.
/// </summary>
internal static class ScissorsCreatureConfigMigration
{
    // This creature started with a spawn weight.
    private static readonly ConfigDefinition LegacySpawnWeight = new("Spawning", "SpawnWeight");

    /// <summary>
    /// Returns the migrator's result; the caller ignores it and continues binding either way.
    /// </summary>
    internal static bool TryMigrate(ConfigFile config, ManualLogSource log)
    {
        return LegacyConfigMigrator.TryMigrate(config, log, Spec);
    }

    /// <summary>
    /// Removes settings that have no replacement, logging any stored value that differs from
    /// its old default.
    /// </summary>
    internal static void RetireRemovedEntries(ConfigFile config, ManualLogSource log)
    {
        foreach (var entry in RetiredEntries)
        {
            // Bind returns the stored value; Remove then drops the entry from the file.
            string value = config.Bind(entry.Key, entry.Value.ToString(CultureInfo.InvariantCulture)).Value;
            config.Remove(entry.Key);
            // A value that will not parse also counts as different and is logged.
            if (!IsApproximately(value, entry.Value))
            {
                log?.LogWarning($"[Snipjack] Removed retired setting {entry.Key.Section}.{entry.Key.Key} = {value}. It has no replacement.");
            }
        }
    }

    // Removed settings and the pre-rename value defaults they held. Their bindings are
    // gone, so a custom value would only sit in the file doing nothing.
    private static readonly Dictionary<ConfigDefinition, float> RetiredEntries = new()
    {
        { new ConfigDefinition("Abilities", "WheelHoldTime"), 0.7f },
        { new ConfigDefinition("Wheel", "WheelHoldTime"), 0.7f },
        { new ConfigDefinition("Combat", "RushSearchTimeout"), 8f }
    };

    /// <summary>
    /// Keys listed here are dropped from the migrated layout; the strings are their old defaults.
    /// </summary>
    private static readonly LegacyMigrationSpec Spec = new(
        "Snipjack",
        new[] { LegacySpawnWeight },
        null,
        new Dictionary<ConfigDefinition, string>
        {
            { new ConfigDefinition("Movement", "WindupMoveSpeed"), "0.05" },
            { new ConfigDefinition("Movement", "WalkTurnSpeed"), "11.7" },
            { new ConfigDefinition("Detection", "DetectionWidth"), "75" },
            { new ConfigDefinition("Detection", "ProximityAwareness"), "4" },
            { new ConfigDefinition("Combat", "AttackDamageCooldown"), "0.45" },
            { new ConfigDefinition("Wheel", "WheelInteractDistance"), "3" },
            { new ConfigDefinition("Wheel", "WheelHoldTime"), "0.7" },
            { new ConfigDefinition("Abilities", "WheelHoldTime"), "0.7" },
            { new ConfigDefinition("Combat", "DisengageDistance"), "20" },
            { new ConfigDefinition("Combat", "LostContactGracePeriod"), "7" },
            { new ConfigDefinition("Combat", "RushSearchTimeout"), "8" },
            { new ConfigDefinition("HeadTracking", "HeadTrackingEnabled"), "true" },
            { new ConfigDefinition("HeadTracking", "HeadTrackingRange"), "18" },
            { new ConfigDefinition("HeadTracking", "HeadTrackingMaxYaw"), "22" },
            { new ConfigDefinition("HeadTracking", "HeadTrackingMaxPitch"), "12" },
            { new ConfigDefinition("HeadTracking", "HeadTrackingTurnSpeed"), "90" }
        },
        Build);

    private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
    {
        // Retire old defaults so the new ones apply to users who never changed them.
        string walkSpeed = values.Find("Movement", "WalkSpeed");
        // Both 1.43 and 1.1 were earlier defaults, so either one is treated as untouched and
        // replaced by the new 0.286 default.
        if (IsApproximately(walkSpeed, 1.43f) || IsApproximately(walkSpeed, 1.1f))
        {
            walkSpeed = null;
        }

        string rushSpeed = values.Find("Movement", "RushSpeed");
        if (IsApproximately(rushSpeed, 4.8f))
        {
            rushSpeed = null;
        }

        string windupDuration = values.Find("Combat", "WindupDuration");
        if (IsApproximately(windupDuration, 10f))
        {
            windupDuration = null;
        }

        output.Carry("General", "Enabled");
        // 18 is the legacy spawn weight that the carried value is converted against when it
        // becomes a multiplier.
        output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 18f);
        output.Carry("Spawning", "MoonWeightOverrides");
        output.Carry("Spawning", "MaxCount");
        output.Carry("Spawning", "PowerLevel");
        output.Carry("Core Stats", "Health");
        output.Carry("Detection", "DetectionRange");
        // A null value here means no carried value, so Bind later seeds the current default.
        output.Write("Movement", "WalkSpeed", walkSpeed);
        output.Write("Movement", "RushSpeed", rushSpeed);
        output.Write("Combat", "WindupDuration", windupDuration);
        output.Carry("Combat", "ChaseDuration");
        output.Carry("Combat", "AttackDamage");
    }

    /// <summary>
    /// True when the value parses as an invariant-culture float within 0.01 of the expected one.
    /// </summary>
    private static bool IsApproximately(string value, float expected)
    {
        return float.TryParse(
                   value,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out float parsed)
               && Math.Abs(parsed - expected) < 0.01f;
    }
}
