using System;

namespace BrataVex;

/// <summary>
/// Thresholds sealing has recently failed at, with the stance the host
/// believed standing there.
///
/// Each refusal lasts four seconds; the ledger holds 32 entries, recycling
/// the oldest, and is emptied every twenty seconds. A place blocks only when
/// the group, the observation cell and the robot's cell all match.
/// </summary>
internal sealed class Type05SealRefusals
{
    private const int Capacity = 32;
    private readonly Entry[] _entries = new Entry[Capacity];
    private int _count, _next;
    private bool _started;
    private double _epochStart;

    public bool Blocked(int group, Type05Point observation, Type05Point robot, double now)
    {
        // Rolling first can empty the ledger before the lookup, so a 20-second epoch boundary
        // drops live refusals.
        Roll(now);
        var key = Key(group, observation, robot);
        for (int i = 0; i < _count; i++)
        {
            ref var e = ref _entries[i];
            // The robot's height is not part of the key; observation uses all three cells.
            if (e.Group == key.Group && e.ObsX == key.ObsX && e.ObsY == key.ObsY &&
                e.ObsZ == key.ObsZ && e.RobotX == key.RobotX && e.RobotZ == key.RobotZ &&
                now < e.Until)
                return true;
        }
        return false;
    }

    public void Refuse(int group, Type05Point observation, Type05Point robot, double now)
    {
        Roll(now);
        var entry = Key(group, observation, robot);
        entry.Until = now + 4d;
        // Once full, the write position wraps and overwrites the oldest entry.
        _entries[_next] = entry;
        _next = (_next + 1) % Capacity;
        if (_count < Capacity) _count++;
    }

    public void Clear()
    {
        _count = 0;
        _next = 0;
        _started = false;
    }

    private void Roll(double now)
    {
        // The first call after Clear only starts the 20-second epoch.
        if (!_started) { _started = true; _epochStart = now; return; }
        if (now - _epochStart >= 20d)
        {
            _count = 0;
            _next = 0;
            _epochStart = now;
        }
    }

    private static Entry Key(int group, Type05Point observation, Type05Point robot) =>
        new() { Group = group, ObsX = Cell(observation.X), ObsY = Cell(observation.Y),
            ObsZ = Cell(observation.Z), RobotX = Cell(robot.X), RobotZ = Cell(robot.Z) };

    /// <summary>
    /// Cells are 0.8128 m; Floor keeps negative coordinates in their own cell, -0.1 mapping to -1.
    /// </summary>
    private static int Cell(float value) => (int)MathF.Floor(value / 0.8128f);

    private struct Entry
    {
        public int Group, ObsX, ObsY, ObsZ, RobotX, RobotZ;
        public double Until;
    }
}

/// <summary>
/// Watches the leaf this machine applied. Under seal, absence counts only
/// after 2.5 continuous seconds; otherwise any absence counts at once.
/// </summary>
internal struct Type05LeafWatch
{
    private bool _absent;
    private double _since;

    /// <summary>True from 2.5 seconds of continuous leaf absence under seal.</summary>
    public bool Gone(Type05DoorMode mode, bool present, double now)
    {
        // Outside seal there is no grace: any absence is reported at once and the timer is not
        // touched.
        if (mode != Type05DoorMode.Seal) return !present;
        if (present) { _absent = false; return false; }
        // The absence start is taken only on the first absent tick, so only an unbroken spell
        // accumulates.
        if (!_absent) { _absent = true; _since = now; }
        return now - _since >= 2.5d;
    }

    public void Clear() => this = default;
}

/// <summary>
/// A planner's own retry spacing per door. After the first and second failure
/// on one door the next try waits one second; the third failure reports that
/// the cooldown is armed.
/// </summary>
internal struct Type05SealRetry
{
    public ulong Door { get; private set; }
    public int Attempts { get; private set; }
    public double Next { get; private set; }

    public void Begin(ulong door)
    {
        // Begin on the same door keeps its attempt count; a new door starts fresh.
        if (door != Door) this = default;
    }

