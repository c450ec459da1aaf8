/*
 * Places the dormant bodies for a round on the server and keeps the pose each one was given. Place
 * first runs a server Reset, which clears earlier holds, robots, bodies, level facts, the door map
 * and reservations, and then builds level facts. It then reads the DawnLib spawn weight for the
 * moon and interior, turns the level's risk and the config into a wanted count, and plans spots.
 * Each planned spot is spawned over the network, and the wake system is started with the number
 * that actually spawned. Positions and Yaws are indexed by level index and back TryGetPose
 * whenever no live body reports its own pose.
 */
namespace BrataVex.World;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dawn;
using DunGen.Graph;
using GameNetcodeStuff;
using UnityEngine;
using static System.FormattableString;

static class Type05Bodies
{
    /// <summary>
    /// Positions and Yaws run in parallel and are appended only after a successful spawn. Level
    /// indexes therefore stay dense even when planned bodies fail.
    /// </summary>
    private static readonly List<Type05PlannedBody> Planned = new(8);
    private static readonly List<Vector3> Positions = new(8);
    private static readonly List<float> Yaws = new(8);
    /// <summary>
    /// Stays null until Configure runs, and Place does nothing until then.
    /// </summary>
    private static Type05CoreSpots _spots;

    /// <summary>
    /// Sets the clearance the bodies are placed against.
    /// </summary>
    internal static void Configure(float standHeight, float bodyDiameter)
    {
        _spots = new Type05CoreSpots(standHeight, bodyDiameter);
    }

    /// <summary>
    /// The pose the body at a level index stands at: the live body's when it has one, the
    /// recorded placement otherwise.
    /// </summary>
    internal static bool TryGetPose(int index, out Vector3 position, out float yaw)
    {
        // The bounds are taken from Positions, so only bodies that spawned this round have a pose.
        if (index < 0 || index >= Positions.Count)
        {
            position = default;
            yaw = 0f;
            return false;
        }
        // A live body with a pose wins over the recorded placement, which only holds where the
        // body was spawned.
        if (Type05Body.TryGet(index, out var body) && body.State.HasPose)
        {
            var state = body.State;
            position = new Vector3(state.X, state.Y, state.Z);
            yaw = state.Yaw;
            return true;
        }
        position = Positions[index];
        yaw = Yaws[index];
        return true;
    }

