/*
 * Describes how an older Harmonic config layout maps onto the current one, as a
 * LegacyMigrationSpec handed to the shared LegacyConfigMigrator. The spec holds the legacy
 * SpawnWeight key, a table of further old keys each paired with a string value, and the Build
 * callback. Build writes the current keys. Several of them take their values from a different old
 * section or key name.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace RalvaVik
{
    internal static class HarmonicConfigMigration
    {
        /// <summary>
        /// Kept in a field because both the spec and Build refer to it.
        /// </summary>
        private static readonly ConfigDefinition LegacySpawnWeight =
            new ConfigDefinition("Spawning", "SpawnWeight");

        /// <summary>
        /// Table values are strings such as "-1", "0.72" or "Default", keyed by section and key
        /// name.
        /// </summary>
        private static readonly LegacyMigrationSpec Spec = new LegacyMigrationSpec(
            "Harmonic",
            new[] { LegacySpawnWeight },
            null,
            new Dictionary<ConfigDefinition, string>
            {
                { new ConfigDefinition("Spawning", "LevelMask"), "-1" },
                { new ConfigDefinition("Spawning", "SpawnType"), "Default" },
                { new ConfigDefinition("Stats", "ModelScale"), "0.72" },
                { new ConfigDefinition("Movement", "Acceleration"), "4.5" },
                { new ConfigDefinition("Movement", "AngularSpeed"), "70" },
                { new ConfigDefinition("Movement", "HoverHeight"), "0.55" },
                { new ConfigDefinition("Movement", "RoamSearchWidth"), "120" },
                { new ConfigDefinition("Movement", "RoamSearchPrecision"), "8" },
                { new ConfigDefinition("Movement", "RoamStuckRecoverySeconds"), "3.5" },
                { new ConfigDefinition("Movement", "MovementBobAmount"), "0.06" },
                { new ConfigDefinition("Movement", "MovementTiltDegrees"), "4" },
                { new ConfigDefinition("Collision", "BodyColliderRadius"), "0.32" },
                { new ConfigDefinition("Collision", "BodyColliderHeight"), "1.25" },
                { new ConfigDefinition("Alarm", "RefreshSeconds"), "0.35" },
                { new ConfigDefinition("Audio", "AlarmVolume"), "1" },
                { new ConfigDefinition("Audio", "DeathVolume"), "1" },
                { new ConfigDefinition("Death", "HitInflateAmount"), "0.13" },
                { new ConfigDefinition("Death", "DeathEffectScale"), "0.75" },
                { new ConfigDefinition("Pulse", "IdlePulseRate"), "0.42" },
                { new ConfigDefinition("Pulse", "WarningPulseRate"), "1.55" },
                { new ConfigDefinition("Pulse", "PitchPulseAmount"), "0.025" },
                { new ConfigDefinition("Pulse", "VolumePulseAmount"), "0.08" },
                { new ConfigDefinition("Pulse", "WarningPitchMultiplier"), "1.18" },
                { new ConfigDefinition("Pulse", "AnimationPulseAmount"), "0" },
                { new ConfigDefinition("Pulse", "HornPulseScale"), "0.06" },
                { new ConfigDefinition("Light", "BaseIntensity"), "45" },
                { new ConfigDefinition("Light", "PulseIntensity"), "35" },
                { new ConfigDefinition("Light", "Range"), "8.5" },
                { new ConfigDefinition("Light", "EmissionIntensity"), "0.22" }
            },
            Build);

        /// <summary>
        /// The migrator's result is passed through unchanged; HarmonicConfig calls this and ignores
        /// it.
        /// </summary>
        internal static bool TryMigrate(ConfigFile config, ManualLogSource log)
        {
            return LegacyConfigMigrator.TryMigrate(config, log, Spec);
        }

        /// <summary>
        /// Calls with only a section and key name one location. Calls with a third ConfigDefinition
        /// pair a current key with an old one: for example, current Core Stats/Health is paired
        /// with old Stats/Health.
        /// </summary>
        private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
        {
            output.Carry("General", "Enabled");
            // This is the only current key derived from the legacy SpawnWeight definition rather
            // than carried by name.
            output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 18);
            output.Carry("Spawning", "MoonWeightOverrides");
            output.Carry("Spawning", "MaxCount");
            output.Carry("Spawning", "PowerLevel");
            output.Carry("Core Stats", "Health", new ConfigDefinition("Stats", "Health"));
            output.Carry("Movement", "MoveSpeed");
            // AlarmChance moves from the old Audio section to Abilities.
            output.Carry("Abilities", "AlarmChance", new ConfigDefinition("Audio", "AlarmChance"));
            output.Carry("Abilities", "AlarmAttractionRadius", new ConfigDefinition("Alarm", "AttractionRadius"));
            output.Carry("Audio and Presentation", "MusicVolume", new ConfigDefinition("Audio", "IdleMusicVolume"));
            // Old Audio/HitVolume feeds SfxVolume, which now covers alarm, hit and death. The old
            // AlarmVolume and DeathVolume keys appear only in the spec's table.
            output.Carry("Audio and Presentation", "SfxVolume", new ConfigDefinition("Audio", "HitVolume"));
            output.Carry("Audio and Presentation", "MusicMaxDistance", new ConfigDefinition("Audio", "MusicMaxDistance"));
            output.Carry("Audio and Presentation", "SfxMaxDistance", new ConfigDefinition("Audio", "SfxMaxDistance"));
            // The old Debug section becomes Diagnostics; the key name is unchanged.
            output.Carry("Diagnostics", "DebugLogs", new ConfigDefinition("Debug", "DebugLogs"));
        }
    }
}
