namespace BrataVex
{
    // Which reaction a fired gauge gets: an identified slot, or any slot after a recent
    // hunt, is hunted when visible and searched otherwise; an unknown one closer than 3 or
    // beyond 15 is hunted, and in between it is scanned when visible and searched otherwise.
    internal static class Type05Verify
    {
        /// `identify` is whether the reaction is a hunt on a visible target.
        public static Type05SightReaction Decide(float distance, bool identified, bool recentHunt, bool visible, out bool identify)
        {
            // The distances are used as given here; a fired gauge passes in the feet distance.
            var reaction = identified || recentHunt
                ? visible ? Type05SightReaction.Hunt : Type05SightReaction.Search
                : distance is < 3 or > 15
                    ? Type05SightReaction.Hunt
                    : visible ? Type05SightReaction.Scan : Type05SightReaction.Search;
            identify = reaction == Type05SightReaction.Hunt && visible;
            return reaction;
        }

        /// Three seconds of scanning, half a second of grace, and then a hunt if the target
        /// is still valid and visible, otherwise a search.
        public static Type05VerifyPhase Phase(double elapsed, bool visible, bool targetValid, out bool identify)
        {
            identify = false;
            // The identify output is false throughout scanning and grace.
            if (elapsed < 3)
                return Type05VerifyPhase.Scanning;

            if (elapsed < 3.5)
                return Type05VerifyPhase.Grace;

            identify = targetValid && visible;
            return identify ? Type05VerifyPhase.Hunt : Type05VerifyPhase.Search;
        }
    }
}
