/*
 * Picks roam goals for a passenger from a list of points, working in passes over a
 * PassengerRoamMemory that records which node indices are struck. Rank lists the unstruck, finite
 * nodes that lie 4 to 60 m from self, ordered by the memory's comparer. When none remain, Rank
 * starts a new pass and lists again. Commit strikes the chosen node and its neighbours within 5 m,
 * while Reject strikes only the node. The memory's node count must match the list, or Rank resets
 * it and Commit ignores the call.
 */
using System;
using System.Collections.Generic;

namespace PriveZa.AI;

internal static class PassengerRoamPolicy
{
    public const float PrecisionRadius = 5f;
    public const float MinGoalDistance = 4f;
    public const float MaxGoalDistance = 60f;
    public const float GoalTimeoutSeconds = 16f;
    public const int ProbeBudget = 16;

    /// <summary>
    /// Returns true only when the current pass had no candidates and a fresh pass was begun; ranked
    /// is refilled either way and can still be empty if no node lies in range.
    /// </summary>
    public static bool Rank(
        RoamPoint self,
        IReadOnlyList<RoamPoint> nodes,
        PassengerRoamMemory memory,
        List<int> ranked)
    {
        ranked.Clear();
        int count = nodes == null ? 0 : nodes.Count;
        if (count == 0 || !IsFinite(self))
        {
            return false;
        }

        // Memory built from a list of another length is discarded, and a new pass begins around
        // self.
        if (!memory.InProgress || memory.NodeCount != count)
        {
            memory.Clear();
            BeginPass(self, nodes, memory);
        }

        Collect(self, nodes, memory, ranked);
        if (ranked.Count > 0)
        {
            return false;
        }

        BeginPass(self, nodes, memory);
        Collect(self, nodes, memory, ranked);
        return true;
    }

    public static void Commit(
        int node,
        IReadOnlyList<RoamPoint> nodes,
        PassengerRoamMemory memory)
    {
        if (nodes == null
            || node < 0
            || node >= nodes.Count
            || nodes.Count != memory.NodeCount)
        {
            return;
        }

        RoamPoint point = nodes[node];
        // The node is struck even when its position is not finite, so it cannot be offered again
        // this pass.
        memory.Strike(node);
        if (!IsFinite(point))
        {
            return;
        }

        StrikeWithin(point, nodes, memory);
    }

    public static void Reject(int node, PassengerRoamMemory memory)
    {
        memory.Strike(node);
    }

    private static void BeginPass(
        RoamPoint self,
        IReadOnlyList<RoamPoint> nodes,
        PassengerRoamMemory memory)
    {
        memory.BeginPass(nodes.Count);
        // Points within 5 m of the passenger are struck at the start of each pass, so a goal it
        // already stands near is not offered.
        StrikeWithin(self, nodes, memory);
    }

    private static void StrikeWithin(
        RoamPoint center,
        IReadOnlyList<RoamPoint> nodes,
        PassengerRoamMemory memory)
    {
        for (int i = 0; i < nodes.Count; i++)
        {
            RoamPoint point = nodes[i];
            if (IsFinite(point)
                && DistanceSquared(center, point)
                    <= PrecisionRadius * PrecisionRadius)
            {
                memory.Strike(i);
            }
        }
    }

    private static void Collect(
        RoamPoint self,
        IReadOnlyList<RoamPoint> nodes,
        PassengerRoamMemory memory,
        List<int> ranked)
    {
        ranked.Clear();
        for (int i = 0; i < nodes.Count; i++)
        {
            if (memory.IsStruck(i))
            {
                continue;
            }

            RoamPoint point = nodes[i];
            if (!IsFinite(point))
            {
                continue;
            }

            // Range is tested on squared distances: 4 m and 60 m become 16 and 3600, so a node 3 m
            // away (9) is skipped and one 10 m away (100) is kept.
            float distanceSquared = DistanceSquared(self, point);
            if (distanceSquared < MinGoalDistance * MinGoalDistance
                || distanceSquared > MaxGoalDistance * MaxGoalDistance)
            {
                continue;
            }

            // The squared distance is stored before sorting because memory.Order is the comparer
            // that orders the indices.
            memory.SetDistanceSquared(i, distanceSquared);
            ranked.Add(i);
        }

        if (ranked.Count > 1)
        {
            ranked.Sort(memory.Order);
        }
    }

    private static float DistanceSquared(RoamPoint a, RoamPoint b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return (dx * dx) + (dy * dy) + (dz * dz);
    }

    private static bool IsFinite(RoamPoint point)
    {
        return IsFinite(point.X)
            && IsFinite(point.Y)
            && IsFinite(point.Z);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
