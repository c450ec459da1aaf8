namespace ObnoTec.Shared
{
    using UnityEngine;

    /// <summary>
    /// Keeps the strongest recently heard sound for one creature: a sound heard through a wall is
    /// quietened, and a held sound goes stale after a moment.
    /// </summary>
    internal sealed class NoiseMemory
    {
        // How long a held sound resists being replaced by a fainter one.
        private const float LouderNoiseHoldSeconds = 1.5f;

        // Layer 8, "Room".
        private const int RoomMask = 256;

        private Vector3 _position;
        private float _loudness;
        private float _heardAt;
        private bool _hasNoise;

        internal Vector3 Position => this._position;
        internal float Loudness => this._loudness;

        /// <summary>
        /// Records a sound when it is loud enough and within range. Audibility is linear in
        /// distance: a sound is heard out to <paramref name="maxRange"/> times its loudness.
        /// </summary>
        internal bool Record(
            Vector3 position,
            float loudness,
            float minLoudness,
            Vector3 listener,
            float maxRange)
        {
            // Loudness is reduced for walls before both the threshold and the range checks, so a
            // muffled sound must clear both at half strength.
            var heard = loudness;

            // A wall between the listener and the sound halves it.
            if (Physics.Linecast(
                    listener,
                    position,
                    RoomMask,
                    QueryTriggerInteraction.Ignore))
            {
                heard *= 0.5f;
            }

            if (heard < minLoudness)
            {
                return false;
            }

            // Example: loudness 0.6 halved to 0.3 with maxRange 40 is heard within 12 units.
            var radius = maxRange * heard;
            if ((position - listener).sqrMagnitude > radius * radius)
            {
                return false;
            }

            // Time.time is scaled game time, so the hold and age checks slow down or pause along
            // with the game.
            var now = Time.time;

            // A held target is replaced only by something louder, or once it has aged out.
            if (this._hasNoise && heard < this._loudness
                               && now - this._heardAt < LouderNoiseHoldSeconds)
            {
                return false;
            }

            this._position = position;
            this._loudness = heard;
            this._heardAt = now;
            this._hasNoise = true;
            return true;
        }

        /// <summary>Whether a sound heard within <paramref name="maxAge"/> seconds is held, without consuming it.</summary>
        internal bool HasRecent(float maxAge)
        {
            return this._hasNoise && Time.time - this._heardAt <= maxAge;
        }

        /// <summary>One-shot read: returns the held sound if it is recent enough, and clears it either way.</summary>
        internal bool TryTake(float maxAge, out Vector3 position)
        {
            var qualifies = this.HasRecent(maxAge);
            position = qualifies ? this._position : Vector3.zero;
            this.Clear();
            return qualifies;
        }

        internal void Clear()
        {
            this._hasNoise = false;
            // Position and heard time are left as they were; _hasNoise alone gates every read.
            this._loudness = 0f;
        }
    }
}
