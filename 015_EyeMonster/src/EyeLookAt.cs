/*
 * Aims a part such as an eye toward a target. EyeLookBasis builds local right/up/forward axes from
 * a rest rotation, and Project expresses a parent-space vector in them, producing the
 * right/up/forward values Tick takes. EyeLookAtSolver damps yaw, pitch and blend weight toward
 * that target, and GetDirection turns the current angles back into a unit direction.
 */
using System;

namespace EyeMonster
{
    /// <summary>
    /// Pure damped look-at controller.
    /// </summary>
    internal sealed class EyeLookAtSolver
    {
        public const float WeightEpsilon = 0.001f;

        private const float RadiansToDegrees = 57.295776f;
        private const float DegreesToRadians = 0.017453292f;

        public float YawDegrees { get; private set; }

        public float PitchDegrees { get; private set; }

        public float Weight { get; private set; }

        public bool IsTracking { get; private set; }

        public void Tick(bool hasTarget, float right, float up, float forward, bool allowed, float dt)
        {
            // A negative or NaN frame time becomes 0, which makes the blend 0. Angles then hold
            // while tracking status still updates.
            if (!(dt > 0f))
                dt = 0f;

            // Targets behind the part (forward ≤ 0) are not tracked. Yaw and pitch then ease back
            // to 0 and the weight to 0.
            IsTracking = hasTarget & allowed && forward > 0f;
            float targetYaw = 0f;
            float targetPitch = 0f;
            float targetWeight = 0f;
            if (IsTracking)
            {
                BearingDegrees(right, up, forward, out float yaw, out float pitch);
                targetYaw = Clamp(yaw, 45f);
                targetPitch = Clamp(pitch, 25f);
                targetWeight = 1f;
            }

            // Rate 8 per second: at dt 1/60 each value moves 12.5% of the remaining gap.
            float blend = 1f - MathF.Exp(-8f * dt);
            YawDegrees += (targetYaw - YawDegrees) * blend;
            PitchDegrees += (targetPitch - PitchDegrees) * blend;
            Weight += (targetWeight - Weight) * blend;

            // Once the weight has faded below the epsilon while not tracking, it snaps everything
            // to exactly zero so the values settle instead of decaying forever.
            if (!IsTracking && Weight < WeightEpsilon)
            {
                Weight = 0f;
                YawDegrees = 0f;
                PitchDegrees = 0f;
            }
        }

        /// <summary>
        /// Signed local yaw and upward-positive pitch toward a vector in the
        /// part's parent space. A directly vertical vector is valid.
        /// </summary>
        public static void BearingDegrees(
            float right,
            float up,
            float forward,
            out float yawDegrees,
            out float pitchDegrees)
        {
            // Example: (1, 0, 1) gives yaw 45° and pitch 0. Straight up, (0, 1, 0), gives yaw
            // atan2(0,0) = 0 and pitch 90°.
            float horizontal = MathF.Sqrt(right * right + forward * forward);
            yawDegrees = MathF.Atan2(right, forward) * RadiansToDegrees;
            pitchDegrees = MathF.Atan2(up, horizontal) * RadiansToDegrees;
        }

        /// <summary>
        /// The result has unit length because cos² + sin² = 1 at both angles. Zero angles give (0,
        /// 0, 1).
        /// </summary>
        public void GetDirection(out float right, out float up, out float forward)
        {
            float yaw = YawDegrees * DegreesToRadians;
            float pitch = PitchDegrees * DegreesToRadians;
            float horizontal = MathF.Cos(pitch);
            right = horizontal * MathF.Sin(yaw);
            up = MathF.Sin(pitch);
            forward = horizontal * MathF.Cos(yaw);
        }

        public void Reset()
        {
            YawDegrees = 0f;
            PitchDegrees = 0f;
            Weight = 0f;
            IsTracking = false;
        }

        private static float Clamp(float value, float limit)
            => Math.Max(-limit, Math.Min(limit, value));
    }

    /// <summary>
    /// Local directions derived from a rest rotation.
    /// </summary>
    internal readonly struct EyeLookBasis
    {
        public readonly float ForwardX, ForwardY, ForwardZ;
        public readonly float UpX, UpY, UpZ;
        public readonly float RightX, RightY, RightZ;

        private EyeLookBasis(
            float forwardX, float forwardY, float forwardZ,
            float upX, float upY, float upZ,
            float rightX, float rightY, float rightZ)
        {
            ForwardX = forwardX;
            ForwardY = forwardY;
            ForwardZ = forwardZ;
            UpX = upX;
            UpY = upY;
            UpZ = upZ;
            RightX = rightX;
            RightY = rightY;
            RightZ = rightZ;
        }

        /// <summary>
        /// A zero-length or NaN quaternion falls back to identity. The outputs are the rotated unit
        /// Z (forward), Y (up) and X (right) axes, so identity gives forward (0,0,1), up (0,1,0)
        /// and right (1,0,0).
        /// </summary>
        public static EyeLookBasis FromRestRotation(
            float qx,
            float qy,
            float qz,
            float qw)
        {
            float length = MathF.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            if (!(length > 0.000001f))
            {
                qx = 0f;
                qy = 0f;
                qz = 0f;
                qw = 1f;
            }
            else
            {
                qx /= length;
                qy /= length;
                qz /= length;
                qw /= length;
            }

            return new EyeLookBasis(
                2f * (qx * qz + qw * qy),
                2f * (qy * qz - qw * qx),
                1f - 2f * (qx * qx + qy * qy),
                2f * (qx * qy - qw * qz),
                1f - 2f * (qx * qx + qz * qz),
                2f * (qy * qz + qw * qx),
                1f - 2f * (qy * qy + qz * qz),
                2f * (qx * qy + qw * qz),
                2f * (qx * qz - qw * qy));
        }

        /// <summary>
        /// Dot products with the three orthonormal axes, which apply the inverse of the rest
        /// rotation to the vector.
        /// </summary>
        public void Project(
            float x,
            float y,
            float z,
            out float right,
            out float up,
            out float forward)
        {
            right = x * RightX + y * RightY + z * RightZ;
            up = x * UpX + y * UpY + z * UpZ;
            forward = x * ForwardX + y * ForwardY + z * ForwardZ;
        }
    }
}
