/*
 * Pure-value geometry and decision rules for the Hushdoll's perception and body: head aim springs,
 * claw reach checks, doorway ducking driven by crouch lookup tables, peek planning with a lean
 * solver, and watched-point and camera checks. No state survives between calls except what callers
 * pass by ref, such as HeadAimState, so each result depends only on the arguments and the
 * HushdollTuning tables. Crouch amounts run as 0..1 values into those tables, are quantized to 64
 * steps, and are inverted back into amounts when an opening needs a given crown drop. The peek
 * path chains PoseBend, BendDisplacement and PeekEyeOffset into SolvePeekLean, which PeekLeanReach
 * and PeekLeanTravelShare call repeatedly. Non-finite input is mapped, case by case, to a neutral
 * or refusing result.
 */
using System;

namespace SyroLix;

// Pure perception geometry for the Hushdoll. No Unity or game types, only plain values and
// the shared perception point.
internal static class HushdollPerception
{
    /// <summary>
    /// Upper bound on sample columns along the doorway footprint; DoorwayFootprintColumnCount caps
    /// its result here even when the spacing would ask for more.
    /// </summary>
    private const int DoorwayFootprintMaximumColumns = 16;
    /// <summary>
    /// Slack taken off before rounding up, and added before rounding down, so a value a hair past a
    /// grid line from float error does not land on the next step; PeekLeanTravelShare also uses it
    /// as the smallest eye travel it accepts.
    /// </summary>
    private const double CrouchGridTolerance = 0.0001;
    /// <summary>
    /// Held as a float, so Rotate converts with single-precision π/180 before working in doubles.
    /// </summary>
    private const float DegreesToRadians = 0.017453292f;
    /// <summary>
    /// SolvePeekLean evaluates the eye offset this many times plus one; the last pass only checks
    /// the error.
    /// </summary>
    private const int LeanSolveIterations = 20;
    /// <summary>
    /// Both the forward and the right head error must be under 1 mm for a lean to count as solved.
    /// </summary>
    private const double LeanSolveToleranceMeters = 0.001;
    /// <summary>
    /// Finite-difference step used for each Jacobian column.
    /// </summary>
    private const double LeanSolveProbeDegrees = 0.25;
    /// <summary>
    /// Each Newton step is clamped to this per axis, so a poor Jacobian cannot throw the lean far
    /// in one iteration.
    /// </summary>
    private const double LeanSolveMaximumStepDegrees = 15d;
    /// <summary>
    /// Total pitch and roll are each held within ±60 degrees.
    /// </summary>
    private const double LeanSolveLimitDegrees = 60d;
    /// <summary>
    /// Sixteen halvings narrow the reach to within the cap divided by 65536.
    /// </summary>
    private const int LeanReachBisectionSteps = 16;

    // Camera displacement past which the camera counts as moved by another owner.
    internal const float ExternalCameraMoveMetres = 0.5f;

    /// <summary>
    /// Rejects NaN and both infinities, so the guards below send a non-finite value to a defined
    /// branch instead of into a comparison that would quietly fail.
    /// </summary>
    internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    // Whether the pitch needed to look at a point at (horizontal distance, height above the
    // face) stays inside the upward and downward limits.
    internal static bool GazePitchReachable(
        float cameraAboveFace,
        float horizontalDistance,
        float maximumUpDegrees,
        float maximumDownDegrees)
    {
        // Any non-finite input answers unreachable.
        if (!IsFinite(cameraAboveFace) || !IsFinite(horizontalDistance)
            || !IsFinite(maximumUpDegrees) || !IsFinite(maximumDownDegrees))
        {
            return false;
        }
        // A negative distance counts as zero, which makes the pitch straight up or down (±90).
        // Example: a camera 1 m above the face and 1 m away gives 45 degrees, checked against the
        // upward limit; 1 m below gives -45, checked as 45 against the downward limit.
        double pitch = Math.Atan2(cameraAboveFace, Math.Max(0f, horizontalDistance))
            * (180d / Math.PI);
        return pitch >= 0 ? pitch <= maximumUpDegrees : -pitch <= maximumDownDegrees;
    }

    /// <summary>
    /// Maps values below zero to 0 and above one to 1; NaN falls through both tests unchanged,
    /// which is why callers test for NaN first.
    /// </summary>
    private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

    // Whether she keeps pursuing a target: while it is visible, throughout the first five
    // seconds of a pursuit, or while it stays in range and within her memory.
    internal static bool RetainPursuit(
        float distance,
        bool visible,
        float unseenSeconds,
        float pursuitSeconds,
        float pursuitRange,
        float memorySeconds)
    {
        // The five-second grace depends on pursuitSeconds alone, so a fresh pursuit holds even
        // when the target is unseen and out of range. After that, an unseen target needs both
        // conditions: with range 20 and memory 4, a target at 15 m unseen for 3 s is kept, but one
        // at 21 m, or unseen for 4.1 s, is dropped.
        return visible || pursuitSeconds < 5f
            || (distance <= pursuitRange && unseenSeconds <= memorySeconds);
    }

    // One claw judgement per target, in a fixed order: "what is in the way" before "how far
    // away", and anything hard geometric before the facing preference.
    internal static ClawGeometry ClassifyClawReach(
        bool alive,
        bool targetable,
        float horizontalDistance,
        float verticalDelta,
        float facingAngleDegrees,
        float maximumRange,
        bool requireFacing,
        float verticalTolerance,
        float facingHalfAngleDegrees)
    {
        // The order of checks decides which reason is reported when several apply; a dead target
        // reports Dead even if it is also out of range.
        if (!alive)
        {
            return ClawGeometry.Dead;
        }
        if (!targetable)
        {
            return ClawGeometry.Untargetable;
        }
        // A non-finite delta or tolerance is a missing measurement, not a verified height
        // difference, so refuse it rather than let it sail through the comparison.
        if (!IsFinite(verticalDelta) || !IsFinite(verticalTolerance)
            || Math.Abs(verticalDelta) > verticalTolerance)
        {
            // Example: a tolerance of 0.5 with a delta of -0.7 fails here, before range or facing
            // is looked at.
            return ClawGeometry.Vertical;
        }
        // An invalid reach configuration denies rather than inventing a range.
        if (!IsFinite(horizontalDistance) || !IsFinite(maximumRange)
            || horizontalDistance > Math.Max(0.05f, maximumRange))
        {
            // The range is floored at 0.05 m, so a zero or negative configured range still allows
            // contact within 5 cm; a configured 1.5 m denies a target at 1.6 m.
            return ClawGeometry.Range;
        }
        // The close margin stops a point-blank gap from looking like a facing miss.
        if (requireFacing && horizontalDistance > 0.6f
            && (!IsFinite(facingAngleDegrees) || !IsFinite(facingHalfAngleDegrees)
                || facingAngleDegrees > facingHalfAngleDegrees))
        {
            // Facing is judged only beyond 0.6 m, and there a non-finite angle or half-angle
            // refuses. Example: a half-angle of 45 rejects a target at 50 degrees and 1 m, but not
            // the same target at 0.5 m.
            return ClawGeometry.Facing;
        }
        // Reached only when every hard check has passed; ApplyClawLineOfSight judges line of sight
        // afterwards.
        return ClawGeometry.InReach;
    }

    // Only an in-reach answer can be turned into a line-of-sight failure.
    internal static ClawGeometry ApplyClawLineOfSight(ClawGeometry reach, bool lineOfSightClear)
    {
        // Any earlier refusal keeps its own reason, so a blocked view never masks Range or Facing.
        return reach == ClawGeometry.InReach && !lineOfSightClear ? ClawGeometry.LineOfSight : reach;
    }

    // Wraps an angle into (-180, 180].
    internal static float WrapDegrees(float degrees)
    {
        // Non-finite angles collapse to 0 rather than spreading.
        if (!IsFinite(degrees))
        {
            return 0f;
        }
        // C# % keeps the sign of the dividend, so the result lies in (-360, 360) and needs at most
        // one correction. Examples: 190 gives -170, -190 gives 170, -180 gives 180, and 540 gives
        // 180, which stays.
        float wrapped = degrees % 360f;
        if (wrapped > 180f)
        {
            wrapped -= 360f;
        }
        else if (wrapped <= -180f)
        {
            wrapped += 360f;
        }
        return wrapped;
    }

