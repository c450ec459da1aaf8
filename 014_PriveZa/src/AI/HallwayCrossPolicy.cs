using System;
using System.Collections.Generic;

namespace PriveZa.AI;

// The hallway-cross's pure arithmetic: the corridor test on two side-wall probes,
// line candidates along the hall, crossing and hidden-travel times, and per-target
// cooldowns.
internal sealed class TargetCooldowns
{
    /// <summary>
    /// Keys are target slots and values are absolute ready times on the caller's clock, so every
    /// call must pass the same time base.
    /// </summary>
    private readonly Dictionary<ulong, float> _readyAt = new Dictionary<ulong, float>();

    // A target whose ready time is still ahead is never claimed.
    internal bool Ready(ulong slot, float now) =>
        !_readyAt.TryGetValue(slot, out float at) || !(now < at);

    // Claiming stamps an absolute ready time rather than adding to a "last" time.
    internal float Arm(ulong slot, float now, float min, float max, float roll01)
    {
        // With min 60, max 90 and roll 0.5, a claim at now 100 stamps a ready time of 175.
        float readyAt = now + HallwayCrossPolicy.CooldownSeconds(min, max, roll01);
        _readyAt[slot] = readyAt;
        return readyAt;
    }

    // Ready-check and arm in one call; a successful claim stamps that target.
    internal bool TryClaim(ulong slot, float now, float min, float max,
        float roll01, out float readyAt)
    {
        // A stored ready time equal to now counts as ready, which matches Ready.
        if (_readyAt.TryGetValue(slot, out readyAt) && now < readyAt) return false;
        readyAt = Arm(slot, now, min, max, roll01);
        return true;
    }

    /// <summary>
    /// Clearing makes every target ready at once.
    /// </summary>
    internal void Clear() => _readyAt.Clear();
}

internal static class HallwayCrossPolicy
{
    internal const float WallNormalYLimit = 0.3f;
    internal const float OppositeDotLimit = -0.8f;
    internal const float SideDistanceMin = 1f;
    internal const float SideDistanceMax = 3f;
    internal const float LineDistanceMin = 4f;
    internal const float LineDistanceMax = 20f;
    internal const float SpeedMin = 4f;
    internal const float SpeedMax = 14f;
    internal const int LineSamples = 5;
    internal const float StartRange = 25f;
    // Hidden travel: the figure slides at this speed, clamped to this time window.
    internal const float HiddenTravelSpeed = 30f;
    internal const float HiddenTravelMinSeconds = 0.25f;
    internal const float HiddenTravelMaxSeconds = 0.8f;
    // Slack around the line's distance span while checking it is still ahead.
    internal const float LineSlackNear = 2.5f;
    internal const float LineSlackFar = 3f;

    // The first reason the two side probes do not form a corridor, or null when
    // they do. The left side is checked before the right.
    internal static string CorridorFailure(HallwayWallProbe left, HallwayWallProbe right,
        float maxSide)
    {
        // The allowed side distance is held within 1 to 3 m, and 2 m is used when it is not a
        // finite number.
        maxSide = Finite(maxSide) ? Math.Clamp(maxSide, SideDistanceMin, SideDistanceMax) : 2f;
        string reason = SideFailure(left, maxSide, "left") ??
            SideFailure(right, maxSide, "right");
        if (reason != null) return reason;
        // Unit normals on facing walls point toward each other, so their dot product is near -1.
        // The limit of -0.8 allows about 37 degrees of skew.
        float dot = left.NormalX * right.NormalX + left.NormalY * right.NormalY +
                    left.NormalZ * right.NormalZ;
        return Finite(dot) && dot <= OppositeDotLimit ?
            null : "side walls not opposite";
    }

    internal static bool Corridor(HallwayWallProbe left, HallwayWallProbe right,
        float maxSide) => CorridorFailure(left, right, maxSide) == null;

