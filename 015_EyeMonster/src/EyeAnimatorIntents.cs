namespace EyeMonster
{
    /// <summary>
    /// The decision table behind the pose's fades: whether the eye idles watching, is frustrated,
    /// or settles once a held intent lets go. Pure C#, no Unity.
    /// </summary>
    internal static class EyeAnimatorIntents
    {
        /// <summary>
        /// Watch idle only holds while nothing else is driving the reaction and the eye is alive.
        /// </summary>
        public static bool WatchIdle(bool watching, EyeReaction reaction, bool dead)
        {
            return watching && reaction == EyeReaction.None && !dead;
        }

        public static bool Frustrated(EyeReaction reaction, bool dead)
        {
            return reaction == EyeReaction.Frustrated && !dead;
        }

        /// <summary>
        /// True when nothing escalated and the intent that was held has just let go: a finished
        /// frustrated episode, or a watch idle that ended without turning frustrated.
        /// </summary>
        public static bool Settles(bool wasWatchIdle, bool wasFrustrated, bool watchIdle, bool frustrated, bool escalated, bool dead)
        {
            // Death or an escalation in the same step suppresses settling. Watch idle turning
            // straight into frustrated does not settle either.
            return !dead && !escalated && (wasFrustrated && !frustrated || (wasWatchIdle && !watchIdle && !frustrated));
        }
    }
}
