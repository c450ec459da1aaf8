/*
 * Immutable box record holding an integer key, a centre point and a half-extent per axis, so the
 * full size on each axis is twice its half value.
 */
namespace BrataVex;

// Box-shaped cover candidate around which the search places leads.
internal readonly struct Type05Cover
{
    public readonly int Key;
    public readonly Type05Point Centre;
    public readonly float HalfX;
    public readonly float HalfY;
    public readonly float HalfZ;

    public Type05Cover(int key, Type05Point centre, float halfX, float halfY, float halfZ)
    {
        Key = key;
        Centre = centre;
        HalfX = halfX;
        HalfY = halfY;
        HalfZ = halfZ;
    }
}
