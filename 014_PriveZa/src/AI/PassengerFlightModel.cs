namespace PriveZa.AI;

// Passenger-only pure math: altitude policy, the flight curve, ramped speed,
// visual action weight, and directional rigid sway. No Unity types, no game
// reads, no state.
internal static class PassengerFlightPolicy {
    internal const bool DefaultEnabled = true;
    internal const float DefaultMin = 0.3f;
    internal const float DefaultMax = 1.5f;
    internal const float DefaultClearanceMargin = 0.3f;
    internal const float DefaultSwayMeters = 0.15f;
    internal const float DefaultTiltDegrees = 12f;

    // Config ceilings.
    internal const float MinCeiling = 1.5f;
    internal const float MaxCeiling = 3f;
    internal const float MarginCeiling = 1f;
    internal const float SwayCeiling = 0.5f;
    internal const float TiltCeiling = 30f;

    // Vertical speed, meters per second.
    internal const float DefaultClimbRate = 0.8f;
    internal const float ClimbRateMin = 0.2f;
    internal const float ClimbRateMax = 5f;

    // Per-state altitudes.
    internal const float RoamAltitude = 0.9f;
    internal const float RoamSwellAbove = 0.4f;

    // The roam swell period is chosen per passenger from a seed, inside this range.
    internal const float SwellPeriodMin = 6f;
    internal const float SwellPeriodMax = 9f;

    internal const float StalkAltitude = 0.3f;
    internal const float ChaseAltitude = 0.6f;
    internal const float FleeAltitude = 1.3f;

    internal const float DipGroundLeadDistance = 1f;
    internal const float DipWindowDistance = 1.5f;

    internal const float GateEaseMaxSeconds = 0.4f;

    internal const float DescentMetersPerSecond = 4f;

    internal const float TravelSmoothSeconds = 0.35f;
    internal const float ClimbClampLogMeters = 0.5f;

    internal const float RewriteThreshold = 0.05f;
    internal const float RewriteMinIntervalSeconds = 0.25f;

    internal const float GroundWaitTimeoutSeconds = 0.8f;

    internal const float ClientLeadSeconds = 0.15f;

    internal const float ClearanceProbeIntervalSeconds = 0.5f;
    internal const float ClearanceProbeOriginRise = 0.5f;

    internal const float CornerProbeMaxDistance = 4f;

    // Raises are confirmed across probe batches and held by hysteresis;
    // drops adopt immediately.
    internal const float CapRaiseHysteresis = 0.1f;
    internal const int CapRaiseConfirmProbes = 2;
    internal const float ClearanceSampleSpacing = 1f;
    internal const float ClearanceLookaheadMax = 10f;

    internal const float StructuralMinExtent = 6f;

    internal const float PassThroughHoldSeconds = 0.3f;
    internal const float PassThroughRearmSeconds = 0.1f;
    internal const float PassThroughLeadSeconds = 0.25f;
    internal const float PassThroughBodyRadius = 0.3f;
    internal const float PassThroughFloorSkin = 0.4f;
    internal const float LogIntervalSeconds = 2f;
    internal const float PassThroughCeilingSkin = 0.6f;

    internal const float ChaseRampSeconds = 1.2f;

    // Distance-keyed ground brake.
    internal const float BrakeDistance = 2f;
    internal const float BrakeFloorSpeed = 0.75f;

    internal const float PresentationFullAltitude = 0.3f;
    internal const float SwayPeriodMin = 3f;
    internal const float SwayPeriodMax = 5f;
    internal const float PitchShare = 0.6f;
    internal const float RollFullYawRateDegrees = 120f;
    internal const float PitchFullAcceleration = 6f;
    internal const float TiltSmoothingSeconds = 0.25f;

