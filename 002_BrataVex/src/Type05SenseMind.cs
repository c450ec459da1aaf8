using System;

namespace BrataVex
{
    // The robot's watching state for one round: a gauge per slot, the reading cadence,
    // the clue it investigates and the verify it holds.
    internal sealed class Type05SenseMind
    {
        /// <summary>
        /// Not used by the code shown; a glimpse clue is snapped by Type05Sight.GlimpseClue.
        /// </summary>
        public const float GlimpseSnapUnits = 80f;
        public const float ClueLookUnits = 40f;
        public const double DefaultCadenceSeconds = 0.1;

        // Out of range of every tick, so a slot's first read is never taken as
        // following the previous tick.
        private const long NoTick = long.MinValue;

        /// <summary>
        /// Alive means a controlled holder; Dead is an uncontrolled holder that is dead; otherwise
        /// the slot counts as Empty.
        /// </summary>
        private enum SlotHolder : byte
        {
            Empty,
            Alive,
            Dead,
        }

        private readonly Type05SightGauge[] _gauges;
        // EndTick's pick scratch: the same gauges, with a guarded slot's rise cleared.
        private readonly Type05SightGauge[] _pickGauges;
        // Reused every tick, so a tick allocates nothing.
        private readonly Type05SightSample[] _samples;
        private readonly bool[] _read;
        private readonly Type05Point[] _feet;
        private readonly float[] _feetDistance;
        private readonly float[] _rates;
        private readonly bool[] _central;
        // Set when a sight outcome is reported for the slot, and kept until its gauge
        // falls below 0.35 or the chase ends; a guarded gauge is never picked as rising.
        private readonly bool[] _guarded;
        // The previous tick's feet, the time of that reading and the tick it was made on,
        // for the planar speed.
        private readonly Type05Point[] _lastFeet;
        private readonly double[] _lastFeetTime;
        private readonly long[] _lastFeetTick;
        private readonly SlotHolder[] _holders;
        private readonly ulong[] _clientIds;
        // Whether the slot has been tracked since the last Clear, so its first report is
        // not taken as a change.
        private readonly bool[] _known;
        private readonly Type05IdentifiedSet _identified;
        /// <summary>
        /// Reset to default by ResetSight, so the first tick after a reset rises by nothing.
        /// </summary>
        private Type05SightClock _clock;
        private Type05GlimpseGate _gate;
        private Type05InvestigateState _investigation;
        /// <summary>
        /// Zero after a reset, so the next BeginTick at any non-negative time opens a tick.
        /// </summary>
        private double _nextTick;
        /// <summary>
        /// Counts opened ticks; TrySpeed compares against it to tell whether a stored reading is
        /// from the tick just before.
        /// </summary>
        private long _tick;
        private double _now;
        private float _dt;
        public bool Searching { get; set; }

        // The distance factors the pick is weighed with.
        public float[]? DistanceFactors { get; set; }

        // Whether the robot hunted recently; a gauge that fires then is treated like an
        // identified slot's.
        public bool RecentHunt { get; set; }

        public double CadenceSeconds { get; set; } = DefaultCadenceSeconds;
        public int ChasedSlot { get; set; } = -1;

        // The owner's fill multiplier and the sight threshold it is divided by when a
        // gauge rises.
        public float FillMultiplier { get; set; } = 1f;
        public float SightThreshold { get; set; } = 1f;
        public Type05SensesSettings Settings { get; set; } = Type05SensesSettings.Default;

        public Type05SenseMind(int slots)
        {
            _gauges = new Type05SightGauge[slots];
            _pickGauges = new Type05SightGauge[slots];
            _samples = new Type05SightSample[slots];
            _read = new bool[slots];
            _feet = new Type05Point[slots];
            _feetDistance = new float[slots];
            _rates = new float[slots];
            _central = new bool[slots];
            _guarded = new bool[slots];
            _lastFeet = new Type05Point[slots];
            _lastFeetTime = new double[slots];
            _lastFeetTick = new long[slots];
            _holders = new SlotHolder[slots];
            _clientIds = new ulong[slots];
            _known = new bool[slots];
            _identified = new Type05IdentifiedSet(slots);
            Clear();
        }

