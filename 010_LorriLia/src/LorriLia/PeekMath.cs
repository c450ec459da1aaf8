using System;

namespace LorriLia;

/// <summary>
/// A plain vector for the peek rules, so they name no Unity type.
/// </summary>
internal struct PeekVec3
{
    internal float X;
    internal float Y;
    internal float Z;

    internal static readonly PeekVec3 Up = new PeekVec3(0f, 1f, 0f);

    internal PeekVec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    internal float Length
    {
        get
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }
    }

    /// <summary>Unit length, or zero when the vector has no length.</summary>
    internal PeekVec3 Normalized
    {
        get
        {
            var length = Length;
            // A negated test also treats a NaN length as zero.
            if (!(length > 0f))
            {
                return default;
            }
            return this * (1f / length);
        }
    }

    /// <summary>The vector with its height dropped.</summary>
    internal PeekVec3 Flat
    {
        get
        {
            return new PeekVec3(X, 0f, Z);
        }
    }

    public static PeekVec3 operator +(PeekVec3 a, PeekVec3 b)
    {
        return new PeekVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public static PeekVec3 operator -(PeekVec3 a, PeekVec3 b)
    {
        return new PeekVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public static PeekVec3 operator -(PeekVec3 a)
    {
        return new PeekVec3(-a.X, -a.Y, -a.Z);
    }

    public static PeekVec3 operator *(PeekVec3 a, float scale)
    {
        return new PeekVec3(a.X * scale, a.Y * scale, a.Z * scale);
    }

    internal static float Dot(PeekVec3 a, PeekVec3 b)
    {
        return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    internal static PeekVec3 Cross(PeekVec3 a, PeekVec3 b)
    {
        return new PeekVec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }
}

/// <summary>
/// One peek step: the sideways and forward slide, the yaw in degrees and the duration in seconds.
/// </summary>
internal readonly struct PeekStep
{
    internal readonly float Side, Forward, YawDegrees, Seconds;

    internal PeekStep(float side, float forward, float yawDegrees, float seconds)
    {
        Side = side;
        Forward = forward;
        YawDegrees = yawDegrees;
        Seconds = seconds;
    }
}
