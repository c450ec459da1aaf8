/*
 * Picks roam destinations using a fixed ring of recent node visits. A node counts as recent when
 * its last visit lies within RevisitWindow of now; a node absent from memory yields NaN and so
 * counts as not recent. BuildShortlist fills a bounded list in three tiers, and Choose scores
 * reachable probes and returns a node with a reason code. IsLegArrived decides when a movement leg
 * is done.
 */
using System;
using System.Collections.Generic;

namespace LorleRo
{
    /// <summary>
    /// Holds the last RoamMemorySize visits in a circular buffer; once full, each Record overwrites
    /// the oldest entry.
    /// </summary>
    internal sealed class SnipjackRoamVisitMemory
    {
        private const int RoamMemorySize = 12;

        private readonly int[] _nodes = new int[RoamMemorySize];
        private readonly float[] _times = new float[RoamMemorySize];
        private int _next;
        private int _count;

        internal void Record(int node, float now)
        {
            _nodes[_next] = node;
            _times[_next] = now;
            // _next wraps to 0 after slot 11, pointing at the oldest entry once the buffer is
            // full.
            _next = (_next + 1) % _nodes.Length;
            if (_count < _nodes.Length)
            {
                _count++;
            }
        }

        internal float LastVisit(int node)
        {
            // Scans newest to oldest, so a node recorded several times reports its latest time.
            // With _next at 0, age 1 maps to index 11.
            for (int age = 1; age <= _count; age++)
            {
                int index = (_next - age + _nodes.Length) % _nodes.Length;
                if (_nodes[index] == node)
                {
                    return _times[index];
                }
            }

            // NaN marks a node not in memory; any comparison with it is false.
            return float.NaN;
        }

        internal bool IsRecent(int node, float now, float window)
        {
            return now - LastVisit(node) < window;
        }
    }

    internal readonly struct SnipjackRoamCandidate
    {
        internal readonly int Node;
        internal readonly float FlatDistance;
        internal readonly float LastVisit;

        internal SnipjackRoamCandidate(int node, float flatDistance, float lastVisit)
        {
            Node = node;
            FlatDistance = flatDistance;
            LastVisit = lastVisit;
        }
    }

    internal static class SnipjackRoamPlanner
    {
        private const float CloseRange = 0.25f;
        private const float CloseFlatRange = 1.5f;
        private const float CloseHeightRange = 1f;
        private const float CloseRemainingRange = 3f;
        private const float MinimumProbeDistance = 6f;
        private const float LongRoamDistanceCap = 15f;
        private const float RevisitWindow = 300f;

        internal static bool IsLegArrived(
            float flatDistance,
            float heightDifference,
            bool pathPending,
            bool hasPath,
            float remainingDistance,
            float stoppingDistance)
        {
            if (pathPending)
            {
                return false;
            }

            // Infinite or NaN remaining distance makes the path unreadable, so only the proximity
            // test below can report arrival.
            bool pathReadable = hasPath && !float.IsInfinity(remainingDistance) && !float.IsNaN(remainingDistance);
            // With stopping distance 0.5, a remaining distance of 0.7 is within 0.75 and counts as
            // arrived.
            if (pathReadable && remainingDistance <= stoppingDistance + CloseRange)
            {
                return true;
            }

            // Fallback: within 1.5 flat and 1 in height and, if the path is readable, at most 3
            // remaining.
            return flatDistance <= CloseFlatRange &&
                   Math.Abs(heightDifference) <= CloseHeightRange &&
                   (!pathReadable || remainingDistance <= CloseRemainingRange);
        }

        /// <summary>
        /// Clears shortlist and fills up to budget entries. Tier one holds non-recent nodes at
        /// least LongRoamDistanceCap away, sampled uniformly and shuffled; later tiers only fill
        /// leftover slots.
        /// </summary>
        internal static void BuildShortlist(
            IReadOnlyList<(int Node, float Distance)> nodes,
            SnipjackRoamVisitMemory memory,
            float now,
            Random rng,
            int budget,
            List<SnipjackRoamCandidate> shortlist)
        {
            shortlist.Clear();
            if (budget <= 0)
            {
                return;
            }

            int eligibleCount = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                var measurement = nodes[i];
                if (measurement.Distance < LongRoamDistanceCap)
                {
                    continue;
                }

                float lastVisit = memory.LastVisit(measurement.Node);
                if (now - lastVisit < RevisitWindow)
                {
                    continue;
                }

                var candidate = new SnipjackRoamCandidate(measurement.Node, measurement.Distance, lastVisit);
                eligibleCount++;
                if (shortlist.Count < budget)
                {
                    shortlist.Add(candidate);
                    continue;
                }

                // Reservoir sampling: with budget 2, the third eligible node draws from 0..2 and
                // replaces a slot on 0 or 1, so each of the three stays with probability 2/3.
                int replacement = rng.Next(eligibleCount);
                if (replacement < budget)
                {
                    shortlist[replacement] = candidate;
                }
            }

