/*
 * Pure decision rules for the ghost's attack beats: weighted pattern choice, entry-walk limits,
 * reveal timing budgets, placement on a 2-8 m ring around the target, choice of concealing
 * surface, eased vertical sink and rise curves, and scream gating per observer. Callers pass plain
 * floats and rolls in 0..1, so randomness and world queries stay outside. Most methods turn NaN or
 * infinite input into a refusal (false, NaN, 0 or None) instead of letting it spread. Pattern sets
 * are int bitmasks holding bit 1 << (byte)pattern for each pattern.
 */
using System;

namespace PriveZa.AI
{
    internal static class GhostCombatPolicy
    {
        internal const float EntryLimit = 2f;
        internal const float SurfaceRange = 12f;
        internal const float HiddenRange = 24f;
        internal const float SurfaceSeconds = 0.24f;
        internal const float VanishSeconds = 0.22f;
        internal const float ArrivalGrace = 0.7f;
        internal const float HitStagger = 0.7f;
        internal const int SurfaceBudget = 48;
        // Compact 2-8m ring, fixed 110deg rear-corner/50deg diagonal geometries.
        internal const float RearFaceAngle = 110f;
        internal const float FrontFaceAngle = 50f;
        internal const float RearTierChance = 0.65f;
        internal const float RingMinDistance = 2f;
        internal const float RingMaxDistance = 8f;

        // Vertical path: ceiling heights and traversal constants.
        internal const float CeilingMinHeight = 2.6f;
        internal const float CeilingMaxHeight = 6f;
        internal const float VerticalSurfaceMargin = 0.25f;
        internal const float FloorTravel = 2.35f;
        internal const float FloorSinkSeconds = 1f;
        internal const float CeilingRiseSeconds = 1f;
        internal const float FloorRiseSeconds = 0.5f;
        internal const float CeilingDropSeconds = 0.5f;
        // Sink/crest entry dwell: the first part of the motion holds before the eased arc.
        internal const float VerticalEntryHoldSeconds = 0.3f;
        // Per-observer scream cooldown.
        internal const float ScreamCooldownPerPlayerSeconds = 15f;

        /// <summary>
        /// Only bits 1..WeightedPatterns take part in Choose; bit 0 is always cleared there.
        /// </summary>
        internal const int WeightedPatterns = 8;
        internal const int PatternSlots = 16;
        /// <summary>
        /// Both RetiredPatterns and ObstacleRoutes are masks in the same bit layout as Bit(pattern)
        /// and are tested with &amp;.
        /// </summary>
        internal const int RetiredPatterns = 76;
        internal const int ObstacleRoutes = 400;

        internal static bool Retired(GhostPattern pattern)
        { return (RetiredPatterns & (1 << (byte)pattern)) != 0; }

        internal static int Bit(GhostPattern pattern)
        { return 1 << (byte)pattern; }

        // Weighted pick among the available patterns; the previous pattern is damped.
        internal static GhostPattern Choose(int available, GhostPattern previous,
            float roll, float pass, float breach, float lurk,
            float traverse = 0f, float floor = 0f)
        {
            // Maps the five weighted kinds to their parameters. Any other bit in range gets weight
            // 0 and is dropped from the set below.
            float Weight(GhostPattern p)
            {
                switch (p)
                {
                    case GhostPattern.Floor: return floor;
                    case GhostPattern.Traverse: return traverse;
                    case GhostPattern.Lurk: return lurk;
                    case GhostPattern.Breach: return breach;
                    case GhostPattern.WallPass: return pass;
                }
                return 0f;
            }

            // A repeat of the previous pattern keeps 35% of its weight, e.g. lurk 1.0 becomes
            // 0.35. An immediate repeat is less likely but still possible.
            float Adjusted(GhostPattern p)
            { return Weight(p) * (p == previous ? 0.35f : 1f); }

            // (1 << 9) - 1 is 511, so this keeps bits 0..8, and & ~1 then clears bit 0.
            available &= ((1 << (WeightedPatterns + 1)) - 1) & ~1;
            for (int b = 1; b <= WeightedPatterns; b++)
            {
                // Drops patterns whose weight is non-positive or non-finite, so a bit set in
                // available but carrying no weight can never be chosen.
                if (!Finite(Weight((GhostPattern)(byte)b)) || Weight((GhostPattern)(byte)b) <= 0)
                    available &= ~(1 << b);
            }
            if (available == 0) return GhostPattern.None;

            float total = 0f;
            for (int i = 1; i <= WeightedPatterns; i++)
                if ((available & (1 << i)) != 0) total += Adjusted((GhostPattern)(byte)i);

            // The roll is clamped just below 1, so target stays under total and the subtraction
            // loop lands on a pattern. A non-finite roll acts as 0 and picks the first available
            // pattern. Example: weights 1 and 3 in bit order with roll 0.5 give target 2;
            // subtracting 1 leaves 1, subtracting 3 leaves -2, so the second pattern is picked.
            float target = (Finite(roll) ? Math.Clamp(roll, 0f, 0.999999f) : 0f) * total;
            for (int i = 1; i <= WeightedPatterns; i++)
            {
                if ((available & (1 << i)) == 0) continue;
                target -= Adjusted((GhostPattern)(byte)i);
                if (target < 0f) return (GhostPattern)(byte)i;
            }
            // Fallback for the case where rounding leaves target non-negative after the last
            // available pattern.
            return GhostPattern.None;
        }

