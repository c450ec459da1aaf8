/*
 * Keeps one flag per slot, sized once at construction. Reads and Forget ignore out-of-range slots,
 * but Identify has no check, so its slot must be in range.
 */
using System;

namespace BrataVex
{
    // Whether the robot has identified each slot's holder.
    internal sealed class Type05IdentifiedSet
    {
        private readonly bool[] _slots;

        public Type05IdentifiedSet(int slots)
        {
            _slots = new bool[slots];
        }

        /// <summary>
        /// The uint cast turns a negative slot into a huge value, so one comparison rejects both
        /// negatives and slots past the end.
        /// </summary>
        public bool IsIdentified(int slot) => (uint)slot < (uint)_slots.Length && _slots[slot];

        public void Identify(int slot)
        {
            _slots[slot] = true;
        }

        public void Forget(int slot)
        {
            if ((uint)slot < (uint)_slots.Length)
                _slots[slot] = false;
        }

        public void Clear() => Array.Clear(_slots, 0, _slots.Length);
    }
}