    /// <summary>
    /// Returns the angle equal to degrees modulo 360 that lies within 180 of the reference, so
    /// consecutive readings do not jump. Example: reference 170 and degrees -170 give 170 +
    /// WrapDegrees(-340) = 170 + 20 = 190.
    /// </summary>
    internal static float UnwrapNear(float reference, float degrees)
    {
        return reference + WrapDegrees(degrees - reference);
    }

    // Near ±180 the latched reference decides which side of the wrap the target is read on,
    // as long as the unwrapped yaw stays within her reach.
    internal static float ResolveOwlTargetYaw(float targetYaw, float latchReferenceYaw)
    {
        float target = WrapDegrees(targetYaw);
        // With a latch under 150 degrees, or no finite latch, the plain wrapped yaw is used.
        if (!IsFinite(latchReferenceYaw) || Math.Abs(latchReferenceYaw) < 150f)
        {
            return target;
        }

        // Moves the target onto the latch's side: with a positive latch a negative target gains
        // 360, with a negative latch a positive target loses 360.
        float unwrapped = latchReferenceYaw > 0f
            ? target < 0f ? target + 360f : target
            : target > 0f ? target - 360f : target;
        // Example: latch 170 and target -170 give 190, within 205, so 190 is used; target -100
        // would give 260, past the reach, so -100 stands.
        return Math.Abs(unwrapped) <= OwlYawReachDegrees
            ? unwrapped
            : target;
    }

    /// <summary>
    /// Reach beyond 180 in either direction, used to bound the unwrapped yaw above.
    /// </summary>
    internal static float OwlYawReachDegrees => 205f;

    /// <summary>
    /// Pitch is negative upward here: values below -upLimit clamp to -upLimit and values above
    /// downLimit clamp to downLimit. Example: limits of 60 up and 40 down turn -75 into -60 and 50
    /// into 40; a non-finite pitch becomes 0.
    /// </summary>
    internal static float ClampHeadPitch(float pitch, float upLimitDegrees, float downLimitDegrees)
    {
        if (!IsFinite(pitch))
        {
            return 0f;
        }
        if (pitch < -upLimitDegrees)
        {
            return -upLimitDegrees;
        }
        return pitch > downLimitDegrees ? downLimitDegrees : pitch;
    }

    // ---- Head aim smoothing ---------------------------------------------------------------
    //
    // Each head axis runs a damped spring toward its target, substepped at 240 Hz, with a
    // ceiling on its angular speed.
    internal static void StepHeadAxis(
        ref float angle,
        ref float velocity,
        float target,
        float deltaSeconds,
        float frequency,
        float dampingRatio,
        float maximumSpeed)
    {
        // A corrupt velocity is zeroed so the spring restarts from rest at the current angle.
        if (!IsFinite(velocity))
        {
            velocity = 0f;
        }

        if (!IsFinite(angle))
        {
            // Acquire at the target; there is no pose to smooth from.
            angle = IsFinite(target) ? target : 0f;
            velocity = 0f;
        }

        // With a bad target, or a frame time that is non-positive or non-finite, only the repairs
        // above apply and the angle does not move.
        if (!IsFinite(target) || !IsFinite(deltaSeconds) || deltaSeconds <= 0f)
        {
            return;
        }

        const float maxSubstep = 1f / 240f;
        // Long frames are capped at 0.25 s, so a hitch advances the spring at most a quarter
        // second.
        float elapsed = Math.Min(deltaSeconds, 0.25f);
        // Example: a 0.1 s frame runs roughly 24 substeps of about 4.2 ms each; a very short frame
        // still gets one substep of its full length.
        int count = Math.Max(1, (int)Math.Ceiling(elapsed / maxSubstep));
        float h = elapsed / count;

        // omega holds the stiffness term, frequency squared, and damping is 2 × dampingRatio ×
        // frequency, the usual damped-spring form.
        float omega = frequency * frequency;
        float damping = 2f * dampingRatio * frequency;
        // A speed ceiling below 1 is raised to 1, so the axis can always move.
        float speedLimit = Math.Max(1f, maximumSpeed);
        for (int substep = 0; substep < count; substep++)
        {
            // Semi-implicit Euler: the velocity takes the spring impulse this substep, then the
            // angle moves at the NEW velocity.
            velocity += (omega * (target - angle) - damping * velocity) * h;
            // The clamp acts on the stored velocity, so the ceiling also holds for the velocity
            // carried into the next frame.
            if (velocity > speedLimit)
            {
                velocity = speedLimit;
            }
            else if (velocity < -speedLimit)
            {
                velocity = -speedLimit;
            }
            angle += velocity * h;
        }
    }

    // "Settled" means within three degrees of the target and either not moving away from it
    // or moving slowly.
    internal static bool HeadSnapAxisSettled(float error, float velocity)
    {
        // The error is target minus angle, so a non-negative product means the velocity is not
        // carrying the head further from the target.
        return IsFinite(error) && IsFinite(velocity) && Math.Abs(error) <= 3f
            && (error * velocity >= 0f || Math.Abs(velocity) <= 15f);
    }

    // Advances one head's live aim toward a target. Tracking stays damped at the mode's own
    // rate; a snap runs a stiffer spring until both axes settle or the snap times out.
    internal static void StepHeadAim(
        ref HeadAimState aim,
        float targetYaw,
        float targetPitch,
        float deltaSeconds,
        float trackSpeed)
    {
        // BeginSnap sets Snapping; this branch then runs until the axes settle or time runs out,
        // using a stiffer, slightly underdamped spring (frequency 18, ratio 0.78, 1500 per second)
        // whatever trackSpeed is.
        if (aim.Snapping)
        {
            StepHeadAxis(
                ref aim.Yaw,
                ref aim.YawVelocity,
                targetYaw,
                deltaSeconds,
                18f,
                0.78f,
                1500f);
            StepHeadAxis(
                ref aim.Pitch,
                ref aim.PitchVelocity,
                targetPitch,
                deltaSeconds,
                18f,
                0.78f,
                1500f);
            // Only valid frame time advances the snap clock, so a run of bad frames cannot time
            // the snap out.
            aim.SnapSeconds += IsFinite(deltaSeconds) && deltaSeconds > 0f ? deltaSeconds : 0f;
            // Both axes must settle on the same step, judged after the move from the new error and
            // velocity.
            bool settled = HeadSnapAxisSettled(targetYaw - aim.Yaw, aim.YawVelocity)
                && HeadSnapAxisSettled(targetPitch - aim.Pitch, aim.PitchVelocity);
            // The 0.6 s limit ends a snap that keeps oscillating or chases a moving target; its
            // angles and velocities carry straight into tracking on the next call.
            if (settled || aim.SnapSeconds >= 0.6f)
            {
                aim.Snapping = false;
            }
            return;
        }

        // Tracking uses a critically damped spring (ratio 1) at frequency 14, with the caller's
        // speed as the ceiling.
        StepHeadAxis(ref aim.Yaw, ref aim.YawVelocity, targetYaw, deltaSeconds, 14f, 1f, trackSpeed);
        StepHeadAxis(ref aim.Pitch, ref aim.PitchVelocity, targetPitch, deltaSeconds, 14f, 1f, trackSpeed);
    }

    // Great-circle angle between two aims, in degrees: 0 aligned, 180 antipodal. Non-finite
    // input reports the full 180 instead of quietly passing a comparison.
    internal static float AngleBetweenAims(float yawA, float pitchA, float yawB, float pitchB)
    {
        if (!IsFinite(yawA) || !IsFinite(pitchA) || !IsFinite(yawB) || !IsFinite(pitchB))
        {
            return 180f;
        }
        double radians = Math.PI / 180d;
        double a = yawA * radians, b = pitchA * radians, c = yawB * radians, d = pitchB * radians;
        // Spherical law of cosines, with pitch as latitude and yaw as longitude. Example: (0, 0)
        // against (90, 0) gives a cosine of 0 and 90 degrees; (0, 0) against (0, 90) also gives
        // 90.
        double cosine = Math.Cos(b) * Math.Cos(d) * Math.Cos(a - c) + Math.Sin(b) * Math.Sin(d);
        // Rounding can push the cosine just outside [-1, 1], where Acos would return NaN.
        cosine = cosine > 1d ? 1d : cosine < -1d ? -1d : cosine;
        return (float)(Math.Acos(cosine) / radians);
    }

