/*
 * Stateless functions for Hushdoll movement: speed measurement, smoothing and one-byte
 * quantization, lope triggers, presented speed, low gait rate, turn replay and pursuit decisions.
 * LocomotionSnapshot is the compact set of movement values, compared field by field and hashed
 * into disjoint bits. Because the helpers hold no state, host and clients get the same answers
 * from the same inputs.
 */
using System;

namespace SyroLix
{
    /// <summary>
    /// Pure locomotion helpers shared by the host and the replaying clients.
    /// </summary>
    internal static class HushdollLocomotion
    {
        internal static float HorizontalSpeed(float velocityX, float velocityZ)
        {
            // The squares are computed in double so large components cannot overflow; NaN, or a
            // result beyond float range, gives 0. For example, (3, 4) gives 5.
            double speed = Math.Sqrt((double)velocityX * velocityX
                + (double)velocityZ * velocityZ);
            if (double.IsNaN(speed) || speed > float.MaxValue)
                return 0f;
            return (float)speed;
        }

        internal static float SmoothSpeed(float current, float target, float deltaSeconds,
            float timeConstantSeconds)
        {
            // A zero, negative or NaN step keeps current; a non-positive time constant or a NaN
            // current jumps straight to target. Otherwise current closes the fraction 1 -
            // e^(-dt/tau) of the gap: moving from 0 toward 2 with dt equal to tau gives about
            // 1.264.
            if (deltaSeconds <= 0f || float.IsNaN(deltaSeconds) || float.IsNaN(target))
                return current;
            if (timeConstantSeconds <= 0f || float.IsNaN(current))
                return target;
            return current + (target - current)
                * (1f - (float)Math.Exp(-deltaSeconds / timeConstantSeconds));
        }

        internal static byte QuantizeSpeed(float metresPerSecond)
        {
            if (float.IsNaN(metresPerSecond) || metresPerSecond <= 0f)
                return 0;
            // One step is 0.05 m/s, capped at 255 steps (12.75 m/s). For example, 1.23 m/s is 24.6
            // steps, which rounds to 25 and reads back as 1.25. Math.Round sends exact halves to
            // the even neighbour.
            float steps = metresPerSecond / 0.05f;
            if (steps >= 255f)
                return 255;
            return (byte)Math.Round((double)steps);
        }

        internal static float DequantizeSpeed(byte steps)
        {
            return steps * 0.05f;
        }

        internal static void ResolveLopeTriggers(bool low, LocomotionFamily family,
            bool inTransition, float animatorSpeed, float riseSpeedLimit,
            out bool setDropToLope, out bool setRiseFromLope)
        {
            // Both triggers are false during a transition, and low decides which one can be true,
            // so they never fire together.
            setDropToLope = !inTransition && low
                && (family == LocomotionFamily.Upright || family == LocomotionFamily.Turning);
            setRiseFromLope = !inTransition && !low && family == LocomotionFamily.Low
                && animatorSpeed <= riseSpeedLimit;
        }

        internal static float PresentedSpeed(float easedSpeed, LocomotionFamily family,
            LocomotionFamily previousFamily, bool dead, float walkTierFloor, float crawlTierFloor)
        {
            if (dead)
                return easedSpeed;
            // While rising, and on the first Upright frame after, speed is held at or above the
            // walk floor. While dropping, and on the first Low frame after, it is held at or below
            // the crawl floor. Dead skips both.
            if (family == LocomotionFamily.Rising
                || (family == LocomotionFamily.Upright && previousFamily == LocomotionFamily.Rising))
                return Math.Max(easedSpeed, walkTierFloor);
            if (family == LocomotionFamily.Dropping
                || (family == LocomotionFamily.Low && previousFamily == LocomotionFamily.Dropping))
                return Math.Min(easedSpeed, crawlTierFloor);
            return easedSpeed;
        }

        internal static float LowRateTarget(float animatorSpeed, bool riseRequested,
            float crawlTierFloor, float rateFloor)
        {
            // A rise request or an unusable crawl floor asks for full rate. Otherwise the rate is
            // speed over the crawl floor, clamped between the rate floor and 1: speed 1.25, crawl
            // floor 2.5 and rate floor 0.3 give 0.5.
            if (riseRequested || float.IsNaN(crawlTierFloor) || crawlTierFloor <= 0f)
                return 1f;
            float floor = ClampLowRateFloor(rateFloor);
            if (float.IsNaN(animatorSpeed) || animatorSpeed <= 0f)
                return floor;
            return Math.Min(Math.Max(animatorSpeed / crawlTierFloor, floor), 1f);
        }

