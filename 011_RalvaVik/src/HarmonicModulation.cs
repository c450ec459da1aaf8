using System;

namespace RalvaVik;

/// <summary>
/// Pure music-modulation maths for the cosmetic music modulation feature: a bounded, free-running
/// slow breath wave plus helpers that blend it with real-time audio-spectrum
/// loudness (when available) into calm-volume, warm-pitch, alarm, and glow
/// swells. No UnityEngine dependency, so the edge behaviour and clamps are
/// directly unit-testable.
///
/// When no spectrum is available (no audio listener or the emitter is beyond
/// hearing range) the swells fall back to the breath wave alone so the
/// winding keeps breathing regardless.
/// </summary>
internal static class HarmonicModulation
{
    private const float IdleCycleSeconds = 4.2f;
    private const float MinimumWarningCycleSeconds = 2.0f;
    private const float VolumeBreathFloor = 0.64f;
    private const float ReducedBreathVolumeFloor = 0.72f;
    private const float ReducedAlarmBreathVolumeFloor = 0.78f;
    private const float PitchBreathDepth = 0.02f;
    private const float ReducedPitchRise = 0.16f;
    private const float AlarmCycleSeconds = 1.05f;
    private const float SpectrumBlend = 0.45f;
    private const float GlowSpectrumBlend = 0.72f;
    private const float VisualDynamicsPower = 1.35f;
    private const float IdleEmissionNits = 0.2f;
    private const float ReducedEmissionNits = 0.45f;
    private const float IdleSpillLightLumens = 2f;
    private const float ReducedSpillLightLumens = 6f;
    private const float IdleEmissionPeakNits = 1.8f;
    private const float ReducedEmissionPeakNits = 3.6f;
    private const float IdleSpillLightPeakLumens = 14f;
    private const float ReducedSpillLightPeakLumens = 34f;

    /// <summary>
    /// Full cycle length of the breath wave for the current state: the idle
    /// breath when not warning, a shorter breath as the warning rises, and the
    /// fast alarm cycle while the alarm sounds.
    /// </summary>
    internal static float CycleSeconds(float warningAmount, bool alarmActive)
    {
        if (alarmActive)
        {
            return AlarmCycleSeconds;
        }

        var warning = Clamp01(warningAmount);
        // The cycle scales linearly from 4.2 s at warning 0 to 2.0 s at warning 1. For example,
        // warning 0.5 gives 3.1 s.
        return IdleCycleSeconds + ((MinimumWarningCycleSeconds - IdleCycleSeconds) * warning);
    }

    /// <summary>
    /// Advances the free-running breath phase and wraps it back into [0, 1) so
    /// it stays a bounded value for as long as the encounter runs. Non-finite
    /// or non-positive durations leave the (sanitised) phase in place rather
    /// than corrupting it.
    /// </summary>
    internal static float AdvancePhase(float phase, float deltaSeconds, float cycleSeconds)
    {
        if (!IsFinite(phase))
        {
            phase = 0f;
        }

        // Cycles at or below 0.0001 s are rejected so the division cannot blow the phase up.
        if (!IsFinite(deltaSeconds) || deltaSeconds <= 0.0f
            || !IsFinite(cycleSeconds) || cycleSeconds <= 0.0001f)
        {
            // Even when the phase is not advanced, it is still wrapped, so out-of-range input
            // comes back in [0, 1).
            return Wrap01(phase);
        }

        return Wrap01(phase + (deltaSeconds / cycleSeconds));
    }

    /// <summary>
    /// Raised-cosine [0, 1] wave: 0 at phase 0, 1 at phase 0.5, back to 0 at
    /// phase 1. Always finite.
    /// </summary>
    internal static float Wave01(float phase)
    {
        var wrapped = Wrap01(phase);
        return 0.5f - (0.5f * (float)Math.Cos(2.0 * Math.PI * wrapped));
    }

    /// <summary>
    /// Volume multiplier for the flute voice. Calm warning stays close to its
    /// base volume; danger/alarm keeps a stronger breath floor. Always finite
    /// and bounded.
    /// </summary>
    internal static float MusicVolumeMultiplier(
        float breathWave,
        float warningAmount,
        bool alarmActive)
    {
        var wave = Clamp01(breathWave);
        // The floor is 0.64 when calm, rises to 0.72 at full warning, and is 0.78 during the
        // alarm.
        var floor = alarmActive
            ? ReducedAlarmBreathVolumeFloor
            : Lerp(VolumeBreathFloor, ReducedBreathVolumeFloor, Clamp01(warningAmount));
        var minimum = floor;
        var maximum = 1f;
        // The maximum is 1, so this only ever attenuates. Example: calm with wave 0.5 gives 0.82.
        return minimum + ((maximum - minimum) * wave);
    }

    /// <summary>
    /// Pitch multiplier for the flute voice. Calm warning keeps the global
    /// base pitch and adds only a light rise as the warning grows.
    /// </summary>
    internal static float MusicPitchMultiplier(
        float breathWave,
        float warningAmount,
        bool alarmActive)
    {
        // This maps the wave from [0, 1] to [-1, 1] so the pitch dips below its base as well as
        // rising above it.
        var unit = (Clamp01(breathWave) * 2f) - 1f;
        var elevatedBase = alarmActive
            ? 1f
            : Lerp(1f, 1f + ReducedPitchRise, Clamp01(warningAmount));
        // Example: full warning with wave 1 gives 1.16 + 0.02 = 1.18. Alarm with wave 0 gives 1 -
        // 0.027 = 0.973.
        var cents = unit * PitchBreathDepth * (alarmActive ? 1.35f : 1f);
        return Clamp(elevatedBase + cents, 0.65f, 1.65f);
    }