        /// <summary>
        /// The walk allowance grows with straight-line distance but is capped at EntryLimit:
        /// straight 0.5 gives 1.15 m, and straight 2 gives min(2, 3.4) = 2.
        /// </summary>
        internal static float EntryWalkLimit(float straight)
        { return Math.Min(EntryLimit, straight * 1.5f + 0.4f); }

        internal static bool ShortEntry(float straight, float walked)
        {
            return Finite(straight) && Finite(walked) && straight >= 0f && walked >= 0f
                && walked <= EntryWalkLimit(straight);
        }

        /// <summary>
        /// The landing must lie 1.25 m to SurfaceRange (12 m) away, with floor no more than 0.8
        /// either side of zero.
        /// </summary>
        internal static bool SurfaceLanding(float distance, float floor)
        {
            return Finite(distance) && Finite(floor)
                && distance >= 1.25f && distance <= SurfaceRange
                && Math.Abs(floor) <= 0.8f;
        }

        /// <summary>
        /// True only if the block happened within the last window seconds (2 by default) and not in
        /// the future. With now 5, blockedAt 3.5 passes and blockedAt 6 fails.
        /// </summary>
        internal static bool ObstacleRecent(float now, float blockedAt, float window = 2f)
        {
            return Finite(now) && Finite(blockedAt) && Finite(window)
                && now - blockedAt >= 0f && now - blockedAt <= window;
        }

        /// <summary>
        /// If any obstacle-route bit is available, the set narrows to those bits; otherwise it
        /// comes back unchanged, so a non-empty set never becomes empty.
        /// </summary>
        internal static int PreferObstacleRoutes(int available)
        {
            if ((available & ObstacleRoutes) == 0) return available;
            return available & ObstacleRoutes;
        }

        /// <summary>
        /// Slack added to the budget side of the reveal checks so float rounding does not reject an
        /// exact fit.
        /// </summary>
        internal const float RevealSlackSeconds = 0.001f;

        /// <summary>
        /// On a solid landing the leg is stretched so that hop plus leg covers the reveal, e.g. hop
        /// 0.3, leg 0.4 and reveal 1.0 give 0.7. Otherwise the leg comes back unchanged. Invalid
        /// input gives NaN.
        /// </summary>
        internal static float RevealBeatPlannedSeconds(bool landsSolid, float hopSeconds,
            float legSeconds, float revealSeconds)
        {
            if (!Finite(hopSeconds) || !Finite(legSeconds) || !Finite(revealSeconds)
                || hopSeconds < 0f || legSeconds < 0f) return float.NaN;
            return landsSolid ? Math.Max(legSeconds, revealSeconds - hopSeconds) : legSeconds;
        }

        /// <summary>
        /// Total time the beat needs: hop plus leg, plus the conceal lead on a solid landing, e.g.
        /// 0.3 + 0.4 + 0.2 = 0.9.
        /// </summary>
        internal static float RevealBeatNeedSeconds(bool landsSolid, float hopSeconds,
            float legSeconds, float concealLeadSeconds)
        {
            if (!Finite(hopSeconds) || !Finite(legSeconds) || !Finite(concealLeadSeconds)
                || hopSeconds < 0f || legSeconds < 0f || concealLeadSeconds < 0f) return float.NaN;
            return hopSeconds + legSeconds + (landsSolid ? concealLeadSeconds : 0f);
        }

