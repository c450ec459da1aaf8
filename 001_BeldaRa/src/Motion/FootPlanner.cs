/*
 * Plans when and where each leg of a multi-legged body lifts, swings and plants, keeping every
 * foot inside its leg's reach band around the hip. The constructor clamps the settings, fits each
 * home point inside a neutral reach and fixes a lift order. Reseed or Step then run a per-leg
 * state machine of Stance, Swing and Recovery feet held in _feet. Each Step measures hip
 * velocities, refreshes cadence from footprint speed, checks stance contacts and advances swings
 * through ground queries, and replants recovering feet. It then starts either one new swing, or
 * several legs of one alternating group when eight legs use tetrapods. Callers pass one hip per
 * leg in the same leg order every call; GetSupportPlane, PreservesPlannedReach and the height
 * targets only read the resulting feet.
 */
using System;

namespace BeldaRa.Motion
{
    /// <summary>
    /// Holds every leg's foot state between calls, so one planner instance belongs to one body and
    /// must receive that body's hips in a fixed leg order.
    /// </summary>
    public sealed class FootPlanner
    {
        /// <summary>
        /// In tetrapod mode a swing may last at most this share of a full gait cycle; at 2 cycles
        /// per second (0.5 s cycle) that caps a swing at 0.14 s.
        /// </summary>
        private const float SwingFraction = 0.28f;
        /// <summary>
        /// Per-leg definitions owned by the planner: HomeLocal is replaced by a fitted home, and
        /// the reach limits are replaced whenever UpdateReach receives new segment lengths.
        /// </summary>
        private readonly LegDefinition[] _legs;
        /// <summary>
        /// The supplied home points, kept so every refit starts from the original pose rather than
        /// from an earlier fitted home.
        /// </summary>
        private readonly Vec3[] _restHomes;
        /// <summary>
        /// Horizontal unit directions from each hip toward its original home; FitHome and
        /// FitPredictedHome place feet along them, which matters when a home sits straight above or
        /// below its hip.
        /// </summary>
        private readonly Vec3[] _restBearings;
        private readonly LegState[] _feet;
        /// <summary>
        /// _order lists leg indices in lift sequence; _groups holds the tetrapod group (0 or 1) of
        /// each leg for eight legs and -1 for any other count.
        /// </summary>
        private readonly int[] _order, _groups;
        /// <summary>
        /// Cleared by UpdateReach when segment lengths are rejected; a leg marked false fails every
        /// Reachable test until valid lengths arrive.
        /// </summary>
        private readonly bool[] _reachValid;
        /// <summary>
        /// Hips seen on the previous Step and the finite-difference hip velocities derived from
        /// them, used by the second reach deadline.
        /// </summary>
        private readonly Vec3[] _previousHips, _hipVelocities;
        /// <summary>
        /// Scratch buffer with one slot per leg: the regular gait keeps it sorted by deadline,
        /// while tetrapod stepping indexes it by leg to hold each Desired target.
        /// </summary>
        private readonly StepCandidate[] _candidates;
        private readonly GaitSettings _settings;
        /// <summary>
        /// Cosine of the steepest accepted ground slope; contacts whose unit normal has a smaller Y
        /// are rejected.
        /// </summary>
        private readonly float _minimumNormalY;
        /// <summary>
        /// _nextOrder is the position in _order where the next lift scan begins, _queryCursor
        /// rotates the leg that is queried first each Step, and _nextGroup is the tetrapod group
        /// due to lift next.
        /// </summary>
        private int _nextOrder, _queryCursor, _nextGroup;
        /// <summary>
        /// _sinceLift accumulates seconds since the last lift; _cycleSeconds, _liftInterval and
        /// _swingSeconds are all derived by UpdateCadence from _groundSpeed, the active profile and
        /// _sampleSeconds (the last positive step length).
        /// </summary>
        private float _groundSpeed, _sinceLift, _swingSeconds, _cycleSeconds, _liftInterval, _sampleSeconds;
        /// <summary>
        /// Number of feet in Swing at the last Recount; Step uses it so legs already swinging above
        /// MaxAirborne do not force a reset.
        /// </summary>
        private int _swingCount;
        /// <summary>
        /// False until the first reseed or reset; until then every Step resets all legs under the
        /// current pose.
        /// </summary>
        private bool _seeded;

        public int LegCount => _legs.Length;
        public int AirborneCount { get; private set; }
        /// <summary>
        /// Recovery feet count as airborne, so only Stance feet give support.
        /// </summary>
        public int SupportCount => LegCount - AirborneCount;
        /// <summary>
        /// Set when the body motion falls outside the gait envelope or a foot had to be placed
        /// without an accepted contact.
        /// </summary>
        public bool EnvelopeExceeded { get; private set; }
        public int RecoveryCount { get; private set; }
        public int ReplantCount { get; private set; }
        public bool ResetThisStep { get; private set; }
        public int GlobalResetCount { get; private set; }
        public GaitProfile ActiveGaitProfile { get; private set; }
        public float CurrentCadenceCyclesPerSecond { get; private set; }
        public int UrgentLiftCount { get; private set; }
        public int ExplicitStanceBreakCount { get; private set; }
        /// <summary>
        /// When true, Step still advances swings and replants recovering feet but starts no new
        /// swing.
        /// </summary>
        public bool CadenceHeld { get; set; }

        /// <summary>
        /// The smallest SafeReach over all legs; with reaches 0.5 and 0.3 and ReachMargin 0.08 this
        /// gives min(0.42, 0.24) = 0.24.
        /// </summary>
        public float HitchAnchorDisplacementLimit
        {
            get
            {
                float limit = float.PositiveInfinity;
                for (int i = 0; i < LegCount; i++)
                    limit = Math.Min(limit, SafeReach(i));
                return limit;
            }
        }

        /// <summary>
        /// Eight legs may have four feet airborne; any other count allows at most three and always
        /// keeps one planted, so six legs give 3, three legs give 2 and one leg gives 0.
        /// </summary>
        private int AirborneLimit => LegCount == 8 ? 4 : Math.Min(3, LegCount - 1);
        /// <summary>
        /// Tetrapod stepping lifts whole alternating groups and needs both eight legs and a gait
        /// that lets four feet be airborne at once.
        /// </summary>
        private bool UsesTetrapods => LegCount == 8 && ActiveGaitProfile.MaxAirborne == 4;

        /// <summary>
        /// Group 0 or 1 for eight legs; -1 for any other leg count.
        /// </summary>
        public int GetLegGroup(int index) => _groups[index];

        public FootPlanner(LegDefinition[] legs, GaitSettings settings)
        {
            // Every per-leg array below is sized from this count, and LegCount reads _legs, so the
            // leg array must be filled before AirborneLimit or UsesTetrapods are used.
            if (legs == null || legs.Length == 0) throw new ArgumentException("At least one leg is required.", nameof(legs));
            _legs = new LegDefinition[legs.Length];
            _restHomes = new Vec3[legs.Length];
            _restBearings = new Vec3[legs.Length];
            _feet = new LegState[legs.Length];
            _order = new int[legs.Length]; _groups = new int[legs.Length]; _reachValid = new bool[legs.Length];
            _previousHips = new Vec3[legs.Length]; _hipVelocities = new Vec3[legs.Length];
            _candidates = new StepCandidate[legs.Length];
            for (int i = 0; i < legs.Length; i++)
            {
                _restHomes[i] = legs[i].HomeLocal;
                Vec3 outward = legs[i].HomeLocal - legs[i].HipLocal;
                // Only the horizontal part of the hip-to-home offset sets the bearing; hip (0.1,
                // 0, 0) and home (0.4, -0.3, 0) give (1, 0, 0), and a home straight below the hip
                // falls back to forward.
                _restBearings[i] = new Vec3(outward.X, 0, outward.Z).NormalizedOr(Vec3.Forward);
                // Each leg is rebuilt from its home, hip and reach values; HomeLocal is
                // overwritten by FitHome once the settings are known.
                _legs[i] = new LegDefinition(legs[i].HomeLocal, legs[i].HipLocal, legs[i].MaxReach, legs[i].MinReach);
                // Groups stay -1 unless BindGroups runs for eight legs.
                _groups[i] = -1;
                _reachValid[i] = true;
            }
            // Each setting is passed through MotionMath.Valid with a default and bounds before any
            // derived value reads it.
            settings.StepDistance = MotionMath.Valid(settings.StepDistance, .22f, .010f, 10);
            settings.HeadingThreshold = MotionMath.Valid(settings.HeadingThreshold, .30f, .010f, (float)Math.PI);
            settings.SwingSeconds = MotionMath.Valid(settings.SwingSeconds, .24f, .04f, 2);
            settings.SwingHeight = MotionMath.Valid(settings.SwingHeight, .12f, 0, 2);
            settings.ReachMargin = MotionMath.Valid(settings.ReachMargin, .08f, .001f, 1);
            settings.ResetGap = MotionMath.Valid(settings.ResetGap, .30f, .010f, 1);
            settings.ContactRefreshSeconds = MotionMath.Valid(settings.ContactRefreshSeconds, .20f, .020f, 2);
            settings.MaxGroundSlopeRadians = MotionMath.Valid(settings.MaxGroundSlopeRadians, .70f, 0, 1.4f);
            settings.MaxContactError = MotionMath.Valid(settings.MaxContactError, .03f, .001f, .20f);
            settings.NeutralReachFraction = GaitSettings.ValidNeutralReachFraction(settings.NeutralReachFraction);
            // MaxAirborne is kept between 0 and the leg-count limit, so it can never exceed what
            // AirborneLimit allows.
            settings.MaxAirborne = Math.Max(0, Math.Min(settings.MaxAirborne, AirborneLimit));
            _settings = settings;
            // A slope limit of 0.70 rad gives a minimum normal Y of about 0.765.
            _minimumNormalY = (float)Math.Cos(settings.MaxGroundSlopeRadians);
            // FitHome reads NeutralReachFraction and ReachMargin through _settings, so it must run
            // after _settings is assigned.
            for (int i = 0; i < legs.Length; i++) FitHome(i);
            // Installs a default walking gait; ApplyGait computes cadence with ground speed still
            // 0, so cadence starts at the 1.1 cycles per second minimum.
            ApplyGait(new GaitProfile
            {
                Envelope = MovementEnvelope.Walk,
                StanceTravelBudget = 0.432f,
                MinCadenceCyclesPerSecond = 1.1f,
                MaxCadenceCyclesPerSecond = 6,
                StepDistance = settings.StepDistance,
                MaxBodyForwardLeanDegrees = 15,
                MaxAirborne = settings.MaxAirborne
            });
            // The stride between successive legs in the lift order must share no factor with the
            // leg count so the sequence visits each leg once; for six legs 4 fails (gcd 2) and 5
            // is used, giving order 0, 5, 4, 3, 2, 1.
            int offset = legs.Length / 2 + 1;
            while (GreatestCommonDivisor(offset, legs.Length) != 1) offset++;
            for (int i = 0, index = 0; i < legs.Length; i++, index = (index + offset) % legs.Length) _order[i] = index;
            // For eight legs BindGroups overwrites this stride order with a hip-sorted order and
            // assigns groups.
            if (LegCount == 8) BindGroups();
        }

