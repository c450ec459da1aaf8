using System;
using System.Collections.Generic;

namespace LorleRo;

/// <summary>
/// Pure timing data for Snipjack's walk clips: the frames at which each foot meets the ground.
/// Animation events on these clips call the creature's OnStep.
/// </summary>
internal static class SnipjackFootstepEvents
{
    internal const float FramesPerSecond = 24f;
    internal const string FunctionName = "OnStep";
    internal const int LeftFoot = 0;
    internal const int RightFoot = 1;
    internal const string ShippedStepClipName = "step_01";

    private const float RoamClipDefaultSpeed = 0.286f;
    private const float WindupReferenceSpeed = 0.05f;
    private const float WindupDefaultSpeed = 0.183f;

    internal enum StepGait
    {
        // SlowWalk_ClosedScissors: the roaming cycle. Feet alternate every 24 frames.
        RoamWalk,

        // WindupWalk_OpenScissors_10s: the wind-up cycle. Feet alternate about every 40 frames.
        WindupWalk,

        // RushSnipping: the rush cycle, with a contact about every 8 frames.
        Rush
    }

    /// <summary>
    /// Contacts must be in ascending frame order per clip, with feet alternating; event placement
    /// reads them as given.
    /// </summary>
    internal sealed class ClipSteps
    {
        internal ClipSteps(string clipName, int lastFrame, StepGait gait, params (int Frame, int Foot)[] contacts)
        {
            ClipName = clipName;
            LastFrame = lastFrame;
            Gait = gait;
            Contacts = contacts;
        }

        internal string ClipName { get; }
        internal int LastFrame { get; }
        internal StepGait Gait { get; }
        internal IReadOnlyList<(int Frame, int Foot)> Contacts { get; }
    }

    internal static readonly IReadOnlyList<ClipSteps> Clips = new[]
    {
        new ClipSteps("SlowWalk_ClosedScissors", 96, StepGait.RoamWalk,
            (0, LeftFoot), (24, RightFoot), (48, LeftFoot), (72, RightFoot)),
        new ClipSteps("WindupWalk_OpenScissors_10s", 239, StepGait.WindupWalk,
            (0, LeftFoot), (40, RightFoot), (80, LeftFoot), (120, RightFoot), (160, LeftFoot), (199, RightFoot)),
        new ClipSteps("RushSnipping", 95, StepGait.Rush,
            (0, LeftFoot), (9, RightFoot), (16, LeftFoot), (24, RightFoot),
            (32, LeftFoot), (40, RightFoot), (48, LeftFoot), (56, RightFoot),
            (64, LeftFoot), (72, RightFoot), (80, LeftFoot), (88, RightFoot))
    };

    internal static ClipSteps Find(string clipName)
    {
        for (int index = 0; index < Clips.Count; index++)
        {
            // Ordinal match: clip names must match exactly, case included. An unknown name returns
            // null.
            if (string.Equals(Clips[index].ClipName, clipName, StringComparison.Ordinal))
            {
                return Clips[index];
            }
        }

        return null;
    }

    internal static float FrameSeconds(int frame)
    {
        return frame / FramesPerSecond;
    }

