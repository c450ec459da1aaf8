using System;

namespace LorriLia
{
    // The clip rate, patrol pause and unit rules, free of the game.
    internal static class SkillsCRules
    {
        internal const int MinDifficulty = 1;
        internal const int MaxDifficulty = 5;

        // A body slower than 0.1 units per second is still; squared, 0.01.
        internal const float StillSpeed = 0.1f;
        /// <summary>
        /// 0.1 squared, nudged just above 0.01 so a body at 0.1 still counts as still.
        /// </summary>
        internal const float StillSqrSpeed = 0.010000001f;

        private const int PatrolWaitMinSeconds = 3;
        private const int PatrolWaitChoices = 5;

        internal static int ClampDifficulty(int difficulty)
        {
            return Math.Max(MinDifficulty, Math.Min(MaxDifficulty, difficulty));
        }

        // Squared so a caller holding a velocity does not take the root.
        internal static bool IsMoving(float sqrSpeed)
        {
            return sqrSpeed > StillSqrSpeed;
        }

        // The rate the clips play at, difficulty 1 through 5.
        internal static float SlowRate(int difficulty)
        {
            // Out-of-range difficulties clamp to 1 or 5 first.
            return SlowRates[ClampDifficulty(difficulty) - 1];
        }

        // The whole patrol pause, in whole seconds: three to seven, from one
        // random draw.
        internal static int PatrolWaitSeconds(double unit)
        {
            // Five whole steps from one draw: 0 to 0.2 gives 3 seconds, 0.8 and above 7; a draw of
            // 1 or more still gives 7.
            double steps = Math.Floor(unit * PatrolWaitChoices);
            return PatrolWaitMinSeconds
                + (steps > 0 ? (int)Math.Min(steps, 4d) : 0);
        }

        private static readonly float[] SlowRates =
            { 0.2f, 0.5f, 0.7f, 1f, 1.2f };

        // Units to metres, at the body's 1.82 scale.
        internal static float BodyMetres(float units)
        {
            // One unit is 0.01905 metres; at 1.82 scale, 100 units make about 3.47 metres.
            return units * 0.01905f * 1.82f;
        }

        internal static float BodyUnits(float metres)
        {
            // 0.034671 is 0.01905 * 1.82, the inverse of BodyMetres.
            return metres / 0.034671f;
        }

        internal static float Units(float metres)
        {
            return metres / 0.01905f;
        }

        /// <summary>
        /// Speeds use a different factor from distances.
        /// </summary>
        internal static float UnitsPerSecond(float metresPerSecond)
        {
            return metresPerSecond / 0.025908f;
        }
    }
}
