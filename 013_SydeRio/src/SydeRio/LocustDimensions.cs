namespace SydeRio
{
    // Scale and heights of the creature.
    internal static class LocustDimensions
    {
        /// <summary>
        /// The same 1.28 factor scales the TV geometry.
        /// </summary>
        internal const float Scale = 1.28f;
        internal const float StandingTop = 3.447f;  // standing height
        internal const float CrouchedTop = 2.042f;  // crouched height
        /// <summary>
        /// Taller than StandingTop, giving room while crawling out.
        /// </summary>
        internal const float CrawlOutTop = 3.492f;
        internal const float BodyRadius = 0.512f;
    }
}
