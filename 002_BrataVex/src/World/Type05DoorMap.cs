/*
 * Groups the level's DoorLock leaves into door groups, each a leaf plus its mutual twin. It also
 * works out each group's geometry in its frame and ties groups to doorways and to single-exit
 * rooms. Type05DoorMap caches the groups in static lists indexed by position, network id and leaf.
 * It rebuilds them whenever Type05LevelFacts reports a new nonzero generation, and its lookups and
 * queries other than Count and Group call EnsureBuilt first. During the build, each one-exit
 * room's group turns its normal toward that room, and every other group with geometry follows its
 * frame's forward. Type05DoorWatch passes server-side trigger contact with an unlocked, unopened,
 * unheld door to the parent AI.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace BrataVex.World;

/// <summary>
/// Wraps a primary leaf and an optional twin and answers state questions for both. Most flags are
/// true if either leaf qualifies. Spawned and LeafPresent need both leaves, and Welded reads the
/// primary only.
/// </summary>
internal sealed class Type05DoorGroup {
    private const float SeamLift = 1.524f;
    private const float SeamTopClearance = 0.3556f;
    private readonly Bounds _box;

    internal Type05DoorGroup(Type05WeldHold primary, Type05WeldHold twin) {
        PrimaryHold = primary;
        TwinHold = twin;
        Id = primary.Door.NetworkObjectId;
        // Geometry needs a leaf box on the primary, and on the twin when one exists. Without it,
        // Centre, RoomNormal and HalfThickness keep their zero defaults.
        HasGeometry = primary.HasLeafBox && (twin == null || twin.HasLeafBox);
        if (!HasGeometry) return;
        _box = primary.GroupBox(twin);
        var axis = primary.ThicknessAxis;
        Centre = Frame.TransformPoint(_box.center);
        // The combined box is in Frame's local space, and ThicknessAxis is a component index 0, 1
        // or 2. The box's extent on that axis is multiplied by AxisScale for the same axis.
        HalfThickness = _box.extents[axis] * primary.AxisScale(axis);
        var local = Vector3.zero;
        local[axis] = 1f;
        var normal = Frame.TransformDirection(local);
        // The normal is flattened onto the horizontal plane. If the thickness axis maps to
        // vertical, almost nothing remains, so Vector3.forward is used instead.
        normal.y = 0f;
        RoomNormal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.forward;
    }

    internal Type05WeldHold PrimaryHold { get; }
    internal Type05WeldHold TwinHold { get; }
    public ulong Id { get; }
    public DoorLock Primary => PrimaryHold.Door;
    public DoorLock? Twin => TwinHold != null ? TwinHold.Door : null;
    public Transform Frame => PrimaryHold.Frame;
    /// <summary>
    /// Doorway index set by the build, or negative: -2 means ambiguous and other negatives mean
    /// unmapped. RoomTile stays -1 unless the group is the single exit of some tile.
    /// </summary>
    public int Doorway { get; internal set; } = -1;
    public int RoomTile { get; internal set; } = -1;
    public string? MapRefusal { get; internal set; }
    public bool HasGeometry { get; }
    public Vector3 Centre { get; }
    public Vector3 RoomNormal { get; private set; }
    public float HalfThickness { get; }
    public bool Spawned => Primary != null && Primary.IsSpawned && (TwinHold == null || Twin != null && Twin.IsSpawned);
    public bool LeafPresent => PrimaryHold.LeafPresent && (TwinHold == null || TwinHold.LeafPresent);
    public bool LeafMoving => PrimaryHold.LeafMoving || TwinHold != null && TwinHold.LeafMoving;
    public bool Locked => Primary != null && Primary.isLocked || Twin != null && Twin.isLocked;
    public bool OpenPicture => PictureOpen(PrimaryHold) || TwinHold != null && PictureOpen(TwinHold);
    public bool DoorOpened => PrimaryHold.DoorOpened || TwinHold != null && TwinHold.DoorOpened;
    public bool Shut => !OpenPicture && !DoorOpened;
    public bool Welded => PrimaryHold.AppliedStatus == Type05DoorStatus.Welded;
    public bool Held => PrimaryHold.Guarded || TwinHold != null && TwinHold.Guarded;
    public bool Sealing => PrimaryHold.SealGuarded || TwinHold != null && TwinHold.SealGuarded;

    public bool Contains(DoorLock door) => door != null && (door == Primary || door == Twin);
    /// <summary>
    /// Signed horizontal distance from Centre along RoomNormal, ignoring height. With Centre
    /// (0,0,0) and normal (0,0,1), the point (3,5,2) gives 2. Positive values lie on the side the
    /// normal was turned to during the build.
    /// </summary>
    public float Depth(Vector3 point) => (point.x - Centre.x) * RoomNormal.x + (point.z - Centre.z) * RoomNormal.z;

    public Vector3 SeamAnchor(float feetY) {
        // Picks the width axis in frame space: thickness axis 0 gives 2, 2 gives 0, and 1 stays 1.
        var index = 2 - PrimaryHold.ThicknessAxis;
        var leaf = _box.center;
        // A lone, unpaired leaf anchors at the box edge farther from the hinge, not at the box
        // centre.
        if (TwinHold == null && !PrimaryHold.PairedLeaves) {
            var hinge = PrimaryHold.Hinge[index];
            leaf[index] = Mathf.Abs(_box.min[index] - hinge) > Mathf.Abs(_box.max[index] - hinge) ? _box.min[index] : _box.max[index];
        }
        var low = leaf;
        low.y = _box.min.y;
        var high = leaf;
        high.y = _box.max.y;
        var world = Frame.TransformPoint(leaf);
        // Height is feet plus SeamLift, kept between the leaf's world bottom and its top less
        // SeamTopClearance. Feet 0 with bottom 0 and top 2.1 gives 1.524, while a top of 1.8
        // lowers it to 1.4444. The point is returned in Frame's local space.
        world.y = Mathf.Clamp(feetY + SeamLift, Frame.TransformPoint(low).y, Frame.TransformPoint(high).y - SeamTopClearance);
        return Frame.InverseTransformPoint(world);
    }

    public void Close() {
        PrimaryHold.CloseNetworked();
        if (TwinHold != null) TwinHold.CloseNetworked();
    }

    public void Open() {
        PrimaryHold.OpenNetworked();
        if (TwinHold != null) TwinHold.OpenNetworked();
    }

    public void Unlock() {
        PrimaryHold.UnlockNetworked();
        if (TwinHold != null) TwinHold.UnlockNetworked();
    }

    internal void FaceRoom(Vector3 roomMiddle) {
        // Flips the normal when the room middle lies behind it, so Depth is positive toward the
        // room.
        if (Vector3.Dot(roomMiddle - Centre, RoomNormal) < 0) RoomNormal = -RoomNormal;
    }

    internal void FaceForward() {
        // Used when no room is known: the normal is made to agree with the frame's forward
        // direction.
        if (Vector3.Dot(Frame.forward, RoomNormal) < 0) RoomNormal = -RoomNormal;
    }

    private static bool PictureOpen(Type05WeldHold hold) => hold.Picture != null && hold.Picture.isBool && hold.Picture.boolValue;
}

internal static class Type05DoorMap {
    /// <summary>
    /// Groups, _centres and _usable are parallel arrays, so index i refers to the same group in
    /// each. Each query rewrites _usable before it reads it.
    /// </summary>
    private static readonly List<Type05DoorGroup> Groups = [];
    private static readonly Dictionary<ulong, Type05DoorGroup> ById = [];
    private static readonly Dictionary<DoorLock, Type05DoorGroup> ByDoor = [];
    /// <summary>
    /// Scratch results for NearestCandidates. SealCandidates reads picks back through these two
    /// slots, so into needs room for as many as it returns.
    /// </summary>
    private static readonly int[] Picked = new int[2];
    private static readonly StringBuilder Line = new();
    private static Type05Point[] _centres = Array.Empty<Type05Point>();
    private static bool[] _usable = Array.Empty<bool>();
    /// <summary>
    /// Level generation the cache was built for. A value of 0 means nothing is built, and Forget
    /// resets it so the next EnsureBuilt rebuilds.
    /// </summary>
    private static int _generation;

    internal static int Count => Groups.Count;
    internal static Type05DoorGroup Group(int index) => Groups[index];

    internal static bool EnsureBuilt() {
        var generation = Type05LevelFacts.Generation;
        // Generation 0 means there are no level facts, so callers get empty results: 0 candidates,
        // null groups or infinite distances.
        if (generation == 0) return false;
        if (generation != _generation) Build(generation);
        return true;
    }

    internal static Type05DoorGroup Find(ulong id) {
        EnsureBuilt();
        return ById.TryGetValue(id, out var group) ? group : null;
    }

    internal static Type05DoorGroup Of(DoorLock door) {
        EnsureBuilt();
        // Unity's overloaded truth test on door also turns a destroyed DoorLock into a null
        // result.
        return door && ByDoor.TryGetValue(door, out var group) ? group : null;
    }

    // Only mapped ordinary leaves that are unlocked and not held.
    internal static int SealCandidates(Vector3 robot, Type05DoorGroup[] into) {
        if (!EnsureBuilt()) return 0;
        var count = Groups.Count;
        for (var i = 0; i < count; i++) {
            var group = Groups[i];
            // A seal candidate must be the single exit of a room, have geometry, be spawned with
            // its leaves present, and be neither locked nor held.
            _usable[i] = group.RoomTile >= 0 && group.HasGeometry && group.Spawned && group.LeafPresent
                && !group.Locked && !group.Held;
        }
        var picked = Type05DoorRules.NearestCandidates(ToPoint(robot), _centres, _usable, count, Picked);
        for (var i = 0; i < picked; i++) into[i] = Groups[Picked[i]];
        return picked;
    }

    internal static Type05DoorGroup RouteDoor(Vector3 pathEnd, ulong skipDoor) {
        if (!EnsureBuilt()) return null;
        var count = Groups.Count;
        for (var i = 0; i < count; i++) {
            var group = Groups[i];
            // Route doors are the opposite case: locked or welded and not sealing. They do not
            // need a room tile, and the group whose id equals skipDoor is left out.
            _usable[i] = group.Id != skipDoor && group.HasGeometry && group.Spawned && group.LeafPresent
                && !group.Sealing && (group.Locked || group.Welded);
        }
        var picked = Type05DoorRules.PickRouteDoor(ToPoint(pathEnd), _centres, _usable, count);
        // A negative pick means no group was usable.
        return picked < 0 ? null : Groups[picked];
    }

    internal static void NearestDoor(Vector3 point, out float planar, out float vertical) {
        planar = float.PositiveInfinity;
        vertical = float.PositiveInfinity;
        if (!EnsureBuilt()) return;
        var best = float.PositiveInfinity;
        for (var i = 0; i < Groups.Count; i++) {
            var group = Groups[i];
            if (!group.Spawned || group.Frame == null) continue;
            // Distance is measured from the leaf-frame midpoint, not from Centre.
            var delta = MapPoint(group) - point;
            // Ranking uses squared 3D distance, but the winner is reported as separate horizontal
            // and vertical parts: delta (3,1,4) gives planar 5 and vertical 1.
            var distance = delta.sqrMagnitude;
            if (distance >= best) continue;
            best = distance;
            planar = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            vertical = Mathf.Abs(delta.y);
        }
    }

    internal static void Clear(string reason) {
        var groups = Groups.Count;
        Forget();
        // Logs only when there were groups to drop.
        if (groups > 0) Plugin.Log.LogInfo($"[Type05] door-map cleared ({reason}) groups={groups}");
    }

    private static void Forget() {
        Groups.Clear();
        ById.Clear();
        ByDoor.Clear();
        _centres = Array.Empty<Type05Point>();
        _usable = Array.Empty<bool>();
        _generation = 0;
    }

    private static Type05Point ToPoint(Vector3 point) => new(point.x, point.y, point.z);

    private static void Build(int generation) {
        Forget();
        var big = AddGroups();
        var groups = Groups.Count;
        _centres = new Type05Point[groups];
        _usable = new bool[groups];
        // Mapping samples the wall-surface pivot; route/contact keeps the centre.
        var mapPoints = new Type05Point[groups];
        var groupDoorways = new int[groups];
        for (var i = 0; i < groups; i++) {
            var group = Groups[i];
            // Groups without geometry fall back to the primary frame's position for candidate and
            // route distance.
            _centres[i] = ToPoint(group.HasGeometry ? group.Centre : group.Frame.position);
            mapPoints[i] = ToPoint(MapPoint(group));
        }
        var doorways = Type05LevelFacts.DoorwayCount;
        var doorwayPoints = new Type05Point[doorways];
        var doorwayPeers = new int[doorways];
        var doorwayTiles = new int[doorways];
        for (var i = 0; i < doorways; i++) {
            doorwayPoints[i] = ToPoint(Type05LevelFacts.DoorwayPoint(i));
            doorwayPeers[i] = Type05LevelFacts.DoorwayPeer(i);
            doorwayTiles[i] = Type05LevelFacts.DoorwayTile(i);
        }
        var doorwayGroups = new int[doorways];
        // MapGroups fills both directions, doorwayGroups per doorway and groupDoorways per group.
        // Negative codes mark entries without a single match.
        Type05DoorRooms.MapGroups(mapPoints, groups, doorwayPoints, doorwayPeers, doorways, doorwayGroups, groupDoorways);
        for (var i = 0; i < groups; i++) {
            var group = Groups[i];
            group.Doorway = groupDoorways[i];
            // -2 becomes ambiguous and any other negative becomes unmapped. A null refusal is what
            // the final log counts as mapped.
            group.MapRefusal = groupDoorways[i] == -2 ? "ambiguous" : groupDoorways[i] < 0 ? "unmapped" : null;
        }
        var tiles = Type05LevelFacts.TileCount;
        var exitCount = new int[tiles];
        var exitGroup = new int[tiles];
        var reason = new string[tiles];
        // Classify gives each tile an exit count, an exit group and a reason string. Only tiles
        // whose reason is one-exit are used below.
        Type05DoorRooms.Classify(tiles, doorwayTiles, doorwayPeers, doorwayGroups, doorways, exitCount, exitGroup, reason);
        var oneExits = 0;
        for (var i = 0; i < tiles; i++) {
            // The range check also rejects negative group codes.
            if (reason[i] != "one-exit" || exitGroup[i] < 0 || exitGroup[i] >= groups) continue;
            var group = Groups[exitGroup[i]];
            // A group keeps the first one-exit tile that names it. Later tiles with the same exit
            // group neither reassign it nor count toward oneExits.
            if (group.RoomTile >= 0) continue;
            group.RoomTile = i;
            // Turns the normal toward the tile's bounds centre, so Depth is positive inside that
            // room.
            if (group.HasGeometry) group.FaceRoom(Type05LevelFacts.TileBounds(i).center);
            oneExits++;
        }
        // Unmapped/ambiguous leaves prove neither side of a room centre.
        for (var i = 0; i < groups; i++) if (Groups[i].RoomTile < 0 && Groups[i].HasGeometry) Groups[i].FaceForward();
        _generation = generation;
        LogRooms(tiles, doorways, doorwayTiles, doorwayGroups, exitCount, exitGroup, reason);
        LogRefusals();
        var mapped = 0;
        for (var i = 0; i < groups; i++) if (Groups[i].MapRefusal == null) mapped++;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] door-map built round={Round()} generation={generation} at {Time.timeAsDouble:F3}: groups={groups} big={big} mapped={mapped} oneExit={oneExits}"));
    }

    private static int AddGroups() {
        var big = 0;
        foreach (var door in UnityEngine.Object.FindObjectsByType<DoorLock>(FindObjectsSortMode.None)) {
            // Skips destroyed or unspawned leaves, and any leaf already added as an earlier door's
            // twin.
            if (!door || !door.IsSpawned || ByDoor.ContainsKey(door)) continue;
            if (IsBigDoor(door)) {
                big++;
                // Big doors are counted and logged but never grouped.
                Plugin.Log.LogInfo($"[Type05] door-candidate group={door.NetworkObjectId} leaves={door.NetworkObjectId} active={door.isActiveAndEnabled} big=true supported=false reason=big");
                continue;
            }
            var twin = door.twinDoor;
            // A twin is kept only when the link is mutual and names a different leaf that is
            // spawned, not big and not yet grouped. Otherwise the door forms a group alone.
            if (twin == null || twin == door || twin.twinDoor != door || !twin.IsSpawned || IsBigDoor(twin) || ByDoor.ContainsKey(twin)) twin = null;
            var primary = door;
            // Ordering by network ids makes the lower-id leaf the primary, so the group Id does
            // not depend on the unsorted order FindObjectsByType returns.
            if (twin != null && Before(twin, door)) {
                primary = twin;
                twin = door;
            }
            var group = new Type05DoorGroup(Type05WeldHold.Of(primary), twin != null ? Type05WeldHold.Of(twin) : null);
            // Group ids come from the primary's NetworkObjectId, so two groups on one network
            // object collide. The later group is dropped with a warning, and its leaves stay out
            // of ByDoor.
            if (ById.ContainsKey(group.Id)) {
                Plugin.Log.LogWarning($"[Type05] door-candidate group={group.Id} leaves={Leaves(group)} active={group.Spawned} big=false supported=false reason=shared-id");
                continue;
            }
            Groups.Add(group);
            ById.Add(group.Id, group);
            ByDoor.Add(primary, group);
            if (twin != null) ByDoor.Add(twin, group);
        }
        return big;
    }

    private static bool Before(DoorLock a, DoorLock b) => a.NetworkObjectId < b.NetworkObjectId
        || a.NetworkObjectId == b.NetworkObjectId && a.NetworkBehaviourId < b.NetworkBehaviourId;

    private static bool IsBigDoor(DoorLock door) {
        // Checks TerminalAccessibleObject components on the door's ancestors and descendants,
        // inactive ones included.
        foreach (var parent in door.GetComponentsInParent<TerminalAccessibleObject>(true)) if (parent.isBigDoor) return true;
        foreach (var child in door.GetComponentsInChildren<TerminalAccessibleObject>(true)) if (child.isBigDoor) return true;
        return false;
    }

    // Doorway midpoint of the leaf frames.
    private static Vector3 MapPoint(Type05DoorGroup group) {
        var first = group.Frame.position;
        var twin = group.TwinHold;
        return twin != null && twin.Frame != null ? (first + twin.Frame.position) * 0.5f : first;
    }

    /// <summary>
    /// Uses the round's map seed in log lines, or 0 when there is no StartOfRound instance.
    /// </summary>
    private static int Round() => StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;

    private static string Interior() {
        var rounds = RoundManager.Instance;
        var flow = rounds != null && rounds.dungeonGenerator != null && rounds.dungeonGenerator.Generator != null
            ? rounds.dungeonGenerator.Generator.DungeonFlow : null;
        return flow != null ? flow.name : "<none>";
    }

    private static string Leaves(Type05DoorGroup group) => group.Twin == null
        ? $"{group.Primary.NetworkObjectId}.{group.Primary.NetworkBehaviourId}"
        : $"{group.Primary.NetworkObjectId}.{group.Primary.NetworkBehaviourId},{group.Twin.NetworkObjectId}.{group.Twin.NetworkBehaviourId}";

    private static void LogRooms(int tiles, int doorways, int[] doorwayTile, int[] doorwayGroup, int[] exitCount, int[] exitGroup, string[] reason) {
        var round = Round();
        var interior = Interior();
        for (var tile = 0; tile < tiles; tile++) {
            Line.Clear();
            var owned = false;
            // A tile is logged if it is a one-exit room or if any of its doorways has a group code
            // other than -1.
            for (var i = 0; i < doorways && !owned; i++) owned = doorwayTile[i] == tile && doorwayGroup[i] != -1;
            var oneExit = reason[tile] == "one-exit";
            if (!oneExit && !owned) continue;
            Line.Append("[Type05] door-room round=").Append(round).Append(" interior=").Append(interior)
                .Append(" room=").Append(tile).Append(" tiles=").Append(tile).Append(" exits=").Append(exitCount[tile]).Append(" portals=");
            AppendPortals(tile, doorways, doorwayTile, doorwayGroup);
            Line.Append(" oneExit=").Append(oneExit ? "true" : "false").Append(" reason=").Append(reason[tile]);
            if (oneExit) {
                var group = Groups[exitGroup[tile]];
                Line.Append(" group=").Append(group.Id).Append(" centre=");
                AppendPoint(group.Centre);
                Line.Append(" normal=(");
                AppendMetres(group.RoomNormal.x);
                Line.Append(',');
                AppendMetres(group.RoomNormal.z);
                Line.Append(')');
            }
            Line.Append(" tile=").Append(Type05LevelFacts.TileName(tile)).Append(" at=");
            AppendPoint(Type05LevelFacts.TileBounds(tile).center);
            Plugin.Log.LogInfo(Line.ToString());
        }
    }

    private static void AppendPoint(Vector3 point) {
        Line.Append('(');
        AppendMetres(point.x);
        Line.Append(',');
        AppendMetres(point.y);
        Line.Append(',');
        AppendMetres(point.z);
        Line.Append(')');
    }

    private static void AppendMetres(float value) {
        Span<char> text = stackalloc char[48];
        // Formats with two decimals in the invariant culture into a 48-character stack buffer. If
        // formatting fails, nothing is appended.
        if (value.TryFormat(text, out var written, "F2".AsSpan(), System.Globalization.CultureInfo.InvariantCulture)) Line.Append(text[..written]);
    }

    /// <summary>
    /// Lists this tile's doorways as index:owner separated by commas, such as 3:17,5:unmapped.
    /// Codes -2 and -3 print as ambiguous and unmapped, other negatives print as none, and a tile
    /// with no doorways prints a dash.
    /// </summary>
    private static void AppendPortals(int tile, int doorways, int[] doorwayTile, int[] doorwayGroup) {
        var none = true;
        for (var i = 0; i < doorways; i++) {
            if (doorwayTile[i] != tile) continue;
            if (!none) Line.Append(',');
            none = false;
            Line.Append(i).Append(':');
            var owner = doorwayGroup[i];
            if (owner >= 0) Line.Append(Groups[owner].Id);
            else Line.Append(owner == -2 ? "ambiguous" : owner == -3 ? "unmapped" : "none");
        }
        if (none) Line.Append('-');
    }

    private static void LogRefusals() {
        for (var i = 0; i < Groups.Count; i++) {
            var group = Groups[i];
            // Reports the first reason that applies, checked in order: no geometry, leaf removed,
            // then the doorway mapping refusal.
            var reason = !group.HasGeometry ? "no-leaf-geometry" : !group.LeafPresent ? "leaf-removed" : group.MapRefusal;
            if (reason != null) Plugin.Log.LogInfo($"[Type05] door-candidate group={group.Id} leaves={Leaves(group)} active={group.Spawned && group.LeafPresent} big=false supported=false reason={reason}");
        }
    }
}

// Stable gameplay trigger only; map ownership never depends on this physics.
public sealed class Type05DoorWatch : MonoBehaviour {
    private Type05AI _ai;
    /// <summary>
    /// The one door contact currently reported to the AI. While it is set, new trigger entries are
    /// ignored.
    /// </summary>
    private DoorLock _door;

    private void Awake() => _ai = GetComponentInParent<Type05AI>();

    private void OnTriggerEnter(Collider other) {
        // Runs only on the server, and only when no contact is already tracked.
        if (_door != null || _ai == null || !_ai.IsServer) return;
        var door = other.GetComponent<DoorLock>();
        // Ignores locked doors, doors already held by a weld, and doors that are already opened.
        if (door == null || door.isLocked || Type05WeldHold.Holds(door) || Type05WeldHold.Of(door).DoorOpened) return;
        // The door is tracked only if the AI accepts the contact, so contact-ended calls go only
        // to accepted doors.
        if (_ai.DoorContact(door)) _door = door;
    }

    private void OnTriggerExit(Collider other) {
        // Exits by any collider other than the tracked door are ignored.
        if (_door == null || other.GetComponent<DoorLock>() != _door) return;
        _ai.DoorContactEnded(_door);
        _door = null;
    }
}
