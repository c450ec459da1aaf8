namespace BrataVex;

using BepInEx.Configuration;
using ObnoTec.Shared;

internal sealed class Type05Config
{
    private const string SectionGeneral = "General";
    private const string SectionSpawning = "Spawning";
    private const string SectionMovement = "Movement";
    private const string SectionSenses = "Senses";
    private const string SectionDamage = "Damage";
    private const string SectionHunt = "Hunt";
    private const string SectionPersonality = "Personality";
    private const string SectionCatch = "Catch";
    private const string SectionDirector = "Director";
    private const string SectionDoors = "Doors";
    private const string SectionHandover = "Handover";

    public ConfigEntry<bool> Enabled { get; }

    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> DormantBodiesLowRisk { get; }
    public ConfigEntry<int> DormantBodiesMediumRisk { get; }
    public ConfigEntry<int> DormantBodiesHighRisk { get; }
    /// <summary>Shortest wake delay, in minutes: never come online sooner than this.</summary>
    public ConfigEntry<float> WakeDelayMinMinutes { get; }
    /// <summary>Longest wake delay, in minutes: never come online later than this.</summary>
    public ConfigEntry<float> WakeDelayMaxMinutes { get; }

    /// <summary>
    /// Built fresh from the two entries on every read, so a changed setting takes effect at the
    /// next read; FromMinutes is given the raw values in min-then-max order, and the described swap
    /// of an inverted pair is left to it.
    /// </summary>
    public Type05WakeWindow WakeWindow =>
        Type05WakeWindow.FromMinutes(WakeDelayMinMinutes.Value, WakeDelayMaxMinutes.Value);

    public ConfigEntry<float> WalkSpeed { get; }

    /// <summary>Let the head follow the direction of travel while walking.</summary>
    public ConfigEntry<bool> HeadLook { get; }

    /// <summary>Vary the movement: the stumble choice, the lunge when a chase starts from a standstill,
    /// and the two chase gaits. Off: one of two stumbles at random, one chase gait and no lunge.</summary>
    public ConfigEntry<bool> MovementVariants { get; }

    public ConfigEntry<float> SightRange { get; }
    public ConfigEntry<bool> SightLight { get; }
    public ConfigEntry<float> LampRange { get; }
    public ConfigEntry<float> LampBeamWidth { get; }
    /// <summary>
    /// Gathers nine entries into one value, read at the moment of access; the argument order must
    /// match the Type05SensesSettings constructor, and several neighbouring entries share a type,
    /// so a swapped pair would still compile.
    /// </summary>
    public Type05SensesSettings Senses => new(
        SightRange.Value,
        SightLight.Value,
        LampRange.Value,
        LampBeamWidth.Value,
        HearingRange.Value,
        GunfireHearingRange.Value,
        VoiceHearingRange.Value,
        ExtraNoises.Value,
        SoundClues.Value);

    /// <summary>
    /// Brightness of the scan picture projected while it checks a player, in the original addon's
    /// brightness units.
    /// </summary>
    public ConfigEntry<float> HuntScanBrightness { get; }
    public ConfigEntry<float> HearingRange { get; }
    /// <summary>How far gunfire, explosions and shots that hit it are heard, in metres.</summary>
    public ConfigEntry<float> GunfireHearingRange { get; }
    /// <summary>How far a talking player is heard, in metres; 0 turns voice off.</summary>
    public ConfigEntry<float> VoiceHearingRange { get; }
    /// <summary>Also hear doors being used and flashlights being clicked.</summary>
    public ConfigEntry<bool> ExtraNoises { get; }

    /// <summary>
    /// Heard noises give a location: a heard noise sends it to a place off by a distance error that
    /// grows with how far off the noise was heard, rather than straight to where the noise was made.
    /// Off: it always heads straight for the noise's source.
    /// </summary>
    public ConfigEntry<bool> SoundClues { get; }
    public ConfigEntry<float> ReactorHealth { get; }
    public ConfigEntry<float> PlateHealth { get; }
    public ConfigEntry<float> Armour { get; }
    /// <summary>The plate drops to the floor as a loose part when it breaks.</summary>
    public ConfigEntry<bool> PlateDebris { get; }
    /// <summary>React to taking a hit: the flinch animation.</summary>
    public ConfigEntry<bool> HurtAnimations { get; }
    /// <summary>Leak sparks while shutting down or dying.</summary>
    public ConfigEntry<bool> ElectricalFault { get; }

    /// <summary>
    /// Seconds from the moment the reactor is spent until the robot reboots, its 7-second shutdown
    /// included.
    /// </summary>
    public ConfigEntry<float> RecoverySeconds { get; }

