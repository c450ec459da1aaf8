/*
 * Tracks one walk-turn at a time through a phase machine and turns animator samples into yaw
 * outputs. Begin starts a turn under a new serial. Step is called every frame with a
 * ModerTurnSample and the root yaw, and the properties are read after it. Under authority the
 * clip's reached swing goes to the root once, through RootYawDelta. Otherwise a replication offset
 * keeps the model lined up with a lagging root. Once an offset is released, it decays over
 * ModerTurnLogic.DecaySeconds before the presenter returns to Inactive.
 */
using System;

namespace DalteBex.AI
{
    /// <summary>
    /// What a frame of the turn clip looks like to the presenter.
    /// </summary>
    /// <remarks>
    /// <see cref="TurnTime"/> is the turn state's own normalized time. <see cref="NextIsTurnState"/>
    /// tells whether a transition is arriving at the turn state, and <see cref="TransitionTime"/>
    /// is the transition's normalized progress.
    /// </remarks>
    internal readonly struct ModerTurnSample
    {
        public ModerTurnSample(
            bool inTurnState,
            bool nextIsTurnState,
            bool inTransition,
            float turnTime,
            float transitionTime)
        {
            InTurnState = inTurnState;
            NextIsTurnState = nextIsTurnState;
            InTransition = inTransition;
            TurnTime = turnTime;
            TransitionTime = transitionTime;
        }

        public readonly bool InTurnState;
        public readonly bool NextIsTurnState;
        public readonly bool InTransition;
        public readonly float TurnTime;
        public readonly float TransitionTime;
    }

    /// <summary>
    /// Plays the walk-turn clip's swing and the yaw offset that presents it.
    /// </summary>
    internal sealed class ModerTurnPresenter
    {
        /// <summary>
        /// Entering waits for the animator to reach the turn state. Playing tracks the clip time.
        /// Exiting counter-rotates while the state blends out after hand-off. Settling waits for
        /// the released offset to decay before Inactive.
        /// </summary>
        private enum Phase
        {
            Inactive,
            Entering,
            Playing,
            Exiting,
            Settling
        }

        private Phase _phase;
        private sbyte _direction;
        private bool _is180;
        private byte _serial;
        private bool _hasSerial;
        private bool _cancelled;
        private float _cancelTime;
        private float _beginTime;
        private float _startYaw;
        /// <summary>
        /// Clip seconds at the last sample that showed the turn state, and when that sample came;
        /// together they let the swing be extrapolated if the animator leaves the state without a
        /// hand-off.
        /// </summary>
        private float _sourceSeconds;
        private float _sourceTime;
        private bool _handedOff;
        private float _handOffYaw;
        private float _handOffTime;
        // Yaw offset presented while replicating a remote turn.
        private float _replication;
        private bool _released;
        private float _releaseOffset;
        private float _releaseTime;

        public float ModelYawOffset { get; private set; }

        /// <summary>
        /// Degrees the authority turns its root by this frame, set when the clip hands off.
        /// </summary>
        public float RootYawDelta { get; private set; }

        public bool ResetTriggers { get; private set; }

        public bool Aborted { get; private set; }

        /// <summary>
        /// Starts at negative infinity, so the time since the last turn ended is infinite until a
        /// turn has ended.
        /// </summary>
        public float LastTurnEndTime { get; private set; } = float.NegativeInfinity;

        public sbyte Direction { get { return _direction; } }

        public byte Serial { get { return _serial; } }

        public bool Active { get { return _phase != Phase.Inactive; } }

        /// <summary>
        /// Whether this object owns the body's yaw while its animator plays the turn.
        /// </summary>
        public bool OwnsRootYaw
        {
            // True only until hand-off, abort or a taken root moves the phase on; Cancel depends
            // on this.
            get { return _phase == Phase.Entering || _phase == Phase.Playing; }
        }

        /// <summary>Whether random shuffle transitions defer to this turn.</summary>
        public bool SuppressShuffle
        {
            get { return _phase != Phase.Inactive; }
        }

        /// <summary>Whether the turn playing is the 180° clip.</summary>
        public bool Is180 { get { return _is180; } }

