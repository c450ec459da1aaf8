using BeldaRa.Motion;

namespace BeldaRa.AI
{
    /// <summary>
    /// Pure planar geometry for the choir's turning, shifting, wall retreat,
    /// strike band and capture-box test.
    /// </summary>
    internal static class ChoirKinematics
    {
        /// <summary>
        /// The direction after turning towards the offset's bearing by at most
        /// maxDegrees about the vertical. A degenerate offset keeps the current
        /// heading and a degenerate heading falls back to forward.
        /// </summary>
        internal static Vec3 TurnDirection(Vec3 forward, Vec3 offset, float maxDegrees)
        {
            Vec3 flatForward = new Vec3(forward.X, 0.0f, forward.Z).NormalizedOr(Vec3.Forward);
            Vec3 flatTarget = new Vec3(offset.X, 0.0f, offset.Z).NormalizedOr(flatForward);
            // Atan2 of cross and dot gives the signed angle from forward to target. With forward
            // +Z and target +X it is +90 degrees, and the rotation below reproduces +X.
            double signed = System.Math.Atan2(
                (flatForward.Z * flatTarget.X) - (flatForward.X * flatTarget.Z),
                (flatForward.X * flatTarget.X) + (flatForward.Z * flatTarget.Z));
            // A negative maxDegrees is treated as 0, so the heading does not turn.
            double maximum = System.Math.Max(0.0, maxDegrees) * System.Math.PI / 180.0;
            signed = System.Math.Max(-maximum, System.Math.Min(maximum, signed));
            double sine = System.Math.Sin(signed);
            double cosine = System.Math.Cos(signed);
            return new Vec3(
                (float)((flatForward.X * cosine) + (flatForward.Z * sine)),
                0.0f,
                (float)((flatForward.Z * cosine) - (flatForward.X * sine)));
        }

        /// <summary>
        /// The flat unit heading of a yaw in degrees.
        /// </summary>
        internal static Vec3 YawForward(float yawDegrees)
        {
            double radians = yawDegrees * System.Math.PI / 180.0;
            // Yaw 0 faces +Z and yaw 90 faces +X.
            return new Vec3((float)System.Math.Sin(radians), 0.0f, (float)System.Math.Cos(radians));
        }

        /// <summary>
        /// A point metres along the heading at the given yaw, the height held
        /// from the origin.
        /// </summary>
        internal static Vec3 ShiftTarget(Vec3 from, float yawDegrees, float metres)
        {
            return from + (ChoirKinematics.YawForward(yawDegrees) * metres);
        }

        /// <summary>
        /// Where the retreat ends: 0.25 metre back from the landing along the yaw.
        /// </summary>
        internal static Vec3 RetreatTarget(Vec3 landing, float yawDegrees)
        {
            return ChoirKinematics.ShiftTarget(landing, yawDegrees, -0.25f);
        }

        /// <summary>
        /// The fraction of the wall retreat applied after an elapsed time:
        /// zero up to frame 18 of RunWall, rising linearly to complete at
        /// frame 24, and complete throughout RunRecover.
        /// </summary>
        internal static float RunWallRetreatFraction(ChoirPhase phase, double elapsed)
        {
            if (phase == ChoirPhase.RunRecover) return 1.0f;
            if (phase != ChoirPhase.RunWall) return 0.0f;
            double start = ChoirTiming.FrameSeconds(18);
            double end = ChoirTiming.FrameSeconds(24);
            if (elapsed <= start) return 0.0f;
            if (elapsed >= end) return 1.0f;
            return (float)((elapsed - start) / (end - start));
        }

        /// <summary>
        /// The per-tick wall retreat: the part of the fraction not yet
        /// applied, or 0 if nothing new is due. The caller resets applied per run.
        /// </summary>
        internal static float RetreatStep(ChoirPhase phase, double elapsed, ref float applied)
        {
            float fraction = ChoirKinematics.RunWallRetreatFraction(phase, elapsed);
            // Applied only ever grows, so a lower fraction never moves the creature back.
            // Fractions 0.5 then 0.75 give steps of 0.5 then 0.25.
            if (fraction <= applied) return 0.0f;
            float step = fraction - applied;
            applied = fraction;
            return step;
        }

        /// <summary>
        /// A world offset expressed in the root's frame at the given yaw.
        /// </summary>
        internal static Vec3 ToRootLocal(Vec3 offset, float yawDegrees)
        {
            // The negated yaw undoes the root's rotation.
            return Vec3.RotateYaw(offset, (float)(-yawDegrees * System.Math.PI / 180.0));
        }

        /// <summary>
        /// Whether a root-frame position lies inside the strike band: within
        /// the lateral half extent less 0.1 metre of the centre, and from the
        /// root forward to the strike range plus 0.7 metre.
        /// </summary>
        internal static bool InStrikeBand(Vec3 rootLocal, Vec3 center, Vec3 halfExtents, float strikeRange)
        {
            // A half extent of 0.1 or less rejects every position. X is measured from the centre,
            // but Z is measured from the root.
            return rootLocal.IsFinite && halfExtents.X > 0.1f
                && System.Math.Abs(rootLocal.X - center.X)
                    <= (halfExtents.X - 0.1f)
                && rootLocal.Z >= 0.0f
                && rootLocal.Z <= strikeRange + 0.7f;
        }

        /// <summary>
        /// Classifies a position against the capture box: Inside, Outside, or
        /// Lateral when only the lateral coordinate falls outside.
        /// </summary>
        internal static ChoirBoxTest TestCaptureBox(Vec3 rootLocal, Vec3 center, Vec3 halfExtents)
        {
            if (ChoirCaptureVolume.Contains(rootLocal, center, halfExtents)) return ChoirBoxTest.Inside;
            // With X moved to the centre, failing the test means Y or Z is outside too.
            if (!ChoirCaptureVolume.Contains(new Vec3(center.X, rootLocal.Y, rootLocal.Z), center, halfExtents))
                return ChoirBoxTest.Outside;
            return ChoirBoxTest.Lateral;
        }
    }
}
