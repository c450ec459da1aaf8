using System;
using UnityEngine;

namespace SydeRio;

// The geometry half of the sight check: range and view cone, free of Unity calls.
internal static class HuntSight
{
    internal const float Range = 40f;
    internal const float HalfAngle = 60f;
    private const float RadToDeg = 57.29578f;

    // The cone is measured against the flat forward; `distance` is always the 3d separation.
    internal static bool InView(
        float headX, float headY, float headZ, float forwardX, float forwardZ,
        float viewX, float viewY, float viewZ, float proximity, out float distance)
    {
        var dx = viewX - headX;
        var dy = viewY - headY;
        var dz = viewZ - headZ;
        var lengthSquared = dx * dx + dy * dy + dz * dz;
        distance = MathF.Sqrt(lengthSquared);
        // Range is exclusive: a player exactly 40 away is unseen.
        if (distance >= Range) return false;
        // Within proximity the cone is skipped, so a player right behind is seen.
        return distance < proximity || Angle(forwardX * forwardX + forwardZ * forwardZ, lengthSquared, forwardX * dx + forwardZ * dz) < HalfAngle;
    }

    // Angle in degrees, from the squared magnitudes.
    private static float Angle(float fromSquared, float toSquared, float dot)
    {
        var magnitude = MathF.Sqrt(fromSquared * toSquared);
        // A zero forward or zero offset counts as dead ahead, angle 0.
        if (magnitude < 1e-15f) return 0f;
        return MathF.Acos(Mathf.Clamp(dot / magnitude, -1f, 1f)) * RadToDeg;
    }
}
