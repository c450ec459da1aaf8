/*
 * Binds every setting for the TV Locust to the BepInEx config file in five sections, with a range
 * enforced wherever an AcceptableValueRange is given. It also supplies the Locust's spawn-weight
 * adapter and the test for which states count as hunting. Plugin builds one LocustConfig in Awake,
 * before the asset bundle loads, and keeps it in a static field. Later code reads each entry's
 * Value when it needs it. PowerLevel and MaxCount are read only once, when the EnemyType is built.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace SydeRio
{
    internal sealed class LocustConfig
    {
        /// <summary>
        /// Section names are part of each entry's identity in BepInEx, together with the key.
        /// Renaming a section leaves values already saved under the old name unbound, and the
        /// default is used instead.
        /// </summary>
        private const string SectionGeneral = "General";
        private const string SectionSpawning = "Spawning";
        private const string SectionBroadcast = "Broadcast";
        private const string SectionHunt = "Hunt";
        private const string SectionShipDoor = "ShipDoor";

        /// <summary>
        /// Entries are exposed as ConfigEntry rather than plain values, so each reader gets Value
        /// at the moment of use. For example, the spawn-weight delegates in Plugin read it on every
        /// call.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        public ConfigEntry<string> MoonWeightOverrides { get; }
        public ConfigEntry<int> MaxCount { get; }
        public ConfigEntry<float> PowerLevel { get; }
        public ConfigEntry<float> EmergeSeconds { get; }
        public ConfigEntry<float> WatchedMultiplier { get; }
        /// <summary>
        /// This entry is kept as raw text with no range check. Whatever the user types, malformed
        /// or empty, reaches whichever code parses it.
        /// </summary>
        public ConfigEntry<string> SwitchOffSeconds { get; }
        public ConfigEntry<float> MinPlayerDistance { get; }
        public ConfigEntry<float> MinEntranceDistance { get; }
        public ConfigEntry<float> ClearRadius { get; }
        internal ConfigEntry<float> RoamSpeed { get; }
        internal ConfigEntry<float> ChaseSpeed { get; }
        internal ConfigEntry<float> CrouchSpeed { get; }
        internal ConfigEntry<float> LoseTargetSeconds { get; }
        internal ConfigEntry<float> SpeechIntervalMin { get; }
        internal ConfigEntry<float> SpeechIntervalMax { get; }
        internal ConfigEntry<bool> ShipDoorEnabled { get; }
        internal ConfigEntry<float> NobodyNearTvSeconds { get; }
        internal ConfigEntry<float> NobodyInsideSeconds { get; }

        public LocustConfig(ConfigFile config)
        {
            // Every Bind runs inside the scope opened by ConfigPersistence.BeginBinding, and that
            // scope is disposed after the last entry. An entry added outside this block is not
            // bound within that scope.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Locust"))
            {
                // Only spawning consults this value. Plugin registers the network prefab and the
                // enemy whatever it holds.
                Enabled = config.Bind(SectionGeneral, "Enabled", true, "Enable the TV Locust encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
                // Range 0 to 5. Plugin's weight delegate already returns 0 when Enabled is false,
                // so this multiplier matters only while the encounter is on.
                SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1.0f, new ConfigDescription("Multiplier applied to the TV Locust's contextual moon/interior spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
                // The text is not validated here. It reaches LocustSpawnWeights through the
                // moonOverrides delegate, alongside a warning callback.
                MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty, "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
                // Range 1 to 4. CreateEnemyType also clamps the value to at least 1 before copying
                // it into the EnemyType.
                MaxCount = config.Bind(SectionSpawning, "MaxCount", 1, new ConfigDescription("Maximum number of living TV Locusts at once.", new AcceptableValueRange<int>(1, 4)));
                // This is copied once into EnemyType.PowerLevel at startup. Editing it while the
                // game runs does not change the EnemyType already built.
                PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 3.0f, new ConfigDescription("Indoor enemy power budget cost for each TV Locust.", new AcceptableValueRange<float>(0.5f, 20f)));

                EmergeSeconds = config.Bind(SectionBroadcast, "EmergeSeconds", 120f, new ConfigDescription("Seconds the TV broadcasts before the TV Locust is ready to come out, while nobody watches. Host-only.", new AcceptableValueRange<float>(10f, 1800f)));
                WatchedMultiplier = config.Bind(SectionBroadcast, "WatchedMultiplier", 3f, new ConfigDescription("How many times faster the charge fills while at least one living player watches the screen. Host-only.", new AcceptableValueRange<float>(1f, 10f)));
                SwitchOffSeconds = config.Bind(SectionBroadcast, "SwitchOffSeconds", "60,40,25,15", "Comma-separated seconds. Each switch-off keeps the TV dark for the next value; after the last value the TV can no longer be switched off. Empty: it cannot be switched off. Host-only.");
                MinPlayerDistance = config.Bind(SectionBroadcast, "MinPlayerDistance", 15f, new ConfigDescription("Metres the TV appears away from every living player. Lowered step by step to 8 when no room qualifies. Host-only.", new AcceptableValueRange<float>(0f, 100f)));
                // The lower bound of 24 equals the floor the description steps down to. A
                // configured value therefore never starts below that fallback.
                MinEntranceDistance = config.Bind(SectionBroadcast, "MinEntranceDistance", 40f, new ConfigDescription("Metres of walking path between the main entrance and the TV. Lowered step by step to 24 when no room qualifies. Host-only.", new AcceptableValueRange<float>(24f, 200f)));
                ClearRadius = config.Bind(SectionBroadcast, "ClearRadius", 1.5f, new ConfigDescription("Metres of clear floor the TV needs all round it. Lowered step by step to 1.0 when no room qualifies; a value at or below 1.0 is used as it is. Host-only.", new AcceptableValueRange<float>(0.5f, 5f)));

                RoamSpeed = config.Bind(SectionHunt, "RoamSpeed", 2.1f, new ConfigDescription("Speed in metres per second while the TV Locust searches for a player. Host-only: the host's value applies to everyone.", new AcceptableValueRange<float>(0.5f, 10f)));
                ChaseSpeed = config.Bind(SectionHunt, "ChaseSpeed", 10.35f, new ConfigDescription("Speed in metres per second while the TV Locust chases a player; the default matches a player's full sprint. Host-only: the host's value applies to everyone.", new AcceptableValueRange<float>(1f, 20f)));
                CrouchSpeed = config.Bind(SectionHunt, "CrouchSpeed", 1.5f, new ConfigDescription("Speed in metres per second while the TV Locust is crouched under a doorway or low ceiling. Host-only: the host's value applies to everyone.", new AcceptableValueRange<float>(0.3f, 5f)));
                LoseTargetSeconds = config.Bind(SectionHunt, "LoseTargetSeconds", 6f, new ConfigDescription("Seconds a player can stay out of the TV Locust's sight before it gives up the chase. Host-only: the host's value applies to everyone.", new AcceptableValueRange<float>(0.5f, 60f)));
                // The minimum and maximum are bound separately with the same 5 to 600 range.
                // Nothing here stops the maximum from being set below the minimum.
                SpeechIntervalMin = config.Bind(SectionHunt, "SpeechIntervalMin", 25f, new ConfigDescription("Shortest gap in seconds between the TV Locust's speech lines. Host-only: the host's value applies to everyone.", new AcceptableValueRange<float>(5f, 600f)));
                SpeechIntervalMax = config.Bind(SectionHunt, "SpeechIntervalMax", 45f, new ConfigDescription("Longest gap in seconds between the TV Locust's speech lines; a value below the minimum is swapped with it. Host-only: the host's value applies to everyone.", new AcceptableValueRange<float>(5f, 600f)));

                // The key "Enabled" also exists under General. It stays a separate setting because
                // its section differs.
                ShipDoorEnabled = config.Bind(SectionShipDoor, "Enabled", true, "Let the TV Locust leave through the ship's monitors when the crew stays away from its TV or everyone is out of the facility. Off: it always climbs out of its TV. Skipped while GeneralImprovements is installed. Host-only.");
                // The upper bound of 3600 matches ShipDoorSettings.MaxSeconds, which clamps the
                // value again. A value of 0 fails the "> 0" check in ShipDoorRules.Tick, so the
                // rule never fires.
                NobodyNearTvSeconds = config.Bind(SectionShipDoor, "NobodyNearTvSeconds", 90f, new ConfigDescription("Seconds without a living player near the TV (in front of its screen, looking toward it within 20 m with a clear line of sight) before the TV Locust leaves through the ship's monitors. 0 turns this rule off. Host-only.", new AcceptableValueRange<float>(0f, 3600f)));
                // The same 0 to 3600 handling applies here. The timer only runs while at least one
                // player is alive and none is inside.
                NobodyInsideSeconds = config.Bind(SectionShipDoor, "NobodyInsideSeconds", 60f, new ConfigDescription("Seconds every living player has been outside the facility (in the ship or out on the moon) before the TV Locust leaves through the ship's monitors. 0 turns this rule off. Host-only.", new AcceptableValueRange<float>(0f, 3600f)));
            }
        }
    }

    /// <summary>
    /// Binds the shared ContextualSpawnWeights base to SpawnWeightTable.Locust under the name
    /// "Locust". The three delegates are passed through unchanged.
    /// </summary>
    internal sealed class LocustSpawnWeights : ContextualSpawnWeights
    {
        internal LocustSpawnWeights(System.Func<float> multiplier, System.Func<string> moonOverrides, System.Action<string> logWarning)
            : base(SpawnWeightTable.Locust, "Locust", multiplier, moonOverrides, logWarning)
        {
        }
    }

    internal static class LocustStates
    {
        /// <summary>
        /// True for Roam, Chase and Catch only. Idle, Crouched and any other state are not counted
        /// as hunting.
        /// </summary>
        internal static bool IsHunt(LocustState state)
        {
            return state == LocustState.Roam || state == LocustState.Chase || state == LocustState.Catch;
        }
    }
}