            // Fisher-Yates shuffle so the tier's order does not follow the order of nodes.
            for (int i = shortlist.Count - 1; i > 0; i--)
            {
                int source = rng.Next(i + 1);
                var held = shortlist[i];
                shortlist[i] = shortlist[source];
                shortlist[source] = held;
            }

            if (shortlist.Count == budget)
            {
                return;
            }

            // Tier two: non-recent nodes strictly between CloseFlatRange and LongRoamDistanceCap,
            // kept farthest first.
            int fallbackStart = shortlist.Count;
            for (int i = 0; i < nodes.Count; i++)
            {
                var measurement = nodes[i];
                if (measurement.Distance <= CloseFlatRange || measurement.Distance >= LongRoamDistanceCap)
                {
                    continue;
                }

                float lastVisit = memory.LastVisit(measurement.Node);
                if (now - lastVisit < RevisitWindow)
                {
                    continue;
                }

                InsertOrdered(
                    shortlist,
                    new SnipjackRoamCandidate(measurement.Node, measurement.Distance, lastVisit),
                    fallbackStart,
                    budget,
                    recent: false);
            }

            if (shortlist.Count == budget)
            {
                return;
            }

            // Tier three: recent nodes beyond CloseFlatRange at any distance, ordered oldest visit
            // first.
            int recentStart = shortlist.Count;
            for (int i = 0; i < nodes.Count; i++)
            {
                var measurement = nodes[i];
                if (measurement.Distance <= CloseFlatRange)
                {
                    continue;
                }

                float lastVisit = memory.LastVisit(measurement.Node);
                if (!(now - lastVisit < RevisitWindow))
                {
                    continue;
                }

                InsertOrdered(
                    shortlist,
                    new SnipjackRoamCandidate(measurement.Node, measurement.Distance, lastVisit),
                    recentStart,
                    budget,
                    recent: true);
            }
        }

        /// <summary>
        /// Inserts into the sorted region from start onward, after entries with an equal key, so
        /// ties keep arrival order. Entries before start are not moved or removed.
        /// </summary>
        private static void InsertOrdered(
            List<SnipjackRoamCandidate> shortlist,
            SnipjackRoamCandidate candidate,
            int start,
            int budget,
            bool recent)
        {
            int insertAt = start;
            while (insertAt < shortlist.Count &&
                   (recent
                       ? shortlist[insertAt].LastVisit <= candidate.LastVisit
                       : shortlist[insertAt].FlatDistance >= candidate.FlatDistance))
            {
                insertAt++;
            }

            if (insertAt >= budget)
            {
                return;
            }

            // The evicted last entry sits at or after insertAt, so it belongs to the current tier
            // and ranks no better than the candidate.
            if (shortlist.Count == budget)
            {
                shortlist.RemoveAt(budget - 1);
            }

            shortlist.Insert(insertAt, candidate);
        }

        /// <summary>
        /// Reason 1: first reachable non-recent probe at least LongRoamDistanceCap away; 2:
        /// farthest other non-recent probe; 3: probe with the oldest recent visit; (-1, 0) when
        /// every probe is unreachable or closer than MinimumProbeDistance.
        /// </summary>
        internal static (int Node, int Reason) Choose(
            IReadOnlyList<(int Node, float FlatDistance, bool Reachable)> probes,
            SnipjackRoamVisitMemory memory,
            float now)
        {
            int fresh = -1;
            float freshDistance = -1f;
            int oldest = -1;
            float oldestVisit = float.PositiveInfinity;

            for (int i = 0; i < probes.Count; i++)
            {
                var probe = probes[i];
                if (!probe.Reachable || probe.FlatDistance < MinimumProbeDistance)
                {
                    continue;
                }

                float lastVisit = memory.LastVisit(probe.Node);
                // Negated so a NaN lastVisit, from a node not in memory, takes the non-recent
                // branch.
                if (!(now - lastVisit < RevisitWindow))
                {
                    if (probe.FlatDistance >= LongRoamDistanceCap)
                    {
                        return (probe.Node, 1);
                    }

                    if (probe.FlatDistance > freshDistance)
                    {
                        freshDistance = probe.FlatDistance;
                        fresh = probe.Node;
                    }
                    continue;
                }

                if (lastVisit < oldestVisit)
                {
                    oldestVisit = lastVisit;
                    oldest = probe.Node;
                }
            }

            // A non-recent probe at 10 wins over a probe visited 50 seconds ago.
            if (fresh >= 0)
            {
                return (fresh, 2);
            }

            return oldest >= 0 ? (oldest, 3) : (-1, 0);
        }
    }
}
