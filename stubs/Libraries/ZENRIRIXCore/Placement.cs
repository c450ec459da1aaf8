// Stand-in for the interior placement module that ZENRIRIXCore ships: it plans a fixture's spot
// in a tile of the current dungeon (at the tile's far side, facing its doorway, with the
// footprint and its clear ring free of colliders) and keeps a registry of reserved footprints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace ZENRIRIXCompany.Facility.Interior.Placement
{
    public enum InteriorPlacementRole { ConsoleScreen, LargeFloorFixture, FreeStandingFloorFixture }

    public struct FixtureFootprint
    {
        public float Width, Height, Depth;
        public static FixtureFootprint FreeStanding(float width, float height, float depth) => new FixtureFootprint { Width = width, Height = height, Depth = depth };
        /// <summary>A large fixture with its back to a wall: the depth takes in the clearance kept free in front of it.</summary>
        public static FixtureFootprint LargeBackWall(float width, float height, float depth, float backOffset, float frontClearance, float interactionHeight) => new FixtureFootprint { Width = width, Height = height, Depth = depth + backOffset + frontClearance };
    }

    public sealed class InteriorPlacementRequest
    {
        public InteriorPlacementRole Role { get; set; }
        public FixtureFootprint Footprint { get; set; }
        public bool AllowEntranceRoom { get; set; }
        /// <summary>The spot stands on the tile's floor (the bottom of its bounds).</summary>
        public bool JudgeTileByFloor { get; set; }
        public Tile PreferredTile { get; set; }
        public ICollection<Tile> ExcludedTiles { get; set; }
        /// <summary>Tiles at least this far from the main entrance come first; nearer ones are offered at fallback tier 1.</summary>
        public float MinEntranceDistance { get; set; }
        public float FreeStandingClearanceRadiusMeters { get; set; }
        /// <summary>The spot must be reachable on foot from the tile's doorway.</summary>
        public bool RequireDoorwayApproachPath { get; set; }
        public string DebugLabel { get; set; }
    }

    public struct InteriorPlacementPose
    {
        public Tile Tile;
        public string TileName;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Forward => Rotation * Vector3.forward;
        /// <summary>Walking distance from the main entrance; infinite when the dungeon has none.</summary>
        public float EntrancePathDistance;
    }

    public sealed class InteriorPlacementPlan
    {
        public InteriorPlacementPose Pose;
        public int FallbackTier;
    }

    public static class InteriorPlacementService
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ZENRIRIXCore");
        private const float Margin = 0.25f;

        /// <summary>Plans over the current dungeon's tiles (the preferred one first), yielding between tiles whenever
        /// shouldYield says so, and hands the plan, or none, to onPlan.</summary>
        public static IEnumerator TryBuildPlanBudgeted(InteriorPlacementRequest request, Action<bool, InteriorPlacementPlan> onPlan, Func<bool> shouldYield)
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            Vector3? entrance = MainEntrance();
            var tiles = dungeon == null ? new List<Tile>() : dungeon.AllTiles.Where(t => t != null).OrderBy(t => t == request.PreferredTile ? 0 : 1).ToList();
            int excluded = 0, entranceRoom = 0, blocked = 0;
            InteriorPlacementPlan fallback = null;
            foreach (Tile tile in tiles)
            {
                if (shouldYield != null && shouldYield()) yield return null;
                if (request.ExcludedTiles != null && request.ExcludedTiles.Contains(tile)) { excluded++; continue; }
                if (!request.AllowEntranceRoom && entrance.HasValue && tile.Bounds.Contains(entrance.Value)) { entranceRoom++; continue; }
                if (!TryPlan(request, tile, entrance, out InteriorPlacementPlan plan)) { blocked++; continue; }
                if (plan.Pose.EntrancePathDistance >= request.MinEntranceDistance) { onPlan(true, plan); yield break; }
                if (fallback == null) { plan.FallbackTier = 1; fallback = plan; }
            }
            if (fallback == null) Log.LogInfo($"PLAN_FAIL [{request.DebugLabel}] {tiles.Count} tile(s): {excluded} excluded, {entranceRoom} entrance room, {blocked} without room for the footprint");
            onPlan(fallback != null, fallback);
        }

        /// <summary>Plans at once, without yielding.</summary>
        public static bool TryBuildPlan(InteriorPlacementRequest request, out InteriorPlacementPlan plan)
        {
            InteriorPlacementPlan found = null;
            IEnumerator run = TryBuildPlanBudgeted(request, (ok, p) => found = ok ? p : null, null);
            while (run.MoveNext()) { }
            plan = found;
            return plan != null;
        }

        /// <summary>The spot at the tile's far side from its doorway, facing it, or else the tile's centre.</summary>
        private static bool TryPlan(InteriorPlacementRequest request, Tile tile, Vector3? entrance, out InteriorPlacementPlan plan)
        {
            plan = null;
            Bounds b = tile.Bounds;
            Doorway door = tile.UsedDoorways.FirstOrDefault(d => d != null);
            Vector3 toward = door != null ? door.transform.position - b.center : tile.transform.forward;
            toward.y = 0f;
            toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.forward;
            FixtureFootprint f = request.Footprint;
            float ring = request.FreeStandingClearanceRadiusMeters;
            Quaternion rotation = Quaternion.LookRotation(toward);
            Vector3 half = new Vector3(f.Width * 0.5f + ring, f.Height * 0.5f, f.Depth * 0.5f + ring);
            float reach = Mathf.Abs(toward.x) * b.extents.x + Mathf.Abs(toward.z) * b.extents.z;
            Vector3 floor = new Vector3(b.center.x, request.JudgeTileByFloor ? b.min.y : b.center.y, b.center.z);
            foreach (Vector3 spot in new[] { floor - toward * Mathf.Max(0f, reach - half.z - Margin), floor })
            {
                if (!NavMesh.SamplePosition(spot, out NavMeshHit hit, 2f, NavMesh.AllAreas)) continue;
                if (request.RequireDoorwayApproachPath && door != null && !NavMesh.CalculatePath(door.transform.position, hit.position, NavMesh.AllAreas, new NavMeshPath())) continue;
                if (Physics.CheckBox(hit.position + Vector3.up * (half.y + 0.05f), half, rotation, Physics.AllLayers, QueryTriggerInteraction.Ignore)) continue;
                var path = new NavMeshPath();
                float distance = entrance.HasValue && NavMesh.CalculatePath(entrance.Value, hit.position, NavMesh.AllAreas, path) ? Length(path.corners) : float.PositiveInfinity;
                plan = new InteriorPlacementPlan { Pose = new InteriorPlacementPose { Tile = tile, TileName = tile.name, Position = hit.position, Rotation = rotation, EntrancePathDistance = distance } };
                return true;
            }
            return false;
        }

        /// <summary>The inside side of the main entrance (id 0), if the round has one.</summary>
        private static Vector3? MainEntrance()
        {
            EntranceTeleport main = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
            return main != null ? (main.entrancePoint != null ? main.entrancePoint.position : main.transform.position) : null;
        }

        private static float Length(Vector3[] corners)
        {
            float sum = 0f;
            for (int i = 1; i < corners.Length; i++) sum += Vector3.Distance(corners[i - 1], corners[i]);
            return sum;
        }
    }

    public struct FixtureReservationHandle
    {
        internal int Id;
        public bool IsValid => Id != 0;
    }

    public struct FixtureReservationConflict
    {
        public string ExistingLabel;
        public string ExistingSource;
    }

    /// <summary>Reserved footprints as world boxes; a new one may not overlap any other.</summary>
    public static class FixtureReservationRegistry
    {
        private static readonly Dictionary<int, (string Label, Bounds Box)> s_Reserved = new Dictionary<int, (string, Bounds)>();
        private static int s_Next;
        private static readonly Dictionary<int, string> s_Owners = new Dictionary<int, string>();

        public static bool TryReserve(string label, FixtureFootprint footprint, Vector3 position, Quaternion rotation, out FixtureReservationHandle handle, out FixtureReservationConflict conflict)
        {
            Bounds box = new Bounds(position, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(position + rotation * new Vector3((i & 1) == 0 ? -footprint.Width * 0.5f : footprint.Width * 0.5f, (i & 2) == 0 ? 0f : footprint.Height, (i & 4) == 0 ? -footprint.Depth * 0.5f : footprint.Depth * 0.5f));
            handle = default;
            conflict = default;
            foreach (var existing in s_Reserved.Values)
            {
                if (existing.Box.Intersects(box)) { conflict.ExistingLabel = existing.Label; return false; }
            }
            handle.Id = ++s_Next;
            s_Reserved[handle.Id] = (label, box);
            return true;
        }

        /// <summary>The same, for an owner's keyed reservation: the conflict names the owner that holds the space.</summary>
        public static bool TryReserve(string owner, string key, FixtureFootprint footprint, Vector3 position, Quaternion rotation, ref FixtureReservationHandle handle, ref FixtureReservationConflict conflict)
        {
            bool ok = TryReserve(key, footprint, position, rotation, out handle, out conflict);
            if (ok) s_Owners[handle.Id] = owner;
            else { string label = conflict.ExistingLabel; conflict.ExistingSource = s_Owners.FirstOrDefault(o => s_Reserved.TryGetValue(o.Key, out var r) && r.Label == label).Value; }
            return ok;
        }

        public static bool Release(FixtureReservationHandle handle) => s_Reserved.Remove(handle.Id);
    }
}
