/*
 * Maps the old config layout onto the current sections and retires the old spotlight brightness
 * key. TryMigrate hands the shared migrator a spec made of the legacy spawn weight key, the legacy
 * section names, a table of old keys with fixed string values, and Build. Build lists where each
 * current key comes from. RetireSpotlightIntensity runs afterwards and returns a lumens value only
 * for a parseable setting that differs from 24.
 */
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace SimonSays;

// Legacy-section grouping matches the placement each key had before the consolidation.
// A sentinel distinguishes "key absent" from a genuinely empty value.
internal static class SimonSaysConfigMigration
{
    // Control character: absence can never collide with a real setting value.
    private const string AbsentSentinel = "\0absent";

    internal static bool TryMigrate(ConfigFile config, ManualLogSource log) => LegacyConfigMigrator.TryMigrate(config, log, Spec);

    internal static float? RetireSpotlightIntensity(ConfigFile config, ManualLogSource log)
    {
        // Binding creates an entry whose Value is the on-disk string when the key exists, and the
        // sentinel default otherwise.
        var legacy = config.Bind(RetiredSpotlightIntensity, AbsentSentinel).Value;
        // Always remove the key from the file, even when it had no legacy value.
        config.Remove(RetiredSpotlightIntensity);
        if (legacy == AbsentSentinel)
        {
            return null;
        }
        log?.LogInfo($"[SimonSays] Removed retired setting {RetiredSpotlightIntensity.Section}.{RetiredSpotlightIntensity.Key} = {legacy}; SpotlightLumens now uses HDRP lumens.");
        // Parsing uses the invariant culture. Unparseable text, NaN, or 24 (which maps to the 2000
        // default anyway) yields null and leaves lumens alone. For example, "6" gives 500.
        return float.TryParse(legacy, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !float.IsNaN(value) && value != 24f
            ? MapSpotlightIntensityToLumens(value)
            : null;
    }

    // Scales the retired 0-24 value proportionally onto the 2000 lm default,
    // clamped to the lumens range.
    internal static float MapSpotlightIntensityToLumens(float intensity)
    {
        // NaN would otherwise pass through Round and the Max/Min clamp unchanged, so it maps
        // straight to the default.
        if (float.IsNaN(intensity))
        {
            return 2_000f;
        }
        // Rounded to whole lumens: 1 gives 83.33, stored as 83. Anything above 240 exceeds 20000
        // and is clamped, and negatives become 0.
        var mapped = System.Math.Round(intensity / 24.0 * 2_000.0);
        return (float)System.Math.Max(0.0, System.Math.Min(20_000.0, mapped));
    }

    private static readonly ConfigDefinition LegacySpawnWeight = new("Spawning", "SpawnWeight");
    private static readonly ConfigDefinition RetiredSpotlightIntensity = new("Audio and Presentation", "SpotlightIntensity");
    private static readonly LegacyMigrationSpec Spec = new(
        "SimonSays",
        new[] { LegacySpawnWeight },
        new[] { "Visuals", "Behavior", "Encounter", "Detection" },
        new Dictionary<ConfigDefinition, string>
        {
            [new ConfigDefinition("Movement", "StoppingDistance")] = "3.5",
            [new ConfigDefinition("Encounter", "WordGapSeconds")] = "0.06",
            [new ConfigDefinition("Detection", "TurnAroundYawDegrees")] = "150",
            [new ConfigDefinition("Detection", "AllowTurnAroundInTrapRounds")] = "false"
        },
        Build);

    /// <summary>
    /// The first two arguments are the current section and key, matching SimonSaysConfig's
    /// bindings. A third argument gives the older location for keys that moved between sections.
    /// </summary>
    private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
    {
        output.Carry("General", "Enabled");
        output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 30f);
        output.Carry("Spawning", "MoonWeightOverrides");
        output.Carry("Spawning", "PowerLevel");
        output.Carry("Movement", "ApproachSpeed");
        output.Carry("Movement", "RetreatDuration", new ConfigDefinition("Behavior", "RetreatDuration"));
        output.Carry("Abilities", "RoundsPerEncounter", new ConfigDefinition("Encounter", "RoundsPerEncounter"));
        output.Carry("Abilities", "ComplianceWindowSeconds", new ConfigDefinition("Encounter", "ComplianceWindowSeconds"));
        output.Carry("Abilities", "TrapWindowSeconds", new ConfigDefinition("Encounter", "TrapWindowSeconds"));
        output.Carry("Abilities", "SimonSaysChance", new ConfigDefinition("Encounter", "SimonSaysChance"));
        output.Carry("Abilities", "TwoActionRoundChance", new ConfigDefinition("Encounter", "TwoActionRoundChance"));
        output.Carry("Abilities", "BetweenRoundPause", new ConfigDefinition("Encounter", "BetweenRoundPause"));
        // The retired key is still carried, so RetireSpotlightIntensity finds it in the current
        // section, reads it and removes it.
        output.Carry("Audio and Presentation", "SpotlightIntensity", new ConfigDefinition("Visuals", "SpotlightIntensity"));
        output.Carry("Audio and Presentation", "SpotlightLumens");
        output.Carry("Audio and Presentation", "SpotlightVolumetricDimmer");
        output.Carry("Diagnostics", "DebugLogs", new ConfigDefinition("Behavior", "DebugLogs"));
        output.Carry("Diagnostics", "VanishSmokeForceHdrpShaders", new ConfigDefinition("Visuals", "VanishSmokeForceHdrpShaders"));
    }
}
