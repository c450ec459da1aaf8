using System;

namespace BrataVex;

// One wake window = configured minutes x 60. An inverted pair is reordered, and a negative or
// non-finite value counts as zero.
internal readonly struct Type05WakeWindow
{
    public readonly double MinSeconds;
    public readonly double MaxSeconds;

    private Type05WakeWindow(double minSeconds, double maxSeconds)
    {
        MinSeconds = minSeconds;
        MaxSeconds = maxSeconds;
    }

    public static Type05WakeWindow FromMinutes(float first, float second)
    {
        double a = Sanitize(first);
        double b = Sanitize(second);
        // Example: (5, 2) gives 120..300 s; (-1, 3) gives 0..180 s.
        return a <= b ? new Type05WakeWindow(a * 60.0, b * 60.0) : new Type05WakeWindow(b * 60.0, a * 60.0);
    }

    private static double Sanitize(float minutes) =>
        Single.IsNaN(minutes) || Single.IsInfinity(minutes) || minutes < 0.0f ? 0.0 : minutes;
}
