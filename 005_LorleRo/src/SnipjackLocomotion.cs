using System;

namespace LorleRo;

/// <summary>
/// Pure turn-gating and playback-scaling math, separated from the Unity runtime so the rules
/// can be unit tested.
/// </summary>
internal static class SnipjackLocomotion
{
    private const float Rad2Deg = 57.29578f;

    /// <summary>
    /// Agent turn rates for roaming: with and without both turn-in-place states.
    /// </summary>
    private const float RoamNormalAgentTurnRate = 40f;

    private const float WindupAgentTurnRate = 11.7f;

    private const float HoldPauseSpeedFraction = 0.2f;
    private const float HoldResumeSpeedFraction = 0.4f;
    private const float HoldYawRateResumeDegPerSec = 30f;
    private const float HoldPlaybackRampSeconds = 0.15f;
    private const float CommonStepCueMinGapSeconds = 2f;

    /// <summary>
    /// Target yaw that would face the given XZ direction, in the same degrees space as the
    /// creature's transform.eulerAngles.y.
    /// </summary>
    public static float TargetYawDegrees(float dx, float dz)
    {
        return (float)Math.Atan2(dx, dz) * Rad2Deg;
    }

    /// <summary>
    /// Shortest signed yaw from the body's heading to the given XZ direction, in (-180, 180].
    /// Matches Unity's Quaternion.LookRotation(direction) euler y minus transform.eulerAngles.y.
    /// </summary>
    public static float YawErrorDegrees(float bodyYawDegrees, float dx, float dz)
    {
        return DeltaAngle(bodyYawDegrees, TargetYawDegrees(dx, dz));
    }

    /// <summary>
    /// Decides whether the creature should be stopped (gating) or walking this frame.
    /// startDegrees is the threshold from a standing start and resumeDegrees the lower
    /// threshold from walking; the gap is the hysteresis that stops it chewing the
    /// turn-then-move cycle.
    /// </summary>
    public static bool NextTurnGate(bool gating, float absYawErrorDegrees, float startDegrees, float resumeDegrees)
    {
        if (!gating)
        {
            // Example with start 12 and resume 6: gating begins above 12 degrees and continues
            // until the error falls to 6 or below.
            return absYawErrorDegrees > startDegrees;
        }

        return absYawErrorDegrees > resumeDegrees;
    }

    /// <summary>
    /// The agent rotation rate while roaming: 40 deg/s when both turn-in-place states exist,
    /// otherwise 11.7 deg/s.
    /// </summary>
    public static float RoamAgentTurnRate(bool hasTurnLeftState, bool hasTurnRightState)
    {
        bool hasRoamingTurnClipPair = hasTurnLeftState && hasTurnRightState;
        // Without both turn clips the roam turns at the slow wind-up rate rather than spinning
        // without animation.
        return hasRoamingTurnClipPair ? RoamNormalAgentTurnRate : WindupAgentTurnRate;
    }

    /// <summary>
    /// How fast to play a forward-walk clip to match the current walk speed: measured over
    /// reference speed times the scale, clamped to 0.5-1.5, or 1 without a positive reference.
    /// </summary>
    public static float WalkPlaybackSpeed(float measuredSpeed, float referenceSpeed, float playbackScale)
    {
        // Example: measured 0.143 over reference 0.286 at scale 1 gives 0.5; a measured 0.5 would
        // give 1.75, clamped to 1.5.
        return referenceSpeed <= 0f ? 1f : Clamp(measuredSpeed / referenceSpeed * playbackScale, 0.5f, 1.5f);
    }

    /// <summary>
    /// Decides whether the walk clip should be paused this frame, so a stopped creature does
    /// not tread water. A hold lasts until the raw speed reaches 0.4 of the commanded speed;
    /// it begins below that once the smoothed speed falls under 0.2 of it or the yaw rate
    /// reaches 30 deg/s.
    /// </summary>
    public static bool NextWalkHold(bool holding, float rawSpeed, float smoothedSpeed, float absYawRateDegrees, float commandedSpeed)
    {
        float pauseSpeed = commandedSpeed * HoldPauseSpeedFraction;
        float resumeSpeed = commandedSpeed * HoldResumeSpeedFraction;
        if (holding)
        {
            return rawSpeed < resumeSpeed;
        }

        // Between 0.2 and 0.4 of commanded speed the hold state is kept as it was, which stops the
        // clip from flickering on and off.
        return rawSpeed < resumeSpeed && (smoothedSpeed < pauseSpeed || absYawRateDegrees >= HoldYawRateResumeDegPerSec);
    }

    /// <summary>
    /// Ramps the playback speed down toward zero at one unit per 0.15 s.
    /// </summary>
    public static float HoldPlaybackSpeed(float currentSpeed, float deltaTime)
    {
        // Example: from speed 1.0, a 0.05 s frame lowers it to about 0.667, and it reaches zero
        // after 0.15 s.
        return Math.Max(0f, currentSpeed - Math.Max(0f, deltaTime) / HoldPlaybackRampSeconds);
    }

    /// <summary>
    /// Resets the gap when a step event arrives, otherwise advances it by playback-scaled time.
    /// </summary>
    public static float AdvanceStepEventGap(float gap, float deltaTime, float playbackSpeed, bool eventArrived)
    {
        return eventArrived ? 0f : gap + deltaTime * Math.Max(0f, playbackSpeed);
    }

    /// <summary>
    /// Whether a timer-driven step cue may play: the gap since the last step event has
    /// reached 2 s.
    /// </summary>
    public static bool TimerFootstepsActive(float gap)
    {
        return gap >= CommonStepCueMinGapSeconds;
    }

    /// <summary>
    /// Shortest signed difference between two angles in degrees, in [-180, 180].
    /// </summary>
    private static float DeltaAngle(float current, float target)
    {
        float delta = Repeat(target - current, 360f);
        if (delta > 180f)
        {
            delta -= 360f;
        }

        return delta;
    }

    /// <summary>
    /// Unity's Mathf.Repeat: wraps t into [0, length).
    /// </summary>
    private static float Repeat(float t, float length)
    {
        // The clamp keeps float rounding from returning exactly length or a tiny negative value.
        return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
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