    private static string SideFailure(HallwayWallProbe side, float maxSide, string name)
    {
        // The left result is coalesced before the right, so a failure on both sides reports only
        // the left one.
        if (!side.Hit) return $"{name} side open";
        if (!Finite(side.Distance) || side.Distance < 0f || side.Distance > maxSide)
            return $"{name} wall beyond {maxSide:F1}m";
        // A surface whose normal's vertical part reaches 0.3 is sloped like a floor or ceiling and
        // is refused. A NaN normal is refused too.
        return Finite(side.NormalY) &&
            Math.Abs(side.NormalY) < WallNormalYLimit ? null : $"{name} surface not a wall";
    }

    // The line distance for one instance: with several instances, each index shifts
    // the roll by index / count and the result wraps within the distance span.
    internal static float LineCandidate(float min, float max, int index, int count,
        float roll01)
    {
        // The bounds are forced into 4 to 20 m, and a max below min is raised to min, so the span
        // is never negative.
        min = Finite(min) ? Math.Clamp(min, LineDistanceMin, LineDistanceMax) : 8f;
        max = Finite(max) ? Math.Clamp(max, min, LineDistanceMax) : Math.Max(min, 10f);
        if (count <= 1) return min + (max - min) * Roll(roll01);
        // With count 3 and roll 0.8, index 1 gives a cursor of 1.133, which wraps to 0.133. The
        // spacing of 1/3 between instances stays fixed whatever the roll is.
        float cursor = Roll(roll01) + (float)Math.Max(0, index) / count;
        return min + (max - min) * (cursor - (float)Math.Floor(cursor));
    }

    // "Ahead": within the view cone and inside the full distance span plus slack.
    internal static bool LineStillAhead(float along, float viewAngleDeg,
        float min, float max)
    {
        // This uses the same clamping as LineCandidate, so the candidates and the ahead check
        // agree on the span.
        min = Finite(min) ? Math.Clamp(min, LineDistanceMin, LineDistanceMax) : 8f;
        max = Finite(max) ? Math.Clamp(max, min, LineDistanceMax) : Math.Max(min, 10f);
        // The 50 degree view limit is written inline rather than kept as a constant.
        return Finite(along) && Finite(viewAngleDeg) && viewAngleDeg < 50f &&
            along >= min - LineSlackNear && along <= max + LineSlackFar;
    }

    internal static float CrossSeconds(float distance, float speed)
    {
        speed = Finite(speed) ? Math.Clamp(speed, SpeedMin, SpeedMax) : 8f;
        // The 0.05 s floor keeps a zero distance from giving a zero crossing time. At the default
        // speed of 8, 16 m takes 2 s.
        return Math.Max(0.05f, (Finite(distance) ? Math.Max(0f, distance) : 0f) / speed);
    }

    /// <summary>
    /// At 30 m/s, 12 m gives 0.4 s, while 3 m is raised to 0.25 s and 60 m is cut to 0.8 s. A
    /// non-finite distance takes the longest time.
    /// </summary>
    internal static float HiddenTravelSeconds(float distance) =>
        Finite(distance) ? Math.Clamp(distance / HiddenTravelSpeed,
            HiddenTravelMinSeconds, HiddenTravelMaxSeconds) : HiddenTravelMaxSeconds;

    internal static bool StartInRange(float distance) =>
        Finite(distance) && distance >= 0f && distance <= StartRange;

    internal static float CooldownSeconds(float min, float max, float roll01)
    {
        // Negative minimums become zero and a max below min is raised to min. NaN bounds fall back
        // to 60 and 90 s.
        min = Finite(min) ? Math.Max(0f, min) : 60f;
        max = Finite(max) ? Math.Max(min, max) : Math.Max(min, 90f);
        return min + (max - min) * Roll(roll01);
    }

    /// <summary>
    /// A non-finite roll lands in the middle of its range instead of at one end.
    /// </summary>
    private static float Roll(float value) =>
        Finite(value) ? Math.Clamp(value, 0f, 1f) : 0.5f;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