        public int Slots => _gauges.Length;
        public float StepSeconds => _dt;
        public bool Investigating => _investigation.Active;
        public Type05Point Clue => _investigation.Clue;
        public double StopUntil => _investigation.StopUntil;
        public Type05Point TurnTarget => _investigation.TurnTarget;

        /// The slot whose glimpse or noise set the current clue, -1 when none.
        public int ClueSlot { get; private set; }

        // The slot being verified, -1 when none.
        public bool Verifying => VerifySlot != -1;
        public int VerifySlot { get; private set; }
        // The client holding the verified slot when verify began; a slot that empties or
        // changes client marks the target lost.
        public ulong VerifyClientId { get; private set; }
        private bool _verifyTargetLost;
        public bool HoldsVerifyTarget => Verifying && !_verifyTargetLost;
        public double VerifyStartTime { get; private set; }
        // Where the target was when verify began, and where it was last seen since.
        public Type05Point VerifyFeet { get; private set; }

        // Whether a fresh no-clue glimpse may connect. False while a chase or a verify holds.
        public bool RobotMayGlimpse => !Verifying && ChasedSlot == -1;

        public Type05SightGauge Gauge(int slot) => _gauges[slot];
        public Type05SightSample Sample(int slot) => _samples[slot];
        public ulong ClientId(int slot) => _clientIds[slot];
        public bool Read(int slot) => _read[slot];
        public float Rate(int slot) => _rates[slot];
        public bool Central(int slot) => _central[slot];
        public bool Guarded(int slot) => (uint)slot < (uint)_guarded.Length && _guarded[slot];
        public bool IsIdentified(int slot) => _identified.IsIdentified(slot);
        public Type05Point Feet(int slot) => _feet[slot];
        public float FeetDistance(int slot) => _feetDistance[slot];

        /// Opens a tick once the cadence has passed, with every slot unread.
        public bool BeginTick(double now)
        {
            // Calls before the cadence has passed leave every slot's read state as it was.
            if (now < _nextTick)
                return false;

            // Scheduled from now rather than from the previous deadline, so a late call does not
            // make ticks bunch up to catch up.
            _nextTick = now + CadenceSeconds;
            // The clock caps the step at 0.5 seconds, so a long stall cannot fill a gauge in one
            // tick.
            _dt = _clock.Advance(now);
            _now = now;
            _tick++;
            // Only slots that Observe accepts this tick are rated; the rest go unread and may
            // decay.
            Array.Clear(_read, 0, _read.Length);
            return true;
        }

        /// Records a slot's holder and reports how it changed; a change forgets the slot,
        /// and marks a verify target lost when its slot empties or changes client.
        public Type05SlotChange TrackPlayer(int slot, bool controlled, bool dead, ulong clientId)
        {
            // Controlled wins over dead, so a controlled holder is Alive whatever the dead flag
            // says.
            var now = controlled ? SlotHolder.Alive : dead ? SlotHolder.Dead : SlotHolder.Empty;
            var change = Type05SlotChange.None;
            // On a slot's first report after Clear there is nothing to compare against, so the
            // change stays None.
            if (_known[slot])
            {
                var before = _holders[slot];
                if (now == SlotHolder.Empty)
                    change = before == SlotHolder.Empty ? Type05SlotChange.None : Type05SlotChange.Left;
                else if (before == SlotHolder.Empty)
                    change = Type05SlotChange.Arrived;
                else if (clientId != _clientIds[slot])
                    change = Type05SlotChange.Replaced;
                else if (now != before)
                    change = now == SlotHolder.Dead
                        ? Type05SlotChange.Died
                        : Type05SlotChange.Respawned;
            }

            _known[slot] = true;
            _holders[slot] = now;
            _clientIds[slot] = clientId;

            if (change != Type05SlotChange.None)
            {
                // Only an empty slot or a different client loses the target; a death or respawn by
                // the same client keeps the verify holding it.
                if (Verifying && slot == VerifySlot &&
                    (now == SlotHolder.Empty || clientId != VerifyClientId))
                    _verifyTargetLost = true;

                // Forgetting also clears any guard and identity, so a returning or new holder
                // starts with an empty gauge.
                Forget(slot);
            }

            return change;
        }

