namespace RalraTec;

using System.Collections.Generic;
using UnityEngine;

/// <summary>Door selection rules and hold list maintenance, free of Unity objects.</summary>
internal static class BoiledOneDoorRules
{
    /// <returns>True on a selection attempt even if no door is eligible, so the next attempt is rescheduled.</returns>
    internal static bool MayPick(
        bool enabled, bool haunting, bool hasTarget, bool targetInShip,
        double now, double nextPickTime)
    {
        return enabled && haunting && hasTarget && !targetInShip && now >= nextPickTime;
    }

    /// <summary>Uniform over the configured delay range; a swapped pair is normalized.</summary>
    internal static double NextPickTime(double now, float minSeconds, float maxSeconds, float roll)
    {
        var low = System.Math.Min(minSeconds, maxSeconds);
        var high = System.Math.Max(minSeconds, maxSeconds);
        return now + low + (high - low) * roll;
    }

    /// <summary>Distance test from the target to the door.</summary>
    internal static bool Eligible(in BoiledOneDoorCandidate door, float radiusMeters)
    {
        return Free(in door) && door.DistanceMeters <= radiusMeters;
    }

    /// <summary>Chooses eligible doors, shuffles, and takes at most cap.</summary>
    /// <remarks>Every eligible primary door gets an equal selection chance. Each selected twin also
    /// contributes its companion.</remarks>
    internal static void Pick(
        IReadOnlyList<BoiledOneDoorCandidate> candidates,
        float radiusMeters, int cap,
        System.Func<int, int> nextIndex,
        List<int> picked)
    {
        picked.Clear();
        for (var i = 0; i < candidates.Count; i++)
        {
            var here = candidates[i];
            var linked = TwinOf(candidates, i);
            if (linked < 0)
            {
                // Asymmetric twin data is treated as no twin.
                if (Eligible(in here, radiusMeters)) picked.Add(i);
            }
            else if (linked > i)
            {
                // One selection represents the pair; both leaves must be free, and the nearer one
                // decides the distance.
                var other = candidates[linked];
                if (Free(in here) && Free(in other) &&
                    System.Math.Min(here.DistanceMeters, other.DistanceMeters) <= radiusMeters)
                {
                    picked.Add(i);
                }
            }
        }

        var take = System.Math.Min(cap, picked.Count);
        for (var i = 0; i < take; i++)
        {
            // Partial Fisher-Yates: only the first take slots are drawn, each from the remaining
            // tail, so every eligible entry has an equal chance.
            var other = i + nextIndex(picked.Count - i);
            (picked[i], picked[other]) = (picked[other], picked[i]);
        }

        // Trimming before adding companions keeps twins out of the shuffle and lets the final list
        // exceed cap, up to twice its value.
        picked.RemoveRange(take, picked.Count - take);
        for (var i = 0; i < take; i++)
        {
            // The companion changes physical state but deliberately does not consume a picker slot.
            var twin = TwinOf(candidates, picked[i]);
            if (twin >= 0) picked.Add(twin);
        }
    }

    /// <summary>A door may be taken only when spawned, outside the ship, unlocked, not being picked and not held.</summary>
    private static bool Free(in BoiledOneDoorCandidate door)
    {
        return door.Networked && !door.InShip && !door.Locked &&
               !door.BeingPicked && !door.Held;
    }

    private static int TwinOf(IReadOnlyList<BoiledOneDoorCandidate> candidates, int index)
    {
        var self = candidates[index];
        if (!self.HasTwin || self.Twin == index || self.Twin < 0 || self.Twin >= candidates.Count)
            return -1;
        var other = candidates[self.Twin];
        // A twin counts only if it points back, so one-sided links behave as single doors.
        return other.HasTwin && other.Twin == index ? self.Twin : -1;
    }

    internal static bool Expired(double endTime, double now)
    {
        return now >= endTime;
    }

    /// <summary>Brings the applied holds in line with the desired ones.</summary>
    /// <remarks>Drops missing and no-longer-selected entries; release runs while the door still
    /// exists.</remarks>
    internal static void Reconcile<T>(
        List<T> applied, List<T> desired,
        System.Func<T, bool> alive, System.Action<T> acquire, System.Action<T> release)
        where T : class
    {
        for (var i = applied.Count - 1; i >= 0; i--)
        {
            var door = applied[i];
            // Walking backwards lets entries be removed without skipping the next one.
            if (!alive(door) || !desired.Contains(door))
            {
                applied.RemoveAt(i);
                // Destroyed doors are dropped without a release call, since their component is
                // gone.
                if (alive(door)) release(door);
            }
        }

        for (var i = 0; i < desired.Count; i++)
        {
            var door = desired[i];
            // Contains keeps a door acquired once even if the desired list repeats it.
            if (!applied.Contains(door))
            {
                applied.Add(door);
                acquire(door);
            }
        }
    }

    /// <summary>Releases every applied hold.</summary>
    internal static void ReleaseAll<T>(List<T> applied, System.Func<T, bool> alive, System.Action<T> release)
        where T : class
    {
        for (var i = applied.Count - 1; i >= 0; i--)
        {
            var door = applied[i];
            applied.RemoveAt(i);
            if (alive(door)) release(door);
        }
    }
}
