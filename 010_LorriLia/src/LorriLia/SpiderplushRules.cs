namespace LorriLia
{
    // Spiderplush's dash and wall rules, free of the game. All values keep
    // their units in their names.
    internal static class SpiderplushRules
    {
        // The ceiling ray's start above the feet and its length.
        internal const float CeilingRayStartUnits = 15f;
        /// <summary>
        /// The ray starts 15 units above the feet.
        /// </summary>
        internal const float CeilingRayLengthUnits = 200f;

        // The ceiling clip's modelled pose height.
        internal const float CeilingPoseUnits = 143f;

        // How far the light hangs below the ceiling.
        internal const float CeilingLightDropUnits = 35f;

        // Each clip gets its own speed. The idle is parked near 0, not at it.
        internal const float CeilingWalkClipSpeed = 0.5f;
        /// <summary>
        /// The walk and run clips each get their own rate; the idle is parked just above 0.
        /// </summary>
        internal const float CeilingRunClipSpeed = 1f;
        internal const float CeilingIdleClipSpeed = 0.001f;

        // The boost multiplies whatever speed is already in place.
        internal const float DashRunMultiplier = 2f;

        /// <summary>
        /// The boost is re-applied in pulses this short.
        /// </summary>
        internal const float DashPulseSeconds = 0.05f;

        // The dash's reach and its facing cut.
        internal const float DashReachUnits = 50f;
        /// <summary>
        /// Half the cone, so the whole cut is 75 degrees wide.
        /// </summary>
        internal const float DashHitHalfAngle = 37.5f;

        // Skills B's difficulty table.
        internal static float DashRangeUnits(int difficulty)
        {
            // The range shrinks with difficulty, from 450 down to 200 units.
            return DashRanges[SkillsCRules.ClampDifficulty(difficulty) - 1];
        }

        internal static float DashSeconds(int difficulty)
        {
            // From 3 seconds at difficulty 1 down to 0.6 at 5.
            return 3f / SkillsCRules.ClampDifficulty(difficulty);
        }

        internal static float DashCooldownSeconds(int difficulty)
        {
            // From 4 seconds at difficulty 1 down to 0.8 at 5.
            return 4f / SkillsCRules.ClampDifficulty(difficulty);
        }

        internal static float DashTurnRate(int difficulty)
        {
            // From 10 up to 50 by difficulty.
            return 10f * SkillsCRules.ClampDifficulty(difficulty);
        }

        // The units the body rises by so the posed clip still reaches the
        // ceiling.
        internal static float CeilingLift(
            bool ceiling,
            bool showsCeilingClip,
            float ceilingHeightAboveFeet,
            float poseHeight)
        {
            // A ceiling 180 units up and the 143 pose gives a 37-unit lift; a lower ceiling gives
            // a negative one.
            return ceiling && showsCeilingClip
                ? ceilingHeightAboveFeet - poseHeight
                : 0f;
        }

        internal static float CeilingLightHeight(
            float ceilingHeightAboveFeet, float dropHeight)
        {
            // A ceiling 180 units up and a 35-unit drop put the light at 145.
            return ceilingHeightAboveFeet - dropHeight;
        }

        // A dash needs the ceiling, no dash running, no cooldown left and the
        // target inside the range.
        internal static bool MayDash(
            bool onCeiling,
            bool dashing,
            float now,
            float lockedUntil,
            float distanceUnits,
            int difficulty)
        {
            // The cooldown has passed once now reaches lockedUntil.
            return onCeiling
                && !dashing
                && now >= lockedUntil
                && distanceUnits <= DashRangeUnits(difficulty);
        }

        internal static bool DashHits(float distanceUnits, float angleDegrees)
        {
            // Both limits count as inside.
            return distanceUnits <= DashReachUnits
                && angleDegrees <= DashHitHalfAngle;
        }

        private static readonly float[] DashRanges =
            { 450f, 400f, 300f, 250f, 200f };
    }
}
