using BepInEx.Configuration;
using ObnoTec.Shared;

namespace EyeMonster
{
    /// <summary>
    /// Binds every Eye Monster setting. Old layouts are migrated and retired keys removed before
    /// any binding happens, so the values read here are already the migrated ones.
    /// </summary>
    public sealed class EyeMonsterConfig
    {
        public ConfigEntry<bool> Enabled { get; }
        /// <summary>
        /// Multiplier on the contextual moon/interior spawn policy; 0 disables natural spawns.
        /// </summary>
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        /// <summary>
        /// Comma-separated base moon weights (e.g. Experimentation:8,Offense:15 or
        /// namespace:moon=12). 0 disables that moon. Unlisted moons keep their authored defaults.
        /// </summary>
        public ConfigEntry<string> MoonWeightOverrides { get; }
        /// <summary>
        /// Living cap, limited to 1..4.
        /// </summary>
        public ConfigEntry<int> MaxCount { get; }
        /// <summary>
        /// Indoor power budget cost per Eye Monster.
        /// </summary>
        public ConfigEntry<float> PowerLevel { get; }
        /// <summary>
        /// Number of hits it takes before it dies, in the range 1..100.
        /// </summary>
        public ConfigEntry<int> Health { get; }
        /// <summary>
        /// Distance at which a player in the eye's view is noticed and the eye stops and watches
        /// them rather than attacking.
        /// </summary>
        public ConfigEntry<float> NoticeRange { get; }
        /// <summary>
        /// Half-angle, degrees, of the cone around the centre of a player's view in which they are
        /// counted as staring.
        /// </summary>
        public ConfigEntry<float> GazeAngle { get; }
        /// <summary>
        /// Maximum distance at which a flashlight beam pointed at the eye can blind it.
        /// </summary>
        public ConfigEntry<float> FlashlightRange { get; }
        /// <summary>
        /// Seconds of staring before it reacts.
        /// </summary>
        public ConfigEntry<float> StareWarnSeconds { get; }
        /// <summary>
        /// Seconds of staring from within StareAttackRange before it chases that player. A value
        /// below StareWarnSeconds acts as StareWarnSeconds.
        /// </summary>
        public ConfigEntry<float> StareAttackSeconds { get; }
        /// <summary>
        /// Stares from within this many metres count as close: they fill the meter that makes it
        /// chase, and never roll the stand-down dice. 0 turns that meter off.
        /// </summary>
        public ConfigEntry<float> StareAttackRange { get; }
        /// <summary>
        /// Maximum distance at which a player's stare counts at all.
        /// </summary>
        public ConfigEntry<float> StareRange { get; }
        /// <summary>
        /// Seconds a beam has to shine straight at the eye without a break before it is blinded.
        /// </summary>
        public ConfigEntry<float> BlindSeconds { get; }
        /// <summary>
        /// Whether a helmet light counts the same as a flashlight beam.
        /// </summary>
        public ConfigEntry<bool> HelmetLightCounts { get; }
        /// <summary>
        /// A chase ends, and the eye goes back to watching, once its target has been out of sight
        /// or further away than this for 3.5 seconds.
        /// </summary>
        public ConfigEntry<float> ChaseLeashDistance { get; }
        /// <summary>
        /// When a stare from beyond StareAttackRange irritates it outside a retreat: the chance it
        /// backs away from that player and leaves instead of chasing them. Rolled once per
        /// warning; a close stare never rolls.
        /// </summary>
        public ConfigEntry<float> FarStareLeaveChance { get; }
        /// <summary>
        /// Movement speed while it backs away from a player it is facing.
        /// </summary>
        public ConfigEntry<float> RetreatSpeed { get; }
        /// <summary>
        /// Longest it keeps backing away before it turns to leave.
        /// </summary>
        public ConfigEntry<float> RetreatMaxSeconds { get; }
        /// <summary>
        /// Once it is leaving, how long it ignores that player's far stares. 0 turns this off.
        /// </summary>
        public ConfigEntry<float> LeaveIgnoreSeconds { get; }
        /// <summary>
        /// How close a living player can come before, while it roams or watches, it backs off
        /// facing them. It never attacks for it, and each player can set it off once every 4
        /// seconds. 0 turns it off.
        /// </summary>
        public ConfigEntry<float> PersonalSpaceRange { get; }
        /// <summary>
        /// How far it backs off when someone walks into its personal space.
        /// </summary>
        public ConfigEntry<float> PersonalSpaceDistance { get; }
        /// <summary>
        /// Movement speed while roaming.
        /// </summary>
        public ConfigEntry<float> RoamSpeed { get; }
        /// <summary>
        /// Movement speed while chasing a player who stared at it too long from close by, blinded
        /// it with a light, or hit it.
        /// </summary>
        public ConfigEntry<float> ChaseSpeed { get; }
        /// <summary>
        /// Multiplier applied on top of the speed-matched run playback rate.
        /// </summary>
        public ConfigEntry<float> MovePlaybackScale { get; }
        /// <summary>
        /// Whether its legs are kept clear of walls while it roams or walks away: where the
        /// corridor has room it steers off the wall at corners and along walls. Host-only setting.
        /// </summary>
        public ConfigEntry<bool> CornerClearance { get; }
        /// <summary>
        /// The range is 0..200; 0 means an attack lands without doing damage.
        /// </summary>
        public ConfigEntry<int> AttackDamage { get; }
        /// <summary>
        /// Minimum gap in seconds between attack attempts.
        /// </summary>
        public ConfigEntry<float> AttackCooldown { get; }
        /// <summary>
        /// Distance within which the eye turns to look at the nearest player in sight.
        /// Cosmetic only, local to each viewer, 0 turns it off.
        /// </summary>
        public ConfigEntry<float> LookAtRange { get; }
        /// <summary>
        /// Slime marks under the eye and a splat on each slithering step. Cosmetic only and local
        /// to each viewer.
        /// </summary>
        public ConfigEntry<bool> SlimeTrail { get; }
        /// <summary>
        /// Turns on verbose diagnostic logging for targeting and setup.
        /// </summary>
        public ConfigEntry<bool> DebugLogs { get; }

