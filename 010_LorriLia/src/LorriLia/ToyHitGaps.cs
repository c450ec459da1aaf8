using System;

namespace LorriLia
{
    // Per-slot hit gaps free of the game: a gap is open for one client until
    // it runs out or is swept.
    internal sealed class ToyHitGaps
    {
        private readonly float[] _endsAt;
        private readonly ulong[] _clientId;

        internal ToyHitGaps(int slots)
        {
            _endsAt = new float[slots];
            _clientId = new ulong[slots];
            // Every gap starts closed.
            Clear();
        }

        internal void Start(int slot, ulong clientId, float now, float seconds)
        {
            // Out-of-range slots are ignored; a negative length opens a gap that is already over.
            if (slot < 0 || slot >= _endsAt.Length) return;

            _endsAt[slot] = now + Math.Max(0f, seconds);
            _clientId[slot] = clientId;
        }

        internal bool IsOpen(int slot, ulong clientId, float now)
        {
            // A gap in the slot belongs to one client only; another client there sees it closed.
            return slot >= 0 && slot < _endsAt.Length
                && now < _endsAt[slot]
                && _clientId[slot] == clientId;
        }

        // Closes the gap once its player is dead, no longer controlled or
        // replaced.
        internal void Sweep(int slot, ulong clientId, bool controlled, bool dead)
        {
            if (slot < 0 || slot >= _endsAt.Length) return;
            if (dead || !controlled || _clientId[slot] != clientId)
            {
                // Only the end time is cleared; the client id stays until the next Start.
                _endsAt[slot] = float.NegativeInfinity;
            }
        }

        internal void Clear()
        {
            for (var index = 0; index < _endsAt.Length; index++)
            {
                _endsAt[index] = float.NegativeInfinity;
            }
        }
    }
}