    /// <summary>With this on, the first time the reactor is spent the robot falls and dies for
    /// good, and the body stays.</summary>
    public ConfigEntry<bool> Destructible { get; }
    /// <summary>How long a dead body lies before it is removed, with Destructible on; 0 keeps it.</summary>
    public ConfigEntry<float> CorpseLifetimeSeconds { get; }
    public ConfigEntry<float> HuntSpeed { get; }
    public ConfigEntry<float> ChaseMomentumSeconds { get; }
    public ConfigEntry<float> SearchSeconds { get; }
    /// <summary>Scan a player it is unsure of, and project scan pictures during a search.</summary>
    public ConfigEntry<bool> Scan { get; }
    /// <summary>Follow the target with the head while hunting.</summary>
    public ConfigEntry<bool> PursuitLook { get; }
    public ConfigEntry<bool> Personality { get; }
    /// <summary>Stop to listen right after losing a player.</summary>
    public ConfigEntry<bool> PersonalityListening { get; }
    public ConfigEntry<float> PersonalityListenSeconds { get; }
    public ConfigEntry<int> ThrowDamage { get; }
    public ConfigEntry<int> SlapDamage { get; }
    public ConfigEntry<float> ThrowDistance { get; }
    public ConfigEntry<float> ThrowSpeed { get; }
    public ConfigEntry<float> ThrowLift { get; }
    public ConfigEntry<float> ThrowTurnSpeed { get; }
    /// <summary>
    /// Lift a caught player who is not under cover by the neck and punch them, as
    /// ExecutionHealthPercent, ExecutionAfterThrow and KillOnFirstGrab decide. Off: it only throws and slaps.
    /// </summary>
    public ConfigEntry<bool> FatalAttacks { get; }
    /// <summary>
    /// With FatalAttacks on, every catch of a player who is not under cover kills, the first one too.
    /// </summary>
    public ConfigEntry<bool> KillOnFirstGrab { get; }
    /// <summary>
    /// With FatalAttacks on, kill a caught player whose health is at or below this percentage of
    /// full health. 0: never health-selected.
    /// </summary>
    public ConfigEntry<int> ExecutionHealthPercent { get; }
    /// <summary>
    /// With FatalAttacks on, kill a player the robot has already thrown or slapped once before.
    /// </summary>
    public ConfigEntry<bool> ExecutionAfterThrow { get; }

    /// <summary>
    /// Fit the attack to the space: where a standing player would not fit in its hands, it picks the
    /// player up low instead. Off: it always uses the standing throw.
    /// </summary>
    public ConfigEntry<bool> ContextualAttacks { get; }

    /// <summary>
    /// Brightness of the scan picture projected while inspecting a place during a search, in the
    /// original addon's brightness units.
    /// </summary>
    public ConfigEntry<float> SearchScanBrightness { get; }

    /// <summary>
    /// During a search, sometimes stop at a place being checked, play an inspect animation and
    /// project a scan picture over it. Needs Scan; off, it only looks at those places without it.
    /// </summary>
    public ConfigEntry<bool> SearchLidar { get; }

    /// <summary>
    /// After it inspects the place where it lost a player, work through the likeliest places they
    /// went: the nearby rooms, hiding places, cover, and the direction the player was heading. Off: a
    /// few seconds there, then it goes back to work.
    /// </summary>
    public ConfigEntry<bool> SearchTactics { get; }

    /// <summary>
    /// When there is no likely place left to check, the nearby spots it has not reached for the
    /// longest first, in the direction the player went. Off: a nearby spot at random.
    /// </summary>
    public ConfigEntry<bool> SearchMemory { get; }

    /// <summary>
    /// Remember where players were seen or heard and which places were already checked or could not
    /// be reached, and search the fresh leads first. Off: places are ranked without that memory.
    /// </summary>
    public ConfigEntry<bool> InvestigationMemory { get; }

    /// <summary>
    /// Search ahead of where a player was running, try to cut them off on a shorter route, and
    /// sometimes stand at a junction watching the place it lost them. Off: none of these.
    /// </summary>
    public ConfigEntry<bool> PredictiveSearch { get; }

    /// <summary>
    /// Remember where players crouched or stood still and the kinds of hiding places they like, and
    /// check those and the cover near where it lost them. Off: they are forgotten.
    /// </summary>
    public ConfigEntry<bool> HidingMemory { get; }

    /// <summary>
    /// Learn which piece of cover each player tends to escape round, and check its sides first the
    /// next time that player is lost. Needs Personality and SearchTactics.
    /// </summary>
    public ConfigEntry<bool> PersonalityLearning { get; }

    /// <summary>
    /// A player who hurts it is remembered for five minutes: preferred over other players it sees,
    /// and chased a little faster for a few seconds after being spotted. Needs Personality and
    /// SearchTactics.
    /// </summary>
    public ConfigEntry<bool> PersonalityRecognition { get; }

    /// <summary>
    /// Once the reactor is below about half, the more damaged it is the angrier it gets: shorter
    /// listening, quicker noticing and a slightly faster chase. Needs Personality and SearchTactics.
    /// </summary>
    public ConfigEntry<bool> PersonalityDamage { get; }

