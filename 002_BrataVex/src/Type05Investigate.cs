/*
 * Rate-limits repeated lines by integer key and queues incoming noises in a fixed ring. It also
 * runs the investigation of a clue. Type05HearingState owns the noise throttle, the voice gate,
 * two line gates and the queue, and Clear resets all of them together. Line keys combine an enum
 * value with a slot column, and any out-of-range slot shares one extra column. Type05Investigate
 * moves a caller-held state from a start pause through walking to searching. Louder noises and
 * fresh glimpses replace the clue on the way.
 */
using System;

namespace BrataVex;

internal sealed class Type05LineGate
{
    /// <summary>
    /// Holds the time each key last passed; NegativeInfinity means never, so a key's first Allow
    /// always passes.
    /// </summary>
    private readonly double[] _allowedAt;
    private readonly double _seconds;

    public Type05LineGate(int keys, double seconds)
    {
        _allowedAt = new double[keys];
        _seconds = seconds;
        Clear();
    }

    /// <summary>
    /// A key passes at most once per _seconds, and only passing calls record a time, so refusals do
    /// not extend the wait. The key must lie in [0, keys), or the array access throws.
    /// </summary>
    public bool Allow(int key, double now)
    {
        if (now < _allowedAt[key] + _seconds)
        {
            return false;
        }

        _allowedAt[key] = now;
        return true;
    }

    public void Clear()
    {
        Array.Fill(_allowedAt, double.NegativeInfinity);
    }
}

internal sealed class Type05HearingState
{
    public const int QueueCapacity = 32;
    private const double NoiseLineSeconds = 1d;
    private const double VoiceLineSeconds = 5d;
    private readonly Type05Noise[] _queue = new Type05Noise[QueueCapacity];
    public Type05PendingNoise Pending;
    private int _head;
    private int _count;
    private static readonly int SourceCount = Enum.GetValues(typeof(Type05NoiseSource)).Length;
    private static readonly int VerdictCount = Enum.GetValues(typeof(Type05VoiceVerdict)).Length;

    public Type05HearingState(int slots)
    {
        Slots = slots;
        Throttle = new(slots);
        Voice = new(slots);
        // Each source gets Slots + 1 keys, the last one shared by slots outside the valid range.
        NoiseLines = new(SourceCount * (slots + 1), NoiseLineSeconds);
        VoiceLines = new(VerdictCount * (slots + 1), VoiceLineSeconds);
    }

    public int Slots { get; }
    public Type05NoiseThrottle Throttle { get; }
    public Type05VoiceGate Voice { get; }
    public Type05LineGate NoiseLines { get; }
    public Type05LineGate VoiceLines { get; }

    /// <summary>
    /// With 4 slots, source value 2 and slot 3 give 2 * 5 + 3 = 13, while slot -1 or 7 gives 2 * 5
    /// + 4 = 14.
    /// </summary>
    public int NoiseLineKey(Type05NoiseSource source, int slot) => (int)source * (Slots + 1) + LineSlot(slot);
    public int VoiceLineKey(Type05VoiceVerdict verdict, int slot) => (int)verdict * (Slots + 1) + LineSlot(slot);

    public bool Enqueue(in Type05Noise noise)
    {
        // A full queue drops the new noise and keeps the older ones.
        if (_count == QueueCapacity)
        {
            return false;
        }

        // _head is the oldest entry and writes wrap: with head 30 and count 5, the write lands at
        // index 3.
        _queue[(_head + _count) % QueueCapacity] = noise;
        _count++;
        return true;
    }

    public bool TryDequeue(out Type05Noise noise)
    {
        if (_count == 0)
        {
            noise = default;
            return false;
        }

        noise = _queue[_head];
        _head = (_head + 1) % QueueCapacity;
        _count--;
        return true;
    }

    /// <summary>
    /// Only the per-slot throttle and voice state are cleared; line gates, the pending noise and
    /// the queue are left as they are.
    /// </summary>
    public void Forget(int slot)
    {
        Throttle.Forget(slot);
        Voice.Forget(slot);
    }

    public void Clear()
    {
        Throttle.Clear();
        Voice.Clear();
        Pending = default;
        NoiseLines.Clear();
        VoiceLines.Clear();
        _head = 0;
        _count = 0;
    }

    /// <summary>
    /// The unsigned compare sends negative slots and slots of Slots or more to the shared column.
    /// </summary>
    private int LineSlot(int slot) => (uint)slot < (uint)Slots ? slot : Slots;
}

internal static class Type05Investigate
{
    /// <summary>
    /// While active, a quieter noise is ignored and an equal or louder one replaces the clue. An
    /// inactive state starts whatever the stored loudness.
    /// </summary>
    public static Type05ClueOffer OfferNoise(ref Type05InvestigateState state, Type05Point clue, float loudness, double now)
    {
        if (state.Active && loudness < state.Loudness)
        {
            return Type05ClueOffer.Ignored;
        }

        state.Loudness = loudness;
        state.Clue = clue;
        if (state.Active)
        {
            return Type05ClueOffer.Replaced;
        }

        Begin(ref state, now);
        return Type05ClueOffer.Started;
    }

    public static Type05ClueOffer OfferGlimpse(ref Type05InvestigateState state, Type05Point clue, double now)
    {
        bool wasActive = state.Active;
        // fresh glimpse replaces the clue but does not overwrite an already set hearing 'loudness' field
        state.Clue = clue;
        if (!wasActive)
        {
            Begin(ref state, now);
        }

        // Max keeps any longer pause already set; the glimpse pause of 1.2 outlasts the 1-second
        // pause Begin sets.
        state.StopUntil = Math.Max(state.StopUntil, now + 1.2d);
        state.HasTurnTarget = true;
        state.TurnTarget = clue;
        return wasActive ? Type05ClueOffer.Replaced : Type05ClueOffer.Started;
    }

    public static Type05InvestigateAction Step(
        ref Type05InvestigateState state,
        Type05Point robotFeet,
        float forwardX,
        float forwardZ,
        double now,
        bool routeEnded,
        out bool turnBody)
    {
        turnBody = false;
        if (now < state.StopUntil)
        {
            // During the pause, the body turns only toward a target more than Metres(30) away on
            // the plane and more than 15 off the forward direction.
            turnBody = state.HasTurnTarget && Type05Point.PlanarDistance(robotFeet, state.TurnTarget) > Type05BodyTuning.Metres(30f)
                && Type05Point.PlanarAngle(forwardX, forwardZ, state.TurnTarget.X - robotFeet.X, state.TurnTarget.Z - robotFeet.Z) > 15f;
            return Type05InvestigateAction.Hold;
        }

        // The turn target lapses once the pause is over, so a later hold needs a new glimpse to
        // turn.
        state.HasTurnTarget = false;
        // A finished route or reaching within distance 1 of the clue ends the investigation and
        // hands over to searching.
        if (routeEnded || Type05Point.Distance(robotFeet, state.Clue) <= 1f)
        {
            state.Active = false;
            return Type05InvestigateAction.Search;
        }
        return Type05InvestigateAction.Walk;
    }

    public static void End(ref Type05InvestigateState state)
    {
        state.Active = false;
        state.HasTurnTarget = false;
    }

    private static void Begin(ref Type05InvestigateState state, double now)
    {
        state.Active = true;
        state.StopUntil = now + 1d;
    }
}