    /// <summary>
    /// How long, in clip time, a contact frame's event should fire before the clip reaches that
    /// frame: the sound lead scaled by the walk clip's playback speed for the roaming and
    /// wind-up gaits, none for the rush.
    /// </summary>
    internal static float LeadClipSeconds(ClipSteps steps, float walkSpeed, float walkPlaybackScale, float soundLeadSeconds)
    {
        switch (steps.Gait)
        {
            case StepGait.RoamWalk:
                return soundLeadSeconds * SnipjackLocomotion.WalkPlaybackSpeed(walkSpeed, RoamClipDefaultSpeed, walkPlaybackScale);
            case StepGait.WindupWalk:
                // The wind-up uses fixed reference speeds, not the configured walk speed: 0.05 /
                // 0.183 = 0.27, clamped up to 0.5 at scale 1.
                return soundLeadSeconds * SnipjackLocomotion.WalkPlaybackSpeed(WindupReferenceSpeed, WindupDefaultSpeed, walkPlaybackScale);
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Seconds into the clip at which the event for a contact frame fires, moved earlier by the
    /// lead. An event that would fall before the start wraps to the end of a looping clip and
    /// is placed at the start of a one-shot.
    /// </summary>
    internal static float EventTimeSeconds(int frame, int lastFrame, float leadClipSeconds, bool loops)
    {
        float eventTime = FrameSeconds(frame) - leadClipSeconds;
        if (eventTime >= 0f)
        {
            return eventTime;
        }

        if (!loops)
        {
            return 0f;
        }

        // Example: frame 0 with a 0.05 s lead on the 96-frame loop gives 4.0 - 0.05 = 3.95 s.
        return Math.Max(0f, FrameSeconds(lastFrame) + eventTime);
    }

    /// <summary>
    /// Whether a foot's contact sounds: during the rush run cue only the left foot plays,
    /// otherwise both do.
    /// </summary>
    internal static bool ShouldPlayContact(bool rushRunCue, int foot)
    {
        return !rushRunCue || foot == LeftFoot;
    }

    /// <summary>
    /// Whether the current cue is the timer-driven rush run cue: rushing, with no loose rush
    /// steps loaded and no step clip as the run cue.
    /// </summary>
    internal static bool IsRushRunCue(bool rushing, int looseRushStepCount, bool runCueIsStepClip) =>
        rushing && looseRushStepCount <= 0 && !runCueIsStepClip;

    /// <summary>
    /// Time in seconds of the first sample whose magnitude reaches the threshold, or -1 when
    /// there is none or the input is invalid.
    /// </summary>
    internal static float FirstOnsetSeconds(float[] interleavedSamples, int sampleCount, int channels, int frequency, float threshold)
    {
        if (interleavedSamples == null || channels <= 0 || frequency <= 0 || sampleCount <= 0)
        {
            return -1f;
        }

        int limit = Math.Min(sampleCount, interleavedSamples.Length);
        for (int sample = 0; sample < limit; sample++)
        {
            if (Math.Abs(interleavedSamples[sample]) >= threshold)
            {
                // Integer division turns the interleaved index into a frame index: stereo sample 9
                // is frame 4, so at 48 kHz this is 4/48000 s.
                return (float)(sample / channels) / frequency;
            }
        }

        return -1f;
    }

    /// <summary>
    /// The sound lead for one clip, in seconds: zero when its onset lies within 10 ms of the
    /// start, 0.0955 s for a later onset. Without an onset, a shipped step_01 no longer than
    /// 0.3945 s gets zero and any other clip 0.0955 s.
    /// </summary>
    internal static float EffectiveSoundLeadSeconds(float onsetSeconds, string clipName, float clipLengthSeconds)
    {
        const float floor = 0.01f;
        const float soundLeadSeconds = 0.0955f;
        if (onsetSeconds >= 0f)
        {
            return onsetSeconds <= floor
                ? 0f
                : soundLeadSeconds;
        }

        const float candidateWindowSeconds = 0.3945f;
        // Only the shipped clip, known to start immediately, falls back to zero lead when no onset
        // is detected.
        return string.Equals(clipName, SnipjackFootstepEvents.ShippedStepClipName, StringComparison.Ordinal)
               && clipLengthSeconds <= candidateWindowSeconds
            ? 0f
            : soundLeadSeconds;
    }

    /// <summary>
    /// Loose replacement clip names for a slot, in priority order: the unnumbered file first,
    /// then _1, _2, ... up to the first missing number.
    /// </summary>
    internal static List<string> LooseVariantFileNames(string stem, Func<string, bool> exists)
    {
        List<string> names = new List<string>();
        string unnumbered = stem + ".wav";
        if (exists(unnumbered))
        {
            names.Add(unnumbered);
        }

        int suffix = 1;
        // Numbering stops at the first gap: with _1 and _3 present, _3 is never found.
        while (true)
        {
            string candidate = stem + "_" + suffix + ".wav";
            if (!exists(candidate))
            {
                break;
            }

            names.Add(candidate);
            suffix++;
        }

        return names;
    }
}
