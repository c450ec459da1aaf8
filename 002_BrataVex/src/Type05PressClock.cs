using System;

namespace BrataVex;

/// <summary>
/// Per-slot 280 ms admission clock for the server's carried-shot gate: a
/// sender is admitted only when now is at least 0.28 s past the previous
/// admission for that slot. Holds 32 slots; a slot outside them is refused.
/// </summary>
internal sealed class Type05PressClock
{
    private readonly double[] _last = new double[32];

    public Type05PressClock() => Clear();

    public bool Admit(int slot, double now)
    {
        // Unsigned compare rejects negative slots too; NegativeInfinity admits a slot's first
        // shot.
        if ((uint)slot >= (uint)_last.Length || now < _last[slot] + 0.28) return false;
        _last[slot] = now;
        return true;
    }

    public void Forget(int slot)
    {
        // Resets one slot so its next shot is admitted at once.
        if ((uint)slot < (uint)_last.Length) _last[slot] = double.NegativeInfinity;
    }

    public void Clear() => Array.Fill(_last, double.NegativeInfinity);
}