    /// <summary>
    /// Blends the breath wave with the real-time loudness headroom. When no
    /// audio signal is available the breath wave is returned unchanged so the
    /// winding still breathes with no listener present.
    /// </summary>
    internal static float CombinedSwell(float breathWave, float audioLoudness, bool hasAudioSignal)
    {
        var breath = Clamp01(breathWave);
        if (!hasAudioSignal || !IsFinite(audioLoudness))
        {
            return breath;
        }

        var loudness = Clamp01(audioLoudness);
        var mix = SpectrumBlend;
        // With a 0.45 mix, breath 1 and loudness 0 give 0.55.
        var combined = (breath * (1f - mix)) + (loudness * mix);
        return Clamp01(combined);
    }

    /// <summary>
    /// Glow/metallic swell: the shared combined swell with a stronger audio
    /// influence.
    /// </summary>
    internal static float GlowSwell(float breathWave, float audioLoudness, bool hasAudioSignal)
    {
        var breath = Clamp01(breathWave);
        if (!hasAudioSignal || !IsFinite(audioLoudness))
        {
            return breath;
        }

        var loudness = Clamp01(audioLoudness);
        var mix = GlowSpectrumBlend;
        // With a 0.72 mix, breath 1 and loudness 0 give 0.28, so audio dominates the glow.
        var combined = (breath * (1f - mix)) + (loudness * mix);
        return Clamp01(combined);
    }

    /// <summary>
    /// Per-pipe swell in [0, 1.25]: the shared breath wave at a bounded
    /// per-pipe phase offset, blended with the listener loudness the way
    /// CombinedSwell is, scaled by a mild urgency-driven chase factor. The
    /// same loudness is used for every pipe, so only the phase offset differs
    /// between pipes.
    /// </summary>
    internal static float PipeSwell(
        float phase,
        int pipeIndex,
        int pipeCount,
        float audioLoudness,
        bool hasAudioSignal,
        float urgency)
    {
        // The offset stays below 0.14. For 4 pipes the offsets are 0, 0.035, 0.07 and 0.105. A
        // negative index keeps its sign under %, so it gives a negative offset.
        var offset = pipeCount > 1
            ? ((float)(pipeIndex % pipeCount) / pipeCount) * 0.14f
            : 0f;
        // Subtracting the offset makes higher-indexed pipes lag behind pipe 0 on the same wave.
        var blended = CombinedSwell(Wave01(phase - offset), audioLoudness, hasAudioSignal);
        // At urgency 1 the factor is 1.25, which matches the clamp ceiling.
        var chase = 1f + (0.25f * Clamp01(urgency));
        return Clamp(blended * chase, 0f, 1.25f);
    }

    /// <summary>
    /// Per-pipe bone multipliers: 1 at swell 0, a few percent of axial and
    /// radial growth per unit of swell for the segment depths, identity for
    /// the other depths, never below 1 or non-finite (so bones can never
    /// collapse or invert).
    /// </summary>
    internal static void PipeBoneScale(int segmentDepth, float swell, out float axialX, out float radialYZ)
    {
        // A negative or non-finite swell becomes 0, so no multiplier drops below 1. There is no
        // upper cap here.
        var clamped = IsFinite(swell) ? Math.Max(0f, swell) : 0f;
        switch (segmentDepth)
        {
            case 2:
                // distal
                axialX = 1f + (0.03f * clamped);
                radialYZ = 1f + (0.07f * clamped);
                break;
            case 3:
                // carrier
                axialX = 1f + (0.04f * clamped);
                radialYZ = 1f + (0.09f * clamped);
                break;
            case 4:
                // cap
                axialX = 1f + (0.03f * clamped);
                radialYZ = 1f + (0.06f * clamped);
                break;
            default:
                // trunk, orifice ring
                axialX = 1f;
                radialYZ = 1f;
                break;
        }
    }

    // Urgency lifts both the base and the ceiling of the glow.
    internal static float EmissionNits(float swell, float urgency)
    {
        // Raising the swell to the power 1.35 holds back the low end. For example, swell 0.5
        // becomes about 0.39.
        var s = (float)Math.Pow(Clamp01(swell), VisualDynamicsPower);
        var u = Clamp01(urgency);
        var low = Lerp(IdleEmissionNits, ReducedEmissionNits, u);
        var high = Lerp(IdleEmissionPeakNits, ReducedEmissionPeakNits, u);
        // Example: urgency 0 at swell 1 gives 1.8. Urgency 1 at swell 0 gives 0.45.
        return Lerp(low, high, s);
    }

    internal static float SpillLightLumens(float swell, float urgency)
    {
        var s = (float)Math.Pow(Clamp01(swell), VisualDynamicsPower);
        var u = Clamp01(urgency);
        var low = Lerp(IdleSpillLightLumens, ReducedSpillLightLumens, u);
        var high = Lerp(IdleSpillLightPeakLumens, ReducedSpillLightPeakLumens, u);
        // The output runs from 2 to 14 when idle, and from 6 to 34 at full urgency.
        return Lerp(low, high, s);
    }

    private static float Wrap01(float value)
    {
        if (!IsFinite(value))
        {
            return 0f;
        }

        var wrapped = value - (float)Math.Floor(value);
        // Guard against floating-point rounding ever returning exactly 1.0.
        return wrapped >= 1f ? 0f : wrapped;
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + ((b - a) * t);
    }

    private static float Clamp01(float value)
    {
        // Non-finite input maps to 0 rather than to a bound, so +infinity also reads as 0.
        if (!IsFinite(value))
        {
            return 0f;
        }

        if (value < 0f)
        {
            return 0f;
        }

        return value > 1f ? 1f : value;
    }

    private static float Clamp(float value, float min, float max)
    {
        if (!IsFinite(value))
        {
            // Non-finite input returns min, not max.
            return min;
        }

        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