    internal static float StateAltitude(PassengerFlightMode mode, in PassengerFlightSettings s) {
        if (!s.Enabled) return 0f;
        float altitude;
        switch (mode) {
            case PassengerFlightMode.Roam:
                altitude = RoamAltitude;
                break;
            case PassengerFlightMode.Stalk:
                altitude = StalkAltitude;
                break;
            case PassengerFlightMode.Chase:
                altitude = ChaseAltitude;
                break;
            case PassengerFlightMode.Flee:
                altitude = FleeAltitude;
                break;
            default:
                return 0f;
        }
        return System.Math.Clamp(altitude, s.Min, s.Max);
    }

    // Approach dips reach the ground once within the lead distance past the
    // standoff and fade in linearly across the dip window beyond it.
    internal static float ApproachDip(float altitude, float distanceToTarget, float standOff) {
        // A non-finite distance keeps full altitude, while bad altitude or standoff grounds the
        // creature.
        if (!Finite(altitude) || altitude <= 0f || !Finite(standOff) || standOff < 0f) return 0f;
        if (!Finite(distanceToTarget)) return altitude;
        // E.g. standoff 2 gives ground at 3 m, full altitude from 4.5 m, and half altitude at 3.75
        // m.
        float groundAt = standOff + DipGroundLeadDistance;
        if (distanceToTarget <= groundAt) return 0f;
        return altitude * System.Math.Clamp((distanceToTarget - groundAt) / DipWindowDistance, 0f, 1f);
    }

    internal static float HeadTop(float faceHeight) {
        return 4.192f + PassengerFaceOffset.Offset(PassengerFaceOffset.ClampFaceHeight(faceHeight));
    }

    internal static float ClearanceCastHeight(float headTop, in PassengerFlightSettings s) {
        // The cast reaches the highest allowed hover plus margin and one rewrite threshold above
        // the head, so any ceiling that could lower the cap is hit.
        return headTop + s.Max + s.ClearanceMargin + RewriteThreshold;
    }

    internal static float ClearanceCap(bool hit, float ceilingHeight, float headTop, float margin) {
        if (!hit) return float.PositiveInfinity;
        if (!Finite(ceilingHeight) || !Finite(headTop) || !Finite(margin)) return 0f;
        // The cap is the clearance left between ceiling and head top plus margin, never below
        // zero; no hit means no limit, and non-finite inputs ground the creature.
        return System.Math.Max(0f, ceilingHeight - (headTop + margin));
    }

    internal static float ClearanceLookahead(float speed, float altitude, float climbRate) {
        if (!Finite(speed) || !Finite(altitude)) return ClearanceLookaheadMax;
        // Lookahead covers the distance travelled while climbing from this altitude back to the
        // ground, plus half a second, bounded to 4..10 m.
        float lookahead = speed * (EaseSeconds(altitude, 0f, false, climbRate) + 0.5f);
        if (!Finite(lookahead)) return ClearanceLookaheadMax;
        return System.Math.Clamp(lookahead, 4f, ClearanceLookaheadMax);
    }

    // Each sample's cap is filtered against its neighbours: the lower of the
    // two pairwise maxima, so a single low reading between higher ones is dropped.
    internal static float FilteredCap(float[] caps, int count) {
        if (caps == null || count <= 0) return float.PositiveInfinity;
        float previous = float.IsNaN(caps[0]) ? 0f : caps[0];
        if (count == 1) return previous;
        float current = float.IsNaN(caps[1]) ? 0f : caps[1];
        float pairMax = System.Math.Max(previous, current);
        float result = float.PositiveInfinity;
        // Sample i takes min(max(i-1, i), max(i, i+1)); the last sample has only its left pair.
        // E.g. caps 2, 0.5, 2 filter to 2, so a lone low reading is dropped, while two adjacent
        // lows survive.
        for (int i = 1; i < count; i++) {
            previous = current;
            float filtered = pairMax;
            if (i + 1 < count) {
                current = float.IsNaN(caps[i + 1]) ? 0f : caps[i + 1];
                pairMax = System.Math.Max(previous, current);
                filtered = System.Math.Min(filtered, pairMax);
            }
            result = System.Math.Min(result, filtered);
        }
        return result;
    }

