/*
 * Binds the Crestfowl's BepInEx settings under nine sections and turns them into the Ride, Calm,
 * Anger and Wild settings structs. The constructor reads each struct's Default once and uses its
 * fields as defaults for the matching entries; the remaining entries use the local Default
 * constants. Every Bind happens inside a ConfigPersistence binding scope, after two retired
 * Abilities entries have been read and removed. Each To method starts from its struct's Default
 * and overwrites only the fields backed by entries, reading each entry's current Value at the
 * moment it is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace SelroDor;

/// <summary>
/// Holds the bound ConfigEntry objects so that their Value can be read later, not copied at
/// construction.
/// </summary>
internal sealed class CrestfowlConfig
{
    /// <summary>
    /// BepInEx keys an entry by section and key together. Moving an entry to another section
    /// therefore makes its saved value unreachable, and it starts again at its default.
    /// </summary>
    private const string SectionGeneral = "General";
    private const string SectionSpawning = "Spawning";
    private const string SectionCoreStats = "Core Stats";
    private const string SectionDetection = "Detection";
    private const string SectionMovement = "Movement";
    private const string SectionCombat = "Combat";
    private const string SectionAbilities = "Abilities";
    private const string SectionAudio = "Audio and Presentation";
    private const string SectionDiagnostics = "Diagnostics";

    /// <summary>
    /// These defaults belong to entries that have no matching settings struct field, and they are
    /// passed straight to Bind below.
    /// </summary>
    internal const int DefaultMaxCount = 2;
    internal const float DefaultPowerLevel = 1f;
    internal const int DefaultHealth = 7;
    internal const float DefaultWildWalkSpeed = 2.6f;
    internal const float DefaultWildChaseSpeed = 7.8f;
    internal const int DefaultWildAttackDamage = 30;
    internal const float DefaultSfxMaxDistance = 35f;
    internal const float DefaultRiderCameraBounce = 1f;

    /// <summary>
    /// These properties have getters only, so each entry is assigned once, in the constructor.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> Health { get; }
    public ConfigEntry<bool> VoiceAngersIt { get; }
    public ConfigEntry<float> VoiceAngerLoudness { get; }
    public ConfigEntry<float> VoiceAngerRange { get; }
    public ConfigEntry<float> RushRange { get; }
    public ConfigEntry<float> WildWalkSpeed { get; }
    public ConfigEntry<float> WildChaseSpeed { get; }
    public ConfigEntry<float> WildFleeSpeed { get; }
    public ConfigEntry<float> RideTrotSpeed { get; }
    public ConfigEntry<float> RideGallopSpeed { get; }
    public ConfigEntry<float> GallopDurationSeconds { get; }
    public ConfigEntry<int> WildAttackDamage { get; }
    public ConfigEntry<float> ThreatDisplaySeconds { get; }
    public ConfigEntry<bool> ScrapOfferingEnabled { get; }
    public ConfigEntry<float> PostRideSettleSeconds { get; }
    public ConfigEntry<float> QuirkFrequency { get; }
    public ConfigEntry<float> SfxMaxDistance { get; }
    public ConfigEntry<float> RiderCameraBounce { get; }
    public ConfigEntry<bool> DebugLogs { get; }

    public CrestfowlConfig(ConfigFile config)
    {
        // These defaults come from the structs' own Default values; for example, VoiceAngersIt
        // starts at AngerSettings.Default.VoiceAngersIt. BepInEx uses a default only when the file
        // has no saved value for that key.
        RideSettings rideDefaults = RideSettings.Default;
        CalmSettings calmDefaults = CalmSettings.Default;
        AngerSettings angerDefaults = AngerSettings.Default;
        WildSettings wildDefaults = WildSettings.Default;
        // Every Bind below, along with the retirement step, runs while this scope is open. The
        // scope is disposed after DebugLogs is bound.
        using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Crestfowl"))
        {
            // This runs before any current entry is bound.
            RetireRemovedEntries(config, Plugin.Log);

            // A plain string description carries no AcceptableValueRange, so this entry and the
            // others bound this way take their saved value without any range check.
            Enabled = config.Bind(SectionGeneral, "Enabled", true,
                "Enable the Crestfowl encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");

            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a saved 7 reads
            // back as 5.
            SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f,
                new ConfigDescription("Multiplier applied to the Crestfowl's daytime moon spawn policy. 0 disables natural spawns.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // This entry is stored only as raw text; nothing in this class parses it.
            MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty,
                "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");

            MaxCount = config.Bind(SectionSpawning, "MaxCount", DefaultMaxCount,
                new ConfigDescription("Maximum number of Crestfowl spawned in one day.",
                    new AcceptableValueRange<int>(1, 10)));

            // The range has a nonzero floor, so a saved 0 reads back as 0.1.
            PowerLevel = config.Bind(SectionSpawning, "PowerLevel", DefaultPowerLevel,
                new ConfigDescription("Daytime enemy power budget cost for each Crestfowl.",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            Health = config.Bind(SectionCoreStats, "Health", DefaultHealth,
                new ConfigDescription("Hits a Crestfowl can take before dying (a shovel hit removes 1, an Eyeless Dog bite 2).",
                    new AcceptableValueRange<int>(1, 50)));

            VoiceAngersIt = config.Bind(SectionDetection, "VoiceAngersIt", angerDefaults.VoiceAngersIt,
                "Talking too loud near a Crestfowl startles it: a wild or settled bird fans and bolts away. A ridden bird ignores voices.");

            // The range is limited to 0.6 through 0.9, which keeps the threshold between the
            // speech and shout levels named in the description.
            VoiceAngerLoudness = config.Bind(SectionDetection, "VoiceAngerLoudness", angerDefaults.VoiceAngerLoudness,
                new ConfigDescription("How loud a voice must be to startle it, on the game's own voice scale: 0.6 is ordinary speech and 0.9 a shout. Loudness is measured against each speaker's own usual level.",
                    new AcceptableValueRange<float>(0.6f, 0.9f)));

            VoiceAngerRange = config.Bind(SectionDetection, "VoiceAngerRange", angerDefaults.VoiceAngerRange,
                new ConfigDescription("Distance in metres inside which a loud voice startles it.",
                    new AcceptableValueRange<float>(3f, 30f)));

            RushRange = config.Bind(SectionDetection, "RushRange", angerDefaults.RushRange,
                new ConfigDescription("Distance in metres inside which sprinting toward a Crestfowl startles it. Sneak up quietly or distract it with scrap to mount.",
                    new AcceptableValueRange<float>(3f, 15f)));

            WildWalkSpeed = config.Bind(SectionMovement, "WildWalkSpeed", DefaultWildWalkSpeed,
                new ConfigDescription("Speed of a roaming Crestfowl, in metres per second.",
                    new AcceptableValueRange<float>(1f, 6f)));

            WildChaseSpeed = config.Bind(SectionMovement, "WildChaseSpeed", DefaultWildChaseSpeed,
                new ConfigDescription("Speed of a provoked Crestfowl chasing an attacker, in metres per second.",
                    new AcceptableValueRange<float>(3f, 14f)));

            WildFleeSpeed = config.Bind(SectionMovement, "WildFleeSpeed", wildDefaults.FleeSpeed,
                new ConfigDescription("Speed of a startled Crestfowl bolting away from an intruder or predator, in metres per second.",
                    new AcceptableValueRange<float>(4f, 16f)));

            RideTrotSpeed = config.Bind(SectionMovement, "RideTrotSpeed", rideDefaults.TrotSpeed,
                new ConfigDescription("Speed of a ridden Crestfowl without Sprint, in metres per second.",
                    new AcceptableValueRange<float>(3f, 12f)));

            // The trot range (3 to 12) and the gallop range (5 to 18) overlap, so a file can hold
            // trot 12 with gallop 6. In that case ToRideSettings lifts the gallop up to the trot
            // speed.
            RideGallopSpeed = config.Bind(SectionMovement, "RideGallopSpeed", rideDefaults.GallopSpeed,
                new ConfigDescription("Speed of a ridden Crestfowl with Sprint held, in metres per second. Never below RideTrotSpeed.",
                    new AcceptableValueRange<float>(5f, 18f)));

            GallopDurationSeconds = config.Bind(SectionMovement, "GallopDurationSeconds", rideDefaults.GallopSeconds,
                new ConfigDescription("Seconds a rested Crestfowl gallops before it must recover. This is the bird's stamina, not the rider's.",
                    new AcceptableValueRange<float>(2f, 30f)));

            WildAttackDamage = config.Bind(SectionCombat, "WildAttackDamage", DefaultWildAttackDamage,
                new ConfigDescription("Damage of a provoked Crestfowl's defensive kick.",
                    new AcceptableValueRange<int>(0, 100)));

            ThreatDisplaySeconds = config.Bind(SectionCombat, "ThreatDisplaySeconds", wildDefaults.ThreatDisplaySeconds,
                new ConfigDescription("Seconds a startled Crestfowl fans its train and hisses before bolting away.",
                    new AcceptableValueRange<float>(0.5f, 5f)));

            ScrapOfferingEnabled = config.Bind(SectionAbilities, "ScrapOfferingEnabled", calmDefaults.ScrapOfferingEnabled,
                "Dropping scrap on the ground near a wild Crestfowl draws it over to peck and distracts it so a player can mount. The scrap is not taken.");

            // 0 is allowed and reaches CalmSettings.PostRideSettleSeconds unchanged.
            PostRideSettleSeconds = config.Bind(SectionAbilities, "PostRideSettleSeconds", calmDefaults.PostRideSettleSeconds,
                new ConfigDescription("Seconds a Crestfowl stays settled and pecking near where a rider dismounted before resuming wild roaming. 0 returns to roaming right away.",
                    new AcceptableValueRange<float>(0f, 60f)));

            // 0 is allowed and is copied as is into RideSettings.QuirkFrequency.
            QuirkFrequency = config.Bind(SectionAbilities, "QuirkFrequency", rideDefaults.QuirkFrequency,
                new ConfigDescription("How strongly a ridden Crestfowl reacts to passing scrap, loud noises and nearby apex predators. 1 is mild, 0 is pure obedience.",
                    new AcceptableValueRange<float>(0f, 3f)));

            SfxMaxDistance = config.Bind(SectionAudio, "SfxMaxDistance", DefaultSfxMaxDistance,
                new ConfigDescription("Maximum audible distance for Crestfowl sounds.",
                    new AcceptableValueRange<float>(10f, 80f)));

            RiderCameraBounce = config.Bind(SectionAudio, "RiderCameraBounce", DefaultRiderCameraBounce,
                new ConfigDescription("Intensity of first-person camera stride bounce, turn banking, and landing dip while riding a Crestfowl. Client-local; 0 disables procedural camera bounce.",
                    new AcceptableValueRange<float>(0f, 2f)));

            DebugLogs = config.Bind(SectionDiagnostics, "DebugLogs", false,
                "Log Crestfowl decisions (state changes, mounting, fleeing, ecosystem reactions, quirks) at Info level.");
        }
    }

    /// <summary>
    /// Each entry pairs a retired key with its old default. The float serves both as the default
    /// for the temporary bind and as the value compared against to decide whether to warn.
    /// </summary>
    private static readonly KeyValuePair<ConfigDefinition, float>[] RetiredEntries =
    {
        new KeyValuePair<ConfigDefinition, float>(
            new ConfigDefinition(SectionAbilities, "CrouchCalmSeconds"), 4f),
        new KeyValuePair<ConfigDefinition, float>(
            new ConfigDefinition(SectionAbilities, "CalmDurationSeconds"), 90f),
    };

    /// <summary>
    /// Reads each removed entry's saved value, deletes it from the file, and
    /// warns when the saved value differs from the entry's old default.
    /// </summary>
    private static void RetireRemovedEntries(ConfigFile config, ManualLogSource log)
    {
        foreach (KeyValuePair<ConfigDefinition, float> retired in RetiredEntries)
        {
            // Binding as a string, with the old default formatted invariantly, returns the saved
            // text unchanged, or that default text when the file has no such key. The description
            // is null.
            string value = config.Bind(retired.Key, retired.Value.ToString(CultureInfo.InvariantCulture), null).Value;
            // This removes the temporary entry again, so the retired key does not stay among the
            // ConfigFile's entries.
            config.Remove(retired.Key);
            // A missing key reads back as the old default and logs nothing. A saved 90.005 for
            // CalmDurationSeconds also passes, while 45 or unparseable text triggers the warning.
            if (!IsApproximately(value, retired.Value))
            {
                // The null-conditional call skips the warning when no log source is passed.
                log?.LogWarning("[Crestfowl] Removed retired setting " + retired.Key.Section
                    + "." + retired.Key.Key + " = " + value + ". It has no replacement.");
            }
        }
    }

    /// <summary>
    /// Parsing with the invariant culture means 4.5 parses the same under every locale, while 4,5
    /// fails. Any parse failure counts as not approximately equal.
    /// </summary>
    private static bool IsApproximately(string value, float expected)
        => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
           && System.Math.Abs(parsed - expected) < 0.01f;

    /// <summary>
    /// Ride settings from the loaded movement and quirk values; the gallop
    /// speed is never below the trot speed.
    /// </summary>
    internal RideSettings ToRideSettings()
    {
        // Starting from Default keeps every field not assigned below at its struct default.
        RideSettings settings = RideSettings.Default;
        // Values are read at call time, so a setting changed after construction shows up in the
        // next call.
        settings.TrotSpeed = RideTrotSpeed.Value;
        // The gallop speed never drops below the trot speed: trot 12 with gallop 6 gives 12, and
        // trot 8 with gallop 14 gives 14.
        settings.GallopSpeed = System.Math.Max(RideGallopSpeed.Value, RideTrotSpeed.Value);
        settings.GallopSeconds = GallopDurationSeconds.Value;
        settings.QuirkFrequency = QuirkFrequency.Value;
        return settings;
    }

    /// <summary>
    /// Calm settings from the loaded Abilities values.
    /// </summary>
    internal CalmSettings ToCalmSettings()
    {
        // Only the scrap offering flag and the settle time come from the file; every other
        // CalmSettings field stays at its Default.
        CalmSettings settings = CalmSettings.Default;
        settings.ScrapOfferingEnabled = ScrapOfferingEnabled.Value;
        settings.PostRideSettleSeconds = PostRideSettleSeconds.Value;
        return settings;
    }

    /// <summary>
    /// Anger settings from the loaded Detection values.
    /// </summary>
    internal AngerSettings ToAngerSettings()
    {
        // All four Detection entries are copied; every other AngerSettings field keeps its
        // default.
        AngerSettings settings = AngerSettings.Default;
        settings.VoiceAngersIt = VoiceAngersIt.Value;
        settings.VoiceAngerLoudness = VoiceAngerLoudness.Value;
        settings.VoiceAngerRange = VoiceAngerRange.Value;
        settings.RushRange = RushRange.Value;
        return settings;
    }

    /// <summary>
    /// Wild settings with the loaded threat display hold and flee speed.
    /// </summary>
    internal WildSettings ToWildSettings()
    {
        // Only ThreatDisplaySeconds and FleeSpeed come from the file. WildWalkSpeed,
        // WildChaseSpeed and WildAttackDamage are not copied into WildSettings here.
        WildSettings settings = WildSettings.Default;
        settings.ThreatDisplaySeconds = ThreatDisplaySeconds.Value;
        settings.FleeSpeed = WildFleeSpeed.Value;
        return settings;
    }
}
