using System;

namespace BrataVex;

// The records of every body on the level: the one Current body is Active, the others sleep, rest,
// shut down or are destroyed.
internal sealed class Type05BodyLedger
{
    /// <summary>
    /// At most eight bodies; Begin refuses larger counts.
    /// </summary>
    private readonly Type05BodyRecord[] _records = new Type05BodyRecord[8];

    public int Count { get; private set; }

    public int Current { get; private set; } = -1;

    public int Generation { get; private set; }

    public bool Ready => Count > 0 && Current >= 0;

    /// <summary>A copy of one body's record.</summary>
    public Type05BodyRecord Record(int index) => _records[index];

    public void Begin(int count, int current, float plate, float reactor)
    {
        Array.Clear(_records, 0, _records.Length);
        Generation = 0;
        // On a bad count or current index the ledger stays empty and Ready is false, so every
        // index check rejects.
        if (count < 1 || count > _records.Length || current < 0 || current >= count)
        {
            Count = 0;
            Current = -1;
            return;
        }

        Count = count;
        Current = current;
        for (int body = 0; body < count; body++)
        {
            var shown = Type05BodyState.Initial;
            shown.Plate = plate;
            _records[body] = new Type05BodyRecord
            {
                Shown = shown,
                Reactor = reactor,
                RecoverAt = Double.NegativeInfinity,
                Removed = false,
            };
        }

        // Every body starts asleep with the same plate and reactor; only the current one is marked
        // Active.
        _records[current].Shown.Mode = Type05BodyMode.Active;
    }

    // Pose and blood are measured on the client and relayed; clip and its start time stay out of it.
    public bool SetPose(int index, Type05Point position, float yaw)
    {
        // The uint cast rejects negative indices with the same comparison.
        if ((uint)index >= (uint)Count)
        {
            return false;
        }

        ref var shown = ref _records[index].Shown;
        shown.X = position.X;
        shown.Y = position.Y;
        shown.Z = position.Z;
        shown.Yaw = yaw;
        shown.HasPose = true;
        return true;
    }

    public bool SetBlood(int index, byte level)
    {
        if ((uint)index >= (uint)Count)
        {
            return false;
        }

        _records[index].Shown.BloodLevel = level;
        return true;
    }

    public bool Eligible(int index, double now)
    {
        // The current body is never a handover target.
        if ((uint)index >= (uint)Count || index == Current)
        {
            return false;
        }

        var record = _records[index];
        if (record.Removed)
        {
            return false;
        }

        switch (record.Shown.Mode)
        {
            case Type05BodyMode.Sleep:
            case Type05BodyMode.Resting:
                return true;

            case Type05BodyMode.Shutdown:
                // A shut-down body becomes eligible once its recovery time has passed.
                return now >= record.RecoverAt;

            // Destroyed is permanent: the body never rejoins.
            default:
                return false;
        }
    }

    // A body survives while it is neither removed nor destroyed.
    public bool Survives(int index) =>
        (uint)index < (uint)Count && !_records[index].Removed && _records[index].Shown.Mode != Type05BodyMode.Destroyed;

    public bool AnySurvivorBesides(int index)
    {
        for (int body = 0; body < Count; body++)
        {
            if (body != index && Survives(body))
            {
                return true;
            }
        }

        return false;
    }

    // A body left the round; it no longer survives and is never eligible again.
    public bool MarkRemoved(int index)
    {
        if ((uint)index >= (uint)Count || _records[index].Removed)
        {
            return false;
        }

        _records[index].Removed = true;
        return true;
    }

    // One accepted handover: the current body takes the `retired` record, `to` becomes the current,
    // Active body, and both get the next generation. `to` must be eligible now. With `allowCooling`
    // a body still inside its shutdown is taken too and comes back with reactor and plate at zero; a
    // body whose shutdown has ended is recharged to `reactorFull`.
    public bool Commit(int to, in Type05BodyRecord retired, float reactorFull, double now, out Type05BodyRecord taken)
    {
        return Commit(to, retired, reactorFull, now, allowCooling: false, out taken);
    }

    public bool Commit(int to, in Type05BodyRecord retired, float reactorFull, double now, bool allowCooling, out Type05BodyRecord taken)
    {
        taken = default;
        if (!Ready || (uint)to >= (uint)Count || to == Current)
        {
            return false;
        }

        var target = _records[to];

        bool coolingTimerOn = target.Shown.Mode == Type05BodyMode.Shutdown && now < target.RecoverAt;
        // Cooling bodies are only taken with allowCooling, and never when removed.
        if (!Eligible(to, now) && !(allowCooling && coolingTimerOn && !target.Removed))
        {
            return false;
        }

        int generation = Generation + 1;
        // The retired record is written whole over the old current one, so the caller decides its
        // mode, plate and reactor.
        _records[Current] = retired;
        _records[Current].Shown.Generation = generation;

        // A plain sleeping or resting target keeps its reactor and plate unchanged.
        if (coolingTimerOn)
        {
            // The target's own timer was still running: it comes back with nothing charged.
            target.Reactor = 0.0f;
            target.Shown.Plate = 0.0f;
        }
        else if (target.Shown.Mode == Type05BodyMode.Shutdown)
        {
            target.Reactor = reactorFull;
            target.Shown.Plate = 0.0f;
            // Recovery is cleared, so the same body is not seen as cooling again.
            target.RecoverAt = Double.NegativeInfinity;
        }

        target.Shown.Mode = Type05BodyMode.Active;
        target.Shown.Generation = generation;
        _records[to] = target;

        Generation = generation;
        Current = to;
        taken = target;
        return true;
    }
}

// The observable fields of one body.
internal struct Type05BodyState : IEquatable<Type05BodyState>
{
    /// <summary>
    /// Generation is set from the ledger's counter at each commit and compared in Equals.
    /// </summary>
    public Type05BodyMode Mode;
    public int Generation;
    public bool HasPose;
    public float X;
    public float Y;
    public float Z;
    public float Yaw;
    public double ClipStart;
    public float Plate;
    public byte BloodLevel;

    // Reset posture: asleep, no pose yet, plate 6.
    public static Type05BodyState Initial => new()
    {
        Mode = Type05BodyMode.Sleep,
        Generation = 0,
        HasPose = false,
        X = 0.0f,
        Y = 0.0f,
        Z = 0.0f,
        Yaw = 0.0f,
        ClipStart = 0.0,
        Plate = 6.0f,
        BloodLevel = 0,
    };

    /// <summary>
    /// Float fields compare with Equals, so NaN matches NaN and the struct stays consistent with
    /// GetHashCode.
    /// </summary>
    public readonly bool Equals(Type05BodyState other) =>
        Mode == other.Mode &&
        Generation == other.Generation &&
        HasPose == other.HasPose &&
        X.Equals(other.X) &&
        Y.Equals(other.Y) &&
        Z.Equals(other.Z) &&
        Yaw.Equals(other.Yaw) &&
        ClipStart.Equals(other.ClipStart) &&
        Plate.Equals(other.Plate) &&
        BloodLevel == other.BloodLevel;

    public override readonly bool Equals(object? obj) => obj is Type05BodyState other && Equals(other);

    public override readonly int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Mode);
        hash.Add(Generation);
        hash.Add(HasPose);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Z);
        hash.Add(Yaw);
        hash.Add(ClipStart);
        hash.Add(Plate);
        hash.Add(BloodLevel);
        return hash.ToHashCode();
    }
}
