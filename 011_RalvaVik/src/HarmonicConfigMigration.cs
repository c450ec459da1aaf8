/*
 * Describes how a predecessor Harmonic config is rewritten into the current layout, and hands that
 * description to the shared LegacyConfigMigrator. Spec bundles the section label, the legacy spawn
 * weight key, a table of legacy keys paired with string values, and the Build callback that writes
 * the current keys. HarmonicConfig calls TryMigrate before binding anything.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace RalvaVik;

/// <summary>
/// Pre-0.5.0 -> 0.5.0 config migration for Harmonic only. Called before any
/// <c>Enabled</c> read so carried values are in place before binding.
/// </summary>
internal static class HarmonicConfigMigration
{
    /// <summary>
    /// Migrates a pre-0.5.0 Harmonic config file in place. Returns true only
    /// when Harmonic's own keys (write set or absent set) are the migration
    /// trigger; an unrelated section in a newer shared file never rewrites
    /// Harmonic's keys.
    /// </summary>
    internal static bool TryMigrate(ConfigFile config, ManualLogSource log)
    {
        // Returns the shared migrator's result as is; this class contributes nothing beyond Spec.
        return LegacyConfigMigrator.TryMigrate(config, log, Spec);
    }

    // The predecessor's spawn weight key, carried into SpawnWeightMultiplier.
    private static readonly ConfigDefinition LegacySpawnWeight =
        new("Spawning", "SpawnWeight");

    /// <summary>
    /// Static initializers run in textual order, so LegacySpawnWeight must stay declared above
    /// Spec; moved below, the key array would hold null. None of the keys in the table below is
    /// read by Build, so values such as Audio.AlarmVolume and Audio.DeathVolume reach no current
    /// setting.
    /// </summary>
    private static readonly LegacyMigrationSpec Spec = new(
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
    /// Writes through the MigratedConfigWriter supplied by the migrator and never reads the values
    /// argument. Each call names a current section and key; three-argument calls also name the
    /// predecessor's location, as with Stats.Health moving to Core Stats.
    /// </summary>
    private static void Build(LegacyConfigValues values, MigratedConfigWriter output)
    {
        // See HarmonicConfig.cs for each destination section.
        output.Carry("General", "Enabled");
        // The spawn weight is not copied as is; the writer turns it into a multiplier, given the
        // legacy key and 18.0.
        output.CarrySpawnWeightMultiplier(LegacySpawnWeight, 18.0f);
        output.Carry("Spawning", "MoonWeightOverrides");
        output.Carry("Spawning", "MaxCount");
        output.Carry("Spawning", "PowerLevel");
        output.Carry("Core Stats", "Health", new ConfigDefinition("Stats", "Health"));
        output.Carry("Movement", "MoveSpeed");
        // AlarmChance leaves the old Audio section for Abilities, next to the renamed alarm
        // attraction radius.
        output.Carry("Abilities", "AlarmChance", new ConfigDefinition("Audio", "AlarmChance"));
        output.Carry("Abilities", "AlarmAttractionRadius", new ConfigDefinition("Alarm", "AttractionRadius"));
        output.Carry("Audio and Presentation", "MusicVolume", new ConfigDefinition("Audio", "IdleMusicVolume"));
        // Only HitVolume seeds the merged SfxVolume; if the old hit, alarm and death volumes
        // differed, the alarm and death values are lost.
        output.Carry("Audio and Presentation", "SfxVolume", new ConfigDefinition("Audio", "HitVolume"));
        output.Carry("Audio and Presentation", "MusicMaxDistance", new ConfigDefinition("Audio", "MusicMaxDistance"));
        output.Carry("Audio and Presentation", "SfxMaxDistance", new ConfigDefinition("Audio", "SfxMaxDistance"));
        // Last carry: any predecessor key not named in these calls has no current destination.
        output.Carry("Diagnostics", "DebugLogs", new ConfigDefinition("Debug", "DebugLogs"));
    }
}
