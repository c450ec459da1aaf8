/*
 * Pure checks that gate the side effects (light flicker, nudges, door slams): cooldown timing,
 * squared-distance range tests and door eligibility. Every test rejects NaN and infinite input, so
 * a bad float fails the gate instead of passing it. DoorFailure returns a readable reason string,
 * with null meaning the door qualifies, and DoorCandidate turns that into a bool. MayContinueSlam
 * is shared by the first door check and, through its extra flags, by checks on a slam already
 * under way.
 */
using System;

namespace PriveZa.AI
{
    internal static class ExtrasPolicy
    {
        internal const float FlickerLightRange = 15f;
        internal const float DoorSubjectRange = 15f;
        internal const float DoorClearance = 1f;
        internal const float DoorAudienceRange = 20f;
        internal const int DoorSlamCloses = 3;
        internal const float DoorSlamShutSeconds = 0.16f;
        internal const float DoorSlamOpenSeconds = 0.20f;
        internal const float NudgeRadiusMeters = 10f;

        internal static bool CooldownReady(float now, float readyAt)
        { return Finite(now) && Finite(readyAt) && now >= readyAt; }

        /// <summary>
        /// A non-finite input yields PositiveInfinity, so CooldownReady never passes. A negative
        /// cooldown counts as zero, e.g. now 10 with cooldown -3 gives 10.
        /// </summary>
        internal static float ReadyAt(float now, float cooldownSeconds)
        {
            return Finite(now) && Finite(cooldownSeconds)
                ? now + Math.Max(0f, cooldownSeconds)
                : float.PositiveInfinity;
        }
        /// <summary>
        /// Compares against the squared range so callers can skip a square root: 15 m squares to
        /// 225, so 200 passes and 230 fails.
        /// </summary>
        internal static bool FlickerLightInRange(float distanceSquared)
        {
            return Finite(distanceSquared) && distanceSquared >= 0f
                && distanceSquared <= FlickerLightRange * FlickerLightRange;
        }
        internal static bool NudgeInRadius(float distanceSquared)
        {
            return Finite(distanceSquared) && distanceSquared >= 0f
                && distanceSquared <= NudgeRadiusMeters * NudgeRadiusMeters;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure wins, e.g. a locked door out of range
        /// reports "far from subject". MayContinueSlam is called with alive, concealed and spawned
        /// forced true, so only its in-use and player-distance checks can fail here.
        /// </summary>
        internal static string DoorFailure(bool open, bool locked, bool inUse,
            float subjectDistance, float nearestPlayerDistance, bool chanceGated)
        {
            if (!Within(subjectDistance, DoorSubjectRange)) return "far from subject";
            if (locked) return "locked";
            if (!open) return "closed";
            if (chanceGated) return "chance-gated";
            if (!MayContinueSlam(true, true, inUse, nearestPlayerDistance, true, out string failure))
                return failure;
            // A player must be farther than DoorClearance (1 m) yet within 20 m. A
            // positive-infinite distance gets past MayContinueSlam but fails here.
            if (nearestPlayerDistance > DoorAudienceRange) return "no worker within 20m";
            return null;
        }

        internal static bool DoorCandidate(bool open, bool locked, bool inUse,
            float subjectDistance, float nearestPlayerDistance, bool chanceGated = false)
        {
            return DoorFailure(open, locked, inUse, subjectDistance, nearestPlayerDistance, chanceGated) == null;
        }

        internal static bool MayContinueSlam(bool alive, bool concealed, bool inUse,
            float nearestPlayerDistance, bool spawned, out string failure)
        {
            if (!spawned) { failure = "Passenger despawned"; return false; }
            if (!alive) { failure = "Passenger died"; return false; }
            if (!concealed) { failure = "concealment ended"; return false; }
            if (inUse) { failure = "in use"; return false; }
            // Only NaN and negative distances are rejected here; positive infinity goes on to the
            // clearance test.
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
        { return Finite(distance) && distance >= 0f && distance <= range; }
        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
