using System;

namespace LorriLia
{
    // Plushnee's rules, kept free of the game.
    internal static class PlushneeRules
    {
        // The speed below which Plushnee is blind to a target.
        internal const float BlindBelowUnitsPerSecond = 2f;
        /// <summary>
        /// Two units per second converted to game speed; at exactly this speed Plushnee sees the
        /// target.
        /// </summary>
        internal static readonly float BlindBelowSpeed =
            ToyUnits.MoveSpeed(BlindBelowUnitsPerSecond);

        internal static bool IsBlindTo(float speed)
        {
            return speed < BlindBelowSpeed;
        }

        // Beyond this distance Plushnee runs.
        internal const float RunBeyondUnits = 1500f;
        internal static readonly float RunBeyondDistance =
            ToyUnits.Metres(RunBeyondUnits);

        // The target speed above which Plushnee runs, difficulty 1 through 5,
        // easiest first.
        private static readonly float[] RunAboveUnitsPerSecond =
            { 550, 400, 400, 100, 60 };

        /// <summary>
        /// Lower thresholds at higher difficulty: a target needs less speed to make him run.
        /// </summary>
        internal static float RunAboveSpeed(int difficulty)
        {
            return ToyUnits.MoveSpeed(
                RunAboveUnitsPerSecond[
                    Math.Max(1, Math.Min(5, difficulty)) - 1]);
        }

        // Whether Plushnee runs. Below half his hits he always does.
        internal static bool Runs(
            bool skillEnabled,
            int hitsLeft,
            int maxHits,
            float distance,
            float targetSpeed,
            int difficulty)
        {
            // With the skill off he always runs; hitsLeft * 2 < maxHits means strictly under half,
            // so 3 of 6 does not count.
            return !skillEnabled
                || hitsLeft * 2 < maxHits
                || distance > RunBeyondDistance
                || targetSpeed > RunAboveSpeed(difficulty);
        }
    }
}
