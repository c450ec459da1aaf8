/*
 * Exposes the Dreadweaver's user settings as BepInEx config entries. The constructor first opens a
 * binding scope and runs both config migrations on the same ConfigFile. Only then does it bind
 * each entry under its current section name. Range-checked entries use AcceptableValueRange, while
 * free-form ones (Enabled, MoonWeightOverrides, the Presentation toggles, DebugLogs) carry only a
 * plain description string.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace ZenmeVex;

/// <summary>
/// Each property is assigned exactly once in the constructor and has no setter, so the set of bound
/// entries is fixed once an instance exists.
/// </summary>
internal sealed class DreadweaverConfig
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> Health { get; }
    public ConfigEntry<float> SightingIntervalMinSeconds { get; }
    public ConfigEntry<float> SightingIntervalMaxSeconds { get; }
    public ConfigEntry<float> AttackDelayMinSeconds { get; }
    public ConfigEntry<float> AttackDelayMaxSeconds { get; }
    public ConfigEntry<float> StalkMoveSpeed { get; }
    public ConfigEntry<float> CrawlSpeed { get; }
    public ConfigEntry<float> AttackSpeed { get; }
    public ConfigEntry<int> AttackDamage { get; }
    public ConfigEntry<float> AttackCooldown { get; }
    public ConfigEntry<bool> CreatureSpotlightEnabled { get; }
    public ConfigEntry<bool> FlashlightHarassEnabled { get; }
    public ConfigEntry<bool> DebugLogs { get; }

    /// <summary>
    /// Runs its steps in order: the binding scope, the legacy key migration, the section-name
    /// migration, and then every Bind.
    /// </summary>
    public DreadweaverConfig(ConfigFile config)
    {
        // The discard variable keeps the scope alive until the constructor returns, so every
        // migration and Bind below runs inside it; it is disposed after the last Bind.
        using var _ = ConfigPersistence.BeginBinding(config, Plugin.Log, "Dreadweaver");
        // The legacy migration runs before the section-name migration and before any entry is
        // bound, so both migrations see the file before this constructor adds its own definitions.
        DreadweaverConfigMigration.TryMigrate(config, Plugin.Log);
        ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Dreadweaver");

        // The description marks this as host-only for spawning, but the entry is bound the same
        // way on every install.
        Enabled = config.Bind(
            "General",
            "Enabled",
            true,
            "Enable the Dreadweaver encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
        // Bound from 0 to 5 with a default of 1. The description says 0 turns off natural spawns.
        SpawnWeightMultiplier = config.Bind(
            "Spawning",
            "SpawnWeightMultiplier",
            1f,
            new ConfigDescription("Multiplier applied to Dreadweaver's contextual moon/interior spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
        // The default is an empty string, so an untouched file supplies no per-moon overrides. The
        // format shown in the description is free text and is not validated here.
        MoonWeightOverrides = config.Bind(
            "Spawning",
            "MoonWeightOverrides",
            string.Empty,
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
        // The range starts at 1, so this setting alone cannot bring the living count to zero;
        // SpawnWeightMultiplier or Enabled are the settings that turn spawning off.
        MaxCount = config.Bind(
            "Spawning",
            "MaxCount",
            1,
            new ConfigDescription("Maximum number of living Dreadweavers at once.", new AcceptableValueRange<int>(1, 4)));
        PowerLevel = config.Bind(
            "Spawning",
            "PowerLevel",
            2.8f,
            new ConfigDescription("Indoor enemy power budget cost for each Dreadweaver.", new AcceptableValueRange<float>(0.1f, 20f)));
        Health = config.Bind(
            "Core Stats",
            "Health",
            5,
            new ConfigDescription("Hits the Dreadweaver can take before dying.", new AcceptableValueRange<int>(1, 100)));
        // The minimum's range (8–120) overlaps the maximum's range (8–150), so a file can hold a
        // maximum below the minimum; for example, min 60 and max 30 are both accepted here.
        SightingIntervalMinSeconds = config.Bind(
            "Encounter Pacing",
            "SightingIntervalMinSeconds",
            45f,
            new ConfigDescription("Minimum hidden time between completed sightings.", new AcceptableValueRange<float>(8f, 120f)));
        SightingIntervalMaxSeconds = config.Bind(
            "Encounter Pacing",
            "SightingIntervalMaxSeconds",
            65f,
            new ConfigDescription("Maximum hidden time between completed sightings; values below the minimum are raised at runtime.", new AcceptableValueRange<float>(8f, 150f)));
        // This pair has the same shape as the sighting pair: min 5–60 and max 5–90. A maximum
        // below the minimum passes binding, and the descriptions say it is raised at runtime.
        AttackDelayMinSeconds = config.Bind(
            "Encounter Pacing",
            "AttackDelayMinSeconds",
            15f,
            new ConfigDescription("Minimum hidden time between the final sighting and attack reveal.", new AcceptableValueRange<float>(5f, 60f)));
        AttackDelayMaxSeconds = config.Bind(
            "Encounter Pacing",
            "AttackDelayMaxSeconds",
            30f,
            new ConfigDescription("Maximum hidden time before attack reveal; values below the minimum are raised at runtime.", new AcceptableValueRange<float>(5f, 90f)));
        // The three movement speeds are separate entries for stalking, the crawl reveal and
        // committed pursuit. Their defaults, 1.5, 2.1 and 5.15, rise in that order.
        StalkMoveSpeed = config.Bind(
            "Movement",
            "StalkMoveSpeed",
            1.5f,
            new ConfigDescription("Movement speed outside committed attacks.", new AcceptableValueRange<float>(0.5f, 4f)));
        CrawlSpeed = config.Bind(
            "Movement",
            "CrawlSpeed",
            2.1f,
            new ConfigDescription("Movement speed during a crawl attack reveal.", new AcceptableValueRange<float>(0.8f, 4f)));
        AttackSpeed = config.Bind(
            "Movement",
            "AttackSpeed",
            5.15f,
            new ConfigDescription("Movement speed during committed pursuit.", new AcceptableValueRange<float>(2f, 9f)));
        AttackDamage = config.Bind(
            "Combat",
            "AttackDamage",
            40,
            new ConfigDescription("Damage dealt by a successful strike.", new AcceptableValueRange<int>(1, 100)));
        // Per the description, this time is added after the full attack clip rather than counted
        // from when the swing starts.
        AttackCooldown = config.Bind(
            "Combat",
            "AttackCooldown",
            1.8f,
            new ConfigDescription("Additional cooldown after the full attack animation, before another swing can begin.", new AcceptableValueRange<float>(0.5f, 6f)));
        CreatureSpotlightEnabled = config.Bind(
            "Presentation",
            "CreatureSpotlightEnabled",
            true,
            "Light the visible Dreadweaver so the encounter remains readable in dark interiors.");
        FlashlightHarassEnabled = config.Bind(
            "Presentation",
            "FlashlightHarassEnabled",
            true,
            "Briefly glitch the stalked player's flashlight or helmet lamp when it cloaks nearby.");
        // Defaults to false, so the detailed diagnostics stay off unless a user turns them on.
        DebugLogs = config.Bind(
            "Diagnostics",
            "DebugLogs",
            false,
            "Log detailed Dreadweaver targeting and setup diagnostics.");
    }
}
