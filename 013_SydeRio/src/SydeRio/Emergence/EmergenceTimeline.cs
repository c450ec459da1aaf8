using UnityEngine;

namespace SydeRio.Emergence;

/// <summary>
/// The emergence clip's timing at 60 frames per second: when each bone group shows, when the
/// steps sound, how the descent runs and where the locust stands. Every clock here is the
/// clip's own seconds, so the same clock drives the same frame on every machine.
/// </summary>
internal static class EmergenceTimeline
{
    internal const float FramesPerSecond = 60f;
    internal const float ClipSeconds = 4.05f;
    internal const int GroupCount = 9;
    internal const int RestGroup = 8;
    /// <summary>
    /// Nine groups give the mask 511, one bit per group.
    /// </summary>
    internal const int AllGroups = (1 << GroupCount) - 1;
    internal const int StepCount = 4;

    /// <summary>How far this machine may drift off the clock before it snaps.</summary>
    internal const float ResyncSeconds = 0.25f;
    internal const int DescentStartFrame = 93;
    internal const int DescentEndFrame = 243;
    /// <summary>
    /// Frame 93 is 1.55 seconds and frame 243 is 4.05 seconds, the clip's end.
    /// </summary>
    internal const float DescentStartSeconds = DescentStartFrame / FramesPerSecond;
    internal const float DescentEndSeconds = DescentEndFrame / FramesPerSecond;
    private const float StandModelX = 0.0058f;
    private const float StandModelZ = 0.7046f;

    /// <summary>The group a bone belongs to; bones in no group fall to the rest group.</summary>
    internal static int GroupOf(string boneName)
    {
        // Bones in no listed group, and the eighth index past the list, fall to the rest group.
        for (int group = 0; group < GroupBones.Length; group++)
            foreach (string bone in GroupBones[group])
                if (bone == boneName)
                    return group;
        return RestGroup;
    }

    internal static string GroupBoneNames(int group) => string.Join(", ", GroupBones[group]);

    /// <summary>When the group begins to move, in the clip's seconds.</summary>
    internal static float RevealSeconds(int group) => RevealFrames[group] / FramesPerSecond;

    /// <summary>The groups that will have moved by the clip's <paramref name="clipSeconds"/>.</summary>
    internal static int ShownGroups(float clipSeconds)
    {
        // Rest group 8 reveals at frame 243, so the full mask is reached only at the clip's end.
        int shown = 0;
        for (int group = 0; group < GroupCount; group++)
            if (RevealSeconds(group) <= clipSeconds)
                shown |= 1 << group;
        return shown;
    }

    internal static bool IsShown(int shownGroups, int group) => (shownGroups & (1 << group)) != 0;

    /// <summary>When the nth long tick sounds, in the clip's seconds.</summary>
    internal static float StepSeconds(int index) => StepFrames[index] / FramesPerSecond;

    /// <summary>How many of the ticks lie at or before the given clock, so each plays exactly
    /// once wherever the clip is entered.</summary>
    internal static int StepsPassed(float clipSeconds)
    {
        int passed = 0;
        for (int i = 0; i < StepCount; i++)
            if (StepSeconds(i) <= clipSeconds)
                passed++;
        return passed;
    }

    /// <summary>
    /// The clip clock for a machine joining this far into the run: zero when nothing has run,
    /// capped at the clip's end.
    /// </summary>
    internal static float ClockAtJoin(double elapsedServerSeconds)
    {
        // The negated test also turns NaN into zero.
        if (!(elapsedServerSeconds > 0d))
            return 0f;
        if (elapsedServerSeconds >= ClipSeconds)
            return ClipSeconds;
        return (float)elapsedServerSeconds;
    }

    /// <summary>
    /// Only running behind triggers a snap; a machine ahead of the clock is left alone.
    /// </summary>
    internal static bool Behind(float clock, double elapsedServerSeconds) =>
        ClockAtJoin(elapsedServerSeconds) - clock > ResyncSeconds;

    internal static bool Finished(float clock) => clock >= ClipSeconds;

