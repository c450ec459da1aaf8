using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// The server's side of the cues: it draws each random node's choice by weight and a seed, so
/// the leaves it sends are the ones every client plays, and it numbers the audio events.
/// </summary>
internal sealed class Type05CueHost(Type05CueCatalogue catalogue, Random random)
{
    private int[] _picks = Array.Empty<int>();
    private ulong _lastEvent;

    /// <summary>False when the draw leaves the cue with nothing to play.</summary>
    public bool TryResolve(int cue, double time, List<Type05CueLeafChoice> leaves, out ushort seed)
    {
        int count = catalogue.RandomCount(cue);
        if (_picks.Length < count) _picks = new int[count];
        for (int r = 0; r < count; r++)
        {
            double total = 0d;
            int options = catalogue.RandomChildCount(cue, r);
            for (int o = 0; o < options; o++) total += Math.Max(0d, catalogue.RandomWeight(cue, r, o));
            // A random node whose options all weigh nothing plays none of them.
            int pick = -1;
            double roll = random.NextDouble() * total;
            for (int o = 0; o < options && total > 0d; o++)
            {
                double weight = Math.Max(0d, catalogue.RandomWeight(cue, r, o));
                if (weight > 0d && (roll < weight || pick < 0)) pick = o;
                if (roll < weight) break;
                roll -= weight;
            }
            _picks[r] = pick;
        }
        // 1..65535: a seed is never zero.
        seed = (ushort)random.Next(1, 65536);
        leaves.Clear();
        catalogue.Decode(cue, _picks, seed, leaves);
        return leaves.Count > 0;
    }

    public ulong NextEventId() => ++_lastEvent;

    public void Reset() => _lastEvent = 0;
}
