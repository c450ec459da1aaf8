using System;
using System.Collections.Generic;

namespace BrataVex;

// Type-05 wake: which dormant body the mind takes when a spawn is answered, and when it wakes.
//
//   dormant(x) = 0 <= x < count, not the mind body, not removed.
//   A spawn answered before the landing delay has run out holds its body until Tick wakes it.
//   With no dormant body left, a roll declines unless the round rises where it spawned; any other
//   source rises in place.
internal sealed class Type05WakeRules
{
    /// <summary>
    /// A roll with no dormant body left is declined unless a caller passes RiseWhereSpawned.
    /// </summary>
    public const Type05NoBodyRoll NoBodyRoll = Type05NoBodyRoll.KeepOutOfRoll;

    private enum MindState : byte { None, Held, Awake }

    private readonly Type05NoBodyRoll _noBodyRoll;
    // The bodies this round was given. Zero outside a round.
    private int _bodyCount;
    private readonly HashSet<int> _removed = [];   // bodies that left the round
    private MindState _mind;
    private int _mindBody = -1;
    private Type05SpawnSource _mindSource;
    private bool _landed;
    private double _landedAt;
    private double _earliestWakeAt = Double.PositiveInfinity;   // recomputed from this round's window
    private bool _closed;

    public Type05WakeRules(Type05NoBodyRoll noBodyRoll = NoBodyRoll) => _noBodyRoll = noBodyRoll;

    public int BodyCount => _bodyCount;

    /// <summary>
    /// Removed bodies and the mind's own body are subtracted; a removed mind body is never counted
    /// twice because ReleaseMind clears _mindBody when it adds it to _removed.
    /// </summary>
    public int DormantCount => _bodyCount - _removed.Count - (_mindBody == -1 ? 0 : 1);

    public int MindBody => _mindBody;

    public bool IsHeld => _mind == MindState.Held;

    public bool IsAwake => _mind == MindState.Awake;

    public bool Landed => _landed;

    public double LandedAt => _landedAt;

    public double EarliestWakeAt => _earliestWakeAt;

    public bool Closed => _closed;

    // Whether a spawn can still be answered: the round is open, no mind is held or awake, and a
    // dormant body is left or the round rises where it spawned.
    public bool CanTakeRoll =>
        !_closed && _mind == MindState.None && (DormantCount > 0 || _noBodyRoll == Type05NoBodyRoll.RiseWhereSpawned);

    /// <summary>
    /// Bodies outside 0..count-1, including any index after EndRound sets the count to zero, are
    /// never dormant.
    /// </summary>
    public bool IsDormant(int body) => body >= 0 && body < _bodyCount && body != _mindBody && !_removed.Contains(body);

    // A new round hands out its bodies. Everything from the last round is dropped first.
    public void BeginRound(int bodyCount)
    {
        EndRound();
        // A negative count is taken as zero, so the round has no dormant body and only non-roll
        // sources can rise.
        _bodyCount = Math.Max(0, bodyCount);
    }

    // The landing fixes the earliest wake time, drawn once from the window. Only the first landing
    // counts.
    public void NoteLanded(double now, Type05WakeWindow window, Random random)
    {
        if (_landed)
        {
            return;
        }

        _landed = true;
        _landedAt = now;
        // The delay is uniform between the bounds, e.g. a 120..300 s window landing at t=10 gives
        // a wake time between 130 and 310.
        _earliestWakeAt = now + window.MinSeconds + random.NextDouble() * (window.MaxSeconds - window.MinSeconds);
    }

    // The delay is chosen at landing, not per attempt: a spawn answered before it has run out is held.
    public Type05SpawnDecision OnSpawn(double now, Type05SpawnSource source, Random random)
    {
        // Only one mind at a time: a second spawn while one is held or awake is declined without
        // touching state.
        if (_closed || _mind != MindState.None)
        {
            return new Type05SpawnDecision(Type05SpawnOutcome.Decline, -1, 0d, source);
        }

        // Before any landing _earliestWakeAt is +infinity, so every answer is a hold until
        // NoteLanded runs.
        bool wakeNow = _landed && now >= _earliestWakeAt;
        return Answer(wakeNow, now, source, random);
    }

    // A held mind whose delay has run out wakes now. Nothing happens before it.
    public Type05SpawnDecision Tick(double now)
    {
        // Tick never picks a body; it only wakes the body already held, at the earliest on the
        // tick at or after the wake time.
        if (_closed || _mind != MindState.Held || !_landed || now < _earliestWakeAt)
        {
            return Type05SpawnDecision.None;
        }

        _mind = MindState.Awake;
        return new Type05SpawnDecision(Type05SpawnOutcome.WakeNow, _mindBody, now, _mindSource);
    }

