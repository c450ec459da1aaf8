namespace LorriLia
{
    // Mike's rules, kept free of the game.
    internal static class MikeRules
    {
        // The wind-up and the landing of the dash, in seconds.
        internal const float DashStartSeconds = 40f / 60f;
        /// <summary>
        /// The landing's length in seconds, one third of a second.
        /// </summary>
        internal const float DashLandSeconds = 1f / 3f;

        /// <summary>
        /// The stun's length at clip speed 1; StunSeconds scales it by difficulty.
        /// </summary>
        internal const float DashStunSeconds = 1f;

        // The stock run clip loops at Speed.x 2.
        internal const float RunClipSpeed = 2f;

        // A crawling Mike cannot lunge from this close.
        internal const float CloseRangeMetres = 9.525001f;

        /// <summary>
        /// The clear space a lunge needs above Mike, in metres.
        /// </summary>
        internal const float HeadroomMetres = 1.905f;

        // A stun-fleeing Mike ignores players at least this far off.
        internal const float StunIgnoreFromMetres = 2.8575f;

        // How fast Mike turns on the spot while winding up.
        internal const float WindUpTurnDegreesPerSecond = 250f;

        // How far a lunge runs with nobody to lunge at.
        internal const float NoTargetLungeMetres = 47.625f;

        /// <summary>
        /// The wait before a crawling Mike checks for clear space again, three to seven whole
        /// seconds.
        /// </summary>
        internal const int CrawlClearWaitMinSeconds = 3;
        internal const int CrawlClearWaitMaxSeconds = 7;

        // The rate Mike's clips run at, by difficulty.
        internal static float SkillClipSpeed(int difficulty)
        {
            // Out-of-range difficulties clamp to 1 or 5 first, so the index is always 0 to 4.
            return ClipSpeeds[SkillsBDifficulty.Clamp(difficulty) - 1];
        }

        internal static float WindUpSeconds(int difficulty)
        {
            // A slower clip stretches the wind-up: at difficulty 1 it is 0.667 / 0.2, about 3.33
            // seconds.
            return DashStartSeconds / SkillClipSpeed(difficulty);
        }

        internal static float StunSeconds(int difficulty)
        {
            // At difficulty 5 the stun is 1 / 1.2, about 0.83 seconds.
            return DashStunSeconds / SkillClipSpeed(difficulty);
        }

        internal static bool IsCrawling(MikeState state)
        {
            // Every state but None (standing) counts as crawling, the lunge and stun phases included.
            return state != MikeState.None;
        }

        internal static bool IsLunging(MikeState state)
        {
            return state == MikeState.WindUp
                || state == MikeState.Lunge
                || state == MikeState.Land;
        }

        // The states in which the skill owns Mike's motion, so the normal
        // patrol and chase must step aside.
        internal static bool OwnsMovement(MikeState state)
        {
            return IsLunging(state) || state == MikeState.Stun;
        }

        internal static float RunClipSpeedFor(MikeState state)
        {
            // Crawling plays the run clip at 1 and standing at 2.
            return IsCrawling(state) ? CrawlRunClipSpeed : RunClipSpeed;
        }

        // Whether Mike may lunge at a target seen this tick. Crawling Mike
        // still lunges from further off, but not from close range.
        internal static bool MayLunge(
            bool skillEnabled,
            MikeState state,
            bool lineOfSight,
            bool headroomClear,
            float targetDistanceMetres)
        {
            return skillEnabled
                && !IsLunging(state)
                && state != MikeState.Stun
                && lineOfSight
                && headroomClear
                && (!IsCrawling(state) || !(targetDistanceMetres <= CloseRangeMetres));
        }

        // The seconds a lunge of a given length and speed takes.
        internal static float LungeSeconds(float distanceMetres, float speed)
        {
            // Anything shorter than close range gives zero seconds, as does a speed of zero or
            // below.
            return speed <= 0f || distanceMetres < CloseRangeMetres
                ? 0f
                : distanceMetres / speed;
        }

        private static readonly float[] ClipSpeeds =
            { 0.2f, 0.5f, 0.7f, 1f, 1.2f };

        internal static readonly float LungeSpeed = ToyUnits.DashSpeed(2500f);

        internal static readonly float CrawlRunSpeed =
            ToyUnits.MoveSpeed(600f);

        // The rate the crawling run clip plays at.
        internal const float CrawlRunClipSpeed = 1f;

        // The switch being on this tick is not enough, the head has to be in
        // view too.
        internal static bool StunnedByFlashlight(
            MikeState state,
            bool switchedOnThisTick,
            bool inView)
        {
            // Only the flying part of the lunge can be stunned, not the wind-up or the landing.
            return state == MikeState.Lunge && switchedOnThisTick && inView;
        }

        /// <summary>
        /// Exactly at the limit counts as far enough to be ignored.
        /// </summary>
        internal static bool IgnoresWhileStunFleeing(
            bool stunFleeing, float distanceMetres)
        {
            return stunFleeing && distanceMetres >= StunIgnoreFromMetres;
        }
    }
}