        /// The planar speed of the feet against the previous tick's, only when that reading
        /// was made on the tick just before.
        public bool TrySpeed(int slot, Type05Point feet, out float speed)
        {
            // Read before the stored reading is overwritten, so this compares against the previous
            // tick's reading and not the current one.
            var hadLast = _lastFeetTick[slot] == _tick - 1;
            var last = _lastFeet[slot];
            var lastTime = _lastFeetTime[slot];

            if (Type05SightObservation.Finite(feet))
            {
                _lastFeet[slot] = feet;
                _lastFeetTime[slot] = _now;
                _lastFeetTick[slot] = _tick;
            }
            else
            {
                // A non-finite reading breaks the chain, so the next finite reading reports no
                // speed instead of one measured across the gap.
                _lastFeetTick[slot] = NoTick;
            }

            speed = 0f;
            return hadLast &&
                   Type05SightObservation.TryPlanarSpeed(last, lastTime, feet, _now, out speed);
        }

        public bool Observe(
            int slot,
            in Type05SightSample sample,
            Type05Point feet,
            float feetDistance)
        {
            // A rejected reading leaves the slot unread, so its gauge takes no rise this tick.
            if (!Type05SightObservation.Finite(feet) || !float.IsFinite(feetDistance))
                return false;

            _samples[slot] = sample;
            _feet[slot] = feet;
            _feetDistance[slot] = feetDistance;
            _read[slot] = true;
            return true;
        }

        /// Settles the tick: the gauges rise and decay, and at most one cue comes out.
        /// While a verify holds no cue is given.
        public Type05SenseCue EndTick(out int slot, out bool identify)
        {
            slot = -1;
            identify = false;

            for (var i = 0; i < _gauges.Length; i++)
            {
                var rate = 0f;
                var central = false;
                var multiplier = 1f;
                if (_read[i])
                {
                    rate = Type05Sight.Rate(_samples[i], Settings, out central);
                    multiplier = Type05Sight.FillMultiplier(
                        Searching,
                        i == ChasedSlot,
                        FillMultiplier,
                        SightThreshold);
                }

                // Unread slots step with rate 0, which lets the gauge decay once 0.65 seconds have
                // passed without a rise.
                _gauges[i].Step(rate, central, _dt, _now, multiplier);
                _rates[i] = rate;
                _central[i] = central;

                // A guarded gauge stays guarded until it has fallen below 0.35.
                if (_guarded[i] && _gauges[i].Value < 0.35f)
                    _guarded[i] = false;

                // The copy is taken after the guard update, so a gauge that has just fallen below
                // 0.35 is pickable on the same tick.
                _pickGauges[i] = _gauges[i];
                if (_guarded[i])
                    _pickGauges[i].Rated = false;
            }

            // Gauges still rise and decay while verifying; only the pick and the cue are held
            // back.
            if (Verifying)
            {
                // A visible target's feet are remembered where they were seen.
                if (!_verifyTargetLost && _read[VerifySlot] &&
                    Type05Sight.Visible(_samples[VerifySlot], Settings))
                {
                    VerifyFeet = _feet[VerifySlot];
                }

                return Type05SenseCue.None;
            }

            var picked = Type05Sight.Pick(_pickGauges, _samples, out var clue, DistanceFactors);
            if (picked < 0)
                return Type05SenseCue.None;

            slot = picked;
            if (!clue)
            {
                // A refused glimpse still reports the slot, and leaves the three-second debounce
                // unchanged.
                if (!_gate.TryAccept(RobotMayGlimpse, _now))
                    return Type05SenseCue.GlimpseRefused;

                return Type05SenseCue.Glimpse;
            }

            var seen = Type05Sight.Visible(_samples[picked], Settings);
            var reaction = Type05Verify.Decide(
                _feetDistance[picked],
                _identified.IsIdentified(picked),
                RecentHunt,
                seen,
                out identify);

            return reaction switch
            {
                Type05SightReaction.Scan => Type05SenseCue.Scan,
                Type05SightReaction.Hunt => Type05SenseCue.Hunt,
                _ => Type05SenseCue.Search,
            };
        }

        public Type05ClueOffer OfferGlimpse(int slot, Type05Point clue, double now)
        {
            // Set even when the offer is not taken, unlike OfferNoise, which leaves ClueSlot alone
            // when the noise is ignored.
            ClueSlot = slot;
            return Type05Investigate.OfferGlimpse(ref _investigation, clue, now);
        }