    // Splits the owl yaw between the upper spine and the neck by fixed fractions, each
    // clamped symmetrically to its own ceiling.
    internal static void DistributeOwlYaw(
        float yaw,
        bool hasUpperSpine,
        out float upperSpineYaw,
        out float neckYaw)
    {
        // A non-finite yaw leaves both bones unturned.
        if (!IsFinite(yaw))
        {
            upperSpineYaw = 0f;
            neckYaw = 0f;
            return;
        }
        // Example: yaw 180 gives 23.4 on the spine and 57.6 on the neck; yaw 205 gives 26.65,
        // clamped to 25, and 65.6, clamped to 65. Without an upper spine, its share is dropped
        // rather than passed to the neck.
        upperSpineYaw = hasUpperSpine ? ClampSymmetric(yaw * 0.13f, 25f) : 0f;
        neckYaw = ClampSymmetric(yaw * 0.32f, 65f);
    }

    /// <summary>
    /// Symmetric clamp to [-limit, limit]; NaN passes through unchanged.
    /// </summary>
    private static float ClampSymmetric(float value, float limit)
    {
        return value < -limit ? -limit : value > limit ? limit : value;
    }

    /// <summary>
    /// Double overload for the lean solver's step and angle clamps.
    /// </summary>
    private static double ClampSymmetric(double value, double limit)
    {
        return value < -limit ? -limit : value > limit ? limit : value;
    }

    internal static string DescribeClawGeometry(ClawGeometry result)
    {
        // Any value without its own arm, LineOfSight included, reads as "los".
        return result switch
        {
            ClawGeometry.InReach => "in reach",
            ClawGeometry.Dead => "dead",
            ClawGeometry.Untargetable => "untargetable",
            ClawGeometry.Vertical => "vertical",
            ClawGeometry.Range => "range",
            ClawGeometry.Facing => "facing",
            _ => "los",
        };
    }

    // How far the crown must drop before the opening takes her. Non-finite input answers 0,
    // because 0 means "already clears" to the caller.
    internal static float RequiredCrownDrop(
        float crownHeightAboveRoot,
        float apertureHeight,
        float margin)
    {
        // Example: a crown 2.1 m above the root, a margin of 0.05 and an aperture of 2.0 give 0.15
        // m; a 2.2 m aperture gives -0.05, reported as 0.
        if (!IsFinite(crownHeightAboveRoot) || !IsFinite(apertureHeight) || !IsFinite(margin))
        {
            return 0f;
        }
        float drop = crownHeightAboveRoot + margin - apertureHeight;
        return drop > 0f ? drop : 0f;
    }

    // ---- Doorway ducking ------------------------------------------------------------------

    internal static float DoorwayLookaheadDistance(
        float speed,
        float bodyRadius,
        float minimumMeters,
        float secondsOfTravel,
        float maximumMeters)
    {
        // An unusable window falls back to the minimum, or to 0 when the minimum itself is not
        // finite.
        if (!IsFinite(minimumMeters) || !IsFinite(maximumMeters) || maximumMeters < minimumMeters)
        {
            return IsFinite(minimumMeters) ? minimumMeters : 0f;
        }
        if (!IsFinite(speed) || !IsFinite(bodyRadius) || !IsFinite(secondsOfTravel))
        {
            return minimumMeters;
        }
        // Negative speed and radius count as zero. Example: 3 m/s for 0.5 s plus a 0.4 m radius
        // gives 1.9 m, which is then held within [minimum, maximum].
        float distance = (speed > 0f ? speed : 0f) * secondsOfTravel + (bodyRadius > 0f ? bodyRadius : 0f);
        if (distance < minimumMeters)
        {
            return minimumMeters;
        }
        return distance > maximumMeters ? maximumMeters : distance;
    }

    internal static float DoorwayMeasureInterval(float speed, float walkInterval, float fastInterval, float fastSpeed)
    {
        // Invalid input picks the walking interval; at exactly fastSpeed the fast interval is
        // used.
        if (!IsFinite(speed) || !IsFinite(walkInterval) || !IsFinite(fastInterval) || !IsFinite(fastSpeed))
        {
            return walkInterval;
        }
        return speed >= fastSpeed ? fastInterval : walkInterval;
    }

    // Whether a held duck is kept, released, or resized to the footprint's measured drop.
    internal static DuckHoldStep ClassifyDuckHold(
        float rootTravelPastPoint,
        float rearOffset,
        float releaseMargin,
        float heldDrop,
        float footprintDrop,
        float deadband,
        float hysteresis,
        bool isTravelling,
        bool headingTowardPoint,
        bool overheadOnPath)
    {
        // Without a valid position or footprint measurement, the current hold is kept as it is.
        if (!IsFinite(rootTravelPastPoint) || !IsFinite(footprintDrop))
        {
            return DuckHoldStep.Keep;
        }
        // Offsets, margins, deadband and hysteresis that are negative or non-finite all collapse
        // to 0.
        if (!IsFinite(rearOffset) || rearOffset < 0f)
        {
            rearOffset = 0f;
        }
        if (!IsFinite(releaseMargin) || releaseMargin < 0f)
        {
            releaseMargin = 0f;
        }
        if (!IsFinite(deadband) || deadband < 0f)
        {
            deadband = 0f;
        }
        if (!IsFinite(hysteresis) || hysteresis < 0f)
        {
            hysteresis = 0f;
        }
        // passed means the root has gone far enough beyond the remembered point for the body's
        // rear to clear it, plus the release margin. Example: a rear of 0.4 and a margin of 0.2
        // need 0.6 m of travel past the point.
        bool passed = rootTravelPastPoint >= rearOffset + releaseMargin;
        // A drop inside the deadband means the path no longer needs a duck. It releases once
        // passed or when stopped; while travelling short of the point, it releases only if the
        // root is still before the point, not heading toward it, with nothing overhead on the
        // path.
        if (footprintDrop <= deadband)
        {
            if (passed || !isTravelling)
            {
                return DuckHoldStep.Release;
            }
            return rootTravelPastPoint < 0f && !headingTowardPoint && !overheadOnPath
                ? DuckHoldStep.Release
                : DuckHoldStep.Keep;
        }
        // Before the point, a real drop only resizes the hold when it beats the held drop by more
        // than the hysteresis; once passed, any drop above the deadband resizes. Example: held 0.2
        // and hysteresis 0.05 keep at 0.24 and resize at 0.26; a non-finite held drop keeps.
        if (!passed && (!IsFinite(heldDrop) || !(footprintDrop > heldDrop + hysteresis)))
        {
            return DuckHoldStep.Keep;
        }
        return DuckHoldStep.ResizeToFootprint;
    }

    /// <summary>
    /// Front reach of the footprint: the crown lead plus half the crown's height above the head,
    /// where a non-positive or non-finite crown height adds nothing.
    /// </summary>
    internal static float DoorwayFootprintFrontMeters(in BodyRestPose rest, float crownAboveHead)
    {
        return DoorwayCrownLeadMeters(in rest)
            + (IsFinite(crownAboveHead) && crownAboveHead > 0f ? crownAboveHead * 0.5f : 0f);
    }

