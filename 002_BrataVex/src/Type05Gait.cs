using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// Speed terms for walking a planned path: a corner ahead cuts the cruise,
/// and it does so before the robot reaches it.
/// </summary>
internal static class Type05Gait
{
    /// <summary>
    /// The planned turn at the corner ahead, in degrees, measured from
    /// where the current leg runs to where the next one turns away, or
    /// 0 when either leg is too short to model.
    /// </summary>
    public static float CornerAngle(Type05Point robot, Type05Point near, Type05Point far)
    {
        // Legs under about 0.2 m give a noisy direction, so such a corner counts as straight.
        var minLeg = Type05BodyTuning.Metres(Type05BodyTuning.CornerMinLegUnits);
        if (Type05Point.PlanarDistance(robot, near) < minLeg || Type05Point.PlanarDistance(near, far) < minLeg) return 0f;
        return Type05Point.PlanarAngle(near.X - robot.X, near.Z - robot.Z, far.X - near.X, far.Z - near.Z);
    }

    /// <summary>
    /// A 0° turn gives 1; the factor falls by 1/160 per degree down to 0.5.
    /// </summary>
    public static float CornerFactor(float angleDeg) =>
        Math.Clamp(1f - angleDeg / Type05BodyTuning.CornerAngleDivisor, Type05BodyTuning.CornerFloor, 1f);

    /// <summary>
    /// The early-warning sample distance, scaled with the robot's speed.
    /// </summary>
    public static float FarSample(float speed) => Math.Clamp(
        speed * Type05BodyTuning.CornerFarSeconds,
        Type05BodyTuning.Metres(Type05BodyTuning.CornerFarMinUnits),
        Type05BodyTuning.Metres(Type05BodyTuning.CornerFarMaxUnits));

    /// <summary>
    /// The planned path walked a given distance along its polyline —
    /// where the robot will be when it has gone that far.
    /// </summary>
    public static Type05Point PointAlong(IReadOnlyList<Type05Point> path, float distance)
    {
        // An empty path yields the origin point; a distance past the end yields the last point.
        if (path.Count == 0) return default;
        var walked = distance;
        for (var i = 1; i < path.Count; i++)
        {
            var segment = Type05Point.Distance(path[i - 1], path[i]);
            // A zero-length segment returns its start rather than dividing by zero; a negative
            // distance clamps to the first point.
            if (walked <= segment)
                return segment > 0f ? Type05Point.Lerp(path[i - 1], path[i], Math.Max(0f, walked) / segment) : path[i - 1];
            walked -= segment;
        }
        return path[path.Count - 1];
    }

    public static float HeadingFactor(float errorDeg) =>
        Math.Clamp(1f - Math.Abs(errorDeg) / Type05BodyTuning.HeadingDivisor, Type05BodyTuning.HeadingFloor, 1f);

    /// <summary>
    /// Beyond about 1.0 m the full speed stands; inside it the cap is 5× the remaining metres,
    /// never below 0.381 m/s.
    /// </summary>
    public static float ArrivalCap(float remaining, float speed)
    {
        if (remaining >= Type05BodyTuning.Metres(Type05BodyTuning.ArrivalSlowUnits)) return speed;
        var crawl = Math.Max(Type05BodyTuning.Metres(Type05BodyTuning.ArrivalMinSpeedUnits), remaining * Type05BodyTuning.ArrivalSlowRate);
        return Math.Min(speed, crawl);
    }

    /// <summary>
    /// For example, 2.5 m/s, corner 0.75, heading 1 and 0.5 m left gives min(1.875, 2.5) = 1.875
    /// m/s.
    /// </summary>
    public static float TargetSpeed(float walkSpeed, float corner, float heading, float remaining) =>
        Math.Min(walkSpeed * corner * heading, ArrivalCap(remaining, walkSpeed));

    /// <summary>
    /// How long the robot is given to cover <paramref name="distance"/>
    /// before the path counts as gone.
    /// </summary>
    public static float ApproachDeadline(float distance, float walkSpeed)
    {
        // Walk speed is floored at 0.508 m/s so a stalled speed does not blow up the deadline; 5 m
        // at 2.5 m/s gives 4 + 6 = 10 s.
        var speed = Math.Max(Type05BodyTuning.Metres(Type05BodyTuning.DeadlineMinSpeedUnits), walkSpeed);
        return Math.Clamp(
            Type05BodyTuning.DeadlineDistanceFactor * distance / speed + Type05BodyTuning.DeadlineExtraSeconds,
            Type05BodyTuning.DeadlineMinSeconds, Type05BodyTuning.DeadlineMaxSeconds);
    }
}