    internal static float FilteredCeiling(float behind, float root, float ahead) {
        if (float.IsNaN(behind)) behind = 0f;
        if (float.IsNaN(root)) root = 0f;
        if (float.IsNaN(ahead)) ahead = 0f;
        return System.Math.Min(System.Math.Max(behind, root), System.Math.Max(root, ahead));
    }

    internal static PassengerObstacleKind ClassifyObstacle(string layerName, bool meshCollider, bool convex, float boundsMaxExtent) {
        switch (layerName) {
            case "Player":
            case "Enemies":
            case "EnemiesNotRendered":
                return PassengerObstacleKind.Body;
            case "Terrain":
                return PassengerObstacleKind.Structural;
            case "Room":
                break;
            default:
                return PassengerObstacleKind.Ignored;
        }
        // Room geometry blocks only as a large concave mesh; NaN extents fail the comparison and
        // are ignored.
        if (!meshCollider || convex || !(boundsMaxExtent >= StructuralMinExtent)) return PassengerObstacleKind.Ignored;
        return PassengerObstacleKind.Structural;
    }

    internal static PassengerPassThroughLatch FreshPassThrough() {
        return new PassengerPassThroughLatch { OffAt = double.NegativeInfinity };
    }

    // Pass-through latch: switches on with an overlap (after a short rearm
    // delay since it last switched off) and holds a moment after the overlap ends.
    internal static bool StepPassThrough(ref PassengerPassThroughLatch latch, bool overlapping, double now) {
        if (overlapping) {
            // A fresh overlap within the rearm delay after switching off is refused, so the latch
            // can't flicker on and off across a boundary.
            if (!latch.On && now < latch.OffAt + PassThroughRearmSeconds) return false;
            if (!latch.On) latch.Since = now;
            latch.On = true;
            latch.LastOverlap = now;
        } else if (latch.On && now >= latch.LastOverlap + PassThroughHoldSeconds) {
            latch.On = false;
            latch.OffAt = now;
        }
        return latch.On;
    }

    internal static void PassThroughCapsule(float altitude, float lowering, float headTop, out float bottom, out float top) {
        bottom = System.Math.Max(0f, altitude - lowering) + PassThroughFloorSkin + PassThroughBodyRadius;
        top = System.Math.Max(bottom, altitude - lowering + headTop - PassThroughCeilingSkin - PassThroughBodyRadius);
    }

    /// <summary>
    /// A drop or a first reading applies at once and clears the votes; a raise of at least the
    /// hysteresis needs two consecutive probes; any smaller raise is ignored and also clears the
    /// votes.
    /// </summary>
    internal static float NextCap(float current, float probed, ref int raiseVotes) {
        if (float.IsNaN(probed) || probed < 0f) probed = 0f;
        if (float.IsNaN(current) || current < 0f) {
            raiseVotes = 0;
            return probed;
        }
        if (probed < current) {
            raiseVotes = 0;
            return probed;
        }
        // An unlimited current cap can't be raised further, so the probe is discarded.
        if (float.IsPositiveInfinity(current)) {
            raiseVotes = 0;
            return current;
        }
        if (probed >= current + CapRaiseHysteresis) {
            raiseVotes = raiseVotes + 1;
            if (raiseVotes < CapRaiseConfirmProbes) return current;
            raiseVotes = 0;
            return probed;
        }
        raiseVotes = 0;
        return current;
    }

    internal static bool GateHolds(in PassengerFlightGateFacts f) {
        return f.Attacking || f.ClawActive || f.ScrapThrow || f.Lift || f.Possessing || f.Ghost || f.Phasing
            || f.PhaseApproach || f.Transit || f.Concealed || f.Vertical || f.Stunned || f.HitReaction || f.Dead
            || f.GroundRequested || f.Lunging;
    }

