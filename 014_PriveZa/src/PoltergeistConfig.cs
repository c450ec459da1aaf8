/*
 * Defines the Passenger creature's tunable settings as BepInEx ConfigEntry objects, each bound to
 * a section and key of the plugin's ConfigFile. The constructor opens a binding scope and runs the
 * config migrations against the file. It then binds the entries heading by heading. Two private
 * methods add the Possession and Voice groups, and three static helpers fix the section and range
 * for speeds, ghost weights and haunt weights. The entries are exposed as properties whose Value
 * holds what Bind loaded from the file, clamped to the entry's range where one is given.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace PriveZa;

/// <summary>
/// One instance binds one ConfigFile. The entries it keeps are the objects BepInEx holds for those
/// keys, so a later change to an entry's Value through the same ConfigFile is seen through these
/// properties without rebinding.
/// </summary>
internal sealed class PoltergeistConfig
{
    /// <summary>
    /// Section names are written verbatim as headings in the saved .cfg file, and each is half of
    /// an entry's identity. Changing one of these strings binds its entries under a new heading.
    /// Values saved under the old heading are then no longer read by these Bind calls, so every
    /// such entry falls back to its default.
    /// </summary>
    private const string SectionGeneral = "General";
    private const string SectionSpawning = "Spawning";
    private const string SectionCoreStats = "Core Stats";
    private const string SectionDetection = "Detection";
    private const string SectionMovement = "Movement";
    private const string SectionCombat = "Combat";
    private const string SectionAbilities = "Abilities";
    private const string SectionPresentation = "Audio and Presentation";
    private const string SectionHaunt = "Haunt";
    private const string SectionReveal = "Reveal";
    private const string SectionDiagnostics = "Diagnostics";
    /// <summary>
    /// Unlike the other section names, these two are internal rather than private, so other types
    /// in the assembly can name the Possession and Voice headings without repeating the strings.
    /// </summary>
    internal const string SectionPossession = "Possession";
    internal const string SectionVoice = "Voice";
    /// <summary>
    /// Getter-only auto-properties can be assigned only in the constructor, which is why this block
    /// is bound directly in the constructor body rather than in helper methods. Each of them is
    /// assigned exactly once there.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    /// <summary>
    /// Held as raw text. This class neither parses nor validates it. The empty default is bound
    /// through the plain string-description overload, so no range or value check is attached.
    /// </summary>
    public ConfigEntry<string> MoonWeightOverrides { get; }
    /// <summary>
    /// An integer clamped to 1 to 4, so a saved 0 loads as 1 and a saved 9 loads as 4. The cap
    /// cannot be set to zero here. Enabled and SpawnWeightMultiplier are the entries whose
    /// descriptions offer turning spawns off.
    /// </summary>
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> Health { get; }
    public ConfigEntry<float> SightRange { get; }
    public ConfigEntry<float> RoamSpeed { get; }
    public ConfigEntry<float> StalkSpeed { get; }
    public ConfigEntry<float> ChaseSpeed { get; }
    public ConfigEntry<float> FleeSpeed { get; }
    /// <summary>
    /// Flight settings are split by who applies them, as their descriptions state. Altitude,
    /// clearance and climb rate are marked host-only, while sway and tilt are marked local to each
    /// player, so two players' files may differ on the last two without affecting each other.
    /// </summary>
    public ConfigEntry<bool> FlightEnabled { get; }
    public ConfigEntry<float> FlightAltitudeMin { get; }
    public ConfigEntry<float> FlightAltitudeMax { get; }
    public ConfigEntry<float> FlightClearanceMargin { get; }
    public ConfigEntry<float> FlightClimbRate { get; }
    public ConfigEntry<float> FlightSwayMeters { get; }
    public ConfigEntry<float> FlightTiltDegrees { get; }
    /// <summary>
    /// A distance in metres clamped to 0.5 to 8. Nothing in this class ties it to LiftReach or
    /// LungeMinRange, so the three can be tuned independently.
    /// </summary>
    public ConfigEntry<float> StandOff { get; }
    public ConfigEntry<bool> TacticsEnabled { get; }
    /// <summary>
    /// Scrap throw group: an on switch, damage, a per-Passenger cooldown, a round cap shared across
    /// all Passengers, and a range.
    /// </summary>
    public ConfigEntry<bool> ScrapThrowEnabled { get; }
    public ConfigEntry<int> ScrapThrowDamage { get; }
    public ConfigEntry<float> ScrapThrowCooldownSeconds { get; }
    public ConfigEntry<int> ScrapThrowsPerRound { get; }
    public ConfigEntry<float> ScrapThrowRange { get; }
    /// <summary>
    /// Lift group. The three LiftAttach offsets place her pelvis relative to the lifted worker's
    /// chest: behind it, to the side and below it. Reach, clearance and height decide whether and
    /// how far a lift happens.
    /// </summary>
    public ConfigEntry<bool> LiftEnabled { get; }
    public ConfigEntry<float> LiftCooldownSeconds { get; }
    public ConfigEntry<int> LiftsPerRound { get; }
    public ConfigEntry<float> LiftMinClearance { get; }
    public ConfigEntry<float> LiftHeight { get; }
    public ConfigEntry<float> LiftHoldSeconds { get; }
    public ConfigEntry<float> LiftReach { get; }
    public ConfigEntry<float> LiftAttachBehind { get; }
    public ConfigEntry<float> LiftAttachSide { get; }
    public ConfigEntry<float> LiftAttachPelvisBelowChest { get; }
    /// <summary>
    /// The lunge range pair is clamped separately, 2 to 15 for the minimum and 3 to 16 for the
    /// maximum, so a file can hold a minimum of 14 with a maximum of 4. This class does not reorder
    /// them.
    /// </summary>
    public ConfigEntry<bool> LungeEnabled { get; }
    public ConfigEntry<float> LungeCooldownSeconds { get; }
    public ConfigEntry<float> LungeMinRange { get; }
    public ConfigEntry<float> LungeMaxRange { get; }
    public ConfigEntry<float> LungeSpeed { get; }
    public ConfigEntry<float> LungeReappearDelay { get; }
    public ConfigEntry<int> LungeSweepDamage { get; }
    public ConfigEntry<int> LungeSwipeCount { get; }
    /// <summary>
    /// Per the LungeEnabled description, lunges are beats picked by the same director, so turning
    /// this off removes lunges as well as wall traversal.
    /// </summary>
    public ConfigEntry<bool> WallPhasingEnabled { get; }
    public ConfigEntry<float> PhaseCooldown { get; }
    public ConfigEntry<float> ManifestPressureSeconds { get; }
    public ConfigEntry<int> RevealAfterUnseen { get; }
    public ConfigEntry<float> ConcealWallWeight { get; }
    public ConfigEntry<float> ConcealFloorWeight { get; }
    public ConfigEntry<float> ConcealCeilingWeight { get; }
    public ConfigEntry<float> GhostTraversalWeight { get; }
    public ConfigEntry<float> GhostFloorWeight { get; }
    public ConfigEntry<float> WallPassSpeed { get; }
    public ConfigEntry<float> WallPassWeight { get; }
    public ConfigEntry<float> PursuitBreachWeight { get; }
    public ConfigEntry<float> WallLurkWeight { get; }
    /// <summary>
    /// Hallway drive-by group: an on switch, a distance band ahead of the target, a corridor width
    /// limit, a crossing speed and a per-worker cooldown band.
    /// </summary>
    public ConfigEntry<bool> HallwayCrossEnabled { get; }
    public ConfigEntry<float> HallwayCrossMinDistance { get; }
    public ConfigEntry<float> HallwayCrossMaxDistance { get; }
    public ConfigEntry<float> HallwayCrossMaxSideDistance { get; }
    public ConfigEntry<float> HallwayCrossSpeed { get; }
    public ConfigEntry<float> HallwayCrossCooldownMin { get; }
    public ConfigEntry<float> HallwayCrossCooldownMax { get; }
    /// <summary>
    /// Core possession settings, bound under Abilities. The dive, the per-round cap and the local
    /// feedback settings for the same feature are bound separately by BindPossession under the
    /// Possession heading.
    /// </summary>
    public ConfigEntry<bool> PossessionEnabled { get; }
    public ConfigEntry<float> PossessionDurationSeconds { get; }
    public ConfigEntry<float> PossessionCooldownPerPlayerSeconds { get; }
    public ConfigEntry<bool> PossessedFriendlyFire { get; }
    public ConfigEntry<bool> PossessedAttacksEnabled { get; }
    public ConfigEntry<float> PossessedAttackCooldownSeconds { get; }
    public ConfigEntry<int> PossessedAttackDamage { get; }
    /// <summary>
    /// Presentation group. Entries described as local are read from each player's own file, while
    /// those marked host-only take effect from the host's file.
    /// </summary>
    public ConfigEntry<bool> PhaseVfxEnabled { get; }
    public ConfigEntry<float> PossessionLoopVolume { get; }
    public ConfigEntry<bool> PossessedVoiceFilterEnabled { get; }
    public ConfigEntry<float> FaceHeight { get; }
    public ConfigEntry<float> ScreamWindowSeconds { get; }
    public ConfigEntry<float> ScreamRange { get; }
    public ConfigEntry<float> ScreamConeDegrees { get; }
    public ConfigEntry<bool> LightFlickerEnabled { get; }
    public ConfigEntry<float> LightFlickerCooldownSeconds { get; }
    public ConfigEntry<bool> DoorSlamEnabled { get; }
    public ConfigEntry<float> DoorSlamCooldownSeconds { get; }
    /// <summary>
    /// Haunt director pacing, mostly as Min/Max pairs. BepInEx clamps each entry to its own range,
    /// so a reversed pair passes through binding unchanged. The descriptions state how each
    /// reversed pair is handled later: most are swapped, while RevealMinSeconds above
    /// RevealMaxSeconds is treated as the Max.
    /// </summary>
    public ConfigEntry<float> VisibleFloorFraction { get; }
    public ConfigEntry<float> VisibleCeilingFraction { get; }
    public ConfigEntry<float> RevealMaxSeconds { get; }
    public ConfigEntry<float> RevealMinSeconds { get; }
    public ConfigEntry<float> StareMinSeconds { get; }
    public ConfigEntry<float> StareMaxSeconds { get; }
    public ConfigEntry<float> StareVanishOnLookAwayChance { get; }
    public ConfigEntry<float> TranslucentRevealChance { get; }
    public ConfigEntry<float> HiddenWindowMinSeconds { get; }
    public ConfigEntry<float> HiddenWindowMaxSeconds { get; }
    public ConfigEntry<float> AmbientIntervalMinSeconds { get; }
    public ConfigEntry<float> AmbientIntervalMaxSeconds { get; }
    public ConfigEntry<float> PhaseAMinSeconds { get; }
    public ConfigEntry<float> PhaseAMaxSeconds { get; }
    public ConfigEntry<float> PhaseBMinSeconds { get; }
    public ConfigEntry<float> PhaseBMaxSeconds { get; }
    public ConfigEntry<float> PhaseCMinSeconds { get; }
    public ConfigEntry<float> PhaseCMaxSeconds { get; }
    public ConfigEntry<float> PhaseDropAfterSeconds { get; }
    public ConfigEntry<float> HiddenWindowFloorCutSeconds { get; }
    public ConfigEntry<float> RevealIntervalMinSeconds { get; }
    public ConfigEntry<float> RevealIntervalMaxSeconds { get; }
    public ConfigEntry<float> ContactIntervalMinSeconds { get; }
    public ConfigEntry<float> ContactIntervalMaxSeconds { get; }
    public ConfigEntry<float> PossessionIntervalMinSeconds { get; }
    public ConfigEntry<float> PossessionIntervalMaxSeconds { get; }
    public ConfigEntry<float> LightFlickerWeight { get; }
    public ConfigEntry<float> DoorCloseWeight { get; }
    public ConfigEntry<float> LightsOutWeight { get; }
    public ConfigEntry<float> ItemNudgeWeight { get; }
    public ConfigEntry<float> PulseWeight { get; }
    public ConfigEntry<float> GhostHauntWeight { get; }
    /// <summary>
    /// Clutter is a plain host-only switch. Its intervals per escalation phase are fixed in its
    /// description, not configured here.
    /// </summary>
    public ConfigEntry<bool> ClutterEnabled { get; }
    /// <summary>
    /// Watcher dissolve settings, bound under the Reveal heading. This is the only group that uses
    /// SectionReveal.
    /// </summary>
    public ConfigEntry<float> WatcherStareDissolveMinSeconds { get; }
    public ConfigEntry<float> WatcherStareDissolveMaxSeconds { get; }
    public ConfigEntry<float> WatcherProximityDissolveMeters { get; }
    /// <summary>
    /// Diagnostics flags default to off. Bind writes a default only for a key missing from the
    /// file, so a file that already holds one of these keys keeps its saved value.
    /// </summary>
    public ConfigEntry<bool> DebugLogs { get; }
    public ConfigEntry<bool> PhaseDiagnostics { get; }
    public ConfigEntry<float> PhaseDiagnosticsSeconds { get; }
    public ConfigEntry<bool> PossessionDiagnostics { get; }
    public ConfigEntry<bool> PossessionDebugAllowSolo { get; }

    /// <summary>
    /// These entries are assigned from BindPossession and BindVoice rather than from the
    /// constructor body. A getter-only auto-property cannot be assigned from an ordinary method, so
    /// unlike the block above they carry a private setter.
    /// </summary>
    public ConfigEntry<float> DiveMinRange { get; private set; }
    public ConfigEntry<float> DiveMaxRange { get; private set; }
    public ConfigEntry<float> DiveSpeed { get; private set; }
    public ConfigEntry<int> MaxPossessionsPerWorkerPerRound { get; private set; }
    public ConfigEntry<float> ImpactKnockMeters { get; private set; }
    public ConfigEntry<float> PossessionShake { get; private set; }
    public ConfigEntry<float> PossessionBlur { get; private set; }
    public ConfigEntry<float> PossessionMuffle { get; private set; }
    public ConfigEntry<float> BoneSnapVolume { get; private set; }

    /// <summary>
    /// Binds the dive, per-round cap and local feedback settings under the Possession heading. It
    /// must run during construction before anything reads these properties, since they are null
    /// until then. The constructor calls it inside the binding scope, right after the Abilities
    /// possession entries.
    /// </summary>
    private void BindPossession(ConfigFile config)
    {
        // Clamped to 2 to 12 while DiveMaxRange is 6 to 25. With the defaults, a worker between 4
        // and 14 m away is in dive range. The two ranges overlap from 6 to 12, so a file can set
        // the minimum above the maximum, and binding leaves that as it is.
        DiveMinRange = config.Bind(SectionPossession, "DiveMinRange", 4f, new ConfigDescription("Host-only: closest distance (m) from which Passenger dives at a worker to possess them. A closer worker makes him vanish and reappear hidden farther out, in the worker's sight; with no such spot he dives from where he stands if the route is clear.", new AcceptableValueRange<float>(2f, 12f)));
        DiveMaxRange = config.Bind(SectionPossession, "DiveMaxRange", 14f, new ConfigDescription("Host-only: farthest distance (m) at which Passenger starts a possession dive. He needs line of sight and a clear straight route.", new AcceptableValueRange<float>(6f, 25f)));
        DiveSpeed = config.Bind(SectionPossession, "DiveSpeed", 14f, new ConfigDescription("Host-only: speed (m/s) of the visible possession dive.", new AcceptableValueRange<float>(6f, 30f)));
        // The file key is MaxPerWorkerPerRound, not the property name. Renaming either side must
        // keep this key string, or saved values stop loading. The 1 to 10 range means the cap
        // cannot be zero; PossessionEnabled is the off switch.
        MaxPossessionsPerWorkerPerRound = config.Bind(SectionPossession, "MaxPerWorkerPerRound", 1, new ConfigDescription("Host-only: how many times one worker can be possessed in a round, across all Passengers.", new AcceptableValueRange<int>(1, 10)));
        // From here down to BoneSnapVolume, the entries are described as local to each player, so
        // each machine reads them from its own file. A 0 turns each effect off, and the ranges
        // keep every value from going negative.
        ImpactKnockMeters = config.Bind(SectionPossession, "ImpactKnockMeters", 0.8f, new ConfigDescription("Local to each player: how far (m) the possession impact shoves you along the dive direction (0 = off). Host dummies use the host's setting.", new AcceptableValueRange<float>(0f, 1.5f)));
        // A 0 to 1 strength. Per the description the lift uses half of it, so the default 1 gives
        // a full-strength dive kick and a 0.5-strength lift shake.
        PossessionShake = config.Bind(SectionPossession, "PossessionShake", 1f, new ConfigDescription("Local to each player: strength of the camera kick and shake you feel when the Passenger dives into you, and at half strength when she lifts you (0 = off, 1 = full).", new AcceptableValueRange<float>(0f, 1f)));
        // The description says the vanilla blur shows only above 0.4. A setting of 0.3 would
        // therefore still scale the vignettes while the blur itself stays invisible; the default
        // 0.9 shows both.
        PossessionBlur = config.Bind(SectionPossession, "PossessionBlur", 0.9f, new ConfigDescription("Local to each player: fear-filter blur while you are possessed, and lighter while she lifts you; also scales the possession and lift vignettes. The vanilla blur shows only above 0.4 (0 = off).", new AcceptableValueRange<float>(0f, 1f)));
        PossessionMuffle = config.Bind(SectionPossession, "PossessionMuffle", 0.7f, new ConfigDescription("Local to each player: how muffled the world sounds while you are possessed (0 = off, 1 = strongest, about 800 Hz).", new AcceptableValueRange<float>(0f, 1f)));
        BoneSnapVolume = config.Bind(SectionPossession, "BoneSnapVolume", 0.8f, new ConfigDescription("Local to each player: volume of the bone snaps when a possessed body contorts (0 = silent, 1 = full).", new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>
    /// Settings for the possessed worker's voice chain. One switch picks sender-side or
    /// listener-side processing and one value sets the pitch. Seven switches turn individual stages
    /// on or off, and one value sets the cost budget for falling back to chain B.
    /// </summary>
    public ConfigEntry<bool> VoiceSenderSide { get; private set; }
    public ConfigEntry<float> VoicePitchSemitones { get; private set; }
    public ConfigEntry<bool> VoicePitchEnabled { get; private set; }
    public ConfigEntry<bool> VoiceOctaveEnabled { get; private set; }
    public ConfigEntry<bool> VoiceWhisperEnabled { get; private set; }
    public ConfigEntry<bool> VoiceRingEnabled { get; private set; }
    public ConfigEntry<bool> VoiceReverbEnabled { get; private set; }
    public ConfigEntry<bool> VoiceFreezeEnabled { get; private set; }
    public ConfigEntry<bool> VoiceDriveEnabled { get; private set; }
    public ConfigEntry<float> VoiceMonoBudgetMsPer20ms { get; private set; }

    /// <summary>
    /// Binds the voice entries under the Voice heading. The keys drop the Voice prefix of the
    /// property names, for example SenderSide and PitchEnabled, so a rename must keep those key
    /// strings. The constructor calls it after the presentation entries, and like BindPossession it
    /// must finish before any of these properties is read.
    /// </summary>
    private void BindVoice(ConfigFile config)
    {
        // Bound through the plain string-description overload, so no range applies. The seven
        // stage switches below are bound the same way.
        VoiceSenderSide = config.Bind(SectionVoice, "SenderSide", true, "Process a possessed worker's voice on their own machine before it is sent, so every listener hears the same effect. Off: listeners apply the older listener-side effect.");
        // The range of -8 to -3 allows only downward shifts. With the default -6, the formant
        // shift follows at -3, half the pitch value, as the description states.
        VoicePitchSemitones = config.Bind(SectionVoice, "PitchSemitones", -6f, new ConfigDescription("Pitch of the possessed voice in semitones; the formant shift follows at half this value.", new AcceptableValueRange<float>(-8f, -3f)));
        VoicePitchEnabled = config.Bind(SectionVoice, "PitchEnabled", true, "Possessed voice stage: pitch shift.");
        VoiceOctaveEnabled = config.Bind(SectionVoice, "OctaveEnabled", true, "Possessed voice stage: octave-down double.");
        VoiceWhisperEnabled = config.Bind(SectionVoice, "WhisperEnabled", true, "Possessed voice stage: whispering noise layer.");
        VoiceRingEnabled = config.Bind(SectionVoice, "RingEnabled", true, "Possessed voice stage: slow ring modulation.");
        VoiceReverbEnabled = config.Bind(SectionVoice, "ReverbEnabled", true, "Possessed voice stage: short dark reverb.");
        VoiceFreezeEnabled = config.Bind(SectionVoice, "FreezeEnabled", true, "Possessed voice stage: spectral freeze bursts.");
        VoiceDriveEnabled = config.Bind(SectionVoice, "DriveEnabled", true, "Possessed voice stage: drive and bit crush.");
        // A budget in milliseconds of processing per 20 ms of audio. At the default of 4, chain A
        // may use up to a fifth of real time (4 of 20 ms) before the voice falls back to chain B.
        // The top of the range, 20, equals the whole frame.
        VoiceMonoBudgetMsPer20ms = config.Bind(SectionVoice, "MonoBudgetMsPer20ms", 4f, new ConfigDescription("If chain A costs more than this many milliseconds per 20 ms of voice in game, the voice falls back to the lighter chain B for the session.", new AcceptableValueRange<float>(1f, 20f)));
    }

    /// <summary>
    /// Builds every entry against the given ConfigFile: migrations first, then bindings. Each Bind
    /// reads the saved value for its section and key, or uses the default when the key is missing.
    /// It clamps the value to the entry's range where one is given.
    /// </summary>
    public PoltergeistConfig(ConfigFile config)
    {
        // The using statement disposes the scope returned by BeginBinding after the last entry is
        // bound, and also if a Bind throws. Every migration and Bind call runs inside it,
        // including the two helper methods.
        using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Passenger"))
        {
        // The migrations run before the first Bind, so whatever they change in the file is in
        // place when Bind reads saved values. Binding first would load values from before
        // migration. The four calls run in the order shown, with the section rename between the
        // first migration and the retirement of replaced entries.
        PoltergeistConfigMigration.TryMigrate(config, Plugin.Log);
        ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Passenger");
        PoltergeistConfigMigration.RetireReplacedEntries(config, Plugin.Log);
        PoltergeistConfigMigration.RetuneUntouchedDefaults(config, Plugin.Log);

        // The only entry in the General section. It is a plain boolean with no range.
        Enabled = config.Bind(SectionGeneral, "Enabled", true, "Enable the Passenger encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
        // Clamped to 0 to 5. The description gives 0 as the way to stop natural spawns while the
        // creature itself stays registered through Enabled.
        SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f, new ConfigDescription("Multiplier applied to Passenger's contextual moon/interior spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
        MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty, "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
        MaxCount = config.Bind(SectionSpawning, "MaxCount", 1, new ConfigDescription("Maximum number of living Passengers at once.", new AcceptableValueRange<int>(1, 4)));
        // Clamped to 0.5 to 20, so each Passenger always costs something against the indoor power
        // budget.
        PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 2.5f, new ConfigDescription("Indoor enemy power budget cost for each Passenger.", new AcceptableValueRange<float>(0.5f, 20f)));
        // An integer count of hits clamped to 1 to 100, so the creature can never be configured to
        // have zero health.
        Health = config.Bind(SectionCoreStats, "Health", 5, new ConfigDescription("Hits Passenger can take before dying.", new AcceptableValueRange<int>(1, 100)));
        SightRange = config.Bind(SectionDetection, "SightRange", 45f, new ConfigDescription("Maximum distance at which Passenger tracks line of sight to players.", new AcceptableValueRange<float>(5f, 150f)));
        // All four speeds go through BindSpeed, which puts them under Movement with one shared 0.1
        // to 20 range. WallPassSpeed further down uses the same helper, so it also lands under
        // Movement even though it is bound among Combat entries.
        RoamSpeed = BindSpeed(config, "RoamSpeed", 2.2f, "Movement speed while searching the interior.");
        StalkSpeed = BindSpeed(config, "StalkSpeed", 3f, "Movement speed while stalking a known target.");
        ChaseSpeed = BindSpeed(config, "ChaseSpeed", 6.2f, "Movement speed during committed pursuit.");
        FleeSpeed = BindSpeed(config, "FleeSpeed", 5.4f, "Movement speed while retreating after damage.");
        FlightEnabled = config.Bind(SectionMovement, "FlightEnabled", true, "Host-only: Passenger floats above the floor, higher while roaming and fleeing, low while stalking, and sinks to the floor before every throw, lift, possession and wall, floor or ceiling passage. Off keeps the old floor-level glide.");
        FlightAltitudeMin = config.Bind(SectionMovement, "FlightAltitudeMin", 0.3f, new ConfigDescription("Host-only: lowest flight altitude in metres (the bottom of the roaming swell and his stalking height).", new AcceptableValueRange<float>(0f, 1.5f)));
        // The maximum's range reaches 3 m while the minimum stops at 1.5 m, and the two are
        // clamped independently. A saved minimum of 1.2 with a maximum of 0.8 therefore survives
        // binding, and the description says the lower maximum is then treated as the minimum.
        FlightAltitudeMax = config.Bind(SectionMovement, "FlightAltitudeMax", 1.5f, new ConfigDescription("Host-only: highest flight altitude in metres. A value below FlightAltitudeMin is treated as FlightAltitudeMin.", new AcceptableValueRange<float>(0f, 3f)));
        FlightClearanceMargin = config.Bind(SectionMovement, "FlightClearanceMargin", 0.3f, new ConfigDescription("Host-only: space kept between his head top and the ceiling, in metres. A lower ceiling brings him down, to the floor if needed.", new AcceptableValueRange<float>(0f, 1f)));
        FlightClimbRate = config.Bind(SectionMovement, "FlightClimbRate", 0.8f, new ConfigDescription("Host-only: the fastest he rises or sinks while travelling, in metres per second. Obstacles no longer move him up or down; only a low ceiling does, at this rate.", new AcceptableValueRange<float>(0.2f, 5f)));
        FlightSwayMeters = config.Bind(SectionMovement, "FlightSwayMeters", 0.15f, new ConfigDescription("Local to each player: how far he sways from side to side while flying, in metres.", new AcceptableValueRange<float>(0f, 0.5f)));
        // Forward pitch is described as up to 0.6 times this value, so the default bank of 12
        // degrees allows about 7.2 degrees of forward pitch when speeding up.
        FlightTiltDegrees = config.Bind(SectionMovement, "FlightTiltDegrees", 12f, new ConfigDescription("Local to each player: the most he banks into turns, in degrees; he pitches forward up to 0.6 times this when speeding up.", new AcceptableValueRange<float>(0f, 30f)));
        StandOff = config.Bind(SectionCombat, "StandOff", 1.9f, new ConfigDescription("Distance Passenger keeps from his target when he closes in or dips out of flight. He never attacks from here.", new AcceptableValueRange<float>(0.5f, 8f)));
        TacticsEnabled = config.Bind(SectionCombat, "TacticsEnabled", true, "Allow wall passes, lurks and floor or ceiling relocations alongside direct wall crossings.");
        ScrapThrowEnabled = config.Bind(SectionCombat, "ScrapThrowEnabled", true, "When she is stalking a worker inside the facility and free scrap lies near her, she sometimes picks it up and throws it at them.");
        ScrapThrowDamage = config.Bind(SectionCombat, "ScrapThrowDamage", 20, new ConfigDescription("Damage a thrown scrap item deals to the worker she threw it at; bystanders in its path are not hit (no knockback).", new AcceptableValueRange<int>(0, 100)));
        ScrapThrowCooldownSeconds = config.Bind(SectionCombat, "ScrapThrowCooldownSeconds", 45f, new ConfigDescription("Shortest time between two scrap throws by one Passenger.", new AcceptableValueRange<float>(20f, 600f)));
        // Zero is inside the range and is described as disabling the throw, which matches
        // ScrapThrowEnabled set to off. The count is shared by all Passengers in a round rather
        // than kept per creature.
        ScrapThrowsPerRound = config.Bind(SectionCombat, "ScrapThrowsPerRound", 2, new ConfigDescription("The most scrap throws across all Passengers in a round; 0 disables the scrap throw.", new AcceptableValueRange<int>(0, 10)));
        // Per the description the nearest throw distance is a fixed 4 m. The lower bound of 5
        // therefore keeps the throw band at least 1 m wide, from 4 to 5 m at its narrowest.
        ScrapThrowRange = config.Bind(SectionCombat, "ScrapThrowRange", 14f, new ConfigDescription("Farthest distance to her target for a scrap throw; the nearest is 4 m.", new AcceptableValueRange<float>(5f, 30f)));
        LiftEnabled = config.Bind(SectionCombat, "LiftEnabled", true, "When a worker inside the facility turns their back on her within reach and the ceiling is high enough, she sometimes lifts them straight up, makes them drop the item in their hand, holds them there and lets them fall.");
        LiftCooldownSeconds = config.Bind(SectionCombat, "LiftCooldownSeconds", 60f, new ConfigDescription("Shortest time between two lifts by one Passenger, counted from the end of the last one.", new AcceptableValueRange<float>(20f, 600f)));
        LiftsPerRound = config.Bind(SectionCombat, "LiftsPerRound", 2, new ConfigDescription("The most lifts across all Passengers in a round; 0 disables the lift.", new AcceptableValueRange<int>(0, 10)));
        LiftMinClearance = config.Bind(SectionCombat, "LiftMinClearance", 3f, new ConfigDescription("Least space in metres between the worker's head and the ceiling for a lift.", new AcceptableValueRange<float>(2f, 10f)));
        // With the default LiftMinClearance of 3 and LiftHeight of 2.5, a worker who qualifies
        // rises the full 2.5 m and keeps at least 0.5 m above the head. That matches the clearance
        // the description says a lower ceiling preserves.
        LiftHeight = config.Bind(SectionCombat, "LiftHeight", 2.5f, new ConfigDescription("How far in metres she lifts a worker; a lower ceiling lowers it so their head stays 0.5 m clear.", new AcceptableValueRange<float>(0.5f, 5f)));
        LiftHoldSeconds = config.Bind(SectionCombat, "LiftHoldSeconds", 3f, new ConfigDescription("Seconds she holds a lifted worker at the top before letting them fall.", new AcceptableValueRange<float>(0.3f, 5f)));
        LiftReach = config.Bind(SectionCombat, "LiftReach", 2.5f, new ConfigDescription("Farthest distance in metres to a worker she can lift.", new AcceptableValueRange<float>(1f, 5f)));
        LiftAttachBehind = config.Bind(SectionCombat, "LiftAttachBehind", 0.45f, new ConfigDescription("How far in metres behind the lifted worker's chest she holds them, from her pelvis.", new AcceptableValueRange<float>(0.1f, 1.5f)));
        LiftAttachSide = config.Bind(SectionCombat, "LiftAttachSide", 0f, new ConfigDescription("Sideways shift in metres of her hold; positive is to the worker's right.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
        LiftAttachPelvisBelowChest = config.Bind(SectionCombat, "LiftAttachPelvisBelowChest", 0.2f, new ConfigDescription("How far in metres her pelvis sits below the lifted worker's chest while she holds them.", new AcceptableValueRange<float>(-0.5f, 1f)));
        LungeEnabled = config.Bind(SectionCombat, "LungeEnabled", true, "She can materialize 2.5 m in front of a worker at eye height, sweep through them and dissolve. A haunting beat the director picks, so it needs Abilities.WallPhasingEnabled.");
        // Clamped to 1 to 600. Per the description an interrupted lunge waits only half, so the
        // default 20 s becomes 10 s after an interruption.
        LungeCooldownSeconds = config.Bind(SectionCombat, "LungeCooldownSeconds", 20f, new ConfigDescription("Seconds between lunges (half after an interrupted lunge).", new AcceptableValueRange<float>(1f, 600f)));
        LungeMinRange = config.Bind(SectionCombat, "LungeMinRange", 5f, new ConfigDescription("Closest distance to the worker a lunge starts from.", new AcceptableValueRange<float>(2f, 15f)));
        LungeMaxRange = config.Bind(SectionCombat, "LungeMaxRange", 12f, new ConfigDescription("Farthest distance to the worker a lunge starts from.", new AcceptableValueRange<float>(3f, 16f)));
        // At the default 14 m/s and an approach described as lasting 0.3 to 0.9 s, the hidden
        // approach covers about 4.2 to 12.6 m.
        LungeSpeed = config.Bind(SectionCombat, "LungeSpeed", 14f, new ConfigDescription("Speed in m/s of her hidden approach to the start of the lunge line (the approach lasts 0.3-0.9 s).", new AcceptableValueRange<float>(4f, 40f)));
        // The name says lunge, but the description ties this delay to a missed possession dive and
        // says lunges do not use it.
        LungeReappearDelay = config.Bind(SectionCombat, "LungeReappearDelay", 1.2f, new ConfigDescription("Seconds the possession dive stays hidden after a missed dive (on top of 0.3 s) before she reappears 4-7 m from the worker. Lunges do not use it.", new AcceptableValueRange<float>(0.3f, 5f)));
        // With the defaults of 10 damage and 3 swipes, a worker who stays in the path for the
        // whole pass takes up to 30. A damage of 0 is described as making the lunge never hurt.
        LungeSweepDamage = config.Bind(SectionCombat, "LungeSweepDamage", 10, new ConfigDescription("Damage of each lunge swipe that connects. Every lunge swipes the same number of times; a worker who stays in her path takes all of them (0 = the lunge never hurts).", new AcceptableValueRange<int>(0, 50)));
        LungeSwipeCount = config.Bind(SectionCombat, "LungeSwipeCount", 3, new ConfigDescription("Swipes in every lunge pass, spread evenly over its pass; each can land once.", new AcceptableValueRange<int>(1, 5)));
        WallPhasingEnabled = config.Bind(SectionAbilities, "WallPhasingEnabled", true, "Allow paced ghost combat and independent wall traversal while exploring.");
        // The range starts at 0, but the description keeps a floor of 3 s on the varied spacing.
        // With the default 5, the 0.75 to 1.2 factor gives 3.75 to 6 s. A setting of 2 would give
        // 1.5 to 2.4 s, which the floor raises to 3.
        PhaseCooldown = config.Bind(SectionAbilities, "PhaseCooldown", 5f, new ConfigDescription("Base spacing after a completed wall action before the next one (varied by 0.75-1.2x, at least 3 seconds), and the cooldown between escape crossings while fleeing. Ghost combat uses the Haunt section.", new AcceptableValueRange<float>(0f, 60f)));
        // Bound under Combat, although it sits among Abilities entries. Its section string, not
        // its place in the code, decides which heading it appears under in the file.
        ManifestPressureSeconds = config.Bind(SectionCombat, "ManifestPressureSeconds", 3f, new ConfigDescription("Useful visible movement time between ghost actions; a blocked route ends early.", new AcceptableValueRange<float>(2f, 6f)));
        // An integer streak count clamped to 0 to 10. Per the description, 0 disables the
        // preference for a visible exit, and a seen emergence resets the streak.
        RevealAfterUnseen = config.Bind(SectionAbilities, "RevealAfterUnseen", 2, new ConfigDescription("Host-only: after this many emergences go unseen by the target for 3 seconds, prefer a visible side or front exit 5-8 m away with a clear line of sight. A seen emergence resets the streak; 0 disables this preference. If no reveal candidate is safe, use the normal exit choice.", new AcceptableValueRange<int>(0, 10)));
        // These three go through BindGhostWeight and are relative, so only their ratios matter.
        // With the defaults 50, 25 and 25, and all three surfaces usable, a concealment leaves by
        // a wall half the time and by the floor or the ceiling a quarter of the time each.
        ConcealWallWeight = BindGhostWeight(config, "ConcealWallWeight", 50f, "Surface Passenger uses to leave and to re-enter the room during a concealment: walls.");
        ConcealFloorWeight = BindGhostWeight(config, "ConcealFloorWeight", 25f, "Surface Passenger uses to leave and to re-enter the room during a concealment: the floor (sinks in, rises 2-8 m from the worker).");
        ConcealCeilingWeight = BindGhostWeight(config, "ConcealCeilingWeight", 25f, "Surface Passenger uses to leave and to re-enter the room during a concealment: the ceiling (rises in, drops 2-8 m from the worker; ceilings 2.6-6 m high).");
        // GhostFloorWeight and GhostTraversalWeight are bound directly rather than through
        // BindGhostWeight. They get the same Combat section and 0 to 100 range, but not the
        // appended sentence about relative weight.
        GhostFloorWeight = config.Bind(SectionCombat, "GhostFloorWeight", 30f, new ConfigDescription("Weight for a concealment that needs no wall: Passenger sinks into the floor where she stands and reappears from the floor or ceiling 2-8 m from the worker.", new AcceptableValueRange<float>(0f, 100f)));
        GhostTraversalWeight = config.Bind(SectionCombat, "GhostTraversalWeight", 40f, new ConfigDescription("Relative preference for a useful continuous wall crossing.", new AcceptableValueRange<float>(0f, 100f)));
        WallPassSpeed = BindSpeed(config, "WallPassSpeed", 8f, "Movement speed during a committed pass between walls.");
        WallPassWeight = BindGhostWeight(config, "WallPassWeight", 35f, "Visible passes between two walls.");
        PursuitBreachWeight = BindGhostWeight(config, "PursuitBreachWeight", 12f, "Direct wall crossings toward a nearby target.");
        WallLurkWeight = BindGhostWeight(config, "WallLurkWeight", 8f, "Longer hidden returns, occasionally from behind.");
        // Host-only switch. Its description places the crossing at 8 to 10 m ahead, which matches
        // the default distance pair bound next.
        HallwayCrossEnabled = config.Bind(SectionCombat, "HallwayCrossEnabled", true, "Host-only: allow the hallway drive-by. When the target looks down a corridor, Passenger comes out of one side wall 8-10 m ahead and crosses straight into the opposite wall without stopping, turning or attacking, then stays hidden. It is one of the director's reveal beats, offered only when the corridor qualifies and the target's drive-by cooldown is ready.");
        // Both distances share the 4 to 20 range and are clamped separately. The description says
        // a maximum below the minimum is treated as the minimum rather than swapped.
        HallwayCrossMinDistance = config.Bind(SectionCombat, "HallwayCrossMinDistance", 8f, new ConfigDescription("Nearest distance in front of the target at which a hallway drive-by crosses. A max below the min is treated as the min.", new AcceptableValueRange<float>(4f, 20f)));
        HallwayCrossMaxDistance = config.Bind(SectionCombat, "HallwayCrossMaxDistance", 10f, new ConfigDescription("Farthest distance in front of the target at which a hallway drive-by crosses.", new AcceptableValueRange<float>(4f, 20f)));
        HallwayCrossMaxSideDistance = config.Bind(SectionCombat, "HallwayCrossMaxSideDistance", 2f, new ConfigDescription("Widest a corridor may be for a hallway drive-by: each side wall must be within this distance of the crossing point, facing the other.", new AcceptableValueRange<float>(1f, 3f)));
        HallwayCrossSpeed = config.Bind(SectionCombat, "HallwayCrossSpeed", 8f, new ConfigDescription("Speed of the hallway drive-by from one side wall to the other, in metres per second.", new AcceptableValueRange<float>(4f, 14f)));
        // With the defaults, the wait before the same worker sees another drive-by is rolled
        // between 60 and 90 s. Both ends may be 0, and by the stated rule that leaves no wait.
        HallwayCrossCooldownMin = config.Bind(SectionCombat, "HallwayCrossCooldownMin", 60f, new ConfigDescription("Shortest wait before the same worker sees another hallway drive-by, picked at random between Min and Max. A Max below Min is treated as Min.", new AcceptableValueRange<float>(0f, 600f)));
        HallwayCrossCooldownMax = config.Bind(SectionCombat, "HallwayCrossCooldownMax", 90f, new ConfigDescription("Longest wait before the same worker sees another hallway drive-by.", new AcceptableValueRange<float>(0f, 600f)));
        PossessionEnabled = config.Bind(SectionAbilities, "PossessionEnabled", true, "Allow Passenger to possess eligible workers.");
        // The base length, clamped to 1 to 120 s, with a default of 21.3.
        PossessionDurationSeconds = config.Bind(SectionAbilities, "PossessionDurationSeconds", 21.3f, new ConfigDescription("Base possession duration in seconds.", new AcceptableValueRange<float>(1f, 120f)));
        // Zero is allowed, so the same worker could be possessed again at once.
        // MaxPerWorkerPerRound, whose lowest value is 1, still limits how often that happens in a
        // round.
        PossessionCooldownPerPlayerSeconds = config.Bind(SectionAbilities, "PossessionCooldownPerPlayerSeconds", 90f, new ConfigDescription("Seconds before the same worker can be possessed again.", new AcceptableValueRange<float>(0f, 600f)));
        PossessedFriendlyFire = config.Bind(SectionAbilities, "PossessedFriendlyFire", true, "Allow a possessed worker to attack teammates.");
        PossessedAttacksEnabled = config.Bind(SectionAbilities, "PossessedAttacksEnabled", true, "Allow Passenger to force possessed workers to perform claw attacks.");
        PossessedAttackCooldownSeconds = config.Bind(SectionAbilities, "PossessedAttackCooldownSeconds", 1.6f, new ConfigDescription("Seconds between forced attacks by a possessed worker.", new AcceptableValueRange<float>(0.1f, 30f)));
        PossessedAttackDamage = config.Bind(SectionAbilities, "PossessedAttackDamage", 10, new ConfigDescription("Damage dealt when a possessed worker hits a teammate.", new AcceptableValueRange<int>(0, 100)));
        // Called here so the Possession heading's entries are created while the binding scope is
        // open and before BindVoice runs. Their properties stay null until this line has run.
        BindPossession(config);
        PhaseVfxEnabled = config.Bind(SectionPresentation, "PhaseVfxEnabled", true, "Show brief monochrome disturbances on entry/exit walls and body breakup during transit; clear both on emergence.");
        PossessionLoopVolume = config.Bind(SectionPresentation, "PossessionLoopVolume", 0.7f, new ConfigDescription("Volume of the local possession loop.", new AcceptableValueRange<float>(0f, 1f)));
        PossessedVoiceFilterEnabled = config.Bind(SectionPresentation, "PossessedVoiceFilterEnabled", true, "Apply Passenger's authored voice effect to a possessed worker.");
        // Clamped to 1.6 to 3.3; the default 2.3 is about 1 m below the authored 3.29. The host's
        // value is taken when she spawns, so a client's own setting does not change what that
        // client sees.
        FaceHeight = config.Bind(SectionPresentation, "FaceHeight", 2.3f, new ConfigDescription("Height of Passenger's face above the floor while she floats, in metres. Below her authored 3.29 m her whole body floats lower so workers meet her face nearer eye level; her arm swings and floor and ceiling emergences keep their authored height, she drops to it when she dies, and low ceilings lower her further on each machine (never below a 1.6 m jaw). It also places her face for the emergence check that spaces the doorway face per worker (ScreamRange, ScreamConeDegrees). Host-only: every player sees her at the host's value, taken when she spawns.", new AcceptableValueRange<float>(1.6f, 3.3f)));
        // The 15 s spacing of the doorway face is fixed in the description; only the window after
        // emergence is configurable here.
        ScreamWindowSeconds = config.Bind(SectionPresentation, "ScreamWindowSeconds", 3f, new ConfigDescription("Seconds after Passenger has fully emerged from a wall, floor or ceiling during which a worker who looks at her face counts as having met it. The emergence is silent (W10-S1); a worker who met her face is then spared another doorway face for 15 seconds. Host-only.", new AcceptableValueRange<float>(0.5f, 10f)));
        ScreamRange = config.Bind(SectionPresentation, "ScreamRange", 12f, new ConfigDescription("Greatest distance from a worker's eyes to Passenger's face at which looking at her as she emerges counts as meeting her face, which spaces the doorway face per worker (she makes no sound). Host-only.", new AcceptableValueRange<float>(2f, 20f)));
        ScreamConeDegrees = config.Bind(SectionPresentation, "ScreamConeDegrees", 60f, new ConfigDescription("Full width, in degrees, of the cone around a worker's view direction that Passenger's face must be inside as she emerges for the worker to count as meeting her face, which spaces the doorway face per worker (she makes no sound). Host-only.", new AcceptableValueRange<float>(10f, 120f)));
        // Described as acting on two levels. The host's value zeroes the weights of both light
        // haunts, and each player's own value decides whether that player sees them, so a client
        // can turn the effect off only for themselves.
        LightFlickerEnabled = config.Bind(SectionPresentation, "LightFlickerEnabled", true, "Allows the light flicker and lights-out haunts in the director's ambient haunt table while she is hidden; off sets the weights of both to 0 (LightFlickerWeight, LightsOutWeight). Each player's own value also decides whether that player sees them.");
        LightFlickerCooldownSeconds = config.Bind(SectionPresentation, "LightFlickerCooldownSeconds", 8f, new ConfigDescription("Shortest time between two light haunts from the same hidden Passenger. The light flicker and lights-out haunts share this one cooldown. Each player's own value decides what that player sees.", new AcceptableValueRange<float>(2f, 60f)));
        // Host-only switch. When it is off, DoorCloseWeight is treated as 0, so this one switch
        // and that weight both gate the door haunt.
        DoorSlamEnabled = config.Bind(SectionPresentation, "DoorSlamEnabled", true, "Host-only: allows the door-closing haunt in the director's ambient haunt table while she is hidden; off sets its weight to 0 (DoorCloseWeight). When the haunt is rolled, she slams the open, unlocked door nearest the haunted worker (within 15 m of that worker) shut, opens and slams it again a couple of times with the game's own door sounds, and normally leaves it shut. Chance-gated doors are never used. Only starts with a worker within 20 m of the door and none within 1 m. Clearance, door use and concealment are rechecked before every close and reopen; a worker approaching within 1 m during an open interval stops the sequence and leaves the door open. Spaced by DoorSlamCooldownSeconds.");
        DoorSlamCooldownSeconds = config.Bind(SectionPresentation, "DoorSlamCooldownSeconds", 45f, new ConfigDescription("Host-only: shortest time between two door slams by the same Passenger.", new AcceptableValueRange<float>(10f, 600f)));
        // Binds the Voice heading here, while the scope is open. Its properties stay null until
        // this line has run.
        BindVoice(config);
        // The floor and the ceiling are each clamped to 0 to 1 on their own. Per the description,
        // a floor above the ceiling is swapped with it, so saving 0.3 and 0.2 acts like 0.2 and
        // 0.3. With the defaults, the director keeps her visible between 10 and 20 percent of the
        // encounter.
        VisibleFloorFraction = config.Bind(SectionHaunt, "VisibleFloorFraction", 0.1f, new ConfigDescription("From the second escalation phase on, the director keeps her visible at least this share of the encounter (the sounds-only first phase does not count). Below it, once 30 s have been measured, the current hidden window may end after HiddenWindowFloorCutSeconds and a reveal comes next, preferring the Watcher. A floor above VisibleCeilingFraction is swapped with it. Default 0.10 (S1 #509; was 0.25).", new AcceptableValueRange<float>(0f, 1f)));
        VisibleCeilingFraction = config.Bind(SectionHaunt, "VisibleCeilingFraction", 0.2f, new ConfigDescription("From the second escalation phase on, no new reveal starts while the share of the encounter during which a worker sees her is above this; she stays hidden until it falls back. Contact and possession attempts, and the encounter's one first glimpse, are not held back. Default 0.20 (S1 #509; was 0.35).", new AcceptableValueRange<float>(0f, 1f)));
        RevealMaxSeconds = config.Bind(SectionHaunt, "RevealMaxSeconds", 4f, new ConfigDescription("The longest she shows her body in one ordinary reveal, in seconds: each reveal rolls its length between RevealMinSeconds and this, never shorter than the beat itself takes. The Watcher's stare uses StareMinSeconds/StareMaxSeconds instead; a possession dive can last longer.", new AcceptableValueRange<float>(1f, 10f)));
        // Both reveal bounds are clamped to their own ranges, which overlap from 1 to 10. A
        // minimum above the maximum is treated as the maximum rather than swapped.
        RevealMinSeconds = config.Bind(SectionHaunt, "RevealMinSeconds", 1.5f, new ConfigDescription("The shortest she shows her body in one ordinary reveal, in seconds; a beat that takes longer gets its own length. A Min above RevealMaxSeconds is treated as RevealMaxSeconds.", new AcceptableValueRange<float>(0.5f, 10f)));
        // Stare bounds share the 2 to 60 range. With the defaults, each Watcher stare rolls
        // between 10 and 30 s, and a reversed pair is described as swapped.
        StareMinSeconds = config.Bind(SectionHaunt, "StareMinSeconds", 10f, new ConfigDescription("The shortest the Watcher stands staring from down a corridor, in seconds, rolled between Min and Max for each stare. Min and Max given the wrong way round are swapped. Default 10 (W9-P1; was 8).", new AcceptableValueRange<float>(2f, 60f)));
        StareMaxSeconds = config.Bind(SectionHaunt, "StareMaxSeconds", 30f, new ConfigDescription("The longest the Watcher stands staring from down a corridor, in seconds. Default 30 (W9-P1; was 20).", new AcceptableValueRange<float>(2f, 60f)));
        StareVanishOnLookAwayChance = config.Bind(SectionHaunt, "StareVanishOnLookAwayChance", 0.5f, new ConfigDescription("The chance that a staring Watcher vanishes when the worker she stares at looks away from her.", new AcceptableValueRange<float>(0f, 1f)));
        TranslucentRevealChance = config.Bind(SectionHaunt, "TranslucentRevealChance", 0.25f, new ConfigDescription("The chance, rolled by the host for each Watcher or Emergence reveal, that she shows see-through instead of solid; every player sees the same. 0 keeps every reveal solid.", new AcceptableValueRange<float>(0f, 1f)));
        // The defaults are a minimum of 15, a maximum of 45 and a HiddenWindowFloorCutSeconds of
        // 15. While she is below the visible floor, a window rolled at 40 s may therefore end
        // after 15 s.
        HiddenWindowMinSeconds = config.Bind(SectionHaunt, "HiddenWindowMinSeconds", 15f, new ConfigDescription("The shortest time she stays hidden between two beats, in seconds; she is concealed by default and surfaces only for a beat. Each window is picked at random between Min and Max; while her visible share is below VisibleFloorFraction it may end after HiddenWindowFloorCutSeconds. Min and Max given the wrong way round are swapped. Default 15 (S1 #509; was 30).", new AcceptableValueRange<float>(2f, 300f)));
        HiddenWindowMaxSeconds = config.Bind(SectionHaunt, "HiddenWindowMaxSeconds", 45f, new ConfigDescription("The longest time she stays hidden between two beats, in seconds. Default 45 (S1 #509; was 120).", new AcceptableValueRange<float>(2f, 300f)));
        AmbientIntervalMinSeconds = config.Bind(SectionHaunt, "AmbientIntervalMinSeconds", 15f, new ConfigDescription("The shortest wait, in seconds, between two haunts while she is hidden, in every escalation phase, picked at random between Min and Max. Reversed bounds are swapped. Default 15 (W9-P1; was 10).", new AcceptableValueRange<float>(5f, 120f)));
        AmbientIntervalMaxSeconds = config.Bind(SectionHaunt, "AmbientIntervalMaxSeconds", 45f, new ConfigDescription("The longest wait, in seconds, between two haunts while she is hidden. Default 45 (W9-P1; was 30).", new AcceptableValueRange<float>(5f, 120f)));
        // Phases A, B and C each roll between their own minimum and maximum, and a fourth phase
        // follows that never ends. With the defaults, the first three together last 105 to 180 s
        // of time holding a target before possession attempts open.
        PhaseAMinSeconds = config.Bind(SectionHaunt, "PhaseAMinSeconds", 35f, new ConfigDescription("The shortest length, in seconds, of an encounter's first escalation phase, which only haunts but for one first glimpse of her 20-30 s after the encounter opens. Each encounter rolls each phase's length between its Min and Max; only time she holds a target counts. Min and Max given the wrong way round are swapped. Default 35 (S1 #509; was 60).", new AcceptableValueRange<float>(5f, 600f)));
        PhaseAMaxSeconds = config.Bind(SectionHaunt, "PhaseAMaxSeconds", 60f, new ConfigDescription("The longest length, in seconds, of the first escalation phase (haunts only). Default 60 (S1 #509; was 120).", new AcceptableValueRange<float>(5f, 600f)));
        PhaseBMinSeconds = config.Bind(SectionHaunt, "PhaseBMinSeconds", 35f, new ConfigDescription("The shortest length, in seconds, of the second escalation phase, which adds short reveals. Default 35 (S1 #509; was 60).", new AcceptableValueRange<float>(5f, 600f)));
        PhaseBMaxSeconds = config.Bind(SectionHaunt, "PhaseBMaxSeconds", 60f, new ConfigDescription("The longest length, in seconds, of the second escalation phase (short reveals). Default 60 (S1 #509; was 120).", new AcceptableValueRange<float>(5f, 600f)));
        PhaseCMinSeconds = config.Bind(SectionHaunt, "PhaseCMinSeconds", 35f, new ConfigDescription("The shortest length, in seconds, of the third escalation phase, which adds contact (a lunge, a thrown item or a lift). The fourth phase, which adds possession attempts, follows it and stays open. Default 35 (S1 #509; was 60).", new AcceptableValueRange<float>(5f, 600f)));
        PhaseCMaxSeconds = config.Bind(SectionHaunt, "PhaseCMaxSeconds", 60f, new ConfigDescription("The longest length, in seconds, of the third escalation phase (contact). Default 60 (S1 #509; was 120).", new AcceptableValueRange<float>(5f, 600f)));
        // Clamped to 10 to 1800 s. With the default of 180, three minutes without a target drop
        // the encounter one phase, once per loss.
        PhaseDropAfterSeconds = config.Bind(SectionHaunt, "PhaseDropAfterSeconds", 180f, new ConfigDescription("When she has no target for longer than this, in seconds, the encounter drops back one escalation phase, to that phase's start (the first phase starts over). Once per loss.", new AcceptableValueRange<float>(10f, 1800f)));
        HiddenWindowFloorCutSeconds = config.Bind(SectionHaunt, "HiddenWindowFloorCutSeconds", 15f, new ConfigDescription("While her visible share is below VisibleFloorFraction, a hidden window may end once it has run this many seconds instead of its rolled length.", new AcceptableValueRange<float>(2f, 300f)));
        // The reveal interval is measured from the end of one reveal to the start of the next.
        // With the defaults it is rolled between 20 and 45 s.
        RevealIntervalMinSeconds = config.Bind(SectionHaunt, "RevealIntervalMinSeconds", 20f, new ConfigDescription("From the second escalation phase on, the shortest wait, in seconds, from the end of one reveal to the next, rolled between Min and Max. Min and Max given the wrong way round are swapped. Default 20 (S1 #509; was 30).", new AcceptableValueRange<float>(5f, 600f)));
        RevealIntervalMaxSeconds = config.Bind(SectionHaunt, "RevealIntervalMaxSeconds", 45f, new ConfigDescription("From the second escalation phase on, the longest wait, in seconds, from the end of one reveal to the next. Default 45 (S1 #509; was 90).", new AcceptableValueRange<float>(5f, 600f)));
        ContactIntervalMinSeconds = config.Bind(SectionHaunt, "ContactIntervalMinSeconds", 30f, new ConfigDescription("From the third escalation phase on, the shortest wait, in seconds, from the end of one contact (a lunge, a thrown item or a lift) to the next, rolled between Min and Max. Each contact's own round cap and cooldown still apply. Default 30 (S1 #509; was 45).", new AcceptableValueRange<float>(5f, 600f)));
        ContactIntervalMaxSeconds = config.Bind(SectionHaunt, "ContactIntervalMaxSeconds", 60f, new ConfigDescription("From the third escalation phase on, the longest wait, in seconds, from the end of one contact to the next. Default 60 (S1 #509; was 120).", new AcceptableValueRange<float>(5f, 600f)));
        // The possession interval rolls between 20 and 40 s by default. Per the description, the
        // first attempt of an encounter also waits for a lunge unless lunges or wall phasing are
        // off.
        PossessionIntervalMinSeconds = config.Bind(SectionHaunt, "PossessionIntervalMinSeconds", 20f, new ConfigDescription("In the fourth escalation phase, the shortest wait, in seconds, between two possession attempts, rolled between Min and Max. The dive still needs line of sight, its range and a teammate nearby, and keeps its round cap; an encounter's first attempt also waits until she has lunged once (three lunges in a row that cannot start or end before they fly lift that; with Combat.LungeEnabled or Abilities.WallPhasingEnabled off it does not wait).", new AcceptableValueRange<float>(5f, 600f)));
        PossessionIntervalMaxSeconds = config.Bind(SectionHaunt, "PossessionIntervalMaxSeconds", 40f, new ConfigDescription("In the fourth escalation phase, the longest wait, in seconds, between two possession attempts.", new AcceptableValueRange<float>(5f, 600f)));
        // Ambient haunt weights are relative. The defaults 20, 10, 5, 10, 10 and 65 sum to 120, so
        // when all six are available a ghost sound is picked about 54 percent of the time and
        // lights-out about 4 percent.
        LightFlickerWeight = BindHauntWeight(config, "LightFlickerWeight", 20f, "How often the lights near a worker flicker while she is hidden. 0 disables this haunt; LightFlickerEnabled off disables it too.");
        DoorCloseWeight = BindHauntWeight(config, "DoorCloseWeight", 10f, "How often a nearby open door swings shut while she is hidden. 0 disables this haunt; DoorSlamEnabled off disables it too.");
        LightsOutWeight = BindHauntWeight(config, "LightsOutWeight", 5f, "How often the lights near a worker go out for two seconds while she is hidden. 0 disables this haunt; LightFlickerEnabled off disables it too.");
        ItemNudgeWeight = BindHauntWeight(config, "ItemNudgeWeight", 10f, "How often an item lying near a worker is nudged while she is hidden. 0 disables this haunt.");
        PulseWeight = BindHauntWeight(config, "PulseWeight", 10f, "How often a worker's flashlight flickers briefly while she is hidden. 0 disables this haunt.");
        GhostHauntWeight = BindHauntWeight(config, "GhostHauntWeight", 65f, "How often a worker hears a ghost sound from where she hides while she is hidden. 0 disables this haunt.");
        // The clutter intervals listed in the description are fixed text; this entry only switches
        // the noise on or off.
        ClutterEnabled = config.Bind(SectionHaunt, "ClutterEnabled", true, "Host-only: while she is hidden, a clutter noise (falling junk, glass, a distant tone) plays at a floor point 3-10 m from the worker she haunts that no one can see: every 24-50 s in the first escalation phase, 20-40 s in the second and 16-32 s in the third and fourth.");
        // The two dissolve bounds share the 1 to 20 range. A maximum set below the minimum is
        // described as swapped, so saving 3 and 2 acts like 2 and 3.
        WatcherStareDissolveMinSeconds = config.Bind(SectionReveal, "WatcherStareDissolveMinSeconds", 2f, new ConfigDescription("Host-only: the shortest continuous eye contact that makes a Watcher dissolve. Each stand rolls between this and WatcherStareDissolveMaxSeconds; a look-away longer than 0.4 s restarts the count.", new AcceptableValueRange<float>(1f, 20f)));
        WatcherStareDissolveMaxSeconds = config.Bind(SectionReveal, "WatcherStareDissolveMaxSeconds", 3f, new ConfigDescription("Host-only: the longest continuous eye contact a Watcher stand allows before she dissolves. If it is set below WatcherStareDissolveMinSeconds, the two are swapped.", new AcceptableValueRange<float>(1f, 20f)));
        // The range of 1 to 3 m keeps the described promise that every stand begins outside the
        // dissolve radius. Over-the-shoulder stands start at 3.5 m and the Watcher at 4 m, so an
        // upper bound above 3.5 would no longer hold that.
        WatcherProximityDissolveMeters = config.Bind(SectionReveal, "WatcherProximityDissolveMeters", 3f, new ConfigDescription("Host-only: a worker this close (horizontal metres) makes a Watcher, or the over-the-shoulder stand, dissolve at once. At most 3 m, so every stand (over the shoulder from 3.5 m, the Watcher from 4 m) starts outside it.", new AcceptableValueRange<float>(1f, 3f)));

        // Diagnostics entries sit at the end of the scope and have no effect on gameplay values.
        DebugLogs = config.Bind(SectionDiagnostics, "DebugLogs", false, "Write verbose Passenger AI state logs.");
        PhaseDiagnostics = config.Bind(SectionDiagnostics, "PhaseDiagnostics", false, "Write periodic wall-phase planning diagnostics. Off by default; an existing config keeps its value.");
        PhaseDiagnosticsSeconds = config.Bind(SectionDiagnostics, "PhaseDiagnosticsSeconds", 20f, new ConfigDescription("Seconds between phase diagnostic summaries.", new AcceptableValueRange<float>(2f, 300f)));
        PossessionDiagnostics = config.Bind(SectionDiagnostics, "PossessionDiagnostics", false, "Write possession eligibility and lifecycle diagnostics. Off by default; an existing config keeps its value.");
        // A local diagnostic switch. Per its description, it permits possession with no other
        // living teammate, which the possession interval otherwise requires as a nearby teammate.
        PossessionDebugAllowSolo = config.Bind(SectionDiagnostics, "PossessionDebugAllowSolo", false, "Permit possession with no other living teammate for local diagnostics.");
        }
    }

    /// <summary>
    /// Binds a weight under Combat, clamped to 0 to 100, and appends a fixed sentence to the
    /// caller's text. For WallPassWeight the saved description reads "Visible passes between two
    /// walls. Relative selection weight among legal actions; 0 disables this pattern." The appended
    /// text starts with a space, so callers end their text with a full stop.
    /// </summary>
    private static ConfigEntry<float> BindGhostWeight(ConfigFile config, string key, float value, string description)
    {
        return config.Bind(SectionCombat, key, value, new ConfigDescription(description + " Relative selection weight among legal actions; 0 disables this pattern.", new AcceptableValueRange<float>(0f, 100f)));
    }

    /// <summary>
    /// Binds a haunt weight under Haunt, clamped to 0 to 100, with the caller's description
    /// unchanged. A saved 150 loads as 100 and a negative value loads as 0.
    /// </summary>
    private static ConfigEntry<float> BindHauntWeight(ConfigFile config, string key, float value, string description)
    {
        return config.Bind(SectionHaunt, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(0f, 100f)));
    }

    /// <summary>
    /// Binds a movement speed under Movement, clamped to 0.1 to 20, so no speed can be set to zero
    /// or below. A saved 25 loads as 20.
    /// </summary>
    private static ConfigEntry<float> BindSpeed(ConfigFile config, string key, float defaultValue, string description)
    {
        return config.Bind(SectionMovement, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(0.1f, 20f)));
    }
}
