/*
 * Binds every Simon Says tunable to the BepInEx config file inside a ConfigPersistence binding
 * scope. Before any entry is bound, the config and its section names are migrated, and a retired
 * spotlight intensity setting is taken out. That retired value overrides SpotlightLumens only
 * while the lumens entry still holds its default. The accessors at the end clamp six raw entries
 * again to the same ranges as their AcceptableValueRange. Callers reading those accessors
 * therefore get in-range values on every access.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ObnoTec.Shared;

namespace SimonSays
{
    /// <summary>
    /// Every Simon Says tunable. Read through a computed accessor so a
    /// changed value applies to the very next round.
    /// </summary>
    public sealed class SimonSaysConfig
    {
        /// <summary>
        /// These strings are the section keys the entries are stored under; each Bind call below
        /// pairs one of them with a key name.
        /// </summary>
        private const string SectionGeneral = "General";
        private const string SectionSpawning = "Spawning";
        private const string SectionMovement = "Movement";
        private const string SectionAbilities = "Abilities";
        private const string SectionPresentation = "Audio and Presentation";
        private const string SectionDiagnostics = "Diagnostics";

        /// <summary>
        /// The entries stay public so raw values can be read or set. Rounds, Window, TrapWindow,
        /// SimonChance, TwoActionChance and RoundPause at the end are clamped views of six of them.
        /// </summary>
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
            // The scope returned by BeginBinding is disposed only after the last Bind call, so
            // every entry and the lumens override happen inside it.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Simon Says"))
            {
            SimonSaysConfigMigration.TryMigrate(config, Plugin.Log);
            ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Simon Says");
            // The result is kept until SpotlightLumens is bound, because the override needs that
            // entry to exist before it can be compared with its default.
            float? migratedLegacySpotlight = SimonSaysConfigMigration.RetireSpotlightIntensity(config, Plugin.Log);

            Enabled = config.Bind(SectionGeneral, "Enabled", true, "Enable the Simon Says encounter. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");

            SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f, new ConfigDescription("Multiplier applied to Simon Says' contextual moon/interior spawn policy. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
            // This entry has no ConfigDescription range, so any string is stored as typed.
            MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty, "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
            PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 2.5f, new ConfigDescription("Indoor enemy power budget cost for Simon Says.", new AcceptableValueRange<float>(0.5f, 20f)));

            ApproachSpeed = config.Bind(SectionMovement, "ApproachSpeed", 3.5f, new ConfigDescription("Movement speed while rolling toward the selected worker.", new AcceptableValueRange<float>(0.1f, 20f)));
            RetreatDuration = config.Bind(SectionMovement, "RetreatDuration", 1.5f, new ConfigDescription("Seconds Simon stays in place after goodbye begins before vanishing in smoke.", new AcceptableValueRange<float>(0.5f, 15f)));

            RoundsPerEncounter = config.Bind(SectionAbilities, "RoundsPerEncounter", 3, new ConfigDescription("Number of challenges issued during one encounter.", new AcceptableValueRange<int>(1, 8)));
            ComplianceWindowSeconds = config.Bind(SectionAbilities, "ComplianceWindowSeconds", 4f, new ConfigDescription("Seconds available to obey a command prefixed with 'Simon says'.", new AcceptableValueRange<float>(0.75f, 30f)));
            TrapWindowSeconds = config.Bind(SectionAbilities, "TrapWindowSeconds", 0.85f, new ConfigDescription("Seconds after speech that an unprefixed command remains dangerous. Named actions are also judged while their words are spoken.", new AcceptableValueRange<float>(0.5f, 30f)));
            SimonSaysChance = config.Bind(SectionAbilities, "SimonSaysChance", 0.6f, new ConfigDescription("Chance that a round is a genuine 'Simon says' command instead of a trap.", new AcceptableValueRange<float>(0f, 1f)));
            TwoActionRoundChance = config.Bind(SectionAbilities, "TwoActionRoundChance", 0.5f, new ConfigDescription("Chance that a round requests two actions instead of one.", new AcceptableValueRange<float>(0f, 1f)));
            BetweenRoundPause = config.Bind(SectionAbilities, "BetweenRoundPause", 0.05f, new ConfigDescription("Minimum extra pause after a passed genuine command; passed rounds always allow a short 0.35 s chime beat before the next command cue.", new AcceptableValueRange<float>(0f, 5f)));

            SpotlightLumens = config.Bind(SectionPresentation, "SpotlightLumens", 2000f, new ConfigDescription("HDRP spotlight brightness in lumens, following the selected player for them and everyone watching. 0 turns it off.", new AcceptableValueRange<float>(0f, 20000f)));
            // The legacy value replaces the lumens only while the entry still equals its default
            // 2000, so a lumens value the user set is kept. For example, a stored 3500 stays 3500,
            // while a stored 2000 takes the migrated value. Exact float equality holds here
            // because 2000 is exactly representable.
            if (migratedLegacySpotlight.HasValue && SpotlightLumens.Value == 2000f)
            {
                SpotlightLumens.Value = migratedLegacySpotlight.Value;
            }
            SpotlightVolumetricDimmer = config.Bind(SectionPresentation, "SpotlightVolumetricDimmer", 1.5f, new ConfigDescription("Brightness multiplier of the spotlight's visible fog beam (HDRP volumetric lighting).", new AcceptableValueRange<float>(0f, 16f)));

            DebugLogs = config.Bind(SectionDiagnostics, "DebugLogs", false, "Write verbose encounter and RPC diagnostics.");
            VanishSmokeForceHdrpShaders = config.Bind(SectionDiagnostics, "VanishSmokeForceHdrpShaders", false, "Force fallback HDRP particle shaders when intact source materials render incorrectly.");
            }
        }

        /// <summary>
        /// These re-clamp at every read, matching the bound ranges. For example, a
        /// RoundsPerEncounter of 12 yields 8, and a ComplianceWindowSeconds of 0.5 yields a Window
        /// of 0.75.
        /// </summary>
        public int Rounds => Mathf.Clamp(RoundsPerEncounter.Value, 1, 8);
        public float Window => Mathf.Clamp(ComplianceWindowSeconds.Value, 0.75f, 30f);
        public float TrapWindow => Mathf.Clamp(TrapWindowSeconds.Value, 0.5f, 30f);
        /// <summary>
        /// Both chances are forced into 0–1, so 1.3 reads as 1 and -0.2 reads as 0.
        /// </summary>
        public float SimonChance => Mathf.Clamp01(SimonSaysChance.Value);
        public float TwoActionChance => Mathf.Clamp01(TwoActionRoundChance.Value);
        /// <summary>
        /// RoundPause is kept within 0–5 seconds.
        /// </summary>
        public float RoundPause => Mathf.Clamp(BetweenRoundPause.Value, 0f, 5f);
    }
}
