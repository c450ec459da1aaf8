using System;

namespace SyroLix
{
    /// <summary>
    /// One contact reading: the state, the measured angles and speed, and the contact class they give.
    /// </summary>
    internal readonly struct ContactReading
    {
        internal readonly ContactKind Kind;
        internal readonly EncounterState State;
        internal readonly float FacingAwayDegrees;
        internal readonly float SpeedMetresPerSecond;
        internal readonly float LateralDegrees;

        internal ContactReading(
            EncounterState state,
            float facingAwayDegrees,
            float catchBackAngleDegrees,
            float speedMetresPerSecond,
            float lateralDegrees)
        {
            // The kind is computed once at construction, so later readers see the class that
            // matched these exact numbers.
            Kind = HushdollStareDown.ClassifyContact(
                state, facingAwayDegrees, catchBackAngleDegrees, speedMetresPerSecond, lateralDegrees);
            State = state;
            FacingAwayDegrees = facingAwayDegrees;
            SpeedMetresPerSecond = speedMetresPerSecond;
            LateralDegrees = lateralDegrees;
        }

        /// <summary>Invariant culture, so the text reads the same whatever the locale.</summary>
        internal string Describe() => FormattableString.Invariant(
            $"state={State} facing={FacingAwayDegrees:F1} speed={SpeedMetresPerSecond:F2} lateral={LateralDegrees:F1}");
    }

    /// <summary>
    /// The doll's encounter state machine and contact rules, with no Unity types: one victim, one
    /// tick, one state out.
    /// </summary>
    internal static class HushdollStareDown
    {
        internal static EncounterState Next(EncounterState current, in StareDownInputs inputs)
        {
            // A stun overrides every other input and state, including a fresh detection.
            if (inputs.Stunned)
            {
                return EncounterState.Stunned;
            }
            // Darkness cancels being watched, so the doll rushes in the dark even while looked at.
            bool holds = inputs.Watched && !inputs.Dark;
            switch (current)
            {
                case EncounterState.Stunned:
                    // A lost target drops the doll back into roaming.
                    return inputs.TargetKnown ? Pursue(holds) : EncounterState.Roam;
                case EncounterState.Roam:
                    return inputs.Detected ? EncounterState.Notice : EncounterState.Roam;
                case EncounterState.Notice:
                    // The negated comparison keeps a NaN timer in Notice rather than advancing.
                    if (!(inputs.SecondsInState >= 1f))
                    {
                        return EncounterState.Notice;
                    }
                    return inputs.TargetKnown ? Pursue(holds) : EncounterState.Search;
                case EncounterState.Stalk:
                case EncounterState.Rush:
                    if (!inputs.TargetKnown)
                    {
                        return EncounterState.Search;
                    }
                    return holds ? EncounterState.Stalk : EncounterState.Rush;
                case EncounterState.Search:
                    if (inputs.Detected)
                    {
                        return EncounterState.Notice;
                    }
                    // Search gives up after 12 seconds without a detection.
                    return inputs.SecondsInState >= 12f ? EncounterState.Roam : EncounterState.Search;
                default:
                    // Unknown state values are kept as they are rather than reset.
                    return current;
            }
        }

        /// <summary>
        /// Stalk while held in view, Rush otherwise.
        /// </summary>
        private static EncounterState Pursue(bool holdsUpright) =>
            holdsUpright ? EncounterState.Stalk : EncounterState.Rush;

        /// <summary>
        /// Whether the low crawl stance is wanted: in Rush, not clawing, and not held upright.
        /// </summary>
        internal static bool LowStance(EncounterState state, bool clawing, bool peekHoldsUpright)
        {
            return state == EncounterState.Rush && !clawing && !peekHoldsUpright;
        }

        /// <summary>
        /// Which stances own the speed ramp.
        /// </summary>
        internal static bool IsRampStance(EncounterState state) =>
            state == EncounterState.Stalk || state == EncounterState.Rush;

