/*
 * Holds the authored clip constants and the per-round durations built from them. Authored turns
 * frame counts into seconds. TryClipSeconds lets a measured clip length replace an authored one
 * only while the two agree within ClipTolerance. SnapsAt counts devour snaps from closure times
 * spaced every nine frames.
 */
using System;

namespace BeldaRa.AI;

// Scheduling lives apart from combat. Clips are authored as frame counts at 30 fps, so a clip
// lasts (frameCount-1)/30 seconds, and an observed length that stops agreeing with the table is
// refused for the authored fallback.
internal struct ChoirTiming
{
    internal const float FramesPerSecond = 30f;
    internal const int StrikeFrames = 14;
    internal const int DevourFrames = 36;
    internal const int RecoverFrames = 15;
    internal const int StumbleFrames = 45;
    internal const int SneezeFrames = 91;
    internal const int RunWallFrames = 90;
    internal const int RunRecoverFrames = 90;
    internal const int RunWallImpactFrame = 18;
    internal const int RunWallSettleFrame = 24;
    internal const float ClipTolerance = 0.001f;
    internal const float SneezeJerkSeconds = 1.2f;
    internal const float StrikeBandAhead = 0.7f;
    internal const float StrikeLateralMargin = 0.1f;
    internal const float StrikeTravel = 2.5f;
    internal const float StumbleTravel = 1f;
    internal const float StrikeBlockedThreshold = 0.5f;
    internal const float RunWallRetreat = 0.25f;
    internal const float StrikeCrossfadeSeconds = 0.13333334f;
    internal const float StalkRunHysteresis = 0.5f;
    internal const float StalkLostSightGrace = 0.5f;
    internal const float StalkTurnDegreesPerSecond = 180f;
    internal const int DevourSnaps = 4;
    private const int ClosureFrameStep = 9;
    private const double ClockTolerance = 0.000001;

    internal float Strike;
    internal float Devour;
    internal float Recover;
    internal float Stumble;
    internal float RunWall;
    internal float RunRecover;
    internal float Sneeze;
    internal float Cooldown;
    internal float StrikeRange;

    /// <summary>
    /// Example: 14 strike frames last 13/30 ≈ 0.433 s; 36 devour frames last 35/30 ≈ 1.167 s.
    /// </summary>
    internal static float ClipSeconds(int frames) => (frames - 1) / FramesPerSecond;

    // Elapsed seconds since the clip began at which a frame is on screen.
    internal static double FrameSeconds(int frame) => (frame - 1) / (double)FramesPerSecond;

    /// <summary>
    /// Closures fall at 0.267, 0.567, 0.867 and 1.167 s; the fourth equals the Devour duration.
    /// </summary>
    internal static double ClosureSeconds(int snap) =>
        (snap * ClosureFrameStep - 1) / (double)FramesPerSecond;

    /// <summary>
    /// Capped at DevourSnaps. Negative elapsed yields 0.
    /// </summary>
    internal static int SnapsAt(double elapsed)
    {
        var snaps = 0;
        // Never trust elapsed == duration
        while (snaps < ChoirTiming.DevourSnaps &&
               elapsed + ClockTolerance >= ClosureSeconds(snaps + 1))
            snaps++;
        return snaps;
    }

    /// <summary>
    /// A clip that is not found, NaN, infinite or off by more than 0.001 s returns false and the
    /// authored seconds. Example: 90 frames expect 2.967 s, so a measured 3.0 is refused.
    /// </summary>
    internal static bool TryClipSeconds(int frames, float clipLength, bool found,
        out float seconds)
    {
        var fallback = ClipSeconds(frames);
        var valid = found
            && !float.IsNaN(clipLength)
            && !float.IsInfinity(clipLength)
            && Math.Abs(clipLength - fallback) <= ClipTolerance;
        seconds = valid ? clipLength : fallback;
        return valid;
    }

    /// <summary>
    /// Every clip duration comes from its frame count; cooldown and strike range pass through
    /// unchanged.
    /// </summary>
    internal static ChoirTiming Authored(float cooldown, float strikeRange) => new ChoirTiming
    {
        Strike = ClipSeconds(StrikeFrames),
        Devour = ClipSeconds(DevourFrames),
        Recover = ClipSeconds(RecoverFrames),
        Stumble = ClipSeconds(StumbleFrames),
        RunWall = ClipSeconds(RunWallFrames),
        RunRecover = ClipSeconds(RunRecoverFrames),
        Sneeze = ClipSeconds(SneezeFrames),
        Cooldown = cooldown,
        StrikeRange = strikeRange,
    };
}
