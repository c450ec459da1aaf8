/*
 * Immutable value holding one probe result: a hit flag, a distance and the three components of a
 * surface normal, all set only through the constructor.
 */
namespace PriveZa.AI
{
    internal readonly struct HallwayWallProbe
    {
        internal readonly bool Hit;
        internal readonly float Distance;
        internal readonly float NormalX;
        internal readonly float NormalY;
        internal readonly float NormalZ;

        internal HallwayWallProbe(bool hit, float distance, float normalX, float normalY, float normalZ)
        {
            Hit = hit;
            Distance = distance;
            NormalX = normalX;
            NormalY = normalY;
            NormalZ = normalZ;
        }
    }
}
