/*
 * Turns a planar movement vector, in the body's local right/forward axes, into smoothed gait
 * parameters kept in caller-owned state. Step tracks a heading angle and a run share with
 * exponential smoothing and snaps to fresh values after rest. Blend maps that state to forward and
 * strafe blend weights plus the speed the resulting animation mix represents.
 */
using System;

namespace EyeMonster
{
    internal static class EyeGait
    {
        public static void Step(
            ref EyeGaitState state,
            float localRight,
            float localForward,
            float deltaTime)
        {
            // A non-positive or non-finite frame time leaves the state untouched.
            if (!(deltaTime > 0f) || !float.IsFinite(deltaTime))
                return;

            float magnitude = MathF.Sqrt(
                localRight * localRight + localForward * localForward);
            // Below 0.05 the body counts as resting. The next moving sample snaps direction and
            // run share instead of blending from stale values.
            if (!float.IsFinite(magnitude) || magnitude < 0.05f)
            {
                state.Resting = true;
                return;
            }

            float observedDirection = MathF.Atan2(localRight, localForward);
            // Run share ramps linearly from 0 at speed 1.35 to 1 at 2.9. For example, a speed of
            // 2.125 gives 0.5.
            float runMin = 1.35f;
            float runSpan = 2.9f - runMin;
            float observedRun = Math.Max(
                0f,
                Math.Min(1f, (magnitude - runMin) / runSpan));

            if (!state.Seeded || state.Resting)
            {
                state.Direction = WrapAngle(observedDirection);
                state.RunShare = observedRun;
                state.Seeded = true;
                state.Resting = false;
                return;
            }

            // Time-constant 0.2 s: dt 0.2 gives a blend of about 0.632. The delta is wrapped first
            // so turning takes the short way, so going from 170° to -170° moves +20° rather than
            // -340°.
            float blend = 1f - MathF.Exp(-deltaTime / 0.2f);
            float delta = WrapAngle(observedDirection - state.Direction);
            state.Direction = WrapAngle(state.Direction + delta * blend);
            state.RunShare += (observedRun - state.RunShare) * blend;
        }

        public static void Blend(
            in EyeGaitState state,
            out float moveForward,
            out float moveStrafe,
            out float referenceSpeed)
        {
            // Forward movement below full run is scaled down to this share. Running blends in only
            // as the heading's forward cosine rises from this value to 1.
            const float forwardShare = 0.46551722f;
            const float straightBlendWidth = 1f - forwardShare;

            float strafe = MathF.Sin(state.Direction);
            float forward = MathF.Cos(state.Direction);
            float directionForward = forward > 0f ? forward * forwardShare : forward;
            float directionStraightAmount = Math.Max(
                0f,
                Math.Min(1f, (forward - forwardShare) / straightBlendWidth));

            // Run only counts when heading close to straight ahead. Direction 0 with RunShare 1
            // gives forward 1, strafe 0 and reference speed 2.9. With RunShare 0 it gives forward
            // 0.4655 and speed 1.35, matching the run span used in Step.
            float runAmount = state.RunShare * directionStraightAmount;
            moveStrafe = strafe * (1f - runAmount);
            moveForward = directionForward
                + (1f - directionForward) * runAmount;
            referenceSpeed = 1.35f + 1.5500001f * runAmount;
        }

        /// <summary>
        /// Brings an angle into (-π, π] by whole turns.
        /// </summary>
        private static float WrapAngle(float angle)
        {
            while (angle > MathF.PI)
                angle -= 2f * MathF.PI;
            while (angle <= -MathF.PI)
                angle += 2f * MathF.PI;
            return angle;
        }
    }
}