    internal static int DoorwayFootprintColumnCount(float rearMeters, float frontMeters, float spacing)
    {
        // Sums the non-negative parts of rear and front.
        float span = (IsFinite(rearMeters) && rearMeters > 0f ? rearMeters : 0f)
            + (IsFinite(frontMeters) && frontMeters > 0f ? frontMeters : 0f);
        // With no span or no usable spacing, two columns are returned, one at each end.
        if (!(span > 0f) || !IsFinite(spacing) || spacing <= 0f)
        {
            return 2;
        }
        // Example: rear 0.5, front 1.0 and spacing 0.25 give 6 intervals and 7 columns; the
        // tolerance stops a quotient of 6.0000001 from rounding up to 7 intervals.
        int intervals = (int)Math.Ceiling(span / spacing - CrouchGridTolerance);
        if (intervals < 1)
        {
            intervals = 1;
        }
        // Columns are intervals plus one because both ends are sampled; hitting the cap of 16
        // spreads the columns wider than the requested spacing.
        return Math.Min(intervals + 1, DoorwayFootprintMaximumColumns);
    }

    /// <summary>
    /// Column positions run evenly from -rear at index 0 to +front at index count-1. Example: rear
    /// 0.5, front 1.0, count 7 and index 3 give -0.5 + 1.5 × 3 / 6 = 0.25.
    /// </summary>
    internal static float DoorwayFootprintColumnOffset(int index, int count, float rearMeters, float frontMeters)
    {
        float rear = IsFinite(rearMeters) && rearMeters > 0f ? rearMeters : 0f;
        float front = IsFinite(frontMeters) && frontMeters > 0f ? frontMeters : 0f;
        // A single column sits at the rear edge.
        if (count <= 1)
        {
            return -rear;
        }
        return -rear + (rear + front) * index / (count - 1);
    }

    internal static float DoorwayCrownLeadMeters(in BodyRestPose rest)
    {
        // Takes whichever of crown and head reaches further forward in Z, floored at 0, then adds
        // the largest forward throw the head gets at any crouch, so the footprint covers the head
        // at its furthest.
        float lead = rest.Crown.Z > rest.Head.Z ? rest.Crown.Z : rest.Head.Z;
        if (!IsFinite(lead) || lead < 0f)
        {
            lead = 0f;
        }
        return lead + CrouchTableMaximum(HushdollTuning.CrouchTableHeadForwardThrowMetres);
    }

    internal static bool DoorwayDuckLatchesNewOpening(
        bool holding,
        float heldDrop,
        float measuredDrop,
        bool rememberedPointPassed,
        float hysteresis)
    {
        // With nothing held, or with the held point already passed, any new opening latches.
        if (!holding || rememberedPointPassed)
        {
            return true;
        }
        // A hold is never replaced on the strength of a missing measurement.
        if (!IsFinite(measuredDrop) || !IsFinite(heldDrop))
        {
            return false;
        }
        if (!IsFinite(hysteresis))
        {
            hysteresis = 0f;
        }
        // Otherwise the new opening must need more drop than the held one, by more than the
        // hysteresis.
        return measuredDrop > heldDrop + hysteresis;
    }

    // ---- Crouch tables --------------------------------------------------------------------

    internal static float CrouchTableValue(float[] column, float amount)
    {
        // NaN reads as amount 0; infinities are clamped by Clamp01 below.
        if (float.IsNaN(amount))
        {
            amount = 0f;
        }
        int last = column.Length - 1;
        // The column holds evenly spaced samples over amounts 0..1, and the value is linearly
        // interpolated. Example: a five-entry column and amount 0.3 give position 1.2, so
        // column[1] + 0.2 × (column[2] - column[1]).
        float position = Clamp01(amount) * last;
        int lower = (int)position;
        // At amount 1, or with a single-entry column, the last entry is returned without reading
        // past the end.
        if (lower >= last)
        {
            return column[last];
        }
        return column[lower] + (column[lower + 1] - column[lower]) * (position - lower);
    }

    private static float CrouchTableMaximum(float[] column)
    {
        // Largest entry in the column; DoorwayCrownLeadMeters uses it on the head forward throw
        // table.
        float maximum = column[0];
        for (int index = 1; index < column.Length; index++)
        {
            if (column[index] > maximum)
            {
                maximum = column[index];
            }
        }
        return maximum;
    }

    internal static float CrouchTableInverse(float[] column, float value)
    {
        // Inverse of CrouchTableValue for a column that rises with amount; a value at or below the
        // first entry, or NaN, gives 0.
        if (float.IsNaN(value) || value <= column[0])
        {
            return 0f;
        }
        int last = column.Length - 1;
        for (int index = 1; index <= last; index++)
        {
            // Finds the first entry not below the value and interpolates inside that interval.
            // Example: column {0, 0.1, 0.3} and value 0.2 stop at index 2, with fraction (0.2 -
            // 0.1) / 0.2 = 0.5 and answer (1 + 0.5) / 2 = 0.75.
            if (!(value > column[index]))
            {
                float step = column[index] - column[index - 1];
                float fraction = step > 0f ? (value - column[index - 1]) / step : 1f;
                return (index - 1 + fraction) / last;
            }
        }
        // A value above every entry needs the full amount, 1.
        return 1f;
    }

    internal static float CrouchAmountForCrownDrop(float requiredDropMeters)
    {
        // Drops of 9 mm or less, and NaN, need no crouch.
        if (float.IsNaN(requiredDropMeters) || !(requiredDropMeters > 0.009f))
        {
            return 0f;
        }
        // Reads the crown-drop table backwards, giving the interpolated amount at which the drop
        // reaches the requirement.
        return CrouchTableInverse(HushdollTuning.CrouchTableCrownDropMetres, requiredDropMeters);
    }

    internal static byte QuantizeCrouchAmount(float amount)
    {
        // NaN and non-positive amounts are 0 steps; amounts of 1 and above are the full 64.
        if (float.IsNaN(amount) || amount <= 0f)
        {
            return 0;
        }
        if (amount >= 1f)
        {
            return 64;
        }
        // Rounds up to the next 1/64, so the quantized crouch never gives less drop than asked.
        // Example: 0.3 × 64 = 19.2 becomes 20; 0.25 × 64 = 16 stays 16, because the tolerance
        // absorbs float noise just above the grid line.
        return (byte)Math.Max(0d, Math.Ceiling(amount * 64f - CrouchGridTolerance));
    }

    internal static float DequantizeCrouchAmount(byte steps)
    {
        // Steps of 64 and above all read as 1. Example: 20 steps is 0.3125.
        return steps < 64 ? steps / 64f : 1f;
    }

    internal static bool IsCrouching(float crouchAmount)
    {
        // Amounts under 0.005 count as standing, so float residue does not read as a crouch.
        return IsFinite(crouchAmount) && crouchAmount > 0.005f;
    }

    internal static float CrouchNeckAuthoredWeight(float crouchAmount)
    {
        if (float.IsNaN(crouchAmount))
        {
            return 0f;
        }
        // Ramps from 0 to full weight over the first eighth of the crouch: amount 0.0625 gives
        // 0.5, and 0.125 or more gives 1.
        return Clamp01(crouchAmount / 0.125f);
    }

    internal static float CrouchColliderHeight(float standingHeightMeters, float crouchAmount)
    {
        float[] heights = HushdollTuning.CrouchTableBodyEnvelopeHeightMetres;
        // Scales the standing height by the ratio of the envelope table at this amount to its
        // entry at amount 0, so the collider follows the table's shape rather than its absolute
        // heights.
        return standingHeightMeters * (CrouchTableValue(heights, crouchAmount) / heights[0]);
    }

    internal static float CrouchCarriedShare(in BodyRestPose rest, PerceptionPoint point)
    {
        // The share a point carries comes from its rest height between the lower spine and the
        // head: 0 at or below the lower spine, 1 at or above the head.
        float span = rest.Head.Y - rest.LowerSpine.Y;
        if (!IsFinite(span) || span <= 0.0001f || !IsFinite(point.Y))
        {
            // A degenerate or inverted span, or a non-finite point height, gives the full share.
            return 1f;
        }
        return Clamp01((point.Y - rest.LowerSpine.Y) / span);
    }

