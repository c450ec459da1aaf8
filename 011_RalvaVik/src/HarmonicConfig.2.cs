/*
 * Binds every Harmonic setting in BepInEx's config file: spawning, core stats, movement, alarm
 * behaviour, audio and diagnostics. Two migration passes run inside the same binding scope, before
 * any entry is bound. Each property keeps its ConfigEntry, so readers get the current value
 * through Value. Where an AcceptableValueRange is given, BepInEx clamps stored values to that
 * range.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace RalvaVik
{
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

        public HarmonicConfig(ConfigFile config)
        {
            // The scope from BeginBinding is disposed after the last Bind, so any new entry must
            // be bound inside this block to share it.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Harmonic"))
            {
                // Harmonic's own legacy mapping runs first, then the generic section rename; both
                // precede every Bind below.
                HarmonicConfigMigration.TryMigrate(config, Plugin.Log);
                ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Harmonic");
                Enabled = config.Bind(
                    "General",
                    "Enabled",
                    true,
                    "Enable the Harmonic encounter. Host-only: the host's value decides " +
                    "whether it spawns; every install still registers the creature so " +
                    "clients stay in sync.");
                // A plain multiplier: 2.0 doubles the contextual weight and 0 zeroes it. Values
                // above 5 are clamped.
                SpawnWeightMultiplier = config.Bind(
                    "Spawning",
                    "SpawnWeightMultiplier",
                    1.0f,
                    new ConfigDescription(
                        "Multiplier applied to Harmonic's contextual moon/interior spawn policy. 0 disables natural spawns.",
                        new AcceptableValueRange<float>(0.0f, 5.0f)));
                // No validator is attached, so any text is stored exactly as entered.
                MoonWeightOverrides = config.Bind(
                    "Spawning",
                    "MoonWeightOverrides",
                    string.Empty,
                    "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
                // The lower bound is 1, so this cannot turn spawning off; SpawnWeightMultiplier 0
                // or Enabled false do that.
                MaxCount = config.Bind(
                    "Spawning",
                    "MaxCount",
                    1,
                    new ConfigDescription(
                        "Maximum number of living Harmonics at once.",
                        new AcceptableValueRange<int>(1, 20)));
                PowerLevel = config.Bind(
                    "Spawning",
                    "PowerLevel",
                    1.1f,
                    new ConfigDescription(
                        "Indoor enemy power budget cost for each Harmonic.",
                        new AcceptableValueRange<float>(0.1f, 10.0f)));
                // A whole number of hits, from 1 to 100.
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
                // A probability: the default 0.20 makes about one selection in five the alarm.
                AlarmChance = config.Bind(
                    "Abilities",
                    "AlarmChance",
                    0.20f,
                    new ConfigDescription(
                        "Chance that the next selected track will be the alarm.",
                        new AcceptableValueRange<float>(0.0f, 1.0f)));
                // Given in metres, from 0 to 200.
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
                // One value covers three kinds of sound: alarm, hit and death.
                SfxVolume = config.Bind(
                    "Audio and Presentation",
                    "SfxVolume",
                    1.0f,
                    new ConfigDescription(
                        "Shared volume for the alarm, hit, and death sounds.",
                        new AcceptableValueRange<float>(0.0f, 1.0f)));
                // The upper bound equals the default of 65, so this distance can only be lowered.
                MusicMaxDistance = config.Bind(
                    "Audio and Presentation",
                    "MusicMaxDistance",
                    65.0f,
                    new ConfigDescription(
                        "Maximum audible distance for Harmonic music.",
                        new AcceptableValueRange<float>(8.0f, 65.0f)));
                // As with music, the cap equals the default of 42, so only shorter distances are
                // possible.
                SfxMaxDistance = config.Bind(
                    "Audio and Presentation",
                    "SfxMaxDistance",
                    42.0f,
                    new ConfigDescription(
                        "Maximum audible distance for alarm, hit, and death sounds.",
                        new AcceptableValueRange<float>(8.0f, 42.0f)));
                // A plain toggle with no range; it is off by default.
                DebugLogs = config.Bind(
                    "Diagnostics",
                    "DebugLogs",
                    false,
                    "Write verbose Harmonic diagnostics to the BepInEx log.");
            }
        }
    }
}
