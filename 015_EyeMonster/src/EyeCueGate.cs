namespace EyeMonster
{
    /// <summary>
    /// One independent throttle per sound family, so a burst of moves cannot mute a roar and vice
    /// versa. Pure C#, no Unity.
    /// </summary>
    internal sealed class EyeCueGate
    {
        /// <summary>
        /// Indexed by the integer value of EyeSoundFamily, so the six slots assume exactly six
        /// families numbered from 0.
        /// </summary>
        private readonly float[] _minGap = new float[EyeSoundFamilies.Count];
        private readonly float[] _last = new float[EyeSoundFamilies.Count];
        /// <summary>
        /// Lets the very first cue of a family through at any time, including when now is 0.
        /// </summary>
        private readonly bool[] _played = new bool[EyeSoundFamilies.Count];

        public EyeCueGate(float minGapSeconds, float moveMinGapSeconds)
        {
            for (int i = 0; i < _minGap.Length; i++)
            {
                _minGap[i] = minGapSeconds;
            }
            // Move gets its own gap, since steps fire far more often than the voice families.
            _minGap[(int)EyeSoundFamily.Move] = moveMinGapSeconds;
        }

        public bool TryAcquire(EyeSoundFamily family, float now)
        {
            int index = (int)family;
            // A repeat inside the family's gap is refused and the last time is left untouched, so
            // a held burst cannot keep pushing the window forward.
            if (_played[index] && now - _last[index] < _minGap[index])
            {
                return false;
            }
            _played[index] = true;
            _last[index] = now;
            return true;
        }

        /// <summary>
        /// Forgets all history, so every family can play again straight away.
        /// </summary>
        public void Reset()
        {
            System.Array.Clear(_last, 0, _last.Length);
            System.Array.Clear(_played, 0, _played.Length);
        }
    }
}
