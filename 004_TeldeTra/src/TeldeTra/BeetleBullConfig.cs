/*
 * Declares the Beetle Bull's settings as BepInEx config entries and keeps a parsed lookup of the
 * enemy names listed in one of them. The constructor binds every entry in one pass inside a
 * disposable binding scope from the shared persistence helper. Each entry gets a section, a key, a
 * default and a description, and most numeric entries also get an allowed range. Other code reads
 * the entries' values directly. Only the HostileEnemies text is turned into a case-insensitive
 * name set; that set is rebuilt whenever the setting changes and is queried through
 * IsHostileEnemyName.
 */
namespace TeldeTra;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ObnoTec.Shared;

/// <summary>
/// Holds one ConfigEntry per setting. Each property is get-only and is assigned exactly once, in
/// the constructor. Callers therefore hold the live entry objects and read the current Value from
/// them instead of a value captured at startup.
/// </summary>
internal sealed class BeetleBullConfig
{
    /// <summary>
    /// Bound with the plain-string description overload, so it carries no acceptable-value range.
    /// Every bool and string entry in this class is bound the same way; only the numeric entries
    /// get ranges.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    /// <summary>
    /// Stored as raw text with an empty default. Unlike HostileEnemies, nothing in this class
    /// splits or checks it, so whoever reads it receives the unparsed string.
    /// </summary>
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> GroupSize { get; }
    public ConfigEntry<int> Health { get; }
    public ConfigEntry<float> WalkSpeed { get; }
    public ConfigEntry<float> ChargeSpeed { get; }
    public ConfigEntry<int> RamDamage { get; }
    public ConfigEntry<float> RamLaunchForce { get; }
    public ConfigEntry<float> ChargeMaxSeconds { get; }
    public ConfigEntry<float> CalmAfterSeconds { get; }
    public ConfigEntry<float> TrotSpeed { get; }
    public ConfigEntry<bool> TurnInPlace { get; }
    /// <summary>
    /// Each bound of a Min/Max pair is checked only against its own range, and nothing here orders
    /// the two. For example, FollowDistanceMin 10 with FollowDistanceMax 5 is kept as given,
    /// because both values lie inside their ranges. The same holds for the graze, migration, lie
    /// and flee pairs.
    /// </summary>
    public ConfigEntry<float> FollowDistanceMin { get; }
    public ConfigEntry<float> FollowDistanceMax { get; }
    public ConfigEntry<float> NightSpacing { get; }
    public ConfigEntry<float> GrazeSecondsMin { get; }
    public ConfigEntry<float> GrazeSecondsMax { get; }
    public ConfigEntry<float> GrazeNoiseRange { get; }
    public ConfigEntry<float> GrazeNoiseLoudness { get; }
    public ConfigEntry<float> MeetRadius { get; }
    public ConfigEntry<float> SeekCompanyRange { get; }
    public ConfigEntry<float> SeekCompanyChance { get; }
    public ConfigEntry<float> MigrationMinutesMin { get; }
    public ConfigEntry<float> MigrationMinutesMax { get; }
    /// <summary>
    /// Bound under section "Listen" with key "Enabled". BepInEx identifies an entry by section and
    /// key together, so this is a separate setting from the "General" "Enabled" entry.
    /// </summary>
    public ConfigEntry<bool> ListenEnabled { get; }
    public ConfigEntry<float> ListenRange { get; }
    public ConfigEntry<float> StareDistance { get; }
    public ConfigEntry<bool> ReactToEmotes { get; }
    public ConfigEntry<bool> ReactToMusic { get; }
    public ConfigEntry<float> AmbientChance { get; }
    public ConfigEntry<float> AmbientMinGap { get; }
    public ConfigEntry<float> LieSecondsMin { get; }
    public ConfigEntry<float> LieSecondsMax { get; }
    /// <summary>
    /// The nine idle-action weights are all bound through BindAmbientWeight, so each one lies in 0
    /// to 100. Their defaults are 20, 20, 15, 10, 10, 10, 5, 8 and 8, which sum to 106.
    /// </summary>
    public ConfigEntry<int> WeightIdleKick { get; }
    public ConfigEntry<int> WeightHeadShake { get; }
    public ConfigEntry<int> WeightSniff { get; }
    public ConfigEntry<int> WeightScratch { get; }
    public ConfigEntry<int> WeightFlutter { get; }
    public ConfigEntry<int> WeightMoo { get; }
    public ConfigEntry<int> WeightLieDown { get; }
    public ConfigEntry<int> WeightSparring { get; }
    public ConfigEntry<int> WeightDustBath { get; }
    public ConfigEntry<bool> MiddayRest { get; }
    public ConfigEntry<bool> NightRest { get; }
    public ConfigEntry<bool> HeadUpOnApproach { get; }
    public ConfigEntry<float> HeadUpRange { get; }
    public ConfigEntry<float> StepBackRange { get; }
    public ConfigEntry<bool> DriftFromSprinters { get; }
    public ConfigEntry<bool> StartleOnNoise { get; }
    public ConfigEntry<bool> PredatorAwareness { get; }
    public ConfigEntry<float> PredatorRange { get; }
    public ConfigEntry<bool> EveningHuddle { get; }
    public ConfigEntry<bool> ShipExclusionEverywhere { get; }
    public ConfigEntry<float> RompChance { get; }
    public ConfigEntry<float> TrotBurstChance { get; }
    public ConfigEntry<bool> CuriousApproach { get; }
    public ConfigEntry<float> CuriousStillSeconds { get; }
    public ConfigEntry<float> CuriousRange { get; }
    public ConfigEntry<float> FleeSecondsMin { get; }
    public ConfigEntry<float> FleeSecondsMax { get; }
    public ConfigEntry<float> HostileRange { get; }
    /// <summary>
    /// Raw comma-separated text. Name checks go through IsHostileEnemyName and the parsed set, not
    /// through this string.
    /// </summary>
    public ConfigEntry<string> HostileEnemies { get; }
    public ConfigEntry<float> GunshotRange { get; }
    public ConfigEntry<float> ExplosionRange { get; }
    public ConfigEntry<float> LoudNoiseLoudness { get; }
    public ConfigEntry<float> LoudNoiseRange { get; }
    public ConfigEntry<float> SprintFleeRange { get; }
    public ConfigEntry<float> SprintClosingSpeed { get; }
    public ConfigEntry<float> SprintConeDegrees { get; }
    public ConfigEntry<float> SfxMaxDistance { get; }
    public ConfigEntry<float> FootstepVolume { get; }
    public ConfigEntry<bool> DebugLogs { get; }

