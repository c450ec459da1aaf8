using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// The cue tables as played: cues by name, their graphs' random choices, the sound files they
/// reach, and the sound events stamped on each clip. A cue resolves to leaves: one wave file each,
/// with the delay, volume and pitch its path through the graph gives.
/// </summary>
internal sealed class Type05CueCatalogue
{
    internal const string FootstepCueName = "Type5_TestFootstep";

    private readonly List<Type05RawCue> _cues;
    private readonly Dictionary<string, int> _byName = new(StringComparer.Ordinal);
    private readonly List<string> _files = new();
    private readonly List<float> _durations = new();
    private readonly Dictionary<string, int> _fileIndex = new(StringComparer.Ordinal);
    private readonly Type05RawNode[][] _randoms;
    private readonly int[] _maxLeaves;
    private readonly float[] _stops;
    private readonly Type05ClipSoundEvent[][] _clipEvents = new Type05ClipSoundEvent[Type05ClipPlan.ClipCount][];

    public Type05CueCatalogue(Type05RawTables tables)
    {
        _cues = tables.Cues;
        _stops = Array.ConvertAll(tables.DistanceStops, s => Type05AudioRules.CentimetresToMetres(s));
        _randoms = new Type05RawNode[_cues.Count][];
        _maxLeaves = new int[_cues.Count];
        for (int cue = 0; cue < _cues.Count; cue++)
        {
            Type05RawCue raw = _cues[cue];
            _byName[raw.Name] = cue;
            var randoms = new List<Type05RawNode>();
            foreach (Type05RawNode node in raw.Nodes.Values)
            {
                foreach (int child in node.Children)
                {
                    if (!raw.Nodes.ContainsKey(child)) throw new Type05CueDataException("cue '" + raw.Name + "' node " + node.Id + ": child " + child + " is not a node.");
                }
                if (node.Kind == Type05NodeKind.Random) randoms.Add(node);
                if (node.Kind == Type05NodeKind.WavePlayer && !_fileIndex.ContainsKey(node.File))
                {
                    _fileIndex[node.File] = _files.Count;
                    _files.Add(node.File);
                    _durations.Add(node.Duration);
                }
            }
            if (!raw.Nodes.ContainsKey(raw.Root)) throw new Type05CueDataException("cue '" + raw.Name + "': root " + raw.Root + " is not a node.");
            _randoms[cue] = randoms.ToArray();
            _maxLeaves[cue] = Leaves(raw, raw.Root, 0);
        }
        FootstepCue = TryFindCue(FootstepCueName, out int footstep) ? footstep : -1;
        for (int clip = 0; clip < _clipEvents.Length; clip++)
        {
            string state = Type05ClipPlan.StateName((Type05Clip)clip);
            var events = new List<Type05ClipSoundEvent>();
            if (tables.Clips.TryGetValue(state, out List<Type05RawSoundEvent> raw))
            {
                foreach (Type05RawSoundEvent e in raw)
                {
                    if (!TryFindCue(e.Cue, out int cue)) throw new Type05CueDataException("events table clip '" + state + "': cue '" + e.Cue + "' is not in the cues table.");
                    events.Add(new Type05ClipSoundEvent(e.Time, cue, e.Volume, e.Pitch, e.Side));
                }
            }
            // The cursor walks the events in time order.
            events.Sort((a, b) => a.Time.CompareTo(b.Time));
            _clipEvents[clip] = events.ToArray();
        }
    }

    public int Count => _cues.Count;
    public int FileCount => _files.Count;
    /// <summary>The footstep cue, whose crossings also make an in-game noise; -1 when the tables have none.</summary>
    public int FootstepCue { get; }

    public bool TryFindCue(string name, out int cue) => _byName.TryGetValue(name ?? string.Empty, out cue);
    public string CueName(int cue) => _cues[cue].Name;
    public string FileName(int file) => _files[file];
    public float FileDuration(int file) => _durations[file];
    public int MaxLeaves(int cue) => _maxLeaves[cue];
    public float MaxDistance(int cue) => Type05AudioRules.CentimetresToMetres(_cues[cue].MaxDistance);

    /// <summary>The sound events of a clip, in time order; none for a clip outside the table.</summary>
    public Type05ClipSoundEvent[] EventsFor(Type05Clip clip) =>
        (int)clip >= 0 && (int)clip < _clipEvents.Length ? _clipEvents[(int)clip] : Array.Empty<Type05ClipSoundEvent>();

    public int RandomCount(int cue) => _randoms[cue].Length;
    public int RandomChildCount(int cue, int random) => _randoms[cue][random].Children.Length;
    public double RandomWeight(int cue, int random, int option) => _randoms[cue][random].Values[option];

