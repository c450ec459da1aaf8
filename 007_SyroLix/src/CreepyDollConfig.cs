/*
 * Binds every Hushdoll setting to the BepInEx config file inside a single constructor. Migrations
 * run before any binding, so renamed or retired keys are handled first. Most numeric entries rely
 * on AcceptableValueRange. Movement speeds and ramp times instead go through BindBounded, which
 * reads the saved text itself, clamps it and logs a warning when it changes. After the movement
 * entries are bound, two migrations adjust the walk ramp and obstacle-grace defaults. Then the
 * walk and crawl speed pairs are corrected so that each maximum is at least its minimum. The whole
 * binding runs inside a ConfigPersistence scope that is disposed when the constructor ends.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace SyroLix;

/// <summary>
/// Every property is assigned once in the constructor. Get-only auto-properties cannot be replaced
/// later, but each entry's Value can still change.
/// </summary>
internal sealed class CreepyDollConfig
{
    /// <summary>
    /// The default minimum and maximum speeds also serve as bounds: both walk entries accept 0.6–3
    /// m/s and both crawl entries accept 2.5–6.5 m/s.
    /// </summary>
    internal const float DefaultWalkSpeedMin = 0.6f;
    internal const float DefaultWalkSpeedMax = 3f;
    internal const float DefaultWalkRampSeconds = 10f;

    internal const float DefaultCrawlSpeedMin = 2.5f;
    internal const float DefaultCrawlSpeedMax = 6.5f;
    internal const float DefaultCrawlRampSeconds = 8f;

    internal const float RampSecondsFloor = 0.1f;

    /// <summary>
    /// Upper limits for the ramp times: walk ramp accepts 0.1–120 s, crawl ramp 0.1–60 s.
    /// </summary>
    internal const float WalkRampSecondsCeiling = 120f;
    internal const float CrawlRampSecondsCeiling = 60f;

    /// <summary>
    /// Default for NoProgressSeconds, which accepts 0.5–5 s.
    /// </summary>
    internal const float DefaultNoProgressSeconds = 1.5f;

    public BepInEx.Configuration.ConfigEntry<bool> Enabled { get; }

    public BepInEx.Configuration.ConfigEntry<float> SpawnWeightMultiplier { get; }

    public BepInEx.Configuration.ConfigEntry<string> MoonWeightOverrides { get; }

    public BepInEx.Configuration.ConfigEntry<int> MaxCount { get; }

    public BepInEx.Configuration.ConfigEntry<float> PowerLevel { get; }

    public BepInEx.Configuration.ConfigEntry<float> SightRange { get; }

    public BepInEx.Configuration.ConfigEntry<float> PursuitRange { get; }

    public BepInEx.Configuration.ConfigEntry<float> HearingRange { get; }

    public BepInEx.Configuration.ConfigEntry<float> ObstacleGraceSeconds { get; }

    public BepInEx.Configuration.ConfigEntry<float> ObstacleGraceAngle { get; }

    public BepInEx.Configuration.ConfigEntry<float> ObstacleGraceRange { get; }

    public BepInEx.Configuration.ConfigEntry<bool> AllowCrawlWhenWatched { get; }

    public BepInEx.Configuration.ConfigEntry<bool> FlashlightCountsAsLight { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkSpeedMin { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkSpeedMax { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkRampSeconds { get; }

    public BepInEx.Configuration.ConfigEntry<float> CrawlSpeedMin { get; }

    public BepInEx.Configuration.ConfigEntry<float> CrawlSpeedMax { get; }

    public BepInEx.Configuration.ConfigEntry<float> CrawlRampSeconds { get; }

    public BepInEx.Configuration.ConfigEntry<float> NoProgressSeconds { get; }

    public BepInEx.Configuration.ConfigEntry<float> AttackCooldown { get; }

    public BepInEx.Configuration.ConfigEntry<float> ContactRange { get; }

    public BepInEx.Configuration.ConfigEntry<float> CatchBackAngle { get; }

    public BepInEx.Configuration.ConfigEntry<float> FootstepVolume { get; }

    public BepInEx.Configuration.ConfigEntry<float> SirenSongVolume { get; }

    public BepInEx.Configuration.ConfigEntry<bool> WalkTics { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkTicIntervalMin { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkTicIntervalMax { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkTicStareSeconds { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkTicStareIntervalMin { get; }

    public BepInEx.Configuration.ConfigEntry<float> WalkTicStareIntervalMax { get; }

    public BepInEx.Configuration.ConfigEntry<bool> DebugLogs { get; }

    /// <summary>
    /// Binds the key first as a string, which reads the raw saved text. It then removes that string
    /// entry and binds the key again as a float with the given range. The saved text is parsed with
    /// the invariant culture and clamped here, so the warning can report the exact text that was in
    /// the file.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<float> BindBounded(
        BepInEx.Configuration.ConfigFile config, string section, string key,
        float authoredDefault, float minimum, float maximum, string description)
    {
        var authored = new BepInEx.Configuration.ConfigDefinition(section, key);
        // The empty-string default means a key with no saved value comes back as empty.
        var saved = config.Bind(authored, string.Empty).Value;
        config.Remove(authored);
        var entry = config.Bind(
            section,
            key,
            authoredDefault,
            new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
        // No saved text: the new entry is returned as bound, holding its authored default.
        if (string.IsNullOrEmpty(saved))
        {
            return entry;
        }

        var parsed = float.TryParse(
            saved,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value);
        // Clamps to [minimum, maximum]. For example, WalkSpeedMax saved as "9" becomes 3. Text
        // that fails to parse, NaN or infinity falls back to the authored default.
        entry.Value = parsed && !float.IsNaN(value) && !float.IsInfinity(value)
            ? Math.Max(minimum, Math.Min(maximum, value))
            : authoredDefault;
        // Warns when parsing failed or the stored value differs from the parsed one, including
        // NaN, which never equals itself. An in-range value is stored silently.
        if (!parsed || entry.Value != value)
        {
            Plugin.Log?.LogWarning(
                $"Hushdoll: [{section}] {key}={saved} bounded to "
                + $"{entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} by its supported "
                + "envelope.");
        }

        return entry;
    }

    /// <summary>
    /// Only ever raises the maximum, never lowers the minimum. For example, min 2 with max 1.5
    /// becomes max 2, and a warning is logged.
    /// </summary>
    private static void EnsureMaximumAtLeastMinimum(
        BepInEx.Configuration.ConfigEntry<float> minimum, BepInEx.Configuration.ConfigEntry<float> maximum)
    {
        if (maximum.Value >= minimum.Value)
        {
            return;
        }

        var attempted = maximum.Value;
        maximum.Value = minimum.Value;
        Plugin.Log?.LogWarning(
            $"Hushdoll: [{maximum.Definition.Section}] {maximum.Definition.Key}="
            + $"{attempted.ToString(System.Globalization.CultureInfo.InvariantCulture)} bounded to "
            + $"{maximum.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} to match "
            + $"{minimum.Definition.Key}.");
    }

    public CreepyDollConfig(ConfigFile config)
    {
        // The using declaration keeps the binding scope open until the constructor returns, around
        // every Bind and migration below.
        using var configBinding = ConfigPersistence.BeginBinding(
            config,
            Plugin.Log,
            "Hushdoll");

        // Migrations run before the first Bind, so entries bound afterwards see the migrated file
        // contents.
        CreepyDollConfigMigration.TryMigrate(config, Plugin.Log);
        ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Hushdoll");
        CreepyDollConfigMigration.RenameReplacedEntries(config, Plugin.Log);
        CreepyDollConfigMigration.RetireReplacedEntries(config, Plugin.Log);
        // Plain bool with no range, bound directly.
        Enabled = config.Bind(
            "General",
            "Enabled",
            true,
            "Enable the Hushdoll encounter. Host-only: the host's value decides whether it spawns; every install "
            + "still registers the creature so clients stay in sync.");

        SpawnWeightMultiplier = config.Bind(
            "Spawning",
            "SpawnWeightMultiplier",
            1f,
            new ConfigDescription(
                "Multiplier applied to Hushdoll's contextual moon/interior spawn policy. 0 disables natural spawns.",
                new AcceptableValueRange<float>(
                    0f,
                    5f)));

        // Stored as raw text; nothing here parses or validates the moon list.
        MoonWeightOverrides = config.Bind(
            "Spawning",
            "MoonWeightOverrides",
            string.Empty,
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or "
            + "namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");

        // Integer range 1–4; BepInEx clamps out-of-range saved values to it.
        MaxCount = config.Bind(
            "Spawning",
            "MaxCount",
            1,
            new ConfigDescription(
                "Maximum number of living Hushdolls at once.",
                new AcceptableValueRange<int>(1, 4)));

        PowerLevel = config.Bind(
            "Spawning",
            "PowerLevel",
            2f,
            new ConfigDescription(
                "Indoor enemy power budget cost for each Hushdoll.",
                new AcceptableValueRange<float>(0.1f, 20f)));

        // Sight, pursuit and hearing ranges all use AcceptableValueRange, so the clamping is done
        // by BepInEx, not by BindBounded.
        SightRange = config.Bind(
            "Detection",
            "SightRange",
            32f,
            new ConfigDescription(
                "Maximum range at which Hushdoll can initially notice a player by sight.",
                new AcceptableValueRange<float>(2f, 80f)));

        PursuitRange = config.Bind(
            "Detection",
            "PursuitRange",
            60f,
            new ConfigDescription(
                "Maximum distance for pursuing an unseen player. Visible targets remain tracked up to 80 meters.",
                new AcceptableValueRange<float>(12f, 80f)));

        HearingRange = config.Bind(
            "Detection",
            "HearingRange",
            20f,
            new ConfigDescription(
                "Maximum range at which a sufficiently loud noise can make Hushdoll investigate.",
                new AcceptableValueRange<float>(4f, 80f)));

        // The range lets 0 through, which the description uses as the off value.
        ObstacleGraceSeconds = config.Bind(
            "Detection",
            "ObstacleGraceSeconds",
            3.5f,
            new ConfigDescription(
                "Seconds Hushdoll stays upright while the player who was watching her still faces her (within "
                + "ObstacleGraceAngle and ObstacleGraceRange) but a prop hides her head, chest and hips. 0 turns the "
                + "rule off; looking away still drops her after 0.5 s. Host-only.",
                new AcceptableValueRange<float>(0f, 5f)));

        ObstacleGraceAngle = config.Bind(
            "Detection",
            "ObstacleGraceAngle",
            30f,
            new ConfigDescription(
                "Maximum angle in degrees between the previous watcher's camera forward and Hushdoll's chest for "
                + $"ObstacleGraceSeconds to apply. Host-only.",
                new AcceptableValueRange<float>(5f, 60f)));

        ObstacleGraceRange = config.Bind(
            "Detection",
            "ObstacleGraceRange",
            12f,
            new ConfigDescription(
                "Maximum distance in metres from the previous watcher's camera to Hushdoll's chest for "
                + "ObstacleGraceSeconds to apply. Host-only.",
                new AcceptableValueRange<float>(2f, 40f)));

        AllowCrawlWhenWatched = config.Bind(
            "Darkness",
            "AllowCrawlWhenWatched",
            true,
            "In complete darkness (facility power off, outside at night, or ship lights off, and no flashlight, "
            + "helmet light or other light reaching her) the Hushdoll may drop and crawl even while a player "
            + "watches her. Host-only.");

        FlashlightCountsAsLight = config.Bind(
            "Darkness",
            "FlashlightCountsAsLight",
            true,
            "Flashlights, helmet lights and other flashlight-type items count as light that breaks her darkness. "
            + "When false only scene lights and other item lights do. Host-only.");

        // The default equals the lower bound, so WalkSpeedMin can only rise from 0.6, up to 3.
        WalkSpeedMin = BindBounded(
            config,
            "Movement",
            "WalkSpeedMin",
            DefaultWalkSpeedMin,
            DefaultWalkSpeedMin,
            DefaultWalkSpeedMax,
            "Slowest upright walking speed in m/s; Hushdoll roams and searches at this speed and starts stalking at "
            + "it when a player watches her.");

        // Shares WalkSpeedMin's range. Whether the pair is ordered is checked only later, by
        // EnsureMaximumAtLeastMinimum.
        WalkSpeedMax = BindBounded(
            config,
            "Movement",
            "WalkSpeedMax",
            DefaultWalkSpeedMax,
            DefaultWalkSpeedMin,
            DefaultWalkSpeedMax,
            "Fastest upright walking speed in m/s, reached after WalkRampSeconds of being watched.");

        // The 0.1f lower bound matches RampSecondsFloor. The upper bound is
        // WalkRampSecondsCeiling, 120 s.
        WalkRampSeconds = BindBounded(
            config,
            "Movement",
            "WalkRampSeconds",
            DefaultWalkRampSeconds,
            0.1f,
            WalkRampSecondsCeiling,
            "Seconds of continuous watching for her walk to ramp from WalkSpeedMin to WalkSpeedMax; resets when "
            + "she leaves the stance.");

        // As with walking, the default is the lower bound, so the crawl minimum ranges from 2.5 to
        // 6.5.
        CrawlSpeedMin = BindBounded(
            config,
            "Movement",
            "CrawlSpeedMin",
            DefaultCrawlSpeedMin,
            DefaultCrawlSpeedMin,
            DefaultCrawlSpeedMax,
            "Slowest all-fours crawling speed in m/s; Hushdoll starts rushing at this speed when nobody watches her.");

        CrawlSpeedMax = BindBounded(
            config,
            "Movement",
            "CrawlSpeedMax",
            DefaultCrawlSpeedMax,
            DefaultCrawlSpeedMin,
            DefaultCrawlSpeedMax,
            "Fastest all-fours crawling speed in m/s, reached after CrawlRampSeconds with nobody watching her.");

        // Accepts 0.1–60 s, with the ceiling given by CrawlRampSecondsCeiling.
        CrawlRampSeconds = BindBounded(
            config,
            "Movement",
            "CrawlRampSeconds",
            DefaultCrawlRampSeconds,
            0.1f,
            CrawlRampSecondsCeiling,
            "Seconds with nobody watching for her all-fours crawl to ramp from CrawlSpeedMin to CrawlSpeedMax; "
            + "resets when she leaves the stance.");

        // nameof keeps the stored key identical to the property name, "NoProgressSeconds".
        NoProgressSeconds = BindBounded(
            config,
            "Movement",
            nameof(NoProgressSeconds),
            DefaultNoProgressSeconds,
            0.5f,
            5f,
            "Seconds without 0.3 m of progress before a stalk or rush repaths; also guards investigation travel and "
            + "peek approach. Host-only.");

        // These migrations run after the entries they change have been bound, because they take
        // the live entries as arguments.
        CreepyDollConfigMigration.MigrateWalkRampDefaults(config, WalkSpeedMax, WalkRampSeconds);
        CreepyDollConfigMigration.MigrateObstacleGraceDefault(config, ObstacleGraceSeconds);

        // Runs after the migrations, so the ordering check sees final values. Only the two speed
        // pairs are corrected here.
        EnsureMaximumAtLeastMinimum(WalkSpeedMin, WalkSpeedMax);
        EnsureMaximumAtLeastMinimum(CrawlSpeedMin, CrawlSpeedMax);

        // From here on, plain Bind calls with AcceptableValueRange. Their clamping happens inside
        // BepInEx and logs no Hushdoll warning.
        AttackCooldown = config.Bind(
            "Combat",
            "AttackCooldown",
            2.4f,
            new ConfigDescription(
                "Seconds between melee attack attempts.",
                new AcceptableValueRange<float>(0.1f, 30f)));

        ContactRange = config.Bind(
            "Combat",
            "ContactRange",
            2.15f,
            new ConfigDescription(
                "Reach in metres at which Hushdoll makes contact with a player: the Hush or Catch execution, or the "
                + "claw.",
                new AcceptableValueRange<float>(0.5f, 5f)));

        // The range 0–180 covers every possible angle between two directions.
        CatchBackAngle = config.Bind(
            "Combat",
            "CatchBackAngle",
            90f,
            new ConfigDescription(
                "How far a victim must turn away from Hushdoll, in degrees, to count as caught from behind during a "
                + "rush. The angle must exceed this value.",
                new AcceptableValueRange<float>(0f, 180f)));

        FootstepVolume = config.Bind(
            "Audio and Presentation",
            "FootstepVolume",
            1f,
            new ConfigDescription(
                "Multiplier for Hushdoll's footstep volume.",
                new AcceptableValueRange<float>(0f, 4f)));

        // Range 0–1, where 0 is silent, unlike FootstepVolume, which allows up to 4.
        SirenSongVolume = config.Bind(
            "Audio and Presentation",
            "SirenSongVolume",
            0.5f,
            new ConfigDescription(
                "Volume of the siren songs Hushdoll sings while she roams and searches, from 0 (silent) to 1. New in "
                + "this version. Local: each player sets their own.",
                new AcceptableValueRange<float>(0f, 1f)));

        WalkTics = config.Bind(
            "Audio and Presentation",
            "WalkTics",
            true,
            "While Hushdoll walks upright she glitches every few seconds: a short electric spark at her head, a "
            + "crackle (tic_spark cue), and the sounds she is making cut out and drop in pitch for a moment. Never "
            + "while crawling, stunned, attacking or during a finisher. The host's value decides whether she tics "
            + "for everyone; each player's own value also turns off the sound glitch they hear (the spark and "
            + "crackle still play).");

        // The tic interval pairs are not passed through EnsureMaximumAtLeastMinimum. Each entry
        // can take any value in 1–30 regardless of the other.
        WalkTicIntervalMin = config.Bind(
            "Audio and Presentation",
            "WalkTicIntervalMin",
            4f,
            new ConfigDescription(
                "Fewest seconds of upright walking between walk tics; each gap is chosen at random between "
                + $"{nameof(WalkTicIntervalMin)} and {nameof(WalkTicIntervalMax)}, and a "
                + "maximum below the minimum is treated as the minimum. Host-only.",
                new AcceptableValueRange<float>(1f, 30f)));

        WalkTicIntervalMax = config.Bind(
            "Audio and Presentation",
            "WalkTicIntervalMax",
            8f,
            new ConfigDescription(
                "Most seconds of upright walking between walk tics; each gap is chosen at random between "
                + $"{nameof(WalkTicIntervalMin)} and {nameof(WalkTicIntervalMax)}, and a "
                + "maximum below the minimum is treated as the minimum. Host-only.",
                new AcceptableValueRange<float>(1f, 30f)));

        // The range allows 0, which the description uses to turn the stare speed-up off.
        WalkTicStareSeconds = config.Bind(
            "Audio and Presentation",
            "WalkTicStareSeconds",
            10f,
            new ConfigDescription(
                "Seconds of continuous watching after which walk tics speed up to "
                + $"{nameof(WalkTicStareIntervalMin)}..{nameof(WalkTicStareIntervalMax)}; "
                + "they return to the normal range when she is no longer watched. 0 turns the speed-up off. "
                + "Host-only.",
                new AcceptableValueRange<float>(0f, 60f)));

        // Same 1–30 range as the normal tic intervals, and likewise not reordered against its
        // maximum here.
        WalkTicStareIntervalMin = config.Bind(
            "Audio and Presentation",
            "WalkTicStareIntervalMin",
            2f,
            new ConfigDescription(
                "Fewest seconds of upright walking between walk tics while the stare speed-up is active; a maximum "
                + "below the minimum is treated as the minimum. Host-only.",
                new AcceptableValueRange<float>(1f, 30f)));

        WalkTicStareIntervalMax = config.Bind(
            "Audio and Presentation",
            "WalkTicStareIntervalMax",
            4f,
            new ConfigDescription(
                "Most seconds of upright walking between walk tics while the stare speed-up is active; a maximum "
                + "below the minimum is treated as the minimum. Host-only.",
                new AcceptableValueRange<float>(1f, 30f)));

        // The last entry bound; the ConfigPersistence scope closes right after it.
        DebugLogs = config.Bind(
            "Diagnostics",
            "DebugLogs",
            false,
            "Log detailed Hushdoll targeting and setup diagnostics.");
    }
}
