/*
 * Tracks per-player pacing state for a robot director. Each slot's record cycles Build, Pressure,
 * Release, Rest and back to Build as Tick folds in intensity from the robot's distance, engagement
 * and visibility. Noise reports add heat and a snapped noise point, which Zone combines with the
 * record's anchor to size a circle. Select picks which player gets the next hint, and the
 * scheduling calls move the shared _nextHint time. Pursue keeps a global chase pressure that
 * becomes a relief window once a chase ends, plus per-slot exposure and an escape count that
 * shrink zones. A four-entry trail queue holds points to revisit later. Track must bind a slot to
 * a client before the per-slot calls act on it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace BrataVex;

/// <summary>
/// All times are absolute seconds on the caller's clock. Per-slot getters return fixed defaults for
/// an unbound or out-of-range slot instead of throwing.
/// </summary>
internal sealed class Type05DirectorMind
{
    /// <summary>
    /// Marks a trail whose client's slot was dropped or replaced. Client also returns it for a slot
    /// that holds no record.
    /// </summary>
    public const ulong NoOwner = ulong.MaxValue;

    /// <summary>
    /// The default value means an unused slot. Track builds live records, and Clear or a client
    /// change resets them to default.
    /// </summary>
    private struct Record
    {
        public bool Used;
        public ulong Client;
        public double Pressure;
        /// <summary>
        /// PhaseBefore is copied from Phase at the start of each Tick, so comparing the two shows a
        /// change made during the latest tick.
        /// </summary>
        public Type05DirectorPhase Phase, PhaseBefore;
        /// <summary>
        /// Set only in the tick where Pressure turned into Release, and cleared at the start of the
        /// next Tick.
        /// </summary>
        public bool EnteredRelease;
        public double PhaseAt, Intensity, Heat, LastEncounter, RestUntil;
        public bool HasAnchor; public Type05Point Anchor;
        /// <summary>
        /// AnchorNoiseAt holds the NoiseAt of the noise that set the anchor, or negative infinity
        /// when the anchor came from the player's feet. Zone compares it with NoiseAt to spot a
        /// newer noise.
        /// </summary>
        public double AnchorRefreshAt, AnchorNoiseAt;
        public Type05Point NoisePoint;
        public double NoiseAt, LastHint;
        /// <summary>
        /// Drives ZoneFailed's exponential backoff, and Assigned resets it.
        /// </summary>
        public int ZoneFailures;
        public double ZoneFailureUntil;
        /// <summary>
        /// Exposure stays in 0..1. It grows while this client is being pursued and lowers the
        /// client's Select weight in adaptive mode.
        /// </summary>
        public double Exposure, ExposureSeconds;
    }

    private readonly Record[] _records;
    private bool _ticked;
    private double _lastTick;
    private double _nextHint;
    private int _failedAttempts;
    /// <summary>
    /// Starts at negative infinity, so Quiet is true until the first Stimulus.
    /// </summary>
    private double _lastStimulus;
    private bool _pursuitTicked;
    private double _pursuitLast, _pursuitPressure;
    /// <summary>
    /// _hasPending and _pending hold chase pressure saved when a chase ended, waiting for the robot
    /// to be free before it becomes a relief window.
    /// </summary>
    private bool _wasPursuing, _hasPending;
    private double _pending, _reliefUntil;
    /// <summary>
    /// These are one-call flags. Pursue clears them at entry, so they report only what happened in
    /// the latest call.
    /// </summary>
    private bool _pendingBegun, _reliefBegun;
    /// <summary>
    /// Ranges over 0..EscapeCap. Each escape trims the adaptive zone radius by EscapeCut.
    /// </summary>
    private int _escapes;
    private double _lastEscape;
    private Type05Point _withdrawFrom;
    private double _withdrawUntil;
    /// <summary>
    /// The trail queue is four parallel arrays kept oldest-first and compacted on removal. Only the
    /// first _trailCount entries are meaningful.
    /// </summary>
    private readonly Type05Point[] _trailPoints = new Type05Point[4];
    private readonly double[] _trailCreated = new double[4];
    private readonly double[] _trailDue = new double[4];
    private readonly ulong[] _trailOwner = new ulong[4];
    private int _trailCount;
    /// <summary>
    /// Track resets it on every call, so it counts only trails orphaned by the latest Track.
    /// </summary>
    private int _orphaned;

    public Type05DirectorMind(int slots)
    {
        _records = new Record[slots];
        Clear();
    }

    public int Slots => _records.Length;

    /// <summary>
    /// Only _trailCount is reset, and the trail arrays keep stale data past it, which every reader
    /// ignores. The negative-infinity sentinels make "time since" checks pass at once.
    /// </summary>
    public void Clear()
    {
        for (var i = 0; i < _records.Length; i++)
        {
            _records[i] = default;
        }

        _trailCount = 0;
        _orphaned = 0;
        _ticked = false; _lastTick = 0; _nextHint = 0;
        _failedAttempts = 0;
        _lastStimulus = double.NegativeInfinity;
        _pursuitTicked = false; _pursuitLast = 0; _pursuitPressure = 0;
        _wasPursuing = false; _hasPending = false; _pending = 0;
        _reliefUntil = 0; _pendingBegun = false; _reliefBegun = false;
        _escapes = 0; _lastEscape = double.NegativeInfinity;
        _withdrawFrom = default; _withdrawUntil = double.NegativeInfinity;
    }

    /// <summary>
    /// Reconciles a slot with the caller's view. A slot held by another client, or reported
    /// invalid, is wiped and its trails orphaned. A valid empty slot then gets a fresh Build
    /// record. For example, if slot 3 holds client 7, a valid call with client 9 returns Replaced,
    /// a call with valid false returns Removed, and client 7 again returns None.
    /// </summary>
    public Type05DirectorTrack Track(int slot, bool valid, ulong clientId, double now)
    {
        // Cleared first so OrphanedTrails reflects only this call.
        _orphaned = 0;
        // The unsigned cast also rejects negative slots in one comparison.
        if ((uint)slot >= (uint)_records.Length)
        {
            return Type05DirectorTrack.None;
        }

        var removed = false;
        if (_records[slot].Used && (!valid || _records[slot].Client != clientId))
        {
            // Orphaning has to happen before the reset, because the old client id is lost once the
            // record is cleared.
            OrphanTrails(_records[slot].Client);
            _records[slot] = default;
            removed = true;
        }

        var created = false;
        if (valid && !_records[slot].Used)
        {
            _records[slot] = new Record
            {
                Used = true, Client = clientId,
                Phase = Type05DirectorPhase.Build, PhaseBefore = Type05DirectorPhase.Build,
                PhaseAt = now, LastEncounter = now,
                AnchorNoiseAt = double.NegativeInfinity, NoiseAt = double.NegativeInfinity,
                LastHint = -1000,
            };
            created = true;
            // This applies only after the first Tick. It clears the global failure backoff and
            // pulls the next hint to at most 3 s away. Math.Min never moves an earlier hint later.
            if (_ticked)
            {
                _failedAttempts = 0;
                _nextHint = Math.Min(_nextHint, now + 3);
            }
        }

        return created ? removed ? Type05DirectorTrack.Replaced : Type05DirectorTrack.Created
            : removed ? Type05DirectorTrack.Removed : Type05DirectorTrack.None;
    }

    public bool Has(int slot) => (uint)slot < (uint)_records.Length && _records[slot].Used;

    /// <summary>
    /// A linear scan that returns the first slot bound to the client, or -1 when there is none.
    /// </summary>
    public int SlotOf(ulong clientId)
    {
        for (var i = 0; i < _records.Length; i++)
        {
            if (_records[i].Used && _records[i].Client == clientId)
            {
                return i;
            }
        }

        return -1;
    }

    public ulong Client(int slot) => Has(slot) ? _records[slot].Client : NoOwner;

    /// <summary>
    /// Release and Rest count as calm. Select skips calm players, and DueTrail defers their trails.
    /// </summary>
    public bool Calm(int slot) => Has(slot)
        && _records[slot].Phase is Type05DirectorPhase.Release or Type05DirectorPhase.Rest;

    public bool InPressure(int slot) => Has(slot) && _records[slot].Phase == Type05DirectorPhase.Pressure;
    /// <summary>
    /// An unbound slot reports Build, and LastHint reports -1000, the same values a freshly created
    /// record holds.
    /// </summary>
    public Type05DirectorPhase Phase(int slot) => Has(slot) ? _records[slot].Phase : Type05DirectorPhase.Build;
    public Type05DirectorPhase PhaseBefore(int slot) => Has(slot) ? _records[slot].PhaseBefore : Type05DirectorPhase.Build;
    public bool EnteredRelease(int slot) => Has(slot) && _records[slot].EnteredRelease;
    public double PhaseAt(int slot) => Has(slot) ? _records[slot].PhaseAt : 0;
    public double Pressure(int slot) => Has(slot) ? _records[slot].Pressure : 0;
    public double Intensity(int slot) => Has(slot) ? _records[slot].Intensity : 0;
    public double Heat(int slot) => Has(slot) ? _records[slot].Heat : 0;
    public double RestUntil(int slot) => Has(slot) ? _records[slot].RestUntil : 0;
    public double LastEncounter(int slot) => Has(slot) ? _records[slot].LastEncounter : 0;
    public double LastHint(int slot) => Has(slot) ? _records[slot].LastHint : -1000;

    public bool TryGetAnchor(int slot, out Type05Point anchor)
    {
        if (Has(slot) && _records[slot].HasAnchor)
        {
            anchor = _records[slot].Anchor;
            return true;
        }

        anchor = default;
        return false;
    }

    public double Exposure(int slot) => Has(slot) ? _records[slot].Exposure : 0;
    public double ExposureSeconds(int slot) => Has(slot) ? _records[slot].ExposureSeconds : 0;

    /// <summary>
    /// Elapsed time is measured from the previous Tick and clamped to 0..1.5 s, and is 0 on the
    /// first call. This keeps a long pause or a backwards clock from jumping pressure. inputs is
    /// indexed by slot and must cover every slot.
    /// </summary>
    public void Tick(double now, int strength, Type05DirectorInput[] inputs, Random random)
    {
        var profile = Type05DirectorTuning.Profile(strength);
        var seconds = _ticked ? Math.Clamp(now - _lastTick, 0, Type05DirectorTuning.MaxElapsedSeconds) : 0;
        _ticked = true;
        _lastTick = now;

        for (var slot = 0; slot < _records.Length; slot++)
        {
            ref var record = ref _records[slot];
            if (!record.Used)
            {
                continue;
            }

            // The snapshot is taken for every used record, even one whose input is skipped below,
            // so a skipped slot reports no change.
            record.PhaseBefore = record.Phase;
            record.EnteredRelease = false;
            var input = inputs[slot];
            // An input for a different client, such as a stale one, leaves the record untouched
            // for this tick.
            if (!input.Valid || input.ClientId != record.Client)
            {
                continue;
            }

            var intensity = Type05DirectorRules.Intensity(input.RobotDistance, input.Engaged, input.Visible);
            record.Intensity = intensity;
            if (Type05DirectorRules.Contact(input.RobotDistance, input.Engaged, input.Visible))
            {
                record.LastEncounter = now;
            }

            // Pressure integrates intensity per second and drains at 1.8 per second when intensity
            // is 0, clamped to 0..100. For example, at 10 with intensity 3 for 1 s it becomes 13;
            // with no intensity for 1 s it becomes 8.2.
            record.Pressure = Math.Clamp(record.Pressure + seconds * (intensity > 0 ? intensity : -Type05DirectorTuning.PressureDecay), 0, Type05DirectorTuning.PressureMax);
            record.Heat = Math.Max(0, record.Heat - Type05DirectorTuning.HeatDecay * seconds);
            // The transitions below are checked in order within one pass, so a record can chain
            // through several, for example Build into Pressure and straight into Release if
            // pressure already meets the release threshold. Proximity alone exceeds 1 only within
            // about 4.2 m: (1 - 4/25.4) * 1.2 is about 1.01.
            if (record.Phase == Type05DirectorPhase.Build && intensity > Type05DirectorTuning.PressureIntensity)
            {
                Enter(ref record, Type05DirectorPhase.Pressure, now);
            }

            // Drops back to Build only once pressure has fully drained and the phase has lasted
            // more than 20 s.
            if (record.Phase == Type05DirectorPhase.Pressure
                && record.Pressure <= 0 && now - record.PhaseAt > Type05DirectorTuning.PressureEndSeconds)
            {
                Enter(ref record, Type05DirectorPhase.Build, now);
            }

            // At strength 2, Release comes at pressure 85, or after 100 s in Pressure while
            // pressure is above 40.
            if (record.Phase == Type05DirectorPhase.Pressure
                && (record.Pressure >= profile.Release
                    || now - record.PhaseAt > profile.PressureSeconds && record.Pressure > Type05DirectorTuning.TimedReleasePressure))
            {
                Enter(ref record, Type05DirectorPhase.Release, now);
                record.EnteredRelease = true;
            }

            // Release ends when the robot is more than 25.4 m away, or after 35 s once intensity
            // falls below 1.
            if (record.Phase == Type05DirectorPhase.Release
                && (input.RobotDistance > Type05DirectorTuning.ReleaseNearestMetres
                    || now - record.PhaseAt > Type05DirectorTuning.ReleaseSeconds
                        && intensity < Type05DirectorTuning.ReleaseCalmIntensity))
            {
                Enter(ref record, Type05DirectorPhase.Rest, now);
                // The rest length is random in [RestMin, RestMax). At strength 2 this is 30 + 20 *
                // r, so 30 to 50 s.
                record.RestUntil = now + profile.RestMin + (profile.RestMax - profile.RestMin) * random.NextDouble();
            }

            // If pressure is still at or above the profile ceiling when RestUntil passes, the
            // record stays in Rest until it drains.
            if (record.Phase == Type05DirectorPhase.Rest && now >= record.RestUntil && record.Pressure < profile.RestCeiling)
            {
                Enter(ref record, Type05DirectorPhase.Build, now);
            }
        }
    }

    /// <summary>
    /// Only the phase and its start time change. Rest timing is set by the caller.
    /// </summary>
    private static void Enter(ref Record record, Type05DirectorPhase phase, double now)
    {
        record.Phase = phase;
        record.PhaseAt = now;
    }

    /// <summary>
    /// Heat per noise is 0.1 for voice and 3 for gunfire. Other noise scales with range as range /
    /// 25.4 * 0.25, so a 50.8 m range gives 0.5. A non-finite range gives 0, and the noise is
    /// dropped.
    /// </summary>
    public void Noise(int slot, ulong clientId, Type05RangeKind kind, float rangeMetres, Type05Point point, double now)
    {
        if (!Has(slot) || _records[slot].Client != clientId || !Type05DirectorRules.Finite(point))
        {
            return;
        }

        var heat = kind switch
        {
            Type05RangeKind.Voice => Type05DirectorTuning.HeatVoice,
            Type05RangeKind.Gunfire => Type05DirectorTuning.HeatGunfire,
            _ when float.IsFinite(rangeMetres) => Math.Max(0,
                rangeMetres / Type05DirectorTuning.HeatOtherRangeMetres * Type05DirectorTuning.HeatOtherScale),
            _ => 0,
        };
        // The negated test also rejects NaN heat.
        if (!(heat > 0))
        {
            return;
        }

        ref var record = ref _records[slot];
        // Heat is capped at 30 and drains at 0.15 per second in Tick.
        record.Heat = Math.Min(Type05DirectorTuning.HeatCap, record.Heat + heat);
        // Voice noise sits exactly at the 0.1 minimum, so it still moves the noise point. X and Z
        // snap to a 3.2512 m grid while Y is kept.
        if (heat >= Type05DirectorTuning.HeatAnchorMinimum)
        {
            record.NoisePoint = new Type05Point(
                Type05DirectorRules.Snap(point.X, Type05DirectorTuning.NoiseCellMetres),
                point.Y,
                Type05DirectorRules.Snap(point.Z, Type05DirectorTuning.NoiseCellMetres));
            record.NoiseAt = now;
        }
    }

    /// <summary>
    /// Returns false with a default zone for an unbound slot. Otherwise it may refresh the anchor,
    /// which mutates the record, then scales baseRadius by escape, profile reach, heat, quiet and
    /// pressure factors.
    /// </summary>
    public bool Zone(int slot, Type05Point feet, double now, float baseRadius, int strength,
        bool adaptive, out Type05DirectorZone zone)
    {
        if (!Has(slot))
        {
            zone = default;
            return false;
        }

        var profile = Type05DirectorTuning.Profile(strength);
        ref var record = ref _records[slot];
        // NoiseAt starts at negative infinity, so a player with no noise yet is never
        // noise-recent.
        var noiseRecent = now - record.NoiseAt < Type05DirectorTuning.NoiseRecentSeconds;
        // The anchor is rebuilt when there is none, every 8 s, or as soon as a recent noise has
        // not yet been used as the anchor.
        if (!record.HasAnchor || now >= record.AnchorRefreshAt || noiseRecent && record.AnchorNoiseAt != record.NoiseAt)
        {
            // A recent noise point wins. Otherwise the feet snap to a coarser 6.5024 m grid, so
            // small moves do not shift the zone.
            record.Anchor = noiseRecent ? record.NoisePoint : new Type05Point(
                Type05DirectorRules.Snap(feet.X, Type05DirectorTuning.PlayerCellMetres),
                feet.Y,
                Type05DirectorRules.Snap(feet.Z, Type05DirectorTuning.PlayerCellMetres));
            record.HasAnchor = true;
            record.AnchorRefreshAt = now + Type05DirectorTuning.AnchorRefreshSeconds;
            record.AnchorNoiseAt = noiseRecent ? record.NoiseAt : double.NegativeInfinity;
        }

        // The escape factor is 1 - 0.05 * min(5, escapes), going down to 0.75 after five escapes.
        var escape = adaptive
            ? 1 - Type05DirectorTuning.EscapeCut * Math.Min(Type05DirectorTuning.EscapeCap, _escapes)
            : 1;
        // The heat factor runs from 1 at heat 0 to 0.5 at heat 20 or more.
        var heat = 1 - Type05DirectorTuning.RadiusHeatCut
            * Math.Min(record.Heat, Type05DirectorTuning.RadiusHeatCap) / Type05DirectorTuning.RadiusHeatCap;
        var quiet = now - record.LastEncounter > profile.QuietSeconds
            ? Type05DirectorTuning.RadiusQuietFactor
            : 1;
        var pressure = record.Phase == Type05DirectorPhase.Pressure
            ? Type05DirectorTuning.RadiusPressureFactor
            : 1;
        // Example: base 10.668 at strength 2 (reach 1), heat 10 (factor 0.75), quiet (0.7), not in
        // Pressure, no escapes gives 10.668 * 0.75 * 0.7 = 5.60 m. That is above the 4.064 floor,
        // but a recent noise would raise the floor to 6.096.
        var radius = Math.Max(noiseRecent
                ? Type05DirectorTuning.RadiusNoiseFloorMetres
                : Type05DirectorTuning.RadiusFloorMetres,
            baseRadius * escape * profile.Reach * heat * quiet * pressure);
        // The last argument tells the caller whether the anchor came from a noise.
        zone = new Type05DirectorZone(record.Anchor, (float)radius, record.AnchorNoiseAt != double.NegativeInfinity);
        return true;
    }

    /// <summary>
    /// Weight is seconds since the player's last hint, capped at 120, minus 60 * Exposure when
    /// adaptive. For example, a player hinted 30 s ago scores 30, while one unhinted for 120 s with
    /// exposure 0.5 scores 90 and is chosen. A strict greater-than keeps the lower slot on ties.
    /// Returns -1 when no player qualifies.
    /// </summary>
    public int Select(double now, bool adaptive, bool[] selectable, bool[] tried)
    {
        var best = -1;
        var bestWeight = double.NegativeInfinity;
        for (var slot = 0; slot < _records.Length; slot++)
        {
            ref var record = ref _records[slot];
            if (!record.Used || !selectable[slot] || tried[slot]
                || Calm(slot) || record.ZoneFailureUntil > now)
            {
                continue;
            }

            var weight = Math.Min(120, now - record.LastHint)
                - (adaptive ? record.Exposure * 60 : 0);
            if (weight > bestWeight)
            {
                best = slot; bestWeight = weight;
            }
        }

        return best;
    }

    public double NextHint => _nextHint;
    public int FailedAttempts => _failedAttempts;

    /// <summary>
    /// The first hint is due 3 s after start.
    /// </summary>
    public void Start(double now)
    {
        _nextHint = now + Type05DirectorTuning.FirstAttemptSeconds;
    }

    /// <summary>
    /// Retries after 2 s when no player is available.
    /// </summary>
    public void NoPlayer(double now)
    {
        _nextHint = now + Type05DirectorTuning.NoPlayerRetrySeconds;
    }

    public int ZoneFailures(int slot) => Has(slot) ? _records[slot].ZoneFailures : 0;
    public double ZoneFailureUntil(int slot) => Has(slot) ? _records[slot].ZoneFailureUntil : 0;

    /// <summary>
    /// The per-player backoff is 5 * 2^n capped at 60, giving 10, 20, 40, then 60 s after
    /// successive failures.
    /// </summary>
    public void ZoneFailed(int slot, double now)
    {
        if (!Has(slot))
        {
            return;
        }

        ref var record = ref _records[slot];
        record.ZoneFailures++;
        record.ZoneFailureUntil = now + Math.Min(Type05DirectorTuning.ZoneFailureMax,
            Type05DirectorTuning.ZoneFailureBase * Math.Pow(2, record.ZoneFailures));
    }

    /// <summary>
    /// The global backoff is 2^n capped at 30, giving 2, 4, 8, 16, then 30 s.
    /// </summary>
    public void AttemptsFailed(double now)
    {
        _failedAttempts++;
        _nextHint = now + Math.Min(Type05DirectorTuning.GlobalRetryMax, Math.Pow(2, _failedAttempts));
    }

    /// <summary>
    /// A success clears both backoffs. The interval uses the non-pressure factor for an unbound
    /// slot, since InPressure is false for it. For example, base 12 at strength 2 gives 12 s, or
    /// 8.4 s while in Pressure.
    /// </summary>
    public void Assigned(int slot, double now, float baseSeconds, int strength)
    {
        _failedAttempts = 0;
        if (Has(slot))
        {
            _records[slot].ZoneFailures = 0;
            _records[slot].ZoneFailureUntil = 0;
        }

        _nextHint = now + Type05DirectorRules.Interval(baseSeconds, strength, InPressure(slot));
    }

    /// <summary>
    /// Feeds the recency term in Select.
    /// </summary>
    public void HintBegun(int slot, double now)
    {
        if (Has(slot))
        {
            _records[slot].LastHint = now;
        }
    }

    /// <summary>
    /// The revisit delay is baseSeconds, capped at 6 s.
    /// </summary>
    public void RevisitBegun(double now, float baseSeconds)
    {
        _nextHint = now + Math.Min(Type05DirectorTuning.RevisitDelayMax, baseSeconds);
    }

    public void Stimulus(double now) => _lastStimulus = now;
    /// <summary>
    /// True once 6 s have passed since the last Stimulus.
    /// </summary>
    public bool Quiet(double now) => now - _lastStimulus >= Type05DirectorTuning.QuietSeconds;
    public double PursuitPressure => _pursuitPressure;
    public double ReliefUntil => _reliefUntil;
    public bool Relieved(double now) => now < _reliefUntil;
    public bool HasPendingRelief => _hasPending;
    public double PendingRelief => _pending;
    public bool PendingReliefBegun => _pendingBegun;
    public bool ReliefBegun => _reliefBegun;
    public int Escapes => _escapes;

    /// <summary>
    /// Keeps its own elapsed-time clock, separate from Tick, clamped the same way.
    /// </summary>
    public void Pursue(double now, bool enabled, in Type05DirectorPursuit pursuit, float reliefSeconds)
    {
        _pendingBegun = false;
        _reliefBegun = false;
        var seconds = _pursuitTicked
            ? Math.Clamp(now - _pursuitLast, 0, Type05DirectorTuning.MaxElapsedSeconds)
            : 0;
        _pursuitTicked = true;
        _pursuitLast = now;
        // Disabling wipes chase pressure, relief and pending relief, but keeps per-slot exposure
        // and the escape count.
        if (!enabled)
        {
            _pursuitPressure = 0;
            _reliefUntil = 0;
            _hasPending = false;
            _pending = 0;
            _wasPursuing = false;
            return;
        }

        // All exposure decays first, so the pursued slot's net gain below is pursuit.Rate per
        // second. For example, at hunt rate 0.035 that is +0.035 per second.
        for (var slot = 0; slot < _records.Length; slot++)
        {
            if (_records[slot].Used)
            {
                _records[slot].Exposure = Math.Max(0,
                    _records[slot].Exposure - Type05DirectorTuning.ExposureDecay * seconds);
            }
        }

        // Exposure is credited only if the pursued slot still belongs to the same client.
        if (pursuit.Pursuing && Has(pursuit.Slot) && _records[pursuit.Slot].Client == pursuit.ClientId)
        {
            ref var exposure = ref _records[pursuit.Slot];
            exposure.Exposure = Math.Min(1,
                exposure.Exposure + seconds * (pursuit.Rate + Type05DirectorTuning.ExposureGainBase));
            exposure.ExposureSeconds += seconds;
        }

        // Chase pressure stays within 0..1, rising at the pursuit rate and falling at 0.014 per
        // second.
        _pursuitPressure = Math.Clamp(_pursuitPressure
            + seconds * (pursuit.Pursuing ? pursuit.Rate : -Type05DirectorTuning.PursuitDecay), 0,
            Type05DirectorTuning.PursuitCap);
        // A chase that ends with pressure above 0.65 saves that pressure as pending relief.
        if (_wasPursuing && !pursuit.Pursuing && _pursuitPressure > Type05DirectorTuning.PursuitReliefFloor)
        {
            _hasPending = true;
            _pending = _pursuitPressure;
            _pendingBegun = true;
        }

        // Pending relief waits across calls until the robot is available, not pursuing, and not
        // investigating anything real. The window then lasts reliefSeconds * pending, for example
        // 8 * 0.8 = 6.4 s.
        if (pursuit.Available && !pursuit.Pursuing && !pursuit.InvestigatingReal && _hasPending)
        {
            _reliefUntil = now + reliefSeconds * _pending;
            _hasPending = false;
            _reliefBegun = true;
        }

        _wasPursuing = pursuit.Pursuing;
        // One escape is forgiven per 120 s since the last escape or decay step. Because of the
        // negative-infinity start, the first call takes this branch at once.
        if (now - _lastEscape > Type05DirectorTuning.EscapeDecaySeconds)
        {
            _escapes = Math.Max(0, _escapes - 1);
            _lastEscape = now;
        }
    }

    /// <summary>
    /// Ignored when adaptive pressure is off. Otherwise it raises the count, capped at 5, and
    /// restarts the decay timer.
    /// </summary>
    public void Escaped(double now, bool enabled)
    {
        if (!enabled)
        {
            return;
        }

        _escapes = Math.Min(Type05DirectorTuning.EscapeCap, _escapes + 1);
        _lastEscape = now;
    }

    public Type05Point WithdrawalFrom => _withdrawFrom;
    public double WithdrawalUntil => _withdrawUntil;

    /// <summary>
    /// Stores the point and end time as given. WithdrawalActive compares against that end time, and
    /// ClearWithdrawal ends it at once.
    /// </summary>
    public void BeginWithdrawal(Type05Point from, double until)
    {
        _withdrawFrom = from; _withdrawUntil = until;
    }

    public bool WithdrawalActive(double now) => now < _withdrawUntil;
    public void ClearWithdrawal() => _withdrawUntil = double.NegativeInfinity;

    public int TrailCount => _trailCount;
    public int OrphanedTrails => _orphaned;
    public Type05Point TrailPoint(int index) => _trailPoints[index];
    public double TrailCreated(int index) => _trailCreated[index];
    public double TrailDue(int index) => _trailDue[index];
    public ulong TrailOwner(int index) => _trailOwner[index];

    /// <summary>
    /// Rejects non-finite points and points within 5.08 m of a queued trail. When the queue is
    /// full, it evicts the oldest entry and sets evicted. The due time is 60 + 60 * fraction s,
    /// with fraction clamped to 0..1, so 0.5 gives 90 s.
    /// </summary>
    public bool RecordTrail(Type05Point point, ulong owner, double now, double fraction, out bool evicted)
    {
        evicted = false;
        if (!Type05DirectorRules.Finite(point))
        {
            return false;
        }

        for (var i = 0; i < _trailCount; i++)
        {
            if (Type05Point.Distance(_trailPoints[i], point) < Type05DirectorTuning.TrailDuplicateMetres)
            {
                return false;
            }
        }

        // The capacity constant equals the array length of 4, so the write below stays in bounds.
        if (_trailCount == Type05DirectorTuning.TrailCapacity)
        {
            RemoveTrail(0);
            evicted = true;
        }

        _trailPoints[_trailCount] = point;
        _trailCreated[_trailCount] = now;
        _trailDue[_trailCount] = now + Type05DirectorTuning.TrailDueMinSeconds
            + Type05DirectorTuning.TrailDueSpanSeconds * Math.Clamp(fraction, 0, 1);
        _trailOwner[_trailCount] = owner;
        _trailCount++;
        return true;
    }

    /// <summary>
    /// Drops trails older than 300 s. The index does not advance after a removal, because the next
    /// entry shifts into place.
    /// </summary>
    public int ExpireTrails(double now)
    {
        var removed = 0;
        var index = 0;
        while (index < _trailCount)
        {
            if (now - _trailCreated[index] > Type05DirectorTuning.TrailExpirySeconds)
            {
                RemoveTrail(index);
                removed++;
            }
            else
            {
                index++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Returns the first due trail in queue order whose owner is not calm. Orphaned trails and
    /// owners no longer tracked are never deferred. deferred counts only the calm-owned due trails
    /// before the returned index.
    /// </summary>
    public int DueTrail(double now, out int deferred)
    {
        deferred = 0;
        for (var i = 0; i < _trailCount; i++)
        {
            if (now < _trailDue[i])
            {
                continue;
            }

            var owner = _trailOwner[i] == NoOwner ? -1 : SlotOf(_trailOwner[i]);
            if (owner >= 0 && Calm(owner))
            {
                deferred++;
            }
            else
            {
                return i;
            }
        }

        return -1;
    }

    public void TrailAccepted(int index) => RemoveTrail(index);

    /// <summary>
    /// Pushes the retry 20 s out. The creation time is kept, so the 300 s expiry still applies.
    /// </summary>
    public void TrailFailed(int index, double now)
    {
        _trailDue[index] = now + Type05DirectorTuning.TrailRetrySeconds;
    }

    /// <summary>
    /// Shifting entries left keeps the queue oldest-first, which eviction at index 0 depends on.
    /// </summary>
    private void RemoveTrail(int index)
    {
        for (var i = index + 1; i < _trailCount; i++)
        {
            _trailPoints[i - 1] = _trailPoints[i];
            _trailCreated[i - 1] = _trailCreated[i];
            _trailDue[i - 1] = _trailDue[i];
            _trailOwner[i - 1] = _trailOwner[i];
        }

        _trailCount--;
    }

    /// <summary>
    /// Trails stay queued but lose their owner, so DueTrail stops deferring them.
    /// </summary>
    private void OrphanTrails(ulong client)
    {
        for (var i = 0; i < _trailCount; i++)
        {
            if (_trailOwner[i] == client)
            {
                _trailOwner[i] = NoOwner;
                _orphaned++;
            }
        }
    }
}

/// <summary>
/// Holds one row of strength-dependent tuning, chosen by Type05DirectorTuning.Profile.
/// </summary>
internal readonly struct Type05DirectorProfile(
    double release, double pressureSeconds, double restMin, double restMax, double restCeiling,
    double quietSeconds, double reach, double interval)
{
    public readonly double Release = release;
    public readonly double PressureSeconds = pressureSeconds;
    public readonly double RestMin = restMin, RestMax = restMax, RestCeiling = restCeiling;
    public readonly double QuietSeconds = quietSeconds, Reach = reach, Interval = interval;
}

/// <summary>
/// Distances are in metres and times in seconds.
/// </summary>
internal static class Type05DirectorTuning
{
    public const bool DefaultEnabled = true;
    public const int DefaultStrength = 2, MinStrength = 1, MaxStrength = 4;
    public const float DefaultIntervalSeconds = 12f, MinIntervalSeconds = 5f, MaxIntervalSeconds = 60f;
    public const float DefaultRadius = 10.668f, MinRadius = 4.572f, MaxRadius = 22.86f;
    public const float DefaultReliefSeconds = 8f, MinReliefSeconds = 0, MaxReliefSeconds = 20f;
    public const bool DefaultAdaptivePressure = true;
    public const bool DefaultColdTrails = true;

    public const double TickSeconds = 1;
    public const double FirstAttemptSeconds = 3, MaxElapsedSeconds = 1.5;
    public const float ProximityMetres = 25.4f;
    public const double ProximityGain = 1.2, EngagedIntensity = 3;
    public const double VisibleIntensity = 2;
    public const float VisibleMetres = 40.64f;
    public const double IntensityCap = 8, PressureDecay = 1.8, PressureMax = 100;
    public const double PressureIntensity = 1, PressureEndSeconds = 20;
    public const double TimedReleasePressure = 40;
    public const float ReleaseNearestMetres = 25.4f;
    public const double ReleaseSeconds = 35, ReleaseCalmIntensity = 1;
    public const double HeatDecay = 0.15, HeatCap = 30;
    public const double HeatGunfire = 3, HeatVoice = 0.1;
    public const float HeatOtherRangeMetres = 25.4f;
    public const double HeatOtherScale = 0.25, HeatAnchorMinimum = 0.1;
    public const double NoiseRecentSeconds = 20;
    public const float NoiseCellMetres = 3.2512f;
    public const float PlayerCellMetres = 6.5024f;
    public const double AnchorRefreshSeconds = 8;
    public const double RadiusFloorMetres = 4.064, RadiusNoiseFloorMetres = 6.096;
    public const double RadiusHeatCap = 20, RadiusHeatCut = 0.5, RadiusQuietFactor = 0.7, RadiusPressureFactor = 0.85;
    public const double EscapeCut = 0.05;
    public const float AnnulusInner = 0.25f;
    public const float PlayerExclusionMetres = 2.4384f;
    public const int CandidateAttempts = 12, PathQueries = 4, HintAttempts = 3;
    public const float RadiusRetryFactor = 1.8f, RadiusRetryMax = 22.86f;
    public const float ApproachMinSpeed = 0.508f, ApproachPadSeconds = 15;
    public const float ApproachMinSeconds = 20, ApproachMaxSeconds = 90;
    public const double QuietSeconds = 6, NoPlayerRetrySeconds = 2, GlobalRetryMax = 30;
    public const double ZoneFailureBase = 5, ZoneFailureMax = 60;
    public const double PressureIntervalFactor = 0.7, RevisitDelayMax = 6;
    public const double WithdrawalMinSeconds = 20;
    public const float WithdrawalRadiusMetres = 38.1f;
    public const int WithdrawalSamples = 12;
    public const float WithdrawalMarginMetres = 7.62f, WithdrawalEarlyMetres = 30.48f;
    public const double WithdrawalSearchSeconds = 6;
    public const double PursuitHuntRate = 0.035, PursuitAttackRate = 0.09;
    public const double PursuitVisibleRate = 0.025;
    public const float PursuitVisibleMetres = 12.7f;
    public const double PursuitDecay = 0.014, ExposureDecay = 0.014;
    public const double ExposureGainBase = 0.014;
    public const double PursuitCap = 1, PursuitReliefFloor = 0.65;
    public const int EscapeCap = 5;
    public const double EscapeDecaySeconds = 120;
    public const int TrailCapacity = 4;
    public const float TrailDuplicateMetres = 5.08f;
    public const double TrailDueMinSeconds = 60, TrailDueSpanSeconds = 60;
    public const double TrailExpirySeconds = 300, TrailRetrySeconds = 20;
    public const float RevisitSnapMetres = 2.032f, RevisitSnapHeightMetres = 1.016f;

    /// <summary>
    /// Rows are ordered for strength 1 to 4. Higher strength raises the release and rest-ceiling
    /// thresholds, shortens timed pressure, rest and quiet time, and shrinks reach and hint
    /// interval.
    /// </summary>
    private static readonly Type05DirectorProfile[] Profiles =
    [
        new(70, 120, 45, 70, 35, 150, 1.25, 1.3),
        new(85, 100, 30, 50, 45, 110, 1.00, 1.0),
        new(92, 85, 20, 35, 55, 80, 0.85, 0.8),
        new(98, 70, 12, 22, 65, 55, 0.70, 0.65),
    ];

    /// <summary>
    /// Out-of-range strength is clamped, so 0 uses the first row and 9 uses the last.
    /// </summary>
    public static Type05DirectorProfile Profile(int strength) =>
        Profiles[Math.Clamp(strength, MinStrength, MaxStrength) - 1];

    /// <summary>
    /// For example, strength 4 gives max(20, 22) = 22 s.
    /// </summary>
    public static double WithdrawalSeconds(in Type05DirectorProfile profile) =>
        Math.Max(WithdrawalMinSeconds, profile.RestMax);
}

internal static class Type05DirectorRules
{
    /// <summary>
    /// The proximity term falls linearly from 1.2 at 0 m to 0 at 25.4 m. Engagement adds 3;
    /// otherwise visibility within 40.64 m adds 2. Example: visible and not engaged at 12.7 m gives
    /// 0.6 + 2 = 2.6.
    /// </summary>
    public static double Intensity(float distance, bool engaged, bool visible)
    {
        var value = distance < Type05DirectorTuning.ProximityMetres
            ? (1 - distance / Type05DirectorTuning.ProximityMetres) * Type05DirectorTuning.ProximityGain : 0;
        if (engaged)
        {
            value += Type05DirectorTuning.EngagedIntensity;
        }
        else if (distance < Type05DirectorTuning.VisibleMetres && visible)
        {
            value += Type05DirectorTuning.VisibleIntensity;
        }

        return Math.Min(value, Type05DirectorTuning.IntensityCap);
    }

    /// <summary>
    /// Uses the same visibility test as Intensity, so contact means engaged or visible within 40.64
    /// m.
    /// </summary>
    public static bool Contact(float distance, bool engaged, bool visible) =>
        engaged || distance < Type05DirectorTuning.VisibleMetres && visible;

    /// <summary>
    /// Rounds to the nearest multiple of cell, halves rounding up. For example, Snap(5, 3.2512)
    /// gives floor(1.54 + 0.5) * 3.2512 = 6.5024.
    /// </summary>
    public static float Snap(float value, float cell) => MathF.Floor(value / cell + 0.5f) * cell;

    public static double Interval(float baseSeconds, int strength, bool pressure) =>
        baseSeconds * Type05DirectorTuning.Profile(strength).Interval
            * (pressure ? Type05DirectorTuning.PressureIntervalFactor : 1);

    /// <summary>
    /// A busy catch gives the attack rate 0.09. When visible, a closeness bonus is added, for
    /// example 0.035 + 0.025 * 0.5 = 0.0475 at 6.35 m. Otherwise it returns the hunt rate 0.035.
    /// </summary>
    public static double PursuitRate(bool catchBusy, bool visible, float distance)
    {
        if (catchBusy)
        {
            return Type05DirectorTuning.PursuitAttackRate;
        }

        return visible
            ? Type05DirectorTuning.PursuitHuntRate + Type05DirectorTuning.PursuitVisibleRate
                * Math.Max(0, 1 - distance / Type05DirectorTuning.PursuitVisibleMetres)
            : Type05DirectorTuning.PursuitHuntRate;
    }

    /// <summary>
    /// Walk speed is floored at 0.508 m/s and 15 s of padding is added, then the result is clamped
    /// to 20..90 s, with NaN mapping to 90. For example, 20 m at 1 m/s gives 35 s.
    /// </summary>
    public static float ApproachSeconds(float pathLength, float walkSpeed)
    {
        var speed = walkSpeed > Type05DirectorTuning.ApproachMinSpeed
            ? walkSpeed : Type05DirectorTuning.ApproachMinSpeed;
        var seconds = pathLength / speed + Type05DirectorTuning.ApproachPadSeconds;
        if (float.IsNaN(seconds) || seconds > Type05DirectorTuning.ApproachMaxSeconds)
        {
            return Type05DirectorTuning.ApproachMaxSeconds;
        }

        return seconds < Type05DirectorTuning.ApproachMinSeconds
            ? Type05DirectorTuning.ApproachMinSeconds : seconds;
    }

    /// <summary>
    /// Scans the candidates for the largest distance beating here + 7.62 and stops early at one of
    /// 30.48 m or more. For example, here 10 with away [15, 20, 35, 40] picks index 1, then index
    /// 2, then stops and returns 2. NaN scores never pass the test.
    /// </summary>
    public static int PickWithdrawal(float here, float[] away, int count)
    {
        var threshold = here + Type05DirectorTuning.WithdrawalMarginMetres;
        var best = -1;
        var bestScore = float.NegativeInfinity;
        for (var i = 0; i < count; i++)
        {
            var score = away[i];
            if (!(score > threshold && score > bestScore))
            {
                continue;
            }

            best = i; bestScore = score;
            if (bestScore >= Type05DirectorTuning.WithdrawalEarlyMetres)
            {
                break;
            }
        }

        return best;
    }

    /// <summary>
    /// A valid point lies in the ring between 0.25 * radius and radius around the anchor, and at
    /// least 2.4384 m from the player. Any non-finite input fails.
    /// </summary>
    public static bool HintPointOk(Type05Point point, Type05Point anchor, float radius, Type05Point player)
    {
        if (!Finite(point) || !Finite(anchor) || !Finite(player) || !float.IsFinite(radius))
        {
            return false;
        }

        var distance = Type05Point.Distance(point, anchor);
        return distance >= Type05DirectorTuning.AnnulusInner * radius && distance <= radius
            && Type05Point.Distance(point, player) >= Type05DirectorTuning.PlayerExclusionMetres;
    }

    public static bool Finite(Type05Point point) =>
        float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);
}