    /// <summary>
    /// Go after a player hiding under cover nearby: come close and pull them out low, or, when it
    /// cannot get close, wait and watch. Off: such a player is hunted like any other.
    /// </summary>
    public ConfigEntry<bool> LowGrab { get; }

    /// <summary>
    /// How long LowGrab watches a covered player it cannot get close to before giving up and
    /// searching, in seconds.
    /// </summary>
    public ConfigEntry<float> LowGrabWatchSeconds { get; }

    /// <summary>
    /// A director that paces the robot: it is sent to search near players it has not met for a while,
    /// backs off from a player it has pressed hard, and goes back to places where it lost someone.
    /// Off: none of this.
    /// </summary>
    public ConfigEntry<bool> DirectorEnabled { get; }

    /// <summary>
    /// How hard the director presses, from 1 (gentle: wider, less often, longer rests) to 4
    /// (relentless: closer, more often, shorter rests). It adjusts DirectorIntervalSeconds and
    /// DirectorRadius.
    /// </summary>
    public ConfigEntry<int> DirectorStrength { get; }

    /// <summary>
    /// Seconds between the director's searches near a player, before DirectorStrength and the
    /// player's situation change it.
    /// </summary>
    public ConfigEntry<float> DirectorIntervalSeconds { get; }

    /// <summary>
    /// How far from a player, in metres, the director sends it to search, before DirectorStrength and
    /// the player's situation change it.
    /// </summary>
    public ConfigEntry<float> DirectorRadius { get; }

    /// <summary>
    /// The longest break, in seconds, the director gives after a long chase or catch before sending
    /// the robot searching again. Needs AdaptivePressure. 0: no break.
    /// </summary>
    public ConfigEntry<float> DirectorReliefSeconds { get; }

    /// <summary>
    /// The director adapts: it searches closer to players who keep escaping, picks players it has
    /// chased less, and gives a short break after a long chase; requires SearchTactics.
    /// Off: none of these.
    /// </summary>
    public ConfigEntry<bool> AdaptivePressure { get; }

    /// <summary>
    /// When a search runs out without finding anyone, the director brings it back to that place a
    /// minute or two later. Off: it never returns.
    /// </summary>
    public ConfigEntry<bool> ColdTrails { get; }

    /// <summary>
    /// Work on doors: weld players into one-exit rooms and cut locked or welded doors on its route.
    /// Off: no seals and no cutting.
    /// </summary>
    public ConfigEntry<bool> DoorInteraction { get; }
    /// <summary>
    /// A player it saw run into a one-exit room is welded in. Off: no new seal is started and one under
    /// way is stopped; a weld already finished stays, and doors are still cut.
    /// </summary>
    public ConfigEntry<bool> DoorSealing { get; }
    public ConfigEntry<float> DoorWorkSeconds { get; }
    public ConfigEntry<int> WeldIntegrity { get; }
    public ConfigEntry<float> DoorStrikeVolume { get; }

    public ConfigEntry<bool> Ambush { get; }
    public ConfigEntry<float> TakeoverDistance { get; }
    public ConfigEntry<float> TransferDelay { get; }
    public ConfigEntry<float> ProximityWake { get; }

