using SydeRio.Broadcast;
using SydeRio.Emergence;

namespace SydeRio.ShipDoor;

/// <summary>
/// The ship's picture after the door opens. Static for the first three seconds, then the antenna
/// picture until the locust climbs out.
/// </summary>
internal static class ShipDoorTimeline
{
    internal const float StaticSeconds = 3f;
    internal const float PictureSeconds = 4f;
    internal const float CrawlOutSeconds = 7f;

    /// <summary>
    /// Out ends the picture whatever the clock says; a climbing locust overrides both static and
    /// picture, so the climb's stage can outrank the timeline.
    /// </summary>
    internal static MonitorStage Stage(
        ShipDoorStage stage, bool landed, double elapsed, EmergenceStage emergence)
    {
        if (stage != ShipDoorStage.Sequence || !landed || emergence == EmergenceStage.Out)
            return MonitorStage.None;
        if (emergence == EmergenceStage.Climbing)
            return MonitorStage.CrawlOut;
        // Elapsed counts from the sequence start; at 2.9 seconds the map shows static, at 3.0 the
        // picture.
        return elapsed >= StaticSeconds ? MonitorStage.Picture : MonitorStage.Static;
    }

    /// <summary>
    /// Seven seconds is three of static plus four of picture, so the climb becomes due as the
    /// picture's span ends.
    /// </summary>
    internal static bool CrawlOutDue(double elapsed) =>
        elapsed >= CrawlOutSeconds;

    /// <summary>Static only while the picture is down.</summary>
    internal static bool Hiss(MonitorStage stage) => stage == MonitorStage.Static;

    /// <summary>The idle loop under the picture.</summary>
    internal static bool Breathes(MonitorStage stage) => stage == MonitorStage.Picture;

    /// <summary>A line short enough to play out under the picture.</summary>
    internal static bool LineFits(float seconds) => seconds > 0f && seconds < PictureSeconds;

    /// <summary>
    /// The line playing at <paramref name="start"/>. Only lines that fit count and the slot picks
    /// among them; when none fits there is no line and the idle loop plays alone.
    /// </summary>
    internal static int PictureLine(double start, float[] lineSeconds)
    {
        // Lines too long or zero length are skipped here and again below, so both loops must agree
        // on LineFits.
        int fits = 0;
        for (int i = 0; i < lineSeconds.Length; i++)
            if (LineFits(lineSeconds[i]))
                fits++;
        if (fits == 0)
            return -1;
        // The slot comes from the start time alone, so every machine given the same start picks
        // the same index among the fitting lines.
        int wanted = BroadcastRules.SpeechClip(BroadcastRules.SpeechSlot(start), fits);
        // Has no bound because wanted is below fits, so the fitting line it names always exists.
        for (int i = 0; ; i++)
            if (LineFits(lineSeconds[i]) && wanted-- == 0)
                return i;
    }

    /// <summary>
    /// How far into the line this machine stands; false once the line is over.
    /// </summary>
    internal static bool LineAt(double elapsed, float seconds, out double offset)
    {
        // The line starts with the picture, so a machine at elapsed 5 stands 2 seconds in; before
        // the picture the offset holds at zero.
        offset = System.Math.Max(0d, elapsed - StaticSeconds);
        return offset < seconds;
    }

    internal static bool MapShowsPicture(MonitorStage stage) => stage == MonitorStage.Picture;
}
