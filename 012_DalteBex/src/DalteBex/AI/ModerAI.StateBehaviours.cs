/*
 * Implements the per-state behaviours of the ModerAI enemy: the stare sequence (approach, optional
 * turn to face, rising, holding, lowering), charges, stalking, fleeing and distant calls. It also
 * holds the movement, facing and player-selection helpers those states share. Begin* methods set
 * fields such as _stareStage, the stage deadlines and targetPlayer, and the Maintain* methods
 * advance those fields each tick from the current time, so each Maintain call relies on its Begin
 * call having run first. Movement goes through Move, Halt, GoTo and ChaseTarget, each of which
 * does nothing to the agent when the NavMeshAgent is missing or disabled. UpdateServer picks one
 * facing goal per tick, and target checks everywhere go through IsTargetable.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using EnemyAI = global::EnemyAI;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Resets every stare field so nothing from an earlier stare leaks in, then chooses one of
    /// three entries: from Siege it goes straight to the rear at the ship door; when the mood is
    /// not Stare or the previous state was Stalk it skips the approach; otherwise it walks or trots
    /// toward the target under a deadline.
    /// </summary>
    private void BeginStare(ModerState previous, PlayerControllerB target)
    {
        _stareStage = ModerStareStage.Approach;
        _stareRoll = UnityEngine.Random.value;
        _stareBrokenCleanly = false;
        _stareCleanBreakApplied = false;
        _stareLostLosSeconds = 0f;
        // Negative infinity marks that no hold has started yet; the Rising stage sets the real
        // start time.
        _stareHeldStartedAt = float.NegativeInfinity;
        _starePreFaceActive = false;
        // Coming from a siege skips both the approach and the pre-face turn, and the door target
        // is chosen here instead of taking the passed-in player.
        if (previous == ModerState.Siege)
        {
            _siegeDoorway = true;
            // The ship entry window is opened only when the siege did not already open the door.
            if (!_siegeOpenedDoor)
            {
                _shipEntryUntil = UnityEngine.Time.time + Config.ShipEntrySeconds.Value;
            }
            targetPlayer = ShipQuarry();
            if (targetPlayer == null)
            {
                // When there is no ship quarry, the player nearest the door within 15 m is used
                // instead; this can still be null, and BeginStareRear then sends slot -1.
                targetPlayer = FindPlayerAtDoor(15.0f);
            }
            BeginStareRear();
            return;
        }
        targetPlayer = target;
        // No approach in these cases: the stare starts from the current spot, either turning first
        // or rearing at once.
        if (Mood.Value != (int)ModerMood.Stare || previous == ModerState.Stalk)
        {
            BeginPreFaceOrRear(target, UnityEngine.Time.time);
            return;
        }
        // With no target the distance counts as 0, which picks walk speed and the shortest
        // approach timeout.
        float targetDistance = target != null
            ? UnityEngine.Vector3.Distance(transform.position, target.transform.position)
            : 0.0f;
        // Trot when beyond the threshold, walk otherwise; for example, with a 30 m threshold a
        // target 40 m away is approached at trot speed.
        float approchSpeed = targetDistance > StareTrotThresholdDistance
            ? ModerMoodLogic.TrotApproachSpeed
            : Config.WalkSpeed.Value;
        Move(approchSpeed);
        ChaseTarget(target);
        // The approach deadline comes from the distance, the chosen speed and the maximum hold
        // time, so a farther or slower approach gets more time before StareApproachFailed gives
        // up.
        _stareStageDeadline = UnityEngine.Time.time
            + ModerMoodLogic.StareApproachTimeoutSeconds(targetDistance, approchSpeed, Config.StareHoldMax.Value);
        // Zero makes the first path check in StareApproachFailed run on the very next call rather
        // than a second later.
        _stareNextPathCheck = 0.0f;
    }

    /// <summary>
    /// Stops and turns toward the target first when it is well off our facing;
    /// otherwise the rear begins right away.
    /// </summary>
    private void BeginPreFaceOrRear(PlayerControllerB target, float now)
    {
        // The turn is needed at 60 degrees or more off our yaw; MaintainStare ends it at 45
        // degrees or less, and this gap keeps the stare from switching back and forth between
        // turning and rearing near a single angle.
        if (target != null
            && Mathf.Abs(Mathf.DeltaAngle(
                transform.eulerAngles.y,
                YawTowards(target.transform.position, transform.eulerAngles.y)))
                >= 60f)
        {
            // Stopping first keeps the body from walking while it turns; the turn itself is done
            // by UpdateServer, which faces _faceTarget every tick.
            Halt();
            _starePreFaceActive = true;
            _starePreFaceDeadline = now + StarePreFaceTimeoutSeconds;
            _faceTarget = target;
            return;
        }
        BeginStareRear();
    }

    /// <summary>
    /// Starts the rear animation and tells clients about the stare; the Rising stage waits for the
    /// StareUp animation event or a timeout.
    /// </summary>
    private void BeginStareRear()
    {
        // Clearing the pre-face fields stops UpdateServer from turning toward _faceTarget once the
        // rear has begun.
        Halt();
        _starePreFaceActive = false;
        _faceTarget = null;
        // The current count of StareUp events is stored so Rising can tell a new event by a change
        // in this value.
        _stareUpMark = EventMark(ModerAnimEvent.StareUp);
        _stareStage = ModerStareStage.Rising;
        // A fallback deadline half a second past the expected event time, so Rising still moves on
        // if the animation event never fires.
        _stareStageDeadline = UnityEngine.Time.time + Seconds(StareUpEventFrame) + 0.5f;
        // Slot -1 tells clients there is no player to look at.
        int slot = targetPlayer != null ? SlotOf(targetPlayer) : -1;
        _stareLookSlot.Value = slot;
        RecordActionServer(ModerAction.Stare);
        StareClientRpc(slot);
    }

    /// <summary>
    /// Advances the stare one tick by stage; elapsed is the tick length used to grow the lost-sight
    /// timer, and now is the current game time.
    /// </summary>
    private void MaintainStare(float elapsed, float now)
    {
        switch (_stareStage)
        {
            case ModerStareStage.Approach:
                // An untargetable target just pauses the approach here; this stage has no time-out
                // of its own.
                if (!IsTargetable(targetPlayer))
                {
                    return;
                }
                if (_starePreFaceActive)
                {
                    // The rear begins once we face the target, or when the turn's deadline lapses.
                    if (Mathf.Abs(Mathf.DeltaAngle(
                            transform.eulerAngles.y,
                            YawTowards(targetPlayer.transform.position, transform.eulerAngles.y)))
                            <= 45f
                        || now >= _starePreFaceDeadline)
                    {
                        BeginStareRear();
                    }
                    return;
                }
                // Within 20 m the approach is over and the pre-face check decides between turning
                // and rearing at once.
                float distance = UnityEngine.Vector3.Distance(transform.position, targetPlayer.transform.position);
                if (distance <= 20f)
                {
                    BeginPreFaceOrRear(targetPlayer, now);
                    return;
                }
                // The speed is chosen again every tick, so a target that closes inside the
                // threshold drops the approach from trot to walk.
                float approchSpeed = distance > StareTrotThresholdDistance
                    ? ModerMoodLogic.TrotApproachSpeed
                    : Config.WalkSpeed.Value;
                Move(approchSpeed);
                ChaseTarget(targetPlayer);
                return;

            case ModerStareStage.Rising:
                // Moves on when a new StareUp event has arrived or the fallback deadline has
                // passed, whichever comes first.
                if (EventMark(ModerAnimEvent.StareUp) != _stareUpMark || now >= _stareStageDeadline)
                {
                    // The turn toward the target stops here, so the body holds its facing for the
                    // rest of the hold.
                    _faceTarget = null;
                    _stareStage = ModerStareStage.Holding;
                    _stareHeldStartedAt = now;
                    _stareLostLosSeconds = 0f;
                    // The hold length is drawn from a random value and the configured minimum and
                    // maximum; the stage deadline adds the rise event time on top of it.
                    float staggerSeconds = ModerMoodLogic.StareHoldSeconds(
                        UnityEngine.Random.value, Config.StareHoldMin.Value, Config.StareHoldMax.Value);
                    _stareStageDeadline = now + Seconds(StareUpEventFrame) + staggerSeconds;
                    // The second argument is true when the stare came from a siege at the door or
                    // from ship harassment, so the hypnosis offer knows it is a ship stare.
                    BeginHypnosisOfferServer(
                        targetPlayer,
                        _siegeDoorway || _siegeHarassment);
                    return;
                }
                break;

            case ModerStareStage.Holding:
                {
                    // An untargetable target counts as out of sight and infinitely far, so the
                    // lost-sight timer keeps growing.
                    bool targetOk = IsTargetable(targetPlayer);
                    bool heldLos = targetOk && HasLineOfSight(targetPlayer);
                    float heldDistance = targetOk
                        ? UnityEngine.Vector3.Distance(transform.position, targetPlayer.transform.position)
                        : float.PositiveInfinity;
                    // Counts only continuous loss of sight or range; any frame in sight resets it.
                    if (heldLos && heldDistance <= 45f)
                    {
                        _stareLostLosSeconds = 0f;
                    }
                    else
                    {
                        _stareLostLosSeconds += elapsed;
                    }
                    // The hold ends when the mood logic says so from sight, distance, lost-sight
                    // time, clean break, time held, agitation and director state, or when the
                    // stage deadline passes.
                    if (ModerMoodLogic.ShouldEndStareHold(
                            _siegeDoorway,
                            _siegeHarassment,
                            targetOk,
                            heldLos,
                            heldDistance,
                            _stareLostLosSeconds,
                            _stareBrokenCleanly,
                            now - _stareHeldStartedAt,
                            _agitation,
                            DynamicDirectorActive)
                        || now >= _stareStageDeadline)
                    {
                        // Hypnosis and the action are cleared before the stage change; the client
                        // RPC is sent only while the network object is spawned.
                        ClearHypnosisServer();
                        if (IsSpawned)
                        {
                            EndStareHoldClientRpc();
                        }
                        ClearActionServer();
                        _stareStage = ModerStareStage.Lowering;
                        // The lowering stage lasts Seconds(36), after which the stare reaches
                        // Done.
                        _stareStageDeadline = now + Seconds(36);
                        return;
                    }
                    break;
                }

            case ModerStareStage.Lowering:
                if (now >= _stareStageDeadline)
                {
                    _stareStage = ModerStareStage.Done;
                }
                break;
        }
    }

    /// <summary>
    /// A stare's approach fails fast instead of running out its whole deadline: once a
    /// second the path to the target is checked, and the approach is abandoned as soon
    /// as that path cannot end within range.
    /// </summary>
    private bool StareApproachFailed(float now)
    {
        // The check order matters: a target already within 20 m never counts as a failure, even
        // after the deadline.
        if (IsTargetable(targetPlayer)
            && UnityEngine.Vector3.Distance(transform.position, targetPlayer.transform.position) <= 20f)
        {
            return false;
        }
        if (now >= _stareStageDeadline)
        {
            return true;
        }
        // Path checks run at most once a second; an untargetable target is not judged a failure
        // here and only runs out the deadline.
        if (now < _stareNextPathCheck || !IsTargetable(targetPlayer))
        {
            return false;
        }
        _stareNextPathCheck = now + 1f;
        // Fails when no usable path ends within 20 m of the target, for example when the target
        // stands on ground the navmesh cannot reach.
        return !CanReachWithin(
            targetPlayer.transform.position,
            20f);
    }

    /// <summary>
    /// True when a path exists whose last corner lies within range of the position. A partial path
    /// counts as long as its end is close enough; only an invalid path is rejected.
    /// </summary>
    private bool CanReachWithin(UnityEngine.Vector3 position, float range)
    {
        // Without an agent on the navmesh, or without the path1 buffer, the answer is false rather
        // than an error.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || path1 == null)
        {
            return false;
        }
        RoundManager manager = RoundManager.Instance;
        // The target point is first snapped onto the navmesh within LandmarkSampleRadius, because
        // a player's feet may not lie on it.
        UnityEngine.Vector3 anchor = manager.GetNavMeshPosition(position, manager.navHit, LandmarkSampleRadius, agentMask);
        if (!agent.CalculatePath(anchor, path1) || path1.status == NavMeshPathStatus.PathInvalid)
        {
            return false;
        }
        // The corners go into the round manager's shared buffer, so they are only valid until the
        // next call that writes to it.
        int count = path1.GetCornersNonAlloc(manager.storedPathCorners);
        // The end is measured against the player's real position, not the snapped anchor. For
        // example, a path ending 25 m short of a player on a ledge fails the 20 m range.
        return count > 0
            && UnityEngine.Vector3.Distance(manager.storedPathCorners[count - 1], position) <= range;
    }

    /// <summary>
    /// Starts a charge at the target. A bluff charge aims short of the target; a real one
    /// aims past it.
    /// </summary>
    private void BeginCharge(PlayerControllerB target, float now)
    {
        // Hit and brake flags are reset so a new charge does not inherit the last charge's result.
        _chargeHit = false;
        _bluffBraked = false;
        // Bluffs are only possible when the dynamic director is active, Config is present and
        // bluff charges are enabled; otherwise the roll gets false for that flag.
        bool bluff = ModerMoodLogic.ShouldBluffCharge(
            _agitation,
            DynamicDirectorActive && Config != null && Config.BluffChargeEnabled.Value,
            UnityEngine.Random.value);
        if (IsSpawned)
        {
            // The bluff flag is a network variable, so it is only written while spawned; Move also
            // reads it to pick the turn speed.
            _bluffCharging.Value = bluff;
        }
        if (target == null)
        {
            // With no target the charge ends at once: the end point is our own spot and the
            // deadline is now.
            _chargeEnd = transform.position;
            _chargeDeadline = now;
            return;
        }
        targetPlayer = target;
        UnityEngine.Vector3 position = transform.position;
        UnityEngine.Vector3 direction = target.transform.position - position;
        direction.y = 0f;
        // When we stand almost on the target (within 0.1 m flat), our facing is used as the charge
        // direction.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = transform.forward;
        }
        direction.y = 0f;
        direction.Normalize();
        // A bluff aims 4.2 m short of the target along the line from us; a real charge aims
        // ChargeOvershoot past it. Either point is snapped to the navmesh within 5 m.
        _chargeEnd = RoundManager.Instance.GetNavMeshPosition(
            bluff
                ? target.transform.position - direction * 4.2f
                : target.transform.position + direction * ChargeOvershoot,
            RoundManager.Instance.navHit,
            5.0f,
            agentMask);
        // Speed is at least 1 so the deadline division can never blow up.
        float speed = Mathf.Max(1.0f, Config.ChargeSpeed.Value);
        // The deadline is the flat travel time plus slack; for example, 20 m at speed 10 gives 2 s
        // plus ChargeSlackSeconds.
        _chargeDeadline = now + FlatDistance(position, _chargeEnd) / speed + ChargeSlackSeconds;
        Move(speed, ChargeAcceleration);
        GoTo(_chargeEnd);
        if (Verbose && bluff)
        {
            Plugin.Log?.LogInfo(
                $"[ModerAI] BluffCharge toward {PlayerName(target)} (agitation {_agitation:F1}).");
        }
    }

    /// <summary>
    /// Stalks the nearest player from _stalkNearest when there is one; otherwise it falls back to
    /// scrap mischief and patrol.
    /// </summary>
    private void MaintainStalk(float now)
    {
        PlayerControllerB nearest = _stalkNearest;
        if (nearest == null)
        {
            MaintainOutdoorScrapMischief(now);
            // No target: finish a scrap push, else walk the patrol.
            if (_nudgeTargetItem == null)
            {
                MaintainPatrol(now);
            }
            return;
        }
        // A stalk target ends any scrap nudge and any patrol leg, so the stalk destination is the
        // only goal.
        _nudgeTargetItem = null;
        _nudgeInspecting = false;
        CancelPatrolForStalk();
        // Repaths only when the repath timer has run out or we are within 6 m of the current
        // destination; otherwise the present route is kept.
        if (now < _nextStalkRepathTime && FlatDistance(transform.position, _stalkDestination) > 6f)
        {
            return;
        }
        _stalkDestination = ChooseStalkPosition(nearest);
        _nextStalkRepathTime = now + StalkRepathSeconds;
        Move(Config.ProwlSpeed.Value);
        GoTo(_stalkDestination);
    }

    /// <summary>
    /// Stalk destination: the AI node in range of the player that is nearest to us,
    /// favouring nodes out of the player's sight, ahead of them, or nearer the landed ship.
    /// </summary>
    private UnityEngine.Vector3 ChooseStalkPosition(PlayerControllerB nearest)
    {
        // Scores every AI node at a stalk distance from the player by its flat distance from us,
        // plus penalties and minus bonuses; the lowest score wins.
        UnityEngine.Vector3 playerPosition = nearest.transform.position;
        UnityEngine.Vector3 playerForward = nearest.transform.forward;
        playerForward.y = 0f;
        // A player looking nearly straight up or down has no usable flat facing, so the
        // ahead-of-player bonus is skipped.
        bool hasFacing = playerForward.sqrMagnitude > 0.01f;
        if (hasFacing)
        {
            playerForward.Normalize();
        }
        Collider ship = StartOfRound.Instance != null ? StartOfRound.Instance.shipBounds : null;
        bool shipLive = ship != null && PatrolShipLanded;
        UnityEngine.Vector3 shipCenter = shipLive ? ship.bounds.center : UnityEngine.Vector3.zero;
        // The player's own distance to the ship is the bar: only nodes closer to the ship than the
        // player get the ship bonus.
        float shipPull = shipLive ? FlatDistance(playerPosition, shipCenter) : float.PositiveInfinity;
        UnityEngine.Vector3 own = transform.position;
        UnityEngine.Vector3 playerEye = playerPosition + UnityEngine.Vector3.up * PlayerEyeHeight;
        // This reads StartOfRound.Instance without a null check.
        int room = StartOfRound.Instance.collidersRoomDefaultAndFoliage;
        GameObject[] nodes = allAINodes;
        // bestScore stays at MaxValue when no node qualifies, which sends control to the fallback
        // below.
        UnityEngine.Vector3 best = own;
        float bestScore = float.MaxValue;
        if (nodes != null)
        {
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == null)
            {
                continue;
            }
            UnityEngine.Vector3 candidate = nodes[i].transform.position;
            float fromPlayer = FlatDistance(candidate, playerPosition);
            if (fromPlayer < ModerMoodLogic.StalkMinDistance
                || fromPlayer > ModerMoodLogic.StalkMaxDistance)
            {
                continue;
            }
            float ownSide = FlatDistance(candidate, own);
            // Reject nodes too close for useful motion.
            if (ownSide < 8f)
            {
                continue;
            }
            // An unblocked line from the player's eye to 3 m above the node means the player could
            // see it, so 30 is added. Only hidden nodes can earn the ahead and ship bonuses.
            if (!UnityEngine.Physics.Linecast(
                    playerEye,
                    candidate + UnityEngine.Vector3.up * 3f,
                    room,
                    UnityEngine.QueryTriggerInteraction.Ignore))
            {
                ownSide += 30f;
            }
            else
            {
                if (hasFacing)
                {
                    UnityEngine.Vector3 direction = candidate - playerPosition;
                    direction.y = 0f;
                    // A dot above 0.35 means the node lies within about 70 degrees of where the
                    // player faces.
                    if (direction.sqrMagnitude > 0.01f
                        && UnityEngine.Vector3.Dot(direction.normalized, playerForward) > 0.35f)
                    {
                        ownSide -= StalkFlankAheadBonus;
                    }
                }
                if (shipLive && FlatDistance(candidate, shipCenter) < shipPull)
                {
                    ownSide -= 10f;
                }
            }
            // For example, a visible node 20 m away scores 50, while a hidden node 35 m away that
            // is nearer the ship than the player scores 25, so the farther, hidden node wins.
            float score = ownSide;
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        }
        if (bestScore < float.MaxValue)
        {
            return best;
        }
        // No node in range: stand off from the player on our side.
        UnityEngine.Vector3 away = own - playerPosition;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
        {
            away = -transform.forward;
        }
        away.y = 0f;
        UnityEngine.Vector3 raw = playerPosition + away.normalized * 32.5f;
        return RoundManager.Instance.GetNavMeshPosition(raw, RoundManager.Instance.navHit, 8f, agentMask);
    }

    /// <summary>
    /// Clears target and ship-hunt state, then tries three exits in order: leaving the ship, a
    /// facing walk-back, or running to the node farthest from the nearest player.
    /// </summary>
    private void BeginFlee(ModerState previous, float now)
    {
        // When targetPlayer is already null, the last stare target is used as a candidate for the
        // walk-back.
        PlayerControllerB target = targetPlayer != null ? targetPlayer : _lastStareTarget;
        targetPlayer = null;
        _siegeDoorway = false;
        _shipPursuing = false;
        _shipQuarry = ModerPlayer.None;
        if (BeginShipExit(now))
        {
            return;
        }
        // After a stare or stalk with a player still near, walk back facing them instead.
        PlayerControllerB nearest = FindNearestPlayer(out float nearestDistance);
        // Prefers the remembered target when it is still targetable, else the nearest player.
        PlayerControllerB walkBackTarget = target != null && IsTargetable(target)
            ? target
            : nearest;
        // When no player is targetable, nearestDistance stays at float.MaxValue, so the range test
        // fails and no walk-back starts.
        if ((previous == ModerState.Stare || previous == ModerState.Stalk)
            && walkBackTarget != null
            && nearestDistance <= AmbientLookRange
            && ModerMoodLogic.ShouldWalkBackAfterStare(_agitation, _stareBrokenCleanly, DynamicDirectorActive)
            && BeginWalkBackRetreat(walkBackTarget, now))
        {
            return;
        }
        // With no player, the point to flee from is 10 m behind us, which sends the flee forward.
        UnityEngine.Vector3 awayFrom = nearest != null
            ? nearest.transform.position
            : transform.position - transform.forward * 10f;
        RoundManager rm = RoundManager.Instance;
        UnityEngine.Vector3 fleeTo;
        // The farthest AI node from the nearest player.
        Transform farthest = allAINodes != null && allAINodes.Length > 0
            ? ChooseFarthestNodeFromPosition(awayFrom, false, 0, false, 50, -1)
            : null;
        if (farthest != null)
        {
            fleeTo = farthest.position;
        }
        else
        {
            // No nodes: walk away by hand.
            UnityEngine.Vector3 away = transform.position - awayFrom;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = transform.forward;
            }
            away.y = 0f;
            // The hand-made fallback runs 60 m away and snaps to the navmesh within 10 m.
            fleeTo = rm.GetNavMeshPosition(transform.position + away.normalized * 60f, rm.navHit, 10f, agentMask);
        }
        _fleeDestination = fleeTo;
        // The flee deadline and the stored destination let the flee state give up or check arrival
        // later.
        _fleeDeadline = now + FleeTimeoutSeconds;
        Move(Config.RunSpeed.Value);
        GoTo(fleeTo);
    }

    /// <summary>
    /// Sends a distant call to clients. On entering, only the minimum gap since the last call is
    /// checked; otherwise the call waits for the scheduled time.
    /// </summary>
    private void TryCall(bool entering)
    {
        float now = UnityEngine.Time.time;
        if (entering)
        {
            if (now < _lastCallTime + CallMinSeconds)
            {
                return;
            }
        }
        else if (now < _nextCallTime)
        {
            return;
        }
        // Both paths update both timers; for example, with a 20 to 40 s range, a call at t=100
        // schedules the next between 120 and 140.
        _lastCallTime = now;
        _nextCallTime = now + UnityEngine.Random.Range(CallMinSeconds, CallMaxSeconds);
        CallDistantClientRpc();
    }

    /// <summary>
    /// Per-tick server work for the held player, door and ship-hunt checks and facing; the facing
    /// goals are tried in priority order and the first that applies wins.
    /// </summary>
    private void UpdateServer()
    {
        ValidateHeldPlayer();
        if (!FacingRetaliationTarget)
        {
            UpdateVigilFacing();
        }
        // A ship that is not landed, or is leaving, ends every door intention.
        StartOfRound roundForDoor = StartOfRound.Instance;
        // Leaving or unlanded ships cancel any door rip in progress and reset siege state, and
        // nothing else runs this tick.
        if (roundForDoor != null && (!roundForDoor.shipHasLanded || roundForDoor.shipIsLeaving))
        {
            if (_doorRipLocal)
            {
                StopActionRoutine();
                ClearActionServer();
                DoorRipEndClientRpc(false, _doorRipLocalId);
            }
            ResetSiegeState();
            return;
        }
        // The ship hunt ends once the entry window is over.
        if (_actionRoutine == null
            && (_siegeDoorway || _shipPursuing)
            && State != ModerState.Grab && State != ModerState.Flee
            && ShipEntryEnded(UnityEngine.Time.time))
        {
            _senseTarget = null;
            EnterState(ModerState.Flee);
            return;
        }
        if (State == ModerState.Siege && !_siegeFailed && !_siegeBackingOut && _actionRoutine == null)
        {
            // Halt and turn to the stored siege yaw when the door approach says to turn; the
            // facing checks below still run this tick.
            if (DoorApproachDecision(UnityEngine.Time.time) == ModerDoorApproach.Turn)
            {
                Halt();
                FaceTowardsYaw(_siegeYaw);
            }
        }
        // Walking back: keep facing the player the whole way.
        if (_walkBackActive && _walkBackFacePlayer != null)
        {
            FaceTowards(_walkBackFacePlayer.transform.position);
            return;
        }
        // Retaliation facing runs only when not blocked; a blocked retaliation lets the stare's
        // _faceTarget take over.
        if (FacingRetaliationTarget && !RetaliationBlocked)
        {
            FaceRetaliationTarget();
            return;
        }
        if (_faceTarget != null)
        {
            FaceTowards(_faceTarget.transform.position);
            return;
        }
        // The offering inspect only turns the body while idle or stalking with no action routine
        // running, and only until _offeringInspectUntil.
        if (_offeringInspectActive && UnityEngine.Time.time < _offeringInspectUntil
            && _actionRoutine == null
            && (State == ModerState.Wander || State == ModerState.Stalk))
        {
            // Idle or stalking: turn toward the offering being inspected until the inspect ends.
            FaceTowards(_offeringInspectPosition);
            return;
        }
    }

    private void FaceTowards(UnityEngine.Vector3 position)
    {
        UnityEngine.Vector3 direction = position - transform.position;
        direction.y = 0f;
        // Targets within 0.1 m horizontally are ignored, since the look direction there is
        // undefined.
        if (direction.sqrMagnitude < 0.01f)
        {
            return;
        }
        UnityEngine.Quaternion rotation = UnityEngine.Quaternion.LookRotation(direction, UnityEngine.Vector3.up);
        // TurnHoldsFacing can veto the turn and keep the current rotation.
        if (TurnHoldsFacing(rotation))
        {
            return;
        }
        // The step is scaled by deltaTime, so the turn rate is the same at any frame rate.
        transform.rotation = UnityEngine.Quaternion.RotateTowards(transform.rotation, rotation, TurnDegreesPerSecond * UnityEngine.Time.deltaTime);
    }

    private void FaceTowardsYaw(float yaw)
    {
        UnityEngine.Quaternion rotation = UnityEngine.Quaternion.Euler(0f, yaw, 0f);
        if (TurnHoldsFacing(rotation))
        {
            return;
        }
        transform.rotation = UnityEngine.Quaternion.RotateTowards(transform.rotation, rotation, TurnDegreesPerSecond * UnityEngine.Time.deltaTime);
    }

    // Every state's speed goes through here.
    private void Move(float speed, float acceleration = DefaultAcceleration)
    {
        if (agent == null || !agent.enabled)
        {
            return;
        }
        agent.speed = UnityEngine.Mathf.Max(0f, speed);
        agent.acceleration = acceleration;
        agent.angularSpeed = ModerMoodLogic.AngularSpeedFor(State, _bluffCharging.Value, _walkBackActive);
        // isStopped is only set while on the navmesh, as the agent accepts it only when placed on
        // one.
        if (agent.isOnNavMesh)
        {
            agent.isStopped = false;
        }
    }

    private void Halt()
    {
        // The base-class movement flags are cleared even when there is no agent, so base steering
        // stops in any case.
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        if (agent == null || !agent.enabled)
        {
            return;
        }
        if (agent.isOnNavMesh)
        {
            agent.isStopped = true;
        }
        // Zeroing velocity stops the agent at once instead of letting it coast to a halt.
        agent.velocity = UnityEngine.Vector3.zero;
    }

    private void GoTo(UnityEngine.Vector3 position)
    {
        if (agent == null || !agent.enabled)
        {
            return;
        }
        // The base-class destination is set first, then pushed straight to the agent so the route
        // starts this frame.
        SetDestinationToPosition(position);
        if (agent.isOnNavMesh)
        {
            agent.isStopped = false;
            agent.SetDestination(destination);
        }
    }

    private void ChaseTarget(PlayerControllerB target)
    {
        if (target == null)
        {
            return;
        }
        // Never chase into the ship room while it cannot be entered.
        if (target.isInHangarShipRoom && !CanEnterShipTo(target))
        {
            Halt();
            return;
        }
        moveTowardsDestination = true;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = false;
        }
        // From here on the base class steers toward the player.
        SetMovingTowardsTargetPlayer(target);
    }

    private void StopActionRoutine()
    {
        // Clearing the field lets other code treat null as meaning no action is in progress.
        if (_actionRoutine != null)
        {
            StopCoroutine(_actionRoutine);
            _actionRoutine = null;
        }
    }

    /// <summary>Current target that can be engaged right now: alive, free, and on our ground.</summary>
    private bool IsTargetable(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }
        // The ship counts as landed only while not leaving, and its entry window applies only
        // then; when the ship is not landed, 0 is passed as the entry deadline.
        StartOfRound round = StartOfRound.Instance;
        bool shipLanded = round != null && round.shipHasLanded && !round.shipIsLeaving;
        // The game-side checks are handed to the mood logic: alive and controlled, in the ship
        // room, whether the ship can be entered, whether the player is held, whether they are
        // already in an animation with an enemy, whether they are in a different area from us, and
        // how far they have sunk.
        if (!ModerMoodLogic.CanTargetPlayer(player.isPlayerControlled && !player.isPlayerDead,
            player.isInHangarShipRoom, shipLanded && !round.hangarDoorsClosed, Time.time,
            shipLanded ? _shipEntryUntil : 0f, IsHeldSlot(player),
            player.inAnimationWithEnemy != null, player.isInsideFactory != isOutside, player.sinkingValue))
        {
            return false;
        }
        // Outdoors the base-class check is skipped; indoors it must pass too.
        return isOutside || PlayerIsTargetable(player, false, false, true);
    }

    /// <summary>
    /// Nearest targetable player within 60 m that we can see: anyone within 12 m counts
    /// regardless of facing, farther players only inside our sight cone.
    /// </summary>
    private PlayerControllerB FindVisiblePlayer(bool skipAppeased = false)
    {
        // Searches from our eye position and keeps the closest player seen so far.
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        UnityEngine.Vector3 fromPos = EyePosition;
        UnityEngine.Vector3 forward = transform.forward;
        float now = UnityEngine.Time.time;
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsTargetable(player))
            {
                continue;
            }
            if (skipAppeased && IsPlayerAppeased(player, now))
            {
                continue;
            }
            UnityEngine.Vector3 to = AimPosition(player);
            float distance = UnityEngine.Vector3.Distance(fromPos, to);
            // Players no closer than the current best are skipped before the costly sight test, so
            // line of sight is only checked for a closer candidate.
            if (distance > 60f || distance >= bestDistance)
            {
                continue;
            }
            // Within 12 m the sight cone is ignored, but a clear line of sight is still needed.
            if ((distance <= 12f || UnityEngine.Vector3.Angle(forward, to - fromPos) <= SightHalfAngle)
                && HasLineOfSight(player))
            {
                best = player;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>Closest targetable player by horizontal distance.</summary>
    private PlayerControllerB FindNearestPlayer(out float distance)
    {
        // Returns null with distance float.MaxValue when no player is targetable.
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        PlayerControllerB best = null;
        distance = float.MaxValue;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsTargetable(player))
            {
                continue;
            }
            float d = FlatDistance(player.transform.position, transform.position);
            if (d < distance)
            {
                best = player;
                distance = d;
            }
        }
        return best;
    }

    /// <summary>
    /// Keeps the current target while it stays targetable; otherwise picks the nearest
    /// visible player.
    /// </summary>
    private PlayerControllerB FollowUpTarget()
    {
        if (!IsTargetable(targetPlayer))
        {
            return FindVisiblePlayer(skipAppeased: false);
        }
        return targetPlayer;
    }

    /// <summary>
    /// Tracks, per player, how long they have been watching us from 10 to 60 m away;
    /// the heaviest watcher becomes the looker and their time is returned.
    /// </summary>
    private float UpdateLookedAt(float elapsed)
    {
        // Each player's slot index selects their entry in the watch buffers, so the buffers follow
        // allPlayerScripts order.
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        EnsurePlayerTrackingBuffers(players);
        UnityEngine.Vector3 aim = LookedAtPoint;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            bool watching = false;
            if (IsTargetable(player))
            {
                float distance = FlatDistance(player.transform.position, transform.position);
                // Only players 10 to 60 m away with the look point inside their view count; nearer
                // players are ignored.
                if (distance >= 10f && distance <= 60f
                    && player.HasLineOfSightToPosition(aim, 15f, LookRange, -1f, -1))
                {
                    watching = true;
                }
            }
            _stalkWatchingNow[i] = watching;
        }
        // The mood logic builds up or decays each player's watch time by elapsed and reports the
        // index of the heaviest watcher, or a negative index for none.
        _lookedAtSeconds = ModerMoodLogic.StepStalkWatchers(
            _stalkWatchSeconds, _stalkWatchingNow, elapsed, out int heaviest);
        // The index is range-checked before use, so a stale index gives a null looker.
        _looker = heaviest >= 0 && heaviest < players.Length ? players[heaviest] : null;
        return _lookedAtSeconds;
    }

    /// <summary>
    /// A charge needs the target within 35 degrees of our flat facing and a clear line from 1.5 m
    /// up on us to 1 m up on the target.
    /// </summary>
    private bool ChargeLineClear(PlayerControllerB target)
    {
        UnityEngine.Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;
        UnityEngine.Vector3 forwardFlat = transform.forward;
        forwardFlat.y = 0f;
        if (UnityEngine.Vector3.Angle(forwardFlat, toTarget) > 35f)
        {
            return false;
        }
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        return !UnityEngine.Physics.Linecast(
            transform.position + UnityEngine.Vector3.up * 1.5f,
            target.transform.position + UnityEngine.Vector3.up,
            mask,
            UnityEngine.QueryTriggerInteraction.Ignore);
    }

    private bool PlayerInsideClosedShip()
    {
        StartOfRound round = StartOfRound.Instance;
        // Only a landed ship that is not leaving and has its doors closed counts; at least one
        // live player must be in the ship room.
        if (round == null || !round.hangarDoorsClosed || !round.shipHasLanded || round.shipIsLeaving)
        {
            return false;
        }
        foreach (PlayerControllerB candidate in round.allPlayerScripts)
        {
            if (IsSheltered(candidate))
            {
                return true;
            }
        }
        return false;
    }

    // A live player the game marks as inside the ship room.
    private static bool IsSheltered(PlayerControllerB player)
    {
        return player != null && player.isPlayerControlled && !player.isPlayerDead
            && player.isInHangarShipRoom;
    }

    // The quarry's identity while its player is still alive and controlled; otherwise none.
    private ModerPlayer QuarryOccupant()
    {
        // A negative slot or a dead or uncontrolled player yields ModerPlayer.None.
        int slot = _quarry.Slot;
        PlayerControllerB player = slot >= 0 ? VictimRpc.FromSlot(slot) : null;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead)
        {
            return ModerPlayer.None;
        }
        return new ModerPlayer(slot, player.actualClientId);
    }

    /// <summary>Host-side tag for a player's current slot; empty when untrackable.</summary>
    private static ModerPlayer PlayerRef(PlayerControllerB player)
    {
        int slot = SlotOf(player);
        // Unlike QuarryOccupant, this does not check whether the player is alive.
        return slot < 0 ? ModerPlayer.None : new ModerPlayer(slot, player.actualClientId);
    }

    private bool HasLineOfSight(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // A line that hits nothing counts as sight; a line that hits is also sight when the
        // collider belongs to the target player.
        if (!UnityEngine.Physics.Linecast(EyePosition, AimPosition(player), out UnityEngine.RaycastHit hit,
                mask, UnityEngine.QueryTriggerInteraction.Ignore))
        {
            return true;
        }
        UnityEngine.Collider c = hit.collider;
        // A hit on a different player, or on a wall, blocks the sight.
        return (c != null ? c.GetComponentInParent<PlayerControllerB>() : null) == player;
    }

    private static UnityEngine.Vector3 AimPosition(PlayerControllerB player)
    {
        // The gameplay camera sits at the player's eyes.
        return player.gameplayCamera != null
            ? player.gameplayCamera.transform.position
            : player.transform.position + UnityEngine.Vector3.up * FallbackAimHeight;
    }

    /// <summary>Index of the player in allPlayerScripts, or -1.</summary>
    private static int SlotOf(PlayerControllerB player)
    {
        // Linear search; returns -1 when there is no round, the player is null, or the player is
        // not in the list.
        PlayerControllerB[] players = StartOfRound.Instance != null
            ? StartOfRound.Instance.allPlayerScripts
            : null;
        if (players == null || player == null)
        {
            return -1;
        }
        for (int i = 0; i < players.Length; i++)
        {
            if (players[i] == player)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Horizontal distance.</summary>
    private static float FlatDistance(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
    {
        // Height is dropped before measuring; for example, (0,0,0) and (3,10,4) are 5 apart.
        a.y = 0f;
        b.y = 0f;
        return UnityEngine.Vector3.Distance(a, b);
    }

    private static string PlayerName(PlayerControllerB player)
    {
        return player != null ? player.playerUsername : "none";
    }

    private static void SetColliderEnabled(UnityEngine.Collider collider, bool enabled)
    {
        // Writes only when the state changes.
        if (collider != null && collider.enabled != enabled)
        {
            collider.enabled = enabled;
        }
    }

    /// <summary>The active speed -- prowl while stalking, walk otherwise.</summary>
    private float PatrolSpeed => State == ModerState.Stalk ? Config.ProwlSpeed.Value : Config.WalkSpeed.Value;

    /// <summary>
    /// Landed and not leaving; false when there is no round.
    /// </summary>
    private static bool PatrolShipLanded
    {
        get
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null && round.shipHasLanded && !round.shipIsLeaving;
        }
    }

    /// <summary>
    /// False when there is no TimeOfDay instance.
    /// </summary>
    private bool PatrolNight => TimeOfDay.Instance != null
        ? ModerPatrolLogic.IsNight(TimeOfDay.Instance.normalizedTimeOfDay,
            Config.NightApproachStart.Value)
        : false;

    /// <summary>What the idle state is currently busy with.</summary>
    private ModerIdleActivity IdleActivity
        => _noisePending || (_legActive && _legLandmark == NoiseLandmark)
            ? ModerIdleActivity.Investigate
            : _vigilActive ? ModerIdleActivity.Vigil : _legActive ? ModerIdleActivity.Patrol : ModerIdleActivity.None;

    /// <summary>
    /// Queues a noise for investigation while idle or stalking without a target, once it
    /// passes the loudness, distance, occlusion and repeat checks.
    /// </summary>
    public override void DetectNoise(UnityEngine.Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        // The base call runs outside the try, so only this class's extra handling is guarded.
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        try
        {
        if (!IsServer || isEnemyDead)
        {
            return;
        }
        // Noises are only taken while wandering, or while stalking with no one to stalk.
        if (State != ModerState.Wander && !(State == ModerState.Stalk && _stalkNearest == null))
        {
            return;
        }
        float now = UnityEngine.Time.time;
        float distance = UnityEngine.Vector3.Distance(transform.position, noisePosition);
        bool playerNoise = ModerPatrolLogic.IsPlayerNoise(noiseID);
        // Cheap pre-check before the raycast.
        if (!ModerPatrolLogic.AcceptsNoise(
                playerNoise,
                noiseLoudness,
                false,
                distance,
                false,
                now,
                _lastNoiseInvestigation,
                timesPlayedInOneSpot))
        {
            return;
        }
        bool occluded = UnityEngine.Physics.Linecast(EyePosition, noisePosition, NoiseOcclusionMask, UnityEngine.QueryTriggerInteraction.Ignore);
        bool nearShip = PatrolShipDistance(noisePosition) <= 10f;
        // The second pass uses the real occlusion and ship closeness, and a player noise close to
        // an enemy is not counted as a player noise.
        if (!ModerPatrolLogic.AcceptsNoise(
                playerNoise && !NoiseNearEnemy(noisePosition),
                noiseLoudness,
                occluded,
                distance,
                nearShip,
                now,
                _lastNoiseInvestigation,
                timesPlayedInOneSpot))
        {
            return;
        }
        // The time stamp feeds the repeat check on later noises, and the stored position is what
        // the idle state goes to investigate.
        _lastNoiseInvestigation = now;
        _pendingNoise = noisePosition;
        _noisePending = true;
        if (Verbose)
        {
            Plugin.Log?.LogInfo($"[ModerAI] Heard noise {noiseID} (loudness {noiseLoudness:0.##}, {distance:0.#} m); investigating.");
        }
        }
        catch (System.Exception ex)
        {
            // Any exception is logged and swallowed, so a failure here never breaks the caller
            // that reported the noise.
            Plugin.Log?.LogError($"[ModerAI] DetectNoise failed: {ex}");
        }
    }
}
