/*
 * Describes how an older Dreadweaver config layout maps onto the current one and hands that
 * description to the shared LegacyConfigMigrator. Spec pairs the old key definitions, a table of
 * removed keys with their old default strings, and the Build callback. Build then writes each
 * current setting through MigratedConfigWriter, naming the old definition whenever the section
 * changed. TryMigrate is the only entry point, and DreadweaverConfig calls it before binding any
 * entry.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using ObnoTec.Shared;

namespace ZenmeVex;

internal static class DreadweaverConfigMigration
{
    /// <summary>
    /// Held as a single field because it appears in the Spec's definition list and is also passed
    /// to CarrySpawnWeightMultiplier in Build, so both places refer to the same definition.
    /// </summary>
    private static readonly ConfigDefinition LegacySpawnWeight = new("Spawning", "SpawnWeight");

    /// <summary>
    /// The first argument matches the name that DreadweaverConfig passes to its binding scope and
    /// to the section-name migration.
    /// </summary>
    private static readonly LegacyMigrationSpec Spec = new(
        "Dreadweaver",
        new[]
        {
            LegacySpawnWeight,
            new ConfigDefinition("Stats", "Health"),
            new ConfigDefinition("Sightings", "SightingIntervalMinSeconds"),
            new ConfigDefinition("Sightings", "SightingIntervalMaxSeconds"),
            new ConfigDefinition("Attack", "AttackDelayMinSeconds"),
            new ConfigDefinition("Attack", "AttackDelayMaxSeconds"),
            new ConfigDefinition("Attack", "AttackDamage"),
            new ConfigDefinition("Attack", "AttackCooldown"),
            new ConfigDefinition("Visuals", "CreatureSpotlightEnabled"),
            new ConfigDefinition("Visuals", "FlashlightHarassEnabled"),
            new ConfigDefinition("Debug", "DebugLogs")
        },
        legacySections: null,
        removedDefaults: new Dictionary<ConfigDefinition, string>
        {
            [new ConfigDefinition("Spawning", "LevelMask")] = "-1",
            [new ConfigDefinition("Stats", "ModelScale")] = "1.75",
            [new ConfigDefinition("Movement", "TurnSpeed")] = "420",
            [new ConfigDefinition("Movement", "Acceleration")] = "18",
            [new ConfigDefinition("Sightings", "LongSightingMinDistance")] = "30",
            [new ConfigDefinition("Sightings", "LongSightingMaxDistance")] = "50",
            [new ConfigDefinition("Sightings", "LongSightingHoldSeconds")] = "1.35",
            [new ConfigDefinition("Sightings", "MediumSightingMinDistance")] = "15",
            [new ConfigDefinition("Sightings", "MediumSightingMaxDistance")] = "30",
            [new ConfigDefinition("Sightings", "MediumSightingHoldSeconds")] = "1.15",
            [new ConfigDefinition("Sightings", "ShortSightingMinDistance")] = "4",
            [new ConfigDefinition("Sightings", "ShortSightingMaxDistance")] = "8",
            [new ConfigDefinition("Sightings", "ShortSightingHoldSeconds")] = "1",
            [new ConfigDefinition("Sightings", "SightingRetryMinSeconds")] = "15",
            [new ConfigDefinition("Sightings", "SightingRetryMaxSeconds")] = "30",
            [new ConfigDefinition("Sightings", "SightingTimeoutSeconds")] = "12",
            [new ConfigDefinition("Sightings", "PlayerSpotAngle")] = "25",
            [new ConfigDefinition("Sightings", "CreatureSightRange")] = "60",
            [new ConfigDefinition("Stalking ambience", "LightFlickerRadius")] = "18",
            [new ConfigDefinition("Stalking ambience", "LightFlickerIntervalMinSeconds")] = "40",
            [new ConfigDefinition("Stalking ambience", "LightFlickerIntervalMaxSeconds")] = "70",
            [new ConfigDefinition("Stalking ambience", "DoorSlamRadius")] = "14",
            [new ConfigDefinition("Stalking ambience", "DoorSlamIntervalMinSeconds")] = "35",
            [new ConfigDefinition("Stalking ambience", "DoorSlamIntervalMaxSeconds")] = "70",
            [new ConfigDefinition("Attack", "AttackRevealMinDistance")] = "8",
            [new ConfigDefinition("Attack", "AttackRevealMaxDistance")] = "16",
            [new ConfigDefinition("Attack", "CrawlAdvanceSeconds")] = "3",
            [new ConfigDefinition("Attack", "AttackRange")] = "2.35",
            [new ConfigDefinition("Attack", "AttackDamageDelay")] = "0.48",
            [new ConfigDefinition("Attack", "AttackHitArcDegrees")] = "120",
            [new ConfigDefinition("Attack", "AttackLoseDistance")] = "48",
            [new ConfigDefinition("Attack", "AttackLostSightGraceSeconds")] = "12",
            [new ConfigDefinition("Attack", "PursuitRepositionCooldownMinSeconds")] = "2",
            [new ConfigDefinition("Attack", "PursuitRepositionCooldownMaxSeconds")] = "5",
            [new ConfigDefinition("Attack", "PursuitRepositionMinDistance")] = "10",
            [new ConfigDefinition("Attack", "ChainAttackRadius")] = "13",
            [new ConfigDefinition("Camo", "VanishFlickerSeconds")] = "0.65",
            [new ConfigDefinition("Camo", "DecloakFlickerSeconds")] = "0.55",
            [new ConfigDefinition("Animation", "MatchAnimationToMovement")] = "true",
            [new ConfigDefinition("Animation", "AuthoredWalkSpeed")] = "1.9",
            [new ConfigDefinition("Animation", "AuthoredCrawlSpeed")] = "1.9",
            [new ConfigDefinition("Animation", "AuthoredRunSpeed")] = "3.6",
            [new ConfigDefinition("Visuals", "CreatureSpotlightIntensity")] = "18",
            [new ConfigDefinition("Visuals", "CreatureSpotlightRange")] = "14",
            [new ConfigDefinition("Visuals", "CreatureSpotlightAngle")] = "42",
            [new ConfigDefinition("Visuals", "CreatureSpotlightHeight")] = "5",
            [new ConfigDefinition("Visuals", "DramaticSpotlightChance")] = "0.35"
        },
        Build);

    /// <summary>
    /// Returns the shared migrator's bool unchanged. DreadweaverConfig ignores the result and binds
    /// its entries either way.
    /// </summary>
    internal static bool TryMigrate(ConfigFile config, ManualLogSource log) =>
        LegacyConfigMigrator.TryMigrate(config, log, Spec);

    /// <summary>
    /// Mentions every entry that DreadweaverConfig binds exactly once. The values parameter is not
    /// used here; old values are reached only through the definitions given to output.
    /// </summary>
    private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
    {
        // The two-argument calls cover keys whose section and name are the same in both layouts.
        output.Carry("General", "Enabled");
        // The old SpawnWeight entry has no same-named counterpart. It goes through this separate
        // call along with the constant 12f, instead of being carried as-is into
        // SpawnWeightMultiplier.
        output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 12f);
        output.Carry("Spawning", "MoonWeightOverrides");
        output.Carry("Spawning", "MaxCount");
        output.Carry("Spawning", "PowerLevel");
        // From here, each three-argument call pairs the new section and key with the old
        // definition. All of these renames keep the key name and change only the section, for
        // example Stats to Core Stats.
        output.Carry("Core Stats", "Health", new ConfigDefinition("Stats", "Health"));
        output.Carry("Encounter Pacing", "SightingIntervalMinSeconds", new ConfigDefinition("Sightings", "SightingIntervalMinSeconds"));
        output.Carry("Encounter Pacing", "SightingIntervalMaxSeconds", new ConfigDefinition("Sightings", "SightingIntervalMaxSeconds"));
        output.Carry("Encounter Pacing", "AttackDelayMinSeconds", new ConfigDefinition("Attack", "AttackDelayMinSeconds"));
        output.Carry("Encounter Pacing", "AttackDelayMaxSeconds", new ConfigDefinition("Attack", "AttackDelayMaxSeconds"));
        output.Carry("Movement", "StalkMoveSpeed");
        output.Carry("Movement", "CrawlSpeed");
        output.Carry("Movement", "AttackSpeed");
        output.Carry("Combat", "AttackDamage", new ConfigDefinition("Attack", "AttackDamage"));
        output.Carry("Combat", "AttackCooldown", new ConfigDefinition("Attack", "AttackCooldown"));
        output.Carry("Presentation", "CreatureSpotlightEnabled", new ConfigDefinition("Visuals", "CreatureSpotlightEnabled"));
        output.Carry("Presentation", "FlashlightHarassEnabled", new ConfigDefinition("Visuals", "FlashlightHarassEnabled"));
        output.Carry("Diagnostics", "DebugLogs", new ConfigDefinition("Debug", "DebugLogs"));
    }
}
