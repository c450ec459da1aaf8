using System;
using UnityEngine;

namespace SyroLix
{
    /// <summary>
    /// One darkness evaluation, as the navigator sees it.
    /// </summary>
    internal readonly struct DarknessReading
    {
        internal readonly DarknessVerdict Verdict;
        internal readonly DarknessAmbient Ambient;

        /// <summary>Index of the winning spot in the candidate buffer; -1 when there is none.</summary>
        internal readonly int CandidateIndex;

        /// <summary>The point at that spot; default when there is none.</summary>
        internal readonly DarknessPoint Point;

        /// <summary>Metres between <see cref="Point"/> and the target; negative when there is none.</summary>
        internal readonly float Distance;
        /// <summary>
        /// Counters of the evaluation that produced this reading; nothing in this struct checks
        /// their values.
        /// </summary>
        internal readonly int PairCount;
        internal readonly int KeptPairs;
        internal readonly int Casts;

        internal DarknessReading(DarknessVerdict verdict, DarknessAmbient ambient, int candidateIndex,
            DarknessPoint point, float distance, int pairCount, int keptPairs, int casts)
        {
            Verdict = verdict;
            Ambient = ambient;
            CandidateIndex = candidateIndex;
            Point = point;
            Distance = distance;
            PairCount = pairCount;
            KeptPairs = keptPairs;
            Casts = casts;
        }

        /// <summary>
        /// Only the Dark verdict counts as dark; every other verdict reads as not dark.
        /// </summary>
        internal bool Dark { get { return Verdict == DarknessVerdict.Dark; } }
    }

    /// <summary>
    /// Two consecutive dark evaluations set the dark state; the first reading back in light clears
    /// it.
    /// </summary>
    internal struct DarknessHysteresis
    {
        private bool _dark;
        private int _streak;

        internal bool Dark { get { return _dark; } }
        internal int Streak { get { return _streak; } }

        /// <summary>Returns true exactly when <see cref="Dark"/> changed - the audible transition.</summary>
        internal bool Step(bool darkEvaluation)
        {
            // Any light reading clears the streak at once, so dark needs two dark readings in a
            // row from that point on.
            if (!darkEvaluation)
            {
                _streak = 0;
                if (!_dark) return false;
                _dark = false;
                return true;
            }
            // The cap keeps a long dark run from wrapping to a negative streak, which would drop
            // the state out of dark.
            if (_streak < Int32.MaxValue) _streak += 1;
            // Example: from clear, the first dark reading makes the streak 1 and returns false;
            // the second makes it 2, sets Dark and returns true.
            if (_dark || _streak < 2) return false;
            _dark = true;
            return true;
        }

        /// <summary>
        /// Returns to the default state without reporting a transition, unlike a light reading
        /// passed to Step.
        /// </summary>
        internal void Clear()
        {
            _dark = false;
            _streak = 0;
        }
    }
}
