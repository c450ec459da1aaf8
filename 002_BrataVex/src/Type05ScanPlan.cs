/*
 * Times the scan movie played while verifying or searching. Mode reads the sense state and Key
 * snapshots the mode, start and movie, so a later call can tell whether the same scan is still
 * running. MovieTime and Proceeds check validity and the time window, and EndReason explains why a
 * snapshotted scan stopped. Frame, InStep and SamplesDue map elapsed movie time to frames and
 * sample counts.
 */
using System;

namespace BrataVex;

/// <summary>
/// The key identifies one scan run; Start is compared exactly with double.Equals.
/// </summary>
internal readonly struct Type05ScanKey(Type05ScanMode mode, double start, byte movie) : IEquatable<Type05ScanKey>
{
    public readonly Type05ScanMode Mode = mode;
    public readonly double Start = start;
    public readonly byte Movie = movie;

    public bool Equals(Type05ScanKey other) =>
        Mode == other.Mode && Start.Equals(other.Start) && Movie == other.Movie;
    public override bool Equals(object obj) => obj is Type05ScanKey other && Equals(other);

    public override int GetHashCode() => ((((byte)Mode * 397) ^ Movie) * 397) ^ Start.GetHashCode();
}

internal static class Type05ScanPlan
{
    public const int MovieCount = 2;
    public const int MovieFrames = 90;
    /// <summary>
    /// About 29.97 frames per second.
    /// </summary>
    public const double FramesPerSecond = 30000d / 1001d;
    public const double FrameSeconds = 1d / FramesPerSecond;
    public const double SearchScanSeconds = 3.003d;
    public const float SpotAngle = 120f;
    public const float SearchSpotAngle = 90f;
    public const byte Red = 255, Green = 0, Blue = 91;
    public const byte SearchRed = 255, SearchGreen = 138, SearchBlue = 189;
    public const float LumensPerBrightness = 1000f;
    public const int SampleCount = 3;
    public const double SampleFirst = 0.5d;
    public const double SampleStep = 1d;
    public static readonly float RangeMetres = Type05BodyTuning.Metres(393.70078f);
    public static readonly float SearchRangeMetres = Type05BodyTuning.Metres(472.44095f);
    public static readonly float ShadowNearPlaneMetres = Type05BodyTuning.Metres(12f);
    private static readonly string[] CueNames = ["T5_Scan_1", "T5_Scan_2"];
    private static readonly float[] SearchStarts = [0.5774399f, 0.338732f, 0.4921236f];

    /// <summary>
    /// Returns 1 or 2; CueName subtracts 1, so movie 0 would throw there.
    /// </summary>
    public static byte PickMovie(Random random) => (byte)(1 + random.Next(MovieCount));
    public static string CueName(byte movie) => CueNames[movie - 1];
    /// <summary>
    /// The clip value minus 33 indexes three entries, so only clip values 33 to 35 are accepted.
    /// </summary>
    public static float SearchStartOffset(Type05Clip clip) => SearchStarts[(int)clip - 33];
    public static Type05ScanMode Mode(in Type05State state)
    {
        if (state.SensePhase == Type05SensePhase.Verifying)
        {
            return Type05ScanMode.Verify;
        }

        // Search mode also needs the Inspecting phase and a positive start time; a start of 0
        // counts as no search scan.
        return state.SensePhase == Type05SensePhase.Searching && state.Phase == Type05Phase.Inspecting &&
            state.SearchScanStartTime > 0d
                ? Type05ScanMode.Search
                : Type05ScanMode.None;
    }

    public static Type05ScanKey Key(in Type05State state)
    {
        // With no mode, the default key is returned: start 0 and movie 0.
        return Mode(in state) switch
        {
            Type05ScanMode.Verify => new(Type05ScanMode.Verify, state.VerifyStartTime, state.ScanMovie),
            Type05ScanMode.Search => new(Type05ScanMode.Search, state.SearchScanStartTime, state.ScanMovie),
            _ => default,
        };
    }

    /// <summary>
    /// Verify scans last 3 seconds and search scans 3.003.
    /// </summary>
    public static double Seconds(Type05ScanMode mode) => mode == Type05ScanMode.Search ? SearchScanSeconds : 3d;

    public static string ModeName(Type05ScanMode mode)
    {
        return mode switch
        {
            Type05ScanMode.Search => "search",
            Type05ScanMode.Verify => "verify",
            _ => "none",
        };
    }

    public static bool MovieTime(
        in Type05State state,
        bool spawned,
        double now,
        out double movieTime)
    {
        Type05ScanKey scan = Key(in state);
        // Movie time is negative while the start lies in the future, the case Ahead reports.
        movieTime = now - scan.Start;
        return Holds(in state, spawned, scan.Mode) && movieTime >= 0d && movieTime < Seconds(scan.Mode);
    }

    public static bool Ahead(in Type05State state, bool spawned, double now)
    {
        Type05ScanKey scan = Key(in state);
        return Holds(in state, spawned, scan.Mode) && now < scan.Start;
    }

    private static bool Holds(in Type05State state, bool spawned, Type05ScanMode mode)
    {
        // A scan holds only while spawned, with a movie of 1 or 2, a positive finite brightness
        // and a finite look target.
        return spawned && mode != Type05ScanMode.None && state.ScanMovie is >= 1 and <= MovieCount &&
            float.IsFinite(state.ScanBrightness) && state.ScanBrightness > 0f && state.HasLookTarget &&
            Type05SightObservation.Finite(new(state.LookX, state.LookY, state.LookZ));
    }

    public static bool SameScan(in Type05State state, in Type05ScanKey scan) => Key(in state).Equals(scan);

    public static bool Proceeds(
        in Type05State state,
        bool spawned,
        double now,
        in Type05ScanKey scan,
        out double movieTime)
    {
        return MovieTime(in state, spawned, now, out movieTime) && SameScan(in state, in scan);
    }

    public static string EndReason(in Type05State state, bool spawned, double now, in Type05ScanKey scan)
    {
        if (!SameScan(in state, in scan))
        {
            Type05ScanKey replacement = Key(in state);
            // If the state moved on to another scan, it is "replaced" only when that new scan
            // holds and is still inside its window; otherwise "state-ended".
            return !Holds(in state, spawned, replacement.Mode) || now - replacement.Start >= Seconds(replacement.Mode)
                ? "state-ended"
                : "replaced";
        }

        // The same scan ending while despawned or before its window elapsed counts as
        // "state-ended"; only a full run yields "grace" or "window".
        if (!spawned || now - scan.Start < Seconds(scan.Mode))
        {
            return "state-ended";
        }

        return scan.Mode == Type05ScanMode.Verify ? "grace" : "window";
    }

    /// <summary>
    /// A movie time of 1.0 gives floor(29.97) = frame 29.
    /// </summary>
    public static long Frame(double movieTime) => (long)Math.Floor(movieTime * FramesPerSecond);
    /// <summary>
    /// The shown frame may lead or trail the expected one by one; a negative shown frame never
    /// matches.
    /// </summary>
    public static bool InStep(long shownFrame, double movieTime) => shownFrame >= 0 && Math.Abs(shownFrame - Frame(movieTime)) <= 1;

    public static int SamplesDue(double movieTime)
    {
        // The negated test also turns NaN into 0 samples. Times of 0.4, 0.5, 1.6 and 2.5 give 0,
        // 1, 2 and 3, and later times stay capped at 3.
        return !(movieTime >= SampleFirst) ? 0 : (int)Math.Min(SampleCount, Math.Floor((movieTime - SampleFirst) / SampleStep) + 1d);
    }
}