    internal static void Place(RoundManager round)
    {
        if (round == null || !round.IsServer || _spots == null)
        {
            return;
        }

        // Clears Planned, Positions, Yaws and every reservation, so level indexes start again at
        // zero.
        Reset("place", isServer: true, sessionStart: false);
        Type05LevelFacts.Build(round);

        var watch = Stopwatch.StartNew();
        var level = round.currentLevel;
        var flow = round.dungeonGenerator != null && round.dungeonGenerator.Generator != null
            ? round.dungeonGenerator.Generator.DungeonFlow : null;
        var weight = 0;
        var wanted = 0;
        // Any throw from the weight lookup, the count or the planner leaves the round with no
        // bodies rather than aborting Place.
        try
        {
            weight = Weight(level, flow);
            var config = Plugin.ModConfig;
            wanted = level != null
                ? Type05BodyCount.For(level.riskLevel, config.Enabled.Value, weight,
                    config.DormantBodiesLowRisk.Value, config.DormantBodiesMediumRisk.Value,
                    config.DormantBodiesHighRisk.Value)
                : 0;
            Type05BodyPlanner.Plan(wanted, Type05Wake.Random, _spots, Planned);
        }
        catch (Exception exception)
        {
            // No bodies is a valid round: drop the plan and its reservations.
            Plugin.Log.LogError($"[Type05] body placement failed; placing no bodies this round: "
                + exception);
            Planned.Clear();
            _spots.Clear(true);
        }

        var backToWall = 0;
        var freeStanding = 0;
        for (var i = 0; i < Planned.Count; i++)
        {
            var body = Planned[i];
            // The next level index is the current count. If three bodies are planned and the
            // second fails, the first and third get indexes 0 and 1. A failed spot's reservation
            // is released by its plan index i.
            if (!TrySpawnBody(body.Spot, Positions.Count))
            {
                _spots.Release(i);
                continue;
            }
            if (body.Rule == Type05PlacementRule.BackToWall)
            {
                backToWall++;
            }
            else
            {
                freeStanding++;
            }
        }

        var actual = Positions.Count;
        // Wake is sized by the bodies that spawned, not by the wanted count.
        Type05Wake.BeginRound(actual);
        watch.Stop();

        var backToWallSpec = _spots.BackToWall;
        var freeStandingSpec = _spots.FreeStanding;
        Plugin.Log.LogInfo(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Type05] bodies placed moon='{(level != null ? level.PlanetName : "<none>")}' " +
            $"risk='{(level != null ? level.riskLevel : string.Empty)}' " +
            $"interior='{(flow != null ? flow.name : "<none>")}' weight={weight} wanted={wanted} " +
            $"placed={actual} backToWall={backToWall} freeStanding={freeStanding} " +
            $"standHeight={_spots.StandHeight:F2} diameter={_spots.BodyDiameter:F2} " +
            $"wallHeight={backToWallSpec.Height:F2} wallProbeTop={Type05PlacementSpec.BackToWallProbeTop(backToWallSpec.Height):F2} " +
            $"freeHeight={freeStandingSpec.Height:F2} freeCeiling={Type05PlacementSpec.FreeStandingCeiling(freeStandingSpec.Height):F2} " +
            $"ms={watch.Elapsed.TotalMilliseconds:F1}"));
    }

    internal static void Reset(string reason, bool isServer, bool sessionStart = false)
    {
        Type05VictimHold.ReleaseEvery(reason);
        var despawned = Type05AI.DespawnAll();
        var bodiesDespawned = Type05Body.DespawnAll();
        Type05LevelFacts.Clear(reason);
        // A new level must not inherit an earlier round's door map.
        Type05DoorMap.Clear(reason);
        Type05WeldHold.ReleaseEvery(reason);
        var released = 0;
        // A client reset outside session start keeps the lists and reservations.
        if (isServer || sessionStart)
        {
            released = _spots != null ? _spots.Clear(isServer) : 0;
            Planned.Clear();
            Positions.Clear();
            Yaws.Clear();
        }
        Type05Wake.Reset(isServer || sessionStart);
        ObnoTec.Shared.PlayerInputLock.ClearAll();
        Type05PlayerCapsule.ForgetRows();
        Type05AI.ResetCatchHistory(sessionStart);
        Plugin.Log.LogInfo($"[Type05] round reset ({reason}, {(isServer ? "server" : "client")}): " +
            $"robots despawned={despawned} bodies despawned={bodiesDespawned} reservations released={released}");
    }

    internal static bool DespawnBody(int index)
    {
        // Only a body that is both server-side and spawned is despawned through the network.
        if (!Type05Body.TryGet(index, out var body)
            || !body.IsServer || !body.IsSpawned)
        {
            return false;
        }
        body.DespawnOwn();
        return true;
    }

    /// <summary>
    /// The spawn weight for this level and interior from DawnLib; zero when either is
    /// missing or no weights are configured.
    /// </summary>
    private static int Weight(SelectableLevel level, DungeonFlow flow)
    {
        if (level == null || flow == null || Plugin.SpawnWeights == null)
        {
            return 0;
        }
        var moonInfo = level.GetDawnInfo();
        var interior = flow.GetDawnInfo();
        var context = new Dawn.SpawnWeightContext(moonInfo, interior, null);
        return Plugin.SpawnWeights.GetWeight(context);
    }

    private static bool TrySpawnBody(Type05Spot spot, int index)
    {
        var position = new Vector3(spot.X, spot.Y, spot.Z);
        GameObject instance = null;
        try
        {
            instance = UnityEngine.Object.Instantiate(Plugin.DormantBodyPrefab, position, Quaternion.Euler(0f, spot.Yaw, 0f));
            // PendingIndex carries the level index only across the Spawn call. The finally block
            // puts it back to -1 even when Spawn throws, so a later spawn cannot pick up a stale
            // index.
            Type05Body.PendingIndex = index;
            instance.GetComponent<Unity.Netcode.NetworkObject>().Spawn(destroyWithScene: true);
            // The pose is recorded only after Spawn returns, so a throw leaves both lists
            // unchanged.
            Positions.Add(position);
            Yaws.Add(spot.Yaw);
            return true;
        }
        catch (Exception exception)
        {
            // A body that fails to spawn is skipped rather than losing every body behind
            // it; the reservation is put back by the caller.
            Plugin.Log.LogWarning($"[Type05] dormant body {index} failed to spawn; skipping it: {exception}");
            if (instance != null)
            {
                var network = instance.GetComponent<Unity.Netcode.NetworkObject>();
                // An instance that got as far as spawning is despawned over the network. One that
                // did not is destroyed locally.
                if (network != null && network.IsSpawned)
                {
                    instance.GetComponent<Type05Body>().DespawnOwn();
                }
                else
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }
            return false;
        }
        finally
        {
            Type05Body.PendingIndex = -1;
        }
    }
}
