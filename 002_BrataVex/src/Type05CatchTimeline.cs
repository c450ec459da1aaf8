/*
 * Checks each catch action's gameplay rows and compiles them into fixed effect timelines, then
 * plays one back with a cursor that reports each effect once its time has passed. A ledger keyed
 * by a rising serial lets each effect apply at most once per serial, and a cancel retires that
 * serial for good. Two slot-indexed tables record which client survived the current catch and
 * until when a client is spared. Compile runs first; a cursor is given one of its timelines and
 * polled with the seconds elapsed since the grab began.
 */
using System;
using UnityEngine;

namespace BrataVex;

/// <summary>
/// The catch sequences, compiled per action from the clips' gameplay rows:
/// holds fire pickup, throw, damage and release; an execution fires pickup
/// and kill; a slap fires only damage.
/// </summary>
internal sealed class Type05CatchTimeline
{
    private const string HoldEvents = "pickup, throw, damage and release";

    private readonly float[] _times;
    private readonly Type05CatchEffect[] _effects;

    private Type05CatchTimeline(float[] times, Type05CatchEffect[] effects)
    {
        _times = times;
        _effects = effects;
    }

    public int Count => _times.Length;

    public float TimeAt(int index) => _times[index];

    public Type05CatchEffect EffectAt(int index) => _effects[index];

    /// <summary>Seconds into the sequence at which an effect fires, or -1.</summary>
    public float TimeOf(Type05CatchEffect effect)
    {
        for (var i = 0; i < _effects.Length; i++)
            if (_effects[i] == effect) return _times[i];
        return -1f;
    }

    public static Type05CatchTimeline[] Compile(Type05RawTables tables, out string error)
    {
        // Only indices 1 to 5 get compiled, so index 0 stays null and callers index the result by
        // action value.
        var timelines = new Type05CatchTimeline[6];
        error = null;
        for (var i = 1; i < timelines.Length; i++)
        {
            var action = (Type05CatchAction)(byte)i;
            // Execute is tested before Throws, so an execution never takes the hold rules; an
            // action that is neither gets the fixed slap.
            var compiled = action == Type05CatchAction.Execute
                ? CompileExecution(tables, action, out error)
                : Type05CatchRules.Throws(action) ? CompileHold(tables, action, out error) : Slap();
            // The first action that fails aborts the whole compile, and the error left is that
            // action's.
            if (compiled == null) return null;
            timelines[i] = compiled;
        }
        return timelines;
    }

    /// <summary>
    /// Built in code rather than from the tables: a single Damage 0.13 seconds in.
    /// </summary>
    private static Type05CatchTimeline Slap() => new(new[] { 0.13f }, new[] { Type05CatchEffect.Damage });

    private static Type05CatchTimeline CompileHold(Type05RawTables tables, Type05CatchAction action, out string error)
    {
        var state = Type05ClipPlan.StateName(Type05CatchRules.Clip(action));
        if (tables == null || tables.Gameplay == null || !tables.Gameplay.TryGetValue(state, out var rows))
        {
            error = $"clip '{state}' has no {HoldEvents} rows";
            return null;
        }
        var times = new float[rows.Count];
        var effects = new Type05CatchEffect[rows.Count];
        var pickup = -1f;
        var launch = -1f;
        var hit = -1f;
        var release = -1f;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Times may repeat but never go back, which lets the cursor fire entries in array
            // order.
            if (i > 0 && row.Time < times[i - 1])
            {
                error = $"clip '{state}' lists its {HoldEvents} rows out of time order";
                return null;
            }
            times[i] = row.Time;
            effects[i] = row.Effect;
            bool duplicate;
            switch (row.Effect)
            {
                case Type05CatchEffect.Pickup: duplicate = pickup >= 0f; pickup = row.Time; break;
                case Type05CatchEffect.Launch: duplicate = launch >= 0f; launch = row.Time; break;
                case Type05CatchEffect.Damage: duplicate = hit >= 0f; hit = row.Time; break;
                // Every effect other than Pickup, Launch and Damage lands here and counts toward
                // the single release.
                default: duplicate = release >= 0f; release = row.Time; break;
            }
            if (duplicate)
            {
                error = $"clip '{state}' has more than one {row.Effect} row";
                return null;
            }
        }
        // Only the first missing event is reported, checked in the order pickup, throw, damage,
        // release.
        var missing = pickup < 0f ? "pickup" : launch < 0f ? "throw" : hit < 0f ? "damage" : release < 0f ? "release" : null;
        if (missing != null)
        {
            error = $"clip '{state}' has no {missing} row";
            return null;
        }
        // Release only has to follow pickup: pickup 0.2, throw 0.5, damage 0.5, release 0.4
        // passes, while throw 0.6 with damage 0.5 fails.
        if (!(pickup < launch && launch <= hit && pickup < release))
        {
            error = $"clip '{state}' must fire pickup before the throw, the throw no later than the damage and pickup before the release";
            return null;
        }
        error = null;
        return new Type05CatchTimeline(times, effects);
    }

    private static Type05CatchTimeline CompileExecution(Type05RawTables tables, Type05CatchAction action, out string error)
    {
        var state = Type05ClipPlan.StateName(Type05CatchRules.Clip(action));
        if (tables == null || tables.Gameplay == null || !tables.Gameplay.TryGetValue(state, out var rows))
        {
            error = $"clip '{state}' has no pickup and damage rows";
            return null;
        }
        // -1 marks an event not seen yet, so a row with a negative time is later treated as
        // missing.
        float pickup = -1, hit = -1;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var pickupRow = row.Effect == Type05CatchEffect.Pickup;
            if (!pickupRow && row.Effect != Type05CatchEffect.Damage)
            {
                error = $"clip '{state}' has a {row.Effect} row, which an execution never fires";
                return null;
            }
            if ((pickupRow ? pickup : hit) >= 0f)
            {
                error = $"clip '{state}' has more than one {row.Effect} row";
                return null;
            }
            if (pickupRow) pickup = row.Time;
            else hit = row.Time;
        }
        var missing = pickup < 0f ? "pickup" : hit < 0f ? "damage" : null;
        if (missing != null)
        {
            error = $"clip '{state}' has no {missing} row";
            return null;
        }
        if (!(pickup < hit))
        {
            error = $"clip '{state}' must fire pickup before the damage";
            return null;
        }
        error = null;
        // Rows may come in either order, but the timeline is always pickup then the damage time,
        // and that damage fires as Kill.
        return new Type05CatchTimeline(new[] { pickup, hit }, new[] { Type05CatchEffect.Pickup, Type05CatchEffect.Kill });
    }
}

