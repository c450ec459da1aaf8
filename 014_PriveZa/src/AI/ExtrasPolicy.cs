/*
 * Pure checks for the Passenger's extra effects: cooldown timing, squared-distance tests against
 * the flicker and nudge radii, and whether a door may be slammed. DoorCandidate asks DoorFailure,
 * which returns the first failing gate's reason or null, and DoorFailure reuses MayContinueSlam
 * for the in-use and worker-distance gates. NaN or infinite inputs fail each test rather than pass
 * it.
 */
using System;

namespace PriveZa.AI;

internal static class ExtrasPolicy
{
    internal const float FlickerLightRange = 15f;
    internal const float DoorSubjectRange = 15f;
    internal const float DoorClearance = 1f;
    internal const float DoorAudienceRange = 20f;
    internal const int DoorSlamCloses = 3;
    internal const float DoorSlamShutSeconds = 0.16f;
    internal const float DoorSlamOpenSeconds = 0.2f;
    internal const float NudgeRadiusMeters = 10f;

    internal static bool CooldownReady(float now, float readyAt)
    {
        // Because non-finite times are never ready, a readyAt of positive infinity from ReadyAt
        // never becomes ready.
        return Finite(now) && Finite(readyAt) && now >= readyAt;
    }

    internal static float ReadyAt(float now, float cooldownSeconds)
    {
        if (!Finite(now) || !Finite(cooldownSeconds))
            return float.PositiveInfinity;

        // Negative cooldowns clamp to zero: now 10 with cooldown -5 gives 10, so the effect is
        // ready at once.
        return now + Math.Max(0f, cooldownSeconds);
    }

    internal static bool FlickerLightInRange(float distanceSquared)
    {
        // The squared limit is 15*15 = 225, so 225 passes and 225.1 fails.
        return Finite(distanceSquared) && distanceSquared >= 0f
            && distanceSquared <= FlickerLightRange * FlickerLightRange;
    }

    internal static bool NudgeInRadius(float distanceSquared)
    {
        return Finite(distanceSquared) && distanceSquared >= 0f
            && distanceSquared <= NudgeRadiusMeters * NudgeRadiusMeters;
    }

    internal static string DoorFailure(
        bool open,
        bool locked,
        bool inUse,
        float subjectDistance,
        float nearestPlayerDistance,
        bool chanceGated)
    {
        if (!Within(subjectDistance, DoorSubjectRange))
            return "far from subject";
        if (locked)
            return "locked";
        if (!open)
            return "closed";
        if (chanceGated)
            return "chance-gated";
        // Alive, concealed and spawned are fixed to true, leaving only the in-use and
        // worker-distance checks; a worker at 0.5 fails as at the door.
        if (!MayContinueSlam(true, true, inUse, nearestPlayerDistance, true, out string failure))
            return failure;
        // A worker at positive infinity passes MayContinueSlam and is rejected here, as is one at
        // 25.
        if (!(nearestPlayerDistance <= DoorAudienceRange))
            return "no worker within 20m";

        return null;
    }

    internal static bool DoorCandidate(
        bool open,
        bool locked,
        bool inUse,
        float subjectDistance,
        float nearestPlayerDistance,
        bool chanceGated = false)
    {
        return DoorFailure(
            open,
            locked,
            inUse,
            subjectDistance,
            nearestPlayerDistance,
            chanceGated) == null;
    }

    internal static bool MayContinueSlam(
        bool alive,
        bool concealed,
        bool inUse,
        float nearestPlayerDistance,
        bool spawned,
        out string failure)
    {
        // Spawned is checked before alive, so a despawned body reports despawned even if it is
        // also dead.
        if (!spawned) { failure = "Passenger despawned"; return false; }
        if (!alive) { failure = "Passenger died"; return false; }
        if (!concealed) { failure = "concealment ended"; return false; }
        if (inUse) { failure = "in use"; return false; }
        if (float.IsNaN(nearestPlayerDistance) || nearestPlayerDistance < 0f)
        {
            failure = "worker distance unknown";
            return false;
        }
        if (nearestPlayerDistance <= DoorClearance) { failure = "worker at the door"; return false; }

        failure = null;
        return true;
    }

    private static bool Within(float distance, float range)
    {
        // A distance exactly equal to range counts as within.
        return Finite(distance) && distance >= 0f && distance <= range;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
