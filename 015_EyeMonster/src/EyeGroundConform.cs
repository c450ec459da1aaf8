/*
 * Tilts and lifts a body to follow the ground. It uses height samples taken in front and behind
 * (pitch), left and right (roll) and under the centre (lift), each flagged by whether it hit
 * anything.
 */
using System;

namespace EyeMonster
{
    internal static class EyeGroundConform
    {
        private const float RadiansToDegrees = 57.295776f;

        public static void Solve(
            bool hasFront, float frontY,
            bool hasBack, float backY,
            bool hasLeft, float leftY,
            bool hasRight, float rightY,
            bool hasCentre, float centreY,
            float rootY,
            out float pitchDegrees,
            out float rollDegrees,
            out float lift)
        {
            // Probes sit 0.6 either side, a 1.2 span. A front sample 0.3 higher than the back
            // gives atan2(0.3, 1.2), about 14°.
            pitchDegrees = PairAngle(hasFront, frontY, hasBack, backY, 0.6f);
            rollDegrees = PairAngle(hasLeft, leftY, hasRight, rightY, 0.6f);

            float magnitude = MathF.Sqrt(
                pitchDegrees * pitchDegrees + rollDegrees * rollDegrees);
            // Caps the combined tilt at 12° while keeping the pitch-to-roll ratio. For example,
            // pitch 14° with roll 0 becomes 12°.
            if (magnitude > 12f)
            {
                float scale = 12f / magnitude;
                pitchDegrees *= scale;
                rollDegrees *= scale;
            }

            // Vertical offset to the centre sample, clamped to ±0.3; 0 when the centre probe
            // missed.
            lift = hasCentre
                ? Math.Max(-0.3f, Math.Min(0.3f, centreY - rootY))
                : 0f;
        }

        private static float PairAngle(
            bool hasA,
            float aY,
            bool hasB,
            float bY,
            float halfSpan)
        {
            // Needs both samples; a height difference beyond 0.45 is treated as a step or drop
            // rather than a slope and gives no tilt.
            if (!hasA || !hasB)
                return 0f;
            float rise = aY - bY;
            if (MathF.Abs(rise) > 0.45f)
                return 0f;
            return MathF.Atan2(rise, 2f * halfSpan) * RadiansToDegrees;
        }
    }
}
