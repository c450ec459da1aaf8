using System;

namespace LorleRo;

/// <summary>
/// Pure timing and easing math for the in-place listen. No Unity types, so it is unit
/// testable.
/// </summary>
internal static class SnipjackListenLook
{
    private const double TwoPi = 2d * Math.PI;
    private const float YawCapDegrees = 50f;
    private const float HeadYawCapDegrees = 45f;
    private const float PitchCapDegrees = 20f;
    private const float HeadPitchCapDegrees = 30f;
    private const float ListenHoldMaxYawRateDegPerSec = 30f;
    private const float ListenIsListeningSeconds = 0.3f;
    private const float GlanceSweepYawDegrees = 15f;
    private const double SweepPeriodSeconds = 4d;
    private const float LookToRoamSeconds = 0.3f;

    /// <summary>
    /// The body and head caps both apply, so the smaller of each pair is the effective limit: 45
    /// yaw, 20 pitch.
    /// </summary>
    public static float MaxYawDegrees => Math.Min(YawCapDegrees, HeadYawCapDegrees);

    public static float MaxPitchDegrees => Math.Min(PitchCapDegrees, HeadPitchCapDegrees);

    /// <summary>
    /// Advances the accumulator: grows with every frame the creature is alive, not stunned, in
    /// the idle walk state, holding its walk and barely turning; resets otherwise.
    /// </summary>
    public static float NextListenSeconds(float heldSeconds, bool alive, bool stunned, bool idleWalkState, bool walkHold, float yawRateDegPerSec, float deltaTime)
    {
        bool conditionsMet = alive && !stunned && idleWalkState && walkHold && Math.Abs(yawRateDegPerSec) < ListenHoldMaxYawRateDegPerSec;
        // A negative deltaTime is treated as zero so the accumulator cannot shrink.
        return conditionsMet ? heldSeconds + Math.Max(0f, deltaTime) : 0f;
    }

    /// <summary>
    /// True once the listen has been held for at least 0.3 s.
    /// </summary>
    public static bool IsListening(float heldSeconds) => heldSeconds >= ListenIsListeningSeconds;

    public static float ClampYaw(float yawDegrees) => Clamp(yawDegrees, -MaxYawDegrees, MaxYawDegrees);

    public static float ClampPitch(float pitchDegrees) => Clamp(pitchDegrees, -MaxPitchDegrees, MaxPitchDegrees);

    /// <summary>
    /// Scan sweep: a sine of ±15 degrees with a 4 s period, centred on zero.
    /// </summary>
    public static float SweepYawDegrees(float glanceSeconds)
    {
        return GlanceSweepYawDegrees * (float)Math.Sin((TwoPi * glanceSeconds) / SweepPeriodSeconds);
    }

    /// <summary>
    /// The normal rate, or a faster one when needed to reach the target within 0.3 s.
    /// </summary>
    public static float ReleaseRate(float current, float target, float normalRateDegPerSec) =>
        Math.Max(normalRateDegPerSec, Math.Abs(current - target) / LookToRoamSeconds);

    /// <summary>
    /// Rate-limited step toward the target at rateDegPerSec, snapping to the target when the
    /// remaining distance is within one step.
    /// </summary>
    public static float Step(float current, float target, float rateDegPerSec, float deltaTime)
    {
        float maxStep = rateDegPerSec * deltaTime;
        float distance = target - current;
        // A zero or negative rate or deltaTime makes maxStep non-positive, so the value stays put
        // unless already at the target.
        if (Math.Abs(distance) <= maxStep)
        {
            return target;
        }

        return current + (distance >= 0f ? 1f : -1f) * maxStep;
    }

    private static float Clamp(float value, float min, float max)
    {
        if (value < min)
        {
            value = min;
        }
        else if (value > max)
        {
            value = max;
        }

        return value;
    }
}