    internal static bool TravelsThroughObstacles(PassengerFlightMode mode, bool gate) {
        return mode != default(PassengerFlightMode) && !gate;
    }

    internal static float DesiredTarget(PassengerFlightMode mode, in PassengerFlightSettings s, bool gate,
        float distanceToTarget, float standOff, float cap) {
        if (!s.Enabled || gate || mode == default(PassengerFlightMode)) return 0f;
        float altitude = StateAltitude(mode, in s);
        if (mode == PassengerFlightMode.Chase || mode == PassengerFlightMode.Stalk) {
            altitude = ApproachDip(altitude, distanceToTarget, standOff);
        }
        // A NaN cap grounds the creature; a negative cap counts as zero.
        if (float.IsNaN(cap)) return 0f;
        return System.Math.Min(altitude, System.Math.Max(0f, cap));
    }

    internal static void SwellBand(PassengerFlightMode mode, in PassengerFlightSettings s, bool gate, float cap,
        out float low, out float high) {
        low = 0f;
        high = 0f;
        if (mode != PassengerFlightMode.Roam || !s.Enabled || gate) return;
        float limit = float.IsNaN(cap) ? 0f : System.Math.Max(0f, cap);
        float bandLow = System.Math.Min(s.Min, limit);
        float bandHigh = System.Math.Min(System.Math.Min(s.Max,
            StateAltitude(PassengerFlightMode.Roam, in s) + RoamSwellAbove), limit);
        // Bands thinner than the rewrite threshold are dropped, so the curve holds a fixed target.
        if (bandHigh - bandLow < RewriteThreshold) return;
        low = bandLow;
        high = bandHigh;
    }

    internal static float SwellPeriod(int seed) {
        return SwellPeriodMin + (SwellPeriodMax - SwellPeriodMin) * Hash01((uint)seed);
    }

    internal static float SanitizeClimbRate(float rate) {
        return System.Math.Clamp(Sane(rate, DefaultClimbRate), ClimbRateMin, ClimbRateMax);
    }

    /// <summary>Budget for a travel between two altitudes: urgent descents
    /// are short and capped; everything else takes 1.5 times the climb-rate
    /// time, never less than the travel smoothing.</summary>
    internal static float EaseSeconds(float from, float to, bool urgent, float climbRate = DefaultClimbRate) {
        if (!Finite(from) || !Finite(to)) return 0f;
        float delta = System.Math.Abs(to - from);
        if (delta <= 0.0001f) return 0f;
        // Urgent descents run at 4 m/s capped at 0.4 s; e.g. 2 m takes 0.4 s, 1 m takes 0.25 s.
        if (to < from && urgent) return System.Math.Min(GateEaseMaxSeconds, delta / DescentMetersPerSecond);
        // E.g. climbing 1.2 m at 0.8 m/s takes 1.5*1.2/0.8 = 2.25 s; very short moves still take
        // at least 0.35 s.
        return System.Math.Max(TravelSmoothSeconds,
            1.5f * delta / SanitizeClimbRate(climbRate));
    }

    /// <summary>Altitude at <paramref name="elapsed"/> seconds into a travel,
    /// smoothstepped over its ease budget and exact at the target afterwards.</summary>
    internal static float TravelEaseAt(float from, float to, float elapsed, float climbRate) {
        if (!(elapsed > 0f)) return from;
        float ease = EaseSeconds(from, to, false, climbRate);
        if (ease <= 0f || elapsed >= ease) return to;
        double t = elapsed / ease;
        return (float)(from + (to - from) * t * t * (3d - 2d * t));
    }

    internal static bool ClimbClampLogged(float from, float to, bool urgent) {
        return !urgent && System.Math.Abs(to - from) > ClimbClampLogMeters;
    }

    private static bool Swells(float low, float high, float period) {
        return Finite(low) && Finite(high) && Finite(period) && high > low && period > 0f;
    }

