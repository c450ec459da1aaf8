/*
 * Keeps a moving body from scraping along a wall edge it has touched, by pushing it back out
 * toward a clearance width and stripping the into-wall part of its velocity.
 * EyeCornerMemory.Observe must be fed edge contacts first, because Step returns an empty
 * correction while no near plane is stored. Observe keeps the latest contact as the near plane and
 * keeps an earlier plane as the far one only when the two normals face each other. Step measures
 * the room to both planes and asks WantedShift how far to move, faded out near the destination. It
 * then turns that distance into a rate-limited push along the near normal.
 */
using System;

namespace EyeMonster
{
    internal readonly struct EyeCornerSettings
    {
        /// <summary>
        /// Preset tuning. FadeStartDistance must exceed FadeEndDistance, or DestinationFade divides
        /// by zero or a negative span. OppositeWallDot and SameWallDot are cosine thresholds that
        /// Observe compares against unit normals.
        /// </summary>
        public static EyeCornerSettings Eye { get; } = new EyeCornerSettings(
            halfWidth: 1.75f,
            bakeRadius: 0.35f,
            fadeStartDistance: 4.0f,
            fadeEndDistance: 2.0f,
            pushTimeConstantSeconds: 0.4f,
            maxPushSpeed: 1.0f,
            maxPushSpeedUnknownFarSide: 0.4f,
            minSlideFraction: 0.1f,
            minDesiredSpeed: 0.05f,
            oppositeWallDot: -0.7f,
            sameWallDot: 0.9f
        );

        public EyeCornerSettings(
            float halfWidth,
            float bakeRadius,
            float fadeStartDistance,
            float fadeEndDistance,
            float pushTimeConstantSeconds,
            float maxPushSpeed,
            float maxPushSpeedUnknownFarSide,
            float minSlideFraction,
            float minDesiredSpeed,
            float oppositeWallDot,
            float sameWallDot)
        {
            HalfWidth = halfWidth;
            BakeRadius = bakeRadius;
            FadeStartDistance = fadeStartDistance;
            FadeEndDistance = fadeEndDistance;
            PushTimeConstantSeconds = pushTimeConstantSeconds;
            MaxPushSpeed = maxPushSpeed;
            MaxPushSpeedUnknownFarSide = maxPushSpeedUnknownFarSide;
            MinSlideFraction = minSlideFraction;
            MinDesiredSpeed = minDesiredSpeed;
            OppositeWallDot = oppositeWallDot;
            SameWallDot = sameWallDot;
        }

        public float HalfWidth { get; }

        public float BakeRadius { get; }

        public float FadeStartDistance { get; }

        public float FadeEndDistance { get; }

        public float PushTimeConstantSeconds { get; }

        public float MaxPushSpeed { get; }

        public float MaxPushSpeedUnknownFarSide { get; }

        public float MinSlideFraction { get; }

        public float MinDesiredSpeed { get; }

        public float OppositeWallDot { get; }

        public float SameWallDot { get; }
    }

    /// <summary>
    /// A vertical-axis-free line on the X/Z ground plane, stored as a point and a normal; default
    /// has Valid false.
    /// </summary>
    internal struct EyeEdgePlane
    {
        public bool Valid;
        public float PointX;
        public float PointZ;
        public float NormalX;
        public float NormalZ;

        /// <summary>
        /// Signed distance from the line, positive on the side the normal points to. It is a true
        /// distance only when the normal has unit length, which Observe ensures.
        /// </summary>
        public readonly float DistanceAt(float x, float z)
            => (x - PointX) * NormalX + (z - PointZ) * NormalZ;
    }

    internal struct EyeCornerMemory
    {
        /// <summary>
        /// Lower bound on the raw normal's length, so the division in Observe never runs on a
        /// near-zero vector.
        /// </summary>
        private const float MinNormalLength = 0.0001f;

        public EyeEdgePlane Near;
        public EyeEdgePlane Far;

        public void Clear()
        {
            Near = default;
            Far = default;
        }

