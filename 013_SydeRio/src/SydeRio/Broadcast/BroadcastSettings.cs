/*
 * Turns raw config values into an immutable settings object. Create replaces non-finite numbers
 * with defaults and raises the emerge time and the watched multiplier to at least 1. It hands the
 * comma list to ParseSchedule, whose result becomes the read-only switch-off list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SydeRio.Broadcast;

/// <summary>
/// A broadcast's settings read from the config, clamped, with the switch-off schedule parsed.
/// </summary>
internal sealed class BroadcastSettings
{
    internal const int MaxSwitchOffs = 16;
    private const float DefaultEmergeSeconds = 120f;

    internal float EmergeSeconds { get; }
    internal float WatchedMultiplier { get; }
    internal IReadOnlyList<float> SwitchOffSeconds { get; }

    private BroadcastSettings(float emergeSeconds, float watchedMultiplier,
        IReadOnlyList<float> switchOffSeconds)
    {
        EmergeSeconds = emergeSeconds;
        WatchedMultiplier = watchedMultiplier;
        SwitchOffSeconds = switchOffSeconds;
    }

    /// <summary>Non-finite values keep their defaults before the clamps see them.</summary>
    internal static BroadcastSettings Create(float emergeSeconds, float watchedMultiplier,
        string switchOffSeconds)
    {
        float emerge = float.IsNaN(emergeSeconds) || float.IsInfinity(emergeSeconds)
            ? DefaultEmergeSeconds : Math.Max(1f, emergeSeconds);
        float watched = float.IsNaN(watchedMultiplier) || float.IsInfinity(watchedMultiplier)
            ? 1f : Math.Max(1f, watchedMultiplier);
        return new BroadcastSettings(emerge, watched, ParseSchedule(switchOffSeconds));
    }

    internal static IReadOnlyList<float> ParseSchedule(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
            return Array.Empty<float>();
        var list = new List<float>();
        foreach (string piece in csv.Split(','))
        {
            // The cap counts accepted entries, not pieces, so bad pieces before the sixteenth good
            // one do not use up slots.
            if (list.Count >= MaxSwitchOffs)
                break;
            // Invariant culture keeps the decimal point a dot on every locale, and NaN fails the >
            // 0 test, so "5, abc, -2, 7.5" yields [5, 7.5].
            if (float.TryParse(piece.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float seconds) && seconds > 0f && !float.IsInfinity(seconds))
                list.Add(seconds);
        }
        return list;
    }
}