        /// Whether a noise would be ignored: always while verifying, and while investigating
        /// a louder clue.
        public bool NoiseOutranked(float loudness) =>
            Verifying || _investigation.Active && loudness < _investigation.Loudness;

        public Type05ClueOffer OfferNoise(int slot, Type05Point clue, float loudness, double now)
        {
            if (Verifying)
                return Type05ClueOffer.Ignored;

            var offer = Type05Investigate.OfferNoise(ref _investigation, clue, loudness, now);
            if (offer != Type05ClueOffer.Ignored)
                ClueSlot = slot;

            return offer;
        }

        public Type05InvestigateAction InvestigateStep(
            Type05Point robotFeet,
            float forwardX,
            float forwardZ,
            double now,
            bool routeEnded,
            out bool turnBody) =>
            Type05Investigate.Step(
                ref _investigation,
                robotFeet,
                forwardX,
                forwardZ,
                now,
                routeEnded,
                out turnBody);

        /// Ends any investigation and starts verifying the slot's current holder.
        public void BeginVerify(int slot, double serverNow)
        {
            // Ending the investigation first means no clue outranks or interrupts the verify.
            Type05Investigate.End(ref _investigation);
            ClueSlot = -1;
            VerifySlot = slot;
            // Captured now so TrackPlayer can tell when a different client takes over the slot.
            VerifyClientId = _clientIds[slot];
            VerifyStartTime = serverNow;
            VerifyFeet = _feet[slot];
            _verifyTargetLost = false;
        }

        public Type05VerifyPhase VerifyPhase(double serverNow, bool visible, bool targetValid, out bool identify) =>
            Type05Verify.Phase(serverNow - VerifyStartTime, visible, targetValid, out identify);

        // Ends the investigation, the verify and the chase; unless the verify target was
        // lost, a sight result guards the slot and identify marks it identified.
        public void Outcome(int slot, bool sightResult, bool identify)
        {
            // Read before EndVerify clears the verify state it depends on.
            var targetLost = Verifying && slot == VerifySlot && _verifyTargetLost;
            Type05Investigate.End(ref _investigation);
            ClueSlot = -1;
            EndVerify();
            EndChase();
            Searching = false;
            // An out-of-range slot, such as -1, still ends everything without touching the
            // per-slot guard or identity.
            if ((uint)slot >= (uint)_gauges.Length || targetLost)
                return;

            if (sightResult)
                _guarded[slot] = true;
            if (identify)
                _identified.Identify(slot);
        }

        public void EndChase()
        {
            // The chased slot's guard is dropped when the chase ends, so its gauge may be picked
            // again at once.
            if ((uint)ChasedSlot < (uint)_guarded.Length)
                _guarded[ChasedSlot] = false;

            ChasedSlot = -1;
        }

        // A slot's gauge and identity belonged to whoever was in it, so a new holder
        // starts fresh.
        public void Forget(int slot)
        {
            _identified.Forget(slot);
            ClearSlot(slot);
        }

        /// Clears every slot's sight state and the clock, keeping identities.
        public void ResetSight()
        {
            // Identities are kept, unlike Forget, which drops them; gate, investigation and verify
            // also survive.
            for (var i = 0; i < _gauges.Length; i++)
                ClearSlot(i);

            _clock = default;
            _nextTick = 0;
        }

        public void Clear()
        {
            ResetSight();
            _gate = default;
            _investigation = default;
            ClueSlot = -1;
            EndVerify();
            ChasedSlot = -1;
            Searching = false;
            _identified.Clear();
            // Every slot's next TrackPlayer report is then taken as a first report, with no
            // change.
            Array.Clear(_known, 0, _known.Length);
        }

        private void ClearSlot(int slot)
        {
            _gauges[slot] = default;
            _samples[slot] = default;
            _read[slot] = false;
            _rates[slot] = 0;
            _central[slot] = false;
            _guarded[slot] = false;
            // Marks the stored feet as stale, so the next TrySpeed reports no speed for the slot.
            _lastFeetTick[slot] = NoTick;
        }

        private void EndVerify()
        {
            VerifySlot = -1;
            VerifyClientId = 0;
            VerifyStartTime = 0;
            VerifyFeet = default;
            _verifyTargetLost = false;
        }
    }
}