        /// <summary>
        /// Normalises a gait profile, makes it active and returns the normalised copy so callers
        /// can see the values actually used.
        /// </summary>
        public GaitProfile ApplyGait(GaitProfile profile)
        {
            profile.Envelope = profile.Envelope.Validated();
            profile.StanceTravelBudget = MotionMath.Valid(profile.StanceTravelBudget, 0.432f, 0.010f, 10);
            profile.MinCadenceCyclesPerSecond = MotionMath.Valid(profile.MinCadenceCyclesPerSecond, 1.1f, 0.1f, 16);
            // The maximum cadence is held at or above the minimum just validated, so the cadence
            // clamp in UpdateCadence always has a non-empty range.
            profile.MaxCadenceCyclesPerSecond = MotionMath.Valid(profile.MaxCadenceCyclesPerSecond, Math.Max(6, profile.MinCadenceCyclesPerSecond), profile.MinCadenceCyclesPerSecond, 16);
            profile.StepDistance = MotionMath.Valid(profile.StepDistance, _settings.StepDistance, .010f, 10);
            profile.MaxBodyForwardLeanDegrees = MotionMath.Valid(profile.MaxBodyForwardLeanDegrees, 15, 0, 89);
            // Limited to the leg-count limit; eight legs with MaxAirborne 4 switch the planner to
            // tetrapod stepping.
            profile.MaxAirborne = Math.Max(0, Math.Min(profile.MaxAirborne, AirborneLimit));
            ActiveGaitProfile = profile;
            // Recomputes cadence and swing timing from the last known ground speed under the new
            // profile.
            UpdateCadence(_groundSpeed);
            return profile;
        }

        /// <summary>
        /// Derives cadence, cycle, lift interval and swing duration from a footprint speed; every
        /// later timing decision reads these fields.
        /// </summary>
        private void UpdateCadence(float speed)
        {
            // Non-finite or negative speeds count as standing still.
            _groundSpeed = MotionMath.IsFinite(speed) ? Math.Max(0, speed) : 0;
            GaitProfile profile = ActiveGaitProfile;
            // Cadence grows with speed: 1.0 per second with budget 0.432 gives 1.0 × 0.72 / 0.432
            // ≈ 1.67 cycles per second, clamped to the profile's range.
            CurrentCadenceCyclesPerSecond = MotionMath.Clamp(_groundSpeed * 0.72f / profile.StanceTravelBudget, profile.MinCadenceCyclesPerSecond, profile.MaxCadenceCyclesPerSecond);
            // In tetrapod mode cadence is capped so one cycle spans at least four samples; at 60
            // samples per second the cap is 15 cycles per second.
            if (UsesTetrapods && _sampleSeconds > 0)
                CurrentCadenceCyclesPerSecond = Math.Min(CurrentCadenceCyclesPerSecond, 1 / (4 * _sampleSeconds));
            _cycleSeconds = 1 / CurrentCadenceCyclesPerSecond;
            // Two groups alternate in a tetrapod cycle, otherwise each leg gets its own lift slot;
            // a 0.6 s cycle on six legs gives 0.1 s between lifts.
            _liftInterval = _cycleSeconds / (UsesTetrapods ? 2 : LegCount);
            // Tetrapod swings last at least two samples and at most SwingSeconds or 28% of the
            // cycle; otherwise a swing is bounded so MaxAirborne overlapping swings fit the lift
            // spacing: interval 0.1 s and MaxAirborne 3 give min(0.24, 0.1 × 3 / 1.05 ≈ 0.286) =
            // 0.24 s.
            _swingSeconds = UsesTetrapods ? Math.Max(2 * _sampleSeconds, Math.Min(_settings.SwingSeconds, SwingFraction * _cycleSeconds)) : Math.Min(_settings.SwingSeconds, _liftInterval * Math.Max(1, profile.MaxAirborne) / 1.05f);
        }

        /// <summary>
        /// Returns the speed of the fastest-moving home point: body velocity plus the yaw-induced
        /// velocity at each home, using observed rates when the sample has them.
        /// </summary>
        private float ObservedFootprintSpeed(MotionSample motion)
        {
            Vec3 rawVelocity = motion.HasObservedRates ? motion.ObservedVelocity : motion.Velocity;
            float rawYaw = motion.HasObservedRates ? motion.ObservedYawRate : motion.YawRate;
            float heading = motion.HasObservedRates ? motion.ObservedHeadingRadians : motion.HeadingRadians;
            // The horizontal velocity is rotated into the body frame by the negative heading so it
            // can be combined with the body-local home levers.
            Vec3 body = Vec3.RotateYaw(new Vec3(rawVelocity.X, 0, rawVelocity.Z), -heading);
            float highest = body.LengthSquared;
            if (MotionMath.IsFinite(rawYaw) && rawYaw != 0)
            {
                for (int i = 0; i < LegCount; i++)
                {
                    Vec3 lever = _legs[i].HomeLocal;
                    // Yaw adds a tangential speed at each home; with no translation, yaw 1 rad/s
                    // and home (0.4, 0, 0.3) give (0.3, -0.4), a speed of 0.5.
                    float vx = body.X + lever.Z * rawYaw, vz = body.Z - lever.X * rawYaw;
                    highest = Math.Max(highest, vx * vx + vz * vz);
                }
            }
            return (float)Math.Sqrt(highest);
        }

        /// <summary>
        /// Sorts the eight legs into two sides by hip X, orders each side fore to aft, and
        /// alternates groups along each side so legs at the same rank on opposite sides fall into
        /// opposite groups.
        /// </summary>
        private void BindGroups()
        {
            // Insertion sort by hip X (ties broken by Z, then Y); the four lowest-X hips form the
            // first side.
            for (int i = 0; i < LegCount; i++) _order[i] = i;
            for (int cursor = 1; cursor < LegCount; cursor++)
            {
                int leg = _order[cursor], slot = cursor;
                while (slot > 0 && CompareHip(leg, _order[slot - 1], false) < 0) _order[slot] = _order[--slot];
                _order[slot] = leg;
            }
            for (int side = 0; side < 2; side++)
            {
                int first = side * 4;
                // Within a side, hips are sorted by descending Z.
                for (int cursor = first + 1; cursor < first + 4; cursor++)
                {
                    int leg = _order[cursor], slot = cursor;
                    while (slot > first && CompareHip(leg, _order[slot - 1], true) < 0) _order[slot] = _order[--slot];
                    _order[slot] = leg;
                }
                for (int position = first; position < first + 4; position++)
                    _groups[_order[position]] = (position - first + side) & 1;
            }
        }

        /// <summary>
        /// Orders two hips for BindGroups by X ascending, or by Z descending when foreAft is set,
        /// falling back to the other axis and then to Y.
        /// </summary>
        private int CompareHip(int a, int b, bool foreAft)
        {
            Vec3 left = _legs[a].HipLocal, right = _legs[b].HipLocal;
            int result = foreAft ? right.Z.CompareTo(left.Z) : left.X.CompareTo(right.X);
            if (result == 0) result = foreAft ? left.X.CompareTo(right.X) : right.Z.CompareTo(left.Z);
            if (result == 0) result = left.Y.CompareTo(right.Y);
            // Two identical hips would make the grouping ambiguous, so eight-leg planners need
            // distinct hip positions.
            if (result == 0) throw new ArgumentException("Eight-leg gait requires distinct bound hip positions.");
            return result;
        }

        /// <summary>
        /// Sets a leg's reach band from its two segment lengths; upper 0.3 and lower 0.2 give
        /// MaxReach 0.5 and MinReach 0.1. Returns false and disables the leg when the lengths are
        /// non-finite, nearly zero, or sum past 100.
        /// </summary>
        public bool UpdateReach(int legIndex, float upperLength, float lowerLength)
        {
            float maximum = upperLength + lowerLength;
            bool valid = MotionMath.IsFinite(upperLength) && MotionMath.IsFinite(lowerLength) &&
                         upperLength > 0.00001f && lowerLength > 0.00001f && maximum <= 100f;
            bool current = _reachValid[legIndex];
            // A rejected update keeps the old definition but marks the leg unreachable, so every
            // reach test and support target skips it.
            _reachValid[legIndex] = valid;
            if (valid)
            {
                float minimum = Math.Abs(upperLength - lowerLength);
                LegDefinition leg = _legs[legIndex];
                // The home is refit only when the band changes or the leg is becoming valid again,
                // which avoids needless work on repeated identical calls.
                if (!current || leg.MaxReach != maximum || leg.MinReach != minimum)
                {
                    // Rebuilt from the rest home rather than the current fitted home, so repeated
                    // refits do not drift.
                    _legs[legIndex] = new LegDefinition(_restHomes[legIndex], leg.HipLocal, maximum, minimum);
                    FitHome(legIndex);
                }
            }
            return valid;
        }

        /// <summary>
        /// Moves a leg's home horizontally along its rest bearing, keeping the original height
        /// offset, so its distance from the hip lies between MinReach and the neutral reach.
        /// </summary>
        private void FitHome(int i)
        {
            LegDefinition leg = _legs[i];
            Vec3 offset = _restHomes[i] - leg.HipLocal;
            float radius = (float)Math.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
            float fittedRadius = FitHorizontalRadius(i, radius, offset.Y);
            Vec3 bearing = _restBearings[i];
            Vec3 fitted = leg.HipLocal + new Vec3(bearing.X * fittedRadius, offset.Y, bearing.Z * fittedRadius);
            _legs[i] = new LegDefinition(fitted, leg.HipLocal, leg.MaxReach, leg.MinReach);
        }

