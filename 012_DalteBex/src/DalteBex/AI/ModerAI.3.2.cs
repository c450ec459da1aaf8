/*
 * Runs the Moder's server-side movement and choices: the staged stare, the charge, stalking,
 * fleeing, distant calls, the patrol ring with its watches at landmarks, and hearing noises.
 * Staged methods such as MaintainStare, MaintainStalk and MaintainPatrol take the current time and
 * keep their progress in fields (stage, deadlines, leg and vigil flags) between calls. Movement
 * goes through Move, which sets speed and releases the stop, then GoTo, which stores and sends the
 * destination; Halt undoes both. Every player finder first applies IsTargetable, then its
 * distance, cone or line tests. UpdateServer turns the body by TurnDegreesPerSecond times
 * Time.deltaTime and drops doorway work once the ship is no longer landed.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using DalteBex.Configuration;

namespace DalteBex.AI;

/// <summary>The Moder itself (spec §3, §§6–14).
/// Sight → approach → stare → (price accepted) leashed → balk → retaliate or flee (§6).</summary>
public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Each call moves the stare forward by at most one stage, so it must be called again to
    /// progress. Done has no case, so once reached, later calls do nothing.
    /// </summary>
    private void MaintainStare(float now)
    {
        switch (_stareStage)
        {
            case ModerStareStage.Approach:
                // While the quarry is not targetable, Approach neither chases nor rears; it just
                // waits for a later call.
                if (!IsTargetable(targetPlayer))
                    break;
                // Within 20 m it hands over to BeginStareRear; any farther and it keeps chasing.
                if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= 20f)
                    BeginStareRear();
                else
                    ChaseTarget(targetPlayer);
                break;
            case ModerStareStage.Rising:
                // Rising ends when the StareUp event mark differs from the one recorded at the
                // start, or when the deadline passes even though the event never came.
                if (EventMark(ModerAnimEvent.StareUp) != _stareUpMark || now >= _stareStageDeadline)
                {
                    _faceTarget = null; // It holds the way it was facing
                    _stareStage = ModerStareStage.Holding;
                    // The hold time comes from one random value between the configured minimum and
                    // maximum. The new deadline counts from now and adds the
                    // Seconds(StareUpEventFrame) span as well as the hold.
                    var hold = ModerMoodLogic.StareHoldSeconds(UnityEngine.Random.value,
                        Config.StareHoldMin.Value, Config.StareHoldMax.Value);
                    _stareStageDeadline = now + Seconds(StareUpEventFrame) + hold;
                }
                break;
            case ModerStareStage.Holding:
                if (now >= _stareStageDeadline)
                {
                    // Clients are told first, then the server action is cleared. Lowering then
                    // lasts the Seconds(36) span before the stage becomes Done.
                    EndStareHoldClientRpc();
                    ClearActionServer();
                    _stareStage = ModerStareStage.Lowering;
                    _stareStageDeadline = now + Seconds(36);
                }
                break;
            case ModerStareStage.Lowering:
                if (now >= _stareStageDeadline)
                    _stareStage = ModerStareStage.Done;
                break;
        }
    }

    /// <summary>The Approach walk fails when the quarry is out of reach: no path ends near it, or the
    /// walk has run past its deadline (spec §7). The path is checked at 1 Hz; a quarry already in
    /// reach never fails it.</summary>
    private bool StareApproachFailed(float now)
    {
        // This test comes first, so a quarry within 20 m never fails the walk, even once the
        // deadline has passed.
        if (IsTargetable(targetPlayer) && Vector3.Distance(transform.position, targetPlayer.transform.position) <= 20f)
            return false; // still in reach
        // The deadline is checked before the throttle, so an overrun is reported on the very call
        // where it happens.
        if (now >= _stareStageDeadline)
            return true;
        // Between checks, or while the quarry is not targetable, only the deadline can fail the
        // walk.
        if (now < _stareNextPathCheck || !IsTargetable(targetPlayer))
            return false;
        // The next check is booked before the path is computed, so a failing path is retried no
        // sooner than one second later.
        _stareNextPathCheck = now + 1f;
        // pathStatus is the last Move's request and lags in range checks (spec §7): compute fresh.
        return !CanReachWithin(targetPlayer.transform.position, 20f);
    }

    /// <summary>
    /// Snaps the position onto the navmesh within LandmarkSampleRadius and plans a path into the
    /// shared path1. It then measures from the path's last corner to the unsnapped position, so a
    /// partial path whose end lands within range still counts; for example, a partial path ending
    /// 15 m from the player passes a 20 m range. It returns false if the agent is disabled or off
    /// the mesh, if planning fails, if the path is invalid, or if the path has no corners.
    /// </summary>
    private bool CanReachWithin(Vector3 position, float range)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || path1 == null)
            return false;
        var round = RoundManager.Instance;
        var snapped = round.GetNavMeshPosition(position, round.navHit, LandmarkSampleRadius, agentMask);
        if (!agent.CalculatePath(snapped, path1) || path1.status == NavMeshPathStatus.PathInvalid)
            return false;
        int corners = path1.GetCornersNonAlloc(round.storedPathCorners);
        return corners > 0 && Vector3.Distance(round.storedPathCorners[corners - 1], position) <= range;
    }

    /// <summary>
    /// Any previous hit is cleared first. A null target leaves the end at its own position and the
    /// deadline at now, so the charge is already over.
    /// </summary>
    private void BeginCharge(PlayerControllerB target, float now)
    {
        _chargeHit = false;
        if (target == null)
        {
            _chargeEnd = transform.position;
            _chargeDeadline = now;
            return;
        }
        targetPlayer = target;
        var origin = transform.position;
        // The heading is flattened. If the target stands within 0.1 m, it falls back to its own
        // forward so that Normalize never gets a zero vector.
        var flat = target.transform.position - origin;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.01f)
            flat = transform.forward;
        flat.y = 0f;
        flat.Normalize();
        // The end point is 8 m beyond the target along the heading, snapped onto the mesh within 5
        // m, so the charge carries on past the player.
        var beyond = target.transform.position + flat * 8f;
        _chargeEnd = RoundManager.Instance.GetNavMeshPosition(beyond, RoundManager.Instance.navHit, 5f, agentMask);
        // Speed has a floor of 1, so the division below can never be by zero or a negative number.
        // For example, an end 24 m away at speed 8 gives 3 s plus ChargeSlackSeconds.
        float speed = Mathf.Max(1f, Config.ChargeSpeed.Value);
        _chargeDeadline = now + FlatDistance(origin, _chargeEnd) / speed + ChargeSlackSeconds;
        // Move comes before GoTo so the new speed and acceleration apply to the leg that GoTo
        // sends.
        Move(speed, 40f);
        GoTo(_chargeEnd);
    }

    /// <summary>Sneaks toward a walkable node that is shut off from the player's head (spec §10).</summary>
    private void MaintainStalk(float now)
    {
        // With no stalk target, it falls back to the patrol. MaintainPatrol uses the prowl speed
        // while the state is Stalk.
        var nearest = _stalkNearest;
        if (nearest == null)
        {
            MaintainPatrol(now); // lost it: the walk-about carries on
            return;
        }
        // The repath timer is zeroed only when a patrol was actually running, so the first stalk
        // step after a patrol picks a spot at once.
        CancelPatrolForStalk();

        // It keeps its current spot until 6 s have passed or it comes within 6 m of it, whichever
        // comes first.
        if (now < _nextStalkRepathTime && FlatDistance(transform.position, _stalkDestination) > 6f)
            return; // no flip-flopping between candidates every evaluation

        _stalkDestination = ChooseStalkPosition(nearest.transform.position);
        _nextStalkRepathTime = now + 6f;
        Move(Config.ProwlSpeed.Value, 12f);
        GoTo(_stalkDestination);
    }

    /// <summary>The nearest node that keeps a fair distance from the player, preferring one whose line
    /// to the player's head is blocked. With none, a point on its own side of the player.</summary>
    private Vector3 ChooseStalkPosition(Vector3 playerPosition)
    {
        // The score is the flat distance from itself, plus 30 for a node the player's head can
        // see. A hidden node 20 m away scores 20 and a visible one 12 m away scores 42, so the
        // hidden one wins.
        var from = transform.position;
        var head = playerPosition + Vector3.up * PlayerEyeHeight;
        int mask = StartOfRound.Instance.collidersRoomDefaultAndFoliage;

        var nodes = allAINodes;
        var best = from;
        float bestScore = float.MaxValue;
        if (nodes != null)
        {
            foreach (var node in nodes)
            {
                if (node == null)
                    continue;
                var candidate = node.transform.position;
                float fromPlayer = FlatDistance(candidate, playerPosition);
                // A node is dropped if it is farther than 40 m flat from the player, or nearer to
                // the player than the CallMinSeconds lower bound.
                if (fromPlayer < CallMinSeconds || fromPlayer > 40f)
                    continue;

                float cost = FlatDistance(candidate, from);
                // Nodes within 8 m of itself are skipped, so a new pick always means a real move.
                if (cost < 8f)
                    continue;
                // The line runs from the player's eye height to 3 m above the node. Any hit on
                // room or foliage colliders counts as hidden.
                bool hidden = Physics.Linecast(head, candidate + Vector3.up * 3f, mask, QueryTriggerInteraction.Ignore);
                if (!hidden)
                    cost += 30f;
                if (cost < bestScore)
                {
                    bestScore = cost;
                    best = candidate;
                }
            }
        }
        // bestScore stays at MaxValue only when no node passed the filters, and only then is the
        // fallback used.
        if (bestScore < float.MaxValue)
            return best;

        // The fallback is 32.5 m from the player, on its own side of the player, snapped within 8
        // m. If it stands on the player, it uses the point behind itself instead.
        var away = from - playerPosition;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
            away = -transform.forward;
        away.y = 0f;
        away.Normalize();

        var beyond = playerPosition + away * 32.5f;
        return RoundManager.Instance.GetNavMeshPosition(beyond, RoundManager.Instance.navHit, 8f, agentMask);
    }

    /// <summary>Runs for the node farthest from the nearest player — or, with no player near, from a
    /// point behind itself; with no nodes, 60 m straight away (spec §14).</summary>
    private void BeginFlee(float now)
    {
        // Target and pursuit flags are cleared before BeginShipExit, so they are reset whether or
        // not the ship exit takes over.
        targetPlayer = null;
        _siegeDoorway = false;
        _shipPursuing = false;
        _shipQuarry = ModerPlayer.None;

        if (BeginShipExit(now))
            return;

        var nearest = FindNearestPlayer(out _);
        // With no targetable player, it flees from a point 10 m behind itself, so it runs roughly
        // forward.
        var runFrom = nearest != null ? nearest.transform.position : transform.position - transform.forward * 10f;
        var node = allAINodes != null && allAINodes.Length > 0
            ? ChooseFarthestNodeFromPosition(runFrom, false, 0, false, 50, -1)
            : null;

        Vector3 destination;
        if (node != null)
        {
            destination = node.position;
        }
        else
        {
            // With no node, the goal is 60 m straight away from the threat, snapped within 10 m of
            // that point.
            var away = transform.position - runFrom;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
                away = transform.forward;
            away.y = 0f;
            destination = RoundManager.Instance.GetNavMeshPosition(transform.position + away.normalized * 60f, RoundManager.Instance.navHit, 10f, agentMask);
        }

        // The flee lasts at most 40 s, and the route runs at the configured run speed.
        _fleeDestination = destination;
        _fleeDeadline = now + 40f;
        Move(Config.RunSpeed.Value, 12f);
        GoTo(destination);
    }

    /// <summary>Watched-clock calls (spec §3): on entering, or again after a random wait of up to 40 s.</summary>
    private void TryCall(bool entering)
    {
        // An entry call waits only for CallMinSeconds after the last call. A timed call waits for
        // the scheduled time. Each call resets both timers, and the next timed call falls between
        // CallMinSeconds and 40 s later.
        float now = Time.time;
        if (entering ? now < _lastCallTime + CallMinSeconds : now < _nextCallTime)
            return;
        _lastCallTime = now;
        _nextCallTime = now + UnityEngine.Random.Range(CallMinSeconds, 40f);
        CallDistantClientRpc();
    }

    private void UpdateServer()
    {
        // The vigil facing is skipped while it faces a retaliation target, so the two turns never
        // compete.
        ValidateHeldPlayer();
        if (!FacingRetaliationTarget)
            UpdateVigilFacing();

        var round = StartOfRound.Instance;
        if (round != null)
        {
            // Once the ship is not landed, any doorway work is dropped and reset (spec §8).
            if (!round.shipHasLanded || round.shipIsLeaving)
            {
                if (_doorRipLocal)
                {
                    StopActionRoutine();
                    ClearActionServer();
                    DoorRipEndClientRpc(false, _doorRipLocalId); // clients must drop cover no matter which coroutine died
                }
                ResetSiegeState();
                return;
            }
        }

        // Doorway or ship pursuit ends in a flee once the ship entry window is over. It waits
        // until no action routine is running, and does not fire while grabbing or already fleeing.
        if (_actionRoutine == null && (_siegeDoorway || _shipPursuing) && State != ModerState.Grab && State != ModerState.Flee
            && ShipEntryEnded(Time.time))
        {
            _senseTarget = null;
            EnterState(ModerState.Flee);
            return;
        }

        // During a siege, while the doorway logic asks for a turn, it stops and rotates toward
        // _siegeYaw at the normal turn rate.
        if (State == ModerState.Siege && !_siegeFailed && !_siegeBackingOut && _actionRoutine == null
            && DoorApproachDecision(Time.time) == ModerDoorApproach.Turn)
        {
            Halt();
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, _siegeYaw, 0f), TurnDegreesPerSecond * Time.deltaTime);
        }

        // Retaliation facing takes priority over _faceTarget. When retaliation is blocked,
        // _faceTarget is used instead.
        if (FacingRetaliationTarget && !RetaliationBlocked)
            FaceRetaliationTarget();
        else if (_faceTarget != null)
            FaceTowards(_faceTarget.transform.position);
    }

    /// <summary>
    /// Points within 0.1 m flat are ignored, since they give no heading. TurnHoldsFacing can keep
    /// the current facing instead of turning.
    /// </summary>
    private void FaceTowards(Vector3 position)
    {
        var flat = position - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.01f)
            return;
        var target = Quaternion.LookRotation(flat, Vector3.up);
        if (TurnHoldsFacing(target))
            return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, TurnDegreesPerSecond * Time.deltaTime);
    }

    /// <summary>Sets speed and acceleration; releases the stop only while on the mesh (house article 13).</summary>
    private void Move(float speed, float acceleration = 12f)
    {
        // Negative speeds are clamped to 0. Off the mesh, the values are still set but the stop is
        // left as it is.
        if (agent == null || !agent.enabled)
            return;
        agent.speed = Mathf.Max(0f, speed);
        agent.acceleration = acceleration;
        if (agent.isOnNavMesh)
            agent.isStopped = false;
    }

    private void Halt()
    {
        // The base chase and destination flags are cleared even if the agent is missing, so the
        // base movement also stands down.
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        if (agent == null || !agent.enabled)
            return;
        if (agent.isOnNavMesh)
            agent.isStopped = true;
        // Velocity is zeroed even off the mesh, so no leftover drift remains.
        agent.velocity = Vector3.zero;
    }

    /// <summary>Sets the destination and, while on the mesh, sends the agent there at once.</summary>
    private void GoTo(Vector3 position)
    {
        // A disabled or missing agent leaves the stored destination unchanged.
        if (agent == null || !agent.enabled)
            return;
        SetDestinationToPosition(position, false);
        if (agent.isOnNavMesh)
        {
            agent.isStopped = false; // again, after any stop left behind
            agent.SetDestination(destination); // the snapped point the base call stored
        }
    }

    private void ChaseTarget(PlayerControllerB target)
    {
        if (target == null)
            return;
        // A player in the ship room is chased only while CanEnterShipTo allows it; otherwise it
        // stands still.
        if (target.isInHangarShipRoom && !CanEnterShipTo(target))
        {
            Halt();
            return;
        }
        moveTowardsDestination = true;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
            agent.isStopped = false;
        SetMovingTowardsTargetPlayer(target);
    }

    private void StopActionRoutine()
    {
        if (_actionRoutine == null)
            return;
        // The handle is cleared after stopping, so other code sees _actionRoutine == null as "no
        // action running".
        StopCoroutine(_actionRoutine);
        _actionRoutine = null;
    }

    /// <summary>Whether a player can be hunted: alive and controlled, on its side of the facility, not
    /// held, not sinking, and allowed by the ship rules (spec §8).</summary>
    private bool IsTargetable(PlayerControllerB player)
    {
        if (player == null)
            return false;
        var round = StartOfRound.Instance;
        // landed is false when round is null, so round is only read further on when it exists. The
        // ship-entry deadline is passed only while landed, and 0 otherwise.
        bool landed = round != null && round.shipHasLanded && !round.shipIsLeaving;
        // The last argument pair checks that the player is on the same side (inside or outside) as
        // the Moder, and how far the player has sunk.
        if (!ModerMoodLogic.CanTargetPlayer(player.isPlayerControlled && !player.isPlayerDead,
            player.isInHangarShipRoom, landed && !round.hangarDoorsClosed, Time.time, landed ? _shipEntryUntil : 0f,
            IsHeldSlot(player), player.inAnimationWithEnemy != null, player.isInsideFactory != isOutside, player.sinkingValue))
            return false;
        // Outside, the mood rules decide alone. Inside, the base PlayerIsTargetable check must
        // also pass.
        return isOutside || PlayerIsTargetable(player, false, false, true);
    }

    /// <summary>Sight: the closest targetable player within 60 m, inside the sight cone unless within
    /// 12 m, with a clear line (spec §6 step 1).</summary>
    private PlayerControllerB FindVisiblePlayer()
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        var origin = EyePosition;
        var forward = transform.forward;
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (!IsTargetable(player))
                continue;
            var aim = AimPosition(player);
            float distance = Vector3.Distance(origin, aim);
            // Players no closer than the current best are skipped before the costlier cone and
            // line tests.
            if (distance > 60f || distance >= bestDistance)
                continue;
            // The cone applies only beyond 12 m. For example, a player 10 m behind it is seen,
            // while one 30 m off outside SightHalfAngle is not.
            if (distance > 12f && Vector3.Angle(forward, aim - origin) > SightHalfAngle)
                continue;
            if (!HasLineOfSight(player))
                continue;
            best = player;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>The closest targetable player by flat distance, with no line check at all (spec §§8–10).</summary>
    private PlayerControllerB FindNearestPlayer(out float distance)
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        PlayerControllerB best = null;
        // If nobody is targetable, distance stays at MaxValue and null is returned.
        distance = float.MaxValue;
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (!IsTargetable(player))
                continue;
            float d = FlatDistance(player.transform.position, transform.position);
            if (d < distance)
            {
                best = player;
                distance = d;
            }
        }
        return best;
    }

    /// <summary>The quarry while it stays targetable, otherwise whoever is visible (spec §6 step 5).</summary>
    private PlayerControllerB FollowUpTarget()
    {
        if (!IsTargetable(targetPlayer))
            return FindVisiblePlayer();
        return targetPlayer;
    }

    /// <summary>The invisible clock (spec §6 step 7): how long the same player, more than 30 m off,
    /// has kept the point in view; a new looker starts it over.</summary>
    private float UpdateLookedAt(float elapsed)
    {
        // The looker is the first player in slot order who is over 30 m away flat and can see the
        // point; the search stops there.
        var players = StartOfRound.Instance.allPlayerScripts;
        var point = LookedAtPoint;
        PlayerControllerB closest = null;
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (!IsTargetable(player))
                continue;
            if (FlatDistance(player.transform.position, transform.position) > 30f
                && player.HasLineOfSightToPosition(point, 15f, LookRange, -1f, -1))
            {
                closest = player;
                break;
            }
        }
        // With no looker, the clock and the stored looker are both reset, so a later look starts
        // from zero.
        if (closest == null)
        {
            _looker = null;
            _lookedAtSeconds = 0f;
            return 0f;
        }
        if (closest != _looker)
        {
            _looker = closest;
            _lookedAtSeconds = 0f;
        }
        // Seconds add up only while the same player keeps looking; for example, three calls with
        // 0.5 s each return 1.5.
        _lookedAtSeconds += elapsed;
        return _lookedAtSeconds;
    }

    /// <summary>The charge line (spec §8): the target within 35° of its heading and nothing solid between.</summary>
    private bool ChargeLineClear(PlayerControllerB target)
    {
        // The angle is measured flat, so height difference does not widen it.
        var to = target.transform.position - transform.position;
        to.y = 0f;
        var forward = transform.forward;
        forward.y = 0f;
        if (Vector3.Angle(forward, to) > 35f)
            return false;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // Any room or default collider between a point above its own feet and 1 m above the
        // target's feet blocks the charge.
        return !Physics.Linecast(transform.position + Vector3.up * ChargeSlackSeconds,
            target.transform.position + Vector3.up, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>A player standing in the ship behind its closed doors (spec §8).</summary>
    private bool PlayerInsideClosedShip()
    {
        var round = StartOfRound.Instance;
        // Only counts while the doors are closed and the ship is landed and not leaving.
        if (round == null || !round.hangarDoorsClosed || !round.shipHasLanded || round.shipIsLeaving)
            return false;
        var players = round.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
            if (IsSheltered(players[i]))
                return true;
        return false;
    }

    /// <summary>Alive, controlled and in the hangar room (spec §8).</summary>
    private static bool IsSheltered(PlayerControllerB player)
    {
        return player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInHangarShipRoom;
    }

    /// <summary>The held quarry (spec §8): the slot that consented, if that player is still here.</summary>
    private ModerPlayer QuarryOccupant()
    {
        // A negative slot, a missing player, or a dead or uncontrolled player yields None.
        int slot = _quarry.Slot;
        var player = slot >= 0 ? VictimRpc.FromSlot(slot) : null;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            return ModerPlayer.None;
        return new ModerPlayer(slot, player.actualClientId);
    }

    /// <summary>Identifies a player as facts: slot plus client (spec §5).</summary>
    private static ModerPlayer PlayerRef(PlayerControllerB player)
    {
        // A player not found in allPlayerScripts, or null, becomes None.
        int slot = SlotOf(player);
        return slot < 0 ? ModerPlayer.None : new ModerPlayer(slot, player.actualClientId);
    }

    /// <summary>The sight gate's line test (house article 16): clear, or the first thing hit is the
    /// player itself (spec §6).</summary>
    private bool HasLineOfSight(PlayerControllerB player)
    {
        if (player == null)
            return false;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // No hit at all means clear sight.
        if (!Physics.Linecast(EyePosition, AimPosition(player), out var hit, mask, QueryTriggerInteraction.Ignore))
            return true;
        var collider = hit.collider;
        // The first hit passes only if it belongs to this same player's hierarchy.
        var hitPlayer = collider != null ? collider.GetComponentInParent<PlayerControllerB>() : null;
        return hitPlayer == player;
    }

    /// <summary>Where it looks to aim at someone (spec §6 step 7).</summary>
    private static Vector3 AimPosition(PlayerControllerB player)
    {
        // Without a gameplay camera, it aims FallbackAimHeight above the feet.
        return player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * FallbackAimHeight;
    }

    private static int SlotOf(PlayerControllerB player)
    {
        // A linear search by reference. It returns -1 when the round, the player list or the
        // player is missing.
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null || player == null)
            return -1;
        for (int i = 0; i < players.Length; i++)
            if (players[i] == player)
                return i;
        return -1;
    }

    /// <summary>
    /// Height is ignored, so a node on a floor above can still count as near.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    private static string PlayerName(PlayerControllerB player) => player != null ? player.playerUsername : "none";

    /// <summary>Sets the collider state only when it differs, so per-frame updates do not toggle it
    /// (house article 13).</summary>
    private static void SetColliderEnabled(Collider collider, bool enabled)
    {
        // Writing only on change avoids repeated enable and disable work.
        if (collider != null && collider.enabled != enabled)
            collider.enabled = enabled;
    }

    // ── patrol ────────────────────────────────────────────────────────────────

    private float PatrolSpeed => State == ModerState.Stalk ? Config.ProwlSpeed.Value : Config.WalkSpeed.Value;

    /// <summary>
    /// True only while a round exists, its ship has landed and it is not leaving.
    /// </summary>
    private static bool PatrolShipLanded
    {
        get
        {
            var round = StartOfRound.Instance;
            return round != null && round.shipHasLanded && !round.shipIsLeaving;
        }
    }

    /// <summary>
    /// Night comes from normalizedTimeOfDay compared against the configured start; with no
    /// TimeOfDay, it is never night.
    /// </summary>
    private bool PatrolNight => TimeOfDay.Instance != null
        && ModerPatrolLogic.IsNight(TimeOfDay.Instance.normalizedTimeOfDay, Config.NightApproachStart.Value);

    private ModerIdleActivity IdleActivity
    {
        get
        {
            // Landmark -3 marks a leg walking toward a heard noise, so it counts as investigating,
            // as does a noise still pending.
            if (_noisePending || (_legActive && _legLandmark == -3))
                return ModerIdleActivity.Investigate;
            if (_vigilActive)
                return ModerIdleActivity.Vigil;
            if (!_legActive)
                return ModerIdleActivity.None;
            return ModerIdleActivity.Patrol;
        }
    }

    /// <summary>Noises are only heard while patrolling, or while stalking with nobody to stalk. A cheap
    /// pass runs first; the occlusion ray only for noises that pass it.</summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        // The base handler always runs first. What follows is wrapped so that an error is logged
        // instead of thrown back to the caller.
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        try
        {
            if (!IsServer || isEnemyDead)
                return;
            var state = State;
            // In Stalk, noises count only when there is no one to stalk.
            if (state != ModerState.Patrol && (state != ModerState.Stalk || _stalkNearest != null))
                return;

            float now = Time.time;
            float distance = Vector3.Distance(transform.position, noisePosition);
            bool playerNoise = ModerPatrolLogic.IsPlayerNoise(noiseID);
            // The cheap pass assumes no occlusion and no ship nearby. A noise it rejects is
            // dropped before any raycast.
            if (!ModerPatrolLogic.AcceptsNoise(playerNoise, noiseLoudness, false, distance, false, now, _lastNoiseInvestigation, timesPlayedInOneSpot))
                return;

            bool occluded = Physics.Linecast(EyePosition, noisePosition, NoiseOcclusionMask, QueryTriggerInteraction.Ignore);
            bool nearShip = PatrolShipDistance(noisePosition) <= 10f;
            // The full pass uses the real occlusion and the 10 m ship check. A player noise made
            // near an enemy is judged as not coming from a player.
            if (!ModerPatrolLogic.AcceptsNoise(playerNoise && !NoiseNearEnemy(noisePosition), noiseLoudness, occluded, distance, nearShip,
                now, _lastNoiseInvestigation, timesPlayedInOneSpot))
                return;

            // Recording the time here feeds the next AcceptsNoise call, which receives it as the
            // last investigation time.
            _lastNoiseInvestigation = now;
            _pendingNoise = noisePosition;
            _noisePending = true;
            if (Verbose)
                Plugin.Log?.LogInfo(string.Format("[ModerAI] Heard noise {0} (loudness {1:0.##}, {2:0.#} m); investigating.", noiseID, noiseLoudness, distance));
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"[ModerAI] DetectNoise failed: {e}");
        }
    }

    private void MaintainPatrol(float now)
    {
        float speed = PatrolSpeed;
        // While no ring exists, a build is attempted at most every 10 s, the spacing set by
        // BuildRing.
        if (!_ringBuilt && now >= _nextRingBuildTime)
            BuildRing(now);
        // A pending noise is handled before the vigil and leg checks, so whatever it sets up is
        // seen by them in the same call.
        if (_noisePending)
            InvestigateNoise(speed, now);
        if (_vigilActive)
        {
            StepVigil(speed, now);
            return;
        }
        if (!_legActive)
        {
            ResumePatrol(speed, now);
            return;
        }
        float remaining = FlatDistance(transform.position, _legTarget);
        if (ModerPatrolLogic.Arrived(remaining))
        {
            ArriveAtLeg(speed, now);
            return;
        }
        // A stalled noise leg is given up in favour of the ring. A stalled ring or edge leg moves
        // on to the next landmark.
        if (ModerPatrolLogic.LegStalled(ref _leg, remaining, now))
        {
            if (_legLandmark == -3)
            {
                ResumePatrol(speed, now); // a noise out of reach is given up
                return;
            }
            StartLeg(PickLandmark(), speed, now);
        }
    }

    private bool CancelPatrol()
    {
        // Reports whether a watch or leg was running, then clears every patrol flag, including a
        // pending noise.
        bool wasPatrolling = _vigilActive || _legActive;
        _vigilActive = false;
        _vigilNext = -1;
        _legActive = false;
        _noisePending = false;
        return wasPatrolling;
    }

    private void CancelPatrolForStalk()
    {
        if (CancelPatrol())
            _nextStalkRepathTime = 0f;
    }

    private void UpdateVigilFacing()
    {
        // Faces a point 1 m along the vigil yaw. FaceTowards then turns gradually toward it.
        if (_vigilActive)
            FaceTowards(transform.position + Quaternion.Euler(0f, _vigilYaw, 0f) * Vector3.forward);
    }

    /// <summary>Picks the patrol ring from the reachable nodes around the spawn point, and a ship-edge
    /// landmark from those in the band around the ship. Retried every 10 s until it succeeds.</summary>
    private void BuildRing(float now)
    {
        // The retry time is set first, so every early return below waits another 10 s.
        _nextRingBuildTime = now + 10f;
        var nodes = allAINodes;
        if (nodes == null || nodes.Length == 0 || agent == null || !agent.enabled || !agent.isOnNavMesh)
            return;

        float radius = Config.TerritoryRadius.Value;
        float shipBandMin = 35f;
        var shipBounds = StartOfRound.Instance != null ? StartOfRound.Instance.shipBounds : null;
        var points = new Vector3[nodes.Length];
        var shipDistances = new float[nodes.Length];
        var inTerritory = new bool[nodes.Length];
        int count = 0;
        int territoryCount = 0;

        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == null)
                continue;
            var position = nodes[i].transform.position;
            float fromShip = float.PositiveInfinity;
            if (shipBounds != null)
            {
                fromShip = FlatDistance(position, shipBounds.ClosestPoint(position));
                // Nodes within 10 m of the ship bounds are never used. Without ship bounds,
                // fromShip stays infinite and only the territory test applies.
                if (fromShip <= 10f)
                    continue;
            }
            float fromAnchor = FlatDistance(position, _territoryAnchor);
            // Territory runs from 5 m out to twice the radius from the anchor. The ship band runs
            // from 35 to 50 m from the ship. For example, with radius 30, a node 70 m from the
            // anchor and 40 m from the ship is only an edge candidate, not a ring candidate.
            bool territory = fromAnchor >= 5f && fromAnchor <= 2f * radius;
            bool shipBand = fromShip >= shipBandMin && fromShip <= 50f;
            if (!territory && !shipBand)
                continue;
            if (!TryPatrolPoint(position, LandmarkSampleRadius, out var point))
                continue;
            points[count] = point;
            shipDistances[count] = fromShip;
            inTerritory[count] = territory;
            count++;
            if (territory)
                territoryCount++;
        }

        // candidateIndex maps each ring candidate back to its slot in points, because SelectRing
        // returns indices into candidates.
        var candidates = new ModerFlatPoint[territoryCount];
        var candidateIndex = new int[territoryCount];
        for (int i = 0, j = 0; i < count; i++)
        {
            if (!inTerritory[i])
                continue;
            candidates[j] = FlatPoint(points[i]);
            candidateIndex[j] = i;
            j++;
        }

        var ring = ModerPatrolLogic.SelectRing(FlatPoint(_territoryAnchor), candidates, radius, UnityEngine.Random.value);
        if (ring.Length == 0)
        {
            if (Verbose)
                Plugin.Log?.LogInfo(string.Format("[ModerAI] No reachable patrol landmark among {0} nodes; keeping watch, retry in {1:0} s.", nodes.Length, 10f));
            return;
        }

        // For example, a ring with a single node becomes the node plus the anchor, so a leg always
        // has somewhere to go.
        int size = Mathf.Max(ring.Length, 2); // a lone landmark pairs with the spawn point
        _ringPoints = new Vector3[size];
        _ringFlat = new ModerFlatPoint[size];
        for (int i = 0; i < size; i++)
        {
            _ringPoints[i] = i < ring.Length ? points[candidateIndex[ring[i]]] : _territoryAnchor;
            _ringFlat[i] = FlatPoint(_ringPoints[i]);
        }

        // Only the filled slots are passed on, so the index PickShipEdge returns also indexes
        // points.
        var edgeDistances = new float[count];
        Array.Copy(shipDistances, edgeDistances, count);
        int edge = ModerPatrolLogic.PickShipEdge(edgeDistances);
        _shipEdgeKnown = edge >= 0;
        if (_shipEdgeKnown)
        {
            _shipEdgePoint = points[edge];
            _shipEdgeFromAnchor = FlatDistance(_territoryAnchor, _shipEdgePoint);
        }
        _ringBuilt = true;

        if (Verbose)
            Plugin.Log?.LogInfo(string.Format("[ModerAI] Patrol ring: {0} landmarks{1}, ship edge {2}.", size,
                size > ring.Length ? " (spawn point added)" : string.Empty,
                _shipEdgeKnown ? string.Format("{0:0} m from spawn", _shipEdgeFromAnchor) : "none"));
    }

    private void ResumePatrol(float speed, float now)
    {
        // A negative index means no ring point was usable. It then keeps watch where it stands,
        // and since -1 is not a real landmark, it is not recorded as the last watch.
        int index = ModerPatrolLogic.NearestRingIndex(FlatPoint(transform.position), _ringFlat, _lastVigilLandmark);
        if (index < 0)
        {
            BeginVigil(ModerVigilKind.Landmark, -1, now);
            return;
        }
        _ringIndex = index;
        StartLeg(index, speed, now);
    }

    /// <summary>The next landmark: now and then the ship edge (-2), otherwise the next ring point.</summary>
    private int PickLandmark()
    {
        // The counter rises on every pick, and PicksShipEdge decides from it, night, landing and
        // the edge's distance.
        _pickNumber++;
        if (ModerPatrolLogic.PicksShipEdge(_pickNumber, PatrolNight, _shipEdgeKnown && PatrolShipLanded, _shipEdgeFromAnchor, Config.TerritoryRadius.Value))
            return -2;
        _ringIndex = ModerPatrolLogic.NextRingIndex(_ringIndex, _ringPoints.Length, UnityEngine.Random.value);
        return _ringIndex;
    }

    /// <summary>
    /// Only -2 and ring indices are valid here. Noise legs pass their target directly to the other
    /// overload instead.
    /// </summary>
    private Vector3 LandmarkPoint(int landmark) => landmark == -2 ? _shipEdgePoint : _ringPoints[landmark];

    private void StartLeg(int landmark, float speed, float now)
    {
        StartLeg(landmark, LandmarkPoint(landmark), speed, now);
    }

    private void StartLeg(int landmark, Vector3 target, float speed, float now)
    {
        _legActive = true;
        _legLandmark = landmark;
        _legTarget = target;
        // The leg record starts from the flat distance still to go; LegStalled later compares
        // against it.
        _leg = ModerPatrolLogic.StartLeg(FlatDistance(transform.position, target), now);
        Move(speed, 12f);
        GoTo(target);
    }

    private void ArriveAtLeg(float speed, float now)
    {
        _legActive = false;
        int landmark = _legLandmark;
        // Reaching a noise starts a noise watch instead of a landmark watch.
        if (landmark == -3)
        {
            BeginVigil(ModerVigilKind.Noise, -3, now);
            return;
        }
        if (landmark == _lastVigilLandmark)
        {
            StartLeg(PickLandmark(), speed, now); // no two watches in a row at the same landmark
            return;
        }
        BeginVigil(ModerPatrolLogic.LandmarkVigilKind(landmark == -2, PatrolNight), landmark, now);
    }

    private void BeginVigil(ModerVigilKind kind, int landmark, float now)
    {
        Halt();
        _legActive = false;
        _vigilActive = true;
        _vigilStart = now;
        _vigilDuration = ModerPatrolLogic.VigilSeconds(kind, UnityEngine.Random.value);
        _vigilTurned = false;
        // Only ring landmarks and the ship edge are remembered, so noise watches (-3) and the
        // fallback (-1) never block a landmark.
        if (landmark >= 0 || landmark == -2)
            _lastVigilLandmark = landmark;
        // The next landmark is chosen as the watch begins. Noise watches and an empty ring leave
        // -1, which makes StepVigil resume the patrol.
        _vigilNext = kind != ModerVigilKind.Noise && _ringPoints.Length != 0 ? PickLandmark() : -1;
        _vigilYaw = VigilStartYaw(kind);
    }

    private void StepVigil(float speed, float now)
    {
        float elapsed = now - _vigilStart;
        // When the watch ends, it goes to the pre-picked landmark, or, failing that, resumes at
        // the nearest ring point.
        if (elapsed >= _vigilDuration)
        {
            _vigilActive = false;
            int next = _vigilNext;
            _vigilNext = -1;
            if (next == -1)
            {
                ResumePatrol(speed, now);
                return;
            }
            StartLeg(next, speed, now);
            return;
        }
        // The _vigilTurned flag allows one turn per watch; the turn only changes the yaw that
        // UpdateVigilFacing aims at.
        if (ModerPatrolLogic.VigilTurnDue(elapsed, _vigilDuration, _vigilTurned))
        {
            _vigilTurned = true;
            _vigilYaw += ModerPatrolLogic.VigilTurnDegrees(UnityEngine.Random.value);
        }
    }
}
