/*
 * Keeps a per-slot deadline and occupant id. Release starts a grace of RecatchGraceSeconds for
 * that occupant. Blocks is true only before the deadline and for the same occupant, and otherwise
 * clears the slot.
 */
using System;

namespace SydeRio;

// A player who struggles free is off the list for the recatch grace.
internal sealed class HuntRecatchGuard
{
    /// <summary>
    /// NegativeInfinity means no grace is pending.
    /// </summary>
    private readonly float[] _deadlines;
    private readonly ulong[] _occupants;

    internal HuntRecatchGuard(int slots)
    {
        // A negative count gives empty arrays, and every slot outside the range is ignored.
        _deadlines = new float[Math.Max(0, slots)];
        _occupants = new ulong[_deadlines.Length];
        ClearAll();
    }

    internal void Release(int slot, float now, ulong occupant)
    {
        if (!Has(slot)) return;
        _deadlines[slot] = now + HuntCatchRules.RecatchGraceSeconds;
        _occupants[slot] = occupant;
    }

    internal bool Blocks(int slot, float now, ulong occupant)
    {
        if (!Has(slot)) return false;
        // Released at 10, the same occupant is blocked until 12. A different occupant at 11 clears
        // the entry and is not blocked.
        if (now < _deadlines[slot] && _occupants[slot] == occupant) return true;
        Clear(slot);
        return false;
    }

    internal int Slots => _deadlines.Length;
    internal bool Pending(int slot, float now) => Has(slot) && now < _deadlines[slot];

    // A grace ends here if the player left or another occupant now holds the slot.
    internal void Refresh(int slot, bool aliveAndControlled, ulong occupant)
    {
        if (!Has(slot)) return;
        if (!aliveAndControlled || _occupants[slot] != occupant) Clear(slot);
    }

    internal void Clear(int slot)
    {
        if (Has(slot)) _deadlines[slot] = float.NegativeInfinity;
    }

    internal void ClearAll()
    {
        // Only the deadlines reset. The stale occupants are harmless because no time is below
        // negative infinity.
        for (var slot = 0; slot < _deadlines.Length; slot++) _deadlines[slot] = float.NegativeInfinity;
    }

    private bool Has(int slot) => slot >= 0 && slot < _deadlines.Length;
}
