using System;

namespace RalvaVik;

/// <summary>
/// Visual-only pacing for Harmonic's horn expansion: advances the free-running
/// phase and converts it into the horn scale factor. Kept free of Unity
/// transforms so the wrap-around and scale maths can be unit tested. Nothing
/// here is networked, synced, or used to seed RNG.
/// </summary>
internal static class HarmonicBreath
{
    /// <summary>
    /// At phase 0.5 the horn peaks at scale 1.15.
    /// </summary>
    private const float MaximumScaleBoost = 0.15f;

    /// <summary>
    /// Advances the breathing phase and wraps it back into [0, 1) so it stays a
    /// bounded, free-running value.
    /// </summary>
    internal static float AdvancePhase(float phase, float deltaSeconds, float cycleSeconds)
    {
        // Example: phase 0.9, delta 0.5 s and a 2.5 s cycle give 1.1, which wraps to 0.1.
        var advanced = phase + (deltaSeconds / cycleSeconds);
        return advanced - (float)Math.Floor(advanced);
    }

    /// <summary>
    /// Scale factor applied to the modeled horn parts. Eases from exactly 1 at
    /// phase 0 to the subtle overdrawn maximum at phase 0.5 and back to exactly
    /// 1 at phase 1.
    /// </summary>
    internal static float ScaleFactor(float phase)
    {
        // Phase 0.25 gives ease 0.5, so the scale is 1.075.
        var ease = 0.5f - (0.5f * (float)Math.Cos(2.0 * Math.PI * phase));
        return 1f + (MaximumScaleBoost * ease);
    }
}