        public bool Begin(sbyte direction, byte serial, float rootYaw, float now, bool is180)
        {
            if (!Begin(direction, serial, rootYaw, now))
                return false;

            _is180 = is180;
            return true;
        }

        public bool Begin(sbyte direction, byte serial, float rootYaw, float now)
        {
            // Only +1 and -1 are directions, and the serial of the last accepted Begin is refused,
            // so a serial seen again does not restart the turn.
            if ((direction != ModerTurnLogic.TurnRDirection && direction != -ModerTurnLogic.TurnRDirection)
                || (_hasSerial && serial == _serial))
                return false;

            // Adding the current replication offset starts the new turn from the yaw being
            // presented, not from the raw root.
            _startYaw = rootYaw + _replication;
            _direction = direction;
            _is180 = false;
            _serial = serial;
            _hasSerial = true;
            _cancelled = false;
            _beginTime = now;
            _sourceSeconds = 0f;
            _sourceTime = now;
            _handedOff = false;
            _released = false;
            _phase = Phase.Entering;
            return true;
        }

        public bool Cancel(byte serial, float now)
        {
            // Only a turn that still owns the root and has the same serial can be cancelled, and
            // only once, so the first cancel time is kept.
            if (!OwnsRootYaw || serial != _serial || _cancelled)
                return false;

            _cancelled = true;
            _cancelTime = now;
            return true;
        }

        /// <summary>
        /// Advances the turn by one frame. Under authority the reached swing is handed to the
        /// root at hand-off; otherwise only the presented yaw offset is updated.
        /// </summary>
        public void Step(
            in ModerTurnSample sample, float rootYaw, float now, bool authority, bool rootTaken)
        {
            // These three are one-frame pulses: every Step clears them, and only the frame that
            // causes them sets them again.
            RootYawDelta = 0f;
            ResetTriggers = false;
            Aborted = false;

            if (_phase == Phase.Inactive)
                return;

            // When something else takes the root, a turn that still owns it ends at once. The
            // authority releases with no offset; others release the gap between the root and the
            // presented yaw, so that gap fades out.
            if (rootTaken)
            {
                if (OwnsRootYaw)
                {
                    End(now);
                    _phase = Phase.Settling;
                }

                float taken = authority
                    ? 0f
                    : ModerTurnLogic.DeltaAngle(rootYaw, PresentedYaw);
                Release(taken, now);
            }

            // The phase checks run in order within one Step, so a turn can go from Entering to
            // Playing, and even hand off, in the same frame.
            if (_phase == Phase.Entering)
            {
                if (sample.InTurnState || sample.NextIsTurnState)
                {
                    _phase = Phase.Playing;
                }
                else if (now - _beginTime >= ModerTurnLogic.EntryTimeoutSeconds)
                {
                    // Reached only when, for EntryTimeoutSeconds, the animator has shown neither
                    // the turn state nor a transition into it. For example, a turn begun at 5.0
                    // with no sign of the state by 5.35 is aborted.
                    End(now);
                    float taken = authority
                        ? 0f
                        : ModerTurnLogic.DeltaAngle(rootYaw, PresentedYaw);
                    Release(taken, now);
                    Aborted = true;
                    _phase = Phase.Settling;
                }
            }

            if (_phase == Phase.Playing)
            {
                bool inTurn = sample.InTurnState || sample.NextIsTurnState;
                if (inTurn)
                {
                    _sourceSeconds = sample.TurnTime * (_is180 ? ModerTurnLogic.Turn180ClipSeconds : ModerTurnLogic.ClipSeconds);
                    _sourceTime = now;
                }

                // Hand-off is a frame where the turn state is transitioning out to another state.
                // Leaving the turn state any other way counts as an interrupted turn.
                bool handOff = sample.InTurnState && sample.InTransition && !sample.NextIsTurnState;
                if (handOff || !inTurn)
                {
                    // On hand-off the last sampled seconds are used as they are. Otherwise the
                    // swing is extrapolated from the last sample up to now, or up to the cancel
                    // time if the turn was cancelled. Example: 0.3 seconds sampled at 10.0 with
                    // the state lost at 10.2 gives 0.5, or 0.4 if cancelled at 10.1.
                    float reached = handOff ? _sourceSeconds : _sourceSeconds + (_cancelled ? Math.Max(_cancelTime, _sourceTime) : now) - _sourceTime;
                    _handOffYaw = ModerTurnLogic.ReachedYaw(reached, _is180);
                    _handOffTime = now;
                    _handedOff = true;
                    End(now);
                    // The root turns by the signed swing in a single frame; a left turn that
                    // reached 90 degrees gives -90.
                    if (authority)
                        RootYawDelta = _direction * _handOffYaw;
                    _phase = handOff ? Phase.Exiting : Phase.Settling;
                }
            }

            // While Exiting, the reached swing at the current clip time is held opposite to the
            // turn direction and scaled by what remains of the transition. Example: a right turn
            // with 90 degrees reached and a transition time of 0.25 holds -67.5.
            float hold = 0f;
            if (_phase == Phase.Exiting)
            {
                // Holds only while the transition still carries the pose away from the state.
                if (sample.InTurnState && sample.InTransition && !sample.NextIsTurnState)
                    hold = -_direction * ModerTurnLogic.ReachedYaw(sample.TurnTime * (_is180 ? ModerTurnLogic.Turn180ClipSeconds : ModerTurnLogic.ClipSeconds), _is180)
                        * (1f - Math.Max(0f, Math.Min(1f, sample.TransitionTime)));
                else
                    _phase = Phase.Settling;
            }

            _replication = Replication(rootYaw + RootYawDelta, now, authority);
            ModelYawOffset = hold + _replication;

            // Inactive comes only after an offset has been released and has fully decayed; with
            // DecaySeconds 0.15, a release at 3.0 ends at 3.15.
            if (_phase == Phase.Settling && _released && now - _releaseTime >= ModerTurnLogic.DecaySeconds)
            {
                _phase = Phase.Inactive;
                _replication = 0f;
                ModelYawOffset = 0f;
            }
        }