    /// <summary>
    /// Starts as an empty case-insensitive set, so it is never null even before the first parse.
    /// ParseHostileEnemies replaces it with a new set rather than editing it in place.
    /// </summary>
    private HashSet<string> _hostileEnemyNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// BepInEx's Bind returns the value already stored in the file when the section and key exist
    /// there; otherwise it uses the given default. Every property therefore reflects the saved file
    /// as soon as this constructor finishes.
    /// </summary>
    public BeetleBullConfig(ConfigFile config)
    {
        // The using declaration keeps this scope open until the constructor returns, after the
        // last Bind call. Every entry, including those bound through BindAmbientWeight, is
        // therefore created while the scope is open. If any Bind throws, the scope is still
        // disposed.
        using var binding = ObnoTec.Shared.ConfigPersistence.BeginBinding(config, Plugin.Log, "Beetle Bull");

        Enabled = config.Bind("General", "Enabled", true,
            "Enable the Beetle Bull encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
        // With an AcceptableValueRange, BepInEx clamps out-of-range values instead of rejecting
        // them. For example, a stored 7 for this multiplier is read back as 5, and -1 is read back
        // as 0.
        SpawnWeightMultiplier = config.Bind("Spawning", "SpawnWeightMultiplier", 1f,
            new ConfigDescription("Multiplier applied to the Beetle Bull's daytime moon spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
        MoonWeightOverrides = config.Bind("Spawning", "MoonWeightOverrides", string.Empty,
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
        // An integer range of 1 to 20, so the count can never be set to zero here. To stop natural
        // spawns, set the multiplier above to 0.
        MaxCount = config.Bind("Spawning", "MaxCount", 8,
            new ConfigDescription("Maximum number of Beetle Bulls spawned in one day, counting every herd member. The game checks it before each spawn roll, so the last spawn group can end up to GroupSize - 1 above it.", new AcceptableValueRange<int>(1, 20)));
        PowerLevel = config.Bind("Spawning", "PowerLevel", 1f,
            new ConfigDescription("Daytime enemy power budget cost for each Beetle Bull; a herd costs this once per bull.", new AcceptableValueRange<float>(0.1f, 10f)));
        // The range is 1 to 4, so a stored 6 is clamped to 4.
        GroupSize = config.Bind("Spawning", "GroupSize", 3,
            new ConfigDescription("Beetle Bulls the game spawns together per daytime spawn roll (vanilla's enemy group size). Each bull costs PowerLevel, and the group stops early once the moon's daytime power budget is spent. The bulls start at separate outside nodes and herd up when they meet (see [Herd] MeetRadius).", new AcceptableValueRange<int>(1, 4)));

        // The lower bound of 1 keeps the stored value positive. A file value of 0 is read back as
        // 1.
        Health = config.Bind("Core Stats", "Health", 8,
            new ConfigDescription("Hits a Beetle Bull can take before dying (a shovel hit removes 1, an Eyeless Dog bite 2).", new AcceptableValueRange<int>(1, 100)));
        WalkSpeed = config.Bind("Core Stats", "WalkSpeed", 1.41f,
            new ConfigDescription("Grazing and herd-following speed in metres per second. 1.41 matches the walk animation.", new AcceptableValueRange<float>(0.5f, 5f)));
        ChargeSpeed = config.Bind("Core Stats", "ChargeSpeed", 7f,
            new ConfigDescription("Charge speed in metres per second. 7 matches the charge animation.", new AcceptableValueRange<float>(1f, 15f)));
        // The range starts at 0, so a ram can be configured to deal no damage. RamLaunchForce
        // below likewise accepts 0.
        RamDamage = config.Bind("Core Stats", "RamDamage", 35,
            new ConfigDescription("Damage a ram deals to the player it hits. The host's value applies to every player.", new AcceptableValueRange<int>(0, 100)));
        RamLaunchForce = config.Bind("Core Stats", "RamLaunchForce", 32f,
            new ConfigDescription("Strength of the up-and-forward push a ram gives the player it hits. The host's value applies to every player.", new AcceptableValueRange<float>(0f, 60f)));
        // Both timing entries use plain seconds. ChargeMaxSeconds cannot go below 0.5, while
        // CalmAfterSeconds accepts 0.
        ChargeMaxSeconds = config.Bind("Core Stats", "ChargeMaxSeconds", 4f,
            new ConfigDescription("Seconds a charge lasts before the bull gives up without contact.", new AcceptableValueRange<float>(0.5f, 15f)));
        CalmAfterSeconds = config.Bind("Core Stats", "CalmAfterSeconds", 10f,
            new ConfigDescription("Seconds after a charge ends before the bull returns to grazing.", new AcceptableValueRange<float>(0f, 60f)));

        // Starts the "Movement" section. Entries are grouped by the section string passed to Bind,
        // not by their order in this constructor.
        TrotSpeed = config.Bind("Movement", "TrotSpeed", 3.5f,
            new ConfigDescription("Trot speed in metres per second, used by a follower catching up from more than 10 m behind its place (6 m while its leader trots), by a leader regrouping its scattered herd, by romps (RompChance, the morning trip, TrotBurstChance), stepping back and fleeing. 3.5 matches the trot animation. Host-only.", new AcceptableValueRange<float>(2f, 6f)));
        // A bool with no range. Its value is used as stored.
        TurnInPlace = config.Bind("Movement", "TurnInPlace", true,
            "A walking bull whose path bends more than 60 degrees stops and turns on the spot, then walks on once it faces within 20 degrees, so its feet do not slide sideways. Host-only.");

        FollowDistanceMin = config.Bind("Herd", "FollowDistanceMin", 3f,
            new ConfigDescription("Closest daytime spacing in metres a follower keeps from the herd leader. Raised to 3.5 m so herd members never crowd each other.", new AcceptableValueRange<float>(1f, 20f)));
        FollowDistanceMax = config.Bind("Herd", "FollowDistanceMax", 8f,
            new ConfigDescription("Widest daytime spacing in metres a follower keeps from the herd leader. A value below FollowDistanceMin is raised to it.", new AcceptableValueRange<float>(1f, 30f)));
        // The range is 1 to 10 m. Only that range is applied here; any floor described in the text
        // is not enforced in this class.
        NightSpacing = config.Bind("Herd", "NightSpacing", 4f,
            new ConfigDescription("Distance in metres each follower stands from the leader from sundown, when the herd stops grazing and stands. A value below the slot floor (3.5 m, or the ring floor for the herd size) is raised to the floor.", new AcceptableValueRange<float>(1f, 10f)));
        GrazeSecondsMin = config.Bind("Herd", "GrazeSecondsMin", 6f,
            new ConfigDescription("Shortest time the herd grazes at one spot.", new AcceptableValueRange<float>(1f, 60f)));
        GrazeSecondsMax = config.Bind("Herd", "GrazeSecondsMax", 15f,
            new ConfigDescription("Longest time the herd grazes at one spot. A value below GrazeSecondsMin is raised to it.", new AcceptableValueRange<float>(1f, 120f)));
        // The range allows 0 for range and for loudness. GrazeNoiseLoudness shares the 0 to 1
        // scale that LoudNoiseLoudness uses under "Flee".
        GrazeNoiseRange = config.Bind("Herd", "GrazeNoiseRange", 18f,
            new ConfigDescription("Range in metres of the noise a grazing bull makes; other creatures such as Eyeless Dogs hear it. 0 makes grazing silent to them.", new AcceptableValueRange<float>(0f, 60f)));
        GrazeNoiseLoudness = config.Bind("Herd", "GrazeNoiseLoudness", 0.6f,
            new ConfigDescription("Loudness of the grazing noise other creatures hear.", new AcceptableValueRange<float>(0f, 1f)));
        // The lower bound of 5 m keeps MeetRadius above zero. SeekCompanyRange, in contrast,
        // accepts 0.
        MeetRadius = config.Bind("Herd", "MeetRadius", 25f,
            new ConfigDescription("Two calmly grazing herds merge once a bull of one comes within this many metres of a bull of the other (and within 4 m of height), up to 6 bulls together. The larger herd's leader leads the merged herd; the others walk over to it. Host-only.", new AcceptableValueRange<float>(5f, 60f)));
        SeekCompanyRange = config.Bind("Herd", "SeekCompanyRange", 120f,
            new ConfigDescription("A herd smaller than the maximum (6) biases SeekCompanyChance of its graze-spot picks toward the nearest bull of another herd it could merge with, when that bull is farther than MeetRadius but within this many metres, so scattered group members meet. 0 disables the bias. Host-only.", new AcceptableValueRange<float>(0f, 300f)));
        SeekCompanyChance = config.Bind("Herd", "SeekCompanyChance", 0.5f,
            new ConfigDescription("Fraction of a small herd's graze-spot picks biased toward the nearest other herd within SeekCompanyRange. 0 never, 1 every pick. Host-only.", new AcceptableValueRange<float>(0f, 1f)));
        // The migration pair is measured in minutes, while the graze, lie and flee pairs are in
        // seconds. Both migration bounds are limited to 1 to 20.
        MigrationMinutesMin = config.Bind("Herd", "MigrationMinutesMin", 3f,
            new ConfigDescription("Shortest calm daytime in minutes before a herd of two or more moves on: its next graze trip becomes a walk to a spot 35-80 m away with the herd in single file behind the leader (each bull 3.5 m behind the one in front), after which it grazes there. Counted from when the herd formed or from its last move; a flee, a merge, nightfall, a hit, the leader's death or a blocked path ends the move early. Host-only.", new AcceptableValueRange<float>(1f, 20f)));
        MigrationMinutesMax = config.Bind("Herd", "MigrationMinutesMax", 6f,
            new ConfigDescription("Longest calm daytime in minutes before a herd moves on in single file (see MigrationMinutesMin; a value below MigrationMinutesMin counts as MigrationMinutesMin). Host-only.", new AcceptableValueRange<float>(1f, 20f)));

        ListenEnabled = config.Bind("Listen", "Enabled", true,
            "Grazing bulls walk over to an emoting player or a playing boombox and stare at it. Host-only.");
        // The range is 1 to 60 m. StareDistance below is kept between 2 and 15 m, and nothing here
        // relates it to ListenRange.
        ListenRange = config.Bind("Listen", "ListenRange", 20f,
            new ConfigDescription("Distance in metres at which a bull notices an emote or music. A boombox is only heard within its own 16 m noise range. Host-only.", new AcceptableValueRange<float>(1f, 60f)));
        StareDistance = config.Bind("Listen", "StareDistance", 5f,
            new ConfigDescription("Distance in metres a listening bull stops from what it listens to. Host-only.", new AcceptableValueRange<float>(2f, 15f)));
        ReactToEmotes = config.Bind("Listen", "ReactToEmotes", true,
            "Bulls listen to players performing an emote in their line of sight. Host-only.");
        ReactToMusic = config.Bind("Listen", "ReactToMusic", true,
            "Bulls listen to a playing boombox. Host-only.");

        // A probability clamped to 0 to 1. Its gap and lie timings follow in the same "Ambience"
        // section.
        AmbientChance = config.Bind("Ambience", "AmbientChance", 0.6f,
            new ConfigDescription("Chance that a standing bull plays an idle action (kick, head shake, sniff, scratch, shell flutter, moo, lying down, sparring or dust bathing) in each pause between graze bouts. Host-only. 0 disables idle actions.", new AcceptableValueRange<float>(0f, 1f)));
        AmbientMinGap = config.Bind("Ambience", "AmbientMinGap", 4f,
            new ConfigDescription("Shortest time in seconds between the end of one idle action and the start of the next on the same bull.", new AcceptableValueRange<float>(0f, 60f)));
        // The range is 1 to 300 s for both lie bounds, and they are not ordered against each other
        // here.
        LieSecondsMin = config.Bind("Ambience", "LieSecondsMin", 20f,
            new ConfigDescription("Shortest time a bull stays lying down and chewing in an idle lie-down (not a midday or night rest) before it stands up. At most half of a herd (rounded up) is down at once, idle lie-downs and rests together; a hit makes it stand up first.", new AcceptableValueRange<float>(1f, 300f)));
        LieSecondsMax = config.Bind("Ambience", "LieSecondsMax", 45f,
            new ConfigDescription("Longest time a bull stays lying down in an idle lie-down (not a midday or night rest). A value below LieSecondsMin is raised to it.", new AcceptableValueRange<float>(1f, 300f)));
        // These calls share the "Ambience" section with the entries just above. Only the key, the
        // default and the description text differ between them.
        WeightIdleKick = BindAmbientWeight(config, "WeightIdleKick", 20, "pawing and kicking dirt");
        WeightHeadShake = BindAmbientWeight(config, "WeightHeadShake", 20, "shaking flies off its head");
        WeightSniff = BindAmbientWeight(config, "WeightSniff", 15, "sniffing the ground");
        WeightScratch = BindAmbientWeight(config, "WeightScratch", 10, "scratching a horn along the ground");
        WeightFlutter = BindAmbientWeight(config, "WeightFlutter", 10, "fluttering its shell covers");
        WeightMoo = BindAmbientWeight(config, "WeightMoo", 10, "mooing (other creatures hear it; a herd member may answer)");
        WeightLieDown = BindAmbientWeight(config, "WeightLieDown", 5, "lying down to chew");
        WeightSparring = BindAmbientWeight(config, "WeightSparring", 8, "playful sparring with a nearby calm herd mate during the day");
        WeightDustBath = BindAmbientWeight(config, "WeightDustBath", 8, "shaking and fluttering dust through its shell");
        // The two rest switches are plain bools in the "Ambience" section. Their timings are
        // written only in the description text and are not configurable here.
        MiddayRest = config.Bind("Ambience", "MiddayRest", true,
            "Between 10:00 and 16:00 on the clock each bull lies down to sleep for 40-90 s once every 2-3 game hours, the herd taking turns with at most half of it (rounded up) down at once, when it stands calm in Graze, its herd is not fleeing or moving on and no player is within HeadUpRange. A bull that cannot lie yet tries again shortly; a rest cut short is retried 60 s later. Host-only.");
        NightRest = config.Bind("Ambience", "NightRest", true,
            "From sundown, once the herd leader has stood still for 10 s, herd members lie down to sleep one after another until half the herd (rounded up) is down, while at least one keeps watch (a lone bull only keeps watch); every 60-120 s the watch wakes the next sleeper and the bull awake longest lies down in its place. A hit, a flee, or the leader listening or charging wakes them; idle lie-downs are off at night. Host-only.");

        // Starts the "Liveliness" section. Of its entries, only HeadUpRange, StepBackRange,
        // PredatorRange, RompChance, TrotBurstChance, CuriousStillSeconds and CuriousRange carry
        // ranges.
        HeadUpOnApproach = config.Bind("Liveliness", "HeadUpOnApproach", true,
            "A grazing bull lifts its head for 1-2 s and looks at the nearest player it can see within HeadUpRange (again once he went 2 m beyond it or after 8 s), and a calm standing bull trots 2-3 m directly away from a player within StepBackRange (at most every 3 s). Host-only.");
        HeadUpRange = config.Bind("Liveliness", "HeadUpRange", 12f,
            new ConfigDescription("Distance in metres at which a grazing bull looks up at an approaching player. Host-only.", new AcceptableValueRange<float>(2f, 40f)));
        // The range includes 0, which the description uses to switch stepping back off.
        StepBackRange = config.Bind("Liveliness", "StepBackRange", 4f,
            new ConfigDescription("Distance in metres inside which a calm bull steps back from a player. 0 disables stepping back. Host-only.", new AcceptableValueRange<float>(0f, 10f)));
        DriftFromSprinters = config.Bind("Liveliness", "DriftFromSprinters", true,
            "While a player sprints within 8 m of a herd member (until none sprints within 14 m), the herd leader picks its next graze spots on the side away from him. Host-only.");
        StartleOnNoise = config.Bind("Liveliness", "StartleOnNoise", true,
            "A loud noise (loudness above 0.6 within 15 m, not a boombox, a player's footsteps or the herd's own moo) startles a calm bull: it freezes for 1 s facing the noise and flutters its shell covers, and herd mates within 8 m lift their heads towards it. At most once every 4 s per bull. A noise loud and near enough for [Flee] LoudNoiseLoudness and LoudNoiseRange sets the herd fleeing instead. Host-only.");
        PredatorAwareness = config.Bind("Liveliness", "PredatorAwareness", true,
            "Every bull watches for Eyeless Dogs, Old Birds and Forest Keepers within PredatorRange in its line of sight, each on its own scan about once a second; on sight it and its herd flee at the trot, every bull to its own spot 18-30 m away from the predator, for [Flee] FleeSecondsMin-FleeSecondsMax seconds, renewed while the predator stays in sight. Host-only.");
        PredatorRange = config.Bind("Liveliness", "PredatorRange", 25f,
            new ConfigDescription("Distance in metres at which a bull notices a predator. Host-only.", new AcceptableValueRange<float>(5f, 60f)));
        EveningHuddle = config.Bind("Liveliness", "EveningHuddle", true,
            "When the herd huddles at sundown each bull moos once, a few seconds apart, and the huddled followers turn to face the leader. Host-only.");
        ShipExclusionEverywhere = config.Bind("Liveliness", "ShipExclusionEverywhere", true,
            "Every calm destination (herd places, listening, backing off, stepping back, fleeing) is kept 30 m from the ship and 20 m from the main entrance, like graze spots; a destination inside is pulled back along the bull's line to the edge. Host-only.");

        // Both chances are clamped to 0 to 1.
        RompChance = config.Bind("Liveliness", "RompChance", 0.35f,
            new ConfigDescription("Chance that the herd leader trots instead of walking to a graze spot more than 20 m away; its followers trot along (from 6 m behind their places). The herd's first trip after it spawns, or after the night, is always at the trot. Host-only. 0 keeps every other graze trip at the walk.", new AcceptableValueRange<float>(0f, 1f)));
        TrotBurstChance = config.Bind("Liveliness", "TrotBurstChance", 0.2f,
            new ConfigDescription("Chance that a follower, after standing up or shaking its head in the day, trots 6-10 m off to a free spot and then rejoins its place; at most once every 30 s per bull. A reaction, a flee or a hit ends the burst. Host-only. 0 disables it.", new AcceptableValueRange<float>(0f, 1f)));
        CuriousApproach = config.Bind("Liveliness", "CuriousApproach", true,
            "A player standing still outside for CuriousStillSeconds draws the nearest calm bull of a herd within CuriousRange that can see him: it walks up to about 4.5 m, hesitates, comes in to about 2 m, sniffs at him and backs off, then rejoins its herd. One bull per herd at a time, then the herd waits 60-120 s; moving more than 1 m, sprinting, entering the ship, a flee, a hit or nightfall ends it. Host-only.");
        // The range is 2 to 30 s, so a curious approach can never be configured to start
        // immediately.
        CuriousStillSeconds = config.Bind("Liveliness", "CuriousStillSeconds", 6f,
            new ConfigDescription("Seconds a player must stand still (within 0.4 m) before a bull comes over to sniff at him (CuriousApproach). Host-only.", new AcceptableValueRange<float>(2f, 30f)));
        CuriousRange = config.Bind("Liveliness", "CuriousRange", 12f,
            new ConfigDescription("Distance in metres within which a calm bull that can see a still player comes over to sniff at him (CuriousApproach). Host-only.", new AcceptableValueRange<float>(4f, 20f)));

        // Starts the "Flee" section. Both flight bounds are limited to 5 to 90 s.
        FleeSecondsMin = config.Bind("Flee", "FleeSecondsMin", 15f,
            new ConfigDescription("Shortest flight in seconds. A fleeing bull trots away from its threat for a random time between FleeSecondsMin and FleeSecondsMax (renewed while a sighted enemy stays in sight), then grazes again and rejoins its herd. Host-only.", new AcceptableValueRange<float>(5f, 90f)));
        FleeSecondsMax = config.Bind("Flee", "FleeSecondsMax", 30f,
            new ConfigDescription("Longest flight in seconds (see FleeSecondsMin; a value below FleeSecondsMin counts as FleeSecondsMin). Host-only.", new AcceptableValueRange<float>(5f, 90f)));
        // The range includes 0. GunshotRange, ExplosionRange, LoudNoiseRange and SprintFleeRange
        // below also accept 0.
        HostileRange = config.Bind("Flee", "HostileRange", 15f,
            new ConfigDescription("Distance in metres at which a bull in line of sight of a night-time enemy, or of one HostileEnemies names, flees with its herd. The named predators use [Liveliness] PredatorRange. Host-only. 0 disables it.", new AcceptableValueRange<float>(0f, 40f)));
        HostileEnemies = config.Bind("Flee", "HostileEnemies", string.Empty,
            "Comma-separated enemy names (as the scanner shows them, e.g. \"Baboon hawk, Manticoil\") a bull also flees from within HostileRange although they roam by day. Not case-sensitive. Host-only.");
        GunshotRange = config.Bind("Flee", "GunshotRange", 40f,
            new ConfigDescription("A shotgun fired within this many metres of a bull sets it fleeing with its herd. Host-only. 0 disables it.", new AcceptableValueRange<float>(0f, 100f)));
        ExplosionRange = config.Bind("Flee", "ExplosionRange", 40f,
            new ConfigDescription("An explosion (a landmine, or anything that uses vanilla's landmine explosion) within this many metres of a bull sets it fleeing with its herd. Host-only. 0 disables it.", new AcceptableValueRange<float>(0f, 100f)));
        // The lower bound of 0.5 keeps this threshold in the upper half of the 0 to 1 loudness
        // scale.
        LoudNoiseLoudness = config.Bind("Flee", "LoudNoiseLoudness", 0.9f,
            new ConfigDescription("Loudness (vanilla's 0-1 noise scale) from which a noise within LoudNoiseRange sets a bull fleeing with its herd. Boomboxes and footsteps never do; quieter noises only startle ([Liveliness] StartleOnNoise). Host-only.", new AcceptableValueRange<float>(0.5f, 1f)));
        LoudNoiseRange = config.Bind("Flee", "LoudNoiseRange", 30f,
            new ConfigDescription("Distance in metres within which a noise of at least LoudNoiseLoudness sets a bull fleeing. Host-only. 0 disables it.", new AcceptableValueRange<float>(0f, 80f)));
        SprintFleeRange = config.Bind("Flee", "SprintFleeRange", 12f,
            new ConfigDescription("Distance in metres within which a player sprinting straight at a bull (SprintClosingSpeed, SprintConeDegrees) sets it fleeing with its herd. Other sprinting players only make the herd graze away from them ([Liveliness] DriftFromSprinters). Host-only. 0 disables it.", new AcceptableValueRange<float>(0f, 30f)));
        SprintClosingSpeed = config.Bind("Flee", "SprintClosingSpeed", 4.5f,
            new ConfigDescription("Speed in metres per second at which a sprinting player must close on a bull to set it fleeing. Host-only.", new AcceptableValueRange<float>(1f, 15f)));
        // Clamped to 5 to 90 degrees, so the cone can never be narrower than 5 degrees.
        SprintConeDegrees = config.Bind("Flee", "SprintConeDegrees", 25f,
            new ConfigDescription("Largest angle in degrees between a sprinting player's motion and the line from him to a bull that still counts as running straight at it. Host-only.", new AcceptableValueRange<float>(5f, 90f)));
        // Must come after HostileEnemies is bound above. Before that the property is null, and
        // reading its Value would throw. Running the parse here means the name set matches the
        // saved file from the start.
        ParseHostileEnemies();
        // Rebuilds the set on every change of the entry, ignoring the sender and event arguments.
        // The lambda captures this instance, so the entry keeps the config object reachable.
        HostileEnemies.SettingChanged += (_, _) => ParseHostileEnemies();

        // The "Audio" and "Debug" entries are the last bindings made inside the scope opened at
        // the top of the constructor.
        SfxMaxDistance = config.Bind("Audio", "SfxMaxDistance", 40f,
            new ConfigDescription("Maximum audible distance for Beetle Bull sounds.", new AcceptableValueRange<float>(8f, 80f)));
        // Clamped to 0 to 1. SfxMaxDistance above is kept between 8 and 80.
        FootstepVolume = config.Bind("Audio", "FootstepVolume", 0.9f,
            new ConfigDescription("Volume of Beetle Bull footsteps (its own clip for the ground it walks on; a charge step adds a ground-shaking thud). 0 silences them.", new AcceptableValueRange<float>(0f, 1f)));
        DebugLogs = config.Bind("Debug", "DebugLogs", false,
            "Log Beetle Bull decisions (state changes, herd formation, graze spots, listening, idle actions, liveliness reactions, rams) at Info level.");
    }

    /// <summary>
    /// Returns false for a null or empty name without looking it up. Any other name matches
    /// ignoring case but not ignoring spaces. Stored names were trimmed and the argument is not, so
    /// "manticoil" matches a stored "Manticoil" but " Manticoil" does not.
    /// </summary>
    public bool IsHostileEnemyName(string enemyName)
    {
        return !string.IsNullOrEmpty(enemyName) && _hostileEnemyNames.Contains(enemyName);
    }

    /// <summary>
    /// Splits the raw text on commas, trims each piece and drops empty pieces. The set's
    /// case-insensitive comparer merges case variants. For example, "Baboon hawk,
    /// ,manticoil,Manticoil" gives two names, "Baboon hawk" and "manticoil"; the later variant is
    /// ignored because Add keeps the first one.
    /// </summary>
    private void ParseHostileEnemies()
    {
        // Filled as a separate local set so the live field is never seen half built.
        var parsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var raw = HostileEnemies.Value;
        // Empty or null text skips the loop and yields an empty set, which clears any previously
        // listed names.
        if (!string.IsNullOrEmpty(raw))
        {
            // Only commas separate names. A semicolon or line break stays inside a name and
            // prevents it from matching.
            foreach (var name in raw.Split(','))
            {
                var trimmed = name.Trim();
                if (trimmed.Length > 0) parsed.Add(trimmed);
            }
        }
        // A single reference assignment. Readers see either the old complete set or the new
        // complete set.
        _hostileEnemyNames = parsed;
    }

    /// <summary>
    /// Binds one idle-action weight in the "Ambience" section with an integer range of 0 to 100.
    /// The action text is only inserted into the description. For example, "lying down to chew"
    /// produces "Relative weight of lying down to chew among the idle actions. 0 disables it."
    /// </summary>
    private static ConfigEntry<int> BindAmbientWeight(ConfigFile config, string key, int defaultValue, string action)
    {
        return config.Bind("Ambience", key, defaultValue,
            new ConfigDescription($"Relative weight of {action} among the idle actions. 0 disables it.", new AcceptableValueRange<int>(0, 100)));
    }
}