        /// <summary>
        /// The ramp's speed at a given moment. Zero (or any non-positive ramp) means full speed: a
        /// cleared value must never strand a stance on the floor rate.
        /// </summary>
        internal static float RampSpeed(float elapsedSeconds, float minimumSpeed, float maximumSpeed, float rampSeconds)
        {
            if (!IsFinite(elapsedSeconds) || elapsedSeconds < 0f)
            {
                // A negative or non-finite elapsed time holds the floor rate, so a clock running
                // backwards never overshoots.
                return minimumSpeed;
            }
            if (!IsFinite(rampSeconds) || rampSeconds <= 0f)
            {
                return maximumSpeed;
            }
            float progress = elapsedSeconds / rampSeconds;
            // With min 2, max 6 and a 4 second ramp, 1 second in gives 2 + 4 * 0.25 = 3.
            return progress >= 1f ? maximumSpeed : minimumSpeed + ((maximumSpeed - minimumSpeed) * progress);
        }

        /// <summary>
        /// The travel rate for the pose tick, taken from <paramref name="ramps"/>: the walk ramp in
        /// Stalk, the crawl ramp in a low Rush.
        /// </summary>
        internal static float TravelSpeed(
            EncounterState state, bool low, float elapsedInStance, in HushdollSpeedRamps ramps)
        {
            switch (state)
            {
                // Notice and Stunned stand still.
                case EncounterState.Notice:
                case EncounterState.Stunned:
                    return 0f;
                case EncounterState.Stalk:
                    return RampSpeed(
                        elapsedInStance, ramps.WalkSpeedMin, ramps.WalkSpeedMax, ramps.WalkRampSeconds);
                case EncounterState.Rush:
                    if (!low)
                    {
                        // An upright Rush does not ramp; it keeps the walk floor rate.
                        return ramps.WalkSpeedMin;
                    }
                    // The crawl ramp starts 0.4 seconds into the stance.
                    return RampSpeed(
                        elapsedInStance - 0.4f, ramps.CrawlSpeedMin, ramps.CrawlSpeedMax, ramps.CrawlRampSeconds);
                default:
                    // Roam and Search walk at the floor rate.
                    return ramps.WalkSpeedMin;
            }
        }

        /// <summary>The flat angle between the victim's forward and the direction to the doll: 0 means
        /// she faces the doll, 180 means her back is turned. Returns 0 for a degenerate vector.</summary>
        internal static float VictimFacingAwayDegrees(
            float victimForwardX, float victimForwardZ, float toDollX, float toDollZ)
        {
            return FlatAngleDegrees(victimForwardX, victimForwardZ, toDollX, toDollZ);
        }

        /// <summary>The flat angle between the victim's velocity and the direction to the doll, folded
        /// as min(a, 180 - a) so it reads the same whichever way along the line she moves: 0 along it,
        /// 90 across it. Returns 0 while she stands still.</summary>
        internal static float VictimLateralDegrees(
            float velocityX, float velocityZ, float toDollX, float toDollZ)
        {
            float angle = FlatAngleDegrees(velocityX, velocityZ, toDollX, toDollZ);
            // E.g. 150 degrees folds to 30, so running straight away reads the same as running
            // straight in.
            return angle <= 90f ? angle : 180f - angle;
        }

        /// <summary>
        /// Classifies a contact. Only Rush contacts count: a victim moving at 1 m/s or more and more than
        /// 60 degrees sideways is a Claw, one facing away beyond the catch angle is a Catch, and anything
        /// else is Hush.
        /// </summary>
        internal static ContactKind ClassifyContact(
            EncounterState state,
            float victimFacingAwayDegrees,
            float catchBackAngleDegrees,
            float victimHorizontalSpeed,
            float victimLateralDegrees)
        {
            if (state != EncounterState.Rush)
            {
                return ContactKind.Hush;
            }
            // The Claw test wins over Catch, so a fast sideways victim with her back turned is
            // clawed.
            if (victimHorizontalSpeed >= 1f && victimLateralDegrees > 60f)
            {
                return ContactKind.Claw;
            }
            // Strictly greater: a facing angle equal to the catch angle is a Hush.
            return victimFacingAwayDegrees > catchBackAngleDegrees ? ContactKind.Catch : ContactKind.Hush;
        }