        internal static float StepLowRate(float current, float animatorSpeed, bool riseRequested,
            float deltaSeconds, float crawlTierFloor, float rateFloor, float smoothingSeconds)
        {
            float target = LowRateTarget(animatorSpeed, riseRequested, crawlTierFloor, rateFloor);
            // A rise request snaps to the target instead of easing, and the eased result is
            // clamped again to the same range.
            if (riseRequested || float.IsNaN(current))
                return target;
            float next = SmoothSpeed(current, target, deltaSeconds, smoothingSeconds);
            if (float.IsNaN(next))
                return target;
            return Math.Min(Math.Max(next, ClampLowRateFloor(rateFloor)), 1f);
        }

        private static float ClampLowRateFloor(float rateFloor)
        {
            if (float.IsNaN(rateFloor))
                return 0f;
            return Math.Min(Math.Max(rateFloor, 0f), 1f);
        }

        internal static bool ShouldPlayTurn(byte turnSerial, byte lastAppliedTurnSerial,
            bool initialSync, bool low, float speed, LocomotionFamily family)
        {
            // A turn plays only when the serial differs from the last applied one, never on
            // initial sync, and only while upright, not low and below 0.1 m/s.
            return !initialSync && turnSerial != lastAppliedTurnSerial && !low
                && speed < 0.1f && family == LocomotionFamily.Upright;
        }

        internal static void ChoosePursuitDestination(PursuitPathStatus status,
            float targetX, float targetY, float targetZ,
            float cornerX, float cornerY, float cornerZ,
            out float destinationX, out float destinationY, out float destinationZ,
            out bool recover)
        {
            // Complete heads for the target and Partial for the corner. Any other status sets
            // recover and zeroes the destination.
            recover = status != PursuitPathStatus.Complete
                && status != PursuitPathStatus.Partial;
            bool complete = status == PursuitPathStatus.Complete;
            destinationX = recover ? 0f : complete ? targetX : cornerX;
            destinationY = recover ? 0f : complete ? targetY : cornerY;
            destinationZ = recover ? 0f : complete ? targetZ : cornerZ;
        }

        internal static bool ShouldHoldRepathDestination(double secondsSinceRepath,
            float targetDisplacementSquared, bool reached)
        {
            // Keeps the current destination for under 3 s after a repath while the target has
            // moved at most 1 m (the value is a squared distance), unless the destination was
            // reached.
            return !reached && secondsSinceRepath < 3.0 && targetDisplacementSquared <= 1f;
        }

        internal static bool ShouldRenewSearchLeg(float legSeconds, float distanceAtLegStart,
            float distanceNow)
        {
            // Renews only after at least 14 s in the leg, and only if the distance has shrunk by 2
            // m or more.
            return legSeconds >= 14f && distanceAtLegStart - distanceNow >= 2f;
        }
    }

    /// <summary>
    /// Movement-derived inputs for one replay/animation frame. The monotonic
    /// turn serial is ignored after a reconnect snapshot.
    /// </summary>
    internal struct LocomotionSnapshot : IEquatable<LocomotionSnapshot>
    {
        internal byte SpeedSteps;
        internal bool Low;
        internal byte TurnSerial;
        internal bool TurnClockwise;
        internal bool Dark;

        public bool Equals(LocomotionSnapshot other)
        {
            return SpeedSteps == other.SpeedSteps && Low == other.Low
                && TurnSerial == other.TurnSerial && TurnClockwise == other.TurnClockwise
                && Dark == other.Dark;
        }

        public override bool Equals(object obj)
        {
            return obj is LocomotionSnapshot snapshot && Equals(snapshot);
        }

        public override int GetHashCode()
        {
            // Each field takes separate bits (speed 0-7, serial 8-15, flags 16-18), so snapshots
            // equal under Equals always hash alike.
            return SpeedSteps | (TurnSerial << 8) | (Low ? 1 << 16 : 0)
                | (TurnClockwise ? 1 << 17 : 0) | (Dark ? 1 << 18 : 0);
        }
    }
}
