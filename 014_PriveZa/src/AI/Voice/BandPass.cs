/*
 * Second-order band-pass filter: Reset computes its coefficients from the band edges and clears
 * its state, and Tick then filters one sample at a time.
 */
using System;

namespace PriveZa.AI.Voice;

internal sealed class BandPass
{
    private double b0;
    private double b2;
    private double a1;
    private double a2;
    private double z1;
    private double z2;

    /// <summary>
    /// Edges are prewarped with tan(π·f/rate) and clamped: low to 20 Hz … 0.4·rate, high to lowHz +
    /// 1 … 0.45·rate. Math.Clamp throws ArgumentException when a minimum exceeds its maximum, for
    /// example when lowHz + 1 is above 0.45·rate.
    /// </summary>
    internal void Reset(int sampleRate, double lowHz, double highHz)
    {
        double low = Math.Tan(Math.PI * Math.Clamp(lowHz, 20, sampleRate * 0.4) / sampleRate);
        double high = Math.Tan(Math.PI * Math.Clamp(highHz, lowHz + 1, sampleRate * 0.45) / sampleRate);
        double width = high - low;
        double product = low * high;
        double denom = 1 + width + product;

        // The numerator is b0·(1 − z⁻²), with b1 zero and b2 = −b0, which gives zero gain at DC
        // and at Nyquist.
        b0 = width / denom;
        b2 = -b0;
        a1 = 2 * (product - 1) / denom;
        a2 = (1 - width + product) / denom;
        z1 = z2 = 0;
    }

    internal float Tick(float input)
    {
        // Transposed direct form II: z1 and z2 carry the pending terms of the next two outputs.
        double y = b0 * input + z1;
        z1 = DspMath.Clean(-a1 * y + z2);
        z2 = DspMath.Clean(b2 * input - a2 * y);
        return DspMath.Clean((float)y);
    }
}
