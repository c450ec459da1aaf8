/*
 * Records, for the current pass over a node set, which nodes have been struck, and offers a
 * comparer ordering node indices by squared distances written through SetDistanceSquared.
 * BeginPass must run before Strike or SetDistanceSquared for a node count; arrays grow but never
 * shrink, and Clear only resets counters.
 */
using System.Collections.Generic;

namespace PriveZa.AI;

// Per-pass record of which nodes have been struck, with an ordering of node
// indices by their squared distance.
internal sealed class PassengerRoamMemory
{
    private bool[] _struck = new bool[0];
    private float[] _distanceSquared = new float[0];
    private int _nodeCount;
    private int _pass;
    private int _struckCount;

    public PassengerRoamMemory()
    {
        Order = new DistanceOrder(this);
    }

    public int StruckCount => _struckCount;

    public int Pass => _pass;

    public int NodeCount => _nodeCount;

    public bool InProgress => _pass > 0;

    public bool IsStruck(int node) => node >= 0 && node < _nodeCount && _struck[node];

    public void Clear()
    {
        _pass = 0;
        _nodeCount = 0;
        _struckCount = 0;
    }

    /// <summary>
    /// No bounds check, and reused arrays keep earlier distances until rewritten.
    /// </summary>
    internal void SetDistanceSquared(int node, float value)
    {
        _distanceSquared[node] = value;
    }

    /// <summary>
    /// Growing reallocates both arrays and loses earlier distances; otherwise only the first
    /// nodeCount struck flags are cleared.
    /// </summary>
    internal void BeginPass(int nodeCount)
    {
        if (_struck.Length < nodeCount)
        {
            _struck = new bool[nodeCount];
            _distanceSquared = new float[nodeCount];
        }
        else
        {
            System.Array.Clear(_struck, 0, nodeCount);
        }

        _nodeCount = nodeCount;
        _struckCount = 0;
        _pass++;
    }

    /// <summary>
    /// Out-of-range and repeated strikes are ignored, so StruckCount counts distinct nodes.
    /// </summary>
    internal void Strike(int node)
    {
        if (node < 0 || node >= _nodeCount || _struck[node])
        {
            return;
        }

        _struck[node] = true;
        _struckCount++;
    }

    internal readonly IComparer<int> Order;

    private sealed class DistanceOrder : IComparer<int>
    {
        private readonly PassengerRoamMemory _memory;

        public DistanceOrder(PassengerRoamMemory memory)
        {
            _memory = memory;
        }

        /// <summary>
        /// Equal distances fall back to index order for a strict total order; e.g. nodes 2 and 5 at
        /// equal distance sort 2 first.
        /// </summary>
        public int Compare(int a, int b)
        {
            var distances = _memory._distanceSquared;
            var comparison = distances[a].CompareTo(distances[b]);
            return comparison != 0 ? comparison : a.CompareTo(b);
        }
    }
}

internal readonly struct RoamPoint
{
    public RoamPoint(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public readonly float X;

    public readonly float Y;

    public readonly float Z;
}