    /// <summary>Altitude at <paramref name="now"/>: the ramp up to the
    /// target (swell-bearing states then ride between their own bounds).
    /// Never below zero.</summary>
    internal static float AltitudeAt(in PassengerFlightCurve c, double now) {
        double elapsed = now - c.StartTime;
        if (!(elapsed > 0d)) elapsed = 0d;
        // A non-finite or non-positive ease counts as zero, so the curve goes straight to the
        // target or swell.
        float ease = Finite(c.EaseSeconds) && c.EaseSeconds > 0f ? c.EaseSeconds : 0f;
        float altitude;
        if (elapsed < ease) {
            double t = elapsed / ease;
            altitude = (float)(c.From + (c.Target - c.From) * t * t * (3d - 2d * t));
        } else if (Swells(c.SwellLow, c.SwellHigh, c.SwellPeriod)) {
            altitude = SwellAt(in c, elapsed - ease);
        } else {
            altitude = c.Target;
        }
        // NaN and negative results fold to zero, so callers never see an altitude below ground.
        return Finite(altitude) && altitude > 0f ? altitude : 0f;
    }

    // Roam's post-ease wave: sinusoidal from the point the ease left it,
    // clamped at both bounds of the band.
    private static float SwellAt(in PassengerFlightCurve c, double elapsed) {
        // At or before the swell's start the target is pinned into the band so the wave begins
        // where the ease ended.
        if (elapsed <= 0d) return System.Math.Clamp(c.Target, c.SwellLow, c.SwellHigh);
        double amplitude = (double)c.SwellHigh - c.SwellLow;
        double raw = ((double)c.Target - c.SwellLow) / amplitude;
        // Solves 0.5 - 0.5*cos(start) = raw, so the wave starts at the ease's end height instead
        // of jumping; e.g. band 0.3..1.3 with target 0.8 gives raw 0.5 and start pi/2.
        double start = System.Math.Acos(1d - 2d * System.Math.Min(1d, System.Math.Max(0d, raw)));
        double wave = 2d * System.Math.PI * elapsed / c.SwellPeriod + start;
        return System.Math.Clamp((float)(c.SwellLow + amplitude * (0.5d - 0.5d * System.Math.Cos(wave))), c.SwellLow, c.SwellHigh);
    }

    internal static bool GroundedAt(in PassengerFlightCurve c, double now) {
        return AltitudeAt(in c, now) <= 0f;
    }

    internal static bool ReadyForGroundedStart(in PassengerFlightCurve c, double now) {
        // Grounded must hold across the whole short sampling window.
        return System.Double.IsFinite(now)
            && GroundedAt(in c, now)
            && GroundedAt(in c, now - ClientLeadSeconds);
    }

    internal static double GroundedTime(in PassengerFlightCurve c) {
        // A swell oscillates between its bounds forever; there is no
        // grounded instant to derive.
        if (c.Target == 0f && !Swells(c.SwellLow, c.SwellHigh, c.SwellPeriod)) {
            return c.StartTime + (Finite(c.EaseSeconds) && c.EaseSeconds > 0f ? c.EaseSeconds : 0f);
        }
        return System.Double.PositiveInfinity;
    }

