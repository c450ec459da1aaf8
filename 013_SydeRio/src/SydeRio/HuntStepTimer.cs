using System;

namespace SydeRio;

// A phase accumulator over the current clip, counting the footfalls it passes.
internal sealed class HuntStepTimer
{
    internal HuntClip Clip { get; private set; }
    internal float Phase { get; private set; }

    // The steps crossed between the last poll and this one, scaled by the playback speed so the
    // sound keeps the motion's tempo. A switch to another clip starts it at its first frame.
    internal int Advance(HuntClip clip, float deltaTime, float playbackSpeed)
    {
        // A clip change resets the phase even mid-stride, so no footfall carries over.
        if (clip != Clip)
        {
            Clip = clip;
            Phase = 0f;
        }
        var length = HuntGait.ClipLength(clip);
        // Zero, negative or NaN time or speed return no steps and leave the phase as it was.
        if (length <= 0f || !(deltaTime > 0f) || !(playbackSpeed > 0f)) return 0;

        var before = Phase;
        var phase = before + deltaTime * playbackSpeed;
        Phase = phase % length;

        var steps = HuntGait.StepTimes(clip);
        var count = 0;
        // Counts wraps of each step time through the unwrapped phase, so a long frame or fast
        // playback can report several steps.
        foreach (var t in steps) count += StepsUpTo(phase, t, length) - StepsUpTo(before, t, length);
        return count;
    }

    internal void Reset()
    {
        Clip = HuntClip.None;
        Phase = 0f;
    }

    private static int StepsUpTo(float phase, float t, float length) => Math.Max(0, (int)MathF.Floor((phase - t) / length) + 1);
}
