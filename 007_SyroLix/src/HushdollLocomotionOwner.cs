/*
 * Runs on the authoritative side only; every entry point of the owner returns early without
 * authority. Step feeds each frame's measured speed into a ring buffer and recomputes
 * SmoothedSpeed as the duration-weighted mean of the newest 0.15 s. TryStartTurn and Publish read
 * that speed after one-byte quantization, so turn choices match what a snapshot carries. Publish
 * builds a snapshot and reports whether it changed. HushdollProgressMonitor separately flags a
 * commanded move that stays near its anchor too long.
 */
using System;

namespace SyroLix
{
    /// <summary>
    /// Server-only state for movement synchronization. This owns the host-measured
    /// speed for Hushdoll replay and turn decisions.
    /// </summary>
    internal sealed class HushdollLocomotionOwner
    {
        private const int SpeedWindowCapacity = 512;
        private const double SpeedWindowCoverageToleranceSeconds = 0.00001;
        // Enough history to cover the 150 ms speed window even at high update
        // rates. Individual samples are weighted by their duration.
        private readonly float[] _windowSpeeds = new float[SpeedWindowCapacity];
        private readonly float[] _windowSeconds = new float[SpeedWindowCapacity];
        private int _windowNewest = -1;
        private int _windowCount;
        private float _secondsSinceLastTurn = float.MaxValue;
        private byte _turnSerial;
        private bool _turnClockwise;

        internal float SmoothedSpeed { get; private set; }
        internal bool Low { get; private set; }

        internal void Step(bool hasAuthority, float actualSpeed, float deltaSeconds,
            bool low)
        {
            // Low is updated even when the step has no usable duration; a zero, negative or NaN
            // delta adds no sample.
            if (!hasAuthority)
                return;
            Low = low;
            if (!(deltaSeconds > 0f))
                return;

            // Negative, NaN and infinite speeds count as 0. Each sample is capped at 0.15 s, so
            // one long frame fills the whole window by itself.
            if (!(actualSpeed > 0f) || float.IsInfinity(actualSpeed))
                actualSpeed = 0f;
            AddWindowSample(actualSpeed, Math.Min(deltaSeconds, 0.15f));
            SmoothedSpeed = WindowMean();
        }

        private void AddWindowSample(float speed, float seconds)
        {
            // When the buffer is full, the count drops by one so the new sample overwrites the
            // oldest slot.
            if (_windowCount == SpeedWindowCapacity)
                _windowCount--;
            _windowNewest = (_windowNewest + 1) % SpeedWindowCapacity;
            _windowSpeeds[_windowNewest] = speed;
            _windowSeconds[_windowNewest] = seconds;
            _windowCount++;
        }

        private float WindowMean()
        {
            const double coverage = 0.15f;
            double total = 0;
            double weighted = 0;
            float minimum = float.MaxValue;
            float maximum = 0;
            int count = 0;
            int index = _windowNewest;
            // Walks backward from the newest sample until 0.15 s is covered, weighting the oldest
            // used sample only by the time still missing. For example, 0.1 s at 2 m/s then 0.1 s
            // at 1 m/s gives (0.2 + 0.05) / 0.15 = 1.67. The tolerance stops a rounding remnant
            // from pulling in another sample.
            while (count < _windowCount
                && total < coverage - SpeedWindowCoverageToleranceSeconds)
            {
                double weight = Math.Min(_windowSeconds[index], coverage - total);
                float speed = _windowSpeeds[index];
                weighted += speed * weight;
                total += weight;
                minimum = Math.Min(minimum, speed);
                maximum = Math.Max(maximum, speed);
                count++;
                index = (index - 1 + SpeedWindowCapacity) % SpeedWindowCapacity;
            }
            // Shrinking the count forgets samples beyond the window for good.
            _windowCount = count;
            if (count == 0)
                return 0f;

            // Floating-point rounding must not push the mean outside the range
            // of the samples it averages.
            float mean = (float)(weighted / total);
            return Math.Max(minimum, Math.Min(maximum, mean));
        }

