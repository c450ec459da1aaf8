using System;

namespace BrataVex
{
    // The span a tick's rise is counted over: the time since the previous advance, capped
    // at half a second, and nothing for the first advance after a reset.
    internal struct Type05SightClock
    {
        private const double Stalled = 0.5;

        private double _last;
        // Whether the clock has advanced since it was reset.
        private bool _started;

        public float Advance(double now)
        {
            // The delta is clamped below at 0, so a clock that goes backwards gives no rise
            // instead of a negative one.
            var delta = _started ? (float)Math.Clamp(now - _last, 0, Stalled) : 0f;
            _last = now;
            _started = true;
            return delta;
        }
    }
}
