using System;

namespace SimonSays.AI
{
    internal static class SimonEncounterMath
    {
        internal const float ApproachMaxVerticalDelta = 2.4f;
        internal const float ApproachAgentBrakeMargin = 0.35f;
        internal const float SpotlightOriginHeightOffset = 0.8f;
        internal const float SpotlightHardMinHeight = 1.45f;
        internal const float SpotlightShadowMinClearance = 0.2f;
        internal const float TurnAroundMaxFrameDeltaDegrees = 120f;

        // Vanilla emote number of Point.
        private const int VanillaPointEmoteNumber = 2;

        /// <summary>
        /// True inside the approach arrival band: the horizontal distance is
        /// within the stopping distance and the vertical gap is no larger
        /// than <see cref="ApproachMaxVerticalDelta"/>.
        /// </summary>
        internal static bool WithinApproachRange(float dx, float dy, float dz, float stoppingDistance)
        {
            // A zero or negative distance, or any NaN component, never counts as arrived.
            if (stoppingDistance <= 0f
                || float.IsNaN(dx) || float.IsNaN(dy) || float.IsNaN(dz))
            {
                return false;
            }

            if (Math.Abs(dy) > ApproachMaxVerticalDelta)
            {
                return false;
            }

            // Comparing squared values avoids a square root. Example: dx 3, dz 2 and distance 3.5
            // give 13 against 12.25, so not arrived.
            return (dx * dx) + (dz * dz) <= stoppingDistance * stoppingDistance;
        }

        /// <summary>
        /// The agent stops a small margin inside the judging distance so Simon
        /// actually arrives within it; never below 0.5.
        /// </summary>
        internal static float AgentStoppingDistance(float stoppingDistance)
        {
            // Example: 3.5 gives 3.15. Anything under 0.85 is floored to 0.5.
            return Math.Max(0.5f, stoppingDistance - ApproachAgentBrakeMargin);
        }

        // Shortest signed arc from current to target, in [-180, 180].
        internal static float DeltaAngle(float current, float target)
        {
            // C# % keeps the sign of the dividend, so the raw value lies in (-360, 360) and needs
            // folding only once. Example: 350 to 10 gives -340, folded to 20.
            float delta = (target - current) % 360f;
            if (delta > 180f)
            {
                delta -= 360f;
            }
            else if (delta < -180f)
            {
                delta += 360f;
            }

            return delta;
        }

        internal static float NormalizeAngle360(float angle)
        {
            float wrapped = angle % 360f;
            return wrapped < 0f ? wrapped + 360f : wrapped;
        }

        // One frame of body yaw, stepping at most maxDegreesPerSecond *
        // deltaTime toward the target.
        internal static float StepBodyYaw(
            float currentYaw,
            float targetYaw,
            float maxDegreesPerSecond,
            float deltaTime)
        {
            if (deltaTime <= 0f || maxDegreesPerSecond <= 0f
                || float.IsNaN(currentYaw) || float.IsNaN(targetYaw))
            {
                // An invalid step or rate leaves the yaw where it is, normalized. A NaN current
                // yaw resets to 0.
                return NormalizeAngle360(float.IsNaN(currentYaw) ? 0f : currentYaw);
            }

            float difference = DeltaAngle(currentYaw, targetYaw);
            float maxStep = maxDegreesPerSecond * deltaTime;
            // The yaw snaps onto the target once it is within one step, so it never overshoots.
            // Example: 90 degrees per second over 0.02 s allows 1.8 degrees.
            if (Math.Abs(difference) <= maxStep)
            {
                return NormalizeAngle360(targetYaw);
            }

            return NormalizeAngle360(currentYaw + (Math.Sign(difference) * maxStep));
        }

        /// <summary>
        /// Encounter facing holds only while the encounter is active, Simon has
        /// not vanished and there is a target.
        /// </summary>
        internal static bool ShouldKeepEncounterFacing(
            bool encounterActive,
            bool vanished,
            bool hasTarget)
        {
            return encounterActive && !vanished && hasTarget;
        }

        /// <summary>
        /// Spotlight height: the desired height (at least the hard minimum)
        /// unless a ceiling hit above the origin leaves less room, in which
        /// case it sits the clearance below the ceiling. When that would fall
        /// under <paramref name="minHeight"/>, the height is kept just under
        /// the ceiling but never below the hard minimum.
        /// </summary>
        internal static float ResolveSpotlightHeight(
            float desiredHeight,
            bool hitCeiling,
            float ceilingHitDistance,
            float clearance,
            float minHeight)
        {
            float desired = Math.Max(SpotlightHardMinHeight, desiredHeight);
            if (!hitCeiling)
            {
                return desired;
            }

            // Heights count from the base, and the hit distance counts from the 0.8 origin offset.
            // Example: a hit at 1.5 gives ceilingY 2.3, and with clearance 0.2 the light sits at
            // 2.1.
            float ceilingY = SpotlightOriginHeightOffset
                           + Math.Max(0f, ceilingHitDistance);
            float underCeiling = ceilingY - Math.Max(0.1f, clearance);
            if (underCeiling >= desired)
            {
                return desired;
            }

            // Low rooms: ceilingY 1.6 with clearance 0.2 gives 1.4, which the hard minimum lifts
            // to 1.45. That floor holds even when the ceiling is lower.
            if (underCeiling < minHeight)
            {
                return Math.Max(
                    SpotlightHardMinHeight,
                    Math.Min(underCeiling, ceilingY - 0.12f));
            }

            return underCeiling;
        }