        internal bool TryStartTurn(bool hasAuthority, float yawErrorDegrees, bool turnAllowed,
            float deltaSeconds)
        {
            if (!hasAuthority)
                return false;
            // The timer advances even when the turn is refused.
            _secondsSinceLastTurn += deltaSeconds;
            // Uses the speed clients will see. 0.07 m/s publishes as 0.05 and may turn, while 0.08
            // rounds to 2 steps, reads back as 0.1 and may not.
            float published = HushdollLocomotion.DequantizeSpeed(
                HushdollLocomotion.QuantizeSpeed(SmoothedSpeed));
            if (!turnAllowed || Low || !(published < 0.1f)
                || float.IsNaN(yawErrorDegrees)
                || !(Math.Abs(yawErrorDegrees) > 90f)
                || !(_secondsSinceLastTurn >= 1.2f))
                return false;
            // The byte serial wraps after 255, and replay compares serials only for inequality. A
            // positive yaw error marks a clockwise turn.
            _turnSerial++;
            _turnClockwise = yawErrorDegrees > 0f;
            _secondsSinceLastTurn = 0f;
            return true;
        }

        internal bool Publish(bool hasAuthority, bool low, bool dark, ref LocomotionSnapshot snapshot)
        {
            if (!hasAuthority)
                return false;
            var next = new LocomotionSnapshot
            {
                SpeedSteps = HushdollLocomotion.QuantizeSpeed(SmoothedSpeed),
                Low = low,
                TurnSerial = _turnSerial,
                TurnClockwise = _turnClockwise,
                Dark = dark,
            };
            // Only a changed snapshot is written back and reported true, so callers can send only
            // on change.
            if (next.Equals(snapshot))
                return false;
            snapshot = next;
            return true;
        }

        internal void Reset(bool hasAuthority)
        {
            if (!hasAuthority)
                return;
            // Turn serial, turn direction and the turn timer are kept across a reset.
            _windowNewest = -1;
            _windowCount = 0;
            SmoothedSpeed = 0f;
            Low = false;
        }
    }

    /// <summary>
    /// Flags a commanded move that stays within NoProgressMetres of an anchor point for a given
    /// time.
    /// </summary>
    internal struct HushdollProgressMonitor
    {
        internal const float NoProgressMetres = 0.30f;
        private bool _anchored;
        private double _anchorTime;
        private float _anchorX;
        private float _anchorZ;
        internal float StalledMetres { get; private set; }
        internal double StalledSeconds { get; private set; }
        internal void Reset()
        {
            _anchored = false;
            StalledMetres = 0f;
            StalledSeconds = 0.0;
        }

        internal bool Tick(double time, float x, float z, bool commandedMoving, float noProgressSeconds)
        {
            if (!commandedMoving)
            {
                // Stopping clears the anchor, so the next moving tick re-anchors instead of
                // measuring from an old point.
                Reset();
                return false;
            }
            float dx = x - _anchorX, dz = z - _anchorZ;
            float distanceSquared = dx * dx + dz * dz;
            double elapsed = time - _anchorTime;
            // A stall needs an anchor, less than 0.3 m of travel from it and at least
            // noProgressSeconds elapsed. The anchor moves when first set, after 0.3 m or more of
            // travel, or after a stall, so each later stall needs a new full period.
            bool stall = _anchored && distanceSquared < NoProgressMetres * NoProgressMetres
                && elapsed >= noProgressSeconds;
            if (!_anchored || distanceSquared >= NoProgressMetres * NoProgressMetres || stall)
            {
                if (stall)
                {
                    // The stalled distance and time stay readable until the next stall or Reset.
                    StalledMetres = (float)Math.Sqrt(distanceSquared);
                    StalledSeconds = elapsed;
                }
                _anchored = true;
                _anchorTime = time;
                _anchorX = x;
                _anchorZ = z;
            }
            return stall;
        }
    }
}