        public EyeMonsterConfig(ConfigFile config)
        {
            // Every bind and migration runs inside this scope. It is disposed after the last bind,
            // so nothing is persisted halfway through.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Eye Monster"))
            {
                // Order matters. The legacy key migration runs first, then section names are
                // renamed, then retired keys are removed. Binds come last so they pick up the
                // migrated values rather than defaults.
                EyeMonsterConfigMigration.TryMigrate(config, Plugin.Log);
                ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Eye Monster");
                EyeMonsterConfigMigration.RetireRemovedEntries(config, Plugin.Log);
                Enabled = config.Bind("General", "Enabled", true,
                    "Enable the Eye Monster encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
                SpawnWeightMultiplier = config.Bind("Spawning", "SpawnWeightMultiplier", 1.0f,
                    new ConfigDescription("Multiplier applied to Eye Monster's contextual moon/interior spawn policy. 0 disables natural spawns.",
                        new AcceptableValueRange<float>(0f, 5f)));
                // Empty by default, which means every moon keeps its authored weight.
                MoonWeightOverrides = config.Bind("Spawning", "MoonWeightOverrides", string.Empty,
                    "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
                MaxCount = config.Bind("Spawning", "MaxCount", 2,
                    new ConfigDescription("Maximum number of living Eye Monsters at once.",
                        new AcceptableValueRange<int>(1, 4)));
                PowerLevel = config.Bind("Spawning", "PowerLevel", 2f,
                    new ConfigDescription("Indoor enemy power budget cost for each Eye Monster.",
                        new AcceptableValueRange<float>(0.1f, 20f)));
                Health = config.Bind("Core Stats", "Health", 5,
                    new ConfigDescription("Hits the Eye Monster can take before dying.",
                        new AcceptableValueRange<int>(1, 100)));
                NoticeRange = config.Bind("Detection", "NoticeRange", 12f,
                    new ConfigDescription("Distance at which an Eye Monster facing a player notices them, stops and watches them. Watching alone never makes it attack.",
                        new AcceptableValueRange<float>(2f, 80f)));
                GazeAngle = config.Bind("Detection", "GazeAngle", 28f,
                    new ConfigDescription("How directly a player has to look at the eye for it to count as staring: the half-angle, in degrees, around the centre of the player's view.",
                        new AcceptableValueRange<float>(5f, 90f)));
                FlashlightRange = config.Bind("Detection", "FlashlightRange", 15f,
                    new ConfigDescription("Maximum distance at which a flashlight beam shone straight into the eye can blind it.",
                        new AcceptableValueRange<float>(2f, 80f)));
                // StareRange is bound before the stare timings that refer to it. The file order
                // follows the bind order, not the order of the properties.
                StareRange = config.Bind("Detection", "StareRange", 12f,
                    new ConfigDescription("Maximum distance from the eye at which a player's stare counts.",
                        new AcceptableValueRange<float>(2f, 40f)));
                StareWarnSeconds = config.Bind("Detection", "StareWarnSeconds", 2.5f,
                    new ConfigDescription("Seconds of staring at the eye before it reacts. Outside a retreat, if that player is still staring from beyond StareAttackRange when the warning starts, it decides right away to chase or back away (FarStareLeaveChance). Otherwise it is irritated: it stays put, its eye narrows and keeps following that player. Looking away lets the stare wear off at half speed.",
                        new AcceptableValueRange<float>(0.1f, 30f)));
                StareAttackSeconds = config.Bind("Detection", "StareAttackSeconds", 5f,
                    new ConfigDescription("Seconds of staring at the eye from within StareAttackRange before the Eye Monster chases that player. A farther stare (beyond StareAttackRange, up to StareRange) builds the warning after StareWarnSeconds and then rolls FarStareLeaveChance once: it either chases that player or backs away and leaves. A value below StareWarnSeconds acts as StareWarnSeconds.",
                        new AcceptableValueRange<float>(0.2f, 60f)));
                // Default 4 m with StareRange at 12 m, so stares from 4 to 12 m take the far path
                // that rolls FarStareLeaveChance.
                StareAttackRange = config.Bind("Detection", "StareAttackRange", 4f,
                    new ConfigDescription("A stare from within this many meters fills the close meter that makes it chase after StareAttackSeconds. A farther stare (up to StareRange) builds the warning and then rolls FarStareLeaveChance: it either chases that player or backs away and leaves. 0 turns off only the close-stare meter; far stares still roll. With FarStareLeaveChance at 1 the roll always picks backing away, but an Eye with no room to back away, or stuck while backing away, still chases.",
                        new AcceptableValueRange<float>(0f, 40f)));
                BlindSeconds = config.Bind("Detection", "BlindSeconds", 0.75f,
                    new ConfigDescription("Seconds a light has to shine straight into the eye without a break before the Eye Monster is blinded. When it recovers it chases whoever held the light.",
                        new AcceptableValueRange<float>(0.05f, 10f)));
                HelmetLightCounts = config.Bind("Detection", "HelmetLightCounts", true,
                    "Whether a helmet light shining into the eye counts as a flashlight beam.");
                ChaseLeashDistance = config.Bind("Detection", "ChaseLeashDistance", 10f,
                    new ConfigDescription("A chase ends, and it goes back to watching, once its target has been out of sight or farther than this many meters for 3.5 seconds.",
                        new AcceptableValueRange<float>(2f, 80f)));
                FarStareLeaveChance = config.Bind("Behaviour", "FarStareLeaveChance", 0.5f,
                    new ConfigDescription("When a stare from beyond StareAttackRange (but within StareRange) irritates it outside a retreat, the chance that it backs away from that player and leaves instead of chasing them. Rolled once per warning; a close stare never rolls and always ends in a chase. A warning that starts while it is already backing away does not interrupt the retreat or roll again. At 1 the roll always picks backing away, but an Eye with no room to back away, or stuck while backing away, still chases. Host-only: the host's value applies.",
                        new AcceptableValueRange<float>(0f, 1f)));
                RetreatSpeed = config.Bind("Behaviour", "RetreatSpeed", 1.4f,
                    new ConfigDescription("Movement speed while it backs away from a player, still facing them. Host-only: the host's value applies.",
                        new AcceptableValueRange<float>(0.1f, 10f)));
                RetreatMaxSeconds = config.Bind("Behaviour", "RetreatMaxSeconds", 8f,
                    new ConfigDescription("Longest it keeps backing away before it turns and leaves. It leaves sooner once the player is out of sight for 1.5 seconds or more than 2 m beyond StareRange. Host-only: the host's value applies.",
                        new AcceptableValueRange<float>(1f, 60f)));
                LeaveIgnoreSeconds = config.Bind("Behaviour", "LeaveIgnoreSeconds", 20f,
                    new ConfigDescription("Once it has backed away and starts leaving, how many seconds it ignores that player's stares from beyond StareAttackRange (no warning, no new roll). The window starts when the retreat ends and includes the walk away. A close stare still makes it chase. 0 turns this off. Host-only: the host's value applies.",
                        new AcceptableValueRange<float>(0f, 120f)));
                PersonalSpaceRange = config.Bind("Behaviour", "PersonalSpaceRange", 3f,
                    new ConfigDescription("While it roams or watches (except while leaving or while a warning is on), a living player who is not staring at it and comes within this many meters makes it back off, facing them. It never attacks for this, and each player can set it off once every 4 seconds. 0 turns this off. Host-only: the host's value applies.",
                        new AcceptableValueRange<float>(0f, 10f)));
                PersonalSpaceDistance = config.Bind("Behaviour", "PersonalSpaceDistance", 2.5f,
                    new ConfigDescription("How many meters it backs off when a player gets within PersonalSpaceRange. Host-only: the host's value applies.",
                        new AcceptableValueRange<float>(0.5f, 10f)));
                RoamSpeed = config.Bind("Movement", "RoamSpeed", 2f,
                    new ConfigDescription("Movement speed while roaming.",
                        new AcceptableValueRange<float>(0.1f, 10f)));
                ChaseSpeed = config.Bind("Movement", "ChaseSpeed", 5f,
                    new ConfigDescription("Movement speed while chasing a player who stared at it too long from close by, blinded it with a light or hit it.",
                        new AcceptableValueRange<float>(0.1f, 15f)));
                MovePlaybackScale = config.Bind("Movement", "MovePlaybackScale", 1f,
                    new ConfigDescription("Multiplier on the speed-matched RUN playback rate (1 = tentacles cycle at the clip's measured pace for the current move speed).",
                        new AcceptableValueRange<float>(0.25f, 3f)));
                CornerClearance = config.Bind("Movement", "CornerClearance", true,
                    "Keep its legs clear of walls while it roams or walks away: where the corridor has room it steers off the wall at corners and along walls, without changing where it goes. Off follows the game's path. Host-only: the host's value applies.");
                // Default 35 damage per hit, allowed range 0..200.
                AttackDamage = config.Bind("Combat", "AttackDamage", 35,
                    new ConfigDescription("Damage dealt by a successful attack.",
                        new AcceptableValueRange<int>(0, 200)));
                AttackCooldown = config.Bind("Combat", "AttackCooldown", 1.5f,
                    new ConfigDescription("Seconds between attack attempts.",
                        new AcceptableValueRange<float>(0.1f, 30f)));
                // Default 10 m. The range is 0..40, and 0 turns looking off.
                LookAtRange = config.Bind("Audio and Presentation", "LookAtRange", 10f,
                    new ConfigDescription("Distance within which the eye turns to look at the nearest player in sight. While a stare irritates it, it looks as far as StareRange. Cosmetic only and local to your game; 0 turns it off.",
                        new AcceptableValueRange<float>(0f, 40f)));
                SlimeTrail = config.Bind("Audio and Presentation", "SlimeTrail", true,
                    "Leave slime behind: a mark every 0.78 m it moves and a small splat on each slithering step. Each player sees their own; off stops both.");
                DebugLogs = config.Bind("Diagnostics", "DebugLogs", false,
                    "Log detailed Eye Monster targeting and setup diagnostics.");
            }
        }
    }
}
