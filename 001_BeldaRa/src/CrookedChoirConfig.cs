/*
 * Builds the Crooked Choir settings from a BepInEx ConfigFile and migrates older keys into them.
 * The constructor first retires obsolete keys by reading each one's raw text and removing it from
 * the file, keeping a parsed value only where a newer setting inherits it. It then binds the
 * current settings: plain ones through config.Bind, and range-bounded floats through
 * BindReplacement. BindReplacement prefers an explicit stored value, then a customized legacy
 * value, then the authored default, and clamps the result into its range. The three min/max pairs
 * are kept ordered once at load and again whenever either entry changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace BeldaRa;

internal sealed class CrookedChoirConfig
{
    /// <summary>
    /// Keys that no newer setting replaces, each with its former default. Retire uses that default
    /// only to decide whether to log that a customized value was dropped; the returned values are
    /// discarded.
    /// </summary>
    private static readonly (string Section, string Key, float OldValue)[] DroppedSettings =
    {
        ("Combat", "ChargeRange", 8f), ("Combat", "ChargeMaxDuration", 5f), ("Combat", "StalkDuration", 1f),
        ("Combat", "CooloffDuration", 1f), ("Combat", "CaptureRange", 2.07f), ("Combat", "ChompWindup", 1.1f),
        ("Combat", "EngulfDuration", 1f), ("Combat", "SwallowDuration", 4f / 3f), ("Combat", "GapeRange", 5f),
        ("Combat", "LungeRange", 6f), ("Combat", "LungeDuration", .7f), ("Movement", "LungeTurnRate", 60f),
        ("Combat", "GrabRange", 1.2f), ("Combat", "GrabDuration", .76666665f), ("Combat", "CarryDuration", 1f),
        ("Combat", "SwallowInDuration", 1.5f), ("Combat", "MissDeceleration", 1f),
        ("Combat", "WallBounceDuration", .4f), ("Combat", "RecoverDuration", 2f),
        ("Effects", "BloodDelay", .5f), ("Effects", "BloodDuration", .5f)
    };

    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<int> MaxCount { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<int> HitPoints { get; }
    public ConfigEntry<float> StunDuration { get; }
    public ConfigEntry<float> DetectionRange { get; }
    public ConfigEntry<bool> HuntBlacksiteSoldiers { get; }
    public ConfigEntry<float> WalkSpeed { get; }
    public ConfigEntry<float> StalkRunSpeed { get; }
    public ConfigEntry<float> StrikeRange { get; }
    public ConfigEntry<float> StrikeCooldown { get; }
    public ConfigEntry<bool> DebugLogs { get; }
    public ConfigEntry<bool> LogGait { get; }
    public ConfigEntry<float> MaskedSpawnChance { get; }
    public ConfigEntry<float> MaskedSpawnDelayMin { get; }
    public ConfigEntry<float> MaskedSpawnDelayMax { get; }
    public ConfigEntry<float> ChatterGapMin { get; }
    public ConfigEntry<float> ChatterGapMax { get; }
    public ConfigEntry<float> StalkBreathGapMin { get; }
    public ConfigEntry<float> StalkBreathGapMax { get; }

    public CrookedChoirConfig(ConfigFile config)
    {
        using var binding = ConfigPersistence.BeginBinding(config, Plugin.Log, "Crooked Choir");
        // Retiring happens before any current key is bound, so the legacy values captured below
        // can feed BindReplacement.
        foreach (var dropped in DroppedSettings) Retire(config, dropped.Section, dropped.Key, dropped.OldValue, null);
        float? movementLegacy = Retire(config, "Movement", "RunSpeed", 3f, nameof(StalkRunSpeed));
        float? authoredLunge = Retire(config, "Movement", "LungeSpeed", 9f, nameof(StalkRunSpeed));
        float? strikeLegacy = Retire(config, "Combat", "LungeCooldown", 2f, nameof(StrikeCooldown));
        // LungeSpeed takes priority whenever it was present, even at its old default; RunSpeed
        // counts only if changed from 3. Example: RunSpeed=4 and no LungeSpeed gives 4;
        // LungeSpeed=9 with RunSpeed=4 gives 9, which BindReplacement then treats as its legacy
        // default and ignores.
        float? runLegacy = authoredLunge ?? (movementLegacy.HasValue && !Same(movementLegacy.Value, 3f) ? movementLegacy : null);

        Enabled = config.Bind("General", "Enabled", true, "Enable natural Crooked Choir spawns. Host-only: every install still registers the network prefab and bestiary.");
        SpawnWeightMultiplier = config.Bind("Spawning", "SpawnWeightMultiplier", 1f, new ConfigDescription("Host-only multiplier for indoor weights: facility 15, manor 20, mineshaft 10; unknown interiors 10. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
        MoonWeightOverrides = config.Bind("Spawning", "MoonWeightOverrides", string.Empty, "Optional host-only comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. These replace the base 15 before interior multipliers; 0 disables that moon.");
        MaxCount = config.Bind("Spawning", "MaxCount", 1, new ConfigDescription("Maximum living Crooked Choirs. Host-only; requires a restart.", new AcceptableValueRange<int>(1, 4)));
        PowerLevel = config.Bind("Spawning", "PowerLevel", 2f, new ConfigDescription("Indoor enemy power cost. Host-only; requires a restart.", new AcceptableValueRange<float>(.1f, 20f)));
        HitPoints = config.Bind("Core Stats", "HitPoints", 8, new ConfigDescription("Host-authoritative health of each newly spawned Crooked Choir.", new AcceptableValueRange<int>(1, 100)));
        StunDuration = config.Bind("Core Stats", "StunDuration", 3f, new ConfigDescription("Host-authoritative stun seconds. A stun during Stalk ends the chase and a stun during Strike makes it miss; Devour, Recover, Stumble, SneezeWait and Sneeze ignore stuns.", new AcceptableValueRange<float>(.1f, 15f)));
        DetectionRange = config.Bind("Detection", "DetectionRange", 20f, new ConfigDescription("Host-only maximum sight range in meters for finding an indoor player.", new AcceptableValueRange<float>(2f, 80f)));
        HuntBlacksiteSoldiers = config.Bind("Prey", "HuntBlacksiteSoldiers", true, "Host-only: hunt Blacksite soldiers when Contracted is installed.");
        WalkSpeed = config.Bind("Movement", "WalkSpeed", 2f, new ConfigDescription("Host-only walking speed in meters per second, bounded by the authored Walk motion envelope.", new AcceptableValueRange<float>(.1f, 2f)));
        // Unless StalkRunSpeed is explicitly stored, a legacy run speed other than 9 becomes its
        // value, clamped to 0.1–9.
        StalkRunSpeed = BindReplacement(config, "Movement", "StalkRunSpeed", 9f, .1f, 9f, "Host-only Stalk run speed in meters per second within twice StrikeRange of the target, capped by the authored Run envelope.", runLegacy, 9f);
        // No legacy value is passed, so an absent StrikeRange always resolves to 3.
        StrikeRange = BindReplacement(config, "Combat", "StrikeRange", 3f, 1f, 3f, "Host-only nominal strike distance in meters; a Strike begins when the target is within StrikeRange + 0.7 meters or closer, where the lips land at the slam.");
        StrikeCooldown = BindReplacement(config, "Combat", "StrikeCooldown", 2f, 0f, 10f, "Host-only seconds after Recover, Stumble or Sneeze before another Strike may begin.", strikeLegacy, 2f);
        MaskedSpawnChance = BindReplacement(config, "Eat", "MaskedSpawnChance", .25f, 0f, 1f, "Host-only chance after successful consumption to sneeze out the eaten player's Masked. No spawn after all players die.");
        MaskedSpawnDelayMin = BindReplacement(config, "Eat", "MaskedSpawnDelayMin", 1f, 0f, 10f, "Host-only minimum delay before the three-second sneeze.");
        MaskedSpawnDelayMax = BindReplacement(config, "Eat", "MaskedSpawnDelayMax", 2f, 0f, 10f, "Host-only maximum sneeze delay; raised to the minimum if reversed.");
        ChatterGapMin = BindReplacement(config, "Audio", "ChatterGapMin", 2f, 0f, 60f, "Local minimum silence between chatter clips; chatter only in Roam/Stalk.");
        ChatterGapMax = BindReplacement(config, "Audio", "ChatterGapMax", 7f, 0f, 60f, "Local maximum chatter silence; raised to the minimum if reversed.");
        StalkBreathGapMin = BindReplacement(config, "Audio", "StalkBreathGapMin", 1.5f, 0f, 60f, "Local minimum silence between StalkRun breath clips; breath only while running in Stalk.");
        StalkBreathGapMax = BindReplacement(config, "Audio", "StalkBreathGapMax", 3f, 0f, 60f, "Local maximum StalkRun breath silence; raised to the minimum if reversed.");
        // Enforce ordering once for values loaded from the file; the handlers below repeat it on
        // later edits. When a handler raises the maximum, that fires the maximum's own handler,
        // whose Order call then changes nothing, so the chain ends.
        Order(MaskedSpawnDelayMin, MaskedSpawnDelayMax);
        Order(ChatterGapMin, ChatterGapMax);
        Order(StalkBreathGapMin, StalkBreathGapMax);
        MaskedSpawnDelayMin.SettingChanged += (_, _) => Order(MaskedSpawnDelayMin, MaskedSpawnDelayMax);
        MaskedSpawnDelayMax.SettingChanged += (_, _) => Order(MaskedSpawnDelayMin, MaskedSpawnDelayMax);
        ChatterGapMin.SettingChanged += (_, _) => Order(ChatterGapMin, ChatterGapMax);
        ChatterGapMax.SettingChanged += (_, _) => Order(ChatterGapMin, ChatterGapMax);
        StalkBreathGapMin.SettingChanged += (_, _) => Order(StalkBreathGapMin, StalkBreathGapMax);
        StalkBreathGapMax.SettingChanged += (_, _) => Order(StalkBreathGapMin, StalkBreathGapMax);
        DebugLogs = config.Bind("Debug", "DebugLogs", false, "Log host/client transitions, game time, target distances and capture token events.");
        LogGait = config.Bind("Debug", "LogGait", false, "Diagnostic only: log the Choir's gait every 0.5 s while it moves and one line per discontinuity (clip change, motion reseed, planner reset, support fallback, root shift or warp, state revision, long frame).");
    }

    /// <summary>
    /// Only the maximum moves and the minimum is never lowered. Example: min 5 and max 3 leave both
    /// at 5, while min 2 and max 7 stay unchanged.
    /// </summary>
    private static void Order(ConfigEntry<float> minimum, ConfigEntry<float> maximum)
    {
        if (maximum.Value < minimum.Value) maximum.Value = minimum.Value;
    }

    /// <summary>
    /// Reads the key as a string with an empty default so the stored text is seen whatever type it
    /// used to have, then removes the definition from the ConfigFile. Returns null when the key is
    /// absent, empty or not a finite number. Otherwise it returns the parsed value even when it
    /// equals oldDefault, leaving the caller to decide whether it counts. The replacement name only
    /// changes the wording of the log line.
    /// </summary>
    private static float? Retire(ConfigFile config, string section, string key, float oldDefault, string replacement)
    {
        var definition = new ConfigDefinition(section, key);
        string value = config.Bind<string>(definition, string.Empty, null).Value;
        config.Remove(definition);
        if (string.IsNullOrEmpty(value)) return null;
        if (!TryFloat(value, out float old))
        {
            Plugin.Log?.LogWarning($"Crooked Choir: removed invalid retired setting [{section}] {key}.");
            return null;
        }
        if (!Same(old, oldDefault))
        {
            Plugin.Log?.LogInfo(replacement == null
                ? $"Crooked Choir: dropped customized retired [{section}] {key}={value}; it has no replacement."
                : $"Crooked Choir: retired customized [{section}] {key}={value}; {replacement} inherits it unless explicitly configured.");
        }
        return old;
    }

    /// <summary>
    /// The raw string is read and the definition removed before the typed Bind, so a missing key
    /// can be told apart from one stored at the default. Precedence is an explicit parseable value,
    /// then a legacy value differing from legacyDefault, then authoredDefault. Unparseable text
    /// falls back to authoredDefault and does not use the legacy value.
    /// </summary>
    private static ConfigEntry<float> BindReplacement(ConfigFile config, string section, string key, float authoredDefault, float minimum, float maximum, string description, float? legacy = null, float legacyDefault = 0f)
    {
        var definition = new ConfigDefinition(section, key);
        string rawValue = config.Bind<string>(definition, string.Empty, null).Value;
        config.Remove(definition);
        bool hadValue = !string.IsNullOrEmpty(rawValue);
        var entry = config.Bind(section, key, authoredDefault, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
        float resolved = authoredDefault;
        if (hadValue)
        {
            if (TryFloat(rawValue, out float stored)) resolved = stored;
            else Plugin.Log?.LogWarning($"Crooked Choir: invalid [{section}] {key}; using authored default.");
        }
        else if (legacy.HasValue && !Same(legacy.Value, legacyDefault)) resolved = legacy.Value;
        // The resolved value is always written back, even when nothing was stored. Example:
        // StalkRunSpeed stored as 12 with range 0.1–9 becomes 9, and the warning below logs it.
        entry.Value = Math.Max(minimum, Math.Min(maximum, resolved));
        if (!Same(entry.Value, resolved))
            Plugin.Log?.LogWarning($"Crooked Choir: [{section}] {key}={resolved} bounded to {entry.Value} by its supported envelope.");
        return entry;
    }

    /// <summary>
    /// An absolute tolerance of 0.0001, so values that went through text, such as 4/3 or
    /// 0.76666665, still match their defaults.
    /// </summary>
    private static bool Same(float a, float b) => Math.Abs(a - b) <= .0001f;

    /// <summary>
    /// Invariant culture makes "1.5" parse the same under any locale. NaN and infinities are
    /// rejected even though TryParse accepts them, so none can reach a clamp or a comparison.
    /// </summary>
    private static bool TryFloat(string value, out float result) =>
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
        !float.IsNaN(result) && !float.IsInfinity(result);
}