        /// <summary>
        /// Clamps a horizontal radius so that, together with the given vertical offset, the 3D
        /// distance stays between MinReach and NeutralReach; neutral 0.3 and vertical -0.24 allow
        /// at most 0.18. When the two limits conflict the MinReach side wins.
        /// </summary>
        private float FitHorizontalRadius(int i, float originalRadius, float vertical)
        {
            float neutral = NeutralReach(i);
            float maximumRadius = (float)Math.Sqrt(Math.Max(0, neutral * neutral - vertical * vertical));
            float minimumRadius = (float)Math.Sqrt(Math.Max(0, (_legs[i].MinReach + 0.00002f) * (_legs[i].MinReach + 0.00002f) - vertical * vertical));
            return Math.Max(minimumRadius, Math.Min(maximumRadius, originalRadius));
        }

        /// <summary>
        /// Applies the same reach fit to a predicted touchdown point around a predicted hip,
        /// keeping the target's height and its horizontal direction from the hip.
        /// </summary>
        private Vec3 FitPredictedHome(int i, Vec3 hip, Vec3 target, float heading)
        {
            Vec3 offset = target - hip;
            float radius = (float)Math.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
            float fittedRadius = FitHorizontalRadius(i, radius, offset.Y);
            // A target almost straight above or below the hip has no usable horizontal direction,
            // so the rest bearing turned by the heading is used instead.
            if (radius <= 0.000001f)
            {
                Vec3 bearing = Vec3.RotateYaw(_restBearings[i], heading);
                return new Vec3(hip.X + bearing.X * fittedRadius, target.Y, hip.Z + bearing.Z * fittedRadius);
            }
            float scale = fittedRadius / radius;
            return new Vec3(hip.X + offset.X * scale, target.Y, hip.Z + offset.Z * scale);
        }

        /// <summary>
        /// Copies one foot for callers; the swing fraction runs 0 to 1 only in Swing, and Revision
        /// increases on every plant, so a changed Revision marks a new contact.
        /// </summary>
        public FootState GetFoot(int index)
        {
            LegState foot = _feet[index];
            return new FootState(foot.Position, foot.Contact, foot.Normal, foot.Phase, foot.Recovery, foot.Phase == FootPhase.Swing ? MotionMath.Clamp(foot.Elapsed / foot.Duration, 0, 1) : 0, foot.Revision);
        }

