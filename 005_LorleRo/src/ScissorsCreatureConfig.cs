/*
 * Builds every Snipjack setting from one ConfigFile inside a ConfigPersistence scope, so autosave
 * is off during binding and the file is saved once at the end. Legacy layout migration, section
 * renaming and removal of retired entries all run first, then each Bind either returns the stored
 * value or seeds its default. BepInEx clamps the ranged entries to their AcceptableValueRange.
 * Other code reads the resulting ConfigEntry properties, for example the multiplier and overrides
 * used by the spawn policy and WalkSpeed in the walk playback maths.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace LorleRo;

/// <summary>
/// Sync note: the host's Enabled value decides whether the creature spawns. Every install still
/// registers the creature so clients stay in sync.
/// </summary>
internal sealed class ScissorsCreatureConfig
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> Health { get; }
    public ConfigEntry<float> DetectionRange { get; }
    public ConfigEntry<float> WalkSpeed { get; }
    public ConfigEntry<float> WalkPlaybackScale { get; }
    public ConfigEntry<float> RushSpeed { get; }
    public ConfigEntry<float> TurnBeforeMoveDegrees { get; }
    public ConfigEntry<float> RoamTurnInPlaceSpeed { get; }
    public ConfigEntry<float> WindupTurnInPlaceSpeed { get; }
    public ConfigEntry<float> WindupDuration { get; }
    public ConfigEntry<float> ChaseDuration { get; }
    public ConfigEntry<int> AttackDamage { get; }

    public ScissorsCreatureConfig(ConfigFile config)
    {
        // Disposing this scope saves the file and re-enables autosave, so it has to wrap every
        // Bind below.
        using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Snipjack"))
        {
        // Migrate before sweeping the pre-rename section headers, and before Bind
        // seeds defaults into sections that still carry the old names.
        ScissorsCreatureConfigMigration.TryMigrate(config, Plugin.Log);
        ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Snipjack");
        // This runs after both migrations, so retired keys still sitting in the file are read and
        // then dropped. A warning is logged only when a value differs from its old default.
        ScissorsCreatureConfigMigration.RetireRemovedEntries(config, Plugin.Log);
        Enabled = config.Bind(
            "General",
            "Enabled",
            true,
            "Enable the Snipjack encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");

        SpawnWeightMultiplier = config.Bind(
            "Spawning",
            "SpawnWeightMultiplier",
            1f,
            new ConfigDescription(
                "Multiplier applied to Snipjack's contextual moon/interior spawn policy. 0 disables natural spawns.",
                new AcceptableValueRange<float>(0f, 5f)));

        // The empty default means no overrides, so every moon keeps its authored weight.
        MoonWeightOverrides = config.Bind(
            "Spawning",
            "MoonWeightOverrides",
            "",
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");

        // With the range 1–10, a stored 0 is clamped up to 1 rather than blocking spawns; spawning
        // is switched off through Enabled or a multiplier of 0.
        MaxCount = config.Bind(
            "Spawning",
            "MaxCount",
            2,
            new ConfigDescription("Maximum number of living Snipjacks at once.", new AcceptableValueRange<int>(1, 10)));

        PowerLevel = config.Bind(
            "Spawning",
            "PowerLevel",
            2.5f,
            new ConfigDescription("Indoor enemy power budget cost for each Snipjack.", new AcceptableValueRange<float>(0.1f, 20f)));

        Health = config.Bind(
            "Core Stats",
            "Health",
            3,
            new ConfigDescription("Hits the Snipjack can take before dying.", new AcceptableValueRange<int>(1, 100)));

        DetectionRange = config.Bind(
            "Detection",
            "DetectionRange",
            28f,
            new ConfigDescription("Line-of-sight detection range before windup begins.", new AcceptableValueRange<float>(1f, 100f)));

        // The default 0.286 equals the roam clip's reference speed, so WalkPlaybackSpeed gives
        // 0.286/0.286×1 = 1x. A WalkSpeed of 0.572 would give 2, which is clamped to 1.5. Old
        // defaults of 1.43 or 1.1 are dropped during migration so this default applies.
        WalkSpeed = config.Bind(
            "Movement",
            "WalkSpeed",
            0.286f,
            new ConfigDescription("Very slow roaming speed.", new AcceptableValueRange<float>(0.05f, 5f)));

        // The scale multiplies the speed ratio before the clamp. For example, the wind-up gait
        // uses 0.05/0.183 ≈ 0.27, and a scale of 3 raises that to about 0.82.
        WalkPlaybackScale = config.Bind(
            "Movement",
            "WalkPlaybackScale",
            1f,
            new ConfigDescription(
                "Multiplies Snipjack's walk-clip leg playback (roaming and wind-up) before the 0.5-1.5x clamp. 1.0 matches the measured stride; raise it if the feet slide, lower it if the legs look too fast.",
                new AcceptableValueRange<float>(0.25f, 3f)));

        // Migration drops a stored 4.8, the old default, so untouched files pick up 6.24.
        RushSpeed = config.Bind(
            "Movement",
            "RushSpeed",
            6.24f,
            new ConfigDescription("Movement speed while rush-snipping.", new AcceptableValueRange<float>(0.5f, 15f)));

        // The turn gate stops the creature only when the absolute yaw error is strictly greater
        // than this value. That error never exceeds 180, so setting 180 never starts a turn in
        // place.
        TurnBeforeMoveDegrees = config.Bind(
            "Movement",
            "TurnBeforeMoveDegrees",
            12f,
            new ConfigDescription(
                "Roaming and winding up, the Snipjack stops and turns in place while it faces more than this many degrees away from where it is walking. 180 turns this off.",
                new AcceptableValueRange<float>(1f, 180f)));

        RoamTurnInPlaceSpeed = config.Bind(
            "Movement",
            "RoamTurnInPlaceSpeed",
            90f,
            new ConfigDescription(
                "How fast it turns in place while roaming, in degrees per second.",
                new AcceptableValueRange<float>(10f, 720f)));

        WindupTurnInPlaceSpeed = config.Bind(
            "Movement",
            "WindupTurnInPlaceSpeed",
            60f,
            new ConfigDescription(
                "How fast it turns in place while winding up, in degrees per second.",
                new AcceptableValueRange<float>(10f, 720f)));

        // A stored 10, the old default, is dropped during migration so that 12 applies.
        WindupDuration = config.Bind(
            "Combat",
            "WindupDuration",
            12f,
            new ConfigDescription("Seconds spent winding up before the attack begins.", new AcceptableValueRange<float>(1f, 60f)));

        ChaseDuration = config.Bind(
            "Combat",
            "ChaseDuration",
            8f,
            new ConfigDescription(
                "Seconds the Snipjack chases after its windup ends. When they run out it falls apart and dies. The clock starts when the rush starts and keeps running while it is stunned.",
                new AcceptableValueRange<float>(1f, 60f)));

        AttackDamage = config.Bind(
            "Combat",
            "AttackDamage",
            35,
            new ConfigDescription("Damage dealt by each rush-snipping hit.", new AcceptableValueRange<int>(1, 100)));
        }
    }
}
