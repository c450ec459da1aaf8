using System;

namespace LorriLia
{
    // Mono's rules, kept free of the game.
    internal static class MonoRules
    {
        // The shock cast's length, the 9.506-second clip.
        internal const float ScreamSeconds = 9.506f;

        // Mono keeps watching this long after his shock.
        internal const float AlertExtraSeconds = 1f;

        // What a shock adds on top of its cast.
        internal const float CooldownExtraSeconds = 15f;

        // The shock's radius, by difficulty.
        internal const float RangeUnitsPerDifficulty = 500f;

        /// <summary>
        /// Difficulty clamps to 1 through 5, so the radius runs from 500 to 2500 units before
        /// conversion.
        /// </summary>
        internal static float ScreamRange(int difficulty)
        {
            return ToyUnits.Metres(
                RangeUnitsPerDifficulty
                * Math.Max(1, Math.Min(5, difficulty)));
        }

        internal static bool InScreamRange(float distance, float range)
        {
            // The edge of the radius is inside it.
            return distance <= range;
        }

        // How long Mono's attention lasts after a shock, measured from the
        // shock itself.
        internal static float AlertSeconds(float screamSeconds)
        {
            return screamSeconds + AlertExtraSeconds;
        }

        // How long Mono waits before he can shock again, measured from his
        // shock starting rather than from his attention ending.
        internal static float CooldownSeconds(float screamSeconds)
        {
            return screamSeconds + CooldownExtraSeconds;
        }

        /// <summary>
        /// The attention ends early only while it is still running and the judged target can no
        /// longer be targeted.
        /// </summary>
        internal static bool AlertEndsEarly<T>(
            bool hasTarget,
            float now,
            float alertEndsAt,
            T judged,
            Func<T, bool> targetable)
        {
            // The targetable callback is skipped when there is no target or the attention has
            // already ended.
            return hasTarget && now < alertEndsAt && !targetable(judged);
        }

        /// <summary>
        /// Scales only when at least one other toy is alerted; a lone shock stays at 1.
        /// </summary>
        internal static float EmitterMultiplier(
            int otherToysAlerted, float screamMultiplier)
        {
            return otherToysAlerted > 0 ? screamMultiplier : 1f;
        }
    }
}
