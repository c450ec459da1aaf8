/*
 * Pure helpers that turn player slot numbers into targeting decisions, with no Unity state.
 * Resolve maps any slot outside 0 to playerCount minus one onto -1, and HostSlotAfter and OnSlot
 * build on it. Presentation is an immutable phase-and-slot value that OnSlot moves from Initial
 * (Waiting) to Live and finally to Ended. ChoosePresenter then reads that value against the local
 * slot to decide who renders it.
 */
using System;

namespace SimonSays.AI;

internal static class SimonTargetSlotLogic
{
    internal enum HostEvent
    {
        FocusStart,
        FocusEnd,
        TargetLost,
        Abort,
        SimonDeath,
        Vanish
    }

    internal const int NoSlot = -1;

    /// <summary>
    /// With playerCount 4, slot 2 returns 2 while slots 4 and -3 return -1; a playerCount of zero
    /// or less sends every slot to -1.
    /// </summary>
    internal static int Resolve(int slot, int playerCount)
    {
        if (slot < 0 || slot >= playerCount)
        {
            return -1;
        }

        return slot;
    }

    /// <summary>
    /// Only FocusStart yields a slot, and only if it resolves; every other event, including a
    /// FocusStart with an out-of-range slot, gives -1.
    /// </summary>
    internal static int HostSlotAfter(HostEvent hostEvent, int targetSlot, int playerCount)
    {
        if (hostEvent != HostEvent.FocusStart)
        {
            return -1;
        }

        return Resolve(targetSlot, playerCount);
    }

    internal enum PresentationPhase
    {
        Waiting,
        Live,
        Ended
    }

    /// <summary>
    /// Equality is by value, so any Ended instance with slot -1 compares equal to the shared Ended
    /// field.
    /// </summary>
    internal readonly struct Presentation : IEquatable<Presentation>
    {
        internal readonly PresentationPhase Phase;

        internal readonly int Slot;

        internal bool Presents
        {
            get { return Phase == PresentationPhase.Live; }
        }

        internal Presentation(PresentationPhase phase, int slot)
        {
            Phase = phase;
            Slot = slot;
        }

        public bool Equals(Presentation other)
        {
            return Phase == other.Phase && Slot == other.Slot;
        }

        public override bool Equals(object obj)
        {
            if (obj is Presentation other)
            {
                return Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so Live (1) with slot 2 hashes to 397 ^ 2 = 399.
            return (int)Phase * 397 ^ Slot;
        }
    }

    // A valid slot (re)targets; an invalid one ends a live presentation and
    // leaves a waiting one waiting. An ended presentation never changes.
    internal static Presentation OnSlot(Presentation current, int slot, int playerCount)
    {
        if (current.Phase == PresentationPhase.Ended)
        {
            return current;
        }

        // For example, Live on slot 2 receiving slot 7 with 4 players resolves to -1 and falls
        // through to Ended.
        int num = Resolve(slot, playerCount);
        if (num != -1)
        {
            return new Presentation(PresentationPhase.Live, num);
        }

        if (current.Phase != PresentationPhase.Live)
        {
            return current;
        }

        return Ended;
    }

    internal enum Presenter
    {
        None,
        Observer,
        FocusEffect
    }

    /// <summary>
    /// A Live presentation made by OnSlot always has a slot of 0 or more, so a localSlot of -1
    /// yields Observer.
    /// </summary>
    internal static Presenter ChoosePresenter(Presentation presentation, int localSlot)
    {
        if (!presentation.Presents)
        {
            return Presenter.None;
        }

        if (presentation.Slot != localSlot)
        {
            return Presenter.Observer;
        }

        return Presenter.FocusEffect;
    }

    internal static bool SenderOwnsTarget(int targetSlot, ulong senderClientId, ulong targetSlotOwnerClientId)
    {
        // With no target slot the sender never owns it, even when both client ids are equal.
        if (targetSlot != -1)
        {
            return senderClientId == targetSlotOwnerClientId;
        }

        return false;
    }

    internal static readonly Presentation Initial = new Presentation(PresentationPhase.Waiting, -1);

    internal static readonly Presentation Ended = new Presentation(PresentationPhase.Ended, -1);
}
