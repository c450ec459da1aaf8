using System;

namespace RalraTec;

/// The timings and strengths of every screen effect.
internal static class BoiledOneScreenCurves
{
    private const float ColourLossNearMetres = 11.43f / 2f;
    private const float ColourLossFarMetres = 11.43f;

    /// Full strength within the near distance, falling linearly to nothing at the
    /// far distance.
    public static float ColourLossStrength(float distanceMetres)
    {
        // Written as a negation so that a NaN distance also gives 0.
        if (!(distanceMetres < ColourLossFarMetres))
        {
            return 0f;
        }
        if (distanceMetres <= ColourLossNearMetres)
        {
            return 1f;
        }
        // Linear over the far half: at 8.57 m, (11.43 - 8.57) / 5.715 gives 0.5.
        return (ColourLossFarMetres - distanceMetres) / (ColourLossFarMetres / 2f);
    }

    private const float SmearRampSeconds = 4.1666665f;

    private const float ScareFrameSeconds = 0.05f;

    private const int ScareFrameCount = 20;

    private const float DimHoldSeconds = 0.5f;

    internal const float SmearMaximumAlpha = 0.6f;

    /// Ramps up to strength 1 over one ramp and back down to nothing over the next.
    public static float SmearAmount(float secondsSinceStart)
    {
        // Zero at or before the start and from 8.33 s on; a NaN age also gives 0.
        if (!(secondsSinceStart > 0f) || secondsSinceStart >= SmearRampSeconds * 2f)
        {
            return 0f;
        }
        if (secondsSinceStart > SmearRampSeconds)
        {
            // At 6.25 s, (8.33 - 6.25) / 4.17 gives 0.5 on the way down.
            return (SmearRampSeconds * 2f - secondsSinceStart) / SmearRampSeconds;
        }
        return secondsSinceStart / SmearRampSeconds;
    }

    /// Which of the flash's twenty frames is on, or -1 once it is over.
    public static int ScareFrameAt(float secondsSinceStart)
    {
        if (!(secondsSinceStart >= 0f))
        {
            return -1;
        }
        int frame = (int)(secondsSinceStart / ScareFrameSeconds);
        // 0.05 s a frame, so the flash lasts one second; at 0.42 s frame 8 is showing.
        return frame < ScareFrameCount ? frame : -1;
    }

    /// Starts at 200/255 black and fades linearly to nothing over half a second.
    public static float DimAlpha(float secondsSinceStart)
    {
        if (!(secondsSinceStart < DimHoldSeconds))
        {
            return 0f;
        }
        float clamped = Math.Max(0f, secondsSinceStart);
        // At 0.25 s, 200/255 × 0.5 gives an alpha of about 0.39.
        return 200f / 255f * (1f - clamped / DimHoldSeconds);
    }
}
