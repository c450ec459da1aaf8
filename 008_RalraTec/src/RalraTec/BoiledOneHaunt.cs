using System;

namespace RalraTec;

/// The monster's haunt state machine as a pure value type: the server decides, MonsterState mirrors
/// the decision for every client. Phases: Dormant (level start), Haunting (holding one victim),
/// Resting (the countdown ran out; rest, then pick again) and Killing (the kill at the victim).
internal struct BoiledOneHauntState : IEquatable<BoiledOneHauntState>
{
    public BoiledOnePhase Phase;
    /// Index in the level's player array; -1 when holding no one.
    public int TargetSlot;
    /// The target is in the ship.
    public bool TargetInShip;
    /// The boss has been placed near its target outside the ship.
    public bool Placed;
    /// Advances on every placement.
    public ushort Placement;
    /// The haunt countdown's length; 0 when the countdown is off.
    public float CountdownSeconds;
    public double CountdownEndTime;
    /// Nonzero while the countdown is frozen (target in the ship, or a kill under way).
    public double FrozenTime;
    public double RestEndTime;

    /// <summary>
    /// Present only while the kill runs, or while haunting a target outside the ship once it has
    /// been placed.
    /// </summary>
    public readonly bool IsPresent => Phase == BoiledOnePhase.Killing ||
        (Phase == BoiledOnePhase.Haunting && !TargetInShip && Placed);

    /// Seconds left on the countdown at `now`, frozen while the countdown is frozen.
    public readonly float CountdownSecondsLeft(double now)
    {
        if ((Phase != BoiledOnePhase.Haunting && Phase != BoiledOnePhase.Killing) ||
            CountdownSeconds <= 0f)
        {
            return 0f;
        }

        // While frozen the time left is measured at the freeze moment, e.g. end 100, frozen at 70
        // gives 30 s whatever now is.
        double reference = FrozenTime > 0d ? FrozenTime : now;
        // Clamped to 0..CountdownSeconds so a late tick never reports negative time or more than
        // the full length.
        return (float)Math.Min(Math.Max(CountdownEndTime - reference, 0d), CountdownSeconds);
    }

    public readonly bool Equals(BoiledOneHauntState other)
    {
        return Phase == other.Phase
            && TargetSlot == other.TargetSlot
            && TargetInShip == other.TargetInShip
            && Placed == other.Placed
            && Placement == other.Placement
            && CountdownSeconds == other.CountdownSeconds
            && CountdownEndTime == other.CountdownEndTime
            && FrozenTime == other.FrozenTime
            && RestEndTime == other.RestEndTime;
    }

    public override readonly bool Equals(object obj)
    {
        return obj is BoiledOneHauntState other && Equals(other);
    }

    public override readonly int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Phase);
        hash.Add(TargetSlot);
        hash.Add(TargetInShip);
        hash.Add(Placed);
        hash.Add(Placement);
        hash.Add(CountdownSeconds);
        hash.Add(CountdownEndTime);
        hash.Add(FrozenTime);
        hash.Add(RestEndTime);
        return hash.ToHashCode();
    }
}

/// The haunt decisions, free of Unity.
internal sealed class BoiledOneHauntLogic
{
    private BoiledOneHauntState _state;
    private readonly double _startTime;
    private double _nextTeleportTime;
    private double _killStartTime;
    private double[] _repickTimes;

    public BoiledOneHauntLogic(double now)
    {
        _state.TargetSlot = -1;
        // The first pick waits 2 s after creation.
        _startTime = now + 2d;
    }

    public BoiledOneHauntState State => _state;

    /// One authoritative tick; returns whether the mirrored state changed.
    public bool Tick(double now, BoiledOneHauntPlayer[] players, int playerCount,
        in BoiledOneHauntSettings settings, Random random)
    {
        BoiledOneHauntState previous = _state;
        switch (_state.Phase)
        {
            case BoiledOnePhase.Dormant:
                if (now >= _startTime)
                {
                    Pick(now, players, playerCount, settings, random);
                }

                break;

            case BoiledOnePhase.Resting:
                if (now >= _state.RestEndTime)
                {
                    Pick(now, players, playerCount, settings, random);
                }

                break;

            case BoiledOnePhase.Killing:
                // A kill that never reports its end leaves Killing after 8 s, as if EndKill had
                // been called.
                if (now >= _killStartTime + 8d)
                {
                    LeaveKilling(now, players, playerCount, settings, random);
                }
                else if (_state.TargetSlot >= 0 && _state.TargetSlot < playerCount)
                {
                    // The target's ship state is mirrored until the kill ends.
                    _state.TargetInShip = players[_state.TargetSlot].InShip;
                }

                break;

            default:
                TickHaunting(now, players, playerCount, settings, random);
                break;
        }

        // The state is compared as a value, so only a real change is reported for mirroring.
        return !previous.Equals(_state);
    }

    /// Whether the boss wants its next placement: a target outside the ship.
    public bool WantsPlacement(double now)
    {
        return _state.Phase == BoiledOnePhase.Haunting && !_state.TargetInShip &&
            (!_state.Placed || now >= _nextTeleportTime);
    }