    /// <summary>The next curve after an interpreted snapshot. Seals the
    /// current altitude: the glide picks up wherever it is, even mid-descent.
    /// <paramref name="climbRate"/> is the passenger's configured
    /// meters per second.</summary>
    internal static PassengerFlightCurve Retarget(in PassengerFlightCurve current, double now,
        float target, float swellLow, float swellHigh, float swellPeriod, bool urgent, float climbRate) {
        float from = AltitudeAt(in current, now);
        target = Finite(target) ? System.Math.Max(0f, target) : 0f;
        bool swells = Swells(swellLow, swellHigh, swellPeriod);
        if (swells) {
            // The target is kept inside the band so the swell's start phase is defined.
            target = System.Math.Clamp(target, swellLow, swellHigh);
            // The swell period never runs faster than the climb rate allows.
            swellPeriod = System.Math.Max(swellPeriod,
                (float)(System.Math.PI * (swellHigh - swellLow) / SanitizeClimbRate(climbRate)));
        }
        return new PassengerFlightCurve {
            Sequence = (ushort)(current.Sequence + 1),
            From = from,
            Target = target,
            SwellLow = swells ? swellLow : 0f,
            SwellHigh = swells ? swellHigh : 0f,
            SwellPeriod = swells ? swellPeriod : 0f,
            EaseSeconds = EaseSeconds(from, target, urgent, climbRate),
            StartTime = now
        };
    }

    /// <summary>Clear neutralizes the curve without erasing the writer's
    /// cumulative sequence.</summary>
    internal static PassengerFlightCurve Cleared(in PassengerFlightCurve current, double now) {
        // Only the sequence advances, so readers still see a new curve while every other field
        // resets to zero.
        return new PassengerFlightCurve { Sequence = (ushort)(current.Sequence + 1), StartTime = now };
    }

    /// <summary>Filter for outgoing writes. An idle target rewrites while the
    /// current curve still floats or swells, or when an urgent descent would
    /// land too late. Changes within the threshold are skipped; urgent
    /// descents apply now; everything else waits for the minimum write
    /// interval.</summary>
    internal static bool ShouldRewrite(in PassengerFlightCurve current, float target,
        float swellLow, float swellHigh, double now, double lastWrite, bool urgent) {
        target = Finite(target) ? System.Math.Max(0f, target) : 0f;
        // Only the band is compared here, so any positive period stands in for the check.
        bool swells = Swells(swellLow, swellHigh, 1f);
        bool idle = target <= 0f;
        bool currentSwells = Swells(current.SwellLow, current.SwellHigh, current.SwellPeriod);
        if (idle) {
            // An idle target still rewrites while the curve floats or swells, and an urgent one
            // rewrites if landing would come later than the gate ease limit from now.
            return !(current.Target == 0f) || currentSwells
                || urgent && GroundedTime(in current) > now + GateEaseMaxSeconds;
        }
        bool bandsMatch = swells
            ? currentSwells
                && System.Math.Abs(swellLow - current.SwellLow) <= RewriteThreshold
                && System.Math.Abs(swellHigh - current.SwellHigh) <= RewriteThreshold
            : !currentSwells;
        // Small target changes with a matching band are skipped, so snapshots aren't resent over
        // tiny moves.
        if (System.Math.Abs(target - current.Target) <= RewriteThreshold && bandsMatch) return false;
        // Urgent descents bypass the write interval.
        if (urgent && target < current.Target) return true;
        return !(now - lastWrite < RewriteMinIntervalSeconds);
    }

    internal static float JoinAltitude(in PassengerFlightCurve c, double now) {
        return AltitudeAt(in c, now);
    }

    internal static bool Ramps(PassengerFlightMode mode) {
        return mode == PassengerFlightMode.Chase;
    }

    internal static bool Brakes(PassengerFlightMode mode) {
        return mode == PassengerFlightMode.Roam || mode == PassengerFlightMode.Stalk
            || mode == PassengerFlightMode.Flee;
    }

    // Speed gained per second of a ramp from stalk pace to chase pace.
    internal static float RampRate(float stalkSpeed, float chaseSpeed) {
        if (!Finite(stalkSpeed) || !Finite(chaseSpeed)) return 0f;
        return System.Math.Max(0f, chaseSpeed - stalkSpeed) / ChaseRampSeconds;
    }

    // The ramp's entry speed: the stalk pace or the current speed, whichever
    // is higher, never above the top.
    internal static float RampStart(float currentSpeed, float stalkSpeed, float top) {
        if (!Finite(top)) return 0f;
        return System.Math.Min(top,
            System.Math.Max(Finite(stalkSpeed) ? stalkSpeed : 0f, Finite(currentSpeed) ? currentSpeed : 0f));
    }