        /// <summary>
        /// Tests whether moving the hips from baselineHips to candidateHips keeps every stance
        /// contact and the rest of every swing path within reach; Recovery feet are ignored.
        /// swingAdvanceSeconds looks ahead along the swings, and preserveReserve additionally
        /// forbids using up reach margin the baseline still had.
        /// </summary>
        public bool PreservesPlannedReach(Vec3[] baselineHips, Vec3[] candidateHips, bool preserveReserve = true, float swingAdvanceSeconds = 0)
        {
            if (baselineHips == null || baselineHips.Length != LegCount) throw new ArgumentException("One baseline hip per leg is required.", nameof(baselineHips));
            if (candidateHips == null || candidateHips.Length != LegCount) throw new ArgumentException("One candidate hip per leg is required.", nameof(candidateHips));
            for (int leg = 0; leg < LegCount; leg++)
            {
                LegState foot = _feet[leg];
                if (foot.Phase == FootPhase.Recovery) continue;
                Vec3 baselineHip = baselineHips[leg], candidateHip = candidateHips[leg];
                // Without reserve checking the baseline hip is never read, so only the candidate
                // must be finite.
                if (!_reachValid[leg] || !candidateHip.IsFinite || (preserveReserve && !baselineHip.IsFinite)) return false;
                if (foot.Phase == FootPhase.Stance)
                {
                    if (!PreservesReachPoint(leg, baselineHip, candidateHip, foot.Contact, preserveReserve)) return false;
                    continue;
                }
                // Only the part of the swing still ahead is checked: from the current point
                // through any apex not yet passed to the target.
                float progress = MotionMath.Clamp((foot.Elapsed + swingAdvanceSeconds) / foot.Duration, 0, 1);
                Vec3 controlPoint = SwingPosition(foot.Start, foot.Target, progress);
                if (!PreservesReachPoint(leg, baselineHip, candidateHip, controlPoint, preserveReserve)) return false;
                float hipY = Math.Max(foot.Start.Y, foot.Target.Y) + _settings.SwingHeight;
                // Before the first quarter the path still rises to the apex above the start;
                // before three quarters it still crosses to the apex above the target.
                if (progress < 0.25f)
                {
                    Vec3 apex = new Vec3(foot.Start.X, hipY, foot.Start.Z);
                    if (!PreservesReachSegment(leg, baselineHip, candidateHip, controlPoint, apex, preserveReserve)) return false;
                    controlPoint = apex;
                }
                if (progress < 0.75f)
                {
                    Vec3 apex = new Vec3(foot.Target.X, hipY, foot.Target.Z);
                    if (!PreservesReachSegment(leg, baselineHip, candidateHip, controlPoint, apex, preserveReserve)) return false;
                    controlPoint = apex;
                }
                if (!PreservesReachSegment(leg, baselineHip, candidateHip, controlPoint, foot.Target, preserveReserve)) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks one point against the candidate hip's hard band, then, with reserve, against
        /// limits built from the baseline. With MinReach 0.1, MaxReach 0.5 and margin 0.08, a
        /// baseline distance of 0.45 lets the candidate reach 0.45 but not 0.46, while a baseline
        /// of 0.3 allows up to SafeReach 0.42.
        /// </summary>
        private bool PreservesReachPoint(int i, Vec3 baselineHip, Vec3 candidateHip, Vec3 point, bool preserveReserve)
        {
            float candidate = (candidateHip - point).Length;
            float minimum = _legs[i].MinReach + 0.00001f, maximum = _legs[i].MaxReach - 0.00001f;
            if (!MotionMath.IsFinite(candidate) || candidate < minimum || candidate > maximum) return false;
            if (!preserveReserve) return true;
            float baseline = (baselineHip - point).Length;
            // The reserve margin is capped at 20% of MaxReach, matching SafeReach.
            float margin = Math.Min(_settings.ReachMargin, _legs[i].MaxReach * 0.2f);
            return MotionMath.IsFinite(baseline) && candidate >= Math.Max(minimum, Math.Min(baseline, minimum + margin)) &&
                   candidate <= Math.Min(maximum, Math.Max(baseline, SafeReach(i)));
        }

        /// <summary>
        /// Checks a straight path piece: its end point must pass the point test, and its closest
        /// approach to the candidate hip must clear MinReach, or, with reserve, must not come
        /// closer than the baseline did while inside the margin.
        /// </summary>
        private bool PreservesReachSegment(int i, Vec3 baselineHip, Vec3 candidateHip, Vec3 start, Vec3 end, bool preserveReserve)
        {
            if (!PreservesReachPoint(i, baselineHip, candidateHip, end, preserveReserve)) return false;
            float minimum = _legs[i].MinReach + 0.00001f;
            if (preserveReserve)
            {
                float baseline = DistanceToSegment(baselineHip, start, end);
                float maximum = Math.Min(_settings.ReachMargin, _legs[i].MaxReach * 0.2f);
                minimum = Math.Max(minimum, Math.Min(baseline, minimum + maximum));
            }
            return DistanceToSegment(candidateHip, start, end) >= minimum;
        }

        /// <summary>
        /// For tetrapod gaits only, picks one group whose stance must break before a reseed: the
        /// group with stance feet beyond horizontal reach or with lowered swings, or else the group
        /// of raised swings. It gives up when the feet point at two different groups, then moves
        /// that group and all raised swings into Recovery.
        /// </summary>
        public void PrepareStanceReseed(Vec3[] hips)
        {
            if (hips == null || hips.Length != LegCount) throw new ArgumentException("One hip per leg is required.", nameof(hips));
            if (!_seeded || !UsesTetrapods) return;
            int stanceGroup = -1, swingGroup = -1;
            for (int i = 0; i < LegCount; i++)
            {
                LegState foot = _feet[i];
                if (foot.Phase == FootPhase.Recovery) continue;
                if (IsRaisedSwing(foot))
                {
                    // Raised swings from two groups cannot be settled by releasing one group, so
                    // nothing changes.
                    if (swingGroup >= 0 && swingGroup != _groups[i]) return;
                    swingGroup = _groups[i];
                    continue;
                }
                Vec3 offset = foot.Contact - hips[i];
                float maximum = _legs[i].MaxReach - 0.00001f;
                // The reach test here is horizontal only, against the hips the caller is about to
                // use.
                if (foot.Phase == FootPhase.Swing || offset.X * offset.X + offset.Z * offset.Z > maximum * maximum)
                {
                    if (stanceGroup >= 0 && stanceGroup != _groups[i]) return;
                    stanceGroup = _groups[i];
                }
            }
            if (stanceGroup < 0) stanceGroup = swingGroup;
            if (stanceGroup < 0) return;
            for (int i = 0; i < LegCount; i++)
                if (_groups[i] == stanceGroup || IsRaisedSwing(_feet[i]))
                {
                    _feet[i].Phase = FootPhase.Recovery;
                    // ReleasedForGap marks legs released here, as opposed to raised swings; a
                    // later preserving Reseed treats them as recovery that started in that step.
                    _feet[i].ReleasedForGap = _groups[i] == stanceGroup;
                }
            // The group just released is treated as lifting now, so the other group is due next.
            _nextGroup = 1 - stanceGroup;
        }

        /// <summary>
        /// A swing counts as raised once it has advanced and its foot is more than a quarter of
        /// SwingHeight above the higher end point.
        /// </summary>
        private bool IsRaisedSwing(LegState foot) => foot.Phase == FootPhase.Swing && foot.Elapsed > 0 && foot.Position.Y - Math.Max(foot.Start.Y, foot.Target.Y) > _settings.SwingHeight * .25f;

        /// <summary>
        /// Rebuilds every foot under the current pose. By default a foot keeps its current position
        /// when finite and within neutral reach of its hip, otherwise it goes home. preserveStance
        /// keeps stance contacts the ground still confirms. sampledStanceBreak recovers the other
        /// group first, then lifts up to MaxAirborne legs of the due group straight into swing.
        /// </summary>
        public void Reseed(MotionSample motion, Vec3[] hips, Vec3[] currentFeet, IContactQuery ground, bool preserveStance = false, bool sampledStanceBreak = false)
        {
            ValidateBuffers(hips, ground);
            if (currentFeet == null || currentFeet.Length != LegCount) throw new ArgumentException("One current foot per leg is required.", nameof(currentFeet));
            RecoveryCount = ReplantCount = 0;
            // The due group is captured before _nextGroup changes below; with no tetrapod groups
            // no leg matches it, so every leg is handled in the first pass.
            int stanceGroup = _nextGroup, airborne = 0;
            if (sampledStanceBreak) { ExplicitStanceBreakCount++; preserveStance = false; }
            _nextOrder = 0;
            if (sampledStanceBreak) _nextGroup = 1 - stanceGroup;
            else if (!preserveStance) _nextGroup = 0;
            UpdateCadence(sampledStanceBreak ? ObservedFootprintSpeed(motion) : 0);
            _queryCursor = 0;
            // A normal reseed lets the next Step lift at once, while a stance break waits a full
            // lift interval after the legs it lifts.
            _sinceLift = sampledStanceBreak ? 0 : _liftInterval;
            ResetThisStep = true; GlobalResetCount++; EnvelopeExceeded = false;
            // With a stance break, pass 0 handles legs outside the due group and pass 1 handles
            // the due group; otherwise a single pass handles every leg.
            for (int pass = 0; pass < (sampledStanceBreak ? 2 : 1); pass++)
            for (int i = 0; i < LegCount; i++)
            {
                if (sampledStanceBreak && ((_groups[i] == stanceGroup ? 1 : 0) != pass)) continue;
                _previousHips[i] = hips[i]; _hipVelocities[i] = Vec3.Zero;
                FootRecovery reason = FootRecovery.Reseed;
                // A preserving reseed or a stance break never reuses a loose foot position and
                // starts from the current home instead.
                Vec3 desired = preserveStance || sampledStanceBreak || !currentFeet[i].IsFinite || (currentFeet[i] - hips[i]).Length > NeutralReach(i) ? Home(motion, i, false) : currentFeet[i];
                Vec3 fallback = desired;
                // Only a planted foot of an already seeded planner can keep its contact.
                bool committed = preserveStance && _seeded && _feet[i].Phase == FootPhase.Stance;
                bool released = preserveStance && _feet[i].ReleasedForGap;
                if (committed)
                {
                    if (Reachable(i, hips[i], _feet[i].Contact, false))
                    {
                        ContactQueryResult result = ground.Query(new ContactRequest(i, _feet[i].Contact, true), out GroundContact contact);
                        // The contact survives only if the ground still reports a hit at that
                        // spot, the hit passes the slope and reach tests, and it lies within
                        // MaxContactError of the stored contact.
                        if (result == ContactQueryResult.Hit && AcceptContact(i, hips[i], contact, false) && (contact.Position - _feet[i].Contact).Length <= _settings.MaxContactError)
                        {
                            _feet[i].Position = _feet[i].Contact;
                            _feet[i].Normal = contact.Normal.NormalizedOr(Vec3.Up);
                            _feet[i].ContactAge = 0;
                            _feet[i].Recovery = FootRecovery.None;
                            continue;
                        }
                        reason |= result == ContactQueryResult.Deferred ? FootRecovery.QueryDeferred : FootRecovery.ContactLost;
                        // A nearby hit becomes the fallback so recovery can hover over real
                        // ground.
                        if (result == ContactQueryResult.Hit && contact.Position.IsFinite) fallback = contact.Position;
                    }
                    else reason |= FootRecovery.Unreachable;
                }
                int revision = _feet[i].Revision;
                // LiftAge 10 makes the leg count as long since its last lift. Revision is carried
                // over so it keeps increasing, and recovery marked as started this step prevents
                // an immediate replant in Recover.
                _feet[i] = new LegState { Phase = FootPhase.Recovery, Normal = Vec3.Up, Recovery = reason, LiftAge = 10, Revision = revision, RecoveryStartedThisStep = committed || released };
                // airborne counts each due-group leg tried here, so at most MaxAirborne are tried
                // even if some fail.
                if (sampledStanceBreak && _groups[i] == stanceGroup && airborne < ActiveGaitProfile.MaxAirborne)
                {
                    ContactQueryResult result = ground.Query(new ContactRequest(i, desired, false), out GroundContact liftContact);
                    // The lift spot must be acceptable from the current hip and, with margin, from
                    // the hip predicted at the end of the swing, and the whole swing path must be
                    // reachable.
                    if (result == ContactQueryResult.Hit && AcceptContact(i, hips[i], liftContact, false) &&
                        AcceptContact(i, PredictedHip(motion, hips[i], _swingSeconds), liftContact, true) &&
                        CanSwing(i, hips[i], liftContact.Position, liftContact.Position))
                    {
                        _feet[i].Start = liftContact.Position; _feet[i].Target = liftContact.Position;
                        // Start and target coincide, so a swing a quarter done places the foot at
                        // the apex directly above its contact, and it later comes down on the same
                        // spot.
                        _feet[i].Duration = _swingSeconds; _feet[i].Elapsed = _swingSeconds * .25f;
                        _feet[i].Position = SwingPosition(liftContact.Position, liftContact.Position, .25f);
                        _feet[i].Phase = FootPhase.Swing; _feet[i].LiftAge = 0; _feet[i].Recovery = FootRecovery.None;
                    }
                    else
                    {
                        if (result == ContactQueryResult.Hit && liftContact.Position.IsFinite) fallback = liftContact.Position;
                        _feet[i].RecoveryStartedThisStep = true;
                        // A failed lift waits in Recovery; RecoveryPredictsStance makes Recover
                        // aim for a Touchdown point on later steps.
                        _feet[i].RecoveryPredictsStance = true;
                        _feet[i].Recovery |= result == ContactQueryResult.Hit ? FootRecovery.ContactLost : result == ContactQueryResult.Deferred ? FootRecovery.QueryDeferred : FootRecovery.Unreachable;
                        SetUnsupportedPosition(i, motion, hips[i], fallback + Vec3.Up * _settings.SwingHeight);
                        RecoveryCount++;
                    }
                    airborne++;
                }
                else Recover(i, motion, hips[i], fallback, ground);
            }
            _seeded = true; Recount();
            // A reseed can leave more feet off the ground than the gait allows; that is reported
            // through EnvelopeExceeded.
            EnvelopeExceeded = AirborneCount > ActiveGaitProfile.MaxAirborne;
        }

        /// <summary>
        /// Advances the planner by one sample. Order: reset checks, envelope and cadence, per-leg
        /// swing and stance updates, an airborne-limit reset, recovery replants, then at most one
        /// new lift or one tetrapod group lift.
        /// </summary>
        public void Step(MotionSample motion, Vec3[] hips, float deltaSeconds, IContactQuery ground)
        {
            ValidateBuffers(hips, ground);
            ResetThisStep = false;
            // A non-finite pose only sets the flag and leaves every foot unchanged.
            if (!motion.Position.IsFinite || !MotionMath.IsFinite(motion.HeadingRadians)) { EnvelopeExceeded = true; return; }
            // A first call, a requested reset, a non-finite step or a gap longer than ResetGap all
            // rebuild every leg instead of stepping.
            if (!_seeded || motion.RequiresReset || !MotionMath.IsFinite(deltaSeconds) || deltaSeconds > _settings.ResetGap) { ResetUnderPose(motion, hips, ground, true); return; }
            // Zero or negative steps do nothing after the reset checks.
            if (deltaSeconds <= 0) return;
            _sampleSeconds = deltaSeconds;
            EnvelopeExceeded = (motion.HasObservedRates && !ActiveGaitProfile.Envelope.Contains(motion.ObservedVelocity, motion.ObservedHeadingRadians, motion.ObservedYawRate, motion.ObservedVelocityError, motion.ObservedYawRateError)) ||
                               (!motion.HasObservedRates && !ActiveGaitProfile.Envelope.Contains(motion.Velocity, motion.HeadingRadians, motion.YawRate, Vec3.Zero, 0));
            UpdateCadence(ObservedFootprintSpeed(motion));
            // Waiting time is capped at one interval plus this step, so a long pause cannot bank
            // several lifts; interval 0.1 s and step 1/60 s cap it near 0.117 s.
            _sinceLift = Math.Min(_sinceLift + deltaSeconds, _liftInterval + deltaSeconds);
            // Read before any foot changes, so legs already swinging over the limit, as after a
            // stance break, are tolerated this step.
            int preservedLimit = Math.Max(ActiveGaitProfile.MaxAirborne, _swingCount);
            for (int i = 0; i < LegCount; i++)
            {
                _feet[i].RecoveryStartedThisStep = false;
                _feet[i].LiftAge = Math.Min(_feet[i].LiftAge + deltaSeconds, 10);
                // Hip velocity is a finite difference; a hip moving 0.02 in 1/60 s gives 1.2 per
                // second, and any non-finite hip gives zero.
                _hipVelocities[i] = hips[i].IsFinite && _previousHips[i].IsFinite ? (hips[i] - _previousHips[i]) / deltaSeconds : Vec3.Zero;
                _previousHips[i] = hips[i];
            }
            for (int ordinal = 0; ordinal < LegCount; ordinal++)
            {
                // Starting from a rotating leg spreads ground queries fairly when a query source
                // defers.
                int i = (ordinal + _queryCursor) % LegCount;
                // Recovery flags report only this step's reasons; later calls in this Step add
                // them again.
                _feet[i].Recovery = FootRecovery.None;
                if (_feet[i].Phase == FootPhase.Stance)
                {
                    if (!Reachable(i, hips[i], _feet[i].Contact, false)) BeginRecovery(i, FootRecovery.Unreachable);
                    else ValidateStance(i, hips[i], deltaSeconds, ground);
                }
                else if (_feet[i].Phase == FootPhase.Swing) AdvanceSwing(i, motion, hips[i], deltaSeconds, ground);
            }
            _queryCursor = (_queryCursor + 1) % LegCount; Recount();
            // More feet off the ground than tolerated triggers a partial reset of the non-stance
            // legs.
            if (AirborneCount > preservedLimit) { ResetUnderPose(motion, hips, ground, false); EnvelopeExceeded = true; return; }
            for (int i = 0; i < LegCount; i++)
            {
                int replacement = (i + _queryCursor) % LegCount;
                // Recovering legs aim for the predicted home so they land where the body will be.
                if (_feet[replacement].Phase == FootPhase.Recovery) Recover(replacement, motion, hips[replacement], PredictedHome(motion, replacement, hips[replacement]), ground);
            }
            Recount();
            // No new lift while cadence is held or the airborne limit is already reached.
            if (CadenceHeld || AirborneCount >= ActiveGaitProfile.MaxAirborne) return;
            if (UsesTetrapods) { StepTetrapod(motion, hips, deltaSeconds, ground); return; }
            int count = 0;
            for (int scan = 0; scan < LegCount; scan++)
            {
                int position = (_nextOrder + scan) % LegCount, i = _order[position];
                if (_feet[i].Phase != FootPhase.Stance) continue;
                // timing is how long this leg must still wait, for the shared lift slot and for
                // its own cycle; urgent is how long its contact can stay in reach. Interval 0.1,
                // sinceLift 0.04, cycle 0.6 and LiftAge 0.5 give timing max(0.06, 0.1) = 0.1.
                float urgent = ReachDeadline(i, hips[i], motion), timing = Math.Max(_liftInterval - _sinceLift, _cycleSeconds - _feet[i].LiftAge);
                // A leg is urgent when its contact would leave reach before its turn plus one
                // step; a deadline of 0.11 s with timing 0.1 and a 1/60 s step qualifies.
                bool urgentReady = urgent <= Math.Max(0, timing) + deltaSeconds;
                if (timing > 0 && !urgentReady) continue;
                Vec3 desired = Touchdown(motion, i, hips[i]);
                Vec3 delta = _feet[i].Contact - desired;
                bool moved = delta.X * delta.X + delta.Z * delta.Z >= ActiveGaitProfile.StepDistance * ActiveGaitProfile.StepDistance;
                bool headingChanged = Math.Abs(MotionMath.WrapAngle(motion.HeadingRadians - _feet[i].PlantedHeading)) >= _settings.HeadingThreshold;
                bool needsReach = !Reachable(i, hips[i], _feet[i].Contact, true);
                // A due leg still stays planted unless its contact is a full StepDistance from the
                // touchdown point, the heading has turned past HeadingThreshold, the contact is
                // outside safe reach, or it is urgent.
                if (!moved && !headingChanged && !needsReach && !urgentReady) continue;
                // Urgent is recorded only for lifts that come before the leg's normal turn.
                StepCandidate candidate = new StepCandidate { Order = position, Desired = desired, Deadline = urgent, Urgent = urgentReady && timing > 0 };
                int insert = count++;
                // Insertion keeps candidates ordered by deadline, so the leg closest to losing
                // reach is tried first.
                while (insert > 0 && _candidates[insert - 1].Deadline > candidate.Deadline) { _candidates[insert] = _candidates[insert - 1]; insert--; }
                _candidates[insert] = candidate;
            }
            for (int candidateIndex = 0; candidateIndex < count; candidateIndex++)
            {
                StepCandidate candidate = _candidates[candidateIndex];
                int i = _order[candidate.Order]; Vec3 desired = candidate.Desired;
                ContactQueryResult result = ground.Query(new ContactRequest(i, desired, false), out GroundContact proposed);
                // The first candidate whose ground hit is reachable with margin and whose whole
                // swing path fits is lifted; the others wait.
                if (result == ContactQueryResult.Hit && AcceptContact(i, hips[i], proposed, true) &&
                    CanSwing(i, hips[i], _feet[i].Position, proposed.Position))
                {
                    _feet[i].Start = _feet[i].Position; _feet[i].Target = proposed.Position; _feet[i].Elapsed = 0;
                    // Durations vary by leg index modulo 3 (0.95, 1.0 or 1.05 of the swing time),
                    // so swings do not all land in the same step.
                    _feet[i].Duration = _swingSeconds * (.95f + .05f * (i % 3)); _feet[i].Phase = FootPhase.Swing; _feet[i].LiftAge = 0;
                    if (candidate.Urgent) UrgentLiftCount++;
                    // One interval is subtracted rather than zeroing the timer, so leftover
                    // waiting time carries over, and the next scan starts after the lifted leg.
                    _sinceLift = Math.Max(0, _sinceLift - _liftInterval); _nextOrder = (candidate.Order + 1) % LegCount; Recount(); return;
                }
            }
        }

        /// <summary>
        /// Lifts one group of four legs together. It continues a group already airborne only on a
        /// regular beat, or starts the group with the earliest reach deadline early when that
        /// deadline is close.
        /// </summary>
        private void StepTetrapod(MotionSample motion, Vec3[] hips, float seconds, IContactQuery ground)
        {
            // The tiny tolerance lets a lift happen when rounding leaves the timer just short of
            // the interval.
            bool regular = _sinceLift + 0.000001f >= _liftInterval;
            int activeGroup = -1;
            for (int i = 0; i < LegCount; i++) if (_feet[i].Phase != FootPhase.Stance)
            {
                // Feet off the ground in both groups means the groups are mixed, so no group is
                // lifted this step.
                if (activeGroup >= 0 && activeGroup != _groups[i]) return;
                activeGroup = _groups[i];
            }
            int group = _nextGroup; bool urgentGroup = false;
            float swingSeconds = _swingSeconds;
            if (activeGroup < 0)
            {
                // With no group airborne, a stance deadline within the threshold (one swing plus a
                // step on a regular beat, else one step) selects that leg's group; each closer
                // deadline replaces the choice.
                float nextDeadline = float.PositiveInfinity, oppositeDeadline = float.PositiveInfinity, earliest = regular ? _swingSeconds + seconds : seconds;
                for (int i = 0; i < LegCount; i++) if (_feet[i].Phase == FootPhase.Stance)
                {
                    float deadline = ReachDeadline(i, hips[i], motion);
                    if (_groups[i] == 0) nextDeadline = Math.Min(nextDeadline, deadline);
                    else oppositeDeadline = Math.Min(oppositeDeadline, deadline);
                    // Lifting off the beat, or lifting the group that is not due, counts as
                    // urgent.
                    if (deadline <= earliest) { earliest = deadline; group = _groups[i]; urgentGroup = !regular || group != _nextGroup; }
                }
                if (urgentGroup)
                {
                    float otherGroupDeadline = group == 0 ? oppositeDeadline : nextDeadline;
                    // An urgent swing is shortened so it can land before the other group's
                    // earliest deadline; a deadline of 0.11 s at 1/60 s steps gives floor(6.6) - 1
                    // = 5 steps, about 0.083 s.
                    int opportunities = (int)Math.Floor(otherGroupDeadline / seconds) - 1;
                    if (opportunities >= 2) swingSeconds = Math.Min(swingSeconds, opportunities * seconds);
                }
            }
            // Nothing starts without a regular beat or an urgent group, and an airborne group
            // other than the chosen one blocks the lift.
            if ((!regular && !urgentGroup) || (activeGroup >= 0 && activeGroup != group)) return;
            bool outsideEnvelope = false;
            // Touchdown targets are computed once per group leg and kept in _candidates for the
            // lift scan below.
            for (int i = 0; i < LegCount; i++) if (_groups[i] == group && _feet[i].Phase == FootPhase.Stance)
            {
                Vec3 desired = Touchdown(motion, i, hips[i]); _candidates[i].Desired = desired;
                Vec3 delta = _feet[i].Contact - desired;
                bool headingChanged = Math.Abs(MotionMath.WrapAngle(motion.HeadingRadians - _feet[i].PlantedHeading)) >= _settings.HeadingThreshold;
                outsideEnvelope |= delta.X * delta.X + delta.Z * delta.Z >= ActiveGaitProfile.StepDistance * ActiveGaitProfile.StepDistance ||
                    headingChanged || ReachDeadline(i, hips[i], motion) <= _liftInterval + seconds;
            }
            // The group lifts only if at least one of its legs has drifted a full StepDistance,
            // has turned past HeadingThreshold, or would lose reach within about one interval.
            if (!outsideEnvelope) return;
            int started = 0;
            for (int scan = 0; scan < LegCount && AirborneCount < ActiveGaitProfile.MaxAirborne; scan++)
            {
                int position = (_nextOrder + scan) % LegCount, i = _order[position];
                if (_groups[i] != group || _feet[i].Phase != FootPhase.Stance) continue;
                Vec3 desired = _candidates[i].Desired;
                ContactQueryResult result = ground.Query(new ContactRequest(i, desired, false), out GroundContact proposed);
                // A target must be reachable from the current hip and, with margin, from the hip
                // predicted when this swing ends, and the swing path must fit.
                if (result == ContactQueryResult.Hit && AcceptContact(i, hips[i], proposed, false) &&
                    AcceptContact(i, PredictedHip(motion, hips[i], swingSeconds), proposed, true) &&
                    CanSwing(i, hips[i], _feet[i].Position, proposed.Position))
                {
                    _feet[i].Start = _feet[i].Position; _feet[i].Target = proposed.Position; _feet[i].Elapsed = 0; _feet[i].Duration = swingSeconds;
                    _feet[i].Phase = FootPhase.Swing; _feet[i].LiftAge = 0; if (urgentGroup) UrgentLiftCount++; started++; Recount();
                }
            }
            // Timers and the group rotation advance only when at least one leg actually lifted.
            if (started == 0) return;
            _sinceLift = Math.Max(0, _sinceLift - _liftInterval);
            _nextGroup = 1 - group;
            _nextOrder = (_nextOrder + 1) % LegCount;
        }

        /// <summary>
        /// Time until a planted foot leaves its reach band, taken as the earlier of two estimates:
        /// body motion with the yaw lever at this hip, and the hip's measured velocity.
        /// </summary>
        private float ReachDeadline(int i, Vec3 hip, MotionSample motion)
        {
            Vec3 rawVelocity = motion.HasObservedRates ? motion.ObservedVelocity : motion.Velocity;
            float rawYaw = motion.HasObservedRates ? motion.ObservedYawRate : motion.YawRate;
            Vec3 lever = hip - motion.Position;
            // Yaw adds (lever.Z × yaw, 0, -lever.X × yaw) to the velocity at the hip's offset from
            // the body position.
            rawVelocity += new Vec3(lever.Z * rawYaw, 0, -lever.X * rawYaw);
            return Math.Min(ReachDeadline(i, hip, rawVelocity), ReachDeadline(i, hip, _hipVelocities[i]));
        }

        /// <summary>
        /// Solves |hip - contact + velocity × t| = radius for t. Nearly zero speed or a non-finite
        /// velocity never loses reach and returns infinity, and a contact already outside reach
        /// gives 0.
        /// </summary>
        private float ReachDeadline(int i, Vec3 hip, Vec3 velocity)
        {
            double speed = velocity.LengthSquared;
            if (!velocity.IsFinite || speed < 0.00000001) return float.PositiveInfinity;
            Vec3 offset = hip - _feet[i].Contact;
            double dot = Vec3.Dot(offset, velocity), distance = offset.LengthSquared;
            double maximumRadius = _legs[i].MaxReach - 0.00001;
            double discriminant = dot * dot - speed * (distance - maximumRadius * maximumRadius);
            // The later root is when the hip moves past MaxReach; offset (0.3, 0, 0), velocity
            // (0.5, 0, 0) and reach 0.4 give (-0.15 + 0.2) / 0.25 = 0.2 s.
            double earliest = (-dot + Math.Sqrt(Math.Max(0, discriminant))) / speed;
            double minimumRadius = _legs[i].MinReach + 0.00001;
            discriminant = dot * dot - speed * (distance - minimumRadius * minimumRadius);
            // When the hip moves toward the contact (negative dot) and its path enters the
            // MinReach sphere, the earlier entry time can come first.
            if (dot < 0 && discriminant >= 0) earliest = Math.Min(earliest, (-dot - Math.Sqrt(discriminant)) / speed);
            return (float)Math.Max(0, earliest);
        }

        /// <summary>
        /// Returns how far the hips must be lowered, as zero or a negative height change, to keep
        /// each contact and each remaining swing point within MaxReach; swing points follow the
        /// same path pieces as PreservesPlannedReach.
        /// </summary>
        public float PhysicalSupportHeightTarget(Vec3[] hips, float swingAdvanceSeconds = 0)
        {
            float target = 0;
            for (int i = 0; i < LegCount; i++)
            {
                LegState foot = _feet[i];
                if (foot.Phase == FootPhase.Recovery || !_reachValid[i] || !hips[i].IsFinite) continue;
                float progress = foot.Phase == FootPhase.Swing ? MotionMath.Clamp((foot.Elapsed + swingAdvanceSeconds) / foot.Duration, 0, 1) : 0;
                Vec3 controlPoint = foot.Phase == FootPhase.Stance ? foot.Contact : SwingPosition(foot.Start, foot.Target, progress);
                target = Math.Min(target, PhysicalPointHeightBound(i, hips[i], controlPoint));
                if (foot.Phase != FootPhase.Stance)
                {
                    float hipY = Math.Max(foot.Start.Y, foot.Target.Y) + _settings.SwingHeight;
                    if (progress < 0.25f) target = Math.Min(target, PhysicalPointHeightBound(i, hips[i], new Vec3(foot.Start.X, hipY, foot.Start.Z)));
                    if (progress < 0.75f) target = Math.Min(target, PhysicalPointHeightBound(i, hips[i], new Vec3(foot.Target.X, hipY, foot.Target.Z)));
                    target = Math.Min(target, PhysicalPointHeightBound(i, hips[i], foot.Target));
                }
            }
            return target;
        }

        /// <summary>
        /// Highest upward hip shift that keeps the point within MaxReach; hip 0.5 above the point
        /// with horizontal distance 0.3 and reach 0.5 gives -0.5 + 0.4 = -0.1. A point already
        /// horizontally out of reach gives 0.
        /// </summary>
        private float PhysicalPointHeightBound(int i, Vec3 hip, Vec3 point)
        {
            Vec3 offset = point - hip;
            float max = _legs[i].MaxReach - 0.00002f;
            float planar = offset.X * offset.X + offset.Z * offset.Z;
            return planar >= max * max ? 0 : offset.Y + (float)Math.Sqrt(max * max - planar);
        }

        /// <summary>
        /// Returns the lowest height change that would put each stance hip at neutral reach above
        /// its contact with the fitted home's horizontal offset, capped by terrainHeight; with no
        /// contributing leg it returns terrainHeight.
        /// </summary>
        public float NeutralSupportHeightTarget(Vec3[] hips, float terrainHeight)
        {
            float target = float.PositiveInfinity;
            for (int i = 0; i < LegCount; i++)
            {
                if (_feet[i].Phase != FootPhase.Stance || !_reachValid[i] || !hips[i].IsFinite) continue;
                Vec3 outward = _legs[i].HomeLocal - _legs[i].HipLocal;
                float neutral = NeutralReach(i), planar = outward.X * outward.X + outward.Z * outward.Z;
                if (planar >= neutral * neutral) continue;
                // Neutral 0.3 and a horizontal home offset of 0.18 give a vertical of 0.24; a
                // contact at 0 and a hip at 0.2 then give 0.04.
                float vertical = (float)Math.Sqrt(neutral * neutral - planar);
                target = Math.Min(target, _feet[i].Contact.Y - hips[i].Y + vertical);
            }
            return Math.Min(terrainHeight, target);
        }

        /// <summary>
        /// Fits a plane through the stance contacts relative to the root. The tilt is limited to
        /// maxTiltRadians and the height is returned relative to nominalGroundOffset, clamped to
        /// ±maxHeightOffset. With no planted foot it returns an upright plane with zero offset and
        /// zero count.
        /// </summary>
        public SupportPlane GetSupportPlane(Vec3 rootPosition, float nominalGroundOffset, float maxHeightOffset, float maxTiltRadians)
        {
            if (!rootPosition.IsFinite) return new SupportPlane(Vec3.Up, 0, 0);
            double meanX = 0, meanY = 0, meanZ = 0;
            Vec3 normalTotal = Vec3.Zero;
            int planted = 0;
            for (int i = 0; i < LegCount; i++)
                if (_feet[i].Phase == FootPhase.Stance)
                {
                    Vec3 relative = _feet[i].Contact - rootPosition;
                    meanX += relative.X; meanY += relative.Y; meanZ += relative.Z;
                    normalTotal += _feet[i].Normal;
                    planted++;
                }
            // Coordinates are centred on the mean contact before the sums so the least-squares fit
            // stays numerically stable.
            if (planted == 0) return new SupportPlane(Vec3.Up, 0, 0);
            meanX /= planted; meanY /= planted; meanZ /= planted;
            double sumXX = 0, sumXY = 0, sumZZ = 0, sumXH = 0, sumZH = 0;
            for (int i = 0; i < LegCount; i++)
                if (_feet[i].Phase == FootPhase.Stance)
                {
                    Vec3 relative = _feet[i].Contact - rootPosition;
                    double x = relative.X - meanX, h = relative.Y - meanY, z = relative.Z - meanZ;
                    sumXX += x * x; sumXY += x * z; sumZZ += z * z; sumXH += x * h; sumZH += z * h;
                }
            double determinant = sumXX * sumZZ - sumXY * sumXY;
            Vec3 normal = normalTotal.NormalizedOr(Vec3.Up);
            float offset = (float)meanY;
            // The fit needs at least three contacts not lying along one line; otherwise the
            // averaged contact normal and the mean height are used.
            if (planted >= 3 && determinant > 1e-8)
            {
                double slopeX = (sumXH * sumZZ - sumZH * sumXY) / determinant;
                double slopeZ = (sumZH * sumXX - sumXH * sumXY) / determinant;
                // Solves height = slopeX × x + slopeZ × z + offset; contacts rising 0.1 per unit X
                // give a normal along (-0.1, 1, 0).
                normal = new Vec3((float)-slopeX, 1, (float)-slopeZ).NormalizedOr(Vec3.Up);
                // Because coordinates are relative to the root, this intercept is the plane height
                // directly at the root.
                offset = (float)(meanY - slopeX * meanX - slopeZ * meanZ);
            }
            float tilt = MotionMath.Valid(maxTiltRadians, 0, 0, 1.4f);
            if ((float)Math.Acos(MotionMath.Clamp(normal.Y, -1, 1)) > tilt)
                normal = new Vec3(normal.X, 0, normal.Z).NormalizedOr(Vec3.Forward) * (float)Math.Sin(tilt) + Vec3.Up * (float)Math.Cos(tilt);
            float maximumOffset = MotionMath.Valid(maxHeightOffset, 0, 0, 10);
            float expectedOffset = MotionMath.IsFinite(nominalGroundOffset) ? nominalGroundOffset : 0;
            float clampedOffset = MotionMath.Clamp(offset - expectedOffset, -maximumOffset, maximumOffset);
            return new SupportPlane(normal, clampedOffset, planted);
        }

        /// <summary>
        /// Confirms a planted contact with the ground only once every ContactRefreshSeconds,
        /// starting recovery when it moves, fails the tests, or cannot be queried for too long.
        /// </summary>
        private void ValidateStance(int i, Vec3 hip, float seconds, IContactQuery ground)
        {
            _feet[i].ContactAge += seconds;
            if (_feet[i].ContactAge < _settings.ContactRefreshSeconds) return;
            ContactQueryResult result = ground.Query(new ContactRequest(i, _feet[i].Contact, true), out GroundContact contact);
            // Deferred answers leave the age growing, so the query repeats each step; past three
            // refresh periods (0.6 s at 0.2 s) the foot gives up and recovers.
            if (result == ContactQueryResult.Deferred) { _feet[i].Recovery |= FootRecovery.QueryDeferred; if (_feet[i].ContactAge > _settings.ContactRefreshSeconds * 3) BeginRecovery(i, FootRecovery.QueryDeferred); return; }
            if (result != ContactQueryResult.Hit || !AcceptContact(i, hip, contact, false) || (contact.Position - _feet[i].Contact).Length > _settings.MaxContactError) BeginRecovery(i, FootRecovery.ContactLost);
            else { _feet[i].ContactAge = 0; _feet[i].Normal = contact.Normal.NormalizedOr(Vec3.Up); }
        }

        /// <summary>
        /// Moves a swing along its path and plants it at the end if the ground confirms a hit
        /// within MaxContactError of the target. A deferred final query leaves the foot at full
        /// progress to try again next step.
        /// </summary>
        private void AdvanceSwing(int i, MotionSample motion, Vec3 hip, float seconds, IContactQuery ground)
        {
            // The target is checked before moving and the foot after moving, so a hip that moves
            // away aborts the swing before the foot goes past reach.
            if (!Reachable(i, hip, _feet[i].Target, false)) { BeginRecovery(i, FootRecovery.Unreachable); return; }
            _feet[i].Elapsed += seconds; float progress = MotionMath.Clamp(_feet[i].Elapsed / _feet[i].Duration, 0, 1);
            _feet[i].Position = SwingPosition(_feet[i].Start, _feet[i].Target, progress);
            if (!Reachable(i, hip, _feet[i].Position, false)) { BeginRecovery(i, FootRecovery.Unreachable); return; }
            if (progress < 1) return;
            ContactQueryResult result = ground.Query(new ContactRequest(i, _feet[i].Target, true), out GroundContact contact);
            if (result == ContactQueryResult.Deferred) _feet[i].Recovery |= FootRecovery.QueryDeferred;
            else if (result == ContactQueryResult.Hit && AcceptContact(i, hip, contact, false) && (contact.Position - _feet[i].Target).Length <= _settings.MaxContactError) Plant(i, contact, motion.HeadingRadians);
            else BeginRecovery(i, FootRecovery.ContactLost);
        }

        /// <summary>
        /// Three eased pieces: the first quarter rises straight up to the apex above the start, the
        /// middle half crosses at apex height, and the last quarter descends onto the target.
        /// Progress 0.5 lies halfway between the two apexes.
        /// </summary>
        private Vec3 SwingPosition(Vec3 start, Vec3 target, float progress)
        {
            float highestPoint = Math.Max(start.Y, target.Y) + _settings.SwingHeight;
            Vec3 lift = new Vec3(start.X, highestPoint, start.Z), descent = new Vec3(target.X, highestPoint, target.Z);
            if (progress < .25f) return Vec3.Lerp(start, lift, Ease(progress * 4));
            if (progress < .75f) return Vec3.Lerp(lift, descent, Ease((progress - .25f) * 2));
            return Vec3.Lerp(descent, target, Ease((progress - .75f) * 4));
        }

        /// <summary>
        /// Checks the four corners of the swing path against the full reach band, then requires
        /// each straight piece to stay outside MinReach. The reach sphere is convex, so reachable
        /// corners keep the straight pieces inside MaxReach.
        /// </summary>
        private bool CanSwing(int i, Vec3 hip, Vec3 start, Vec3 target)
        {
            float highestPoint = Math.Max(start.Y, target.Y) + _settings.SwingHeight;
            Vec3 lift = new Vec3(start.X, highestPoint, start.Z), descent = new Vec3(target.X, highestPoint, target.Z);
            return Reachable(i, hip, start, false) && Reachable(i, hip, lift, false) && Reachable(i, hip, descent, false) &&
                   Reachable(i, hip, target, false) && ClearsMinimumReach(i, hip, start, lift) &&
                   ClearsMinimumReach(i, hip, lift, descent) && ClearsMinimumReach(i, hip, descent, target);
        }

        private bool ClearsMinimumReach(int i, Vec3 hip, Vec3 start, Vec3 end) => DistanceToSegment(hip, start, end) >= _legs[i].MinReach + 0.00001f;

        /// <summary>
        /// Clamps the projection onto the segment to its ends, so the nearest end is used beyond
        /// them and a zero-length segment measures to its start.
        /// </summary>
        private static float DistanceToSegment(Vec3 hip, Vec3 start, Vec3 end)
        {
            Vec3 segment = end - start;
            float lengthSquared = segment.LengthSquared;
            float fraction = lengthSquared <= 0 ? 0 : MotionMath.Clamp(Vec3.Dot(hip - start, segment) / lengthSquared, 0, 1);
            return (Vec3.Lerp(start, end, fraction) - hip).Length;
        }

        /// <summary>
        /// Smoothstep 3t² - 2t³: 0 stays 0, 0.5 stays 0.5, 1 stays 1, with zero slope at both ends.
        /// </summary>
        private static float Ease(float value) => value * value * (3 - 2 * value);

        /// <summary>
        /// Counts and marks only the transition into recovery; reasons accumulate while a foot
        /// stays there.
        /// </summary>
        private void BeginRecovery(int i, FootRecovery reason)
        {
            if (_feet[i].Phase != FootPhase.Recovery) { RecoveryCount++; _feet[i].RecoveryStartedThisStep = true; }
            _feet[i].Phase = FootPhase.Recovery; _feet[i].Recovery |= reason;
        }

        /// <summary>
        /// Tries to replant a recovering foot near desired, clamped to SafeReach from the hip, or
        /// from the body position when the hip is not finite. A foot whose recovery began this step
        /// never plants immediately; it hovers over any ground hit until a later step.
        /// </summary>
        private void Recover(int i, MotionSample motion, Vec3 hip, Vec3 desired, IContactQuery ground)
        {
            if (_feet[i].RecoveryPredictsStance) desired = Touchdown(motion, i, hip);
            Vec3 anchor = hip.IsFinite ? hip : motion.Position;
            desired = anchor + Vec3.ClampMagnitude(desired - anchor, SafeReach(i));
            ContactQueryResult result = ground.Query(new ContactRequest(i, desired, false), out GroundContact contact);
            bool usable = result == ContactQueryResult.Hit && AcceptContact(i, hip, contact, false);
            // Delaying the replant keeps a foot that just lost contact from landing again within
            // the same step.
            if (!_feet[i].RecoveryStartedThisStep && usable) { Plant(i, contact, motion.HeadingRadians); return; }
            if (!usable) _feet[i].Recovery |= result == ContactQueryResult.Hit ? FootRecovery.ContactLost : result == ContactQueryResult.Deferred ? FootRecovery.QueryDeferred : FootRecovery.Unreachable;
            _feet[i].Phase = FootPhase.Recovery;
            if (result == ContactQueryResult.Hit && contact.Position.IsFinite)
            {
                Vec3 offset = contact.Position - anchor;
                float maximum = _legs[i].MaxReach - 0.00002f, planar = offset.X * offset.X + offset.Z * offset.Z;
                float vertical = (float)Math.Sqrt(Math.Max(0, maximum * maximum - planar));
                // The hover height is SwingHeight above the hit, kept inside the MaxReach sphere;
                // anchor Y 0.4, horizontal distance 0.3 and reach 0.5 allow heights 0 to 0.8.
                float lifted = MotionMath.Clamp(contact.Position.Y + _settings.SwingHeight, anchor.Y - vertical, anchor.Y + vertical);
                float minimum = _legs[i].MinReach + 0.00002f;
                float minimumVertical = (float)Math.Sqrt(Math.Max(0, minimum * minimum - planar));
                // A hover point inside the MinReach sphere is moved above the hip to its edge.
                if (Math.Abs(lifted - anchor.Y) < minimumVertical) lifted = anchor.Y + minimumVertical;
                _feet[i].Position = new Vec3(contact.Position.X, lifted, contact.Position.Z);
                _feet[i].Normal = Vec3.Up;
                EnvelopeExceeded |= !usable;
            }
            else SetUnsupportedPosition(i, motion, hip, desired + Vec3.Up * _settings.SwingHeight);
        }

        /// <summary>
        /// Places a foot with no accepted ground within SafeReach of its anchor and reports the
        /// envelope as exceeded.
        /// </summary>
        private void SetUnsupportedPosition(int i, MotionSample motion, Vec3 hip, Vec3 desired)
        {
            Vec3 anchor = hip.IsFinite ? hip : motion.Position;
            _feet[i].Position = anchor + Vec3.ClampMagnitude(desired - anchor, SafeReach(i));
            _feet[i].Normal = Vec3.Up;
            EnvelopeExceeded = true;
        }

        /// <summary>
        /// Records a new contact; PlantedHeading feeds the heading-change test and the Revision
        /// increase tells GetFoot callers that the contact changed.
        /// </summary>
        private void Plant(int i, GroundContact contact, float heading)
        {
            _feet[i].Position = contact.Position; _feet[i].Contact = contact.Position;
            _feet[i].Normal = contact.Normal.NormalizedOr(Vec3.Up); _feet[i].Phase = FootPhase.Stance;
            _feet[i].PlantedHeading = heading; _feet[i].ContactAge = 0; _feet[i].RecoveryPredictsStance = false; _feet[i].Revision++; ReplantCount++;
        }

        /// <summary>
        /// Re-recovers legs around their current homes. allLegs rebuilds every leg and clears the
        /// started-this-step mark so each may plant at once; otherwise only non-stance legs are
        /// rebuilt, and those that just entered recovery cannot plant until a later step.
        /// </summary>
        private void ResetUnderPose(MotionSample motion, Vec3[] hips, IContactQuery ground, bool allLegs)
        {
            ResetThisStep = true;
            GlobalResetCount++;
            for (int position = 0; position < LegCount; position++)
            {
                int i = (position + _queryCursor) % LegCount;
                _previousHips[i] = hips[i]; _hipVelocities[i] = Vec3.Zero;
                if (!allLegs && _feet[i].Phase == FootPhase.Stance) continue;
                _feet[i].LiftAge = 10; BeginRecovery(i, FootRecovery.Reseed | FootRecovery.EnvelopeExceeded);
                if (allLegs) _feet[i].RecoveryStartedThisStep = false;
                Recover(i, motion, hips[i], Home(motion, i, false), ground);
            }
            _seeded = true; _sinceLift = 0; Recount();
            // A partial reset always reports the envelope as exceeded.
            EnvelopeExceeded = AirborneCount > ActiveGaitProfile.MaxAirborne || !allLegs;
        }

        /// <summary>
        /// Home point for the given pose; with predict set it looks ahead to the middle of the
        /// stance after touchdown. A 0.24 s swing in a 0.6 s cycle looks 0.42 s ahead, with speed
        /// and yaw clamped to the gait envelope.
        /// </summary>
        private Vec3 Home(MotionSample motion, int i, bool predict)
        {
            float seconds = predict ? _swingSeconds + (_cycleSeconds - _swingSeconds) * .5f : 0;
            MovementEnvelope envelope = ActiveGaitProfile.Envelope;
            float yaw = MotionMath.IsFinite(motion.YawRate) ? MotionMath.Clamp(motion.YawRate, -envelope.YawRate, envelope.YawRate) : 0;
            Vec3 velocity = Vec3.ClampMagnitude(motion.Velocity, envelope.MaximumSpeed);
            return motion.Position + velocity * seconds + Vec3.RotateYaw(_legs[i].HomeLocal, motion.HeadingRadians + yaw * seconds);
        }

        /// <summary>
        /// Fits the predicted home around the hip predicted for the same look-ahead time.
        /// </summary>
        private Vec3 PredictedHome(MotionSample motion, int i, Vec3 hip)
        {
            float seconds = _swingSeconds + (_cycleSeconds - _swingSeconds) * .5f;
            float yaw = MotionMath.IsFinite(motion.YawRate) ? MotionMath.Clamp(motion.YawRate, -ActiveGaitProfile.Envelope.YawRate, ActiveGaitProfile.Envelope.YawRate) : 0;
            return FitPredictedHome(i, PredictedHip(motion, hip, seconds), Home(motion, i, true), motion.HeadingRadians + yaw * seconds);
        }

        /// <summary>
        /// Chooses a swing target. Non-tetrapod gaits use the fitted predicted home. Tetrapod gaits
        /// keep the home's sideways offset from the current hip, apply it at the predicted hip,
        /// then shift along the travel direction by the smallest lead that keeps the target
        /// reachable now and after the swing.
        /// </summary>
        private Vec3 Touchdown(MotionSample motion, int i, Vec3 hip)
        {
            float seconds = _swingSeconds + (_cycleSeconds - _swingSeconds) * 0.5f;
            float yaw = MotionMath.IsFinite(motion.YawRate) ? MotionMath.Clamp(motion.YawRate, -ActiveGaitProfile.Envelope.YawRate, ActiveGaitProfile.Envelope.YawRate) : 0;
            float heading = motion.HeadingRadians + yaw * seconds;
            Vec3 hipAtTouchdown = PredictedHip(motion, hip, seconds);
            if (!UsesTetrapods) return FitPredictedHome(i, hipAtTouchdown, Home(motion, i, true), heading);
            Vec3 rawVelocity = motion.HasObservedRates ? motion.ObservedVelocity : motion.Velocity;
            Vec3 forward = new Vec3(rawVelocity.X, 0, rawVelocity.Z);
            if (!forward.IsFinite || forward.LengthSquared < .000001f) return FitPredictedHome(i, hipAtTouchdown, Home(motion, i, true), heading);
            forward = forward.NormalizedOr(Vec3.Forward);
            Vec3 lever = Home(motion, i, false) - hip;
            // The travel-direction part of the lever is removed, so only the sideways placement is
            // kept.
            lever -= forward * Vec3.Dot(lever, forward);
            Vec3 desired = hipAtTouchdown + Vec3.RotateYaw(lever, yaw * seconds);
            desired = FitPredictedHome(i, hipAtTouchdown, desired, heading);
            Vec3 constrainedBase = desired;
            Vec3 constrainedForward = forward;
            LegState foot = _feet[i];
            if (_seeded && foot.Phase != FootPhase.Recovery && foot.Normal.Y > .0001f)
            {
                // The target and the travel direction are projected onto the plane through the
                // current contact with its normal, so the lead follows sloped ground.
                constrainedBase -= Vec3.Up * (Vec3.Dot(foot.Normal, desired - foot.Contact) / foot.Normal.Y);
                constrainedForward = (forward - Vec3.Up * (Vec3.Dot(foot.Normal, forward) / foot.Normal.Y)).NormalizedOr(forward);
            }
            float minimum = float.NegativeInfinity, maximum = float.PositiveInfinity;
            if (ConstrainLead(constrainedBase, constrainedForward, hip, _legs[i].MaxReach - .0001f, ref minimum, ref maximum) &&
                ConstrainLead(constrainedBase, constrainedForward, PredictedHip(motion, hip, _swingSeconds), SafeReach(i) - .0001f, ref minimum, ref maximum))
            {
                // A zero lead is used when allowed, otherwise the nearest allowed lead; if no lead
                // fits both hips the unshifted target is returned.
                float lead = MotionMath.Clamp(0, minimum, maximum);
                // Only the horizontal part of the lead is applied.
                desired += new Vec3(constrainedForward.X, 0, constrainedForward.Z) * lead;
            }
            return desired;
        }

        /// <summary>
        /// Narrows [minimum, maximum] to the shifts t along a unit direction that keep desired + t
        /// × direction within reach of the hip. Along 0.1, sideways squared 0.05 and reach 0.3 give
        /// [-0.3, 0.1]. Returns false when the line misses the sphere or the interval becomes
        /// empty.
        /// </summary>
        private static bool ConstrainLead(Vec3 desired, Vec3 direction, Vec3 hip, float reach, ref float minimum, ref float maximum)
        {
            Vec3 offset = desired - hip;
            float along = Vec3.Dot(offset, direction);
            Vec3 sideways = offset - direction * along;
            float under = reach * reach - sideways.LengthSquared;
            if (under < 0) return false;
            float reachLead = (float)Math.Sqrt(under);
            minimum = Math.Max(minimum, -along - reachLead);
            maximum = Math.Min(maximum, -along + reachLead);
            return minimum <= maximum;
        }

        /// <summary>
        /// Moves the hip by the body velocity (observed when available) and turns it about the body
        /// position by the commanded yaw rate clamped to the envelope.
        /// </summary>
        private Vec3 PredictedHip(MotionSample motion, Vec3 hip, float seconds)
        {
            Vec3 rawVelocity = motion.HasObservedRates ? motion.ObservedVelocity : motion.Velocity;
            float rawYaw = MotionMath.IsFinite(motion.YawRate) ? MotionMath.Clamp(motion.YawRate, -ActiveGaitProfile.Envelope.YawRate, ActiveGaitProfile.Envelope.YawRate) : 0;
            return motion.Position + rawVelocity * seconds + Vec3.RotateYaw(hip - motion.Position, rawYaw * seconds);
        }

        /// <summary>
        /// A contact needs a finite position, a usable normal within the slope limit, and a
        /// reachable point, within SafeReach when margin is set.
        /// </summary>
        private bool AcceptContact(int i, Vec3 hip, GroundContact contact, bool margin)
        {
            return contact.Position.IsFinite && contact.Normal.IsFinite && contact.Normal.LengthSquared > .000001f &&
                   contact.Normal.NormalizedOr(Vec3.Up).Y >= _minimumNormalY && Reachable(i, hip, contact.Position, margin);
        }

        /// <summary>
        /// NeutralReachFraction of SafeReach, never below MinReach; 0.75 of 0.42 gives 0.315.
        /// </summary>
        private float NeutralReach(int i) => Math.Max(_legs[i].MinReach + 0.00002f, _settings.NeutralReachFraction * SafeReach(i));

        /// <summary>
        /// MaxReach minus ReachMargin, with the margin capped at 20% of MaxReach and the result
        /// floored at 0.0001.
        /// </summary>
        private float SafeReach(int i) => Math.Max(.0001f, _legs[i].MaxReach - Math.Min(_settings.ReachMargin, _legs[i].MaxReach * .2f));

        private bool Reachable(int i, Vec3 hip, Vec3 target, bool margin)
        {
            // The tiny insets keep results from sitting exactly on the reach limits.
            float maximum = margin ? SafeReach(i) : _legs[i].MaxReach - 0.00001f;
            if (!_reachValid[i] || !hip.IsFinite || !target.IsFinite) return false;
            float distance = (target - hip).Length;
            return distance <= maximum && distance >= _legs[i].MinReach + 0.00001f;
        }

        /// <summary>
        /// Swinging and recovering feet both count as airborne; _swingCount counts only swings.
        /// </summary>
        private void Recount()
        {
            int airborne = 0, swinging = 0;
            for (int i = 0; i < LegCount; i++)
            {
                if (_feet[i].Phase != FootPhase.Stance) airborne++;
                if (_feet[i].Phase == FootPhase.Swing) swinging++;
            }
            AirborneCount = airborne;
            _swingCount = swinging;
        }

        private void ValidateBuffers(Vec3[] hips, IContactQuery ground)
        {
            if (hips == null || hips.Length != LegCount) throw new ArgumentException("One hip per leg is required.", nameof(hips));
            if (ground == null) throw new ArgumentNullException(nameof(ground));
        }

        /// <summary>
        /// Euclid's algorithm; (4, 6) steps through (6, 4), (4, 2), (2, 0) and returns 2.
        /// </summary>
        private static int GreatestCommonDivisor(int a, int b)
        {
            while (b != 0) { int next = a % b; a = b; b = next; }
            return a;
        }

        /// <summary>
        /// Position is where the foot is now, Contact the last planted point, and Start and Target
        /// the swing ends. ContactAge runs since the last ground confirmation and LiftAge since the
        /// last lift, capped at 10.
        /// </summary>
        private struct LegState
        {
            internal Vec3 Position, Contact, Normal, Start, Target;
            internal FootPhase Phase;
            internal FootRecovery Recovery;
            internal float Elapsed, Duration, PlantedHeading, ContactAge, LiftAge;
            internal int Revision;
            internal bool RecoveryStartedThisStep, RecoveryPredictsStance, ReleasedForGap;
        }

        /// <summary>
        /// Order is the candidate's position in _order, Deadline its reach deadline used for
        /// sorting, and Urgent whether it lifts ahead of its normal turn.
        /// </summary>
        private struct StepCandidate
        {
            internal int Order;
            internal Vec3 Desired;
            internal float Deadline;
            internal bool Urgent;
        }
    }
}