    /// <summary>Returns true exactly when this failure arms the three-attempt cooldown.</summary>
    public bool Fail(ulong door, double now)
    {
        // After a third failure the count restarts, so the fourth failure counts as the first
        // again.
        if (door != Door || Attempts >= 3)
        {
            Door = door;
            Attempts = 0;
        }
        Attempts++;
        bool cooled = Attempts >= 3;
        // Example: failures at t=0 and t=1 each wait 1 s; the third waits 4 s and sets the
        // cooldown.
        Next = now + (cooled ? 4d : 1d);
        return cooled;
    }

    /// <summary>
    /// The 4-second wait after the third failure is not reported here; Attempts of 3 is excluded.
    /// </summary>
    public readonly bool Waiting(ulong door, double now) =>
        door == Door && Attempts > 0 && Attempts < 3 && now < Next;

    public void Clear() => this = default;
}

/// <summary>
/// A just-broken door's cooldown, so the same operation cannot begin on the
/// door again inside 30 seconds of the break being noted.
/// </summary>
internal sealed class Type05DoorGrace
{
    private const int Capacity = 16;
    private readonly ulong[] _door = new ulong[Capacity];
    private readonly double[] _breakAt = new double[Capacity];
    private int _count;

    public void RecordBreak(ulong door, double now)
    {
        int slot = IndexOf(door);
        if (slot < 0)
        {
            // When full, the entry with the earliest break is replaced.
            if (_count < Capacity) slot = _count++;
            else
            {
                slot = 0;
                for (int i = 1; i < Capacity; i++)
                    if (_breakAt[i] < _breakAt[slot]) slot = i;
            }
        }
        _door[slot] = door;
        _breakAt[slot] = now;
    }

    /// <summary>True while this actor's door is inside its 30-second cooldown.</summary>
    public bool Refuses(ulong door, double now)
    {
        int slot = IndexOf(door);
        return slot >= 0 && now < _breakAt[slot] + 30d;
    }

    /// <summary>Seconds left on the door's cooldown, 0 when none.</summary>
    public double SecondsLeft(ulong door, double now)
    {
        int slot = IndexOf(door);
        return slot < 0 ? 0d : Math.Max(0d, _breakAt[slot] + 30d - now);
    }

    /// <summary>
    /// Only the count is reset; old slots are overwritten on reuse.
    /// </summary>
    public void Clear() => _count = 0;

    private int IndexOf(ulong door)
    {
        for (int i = 0; i < _count; i++)
            if (_door[i] == door) return i;
        return -1;
    }
}

/// <summary>
/// A trap armed on a door once its work completes. It is due 45 seconds after
/// completion, or at once when the target is no longer valid; a sighting of
/// the target within the last 8 seconds pushes it out again.
/// </summary>
internal struct Type05Trap
{
    public bool Active;
    public ulong Door;
    public int Slot;
    public ulong Client;
    public double Expires;

    public void Begin(ulong door, int slot, ulong client, double completedAt)
    {
        Active = true;
        Door = door;
        Slot = slot;
        Client = client;
        Expires = completedAt + 45d;
    }

    public void Clear() => this = default;

    public bool Due(double now, bool targetValid, bool sightingIsTarget, double sightingTime)
    {
        if (!Active) return false;
        if (!targetValid) return true;
        // A fresh sighting restarts the full 45 seconds from now, not from completion.
        if (sightingIsTarget && now - sightingTime < 8d) Expires = now + 45d;
        return now >= Expires;
    }
}

/// <summary>
/// Search time paused during door work, given back up to an allowance of the
/// work's seconds plus eight.
/// </summary>
internal struct Type05SearchPause
{
    private double _allowance;
    private bool _captured;
    private double _until;
    private double _start;

    public void Reset(double workSeconds)
    {
        _allowance = workSeconds + 8d;
        _captured = false;
    }

    public void Capture(double until, double now)
    {
        _captured = true;
        _until = until;
        _start = now;
    }

    /// <summary>Seconds to give back to the search deadline, 0 when it changed meanwhile.</summary>
    public double Release(double currentUntil, double now)
    {
        if (!_captured) return 0d;
        _captured = false;
        // A deadline changed by someone else during the pause gets nothing back, and the capture
        // is still used up.
        if (currentUntil != _until) return 0d;
        // Example: allowance 18 and a 5 s pause return 5 and leave 13 for later pauses.
        double paused = Math.Clamp(now - _start, 0d, Math.Max(0d, _allowance));
        _allowance -= paused;
        return paused;
    }
}
