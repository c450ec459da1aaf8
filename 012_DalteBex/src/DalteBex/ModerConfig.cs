/*
 * Binds every tunable for the creature to a BepInEx ConfigFile and exposes each as a get-only
 * ConfigEntry property that other code reads through its Value. The constructor opens a binding
 * scope from ConfigPersistence, runs the legacy-default migration, then binds each key under one
 * of the section constants. Keys bound with a ConfigDescription carry an AcceptableValueRange, so
 * BepInEx clamps out-of-range file or runtime values into that range; keys bound with a plain
 * string carry no range. The description text marks which keys only the host reads and which each
 * install reads.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace DalteBex;

/// <summary>
/// Host-owned tuning. Host-only keys still live on every install, but natural
/// spawning, AI and combat define reality from the host's file. Keep
/// Invulnerable and ThrowSpeed identical everywhere because those values are
/// also applied locally. Legacy files migrate before binding through
/// RetuneUntouchedDefaults.
/// </summary>
public sealed class ModerConfig
{
    /// <summary>
    /// Section names are part of each entry's identity in the .cfg file; renaming one, or any key
    /// string below, makes Bind look up a new entry that starts at its default and leaves the old
    /// value behind under the old name.
    /// </summary>
    private const string SectionGeneral      = "General";
    private const string SectionSpawning     = "Spawning";
    private const string SectionMoods        = "Moods";
    private const string SectionMischief     = "Mischief";
    private const string SectionHypnosis     = "Hypnosis";
    private const string SectionMovement     = "Movement";
    private const string SectionCombat       = "Combat";
    private const string SectionPatrol       = "Patrol";
    private const string SectionSiege        = "Siege";
    private const string SectionPresentation = "Presentation";
    private const string SectionDiagnostics  = "Diagnostics";

    /// <summary>
    /// Each property is set once in the constructor, but the ConfigEntry it holds is mutable, so a
    /// changed Value is seen by code that reads entry.Value at the time it needs it.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; }

    public ConfigEntry<float> SpawnWeightMultiplier { get; }

    public ConfigEntry<string> MoonOverrides { get; }

    public ConfigEntry<int> HuntWeight { get; }

    public ConfigEntry<int> StalkWeight { get; }

    public ConfigEntry<int> StareWeight { get; }

    public ConfigEntry<int> SiegeWeight { get; }

    public ConfigEntry<float> MoodCooldownSeconds { get; }

    public ConfigEntry<bool> DynamicDirectorEnabled { get; }

    public ConfigEntry<float> InitialAgitation { get; }

    public ConfigEntry<float> AgitationDecayPerSecond { get; }

    public ConfigEntry<bool> BluffChargeEnabled { get; }

    public ConfigEntry<bool> ScrapOfferingEnabled { get; }

    public ConfigEntry<float> OfferingTruceSeconds { get; }

    public ConfigEntry<bool> PreSiegeHarassmentEnabled { get; }

    // Hypnosis is applied locally by the affected player's client.
    public ConfigEntry<bool> HypnosisEnabled { get; }

    public ConfigEntry<float> HypnosisRange { get; }

    public ConfigEntry<float> HypnosisMouseResistance { get; }

    public ConfigEntry<float> HypnosisPullDegreesPerSecond { get; }

    public ConfigEntry<float> HypnosisBreakAngle { get; }

    public ConfigEntry<float> HypnosisImmunitySeconds { get; }

    public ConfigEntry<float> WalkSpeed { get; }

    public ConfigEntry<float> ProwlSpeed { get; }

    public ConfigEntry<float> RunSpeed { get; }

    public ConfigEntry<float> ChargeSpeed { get; }

    public ConfigEntry<bool> Invulnerable { get; }

    // Health is used only while Invulnerable is false and applies to newly
    // spawned instances only.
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
    /// Bind returns the existing entry when the same section and key are already bound in this
    /// ConfigFile, so a second instance built on the same file shares these entries.
    /// </summary>
    public ModerConfig(ConfigFile config)
    {
        // The scope returned by BeginBinding covers the migration and every Bind, and is disposed
        // when the block ends, also when one of them throws.
        using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Moder"))
        {
            // Runs before the first Bind, so whatever it changes in the file is what the Bind
            // calls below read, rather than entries already created from defaults.
            ModerConfigMigration.RetuneUntouchedDefaults(config, Plugin.Log);

            // Bound with a plain string description, so no AcceptableValue is attached; the same
            // holds for the other bool keys and for MoonOverrides.
            Enabled = config.Bind(
                SectionGeneral,
                "Enabled",
                true,
                "Enable natural Moder spawns. Host-only: every install still registers the creature so host and clients stay in sync.");

            // Clamped to 0-5: a file value of 7 is read back as 5, and a negative one as 0.
            SpawnWeightMultiplier = config.Bind(
                SectionSpawning,
                "SpawnWeightMultiplier",
                1f,
                new ConfigDescription(
                    "Host-only multiplier applied to Moder's outdoor moon weights. 0 disables natural spawns.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // Any text is stored as written; nothing in this class parses or checks the
            // moon:weight format, and with the empty default every normal moon falls under the
            // unlisted-moon rule in the description.
            MoonOverrides = config.Bind(
                SectionSpawning,
                "MoonOverrides",
                string.Empty,
                "Host-only comma-separated base moon weights, e.g. Experimentation:20,Offense:30 or namespace:moon=20. Weights are clamped to 0-100; 0 disables a moon. Unlisted normal moons use weight 20.");

            // Each mood weight is clamped to 0-100 on its own; the defaults 25, 35, 30 and 10 add
            // up to 100, but nothing here requires the four to reach any total.
            HuntWeight = config.Bind(
                SectionMoods,
                "HuntWeight",
                25,
                new ConfigDescription(
                    "Host-only base relative weight of the Hunt mood (scaled dynamically by Agitation when DynamicDirectorEnabled is true). 0 excludes it from the mood roll.",
                    new AcceptableValueRange<int>(0, 100)));

            StalkWeight = config.Bind(
                SectionMoods,
                "StalkWeight",
                35,
                new ConfigDescription(
                    "Host-only base relative weight of the Stalk mood (scaled dynamically by Agitation when DynamicDirectorEnabled is true). 0 excludes it from the mood roll.",
                    new AcceptableValueRange<int>(0, 100)));

            StareWeight = config.Bind(
                SectionMoods,
                "StareWeight",
                30,
                new ConfigDescription(
                    "Host-only base relative weight of the Stare mood (scaled dynamically by Agitation when DynamicDirectorEnabled is true). 0 excludes it from the mood roll.",
                    new AcceptableValueRange<int>(0, 100)));

            SiegeWeight = config.Bind(
                SectionMoods,
                "SiegeWeight",
                10,
                new ConfigDescription(
                    "Host-only base relative weight of the Siege mood when siege is enabled and a player is inside the closed ship. 0 excludes it from the mood roll.",
                    new AcceptableValueRange<int>(0, 100)));

            // The 1-600 range keeps the cooldown from reaching zero: a file value of 0 is read
            // back as 1 second.
            MoodCooldownSeconds = config.Bind(
                SectionMoods,
                "MoodCooldownSeconds",
                60f,
                new ConfigDescription(
                    "Host-only minimum seconds between mood rolls.",
                    new AcceptableValueRange<float>(1f, 600f)));

            DynamicDirectorEnabled = config.Bind(
                SectionMischief,
                "DynamicDirectorEnabled",
                true,
                "Host-only: enable the reactive Curiosity/Mischief vs. Agitation director so Moder opens mischievous and escalates when provoked.");

            // Clamped to the same 0-100 scale; the default of 15 sits near the low end.
            InitialAgitation = config.Bind(
                SectionMischief,
                "InitialAgitation",
                15f,
                new ConfigDescription(
                    "Host-only starting Agitation (0-100) when Moder spawns. Low values start curious and mischievous.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Clamped to 0-10 per second, so 0 is accepted and anything above 10 is read back as
            // 10.
            AgitationDecayPerSecond = config.Bind(
                SectionMischief,
                "AgitationDecayPerSecond",
                1.8f,
                new ConfigDescription(
                    "Host-only passive Agitation decay per second toward the time-of-day baseline when unprovoked.",
                    new AcceptableValueRange<float>(0f, 10f)));

            BluffChargeEnabled = config.Bind(
                SectionMischief,
                "BluffChargeEnabled",
                true,
                "Host-only: allow non-lethal mock/bluff charges that brake short at low-to-mid Agitation.");

            ScrapOfferingEnabled = config.Bind(
                SectionMischief,
                "ScrapOfferingEnabled",
                true,
                "Host-only: dropping a scrap item in front of Moder calms Agitation sharply and grants a temporary truce.");

            // Truce length is clamped to 5-180 seconds, so this key cannot set a truce shorter
            // than 5 seconds.
            OfferingTruceSeconds = config.Bind(
                SectionMischief,
                "OfferingTruceSeconds",
                45f,
                new ConfigDescription(
                    "Host-only truce duration in seconds after a player offers scrap to Moder.",
                    new AcceptableValueRange<float>(5f, 180f)));

            PreSiegeHarassmentEnabled = config.Bind(
                SectionMischief,
                "PreSiegeHarassmentEnabled",
                true,
                "Host-only: on the first calm visit to a closed ship, loom and rattle the door once before escalating to DoorRip.");

            // This and the other Hypnosis keys, EyeEmission and VerboseLogging have descriptions
            // without the Host-only mark, since each install reads its own value for them.
            HypnosisEnabled = config.Bind(
                SectionHypnosis,
                "HypnosisEnabled",
                true,
                "Enable intentional standing eye-contact hypnosis while Moder is reared upright in Stare Hold (WASD stays unlocked).");

            // Clamped to 10-60 metres; a value of 5 in the file is read back as 10.
            HypnosisRange = config.Bind(
                SectionHypnosis,
                "HypnosisRange",
                35f,
                new ConfigDescription(
                    "Maximum distance in metres at which Moder's standing gaze can engage hypnosis.",
                    new AcceptableValueRange<float>(10f, 60f)));

            // The 0.05 floor keeps this look scale from being set to 0.
            HypnosisMouseResistance = config.Bind(
                SectionHypnosis,
                "HypnosisMouseResistance",
                0.22f,
                new ConfigDescription(
                    "Local mouse look scale while fighting away from Moder's eyes (lower values feel heavier to break free from).",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            // Clamped to 0-90 degrees per second; at the default 26, a constant pull closes a
            // 60-degree offset in about 2.3 seconds (60 / 26).
            HypnosisPullDegreesPerSecond = config.Bind(
                SectionHypnosis,
                "HypnosisPullDegreesPerSecond",
                26f,
                new ConfigDescription(
                    "Local angular pull speed in degrees per second drawing the camera back toward Moder's eyes.",
                    new AcceptableValueRange<float>(0f, 90f)));

            // Clamped to 25-120 degrees, so this key cannot set a break angle below 25 degrees.
            HypnosisBreakAngle = config.Bind(
                SectionHypnosis,
                "HypnosisBreakAngle",
                60f,
                new ConfigDescription(
                    "Degrees away from Moder's eyes required to break hypnosis by mouse effort.",
                    new AcceptableValueRange<float>(25f, 120f)));

            // The 0-30 range includes 0, so the cooldown after breaking free can be set to zero
            // seconds.
            HypnosisImmunitySeconds = config.Bind(
                SectionHypnosis,
                "HypnosisImmunitySeconds",
                5f,
                new ConfigDescription(
                    "Personal immunity cooldown in seconds after fighting free of hypnosis.",
                    new AcceptableValueRange<float>(0f, 30f)));

            // All four speeds share the 0.1-30 m/s range, so none can be set to zero; their
            // defaults rise from Prowl 1 through Walk 1.6 and Run 8.5 to Charge 10, but each key
            // is clamped on its own and that order is not enforced.
            WalkSpeed = config.Bind(
                SectionMovement,
                "WalkSpeed",
                1.6f,
                new ConfigDescription(
                    "Host-only wandering speed in metres per second.",
                    new AcceptableValueRange<float>(0.1f, 30f)));

            ProwlSpeed = config.Bind(
                SectionMovement,
                "ProwlSpeed",
                1f,
                new ConfigDescription(
                    "Host-only stalking speed in metres per second.",
                    new AcceptableValueRange<float>(0.1f, 30f)));

            RunSpeed = config.Bind(
                SectionMovement,
                "RunSpeed",
                8.5f,
                new ConfigDescription(
                    "Host-only chase speed in metres per second.",
                    new AcceptableValueRange<float>(0.1f, 30f)));

            ChargeSpeed = config.Bind(
                SectionMovement,
                "ChargeSpeed",
                10f,
                new ConfigDescription(
                    "Host-only charge speed in metres per second.",
                    new AcceptableValueRange<float>(0.1f, 30f)));

            Invulnerable = config.Bind(
                SectionCombat,
                "Invulnerable",
                true,
                "Ignore damage to Moder. Restart after changing so EnemyType.canDie and Dawn tags agree; keep this value identical on every install.");

            // Clamped to 1-1000, so a file value of 0 is read back as 1 hit point.
            Health = config.Bind(
                SectionCombat,
                "Health",
                40,
                new ConfigDescription(
                    "Host-authoritative hit points when Invulnerable is false. Applied to newly spawned Moder instances.",
                    new AcceptableValueRange<int>(1, 1000)));

            // Clamped to 0.1-10 metres around the default of 2.6.
            GrabReach = config.Bind(
                SectionCombat,
                "GrabReach",
                2.6f,
                new ConfigDescription(
                    "Host-only maximum grab distance in metres from the torso's right hand; line of sight is still required.",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            // A probability clamped to 0-1; the description calls it a maximum, so the default 0.6
            // is the ceiling that the Agitation scaling works under rather than a fixed chance.
            CrushChance = config.Bind(
                SectionCombat,
                "CrushChance",
                0.6f,
                new ConfigDescription(
                    "Host-only maximum chance to crush a grabbed player rather than throw them (gated and scaled by Agitation when DynamicDirectorEnabled is true).",
                    new AcceptableValueRange<float>(0f, 1f)));

            // At 28 m/s and the stated 35-degree angle, the launch splits into about 22.9 m/s
            // horizontal (28 × cos 35°) and 16.1 m/s vertical (28 × sin 35°); the 1-100 clamp
            // keeps the speed positive.
            ThrowSpeed = config.Bind(
                SectionCombat,
                "ThrowSpeed",
                28f,
                new ConfigDescription(
                    "Launch speed in metres per second at 35 degrees above the ground for lethal throws. Keep this value identical on every install; the victim applies the throw force.",
                    new AcceptableValueRange<float>(1f, 100f)));

            // Min and max are each clamped to 0-100 without being compared, so a file with
            // ChargeMinRange 30 and ChargeMaxRange 20 keeps both values as written.
            ChargeMinRange = config.Bind(
                SectionCombat,
                "ChargeMinRange",
                12f,
                new ConfigDescription(
                    "Host-only minimum target distance in metres to begin a charge. Keep at or below ChargeMaxRange.",
                    new AcceptableValueRange<float>(0f, 100f)));

            ChargeMaxRange = config.Bind(
                SectionCombat,
                "ChargeMaxRange",
                25f,
                new ConfigDescription(
                    "Host-only maximum target distance in metres to begin a charge. Keep at or above ChargeMinRange.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Like the charge pair, the two stare-hold bounds are each clamped only to 0-60; with
            // the defaults they span 6 to 12 seconds.
            StareHoldMin = config.Bind(
                SectionCombat,
                "StareHoldMin",
                6f,
                new ConfigDescription(
                    "Host-only minimum stare-hold duration in seconds. Keep at or below StareHoldMax.",
                    new AcceptableValueRange<float>(0f, 60f)));

            StareHoldMax = config.Bind(
                SectionCombat,
                "StareHoldMax",
                12f,
                new ConfigDescription(
                    "Host-only maximum stare-hold duration in seconds. Keep at or above StareHoldMin.",
                    new AcceptableValueRange<float>(0f, 60f)));

            // Clamped to 0-1; at the default 0.7, the remaining 0.3 is the attack case the
            // description sets against fleeing.
            StareFleeChance = config.Bind(
                SectionCombat,
                "StareFleeChance",
                0.7f,
                new ConfigDescription(
                    "Host-only chance to flee after a stare rather than attack.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // 0 lies inside the 0-10 range and, per the description, turns the rule off;
            // StareChargeRange below follows the same pattern with a 0-30 range.
            CloseAttackRange = config.Bind(
                SectionCombat,
                "CloseAttackRange",
                4f,
                new ConfigDescription(
                    "Host-only horizontal distance in metres within which an agitated Moder attacks a player in its face (the Siege doorway stare keeps its own rules). 0 turns the rule off.",
                    new AcceptableValueRange<float>(0f, 10f)));

            StareChargeRange = config.Bind(
                SectionCombat,
                "StareChargeRange",
                14f,
                new ConfigDescription(
                    "Host-only target distance in metres within which a finished stare escalates closely (charge if inside charge range with clear line, else chase; tempered by Agitation when DynamicDirectorEnabled is true). 0 turns the rule off.",
                    new AcceptableValueRange<float>(0f, 30f)));

            // An int clamped to 0-30; the default 18 equals the Forest Giant figure in the
            // description, and 0 is the setting that hides him.
            ThreatLevel = config.Bind(
                SectionCombat,
                "ThreatLevel",
                18,
                new ConfigDescription(
                    "Threat level other monsters see in the Moder (a Forest Giant is 18): Old Birds target him and Baboon Hawks keep away. 0 hides him from them. Read where the other monster's AI runs, normally the host.",
                    new AcceptableValueRange<int>(0, 30)));

            // Clamped to 30-150 metres, so this key cannot shrink the patrol ring below 30 metres.
            TerritoryRadius = config.Bind(
                SectionPatrol,
                "TerritoryRadius",
                60f,
                new ConfigDescription(
                    "Host-only radius in metres of the landmark ring the Moder patrols around its spawn point when it has no target.",
                    new AcceptableValueRange<float>(30f, 150f)));

            // A day fraction clamped to 0.1-1: the earliest possible start is a tenth of the way
            // from landing to midnight, and 1 places it at midnight, which the description treats
            // as effectively off.
            NightApproachStart = config.Bind(
                SectionPatrol,
                "NightApproachStart",
                0.55f,
                new ConfigDescription(
                    "Host-only day fraction (0 = landing, 1 = midnight) after which the idle patrol drifts toward the ship every second landmark and the baseline Agitation floor rises; 1 effectively disables it.",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            SiegeEnabled = config.Bind(
                SectionSiege,
                "SiegeEnabled",
                true,
                "Host-only: allow the Siege mood and the ship-door rip attack.");

            // Clamped to 0-300 seconds; 0 is within range and gives a zero-second pursuit window.
            ShipEntrySeconds = config.Bind(
                SectionSiege,
                "ShipEntrySeconds",
                30f,
                new ConfigDescription(
                    "Host-only ship pursuit window in seconds, starting when Moder opens the doors. Open doors also allow ship-room targets; a pursuit still ends when its window expires.",
                    new AcceptableValueRange<float>(0f, 300f)));

            // Clamped to 0-20; 0 turns off both the glow and the point light, while any other
            // value scales only the emission and leaves the light unscaled.
            EyeEmission = config.Bind(
                SectionPresentation,
                "EyeEmission",
                6f,
                new ConfigDescription(
                    "Local eye emission intensity scale; 0 disables both the eye glow and the small eye point light (the light itself is not scaled).",
                    new AcceptableValueRange<float>(0f, 20f)));

            // Read on each install, so logging can differ between the host and its clients.
            VerboseLogging = config.Bind(
                SectionDiagnostics,
                "VerboseLogging",
                false,
                "Write verbose Moder state, attack and animation-event diagnostics on this install.");
        }
    }
}
