namespace SyroLix
{
    // Passive slow-walk tics and peer presentation: pure helpers so both faces
    // stay testable without the engine.
    internal struct HushdollWalkTics
    {
        private float _walkedSeconds;

        private float _intervalSeconds;

        // The sampled interval belongs to this span; a changed span clamps it.
        private float _boundsMinimum;

        private float _boundsMaximum;

        internal float WalkedSeconds { get => _walkedSeconds; }

        internal float IntervalSeconds { get => _intervalSeconds; }

        internal bool NeedsInterval { get => !(_intervalSeconds > 0f); }

        internal float LastTicWalkedSeconds { get; private set; }

        // Enabled walking accrues and keeps its progress while not eligible;
        // an ineligible or zero-time frame accrues nothing, and disabling
        // resets everything. Crossing the sampled interval tics once and
        // clears the accumulated seconds, so a walker's next tic is a fresh
        // draw, not a backlog.
        internal bool Tick(bool enabled, bool eligible, float deltaTime,
            float nextSample01, float intervalMinimum, float intervalMaximum)
        {
            if (!enabled)
            {
                // Disabling clears the walked time, interval and span, so re-enabling draws a
                // fresh interval.
                Reset();
                return false;
            }
            // A NaN or negative delta fails this check and adds no time.
            if (!eligible || !(deltaTime > 0f))
            {
                return false;
            }

            float minimum = SanitizeMinimum(intervalMinimum);
            float maximum = SanitizeMaximum(intervalMaximum, minimum);
            // An interval is drawn only when none is pending; a kept interval survives ineligible
            // frames.
            if (NeedsInterval)
            {
                _intervalSeconds = Interval(nextSample01, minimum, maximum);
            }
            else if (minimum != _boundsMinimum || maximum != _boundsMaximum)
            {
                // A sampled interval recorded under another span is clamped
                // into the new bounds.
                _intervalSeconds = _intervalSeconds < minimum ? minimum
                    : (_intervalSeconds > maximum ? maximum : _intervalSeconds);
            }

            _boundsMinimum = minimum;
            _boundsMaximum = maximum;

            _walkedSeconds += deltaTime;
            if (_walkedSeconds < _intervalSeconds)
            {
                return false;
            }

            LastTicWalkedSeconds = _walkedSeconds;
            _walkedSeconds = 0f;
            // A zero interval makes the next eligible frame draw a new one.
            _intervalSeconds = 0f;
            return true;
        }

        internal void Reset()
        {
            this = default;
        }

        internal static float Interval(float sample01, float intervalMinimum,
            float intervalMaximum)
        {
            float minimum = SanitizeMinimum(intervalMinimum);
            float maximum = SanitizeMaximum(intervalMaximum, minimum);
            // NaN or zero sample gives the minimum; with span 4 to 8, a sample of 0.25 gives 5.
            return !(sample01 > 0f)
                ? minimum
                : (sample01 >= 1f ? maximum : minimum + (maximum - minimum) * sample01);
        }

        internal static float SanitizeMinimum(float intervalMinimum)
        {
            return SanitizeMinimum(intervalMinimum, 4f);
        }

        internal static float SanitizeMinimum(float intervalMinimum, float fallback)
        {
            if (float.IsNaN(intervalMinimum) || float.IsInfinity(intervalMinimum))
            {
                intervalMinimum = fallback;
            }
            // Intervals below one second are raised to one, so tics can never fire every frame.
            if (intervalMinimum < 1f)
            {
                return 1f;
            }
            return intervalMinimum;
        }

        internal static float SanitizeMaximum(float intervalMaximum, float sanitisedMinimum)
        {
            return SanitizeMaximum(intervalMaximum, sanitisedMinimum, 8f);
        }

        internal static float SanitizeMaximum(float intervalMaximum, float sanitisedMinimum, float fallback)
        {
            if (float.IsNaN(intervalMaximum) || float.IsInfinity(intervalMaximum))
            {
                intervalMaximum = fallback;
            }
            // A maximum below the minimum collapses the span to the minimum.
            if (intervalMaximum < sanitisedMinimum)
            {
                return sanitisedMinimum;
            }
            return intervalMaximum;
        }

        // Whether the watched time has reached a positive stare threshold.
        internal static bool StareBoosted(float watchedSeconds, float stareSeconds)
        {
            // A zero or negative threshold never boosts.
            return stareSeconds > 0f && watchedSeconds >= stareSeconds;
        }

        // Server-side eligibility for the walk tics: alive, network-live,
        // not low, not stunned, not executing, not clawing, and horizontal
        // speed at or above the 0.2 m/s walk floor.
        internal static bool ServerEligible(bool alive, bool networkLive, bool low,
            bool stunned, bool executing, bool clawing, float horizontalSpeed)
        {
            // The non-short-circuit & evaluates networkLive even when not alive, with the same
            // result as &&.
            return alive & networkLive && !low && !stunned && !executing
                && !clawing && horizontalSpeed >= 0.2f;
        }

        // Whether the peer model should run this victim's presentation:
        // network-live, alive, not stunned, not presenting an execution,
        // not low, and in an upright or turning locomotion family.
        internal static bool PeerPresents(bool networkLive, bool alive, bool stunned,
            bool executionPresenting, bool low, LocomotionFamily family)
        {
            return networkLive && alive
                && !stunned
                && !executionPresenting && !low
                && (family == LocomotionFamily.Upright
                    || family == LocomotionFamily.Turning);
        }
    }
}
