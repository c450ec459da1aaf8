/*
 * Builds a flat, index-based snapshot of the generated dungeon and a walkable-area graph for the
 * Type05 robot, then answers lookups against it. Build reads tiles, then the doorways those tiles
 * used, then places areas on the NavMesh at AI nodes and at doorway midpoints, and finally joins
 * areas that share a tile and can reach each other along the NavMesh. All state is static and
 * shared. Dungeon objects are held only while Build runs, and the plain lists of bounds, points
 * and indices last until the next Build or Clear.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex.World;

internal static class Type05LevelFacts
{
    internal const float SnapUnits = 64f;
    const float JoinUnits = 700f;
    const float JoinEndRise = 0.5f;
    static readonly List<Bounds> Boxes = new();
    static readonly List<string> TileNames = new();
    /// <summary>
    /// DoorwayPoints, DoorwayTiles and DoorwayPeers run in parallel with one entry per distinct
    /// doorway, and -1 marks a tile or peer that could not be indexed.
    /// </summary>
    static readonly List<Vector3> DoorwayPoints = new();
    static readonly List<int> DoorwayTiles = new();
    static readonly List<int> DoorwayPeers = new();
    /// <summary>
    /// Area lists run in parallel as well; AreaOtherTiles is filled only during Build and stays -1
    /// for node areas.
    /// </summary>
    static readonly List<Vector3> AreaPoints = new();
    static readonly List<int> AreaTiles = new();
    /// <summary>
    /// Compressed adjacency: area a's neighbours are Joins[JoinStarts[a]] up to Joins[JoinStarts[a
    /// + 1]], nearest first, and JoinStarts ends with one extra closing entry.
    /// </summary>
    static readonly List<int> JoinStarts = new();
    static readonly List<int> Joins = new();
    /// <summary>
    /// Scratch lookups used only inside Build and emptied in its finally block.
    /// </summary>
    static readonly List<Tile> TileObjects = new();
    static readonly Dictionary<Tile, int> TileIndices = new();
    static readonly List<Doorway> DoorwayObjects = new();
    static readonly Dictionary<Doorway, int> DoorwayIndices = new();
    static readonly List<int> AreaOtherTiles = new();
    static readonly List<Join> Pairs = new();
    static readonly List<float> JoinMetres = new();
    static bool _built;
    /// <summary>
    /// Counts successful builds and is not reset by Forget, so each rebuild produces a new
    /// Generation value.
    /// </summary>
    static int _builds;

    /// <summary>
    /// One undirected pair of joined areas and the straight-line distance between them.
    /// </summary>
    readonly struct Join
    {
        public readonly int A, B;
        public readonly float Metres;

        public Join(int a, int b, float metres)
        {
            A = a;
            B = b;
            Metres = metres;
        }
    }

    internal static int TileCount => Boxes.Count;
    internal static int DoorwayCount => DoorwayPoints.Count;
    internal static int AreaCount => AreaPoints.Count;
    /// <summary>
    /// Zero while nothing is held, so a stored nonzero generation that no longer matches shows the
    /// indices belong to an older build.
    /// </summary>
    internal static int Generation => _built ? _builds : 0;

    internal static Bounds TileBounds(int tile) => Boxes[tile];

    internal static string TileName(int tile) => TileNames[tile];

    // World tiles overlap: a prop tile's box lies wholly inside a corridor's. The
    // smallest containing box is the one that matches the collider under a foot.
    internal static int TileOf(Vector3 point)
    {
        var best = -1;
        var bestVolume = float.PositiveInfinity;
        for (var i = 0; i < Boxes.Count; i++)
        {
            var box = Boxes[i];
            if (!box.Contains(point)) continue;
            var size = box.size;
            var volume = size.x * size.y * size.z;
            // Strict less-than keeps the earlier tile when volumes tie, and -1 comes back when no
            // box contains the point.
            if (volume < bestVolume)
            {
                bestVolume = volume;
                best = i;
            }
        }
        return best;
    }

    internal static Vector3 DoorwayPoint(int doorway) => DoorwayPoints[doorway];
    internal static int DoorwayTile(int doorway) => DoorwayTiles[doorway];
    internal static int DoorwayPeer(int doorway) => DoorwayPeers[doorway];

    internal static Vector3 AreaPoint(int area) => AreaPoints[area];
    internal static int AreaTile(int area) => AreaTiles[area];

    /// <summary>
    /// Copies at most into.Length neighbours, nearest first, and returns how many were copied. This
    /// works only while facts are held, because Forget leaves JoinStarts empty.
    /// </summary>
    internal static int Neighbours(int area, int[] into)
    {
        var start = JoinStarts[area];
        var count = Math.Min(JoinStarts[area + 1] - start, into.Length);
        for (var i = 0; i < count; i++) into[i] = Joins[start + i];
        return count;
    }

    internal static void Build(RoundManager round)
    {
        // Clearing first means a failed build can never mix with the previous level's data. The
        // catch clears everything again and returns before the success log.
        Forget();
        var joinCount = 0;
        try
        {
            // This one mask is reused by every NavMesh query below, so nodes, doorways and joins
            // all see the same walkable areas.
            var mask = RobotAreaMask(round);
            ReadTiles(round);
            ReadDoorways();
            // Order matters here. Doorways need tile indices, areas need both, and node areas must
            // come before doorway areas to keep the low indices.
            AddNodeAreas(round, mask);
            AddDoorwayAreas(mask);
            joinCount = JoinAreas(mask);
            _built = true;
            _builds++;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[Type05] level facts failed; holding none this round: {exception}");
            Forget();
            return;
        }
        finally
        {
            // Managed objects must not outlive the build: a held Tile keeps its whole dungeon.
            TileObjects.Clear(); TileIndices.Clear();
            DoorwayObjects.Clear(); DoorwayIndices.Clear();
            AreaOtherTiles.Clear();
            Pairs.Clear(); JoinMetres.Clear();
        }
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] level facts built at {Time.timeAsDouble:F3}: tiles {Boxes.Count} doorways {DoorwayPoints.Count} areas {AreaPoints.Count} joins {joinCount}"));
    }

    internal static void Clear(string reason)
    {
        var held = _built;
        Forget();
        // Logs only when facts were actually held, so repeated clears stay quiet.
        if (held)
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] level facts cleared at {Time.timeAsDouble:F3} ({reason})"));
    }

    static void Forget()
    {
        Boxes.Clear();
        TileNames.Clear();
        DoorwayPoints.Clear();
        DoorwayTiles.Clear();
        DoorwayPeers.Clear();
        AreaPoints.Clear();
        AreaTiles.Clear();
        JoinStarts.Clear();
        Joins.Clear();
        _built = false;
    }

    static int RobotAreaMask(RoundManager round)
    {
        var agent = Plugin.Type05Prefab.GetComponent<NavMeshAgent>();
        // Combines the prefab agent's own area mask with the round manager's size-limit lookup for
        // the Type05 enemy type.
        return round.GetLayermaskForEnemySizeLimit(Plugin.Type05EnemyType, true, agent.areaMask);
    }

    // AllTiles preserves insertion order, which for a finished dungeon is placement order:
    // the same every client computes, so an index names the same tile everywhere.
    static void ReadTiles(RoundManager round)
    {
        var dungeon = round.dungeonGenerator != null && round.dungeonGenerator.Generator != null
            ? round.dungeonGenerator.Generator.CurrentDungeon : null;
        // Without a generator or dungeon the lists stay empty, and later steps find nothing to
        // read.
        if (dungeon == null) return;
        for (var i = 0; i < dungeon.AllTiles.Count; i++)
        {
            var tile = dungeon.AllTiles[i];
            // Null tiles are skipped, so a tile's index counts only the non-null tiles before it.
            if (tile == null) continue;
            TileIndices[tile] = TileObjects.Count;
            TileObjects.Add(tile);
            Boxes.Add(tile.Bounds);
            TileNames.Add(tile.name);
        }
    }

    // UsedDoorways is each tile's own record of the seams it used.
    static void ReadDoorways()
    {
        for (var i = 0; i < TileObjects.Count; i++)
        {
            var doorways = TileObjects[i].UsedDoorways;
            if (doorways == null) continue;
            for (var j = 0; j < doorways.Count; j++)
            {
                var doorway = doorways[j];
                // A doorway named by two tiles is registered once, and its tile comes from the
                // doorway itself rather than from the listing tile.
                if (doorway == null || DoorwayIndices.ContainsKey(doorway)) continue;
                DoorwayIndices[doorway] = DoorwayObjects.Count;
                DoorwayObjects.Add(doorway);
                DoorwayPoints.Add(doorway.transform.position);
                DoorwayTiles.Add(IndexOf(doorway.Tile));
            }
        }
        // Peers are resolved in a second pass so a doorway can point at one registered later; an
        // unconnected or unregistered peer becomes -1.
        for (var i = 0; i < DoorwayObjects.Count; i++)
        {
            var peer = DoorwayObjects[i].ConnectedDoorway;
            DoorwayPeers.Add(peer != null && DoorwayIndices.TryGetValue(peer, out var index) ? index : -1);
        }
    }

    static int IndexOf(Tile tile)
        => tile != null && TileIndices.TryGetValue(tile, out var index) ? index : -1;

    // Nodes first, so they earn the low indices and stay the fallback landings. A node
    // buried in a wall snaps to the far side of it; the node's own tile decides whose.
    static void AddNodeAreas(RoundManager round, int mask)
    {
        var nodes = round.insideAINodes;
        if (nodes == null) return;
        var reach = Type05BodyTuning.Metres(SnapUnits);
        for (var i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            if (node == null) continue;
            // Nodes with no NavMesh within reach are dropped, so there can be fewer areas than
            // nodes.
            if (!NavMesh.SamplePosition(node.transform.position, out var hit, reach, mask)) continue;
            var tile = IndexOf(node.GetComponentInParent<Tile>());
            // For a node under no indexed tile, the smallest box containing the snapped point
            // decides, and that can still give -1.
            if (tile < 0) tile = TileOf(hit.position);
            AddArea(hit.position, tile, -1);
        }
    }

    // A doorway area belongs to both tiles it joins, so the join below reaches across.
    static void AddDoorwayAreas(int mask)
    {
        var reach = Type05BodyTuning.Metres(SnapUnits);
        for (var i = 0; i < DoorwayPeers.Count; i++)
        {
            var peer = DoorwayPeers[i];
            // Each connected pair is handled once, from its lower index. A peer of -1 also fails
            // this test, so unconnected doorways add no area.
            if (peer <= i) continue;
            if (!NavMesh.SamplePosition(0.5f * (DoorwayPoints[i] + DoorwayPoints[peer]), out var hit, reach, mask))
                continue;
            AddArea(hit.position, DoorwayTiles[i], DoorwayTiles[peer]);
        }
    }

    static void AddArea(Vector3 point, int tile, int otherTile)
    {
        AreaPoints.Add(point);
        AreaTiles.Add(tile);
        AreaOtherTiles.Add(otherTile);
    }

    static int JoinAreas(int mask)
    {
        var reach = Type05BodyTuning.Metres(JoinUnits);
        // Every pair is tested once with a < b, so the cost grows with the square of the area
        // count.
        for (var a = 0; a < AreaPoints.Count; a++)
        {
            var pa = AreaPoints[a];
            for (var b = a + 1; b < AreaPoints.Count; b++)
            {
                if (!ShareTile(a, b)) continue;
                var pb = AreaPoints[b];
                var distance = Vector3.Distance(pa, pb);
                if (distance > reach) continue;
                // NavMesh.Raycast returns true when something stops the ray before pb, so only an
                // unobstructed straight walk joins the pair.
                if (NavMesh.Raycast(pa, pb, out var hit, mask)) continue;
                // Rejects a ray that ends more than JoinEndRise metres above or below pb.
                if (Mathf.Abs(hit.position.y - pb.y) > JoinEndRise) continue;
                Pairs.Add(new Join(a, b, distance));
            }
        }
        // Example: pairs (0,1,3 m) and (0,2,1 m) give area 0 the list [2,1], areas 1 and 2 the
        // list [0], and JoinStarts [0,2,3,4].
        for (var a = 0; a < AreaPoints.Count; a++)
        {
            var start = Joins.Count;
            JoinStarts.Add(start);
            for (var i = 0; i < Pairs.Count; i++)
            {
                var pair = Pairs[i];
                var other = pair.A == a ? pair.B : pair.B == a ? pair.A : -1;
                if (other < 0) continue;
                var at = Joins.Count;
                Joins.Add(other); JoinMetres.Add(pair.Metres);
                // Insertion sort keeps each area's neighbours in ascending distance, and equal
                // distances keep pair order.
                while (at > start && JoinMetres[at - 1] > pair.Metres)
                {
                    Joins[at] = Joins[at - 1]; JoinMetres[at] = JoinMetres[at - 1];
                    at--;
                }
                Joins[at] = other; JoinMetres[at] = pair.Metres;
            }
        }
        // The closing entry lets Neighbours read JoinStarts[area + 1] for the last area.
        JoinStarts.Add(Joins.Count);
        // Counts undirected pairs; Joins holds twice as many entries because each pair is listed
        // from both ends.
        return Pairs.Count;
    }

    static bool ShareTile(int a, int b)
    {
        var ta = AreaTiles[a];
        var tb = AreaOtherTiles[a];
        var ua = AreaTiles[b];
        var ub = AreaOtherTiles[b];
        // The -1 guard applies only to a's tiles, and that is enough because a real index never
        // equals -1. Example: node area (3,-1) and doorway area (3,5) share tile 3.
        return (ta >= 0 && (ta == ua || ta == ub)) || (tb >= 0 && (tb == ua || tb == ub));
    }
}
