/*
 * Turns a looping animation's normalized time into limb contact events and picks a clip index for
 * each. HushdollFootfallScheduler.Advance compares each limb's lag behind its contact phase with
 * the lag from the previous call. When the lag's integer part rises, it fills the caller's array
 * with the new contacts, sorted by crossing time. Its per-limb arrays persist between calls, so
 * calls must follow the animation in time order, and Reset clears them. HushdollStepPicker maps a
 * seed, tree, pool and ordinal to a clip index by dealing hash-shuffled passes of the pool.
 */
using System;

namespace SyroLix
{
    /// <summary>
    /// One emitted limb contact and its ordinal in the step sequence.
    /// </summary>
    internal readonly struct FootfallContact
    {
        internal readonly FootfallLimb Limb;
        internal readonly int Ordinal;

        internal FootfallContact(FootfallLimb limb, int ordinal)
        {
            Limb = limb;
            Ordinal = ordinal;
        }
    }

    /// <summary>
    /// Host-owned lag-wrap tracker. A late replay frame can emit any positive
    /// number of distinct crossings, returned in crossing order.
    /// </summary>
    internal sealed class HushdollFootfallScheduler
    {
        /// <summary>
        /// _lastTree and _lastNormalizedTime detect tree switches and rewinds; _hasSync stays false
        /// until the first non-None frame after Reset or after a None frame.
        /// </summary>
        private FootfallTree _lastTree;
        private double _lastNormalizedTime;
        private bool _hasSync;
        /// <summary>
        /// Per limb: the last lag (NaN when unknown), the last loop index consumed, and the last
        /// emitted time in seconds for the gate.
        /// </summary>
        private readonly double[] _lastLag = new double[HushdollFootfalls.LimbCount];
        private readonly int[] _lastLoop = new int[HushdollFootfalls.LimbCount];
        private readonly double[] _lastFireTime =
            new double[HushdollFootfalls.LimbCount];
        // Normalized crossing times of the contacts emitted by one Advance call,
        // kept in ascending order alongside them.
        private readonly double[] _firedCrossing =
            new double[HushdollFootfalls.LimbCount];

        internal HushdollFootfallScheduler()
        {
            Reset();
        }

