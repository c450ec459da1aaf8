using System;

namespace BrataVex
{
    // One accumulating score per player slot: it rises by the sight rate, up to 1 when
    // central and 0.6 otherwise, and once no rate has been read for more than 0.65 seconds
    // it falls back at 0.8 a second.
    internal struct Type05SightGauge
    {
        public float Value;
        public double LastRateAt;

        // Whether the last step had a rise.
        public bool Rated;

        public void Step(float rate, bool central, float dt, double now, float multiplier)
        {
            // Rated marks the tick as rising even when the gauge is already at its cap.
            Rated = rate > 0;
            if (Rated)
            {
                // A non-central gauge is capped at 0.6, so only a central view can fill the gauge
                // all the way to 1. For example, at 0.5 with rate 2, multiplier 1 and dt 0.1, the
                // value becomes 0.7 if central and 0.6 otherwise.
                Value = Math.Min(central ? 1 : 0.6f, Value + rate * multiplier * dt);
                LastRateAt = now;
            }
            else if (now - LastRateAt > 0.65)
            {
                Value = Math.Max(0, Value - 0.8f * dt);
            }
        }
    }
}
