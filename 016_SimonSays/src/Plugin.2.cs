/*
 * Holds the optional gib bridge and the config wrapper; the global usings make these namespaces
 * visible in every file of the assembly. On its first request the bridge resolves the gib plugin's
 * API by reflection and binds it to delegates. After any failure it stays disabled for the rest of
 * the session. SimonSaysConfig runs the migrations, then binds every setting and exposes accessors
 * that clamp again on read.
 */
global using BepInEx;
global using BepInEx.Configuration;
global using BepInEx.Logging;
global using HarmonyLib;
global using System.Collections;
global using System.Collections.Generic;
global using System.Linq;
global using UnityEngine;
using System;
using System.Reflection;
using GameNetcodeStuff;

namespace SimonSays;

// BloodFX (com.zenririx.bloodfx) can render this mod's punishment as a gib. It is an
// optional runtime dependency, so every lookup happens late, never references the
// BloodFX type at the call site, and ignores the result when the mod is absent.
internal static class SimonSaysBloodFxBridge
{
    internal const string PluginGuid = "com.zenririx.bloodfx";
    internal const string SourceKey = "SimonSays";
    internal const int GibKindFull = 1;
    private const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";

    /// <summary>
    /// Set before the lookup runs, so a missing plugin or a throwing lookup is not retried on later
    /// requests.
    /// </summary>
    private static bool _resolved;
    /// <summary>
    /// Both delegates stay null when the plugin or its API is absent. Both are bound or neither is.
    /// </summary>
    private static Func<bool> _isAvailable;
    private static Func<PlayerControllerB, string, int, bool> _requestGib;

    internal static bool RequestGib(PlayerControllerB victim, string sourceKey, int kind)
    {
        try
        {
            if (!_resolved)
            {
                Resolve();
            }
            // _requestGib is tested first, so a null _isAvailable is never invoked. The result is
            // true only if the plugin reports itself available and accepts the request.
            return _requestGib != null && _isAvailable() && _requestGib(victim, sourceKey, kind);
        }
        catch (Exception ex)
        {
            // Because _resolved stays true, clearing the delegates turns every later request into
            // a plain false.
            _isAvailable = null;
            _requestGib = null;
            Plugin.Log?.LogWarning($"[SimonSays] Disabled optional BloodFX gib bridge: {ex.GetBaseException().Message}");
            return false;
        }
    }

    private static void Resolve()
    {
        _resolved = true;
        // A missing plugin, or one without a created instance, leaves the bridge unbound without
        // logging.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info.Instance == null)
        {
            return;
        }
        // The API type is looked up by name in the plugin's own assembly. Passing false makes a
        // missing type come back as null instead of throwing.
        var type = info.Instance.GetType().Assembly.GetType(GibApiTypeName, false);
        var isAvailable = type?.GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
        // Only a public static method taking (player, string, int) and returning bool is accepted.
        // Otherwise binding is skipped with a warning.
        var requestGib = type?.GetMethod("RequestGib", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(PlayerControllerB), typeof(string), typeof(int) }, null);
        if (isAvailable == null || requestGib == null || requestGib.ReturnType != typeof(bool))
        {
            Plugin.Log?.LogWarning($"[{Plugin.PluginName}] BloodFX is installed but {GibApiTypeName} is missing or incompatible; punishment keeps the vanilla death.");
            return;
        }
        // Binding delegates once turns later requests into direct calls instead of reflective
        // invokes.
        _isAvailable = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), isAvailable);
        _requestGib = (Func<PlayerControllerB, string, int, bool>)Delegate.CreateDelegate(
            typeof(Func<PlayerControllerB, string, int, bool>), requestGib);
        Plugin.Log?.LogInfo($"[{Plugin.PluginName}] BloodFX gib bridge bound ({GibApiTypeName}).");
    }
}

public sealed class SimonSaysConfig
{
    private const string SectionGeneral = "General";
    private const string SectionSpawning = "Spawning";
    private const string SectionMovement = "Movement";
    private const string SectionAbilities = "Abilities";
    private const string SectionPresentation = "Audio and Presentation";
    private const string SectionDiagnostics = "Diagnostics";

    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> SpawnWeightMultiplier { get; }
    public ConfigEntry<string> MoonWeightOverrides { get; }
    public ConfigEntry<float> PowerLevel { get; }
    public ConfigEntry<float> ApproachSpeed { get; }
    public ConfigEntry<float> RetreatDuration { get; }
    public ConfigEntry<int> RoundsPerEncounter { get; }
    public ConfigEntry<float> ComplianceWindowSeconds { get; }
    public ConfigEntry<float> TrapWindowSeconds { get; }
    public ConfigEntry<float> SimonSaysChance { get; }
    public ConfigEntry<float> TwoActionRoundChance { get; }
    public ConfigEntry<float> BetweenRoundPause { get; }
    public ConfigEntry<float> SpotlightLumens { get; }
    public ConfigEntry<float> SpotlightVolumetricDimmer { get; }
    public ConfigEntry<bool> DebugLogs { get; }
    public ConfigEntry<bool> VanishSmokeForceHdrpShaders { get; }