    // A dormant body leaves the round. When the held body of a roll leaves before it woke, the mind
    // is released with it and the roll is answered again against the bodies that are left.
    public bool RemoveBody(int body, Random random, out Type05SpawnDecision heldRoll)
    {
        heldRoll = Type05SpawnDecision.None;

        // An ordinary dormant body is just marked removed; the mind is untouched.
        if (IsDormant(body))
        {
            _removed.Add(body);
            return true;
        }

        // Only a held roll is re-answered; a held spawn from another source, or an awake mind,
        // keeps its body here and false is returned.
        if (body != _mindBody || _mind != MindState.Held || _mindSource != Type05SpawnSource.Roll)
        {
            return false;
        }

        ReleaseMind(bodyRemains: false);
        // The re-answer always holds, never wakes now, so the new body waits for Tick; with no
        // dormant body left it declines or rises in place.
        heldRoll = Answer(wakeNow: false, now: 0d, Type05SpawnSource.Roll, random);
        return true;
    }

    // Drops a held or awake mind; its body leaves the round unless it remains.
    public bool ReleaseMind(bool bodyRemains)
    {
        if (_mind == MindState.None)
        {
            return false;
        }

        // Rise in place leaves _mindBody at -1, so releasing it never marks a body removed.
        if (_mindBody != -1 && !bodyRemains)
        {
            _removed.Add(_mindBody);
        }

        _mind = MindState.None;
        _mindBody = -1;
        // Roll is the reset value for the source field while no mind is present.
        _mindSource = Type05SpawnSource.Roll;
        return true;
    }

    // The awake mind moves onto another dormant body. A held or absent mind has none to move.
    public bool SetMindBody(int body)
    {
        if (_mind != MindState.Awake || !IsDormant(body))
        {
            return false;
        }

        _mindBody = body;
        return true;
    }

    private Type05SpawnDecision Answer(bool wakeNow, double now, Type05SpawnSource source, Random random)
    {
        int dormant = DormantCount;

        if (dormant <= 0)
        {
            // A roll declines unless the round rises where it spawned; any other source rises in place.
            if (source == Type05SpawnSource.Roll && _noBodyRoll == Type05NoBodyRoll.KeepOutOfRoll)
            {
                return new Type05SpawnDecision(Type05SpawnOutcome.Decline, -1, 0d, source);
            }

            // Rise in place sets the mind awake without a body, so later spawns decline until the
            // mind is released.
            _mind = MindState.Awake;
            return new Type05SpawnDecision(Type05SpawnOutcome.RiseInPlace, -1, 0d, source);
        }

        // random.Next(dormant) yields 0..dormant-1, the rank among dormant bodies, which
        // DormantBody turns into an index.
        int body = DormantBody(random.Next(dormant));
        _mindBody = body;
        _mindSource = source;

        if (wakeNow)
        {
            _mind = MindState.Awake;
            return new Type05SpawnDecision(Type05SpawnOutcome.WakeNow, body, now, source);
        }

        _mind = MindState.Held;
        // A held decision carries the wake time, not now; before landing that time is +infinity.
        return new Type05SpawnDecision(Type05SpawnOutcome.Hold, body, _earliestWakeAt, source);
    }

    // End of a clean round: a held roll is released, its body stays, and nothing wakes later.
    public void CloseRound()
    {
        _closed = true;
        // A held spawn from another source stays held, but Tick refuses to wake it because the
        // round is closed.
        if (_mind == MindState.Held && _mindSource == Type05SpawnSource.Roll)
        {
            ReleaseMind(bodyRemains: true);
        }
    }

    // Resets everything the round held.
    public void EndRound()
    {
        _bodyCount = 0;
        _removed.Clear();
        _mind = MindState.None;
        _mindBody = -1;
        _mindSource = Type05SpawnSource.Roll;
        _landed = false;
        _closed = false;
        _landedAt = 0d;
        _earliestWakeAt = Double.PositiveInfinity;
    }

    /// <summary>
    /// Called before _mindBody is set in Answer, so it skips only removed bodies; a held mind has
    /// already been released by then.
    /// </summary>
    private int DormantBody(int rank)
    {
        for (int body = 0; body < _bodyCount; body++)
        {
            if (_removed.Contains(body))
            {
                continue;
            }

            if (rank-- == 0)
            {
                return body;
            }
        }

        // Unreachable while the rank stays below DormantCount.
        throw new InvalidOperationException("The rank lies beyond the dormant bodies.");
    }
}