        /// <summary>
        /// Returns false and forgets both planes on non-finite or degenerate input. Otherwise it
        /// stores the normalised contact as Near. Example with unit normals: the previous (0,1) and
        /// the new (0,-1) give dot -1, below -0.7, so the old near plane becomes Far. A new (1,0)
        /// gives dot 0, which drops Far as a different wall. A new (0.95,0.31) gives dot above 0.9,
        /// counts as the same wall and keeps Far.
        /// </summary>
        public bool Observe(
            float edgeX,
            float edgeZ,
            float normalX,
            float normalZ,
            in EyeCornerSettings settings)
        {
            float normalLength = MathF.Sqrt(normalX * normalX + normalZ * normalZ);
            if (!float.IsFinite(edgeX)
                || !float.IsFinite(edgeZ)
                || !float.IsFinite(normalLength)
                || normalLength < MinNormalLength)
            {
                Clear();
                return false;
            }

            normalX /= normalLength;
            normalZ /= normalLength;
            if (Near.Valid)
            {
                float dot = Near.NormalX * normalX + Near.NormalZ * normalZ;
                if (dot < settings.OppositeWallDot)
                    Far = Near;
                else if (dot < settings.SameWallDot)
                    Far = default;
            }

            Near = new EyeEdgePlane
            {
                Valid = true,
                PointX = edgeX,
                PointZ = edgeZ,
                NormalX = normalX,
                NormalZ = normalZ,
            };
            return true;
        }
    }

    internal static class EyeCornerClearance
    {
        private const float MinSpeed = 0.0001f;

        /// <summary>
        /// Flips the normal when the position lies behind it, so DistanceAt reads positive on the
        /// body's side of the edge. This is the sign Step expects for the room in front of the
        /// wall.
        /// </summary>
        public static void OrientEdgeNormal(
            float posX,
            float posZ,
            float edgeX,
            float edgeZ,
            ref float normalX,
            ref float normalZ)
        {
            if ((posX - edgeX) * normalX + (posZ - edgeZ) * normalZ < 0f)
            {
                normalX = -normalX;
                normalZ = -normalZ;
            }
        }

        /// <summary>
        /// Returns 0 within FadeEndDistance, 1 beyond FadeStartDistance and a linear ramp between;
        /// a non-finite distance gives 0. With the Eye preset, a distance of 3 gives (3-2)/(4-2) =
        /// 0.5.
        /// </summary>
        public static float DestinationFade(
            float destinationDistance,
            in EyeCornerSettings settings)
        {
            if (!float.IsFinite(destinationDistance) || destinationDistance <= settings.FadeEndDistance)
                return 0f;
            if (destinationDistance >= settings.FadeStartDistance)
                return 1f;
            return (destinationDistance - settings.FadeEndDistance)
                   / (settings.FadeStartDistance - settings.FadeEndDistance);
        }

        /// <summary>
        /// farRoom below zero means no far wall is known. The cap is the wanted clearance
        /// (HalfWidth minus BakeRadius) minus the room already present. A known far wall also
        /// limits the cap to half the gap, so the body centres rather than crossing. Eye preset
        /// example: nearRoom 0.5 gives a cap of 1.4-0.5 = 0.9. farRoom 1.5 narrows it to
        /// (1.5-0.5)/2 = 0.5. A destination 3 away halves that to 0.25.
        /// </summary>
        public static float WantedShift(
            float edgeDistance,
            float farRoom,
            float destinationDistance,
            in EyeCornerSettings settings)
        {
            if (!float.IsFinite(edgeDistance) || !float.IsFinite(destinationDistance))
                return 0f;

            float nearRoom = MathF.Max(0f, edgeDistance);
            float cap = MathF.Max(0f, settings.HalfWidth - settings.BakeRadius - nearRoom);
            if (farRoom >= 0f)
                cap = MathF.Min(cap, MathF.Max(0f, (farRoom - nearRoom) * 0.5f));
            return cap * DestinationFade(destinationDistance, in settings);
        }