    internal static float FitPeekCrouchAmount(float requiredDropMeters, float clearThrowMeters)
    {
        // The needed amount is rounded up onto the 64-step grid, so it equals a quantized crouch.
        float needed = DequantizeCrouchAmount(QuantizeCrouchAmount(CrouchAmountForCrownDrop(requiredDropMeters)));
        if (needed <= 0f || float.IsNaN(clearThrowMeters) || clearThrowMeters <= 0f)
        {
            return 0f;
        }
        // The allowed amount is rounded down onto the same grid, keeping the head's forward throw
        // within the clear distance. Example: needed 0.3125 with allowed 0.25 returns 0.25, which
        // may be too shallow; CrouchClearsOpening tells whether it still clears.
        float allowed = (float)Math.Floor(
            CrouchTableInverse(HushdollTuning.CrouchTableHeadForwardThrowMetres, clearThrowMeters) * 64f
            + CrouchGridTolerance) / 64f;
        return needed < allowed ? needed : allowed;
    }

    internal static bool CrouchClearsOpening(float requiredDropMeters, float crouchAmount)
    {
        if (float.IsNaN(requiredDropMeters))
        {
            return false;
        }
        // A drop of 9 mm or less counts as cleared even when standing.
        if (!(requiredDropMeters > 0.009f))
        {
            return true;
        }
        // The 0.1 mm slack lets an amount that lands exactly on the required drop count as
        // clearing.
        return CrouchTableValue(HushdollTuning.CrouchTableCrownDropMetres, crouchAmount) + 0.0001f
            >= requiredDropMeters;
    }

    internal static ClawCrouchAction ClassifyClawCrouch(bool crouching, bool travelling)
    {
        // Standing allows the claw; crouched, she must stand first, and while travelling the claw
        // is refused instead.
        if (!crouching)
        {
            return ClawCrouchAction.Allow;
        }
        return travelling ? ClawCrouchAction.Refuse : ClawCrouchAction.StandFirst;
    }

    // ---- Peeking --------------------------------------------------------------------------

    internal static PeekRefusal ClassifyPeekState(bool rushing, bool targetValid, bool clawing, bool cooldownElapsed)
    {
        // Checked in a fixed order, so the first failing condition names the refusal.
        if (!rushing)
        {
            return PeekRefusal.EncounterState;
        }
        if (!targetValid)
        {
            return PeekRefusal.TargetInvalid;
        }
        if (clawing)
        {
            return PeekRefusal.Claw;
        }
        if (!cooldownElapsed)
        {
            return PeekRefusal.Cooldown;
        }
        return PeekRefusal.None;
    }

    internal static PeekRefusal ClassifyPeekSearch(int candidateCount, bool closedDoorOnRoute, bool searchSaturated)
    {
        // Any candidate beats the other outcomes; with none, a full search buffer is reported
        // ahead of a closed door.
        if (candidateCount > 0)
        {
            return PeekRefusal.None;
        }
        if (searchSaturated)
        {
            return PeekRefusal.SearchSaturated;
        }
        return closedDoorOnRoute ? PeekRefusal.ClosedDoorOnRoute : PeekRefusal.NoOpening;
    }

    internal static PeekRefusal ClassifyPeekCandidate(
        bool sameOpening,
        bool stopReachable,
        bool headFits,
        bool leanSufficient,
        bool unleanedEyeSeesTarget,
        bool leanedEyeSeesTarget)
    {
        // Geometric refusals come before sight, and a view without a lean refuses the peek before
        // the leaned view is considered.
        if (sameOpening)
        {
            return PeekRefusal.SameOpening;
        }
        if (!stopReachable)
        {
            return PeekRefusal.StopUnreachable;
        }
        if (!headFits)
        {
            return PeekRefusal.LowOpening;
        }
        if (!leanSufficient)
        {
            return PeekRefusal.LeanTooShort;
        }
        if (unleanedEyeSeesTarget)
        {
            return PeekRefusal.ViewWithoutLean;
        }
        if (!leanedEyeSeesTarget)
        {
            return PeekRefusal.NoView;
        }
        return PeekRefusal.None;
    }

    internal static float PeekHeadLeadMeters(in BodyRestPose rest)
    {
        // Forward lead of the head in rest; a negative or non-finite lead counts as 0.
        float lead = rest.Head.Z;
        return IsFinite(lead) && lead > 0f ? lead : 0f;
    }

    internal static bool PeekCandidateInWindow(
        float rootAheadMeters,
        float headLeadMeters,
        float minimumMeters,
        float maximumMeters)
    {
        if (!IsFinite(rootAheadMeters) || !IsFinite(headLeadMeters)
            || !IsFinite(minimumMeters) || !IsFinite(maximumMeters))
        {
            return false;
        }
        // The window applies to where the head would be, not the root: a root 2.0 m ahead with a
        // 0.3 m head lead is 1.7 m, tested against [minimum, maximum] inclusive.
        float ahead = rootAheadMeters - headLeadMeters;
        return ahead >= minimumMeters && ahead <= maximumMeters;
    }

    internal static bool PeekWallEdgeQualifies(float previousSideDistance, float sideDistance, float sideMaximum)
    {
        // Only NaN sides refuse, so an infinite side distance is accepted and compares as beyond
        // the maximum.
        if (float.IsNaN(previousSideDistance) || float.IsNaN(sideDistance) || !IsFinite(sideMaximum))
        {
            return false;
        }
        // An edge qualifies where consecutive samples go from within the maximum to beyond it,
        // that is, where the wall beside her path ends between them.
        return previousSideDistance <= sideMaximum && sideDistance > sideMaximum;
    }

    internal static string DescribePeekRefusal(PeekRefusal refusal)
    {
        // Values without a phrase fall back to the enum name.
        return refusal switch
        {
            PeekRefusal.NoOpening => "no opening or wall edge on her path",
            PeekRefusal.ClosedDoorOnRoute => "a closed door across her route",
            PeekRefusal.SearchSaturated => "door search buffer full (fail closed)",
            PeekRefusal.SameOpening => "the opening she just peeked",
            PeekRefusal.StopUnreachable => "stop point unreachable in time",
            PeekRefusal.LowOpening => "her capped stoop cannot get her crown under it",
            PeekRefusal.LeanTooShort => "lean below the minimum",
            PeekRefusal.ViewWithoutLean => "the unleaned eye at the stop already sees the target",
            PeekRefusal.NoView => "no view from the clamped lean",
            PeekRefusal.None => "none",
            _ => refusal.ToString(),
        };
    }

    internal static bool PeekLeanSufficient(float leanMeters, float minimumMeters)
    {
        // Non-finite input fails; a lean exactly at the minimum passes.
        return IsFinite(leanMeters) && IsFinite(minimumMeters) && leanMeters >= minimumMeters;
    }

    internal static bool PeekCooldownElapsed(float now, ulong candidateClientId, ulong cooldownClientId, float cooldownUntil)
    {
        // The cooldown applies only to the client it was set for; !(now < cooldownUntil) also
        // treats a NaN time as elapsed.
        return candidateClientId != cooldownClientId || !(now < cooldownUntil);
    }

    internal static bool PeekOpeningQualifies(
        float apertureHeight,
        float crownHeight,
        float overheadMargin,
        float minimumAperture,
        float leftJambDistance,
        float rightJambDistance,
        float jambMaximum)
    {
        if (!IsFinite(apertureHeight) || !IsFinite(crownHeight) || !IsFinite(overheadMargin)
            || !IsFinite(minimumAperture) || !IsFinite(jambMaximum))
        {
            return false;
        }
        // The opening must be taller than the minimum yet lower than crown plus margin, so only
        // openings she must stoop under count; both jambs must be within jambMaximum, and a NaN
        // jamb distance fails its test.
        return apertureHeight > minimumAperture
            && apertureHeight < crownHeight + overheadMargin
            && leftJambDistance <= jambMaximum
            && rightJambDistance <= jambMaximum;
    }

    internal static bool PeekStopReachable(float distance, float speed, float timeout, float budgetFraction)
    {
        if (!IsFinite(distance) || !IsFinite(speed) || !IsFinite(timeout) || !IsFinite(budgetFraction))
        {
            return false;
        }
        // The stop must lie within the given share of the distance she covers before the timeout.
        // Example: 4 m/s, 2 s and 0.5 allow 4 m; a non-positive speed allows only a distance of
        // zero or less.
        return distance <= (speed > 0f ? speed : 0f) * timeout * budgetFraction;
    }

