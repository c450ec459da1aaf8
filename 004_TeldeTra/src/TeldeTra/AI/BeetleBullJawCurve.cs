/*
 * Pure jaw-angle math for the bull. It provides timed curves for Call and Chatter cues, rounds
 * Chatter lengths to whole flaps, and scales an envelope-driven openness into degrees with per-cue
 * rise and fall times.
 */
using System;
using ObnoTec.Shared;

namespace TeldeTra.AI;

internal static class BeetleBullJawCurve
{
    /// <summary>
    /// The attack term ramps in over 0.12 s and out over the last 0.25 s, and 37.699 rad/s adds a 6
    /// Hz wobble of ±4 degrees. Example: at 0.5 s of a 1 s call, attack is 1 and sin is about 0, so
    /// the angle is about 22. Negative results are clamped to 0.
    /// </summary>
    internal static float CallAngle(float elapsed, float duration)
    {
        float attack = Math.Min(1f, Math.Min(
            elapsed / 0.12f,
            (duration - elapsed) / 0.25f));
        float tongue = 4f * (float)Math.Sin(37.699112f * elapsed);
        return Math.Max(
            0f,
            (22f + tongue) * attack);
    }

    /// <summary>
    /// |sin| at 25.13 rad/s repeats every 0.125 s and is 0 at each multiple of that period.
    /// </summary>
    internal static float ChatterAngle(float elapsed)
        => 12f * Math.Abs((float)Math.Sin(25.132742f * elapsed));

    internal static float ChatterSeconds(float seconds)
    {
        float period = 0.125f;
        // Example: 0.3 s gives floor(2.4) = 2 flaps, so 0.25 s; anything shorter than 0.125 s
        // still gets one flap.
        return Math.Max(1, (int)Math.Floor(seconds / period)) * period;
    }

    internal static float MaxEnvelopeDegrees(JawCue cue)
        => cue == JawCue.Call
            ? 26f
            : 12f;

    internal static float RiseSeconds(JawCue cue)
        => cue == JawCue.Call
            ? 0.12f
            : 0.0625f;

    internal static float FallSeconds(JawCue cue)
        => cue == JawCue.Call
            ? 0.25f
            : 0.0625f;

    internal static float EnvelopeOpenness(
        float current, float[] envelope, float elapsed, float deltaSeconds, JawCue cue)
    {
        // Target openness comes from the envelope level at the elapsed time. Slew then limits how
        // fast the current value can move toward it, using the cue's rise and fall times.
        float target = JawEnvelope.Openness(
            JawEnvelope.Level(envelope, elapsed), 30f);
        return JawEnvelope.Slew(
            current, target, deltaSeconds, RiseSeconds(cue), FallSeconds(cue));
    }

    internal static float EnvelopeAngle(JawCue cue, float openness)
        => MaxEnvelopeDegrees(cue) * openness;
}
