/*
 * Moves stale compiled defaults forward and then binds every Moder setting. The ModerConfig
 * constructor first has ModerConfigMigration scan the raw cfg text. For each retuned entry whose
 * stored value and recorded default both still equal an old compiled default, the migration drops
 * it. The constructor then binds each entry in turn, so a dropped entry comes back at the current
 * default, while an edited value loads as stored. All binding runs inside the scope returned by
 * ConfigPersistence.BeginBinding.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Object = UnityEngine.Object;
using Random=UnityEngine.Random;
using ObnoTec.Shared;

namespace DalteBex
{
    /// <summary>
    /// Exposes one ConfigEntry per setting. Each is bound once in the constructor and is read-only
    /// afterwards, so callers read the live Value of each entry rather than a copy taken at
    /// startup.
    /// </summary>
    public sealed class ModerConfig
    {
        /// <summary>
        /// These strings are the bracketed section headers in the cfg file. The migration table
        /// below repeats "Movement", "Moods" and "Presentation" as literals, so renaming a section
        /// here also means updating RetunedDefaults, or those entries stop being found.
        /// </summary>
        private const string SectionGeneral = "General";
        private const string SectionSpawning = "Spawning";
        private const string SectionMoods = "Moods";
        private const string SectionMovement = "Movement";
        private const string SectionCombat = "Combat";
        private const string SectionPatrol = "Patrol";
        private const string SectionSiege = "Siege";
        private const string SectionPresentation = "Presentation";
        private const string SectionDiagnostics = "Diagnostics";

        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        public ConfigEntry<string> MoonOverrides { get; }
        public ConfigEntry<int> HuntWeight { get; }
        public ConfigEntry<int> StalkWeight { get; }
        public ConfigEntry<int> StareWeight { get; }
        public ConfigEntry<int> SiegeWeight { get; }
        public ConfigEntry<float> MoodCooldownSeconds { get; }
        public ConfigEntry<float> WalkSpeed { get; }
        public ConfigEntry<float> ProwlSpeed { get; }
        public ConfigEntry<float> RunSpeed { get; }
        public ConfigEntry<float> ChargeSpeed { get; }
        public ConfigEntry<bool> Invulnerable { get; }
        public ConfigEntry<int> Health { get; }
        public ConfigEntry<float> GrabReach { get; }
        public ConfigEntry<float> CrushChance { get; }
        public ConfigEntry<float> ThrowSpeed { get; }
        public ConfigEntry<float> ChargeMinRange { get; }
        public ConfigEntry<float> ChargeMaxRange { get; }
        public ConfigEntry<float> StareHoldMin { get; }
        public ConfigEntry<float> StareHoldMax { get; }
        public ConfigEntry<float> StareFleeChance { get; }
        public ConfigEntry<float> CloseAttackRange { get; }
        public ConfigEntry<float> StareChargeRange { get; }
        public ConfigEntry<int> ThreatLevel { get; }
        public ConfigEntry<float> TerritoryRadius { get; }
        public ConfigEntry<float> NightApproachStart { get; }
        public ConfigEntry<bool> SiegeEnabled { get; }
        public ConfigEntry<float> ShipEntrySeconds { get; }
        public ConfigEntry<float> EyeEmission { get; }
        public ConfigEntry<bool> VerboseLogging { get; }
        /// <summary>
        /// The body must keep the migration call ahead of every Bind. Once an entry is bound, the
        /// stored value has already been loaded into it.
        /// </summary>
        public ModerConfig(ConfigFile config)
        {
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Moder"))
            {
                // This runs before any Bind in this constructor, on purpose. A retuned entry
                // removed here is bound fresh on the following lines and takes the current
                // default; if binding came first, the old value would already be live.
                ModerConfigMigration.RetuneUntouchedDefaults(config, Plugin.Log);
                Enabled = config.Bind(SectionGeneral, "Enabled", true, "Enable natural Moder spawns. Host-only: every install still registers the creature so host and clients stay in sync.");
                SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f, new ConfigDescription("Host-only multiplier applied to Moder's outdoor moon weights. 0 disables natural spawns.", new AcceptableValueRange<float>(0f, 5f)));
                // An empty default means no moon is overridden. Each override is parsed later by
                // MoonWeightOverrides in ModerSpawnWeights.
                MoonOverrides = config.Bind(SectionSpawning, "MoonOverrides", string.Empty, "Host-only comma-separated base moon weights, e.g. Experimentation:20,Offense:30 or namespace:moon=20. Weights are clamped to 0-100; 0 disables a moon. Unlisted normal moons use weight 20.");
                HuntWeight = config.Bind(SectionMoods, "HuntWeight", 60, new ConfigDescription("Host-only relative weight of the Hunt mood. 0 excludes it from the mood roll.", new AcceptableValueRange<int>(0, 100)));
                StalkWeight = config.Bind(SectionMoods, "StalkWeight", 20, new ConfigDescription("Host-only relative weight of the Stalk mood. 0 excludes it from the mood roll.", new AcceptableValueRange<int>(0, 100)));
                StareWeight = config.Bind(SectionMoods, "StareWeight", 15, new ConfigDescription("Host-only relative weight of the Stare mood. 0 excludes it from the mood roll.", new AcceptableValueRange<int>(0, 100)));
                SiegeWeight = config.Bind(SectionMoods, "SiegeWeight", 5, new ConfigDescription("Host-only relative weight of the Siege mood when siege is enabled and a player is inside the closed ship. 0 excludes it from the mood roll.", new AcceptableValueRange<int>(0, 100)));
                MoodCooldownSeconds = config.Bind(SectionMoods, "MoodCooldownSeconds", 60f, new ConfigDescription("Host-only minimum seconds between mood rolls.", new AcceptableValueRange<float>(1f, 600f)));
                WalkSpeed = config.Bind(SectionMovement, "WalkSpeed", 1.6f, new ConfigDescription("Host-only wandering speed in metres per second.", new AcceptableValueRange<float>(0.1f, 30f)));
                ProwlSpeed = config.Bind(SectionMovement, "ProwlSpeed", 1f, new ConfigDescription("Host-only stalking speed in metres per second.", new AcceptableValueRange<float>(0.1f, 30f)));
                RunSpeed = config.Bind(SectionMovement, "RunSpeed", 8.5f, new ConfigDescription("Host-only chase speed in metres per second.", new AcceptableValueRange<float>(0.1f, 30f)));
                ChargeSpeed = config.Bind(SectionMovement, "ChargeSpeed", 10f, new ConfigDescription("Host-only charge speed in metres per second.", new AcceptableValueRange<float>(0.1f, 30f)));
                Invulnerable = config.Bind(SectionCombat, "Invulnerable", true, "Ignore damage to Moder. Restart after changing so EnemyType.canDie and Dawn tags agree; keep this value identical on every install.");
                Health = config.Bind(SectionCombat, "Health", 40, new ConfigDescription("Host-authoritative hit points when Invulnerable is false. Applied to newly spawned Moder instances.", new AcceptableValueRange<int>(1, 1000)));
                GrabReach = config.Bind(SectionCombat, "GrabReach", 2.6f, new ConfigDescription("Host-only maximum grab distance in metres from the torso's right hand; line of sight is still required.", new AcceptableValueRange<float>(0.1f, 10f)));
                CrushChance = config.Bind(SectionCombat, "CrushChance", 0.6f, new ConfigDescription("Host-only chance to crush a grabbed player rather than throw them.", new AcceptableValueRange<float>(0f, 1f)));
                ThrowSpeed = config.Bind(SectionCombat, "ThrowSpeed", 28f, new ConfigDescription("Launch speed in metres per second at 35 degrees above the ground. Keep this value identical on every install; the victim applies the throw force.", new AcceptableValueRange<float>(1f, 100f)));
                ChargeMinRange = config.Bind(SectionCombat, "ChargeMinRange", 12f, new ConfigDescription("Host-only minimum target distance in metres to begin a charge. Keep at or below ChargeMaxRange.", new AcceptableValueRange<float>(0f, 100f)));
                ChargeMaxRange = config.Bind(SectionCombat, "ChargeMaxRange", 25f, new ConfigDescription("Host-only maximum target distance in metres to begin a charge. Keep at or above ChargeMinRange.", new AcceptableValueRange<float>(0f, 100f)));
                StareHoldMin = config.Bind(SectionCombat, "StareHoldMin", 6f, new ConfigDescription("Host-only minimum stare-hold duration in seconds. Keep at or below StareHoldMax.", new AcceptableValueRange<float>(0f, 60f)));
                StareHoldMax = config.Bind(SectionCombat, "StareHoldMax", 12f, new ConfigDescription("Host-only maximum stare-hold duration in seconds. Keep at or above StareHoldMin.", new AcceptableValueRange<float>(0f, 60f)));
                StareFleeChance = config.Bind(SectionCombat, "StareFleeChance", 0.7f, new ConfigDescription("Host-only chance to flee after a stare rather than attack.", new AcceptableValueRange<float>(0f, 1f)));
                CloseAttackRange = config.Bind(SectionCombat, "CloseAttackRange", 4f, new ConfigDescription("Host-only horizontal distance in metres within which Moder attacks a player it can see, whatever its mood or stare (the Siege doorway stare keeps its own rules). 0 turns the rule off.", new AcceptableValueRange<float>(0f, 10f)));
                StareChargeRange = config.Bind(SectionCombat, "StareChargeRange", 10f, new ConfigDescription("Host-only target distance in metres within which a finished stare always attacks (a charge inside the charge range, otherwise a chase) rather than flees; not at the Siege doorway. 0 turns the rule off.", new AcceptableValueRange<float>(0f, 30f)));
                ThreatLevel = config.Bind(SectionCombat, "ThreatLevel", 18, new ConfigDescription("Threat level other monsters see in the Moder (a Forest Giant is 18): Old Birds target him and Baboon Hawks keep away. 0 hides him from them. Read where the other monster's AI runs, normally the host.", new AcceptableValueRange<int>(0, 30)));
                TerritoryRadius = config.Bind(SectionPatrol, "TerritoryRadius", 60f, new ConfigDescription("Host-only radius in metres of the landmark ring the Moder patrols around its spawn point when it has no target.", new AcceptableValueRange<float>(30f, 150f)));
                NightApproachStart = config.Bind(SectionPatrol, "NightApproachStart", 0.55f, new ConfigDescription("Host-only day fraction (0 = landing, 1 = midnight) after which the idle patrol drifts toward the ship every second landmark; 1 effectively disables it.", new AcceptableValueRange<float>(0.1f, 1f)));
                SiegeEnabled = config.Bind(SectionSiege, "SiegeEnabled", true, "Host-only: allow the Siege mood and the ship-door rip attack.");
                ShipEntrySeconds = config.Bind(SectionSiege, "ShipEntrySeconds", 30f, new ConfigDescription("Host-only ship pursuit window in seconds, starting when Moder opens the doors. Open doors also allow ship-room targets; a pursuit still ends when its window expires.", new AcceptableValueRange<float>(0f, 300f)));
                EyeEmission = config.Bind(SectionPresentation, "EyeEmission", 6f, new ConfigDescription("Local eye emission intensity scale; 0 disables both the eye glow and the small eye point light (the light itself is not scaled).", new AcceptableValueRange<float>(0f, 20f)));
                VerboseLogging = config.Bind(SectionDiagnostics, "VerboseLogging", false, "Write verbose Moder state, attack and animation-event diagnostics on this install.");
            }
        }
    }

    // Migration of old compiled defaults. A value the player never edited can safely follow the
    // current default; anything else is treated as a player choice and is never rewritten.
    internal static class ModerConfigMigration
    {
        private const string CreatureName = "Moder";
        /// <summary>
        /// BepInEx writes a "# Default value: X" comment above each entry it saves. Matching this
        /// prefix tells the scanner which default the file was written with.
        /// </summary>
        private const string DefaultValueComment = "# Default value:";

        /// <summary>
        /// Pairs each setting with its previous compiled default. Current defaults: RunSpeed 8.5
        /// (old 7), ChargeSpeed 10 (old 8), EyeEmission 6 (old 3), HuntWeight 60 (old 40),
        /// StalkWeight 20 (old 30), StareWeight 15 (old 20), SiegeWeight 5 (old 10). Integer
        /// weights are stored as floats because stored text such as "40" parses to exactly 40f.
        /// </summary>
        private static readonly KeyValuePair<ConfigDefinition, float>[] RetunedDefaults = {
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Movement", "RunSpeed"), 7f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Movement", "ChargeSpeed"), 8f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Presentation", "EyeEmission"), 3f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Moods", "HuntWeight"), 40f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Moods", "StalkWeight"), 30f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Moods", "StareWeight"), 20f),
            new KeyValuePair<ConfigDefinition, float>(new ConfigDefinition("Moods", "SiegeWeight"), 10f),
        };

        /// <summary>
        /// Works on the raw file lines, not on bound entries, because it has to run before anything
        /// is bound. An entry is reset only when both its value and its "# Default value" comment
        /// equal the old default. That pairing tells an untouched value apart from a player who
        /// chose that number under a newer default.
        /// </summary>
        internal static void RetuneUntouchedDefaults(ConfigFile config, ManualLogSource log)
        {
            string path = config.ConfigFilePath;
            // If the file does not exist yet, nothing has been stored, and the normal binds write
            // current defaults.
            if (!File.Exists(path)) return;

            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e)
            {
                log?.LogWarning("[" + CreatureName + "] Could not read the config to apply changed defaults: " + e.Message + " Stored values are kept.");
                return;
            }

            foreach (KeyValuePair<ConfigDefinition, float> retuned in RetunedDefaults)
            {
                string stored;
                string recordedDefault;
                // Example: under [Movement], "# Default value: 7" followed by "RunSpeed = 7"
                // matches and is reset to 8.5. "RunSpeed = 7.5" does not match. "RunSpeed = 7"
                // under a recorded default of 8.5 also does not match, because that is a
                // deliberate choice.
                if (TryReadStoredEntry(lines, retuned.Key, out stored, out recordedDefault)
                    && IsExactly(stored, retuned.Value)
                    && IsExactly(recordedDefault, retuned.Value))
                {
                    // Bind and remove the stored entry so it is dropped and the later binding takes the current default.
                    config.Bind(retuned.Key, stored, null);
                    config.Remove(retuned.Key);
                    log?.LogInfo("[" + CreatureName + "] " + retuned.Key.Section + "." + retuned.Key.Key + " was still at the old default " + stored + " and now uses the current default.");
                }
            }
        }

        /// <summary>
        /// Scans every line and tracks the current section and the most recent default comment.
        /// Returns true if the key appears in the section. When a key occurs more than once, the
        /// last occurrence's value and default win. A null recordedDefault means no default comment
        /// sat directly above the key.
        /// </summary>
        private static bool TryReadStoredEntry(string[] lines, ConfigDefinition definition, out string value, out string recordedDefault)
        {
            value = null;
            recordedDefault = null;
            bool found = false;
            string section = string.Empty;
            string pendingDefault = null;
            foreach (string raw in lines)
            {
                // Trimming lets indented headers, comments and keys match the same way as
                // flush-left ones.
                string line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // Any other comment line keeps the pending default. That lets a description or
                    // acceptable-range comment sit between the default comment and the key.
                    if (line.StartsWith(DefaultValueComment, StringComparison.Ordinal)) pendingDefault = line.Substring(DefaultValueComment.Length).Trim();
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    // A new section discards any pending default, so a comment cannot carry over
                    // to a key in the next section.
                    pendingDefault = null;
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals >= 0
                    && string.Equals(section, definition.Section, StringComparison.Ordinal)
                    && string.Equals(line.Substring(0, equals).Trim(), definition.Key, StringComparison.Ordinal))
                {
                    // Everything after the first '=' is the value, trimmed. A value that itself
                    // contains '=' is kept whole.
                    value = line.Substring(equals + 1).Trim();
                    recordedDefault = pendingDefault;
                    found = true;
                }
                // Any non-comment line, including a blank one, clears the pending default. The
                // default comment therefore counts only if it belongs to the comment block
                // directly above this key.
                pendingDefault = null;
            }
            return found;
        }

        /// <summary>
        /// Parses with the invariant culture, so "8.5" reads the same on every locale. Comparison
        /// is exact float equality. Null or unparsable text returns false, so that entry is left
        /// alone.
        /// </summary>
        private static bool IsExactly(string value, float expected)
        {
            float parsed;
            return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed == expected;
        }
    }
}
