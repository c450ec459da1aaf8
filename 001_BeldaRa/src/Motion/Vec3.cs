using System;

namespace BeldaRa.Motion;

/// <summary>
/// An engine-free float vector for the motion and decision code. Yaw is measured about +Y,
/// from +Z toward +X, as the engine's headings are.
/// </summary>
public readonly struct Vec3
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vec3 Zero => new Vec3(0f, 0f, 0f);
    public static Vec3 Up => new Vec3(0f, 1f, 0f);
    public static Vec3 Forward => new Vec3(0f, 0f, 1f);

    public bool IsFinite => MotionMath.IsFinite(X) && MotionMath.IsFinite(Y) && MotionMath.IsFinite(Z);
    public float LengthSquared => X * X + Y * Y + Z * Z;
    public float Length => MathF.Sqrt(LengthSquared);

    /// <summary>The unit vector, or the fallback when this one is zero or not finite.</summary>
    public Vec3 NormalizedOr(Vec3 fallback)
    {
        float length = Length;
        return IsFinite && length > 1e-6f ? this / length : fallback;
    }

    public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 v, float s) => new Vec3(v.X * s, v.Y * s, v.Z * s);
    public static Vec3 operator /(Vec3 v, float s) => new Vec3(v.X / s, v.Y / s, v.Z / s);

    public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vec3 Lerp(Vec3 a, Vec3 b, float t) => a + (b - a) * t;

    public static Vec3 ClampMagnitude(Vec3 v, float max)
    {
        float length = v.Length;
        return length > max && length > 0f ? v * (max / length) : v;
    }

    /// <summary>Rotates about +Y by radians; a positive angle turns +Z toward +X.</summary>
    public static Vec3 RotateYaw(Vec3 v, float radians)
    {
        float sin = MathF.Sin(radians);
        float cos = MathF.Cos(radians);
        return new Vec3(v.X * cos + v.Z * sin, v.Y, v.Z * cos - v.X * sin);
    }
}

public static class MotionMath
{
    public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    /// <summary>The fallback for a NaN or infinite value, else the value clamped to [min, max].</summary>
    public static float Valid(float value, float fallback, float min, float max) =>
        IsFinite(value) ? Clamp(value, min, max) : fallback;

    /// <summary>The same angle in (-π, π].</summary>
    public static float WrapAngle(float radians)
    {
        if (!IsFinite(radians)) return radians;
        float wrapped = (float)Math.IEEERemainder(radians, 2d * Math.PI);
        return wrapped <= -MathF.PI ? wrapped + 2f * MathF.PI : wrapped;
    }
}
