using System;
using System.Collections.Generic;

namespace LorriLia;

/// <summary>
/// Which kind the next toy is, by the configured weights.
/// </summary>
internal static class ToyKindRoll
{
    /// <summary>
    /// The kind drawn from <paramref name="unit"/> in [0, 1). A forced kind is taken as it comes.
    /// Otherwise kinds with no toy alive are drawn first, and every kind only when none of those
    /// qualifies. A positive configured weight takes a share of the draw; with no weight positive
    /// the kinds share it evenly.
    /// </summary>
    internal static ToyKind Roll(
        IReadOnlyList<float> weights, IReadOnlyList<bool> alive, ToyKind? forced, double unit)
    {
        if (forced is { } kind)
        {
            return kind;
        }

        // Lists may be longer than the table; only the first Count entries are read.
        if (weights == null || weights.Count < ToyKindTable.Count)
        {
            throw new ArgumentException("One weight per kind is required.", nameof(weights));
        }

        if (alive == null || alive.Count < ToyKindTable.Count)
        {
            throw new ArgumentException("One alive flag per kind is required.", nameof(alive));
        }

        // One pass decides the mode; one more walks it. A kind stays out while a toy of it remains,
        // unless nothing else qualifies.
        bool anyPositive = false;
        for (int i = 0; i < ToyKindTable.Count; i++)
        {
            if (weights[i] > 0f)
            {
                anyPositive = true;
                break;
            }
        }

        // The draw is pinned to [0, 1]; NaN and negatives become 0.
        double u = unit > 0d ? Math.Min(unit, 1d) : 0d;
        for (int pass = 0; pass < 2; pass++)
        {
            bool notAliveOnly = pass == 0;
            double total = 0d;
            for (int i = 0; i < ToyKindTable.Count; i++)
            {
                total += CandidateWeight(weights[i], alive[i], anyPositive, notAliveOnly);
            }

            // No candidate in this mode; the second pass widens to every kind, including those
            // with a toy alive.
            if (total <= 0d)
            {
                continue;
            }

            // Configured odds, scaled into the chosen mode's total so relative weights stay intact,
            // then a cumulative walk in kind order; surplus rolls to the last candidate.
            double target = u * total;
            double running = 0d;
            int last = -1;
            for (int i = 0; i < ToyKindTable.Count; i++)
            {
                double w = CandidateWeight(weights[i], alive[i], anyPositive, notAliveOnly);
                if (w <= 0d)
                {
                    continue;
                }

                running += w;
                last = i;
                // Example: weights 1, 3 and u 0.5 give target 2; kind 0 ends at 1, kind 1 at 4, so
                // kind 1.
                if (target < running)
                {
                    return (ToyKind)(byte)i;
                }
            }

            // Reached only when u is 1 or rounding leaves target at the total; the last candidate
            // takes it.
            return (ToyKind)(byte)last;
        }

        // Unreachable with Count above zero, since the second pass always finds a candidate when
        // every weight is zero or some is positive.
        return ToyKind.Mono;
    }

    private static double CandidateWeight(float configured, bool alive, bool anyPositive, bool notAliveOnly)
    {
        if (notAliveOnly && alive)
        {
            return 0d;
        }

        if (!anyPositive)
        {
            // All zero: every candidate at equal weight.
            return 1d;
        }

        // Negative weights count as zero, as they did for anyPositive.
        return configured > 0f ? configured : 0d;
    }
}
