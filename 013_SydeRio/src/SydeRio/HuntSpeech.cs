/*
 * Picks random speech lines from 1 to LineCount on a randomized timer and never repeats the last
 * one. Tick returns 0 whenever nothing is said.
 */
using System;

namespace SydeRio;

internal sealed class HuntSpeech
{
    internal const int LineCount = 7;

    private readonly Random _random;

    internal HuntSpeech(Random random) => _random = random;

    internal int LastLine { get; private set; }
    internal double NextAt { get; private set; }

    internal void Schedule(double now, float minSeconds, float maxSeconds)
        => NextAt = now + Interval(_random.NextDouble(), minSeconds, maxSeconds);

    // `canSpeak` is the gate checked before choosing; the last line is never repeated.
    internal int Tick(double now, bool canSpeak, float minSeconds, float maxSeconds)
    {
        if (!canSpeak || now < NextAt) return 0;
        // If LastLine is 3, Next(6) + 1 gives 1..6. Values of 3 or more shift up by one, which
        // yields 1, 2, 4, 5, 6 or 7.
        var line = _random.Next(LastLine > 0 ? LineCount - 1 : LineCount) + 1;
        if (LastLine > 0 && line >= LastLine) line++;
        LastLine = line;
        Schedule(now, minSeconds, maxSeconds);
        return line;
    }

    internal static float Interval(double unit, float minSeconds, float maxSeconds)
    {
        // Swapped bounds are reordered and negatives clamp to 0, so (5, 2) gives 2..5.
        double low = Math.Max(0d, Math.Min(minSeconds, maxSeconds));
        double high = Math.Max(0d, Math.Max(minSeconds, maxSeconds));
        return (float)(low + unit * (high - low));
    }
}
