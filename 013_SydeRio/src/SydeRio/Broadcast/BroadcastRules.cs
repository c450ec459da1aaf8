using System;

namespace SydeRio.Broadcast;

/// The broadcast's timing, state machine, and viewer decisions as pure functions: no clock reads,
/// no player positions, no draws. Times are unscaled-clock seconds.
internal static class BroadcastRules
{
    /// The shared warning current in the screen. It runs whether or not anyone watches.
    internal const float StaticSeconds = 4f;

    /// The static's frame loop and rate: 12 brightness frames, one per 1/12 s of phase time.
    internal const int StaticFrameCount = 12;

    /// <summary>
    /// The static lasts 48 frames, so the 12-frame loop runs four times before the picture appears.
    /// </summary>
    internal const float StaticFrameRate = 12f;

    /// The length of one speech slot, in seconds.
    internal const float SpeechIntervalSeconds = 15f;

    /// The broadcast in its first moments, while it wakes and before anything changes.
    internal static BroadcastState Begin(double now, BroadcastSettings cfg) =>
        new BroadcastState
        {
            Phase = BroadcastPhase.On,
            PhaseStart = now,
            SwitchOffLimit = cfg.SwitchOffSeconds.Count,
        };

    /// Charge fills over EmergeSeconds while unwatched and WatchedMultiplier times faster while
    /// someone watches; an Off screen comes back On once its off time has passed.
    internal static BroadcastState Advance(
        BroadcastState s,
        double now,
        float deltaSeconds,
        bool watched,
        BroadcastSettings cfg
    )
    {
        // An Off screen only waits for its timer; its charge is neither filled nor drained while
        // off.
        if (s.Phase == BroadcastPhase.Off)
        {
            if (now >= s.PhaseStart + s.OffSeconds)
            {
                s.Phase = BroadcastPhase.On;
                // Resetting PhaseStart restarts the four seconds of static, so a screen turned
                // back on warns again before the picture.
                s.PhaseStart = now;
            }
            return s;
        }

        // Ready, Broken and Gone are terminal here; only Break, Depart or a new Begin move them.
        if (s.Phase != BroadcastPhase.On)
            return s;

        // A negative or zero delta adds no charge, so a clock step backwards cannot drain it.
        float dt = deltaSeconds > 0f ? deltaSeconds : 0f;
        // Example: with EmergeSeconds 60 and WatchedMultiplier 3, a watched 0.5 s tick adds 0.025,
        // so 20 watched seconds fill it.
        s.Charge = Math.Min(
            1f,
            s.Charge + (dt / cfg.EmergeSeconds) * (watched ? cfg.WatchedMultiplier : 1f)
        );
        // Charge is clamped to 1, so reaching Ready is exact rather than overshooting.
        if (s.Charge >= 1f)
        {
            s.Phase = BroadcastPhase.Ready;
            s.PhaseStart = now;
            s.Charge = 1f;
        }
        return s;
    }

    /// The screen broken.
    internal static BroadcastState Break(BroadcastState s, double now)
    {
        s.Phase = BroadcastPhase.Broken;
        s.PhaseStart = now;
        return s;
    }

    /// The manifestation has happened: the screen stays dark.
    internal static BroadcastState Depart(BroadcastState s, double now)
    {
        s.Phase = BroadcastPhase.Gone;
        s.PhaseStart = now;
        return s;
    }

    /// <summary>
    /// SwitchOffLimit is taken from the settings at Begin, so later setting changes do not alter a
    /// running broadcast's allowance.
    /// </summary>
    internal static bool CanSwitchOff(in BroadcastState s) =>
        s.Phase == BroadcastPhase.On && s.SwitchOffs < s.SwitchOffLimit;

    /// Turns the screen off for the next configured duration, while switch-offs remain.
    internal static BroadcastState SwitchOff(
        BroadcastState s,
        double now,
        BroadcastSettings cfg
    )
    {
        // The second bound guards the list index when the settings shrank after Begin set the
        // limit.
        if (!CanSwitchOff(in s) || s.SwitchOffs >= cfg.SwitchOffSeconds.Count)
            return s;

        s.Phase = BroadcastPhase.Off;
        s.PhaseStart = now;
        // Each switch-off uses the next entry, so the first switch-off takes index 0, the second
        // index 1, and so on.
        s.OffSeconds = cfg.SwitchOffSeconds[s.SwitchOffs];
        s.SwitchOffs++;
        return s;
    }

    /// The switch-off trigger stays hidden on a manifested TV.
    internal static bool ShowsPrompt(
        BroadcastPhase phase,
        int switchOffs,
        int switchOffLimit,
        bool manifested
    ) => phase == BroadcastPhase.On && switchOffs < switchOffLimit && !manifested;

    /// On shows static for the first StaticSeconds from PhaseStart, then the picture; Ready
    /// shows the picture, Broken the broken screen, and everything else is dark.
    internal static ScreenState Screen(BroadcastPhase phase, double phaseStart, double now)
    {
        switch (phase)
        {
            case BroadcastPhase.Ready:
                return ScreenState.Picture;
            case BroadcastPhase.Broken:
                return ScreenState.Broken;
            case BroadcastPhase.On:
                // Max keeps a phase start ahead of `now`, from a clock skew between host and
                // client, reading as static rather than negative time.
                return Math.Max(0d, now - phaseStart) < StaticSeconds
                    ? ScreenState.Static
                    : ScreenState.Picture;
            default:
                return ScreenState.Dark;
        }
    }

    /// Which static frame shows at `now`, the floor of the elapsed time at 12 frames a second
    /// modulo the 12 frames.
    internal static int StaticFrame(double phaseStart, double now)
    {
        double elapsed = now - phaseStart;
        // Written as !(elapsed > 0) so NaN as well as zero or negative elapsed time gives frame 0.
        return !(elapsed > 0d)
            ? 0
            : (int)((long)Math.Floor(elapsed * StaticFrameRate) % StaticFrameCount);
    }

    /// The position within a looping clip at `now`. The .NET remainder takes the dividend's
    /// sign, so a negative position is taken into range rather than returned.
    internal static double AudioPosition(double now, float clipLength)
    {
        // Catches zero, negative and NaN lengths, which would make the remainder NaN.
        if (!(clipLength > 0f))
            return 0d;
        double position = now % clipLength;
        // Example: now -3 with a 10 s clip gives remainder -3, returned as 7.
        return position < 0d ? position + clipLength : position;
    }

    /// Slots of 15 seconds on the unscaled clock. One slot is one play per screen, which is
    /// the gap separating successive plays.
    internal static long SpeechSlot(double now) => (long)Math.Floor(now / SpeechIntervalSeconds);

    /// The clip a slot plays, rotating through the pool in order. Negative when the pool is
    /// empty. The modulo's dividend is the slot index, which every client shares, so every
    /// screen plays the same clip.
    internal static int SpeechClip(long slot, int clipCount) =>
        clipCount <= 0 ? -1 : (int)(((slot % clipCount) + clipCount) % clipCount);

    /// How far into its 15-second slot a screen is, and the position to start a burst from.
    /// Anchored to the slot start, never to when the clip last played, so a screen that
    /// streams in late joins the burst already under way.
    internal static double SpeechOffset(double now) => now - SpeechSlot(now) * SpeechIntervalSeconds;
}