    internal static float RampedSpeed(float rampFrom, float top, float elapsed, float rate) {
        if (!Finite(top)) return 0f;
        // Without a usable rate, or when already at or above the top, the top speed applies at
        // once.
        if (!(rate > 0f) || !Finite(rate) || !Finite(rampFrom) || rampFrom >= top) return top;
        return System.Math.Min(top, rampFrom + rate * (elapsed > 0f && Finite(elapsed) ? elapsed : 0f));
    }

    /// <summary>The speed held while the destination is far, square-root
    /// faded inside the brake distance, never below the floor pace.</summary>
    internal static float BrakedSpeed(float speed, float remainingDistance) {
        if (!Finite(speed)) return 0f;
        if (!Finite(remainingDistance) || remainingDistance >= BrakeDistance) return speed;
        // E.g. speed 4 at 0.5 m left gives 4*sqrt(0.25) = 2; the floor is 0.75 or the speed itself
        // if that is lower.
        return System.Math.Max(System.Math.Min(speed, BrakeFloorSpeed),
            speed * (float)System.Math.Sqrt(System.Math.Max(0f,
                System.Math.Min(remainingDistance, BrakeDistance)) / BrakeDistance));
    }

    // ---- visual action weight: pure (altitude -> weight) with pinned bounds ----

    internal static float PresentationWeight(float altitude) {
        if (!Finite(altitude) || !(altitude > 0f)) return 0f;
        // E.g. altitude 0.15 gives weight 0.5; full weight from 0.3 m up.
        return System.Math.Min(1f, altitude / PresentationFullAltitude);
    }

    // ---- rigid sway ----

    // Deterministic helpers independent of position.
    internal static float SwayPeriod(float phaseSeed) {
        // The float's bits seed the hash, so equal seeds always give the same 3..5 s period.
        return 3f + 2f * Hash01((uint)System.BitConverter.SingleToInt32Bits(phaseSeed));
    }

    internal static float SwayOffset(float time, float phase, float period, float swayMeters, float weight) {
        if (!(weight > 0f) || !Finite(weight) || !Finite(time) || !Finite(phase) || !Finite(period)
            || period <= 0f || !Finite(swayMeters)) return 0f;
        double wave = System.Math.Sin(2d * System.Math.PI * time / period + phase);
        return NoNegativeZero(System.Math.Clamp(swayMeters, 0f, SwayCeiling)
            * System.Math.Min(1f, weight) * (float)wave);
    }

    // Roll banks INTO the turn. Turn rate > 0 = left -> negative (right-hand) roll.
    internal static float RollDegrees(float yawRateDegreesPerSecond, float tiltDegrees, float weight) {
        if (!(weight > 0f) || !Finite(weight) || !Finite(yawRateDegreesPerSecond) || !Finite(tiltDegrees)) return 0f;
        return NoNegativeZero(-System.Math.Clamp(yawRateDegreesPerSecond / RollFullYawRateDegrees, -1f, 1f)
            * System.Math.Clamp(tiltDegrees, 0f, TiltCeiling) * System.Math.Min(1f, weight));
    }

    // Smaller companion pitch, scaled by the pitch share.
    internal static float PitchDegrees(float forwardAcceleration, float tiltDegrees, float weight) {
        if (!(weight > 0f) || !Finite(weight) || !Finite(forwardAcceleration) || !Finite(tiltDegrees)) return 0f;
        return NoNegativeZero(System.Math.Clamp(forwardAcceleration / PitchFullAcceleration, -1f, 1f)
            * System.Math.Clamp(tiltDegrees, 0f, TiltCeiling) * PitchShare * System.Math.Min(1f, weight));
    }