    public Type05Config(ConfigFile config)
    {
        // The binding scope opened here stays live until the constructor returns, so every Bind
        // below runs inside it; moving a Bind out of this constructor takes it out of that scope.
        using var binding = ConfigPersistence.BeginBinding(config, Plugin.Log, "Type-05");

        // Every entry uses nameof for its key, so renaming a property renames the saved key, and a
        // value already saved under the old name is no longer read for it.
        Enabled = config.Bind(SectionGeneral, nameof(Enabled), true,
            "Enable the Type-05 encounter. Host-only: the host's value decides whether it spawns; every install still registers the " +
            "creature so clients stay in sync.");

        // A range of 0 to 5 with 0 meaning no natural spawns; the AcceptableValueRange clamps
        // values outside it.
        SpawnWeightMultiplier = config.Bind(SectionSpawning, nameof(SpawnWeightMultiplier), 1f, new ConfigDescription(
            "Multiplier applied to the Type-05's contextual moon/interior spawn policy. 0 disables natural spawns.",
            new AcceptableValueRange<float>(0f, 5f)));
        // Free text with no acceptable-value check at this point; the empty default means no
        // override, and any parsing of the listed forms happens where the value is read.
        MoonWeightOverrides = config.Bind(SectionSpawning, nameof(MoonWeightOverrides), string.Empty,
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable " +
            "a moon; unlisted moons keep authored defaults.");
        PowerLevel = config.Bind(SectionSpawning, nameof(PowerLevel), 3f, new ConfigDescription(
            "Indoor enemy power budget cost for each Type-05.",
            new AcceptableValueRange<float>(0.5f, 20f)));
        // The three risk tiers share the range 1 to 8, so at least one body always stands, and
        // that count includes the body that wakes: a value of 1 means no spare dormant bodies.
        DormantBodiesLowRisk = config.Bind(SectionSpawning, nameof(DormantBodiesLowRisk), 2, new ConfigDescription(
            "Number of dormant Type-05 bodies standing on moons of risk level D or C, counting the one that wakes.",
            new AcceptableValueRange<int>(1, 8)));
        // This middle tier is also the catch-all for any moon label outside D, C, B, A and S.
        DormantBodiesMediumRisk = config.Bind(SectionSpawning, nameof(DormantBodiesMediumRisk), 3, new ConfigDescription(
            "Number of dormant Type-05 bodies standing on moons of risk level B or A, and on any moon whose label is none of D, C, B, A or S, counting the one that wakes.",
            new AcceptableValueRange<int>(1, 8)));
        DormantBodiesHighRisk = config.Bind(SectionSpawning, nameof(DormantBodiesHighRisk), 4, new ConfigDescription(
            "Number of dormant Type-05 bodies standing on moons of risk level S and above (S, S+, S++), counting the one that wakes.",
            new AcceptableValueRange<int>(1, 8)));
        // Both wake bounds share 0 to 10 minutes but are clamped separately, so the minimum may
        // end up above the maximum; for example 6 and 3 is read as a window of 3 to 6 minutes.
        WakeDelayMinMinutes = config.Bind(SectionSpawning, nameof(WakeDelayMinMinutes), 2f, new ConfigDescription(
            "A dormant body never comes online sooner than a time picked at random between WakeDelayMinMinutes and " +
            "WakeDelayMaxMinutes, counted from the moment the ship has landed; a spawn roll before that waits until then. A " +
            "minimum above the maximum is read as the two swapped.",
            new AcceptableValueRange<float>(0f, 10f)));
        WakeDelayMaxMinutes = config.Bind(SectionSpawning, nameof(WakeDelayMaxMinutes), 4f, new ConfigDescription(
            "The latest end of the random wake delay, in minutes after the ship has landed. See WakeDelayMinMinutes.",
            new AcceptableValueRange<float>(0f, 10f)));

        WalkSpeed = config.Bind(SectionMovement, nameof(WalkSpeed), 2.5f, new ConfigDescription(
            "Walking speed in metres per second while it works.",
            new AcceptableValueRange<float>(1f, 6f)));
        HeadLook = config.Bind(SectionMovement, nameof(HeadLook), true,
            "The head looks along the path while it walks, leads its turns with a glance and, with PursuitLook, follows the " +
            "player it chases. Off: it does none of these. The look at a clue it investigates, at a player it scans or round " +
            "a search happens either way.");
        MovementVariants = config.Bind(SectionMovement, nameof(MovementVariants), true,
            "Varies its movement: hit on the chest plate while walking, it cycles through its three stumble animations; a chase from " +
            "a standstill starts with a lunge, and each chase alternates between its two chase gaits. Off: it picks one of two " +
            "stumbles at random, never lunges and keeps one chase gait.");

        // The default 25.4 m is 1000 inches, and the range 2.54 to 152.4 m is 100 to 6000 inches;
        // several other distance defaults and bounds here are likewise whole inch counts written
        // as metres.
        SightRange = config.Bind(SectionSenses, nameof(SightRange), 25.4f, new ConfigDescription(
            "How far it can see a fully lit player, in metres. In the dark it sees at most 8.89 m.",
            new AcceptableValueRange<float>(2.54f, 152.4f)));
        SightLight = config.Bind(SectionSenses, nameof(SightLight), true,
            "Light matters to its eyes: a player in the dark is seen only from close, a lit player from afar. Off: every player " +
            "counts as fully lit.");
        LampRange = config.Bind(SectionSenses, nameof(LampRange), 25.4f, new ConfigDescription(
            "How far its own lamp lights a player in front of it, in metres. A player in the beam is seen as if lit.",
            new AcceptableValueRange<float>(2.54f, 76.2f)));
        LampBeamWidth = config.Bind(SectionSenses, nameof(LampBeamWidth), 70f, new ConfigDescription(
            "How wide its lamp's beam is, in degrees.",
            new AcceptableValueRange<float>(25f, 100f)));
        HuntScanBrightness = config.Bind(SectionSenses, nameof(HuntScanBrightness), 2.5f, new ConfigDescription(
            "How bright the scan picture is that it projects while it checks a player, in the original addon's brightness units.",
            new AcceptableValueRange<float>(0.1f, 16f)));
        // With the default 20.32 m, a sprinting player is heard at 24.384 m, a walking one at
        // about 11.18 m and a crouching one at about 3.05 m.
        HearingRange = config.Bind(SectionSenses, nameof(HearingRange), 20.32f, new ConfigDescription(
            "How far it hears a loud noise, in metres. A sprinting player is heard at 1.2 times this, a walking player at 0.55 " +
            "times and a crouching player at 0.15 times.",
            new AcceptableValueRange<float>(2.54f, 152.4f)));
        GunfireHearingRange = config.Bind(SectionSenses, nameof(GunfireHearingRange), 114.3f, new ConfigDescription(
            "How far it hears gunshots, explosions and shots that hit it, in metres.",
            new AcceptableValueRange<float>(2.54f, 304.8f)));
        // The range starts at 0 because 0 turns voice off, unlike the other hearing ranges, which
        // start at 2.54 m.
        VoiceHearingRange = config.Bind(SectionSenses, nameof(VoiceHearingRange), 38.1f, new ConfigDescription(
            "How far it hears a talking player, in metres. 0 turns voice off.",
            new AcceptableValueRange<float>(0f, 101.6f)));
        ExtraNoises = config.Bind(SectionSenses, nameof(ExtraNoises), true,
            "It hears doors being used and flashlights being clicked, as well as footsteps, voices and gunfire.");
        SoundClues = config.Bind(SectionSenses, nameof(SoundClues), true,
            "A noise leads it to a place off by a distance error that grows with how far the noise is. Off: it goes straight to " +
            "where the noise was made.");

        // The lower bound of 0.1 keeps the reactor from starting at zero health; at the default 16
        // that is sixteen shovel hits to the chest once the plate is gone.
        ReactorHealth = config.Bind(SectionDamage, nameof(ReactorHealth), 16f, new ConfigDescription(
            "How much damage its reactor takes before it shuts down. A shovel hit does 1.",
            new AcceptableValueRange<float>(0.1f, 1000f)));
        // Example with the defaults: a 10-damage chest hit on a full 6-point plate breaks it and
        // passes the remaining 4 to the reactor; 0 here means no plate, so every chest hit reaches
        // the reactor in full.
        PlateHealth = config.Bind(SectionDamage, nameof(PlateHealth), 6f, new ConfigDescription(
            "How much damage its chest plate takes before it falls off. Chest hits wear the plate down first and only " +
            "the rest reaches the reactor; with the plate gone they reach it in full. 0: it has no plate.",
            new AcceptableValueRange<float>(0f, 1000f)));
        // A share from 0 to 1; at the default 0.08 a 10-damage hit away from the chest puts 0.8 on
        // the reactor.
        Armour = config.Bind(SectionDamage, nameof(Armour), 0.08f, new ConfigDescription(
            "The share of a hit's damage that reaches the reactor when the hit lands anywhere but the chest.",
            new AcceptableValueRange<float>(0f, 1f)));
        PlateDebris = config.Bind(SectionDamage, nameof(PlateDebris), true,
            "The chest plate drops to the floor as a loose part when it breaks. Off: it just vanishes.");
        HurtAnimations = config.Bind(SectionDamage, nameof(HurtAnimations), true,
            "It flinches when hit. Off: hits never make it flinch.");
        ElectricalFault = config.Bind(SectionDamage, nameof(ElectricalFault), true,
            "Sparks fly from its core while it shuts down or dies. Off: no sparks.");
        // The lower bound of 2 is below the 7-second shutdown, so values from 2 to 7 shorten it;
        // the default 8 leaves one second after the shutdown before the reboot.
        RecoverySeconds = config.Bind(SectionDamage, nameof(RecoverySeconds), 8f, new ConfigDescription(
            "Seconds from the moment its reactor runs out until it reboots, its 7-second shutdown included. " +
            "Below 7 the shutdown is cut short.",
            new AcceptableValueRange<float>(2f, 60f)));
        Destructible = config.Bind(SectionDamage, nameof(Destructible), false,
            "The first time its reactor runs out it falls and dies for good, and the body stays. Off: it shuts down and reboots " +
            "instead.");
        // Read only with Destructible on; 0 keeps the body for good.
        CorpseLifetimeSeconds = config.Bind(SectionDamage, nameof(CorpseLifetimeSeconds), 120f, new ConfigDescription(
            "With Destructible on, seconds the body lies after it dies before it is removed. 0 keeps it.",
            new AcceptableValueRange<float>(0f, 600f)));

        // At the default 2.5 m/s it chases at 2.75 m/s, and at 4.125 m/s while the player looks
        // away.
        HuntSpeed = config.Bind(SectionHunt, nameof(HuntSpeed), 2.5f, new ConfigDescription(
            "How fast it chases, in metres per second: it runs 1.1 times this after a player, and 1.5 times faster again while " +
            "that player looks away from it. Host-only.",
            new AcceptableValueRange<float>(0.254f, 12.7f)));
        ChaseMomentumSeconds = config.Bind(SectionHunt, nameof(ChaseMomentumSeconds), 0.8f, new ConfigDescription(
            "For this many seconds after it loses sight of a player it still follows where they really go; after that only the " +
            "trail they leave. Host-only.",
            new AcceptableValueRange<float>(0f, 2f)));
        SearchSeconds = config.Bind(SectionHunt, nameof(SearchSeconds), 35f, new ConfigDescription(
            "How long it searches after it loses a player or fails to recognise one, in seconds; every new clue starts the time " +
            "again. Host-only.",
            new AcceptableValueRange<float>(2f, 120f)));
        // Scan, SearchScanBrightness and SearchLidar are bound under the Senses section though
        // they sit among hunt settings here, and PursuitLook under Movement; the section string,
        // not the position in this constructor, decides where a key lives in the file, so moving
        // one changes its saved key.
        Scan = config.Bind(SectionSenses, nameof(Scan), true,
            "It stops to scan a player it is unsure of before it hunts them, and while it searches it projects its scan picture " +
            "as it inspects a place and may scan the places it checks. Off: it hunts them at once and searches without any scan " +
            "picture; the inspect animation where it lost the player still plays. Host-only.");
        PursuitLook = config.Bind(SectionMovement, nameof(PursuitLook), true,
            "While it chases, its head follows the player, or the trail ahead when it cannot see them; needs HeadLook on. Host-only.");
        Personality = config.Bind(SectionPersonality, nameof(Personality), true,
            "It shows personal habits, such as stopping to listen after it loses a player. Off: none of them. Host-only.");
        PersonalityListening = config.Bind(SectionPersonality, nameof(PersonalityListening), true,
            "After it loses a player it stands still and listens for a moment before it searches. Host-only.");
        PersonalityListenSeconds = config.Bind(SectionPersonality, nameof(PersonalityListenSeconds), 1.15f, new ConfigDescription(
            "How long it stands and listens after it loses a player, in seconds. Host-only.",
            new AcceptableValueRange<float>(0.3f, 2f)));

        // The catch settings from here on are read from the host and frozen at the start of a
        // catch, so a change during a catch applies only to the next one.
        ThrowDamage = config.Bind(SectionCatch, nameof(ThrowDamage), 35, new ConfigDescription(
            "How much health a thrown player loses when the throw hurts them, at the moment the robot's throw animation lands the hit. The host's value governs " +
            "and is frozen when a catch starts.",
            new AcceptableValueRange<int>(0, 100)));
        SlapDamage = config.Bind(SectionCatch, nameof(SlapDamage), 20, new ConfigDescription(
            "How much health a slapped player loses. The host's value governs and is frozen when a catch starts.",
            new AcceptableValueRange<int>(0, 100)));
        ThrowDistance = config.Bind(SectionCatch, nameof(ThrowDistance), 2.5f, new ConfigDescription(
            "How far it throws a player, in metres; a wall or a drop shortens the throw. The host's value governs and is frozen when a catch starts.",
            new AcceptableValueRange<float>(0.25f, 10f)));
        ThrowSpeed = config.Bind(SectionCatch, nameof(ThrowSpeed), 8.128f, new ConfigDescription(
            "The fastest sideways speed of a throw, in metres per second. The host's value governs and is frozen when a catch starts.",
            new AcceptableValueRange<float>(2.54f, 45.72f)));
        ThrowLift = config.Bind(SectionCatch, nameof(ThrowLift), 4.064f, new ConfigDescription(
            "How fast a thrown player is sent upwards, in metres per second; a low ceiling lowers it. The host's value governs and " +
            "is frozen when a catch starts.",
            new AcceptableValueRange<float>(1.27f, 12.7f)));
        ThrowTurnSpeed = config.Bind(SectionCatch, nameof(ThrowTurnSpeed), 210f, new ConfigDescription(
            "How fast it turns, in degrees per second, to face the way it will throw while it holds a player. The host's value " +
            "governs and is frozen when a catch starts.",
            new AcceptableValueRange<float>(60f, 360f)));
        ContextualAttacks = config.Bind(SectionCatch, nameof(ContextualAttacks), true,
            "It fits its attack to the space: where a standing player would not fit in its hands it picks the player up low " +
            "instead. Off: it always uses the standing throw. The host's value governs and is frozen when a catch starts.");
        SearchScanBrightness = config.Bind(SectionSenses, nameof(SearchScanBrightness), 4f, new ConfigDescription(
            "How bright the scan picture is that it projects while it inspects a place during a search, in the original addon's " +
            "brightness units. Host-only.",
            new AcceptableValueRange<float>(0.1f, 16f)));
        SearchLidar = config.Bind(SectionSenses, nameof(SearchLidar), true,
            "During a search it sometimes stops at a place it checks, plays an inspect animation and projects its scan picture " +
            "over it; needs Scan on. Off: it only stands and looks at those places. Host-only.");
        SearchTactics = config.Bind(SectionHunt, nameof(SearchTactics), true,
            "After it inspects the place where it lost a player, it works through the likeliest places they went: the rooms next " +
            "door, hiding places, cover and the way they were heading. Off: it waits there a few seconds and goes back to work. " +
            "Host-only.");
        SearchMemory = config.Bind(SectionHunt, nameof(SearchMemory), true,
            "When it has no likely place left to check it walks on to the nearby spots it has not been to for the longest, in the " +
            "direction the player went. Off: it picks a nearby spot at random. Host-only.");
        InvestigationMemory = config.Bind(SectionHunt, nameof(InvestigationMemory), true,
            "It remembers where it saw or heard players and which places it already checked or could not reach, and searches the " +
            "fresh leads first. Off: it ranks places without that memory. Host-only.");
        PredictiveSearch = config.Bind(SectionHunt, nameof(PredictiveSearch), true,
            "It searches ahead of where a player was running, tries to cut them off on a shorter route, and sometimes stands at a " +
            "junction watching the place it lost them. Off: none of these. Host-only.");
        HidingMemory = config.Bind(SectionHunt, nameof(HidingMemory), true,
            "It remembers where players crouched or stood still and the kinds of hiding places they like, and checks those and " +
            "the cover near where it lost them. Off: it forgets them. Host-only.");
        PersonalityLearning = config.Bind(SectionPersonality, nameof(PersonalityLearning), true,
            "It learns which piece of cover each player tends to escape round and checks its sides first the next time it loses " +
            "them; needs Personality and SearchTactics on. Host-only.");
        PersonalityRecognition = config.Bind(SectionPersonality, nameof(PersonalityRecognition), true,
            "For five minutes it remembers a player who hurt it: it prefers them over other players it sees, and for a few seconds " +
            "after it spots them it chases a little faster and may call out; needs Personality and SearchTactics on. Host-only.");
        PersonalityDamage = config.Bind(SectionPersonality, nameof(PersonalityDamage), true,
            "Once its reactor is below about half, the more damaged it is the angrier it gets: it listens for less time, notices " +
            "players sooner and chases a little faster; needs Personality and SearchTactics on. Host-only.");

        FatalAttacks = config.Bind(SectionCatch, nameof(FatalAttacks), true,
            "It can kill: a player it catches who is not under cover may be lifted by the neck and punched, as " +
            "ExecutionHealthPercent, ExecutionAfterThrow and KillOnFirstGrab decide. Off: it only throws and slaps. The host's value " +
            "governs and is frozen when a catch starts.");
        KillOnFirstGrab = config.Bind(SectionCatch, nameof(KillOnFirstGrab), false,
            "With FatalAttacks on, every catch of a player who is not under cover kills, the first one too. The host's value " +
            "governs and is frozen when a catch starts.");
        // Compared against a full 100; at the default 50 a caught player at 50 health or less is
        // killed, and 0 turns the health check off.
        ExecutionHealthPercent = config.Bind(SectionCatch, nameof(ExecutionHealthPercent), 50, new ConfigDescription(
            "With FatalAttacks on, a caught player with this much health or less, out of a full 100, is killed. 0: health never " +
            "decides it. The host's value governs and is frozen when a catch starts.",
            new AcceptableValueRange<int>(0, 100)));
        ExecutionAfterThrow = config.Bind(SectionCatch, nameof(ExecutionAfterThrow), true,
            "With FatalAttacks on, a player who already lived through one of its throws or slaps is killed the next time it catches " +
            "them. The host's value governs and is frozen when a catch starts.");
        LowGrab = config.Bind(SectionCatch, nameof(LowGrab), true,
            "It goes after a player hiding under cover nearby: it comes close and pulls them out low, or, when it cannot get " +
            "close, waits and watches for them. Off: it hunts them like any other player. Host-only.");
        LowGrabWatchSeconds = config.Bind(SectionCatch, nameof(LowGrabWatchSeconds), 10f, new ConfigDescription(
            "How long it waits watching a player under cover it cannot get close to before it gives up and searches, in seconds; " +
            "needs LowGrab on. Host-only.",
            new AcceptableValueRange<float>(2f, 60f)));
        DirectorEnabled = config.Bind(SectionDirector, nameof(DirectorEnabled), true,
            "A director paces it: while it works it is sent to search near players it has not met for a while, it backs off from a " +
            "player it has pressed hard for a time, and it goes back to places where it lost someone. Off: none of this. Host-only.");
        // An integer from 1 to 4; it scales DirectorIntervalSeconds and DirectorRadius rather than
        // replacing them.
        DirectorStrength = config.Bind(SectionDirector, nameof(DirectorStrength), 2, new ConfigDescription(
            "How hard the director pushes, from 1 (gentle: it searches wider, less often, and rests longer) to 4 (relentless: " +
            "closer, more often, shorter rests). Host-only.",
            new AcceptableValueRange<int>(1, 4)));
        DirectorIntervalSeconds = config.Bind(SectionDirector, nameof(DirectorIntervalSeconds), 12f, new ConfigDescription(
            "Seconds between the director's searches near a player, before DirectorStrength and the player's situation change " +
            "it. Host-only.",
            new AcceptableValueRange<float>(5f, 60f)));
        DirectorRadius = config.Bind(SectionDirector, nameof(DirectorRadius), 10.668f, new ConfigDescription(
            "How far from a player, in metres, the director sends it to search, before DirectorStrength and the player's " +
            "situation change it. Host-only.",
            new AcceptableValueRange<float>(4.572f, 22.86f)));
        DirectorReliefSeconds = config.Bind(SectionDirector, nameof(DirectorReliefSeconds), 8f, new ConfigDescription(
            "The longest break, in seconds, the director gives after a long chase or catch before it sends the robot searching " +
            "again; needs AdaptivePressure on. 0: no break. Host-only.",
            new AcceptableValueRange<float>(0f, 20f)));
        AdaptivePressure = config.Bind(SectionDirector, nameof(AdaptivePressure), true,
            "The director adapts: it searches closer to players who keep escaping, picks players it has chased less, and gives a " +
            "short break after a long chase; needs SearchTactics on. Off: none of these. Host-only.");
        ColdTrails = config.Bind(SectionDirector, nameof(ColdTrails), true,
            "When a search runs out without finding anyone, the director has it come back to that place a minute or two later. " +
            "Off: it never returns. Host-only.");
        DoorInteraction = config.Bind(SectionDoors, nameof(DoorInteraction), true,
            "It works on doors: it welds players into one-exit rooms and cuts locked or welded doors on its route. Off: it neither " +
            "seals nor cuts. Host-only.");
        DoorSealing = config.Bind(SectionDoors, nameof(DoorSealing), true,
            "It welds a player it saw run into a one-exit room shut in. Off: it starts no new seal and stops one it is making; a " +
            "weld already finished stays, and it still cuts doors; needs DoorInteraction and SearchTactics on. Host-only.");
        // The default 10.666667 is 32/3 seconds.
        DoorWorkSeconds = config.Bind(SectionDoors, nameof(DoorWorkSeconds), 10.666667f, new ConfigDescription(
            "How long it takes to weld a door shut or to cut one open, in seconds. Host-only.",
            new AcceptableValueRange<float>(8f, 30f)));
        // Each Interact press takes 25, so the default 200 takes 8 presses; the lower bound of 25
        // means one press always breaks the weakest weld.
        WeldIntegrity = config.Bind(SectionDoors, nameof(WeldIntegrity), 200, new ConfigDescription(
            "How strong a weld is. Each press of Interact on it takes 25 off, and it breaks at 0. Host-only.",
            new AcceptableValueRange<int>(25, 1000)));
        DoorStrikeVolume = config.Bind(SectionDoors, nameof(DoorStrikeVolume), 1f, new ConfigDescription(
            "How loud the sound of a press on a weld is, from 0 (silent) to 1. Host-only.",
            new AcceptableValueRange<float>(0f, 1f)));

        // With the default 10.24 m the takeover radius grows from 2.56 m at a short chase distance
        // up to 10.24 m.
        TakeoverDistance = config.Bind(SectionHandover, nameof(TakeoverDistance), 10.24f, new ConfigDescription(
            "How far, in metres, from a hunted player another body may take over; the radius grows from a quarter of this value " +
            "up to it with the chase distance. Host-only.",
            new AcceptableValueRange<float>(1.016f, 101.6f)));
        // The lower bound of 3 enforces the stated floor of 3 seconds.
        TransferDelay = config.Bind(SectionHandover, nameof(TransferDelay), 3f, new ConfigDescription(
            "The shortest chase or search, in seconds, before another body may take over; never under 3 seconds. Host-only.",
            new AcceptableValueRange<float>(3f, 60f)));
        // With the default 9.144 m, a hunted player's noise wakes a sleeping body from up to about
        // 12.8 m.
        ProximityWake = config.Bind(SectionHandover, nameof(ProximityWake), 9.144f, new ConfigDescription(
            "How close, in metres, a player must come to a sleeping body for it to wake after the first wake; a hunted player's " +
            "noise reaches 1.4 times this far. Host-only.",
            new AcceptableValueRange<float>(1.016f, 30.48f)));
        // Ambush is bound last though declared before the other handover entries; the key and
        // section, not the order of binding, decide where it lives in the file.
        Ambush = config.Bind(SectionHandover, nameof(Ambush), true,
            "A sleeping body ahead of a fleeing player may take over and wait for them. Off: it never does; needs " +
            "SearchTactics and PredictiveSearch on. Host-only.");
    }
}
