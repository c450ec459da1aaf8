using System;

namespace EyeMonster
{
    /// <summary>
    /// A fixed ring of splat slots with a hard drawn-splat budget: a new splat takes the next slot
    /// in turn, overwriting the oldest one once the ring is full, and a splat older than the life
    /// span is no longer drawn. Pure C#, no Unity, so the budget holds regardless of how many
    /// monsters or players are around.
    /// </summary>
    internal sealed class EyeSplatPool
    {
        /// <summary>
        /// Ring slots. _next wraps modulo capacity, so the drawn count never goes above capacity.
        /// </summary>
        private readonly float[] _spawnedAt;
        /// <summary>
        /// An unused slot is never alive, whatever its stored time.
        /// </summary>
        private readonly bool[] _used;
        private int _next;

        public EyeSplatPool(int capacity, float lifetimeSeconds)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }
            // Also rejects NaN, because FadeAlpha divides by the lifetime.
            if (!(lifetimeSeconds > 0f))
            {
                throw new ArgumentOutOfRangeException("lifetimeSeconds");
            }
            _spawnedAt = new float[capacity];
            _used = new bool[capacity];
            LifetimeSeconds = lifetimeSeconds;
        }

        public float LifetimeSeconds { get; }

        /// <summary>
        /// Starts a splat in the next slot, overwriting the oldest one once the ring is full, and
        /// returns that slot.
        /// </summary>
        public int Acquire(float now)
        {
            int slot = _next;
            // When the ring is full this lands on the oldest splat, even if it is still visible.
            _next = (_next + 1) % _spawnedAt.Length;
            _spawnedAt[slot] = now;
            _used[slot] = true;
            return slot;
        }

        public bool IsAlive(int slot, float now)
        {
            // Age is counted from the now given to Acquire. A now earlier than the spawn time
            // counts as alive.
            return _used[slot] && now - _spawnedAt[slot] < LifetimeSeconds;
        }

        public float Alpha(int slot, float now)
        {
            return !IsAlive(slot, now) ? 0f : FadeAlpha(now - _spawnedAt[slot], LifetimeSeconds);
        }

        public int AliveCount(float now)
        {
            int count = 0;
            for (int i = 0; i < _spawnedAt.Length; i++)
            {
                if (IsAlive(i, now))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Fully opaque on spawn, dissolved by the end of the span. A smoothstep keeps the fade out
        /// of visible steps at its ends.
        /// </summary>
        public static float FadeAlpha(float ageSeconds, float lifetimeSeconds)
        {
            // A zero or negative age, or NaN, reads as fully opaque.
            if (!(ageSeconds > 0f))
            {
                return 1f;
            }
            if (ageSeconds >= lifetimeSeconds)
            {
                return 0f;
            }
            float t = ageSeconds / lifetimeSeconds;
            // Smoothstep inverted. For example, t 0.5 gives 1 - 0.25 * 2 = 0.5, and t 0.25 gives
            // about 0.84.
            return 1f - t * t * (3f - 2f * t);
        }
    }
}
