using System.Collections.Generic;
using UnityEngine;

namespace PriveZa.AI;

/// <summary>
/// Local possession-scene record: remembers the latest attack impact per
/// victim client, with a sequence number, the local time it was recorded,
/// and a horizontal direction pointing away from the attacker, so the
/// possession scene can dive the body along it.
/// </summary>
internal static class PassengerPossessionScene
{
    /// <summary>
    /// Records an impact for its victim. The direction is the horizontal
    /// unit vector from the impact origin to the impact point, or zero when
    /// the two coincide. Impacts with no known victim are ignored.
    /// </summary>
    internal static void OnPossessionImpact(
        PoltergeistAI ai,
        PassengerPossessionImpact impact)
    {
        // ulong.MaxValue is passed as the value that marks no victim.
        if (!PassengerPossessionScenePolicy.RoutesToVictimClip(impact.VictimClientId, ulong.MaxValue))
        {
            Plugin.Log?.LogDebug("[Passenger] Possession impact with no known victim; no impact scene.");
            return;
        }

        Vector3 away = impact.Point - impact.Origin;
        away.y = 0f;
        float length = away.magnitude;
        // Near-coincident or overflowing points give a zero direction instead of a NaN or huge
        // vector.
        away = length > 0.001f && !float.IsInfinity(length) ? away / length : Vector3.zero;

        float time = Time.time;
        // The counter rises across all victims, so a later impact always has a higher sequence
        // than any before it.
        int sequence = ++s_sequence;
        // Each victim keeps only its latest impact; a newer one replaces the old record.
        s_records[impact.VictimClientId] = new ImpactRecord
        {
            Sequence = sequence,
            LocalTime = time,
            Direction = away,
        };
        Plugin.Log?.LogDebug(
            $"[Passenger] Possession impact #{sequence} on player {impact.VictimClientId} at {time:F2} s, " +
            $"dive direction ({away.x:F2}, {away.z:F2}).");
    }

    /// <summary>
    /// Returns the recorded impact for a victim: its sequence, the local
    /// time it was recorded, and the dive direction.
    /// </summary>
    internal static bool TryGetImpact(
        ulong victimClientId,
        out int sequence,
        out float localTime,
        out Vector3 direction)
    {
        if (s_records.TryGetValue(victimClientId, out ImpactRecord record))
        {
            sequence = record.Sequence;
            localTime = record.LocalTime;
            direction = record.Direction;
            return true;
        }

        sequence = 0;
        localTime = 0f;
        direction = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Forgets every recorded impact, so nothing leaks across scenes or rounds.
    /// </summary>
    internal static void Clear() => s_records.Clear();

    private static readonly Dictionary<ulong, ImpactRecord> s_records = new();
    private static int s_sequence;

    private struct ImpactRecord
    {
        internal int Sequence;
        internal float LocalTime;
        internal Vector3 Direction;
    }
}
