/*
 * Stateless helpers for locomotion animation: playback rate from measured speed, exponential speed
 * smoothing, a ramped jitter weight and the jitter offset itself. Every value that persists
 * between frames is held and passed back in by the caller.
 */
using System;

namespace EyeMonster
{
    internal static class EyeLocomotion
    {
        private const float TwoPi = 6.2831855f;

        public static float RunPlaybackSpeed(
            float measuredSpeed,
            float referenceSpeed,
            float scale)
        {
            // Invalid reference or scale (non-positive or NaN) plays at normal rate. Otherwise,
            // for example, 2.0 / 1.35 × 1 gives about 1.48, clamped to 0.5–1.8.
            if (!(referenceSpeed > 0f) || !(scale > 0f))
                return 1f;
            float playback = measuredSpeed / referenceSpeed * scale;
            return Math.Max(0.5f, Math.Min(1.8f, playback));
        }

        /// <summary>
        /// Frame-local exponential speed filter over the authored 0.3s time
        /// constant. Caller owns state; non-positive frame time is a no-op.
        /// </summary>
        public static float SmoothSpeed(float previous, float instant, float deltaTime)
        {
            if (!(deltaTime > 0f))
                return previous;
            return previous + ((instant - previous) * (1f - MathF.Exp(-deltaTime / 0.3f)));
        }

        /// <summary>Caller-owned weight, linear 0.15s toward motion/rest.</summary>
        public static float StepJitterWeight(float current, bool moving, float deltaTime)
        {
            if (!(deltaTime > 0f))
                return current;
            // Covers the full 0–1 range in 0.15 s; a 0.05 s frame moves it by one third.
            float amount = deltaTime / 0.15f;
            float value = moving ? current + amount : current - amount;
            return Math.Max(0f, Math.Min(1f, value));
        }

        /// <summary>
        /// A sum of sines at roughly 8–11 Hz. With weights 0.65 and 0.35, x and z stay within
        /// ±amplitude and y within ±half of it. Each term's phase is offset by a different multiple
        /// of phaseSeed, so different seeds give different patterns.
        /// </summary>
        public static void JitterOffset(
            float time,
            float phaseSeed,
            float amplitude,
            out float x,
            out float y,
            out float z)
        {
            float p = phaseSeed;
            x = amplitude * (
                0.65f * MathF.Sin(9.1f * TwoPi * time + p)
                + 0.35f * MathF.Sin(11.3f * TwoPi * time + 1.7f * p));
            z = amplitude * (
                0.65f * MathF.Sin(10.3f * TwoPi * time + 2.3f * p)
                + 0.35f * MathF.Sin(8.4f * TwoPi * time + 0.6f * p));
            y = 0.5f * amplitude * MathF.Sin(9.7f * TwoPi * time + 3.1f * p);
        }
    }
}