        /// <summary>
        /// A NaN from RevealBeatNeedSeconds compares false, so invalid timings are never offered.
        /// </summary>
        internal static bool RevealBeatOffered(bool landsSolid, float hopSeconds,
            float legSeconds, float revealMaxSeconds, float concealLeadSeconds)
        {
            return Finite(revealMaxSeconds)
                && RevealBeatNeedSeconds(landsSolid, hopSeconds, legSeconds, concealLeadSeconds)
                    <= revealMaxSeconds + RevealSlackSeconds;
        }

        /// <summary>
        /// Shortens the leg to whatever the budget leaves after otherSeconds. A result that is not
        /// positive or is below minimumSeconds becomes 0, meaning no leg. Example: wanted 1, other
        /// 0.6, max 1.2, min 0.3 gives 0.6.
        /// </summary>
        internal static float FitRevealLeg(float wantedSeconds, float otherSeconds,
            float revealMaxSeconds, float minimumSeconds)
        {
            if (!Finite(wantedSeconds) || !Finite(otherSeconds) || !Finite(revealMaxSeconds)
                || !Finite(minimumSeconds)) return 0f;
            float leg = Math.Min(wantedSeconds, revealMaxSeconds - otherSeconds);
            return leg > 0f && leg >= minimumSeconds ? leg : 0f;
        }

        /// <summary>
        /// Caps the rolled commit so the conceal lead still fits in the remaining reveal: rolled 2,
        /// left 1.5 and lead 0.4 give 1.1. A lead longer than the time left gives 0.
        /// </summary>
        internal static float SolidCommitSeconds(float rolledSeconds, float revealSecondsLeft,
            float concealLeadSeconds)
        {
            if (!Finite(rolledSeconds) || !Finite(revealSecondsLeft) || !Finite(concealLeadSeconds))
                return 0f;
            return Math.Max(0f, Math.Min(rolledSeconds, revealSecondsLeft - concealLeadSeconds));
        }

        /// <summary>
        /// Travel time from rest under constant acceleration up to a top speed. If the distance is
        /// shorter than the run-up v²/2a, time is sqrt(2d/a); otherwise it is d/v + v/2a. Surface
        /// time is then added. Example: speed 4 and acceleration 8 give a 1 m run-up, so a 3 m
        /// distance takes 0.75 + 0.25 = 1.0 s.
        /// </summary>
        internal static bool ConcealEntryFits(float distance, float speed, float acceleration,
            float surfaceSeconds, float secondsLeft)
        {
            if (!Finite(distance) || !Finite(speed) || !Finite(acceleration) || !Finite(surfaceSeconds)
                || !Finite(secondsLeft) || distance < 0f || speed <= 0f || acceleration <= 0f
                || surfaceSeconds < 0f || secondsLeft <= 0f) return false;
            float pushoff = speed * speed / (2f * acceleration);
            return (distance < pushoff ? (float)Math.Sqrt(2f * distance / acceleration)
                                       : distance / speed + speed / (2f * acceleration))
                       + surfaceSeconds <= secondsLeft + RevealSlackSeconds;
        }

        /// <summary>
        /// Angle bands: 110° or more is Rear, 50° up to 110° is Side, and below 50° or non-finite
        /// is Front.
        /// </summary>
        internal static FaceTier FaceTierOf(float angleDeg)
        {
            return !Finite(angleDeg) ? FaceTier.Front
                : angleDeg >= RearFaceAngle ? FaceTier.Rear
                : angleDeg >= FrontFaceAngle ? FaceTier.Side : FaceTier.Front;
        }

        /// <summary>
        /// Rear wins with a 65% chance when Side is also valid, and outright when Side is not. The
        /// out tier falls to Front even when nothing is valid, so only the return value tells
        /// whether any tier was valid.
        /// </summary>
        internal static bool PickFaceTier(bool rearValid, bool sideValid, bool frontValid,
            float roll01, out FaceTier tier)
        {
            tier = rearValid && (!sideValid || roll01 < RearTierChance) ? FaceTier.Rear
                : sideValid ? FaceTier.Side : FaceTier.Front;
            return rearValid | sideValid | frontValid;
        }