        /// <summary>The angle between two vectors in their horizontal plane, 0 to 180 degrees.</summary>
        private static float FlatAngleDegrees(float ax, float az, float bx, float bz)
        {
            if (!IsFinite(ax) || !IsFinite(az) || !IsFinite(bx) || !IsFinite(bz))
            {
                return 0f;
            }
            // Squared lengths are summed in double so large components do not overflow float.
            double lengthA = ((double)ax * ax) + ((double)az * az);
            double lengthB = ((double)bx * bx) + ((double)bz * bz);
            if (lengthA < 1e-8 || lengthB < 1e-8)
            {
                return 0f;
            }
            double cross = ((double)ax * bz) - ((double)az * bx);
            double dot = ((double)ax * bx) + ((double)az * bz);
            // Atan2 of |cross| and dot keeps the result in 0 to 180 and stays accurate near 0 and
            // 180 where acos would lose precision.
            return (float)(Math.Atan2(Math.Abs(cross), dot) * (180d / Math.PI));
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The travel-rate ramp limits for walking and crawling.
    /// </summary>
    internal readonly struct HushdollSpeedRamps
    {
        internal readonly float WalkSpeedMin;
        internal readonly float WalkSpeedMax;
        internal readonly float WalkRampSeconds;
        internal readonly float CrawlSpeedMin;
        internal readonly float CrawlSpeedMax;
        internal readonly float CrawlRampSeconds;

        internal HushdollSpeedRamps(
            float walkSpeedMin,
            float walkSpeedMax,
            float walkRampSeconds,
            float crawlSpeedMin,
            float crawlSpeedMax,
            float crawlRampSeconds)
        {
            WalkSpeedMin = walkSpeedMin;
            WalkSpeedMax = walkSpeedMax;
            WalkRampSeconds = walkRampSeconds;
            CrawlSpeedMin = crawlSpeedMin;
            CrawlSpeedMax = crawlSpeedMax;
            CrawlRampSeconds = crawlRampSeconds;
        }
    }

    /// <summary>
    /// One stance spell's travel-rate clock, restarting whenever the stance changes.
    /// </summary>
    internal struct StanceRampClock
    {
        private bool _running;
        private EncounterState _stance;
        private float _startTime;

        /// <summary>Starts the clock at zero for the given stance.</summary>
        internal void Restart(EncounterState stance, float now)
        {
            _running = true;
            _stance = stance;
            _startTime = now;
        }

        internal void Clear()
        {
            _running = false;
            // Roam here is only a reset value; with _running false it never matches a ramp stance
            // in Elapsed.
            _stance = EncounterState.Roam;
            _startTime = 0f;
        }

        /// <summary>
        /// Keeps the clock for a ramp stance, restarting it when the stance changes, and clears it for
        /// any other stance.
        /// </summary>
        internal void Track(EncounterState state, float now)
        {
            if (!HushdollStareDown.IsRampStance(state))
            {
                Clear();
                return;
            }
            // Re-entering the same stance keeps the running clock, so Stalk to Stalk never
            // restarts the ramp.
            if (!_running || _stance != state)
            {
                Restart(state, now);
            }
        }

        /// <summary>
        /// Never negative or infinite: Unity's time can step backwards around loading.
        /// </summary>
        internal float Elapsed(EncounterState state, float now)
        {
            // Asking for a stance other than the tracked one gives 0, the start of that ramp.
            if (!_running || _stance != state)
            {
                return 0f;
            }
            float elapsed = now - _startTime;
            return elapsed > 0f && !float.IsInfinity(elapsed) ? elapsed : 0f;
        }
    }

    /// <summary>
    /// Watchedness with a grace window, isolated from Unity, so the committed value settles instead of
    /// flickering on every visibility wobble.
    /// </summary>
    internal struct WatchedDebounce
    {
        private bool _watched;
        private bool _failing;
        private float _failingSince;
        private float _lastSeenTime;
        private float _watchedSince;

        internal bool Watched => _watched;
        internal float LastSeenTime => _lastSeenTime;

        /// <summary>
        /// Takes one watchedness sample and reports whether the committed value changed. Grace opens the
        /// first tick the sample reads false and runs the whole window out before the doll stops being
        /// watched; <paramref name="facingGraceSeconds"/> may lengthen it while the watcher still faces
        /// her. A NaN facing grace is ignored.
        /// </summary>
        internal bool Sample(bool rawWatched, bool facing, float now, float graceSeconds, float facingGraceSeconds)
        {
            if (rawWatched)
            {
                _failing = false;
                _lastSeenTime = now;
                if (_watched)
                {
                    return false;
                }
                _watched = true;
                _watchedSince = now;
                return true;
            }
            if (!_watched)
            {
                return false;
            }
            if (!_failing)
            {
                _failing = true;
                _failingSince = now;
            }
            // Facing can only lengthen the window: with a 0.5 grace and a 2 second facing grace, a
            // facing watcher keeps the doll watched for 2 seconds.
            float grace = facing ? Math.Max(graceSeconds, float.IsNaN(facingGraceSeconds) ? 0f : facingGraceSeconds) : graceSeconds;
            // The first false sample always opens the window, so even a zero grace stops being
            // watched on that same tick.
            if (now - _failingSince < grace)
            {
                return false;
            }
            _watched = false;
            _failing = false;
            return true;
        }

        internal void Clear()
        {
            _watched = false;
            _failing = false;
            _failingSince = 0f;
            _lastSeenTime = 0f;
            _watchedSince = 0f;
        }

        /// <summary>How long the doll has been watched, or 0 when she is not. Never negative or infinite,
        /// like <see cref="StanceRampClock.Elapsed"/>.</summary>
        internal float WatchedSeconds(float now)
        {
            if (!_watched)
            {
                return 0f;
            }
            float elapsed = now - _watchedSince;
            return elapsed >= 0f && !float.IsInfinity(elapsed) ? elapsed : 0f;
        }
    }

    /// <summary>
    /// The victim's horizontal velocity, derived from position displacement.
    /// </summary>
    internal struct ContactMotionSample
    {
        private bool _primed;
        private bool _inside;
        private float _x;
        private float _z;
        private float _time;
        private float _velocityX;
        private float _velocityZ;

        internal float VelocityX => _velocityX;
        internal float VelocityZ => _velocityZ;

        internal float Speed =>
            (float)Math.Sqrt(((double)_velocityX * _velocityX) + ((double)_velocityZ * _velocityZ));

        /// <summary>
        /// Differences this sample's position against the last one. A non-finite value, a change of
        /// inside, or an interval over half a second gives zero velocity.
        /// </summary>
        internal void Sample(float x, float z, bool inside, float now)
        {
            bool comparable = !float.IsNaN(x) && !float.IsInfinity(x)
                && !float.IsNaN(z) && !float.IsInfinity(z)
                && !float.IsNaN(now) && !float.IsInfinity(now);
            _velocityX = 0f;
            _velocityZ = 0f;
            // A first sample, or one after Invalidate, only primes the stored position.
            float elapsed = now - _time;
            // The inside test zeroes a teleport between inside and outside; the half-second cap
            // zeroes stale samples after a long gap.
            if (comparable && _primed && inside == _inside && elapsed > 0f && elapsed <= 0.5f)
            {
                _velocityX = (x - _x) / elapsed;
                _velocityZ = (z - _z) / elapsed;
            }
            // A non-finite sample leaves the state unprimed, so the next finite one also reads
            // zero.
            _primed = comparable;
            _inside = inside;
            _x = x;
            _z = z;
            _time = now;
        }

        /// <summary>Drops the stored position and the velocity, so the first sample after a move reads
        /// zero velocity instead of a jump across the map.</summary>
        internal void Invalidate()
        {
            _primed = false;
            _velocityX = 0f;
            _velocityZ = 0f;
        }
    }
}