    // ---- Body bend ------------------------------------------------------------------------
    //
    // A lean is shared between the lower and upper spine; the neck carries the whole lean.
    internal static BodyBend PoseBend(in BodyRestPose rest, float leanPitchDegrees, float leanRollDegrees)
    {
        if (!IsFinite(leanPitchDegrees))
        {
            leanPitchDegrees = 0f;
        }
        if (!IsFinite(leanRollDegrees))
        {
            leanRollDegrees = 0f;
        }
        // When the bones are present, the lower spine takes 40% of the pitch and roll and the
        // upper spine 60%; a missing bone drops its share rather than passing it on.
        float lowerShare = 0.4f;
        return new BodyBend(
            rest.HasLowerSpine ? leanPitchDegrees * lowerShare : 0f,
            rest.HasLowerSpine ? leanRollDegrees * lowerShare : 0f,
            rest.HasUpperSpine ? leanPitchDegrees * (1f - lowerShare) : 0f,
            rest.HasUpperSpine ? leanRollDegrees * (1f - lowerShare) : 0f,
            leanPitchDegrees,
            leanRollDegrees,
            0f,
            0f);
    }

    // How far a point riding the given segment moves under the bend.
    internal static PerceptionPoint BendDisplacement(
        in BodyRestPose rest,
        in BodyBend bend,
        PerceptionPoint point,
        BodySegment segment)
    {
        // The walk starts at the lower spine joint, which stays fixed, and adds each segment's
        // rotated vector in turn; the point replaces the end of its own segment, so the chain
        // stops there.
        double x = rest.LowerSpine.X;
        double y = rest.LowerSpine.Y;
        double z = rest.LowerSpine.Z;

        // On the lower-spine segment the point itself is the segment's end; otherwise the segment
        // runs to the upper spine joint.
        PerceptionPoint lowerEnd = segment != BodySegment.LowerSpine ? rest.UpperSpine : point;
        double dx = lowerEnd.X - rest.LowerSpine.X;
        double dy = lowerEnd.Y - rest.LowerSpine.Y;
        double dz = lowerEnd.Z - rest.LowerSpine.Z;
        Rotate(ref dx, ref dy, ref dz, bend.LowerSpinePitch, bend.LowerSpineRoll);
        x += dx;
        y += dy;
        z += dz;

        // Relies on the BodySegment order LowerSpine, UpperSpine, Neck, Head, so each later
        // segment also includes the earlier ones.
        if (segment >= BodySegment.UpperSpine)
        {
            PerceptionPoint upperEnd = segment != BodySegment.UpperSpine ? rest.Neck : point;
            dx = upperEnd.X - rest.UpperSpine.X;
            dy = upperEnd.Y - rest.UpperSpine.Y;
            dz = upperEnd.Z - rest.UpperSpine.Z;
            // The upper segment is turned by the lower bend and then by its own, so it inherits
            // the lower spine's tilt.
            Rotate(ref dx, ref dy, ref dz, bend.LowerSpinePitch, bend.LowerSpineRoll);
            Rotate(ref dx, ref dy, ref dz, bend.UpperSpinePitch, bend.UpperSpineRoll);
            x += dx;
            y += dy;
            z += dz;
        }

        if (segment >= BodySegment.Neck)
        {
            PerceptionPoint neckEnd = segment != BodySegment.Neck ? rest.Head : point;
            dx = neckEnd.X - rest.Neck.X;
            dy = neckEnd.Y - rest.Neck.Y;
            dz = neckEnd.Z - rest.Neck.Z;
            // The neck and head segments are turned only by their own bends.
            Rotate(ref dx, ref dy, ref dz, bend.NeckPitch, bend.NeckRoll);
            x += dx;
            y += dy;
            z += dz;
        }

        if (segment >= BodySegment.Head)
        {
            dx = point.X - rest.Head.X;
            dy = point.Y - rest.Head.Y;
            dz = point.Z - rest.Head.Z;
            Rotate(ref dx, ref dy, ref dz, bend.HeadPitch, bend.HeadRoll);
            x += dx;
            y += dy;
            z += dz;
        }

        // The result is the bent position minus the rest position. Example: with no bend, every
        // vector keeps its rest value, the sum lands back on the point, and the displacement is
        // zero.
        return new PerceptionPoint((float)(x - point.X), (float)(y - point.Y), (float)(z - point.Z));
    }

    // Roll about the forward axis, then pitch about the right axis.
    private static void Rotate(ref double x, ref double y, ref double z, float pitchDegrees, float rollDegrees)
    {
        // A zero or non-finite bend leaves the vector untouched.
        if (!IsFinite(pitchDegrees) || !IsFinite(rollDegrees) || (pitchDegrees == 0f && rollDegrees == 0f))
        {
            return;
        }
        double roll = rollDegrees * DegreesToRadians;
        double cosRoll = Math.Cos(roll);
        double sinRoll = Math.Sin(roll);
        // Roll turns in the X–Y plane, so with positive roll a point straight above (y > 0) moves
        // toward +X.
        double rolledX = x * cosRoll + y * sinRoll;
        double rolledY = -x * sinRoll + y * cosRoll;
        double pitch = pitchDegrees * DegreesToRadians;
        double cosPitch = Math.Cos(pitch);
        double sinPitch = Math.Sin(pitch);
        // Pitch turns in the Y–Z plane, so with positive pitch a point straight above moves toward
        // +Z, which PeekEyeOffset reads as forward.
        double pitchedY = rolledY * cosPitch - z * sinPitch;
        double pitchedZ = rolledY * sinPitch + z * cosPitch;
        x = rolledX;
        y = pitchedY;
        z = pitchedZ;
    }

    /// <summary>
    /// Builds a rest pose from a head height alone: five points on the vertical axis at 61%, 69%,
    /// 84% and 100% of head height, then the crown above the head by crownAboveHead. Example: head
    /// 1.6 and crown 0.2 give 0.976, 1.104, 1.344, 1.6 and 1.8 m; non-finite inputs become 0.
    /// </summary>
    internal static BodyRestPose FallbackBodyRest(float headHeight, float crownAboveHead, bool hasLowerSpine, bool hasUpperSpine)
    {
        if (!IsFinite(headHeight))
        {
            headHeight = 0f;
        }
        if (!IsFinite(crownAboveHead))
        {
            crownAboveHead = 0f;
        }
        return new BodyRestPose(
            new PerceptionPoint(0f, headHeight * 0.61f, 0f),
            new PerceptionPoint(0f, headHeight * 0.69f, 0f),
            new PerceptionPoint(0f, headHeight * 0.84f, 0f),
            new PerceptionPoint(0f, headHeight, 0f),
            new PerceptionPoint(0f, headHeight + crownAboveHead, 0f),
            hasLowerSpine,
            hasUpperSpine);
    }

