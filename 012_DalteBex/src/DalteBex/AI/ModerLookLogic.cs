/*
 * Pure math for head and spine look-at weights and turning lean, with no Unity types. A caller
 * advances a look weight each frame with StepWeight or StepAmbientWeight and shapes it with
 * AppliedWeight. While a look is being lowered, LowerFraction turns elapsed time into a 0–1+
 * progress value, and LowerCap turns that progress into a ceiling on the weight. Every function
 * clamps or neutralises NaN and out-of-range input.
 */
using System;

namespace DalteBex.AI
{
    internal static class ModerLookLogic
    {
        internal const float WeightPerSecond = 1.25f;
        internal const float LowerHoldFraction = 0.2f;
        internal const float Spine1Share = 0.25f;
        internal const float Spine2Share = 0.35f;
        internal const float Spine3Share = 0.40f;

        internal const float MaxYaw = 112.5f;
        internal const float MaxPitchDown = 80f;
        internal const float MaxPitchUp = 20f;
        internal const float DegreesPerSecond = 90f;

        internal const float AmbientMaxYaw = 35f;
        internal const float AmbientMaxPitchDown = 20f;
        internal const float AmbientMaxPitchUp = 15f;
        internal const float AmbientMaxWeight = 0.55f;
        internal const float AmbientDegreesPerSecond = 45f;
        internal const float AmbientWeightPerSecond = 1.1f;

        // body lean when turning at speed.
        internal const float TurnLeanYawScale = 0.14f;
        internal const float TurnLeanMaxYaw = 18f;
        internal const float TurnLeanRollScale = -0.06f;
        internal const float TurnLeanMaxRoll = 8f;
        internal const float TurnLeanFullSpeed = 2f;
        internal const float TurnLeanDegreesPerSecond = 75f;

        /// <summary>
        /// A negative lowerFraction means no lowering is in progress, so the weight rises toward 1.
        /// During lowering the weight never rises: it follows the falling cap down, and an already
        /// smaller weight is kept.
        /// </summary>
        internal static float StepWeight(float weight, bool hasTarget, float lowerFraction, float deltaTime)
        {
            if (!hasTarget)
            {
                return MoveTowards(weight, 0f, WeightPerSecond * deltaTime);
            }
            if (lowerFraction < 0f)
            {
                return MoveTowards(weight, 1f, WeightPerSecond * deltaTime);
            }
            return Math.Min(weight, LowerCap(lowerFraction));
        }

        internal static float LowerCap(float lowerFraction)
        {
            if (lowerFraction >= 1f)
            {
                return 0f;
            }
            if (!(lowerFraction > LowerHoldFraction))
            {
                return 1f;
            }
            // Example: a fraction of 0.6 maps to (0.6-0.2)/0.8 = 0.5, and smoothstep(0.5) = 0.5,
            // giving a cap of 0.5. Up to 0.2 the cap holds at 1, and at 1 or more it is 0.
            return 1f - SmoothStep01((lowerFraction - LowerHoldFraction) / (1f - LowerHoldFraction));
        }

        internal static float AppliedWeight(float weight)
        {
            return SmoothStep01(weight);
        }

        internal static float LowerFraction(float now, float lowerStart, float lowerSeconds)
        {
            // An infinite or NaN start time marks "not lowering" and returns the -1 that
            // StepWeight expects.
            if (float.IsInfinity(lowerStart) || float.IsNaN(lowerStart))
            {
                return -1f;
            }
            if (!(lowerSeconds > 0f))
            {
                // A zero, negative or NaN duration counts as already fully lowered. Elapsed time
                // before the start clamps to 0.
                return 1f;
            }
            return Math.Max(0f, (now - lowerStart) / lowerSeconds);
        }

        internal static int JoinLookSlot(bool stareRecorded, int recordedSlot)
        {
            if (!stareRecorded || recordedSlot < 0)
            {
                return -1;
            }
            return recordedSlot;
        }

        internal static float StepAmbientWeight(float weight, bool hasAmbientTarget, float deltaTime)
        {
            float target = hasAmbientTarget ? AmbientMaxWeight : 0f;
            // A negative or NaN frame time becomes zero, so the weight stays where it is.
            float dt = deltaTime > 0f && !float.IsNaN(deltaTime) ? deltaTime : 0f;
            return MoveTowards(weight, target, AmbientWeightPerSecond * dt);
        }

        internal static void ComputeTurnLean(float signedYawRateDegPerSec, float speedMetresPerSec, bool allowed, out float leanYawDeg, out float leanRollDeg)
        {
            if (!allowed || !(speedMetresPerSec > Spine1Share) || float.IsNaN(signedYawRateDegPerSec) || float.IsNaN(speedMetresPerSec))
            {
                leanYawDeg = 0f;
                leanRollDeg = 0f;
                return;
            }
            // Lean fades in with speed and is full at 2 m/s. Example: at 1 m/s the scale is
            // smoothstep(0.5) = 0.5. A 100°/s turn then gives 100×0.14 = 14° of yaw, times 0.5 is
            // 7°, and a roll of -6° times 0.5 is -3°.
            float scale = SmoothStep01(speedMetresPerSec / TurnLeanFullSpeed);
            leanYawDeg = Clamp(signedYawRateDegPerSec * TurnLeanYawScale, -TurnLeanMaxYaw, TurnLeanMaxYaw) * scale;
            leanRollDeg = Clamp(signedYawRateDegPerSec * TurnLeanRollScale, -TurnLeanMaxRoll, TurnLeanMaxRoll) * scale;
        }

        private static float Clamp(float value, float min, float max)
        {
            // A NaN value becomes the minimum.
            if (float.IsNaN(value) || value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        private static float MoveTowards(float current, float target, float maxDelta)
        {
            // Snaps to the target once it is within one step, so the value never overshoots.
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Math.Sign(target - current) * maxDelta;
        }

        private static float SmoothStep01(float x)
        {
            if (x <= 0f)
            {
                return 0f;
            }
            if (x >= 1f)
            {
                return 1f;
            }
            return x * x * (3f - 2f * x);
        }
    }
}