    /// <summary>Whether a sound <paramref name="soundSeconds"/> long is still playing at
    /// <paramref name="clock"/>.</summary>
    internal static bool SoundJoins(float clock, float soundSeconds) =>
        clock >= 0f && clock < soundSeconds;

    /// <summary>0..1 for the Animator's normalised time, 1 from the clip's end on.</summary>
    internal static float NormalizedTime(float clock) =>
        !(clock > 0f) ? 0f : clock >= ClipSeconds ? 1f : clock / ClipSeconds;

    /// <summary>
    /// What the drop has done by <paramref name="clipSeconds"/>: nothing before the descent
    /// starts, an eased rise across it, all of it from the clip's end on.
    /// </summary>
    internal static float DescentFraction(float clipSeconds)
    {
        // Smoothstep across frames 93 to 243: halfway, at 2.8 seconds, x is 0.5 and the fraction
        // is 0.5; a quarter in gives 0.156.
        if (!(clipSeconds > DescentStartSeconds))
            return 0f;
        if (clipSeconds >= ClipSeconds)
            return 1f;
        float span = DescentEndSeconds - DescentStartSeconds;
        float x = (clipSeconds - DescentStartSeconds) / span;
        return x * x * (3f - 2f * x);
    }

    /// <summary>Where the locust stands for a body at <paramref name="x"/>, <paramref name="z"/>
    /// turned by the yaw.</summary>
    internal static void StandPoint(float x, float z, float yawDegrees, out float standX,
        out float standZ)
    {
        // The model's stand offset scaled by 1.28 to match the body's size.
        AddTurned(x, z, StandModelX * 1.28f, StandModelZ * 1.28f, yawDegrees,
            out standX, out standZ);
    }

    internal static void StandPointAfterDrop(float x, float z, float dropX, float dropZ,
        float yawDegrees, out float standX, out float standZ)
    {
        StandPoint(x + dropX, z + dropZ, yawDegrees, out standX, out standZ);
    }

    /// <summary>A point given by its offset from the stand point, turned by the yaw.</summary>
    internal static void PointAtStand(float x, float y, float z, float dropX, float dropY,
        float dropZ, float yawDegrees, float offsetX, float offsetY, float offsetZ,
        out float pointX, out float pointY, out float pointZ)
    {
        StandPointAfterDrop(x, z, dropX, dropZ, yawDegrees, out float standX, out float standZ);
        AddTurned(standX, standZ, offsetX, offsetZ, yawDegrees, out pointX, out pointZ);
        pointY = y + dropY + offsetY;
    }

    /// <summary>Adds an offset turned by the yaw about Y.</summary>
    private static void AddTurned(float x, float z, double offsetX, double offsetZ,
        float yawDegrees, out float resultX, out float resultZ)
    {
        // Computed in double and rounded once so every machine turns the point alike; at a yaw of
        // 90 an offset of (0, 1) lands at (+1, 0).
        double radians = yawDegrees * (System.Math.PI / 180d);
        double sin = System.Math.Sin(radians);
        double cos = System.Math.Cos(radians);
        resultX = (float)(x + offsetX * cos + offsetZ * sin);
        resultZ = (float)(z - offsetX * sin + offsetZ * cos);
    }

    /// <summary>
    /// Frame 31, written as 93 minus 62, puts the lower torso 62 frames ahead of the descent.
    /// </summary>
    private static readonly int[] RevealFrames = [1, 1, 3, 3, 93 - 62, 93, 119, 207, 243];

    /// <summary>
    /// Tick frames 29, 107, 214 and 235 are 0.48, 1.78, 3.57 and 3.92 seconds.
    /// </summary>
    private static readonly int[] StepFrames = [29, 107, 214, 235];

    private static readonly string[][] GroupBones =
    [
        ["MiddleTorso", "UpperTorso"],
        ["NeckHead", "NeckTail", "Head", "Mouth"],
        ["UpperArm.L", "LowerArm.L", "Needle.L"],
        ["UpperArm.R", "LowerArm.R", "Needle.R"],
        ["LowerTorso", "Waist"],
        ["UpperLeg.L", "UpperLeg.R"],
        ["LowerLeg.R"],
        ["LowerLeg.L"],
    ];
}
