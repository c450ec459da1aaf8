/*
 * Geometry for gathering: placing a point on a horizontal disc around a centre, testing whether a
 * point lies inside a sphere, and deciding whether a gather order should be reissued. The reissue
 * check ignores height and uses a fixed 2 m arrival radius and an 8 s interval.
 */
using UnityEngine;

namespace RalvaVik
{
    internal static class HarmonicGather
    {
        internal static Vector3 CandidatePoint(Vector3 center, Vector2 unitDisc, float radius)
        {
            // The disc's x and y map to world x and z; height stays at the centre's.
            return new Vector3(
                center.x + (unitDisc.x * radius),
                center.y,
                center.z + (unitDisc.y * radius));
        }

        internal static bool IsInsideArea(Vector3 center, Vector3 point, float radius)
        {
            float dx = point.x - center.x;
            float dy = point.y - center.y;
            float dz = point.z - center.z;
            return ((dx * dx) + (dy * dy) + (dz * dz)) <= (radius * radius);
        }

        internal static GatherReissue Evaluate(
            Vector3 enemyPosition,
            Vector3 gatherPoint,
            float issuedAt,
            float now)
        {
            const float ArrivalThreshold = 2f;
            const float ReissueInterval = 8f;
            float dx = enemyPosition.x - gatherPoint.x;
            float dz = enemyPosition.z - gatherPoint.z;
            // Arrival is checked first. At 1.5 m the result is Arrived even after 9 s; at 5 m
            // after 9 s, it is Interval.
            if (((dx * dx) + (dz * dz)) <= (ArrivalThreshold * ArrivalThreshold))
            {
                return GatherReissue.Arrived;
            }

            return now - issuedAt >= ReissueInterval
                ? GatherReissue.Interval
                : GatherReissue.None;
        }
    }
}