    // frame-rate independent exponential approach
    internal static float Smooth(float current, float target, float dt, float seconds) {
        if (!Finite(target)) return 0f;
        if (!Finite(current) || !Finite(dt) || !Finite(seconds) || seconds <= 0f) return target;
        // The blend factor depends on dt only through exp, so two half steps equal one full step.
        float a = 1f - (float)System.Math.Exp(-System.Math.Max(0f, dt) / seconds);
        return current + (target - current) * a;
    }

    // sanity: NaN/infinity -> the fallback
    internal static float Sane(float value, float fallback) {
        if (!Finite(value)) return fallback;
        return value;
    }

    private static bool Finite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float NoNegativeZero(float value) {
        // Turns -0 into +0.
        return value == 0f ? 0f : value;
    }

    private static float Hash01(uint seed) {
        unchecked {
            uint h = seed * 2654435761u;
            h = (h ^ (h >> 15)) * 2246822519u;
            h = h ^ (h >> 13);
            // The low 24 bits map into [0, 1), never reaching 1.
            return (h & 0xffffff) / 16777216f;
        }
    }
}

/// <summary>Per-frame jaw openness for the passenger voices (pure).
/// Openness is the clip's mouth envelope scaled by how loud the voice
/// still plays and by its weight.</summary>
internal static class PassengerJawVoices {
    internal const int Count = 4;

    /// <summary>A dead passenger's jaw is live only while its death body is
    /// rendered; a living one's while it is shown.</summary>
    internal static bool JawLive(bool dead, bool shown, bool deathBodyRendered) {
        return dead ? deathBodyRendered : shown;
    }

    /// <summary>Death moves the jaw only on a dead body; the living voices
    /// only on a living one.</summary>
    internal static bool MayMoveJaw(PassengerVoice voice, bool dead, bool shown, bool deathBodyRendered) {
        // Only the four defined voices can move the jaw.
        if ((int)voice < 0 || (int)voice > 3) return false;
        if (!JawLive(dead, shown, deathBodyRendered)) return false;
        // The death voice needs a dead body and the others a living one.
        return dead == (voice == PassengerVoice.Death);
    }

    /// <summary>Per-voice opening allowance.</summary>
    internal static float OpeningScale(PassengerVoice voice) {
        return voice switch {
            PassengerVoice.Howl => 1f,
            PassengerVoice.Hurt => 1f,
            PassengerVoice.Death => 1f,
            PassengerVoice.Lunge => 1f,
            _ => 0f
        };
    }

    /// <summary>One voice's openness this frame: its mouth envelope scaled by
    /// its volume relative to nominal and by its weight.</summary>
    internal static float Openness(PassengerVoice voice, in PassengerJawSample sample) {
        if (!sample.Playing || !(sample.NominalVolume > 0f)) return 0f;
        // Volume is taken relative to nominal and capped at 1, so a fading voice closes the jaw.
        float ratio = System.Math.Clamp(sample.Volume / sample.NominalVolume, 0f, 1f);
        return ObnoTec.Shared.JawEnvelope.Openness(
                ObnoTec.Shared.JawEnvelope.Level(sample.Envelope, sample.Time) * ratio,
                30f)
            * OpeningScale(voice) * Clamp01(sample.Weight);
    }

    /// <summary>Max over the voices allowed to move the jaw.</summary>
    internal static float Target(PassengerJawSample[] samples, bool dead,
        bool shown, bool deathBodyRendered) {
        float target = 0f;
        if (samples == null) return target;
        // Sample index is the voice number; extra entries past the voice count are ignored.
        int count = System.Math.Min(samples.Length, Count);
        for (int i = 0; i < count; i++) {
            var voice = (PassengerVoice)i;
            if (!MayMoveJaw(voice, dead, shown, deathBodyRendered)) continue;
            target = System.Math.Max(target, Openness(voice, in samples[i]));
        }
        return target;
    }

    private static float Clamp01(float value) {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return System.Math.Clamp(value, 0f, 1f);
    }
}
