using System;

namespace LorriLia
{
    // A hit's rules free of the game.
    internal static class ToyHitRules
    {
        // The plain damage range.
        internal const int PlainDamageMin = 10;
        internal const int PlainDamageMax = 20;

        // The bonus hit doubles the draw.
        internal const float BonusMultiplier = 2f;

        /// <summary>
        /// Mike's crawl range; with the common cap it is held to 49.
        /// </summary>
        internal const int MikeCrawlDamageMin = 45;
        internal const int MikeCrawlDamageMax = 75;

        /// <summary>
        /// One under the 50 at which HealthAfterHit stops sparing a player.
        /// </summary>
        internal const int CommonHitCap = 49;

        internal const float CommonWeight = 1f;
        internal const float SpecialWeight = 0.5f;

        internal static float DefaultWeight(ToyTier tier)
        {
            return tier == ToyTier.Special
                ? SpecialWeight
                : CommonWeight;
        }

        // A toy with its own range uses its own multiplier; otherwise the
        // larger of its own and the scream's.
        internal static float Multiplier(float own, float scream, bool ownRange)
        {
            // Without its own range, the toy takes the larger multiplier, so a scream never lowers
            // the damage.
            return ownRange ? own : Math.Max(own, scream);
        }

        // Only common toys are capped below a kill.
        internal static int Cap(ToyTier tier, int damage)
        {
            return tier != ToyTier.Common
                ? damage
                : Math.Min(damage, CommonHitCap);
        }

        /// <summary>
        /// The draw and multiplier come first, and the cap is applied last.
        /// </summary>
        internal static int Damage(
            int min, int max, double roll,
            float own, float scream, bool ownRange, ToyTier tier)
        {
            return Cap(tier,
                ToyCatchLogic.Damage(min, max, roll, Multiplier(own, scream, ownRange)));
        }
    }
}
