using System;

namespace LorriLia;

/// <summary>
/// Geometry helpers for finding a corner to peek around, tested against a world that answers raycasts.
/// </summary>
internal static class PeekCornerFinder
{
    private const float SurfaceOffset = 0.04f;
    private const float EdgeMargin = 0.05f;
    /// <summary>
    /// PastEdge and Slack share the same value.
    /// </summary>
    private const float PastEdge = 0.17335501f;
    private const float Slack = 0.17335501f;
    private const float WallMaxNormalY = 0.5f;
    private const float MaxFloorDrop = 4f;
    private const float FloorStep = 0.3f;
    private const float FloorLevel = 0.05f;
    private const float NavSnap = 0.35f;
    private const float MinViewIntoWall = 0.2f;
    private const float MaxWallParallel = 0.5f;

    private static bool IsWall(PeekVec3 normal)
    {
        return Math.Abs(normal.Y) <= WallMaxNormalY;
    }

    private static PeekVec3 RotateYaw(PeekVec3 v, float degrees)
    {
        var radians = degrees * Math.PI / 180d;
        var sin = (float)Math.Sin(radians);
        var cos = (float)Math.Cos(radians);
        // This rotates about the vertical axis and leaves the height unchanged.
        return new PeekVec3(v.X * cos + v.Z * sin, v.Y, -v.X * sin + v.Z * cos);
    }

    private static bool Clear<TWorld>(ref TWorld world, PeekVec3 from, PeekVec3 to) where TWorld : IPeekWorld
    {
        return !world.Raycast(from, to, out _);
    }

    private static bool HasHeadroom<TWorld>(ref TWorld world, PeekVec3 floorPoint, float bodyHeight) where TWorld : IPeekWorld
    {
        // The cast starts a little above the floor so the floor itself is not hit.
        return !world.Raycast(floorPoint + PeekVec3.Up * SurfaceOffset, floorPoint + PeekVec3.Up * bodyHeight, out _);
    }
}
