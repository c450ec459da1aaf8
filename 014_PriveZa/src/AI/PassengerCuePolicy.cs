using System;
namespace PriveZa.AI
{
    /// <summary>
    /// The Passenger's loose-cue rules: every cue is a random pick from a
    /// pool of short takes.
    /// </summary>
    internal static class PassengerCuePolicy
    {
        /// <summary>Anti-repeat pick: with a valid previous take in a pool of
        /// more than one, the roll chooses among the other takes.</summary>
        internal static int NextPoolIndex(int count, int previous, float roll01)
        {
            if (count <= 0)
            {
                return -1;
            }
            bool repeat = count > 1 && previous >= 0 && previous < count;
            // Despite its name, this is the number of candidate takes.
            int metres = repeat ? count - 1 : count;
            // A roll of 1 would land one past the end, so it is capped to the last candidate.
            int position = (int)Math.Min(metres - 1, (double)ClampRoll01(roll01) * metres);
            // Indices at or after the previous take shift up by one, which skips it. For example,
            // with count 4 and previous 1, position 1 becomes index 2.
            return repeat && position >= previous ? position + 1 : position;
        }

        /// <summary>The hurt cue's gate: alive, not concealed, not possessing.</summary>
        internal static bool HurtCueEligible(bool alive, bool concealed, bool possessing)
        {
            return alive && !concealed && !possessing;
        }

        /// <summary>The cooldown gate, relative to the last cue played.</summary>
        internal static bool HurtCueReady(float now, float lastCueAt, float cooldownSeconds)
        {
            return (now - lastCueAt) >= cooldownSeconds;
        }

        /// <summary>When a revealed lunge's one scream plays, and from which
        /// offset into the clip.</summary>
        internal static bool LungeScream(PassengerLungePhase phase, double elapsed, out double clipOffset)
        {
            clipOffset = 0d;
            double inClip;
            switch (phase)
            {
                case PassengerLungePhase.Reappear:
                    inClip = elapsed;
                    break;
                case PassengerLungePhase.Pass:
                    // In the Pass phase the clip clock is 0.12 seconds ahead of the phase's
                    // elapsed time.
                    inClip = 0.12f + elapsed;
                    break;
                default:
                    return false;
            }
            if (inClip < 0d || !PassengerCueTable.FreshStart(inClip, PassengerCueTable.EdgeWindowSeconds))
            {
                return false;
            }
            clipOffset = inClip;
            return true;
        }

        /// <summary>The lunge scream's gain: fading out over the withdraw,
        /// full through the later phases, silent otherwise.</summary>
        internal static float LungeScreamGain(PassengerLungePhase phase, double elapsed)
        {
            if (double.IsNaN(elapsed))
            {
                return 0f;
            }
            switch (phase)
            {
                case PassengerLungePhase.Withdraw:
                    // The gain fades from 1 to 0 over 0.3 seconds. For example, at 0.15 seconds it
                    // is 0.5. Past 0.3 seconds it clamps to 0.
                    return Math.Clamp(1f - (float)elapsed / 0.3f, 0f, 1f);
                case PassengerLungePhase.Pass:
                case PassengerLungePhase.Dwell:
                case PassengerLungePhase.Recede:
                    return 1f;
                default:
                    return 0f;
            }
        }

        /// <summary>The watcher stare cue is due on a new stare sequence that
        /// started inside the edge window.</summary>
        internal static bool WatcherStareCueDue(byte mode, bool watcherPattern, bool watchStage,
            uint sequence, uint playedSequence, double elapsed)
        {
            return mode == 1
                && watcherPattern && watchStage
                && sequence != playedSequence
                && PassengerCueTable.FreshStart(elapsed, PassengerCueTable.EdgeWindowSeconds);
        }

        private static float ClampRoll01(float value)
        {
            // A NaN or infinite roll is treated as 0.5.
            if (!Finite(value))
            {
                return 0.5f;
            }
            return Math.Clamp(value, 0f, 1f);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
