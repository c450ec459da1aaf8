namespace SydeRio.Broadcast
{
    // Measurements of the TV set, in metres, in the set's own frame.
    internal static class TvGeometry
    {
        // The model's own measurements.
        private const float ModelBodyCentreY = 0.486f;
        /// <summary>
        /// Model-space values; each scaled value below equals one of these times 1.28.
        /// </summary>
        private const float ModelBodyCentreZ = 0.03f;
        private const float ModelBodyWidth = 0.864f;
        private const float ModelBodyHeight = 0.977f;
        private const float ModelBodyDepth = 0.607f;
        private const float ModelScreenLeft = -0.128f;
        private const float ModelScreenRight = 0.347f;
        private const float ModelScreenBottom = 0.06f;
        private const float ModelScreenTop = 0.535f;
        private const float ModelScreenZ = 0.3f;

        // The same measurements scaled by 1.28.
        internal const float BodyCentreY = 0.62207997f;
        internal const float BodyCentreZ = 0.038399998f;
        internal const float BodyWidth = 1.10592f;

        internal const float BodyHeight = 1.2505599f;
        internal const float BodyDepth = 0.77695996f;

        /// <summary>
        /// Screen edges sit off centre; the centre X is (-0.16384 + 0.44416) / 2 = 0.14016.
        /// </summary>
        internal const float ScreenLeft = -0.16384001f;
        internal const float ScreenRight = 0.44415998f;
        internal const float ScreenBottom = 0.076799996f;
        internal const float ScreenTop = 0.6848f;
        internal const float ScreenZ = 0.384f;

        internal const float ScreenCentreX = 0.14016f;
        /// <summary>
        /// (0.0768 + 0.6848) / 2 = 0.3808.
        /// </summary>
        internal const float ScreenCentreY = 0.3808f;

        // The crawl-out corridor in front of the screen.
        internal const float CrawlOutHalfWidth = 0.55296f;
        /// <summary>
        /// Equals ScreenZ, so the corridor starts at the screen surface.
        /// </summary>
        internal const float CrawlOutNear = 0.384f;  // screen plane
        /// <summary>
        /// The corridor runs 1.024 m forward from the screen.
        /// </summary>
        internal const float CrawlOutFar = 1.408f;
    }
}
