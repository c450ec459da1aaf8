/*
 * Binds the Warden mod's BepInEx settings into static entries that other code reads, and picks
 * which video source a Warden plays. Before binding, Bind upgrades the config file in a fixed
 * order: it carries values from older layouts, renames section headers, drops the retired
 * visibility option, and clears values still at an older shipped default. Only then does it bind
 * every entry, so each entry starts from whatever value those steps left in the file. The
 * migration class also reads the raw file text to pair each stored value with the "# Default
 * value:" comment above it. That pairing is how it tells an untouched old default from a value a
 * user chose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ObnoTec.Shared;

namespace TalroLio
{
    internal static class FlyingTVConfig
    {
        /// <summary>
        /// Each entry is null until Bind has run. ResolveVideoSource reads its entries through
        /// null-conditional access, so it still returns a value before then.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> SpawnWeightMultiplier;
        internal static ConfigEntry<string> MoonWeightOverrides;
        internal static ConfigEntry<int> MaxCount;
        internal static ConfigEntry<int> PowerLevel;

        internal static ConfigEntry<string> VideoDirectory;
        internal static ConfigEntry<string> VideoFileName;
        internal static ConfigEntry<string> YoutubeVideoLink;
        internal static ConfigEntry<float> PlaybackDurationSeconds;
        internal static ConfigEntry<float> GreetDistance;
        // Warden must hold sight of its target continuously for this long before
        // it may greet.
        internal static ConfigEntry<float> GreetApproachSeconds;
        internal static ConfigEntry<float> FollowDistance;
        // Warden watches for the target drifting or looking away.
        internal static ConfigEntry<float> VideoNoncomplianceDistance;
        // Maximum angle between the target's view direction and Warden's screen. Warden checks
        // the target before the video, and the video uses VideoGazeAngleThreshold.
        internal static ConfigEntry<float> TurnAwayAngleThreshold;
        internal static ConfigEntry<float> VideoGazeAngleThreshold;
        internal static ConfigEntry<float> VideoNoncomplianceSustainSeconds;
        internal static ConfigEntry<float> WarningGraceSeconds;
        // After this many seconds with no sight of its target a hostile Warden gives up and leaves.
        internal static ConfigEntry<float> AggroPersistSeconds;
        // How close a hostile Warden must be to its target to strike.
        internal static ConfigEntry<float> StrikeReach;
        internal static ConfigEntry<float> DetectionRange;
        internal static ConfigEntry<float> DetectionConeDegrees;
        internal static ConfigEntry<float> RoamSpeed;
        internal static ConfigEntry<float> ApproachSpeed;
        internal static ConfigEntry<float> ChaseSpeed;
        internal static ConfigEntry<float> TiltPerHitDegrees;
        internal static ConfigEntry<float> ExitRiseSpeed;
        internal static ConfigEntry<float> ExitRiseHeight;
        internal static ConfigEntry<float> VideoTrackDegreesPerSecond;
        internal static ConfigEntry<float> PropellerVolume;

        internal static ConfigEntry<KeyboardShortcut> DebugSpawnKey;

        /// <summary>
        /// This must run before any entry is read. The four upgrade calls come first because they
        /// rewrite or remove stored entries that the Bind calls below would otherwise take over
        /// with whatever value is already in the file.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // A using declaration keeps the scope open for the whole method and disposes it only
            // after the last entry below has been bound.
            using var bindingScope = ConfigPersistence.BeginBinding(
                config,
                Plugin.Log,
                "Warden");

            // Runs before the section-header renaming, so older layouts are read with their
            // headers still as written.
            FlyingTVConfigMigration.TryMigrate(config, Plugin.Log);
            ConfigSectionNameMigration.TryMigrate(config, Plugin.Log, "Warden");
            FlyingTVConfigMigration.RetireReplacedEntries(config, Plugin.Log);
            // Must come before the Bind calls below. It removes an untouched old default such as
            // VideoNoncomplianceDistance = 10, so the later Bind finds no stored value and starts
            // from the current default of 6.
            FlyingTVConfigMigration.RetuneUntouchedDefaults(config, Plugin.Log);

            Enabled = config.Bind(
                "General",
                "Enabled",
                true,
                "Enable the Warden encounter and its host-only debug spawn hook. " +
                "Host-only: the host's value decides whether it spawns; every install still " +
                "registers the creature so clients stay in sync.");
            // AcceptableValueRange makes BepInEx clamp values read from the file: a stored
            // multiplier of 8 comes back as 5, while 0 stays 0.
            SpawnWeightMultiplier = config.Bind(
                "Spawning",
                "SpawnWeightMultiplier",
                1f,
                new ConfigDescription(
                    "Multiplier applied to Warden's contextual moon/interior spawn policy. 0 disables natural spawns.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // Stored as raw text; this binding neither parses nor validates the comma-separated
            // list.
            MoonWeightOverrides = config.Bind(
                "Spawning",
                "MoonWeightOverrides",
                string.Empty,
                "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or " +
                "namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
            // Clamped by its range, so a stored 12 becomes 8 and a stored 0 becomes 1.
            MaxCount = config.Bind(
                "Spawning",
                "MaxCount",
                3,
                new ConfigDescription(
                    "Maximum number of living Wardens at once.",
                    new AcceptableValueRange<int>(1, 8)));
            PowerLevel = config.Bind(
                "Spawning",
                "PowerLevel",
                2,
                new ConfigDescription(
                    "Indoor enemy power budget cost for each Warden.",
                    new AcceptableValueRange<int>(1, 20)));

            VideoDirectory = config.Bind(
                "Video",
                "VideoDirectory",
                "FlyingTvVideos",
                "Directory beside TalroLio.dll to search when VideoFileName is relative or " +
                "empty.");
            VideoFileName = config.Bind(
                "Video",
                "VideoFileName",
                string.Empty,
                "Fallback video filename, absolute path, direct media URL, or YouTube video " +
                "link. Used only when YouTube.VideoLink is empty; empty selects the first " +
                "supported file in VideoDirectory.");
            PlaybackDurationSeconds = config.Bind(
                "Video",
                "PlaybackDurationSeconds",
                0f,
                new ConfigDescription(
                    "Optional forced playback duration. 0 lets the client video's finish event control departure.",
                    new AcceptableValueRange<float>(0f, 600f)));

            // ResolveVideoSource reads this first. Any value that is not blank after trimming wins
            // over both the caller's requested video and VideoFileName.
            YoutubeVideoLink = config.Bind(
                "YouTube",
                "VideoLink",
                string.Empty,
                "Full YouTube video link. When non-empty, this takes priority over " +
                "VideoFileName and video sources supplied through the API.");
            // The ranges of GreetDistance (1 to 12) and FollowDistance (1 to 8) overlap, so this
            // binding alone does not keep GreetDistance at or above FollowDistance. A file holding
            // 1.5 and 3 is accepted as it stands.
            GreetDistance = config.Bind(
                "Encounter Rules",
                "GreetDistance",
                4f,
                new ConfigDescription(
                    "Warden greets (voice, screen static burst, close-up) only once it is within " +
                    "this horizontal distance of its target after a visible approach. Values " +
                    "below FollowDistance act as FollowDistance.",
                    new AcceptableValueRange<float>(1f, 12f)));
            GreetApproachSeconds = config.Bind(
                "Encounter Rules",
                "GreetApproachSeconds",
                1.5f,
                new ConfigDescription(
                    "Seconds of continuous line of sight between Warden and its target during the " +
                    "approach before it may greet. Losing sight restarts the count.",
                    new AcceptableValueRange<float>(0f, 10f)));
            FollowDistance = config.Bind(
                "Encounter Rules",
                "FollowDistance",
                2f,
                new ConfigDescription(
                    "Distance from its target where Warden stops approaching and asks them to hold still.",
                    new AcceptableValueRange<float>(1f, 8f)));
            // A release once shipped 10 as the default here. A stored 10 that still sits under a
            // recorded default of 10 is dropped, both during migration and by
            // RetuneUntouchedDefaults, so such installs move to 6.
            VideoNoncomplianceDistance = config.Bind(
                "Encounter Rules",
                "VideoNoncomplianceDistance",
                6f,
                new ConfigDescription(
                    "Maximum distance from Warden during playback. After the five-second grace period, " +
                    "staying farther away for VideoNoncomplianceSustainSeconds is an infraction: the " +
                    "first one in an encounter draws the 'stay' warning, any later one turns Warden " +
                    "hostile at once.",
                    new AcceptableValueRange<float>(2f, 20f)));
            // Handled the same way as the distance: an untouched old default of 80 is dropped and
            // becomes 45.
            TurnAwayAngleThreshold = config.Bind(
                "Encounter Rules",
                "TurnAwayAngleThreshold",
                45f,
                new ConfigDescription(
                    "Maximum angle between the target's view direction and Warden's screen for the check " +
                    "before the video. Looking outside this cone for VideoNoncomplianceSustainSeconds " +
                    "while the target stands still for Warden's check is an infraction: the first one in " +
                    "an encounter draws the 'stay' warning, any later one turns Warden hostile at once. " +
                    "The video itself uses VideoGazeAngleThreshold.",
                    new AcceptableValueRange<float>(10f, 89f)));
            VideoGazeAngleThreshold = config.Bind(
                "Encounter Rules",
                "VideoGazeAngleThreshold",
                45f,
                new ConfigDescription(
                    "Maximum angle between the target's view direction and Warden's screen during " +
                    "playback. Looking outside this cone for VideoNoncomplianceSustainSeconds after the " +
                    "five-second grace period is an infraction: the first one in an encounter draws the " +
                    "'stay' warning, any later one turns Warden hostile at once. The check before the " +
                    "video uses TurnAwayAngleThreshold.",
                    new AcceptableValueRange<float>(10f, 89f)));
            // An untouched old default of 1 is dropped and becomes 0.5. A value of 0 makes any
            // step outside the limits count as an infraction immediately.
            VideoNoncomplianceSustainSeconds = config.Bind(
                "Encounter Rules",
                "VideoNoncomplianceSustainSeconds",
                0.5f,
                new ConfigDescription(
                    "Seconds the target must stay outside the limits (distance or view cone) before it counts as an infraction.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Only RetuneUntouchedDefaults handles this key's old default of 3; the migration
            // Build does not carry WarningGraceSeconds.
            WarningGraceSeconds = config.Bind(
                "Encounter Rules",
                "WarningGraceSeconds",
                1.5f,
                new ConfigDescription(
                    "Warden warns once per encounter. On the first infraction it says \"stay\" and waits this long, " +
                    "repeating the line louder halfway once the first line has finished; coming back inside the " +
                    "limits cancels the warning, otherwise it turns hostile. Any later infraction in the same " +
                    "encounter turns it hostile without a warning, and an infraction still running when the video " +
                    "ends is resolved before Warden leaves.",
                    new AcceptableValueRange<float>(0.5f, 15f)));
            AggroPersistSeconds = config.Bind(
                "Encounter Rules",
                "AggroPersistSeconds",
                20f,
                new ConfigDescription(
                    "Once hostile, Warden hunts its target until this many seconds pass without seeing them: it flies " +
                    "to where it last saw them, searches around there and chases again on sight once its screen points " +
                    "at them (within 70 degrees of straight ahead). 0 gives up as soon as sight is lost. A target that dies, " +
                    "disconnects or leaves the facility ends the hunt at once.",
                    new AcceptableValueRange<float>(0f, 120f)));
            StrikeReach = config.Bind(
                "Encounter Rules",
                "StrikeReach",
                4f,
                new ConfigDescription(
                    "Horizontal distance in metres within which a hostile Warden strikes its target. " +
                    "The target must also be on Warden's floor and in clear sight; strikes are 1.4 s apart.",
                    new AcceptableValueRange<float>(1.5f, 8f)));

            DetectionRange = config.Bind(
                "Encounter Rules",
                "DetectionRange",
                40f,
                new ConfigDescription(
                    "Maximum line-of-sight distance at which Warden can notice a player.",
                    new AcceptableValueRange<float>(5f, 100f)));
            DetectionConeDegrees = config.Bind(
                "Encounter Rules",
                "DetectionConeDegrees",
                120f,
                new ConfigDescription(
                    "Full width of Warden's screen-facing vision cone in degrees.",
                    new AcceptableValueRange<float>(10f, 360f)));

            RoamSpeed = config.Bind(
                "Movement",
                "RoamSpeed",
                3.2f,
                new ConfigDescription(
                    "Movement speed while searching the facility.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            ApproachSpeed = config.Bind(
                "Movement",
                "ApproachSpeed",
                6.5f,
                new ConfigDescription(
                    "Movement speed while approaching a player to present a video.",
                    new AcceptableValueRange<float>(1f, 15f)));
            ChaseSpeed = config.Bind(
                "Movement",
                "ChaseSpeed",
                6.2f,
                new ConfigDescription(
                    "Movement speed while chasing a noncompliant player.",
                    new AcceptableValueRange<float>(1f, 15f)));
            TiltPerHitDegrees = config.Bind(
                "Movement",
                "TiltPerHitDegrees",
                5f,
                new ConfigDescription(
                    "Sideways tilt added per surviving hit, capped at 25 degrees in total. " +
                    "The host's value is shown to every player.",
                    new AcceptableValueRange<float>(0f, 25f)));
            ExitRiseSpeed = config.Bind(
                "Movement",
                "ExitRiseSpeed",
                2f,
                new ConfigDescription(
                    "Climb speed in m/s while Warden rises and drifts away after the video or " +
                    "after giving up a chase.",
                    new AcceptableValueRange<float>(0.25f, 10f)));
            ExitRiseHeight = config.Bind(
                "Movement",
                "ExitRiseHeight",
                6f,
                new ConfigDescription(
                    "Maximum climb in metres above hover height while leaving; it stops 0.5 m " +
                    "below a ceiling.",
                    new AcceptableValueRange<float>(0f, 20f)));
            VideoTrackDegreesPerSecond = config.Bind(
                "Movement",
                "VideoTrackDegreesPerSecond",
                30f,
                new ConfigDescription(
                    "How fast, in degrees per second, Warden turns its screen to follow its " +
                    "target during the video. 0 keeps the direction it stopped in.",
                    new AcceptableValueRange<float>(0f, 180f)));

            PropellerVolume = config.Bind(
                "Audio",
                "PropellerVolume",
                0.65f,
                new ConfigDescription(
                    "Volume of Warden's passive propeller loop.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // The key lives in Diagnostics; migration carries an older
            // Debug.SpawnForLivingPlayersKey entry into it.
            DebugSpawnKey = config.Bind(
                "Diagnostics",
                "SpawnForLivingPlayersKey",
                new KeyboardShortcut(KeyCode.F10),
                "Host-only debug key that spawns one Warden event for every living player.");
        }

        /// <summary>
        /// Priority is the configured YouTube link, then the caller's requested video, then
        /// VideoFileName, each trimmed. Example: a link of "  " and a request of " clip.mp4 " give
        /// "clip.mp4". If all three are blank, the trimmed VideoFileName text is returned, which
        /// may be empty.
        /// </summary>
        internal static string ResolveVideoSource(string requestedVideo = null)
        {
            string youTube = YoutubeVideoLink?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(youTube))
            {
                return youTube;
            }

            if (!string.IsNullOrWhiteSpace(requestedVideo))
            {
                return requestedVideo.Trim();
            }

            // The trailing ?? means the result is string.Empty rather than null when Bind has not
            // run or VideoFileName is unset.
            return VideoFileName?.Value?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Moves settings from earlier config layouts to the sections and keys this mod uses now,
    /// drops entries for options that no longer exist and replaces old untouched defaults.
    /// </summary>
    internal static class FlyingTVConfigMigration
    {
        /// <summary>
        /// Default passed to Bind in RetireReplacedEntries. Getting this value back means the file
        /// held no value for the key. The leading NUL character sets it apart from the text a
        /// config file normally stores.
        /// </summary>
        private const string AbsentSentinel = "\0absent";

        /// <summary>
        /// Source for SpawnWeightMultiplier in Build, and also listed among LegacyDefinitions.
        /// </summary>
        private static readonly ConfigDefinition LegacySpawnWeight =
            new ConfigDefinition("Spawning", "SpawnWeight");

        /// <summary>
        /// The retired option as stored under Encounter Rules. RemovedDefaults covers the same key
        /// under its Visibility section.
        /// </summary>
        private static readonly ConfigDefinition RetiredVisibleOnlyToTarget =
            new ConfigDefinition("Encounter Rules", "VisibleOnlyToTarget");

        // Defaults an earlier release shipped for settings whose default has since changed.
        private static readonly KeyValuePair<ConfigDefinition, float>[] RetunedDefaults =
        {
            new KeyValuePair<ConfigDefinition, float>(
                new ConfigDefinition("Encounter Rules", "VideoNoncomplianceDistance"), 10f),
            new KeyValuePair<ConfigDefinition, float>(
                new ConfigDefinition("Encounter Rules", "TurnAwayAngleThreshold"), 80f),
            new KeyValuePair<ConfigDefinition, float>(
                new ConfigDefinition("Encounter Rules", "VideoNoncomplianceSustainSeconds"), 1f),
            new KeyValuePair<ConfigDefinition, float>(
                new ConfigDefinition("Encounter Rules", "WarningGraceSeconds"), 3f)
        };

        /// <summary>
        /// Earlier-layout locations handed to LegacyMigrationSpec. Each one also appears as a
        /// source in Build or in CarryRetunedRule.
        /// </summary>
        private static readonly ConfigDefinition[] LegacyDefinitions =
        {
            LegacySpawnWeight,
            new ConfigDefinition("Video", "VideoNoncomplianceDistance"),
            new ConfigDefinition("Video", "TurnAwayAngleThreshold"),
            new ConfigDefinition("Video", "VideoNoncomplianceSustainSeconds"),
            // FollowDistance used to live in Movement and moved to Encounter Rules.
            new ConfigDefinition("Movement", "FollowDistance"),
            new ConfigDefinition("Movement", "DetectionRange"),
            new ConfigDefinition("Movement", "DetectionConeDegrees"),
            new ConfigDefinition("Debug", "SpawnForLivingPlayersKey")
        };

        // Entries earlier releases shipped for options that no longer exist, with the
        // default value each of them shipped with.
        private static readonly Dictionary<ConfigDefinition, string> RemovedDefaults =
            new Dictionary<ConfigDefinition, string>
            {
                { new ConfigDefinition("Spawning", "SpawnLevelMask"), "-1" },
                { new ConfigDefinition("Visibility", "VisibleOnlyToTarget"), "true" },
                { new ConfigDefinition("Spawning", "SpawnType"), "Default" },
                { new ConfigDefinition("Video", "FallbackDurationSeconds"), "10" },
                { new ConfigDefinition("Video", "MaximumUnknownDurationSeconds"), "300" },
                { new ConfigDefinition("Movement", "SpawnDistance"), "24" },
                { new ConfigDefinition("Movement", "SpawnHeight"), "7" },
                { new ConfigDefinition("Movement", "SpawnSideOffset"), "6" },
                { new ConfigDefinition("Movement", "FollowHeight"), "2.4" },
                { new ConfigDefinition("Movement", "PlayerStopWindowSeconds"), "1" },
                { new ConfigDefinition("Movement", "PlayerStopThreshold"), "0.35" },
                { new ConfigDefinition("Movement", "LeaveSpeed"), "14" },
                { new ConfigDefinition("Movement", "LeaveSeconds"), "3" },
                { new ConfigDefinition("Movement", "ProximityAwarenessRange"), "3" },
                { new ConfigDefinition("Movement", "HoverHeight"), "1.9" },
                { new ConfigDefinition("Movement", "AgentAcceleration"), "10" },
                { new ConfigDefinition("Movement", "ChaseLoseAggroDistance"), "28" },
                { new ConfigDefinition("Movement", "ChaseLoseAggroSeconds"), "4" },
                { new ConfigDefinition("Movement", "ApproachLoseAggroDistance"), "45" },
                { new ConfigDefinition("Movement", "ApproachLoseAggroSeconds"), "8" },
                { new ConfigDefinition("Screen", "RenderTextureWidth"), "1024" },
                { new ConfigDefinition("Screen", "RenderTextureHeight"), "576" },
                { new ConfigDefinition("Screen", "ScreenEmission"), "2.2" },
                { new ConfigDefinition("Screen", "ScreenFacingYawOffsetDegrees"), "0" },
                { new ConfigDefinition("Screen", "ScreenOverlayDepthOffset"), "0.03" },
                { new ConfigDefinition("Screen", "ScreenPanelLocalX"), "0" },
                { new ConfigDefinition("Screen", "ScreenPanelLocalY"), "-1.67" },
                { new ConfigDefinition("Screen", "ScreenPanelLocalDepth"), "0.44" },
                { new ConfigDefinition("Screen", "ScreenPanelWidth"), "1.06" },
                { new ConfigDefinition("Screen", "ScreenPanelHeight"), "0.86" }
            };

        /// <summary>
        /// Wraps the legacy layout in a LegacyMigrationSpec whose build callback runs Build on the
        /// raw file text. Notes that Build collects about skipped old defaults are logged only when
        /// LegacyConfigMigrator.TryMigrate returns true and a log exists. That same result is
        /// returned.
        /// </summary>
        internal static bool TryMigrate(
            ConfigFile config,
            ManualLogSource log)
        {
            var notes = new List<string>();
            var migration = new LegacyMigrationSpec(
                "FlyingTV",
                LegacyDefinitions,
                null,
                RemovedDefaults,
                (sourceValues, migratedConfig) =>
                {
                    // The file is read inside the callback, at the point the migrator invokes it.
                    // This lets CarryRetunedRule pair each stored line with the default-value
                    // comment above it.
                    Build(
                        sourceValues,
                        migratedConfig,
                        File.ReadAllLines(config.ConfigFilePath),
                        notes);
                });

            bool migrated = LegacyConfigMigrator.TryMigrate(config, log, migration);
            if (migrated && log != null)
            {
                foreach (string note in notes)
                {
                    log.LogInfo(note);
                }
            }
            return migrated;
        }

        // Settings that no longer exist are removed from the active file: Warden is shown to
        // every player. A stored value is reported in the log.
        internal static void RetireReplacedEntries(ConfigFile config, ManualLogSource log)
        {
            // Binding with the sentinel default returns the stored text when the file holds the
            // key, for example "false", and returns the sentinel itself when it does not.
            string storedValue = config
                .Bind(RetiredVisibleOnlyToTarget, AbsentSentinel)
                .Value;
            // The entry is removed in both cases, before the presence check, so the setting never
            // stays among this config's bound entries.
            config.Remove(RetiredVisibleOnlyToTarget);
            // Only a key that was actually present in the file earns a log line.
            if (storedValue == AbsentSentinel)
            {
                return;
            }

            log?.LogInfo(
                $"[Warden] Removed retired setting {RetiredVisibleOnlyToTarget.Section}." +
                $"{RetiredVisibleOnlyToTarget.Key} = {storedValue}. " +
                "Warden is now seen and heard by every player.");
        }

        // A value still at a default this mod shipped in an earlier release is the install's own
        // untouched default, so it is removed and takes the current default; anything else is
        // kept as it is.
        internal static void RetuneUntouchedDefaults(ConfigFile config, ManualLogSource log)
        {
            // With no file yet, there are no stored values to retune.
            string path = config.ConfigFilePath;
            if (!File.Exists(path))
            {
                return;
            }

            string[] lines;
            // A read failure leaves every stored value in place rather than guessing which ones
            // are untouched.
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception exception)
            {
                log?.LogWarning(
                    "[Warden] Could not read the config to apply changed defaults: " +
                    $"{exception.Message} Stored values are kept.");
                return;
            }

            foreach (KeyValuePair<ConfigDefinition, float> entry in RetunedDefaults)
            {
                // Both checks must pass. WarningGraceSeconds stored as "3" under "# Default value:
                // 3" is removed, but "3" under "# Default value: 1.5" is kept. Sections are
                // matched here by exact name, not through the header renaming.
                if (TryReadStoredEntry(
                        lines,
                        entry.Key,
                        false,
                        out string stored,
                        out string recordedDefault) &&
                    IsExactly(stored, entry.Value) &&
                    IsExactly(recordedDefault, entry.Value))
                {
                    // Bind the stored entry so it can be removed; the current default applies
                    // when the setting is bound again.
                    config.Bind(entry.Key, stored);
                    config.Remove(entry.Key);
                    log?.LogInfo(RetunedNote(entry.Key, stored));
                }
            }
        }

        /// <summary>
        /// Applies the same test RetuneUntouchedDefaults uses, but during migration. A definition
        /// missing from RetunedDefaults returns false, so CarryRetunedRule carries it.
        /// </summary>
        private static bool IsUntouchedRetune(
            ConfigDefinition definition,
            string stored,
            string recordedDefault)
        {
            foreach (KeyValuePair<ConfigDefinition, float> entry in RetunedDefaults)
            {
                if (entry.Key.Equals(definition) &&
                    IsExactly(stored, entry.Value) &&
                    IsExactly(recordedDefault, entry.Value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shared wording for the line RetuneUntouchedDefaults logs directly and for the note
        /// CarryRetunedRule queues.
        /// </summary>
        private static string RetunedNote(ConfigDefinition definition, string stored)
        {
            return $"[Warden] {definition.Section}.{definition.Key} was still at the old " +
                   $"default {stored} and now uses the current default.";
        }

        /// <summary>
        /// Prefix BepInEx writes before a setting's default in the saved file. It is matched
        /// against the start of a trimmed comment line.
        /// </summary>
        private const string DefaultValueComment = "# Default value:";

        // Last stored value and last recorded default value for a definition. The recorded
        // default is taken from a default-value comment above the key line; section headers,
        // blank lines and other key lines clear the pending default.
        private static bool TryReadStoredEntry(
            string[] lines,
            ConfigDefinition definition,
            bool numberedSection,
            out string value,
            out string recordedDefault)
        {
            value = null;
            recordedDefault = null;
            bool sectionMatches = false;
            bool found = false;
            string pendingDefault = null;

            // Example: "[Encounter Rules]", "# Default value: 10", "# Acceptable value range: From
            // 2 to 20", "VideoNoncomplianceDistance = 10" yields value "10" and recorded default
            // "10". The range comment does not clear the pending default, because every comment
            // line is skipped with continue.
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    if (trimmed.StartsWith(DefaultValueComment, StringComparison.Ordinal))
                    {
                        pendingDefault = trimmed
                            .Substring(DefaultValueComment.Length)
                            .Trim();
                    }
                    continue;
                }

                // A header only changes which section is current. Once a header for another
                // section appears, a key with the same name beneath it no longer matches.
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    // With numberedSection the header is compared after renaming. Otherwise the
                    // text between the brackets must equal the section exactly, including case.
                    sectionMatches = numberedSection
                        ? IsNumberedSectionOf(trimmed, definition.Section)
                        : string.Equals(
                            trimmed.Substring(1, trimmed.Length - 2),
                            definition.Section,
                            StringComparison.Ordinal);
                    pendingDefault = null;
                    continue;
                }

                // Only the text before the first '=' is compared as the key, after trimming, so
                // "Key = 4" and "Key=4" both match. Any further '=' characters stay in the value.
                int separator = trimmed.IndexOf('=');
                if (separator >= 0 &&
                    sectionMatches &&
                    string.Equals(
                        trimmed.Substring(0, separator).Trim(),
                        definition.Key,
                        StringComparison.Ordinal))
                {
                    // A later matching line overwrites an earlier one. A key with no default
                    // comment directly above it reports a null recorded default, which IsExactly
                    // rejects.
                    value = trimmed.Substring(separator + 1).Trim();
                    recordedDefault = pendingDefault;
                    found = true;
                }

                pendingDefault = null;
            }

            return found;
        }

        // Whether a header is one the section renaming changes and, once renamed, names the
        // given section.
        private static bool IsNumberedSectionOf(string headerLine, string section)
        {
            // Renames just this one header and counts the replacements. A header the renaming
            // leaves unchanged is never treated as a numbered form of the section, even if its
            // text already equals the section.
            string renamed = ConfigSectionNameMigration
                .RenameSectionHeaders(headerLine, out int replaced);
            return replaced > 0 &&
                string.Equals(
                    renamed.Substring(1, renamed.Length - 2),
                    section,
                    StringComparison.Ordinal);
        }

        // Whether a stored or recorded default value is a float equal to the expected one,
        // under the invariant culture the config writes it in
        private static bool IsExactly(string value, float expected)
        {
            // NumberStyles.Float makes "10", "10.0" and "1e1" all equal 10f, while null, empty or
            // non-numeric text fails the parse and counts as not equal. The comparison is exact,
            // so "2.99" does not match 3.
            return float.TryParse(
                       value,
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out float parsed) &&
                   parsed == expected;
        }

        private static void Build(
            LegacyConfigValues values,
            MigratedConfigWriter output,
            string[] legacyLines,
            List<string> notes)
        {
            // Each Carry writes one key of the current layout. When a third definition is given,
            // it names the earlier section and key the value comes from.
            output.Carry("General", "Enabled");
            output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 25f);
            output.Carry("Spawning", "MoonWeightOverrides");
            output.Carry("Spawning", "MaxCount");
            output.Carry("Spawning", "PowerLevel");
            output.Carry("Video", "VideoDirectory");
            output.Carry("Video", "VideoFileName");
            output.Carry("Video", "PlaybackDurationSeconds");
            output.Carry("YouTube", "VideoLink");
            // FollowDistance moved from Movement to Encounter Rules.
            output.Carry("Encounter Rules", "FollowDistance", new ConfigDefinition("Movement", "FollowDistance"));
            // The sustain window, the turn-away angle and the distance changed their shipped
            // defaults; a value still at the old untouched default is not carried forward.
            CarryRetunedRule(
                values,
                output,
                legacyLines,
                notes,
                "VideoNoncomplianceDistance");
            CarryRetunedRule(
                values,
                output,
                legacyLines,
                notes,
                "TurnAwayAngleThreshold");
            CarryRetunedRule(
                values,
                output,
                legacyLines,
                notes,
                "VideoNoncomplianceSustainSeconds");
            output.Carry("Encounter Rules", "DetectionRange", new ConfigDefinition("Movement", "DetectionRange"));
            output.Carry("Encounter Rules", "DetectionConeDegrees", new ConfigDefinition("Movement", "DetectionConeDegrees"));
            output.Carry("Movement", "RoamSpeed");
            output.Carry("Movement", "ApproachSpeed");
            output.Carry("Movement", "ChaseSpeed");
            output.Carry("Audio", "PropellerVolume");
            output.Carry("Diagnostics", "SpawnForLivingPlayersKey", new ConfigDefinition("Debug", "SpawnForLivingPlayersKey"));
        }

        // Carries an encounter-rule value forward from Encounter Rules or its former home in
        // Video, unless it is still the untouched old default; that case is only noted, so the
        // current default applies.
        private static void CarryRetunedRule(
            LegacyConfigValues values,
            MigratedConfigWriter output,
            string[] legacyLines,
            List<string> notes,
            string key)
        {
            var definition = new ConfigDefinition("Encounter Rules", key);
            var legacyHome = new ConfigDefinition("Video", key);
            // This case holds when the values have no entry under the exact Encounter Rules
            // definition but Find still locates one by that section and key. The stored line is
            // then looked up under headers that the renaming maps to Encounter Rules.
            bool fromLegacyHome =
                !values.Contains(definition) &&
                values.Find(definition.Section, definition.Key) != null;
            // Otherwise an exact Encounter Rules entry is read from that section, and if there is
            // none, the Video section is read. Example: [Video] TurnAwayAngleThreshold = 80 under
            // "# Default value: 80" is judged untouched, noted, and not carried, so the setting
            // starts at 45.
            ConfigDefinition home =
                fromLegacyHome || values.Contains(definition) ? definition : legacyHome;
            // The untouched test always uses the Encounter Rules definition, because
            // RetunedDefaults lists the rules only under that section, even when the value was
            // read from Video.
            if (TryReadStoredEntry(legacyLines, home, fromLegacyHome, out string stored, out string recordedDefault) &&
                IsUntouchedRetune(definition, stored, recordedDefault))
            {
                notes.Add(RetunedNote(definition, stored));
                return;
            }

            // A value that is not an untouched old default, or whose stored line could not be
            // found, is carried to Encounter Rules, with Video given as the earlier location.
            output.Carry(
                definition.Section,
                definition.Key,
                legacyHome);
        }
    }
}
