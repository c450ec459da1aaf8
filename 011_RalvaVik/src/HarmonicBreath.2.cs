using System;

namespace RalvaVik
{
    /// <summary>
    /// Calm, time-based body breath. Pure functions: the caller keeps its own
    /// phase and applies the returned factor to its own base values.
    /// </summary>
    internal static class HarmonicBreath
    {
        /// <summary>
        /// cycleSeconds must be non-zero. Result stays in [0, 1): phase 0.9 plus 0.3 of a cycle
        /// gives 0.2.
        /// </summary>
        internal static float AdvancePhase(float phase, float deltaSeconds, float cycleSeconds)
        {
            float advanced = phase + (deltaSeconds / cycleSeconds);
            return advanced - (float)Math.Floor(advanced);
        }

        internal static float ScaleFactor(float phase)
        {
            // Raised cosine: 0 at phase 0, 1 at phase 0.5, with zero slope at both ends so the
            // breath has no jerk.
            float smooth = 0.5f - 0.5f * (float)Math.Cos(Math.PI * 2.0 * phase);
            // Scale runs from 1.0 to 1.15; phase 0.25 gives 1.075.
            return 1.0f + (0.15f * smooth);
        }
    }
}
