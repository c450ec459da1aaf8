/*
 * Shared numeric helpers for the voice stages: clamping that survives NaN, flushing of non-finite
 * and tiny values, rate and buffer argument checks, a soft clipper, a xorshift noise source and
 * phase wrapping.
 */
using System;

namespace PriveZa.AI.Voice;

internal static class DspMath
{
    internal const double TwoPi = 2 * Math.PI;

    /// <summary>
    /// NaN and infinities map to `min` rather than propagating.
    /// </summary>
    internal static float Clamp(float value, float min, float max)
        => float.IsFinite(value) ? Math.Clamp(value, min, max) : min;

    /// <summary>
    /// Zeroes NaN, infinities and magnitudes below 1e-20, which avoids denormal arithmetic, and
    /// caps samples at ±32.
    /// </summary>
    internal static float Clean(float value)
        => float.IsFinite(value) && Math.Abs(value) >= 1e-20f
            ? Math.Clamp(value, -32f, 32f)
            : 0f;

    internal static double Clean(double value)
        => double.IsFinite(value) && Math.Abs(value) >= 1e-30 ? value : 0;

    internal static int Rate(int sampleRate) => sampleRate is >= 16000 and <= 192000
        ? sampleRate
        : throw new ArgumentOutOfRangeException(nameof(sampleRate), "Use 16000..192000 Hz.");

    internal static void Validate(float[] buffer, int offset, int count)
    {
        if (buffer is null) throw new ArgumentNullException(nameof(buffer));
        // Written as offset > Length − count so that offset + count cannot overflow.
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new ArgumentOutOfRangeException(nameof(count));
    }

    /// <summary>
    /// Rational approximation of tanh. At ±3 it reaches exactly ±1 with zero slope, so the clamped
    /// output stays within −1..1.
    /// </summary>
    internal static float SoftClip(float x)
    {
        x = Clamp(x, -3, 3);
        var x2 = x * x;
        return x * (27 + x2) / (27 + 9 * x2);
    }

    /// <summary>
    /// Xorshift32 with shifts 13, 17 and 5. The low 24 bits (0..16777215) divided by 2^23, minus 1,
    /// give a value in [−1, 1).
    /// </summary>
    internal static float Noise(ref uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        return (state & 0xFFFFFF) / 8388608f - 1;
    }

    /// <summary>
    /// Maps any phase into [−π, π).
    /// </summary>
    internal static double Wrap(double phase)
        => phase - TwoPi * Math.Floor((phase + Math.PI) / TwoPi);
}
