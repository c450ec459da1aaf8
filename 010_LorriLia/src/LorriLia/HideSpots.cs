using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorriLia;

/// <summary>
/// Host-only choice of a position the toy can hide at, among the AI nodes.
///
/// The search radius is measured from the nearest targetable player when there is one,
/// else from the toy. A spot is hidden when no targetable player's eye has line of sight
/// to the toy's eye height above it, and reachable when the toy's own agent has a
/// complete path to its navmesh point.
/// </summary>
internal static class HideSpots
{
    /// <summary>
    /// A single path object is reused for every reachability test to avoid allocating one each
    /// call.
    /// </summary>
    private static NavMeshPath? _path;
    private static NavMeshPath Path => _path ??= new();

    /// <summary>
    /// These fields carry the current search into the callbacks below; they are only valid during a
    /// call.
    /// </summary>
    private static ToyZombieAI? _toy;
    private static float _eyeHeight;
    private static Vector3 _playerNavPoint;
    private static bool _hasPlayerNavPoint;

    private static Vector3[] _points = System.Array.Empty<Vector3>();
    private static Vector3[] _snapped = System.Array.Empty<Vector3>();
    private static float[] _distance = System.Array.Empty<float>();
    private static float[] _toyDistance = System.Array.Empty<float>();
    private static int[] _order = System.Array.Empty<int>();

    /// <summary>
    /// This caps the number of spots given the line-of-sight test in one search, which bounds the
    /// raycasts per call.
    /// </summary>
    private const int HideMaxHiddenTests = 12;

    private const float NavSampleDistance = 3f;
    private const float MinEyeHeight = 0.5f;

    /// <summary>
    /// The callbacks are cached as delegates once so that each search does not allocate new ones.
    /// </summary>
    private static readonly System.Func<int, Vector3, bool> HiddenTest = IsHidden;
    private static readonly ReachableSpot<Vector3> ToyReachableTest = IsReachableByToy;
    private static readonly System.Func<int, bool> PlayerReachableTest = IsReachableFromPlayer;

    /// <summary>
    /// Host only. |toy| is the active one. False leaves the current place alone.
    /// </summary>
    internal static bool TryFindHidingSpot(ToyZombieAI toy, out Vector3 point)
    {
        point = default;
        if (toy == null || !toy.IsServer || !toy.HasKind || toy.agent == null || !toy.agent.isOnNavMesh)
        {
            return false;
        }

        var nodes = toy.allAINodes;
        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }
        EnsureCapacity(nodes.Length);

        var toyPosition = toy.transform.position;
        var searchFrom = NearestTargetablePlayer(toy, toyPosition, out var playerPosition)
            ? playerPosition
            : toyPosition;

