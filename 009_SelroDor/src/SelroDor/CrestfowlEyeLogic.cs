using System;

namespace SelroDor;

/// <summary>
/// Pure eyelid and gaze math for the Crestfowl's eyes, kept in one place so
/// the blink cadence and the look axes are decided once and both the
/// head-tracking hook and the blink driver answer the same way.
/// </summary>
internal static class CrestfowlEyeLogic
{
    /// <summary>
    /// Seconds a lid stays fully down.
    /// </summary>
    internal const float BlinkHoldSeconds = 0.05f;

    /// <summary>
    /// Seconds a lid takes to go fully down.
    /// </summary>
    internal const float BlinkCloseSeconds = 0.07f;

    /// <summary>
    /// Seconds a lid takes to come fully back up.
    /// </summary>
    internal const float BlinkOpenSeconds = 0.13f;

    /// <summary>
    /// The whole blink's length, for a caller scheduling blinks end to end.
    /// </summary>
    internal const float BlinkSeconds = BlinkHoldSeconds + BlinkCloseSeconds + BlinkOpenSeconds;

    /// <summary>
    /// The lid closure at <paramref name="seconds"/> into one blink: 0 open
    /// through 1 fully down, closing, holding, then opening.
    /// </summary>
    internal static float BlinkClosure(float seconds)
    {
        // The whole blink is 0.07 + 0.05 + 0.13 = 0.25 s. Any time outside it, including exactly 0
        // and exactly 0.25, is fully open.
        if (seconds <= 0f || seconds >= BlinkSeconds)
            return 0f;
        if (seconds < BlinkCloseSeconds)
            return seconds / BlinkCloseSeconds;
        if (seconds < BlinkCloseSeconds + BlinkHoldSeconds)
            return 1f;
        // Opening is linear. For example at 0.185 s the closure is 1 - (0.185 - 0.12) / 0.13 =
        // 0.5.
        return 1f - (seconds - BlinkCloseSeconds - BlinkHoldSeconds) / BlinkOpenSeconds;
    }

    /// <summary>
    /// A local direction turned into the pupil's two axes: x is yaw and y is
    /// pitch, both as fractions of the given full-scale angles in degrees
    /// and clamped to -1..1.
    /// </summary>
    internal static void Look(float x, float y, float z, float fullYawDegrees, float fullPitchDegrees,
        out float lookX, out float lookY)
    {
        double horizontal = Math.Sqrt(x * x + z * z);
        // A zero direction has no angle, so the pupil centres.
        if (horizontal < 1e-5 && Math.Abs(y) < 1e-5)
        {
            lookX = 0f;
            lookY = 0f;
            return;
        }

        // Atan2(x, z) measures yaw from +z, so straight ahead is 0 and positive x gives positive
        // yaw.
        double yawDegrees = Math.Atan2(x, z) * (180.0 / Math.PI);
        double pitchDegrees = Math.Atan2(y, horizontal) * (180.0 / Math.PI);
        // A full-scale angle under 1 degree is raised to 1 so the division stays finite and keeps
        // its sign. For example 30 degrees of yaw on a 60-degree scale gives 0.5.
        lookX = Clamp((float)(yawDegrees / Math.Max(fullYawDegrees, 1f)));
        lookY = Clamp((float)(pitchDegrees / Math.Max(fullPitchDegrees, 1f)));
    }

    private static float Clamp(float value)
    {
        if (value < -1f)
            return -1f;
        if (value > 1f)
            return 1f;
        return value;
    }
}
