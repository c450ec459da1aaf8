namespace BeldaRa.AI;

/// <summary>
/// One authored sound of a phase: which clip, on which source, at which 30 fps frame of the
/// phase. Corpse-driven cues belong to a jaw closure and are played by the devour's snap edges.
/// </summary>
internal readonly struct ChoirCue
{
    internal readonly ChoirPhase Phase;
    internal readonly ChoirCueClip Clip;
    internal readonly ChoirCueSource Source;
    internal readonly int Frame;
    internal readonly float Volume;
    internal readonly bool CorpseDriven;

    internal ChoirCue(ChoirPhase phase, ChoirCueClip clip, ChoirCueSource source, int frame,
        float volume = 1f, bool corpseDriven = false)
    {
        Phase = phase;
        Clip = clip;
        Source = source;
        Frame = frame;
        Volume = volume;
        CorpseDriven = corpseDriven;
    }
}

/// <summary>
/// The cue table, each phase's cues together and in frame order, so a scan can stop at the first
/// cue not yet due.
/// </summary>
internal static class ChoirAudioCues
{
    internal static readonly ChoirCue[] Table =
    {
        new ChoirCue(ChoirPhase.Stalk, ChoirCueClip.SpotPlayer, ChoirCueSource.Voice, 1),
        new ChoirCue(ChoirPhase.Strike, ChoirCueClip.StrikeWindup, ChoirCueSource.Voice, 1),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.StrikeSlamHit, ChoirCueSource.Sfx, 1),
        // Closure n falls on frame 9n.
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Snap1, ChoirCueSource.Sfx, 9, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Chute1, ChoirCueSource.Sfx, 9, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Snap2, ChoirCueSource.Sfx, 18, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Chute2, ChoirCueSource.Sfx, 18, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Snap3, ChoirCueSource.Sfx, 27, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Chute3, ChoirCueSource.Sfx, 27, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Snap4, ChoirCueSource.Sfx, 36, 1f, true),
        new ChoirCue(ChoirPhase.Devour, ChoirCueClip.Chute4, ChoirCueSource.Sfx, 36, 1f, true),
        new ChoirCue(ChoirPhase.Recover, ChoirCueClip.Gulp, ChoirCueSource.Voice, 1),
        new ChoirCue(ChoirPhase.Stumble, ChoirCueClip.StrikeSlamMiss, ChoirCueSource.Sfx, 1),
        new ChoirCue(ChoirPhase.Stumble, ChoirCueClip.StumbleFall, ChoirCueSource.Sfx, 12),
        new ChoirCue(ChoirPhase.Stumble, ChoirCueClip.StumbleRise, ChoirCueSource.Voice, 30),
        // The wall is met at frame 18 and the body settles back by frame 24.
        new ChoirCue(ChoirPhase.RunWall, ChoirCueClip.StrikeSlamMiss, ChoirCueSource.Sfx, 18),
        new ChoirCue(ChoirPhase.RunWall, ChoirCueClip.StumbleFall, ChoirCueSource.Sfx, 24),
        new ChoirCue(ChoirPhase.RunRecover, ChoirCueClip.StumbleRise, ChoirCueSource.Voice, 1),
        new ChoirCue(ChoirPhase.Sneeze, ChoirCueClip.SneezeInhale, ChoirCueSource.Voice, 1),
        // Frame 37 is 1.2 s in, the jerk that spawns the masked.
        new ChoirCue(ChoirPhase.Sneeze, ChoirCueClip.Sneeze, ChoirCueSource.Voice, 37),
    };

    /// <summary>The index of the phase's first cue; Table.Length for a phase without cues.</summary>
    internal static int First(ChoirPhase phase)
    {
        for (int index = 0; index < Table.Length; index++)
            if (Table[index].Phase == phase) return index;
        return Table.Length;
    }

    internal static double CueAt(ChoirCue cue, double startedAt) => startedAt + ChoirTiming.FrameSeconds(cue.Frame);

    internal static bool Due(ChoirCue cue, double startedAt, double now) => now >= CueAt(cue, startedAt);

    /// <summary>The next corpse-driven cue of that closure from fromIndex on; Table.Length when none is left.</summary>
    internal static int NextClosureCue(int snap, int fromIndex)
    {
        for (int index = System.Math.Max(0, fromIndex); index < Table.Length; index++)
            if (Table[index].CorpseDriven && ChoirTiming.FrameSeconds(Table[index].Frame) == ChoirTiming.ClosureSeconds(snap))
                return index;
        return Table.Length;
    }
}
