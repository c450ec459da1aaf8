/*
 * Remembers one noise for a listener. Record filters a sound by occlusion, loudness and range, and
 * keeps it unless a louder one is still fresh; HasRecent and TryTake compare its age against
 * Time.time, and TryTake consumes it.
 */
using UnityEngine;

namespace ObnoTec.Shared
{
    internal sealed class NoiseMemory
    {
        private const int RoomMask = 256;
        // A quieter later sound may not replace a still-fresh earlier one.
        private const float LouderNoiseHoldSeconds = 1.5f;

        private Vector3 _position;
        private float _loudness;
        private float _heardAt;
        private bool _hasNoise;

        internal Vector3 Position => _position;
        internal float Loudness => _loudness;

        internal bool Record(
            Vector3 position,
            float loudness,
            float minLoudness,
            Vector3 listener,
            float maxRange)
        {
            float effective = loudness;
            // A line blocked by anything on the RoomMask layers halves the loudness before the
            // threshold test.
            if (Physics.Linecast(listener, position, RoomMask, QueryTriggerInteraction.Ignore))
            {
                effective *= 0.5f;
            }

            if (effective < minLoudness)
            {
                return false;
            }

            // Reach grows with loudness: maxRange 20 at effective 0.5 allows 10 units, compared
            // squared to avoid a square root.
            float reach = maxRange * effective;
            if ((position - listener).sqrMagnitude > reach * reach)
            {
                return false;
            }

            float now = Time.time;
            // E.g. a stored 0.8 heard 1 s ago blocks a new 0.6; after 1.5 s, or at 0.8 or louder,
            // the new sound replaces it.
            if (_hasNoise && effective < _loudness && now - _heardAt < LouderNoiseHoldSeconds)
            {
                return false;
            }

            _position = position;
            _loudness = effective;
            _heardAt = now;
            _hasNoise = true;
            return true;
        }

        internal bool HasRecent(float maxAge)
        {
            return _hasNoise && Time.time - _heardAt <= maxAge;
        }

        internal bool TryTake(float maxAge, out Vector3 position)
        {
            bool recent = HasRecent(maxAge);
            position = recent ? _position : Vector3.zero;
            Clear();
            return recent;
        }

        /// <summary>
        /// Position and time stay, but _hasNoise = false stops HasRecent from reporting them.
        /// </summary>
        internal void Clear()
        {
            _hasNoise = false;
            _loudness = 0f;
        }
    }
}
