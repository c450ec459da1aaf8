using System;

namespace PriveZa.AI;

/// <summary>Policy primitives named in the haunting design, deliberately side-effect free for unit tests.</summary>
internal static class HauntPolicy
{
    internal const float RoomLightRadius = 15f;
    internal const float RoomLightHeight = 3f;
    internal const float NudgeMinMeters = 0.25f;
    internal const float NudgeMaxMeters = 0.6f;
    internal const float NudgeWallMargin = 0.08f;
    internal const float PulseAudienceMeters = 20f;

    /// <summary>Inclusive 15 meter horizontal radius (15² floats exactly) and a hard +/-3 meter floor/ceiling band.</summary>
    internal static bool RoomLightSelected(float horizontalDistanceSquared, float heightDifference) =>
        Finite(horizontalDistanceSquared)
        && horizontalDistanceSquared is >= 0f and <= RoomLightRadius * RoomLightRadius
        && Finite(heightDifference)
        && Math.Abs(heightDifference) <= RoomLightHeight;

    /// <summary>
    /// Fade runs from 0 at the source to 1 at 25 meters or an unknown distance: blocked falls from
    /// 1200 to 900 Hz, open from 22000 to 4000.
    /// </summary>
    internal static float OcclusionCutoffHz(bool blocked, float distance)
    {
        float fade = Finite(distance) ? Math.Min(1f, Math.Max(0f, distance) / 25f) : 1f;
        return blocked ? 1200f - (300f * fade) : 22000f - (18000f * fade);
    }

    /// <summary>
    /// A non-finite roll gives the 0.25 minimum; roll 0.5 gives 0.425.
    /// </summary>
    internal static float NudgeDistance(float roll) =>
        NudgeMinMeters
        + ((NudgeMaxMeters - NudgeMinMeters)
            * (Finite(roll) ? Math.Min(1f, Math.Max(0f, roll)) : 0f));

    /// <summary>An unknown wall yields zero: callers must never invent a longer nudge into private space.</summary>
    internal static float ClampNudgeDistance(float requested, float wallDistance)
    {
        if (!Finite(requested) || !Finite(wallDistance))
        {
            return 0f;
        }

        // Keeps 0.08 off the wall: a wall 0.5 away caps at 0.42, one 0.3 away leaves 0.22, below
        // the minimum, so 0.
        float maximum = Math.Min(NudgeMaxMeters, wallDistance - NudgeWallMargin);
        float clamped = Math.Min(requested, maximum);
        // A request of the minimum with no wall in reach (bound = request + margin) comes back a
        // float rounding under it, so the minimum allows that rounding.
        return clamped >= NudgeMinMeters - 1e-6f ? clamped : 0f;
    }

    /// <summary>
    /// Others hear only within 20 meters inclusive, never at an unknown distance.
    /// </summary>
    internal static bool PulseAudience(bool subject, float distance) =>
        subject || (Finite(distance) && distance is >= 0f and <= PulseAudienceMeters);

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
