using UnityEngine;

namespace PriveZa.AI;

/// <summary>Pure occlusion policy. Unknown native layers block: a false visible edge is eerie, a hidden teleport is player-facing.</summary>
internal static class NativeSweepPolicy
{
    /// <summary>EnemiesNotRendered is conservative, not a whitelist: culled ordinary world remains an occluder.</summary>
    internal static bool BlocksLayer(string layer) =>
        layer is
            "Default"
            or "Enemies"
            or "Terrain"
            or "Vehicle"
            or "Props"
            or "InteractableObject"
            or "EnemiesNotRendered"
            or "PhysicsObject"
            or "PlayerRagdoll"
            or "Player"
            or "MapHazards"
            or "MiscLevelGeometry"
            or "PlaceableShipObjects";

    /// <summary>While travelling visibly only players, enemies and terrain block; a hidden move still demands every blocker.</summary>
    internal static bool BlocksLayerWhileTravellingVisibly(string layer) =>
        layer is "Player" or "Enemies" or "EnemiesNotRendered" or "Terrain";
}
