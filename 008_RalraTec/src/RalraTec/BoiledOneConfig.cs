/*
 * Binds every Boiled One setting to a BepInEx config file in named sections, with acceptable
 * ranges on most numeric entries. All binding happens inside a scope opened by
 * `ConfigPersistence.BeginBinding` and disposed when the constructor returns. The entries are
 * exposed as get-only properties: `BoiledOneAI.ReadSettings` reads the spawn-independent haunt
 * timings, and `ReadExhaustionSettings` copies the exhaustion, whisper and scare-flash entries
 * into one value.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace RalraTec;

/// <summary>
/// Boiled One settings, grouped by what they change.
/// </summary>
internal sealed class BoiledOneConfig
{
    /// <summary>
    /// Section names as written to the file. A region label need not match its section: the combat
    /// region puts `KillEnabled` under Combat and the rest under Abilities.
    /// </summary>
    private const string SectionGeneral = "General";
    private const string SectionSpawning = "Spawning";
    private const string SectionMovement = "Movement";
    private const string SectionCombat = "Combat";
    private const string SectionAbilities = "Abilities";
    private const string SectionPresentation = "Presentation";

    public BoiledOneConfig(ConfigFile config)
    {
        // A `using` declaration, so the binding scope labelled "Boiled One" stays open for every
        // `Bind` below and is disposed at the end of the constructor.
        using var binding = ConfigPersistence.BeginBinding(config, Plugin.Log, "Boiled One");
            #region General

            // A plain bool with no range, defaulting to true.
            Enabled = config.Bind(SectionGeneral, "Enabled", true, "Enable the Boiled One encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");

            #endregion

            #region Spawning

            // The float range is 0 to 5, and 0 is a valid value.
            SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f, new ConfigDescription("Multiplier applied to the Boiled One's contextual moon/interior spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
            // A free-form string defaulting to empty; it is stored as text and not parsed here.
            MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty, "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
            // An integer between 1 and 4, so at least one is always allowed.
            MaxCount = config.Bind(SectionSpawning, "MaxCount", 1, new ConfigDescription("Maximum number of Boiled Ones at once.", new AcceptableValueRange<int>(1, 4)));
            // A float from 0.5 to 20, defaulting to 2.
            PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 2f, new ConfigDescription("Indoor enemy power budget cost for each Boiled One.", new AcceptableValueRange<float>(0.5f, 20f)));

            #endregion

            #region Movement

            // Both interval bounds share the 5 to 120 range and are bound separately.
            // `BoiledOneAI.ReadSettings` passes them together to the haunt logic.
            TeleportIntervalMinSeconds = config.Bind(SectionMovement, "TeleportIntervalMinSeconds", 28f, new ConfigDescription("Fewest seconds between the Boiled One's moves to a new spot near its target; each gap is chosen at random between TeleportIntervalMinSeconds and TeleportIntervalMaxSeconds, and a maximum below the minimum is treated as the minimum. Host-only.", new AcceptableValueRange<float>(5f, 120f)));
            TeleportIntervalMaxSeconds = config.Bind(SectionMovement, "TeleportIntervalMaxSeconds", 38f, new ConfigDescription("Most seconds between the Boiled One's moves to a new spot near its target. Host-only.", new AcceptableValueRange<float>(5f, 120f)));

            #endregion

            #region Combat and availability

            // The only entry in the Combat section; the remaining combat and ability entries below
            // go under Abilities.
            KillEnabled = config.Bind(SectionCombat, "KillEnabled", true, "Let the Boiled One kill its target, by full exhaustion or when the target walks into it. Off: it only haunts. Host-only.");

            // Read with `CountdownSeconds` and `RestSeconds` on every host tick through
            // `ReadSettings`.
            CountdownEnabled = config.Bind(SectionAbilities, "CountdownEnabled", true, "Run the countdown that makes the Boiled One let go of its target. Off: it keeps its target until that player dies or leaves. Host-only.");
            CountdownSeconds = config.Bind(SectionAbilities, "CountdownSeconds", 100f, new ConfigDescription("Seconds the target must outlast before the Boiled One lets go. The countdown pauses while the target is inside the ship. Host-only.", new AcceptableValueRange<float>(10f, 600f)));
            // 0 is allowed here, unlike `CountdownSeconds`, whose floor is 10.
            RestSeconds = config.Bind(SectionAbilities, "RestSeconds", 50f, new ConfigDescription("Seconds the Boiled One rests after letting go before it picks a new target. Host-only.", new AcceptableValueRange<float>(0f, 600f)));

            // The door entries take their values from this file; the interval bounds range from 1
            // to 600 seconds and the hold from 1 to 120.
            DoorsEnabled = config.Bind(SectionAbilities, "DoorsEnabled", true, "Close and hold shut doors around the haunted player. Host-only.");
            DoorIntervalMinSeconds = config.Bind(SectionAbilities, "DoorIntervalMinSeconds", 20f, new ConfigDescription("Shortest wait between two door closings, in seconds. Host-only.", new AcceptableValueRange<float>(1f, 600f)));
            DoorIntervalMaxSeconds = config.Bind(SectionAbilities, "DoorIntervalMaxSeconds", 30f, new ConfigDescription("Longest wait between two door closings, in seconds. Host-only.", new AcceptableValueRange<float>(1f, 600f)));
            DoorHoldSeconds = config.Bind(SectionAbilities, "DoorHoldSeconds", 12f, new ConfigDescription("How long each closed door is held shut, in seconds. Host-only.", new AcceptableValueRange<float>(1f, 120f)));

            // This and the entries through `ScareFlashCooldownMax` make up the group copied by
            // `ReadExhaustionSettings`.
            ExhaustionEnabled = config.Bind(SectionAbilities, "ExhaustionEnabled", true, "Host-only: the haunted player's exhaustion. Off means no exhaustion, no horn and dim, and no exhaustion kill; whispers and scare flashes still play but add nothing.");
            // The exhaustion gains are integers. Moving allows 2 to 12, whisper 2 to 17, and scare
            // flash 2 to 20.
            ExhaustionMovingGain = config.Bind(SectionAbilities, "ExhaustionMovingGain", 4, new ConfigDescription("Host-only: exhaustion added each time moving wears the haunted player down by another step. Standing still wears them down more slowly.", new AcceptableValueRange<int>(2, 12)));
            ExhaustionWhisperGain = config.Bind(SectionAbilities, "ExhaustionWhisperGain", 10, new ConfigDescription("Host-only: exhaustion added by each whisper.", new AcceptableValueRange<int>(2, 17)));
            ExhaustionScareFlashGain = config.Bind(SectionAbilities, "ExhaustionScareFlashGain", 20, new ConfigDescription("Host-only: exhaustion added by each scare flash.", new AcceptableValueRange<int>(2, 20)));
            // A float from 0 to 1 that, per its description, scales each gain while a teammate is
            // near. With the defaults, that would turn a whisper's 10 into 5.
            TeammateExhaustionMultiplier = config.Bind(SectionAbilities, "TeammateExhaustionMultiplier", 0.5f, new ConfigDescription("Host-only: while another living player is within 17 metres of the haunted player, every exhaustion gain is multiplied by this. 1 turns the rule off; 0 means no exhaustion is gained near a teammate.", new AcceptableValueRange<float>(0f, 1f)));
            // The key in the file is "HornAndDimEnabled", while the property is `HornAndDim`; the
            // key is what users edit.
            HornAndDim = config.Bind(SectionAbilities, "HornAndDimEnabled", true, "Host-only: play the horn and dim the haunted player's screen for half a second each time moving adds exhaustion.");
            WhisperEnabled = config.Bind(SectionAbilities, "WhisperEnabled", true, "Host-only: let the Boiled One whisper to the haunted player.");
            // The whisper ranges (20–35 for min, 40–60 for max) do not overlap, so any accepted
            // min is below any accepted max.
            WhisperCooldownMin = config.Bind(SectionAbilities, "WhisperCooldownMinSeconds", 20, new ConfigDescription("Host-only: shortest wait in seconds before the next whisper. Keep at or below WhisperCooldownMaxSeconds.", new AcceptableValueRange<int>(20, 35)));
            WhisperCooldownMax = config.Bind(SectionAbilities, "WhisperCooldownMaxSeconds", 40, new ConfigDescription("Host-only: longest wait in seconds before the next whisper. Keep at or above WhisperCooldownMinSeconds.", new AcceptableValueRange<int>(40, 60)));
            ScareFlashEnabled = config.Bind(SectionAbilities, "ScareFlashEnabled", true, "Host-only: let the Boiled One flash its face at the haunted player.");
            // The scare-flash ranges (20–90 and 40–120) overlap, so their order depends on the
            // values chosen, as the descriptions ask.
            ScareFlashCooldownMin = config.Bind(SectionAbilities, "ScareFlashCooldownMinSeconds", 55, new ConfigDescription("Host-only: shortest wait in seconds before the next scare flash. Keep at or below ScareFlashCooldownMaxSeconds.", new AcceptableValueRange<int>(20, 90)));
            ScareFlashCooldownMax = config.Bind(SectionAbilities, "ScareFlashCooldownMaxSeconds", 75, new ConfigDescription("Host-only: longest wait in seconds before the next scare flash. Keep at or above ScareFlashCooldownMinSeconds.", new AcceptableValueRange<int>(40, 120)));


            #endregion

            #region Presentation

            // These two are labelled local and are not part of any settings value shown here.
            ColourLoss = config.Bind(SectionPresentation, "ColourLossEnabled", true, "Local: the colour drains from your view when the Boiled One is near.");
            FearEnabled = config.Bind(SectionPresentation, "FearEnabled", true, "Local: when the Boiled One scares you, your character gets frightened too, which can bring on the game's heartbeat, screen filter and tense music. Off: its scares leave your fear alone.");

            #endregion
    }

    /// <summary>
    /// Each property is assigned once in the constructor. Readers take `.Value` when they need it,
    /// so edits to an entry appear on the next read.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<float> TeleportIntervalMinSeconds { get; }
    public ConfigEntry<float> TeleportIntervalMaxSeconds { get; }
    public ConfigEntry<bool> KillEnabled { get; }
    public ConfigEntry<bool> CountdownEnabled { get; }
    public ConfigEntry<float> CountdownSeconds { get; }
    public ConfigEntry<float> RestSeconds { get; }
    public ConfigEntry<bool> DoorsEnabled { get; }
    public ConfigEntry<float> DoorIntervalMinSeconds { get; }
    public ConfigEntry<float> DoorIntervalMaxSeconds { get; }
    public ConfigEntry<float> DoorHoldSeconds { get; }
    public ConfigEntry<bool> ExhaustionEnabled { get; }
    public ConfigEntry<int> ExhaustionMovingGain { get; }
    public ConfigEntry<int> ExhaustionWhisperGain { get; }
    public ConfigEntry<int> ExhaustionScareFlashGain { get; }
    public ConfigEntry<float> TeammateExhaustionMultiplier { get; }
    public ConfigEntry<bool> HornAndDim { get; }
    public ConfigEntry<bool> WhisperEnabled { get; }
    public ConfigEntry<int> WhisperCooldownMin { get; }
    public ConfigEntry<int> WhisperCooldownMax { get; }
    public ConfigEntry<bool> ScareFlashEnabled { get; }
    public ConfigEntry<int> ScareFlashCooldownMin { get; }
    public ConfigEntry<int> ScareFlashCooldownMax { get; }
    public ConfigEntry<bool> ColourLoss { get; }
    /// <summary>
    /// `ReadExhaustionSettings` below reads every `.Value` at call time and returns a fresh copy,
    /// so later config changes do not alter a value already returned.
    /// </summary>
    public ConfigEntry<bool> FearEnabled { get; }

    /// <summary>The exhaustion-related settings as one value.</summary>
    public BoiledOneExhaustionSettings ReadExhaustionSettings() => new()
    {
        Exhaustion = ExhaustionEnabled.Value,
        HornAndDim = HornAndDim.Value,
        Whisper = WhisperEnabled.Value,
        ScareFlash = ScareFlashEnabled.Value,
        MovingGain = ExhaustionMovingGain.Value,
        WhisperGain = ExhaustionWhisperGain.Value,
        ScareFlashGain = ExhaustionScareFlashGain.Value,
        WhisperCooldownMin = WhisperCooldownMin.Value,
        WhisperCooldownMax = WhisperCooldownMax.Value,
        ScareFlashCooldownMin = ScareFlashCooldownMin.Value,
        ScareFlashCooldownMax = ScareFlashCooldownMax.Value,
    };
}
