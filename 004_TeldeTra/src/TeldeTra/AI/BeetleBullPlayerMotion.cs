/*
 * Estimates each player's horizontal velocity and how long they have stayed in one spot, from
 * position samples kept at most every 0.1 s. Sample has to be called repeatedly for a player;
 * per-frame calls are fine because extra calls are dropped. TryGetVelocity and StillSeconds only
 * read the shared static table, and both report nothing once samples go stale. Entries persist
 * until Clear empties the table.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TeldeTra.AI;

/// <summary>
/// 10 Hz planar velocity from ordinary local Transform samples.
/// </summary>
internal static class BeetleBullPlayerMotion
{
    private sealed class Track
    {
        public Vector3 Position;
        public float SampleTime;
        public Vector3 Velocity;
        public bool HasVelocity;
        public Vector3 StillAnchor;
        public float StillSince;
    }

    private const float SampleIntervalSeconds = 0.10f;
    private const float MaxSampleGapSeconds = 1f;
    private const float MaxStillSampleAgeSeconds = 0.5f;
    private const float StillMoveDistance = 0.4f;

    /// <summary>
    /// Static and shared by every caller; entries are removed only by Clear.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, Track> Tracks
        = new Dictionary<PlayerControllerB, Track>();

    internal static void Sample(PlayerControllerB player)
    {
        if (player == null)
        {
            return;
        }

        float now = Time.time;
        Vector3 position = player.transform.position;
        // Height is zeroed, so jumps and stairs do not count as movement.
        position.y = 0f;

        if (!Tracks.TryGetValue(player, out Track track))
        {
            // The first call only seeds the track; velocity needs a second sample at least 0.1 s
            // later.
            Tracks[player] = new Track
            {
                Position = position,
                SampleTime = now,
                StillAnchor = position,
                StillSince = now
            };
            return;
        }

        float elapsed = now - track.SampleTime;
        // Calls less than 0.1 s after the last kept sample are dropped, so at 60 fps about every
        // sixth call is kept.
        if (elapsed < SampleIntervalSeconds)
        {
            return;
        }

        // A gap over 1 s yields no velocity. Example: moving 0.5 m over 0.1 s gives 5 m/s.
        track.HasVelocity = elapsed <= MaxSampleGapSeconds;
        track.Velocity = track.HasVelocity
            ? (position - track.Position) / elapsed
            : Vector3.zero;
        track.Position = position;
        track.SampleTime = now;
        // A long gap, or drifting more than 0.4 m from the anchor, moves the anchor and restarts
        // the still timer; small movement inside that radius keeps it running.
        if (elapsed > MaxSampleGapSeconds ||
            (position - track.StillAnchor).sqrMagnitude >
            StillMoveDistance * StillMoveDistance)
        {
            track.StillAnchor = position;
            track.StillSince = now;
        }
    }

    internal static bool TryGetVelocity(PlayerControllerB player, out Vector3 planarVelocity)
    {
        planarVelocity = Vector3.zero;
        if (player == null ||
            !Tracks.TryGetValue(player, out Track track) ||
            !track.HasVelocity ||
            Time.time - track.SampleTime > MaxSampleGapSeconds)
        {
            return false;
        }

        planarVelocity = track.Velocity;
        return true;
    }

    /// <summary>Seconds continuously within 0.4 m of the current 10 Hz anchor, or 0 if stale.</summary>
    internal static float StillSeconds(PlayerControllerB player)
    {
        // Uses a stricter 0.5 s freshness limit than velocity, returning 0 when the samples are
        // older.
        return player != null &&
               Tracks.TryGetValue(player, out Track track) &&
               Time.time - track.SampleTime <= MaxStillSampleAgeSeconds
            ? Time.time - track.StillSince
            : 0f;
    }

    internal static void Clear()
    {
        Tracks.Clear();
    }
}