        internal static bool RingDistanceValid(float distance)
        {
            return Finite(distance) && distance >= RingMinDistance && distance <= RingMaxDistance;
        }

        /// <summary>
        /// Maps the roll linearly onto 2-8 m, so 0.5 gives 5 m; a non-finite roll counts as 0.5.
        /// </summary>
        internal static float RingDistance(float roll01)
        { return RingMinDistance + (RingMaxDistance - RingMinDistance) * ClampRoll01(roll01); }

        /// <summary>
        /// spanRoll places the angle inside the tier's band (Front 0-50°, Side 50-110°, Rear
        /// 110-180°), and a sideRoll below 0.5 mirrors it to negative. Example: Side with span 0.5
        /// and side 0.2 gives -80°.
        /// </summary>
        internal static float RingBearing(FaceTier tier, float sideRoll01, float spanRoll01)
        {
            float lo = tier == FaceTier.Side ? FrontFaceAngle
                : tier == FaceTier.Rear ? RearFaceAngle : 0f;
            float hi = tier == FaceTier.Side ? RearFaceAngle
                : tier == FaceTier.Rear ? 180f : FrontFaceAngle;
            float angle = lo + (hi - lo) * ClampRoll01(spanRoll01);
            return sideRoll01 < 0.5f ? -angle : angle;
        }

        // Floor pads must be on the target's own surface: within 0.6m height of it.
        internal static bool FloorRingCandidateValid(float distance, bool navMeshHit,
            float heightDeltaToTarget)
        {
            return RingDistanceValid(distance) && navMeshHit && Finite(heightDeltaToTarget)
                && Math.Abs(heightDeltaToTarget) <= 0.6f;
        }

        internal static bool CeilingHeightValid(float height)
        {
            // Out-of-range heights refuse the beat, never clamp it.
            return Finite(height) && height >= CeilingMinHeight && height <= CeilingMaxHeight;
        }

        /// <summary>
        /// Adds the margin with no range check of its own, e.g. a 3 m ceiling gives 3.25.
        /// </summary>
        internal static float CeilingTravel(float height)
        { return height + VerticalSurfaceMargin; }

        /// <summary>
        /// Invalid, non-finite or non-positive weights become zero before the cumulative pick. When
        /// every weight is zero it returns false with Wall.
        /// </summary>
        internal static bool PickSurface(float wallWeight, float floorWeight,
            float ceilingWeight, bool wallValid, bool floorValid, bool ceilingValid,
            float roll01, out ConcealSurface surface)
        {
            wallWeight = wallValid && Finite(wallWeight) && wallWeight > 0f ? wallWeight : 0f;
            floorWeight = floorValid && Finite(floorWeight) && floorWeight > 0f ? floorWeight : 0f;
            ceilingWeight = ceilingValid && Finite(ceilingWeight) && ceilingWeight > 0f
                ? ceilingWeight : 0f;
            double total = (double)wallWeight + floorWeight + ceilingWeight;
            surface = ConcealSurface.Wall;
            if (total <= 0.0) return false;

            // The cursor walks the cumulative weights in the order wall, floor, ceiling: weights
            // 1, 1, 2 with roll 0.6 give cursor 2.4, which is past wall plus floor (2), so the
            // pick is Ceiling. The trailing branches cover a cursor equal to the total by falling
            // back to the last non-zero surface.
            double cursor = (double)ClampRoll01(roll01) * total;
            if (cursor < wallWeight) surface = ConcealSurface.Wall;
            else if (cursor < (double)wallWeight + floorWeight) surface = ConcealSurface.Floor;
            else if (ceilingWeight > 0f) surface = ConcealSurface.Ceiling;
            else if (floorWeight > 0f) surface = ConcealSurface.Floor;
            else surface = ConcealSurface.Wall;
            return true;
        }

        /// <summary>
        /// The exit normal is checked before the entry normal, so how the move ends outranks how it
        /// began. A normal whose y is beyond ±0.8 counts as floor or ceiling.
        /// </summary>
        internal static VerticalMotion VerticalMotionOf(float entryNormalY, float exitNormalY)
        {
            return exitNormalY > 0.8f ? VerticalMotion.FloorRise
                : exitNormalY < -0.8f ? VerticalMotion.CeilingDrop
                : entryNormalY > 0.8f ? VerticalMotion.FloorSink
                : entryNormalY < -0.8f ? VerticalMotion.CeilingRise
                : VerticalMotion.None;
        }