    /// Records a successful placement and arms the next move.
    public void NotePlaced(double now, in BoiledOneHauntSettings settings, Random random)
    {
        if (_state.Phase != BoiledOnePhase.Haunting || _state.TargetInShip)
        {
            return;
        }

        float min = settings.TeleportIntervalMinSeconds;
        // Max keeps the interval valid when the max is set below the min, e.g. min 10 and max 5
        // gives exactly 10 s.
        float max = Math.Max(min, settings.TeleportIntervalMaxSeconds);
        _state.Placed = true;
        // Wraps from 65535 to 0; only a change matters to those who compare it.
        _state.Placement = unchecked((ushort)(_state.Placement + 1));
        _nextTeleportTime = now + min + random.NextDouble() * (max - min);
    }

    /// A kill only starts with kills enabled while the boss is present at a living target outside
    /// the ship. Returns whether the kill began.
    public bool TryBeginKill(double now, BoiledOneHauntPlayer[] players, int playerCount,
        in BoiledOneHauntSettings settings)
    {
        if (!settings.KillEnabled || _state.Phase != BoiledOnePhase.Haunting ||
            !_state.IsPresent || _state.TargetSlot < 0 || _state.TargetSlot >= playerCount)
        {
            return false;
        }

        BoiledOneHauntPlayer target = players[_state.TargetSlot];
        if (!target.Alive || target.InShip)
        {
            return false;
        }

        _state.Phase = BoiledOnePhase.Killing;
        // Freezes the countdown for the kill; FrozenTime is nonzero because the server time here
        // is past 2 s.
        _state.FrozenTime = now;
        _killStartTime = now;
        return true;
    }

    /// Kill ended: re-pick immediately.
    public bool EndKill(double now, BoiledOneHauntPlayer[] players, int playerCount,
        in BoiledOneHauntSettings settings, Random random)
    {
        if (_state.Phase != BoiledOnePhase.Killing)
        {
            return false;
        }

        LeaveKilling(now, players, playerCount, settings, random);
        return true;
    }

    private void TickHaunting(double now, BoiledOneHauntPlayer[] players, int playerCount,
        in BoiledOneHauntSettings settings, Random random)
    {
        int slot = _state.TargetSlot;
        if (slot < 0 || slot >= playerCount || !players[slot].Alive)
        {
            Pick(now, players, playerCount, settings, random);
            return;
        }

        bool inShip = players[slot].InShip;
        if (inShip && !_state.TargetInShip)
        {
            _state.TargetInShip = true;
            // The countdown stops here; stepping out later pushes its end back by the time spent
            // inside.
            _state.FrozenTime = now;
            // Inside the ship: unplaced until they step out again.
            _state.Placed = false;
        }
        else if (!inShip && _state.TargetInShip)
        {
            _state.TargetInShip = false;
            if (_state.CountdownSeconds > 0f)
            {
                // E.g. in the ship from 40 to 55 s moves a countdown end of 90 to 105.
                _state.CountdownEndTime += now - _state.FrozenTime;
            }

            _state.FrozenTime = 0d;
        }

        if (_state.CountdownSeconds > 0f && !_state.TargetInShip && now >= _state.CountdownEndTime)
        {
            // The countdown ran out outside the ship: rest, then re-pick.
            _state = new BoiledOneHauntState
            {
                Phase = BoiledOnePhase.Resting,
                TargetSlot = -1,
                Placement = _state.Placement,
                RestEndTime = now + settings.RestSeconds,
            };
        }
    }

    private bool IsEligible(double now, int slot, BoiledOneHauntPlayer[] players)
    {
        BoiledOneHauntPlayer player = players[slot];
        bool recentlyKilled = _repickTimes != null && slot < _repickTimes.Length &&
            now < _repickTimes[slot];
        return player.Alive && !player.InShip && !player.HauntedByOther && !recentlyKilled;
    }

    private void LeaveKilling(double now, BoiledOneHauntPlayer[] players, int playerCount,
        in BoiledOneHauntSettings settings, Random random)
    {
        // The victim is excluded for 2 s after a kill ends.
        _repickTimes ??= new double[players.Length];
        if (_state.TargetSlot >= 0 && _state.TargetSlot < _repickTimes.Length)
        {
            _repickTimes[_state.TargetSlot] = now + 2d;
        }

        Pick(now, players, playerCount, settings, random);
    }

    /// A uniform pick among eligible players (players marked `HauntedByOther` are excluded); none
    /// eligible → dormant until another target clears.
    private void Pick(double now, BoiledOneHauntPlayer[] players, int playerCount,
        in BoiledOneHauntSettings settings, Random random)
    {
        int eligible = 0;
        for (int slot = 0; slot < playerCount; slot++)
        {
            if (IsEligible(now, slot, players))
            {
                eligible++;
            }
        }

        // With no one eligible this leaves the phase at Dormant with an already past start time,
        // so every tick tries to pick again.
        var state = new BoiledOneHauntState { TargetSlot = -1, Placement = _state.Placement };
        if (eligible > 0)
        {
            // The second pass counts down among eligible slots, so each eligible player has the
            // same chance.
            int pick = random.Next(eligible);
            for (int slot = 0; slot < playerCount; slot++)
            {
                if (!IsEligible(now, slot, players))
                {
                    continue;
                }

                if (pick-- == 0)
                {
                    state.TargetSlot = slot;
                    break;
                }
            }

            state.Phase = BoiledOnePhase.Haunting;
            // With the countdown off CountdownSeconds stays 0, so the haunt never times out into
            // Resting.
            if (settings.CountdownEnabled)
            {
                state.CountdownSeconds = settings.CountdownSeconds;
                state.CountdownEndTime = now + settings.CountdownSeconds;
            }
        }

        _state = state;
    }
}
