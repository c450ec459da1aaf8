/*
 * Finds floor space for a body and reserves it, one request per call. TryFindSpot turns the chosen
 * rule into a fixture footprint. It asks InteriorPlacementService for a plan that avoids the rooms
 * the caller excludes. It then reserves that pose in FixtureReservationRegistry and reports the
 * position, yaw and a room index. Room indices and reservation slots live in local lists that grow
 * with each success, and Clear resets them together, so indices only match within one run between
 * Clear calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using ZENRIRIXCompany.Facility.Interior.Placement;

namespace BrataVex.World;

// Body spots are reserved space asks, never guaranteed-empty furniture slots.
internal sealed class Type05CoreSpots(float standHeight, float bodyDiameter) : IType05SpotSource {
    private const string Label = "Type05Body";
    /// <summary>
    /// Rooms of successful spots, in first-seen order. A Type05Spot's tile value indexes this list,
    /// and excludedRooms must hold such indices.
    /// </summary>
    private readonly List<DunGen.Tile> _rooms = [];
    private readonly List<DunGen.Tile> _excludedTiles = [];
    /// <summary>
    /// One slot per successful reservation, in order. Release overwrites a slot with default
    /// instead of removing it, so later slot indices and the count-based keys stay stable.
    /// </summary>
    private readonly List<FixtureReservationHandle> _reservations = [];

    internal float StandHeight { get; } = standHeight;
    internal float BodyDiameter { get; } = bodyDiameter;
    internal Type05PlacementSpec BackToWall { get; } = Type05PlacementSpec.For(Type05PlacementRule.BackToWall, standHeight, bodyDiameter);
    internal Type05PlacementSpec FreeStanding { get; } = Type05PlacementSpec.For(Type05PlacementRule.FreeStanding, standHeight, bodyDiameter);

    public bool TryFindSpot(Type05PlacementRule rule, IReadOnlyCollection<int> excludedRooms, out Type05Spot spot) {
        spot = default;
        var profile = rule == Type05PlacementRule.BackToWall ? BackToWall : FreeStanding;
        InteriorPlacementRole role;
        FixtureFootprint footprint;
        if (profile.Role == Type05CoreRole.LargeFloorFixtureBackToWall) {
            role = InteriorPlacementRole.LargeFloorFixture;
            footprint = FixtureFootprint.LargeBackWall(profile.Width, profile.Height, profile.Depth,
                profile.BackOffset, profile.FrontClearance, profile.InteractionHeight);
        }
        else {
            role = InteriorPlacementRole.FreeStandingFloorFixture;
            footprint = FixtureFootprint.FreeStanding(profile.Width, profile.Height, profile.Depth);
        }
        _excludedTiles.Clear();
        foreach (var index in excludedRooms) _excludedTiles.Add(_rooms[index]);
        if (!InteriorPlacementService.TryBuildPlan(new InteriorPlacementRequest {
            Role = role,
            Footprint = footprint,
            ExcludedTiles = _excludedTiles,
            RequireDoorwayApproachPath = profile.RequireDoorwayApproachPath,
            DebugLabel = Label
        }, out var plan) || plan is null) {
            LogAttempt(rule, profile.Role, "plan-fail");
            return false;
        }
        var pose = plan.Pose;
        // Heading about the vertical axis in degrees, measured from +Z toward +X: forward (1,0,0)
        // gives 90 and (0,0,-1) gives 180.
        var yaw = Mathf.Atan2(pose.Forward.x, pose.Forward.z) * Mathf.Rad2Deg;
        var rotation = Quaternion.Euler(0, yaw, 0);
        var handle = default(FixtureReservationHandle);
        var conflict = default(FixtureReservationConflict);
        // Each reservation key appends the current slot count, giving Type05Body0, then
        // Type05Body1. A failure reports the label and source of the existing reservation it
        // conflicts with.
        if (!FixtureReservationRegistry.TryReserve(Label, Label + _reservations.Count.ToString(CultureInfo.InvariantCulture), footprint, pose.Position, rotation, ref handle, ref conflict)) {
            LogAttempt(rule, profile.Role, $"reserve-conflict:{conflict.ExistingLabel}/{conflict.ExistingSource}");
            return false;
        }
        _reservations.Add(handle);
        // A room index is assigned on first use, so two spots in the same tile report the same
        // index.
        var tile = _rooms.IndexOf(pose.Tile);
        if (tile < 0) {
            tile = _rooms.Count;
            _rooms.Add(pose.Tile);
        }
        var p = pose.Position;
        spot = new Type05Spot(p.x, p.y, p.z, yaw, tile);
        LogAttempt(rule, profile.Role, FormattableString.Invariant($"ok tile='{pose.TileName}' pos=({p.x:F2},{p.y:F2},{p.z:F2}) yaw={yaw:F1}"));
        return true;
    }

    internal bool Release(int spot) {
        // Rejects indices outside the slot list and slots whose handle is not valid, so only valid
        // handles reach the registry.
        if (spot < 0 || spot >= _reservations.Count || !_reservations[spot].IsValid) return false;
        var released = FixtureReservationRegistry.Release(_reservations[spot]);
        _reservations[spot] = default;
        return released;
    }

    internal int Clear(bool release) {
        var released = 0;
        // Counts only releases the registry confirms. With release false the handles are dropped
        // without calling the registry. Either way all lists empty, so room indices and
        // reservation keys restart at zero.
        for (var i = 0; release && i < _reservations.Count; i++) released += Release(i) ? 1 : 0;
        _reservations.Clear();
        _rooms.Clear();
        _excludedTiles.Clear();
        return released;
    }

    private static void LogAttempt(Type05PlacementRule rule, Type05CoreRole role, string result) => Plugin.Log.LogInfo($"[Type05] body spot rule={rule} role={role} result={result}");
}