        /// <summary>
        /// Radius is height*tan(Cone/2), so the nominal angle covers a
        /// different floor disc after the height clamps. Compensate to keep
        /// the intended diameter, itself clamped to the given cone window.
        /// </summary>
        internal static float ResolveSpotlightAngle(
            float nominalConeDegrees,
            float nominalHeight,
            float actualHeight,
            float minConeDegrees,
            float maxConeDegrees)
        {
            if (actualHeight <= 0.1f || nominalHeight <= 0.1f)
            {
                return Math.Max(
                    minConeDegrees,
                    Math.Min(maxConeDegrees, nominalConeDegrees));
            }

            double halfNominal = nominalConeDegrees * 0.5 * (Math.PI / 180.0);
            double radius = nominalHeight * Math.Tan(halfNominal);
            // Example: a 60 degree cone at a nominal 3 m lights a 1.73 m radius. At 2 m, the same
            // disc needs about 81.8 degrees.
            double coneDegrees = 2.0 * Math.Atan2(radius, actualHeight) * (180.0 / Math.PI);
            if (coneDegrees < minConeDegrees)
            {
                return minConeDegrees;
            }

            if (coneDegrees > maxConeDegrees)
            {
                return maxConeDegrees;
            }

            return (float)coneDegrees;
        }

        /// <summary>
        /// Returns true when the actual cone origin still clears the local
        /// geometry by at least the configured margin.
        /// </summary>
        internal static bool ShouldCastSpotlightShadows(
            bool hitCeiling,
            float actualHeight,
            float ceilingHitDistance)
        {
            if (!hitCeiling)
            {
                return true;
            }

            float ceilingY = SpotlightOriginHeightOffset
                           + Math.Max(0f, ceilingHitDistance);
            // With no ceiling hit, shadows are always cast. Otherwise the origin must sit at least
            // 0.2 below the ceiling. Example: ceilingY 2.3 and height 2.0 still cast.
            return ceilingY - actualHeight >= SpotlightShadowMinClearance;
        }

        /// <summary>
        /// A performed emote counts as a dance unless the animator reports the
        /// vanilla Point emote.
        /// </summary>
        internal static bool IsDanceEmote(bool performingEmote, bool hasAnimator, int emoteNumber)
        {
            if (!performingEmote)
            {
                return false;
            }

            // Without an animator the emote number is unknown, so any emote counts as a dance.
            return !hasAnimator || emoteNumber != VanillaPointEmoteNumber;
        }
    }

    /// <summary>
    /// Accumulates the observed body yaw and fires once the net turn reaches
    /// the threshold. Each per-frame delta is clamped so a single large jump
    /// cannot fire it, and an unarmed tracker seeds itself on the first step.
    /// </summary>
    internal sealed class SimonTurnAroundTracker
    {
        private float _lastYaw;
        private float _yawNet;
        /// <summary>
        /// This stays false until the first Reset, so the first Step of an unarmed tracker only
        /// seeds the yaw.
        /// </summary>
        private bool _armed;

        internal bool Fired { get; private set; }

        internal void Reset(float initialYaw)
        {
            _lastYaw = initialYaw;
            _yawNet = 0f;
            Fired = false;
            _armed = true;
        }

        internal bool Step(float currentYaw, float thresholdDegrees)
        {
            // Fired latches until the next Reset.
            if (Fired)
            {
                return true;
            }

            if (!_armed)
            {
                Reset(currentYaw);
                return false;
            }

            float step = SimonEncounterMath.DeltaAngle(_lastYaw, currentYaw);
            _lastYaw = currentYaw;

            // The per-frame clamp keeps one snap from firing the tracker. A 170 degree jump counts
            // as 120, so a 150 threshold needs a second frame. Over 180 degrees in one frame reads
            // as a turn the other way.
            float maxStep = SimonEncounterMath.TurnAroundMaxFrameDeltaDegrees;
            if (step > maxStep)
            {
                step = maxStep;
            }
            else if (step < -maxStep)
            {
                step = -maxStep;
            }

            _yawNet += step;
            // The total is a net yaw, so turning back cancels progress.
            if (Math.Abs(_yawNet) >= thresholdDegrees)
            {
                Fired = true;
            }

            return Fired;
        }
    }
}
