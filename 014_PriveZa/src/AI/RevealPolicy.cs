/*
 * Decides when a reveal may happen and whether a spot is usable, and projects points into a
 * virtual camera's viewport. Callers keep an unseen streak with NextStreak and test it with
 * ShouldReveal. Candidate filters spots by face tier, 5–8 m distance, viewport and line of sight.
 * VirtualViewportPoint builds a camera basis from plain vectors and returns viewport coordinates
 * (0 to 1 across the view, 0.5 at the centre, z as depth), which InViewport and OnScreenViewport
 * then test.
 */
using System;
using System.Runtime.CompilerServices;

namespace PriveZa.AI;

internal readonly struct ViewVec
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public ViewVec(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

/// <summary>
/// Gating rules for when and where a reveal may happen.
/// </summary>
internal static class RevealPolicy
{
    internal const float SeenWindowSeconds = 3f;
    internal const float SeenViewportMargin = 0.05f;
    internal const float CandidateViewportMargin = 0.1f;
    internal const float MinDistance = 5f;
    internal const float MaxDistance = 8f;
    internal const float VirtualEyeHeight = 1.6f;
    internal const float VirtualFieldOfViewDegrees = 66f;
    internal const float VirtualAspect = 1.6538461f;

    /// <summary>
    /// A non-positive threshold disables reveals. Otherwise a threshold of 3, for example, is met
    /// on the third unseen check in a row.
    /// </summary>
    internal static bool ShouldReveal(int unseenStreak, int revealAfterUnseen)
    {
        return revealAfterUnseen > 0 && unseenStreak >= revealAfterUnseen;
    }

    /// <summary>
    /// Any sighting resets the streak to 0.
    /// </summary>
    internal static int NextStreak(int unseenStreak, bool seen)
    {
        return seen ? 0 : unseenStreak + 1;
    }

    /// <summary>
    /// A NaN distance fails both range comparisons and is rejected.
    /// </summary>
    internal static bool Candidate(
        FaceTier tier,
        float horizontalDistance,
        bool inViewport,
        bool clearLineOfSight)
    {
        return (tier == FaceTier.Side || tier == FaceTier.Front)
            && horizontalDistance >= MinDistance
            && horizontalDistance <= MaxDistance
            && inViewport
            && clearLineOfSight;
    }

    /// <summary>
    /// depth &gt; 0 rejects points behind the camera. A margin of 0.1 keeps x and y within [0.1,
    /// 0.9].
    /// </summary>
    internal static bool InViewport(float x, float y, float depth, float margin)
    {
        return depth > 0f && x >= margin && x <= 1f - margin && y >= margin && y <= 1f - margin;
    }

    internal static bool OnScreenViewport(float x, float y, float z)
    {
        return InViewport(x, y, z, SeenViewportMargin);
    }

    /// <summary>
    /// Builds an orthonormal basis: forward normalized, side = up × forward normalized, and
    /// vertical = forward × side. It then divides the side and vertical offsets by depth and by the
    /// half-extents tan(fov/2) × aspect and tan(fov/2). A point straight ahead maps to (0.5, 0.5).
    /// At a 66° vertical FOV, halfY ≈ 0.649, so a point 1 m up at 10 m depth gets y ≈ 0.5 + 0.5 ×
    /// 0.1/0.649 ≈ 0.577.
    /// </summary>
    internal static void VirtualViewportPoint(
        in ViewVec toPoint,
        in ViewVec forward,
        in ViewVec up,
        float verticalFovDegrees,
        float aspect,
        out float x,
        out float y,
        out float z)
    {
        // All outputs start at zero, so every early return yields z = 0, which InViewport rejects.
        x = 0f;
        y = 0f;
        z = 0f;
        if (!Finite(verticalFovDegrees)
            || !Finite(aspect)
            || verticalFovDegrees <= 0f
            || verticalFovDegrees >= 180f
            || aspect <= 0f)
        {
            return;
        }

        double zx = forward.X, zy = forward.Y, zz = forward.Z;
        double zl = Math.Sqrt(zx * zx + zy * zy + zz * zz);
        // Also rejects a NaN length, since the negated comparison is true for NaN.
        if (!(zl > 1e-6))
        {
            return;
        }
        zx /= zl; zy /= zl; zz /= zl;

        double xx = up.Y * zz - up.Z * zy;
        double xy = up.Z * zx - up.X * zz;
        double xz = up.X * zy - up.Y * zx;
        double xl = Math.Sqrt(xx * xx + xy * xy + xz * xz);
        // Fails when up is parallel to forward, because their cross product vanishes.
        if (!(xl > 1e-6))
        {
            return;
        }
        xx /= xl; xy /= xl; xz /= xl;

        // Already unit length, because forward and side are orthonormal.
        double yx = zy * xz - zz * xy;
        double yy = zz * xx - zx * xz;
        double yz = zx * xy - zy * xx;

        double depth = toPoint.X * zx + toPoint.Y * zy + toPoint.Z * zz;
        // Points in the camera plane are dropped. A negative depth is kept and returned as
        // negative z.
        if (!(Math.Abs(depth) > 1e-6) || double.IsNaN(depth) || double.IsInfinity(depth))
        {
            return;
        }

        double halfY = Math.Tan(verticalFovDegrees * 0.5 * Math.PI / 180.0);
        double halfX = halfY * aspect;
        double side = toPoint.X * xx + toPoint.Y * xy + toPoint.Z * xz;
        double vertical = toPoint.X * yx + toPoint.Y * yy + toPoint.Z * yz;

        x = (float)(0.5 + 0.5 * side / (depth * halfX));
        y = (float)(0.5 + 0.5 * vertical / (depth * halfY));
        z = (float)depth;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
