/*
 * Decides whether a hit makes a common toy flinch and when the flinch ends, and keeps the speed to
 * put back afterwards. Decide and End each return the first blocking reason in a fixed order.
 * ToyFlinchHold is started at the flinch, takes speed requests through Keep while holding, and
 * hands the last one back on Release.
 */
namespace LorriLia
{
    // Flinch decisions free of the game. Gating runs before holding so a
    // non-player kill cannot clear an open hold.
    internal static class ToyFlinchLogic
    {
        internal const float DefaultSeconds = 0.33f;

        internal const float DefaultIntervalSeconds = 1.5f;

        internal static ToyFlinchVerdict Decide(
            ToyTier tier, bool killed, bool byPlayer, float seconds,
            ToyState state, bool dashing, bool skillOwnsMovement,
            bool flinching, float now, float lastStart, float interval)
        {
            // Any tier other than Common is refused as Special before anything else is looked at.
            if (tier != ToyTier.Common) return ToyFlinchVerdict.Special;
            if (killed) return ToyFlinchVerdict.Killed;
            if (!byPlayer) return ToyFlinchVerdict.NoPlayer;
            if (!(seconds > 0f)) return ToyFlinchVerdict.Off;
            if (!ToySwingLogic.ActsIn(state)) return ToyFlinchVerdict.State;
            if (dashing) return ToyFlinchVerdict.Dashing;
            if (skillOwnsMovement) return ToyFlinchVerdict.SkillPhase;
            if (flinching) return ToyFlinchVerdict.Flinching;
            // Negated so a NaN gap counts as too soon; last start 10, interval 1.5, now 11 gives
            // TooSoon.
            if (!(now - lastStart >= interval)) return ToyFlinchVerdict.TooSoon;
            return ToyFlinchVerdict.Flinch;
        }

        internal static ToyFlinchEnd End(
            bool despawned, ToyState state, bool skillOwnsMovement,
            bool dashing, bool roundEnding, float now, float endsAt)
        {
            if (despawned) return ToyFlinchEnd.Despawned;
            if (!ToySwingLogic.ActsIn(state)) return ToyFlinchEnd.StateLeft;
            if (skillOwnsMovement) return ToyFlinchEnd.SkillPhase;
            if (dashing) return ToyFlinchEnd.Dashing;
            if (roundEnding) return ToyFlinchEnd.RoundEnding;
            return now >= endsAt ? ToyFlinchEnd.TimeUp : ToyFlinchEnd.None;
        }

        // Only the entry still in force restores the clip recorded when the
        // hold began.
        internal static bool RestoresClip(
            int heldHash, byte heldSerial, int hash, byte serial)
        {
            // A matching hash with a different serial is a different entry and does not restore.
            return hash == heldHash && serial == heldSerial;
        }
    }

    // One flinch's held speed between its start and its end.
    internal struct ToyFlinchHold
    {
        private float _speed;

        internal bool Holding { get; private set; }

        internal void Start(float speed)
        {
            _speed = speed;
            Holding = true;
        }

        internal bool Keep(float requested)
        {
            // A false return means the request was not taken and stays with the caller.
            if (Holding) _speed = requested;
            return Holding;
        }

        internal float Release()
        {
            Holding = false;
            // Returns the last speed given to Start or Keep, the one to restore.
            return _speed;
        }
    }
}