        // Null nodes are skipped, so entries are packed and count can be less than nodes.Length.
        var count = 0;
        for (var i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == null)
            {
                continue;
            }
            var p = nodes[i].transform.position;
            _points[count] = p;
            _distance[count] = Vector3.Distance(searchFrom, p);
            _toyDistance[count] = Vector3.Distance(toyPosition, p);
            count++;
        }

        _toy = toy;
        // Eye height is at least 0.5 m, so a toy with its eye at its feet still tests a raised
        // point.
        _eyeHeight = Mathf.Max(MinEyeHeight, toy.EyePosition.y - toyPosition.y);
        var found = ToySensesLogic.ChooseHidingSpot(
            count, _distance, _toyDistance,
            Plugin.ModConfig.HideSearchRadius.Value, _order,
            HiddenTest, ToyReachableTest, HideMaxHiddenTests, out _, out point);
        // The toy is cleared after the search so a later callback can never see a stale toy.
        _toy = null;
        return found >= 0;
    }

    /// <summary>
    /// Host only. An AI node on the player's side of the map, chosen by its distance from
    /// the player, snapped to the navmesh and reachable from the player's own navmesh point
    /// when one exists. False leaves the hide alone.
    /// </summary>
    internal static bool TryFindPointNear(PlayerControllerB player, float distance, out Vector3 point)
    {
        point = default;
        var manager = NetworkManager.Singleton;
        var round = RoundManager.Instance;
        if (manager == null || !manager.IsServer || round == null || !ToyZombieAI.IsCounted(player))
        {
            return false;
        }

        var nodes = player.isInsideFactory ? round.insideAINodes : round.outsideAINodes;
        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }
        // This shares its buffers with TryFindHidingSpot; the two searches must not run inside one
        // another.
        EnsureCapacity(nodes.Length);

        var from = player.transform.position;
        var count = 0;
        for (var i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == null)
            {
                continue;
            }
            var p = nodes[i].transform.position;
            _points[count] = p;
            _distance[count] = Vector3.Distance(from, p);
            count++;
        }

        _hasPlayerNavPoint = NavMesh.SamplePosition(from, out var playerHit, NavSampleDistance, NavMesh.AllAreas);
        _playerNavPoint = playerHit.position;
        // With no navmesh under the player, any node that snaps to the navmesh is accepted without
        // a path test.
        var found = ToySensesLogic.ChoosePointNear(count, _distance, distance, _order, PlayerReachableTest);
        if (found < 0)
        {
            return false;
        }
        point = _snapped[found];
        return true;
    }

    /// <summary>Hidden when no targetable player's eye has line of sight to the toy's eye above the spot.</summary>
    private static bool IsHidden(int index, Vector3 spot)
    {
        var round = StartOfRound.Instance;
        var players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            // With no player list, every spot counts as hidden.
            return true;
        }
        var eye = spot + Vector3.up * _eyeHeight;
        var toyTransform = _toy!.transform;
        for (var p = 0; p < players.Length && p < 32; p++)
        {
            var player = players[p];
            if (!_toy.HostMayTarget(player))
            {
                continue;
            }
            ToyZombieAI.PlayerEye(player, out var from, out _);
            if (ToyZombieAI.HostLineOfSight(from, eye, toyTransform))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Whether the toy's own agent has a complete path to the spot's navmesh point.
    /// The snapped point is handed back either way once it is found.
    /// </summary>
    private static bool IsReachableByToy(int index, out Vector3 snapped)
    {
        // Only valid during TryFindHidingSpot, which sets the toy and has already checked its
        // agent.
        var agent = _toy!.agent!;
        snapped = default;
        if (!NavMesh.SamplePosition(_points[index], out var hit, NavSampleDistance, agent.areaMask))
        {
            return false;
        }
        snapped = hit.position;
        var path = Path;
        return agent.CalculatePath(hit.position, path) && path.status == NavMeshPathStatus.PathComplete;
    }

    private static bool IsReachableFromPlayer(int index)
    {
        if (!NavMesh.SamplePosition(_points[index], out var hit, NavSampleDistance, NavMesh.AllAreas))
        {
            return false;
        }
        // The snapped point is stored by index, so TryFindPointNear can return the snapped point
        // of the chosen node.
        _snapped[index] = hit.position;
        if (!_hasPlayerNavPoint)
        {
            return true;
        }
        var path = Path;
        return NavMesh.CalculatePath(_playerNavPoint, hit.position, NavMesh.AllAreas, path)
            && path.status == NavMeshPathStatus.PathComplete;
    }

    private static bool NearestTargetablePlayer(ToyZombieAI toy, Vector3 from, out Vector3 position)
    {
        position = default;
        var round = StartOfRound.Instance;
        var players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return false;
        }
        var best = float.PositiveInfinity;
        for (var p = 0; p < players.Length && p < 32; p++)
        {
            var player = players[p];
            if (!toy.HostMayTarget(player))
            {
                continue;
            }
            var o = player.transform.position;
            var d = (o - from).sqrMagnitude;
            if (d < best)
            {
                best = d;
                position = o;
            }
        }
        // False when no player may be targeted, so the search is then centred on the toy.
        return best < float.PositiveInfinity;
    }

    private static void EnsureCapacity(int count)
    {
        // The buffers only grow and are never shrunk, and their old contents are not kept.
        if (_points.Length >= count)
        {
            return;
        }
        _points = new Vector3[count];
        _snapped = new Vector3[count];
        _distance = new float[count];
        _toyDistance = new float[count];
        _order = new int[count];
    }
}