        public static EyeCornerCorrection Step(
            in EyeCornerMemory memory,
            in EyeCornerSettings settings,
            float posX,
            float posZ,
            float velX,
            float velZ,
            float desiredVelX,
            float desiredVelZ,
            float destinationDistance,
            float dt)
        {
            EyeCornerCorrection correction = default;
            float desiredSpeed = MathF.Sqrt(desiredVelX * desiredVelX + desiredVelZ * desiredVelZ);
            // Any non-finite input, a missing near plane, a non-positive dt or a desired speed
            // under MinDesiredSpeed yields the default correction, with Active false and no
            // movement.
            if (!memory.Near.Valid
                || !float.IsFinite(dt)
                || dt <= 0f
                || !float.IsFinite(posX)
                || !float.IsFinite(posZ)
                || !float.IsFinite(velX)
                || !float.IsFinite(velZ)
                || !float.IsFinite(desiredVelX)
                || !float.IsFinite(desiredVelZ)
                || !float.IsFinite(desiredSpeed)
                || !float.IsFinite(destinationDistance)
                || desiredSpeed < settings.MinDesiredSpeed)
            {
                return correction;
            }

            float normalX = memory.Near.NormalX;
            float normalZ = memory.Near.NormalZ;
            float nearRoom = MathF.Max(0f, memory.Near.DistanceAt(posX, posZ));
            // Starts at -1, the value WantedShift treats as no far wall. Being behind the far
            // plane (negative distance) is treated the same way.
            float farRoom = -1f;
            if (memory.Far.Valid)
            {
                float far = memory.Far.DistanceAt(posX, posZ);
                if (far >= 0f)
                    farRoom = far;
            }

            bool hasFarSide = farRoom >= 0f;
            float distance = WantedShift(nearRoom, farRoom, destinationDistance, in settings);
            if (distance <= 0f)
                return correction;

            float wallSpeed = velX * normalX + velZ * normalZ;
            float speed = MathF.Sqrt(velX * velX + velZ * velZ);
            // Only velocity heading into the wall is rewritten. The into-wall component is
            // removed, leaving the slide along the wall. Example with normal (0,1): velocity
            // (3,-1) gives wallSpeed -1 and slide (3,0). A desired velocity of (2,0) points the
            // same way as the slide, so the slide is rescaled to speed 2 and the output velocity
            // is (2,0).
            if (wallSpeed < 0f && speed > MinSpeed)
            {
                float slideX = velX - wallSpeed * normalX;
                float slideZ = velZ - wallSpeed * normalZ;
                float slideSpeed = MathF.Sqrt(slideX * slideX + slideZ * slideZ);
                // A near head-on approach, with slide under MinSlideFraction of the speed,
                // abandons the whole correction, push included, and returns it inactive. The
                // negated comparison also catches NaN.
                if (!(slideSpeed >= settings.MinSlideFraction * speed) || slideSpeed <= 0f)
                    return correction;

                float desiredWallSpeed = desiredVelX * normalX + desiredVelZ * normalZ;
                float desiredTangentX = desiredVelX - desiredWallSpeed * normalX;
                float desiredTangentZ = desiredVelZ - desiredWallSpeed * normalZ;
                float targetScale = slideX * desiredTangentX + slideZ * desiredTangentZ > 0f
                    ? desiredSpeed / slideSpeed
                    : 1f;
                correction.OverrideVelocity = true;
                correction.VelocityX = slideX * targetScale;
                correction.VelocityZ = slideZ * targetScale;
                // Moves the body back by the distance the removed into-wall component would have
                // covered during dt. The push below is added on top of it.
                correction.MoveX = -wallSpeed * normalX * dt;
                correction.MoveZ = -wallSpeed * normalZ * dt;
            }

            float maxPush = hasFarSide
                ? settings.MaxPushSpeed
                : settings.MaxPushSpeedUnknownFarSide;
            // Approaches the wanted distance at distance/PushTimeConstantSeconds, capped at the
            // lower speed when no far wall is known, and never overshoots it. Example: distance
            // 0.25 gives 0.625/s. Without a far wall that is capped to 0.4/s, so dt 0.1 moves
            // 0.04.
            float push = MathF.Min(
                MathF.Min(distance / settings.PushTimeConstantSeconds, maxPush) * dt,
                distance);
            correction.MoveX += normalX * push;
            correction.MoveZ += normalZ * push;
            correction.Active = true;
            return correction;
        }
    }
}
