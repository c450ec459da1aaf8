using System;

namespace PriveZa.AI;

internal static class PassengerPossessionSceneHeadLook
{
    public const float HeadReleaseSeconds = 0.3f;
    public const float HeadLiftStartSeconds = 3.5f;
    public const float HeadHandBackSeconds = 0.4f;
    public const float AimMaxYawDegrees = 70f;
    public const float AimMaxPitchDegrees = 60f;

    private const double HeadRelease = HeadReleaseSeconds;
    private const double HeadLiftStart = HeadLiftStartSeconds;
    /// <summary>
    /// The possessed window starts half a second after the head lift begins, at 4.0 s.
    /// </summary>
    private const double PossessedStart = HeadLiftStart + 0.5;
    private const double HeadHandBack = HeadHandBackSeconds;
    private const float MinAimDistance = 0.001f;
    private const float Rad2Deg = (float)(180.0 / Math.PI);

    /// <summary>
    /// Weight of the driven head look on the scene clock: it eases out over
    /// the release window and eases back in once the possessed window ends.
    /// Without a clock the weight stays full.
    /// </summary>
    public static float ConstraintScale(bool hasClock, double elapsed)
    {
        if (!hasClock || !IsFinite(elapsed))
        {
            return 1f;
        }

        if (elapsed < PossessedStart)
        {
            // Over the first 0.3 s the weight eases to 0 and stays there until 4.0 s.
            return 1f - SmoothStep(elapsed / HeadRelease);
        }

        // From 4.0 s the weight eases back to 1 over 0.4 s, the mirror of AimWeight.
        return HandBack(elapsed);
    }

    /// <summary>
    /// Weight of the possession aim: zero before HeadLiftStart, easing in
    /// up to PossessedStart, and easing out again as the head is handed back.
    /// </summary>
    public static float AimWeight(bool hasClock, double elapsed)
    {
        if (!hasClock || !IsFinite(elapsed) || elapsed < HeadLiftStart)
        {
            return 0f;
        }

        if (elapsed < PossessedStart)
        {
            // The aim eases in over 3.5 to 4.0 s; e.g. at 3.75 s the weight is 0.5.
            return SmoothStep((elapsed - HeadLiftStart) / 0.5);
        }

        return 1f - HandBack(elapsed);
    }

    /// <summary>
    /// Pitch/yaw that point from the head straight at the body. The yaw delta
    /// wraps to (-180, 180], turning the short way around; yaw is clamped to
    /// AimMaxYawDegrees around the body yaw and pitch to AimMaxPitchDegrees.
    /// Zero separation returns false so callers hold their current aim pose.
    /// </summary>
    public static bool TryAimAngles(
        float bodyYaw,
        float dx,
        float dy,
        float dz,
        out float yaw,
        out float pitch)
    {
        yaw = 0f;
        pitch = 0f;
        if (!IsFinite(bodyYaw) || !IsFinite(dx) || !IsFinite(dy) || !IsFinite(dz))
        {
            return false;
        }

        float horizontal = MathF.Sqrt(dx * dx + dz * dz);
        if (horizontal <= MinAimDistance && MathF.Abs(dy) <= MinAimDistance)
        {
            return false;
        }

        // With the body directly above or below, the yaw holds at the body yaw and only pitch
        // aims.
        float toward = horizontal > MinAimDistance
            ? DeltaAngle(bodyYaw, MathF.Atan2(dx, dz) * Rad2Deg)
            : 0f;
        yaw = bodyYaw + Math.Clamp(toward, -AimMaxYawDegrees, AimMaxYawDegrees);
        // Pitch is negated so a body below the head gives a positive pitch.
        pitch = Math.Clamp(-MathF.Atan2(dy, horizontal) * Rad2Deg, -AimMaxPitchDegrees,
            AimMaxPitchDegrees);
        return true;
    }

    /// <summary>
    /// What drives the look while a puppet holds the body: a teammate in
    /// range, else the current waypoint while the gait is moving, else the
    /// current look is kept.
    /// </summary>
    public static PuppetLookSource ChooseLookSource(
        bool unlocked,
        bool hasTarget,
        float targetDistance,
        float lookTargetRange,
        bool gaitHalted,
        bool hasWaypoint)
    {
        if (!unlocked)
        {
            // While locked, a target drives the look whatever its distance, and waypoints are
            // ignored.
            return hasTarget ? PuppetLookSource.Teammate : PuppetLookSource.Keep;
        }

        if (hasTarget && targetDistance <= lookTargetRange)
        {
            return PuppetLookSource.Teammate;
        }

        return !gaitHalted && hasWaypoint ? PuppetLookSource.Waypoint : PuppetLookSource.Keep;
    }

    private static float HandBack(double elapsed)
    {
        return SmoothStep((elapsed - PossessedStart) / HeadHandBack);
    }

    private static float DeltaAngle(float a, float b)
    {
        // C# % keeps the sign of the dividend, so both directions need correcting into (-180,
        // 180].
        float delta = (b - a) % 360f;
        if (delta > 180f)
        {
            delta -= 360f;
        }
        else if (delta <= -180f)
        {
            delta += 360f;
        }

        return delta;
    }

    private static float SmoothStep(double x)
    {
        float t = (float)Math.Clamp(x, 0.0, 1.0);
        return t * t * (3f - 2f * t);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
