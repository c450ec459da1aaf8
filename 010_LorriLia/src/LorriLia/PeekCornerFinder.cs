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

    /// <summary>
    /// Finds a wall edge ahead of the view that a body can stand behind and lean out from: the wall
    /// the view meets, its end to one side, a floor with headroom behind that end out of sight, and
    /// room on the nav mesh. The first failed step names the refusal; a side that gets further wins.
    /// </summary>
    internal static PeekRefusal TryFind<TWorld>(ref TWorld world, PeekVec3 viewPosition, PeekVec3 viewForward,
        in PeekCornerSettings settings, out PeekCorner corner) where TWorld : IPeekWorld
    {
        corner = default;
        var forward = viewForward.Flat.Normalized;
        if (forward.Length <= 0f
            || !world.Raycast(viewPosition, viewPosition + forward * settings.ForwardRange, out var ahead)
            || !IsWall(ahead.Normal))
        {
            return PeekRefusal.NoWallAhead;
        }
        var normal = ahead.Normal.Flat.Normalized;
        // A wall met at a grazing angle has no face toward the view to hide behind.
        if (-PeekVec3.Dot(forward, normal) < MinViewIntoWall)
        {
            return PeekRefusal.NoWallAhead;
        }

        var right = PeekVec3.Cross(normal, PeekVec3.Up).Normalized;
        var best = PeekRefusal.NoWallAhead;
        for (var sign = 1; sign >= -1; sign -= 2)
        {
            var refusal = TrySide(ref world, viewPosition, ahead.Point, normal, right * sign, in settings, out corner);
            if (refusal == PeekRefusal.None)
            {
                corner.OnRight = sign > 0;
                corner.StepSign = sign;
                return refusal;
            }
            best = refusal > best ? refusal : best;
        }
        corner = default;
        return best;
    }

    private static PeekRefusal TrySide<TWorld>(ref TWorld world, PeekVec3 eye, PeekVec3 wallPoint, PeekVec3 normal,
        PeekVec3 along, in PeekCornerSettings settings, out PeekCorner corner) where TWorld : IPeekWorld
    {
        corner = default;
        var half = settings.BodyWidth * 0.5f;

        // Walk along the face until a probe into it finds no wall, then close in on the edge.
        var step = Math.Max(EdgeMargin, half);
        float inside = 0f, outside = -1f;
        for (var x = step; x <= settings.SideOffset; x += step)
        {
            if (!FaceAt(ref world, wallPoint + along * x, normal))
            {
                outside = x;
                break;
            }
            inside = x;
        }
        if (outside < 0f)
        {
            return PeekRefusal.NoSideWall;
        }
        while (outside - inside > EdgeMargin)
        {
            var middle = (inside + outside) * 0.5f;
            if (FaceAt(ref world, wallPoint + along * middle, normal)) inside = middle;
            else outside = middle;
        }

        // The wall's end: cast back along the face from just behind it and past the edge.
        var behindFace = wallPoint - normal * PastEdge;
        if (!world.Raycast(behindFace + along * (outside + Slack), behindFace + along * (inside - EdgeMargin), out var side)
            || !IsWall(side.Normal) || Math.Abs(PeekVec3.Dot(side.Normal.Flat.Normalized, normal)) > MaxWallParallel)
        {
            return PeekRefusal.NoSideWall;
        }
        var edge = PeekVec3.Dot(side.Point - wallPoint, along);
        if (Clear(ref world, eye, side.Point + along * SurfaceOffset))
        {
            return PeekRefusal.SideInView;
        }

        // Behind the end, deep enough that the line from the eye past the edge cannot reach it.
        var depth = Math.Max(PeekVec3.Dot(eye - wallPoint, normal), 0f);
        var lateral = half + EdgeMargin;
        var behind = Math.Max(half + SurfaceOffset, lateral * depth / Math.Max(edge, EdgeMargin) + Slack);
        var exitAir = wallPoint + along * (edge + lateral) - normal * behind;
        var hiddenAir = exitAir - normal * (Math.Max(settings.BodyWidth, settings.StepSide) + Slack);
        if (!FloorUnder(ref world, exitAir, out var exitFloor) || !FloorUnder(ref world, hiddenAir, out var hiddenFloor)
            || Math.Abs(exitFloor.Y - hiddenFloor.Y) > FloorStep)
        {
            return PeekRefusal.NoFloor;
        }
        if (!HasHeadroom(ref world, exitFloor, settings.BodyHeight) || !HasHeadroom(ref world, hiddenFloor, settings.BodyHeight))
        {
            return PeekRefusal.NoHeadroom;
        }

        // The wall must stand over the whole body beside its end, not only at the eye's height.
        var top = PeekVec3.Up * (exitFloor.Y + settings.BodyHeight - SurfaceOffset - wallPoint.Y);
        if (!FaceAt(ref world, wallPoint + along * (edge - EdgeMargin) + top, normal))
        {
            return PeekRefusal.NoCornerWall;
        }
        if (!Clear(ref world, eye, wallPoint + along * (edge - EdgeMargin) + normal * EdgeMargin))
        {
            return PeekRefusal.CornerNotVisible;
        }

        // Room beside the end for the body and its forward step, and room to draw back.
        var room = Math.Max(half, settings.StepForward) + Slack;
        var exitBody = exitFloor + PeekVec3.Up * (settings.BodyHeight * 0.5f);
        var hiddenBody = hiddenFloor + PeekVec3.Up * (settings.BodyHeight * 0.5f);
        if (!Clear(ref world, exitBody, exitBody + along * room) || !Clear(ref world, exitBody, hiddenBody)
            || !Clear(ref world, hiddenBody, hiddenBody + along * room))
        {
            return PeekRefusal.TooNarrow;
        }

        if (!world.SampleNavMesh(exitFloor + PeekVec3.Up * FloorLevel, NavSnap, out var exit)
            || !world.SampleNavMesh(hiddenFloor + PeekVec3.Up * FloorLevel, NavSnap, out var hidden))
        {
            return PeekRefusal.NoNavMesh;
        }
        if (Seen(ref world, eye, exit, settings.BodyHeight) || Seen(ref world, eye, hidden, settings.BodyHeight))
        {
            return PeekRefusal.NotHidden;
        }
        if (world.Occupied(exit, settings.BodyWidth) || world.Occupied(hidden, settings.BodyWidth))
        {
            return PeekRefusal.Occupied;
        }

        corner.Exit = exit;
        corner.Hidden = hidden;
        // Facing out toward the view; a flipped mesh turns by its offset.
        corner.HiddenFacing = RotateYaw(normal, settings.ViewYawOffsetDegrees);
        return PeekRefusal.None;
    }

    // A probe into the wall plane at this point, from just in front to just behind it.
    private static bool FaceAt<TWorld>(ref TWorld world, PeekVec3 onFace, PeekVec3 normal) where TWorld : IPeekWorld
    {
        return world.Raycast(onFace + normal * PastEdge, onFace - normal * PastEdge, out var hit) && IsWall(hit.Normal);
    }

    private static bool FloorUnder<TWorld>(ref TWorld world, PeekVec3 from, out PeekVec3 floor) where TWorld : IPeekWorld
    {
        floor = default;
        if (!world.Raycast(from, from - PeekVec3.Up * MaxFloorDrop, out var hit) || IsWall(hit.Normal))
        {
            return false;
        }
        floor = hit.Point;
        return true;
    }

    // The body's middle or top in sight of the eye.
    private static bool Seen<TWorld>(ref TWorld world, PeekVec3 eye, PeekVec3 feet, float bodyHeight) where TWorld : IPeekWorld
    {
        return Clear(ref world, eye, feet + PeekVec3.Up * (bodyHeight * 0.5f))
            || Clear(ref world, eye, feet + PeekVec3.Up * (bodyHeight - SurfaceOffset));
    }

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
