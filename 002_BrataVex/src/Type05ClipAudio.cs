using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>A sound stamped on a clip: the cue at Time seconds into the clip.</summary>
internal readonly record struct Type05ClipSoundEvent(float Time, int Cue, float Volume, float Pitch, Type05FootSide Side);

/// <summary>
/// An event the cursor passed: Progress is its time from the cursor's start, counting every
/// finished loop of the clip (Cycle of them).
/// </summary>
internal struct Type05ClipCrossing
{
    public int Event;
    public double Progress;
    public int Cycle;
}

/// <summary>Which clip run a cursor follows: a new clip, phase or start time is a new run.</summary>
internal readonly struct Type05ClipKey : IEquatable<Type05ClipKey>
{
    public readonly Type05Clip Clip;
    public readonly Type05Phase Phase;
    public readonly double Start;

    public Type05ClipKey(Type05Clip clip, Type05Phase phase, double start)
    {
        Clip = clip;
        Phase = phase;
        Start = start;
    }

    public static Type05ClipKey Of(in Type05State state) => new((Type05Clip)state.Clip, state.Phase, state.ClipStartTime);

    public bool Equals(Type05ClipKey other) => Clip == other.Clip && Phase == other.Phase && Start.Equals(other.Start);
    public override bool Equals(object obj) => obj is Type05ClipKey other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Clip, Phase, Start);
    public static bool operator ==(Type05ClipKey a, Type05ClipKey b) => a.Equals(b);
    public static bool operator !=(Type05ClipKey a, Type05ClipKey b) => !a.Equals(b);
}

internal static class Type05ClipAudio
{
    /// <summary>Idle and walking clips repeat (Type05ClipPlan.Pose); every other phase plays its clip once.</summary>
    public static bool Loops(Type05Phase phase) => phase is Type05Phase.Idle or Type05Phase.Walking;
}

/// <summary>
/// Walks one clip run's sound events in time order and reports each event the run passes, once
/// per loop of the clip.
/// </summary>
internal sealed class Type05ClipAudioCursor
{
    private Type05ClipSoundEvent[] _events;
    private float _duration;
    private bool _loops;
    private int _next;
    private int _cycle;

    public bool Active { get; private set; }
    public Type05ClipKey Key { get; private set; }
    public double Progress { get; private set; }

    public Type05ClipSoundEvent Event(int index) => _events[index];

    /// <summary>Starts at startProgress seconds into the run; events before it are not reported.</summary>
    public void Begin(Type05ClipKey key, Type05ClipSoundEvent[] events, float duration, bool loops, double startProgress)
    {
        Key = key;
        _events = events ?? Array.Empty<Type05ClipSoundEvent>();
        _duration = duration;
        // A clip with no length cannot repeat.
        _loops = loops && duration > 0f;
        _cycle = _loops ? (int)Math.Floor(startProgress / duration) : 0;
        double inCycle = startProgress - _cycle * (double)duration;
        _next = 0;
        while (_next < _events.Length && _events[_next].Time < inCycle) _next++;
        Progress = startProgress;
        Active = true;
    }

    /// <summary>Moves the run on to <paramref name="to"/> seconds and adds each event passed on the way.</summary>
    public void Advance(double to, List<Type05ClipCrossing> crossings)
    {
        if (!Active) return;
        while (true)
        {
            double cycleStart = _cycle * (double)_duration;
            if (_next < _events.Length && cycleStart + _events[_next].Time <= to)
            {
                crossings.Add(new Type05ClipCrossing { Event = _next, Progress = cycleStart + _events[_next].Time, Cycle = _cycle });
                _next++;
            }
            else if (_loops && cycleStart + _duration <= to)
            {
                _cycle++;
                _next = 0;
            }
            else
            {
                break;
            }
        }
        if (to > Progress) Progress = to;
    }

    public void Clear()
    {
        Active = false;
        _events = null;
        _next = 0;
        _cycle = 0;
        Progress = 0d;
    }
}
