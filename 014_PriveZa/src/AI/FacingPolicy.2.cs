namespace PriveZa.AI
{
    /// <summary>
    /// Picks what the ghost faces: the target, its path heading, its travel direction, or its
    /// previous facing.
    /// </summary>
    internal static class FacingPolicy
    {
        /// <summary>
        /// 0.35m squared is 0.1225, which is what the path and travel vectors are compared against.
        /// </summary>
        internal const float DeadZone = 0.35f;
        internal const float DeadZoneSqr = DeadZone * DeadZone;

        internal static FacingIntent Resolve(
            bool targetKnown, bool roaming, float toTargetSqr,
            float pathHeadingSqr, float travelSqr)
        {
            if (targetKnown && !roaming)
            {
                // A collapsed vector never replaces the last decision; an accepted vector keeps
                // facing dominant even under the ordinary dead-zone distance.
                return Usable(toTargetSqr, 0.0001f) ? FacingIntent.Target : FacingIntent.Previous;
            }
            // When there is no usable target, the path heading wins over the actual travel
            // direction.
            if (Usable(pathHeadingSqr, DeadZoneSqr)) return FacingIntent.Path;
            if (!Usable(travelSqr, DeadZoneSqr)) return FacingIntent.Previous;
            return FacingIntent.Travel;
        }

        private static bool Usable(float sqr, float minimum)
        { return !float.IsNaN(sqr) && !float.IsInfinity(sqr) && sqr > minimum; }
    }
}