    /// <summary>
    /// The leaves of a cue for one choice per random node (picks[i] for the cue's i-th random node,
    /// -1 for none); delays and modulations draw from the seed, so every peer decodes the same leaves.
    /// </summary>
    public void Decode(int cue, int[] picks, ushort seed, List<Type05CueLeafChoice> leaves)
    {
        Type05RawCue raw = _cues[cue];
        var draw = new Random(seed);
        Walk(cue, raw.Root, picks, draw, 0f, (float)raw.Volume, 1f, leaves);
    }

    /// <summary>
    /// A leaf's gain at a listener distance in metres: the cue's distance gains between the
    /// stops, times the cross-fade of every distance node on the leaf's path.
    /// </summary>
    public float Gain(int cue, ushort path, float distance)
    {
        Type05RawCue raw = _cues[cue];
        float gain = raw.DistanceGains == null ? 1f : Interpolate(raw.DistanceGains, distance);
        return gain * Fade(raw, raw.Root, path, distance);
    }

    private float Interpolate(float[] gains, float distance)
    {
        if (gains.Length == 0) return 1f;
        if (distance <= _stops[0]) return gains[0];
        for (int i = 1; i < gains.Length; i++)
        {
            if (distance > _stops[i]) continue;
            float span = _stops[i] - _stops[i - 1];
            return span <= 0f ? gains[i] : gains[i - 1] + (gains[i] - gains[i - 1]) * (distance - _stops[i - 1]) / span;
        }
        return gains[gains.Length - 1];
    }

    // The product of the cross-fades between this node and the leaf; -1 when the leaf is not below it.
    private static float Fade(Type05RawCue raw, int id, ushort path, float distance)
    {
        Type05RawNode node = raw.Nodes[id];
        if (node.Kind == Type05NodeKind.WavePlayer) return node.Id == path ? 1f : -1f;
        for (int i = 0; i < node.Children.Length; i++)
        {
            float below = Fade(raw, node.Children[i], path, distance);
            if (below < 0f) continue;
            return node.Kind == Type05NodeKind.DistanceCrossFade ? below * node.Fades[i].Gain(distance) : below;
        }
        return -1f;
    }

    private static int Leaves(Type05RawCue raw, int id, int depth)
    {
        if (depth > raw.Nodes.Count) throw new Type05CueDataException("cue '" + raw.Name + "': the node graph loops.");
        Type05RawNode node = raw.Nodes[id];
        if (node.Kind == Type05NodeKind.WavePlayer) return 1;
        int total = 0;
        foreach (int child in node.Children)
        {
            int below = Leaves(raw, child, depth + 1);
            // A random node plays one of its children, so it needs room for its largest.
            total = node.Kind == Type05NodeKind.Random ? Math.Max(total, below) : total + below;
        }
        return total;
    }

    private void Walk(int cue, int id, int[] picks, Random draw, float delay, float volume, float pitch, List<Type05CueLeafChoice> leaves)
    {
        Type05RawNode node = _cues[cue].Nodes[id];
        switch (node.Kind)
        {
            case Type05NodeKind.WavePlayer:
                leaves.Add(new Type05CueLeafChoice { Path = (ushort)node.Id, File = (ushort)_fileIndex[node.File], Delay = delay, Volume = volume, Pitch = pitch });
                return;
            case Type05NodeKind.Random:
                int pick = picks != null ? picks[Array.IndexOf(_randoms[cue], node)] : -1;
                if (pick >= 0 && pick < node.Children.Length) Walk(cue, node.Children[pick], picks, draw, delay, volume, pitch, leaves);
                return;
            case Type05NodeKind.Mixer:
                for (int i = 0; i < node.Children.Length; i++) Walk(cue, node.Children[i], picks, draw, delay, volume * (float)node.Values[i], pitch, leaves);
                return;
            case Type05NodeKind.Delay:
                delay += (float)(node.Min + (node.Max - node.Min) * draw.NextDouble());
                break;
            case Type05NodeKind.Modulator:
                volume *= (float)(node.Min + (node.Max - node.Min) * draw.NextDouble());
                pitch *= (float)(node.PitchMin + (node.PitchMax - node.PitchMin) * draw.NextDouble());
                break;
            case Type05NodeKind.Enveloper:
                // The envelopes are taken at the cue's start.
                volume *= node.VolumeCurve.Evaluate(0f);
                pitch *= node.PitchCurve.Evaluate(0f);
                break;
        }
        foreach (int child in node.Children) Walk(cue, child, picks, draw, delay, volume, pitch, leaves);
    }
}
