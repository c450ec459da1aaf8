using System;

namespace BrataVex
{
    /// Client-local validity and per-sender pacing for replicated voice events: the sender
    /// must hold a controlled, living slot it owns, and is accepted at most once a quarter
    /// second.
    internal sealed class Type05VoiceGate
    {
        private readonly ulong[] _senders;
        private readonly double[] _acceptedAt;

        public Type05VoiceGate(int slots)
        {
            _senders = new ulong[slots];
            _acceptedAt = new double[slots];
            Clear();
        }

        /// `found` is whether the sender's slot is one this client currently models as
        /// holding a player.
        /// The pacing timestamp belongs to the sender holding the slot, not the slot itself,
        /// so a new player taking it over is not silenced by the previous one's voice.
        public Type05VoiceVerdict Decide(bool listening, bool found, int slot, bool controlled, bool dead, bool ownsSlot, ulong senderClientId, double now)
        {
            if (!listening)
                return Type05VoiceVerdict.NotListening;

            if (!found || (uint)slot >= (uint)_acceptedAt.Length)
                return Type05VoiceVerdict.NoPlayer;

            if (!controlled)
                return Type05VoiceVerdict.NotControlled;

            if (dead)
                return Type05VoiceVerdict.Dead;

            if (!ownsSlot)
                return Type05VoiceVerdict.NotOwner;

            // A different sender in the slot starts with no pacing history, so it is accepted at
            // once.
            if (_senders[slot] != senderClientId)
                _acceptedAt[slot] = double.NegativeInfinity;

            // Throttled calls leave the timestamp unchanged, so a sender that keeps calling is
            // still let through every quarter second.
            if (now < _acceptedAt[slot] + 0.25)
                return Type05VoiceVerdict.Throttled;

            // Only accepted events record the sender; rejected senders never disturb the slot's
            // pacing.
            _senders[slot] = senderClientId;
            _acceptedAt[slot] = now;
            return Type05VoiceVerdict.Accepted;
        }

        public void Forget(int slot)
        {
            if ((uint)slot < (uint)_acceptedAt.Length)
            {
                _senders[slot] = 0;
                _acceptedAt[slot] = double.NegativeInfinity;
            }
        }

        public void Clear()
        {
            Array.Clear(_senders, 0, _senders.Length);
            Array.Fill(_acceptedAt, double.NegativeInfinity);
        }
    }
}
