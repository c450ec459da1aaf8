/*
 * Binds every tunable of the Toy Zombie enemy to a BepInEx ConfigFile and exposes each one as a
 * typed ConfigEntry property that other code reads while the game runs. The constructor opens a
 * ConfigPersistence binding scope and runs ToyZombieConfigMigration on the file before any entry
 * is bound. It then calls the Bind* groups in a fixed sequence, and each group fills only its own
 * properties, so every property stays null until its group has run. Most numeric entries carry an
 * AcceptableValueRange. The per-kind health and spawn-weight entries are built in loops over
 * ToyKindTable.Rows, so their array index is also the kind index that HitsFor and ReadKindWeights
 * rely on.
 */
using System;
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace LorriLia
{
    internal sealed class ToyZombieConfig
    {
        // "General" and "Spawning" hold the pack's wiring: enabled, moon and interior
        // weights. Everything a player plays with gets its own section: "Combat" (the hits the
        // toys deal), "Senses" (how they find a target), "Flashlight" (how a lit beam and a fresh
        // switch-on stun them), "Roaming" (roaming speed, patrol points and hiding), "HUD" (the
        // noise overlays), one section per toy kind, and "Debug".
        private const string SectionCombat = "Combat";
        /// <summary>
        /// BepInEx finds a value in the .cfg file by this section string joined with the entry's
        /// key. Changing one of these strings moves every entry under it, so a value a user saved
        /// under the old name is no longer read and the entry starts again from its default.
        /// </summary>
        private const string SectionGeneral = "General";
        private const string SectionSpawning = "Spawning";
        /// <summary>
        /// Holds the per-kind spawn weights and ForceKind, which BindCore binds in its loop over
        /// ToyKindTable.Rows.
        /// </summary>
        private const string SectionKinds = "Kinds";
        private const string SectionDebug = "Debug";
        private const string SectionHud = "Hud";
        /// <summary>
        /// Used directly for the Enabled switch and, through BindPeekRange, for every ranged Peek
        /// entry.
        /// </summary>
        private const string SectionPeek = "Peek";
        private const string SectionRevive = "Revive";
        /// <summary>
        /// Holds the per-kind Hits entries, which BindRevive binds rather than a group of its own.
        /// </summary>
        private const string SectionHealth = "Health";
        private const string SectionSenses = "Senses";
        /// <summary>
        /// Flashlight and Roaming entries are bound inside BindSenses, not in separate Bind
        /// methods.
        /// </summary>
        private const string SectionFlashlight = "Flashlight";
        private const string SectionRoaming = "Roaming";
        private const string SectionMono = "Mono";
        private const string SectionPlushnee = "Plushnee";
        private const string SectionBear = "Bear";
        private const string SectionMike = "Mike";
        private const string SectionMosci = "Mosci";
        private const string SectionMouseMask = "MouseMask";
        private const string SectionLionmion = "Lionmion";
        private const string SectionSpiderplush = "Spiderplush";
        private const string SectionMannequin = "Mannequin";
        private const string SectionPulp = "Pulp";

        // A common toy's own hit stops here; a special toy's does not.
        private static readonly string CapNote = "a common toy's hit stops at "
                                                 + 49.ToString();

        /// <summary>
        /// C# runs static field initializers in textual order, and this string reads CapNote.
        /// CapNote must therefore stay above it; if it moved below, it would still be null here and
        /// the interpolation would insert nothing. The text is shared by the DamageMin and
        /// DamageMax descriptions, so one edit changes both. CapNote is also spliced into the Mono,
        /// MouseMask and Spiderplush multiplier descriptions. Both strings are description text
        /// only: nothing in this class enforces the cap they state.
        /// </summary>
        private static readonly string HitRuleNote =
            $"One hit is a random whole number between DamageMin and DamageMax, times the larger "
            + $"of the toy's own multiplier (kind and skill) and Mono's scream; {CapNote}, a "
            + $"special toy's does not; a crawling or lunging Mike rolls [Mike] "
            + $"CrawlDamageMin to CrawlDamageMax instead.";

        /// <summary>
        /// Combat entries, bound in BindCatch. CatchRule is an enum entry, which BepInEx writes to
        /// the file as the member's name.
        /// </summary>
        public ConfigEntry<ToyCatchRule> CatchRule { get; private set; } = null!;
        /// <summary>
        /// DamageMin and DamageMax are each clamped to 0..1000 on their own. This class does not
        /// compare the pair, so readers get whatever order the file holds.
        /// </summary>
        public ConfigEntry<int> DamageMin { get; private set; } = null!;
        public ConfigEntry<int> DamageMax { get; private set; } = null!;
        public ConfigEntry<float> HitIntervalSeconds { get; private set; } = null!;
        /// <summary>
        /// Whole percent from 0 to 100 of full health; 0 leaves execution to the cases the
        /// description lists.
        /// </summary>
        public ConfigEntry<int> ExecuteAtHealthPercent { get; private set; } = null!;
        public ConfigEntry<float> SwingReach { get; private set; } = null!;
        public ConfigEntry<float> SwingAngle { get; private set; } = null!;
        /// <summary>
        /// FlinchSeconds and its interval both accept 0 at the bottom of their ranges.
        /// </summary>
        public ConfigEntry<float> FlinchSeconds { get; private set; } = null!;
        public ConfigEntry<float> FlinchIntervalSeconds { get; private set; } = null!;

        /// <summary>
        /// General and Spawning entries plus DebugLogs. BindCore and BindDebug set these; all other
        /// code only reads them.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; private set; } = null!;
        public ConfigEntry<float> SpawnWeightMultiplier { get; private set; } = null!;
        /// <summary>
        /// Stored as one raw string with an empty default. This class neither parses nor checks its
        /// moon:weight pairs.
        /// </summary>
        public ConfigEntry<string> MoonWeightOverrides { get; private set; } = null!;
        public ConfigEntry<int> MaxCount { get; private set; } = null!;
        public ConfigEntry<float> PowerLevel { get; private set; } = null!;
        public ConfigEntry<bool> DebugLogs { get; private set; } = null!;

        /// <summary>
        /// HUD entries are bound in BindHud, and their descriptions mark them as read on each
        /// player's own machine rather than Host-only.
        /// </summary>
        public ConfigEntry<bool> HudNoiseOverlays { get; private set; } = null!;
        public ConfigEntry<bool> HudAmbience { get; private set; } = null!;
        public ConfigEntry<float> HudAmbienceVolume { get; private set; } = null!;
        public ConfigEntry<float> HudRange { get; private set; } = null!;
        public ConfigEntry<float> HudOverlayIntensity { get; private set; } = null!;

        /// <summary>
        /// Peek entries, all bound in BindPeek. Every one except PeekEnabled goes through
        /// BindPeekRange.
        /// </summary>
        public ConfigEntry<bool> PeekEnabled { get; private set; } = null!;
        public ConfigEntry<float> PeekForwardRange { get; private set; } = null!;
        public ConfigEntry<float> PeekSideOffset { get; private set; } = null!;
        public ConfigEntry<float> PeekFitWidth { get; private set; } = null!;
        public ConfigEntry<float> PeekFitHeight { get; private set; } = null!;
        public ConfigEntry<float> PeekFacingAngle { get; private set; } = null!;
        public ConfigEntry<float> PeekLeanSpeed { get; private set; } = null!;
        public ConfigEntry<float> PeekRetreatSpeed { get; private set; } = null!;
        public ConfigEntry<float> PeekLookAngle { get; private set; } = null!;
        public ConfigEntry<float> PeekLookSeconds { get; private set; } = null!;
        /// <summary>
        /// LockoutMin and LockoutMax are clamped to 0..60 independently, like the BoBiGo pair
        /// below.
        /// </summary>
        public ConfigEntry<float> PeekLockoutMin { get; private set; } = null!;
        public ConfigEntry<float> PeekLockoutMax { get; private set; } = null!;
        public ConfigEntry<float> PeekBoBiGoLockoutMin { get; private set; } = null!;
        public ConfigEntry<float> PeekBoBiGoLockoutMax { get; private set; } = null!;
        /// <summary>
        /// FarTeleportMin and FarTeleportMax share the 3.81..952.5 range and are clamped one at a
        /// time.
        /// </summary>
        public ConfigEntry<float> PeekFarTeleportMin { get; private set; } = null!;
        public ConfigEntry<float> PeekFarTeleportMax { get; private set; } = null!;

        // One ranged float in the Peek section.
        private static ConfigEntry<float> BindPeekRange(
            ConfigFile config,
            string key,
            float defaultValue,
            float min,
            float max,
            string description)
        {
            // Every entry made here lands in the Peek section. The method is static and touches no
            // fields, so the caller must assign the returned entry itself. BepInEx clamps any
            // stored value into min..max, so a file value above max comes back as max.
            return config.Bind(
                SectionPeek,
                key,
                defaultValue,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Revive entries; BindRevive also fills KindHits.
        /// </summary>
        public ConfigEntry<int> ReviveChancePercent { get; private set; } = null!;
        public ConfigEntry<float> ReviveDelaySeconds { get; private set; } = null!;
        /// <summary>
        /// Twelve entries, where index i was bound from ToyKindTable.Rows[i]. The same index is
        /// what HitsFor uses as the kind number.
        /// </summary>
        public ConfigEntry<int>[] KindHits { get; private set; } = null!;

        /// <summary>
        /// Casts the kind to its integer and reads KindHits at that index, so ToyKind's numeric
        /// values must line up with ToyKindTable.Rows order. For example, a kind whose value is 3
        /// reads the entry bound from Rows[3]. The entry's Value is read on every call, so a value
        /// changed at run time shows on the next call. A kind value outside 0..11 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal int HitsFor(ToyKind kind)
        {
            return KindHits[(int)kind].Value;
        }

        /// <summary>
        /// Senses entries, bound at the top of BindSenses.
        /// </summary>
        public ConfigEntry<float> SightRange { get; private set; } = null!;
        public ConfigEntry<float> CloseRange { get; private set; } = null!;
        public ConfigEntry<float> CrouchBandSpeed { get; private set; } = null!;
        public ConfigEntry<float> CrouchBandRange { get; private set; } = null!;
        public ConfigEntry<float> WalkBandSpeed { get; private set; } = null!;
        public ConfigEntry<float> WalkBandRange { get; private set; } = null!;
        public ConfigEntry<float> SprintBandSpeed { get; private set; } = null!;
        public ConfigEntry<float> SprintBandRange { get; private set; } = null!;
        public ConfigEntry<float> MotionSampleInterval { get; private set; } = null!;
        public ConfigEntry<float> LookAngle { get; private set; } = null!;
        public ConfigEntry<float> ChaseMemory { get; private set; } = null!;

        /// <summary>
        /// Flashlight entries. Their file keys drop the Flashlight prefix, so the file shows
        /// BeamAngle, BeamRange, StunRange and StunAngle, while StunSeconds keeps its name.
        /// </summary>
        public ConfigEntry<float> FlashlightBeamAngle { get; private set; } = null!;
        public ConfigEntry<float> FlashlightBeamRange { get; private set; } = null!;
        public ConfigEntry<float> FlashlightStunRange { get; private set; } = null!;
        public ConfigEntry<float> FlashlightStunAngle { get; private set; } = null!;
        public ConfigEntry<float> StunSeconds { get; private set; } = null!;

        /// <summary>
        /// Roaming entries, bound at the end of BindSenses.
        /// </summary>
        public ConfigEntry<float> SpeedMultiplier { get; private set; } = null!;
        public ConfigEntry<float> PatrolRadius { get; private set; } = null!;
        public ConfigEntry<int> PatrolWaitMin { get; private set; } = null!;
        public ConfigEntry<int> PatrolWaitMax { get; private set; } = null!;
        public ConfigEntry<float> PatrolRunPathLength { get; private set; } = null!;
        public ConfigEntry<float> HideSearchRadius { get; private set; } = null!;

        /// <summary>
        /// Per-kind skill entries, split over BindSkillsA to BindSkillsD. Only some kinds get a
        /// SkillEnabled or a multiplier entry.
        /// </summary>
        public ConfigEntry<bool> MonoSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> MonoDifficulty { get; private set; } = null!;
        public ConfigEntry<float> MonoScreamDamageMultiplier { get; private set; } = null!;
        public ConfigEntry<bool> PlushneeSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> PlushneeDifficulty { get; private set; } = null!;
        public ConfigEntry<bool> BearSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> BearDifficulty { get; private set; } = null!;
        public ConfigEntry<bool> MikeSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> MikeDifficulty { get; private set; } = null!;
        public ConfigEntry<int> MikeCrawlDamageMin { get; private set; } = null!;
        public ConfigEntry<int> MikeCrawlDamageMax { get; private set; } = null!;
        public ConfigEntry<bool> MosciSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> MosciDifficulty { get; private set; } = null!;
        public ConfigEntry<bool> MosciDashAlwaysExecutes { get; private set; } = null!;
        public ConfigEntry<float> MouseMaskSneakSpeed { get; private set; } = null!;
        public ConfigEntry<float> MouseMaskDamageMultiplier { get; private set; } = null!;
        public ConfigEntry<int> MouseMaskDifficulty { get; private set; } = null!;
        public ConfigEntry<int> LionmionDifficulty { get; private set; } = null!;
        public ConfigEntry<int> SpiderplushDifficulty { get; private set; } = null!;
        public ConfigEntry<float> SpiderplushDashDamageMultiplier { get; private set; } = null!;
        public ConfigEntry<bool> MannequinSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> MannequinDifficulty { get; private set; } = null!;
        public ConfigEntry<bool> PulpSkillEnabled { get; private set; } = null!;
        public ConfigEntry<int> PulpDifficulty { get; private set; } = null!;
        public ConfigEntry<float> PulpClingSeconds { get; private set; } = null!;
        public ConfigEntry<int> PulpMaxClingersPerPlayer { get; private set; } = null!;
        /// <summary>
        /// Twelve weight entries in ToyKindTable.Rows order. ReadKindWeights copies them into a
        /// plain float array.
        /// </summary>
        public ConfigEntry<float>[] KindWeights { get; private set; } = null!;
        /// <summary>
        /// Raw kind name with an empty default. This class does not check it against the kind
        /// names.
        /// </summary>
        public ConfigEntry<string> ForceKind { get; private set; } = null!;

        /// <summary>
        /// The only place any entry is bound. Once it returns, every property holds a live
        /// ConfigEntry, provided no Bind call threw.
        /// </summary>
        public ToyZombieConfig(ConfigFile config)
        {
            // The using block disposes the ConfigPersistence scope when binding finishes, even if
            // a Bind call inside throws. Every Bind call and the migration run inside that scope.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Toy Zombies"))
            {
                // Runs on the file before this class binds a single entry, so it sees the stored
                // values before any of them are bound here.
                ToyZombieConfigMigration.RetuneUntouchedDefaults(config, Plugin.Log);
                // The groups share no state and each takes only the file, so this order decides
                // only which entries are created first.
                BindCore(config);
                BindSenses(config);
                BindCatch(config);
                BindPeek(config);
                BindRevive(config);
                BindHud(config);
                BindSkillsA(config);
                BindSkillsB(config);
                BindSkillsC(config);
                BindSkillsD(config);
                // Last group; binds only the DebugLogs switch.
                BindDebug(config);
            }
        }

        /// <summary>
        /// Binds three sections in one pass: Senses, then Flashlight, then Roaming.
        /// </summary>
        private void BindSenses(ConfigFile config)
        {
            // Defaults and limits are in metres. SightRange accepts 5..200 and CloseRange accepts
            // 0..20, so CloseRange can be set to 0.
            SightRange = config.Bind(SectionSenses, "SightRange", 47.625f,
                new ConfigDescription("Furthest distance in metres at which a toy notices a "
                    + "player in any direction, as long as it can see them. Host-only.",
                    new AcceptableValueRange<float>(5f, 200f)));
            CloseRange = config.Bind(SectionSenses, "CloseRange", 2.8575f,
                new ConfigDescription("A player closer than this many metres whom a toy can "
                    + "see is always noticed, even by a stunned toy. Host-only.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Per the descriptions, the three speed thresholds split players into bands. With the
            // defaults, a player moving at 5 m/s is above CrouchBandSpeed 3.8 and at or below
            // WalkBandSpeed 7.5, so they walk, and WalkBandRange 13.335 m applies. Each threshold
            // is clamped to its own range, and nothing here keeps the crouch, walk and sprint
            // thresholds in rising order.
            CrouchBandSpeed = config.Bind(SectionSenses, "CrouchBandSpeed", 3.8f,
                new ConfigDescription("A player moving at or below this speed in metres per "
                    + "second counts as sneaking and is noticed only within CrouchBandRange. "
                    + "Host-only.",
                    new AcceptableValueRange<float>(0f, 30f)));
            CrouchBandRange = config.Bind(SectionSenses, "CrouchBandRange", 5.715f,
                new ConfigDescription("A sneaking player is noticed only when closer than this "
                    + "many metres. Host-only.",
                    new AcceptableValueRange<float>(0f, 200f)));
            WalkBandSpeed = config.Bind(SectionSenses, "WalkBandSpeed", 7.5f,
                new ConfigDescription("A player moving faster than sneaking and at or below "
                    + "this speed in metres per second counts as walking and is noticed only "
                    + "within WalkBandRange. Host-only.",
                    new AcceptableValueRange<float>(0f, 30f)));
            WalkBandRange = config.Bind(SectionSenses, "WalkBandRange", 13.335f,
                new ConfigDescription("A walking player is noticed only when closer than this "
                    + "many metres. Host-only.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // SprintBandSpeed allows up to 50 m/s, while the crouch and walk thresholds stop at
            // 30.
            SprintBandSpeed = config.Bind(SectionSenses, "SprintBandSpeed", 11.4f,
                new ConfigDescription("A player moving faster than walking and at or below "
                    + "this speed in metres per second counts as sprinting and is noticed "
                    + "only within SprintBandRange; anyone faster is noticed anywhere within "
                    + "SightRange. Host-only.",
                    new AcceptableValueRange<float>(0f, 50f)));
            SprintBandRange = config.Bind(SectionSenses, "SprintBandRange", 28.575f,
                new ConfigDescription("A sprinting player is noticed only when closer than "
                    + "this many metres. Host-only.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // The floor of 0.05 s is also the default, so the file cannot ask for faster sampling
            // than the default.
            MotionSampleInterval = config.Bind(SectionSenses, "MotionSampleInterval", 0.05f,
                new ConfigDescription("Seconds between two measurements of how fast each "
                    + "player moves. Host-only.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // This key shares the name LookAngle with the Peek entry, but the two live in
            // different sections and are separate values.
            LookAngle = config.Bind(SectionSenses, "LookAngle", 45f,
                new ConfigDescription("Half-angle in degrees of a player's view cone; a toy "
                    + "inside it counts as looked at. Host-only.",
                    new AcceptableValueRange<float>(1f, 180f)));
            ChaseMemory = config.Bind(SectionSenses, "ChaseMemory", 5f,
                new ConfigDescription("Seconds a toy keeps chasing after it last noticed its "
                    + "target. Host-only.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // Beam angle and range decide when a toy counts as lit. The separate StunRange and
            // StunAngle entries apply only to a switch-on, and StunAngle accepts up to 180 while
            // BeamAngle stops at 90.
            FlashlightBeamAngle = config.Bind(SectionFlashlight, "BeamAngle", 25f,
                new ConfigDescription("Half-angle in degrees of a flashlight beam; a toy inside "
                    + "it counts as lit. Host-only.",
                    new AcceptableValueRange<float>(1f, 90f)));
            FlashlightBeamRange = config.Bind(SectionFlashlight, "BeamRange", 20f,
                new ConfigDescription("Distance in metres a flashlight beam reaches to light a "
                    + "toy. Host-only.",
                    new AcceptableValueRange<float>(1f, 100f)));
            FlashlightStunRange = config.Bind(SectionFlashlight, "StunRange", 13.335f,
                new ConfigDescription("Furthest distance in metres at which switching a "
                    + "flashlight on at a toy stuns it. Host-only.",
                    new AcceptableValueRange<float>(0f, 100f)));
            FlashlightStunAngle = config.Bind(SectionFlashlight, "StunAngle", 66f,
                new ConfigDescription("Half-angle in degrees the player must face the toy "
                    + "within for a flashlight switched on to stun it; 66 is the vanilla "
                    + "camera's field of view. Host-only.",
                    new AcceptableValueRange<float>(1f, 180f)));
            // The floor of 0.1 s keeps a stun from being set to zero length.
            StunSeconds = config.Bind(SectionFlashlight, "StunSeconds", 2f,
                new ConfigDescription("Seconds a flashlight stun holds a toy before it runs "
                    + "off to hide. Host-only.",
                    new AcceptableValueRange<float>(0.1f, 30f)));
            // A factor from 0.1 to 3. The 16 m/s ceiling is stated in the description and is not
            // applied in this class.
            SpeedMultiplier = config.Bind(SectionRoaming, "SpeedMultiplier", 1f,
                new ConfigDescription("Multiplies every toy's walk and run speed; the result "
                    + "never exceeds 16 metres per second. Host-only.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            PatrolRadius = config.Bind(SectionRoaming, "PatrolRadius", 28.575f,
                new ConfigDescription("A roaming toy picks its next patrol point within this "
                    + "many metres. Host-only.",
                    new AcceptableValueRange<float>(2f, 200f)));
            // The waits are whole seconds from 0 to 60, with min and max clamped separately.
            PatrolWaitMin = config.Bind(SectionRoaming, "PatrolWaitMin", 3,
                new ConfigDescription("Shortest wait at a patrol point, in whole seconds. "
                    + "Host-only.",
                    new AcceptableValueRange<int>(0, 60)));
            PatrolWaitMax = config.Bind(SectionRoaming, "PatrolWaitMax", 7,
                new ConfigDescription("Longest wait at a patrol point, in whole seconds. "
                    + "Host-only.",
                    new AcceptableValueRange<int>(0, 60)));
            // A path length of 0 is allowed, and by the description it makes every patrol move a
            // run.
            PatrolRunPathLength = config.Bind(SectionRoaming, "PatrolRunPathLength", 22.86f,
                new ConfigDescription("A toy runs instead of walking to a patrol point whose "
                    + "path is longer than this many metres. Host-only.",
                    new AcceptableValueRange<float>(0f, 500f)));
            // The floor of 5 m stops the hide search radius from collapsing to nothing.
            HideSearchRadius = config.Bind(SectionRoaming, "HideSearchRadius", 30f,
                new ConfigDescription("A stunned toy looks for a hiding spot within this many "
                    + "metres of itself. Host-only.",
                    new AcceptableValueRange<float>(5f, 200f)));
        }

        /// <summary>
        /// Binds the whole Combat section: catch rule, hit damage, hit timing, execution threshold,
        /// swing shape and flinch.
        /// </summary>
        private void BindCatch(ConfigFile config)
        {
            // Uses the plain-string description overload, so this enum entry has no
            // AcceptableValueRange attached; the default is HitsThenExecute.
            CatchRule = config.Bind(SectionCombat, "CatchRule", ToyCatchRule.HitsThenExecute,
                "What a toy does when it reaches a player. HitsThenExecute: it hits the "
                    + "player, and executes one who is nearly dead. AlwaysExecute: every "
                    + "catch is the execution. Host-only: the host's value is the one used.");
            // The description is built from a fixed lead sentence, the shared HitRuleNote and the
            // Host-only note; DamageMax builds its text the same way.
            DamageMin = config.Bind(SectionCombat, "DamageMin", 10,
                new ConfigDescription("The least damage one hit does. " + HitRuleNote + " Host-only: the host's "
                    + "value is the one used.",
                    new AcceptableValueRange<int>(0, 1000)));
            DamageMax = config.Bind(SectionCombat, "DamageMax", 20,
                new ConfigDescription("The most damage one hit does. " + HitRuleNote + " Host-only: the host's "
                    + "value is the one used.",
                    new AcceptableValueRange<int>(0, 1000)));
            // The floor of 0.1 s keeps this per-player wait from dropping to zero.
            HitIntervalSeconds = config.Bind(SectionCombat, "HitIntervalSeconds", 1f,
                new ConfigDescription("After any toy hit lands on a player, no toy hits or "
                    + "executes that player for this many seconds. The wait ends early when "
                    + "the player dies, leaves or the round ends. Host-only: the host's "
                    + "value is the one used.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            ExecuteAtHealthPercent = config.Bind(SectionCombat, "ExecuteAtHealthPercent", 25,
                new ConfigDescription("A caught player at or below this share of full health "
                    + "is executed instead of hit; a hit that would take all remaining "
                    + "health is always the execution. Host-only: the host's value is the "
                    + "one used.",
                    new AcceptableValueRange<int>(0, 100)));
            // SwingReach runs from 0.1 to 10 metres, and SwingAngle from 1 to 360 degrees measured
            // flat.
            SwingReach = config.Bind(SectionCombat, "SwingReach", 1.5f,
                new ConfigDescription("The most empty space between the toy and the player "
                    + "when a toy's swing lands, in metres; a player farther away is missed. "
                    + "The original reached 5.43 m. Host-only: the host's value is the one "
                    + "used.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            SwingAngle = config.Bind(SectionCombat, "SwingAngle", 75f,
                new ConfigDescription("The width of the cone in front of the toy that its "
                    + "swing lands in, in degrees measured flat; a player outside it is "
                    + "missed. 75 is the original's. Host-only: the host's value is the one "
                    + "used.",
                    new AcceptableValueRange<float>(1f, 360f)));
            // A range of 0..2 s, where 0 is a valid setting.
            FlinchSeconds = config.Bind(SectionCombat, "FlinchSeconds", 0.33f,
                new ConfigDescription("Common toys only: how long a toy stands still, its "
                    + "animation frozen, when a player's hit does not kill it. 0 turns "
                    + "flinching off; special toys never flinch. Host-only: the host's value "
                    + "is the one used.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Measured from the start of the previous flinch. With the defaults of 0.33 s and 1.5
            // s, at most one flinch begins in any 1.5-second window.
            FlinchIntervalSeconds = config.Bind(SectionCombat, "FlinchIntervalSeconds", 1.5f,
                new ConfigDescription("Common toys only: the least time between two flinches "
                    + "of one toy, counted from the start of the last flinch. Host-only: "
                    + "the host's value is the one used.",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        /// <summary>
        /// Binds the Peek section. Only Enabled uses config.Bind directly; every ranged float goes
        /// through BindPeekRange.
        /// </summary>
        private void BindPeek(ConfigFile config)
        {
            // This key is Enabled in the Peek section, a separate value from Enabled under
            // General.
            PeekEnabled = config.Bind(SectionPeek, "Enabled", true,
                "Lets a toy appear behind a corner ahead of its target and lean out. Host-only.");
            // ForwardRange accepts 3.81 to 190.5 metres around its default of 95.25.
            PeekForwardRange = BindPeekRange(config, "ForwardRange", 95.25f,
                3.81f, 190.5f,
                "How far ahead of the target's view, in metres, a wall is searched for a "
                    + "corner to peek from. Host-only.");
            PeekSideOffset = BindPeekRange(config, "SideOffset", 19.05f,
                1f, 100f,
                "How far to each side, in metres, the search looks for a wall edge to hide "
                    + "behind. Host-only.");
            // FitWidth and FitHeight describe the space a hiding place must offer, in metres.
            PeekFitWidth = BindPeekRange(config, "FitWidth", 0.69f,
                0.1f, 2f,
                "The body width, in metres, that the hiding place behind the corner must "
                    + "have room for. Host-only.");
            PeekFitHeight = BindPeekRange(config, "FitHeight", 2.5f,
                0.3f, 4f,
                "The body height, in metres, that the hiding place behind the corner must "
                    + "have room for. Host-only.");
            PeekFacingAngle = BindPeekRange(config, "FacingAngle", 45f,
                0f, 180f,
                "A peek cannot start while the target faces the toy within this half-angle, "
                    + "in degrees, with a clear line. Host-only.");
            // Both animation speeds have a floor above zero: 0.05 for leaning out and 0.1 for
            // pulling back.
            PeekLeanSpeed = BindPeekRange(config, "LeanSpeed", 0.5f,
                0.05f, 5f,
                "Animation speed of leaning out from the corner; 0.5 makes the lean last "
                    + "about 2 seconds. Host-only.");
            PeekRetreatSpeed = BindPeekRange(config, "RetreatSpeed", 2f,
                0.1f, 10f,
                "Animation speed of pulling back behind the corner. Host-only.");
            // The default of 0 sits at the bottom of the 0..90 range, so the look-to-cancel rule
            // is off unless a host raises it.
            PeekLookAngle = BindPeekRange(config, "LookAngle", 0f,
                0f, 90f,
                "By default (0) looking at the toy does not cancel its peek. A host can set "
                    + "a half-angle in degrees so that a target who keeps the toy within "
                    + "that angle of the view centre, in sight, for LookSeconds makes it "
                    + "pull back. Host-only.");
            PeekLookSeconds = BindPeekRange(config, "LookSeconds", 0.35f,
                0f, 5f,
                "How long, in seconds, the target must keep the toy within LookAngle "
                    + "before the toy pulls back. Host-only.");
            // Min and max are clamped into 0..60 one at a time. The worked roll in the description
            // assumes min is not above max.
            PeekLockoutMin = BindPeekRange(config, "LockoutMin", 2f,
                0f, 60f,
                "After a caught peek, or a peek whose teleport to the corner fails, the "
                    + "toy cannot peek again for LockoutMin seconds plus a random whole "
                    + "number of seconds, up to LockoutMax in total; 2 and 5 give 2, 3, 4 "
                    + "or 5 seconds. Host-only.");
            PeekLockoutMax = BindPeekRange(config, "LockoutMax", 5f,
                0f, 60f,
                "The upper bound, in seconds, of that lockout (see LockoutMin). Host-only.");
            // The BoBiGo pair has the same 0..60 limits as the general lockout entries.
            PeekBoBiGoLockoutMin = BindPeekRange(config, "BoBiGoLockoutMin", 0.5f,
                0f, 60f,
                "LockoutMin for the BoBiGo kind. With BoBiGoLockoutMax the roll is the "
                    + "same as LockoutMin and LockoutMax: 0.5 and 1 give 0.5 seconds two "
                    + "times in three and 1.5 seconds one time in three. Host-only.");
            PeekBoBiGoLockoutMax = BindPeekRange(config, "BoBiGoLockoutMax", 1f,
                0f, 60f,
                "LockoutMax for the BoBiGo kind (see BoBiGoLockoutMin). Host-only.");
            // Both teleport distances share the range 3.81..952.5 metres, with defaults of 95.25
            // and 114.3.
            PeekFarTeleportMin = BindPeekRange(config, "FarTeleportMin", 95.25f,
                3.81f, 952.5f,
                "After a caught peek the toy reappears at least this many metres from its "
                    + "target. Host-only.");
            PeekFarTeleportMax = BindPeekRange(config, "FarTeleportMax", 114.3f,
                3.81f, 952.5f,
                "After a caught peek the toy reappears at most this many metres from its "
                    + "target. Host-only.");
        }

        /// <summary>
        /// Binds the two Revive entries, then the twelve per-kind Hits entries of the Health
        /// section.
        /// </summary>
        private void BindRevive(ConfigFile config)
        {
            // A whole percent from 0 to 100, stored as an int.
            ReviveChancePercent = config.Bind(SectionRevive, "ChancePercent", 25,
                new ConfigDescription("Chance in percent that a killed Toy Zombie gets up "
                    + "again. Rolled once at each death, so a toy that gets up and dies "
                    + "again rolls again. 0 never, 100 always. Host-only.",
                    new AcceptableValueRange<int>(0, 100)));
            // A delay from 1 to 600 seconds.
            ReviveDelaySeconds = config.Bind(SectionRevive, "DelaySeconds", 15f,
                new ConfigDescription("Seconds a killed Toy Zombie lies dead before it gets "
                    + "up, when its roll succeeds. Host-only.",
                    new AcceptableValueRange<float>(1f, 600f)));

            // The size is fixed at 12, and the loop reads ToyKindTable.Rows[i] for i up to 11. The
            // table must have at least twelve rows, and any extra row gets no Hits entry.
            KindHits = new ConfigEntry<int>[12];
            for (int i = 0; i < KindHits.Length; i++)
            {
                ToyKindRow row = ToyKindTable.Rows[i];
                // The key is the row's Name with Hits appended, so a row named Bear gives BearHits
                // under Health. The row's own Hits value is the default, clamped to 1..100.
                KindHits[i] = config.Bind(SectionHealth, row.Name + "Hits", row.Hits,
                    new ConfigDescription("Health of the " + row.DisplayName + " in shovel hits: "
                        + "a shovel hit takes 1, stronger weapons take more. Read when it "
                        + "spawns or gets up. Host-only.",
                        new AcceptableValueRange<int>(1, 100)));
            }
        }

        /// <summary>
        /// Binds the Hud section; these entries only shape what each player sees and hears.
        /// </summary>
        private void BindHud(ConfigFile config)
        {
            // Both toggles use the plain-string description overload, so they carry no range.
            HudNoiseOverlays = config.Bind(SectionHud, "NoiseOverlays", true,
                "Show screen-edge noise overlays that point toward the nearest Toy Zombie "
                    + "that is hunting you. Read on each player's own machine.");
            HudAmbience = config.Bind(SectionHud, "Ambience", true,
                "Play the two ambience loops while Toy Zombies are near or hunting you. "
                    + "Read on each player's own machine.");
            // Volume is a 0..1 factor, and 0 is valid.
            HudAmbienceVolume = config.Bind(SectionHud, "AmbienceVolume", 0.5f,
                new ConfigDescription("Volume of the ambience loops, 0 to 1. 0 turns the loops off. "
                    + "Read on each player's own machine.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // A distance from 1 to 100 metres; the overlays and the ambience both read this one
            // value.
            HudRange = config.Bind(SectionHud, "Range", 28.575f,
                new ConfigDescription("How close, in metres, a Toy Zombie must be for the overlays "
                    + "and the ambience. Read on each player's own machine.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // OverlayIntensity runs from 0.05 to 10, with 1 as the default.
            HudOverlayIntensity = config.Bind(SectionHud, "OverlayIntensity", 1f,
                new ConfigDescription("Strength of the noise overlays. 1 is the normal strength. "
                    + "Read on each player's own machine.",
                    new AcceptableValueRange<float>(0.05f, 10f)));
        }

        /// <summary>
        /// Binds the Mono and Plushnee sections.
        /// </summary>
        private void BindSkillsA(ConfigFile config)
        {
            MonoSkillEnabled = config.Bind(SectionMono, "SkillEnabled", true,
                "Mono screams at a player it chases within its scream range. For the scream plus 1 "
                    + "second every other toy knows where that player is and hits that player harder "
                    + "(see ScreamDamageMultiplier); Mono does too when another toy heard it. Mono "
                    + "can scream again 15 seconds after the scream ends. Off: Mono is a plain toy. "
                    + "Host-only.");
            // Every Difficulty entry in the skill groups is an int clamped to 1..5 with a default
            // of 3.
            MonoDifficulty = config.Bind(SectionMono, "Difficulty", 3,
                new ConfigDescription("Mono's scream range: 9.5 m per step, 28.6 m at 3. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            // The floor of 1 means the multiplier can never shrink a hit. Its description reuses
            // CapNote, as the MouseMask and Spiderplush multipliers do.
            MonoScreamDamageMultiplier = config.Bind(SectionMono, "ScreamDamageMultiplier", 2f,
                new ConfigDescription("Damage multiplier of every other toy's hits on the player Mono "
                    + "screams at, for the scream plus 1 second, and of Mono's own hits when another "
                    + "toy heard it. It does not add to a toy's own multiplier: the larger applies. A "
                    + "crawling or lunging Mike's own damage range takes none of it. " + CapNote + ". "
                    + "The mod's value is 10. Host-only.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // The description lists the speeds and distances for each setting. Only the bool and
            // the 1..5 step are stored here.
            PlushneeSkillEnabled = config.Bind(SectionPlushnee, "SkillEnabled", true,
                "Plushnee walks at its target and runs only when the target is over 28.6 m away, "
                    + "faster than the Difficulty speed, or Plushnee is below half health. Off: it "
                    + "runs at any target, as a plain toy does. Either way it does not see players "
                    + "moving slower than 0.05 m/s. Host-only.");
            PlushneeDifficulty = config.Bind(SectionPlushnee, "Difficulty", 3,
                new ConfigDescription("The target speed above which Plushnee runs: 1 is 14.2 m/s, 2 "
                    + "and 3 are 10.4 m/s (just faster than a sprint), 4 is 2.6 m/s, 5 is 1.6 m/s. "
                    + "Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
        }

        /// <summary>
        /// Binds the Bear, Mike and Mosci sections.
        /// </summary>
        private void BindSkillsB(ConfigFile config)
        {
            BearSkillEnabled = config.Bind(SectionBear, "SkillEnabled", true,
                "The Bear freezes while the player it chases looks at it with a flashlight on from "
                    + "closer than 9.5 m. Frozen long enough, it vanishes behind a short black "
                    + "screen and reappears about 67 m from that player. Off: the Bear is a plain "
                    + "toy; its footsteps still shake the screen. Host-only.");
            BearDifficulty = config.Bind(SectionBear, "Difficulty", 3,
                new ConfigDescription("The mod's difficulty: the Bear teleports after 2 seconds per "
                    + "step frozen, 6 s at 3. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            MikeSkillEnabled = config.Bind(SectionMike, "SkillEnabled", true,
                "Mike screams and lunges at the player it chases when it sees them, then crawls: "
                    + "crawling, it runs at 15.5 m/s and hits for CrawlDamageMin to CrawlDamageMax. "
                    + "A flashlight switched on mid-lunge by a player looking at Mike stuns it, and it "
                    + "flees. Off: Mike is a plain toy. Host-only.");
            MikeDifficulty = config.Bind(SectionMike, "Difficulty", 3,
                new ConfigDescription("Playback speed of Mike's lunge wind-up and stun: 0.2, 0.5, 0.7, "
                    + "1 and 1.2 for 1 to 5. At 3 the wind-up takes 0.95 s and the stun 1.4 s. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            // The Mike crawl pair is clamped to 0..1000 per entry, with defaults of 45 and 75, and
            // the two are not compared here.
            MikeCrawlDamageMin = config.Bind(SectionMike, "CrawlDamageMin", 45,
                new ConfigDescription("The least damage one hit of a crawling or lunging Mike does, "
                    + "rolled instead of [Combat] DamageMin to DamageMax. Mono's scream adds nothing to "
                    + "it. Mike is special, so its hit is not capped. Host-only.",
                    new AcceptableValueRange<int>(0, 1000)));
            MikeCrawlDamageMax = config.Bind(SectionMike, "CrawlDamageMax", 75,
                new ConfigDescription("The most damage one hit of a crawling or lunging Mike does, "
                    + "rolled instead of [Combat] DamageMin to DamageMax. Mono's scream adds nothing to "
                    + "it. Mike is special, so its hit is not capped. Host-only.",
                    new AcceptableValueRange<int>(0, 1000)));
            MosciSkillEnabled = config.Bind(SectionMosci, "SkillEnabled", true,
                "Mosci dashes at the player it chases once that player is close, steering after them; "
                    + "a dash that reaches the player hits twice as hard, and a dash into a wall stuns "
                    + "Mosci for 1.3 s. Off: Mosci is a plain toy. Host-only.");
            MosciDifficulty = config.Bind(SectionMosci, "Difficulty", 3,
                new ConfigDescription("Mosci's dash: it starts within 4.8, 6.1, 8.6, 10.5 or 13.3 m for 1 "
                    + "to 5, turns 50 degrees per second per step and lasts 15 s divided by the step (5 s "
                    + "at 3). Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            // A plain bool, off by default.
            MosciDashAlwaysExecutes = config.Bind(SectionMosci, "DashAlwaysExecutes", false,
                "A dash that reaches a player always plays the execution, as the original mod does. Off: "
                    + "it is a double-damage hit. Host-only.");
        }

        /// <summary>
        /// Binds the MouseMask, Lionmion and Spiderplush sections. None of these three kinds gets a
        /// SkillEnabled entry in this class.
        /// </summary>
        private void BindSkillsC(ConfigFile config)
        {
            // A speed from 0 to 10.35 m/s, where 0 sits at the bottom of the range.
            MouseMaskSneakSpeed = config.Bind(SectionMouseMask, "SneakSpeed", 3.91f,
                new ConfigDescription("An unmasked MouseMask ignores a player moving slower than this, in "
                    + "metres per second. The mod's limit is 85% of its player walk; 85% of the employee "
                    + "walk of 4.6 is 3.91, so crouching (3.07) is ignored and walking (4.6) is noticed. "
                    + "0 notices every player. Host-only.",
                    new AcceptableValueRange<float>(0f, 10.35f)));
            // The multiplier runs from 1 to 10, so it can only raise a hit; its description ends
            // with CapNote.
            MouseMaskDamageMultiplier = config.Bind(SectionMouseMask, "MaskDamageMultiplier", 2f,
                new ConfigDescription("Damage multiplier of the MouseMask's hits while it wears its mask. "
                    + "Mono's scream does not add to it: the larger applies. " + CapNote + ". The mod's value is 3. Host-only.",
                    new AcceptableValueRange<float>(1f, 10f)));
            MouseMaskDifficulty = config.Bind(SectionMouseMask, "Difficulty", 3,
                new ConfigDescription("The mod's MouseMask difficulty, 1 to 5 (the mod's default is 3). It "
                    + "sets how long the MouseMask stands still to search: 1: 20.8 s, 2: 8.3 s, 3: 6 s, 4: "
                    + "4.2 s, 5: 3.5 s. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            LionmionDifficulty = config.Bind(SectionLionmion, "Difficulty", 3,
                new ConfigDescription("The mod's Lionmion difficulty, 1 to 5 (the mod's default is 3). It "
                    + "sets how close a moving or lit player must come to wake a sleeping Lionmion and how "
                    + "fast it gets up. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            SpiderplushDifficulty = config.Bind(SectionSpiderplush, "Difficulty", 3,
                new ConfigDescription("The mod's Spiderplush difficulty, 1 to 5 (the mod's default is 3). "
                    + "It sets the range, length, cooldown and turn rate of its dash from the ceiling. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            // The same 1..10 range and CapNote text as the other damage multipliers.
            SpiderplushDashDamageMultiplier = config.Bind(SectionSpiderplush, "DashDamageMultiplier", 2f,
                new ConfigDescription("Damage multiplier of the Spiderplush's hits during its dash. Mono's "
                    + "scream does not add to it: the larger applies. " + CapNote + ". The mod's value is 2. Host-only.",
                    new AcceptableValueRange<float>(1f, 10f)));
        }

        /// <summary>
        /// Binds the Mannequin and Pulp sections.
        /// </summary>
        private void BindSkillsD(ConfigFile config)
        {
            MannequinSkillEnabled = config.Bind(SectionMannequin, "SkillEnabled", true,
                "The Mannequin's puppet stays hidden until it chases a player within 15.2 m: it switches "
                    + "that player's flashlight on and shows itself while the light is on, and it can hit "
                    + "only while shown. Switching a flashlight off within 28.6 m in its sight sends the "
                    + "puppet away and makes it ignore everyone for a moment; it also vanishes a few "
                    + "seconds after a patrol stop. Off: the Mannequin is always shown, as a plain toy. Host-only.");
            MannequinDifficulty = config.Bind(SectionMannequin, "Difficulty", 3,
                new ConfigDescription("How long the Mannequin ignores everyone after a flashlight sends it "
                    + "away: 10 seconds divided by this value, 3.3 s at 3. Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            PulpSkillEnabled = config.Bind(SectionPulp, "SkillEnabled", true,
                "While the Pulp chases a player it drops the small heads it carries; each runs at that "
                    + "player, clings on and bites until it is hit off, lets go after ClingSeconds or the "
                    + "player dies. Off: the Pulp is a plain toy. Host-only.");
            PulpDifficulty = config.Bind(SectionPulp, "Difficulty", 3,
                new ConfigDescription("Higher is harder: the Pulp drops heads more often (every 0.7 to 2.7 "
                    + "s at 3), a clinging head takes more hits to knock off (2 at 3) and bites more often "
                    + "(every 0.5 s at 3). Host-only.",
                    new AcceptableValueRange<int>(1, 5)));
            // A range of 0..600 s, where 0 is a valid value.
            PulpClingSeconds = config.Bind(SectionPulp, "ClingSeconds", 10f,
                new ConfigDescription("Seconds a head clings to a player, counted from when it clings on; "
                    + "then it drops off as if hit off, and the Pulp can drop it again. 0: it never lets "
                    + "go, the mod's value. The default 10 is tuned for this port. Host-only.",
                    new AcceptableValueRange<float>(0f, 600f)));
            // The cap runs from 1 to 6 and counts heads from every Pulp together, with a default
            // of 3.
            PulpMaxClingersPerPlayer = config.Bind(SectionPulp, "MaxClingersPerPlayer", 3,
                new ConfigDescription("The most heads, from every Pulp together, that may cling to one player or "
                    + "run at them; a Pulp drops no head at a player who has this many. 6 is the mod's value, "
                    + "where one Pulp can put all six of its heads on one player. The default 3 is tuned for "
                    + "this port. Host-only.",
                    new AcceptableValueRange<int>(1, 6)));
        }

        /// <summary>
        /// Binds the single Debug entry, which is off by default.
        /// </summary>
        private void BindDebug(ConfigFile config)
        {
            DebugLogs = config.Bind(SectionDebug, "DebugLogs", false,
                "Log Toy Zombie decisions (targets gained and lost, refused catches, skill state "
                    + "changes) at Info level. Spawns, hits, executions, deaths and revives are "
                    + "always logged. Host-only: the host's value is the one used.");
        }

        /// <summary>
        /// Binds General, then Spawning, then the per-kind Kinds entries and ForceKind.
        /// </summary>
        private void BindCore(ConfigFile config)
        {
            Enabled = config.Bind(SectionGeneral, "Enabled", true,
                "Enable the Toy Zombies. Host-only: the host's value decides whether they spawn; every "
                    + "install still registers the creature so clients stay in sync.");
            // A factor from 0 to 5, where 0 is allowed.
            SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f,
                new ConfigDescription(
                    "Multiplier applied to the Toy Zombie's contextual moon/interior spawn policy. "
                        + "0 disables natural spawns.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // The default is an empty string, and no parsing or checking of the pairs happens
            // here.
            MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty,
                "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 "
                    + "or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep "
                    + "authored defaults.");
            // MaxCount runs from 1 to 12 at once, with a default of 4.
            MaxCount = config.Bind(SectionSpawning, "MaxCount", 4,
                new ConfigDescription("Maximum number of Toy Zombies at once. Host-only.",
                    new AcceptableValueRange<int>(1, 12)));

            // PowerLevel runs from 0.5 to 20, with a default of 1.
            PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 1f,
                new ConfigDescription("Indoor enemy power budget cost for each Toy Zombie.",
                    new AcceptableValueRange<float>(0.5f, 20f)));

            // Fixed at 12 like KindHits, and filled in ToyKindTable.Rows order. ReadKindWeights
            // returns them in that order.
            KindWeights = new ConfigEntry<float>[12];
            for (int i = 0; i < KindWeights.Length; i++)
            {
                ToyKindRow row = ToyKindTable.Rows[i];
                // Only ToyTier.Special gets the special sentence, and any other tier reads as
                // common. The chosen sentence is put in front of the shared description.
                string tier = row.Tier == ToyTier.Special
                    ? "The " + row.Name + " kind is special: its default is half a common "
                        + "kind's weight. "
                    : "The " + row.Name + " kind is common. ";
                // The key is the row's Name with Weight appended. ToyHitRules.DefaultWeight
                // supplies the default from the row's tier, and the stored value is clamped to
                // 0..10.
                KindWeights[i] = config.Bind(SectionKinds, row.Name + "Weight",
                    ToyHitRules.DefaultWeight(row.Tier),
                    new ConfigDescription(tier + "How likely a new Toy Zombie rolls the " + row.Name
                        + " kind compared with the other kinds. 0 removes the kind. A kind "
                        + "already alive is skipped while another kind can be picked. "
                        + "Host-only.",
                        new AcceptableValueRange<float>(0f, 10f)));
            }

            // An empty string is the default.
            ForceKind = config.Bind(SectionKinds, "ForceKind", string.Empty,
                "Optional kind name (for example Mono or Bear) that every new Toy Zombie "
                    + "becomes, whatever the weights. Empty leaves the kind to the weights. Read "
                    + "at each spawn. Host-only.");
        }

        // One entry per kind, in ToyKindTable order.
        internal float[] ReadKindWeights()
        {
            // A fresh array the same length as KindWeights. Call this only after the constructor
            // has filled KindWeights.
            float[] weights = new float[KindWeights.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                // Copies each entry's current Value, so later edits to the config do not reach an
                // array already returned.
                weights[i] = KindWeights[i].Value;
            }

            // Index i holds the weight bound from ToyKindTable.Rows[i].
            return weights;
        }
    }
}