        /// <summary>
        /// A non-positive or non-finite duration completes at once (1), and a NaN elapsed stays at
        /// 0.
        /// </summary>
        internal static float VerticalProgress(VerticalMotion motion, float elapsed, float duration)
        {
            if (!Finite(duration) || duration <= 0f) return 1f;
            if (float.IsNaN(elapsed)) return 0f;
            if (motion == VerticalMotion.FloorSink || motion == VerticalMotion.CeilingRise)
            {
                // The entry hold is capped to a share of the duration on short sinks.
                float hold = Math.Min(VerticalEntryHoldSeconds, duration * VerticalEntryHoldSeconds);
                float rem = Math.Clamp((elapsed - hold) / (duration - hold), 0f, 1f);
                return rem * rem;
            }
            // Ceiling drop accelerates in; floor rise eases out.
            float t = Math.Clamp(elapsed / duration, 0f, 1f);
            // Example at t 0.5: a drop gives 0.25, a rise gives 0.75, and None moves linearly.
            return motion == VerticalMotion.CeilingDrop ? t * t
                : motion == VerticalMotion.FloorRise ? 1f - (1f - t) * (1f - t) : t;
        }

        /// <summary>
        /// None yields 0, which VerticalProgress treats as already finished.
        /// </summary>
        internal static float VerticalMotionSeconds(VerticalMotion motion)
        {
            return motion == VerticalMotion.CeilingRise ? CeilingRiseSeconds
                : motion == VerticalMotion.FloorSink ? FloorSinkSeconds
                : motion == VerticalMotion.CeilingDrop ? CeilingDropSeconds
                : motion == VerticalMotion.FloorRise ? FloorRiseSeconds : 0f;
        }

        /// <summary>
        /// Settings for one scream window: how long past the reveal it stays open, the maximum
        /// camera distance, and the full cone width in degrees.
        /// </summary>
        internal readonly struct ScreamGate
        {
            internal readonly float WindowSeconds;
            internal readonly float Range;
            internal readonly float ConeDegrees;

            internal ScreamGate(float windowSeconds, float range, float coneDegrees)
            {
                WindowSeconds = windowSeconds;
                Range = range;
                ConeDegrees = coneDegrees;
            }
        }

        /// <summary>
        /// Open from openedAt until WindowSeconds past revealAt, and shut once a scream has already
        /// happened.
        /// </summary>
        internal static bool ScreamWindowOpen(ScreamGate gate, float now, float openedAt,
            float revealAt, bool alreadyScreamed)
        {
            return !alreadyScreamed && Finite(now) && Finite(openedAt) && Finite(revealAt)
                && Finite(gate.WindowSeconds) && now >= openedAt && now - revealAt <= gate.WindowSeconds;
        }

        /// <summary>
        /// The observer must be within Range, inside half the cone from camera forward (a 60° cone
        /// allows 30°), unoccluded and past its own cooldown. alreadyScreamed is passed as false,
        /// so only the window and the observer's own conditions count here.
        /// </summary>
        internal static bool ScreamObserverQualifies(ScreamGate gate, float now, float openedAt,
            float revealAt, float cameraToFaceDistance, float angleFromCameraForwardDeg,
            bool unoccluded, float observerCooldownUntil)
        {
            return ScreamWindowOpen(gate, now, openedAt, revealAt, false)
                && Finite(cameraToFaceDistance) && Finite(angleFromCameraForwardDeg)
                && Finite(observerCooldownUntil) && Finite(gate.Range) && Finite(gate.ConeDegrees)
                && cameraToFaceDistance <= gate.Range
                && angleFromCameraForwardDeg <= gate.ConeDegrees * 0.5f
                && unoccluded && now >= observerCooldownUntil;
        }

        /// <summary>
        /// Non-finite rolls fall to the midpoint 0.5 instead of to either end of the range.
        /// </summary>
        private static float ClampRoll01(float value) { return !Finite(value) ? 0.5f : Math.Clamp(value, 0f, 1f); }
        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
