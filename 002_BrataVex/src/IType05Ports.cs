/*
 * Declares the queries the Type-05 logic runs against the level. One interface covers area lookup,
 * neighbours, path length, hiding rays, cover, and whether a line between two points is clear. The
 * other picks a spot for a placement rule while skipping the excluded rooms.
 */
namespace BrataVex
{
    using System.Collections.Generic;

    internal interface IType05SearchWorld
    {
        int NearestArea(Type05Point point, float radius, float maxRise);
        Type05Point AreaPoint(int area);
        // Returns the count written into `into`.
        int Neighbours(int area, int[] into);
        Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped);
        bool PathLength(Type05Point from, Type05Point to, out float metres);
        int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength);
        int Covers(Type05Point origin, float radius, Type05Cover[] into);
        bool Clear(Type05Point from, Type05Point to);
    }

    internal interface IType05SpotSource
    {
        bool TryFindSpot(Type05PlacementRule rule, IReadOnlyCollection<int> excludedRooms, out Type05Spot spot);
    }
}
