using UnityEngine;

namespace RalvaVik;

/// <summary>
/// Host-only radial anchoring for the pre-wander gather ordered by a broadcast
/// Chief summon. Kept free of <c>AISearchRoutine</c> and MonoBehaviour state so
/// the point, arrival, and reissue decisions can be unit tested directly.
/// </summary>
internal static class HarmonicGather
{
    /// <summary>
    /// The point stays at the center's height. It lies within radius horizontally only when
    /// unitDisc is inside the unit disc.
    /// </summary>
    internal static Vector3 CandidatePoint(Vector3 center, Vector2 unitDisc, float radius)
    {
        return new Vector3(
            center.x + (unitDisc.x * radius),
            center.y,
            center.z + (unitDisc.y * radius));
    }

    internal static bool IsInsideArea(Vector3 center, Vector3 point, float radius)
    {
        var dx = point.x - center.x;
        var dy = point.y - center.y;
        var dz = point.z - center.z;
        // This is a full 3D squared distance, so a height difference counts here, unlike in
        // Evaluate.
        return (dx * dx) + (dy * dy) + (dz * dz) <= radius * radius;
    }

    internal static GatherReissue Evaluate(
        Vector3 enemyPosition,
        Vector3 gatherPoint,
        float issuedAt,
        float now)
    {
        var dx = enemyPosition.x - gatherPoint.x;
        var dz = enemyPosition.z - gatherPoint.z;
        // Arrival is tested on XZ only, within 2 m, so a floor-height gap cannot block arrival.
        const float arrivedXZ = 2f;
        if ((dx * dx) + (dz * dz) <= arrivedXZ * arrivedXZ)
        {
            return GatherReissue.Arrived;
        }

        // Arrival is checked first, so an arrived enemy never gets an interval reissue, however
        // late.
        const float reissueSeconds = 8f;
        return now - issuedAt >= reissueSeconds
            ? GatherReissue.Interval
            : GatherReissue.None;
    }
}

/// <summary>What the host does with a gather order this tick.</summary>
internal enum GatherReissue
{
    None,
    Arrived,
    Interval
}
