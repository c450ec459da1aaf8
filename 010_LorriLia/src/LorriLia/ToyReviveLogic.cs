using System;

namespace LorriLia;

/// <summary>
/// The revive twitches and the glow flash. A reviving body twitches for four seconds; its glow is a
/// 0.5 s flash over a 19.050001 m radius from 20,000 lumens.
/// </summary>
internal static class ToyReviveLogic
{
    internal const float TwitchSeconds = 4f;
    internal const double TwitchMinInterval = 0.1d;
    internal const double TwitchMaxInterval = 2d;
    internal const int TwitchMaxSteps = 5;
    internal const float TwitchSpeedPerStep = 0.16f;

    internal const float FlashSeconds = 0.5f;
    internal const float FlashRangeMetres = 19.050001f;
    internal const float FlashLumens = 20_000f;

    // How far around the body a navmesh point is looked for.
    internal const float BodyNavSearchMetres = 2f;

    /// <summary>
    /// A percentage chance that survives rounding: zero never, a hundred always, and otherwise the
    /// draw against it.
    /// </summary>
    internal static bool Revives(int chancePercent, double unit)
    {
        // Checked first so a zero or negative chance never revives, whatever the draw.
        if (chancePercent <= 0)
        {
            return false;
        }

        // At 100 or above it revives even when the draw is exactly 1.
        return chancePercent >= 100 || unit * 100d < chancePercent;
    }

    /// <summary>
    /// The rounding of one draw into a whole number of units above the minimum.
    /// </summary>
    internal static double ModRandom(double min, double max, double unit)
    {
        // Width counts both ends, so the result spans min up to min plus width minus one.
        double width = max - min + 1d;
        // The Min keeps a draw of exactly 1 inside the range. Example: min -5, max 5 gives width
        // 11; unit 0.99 gives floor 10.89 = 10, so 5.
        return Math.Min(Math.Floor(unit * width), Math.Ceiling(width) - 1d) + min;
    }

    /// <summary>
    /// The gap to the next twitch, in seconds.
    /// </summary>
    internal static float TwitchInterval(double unit)
        => (float)ModRandom(TwitchMinInterval, TwitchMaxInterval, unit);

    /// <summary>The twitch step: a whole number within ±5.</summary>
    internal static int TwitchStep(double unit) => (int)ModRandom(-TwitchMaxSteps, TwitchMaxSteps, unit);

    /// <summary>Lumens at a time into the flash: 20,000, down to 0 by 0.5 s.</summary>
    internal static float FlashLumensAt(float elapsed)
        => elapsed >= FlashSeconds ? 0f : FlashLumens * (1f - Math.Max(0f, elapsed) / FlashSeconds);
}

/// <summary>
/// A decoy's revive timer.
/// </summary>
internal sealed class ToyReviveClock
{
    internal bool Dead { get; private set; }
    internal bool WillRevive { get; private set; }
    internal double ReviveAt { get; private set; }

    /// <summary>Marks it dead, rolling the revive once.</summary>
    internal void Die(double now, int chancePercent, float delaySeconds, Func<double> draw)
    {
        // Repeated deaths keep the first roll and time, so one death rolls at most once.
        if (Dead)
        {
            return;
        }

        Dead = true;
        WillRevive = ToyReviveLogic.Revives(chancePercent, draw());
        // A negative delay becomes zero, so revival is due immediately.
        ReviveAt = now + Math.Max(0f, delaySeconds);
    }

    /// <summary>
    /// Cancel clears only WillRevive; the toy stays Dead until Clear.
    /// </summary>
    internal bool IsDue(double now) => Dead && WillRevive && now >= ReviveAt;

    /// <summary>Forfeits a pending revive.</summary>
    internal void Cancel() => WillRevive = false;

    internal void Clear()
    {
        Dead = false;
        WillRevive = false;
        ReviveAt = 0d;
    }
}
