namespace LorriLia
{
    // The Mouse's mask, kept free of the game.
    internal static class MouseMaskRules
    {
        // The body group the mask switches on.
        internal const string MaskBodygroup = "03";

        // The search clip is 125 frames, 4.1666665 seconds.
        internal const float SearchClipSeconds = 125f / 30f;

        // How long a change locks out the next one, and how long after a
        // change the body follows.
        internal const float MaskLockSeconds = 1f;
        /// <summary>
        /// The body follows a change after a quarter of a second.
        /// </summary>
        internal const float DrawEventSeconds = 5f / 20f;

        // A body without a mask ignores what moves slower than the limit.
        internal static bool IgnoresBySpeed(bool hasMask, float speed, float limit)
        {
            // A masked body sees every speed; exactly at the limit is seen too.
            return !hasMask && speed < limit;
        }

        // The search's length, by difficulty.
        internal static float SearchSeconds(int difficulty)
        {
            // A slower clip lengthens the search: at difficulty 1 it is 4.17 / 0.2, about 20.8
            // seconds.
            return SearchClipSeconds
                / SkillsCRules.SlowRate(difficulty);
        }

        internal static float DamageMultiplier(
            bool maskBody, float maskMultiplier)
        {
            return maskBody ? maskMultiplier : 1f;
        }

        // Whether the search's own motion owns the movement.
        internal static bool OwnsMovement(bool searchClipPlaying)
        {
            return searchClipPlaying;
        }
    }
}
