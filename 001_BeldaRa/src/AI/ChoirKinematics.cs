namespace BeldaRa.AI;

using UnityEngine;
using BeldaRa.Motion;

// Pure transforms the Choir's decision code uses, kept in plain data so they
// are testable without a running Unity.
internal static class ChoirKinematics
{
    // Turns `forward` toward `offset` by at most maxDegrees, never overshooting
    // the direct turn. Both vectors are flattened to the horizontal plane and
    // normalised first; a zero or vertical offset reads as "no preference".
    internal static Vec3 TurnDirection(Vec3 forward, Vec3 offset, float maxDegrees)
    {
        // A zero forward falls back to world forward. A zero or vertical offset falls back to
        // current, giving a zero turn.
        Vec3 current = new Vec3(forward.X, 0f, forward.Z).NormalizedOr(Vec3.Forward);
        Vec3 target = new Vec3(offset.X, 0f, offset.Z).NormalizedOr(current);

        // Signed yaw from current to target.
        double delta = System.Math.Atan2(
            current.Z * target.X - current.X * target.Z,
            current.X * target.X + current.Z * target.Z);
        // A negative maxDegrees clamps to zero, so no turn happens. A 90° gap with a 30° limit
        // turns by 30°.
        double limit = System.Math.Max(0f, maxDegrees) * System.Math.PI / 180d;
        delta = System.Math.Max(-limit, System.Math.Min(limit, delta));

        // Rotate `current` about the up axis by delta.
        double sin = System.Math.Sin(delta);
        double cos = System.Math.Cos(delta);
        return new Vec3(
            (float)(current.X * cos + current.Z * sin),
            0f,
            (float)(current.Z * cos - current.X * sin));
    }

    // The horizontal unit vector a yaw heading in degrees names.
    internal static Vec3 YawForward(float yawDegrees)
    {
        double radians = yawDegrees * System.Math.PI / 180d;
        // Yaw 0 gives +Z and yaw 90 gives +X, matching TurnDirection's sense of rotation.
        return new Vec3((float)System.Math.Sin(radians), 0f, (float)System.Math.Cos(radians));
    }

    // The point `metres` along the heading from `from`.
    internal static Vec3 ShiftTarget(Vec3 from, float yawDegrees, float metres)
    {
        return from + YawForward(yawDegrees) * metres;
    }

    // 0.25 m back from the landing against the heading.
    internal static Vec3 RetreatTarget(Vec3 landing, float yawDegrees)
    {
        // The negative distance moves against the heading.
        return ShiftTarget(landing, yawDegrees, -0.25f);
    }

    // The fraction of the wall retreat played by `elapsed`: 0 until frame 18,
    // a linear ramp to 1 at frame 24, then held. RunRecover holds 1; any other
    // phase is 0.
    internal static float RunWallRetreatFraction(ChoirPhase phase, double elapsed)
    {
        if (phase == ChoirPhase.RunRecover)
        {
            return 1f;
        }

        if (phase != ChoirPhase.RunWall)
        {
            return 0f;
        }

        double approachFrame = ChoirTiming.FrameSeconds(18);
        double burstFrame = ChoirTiming.FrameSeconds(24);
        if (elapsed <= approachFrame)
        {
            return 0f;
        }

        // Linear between the two frames, so the fraction reaches 0.5 at frame 21.
        return elapsed >= burstFrame
            ? 1f
            : (float)((elapsed - approachFrame) / (burstFrame - approachFrame));
    }

    // The part of the retreat fraction not yet applied; `applied` accumulates
    // it, so the total never exceeds the fraction.
    internal static float RetreatStep(ChoirPhase phase, double elapsed, ref float applied)
    {
        float fraction = RunWallRetreatFraction(phase, elapsed);
        // A fraction that stops growing, such as after a phase change, gives 0 and leaves applied
        // where it is. Fractions 0.3 then 0.5 give steps of 0.3 then 0.2.
        if (fraction <= applied)
        {
            return 0f;
        }

        float step = fraction - applied;
        applied = fraction;
        return step;
    }

    // A body-frame offset expressed in the root-local frame, rotating by
    // minus the yaw.
    internal static Vec3 ToRootLocal(Vec3 offset, float yawDegrees)
    {
        return Vec3.RotateYaw(offset, (float)(-yawDegrees * System.Math.PI / 180d));
    }

    // Within the lateral half extent less a 0.1 m margin, and between zero
    // and strikeRange + 0.7 m ahead.
    internal static bool InStrikeBand(Vec3 rootLocal, Vec3 center, Vec3 halfExtents, float strikeRange)
    {
        return rootLocal.IsFinite
            && halfExtents.X > 0.1f
            && System.Math.Abs(rootLocal.X - center.X) <= halfExtents.X - 0.1f
            && rootLocal.Z >= 0f
            && rootLocal.Z <= strikeRange + 0.7f;
    }

    // The fastest speed along moveDirection that stays within the envelope's
    // forward, reverse and sideways limits, capped at runSpeed.
    internal static float AlignRunSpeed(Vec3 forward, Vec3 moveDirection, float runSpeed, MovementEnvelope envelope)
    {
        if (!MotionMath.IsFinite(runSpeed) || runSpeed <= 0f)
        {
            return 0f;
        }

        Vec3 move = new Vec3(moveDirection.X, 0f, moveDirection.Z);
        if (!move.IsFinite || move.LengthSquared < 1e-06f)
        {
            // With no meaningful move direction, the full run speed is returned uncapped.
            return runSpeed;
        }

        Vec3 facing = new Vec3(forward.X, 0f, forward.Z).NormalizedOr(Vec3.Forward);
        Vec3 direction = move.NormalizedOr(facing);
        MovementEnvelope limits = envelope.Validated();
        // Along is the cosine between facing and move; across is the absolute sine.
        double along = System.Math.Max(-1d, System.Math.Min(1d, (double)facing.X * (double)direction.X + (double)facing.Z * (double)direction.Z));
        double across = System.Math.Abs((double)facing.Z * (double)direction.X - (double)facing.X * (double)direction.Z);
        // Each axis is divided by its own limit. Example: forward 6 and sideways 3, moving
        // straight sideways, gives usage 1/3 and a speed of 3. At 45° the speed is about 3.79.
        double alongUse = along / (along >= 0d ? limits.ForwardSpeed : limits.ReverseSpeed);
        double acrossUse = across / limits.SidewaysSpeed;
        double usage = System.Math.Sqrt(alongUse * alongUse + acrossUse * acrossUse);
        if (usage <= 1e-06)
        {
            return runSpeed;
        }

        return System.Math.Min(runSpeed, (float)(1d / usage));
    }

    /// <summary>
    /// Lateral means only the sideways offset put the target outside the box.
    /// </summary>
    internal static ChoirBoxTest TestCaptureBox(Vec3 rootLocal, Vec3 center, Vec3 halfExtents)
    {
        if (ChoirCaptureVolume.Contains(rootLocal, center, halfExtents))
        {
            return ChoirBoxTest.Inside;
        }

        // With the lateral offset removed the target would be inside: it missed
        // only laterally.
        return ChoirCaptureVolume.Contains(new Vec3(center.X, rootLocal.Y, rootLocal.Z), center, halfExtents)
            ? ChoirBoxTest.Lateral
            : ChoirBoxTest.Outside;
    }
}