        internal void Reset()
        {
            _lastTree = FootfallTree.None;
            _lastNormalizedTime = 0;
            _hasSync = false;
            for (int limb = 0; limb < _lastLag.Length; limb++)
            {
                // NaN marks no previous lag, int.MinValue marks no consumed loop, and negative
                // infinity makes the first gate check pass.
                _lastLag[limb] = double.NaN;
                _lastLoop[limb] = int.MinValue;
                _lastFireTime[limb] = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// fired needs room for LimbCount entries, since each limb adds at most one contact per
        /// call; the return value is how many entries were filled.
        /// </summary>
        internal int Advance(FootfallTree tree, float normalizedTime, float blendSpeed,
            float speedMetresPerSecond, bool suppressed, double timeSeconds,
            FootfallContact[] fired)
        {
            if (tree == FootfallTree.None)
            {
                _hasSync = false;
                return 0;
            }

            double time = normalizedTime;
            // A first frame, a tree change or time going backwards breaks continuity: lags are
            // recorded for the next call, but nothing fires this frame.
            bool discontinuity = !_hasSync || tree != _lastTree
                || time < _lastNormalizedTime;
            _hasSync = true;
            _lastTree = tree;
            _lastNormalizedTime = time;

            bool audible = !discontinuity && !suppressed
                && speedMetresPerSecond > HushdollFootfalls.MinimumSpeed;
            int count = 0;
            for (int index = 0; index < _lastLag.Length; index++)
            {
                FootfallLimb limb = (FootfallLimb)index;
                double previousLag = _lastLag[index];

                if (discontinuity)
                    _lastLoop[index] = int.MinValue;

                double contactPhase;
                // A limb without a phase at this blend clears its lag, so after that it needs two
                // frames with a phase before it can fire again.
                if (!HushdollFootfalls.TryContactPhase(tree, blendSpeed,
                    limb, out contactPhase))
                {
                    _lastLag[index] = double.NaN;
                    continue;
                }

                // Lag counts loops since the contact: a contact phase of 0.0278 at time 1.95 gives
                // 1.9222.
                double lag = time - contactPhase;
                _lastLag[index] = lag;
                if (discontinuity)
                    continue;

                int loopIndex = (int)Math.Floor(lag);
                // A crossing needs floor(lag) above the previous lag. Going from time 1.95 to 2.03
                // moves lag from 1.9222 to 2.0022; floor 2 exceeds 1.9222, so loop 2 fires.
                // _lastLoop stops one loop firing twice if the phase shifts back and forth.
                if (double.IsNaN(previousLag) || loopIndex <= previousLag
                    || loopIndex <= _lastLoop[index])
                    continue;

                // The loop is consumed before the audibility and gate checks, so a muted or gated
                // crossing is dropped, not deferred.
                _lastLoop[index] = loopIndex;
                if (!audible || timeSeconds - _lastFireTime[index]
                    < HushdollFootfalls.LimbGateSeconds)
                    continue;

                // The ordinal is two per loop plus the pool rank, so loop 2 gives 6 or 7. The sort
                // key is loopIndex + contactPhase, which is 2.0278 in the example above.
                _lastFireTime[index] = timeSeconds;
                AddCrossing(fired, ref count, _firedCrossing,
                    new FootfallContact(limb, 2 * (loopIndex + 1)
                        + HushdollFootfalls.PoolRank(tree, limb)),
                    loopIndex + contactPhase);
            }
            return count;
        }

        /// <summary>
        /// Insertion step: it shifts entries with later crossings right and inserts the new one.
        /// Because the comparison is strict, equal times keep limb order.
        /// </summary>
        private static void AddCrossing(FootfallContact[] fired, ref int count,
            double[] firedCrossing, FootfallContact contact, double normalizedTime)
        {
            int index = count;
            while (index > 0 && firedCrossing[index - 1] > normalizedTime)
            {
                fired[index] = fired[index - 1];
                firedCrossing[index] = firedCrossing[index - 1];
                index--;
            }
            fired[index] = contact;
            firedCrossing[index] = normalizedTime;
            count++;
        }
    }

    /// <summary>
    /// Seeded per-limb selection without recent repeats. Empty pools stay silent
    /// so an unknown identifier can never select a guessed clip. A pool advances
    /// by whole passes.
    /// </summary>
    internal static class HushdollStepPicker
    {
        internal const int MaxPoolSize = 32;

        /// <summary>
        /// Returns -1 for an empty pool and 0 for a single clip. A two-clip pool alternates with
        /// the ordinal, and the seed fixes which side comes first.
        /// </summary>
        internal static int Pick(int seed, FootfallTree tree, FootfallPool pool,
            int ordinal, int poolSize)
        {
            if (poolSize <= 0)
                return -1;
            if (poolSize == 1)
                return 0;
            uint passOrdinal = (uint)ordinal;
            if (poolSize == 2)
                return (int)(passOrdinal + Mix(seed, tree, pool, 0, 0)) & 1;

            // Pools above MaxPoolSize use only the first 32 clips. Each pass of size ordinals
            // draws a fresh shuffle, and block is the pass number.
            uint size = (uint)Math.Min(poolSize, MaxPoolSize);
            uint block = passOrdinal / size;
            Span<int> bag = stackalloc int[MaxPoolSize];
            Deal(seed, tree, pool, block, (int)size, bag);

            // A clip cannot be adjacent to its own immediately previous play,
            // including across the pass boundary. A boundary duplicate is traded
            // against the same seed's previous last clip, leaving later draws
            // unchanged.
            if (block > 0)
            {
                // The previous pass's last clip is recomputed, not stored. Deal's first swap puts
                // Mix(..., block - 1, size - 1) % size in the last slot, and no later swap touches
                // it. The boundary swap only moves slots 0 and 1. For example, size 3 with
                // previous 2 turns bag [2,0,1] into [0,2,1].
                int previous = (int)(Mix(seed, tree, pool, block - 1, size - 1) % size);
                if (bag[0] == previous)
                {
                    bag[0] = bag[1];
                    bag[1] = previous;
                }
            }
            return bag[(int)(passOrdinal % size)];
        }

        // This deliberately does not touch UnityEngine.Random, so enabling
        // aesthetic randomness cannot alter a later combat decision.
        private static void Deal(int seed, FootfallTree tree, FootfallPool pool,
            uint block, int size, Span<int> bag)
        {
            // Fisher-Yates shuffle of 0..size-1. Each swap index is hashed from the pass and the
            // remaining count, so the same inputs always deal the same order.
            for (int index = 0; index < size; index++)
                bag[index] = index;
            for (int remaining = size - 1; remaining > 0; remaining--)
            {
                int pick = (int)(Mix(seed, tree, pool, block, (uint)remaining)
                    % (uint)(remaining + 1));
                int value = bag[remaining];
                bag[remaining] = bag[pick];
                bag[pick] = value;
            }
        }

        private static uint Mix(int seed, FootfallTree tree, FootfallPool pool,
            uint block, uint step)
        {
            // Hashes the five inputs into one word with avalanche mixing. No state is kept, so the
            // result depends only on the arguments.
            uint state = Fold(Fold(Fold(Fold((uint)seed, (byte)tree), (byte)pool),
                block), step) ^ 16U;
            state = (state ^ (state >> 16)) * 0x85EBCA6BU;
            state = (state ^ (state >> 13)) * 0xC2B2AE35U;
            return state ^ (state >> 16);
        }

        private static uint Fold(uint hash, uint word)
        {
            // One word-mixing round: multiply, rotate and multiply the word, then xor it into the
            // hash, rotate and add.
            word *= 0xCC9E2D51U;
            word = (word << 15) | (word >> 17);
            word *= 0x1B873593U;
            hash ^= word;
            hash = (hash << 13) | (hash >> 19);
            return hash * 5U + 0xE6546B64U;
        }
    }
}
