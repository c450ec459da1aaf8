/*
 * Pure rules for a possession dive and for the mirrored body's vertical placement, with no
 * UnityEngine dependency. The settings structs clamp raw configuration once, in their
 * constructors, and the policy functions then read those settled values. A caller evaluates each
 * candidate with Evaluate, lets Pick choose one, derives the route end and its duration, and tests
 * Contact or Caught while the lunge runs. PassengerDiveRoundCap holds static per-client counts
 * that persist until Reset. PassengerFaceOffset turns face height, ceiling probes and a blended
 * weight into a downward body offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PriveZa.AI
{
    // Pure dive rules, kept free of UnityEngine.

    internal readonly struct PassengerDiveSettings
    {
        /// <summary>
        /// Defaults go through the same constructor as any other settings, and every default value
        /// already lies inside its clamp, so none of them is altered.
        /// </summary>
        public static PassengerDiveSettings Defaults { get; } = new PassengerDiveSettings(
            enabled: true,
            minRange: PassengerDivePolicy.DefaultMinRange,
            maxRange: PassengerDivePolicy.DefaultMaxRange,
            speed: PassengerDivePolicy.DefaultSpeed,
            maxPerWorkerPerRound: PassengerDivePolicy.DefaultMaxPerWorkerPerRound,
            cooldownSeconds: PassengerDivePolicy.DefaultCooldownSeconds);

        public readonly bool Enabled;
        public readonly float MinRange;
        public readonly float MaxRange;
        public readonly float Speed;
        public readonly float CooldownSeconds;
        public readonly int MaxPerWorkerPerRound;

        /// <summary>
        /// Non-finite floats fall back to their defaults and finite ones are clamped. MaxRange is
        /// then forced to at least MinRange + 1: minRange 10 with maxRange 6 gives MaxRange 11.
        /// This keeps the relocation annulus from inverting.
        /// </summary>
        public PassengerDiveSettings(bool enabled, float minRange, float maxRange,
            float speed, int maxPerWorkerPerRound,
            float cooldownSeconds)
        {
            Enabled = enabled;
            MinRange = Sanitise(minRange, PassengerDivePolicy.DefaultMinRange,
                2f, 12f);
            var max = Sanitise(maxRange, PassengerDivePolicy.DefaultMaxRange,
                6f, 25f);
            MaxRange = max < MinRange + 1f
                ? MinRange + 1f
                : max;
            Speed = Sanitise(speed, PassengerDivePolicy.DefaultSpeed,
                6f, 30f);
            // An int cannot be NaN, so only clamping applies here; a cap of 0 becomes 1, so a
            // worker is never capped at zero dives.
            MaxPerWorkerPerRound = Math.Clamp(maxPerWorkerPerRound, 1, 10);
            CooldownSeconds = Sanitise(cooldownSeconds,
                PassengerDivePolicy.DefaultCooldownSeconds,
                0f, 600f);
        }

        /// <summary>
        /// For example, Sanitise(40, 14, 6, 30) returns 30, and Sanitise(NaN, 14, 6, 30) returns
        /// the fallback 14.
        /// </summary>
        private static float Sanitise(float value, float fallback,
            float min, float max) =>
            float.IsNaN(value) || float.IsInfinity(value)
                ? fallback
                : Math.Clamp(value, min, max);
    }

    internal static class PassengerDivePolicy
    {
        /// <summary>
        /// Used twice: RouteEnd stops this far short of the victim, and Contact widens it by
        /// ContactSlack to 1.35 m.
        /// </summary>
        internal const float ContactRadius = 1.1f;
        internal const float CatchRadius = 2.5f;
        internal const float VerticalTolerance = 1.5f;
        internal const float DefaultMinRange = 4f;
        internal const float DefaultMaxRange = 14f;
        internal const float DefaultSpeed = 14f;
        internal const float DefaultCooldownSeconds = 90f;
        internal const int DefaultMaxPerWorkerPerRound = 1;
        /// <summary>
        /// 12 angles at RelocateAngleStep 30° cover the full 360° around the victim.
        /// </summary>
        internal const int RelocateAngles = 12;
        internal const int RelocateRadii = 4;
        internal const int RelocateRouteChecks = 24;
        internal const float RelocateAngleStep = 30f;
        private const float ContactSlack = 0.25f;
        private const float RelocateInnerMargin = 0.5f;
        private const float DegenerateMeters = 0.001f;

        // Ordered: enabled -> target fields -> inside -> LoS -> max range ->
        // round cap -> cooldown -> refused -> min range.
        internal static PassengerDiveGate Evaluate(in PassengerDiveCandidate c,
            in PassengerDiveSettings s)
        {
            // The first failing check decides the gate, so the order matters. TooClose is tested
            // last, which means a close target reports TooClose only after it has passed every
            // hard check, and Eligible still accepts that result.
            if (!s.Enabled) return PassengerDiveGate.Disabled;
            if (!c.Valid || !IsFinite(c.Distance) || c.Distance < 0f)
                return PassengerDiveGate.TargetInvalid;
            if (!c.Inside) return PassengerDiveGate.TargetOutside;
            if (!c.LineOfSight) return PassengerDiveGate.NoLineOfSight;
            if (c.Distance > s.MaxRange) return PassengerDiveGate.TooFar;
            if (c.PossessionsThisRound >= s.MaxPerWorkerPerRound)
                return PassengerDiveGate.RoundCap;
            // Non-finite times count as cooldown instead of slipping through, and Now equal to
            // CooldownUntil is already ready.
            if (!IsFinite(c.Now) || !IsFinite(c.CooldownUntil) ||
                c.Now < c.CooldownUntil)
                return PassengerDiveGate.Cooldown;
            if (c.Refused) return PassengerDiveGate.Refused;
            if (c.Distance < s.MinRange) return PassengerDiveGate.TooClose;
            return PassengerDiveGate.Ok;
        }

        internal static bool Eligible(PassengerDiveGate gate) =>
            gate == PassengerDiveGate.Ok || gate == PassengerDiveGate.TooClose;

        // The preferred candidate wins when eligible; otherwise the nearest
        // eligible one.
        internal static int Pick(IReadOnlyList<PassengerDiveCandidate> candidates,
            in PassengerDiveSettings s, int preferredIndex)
        {
            // Both a null list and an empty list yield -1, meaning no pick.
            if (candidates == null) return -1;
            // An out-of-range preferred index is ignored, and the search falls through to the
            // nearest eligible candidate.
            if (preferredIndex >= 0 && preferredIndex < candidates.Count &&
                Eligible(Evaluate(candidates[preferredIndex], s)))
                return preferredIndex;

            var best = -1;
            var bestDistance = 0f;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (!Eligible(Evaluate(candidates[i], s))) continue;
                // The comparison is strict, so on equal distances the earlier index wins.
                // bestDistance is not read until a first eligible candidate has set best.
                if (best < 0 || candidates[i].Distance < bestDistance)
                {
                    best = i;
                    bestDistance = candidates[i].Distance;
                }
            }
            return best;
        }

        // One dive check per reveal, once standing solid and with the target
        // within range.
        internal static bool RevealDiveCheckDue(bool checkedThisReveal,
            bool solidStand, float distance, float maxRange) =>
            !checkedThisReveal && solidStand && IsFinite(distance) &&
            IsFinite(maxRange) && distance <= maxRange;

        // Route length divided by speed. Unknown lengths or a non-positive
        // speed degrade to an immediate release.
        internal static float DiveSeconds(float routeLength, float speed)
        {
            // For example, a 14 m route at speed 14 gives 1 s. A missing route or a bad speed
            // returns 0, which makes the release immediate.
            if (!IsFinite(routeLength) || routeLength <= 0f ||
                !IsFinite(speed) || speed <= 0f) return 0f;
            var seconds = routeLength / speed;
            // The division can still overflow, for instance a large length over a tiny speed, so
            // an infinite result also collapses to 0.
            return IsFinite(seconds) ? seconds : 0f;
        }

        // Chest stop: the route ends `ContactRadius` short of the victim's
        // centre, at their own height.
        internal static LungeVec RouteEnd(LungeVec from, LungeVec victim)
        {
            if (!IsFinite(from) || !IsFinite(victim)) return from;
            // Only horizontal distance matters here. The end point always takes the victim's Y.
            var dx = victim.X - from.X;
            var dz = victim.Z - from.Z;
            var length = (float)Math.Sqrt(dx * dx + dz * dz);
            // A root already within ContactRadius, or sitting on the victim, stays put
            // horizontally and only adopts the victim's height.
            if (length <= ContactRadius || length < DegenerateMeters)
                return new LungeVec(from.X, victim.Y, from.Z);
            // For example, from (0,0,0) toward a victim at (5,1,0): length 5, scale (5-1.1)/5 =
            // 0.78, so the end is (3.9,1,0).
            var scale = (length - ContactRadius) / length;
            return new LungeVec(from.X + dx * scale, victim.Y,
                from.Z + dz * scale);
        }

        // Contact: within the contact radius plus slack horizontally and
        // within the vertical tolerance.
        internal static bool Contact(LungeVec root, LungeVec victim) =>
            Within(root, victim, ContactRadius + ContactSlack);

        // Catch radius horizontally plus the vertical tolerance.
        internal static bool Caught(LungeVec root, LungeVec victim) =>
            Within(root, victim, CatchRadius);

        // Impact on contact, or once the lunge has run its full course.
        internal static bool ImpactDue(float progress, bool contact) =>
            contact || progress >= 1f;

        // The relocation annulus, kept a margin inside the dive range.
        internal static float RelocateInner(in PassengerDiveSettings s) =>
            s.MinRange + RelocateInnerMargin;
        /// <summary>
        /// With default settings the annulus runs from 4.5 m to 13.5 m. Because MaxRange is at
        /// least MinRange + 1, outer is never below inner.
        /// </summary>
        internal static float RelocateOuter(in PassengerDiveSettings s) =>
            s.MaxRange - RelocateInnerMargin;

        // Even ladder over the annulus: the inner radius first, the outer
        // radius last.
        internal static float RelocateRadius(in PassengerDiveSettings s,
            int index)
        {
            // With RelocateRadii 4 and default settings, indices 0 to 3 give 4.5, 7.5, 10.5 and
            // 13.5. Negative indices clamp to the inner radius and oversized ones to the outer
            // radius.
            var inner = RelocateInner(s);
            var outer = RelocateOuter(s);
            if (index <= 0) return inner;
            if (index >= RelocateRadii - 1) return outer;
            return inner + (outer - inner) * (index / (float)(RelocateRadii - 1));
        }

        // Open unless host time is still before the ready time.
        internal static bool ArrivalWindowOpen(float now, float readyAt) =>
            !(now < readyAt);

        // Final launch selection: a ring point when relocating, else the
        // current position if clear, otherwise refused.
        internal static PassengerDiveLaunch ChooseLaunch(bool relocate,
            bool ringFound, bool hereClear)
        {
            // A relocating caller prefers a ring point, then the current position if it is clear,
            // and otherwise refuses. A caller that is not relocating gets either Here or Refused.
            if (relocate) return ringFound
                ? PassengerDiveLaunch.Ring
                : hereClear ? PassengerDiveLaunch.HereFallback
                    : PassengerDiveLaunch.Refused;
            return hereClear ? PassengerDiveLaunch.Here
                : PassengerDiveLaunch.Refused;
        }

        // The relocate search exhausted, the position launch is taking
        // over: names the victim and the search's rejection counters.
        internal static string LaunchFallbackLine(string victim,
            in PassengerLaunchRejections r, float distance) =>
            string.Format(CultureInfo.InvariantCulture,
                "Possession dive fallback: no launch point around {0} ({1}); " +
                "diving from the current position dist={2:F1}",
                victim, r.Describe(), distance);

        // A relocation refusal: names the victim, the search's rejection
        // counters and what blocks the current position.
        internal static string NoLaunchRefusal(string victim, float distance,
            in PassengerLaunchRejections r, string blocker) =>
            string.Format(CultureInfo.InvariantCulture,
                "no launch point around {0} dist={1:F1} ({2}); current " +
                "position: {3}", victim, distance, r.Describe(), blocker);

        // True for a new sequence whose snapshot reports the impact, never
        // for a spawn snapshot.
        internal static bool RaisesImpactEvent(int seenSequence, int sequence,
            byte phase, byte endReason, bool spawnSnapshot) =>
            !spawnSnapshot && sequence != seenSequence &&
            phase == 0 &&
            endReason == 13;

        private static bool Within(LungeVec root, LungeVec victim,
            float horizontal)
        {
            // Non-finite positions never count as a contact or a catch.
            if (!IsFinite(root) || !IsFinite(victim)) return false;
            var dx = root.X - victim.X;
            var dz = root.Z - victim.Z;
            // Squared distances are compared, so no square root is needed. The vertical band is
            // symmetric, 1.5 m above or below, whatever the horizontal radius.
            return dx * dx + dz * dz <= horizontal * horizontal &&
                Math.Abs(root.Y - victim.Y) <= VerticalTolerance;
        }

        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool IsFinite(LungeVec v) =>
            IsFinite(v.X) && IsFinite(v.Y) && IsFinite(v.Z);
    }

    // Per-client possession count.
    internal static class PassengerDiveRoundCap
    {
        /// <summary>
        /// This is static state shared by every caller and keyed by client id. Counts accumulate
        /// across dives until Reset clears all of them.
        /// </summary>
        private static readonly Dictionary<ulong, int> Counts = new();

        /// <summary>
        /// A client with no entry counts as 0.
        /// </summary>
        internal static int Count(ulong clientId) =>
            Counts.TryGetValue(clientId, out var count) ? count : 0;
        internal static void Record(ulong clientId) =>
            Counts[clientId] = Count(clientId) + 1;
        /// <summary>
        /// With max 1, a fresh client is allowed; after one Record it is refused.
        /// </summary>
        internal static bool Allows(ulong clientId, int max) =>
            Count(clientId) < max;
        internal static void Reset() => Counts.Clear();
    }

    // Counters of why the relocate search rejected launch points.
    internal struct PassengerLaunchRejections
    {
        internal int Nav;
        internal int Floor;
        internal int Range;
        internal int Sight;
        internal int Arrival;
        internal int Route;
        internal int Budget;

        /// <summary>
        /// Produces the parenthesised counter text, for example "nav=0 floor=2 range=1 los=0
        /// arrival=0 route=3 budget=0", that LaunchFallbackLine and NoLaunchRefusal embed.
        /// </summary>
        internal string Describe() =>
            $"nav={Nav} floor={Floor} range={Range} " +
            $"los={Sight} arrival={Arrival} route={Route} budget={Budget}";
    }

    // Vertical offset of the mirrored body: a face below the authored height
    // lowers the body, low ceilings lower it further, and a weight blends the
    // offset in and out.
    internal static class PassengerFaceOffset
    {
        /// <summary>
        /// BlendWeight takes 0.15 s to fall the full way from 1 to 0, and 0.35 s to rise from 0 to
        /// 1.
        /// </summary>
        internal const float LowerSeconds = 0.15f;   // weight fall time
        internal const float RaiseSeconds = 0.35f;   // weight rise time
        internal const float DeathLowerSeconds = 0.3f;
        // Headroom kept below a ceiling.
        internal const float CeilingClearance = 0.1f;
        internal const float CeilingProbeIntervalSeconds = 1f;
        /// <summary>
        /// A non-finite face height becomes 2.3; finite heights are clamped to the range 1.6 to
        /// 3.3.
        /// </summary>
        internal const float DefaultFaceHeight = 2.3f;
        internal const float MinFaceHeight = 1.6f;
        internal const float MaxFaceHeight = 3.3f;

        internal static float ClampFaceHeight(float faceHeight) =>
            Finite(faceHeight)
                ? Math.Clamp(faceHeight, MinFaceHeight, MaxFaceHeight)
                : DefaultFaceHeight;

        // Never raises the body; a face below the authored height lowers it.
        internal static float Offset(float faceHeight)
        {
            // A NaN or infinite face gives no offset. For example, face 2.3 gives 2.3 - 3.286 =
            // -0.986, while face 3.3 would give +0.014 and is capped at 0.
            if (!Finite(faceHeight)) return 0f;
            return Math.Min(0f, faceHeight - 3.286f);
        }

        internal static float Offset(float faceHeight, float ceilingLowering, float weight)
        {
            // Negative or non-finite ceiling lowering is ignored. A non-finite weight counts as 1,
            // the full offset. For example, face 2.3, lowering 0.2 and weight 0.5 give (-0.986 -
            // 0.2) × 0.5 = -0.593.
            ceilingLowering = Finite(ceilingLowering)
                ? Math.Max(0f, ceilingLowering)
                : 0f;
            weight = Finite(weight) ? Math.Clamp(weight, 0f, 1f) : 1f;
            return (Offset(faceHeight) - ceilingLowering) * weight;
        }

        /// <summary>
        /// True for any vertical motion other than None.
        /// </summary>
        internal static bool AtAuthoredHeight(VerticalMotion motion) =>
            motion != VerticalMotion.None;

        /// <summary>
        /// Any one of attack, a non-None vertical motion or lunge flight is enough.
        /// </summary>
        internal static bool AtAuthoredHeight(bool attack,
            VerticalMotion vertical, bool lungeFlight) =>
            attack || AtAuthoredHeight(vertical) || lungeFlight;

        /// <summary>
        /// A body drawn on lunge flight gets weight 0, which zeroes the offset; otherwise the
        /// weight passes through unchanged.
        /// </summary>
        internal static float LungeDrawnWeight(float weight,
            bool drawnOnLungeFlight) =>
            drawnOnLungeFlight ? 0f : weight;

        internal static float MaxCeilingLowering(float faceHeight)
        {
            // Caps the ceiling push so the face does not end up below MinFaceHeight. For a face at
            // or below 3.286 this works out to faceHeight - 1.6: face 2.3 allows 0.7, and face 1.6
            // allows 0.
            return Math.Max(0f, 3.286f + Offset(faceHeight) - MinFaceHeight);
        }

        internal static float CeilingLowering(float faceHeight, float ceilingHeight)
        {
            if (!Finite(faceHeight) || !Finite(ceilingHeight)) return 0f;
            // The clearance height is 4.192 + Offset + 0.1, which is 3.306 for face 2.3. A ceiling
            // at 3.0 gives 0.306, under the 0.7 cap. Any ceiling at or above 3.306 gives 0.
            return Math.Clamp(HeadClearanceHeight(faceHeight) - ceilingHeight,
                0f, MaxCeilingLowering(faceHeight));
        }

        /// <summary>
        /// Returns true with the hit height when something is found within maxHeight.
        /// </summary>
        internal delegate bool CeilingRaycast(float maxHeight,
            out float ceilingHeight);

        internal static float ProbeCeilingLowering(float faceHeight,
            CeilingRaycast raycast)
        {
            // A null probe or a miss both mean no lowering. The probe only reaches the clearance
            // height, so higher ceilings are never reported.
            if (raycast == null) return 0f;
            return raycast(HeadClearanceHeight(faceHeight), out var ceiling)
                ? CeilingLowering(faceHeight, ceiling)
                : 0f;
        }

        /// <summary>
        /// Uses the default fall time; callers needing a different fall time use the four-argument
        /// overload.
        /// </summary>
        internal static float BlendWeight(float current, float target,
            float deltaSeconds) =>
            BlendWeight(current, target, deltaSeconds, LowerSeconds);

        // Retargeting always continues from the current value; the endpoint
        // changes speed rather than snapping.
        internal static float BlendWeight(float current, float target,
            float deltaSeconds, float lowerSeconds)
        {
            // Non-finite current or target values count as 1. A zero, negative or non-finite step
            // returns the clamped current value unchanged.
            current = Finite(current) ? Math.Clamp(current, 0f, 1f) : 1f;
            target = Finite(target) ? Math.Clamp(target, 0f, 1f) : 1f;
            if (!Finite(deltaSeconds) || deltaSeconds <= 0f) return current;
            if (!Finite(lowerSeconds) || lowerSeconds <= 0f)
                lowerSeconds = LowerSeconds;
            // The fall time applies when the target is below the current value, and the fixed rise
            // time applies otherwise. For example, current 1, target 0, dt 0.05 and fall 0.15 give
            // 0.667; rising from 0 with the same dt gives 0.143. Clamping to the target prevents
            // overshoot.
            var duration = target < current ? lowerSeconds : RaiseSeconds;
            var delta = deltaSeconds / duration;
            return target < current
                ? Math.Max(target, current - delta)
                : Math.Min(target, current + delta);
        }

        private static float HeadClearanceHeight(float faceHeight) =>
            4.192f + Offset(faceHeight) + CeilingClearance;

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

    }

    internal readonly struct PassengerFlightSettings
    {
        public readonly bool Enabled;
        public readonly float Min;
        public readonly float Max;
        public readonly float ClearanceMargin;
        public readonly float ClimbRate;

        public PassengerFlightSettings(
            bool enabled,
            float min,
            float max,
            float clearanceMargin,
            float climbRate)
        {
            Enabled = enabled;
            // Whatever Sane returns is clamped to 0–1.5 for Min and 0–3 for Max.
            Min = Math.Clamp(
                PassengerFlightPolicy.Sane(min, 0.3f), 0f, 1.5f);
            Max = Math.Clamp(
                PassengerFlightPolicy.Sane(max, 1.5f), 0f, 3f);
            // This keeps Max no lower than Min, so the range is never inverted.
            if (Max < Min) Max = Min;
            ClearanceMargin = Math.Clamp(
                PassengerFlightPolicy.Sane(clearanceMargin, 0.3f), 0f, 1f);
            // The climb rate gets no clamp here; all of its bounding comes from SanitizeClimbRate.
            ClimbRate = PassengerFlightPolicy.SanitizeClimbRate(climbRate);
        }
    }
}
