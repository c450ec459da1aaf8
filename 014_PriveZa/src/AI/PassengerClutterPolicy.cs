using System;
namespace PriveZa.AI
{
    /// <summary>
    /// The Passenger's hidden clutter: the arming interval per phase and the
    /// candidate ring around a witness.
    /// </summary>
    internal static class PassengerClutterPolicy
    {
        internal const float MinMeters = 3f;
        internal const float MaxMeters = 10f;
        internal const int CandidateCount = 8;
        internal const float RetrySeconds = 2f;

        /// <summary>
        /// Each row is a phase's interval range in seconds. The NaN row belongs to the phase that
        /// allows no ambient haunts, and rows are indexed by the phase's byte value.
        /// </summary>
        private static readonly float[,] IntervalTable = new float[,]
        {
            { float.NaN, float.NaN },
            { 24f, 50f },
            { 20f, 40f },
            { 16f, 32f },
            { 16f, 32f },
        };

        /// <summary>The next interval for the armed phase; NaN while the
        /// phase forbids ambient haunts.</summary>
        internal static float IntervalSeconds(HauntPhase phase, float roll01)
        {
            if (!HauntEscalationPolicy.PhaseAllowsAmbient(phase))
            {
                return float.NaN;
            }
            float low = IntervalTable[(byte)phase, 0];
            float high = IntervalTable[(byte)phase, 1];
            // Linear blend from low to high. For example, in the 20..40 row a roll of 0.25 gives
            // 25 seconds.
            return low + (high - low) * HauntDirectorPolicy.ClampRoll01(roll01);
        }

        /// <summary>The candidate offset from the witness: a uniform compass
        /// bearing and a radius in the 3..10 metres annulus, both taken from
        /// the given rolls.</summary>
        internal static void CandidateOffset(float bearingRoll01, float radiusRoll01, out float x, out float z)
        {
            // A bearing of zero points along +z, so x uses the sine and z uses the cosine. For
            // example, roll 0.25 with radius roll 0 gives x=3, z=0.
            double bearing = 2.0 * Math.PI * HauntDirectorPolicy.ClampRoll01(bearingRoll01);
            double radius = MinMeters + (double)(MaxMeters - MinMeters)
                * HauntDirectorPolicy.ClampRoll01(radiusRoll01);
            x = (float)(radius * Math.Sin(bearing));
            z = (float)(radius * Math.Cos(bearing));
        }

        /// <summary>The same annulus, applied to a horizontal separation.</summary>
        internal static bool InBand(float horizontalMeters)
        {
            return horizontalMeters >= MinMeters && horizontalMeters <= MaxMeters;
        }
    }

    /// <summary>
    /// Two ambient sounds in a row maximum: once the run is full, the next
    /// ambient throw carries no sound.
    /// </summary>
    internal struct PassengerSoundStreak
    {
        /// <summary>
        /// Counts sound-only throws in a row. The count saturates at the cap and never goes past
        /// it.
        /// </summary>
        internal const int MaxSoundOnlyInARow = 2;

        private int _run;

        internal bool SoundAllowed
        {
            get { return _run < MaxSoundOnlyInARow; }
        }

        internal void NoteSound()
        {
            if (_run < MaxSoundOnlyInARow)
            {
                _run++;
            }
        }

        internal void NoteNonSound()
        {
            _run = 0;
        }

        internal void NoteSkipped()
        {
            _run = 0;
        }

        internal void Clear()
        {
            _run = 0;
        }

        /// <summary>Once the limit is reached the mask drops the clutter bit.</summary>
        internal uint AmbientMask(uint available)
        {
            if (!SoundAllowed)
            {
                // Removes only the clutter bit from the available mask. The other ambient kinds
                // stay available.
                return available & ~HauntDirectorPolicy.MaskOf(AmbientHaunt.Clutter);
            }
            return available;
        }
    }

    /// <summary>
    /// The clutter clock: armed on a phase that allows ambient haunts, ticked
    /// down only while hidden.
    /// </summary>
    internal struct ClutterClock
    {
        private bool _armed;
        private float _remaining;

        internal bool Armed
        {
            get { return _armed; }
        }

        internal float RemainingSeconds
        {
            get { return _armed ? _remaining : float.NaN; }
        }

        /// <summary>One tick: arms on the first allowed tick, then counts
        /// down. True exactly when the clock reaches zero.</summary>
        internal bool Tick(bool hidden, HauntPhase phase, float deltaSeconds, float armRoll01)
        {
            // While the ghost is visible or the phase forbids ambient haunts, the clock freezes
            // and keeps its remaining time.
            if (!hidden || !HauntEscalationPolicy.PhaseAllowsAmbient(phase))
            {
                return false;
            }
            if (!_armed)
            {
                // The first allowed tick only arms the clock. Counting starts on the next tick.
                Rearm(phase, armRoll01);
                return false;
            }
            // Zero, negative, NaN and infinite deltas never move the clock.
            if (deltaSeconds > 0f && !float.IsInfinity(deltaSeconds))
            {
                _remaining -= deltaSeconds;
            }
            // Keeps returning true every tick until the caller calls Rearm or Retry.
            return _remaining <= 0f;
        }

        /// <summary>Arm a fresh interval for the phase from the given roll.</summary>
        internal void Rearm(HauntPhase phase, float roll01)
        {
            float interval = PassengerClutterPolicy.IntervalSeconds(phase, roll01);
            // A phase that forbids ambient haunts leaves the clock disarmed.
            _armed = !float.IsNaN(interval);
            _remaining = _armed ? interval : 0f;
        }

        /// <summary>A short retry after a failed or denied throw.</summary>
        internal void Retry()
        {
            _armed = true;
            _remaining = PassengerClutterPolicy.RetrySeconds;
        }

        internal void Reset()
        {
            _armed = false;
            _remaining = 0f;
        }
    }
}