/// <summary>
/// Play cursor for one grab: fires each effect the first tick the clip has
/// reached its per-clip time.
/// </summary>
internal struct Type05CatchCursor
{
    private Type05CatchTimeline _timeline;
    private int _next;
    private bool _live;

    public bool Live => _live;

    public void Begin(Type05CatchTimeline timeline)
    {
        _timeline = timeline;
        _next = 0;
        // A null timeline leaves the cursor not live, so TryNext reports nothing.
        _live = timeline != null;
    }

    /// <summary>
    /// Returns at most one effect per call, so callers loop until false: with times 0.2 and 0.5 and
    /// elapsed 0.6, two calls succeed. Live stays true after the last entry fires; only Cancel or
    /// Begin changes it.
    /// </summary>
    public bool TryNext(float elapsed, out Type05CatchEffect effect)
    {
        if (_live && _next < _timeline.Count && _timeline.TimeAt(_next) <= elapsed)
        {
            effect = _timeline.EffectAt(_next++);
            return true;
        }
        effect = Type05CatchEffect.None;
        return false;
    }

    public void Cancel() => _live = false;
}

/// <summary>
/// The guarded authority for catch gameplay effects. Each effect fires once
/// for the current serial; a later serial supersedes the old sequence, while
/// cancellation retires the sequence so it cannot replay.
/// </summary>
internal struct Type05CatchLedger
{
    private byte _applied;
    private bool _cancelled;

    public int Serial { get; private set; }

    /// <summary>
    /// Whether an effect may run. Launch and Kill only run after the
    /// pickup's Control of the same serial.
    /// </summary>
    public bool TryApply(int serial, Type05CatchEffect effect, int snapshotSerial, Type05CatchStage snapshotStage)
    {
        // A stale snapshot or an older serial is refused before any state changes.
        if (effect == Type05CatchEffect.None ||
            Type05CatchRules.Stale(serial, snapshotSerial, snapshotStage) || serial < Serial)
            return false;
        if (serial > Serial)
        {
            Serial = serial;
            _applied = 0;
            _cancelled = false;
        }
        // Each effect owns the bit at its numeric value, and _applied is a byte, so only values 0
        // to 7 fit.
        var bit = 1 << (byte)effect;
        var requiresPickup = effect == Type05CatchEffect.Launch || effect == Type05CatchEffect.Kill;
        // Launch and Kill look for the Control bit, not the Pickup bit.
        if (_cancelled || (_applied & bit) != 0 || (requiresPickup && (_applied & (1 << (byte)Type05CatchEffect.Control)) == 0))
            return false;
        _applied |= (byte)bit;
        return true;
    }

    public void Cancel(int serial)
    {
        if (serial < Serial) return;
        // Cancelling a newer serial adopts it at once, so nothing from that serial can apply
        // afterwards.
        if (serial > Serial)
        {
            Serial = serial;
            _applied = 0;
        }
        _cancelled = true;
    }

    public void Reset()
    {
        Serial = 0;
        _applied = 0;
        _cancelled = false;
    }
}

/// <summary>
/// Clients marked, per slot, as having survived the current catch.
/// </summary>
internal sealed class Type05CatchHistory
{
    private readonly ulong[] _clients;
    private readonly bool[] _marked;

    public Type05CatchHistory(int slots)
    {
        _clients = new ulong[slots];
        _marked = new bool[slots];
    }

    public void MarkSurvived(int slot, ulong clientId)
    {
        // The unsigned cast turns a negative slot into a huge one, so one comparison rejects both
        // ends of the range.
        if ((uint)slot >= (uint)_marked.Length) return;
        _clients[slot] = clientId;
        _marked[slot] = true;
    }

    public bool Survived(int slot, ulong clientId) =>
        (uint)slot < (uint)_marked.Length && _marked[slot] && _clients[slot] == clientId;

    public void Clear()
    {
        Array.Clear(_marked, 0, _marked.Length);
        Array.Clear(_clients, 0, _clients.Length);
    }
}

/// <summary>
/// Until when a client is spared after a catch, per slot.
/// </summary>
internal sealed class Type05CatchSpares
{
    private readonly ulong[] _clients;
    private readonly double[] _until;

    public Type05CatchSpares(int slots)
    {
        _clients = new ulong[slots];
        _until = new double[slots];
    }

    public void Spare(int slot, ulong clientId, double until)
    {
        if ((uint)slot >= (uint)_until.Length) return;
        _clients[slot] = clientId;
        _until[slot] = until;
    }

    public bool Spared(int slot, ulong clientId, double now) =>
        (uint)slot < (uint)_until.Length && _clients[slot] == clientId && now < _until[slot];

    public void Clear()
    {
        Array.Clear(_until, 0, _until.Length);
        Array.Clear(_clients, 0, _clients.Length);
    }
}