    internal static PerceptionPoint Midpoint(PerceptionPoint a, PerceptionPoint b)
    {
        return new PerceptionPoint((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f, (a.Z + b.Z) * 0.5f);
    }

    /// <summary>
    /// Half the crown's height above the head plus 5 cm; for example, a crown 0.2 above the head
    /// gives 0.15 m.
    /// </summary>
    internal static float PeekHeadCastRadius(float crownAboveHead)
    {
        return (IsFinite(crownAboveHead) && crownAboveHead > 0f ? crownAboveHead * 0.5f : 0f) + 0.05f;
    }

    // The largest lean that keeps both the head and the chest clear of their obstacles.
    internal static float FitPeekLean(
        float desiredMeters,
        float headClearMeters,
        float chestClearMeters,
        float chestShare,
        float margin)
    {
        // Nothing to fit when no forward lean is wanted.
        if (!IsFinite(desiredMeters) || desiredMeters <= 0f)
        {
            return 0f;
        }
        if (!IsFinite(margin) || margin < 0f)
        {
            margin = 0f;
        }
        float lean = desiredMeters;
        // Head clearance less the margin caps the lean directly; a NaN clearance counts as none.
        float headLimit = float.IsNaN(headClearMeters) ? 0f : headClearMeters - margin;
        if (headLimit < lean)
        {
            lean = headLimit;
        }
        if (IsFinite(chestShare) && chestShare > 0f)
        {
            // The chest moves chestShare of the head's travel, so its clearance caps the lean at
            // (clear - margin) / share. Example: desired 0.4, head clear 0.35, chest clear 0.1,
            // share 0.5 and margin 0.05 give a head limit of 0.30, a chest limit of 0.10 and a
            // lean of 0.10.
            float chestLimit = float.IsNaN(chestClearMeters) ? 0f : (chestClearMeters - margin) / chestShare;
            if (chestLimit < lean)
            {
                lean = chestLimit;
            }
        }
        // A negative limit returns 0 rather than a backward lean.
        return lean > 0f ? lean : 0f;
    }

    // The head's displacement under a lean, as forward, right and drop.
    internal static void PeekEyeOffset(
        in BodyRestPose rest,
        float pitchDegrees,
        float rollDegrees,
        out float forwardMeters,
        out float rightMeters,
        out float dropMeters)
    {
        forwardMeters = 0f;
        rightMeters = 0f;
        dropMeters = 0f;
        // All three outputs are zero for an unbent or non-finite lean.
        if (!IsFinite(pitchDegrees) || !IsFinite(rollDegrees) || (pitchDegrees == 0f && rollDegrees == 0f))
        {
            return;
        }
        BodyBend bend = PoseBend(in rest, pitchDegrees, rollDegrees);
        PerceptionPoint offset = BendDisplacement(in rest, in bend, rest.Head, BodySegment.Head);
        // Axes are Z forward, X right and Y up, so the drop is the negative of the Y change.
        forwardMeters = offset.Z;
        rightMeters = offset.X;
        dropMeters = -offset.Y;
    }

    // Newton iteration with a finite-difference Jacobian for the lean that puts the head at
    // the requested forward and right offset.
    internal static bool SolvePeekLean(
        in BodyRestPose rest,
        float forwardMeters,
        float rightMeters,
        out float pitchDegrees,
        out float rollDegrees)
    {
        pitchDegrees = 0f;
        rollDegrees = 0f;
        if (!IsFinite(forwardMeters) || !IsFinite(rightMeters))
        {
            return false;
        }
        // A zero target is met by a zero lean.
        if (forwardMeters == 0f && rightMeters == 0f)
        {
            return true;
        }

        double pitch = 0d;
        double roll = 0d;
        // The loop runs LeanSolveIterations + 1 times, and the outputs are written before the
        // convergence test, so on failure they hold the last lean tried.
        for (int iteration = 0; iteration <= LeanSolveIterations; iteration++)
        {
            PeekEyeOffset(in rest, (float)pitch, (float)roll, out float forward, out float right, out _);
            double forwardError = forwardMeters - forward;
            double rightError = rightMeters - right;
            pitchDegrees = (float)pitch;
            rollDegrees = (float)roll;
            if (Math.Abs(forwardError) < LeanSolveToleranceMeters && Math.Abs(rightError) < LeanSolveToleranceMeters)
            {
                return true;
            }
            if (iteration == LeanSolveIterations)
            {
                break;
            }

            // Probes pitch and roll by 0.25 degrees each to estimate the 2×2 Jacobian of (forward,
            // right) against (pitch, roll).
            PeekEyeOffset(in rest, (float)(pitch + LeanSolveProbeDegrees), (float)roll,
                out float pitchedForward, out float pitchedRight, out _);
            PeekEyeOffset(in rest, (float)pitch, (float)(roll + LeanSolveProbeDegrees),
                out float rolledForward, out float rolledRight, out _);
            double forwardPerPitch = (pitchedForward - forward) / LeanSolveProbeDegrees;
            double forwardPerRoll = (rolledForward - forward) / LeanSolveProbeDegrees;
            double rightPerPitch = (pitchedRight - right) / LeanSolveProbeDegrees;
            double rightPerRoll = (rolledRight - right) / LeanSolveProbeDegrees;
            double determinant = forwardPerPitch * rightPerRoll - forwardPerRoll * rightPerPitch;
            // A near-singular Jacobian, where pitch and roll no longer move the head
            // independently, ends the solve as a failure.
            if (Math.Abs(determinant) < 1e-12)
            {
                break;
            }

            // Cramer's rule gives the Newton step for each angle; each step is capped at 15
            // degrees and the running angle at ±60.
            pitch = ClampSymmetric(
                pitch + ClampSymmetric((forwardError * rightPerRoll - forwardPerRoll * rightError) / determinant,
                    LeanSolveMaximumStepDegrees),
                LeanSolveLimitDegrees);
            roll = ClampSymmetric(
                roll + ClampSymmetric((forwardPerPitch * rightError - rightPerPitch * forwardError) / determinant,
                    LeanSolveMaximumStepDegrees),
                LeanSolveLimitDegrees);
        }
        // Running out of iterations and hitting a singular Jacobian both report failure.
        return false;
    }

    // How far the head can lean along a direction, up to the capped distance. When the full
    // lean cannot be solved, the reach is bisected.
    internal static float PeekLeanReach(
        in BodyRestPose rest,
        float directionForward,
        float directionRight,
        float maximumMeters)
    {
        if (!IsFinite(maximumMeters) || maximumMeters <= 0f
            || !IsFinite(directionForward) || !IsFinite(directionRight))
        {
            return 0f;
        }

        // If the full distance solves, it is returned without bisection.
        if (SolvePeekLean(in rest, directionForward * maximumMeters, directionRight * maximumMeters, out _, out _))
        {
            return maximumMeters;
        }

        float reachable = 0f;
        float unreachable = maximumMeters;
        // Treats reachability as monotonic along the direction; each round halves the bracket,
        // leaving it at most maximumMeters / 65536 wide.
        for (int step = 0; step < LeanReachBisectionSteps; step++)
        {
            float middle = (reachable + unreachable) * 0.5f;
            if (SolvePeekLean(in rest, directionForward * middle, directionRight * middle, out _, out _))
            {
                reachable = middle;
            }
            else
            {
                unreachable = middle;
            }
        }
        // Returns the reachable end of the bracket, so the answer errs short.
        return reachable;
    }

    // The horizontal travel of a body point under the solved lean, as a share of the head's.
    internal static float PeekLeanTravelShare(
        in BodyRestPose rest,
        float forwardMeters,
        float rightMeters,
        PerceptionPoint point,
        BodySegment segment)
    {
        // The solve's success is not checked; a failed solve uses the last lean it tried.
        SolvePeekLean(in rest, forwardMeters, rightMeters, out float pitch, out float roll);
        PeekEyeOffset(in rest, pitch, roll, out float eyeForward, out float eyeRight, out _);
        double eyeTravel = Math.Sqrt((double)(eyeForward * eyeForward + eyeRight * eyeRight));
        // Near-zero eye travel would make the ratio blow up, so 0 is reported.
        if (!(eyeTravel > CrouchGridTolerance))
        {
            return 0f;
        }
        BodyBend bend = PoseBend(in rest, pitch, roll);
        PerceptionPoint displacement = BendDisplacement(in rest, in bend, point, segment);
        double travelX = displacement.X;
        double travelZ = displacement.Z;
        // Only the horizontal X and Z parts of the displacement count. Example: a chest point
        // moving 0.05 m while the head moves 0.2 m gives 0.25.
        return (float)(Math.Sqrt(travelX * travelX + travelZ * travelZ) / eyeTravel);
    }

    internal static float PeekHoldSeconds(float unit, float minimumSeconds, float maximumSeconds)
    {
        if (!IsFinite(unit))
        {
            unit = 0f;
        }
        // ClampUnit and the check below keep the fraction in [0, 1], so negative input gives the
        // minimum. Example: unit 0.5 between 2 and 4 s gives 3 s.
        float fraction = ClampUnit(unit);
        if (fraction < 0f)
        {
            fraction = 0f;
        }
        return minimumSeconds + (maximumSeconds - minimumSeconds) * fraction;
    }

    internal static PeekAbort ClassifyPeekAbort(
        PeekPhase phase,
        bool killed,
        bool roundEnding,
        bool stunned,
        bool clawing,
        bool encounterUnchanged,
        bool targetValid,
        bool doorClosed,
        float phaseSeconds,
        float approachTimeoutSeconds,
        float offLineDegrees,
        float offLineLimitDegrees,
        float sightLostSeconds,
        float sightGraceSeconds)
    {
        // With no active peek there is nothing to abort.
        if (phase == PeekPhase.None)
        {
            return PeekAbort.None;
        }
        // Hard interrupts come first, in a fixed order, then changes to the encounter or target,
        // then the door.
        if (killed)
        {
            return PeekAbort.Killed;
        }
        if (roundEnding)
        {
            return PeekAbort.RoundEnding;
        }
        if (stunned)
        {
            return PeekAbort.Stunned;
        }
        if (clawing)
        {
            return PeekAbort.Claw;
        }
        if (!encounterUnchanged)
        {
            return PeekAbort.EncounterChanged;
        }
        if (!targetValid)
        {
            return PeekAbort.TargetInvalid;
        }
        if (doorClosed)
        {
            return PeekAbort.DoorClosed;
        }
        // During Launch only the checks above apply; the timeout, aim drift and sight loss are
        // ignored.
        if (phase == PeekPhase.Launch)
        {
            return PeekAbort.None;
        }
        // The approach timeout applies only in Approach; the off-line and sight-loss checks apply
        // in every phase other than None and Launch.
        if (phase == PeekPhase.Approach && phaseSeconds > approachTimeoutSeconds)
        {
            return PeekAbort.ApproachTimeout;
        }
        // The comparisons are strict, so sitting exactly at a limit does not abort, and a NaN
        // measurement never aborts.
        if (offLineDegrees > offLineLimitDegrees)
        {
            return PeekAbort.TargetOffLine;
        }
        if (sightLostSeconds > sightGraceSeconds)
        {
            return PeekAbort.SightLost;
        }
        return PeekAbort.None;
    }

    internal static bool PeekLaunchComplete(float travelPastOpening, float clearMeters, float launchSeconds, float maximumSeconds)
    {
        // Launch ends once she is clear of the opening or time runs out; a non-finite travel also
        // ends it.
        return travelPastOpening >= clearMeters || launchSeconds >= maximumSeconds || !IsFinite(travelPastOpening);
    }

    internal static string DescribePeekAbort(PeekAbort reason)
    {
        // Unlisted values, None included, read as "none".
        return reason switch
        {
            PeekAbort.Killed => "killed",
            PeekAbort.Despawned => "despawned",
            PeekAbort.Disabled => "disabled",
            PeekAbort.LeanBlocked => "lean blocked at the stop point",
            PeekAbort.RoundEnding => "round ending",
            PeekAbort.Stunned => "stunned",
            PeekAbort.Claw => "claw took over",
            PeekAbort.EncounterChanged => "encounter changed",
            PeekAbort.TargetInvalid => "target invalid",
            PeekAbort.DoorClosed => "door closed",
            PeekAbort.ApproachTimeout => "stop point not reached",
            PeekAbort.TargetOffLine => "target moved off the peek line",
            PeekAbort.SightLost => "lean point lost sight",
            PeekAbort.Execution => "execution took over",
            _ => "none",
        };
    }

    // ---- Being watched --------------------------------------------------------------------

    // Whether the target lies within the camera's cone and distance.
    internal static bool IsFacing(
        PerceptionPoint cameraPosition,
        PerceptionPoint cameraForward,
        PerceptionPoint target,
        float maxAngleDegrees,
        float maxDistance)
    {
        // Non-positive or non-finite limits never match.
        if (!(maxAngleDegrees > 0f) || !(maxDistance > 0f) || !IsFinite(maxAngleDegrees) || !IsFinite(maxDistance))
        {
            return false;
        }
        double dx = (double)target.X - cameraPosition.X;
        double dy = (double)target.Y - cameraPosition.Y;
        double dz = (double)target.Z - cameraPosition.Z;
        double distanceSquared = dx * dx + dy * dy + dz * dz;
        // Distance is compared squared, in doubles, before any square root; NaN coordinates fail
        // here.
        if (!(distanceSquared <= (double)maxDistance * maxDistance))
        {
            return false;
        }
        double forwardSquared = (double)cameraForward.X * cameraForward.X
            + (double)cameraForward.Y * cameraForward.Y
            + (double)cameraForward.Z * cameraForward.Z;
        // The forward vector need not be unit length, but a zero or overflowing one refuses.
        if (!(forwardSquared > 0d) || double.IsInfinity(forwardSquared))
        {
            return false;
        }
        // A target at the camera's own position counts as seen.
        if (distanceSquared == 0d)
        {
            return true;
        }
        // Normalised dot product, clamped for Acos. Example: forward (0, 0, 1) with the target 1 m
        // ahead and 1 m right gives 45 degrees, seen under a 60-degree limit.
        double cosine = (cameraForward.X * dx + cameraForward.Y * dy + cameraForward.Z * dz)
            / Math.Sqrt(forwardSquared * distanceSquared);
        return (float)(Math.Acos(Math.Max(-1d, Math.Min(1d, cosine))) * (180d / Math.PI)) <= maxAngleDegrees;
    }

    // The first watched point, head first, that is both on screen and in clear sight.
    internal static WatchedPoint FirstWatchedPoint<TProbe>(ref TProbe probe)
        where TProbe : struct, IWatchedPointProbe
    {
        // Walks Head, Chest and Hips in enum order; because && short-circuits, LineOfSightClear
        // runs only for points already on screen.
        for (WatchedPoint point = WatchedPoint.Head; point <= WatchedPoint.Hips; point++)
        {
            if (probe.OnScreen(point) && probe.LineOfSightClear(point))
            {
                return point;
            }
        }
        // None when no point passes both tests.
        return WatchedPoint.None;
    }

    internal static string DescribeWatchedPoint(WatchedPoint point)
    {
        return point switch
        {
            WatchedPoint.Head => "head",
            WatchedPoint.Chest => "chest",
            WatchedPoint.Hips => "hips",
            _ => "none",
        };
    }

    /// <summary>
    /// Clamps to [-1, 1]; NaN passes through.
    /// </summary>
    private static float ClampUnit(float value) => value < -1f ? -1f : value > 1f ? 1f : value;

    internal static bool CameraMovedByAnotherOwner(float dx, float dy, float dz)
    {
        if (!IsFinite(dx) || !IsFinite(dy) || !IsFinite(dz))
        {
            return false;
        }
        // Example: moves of 0.3 m on each axis give 0.27, above 0.25, so the camera counts as
        // moved; non-finite deltas never count.
        return dx * dx + dy * dy + dz * dz > ExternalCameraMoveMetres * ExternalCameraMoveMetres;
    }

    internal static bool LocalCameraSampleFresh(int sampleFrame, int frame)
    {
        // Widening to long avoids overflow; a sample from this frame or the one before is fresh,
        // and one from a later frame is not.
        long age = (long)frame - sampleFrame;
        return age >= 0L && age <= 1L;
    }

    /// <summary>
    /// Per-head aim state carried between StepHeadAim calls; the caller keeps it and passes it by
    /// ref.
    /// </summary>
    internal struct HeadAimState
    {
        /// <summary>
        /// Yaw and Pitch are the live angles; the two velocities are each axis's spring state.
        /// </summary>
        internal float Yaw;
        internal float YawVelocity;
        internal float Pitch;
        internal float PitchVelocity;
        /// <summary>
        /// True while a snap runs; StepHeadAim clears it when the snap settles or times out.
        /// </summary>
        internal bool Snapping;
        /// <summary>
        /// Time spent in the current snap, checked against the 0.6 s limit.
        /// </summary>
        internal float SnapSeconds;

        /// <summary>
        /// Starts a snap from the current angles and velocities, which are left as they are.
        /// </summary>
        internal void BeginSnap()
        {
            Snapping = true;
            SnapSeconds = 0f;
        }
    }
}
