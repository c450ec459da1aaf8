/*
 * Binds every Harmonic setting to a BepInEx ConfigEntry that the rest of the mod reads. The
 * constructor's order matters: it opens the persistence scope, then migrates predecessor values
 * and renames old sections, and only then binds keys, so carried values are already in the file
 * when each Bind reads it. Numeric settings carry AcceptableValueRange limits that BepInEx applies
 * to their values.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace RalvaVik;

internal sealed class HarmonicConfig
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> Health { get; }
    public ConfigEntry<float> MoveSpeed { get; }
    public ConfigEntry<float> AlarmChance { get; }
    public ConfigEntry<float> AlarmAttractionRadius { get; }
    public ConfigEntry<float> MusicVolume { get; }
    public ConfigEntry<float> SfxVolume { get; }
    public ConfigEntry<float> MusicMaxDistance { get; }
    public ConfigEntry<float> SfxMaxDistance { get; }
    public ConfigEntry<bool> DebugLogs { get; }

    /// <summary>
    /// The using declaration keeps the persistence scope open until the constructor returns, so all
    /// fourteen Bind calls below run inside it.
    /// </summary>
    public HarmonicConfig(ConfigFile config)
    {
        // Bound BEFORE the gameplay keys are read: a just-retuned release must win.
        using var writes = ConfigPersistence.BeginBinding(config, Plugin.Log, "Harmonic");

        // Before any Enabled read, so predecessor edits carry across the install.
        HarmonicConfigMigration.TryMigrate(config, Plugin.Log);

        // Renames older flat sections into this release's sections, after the
        // predecessor migration above.
        ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Harmonic");

        // Section and key names here must match the destinations written by
        // HarmonicConfigMigration.Build; renaming one side alone strands carried values under a
        // key nothing binds.
        Enabled = config.Bind(
            "General",
            "Enabled",
            true,
            "Enable the Harmonic encounter. Host-only: the host's value decides whether it spawns; "
            + "every install still registers the creature so clients stay in sync.");
        // Receives the predecessor's Spawning.SpawnWeight through CarrySpawnWeightMultiplier
        // rather than a plain carry.
        SpawnWeightMultiplier = config.Bind(
            "Spawning",
            "SpawnWeightMultiplier",
            1.0f,
            new ConfigDescription(
                "Multiplier applied to Harmonic's contextual moon/interior spawn policy. "
                + "0 disables natural spawns.",
                new AcceptableValueRange<float>(0.0f, 5.0f)));
        MoonWeightOverrides = config.Bind(
            "Spawning",
            "MoonWeightOverrides",
            string.Empty,
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 "
            + "or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
        // The range floor is 1, so this cap cannot turn spawning off; a zero SpawnWeightMultiplier
        // does that.
        MaxCount = config.Bind(
            "Spawning",
            "MaxCount",
            1,
            new ConfigDescription("Maximum number of living Harmonics at once.", new AcceptableValueRange<int>(1, 20)));
        PowerLevel = config.Bind(
            "Spawning",
            "PowerLevel",
            1.1f,
            new ConfigDescription(
                "Indoor enemy power budget cost for each Harmonic.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        // Moved from the old Stats section to Core Stats; the migration carries the old value
        // here.
        Health = config.Bind(
            "Core Stats",
            "Health",
            4,
            new ConfigDescription(
                "Hits the Harmonic can take before dying.",
                new AcceptableValueRange<int>(1, 100)));
        MoveSpeed = config.Bind(
            "Movement",
            "MoveSpeed",
            1.15f,
            new ConfigDescription(
                "Passive roaming speed.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        // The default 0.20 gives each track pick a one-in-five chance of being the alarm.
        AlarmChance = config.Bind(
            "Abilities",
            "AlarmChance",
            0.20f,
            new ConfigDescription(
                "Chance that the next selected track will be the alarm.",
                new AcceptableValueRange<float>(0.0f, 1.0f)));
        AlarmAttractionRadius = config.Bind(
            "Abilities",
            "AlarmAttractionRadius",
            30.0f,
            new ConfigDescription(
                "Maximum distance in metres at which an alarm attracts other indoor enemies.",
                new AcceptableValueRange<float>(0.0f, 200.0f)));
        MusicVolume = config.Bind(
            "Audio and Presentation",
            "MusicVolume",
            0.95f,
            new ConfigDescription(
                "Volume for idle music.",
                new AcceptableValueRange<float>(0.0f, 1.0f)));
        // Only the old Audio.HitVolume is carried into this shared volume; the old alarm and death
        // volume keys are not.
        SfxVolume = config.Bind(
            "Audio and Presentation",
            "SfxVolume",
            1.0f,
            new ConfigDescription(
                "Shared volume for the alarm, hit, and death sounds.",
                new AcceptableValueRange<float>(0.0f, 1.0f)));
        // The default sits at the top of the range, so a player can shorten the music's reach but
        // never extend it past 65.
        MusicMaxDistance = config.Bind(
            "Audio and Presentation",
            "MusicMaxDistance",
            65.0f,
            new ConfigDescription(
                "Maximum audible distance for Harmonic music.",
                new AcceptableValueRange<float>(8.0f, 65.0f)));
        // Same arrangement as MusicMaxDistance: the default 42 is also the maximum.
        SfxMaxDistance = config.Bind(
            "Audio and Presentation",
            "SfxMaxDistance",
            42.0f,
            new ConfigDescription(
                "Maximum audible distance for alarm, hit, and death sounds.",
                new AcceptableValueRange<float>(8.0f, 42.0f)));
        // Carried from the old Debug section into Diagnostics.
        DebugLogs = config.Bind(
            "Diagnostics",
            "DebugLogs",
            false,
            "Write verbose Harmonic diagnostics to the BepInEx log.");
    }
}
