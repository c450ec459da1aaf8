/*
 * Cylinder tests in coordinates relative to the stage centre: a point-in-cylinder check and a
 * segment-through-cylinder check.
 */
using System;

namespace SimonSays.AI;

/// <summary>Pure geometry used by the stage.</summary>
internal static class SimonStageGeometry {
    /// <summary>
    /// The vertical range is inclusive, from -0.5 up to height, while the horizontal test is
    /// strictly inside the radius.
    /// </summary>
    internal static bool Inside(float x, float y, float z, float radius, float height) =>
        y >= -0.5f && y <= height && x * x + z * z < radius * radius;

    /// <summary>
    /// Parametrises a→b over t in [0, 1], clips it to the infinite cylinder by solving the
    /// quadratic, then to the height slab. It returns true when any interval of t remains.
    /// </summary>
    internal static bool Crosses(float ax, float ay, float az, float bx, float by, float bz,
        float radius, float height) {
        var dx = bx - ax;
        var dz = bz - az;
        var dy = by - ay;
        var start = 0f;
        var end = 1f;
        var a = dx * dx + dz * dz;
        var c = ax * ax + az * az - radius * radius;
        // A purely vertical segment counts only if it starts inside the circle.
        if (a < 0.000001f) {
            if (c >= 0f) return false;
        } else {
            var b = 2f * (ax * dx + az * dz);
            var d = b * b - 4f * a * c;
            // A tangent line or one that misses the circle never crosses.
            if (d <= 0f) return false;
            var root = (float)Math.Sqrt(d);
            start = Math.Max(start, (-b - root) / (2f * a));
            end = Math.Min(end, (-b + root) / (2f * a));
        }
        if (Math.Abs(dy) < 0.000001f) {
            if (ay < -0.5f || ay > height) return false;
        } else {
            var first = (-0.5f - ay) / dy;
            var second = (height - ay) / dy;
            start = Math.Max(start, Math.Min(first, second));
            end = Math.Min(end, Math.Max(first, second));
        }
        return start <= end;
    }
}