        /// <summary>
        /// Returns the presenter to its initial state, with no turn in progress.
        /// </summary>
        public void Reset()
        {
            // The serial is kept, so after a reset Begin still refuses the last serial.
            _phase = Phase.Inactive;
            _replication = 0f;
            ModelYawOffset = 0f;
            RootYawDelta = 0f;
            ResetTriggers = false;
            Aborted = false;
        }

        private float PresentedYaw
        {
            // The yaw the turn is shown to point at: the start yaw until hand-off, then the start
            // yaw plus the signed reached swing.
            get { return _handedOff ? _startYaw + _direction * _handOffYaw : _startYaw; }
        }

        /// <summary>
        /// The visual yaw offset while replicating a remote turn.
        /// </summary>
        private float Replication(float rootYaw, float now, bool authority)
        {
            // The authority releases at once with a zero offset, so it never presents a lag.
            // Elsewhere, the lag from the root to the presented yaw is returned before hand-off.
            // After hand-off it is still returned while the root trails by more than
            // ReachToleranceDeg in the turn direction, within CooldownSeconds. After that the lag
            // is released to decay.
            if (!_released)
            {
                if (authority)
                {
                    Release(0f, now);
                }
                else
                {
                    float lag = ModerTurnLogic.DeltaAngle(rootYaw, PresentedYaw);
                    if (!_handedOff
                        || (Math.Abs(lag) > ModerTurnLogic.ReachToleranceDeg
                            && _direction * lag > 0f
                            && now - _handOffTime < ModerTurnLogic.CooldownSeconds))
                    {
                        return lag;
                    }

                    Release(lag, now);
                }
            }

            // The fade is linear: an offset of 10 released at 2.0 gives 5 at 2.075 and 0 from 2.15
            // onward.
            return _releaseOffset * Math.Max(0f, 1f - (now - _releaseTime) / ModerTurnLogic.DecaySeconds);
        }

        private void End(float now)
        {
            // Records when the turn ended and raises ResetTriggers for this frame only.
            LastTurnEndTime = now;
            ResetTriggers = true;
        }

        private void Release(float offset, float now)
        {
            // Only the first release counts; later calls keep its offset and time.
            if (_released)
                return;

            _released = true;
            _releaseOffset = offset;
            _releaseTime = now;
        }
    }
}
