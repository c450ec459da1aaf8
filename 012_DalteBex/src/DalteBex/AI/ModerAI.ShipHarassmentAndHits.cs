/*
 * Runs Moder's ship siege on the server and its reactions to being hit. A pre-siege coroutine
 * stares at a sheltered player, may offer hypnosis and then rattles the closed hangar doors before
 * marking the siege failed. The door-rip coroutine stops the agent, publishes a snapshot pose and
 * id, and lets every peer animate the pry locally until the server sends the end RPC. Pose helpers
 * work out a stand point outside the ship from the door's outside point and the claw reach offset,
 * and test it against the ship's inner-room bounds. Ship entry and exit follow one quarry, checked
 * by slot and client id, inside a timed entry window, while the hit handlers gate flinches and
 * enemy retaliation behind RetaliationBlocked.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace DalteBex.AI;
public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    // ── Pre-siege harassment ─────────────────────────────────────────

    System.Collections.IEnumerator ShipHarassmentRoutine()
    {
        // Only the server drives this routine; on a client or unspawned object it clears the flags
        // so the siege logic doesn't wait on a routine that never ran.
        if (!IsServer || !IsSpawned)
        {
            _siegeHarassment = false; _actionRoutine = null; yield break;
        }
        Halt();
        var watched = FindShelteredPlayer();
        // A slot of -1 is sent when nobody is sheltered, so clients have no player to turn the
        // stare toward.
        int watchedSlot = watched != null ? SlotOf(watched) : -1;
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Pre-siege ship harassment at {_siegeRoot} (watching {PlayerName(watched)}).");

        // The look slot is written to the network variable before the RPC, so late joiners still
        // see whom the stare is aimed at.
        _stareLookSlot.Value = watchedSlot;
        RecordActionServer(ModerAction.Stare);
        StareClientRpc(watchedSlot);
        float riseEnd = Time.time + Seconds(StareUpEventFrame);
        // Each wait loop here also stops early once the ship takes off or starts leaving; the
        // checks after it then skip their effects.
        while (!isEnemyDead && IsSpawned && Time.time < riseEnd && StartOfRound.Instance != null &&
               StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving) yield return null;

        // Hypnosis is offered only if the rise finished with a watched player and the hangar doors
        // are still shut; allowShip lets the offer reach someone inside the ship.
        if (!isEnemyDead && IsSpawned && watched != null && StartOfRound.Instance != null &&
            StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving &&
            StartOfRound.Instance.hangarDoorsClosed)
        {
            BeginHypnosisOfferServer(watched, allowShip: true);
        }
        // The loom lasts up to 4 seconds, but it ends at once if the doors open.
        float loomEnd = Time.time + 4f;
        while (!isEnemyDead && IsSpawned && Time.time < loomEnd && StartOfRound.Instance != null &&
               StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving &&
               StartOfRound.Instance.hangarDoorsClosed) yield return null;
        // Hypnosis is cleared on every path, even when Moder died mid-stare, so no offer outlives
        // the routine.
        ClearHypnosisServer();
        if (!isEnemyDead && IsSpawned)
        {
            EndStareHoldClientRpc();
            ClearActionServer();
        }

        float lowerEnd = Time.time + Seconds(36);
        while (!isEnemyDead && IsSpawned && Time.time < lowerEnd && StartOfRound.Instance != null &&
               StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving) yield return null;
        // The rattle needs the doors still closed after the lowered wait; an open door or a
        // leaving ship skips the noise, the count and the agitation.
        if (!isEnemyDead && IsSpawned && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed &&
            StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving)
        {
            ShipDoorRattleClientRpc();
            // The noise is made audible to other enemies within a 24 m radius at 0.9 loudness.
            if (RoundManager.Instance != null) RoundManager.Instance.PlayAudibleNoise(transform.position, 24f, 0.9f);
            _shipHarassmentCount++;
            AdjustAgitation(15f, "ship harassment rattle");
        }
        float pauseEnd = Time.time + 1f;
        while (!isEnemyDead && IsSpawned && Time.time < pauseEnd) yield return null;
        // The routine always ends by marking the siege failed, whether or not the rattle happened,
        // and it releases _actionRoutine so a new action can start.
        _siegeHarassment = false;
        _siegeFailed = true;
        _actionRoutine = null;
    }

    GameNetcodeStuff.PlayerControllerB FindShelteredPlayer()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        // Returns the first sheltered player in allPlayerScripts order, not the nearest one.
        foreach (var p in round.allPlayerScripts) if (IsSheltered(p)) return p;
        return null;
    }

    void WalkSiegeTo(Vector3 root)
    {
        // While a walk is already under way with a pending or valid path, the destination is not
        // issued again, so calling this every tick doesn't keep restarting the path.
        if (_siegeMoving && agent != null && agent.enabled && agent.isOnNavMesh && !agent.isStopped &&
            (agent.pathPending || (agent.hasPath && agent.pathStatus != NavMeshPathStatus.PathInvalid))) return;
        Move(Config.WalkSpeed.Value, DefaultAcceleration);
        GoTo(root);
        _siegeMoving = true;
    }

    /// <summary>
    /// Hands the distance to the siege root, the signed yaw error and whether Moder is inside the
    /// ship to ModerMoodLogic, which may update _siegeProgress through the ref.
    /// </summary>
    ModerDoorApproach DoorApproachDecision(float now) => ModerMoodLogic.ApproachDoorWithProgress(
        ref _siegeProgress,
        Vector3.Distance(transform.position, _siegeRoot),
        Mathf.DeltaAngle(transform.eulerAngles.y, _siegeYaw),
        InsideShip(transform.position, transform.eulerAngles.y),
        now,
        _siegeRecoveryUsed);

    Vector3 DoorReachOffset()
    {
        // The doorReach point is taken in Moder's local space; without it, a point straight ahead
        // at DoorReachFallbackDistance is used.
        var offset = doorReach != null
                     ? transform.InverseTransformPoint(doorReach.position)
                     : new Vector3(0f, 0f, DoorReachFallbackDistance);
        // Height is dropped so the offset only shifts the pose across the floor.
        offset.y = 0f;
        return offset;
    }

    bool InsideShip(Vector3 root, float yaw)
    {
        var round = StartOfRound.Instance;
        // A pose counts as inside if either the body root or the reach point, rotated by the given
        // yaw, lies in the inner-room bounds. With no bounds it is never inside.
        if (round != null && round.shipInnerRoomBounds != null)
            return round.shipInnerRoomBounds.bounds.Contains(root) ||
                   round.shipInnerRoomBounds.bounds.Contains(
                       root + Quaternion.Euler(0f, yaw, 0f) * DoorReachOffset());
        return false;
    }

    bool SampleDoorPose(Vector3 root, float yaw, out Vector3 sampled)
    {
        sampled = default;
        if (agent == null || !agent.enabled) return false;
        // The query uses the agent's own type and area mask, so the sampled point is somewhere
        // this agent can stand.
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        if (!NavMesh.SamplePosition(root, out var hit, 1f, filter)) return false;
        if (Vector3.Distance(root, hit.position) > 1f) return false;
        // A snapped point is refused if it would put the body or the hand inside the ship.
        if (InsideShip(hit.position, yaw)) return false;
        sampled = hit.position;
        return true;
    }

    /// <summary>
    /// Checks whether moving from the current pose to the target pose would drag the body or the
    /// hand through the ship's inner room.
    /// </summary>
    bool DoorAlignmentCrossesShip(Vector3 root, float yaw)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.shipInnerRoomBounds == null) return false;
        var offset = DoorReachOffset();
        var bounds = round.shipInnerRoomBounds.bounds;
        // The box is grown by the arc the reach point sweeps while turning. For example, a 2 m
        // reach turning 90 degrees sweeps 2 × 1.571 ≈ 3.14 m.
        bounds.Expand(offset.magnitude * Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, yaw)) * Mathf.Deg2Rad);
        // The first segment tests the body root's path and the second tests the reach point's
        // path, each rotated by its own yaw.
        return SegmentTouchesBounds(bounds, transform.position, root) ||
               SegmentTouchesBounds(
                   bounds,
                   transform.position + transform.rotation * offset,
                   root + Quaternion.Euler(0f, yaw, 0f) * offset);
    }

    static bool SegmentTouchesBounds(Bounds bounds, Vector3 from, Vector3 to)
    {
        if (bounds.Contains(from) || bounds.Contains(to)) return true;
        var delta = to - from;
        float distance = delta.magnitude;
        // A zero-length segment whose ends are both outside counts as no touch; otherwise the ray
        // hit must fall within the segment's length.
        return distance > 0f
               && bounds.IntersectRay(new Ray(from, delta / distance), out float hitDistance)
               && hitDistance <= distance;
    }

    // The body must be clear of ship walls before the claw-rip clip. Face along the outside door
    // point and stand back by the reach offset so the hand lands on that point.
    void DoorRipPose(HangarShipDoor door, out Vector3 root, out float yaw)
    {
        var outside = door.outsideDoorPoint;
        yaw = outside.eulerAngles.y;
        // Stepping back by the rotated offset puts root + rotation × offset exactly on the outside
        // point. With an offset of (0, 0, 1.5) and yaw 0, root sits 1.5 m behind the point along
        // -z.
        root = outside.position - Quaternion.Euler(0f, yaw, 0f) * DoorReachOffset();
    }

    // ── Door rip at the ship's hangar door ───────────────────────────

    System.Collections.IEnumerator DoorRipRoutine()
    {
        Halt();
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Ripping the ship doors open from {_siegeRoot}.");
        // Each rip gets a fresh nonzero id, so peers can tell a retry apart from a finished rip; 0
        // means no rip is active.
        int ripId = ++_doorRipLastId;
        // The NavMeshAgent is turned off for the clip, so it can't move the body while the pose is
        // held by transform.
        agent.enabled = false;
        inSpecialAnimation = true;
        _doorRipSnapshotRoot.Value = _siegeRoot;
        _doorRipSnapshotYaw.Value = _siegeYaw;
        _doorRipSnapshotId.Value = ripId; // last, so late joiners get the pose first
        RecordActionServer(ModerAction.DoorRip);
        DoorRipClientRpc(_siegeRoot, _siegeYaw, ripId);
        // The clip runs for its full length even if Moder dies, but the end RPC is sent only while
        // alive.
        float end = Time.time + Seconds(DoorRipFrames);
        while (!isEnemyDead && Time.time < end) yield return null;
        if (!isEnemyDead)
        {
            ClearActionServer();
            // Clearing the snapshot id stops late joiners from replaying a rip that is over.
            _doorRipSnapshotId.Value = 0;
            // The opened flag is true only if FinishDoorRipLocal has already run on the server for
            // this rip id.
            DoorRipEndClientRpc(_doorRipFinishedId == ripId, ripId);
        }
        _actionRoutine = null;
    }

    void RememberShipQuarry(GameNetcodeStuff.PlayerControllerB target)
    {
        // The order of choice is the given target, then the current quarry if it is the occupant,
        // then targetPlayer.
        _shipQuarry = target != null ? PlayerRef(target)
                    : _quarry.Player.IsSame(QuarryOccupant()) ? _quarry.Player : PlayerRef(targetPlayer);
        // If that choice is no longer a live, controlled player on the same client, the first
        // sheltered player is used instead, and None if there is none.
        if (ShipQuarry() != null) return;
        _shipQuarry = ModerPlayer.None;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (IsSheltered(player)) { _shipQuarry = PlayerRef(player); return; }
        }
    }

    GameNetcodeStuff.PlayerControllerB ShipQuarry()
    {
        var player = _shipQuarry.Slot >= 0 ? VictimRpc.FromSlot(_shipQuarry.Slot) : null;
        // Comparing the stored client id keeps a slot that another client has taken over from
        // counting as the quarry.
        return player != null && player.isPlayerControlled && !player.isPlayerDead &&
               player.actualClientId == _shipQuarry.Client
            ? player : null;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the last term is true only when a quarry was recorded
    /// and it has since become invalid.
    /// </summary>
    bool ShipEntryEnded(float now) => StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded
                                    || StartOfRound.Instance.shipIsLeaving || now >= _shipEntryUntil
                                    || _shipQuarry.Slot >= 0 && ShipQuarry() == null;

    void BeginShipPursuit(GameNetcodeStuff.PlayerControllerB target, float now)
    {
        // Pursuit starts only from the doorway or toward a player already in the hangar room.
        if (target == null || (!_siegeDoorway && !target.isInHangarShipRoom)) return;
        // A new entry window opens only on a fresh pursuit that is not from the doorway and once
        // the old window has run out. With ShipEntrySeconds at 10 and now at 100 the window lasts
        // until 110, and a later call doesn't extend it.
        if (!_shipPursuing && !_siegeDoorway && now >= _shipEntryUntil)
            _shipEntryUntil = now + Config.ShipEntrySeconds.Value;
        _shipPursuing = true;
        _shipQuarry = PlayerRef(target);
        _siegeDoorway = false;
    }

    bool CanEnterShipTo(GameNetcodeStuff.PlayerControllerB player)
    {
        if (!IsTargetable(player) || agent == null || !agent.enabled || !agent.isOnNavMesh || path1 == null) return false;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        // The player's spot must snap to the NavMesh within 1 m and have a complete path to it.
        if (!NavMesh.SamplePosition(player.transform.position, out var hit, 1f, filter) ||
            !agent.CalculatePath(hit.position, path1) || path1.status != NavMeshPathStatus.PathComplete) return false;
        var corners = RoundManager.Instance.storedPathCorners;
        int cornerCount = path1.GetCornersNonAlloc(corners);
        // No corners, or a full shared buffer that may mean a cut-off path, or an end more than 1
        // m from the player, all reject the route.
        if (cornerCount == 0 || cornerCount == corners.Length ||
            Vector3.Distance(corners[cornerCount - 1], player.transform.position) > 1f) return false;
        // Hull-check the whole route, lifted by a small skin clear of the floor.
        float radius = agent.radius;
        // The height is at least one diameter, so the top sphere is never below the bottom one.
        float height = Mathf.Max(agent.height, radius * 2f);
        // These are sphere centres. For example, with radius 0.5, height 2 and baseOffset 0 they
        // sit at 0.5 and 1.5 m plus the skin.
        var feet = Vector3.up * (agent.baseOffset + radius + PathClearanceSkin);
        var top = Vector3.up * (agent.baseOffset + height - radius + PathClearanceSkin);
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 previous = transform.position;
        for (int i = 0; i < cornerCount; i++)
        {
            Vector3 corner = corners[i], step = corner - previous;
            float distance = step.magnitude;
            // Each corner must have room for the capsule, and each leg from the last point must
            // sweep clear; a leg under 1 mm skips the sweep.
            if (Physics.CheckCapsule(corner + feet, corner + top, radius, mask, QueryTriggerInteraction.Ignore) ||
                distance > 0.001f && Physics.CapsuleCast(previous + feet, previous + top, radius,
                    step / distance, distance, mask, QueryTriggerInteraction.Ignore)) return false;
            previous = corner;
        }
        return true;
    }

    bool BeginShipExit(float now)
    {
        var door = ShipDoor;
        if (door == null || door.outsideDoorPoint == null) return false;
        // Exit is started only while Moder's pose counts as inside the ship.
        if (!InsideShip(transform.position, transform.eulerAngles.y)) return false;
        DoorRipPose(door, out var root, out var yaw);
        var back = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        // The target lies one reach length further back from the rip pose along the door-facing
        // direction, so the body ends up fully clear of the door.
        var exitRoute = root - back * DoorReachOffset().magnitude;
        _shipExiting = true;
        // If the exit point doesn't snap to a clear NavMesh spot, the raw point is used anyway.
        _fleeDestination = SampleDoorPose(exitRoute, yaw, out var sampled) ? sampled : exitRoute;
        // The flee deadline limits how long the run out may take.
        _fleeDeadline = now + FleeTimeoutSeconds;
        Move(Config.RunSpeed.Value, DefaultAcceleration);
        GoTo(_fleeDestination);
        return true;
    }

    void ResetSiegeState()
    {
        _shipEntryUntil = 0f;
        _shipPursuing = false;
        _shipExiting = false;
        _shipQuarry = ModerPlayer.None;
        _siegeDoorway = false;
        _siegeHarassment = false;
        _siegeProgress = default;
        _siegeRecoveryUsed = false;
        _siegeBackingOut = false;
        _siegeMoving = false;
        _siegeFailed = false;
        _siegeOpenedDoor = false;
        _siegeDeadline = 0f;
        // Only the server writes the networked snapshot id, and only while spawned.
        if (IsServer && IsSpawned) _doorRipSnapshotId.Value = 0;
    }

    GameNetcodeStuff.PlayerControllerB FindPlayerAtDoor(float range)
    {
        var door = ShipDoor;
        if (door == null || door.outsideDoorPoint == null) return null;
        var point = door.outsideDoorPoint.position;
        var players = StartOfRound.Instance.allPlayerScripts;
        GameNetcodeStuff.PlayerControllerB nearest = null;
        // The range is the starting best, so players beyond it are never chosen; with <=, a later
        // player at an equal distance replaces the earlier one.
        float best = range;
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (!IsTargetable(player)) continue;
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance <= best) { nearest = player; best = distance; }
        }
        return nearest;
    }

    // ── Networking: client receivers ─────────────────────────────────

    [ClientRpc]
    void DoorRipClientRpc(Vector3 root, float yaw, int ripId)
    {
        var networkManager = NetworkManager;
        // The RPC is ignored when networking has shut down.
        if (networkManager == null || !networkManager.IsListening) return;
        if (isEnemyDead) return;
        // A live RPC starts at elapsed 0; a late joiner can pass a larger elapsed to join a rip
        // already in progress.
        BeginDoorRipLocal(root, yaw, ripId, 0f);
        SetActionTrigger(ModerAction.DoorRip);
    }

    // Every peer animates the yank locally from the same snapshot.
    void BeginDoorRipLocal(Vector3 root, float yaw, int ripId, float elapsed)
    {
        _doorRipLocal = true;
        _doorRipLocalId = ripId;
        // The start time is moved back by elapsed so UpdateDoorRipLocal's timing lines up with the
        // server's.
        _doorRipStartLocal = Time.time - elapsed;
        _doorRipRoot = root;
        _doorRipYaw = yaw;
        _doorRipAlignFrom = transform.position;
        _doorRipRotationFrom = transform.rotation;
        // A joiner may snapshot Moder inside the ship even though the server is still aligning it.
        // Never show that wall-to-wall body while waiting for the client copy of the outside root.
        _doorRipAligned = elapsed >= 0.2f ||
                          Vector3.Distance(transform.position, root) > 1f ||
                          DoorAlignmentCrossesShip(root, yaw);
        inSpecialAnimation = true;
        ventAnimationFinished = true;
        // serverPosition is pinned to the rip root so position sync pulls toward the pose and not
        // the old spot.
        serverPosition = root;
        // A pose that needs no alignment is snapped at once; otherwise UpdateDoorRipLocal blends
        // into it over 0.2 s.
        if (_doorRipAligned) transform.SetPositionAndRotation(root, Quaternion.Euler(0f, yaw, 0f));
        var door = ShipDoor;
        if (door != null && door.shipDoorsAnimator != null)
        {
            door.shipDoorsAnimator.SetBool(ShipDoorPryBool, true);
            door.shipDoorsAnimator.SetFloat(ShipDoorPryFloat, 0f); // rewind a retry after an interrupted yank
        }
    }

    /// <summary>
    /// Ends the rip on every peer. When the server reports the door opened, the open state is
    /// applied here even if this peer's timer hasn't reached it.
    /// </summary>
    [ClientRpc]
    void DoorRipEndClientRpc(bool opened, int ripId)
    {
        var networkManager = NetworkManager;
        if (networkManager == null || !networkManager.IsListening) return;
        if (opened) FinishDoorRipLocal(ripId);
        EndDoorRipLocal(opened);
    }

    void UpdateDoorRipLocal()
    {
        if (!_doorRipLocal) return;
        float elapsed = Time.time - _doorRipStartLocal;
        if (!_doorRipAligned)
        {
            // The body blends from where it was to the rip pose over 0.2 seconds, then stops
            // adjusting.
            float alignT = Mathf.Clamp01(elapsed / 0.2f);
            transform.SetPositionAndRotation(Vector3.Lerp(_doorRipAlignFrom, _doorRipRoot, alignT),
                Quaternion.Lerp(_doorRipRotationFrom, Quaternion.Euler(0f, _doorRipYaw, 0f), alignT));
            _doorRipAligned = alignT >= 1f;
        }
        // Once this rip has finished locally, the pry parameter is left as it is.
        if (_doorRipFinishedId == _doorRipLocalId) return;
        var door = ShipDoor;
        if (door != null && door.shipDoorsAnimator != null)
            door.shipDoorsAnimator.SetFloat(ShipDoorPryFloat, Mathf.Clamp01(elapsed / Seconds(DoorOpenFrame)));
        // The door opens locally half a second after the pry parameter is full.
        if (elapsed >= Seconds(DoorOpenFrame) + 0.5f) FinishDoorRipLocal(_doorRipLocalId);
    }

    void FinishDoorRipLocal(int ripId)
    {
        // This is idempotent per rip: id 0 and an id already finished are ignored, so the timer
        // and the end RPC can both call it.
        if (ripId == 0 || _doorRipFinishedId == ripId) return;
        _doorRipFinishedId = ripId;
        var door = ShipDoor;
        if (door != null)
        {
            if (door.shipDoorsAnimator != null)
            {
                door.shipDoorsAnimator.SetBool(ShipDoorClosedBool, false);
                door.shipDoorsAnimator.SetBool(ShipDoorPryBool, false);
            }
            // Door power is set to 0 along with the open animator state, and the round is told the
            // doors are open and overheated on this client.
            door.doorPower = 0f;
        }
        var round = StartOfRound.Instance;
        if (round != null)
        {
            round.SetShipDoorsClosed(false);
            round.SetShipDoorsOverheatLocalClient();
        }
        // Only the server records the opening and starts a fresh entry window from that moment.
        if (IsServer)
        {
            _siegeOpenedDoor = true;
            _shipEntryUntil = Time.time + Config.ShipEntrySeconds.Value;
        }
    }

    void EndDoorRipLocal(bool opened, bool restoreAgent = true)
    {
        if (!_doorRipLocal) return;
        // A rip that ended without opening rewinds the pry animation so the doors look shut again.
        if (!opened && _doorRipFinishedId != _doorRipLocalId)
        {
            var door = _shipDoor;
            if (door != null && door.shipDoorsAnimator != null)
            {
                door.shipDoorsAnimator.SetBool(ShipDoorPryBool, false);
                door.shipDoorsAnimator.SetFloat(ShipDoorPryFloat, 0f);
            }
        }
        serverPosition = transform.position;
        _doorRipLocal = false;
        inSpecialAnimation = false;
        // Only the server turns the agent back on, and only if it is still off and Moder is alive.
        if (restoreAgent && IsServer && agent != null && !agent.enabled && !isEnemyDead)
        {
            agent.enabled = true;
            // If the re-enabled agent is off the NavMesh, it is warped to a sampled spot near the
            // rip root that is outside the ship.
            if (!agent.isOnNavMesh && SampleDoorPose(_doorRipRoot, _doorRipYaw, out var retreat))
                agent.Warp(retreat);
        }
    }

    // ── Threat adapters ──────────────────────────────────────────────

    int CurrentThreatLevel => ModerThreatLogic.ThreatLevel(Config != null ? Config.ThreatLevel.Value : 18);

    // Any running action, door rip, siege step or stare clip blocks a counter-strike.
    bool RetaliationBlocked => _actionRoutine != null || _activeAction.Value != -1 || _doorRipLocal
        || State == ModerState.Siege || _siegeDoorway || _shipPursuing
        || (State == ModerState.Stare && !ModerMoodLogic.StareClipCancelNeeded(_stareStage))
        || AnimatorInStareClip();
    // Briefly face whoever last struck Moder.
    bool FacingRetaliationTarget =>
        Time.time <= _retaliationFaceUntil && (_retaliationFaceEnemy != null || _retaliationFacePlayer != null);
    bool AnimatorInLocomotion()
    {
        var animator = Anim;
        if (animator == null || !animator.isActiveAndEnabled) return false;
        var state = animator.GetCurrentAnimatorStateInfo(0);
        if (!state.IsTag("Locomotion")) return false;
        // During a transition, both the current and the next state must be tagged Locomotion.
        return !animator.IsInTransition(0) || animator.GetNextAnimatorStateInfo(0).IsTag("Locomotion");
    }

    // ── Player hits ──────────────────────────────────────────────────

    void TryFlinch(GameNetcodeStuff.PlayerControllerB player)
    {
        float now = Time.time;
        // A flinch is also blocked while a turn is running, during a stare, or outside locomotion
        // animation.
        bool blocked = RetaliationBlocked || _turn.Active || State == ModerState.Stare || !AnimatorInLocomotion();
        if (!ModerThreatLogic.ShouldFlinch(player != null, _lastEnemyHitTime, now, _lastFlinchTime, blocked)) return;
        _lastFlinchTime = now;
        // A hit breaks off stalking; roll a fresh mood.
        if (State == ModerState.Stalk) { EnterState(ModerState.Wander); RollMood("hit while stalking"); }
        if (player != null)
        {
            _retaliationFacePlayer = player; _retaliationFaceEnemy = null;
            // Moder turns toward the player who hit it for one second, replacing any enemy target.
            _retaliationFaceUntil = now + 1f;
        }
        PlayActionClientRpc(6);
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Flinch: hit by {(player != null ? player.playerUsername : "enemy")}.");
    }

    bool AnimatorInStareClip()
    {
        var animator = Anim;
        if (animator == null || !animator.isActiveAndEnabled) return false;
        int hash = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        // Any of the three stare states counts, whether current or being entered through a
        // transition.
        if (hash == StareUpStateHash || hash == StareHoldStateHash || hash == StareDownStateHash) return true;
        if (!animator.IsInTransition(0)) return false;
        int nextHash = animator.GetNextAnimatorStateInfo(0).fullPathHash;
        return nextHash == StareUpStateHash || nextHash == StareHoldStateHash || nextHash == StareDownStateHash;
    }

    ThreatType IVisibleThreat.type => ThreatType.SpecialAnimalTechnically;
    int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition) => CurrentThreatLevel;
    int IVisibleThreat.GetInterestLevel() => 0;
    Transform IVisibleThreat.GetThreatLookTransform() => eye != null ? eye : transform;
    Transform IVisibleThreat.GetThreatTransform() => transform;
    /// <summary>
    /// Velocity is reported only where this peer owns the agent; elsewhere it is zero.
    /// </summary>
    Vector3 IVisibleThreat.GetThreatVelocity() => IsOwner && agent != null ? agent.velocity : Vector3.zero;
    float IVisibleThreat.GetVisibility() => ModerThreatLogic.Visibility(
        isEnemyDead, CurrentThreatLevel, (IsOwner ? AgentSpeed() : _remoteSpeed) >= MovingSpeedThreshold);
    int IVisibleThreat.SendSpecialBehaviour(int id) => 0;
    GrabbableObject IVisibleThreat.GetHeldObject() => null;
    bool IVisibleThreat.IsThreatDead() => isEnemyDead;

    void InstallThreatColliders()
    {
        foreach (var detector in GetComponentsInChildren<EnemyAICollisionDetect>(true))
        {
            // Detectors belonging to another AI, and those already carrying a ModerThreatCollider,
            // are skipped, so calling this again adds no duplicates.
            if (detector.mainScript != this || detector.GetComponent<ModerThreatCollider>() != null)
                continue;
            detector.gameObject.AddComponent<ModerThreatCollider>().Bind(this);
        }
    }

    void NoteEnemyHit(int force, bool voice)
    {
        float now = Time.time;
        // The hit time is recorded whether or not the voice plays; ShouldFlinch and
        // ShouldRetaliate read it.
        _lastEnemyHitTime = now;
        if (voice && ModerThreatLogic.ShouldVoiceEnemyHit(_lastEnemyHitVoiceTime, now))
        {
            _lastEnemyHitVoiceTime = now;
            PlayHurtAudioLocal();
        }
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Hit by an enemy for {force}{(voice ? " (invulnerable)" : "")}.");
    }

    public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
    {
        try
        {
            // The base handler runs first, on every peer, before the server-only retaliation gate.
            base.OnCollideWithEnemy(other, collidedEnemy);
            if (!IsServer || isEnemyDead || collidedEnemy == null || collidedEnemy.isEnemyDead ||
                collidedEnemy is ModerAI) return;
            float now = Time.time;
            // Retaliation cooldowns are kept per enemy instance, so striking one enemy doesn't
            // delay Moder's answer to another.
            int id = collidedEnemy.GetInstanceID();
            if (!_retaliationTimes.TryGetValue(id, out float lastRetaliation))
                lastRetaliation = float.NegativeInfinity;
            if (!ModerThreatLogic.ShouldRetaliate(_lastEnemyHitTime, now, lastRetaliation, RetaliationBlocked)) return;
            _retaliationTimes[id] = now;
            Retaliate(collidedEnemy);
        }
        catch (System.Exception e) { Plugin.Log?.LogError($"[ModerAI] OnCollideWithEnemy failed: {e}"); }
    }
}