    public SimonSaysConfig(ConfigFile config)
    {
        // The using declaration keeps the returned scope open until the constructor returns, so
        // every Bind below happens inside it.
        using var _ = ObnoTec.Shared.ConfigPersistence.BeginBinding(config, Plugin.Log, "Simon Says");
        // TryMigrate must run before RetireSpotlightIntensity, because the migration carries the
        // old Visuals spotlight key into the Audio and Presentation section that the retire step
        // reads.
        SimonSaysConfigMigration.TryMigrate(config, Plugin.Log);
        ObnoTec.Shared.ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Simon Says");
        // Read the retired key *before* its binding is added: Bind seeds Value from the on-disk entry when
        // one exists, so a read afterwards would report the default and the legacy setting would be lost.
        float? legacyIntensity = SimonSaysConfigMigration.RetireSpotlightIntensity(config, Plugin.Log);
        Enabled = config.Bind(SectionGeneral, "Enabled", true, "Enable the Simon Says encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
        // AcceptableValueRange makes BepInEx clamp values set through the entry to this range.
        SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f, new ConfigDescription("Multiplier applied to Simon Says' contextual moon/interior spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
        MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty, "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
        PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 2.5f, new ConfigDescription("Indoor enemy power budget cost for Simon Says.", new AcceptableValueRange<float>(0.5f, 20f)));
        ApproachSpeed = config.Bind(SectionMovement, "ApproachSpeed", 3.5f, new ConfigDescription("Movement speed while rolling toward the selected worker.", new AcceptableValueRange<float>(0.1f, 20f)));
        RetreatDuration = config.Bind(SectionMovement, "RetreatDuration", 3f, new ConfigDescription("Seconds Simon stays in place after goodbye begins before vanishing in smoke.", new AcceptableValueRange<float>(0.5f, 15f)));
        RoundsPerEncounter = config.Bind(SectionAbilities, "RoundsPerEncounter", 3, new ConfigDescription("Number of challenges issued during one encounter.", new AcceptableValueRange<int>(1, 8)));
        ComplianceWindowSeconds = config.Bind(SectionAbilities, "ComplianceWindowSeconds", 4f, new ConfigDescription("Seconds available to obey a command prefixed with 'Simon says'.", new AcceptableValueRange<float>(0.75f, 30f)));
        TrapWindowSeconds = config.Bind(SectionAbilities, "TrapWindowSeconds", 0.85f, new ConfigDescription("Seconds after speech that an unprefixed command remains dangerous. Named actions are also judged while their words are spoken.", new AcceptableValueRange<float>(0.5f, 30f)));
        SimonSaysChance = config.Bind(SectionAbilities, "SimonSaysChance", 0.6f, new ConfigDescription("Chance that a round is a genuine 'Simon says' command instead of a trap.", new AcceptableValueRange<float>(0f, 1f)));
        TwoActionRoundChance = config.Bind(SectionAbilities, "TwoActionRoundChance", 0.5f, new ConfigDescription("Chance that a round requests two actions instead of one.", new AcceptableValueRange<float>(0f, 1f)));
        BetweenRoundPause = config.Bind(SectionAbilities, "BetweenRoundPause", 0.05f, new ConfigDescription("Additional pause after a successful genuine command. Traps advance directly into the next command boundary cue.", new AcceptableValueRange<float>(0f, 5f)));
        SpotlightLumens = config.Bind(SectionPresentation, "SpotlightLumens", 2000f, new ConfigDescription("HDRP spotlight brightness in lumens, following the selected player for them and everyone watching. 0 turns it off.", new AcceptableValueRange<float>(0f, 20_000f)));
        // The retired 0-24 value maps onto lumens, but only when it differed from its old default
        // and the lumens key itself is still unchanged.
        if (legacyIntensity.HasValue && SpotlightLumens.Value == 2000f)
        {
            SpotlightLumens.Value = legacyIntensity.Value;
        }
        SpotlightVolumetricDimmer = config.Bind(SectionPresentation, "SpotlightVolumetricDimmer", 1.5f, new ConfigDescription("Brightness multiplier of the spotlight's visible fog beam (HDRP volumetric lighting).", new AcceptableValueRange<float>(0f, 16f)));
        DebugLogs = config.Bind(SectionDiagnostics, "DebugLogs", false, "Write verbose encounter and RPC diagnostics.");
        VanishSmokeForceHdrpShaders = config.Bind(SectionDiagnostics, "VanishSmokeForceHdrpShaders", false, "Force fallback HDRP particle shaders when intact source materials render incorrectly.");
    }

    /// <summary>
    /// These clamp again to the same ranges as the bindings, so a value outside them is still
    /// bounded when read. For example, 0 rounds reads as 1.
    /// </summary>
    public int Rounds => Mathf.Clamp(RoundsPerEncounter.Value, 1, 8);
    public float Window => Mathf.Clamp(ComplianceWindowSeconds.Value, 0.75f, 30f);
    public float TrapWindow => Mathf.Clamp(TrapWindowSeconds.Value, 0.5f, 30f);
    public float SimonChance => Mathf.Clamp01(SimonSaysChance.Value);
    public float TwoActionChance => Mathf.Clamp01(TwoActionRoundChance.Value);
    public float RoundPause => Mathf.Clamp(BetweenRoundPause.Value, 0f, 5f);
}
