/*
 * Gives the creature a rare outdoor scrap prank, a walk-back retreat, client RPCs for voice lines,
 * fear and action animation, the look and lean queries used by pose code, and the receivers for
 * animation events. MaintainOutdoorScrapMischief runs on the server with the current time. Every 5
 * s it may pick an item through FindNearbyUnattendedScrap and walk to it. After a 2.2 s inspection
 * it hands the item to TryNudgeScrapItemServer, which checks a landing point and sends
 * NudgeScrapClientRpc so every peer restarts the item's fall. The _nudge and _offeringInspect
 * fields link the prank to TryGetAmbientLookPoint. The _activeAction network variables let clients
 * and late joiners agree on the current action.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace DalteBex.AI;

public sealed partial class ModerAI
{
    /// <summary>
    /// Outdoors, Moder occasionally walks to the nearest scrap item nobody is carrying,
    /// takes a long look at it, and flicks it a little further away. Rare (one per 45 s,
    /// only while dynamic behaviour is allowed) and server-driven. It stands down as soon as
    /// the AI leaves Idle/Stalk or gets agitated, and if a player picked the item up
    /// mid-nudge, Moder stops and walks off empty-handed.
    /// </summary>
    private void MaintainOutdoorScrapMischief(float now)
    {
        // When any gate fails, the target and the inspect flag are dropped, so re-entry starts
        // from a fresh scan. The look point shared with TryGetAmbientLookPoint is not cleared
        // here; it lapses when its own _offeringInspectUntil time passes.
        if (!DynamicDirectorActive || Config == null || !Config.ScrapOfferingEnabled.Value
            || _agitation >= 50.0f
            || (State != ModerState.Wander && State != ModerState.Stalk))
        {
            _nudgeTargetItem = null;
            _nudgeInspecting = false;
            return;
        }

        // Step 1: if we are already walking to (or inspecting) an item, see it through.
        if (_nudgeTargetItem != null)
        {
            // These are the same disqualifiers the scan uses, checked again every tick because a
            // player may pick up or pocket the item during the walk. In that case the target is
            // dropped and no cooldown is set.
            if (_nudgeTargetItem.isHeld || _nudgeTargetItem.isPocketed || _nudgeTargetItem.isHeldByEnemy
                || _nudgeTargetItem.isInShipRoom || _nudgeTargetItem.isInFactory || _nudgeTargetItem.deactivated)
            {
                _nudgeTargetItem = null;
                _nudgeInspecting = false;
                return;
            }

            // The distance ignores height, so an item on a slope or a step still counts as
            // reached.
            float dist = FlatDistance(transform.position, _nudgeTargetItem.transform.position);
            // During inspection the creature keeps turning toward the item. The nudge is tried
            // only once _nudgeInspectUntil has passed. The 45 s cooldown starts whether or not
            // TryNudgeScrapItemServer finds a valid landing point.
            if (_nudgeInspecting)
            {
                FaceTowards(_nudgeTargetItem.transform.position);
                if (now >= _nudgeInspectUntil)
                {
                    TryNudgeScrapItemServer(_nudgeTargetItem);
                    _nudgeTargetItem = null;
                    _nudgeInspecting = false;
                    _nextScrapNudgeTime = now + 45.0f;
                }
                return;
            }

            // Arrival within 3 m halts the agent and starts a 2.2 s inspection, so at now = 100
            // the nudge fires on the first tick at or after 102.2. The same end time and the item
            // position are copied into the offering-inspect fields so the upper back aims at the
            // item meanwhile.
            if (dist <= 3.0f)
            {
                Halt();
                _nudgeInspecting = true;
                _nudgeInspectUntil = now + 2.2f;
                _offeringInspectActive = true;
                _offeringInspectUntil = _nudgeInspectUntil;
                _offeringInspectPosition = _nudgeTargetItem.transform.position;
                return;
            }

            // Something else drew Moder away: give up on this item.
            if (dist > 18f)
            {
                // Clearing the target without setting a cooldown lets a later tick fall through to
                // the scan gates below.
                _nudgeTargetItem = null;
            }
            // Between 3 m and 18 m nothing is changed, and the agent keeps heading for the stand
            // point given to GoTo.
            return;
        }

        // There are two gates: the 45 s cooldown after a finished nudge, and a 5 s throttle
        // between scans so the overlap query does not run every tick.
        if (now < _nextScrapNudgeTime || now < _nextScrapScanTime)
        {
            return;
        }
        // The scan time advances before the player and item checks, so a failed attempt still
        // waits 5 s before the next one. A failed attempt means a player within 8 m, no item
        // found, or no stand point.
        _nextScrapScanTime = now + 5.0f;

        // Mischief needs an empty stage.
        FindNearestPlayer(out float nearest);
        // Only the distance output of FindNearestPlayer is used here. Any player closer than 8 m
        // cancels this scan.
        if (nearest < 8.0f)
        {
            return;
        }

        GrabbableObject item = FindNearbyUnattendedScrap();
        if (item == null)
        {
            return;
        }
        // A NavMesh stand point within 2.5 m of the item is required. Without one no target is
        // set, and the next scan retries after the 5 s throttle.
        if (!TryPatrolPoint(item.transform.position, 2.5f, out Vector3 standPoint))
        {
            return;
        }

        _nudgeTargetItem = item;
        _nudgeInspecting = false;
        CancelPatrol();
        Move(PatrolSpeed, 12.0f);
        GoTo(standPoint);
    }

    /// <summary>
    /// Returns the first qualifying item in buffer order, not the closest one, because
    /// OverlapSphereNonAlloc does not sort its results. It fills at most _scrapOverlapBuffer.Length
    /// colliders, so any colliders beyond that within the 14 m sphere are never seen.
    /// </summary>
    private GrabbableObject FindNearbyUnattendedScrap()
    {
        // ~0 queries every layer, and QueryTriggerInteraction.Collide also returns trigger
        // colliders.
        int count = Physics.OverlapSphereNonAlloc(
            transform.position, 14.0f, _scrapOverlapBuffer,
            ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            Collider collider = _scrapOverlapBuffer[i];
            if (collider == null)
            {
                continue;
            }
            // GetComponentInParent maps a child collider to the item that owns it. Several
            // colliders of one item can map to the same item, which does no harm because the first
            // match returns.
            GrabbableObject item = collider.GetComponentInParent<GrabbableObject>();
            // Requiring hasHitGround skips items that are still falling. That includes an item
            // already being moved by NudgeScrapClientRpc, which sets the flag to false.
            if (item == null || item.isHeld || item.isPocketed || item.isHeldByEnemy
                || item.isInShipRoom || item.isInFactory || item.deactivated || !item.hasHitGround
                || item.itemProperties == null || !item.itemProperties.isScrap)
            {
                continue;
            }
            // Items within 10 m of the ship, as measured by PatrolShipDistance, are skipped.
            if (PatrolShipDistance(item.transform.position) <= 10.0f)
            {
                continue; // never meddle with the ship's own loot pile
            }
            return item;
        }
        return null;
    }

    /// <summary>
    /// Server half of the mischief: the item is pushed a short, randomly angled distance away
    /// from Moder. The landing point must be on the NavMesh, away from the ship, in line of
    /// sight of the original spot and above solid ground. Every peer then lets the item fall
    /// to the new spot over <see cref="NudgeScrapClientRpc"/>.
    /// </summary>
    private void TryNudgeScrapItemServer(GrabbableObject item)
    {
        // A NetworkObjectReference can only be built from a spawned NetworkObject, so an unspawned
        // item cannot be sent in the RPC.
        if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
        {
            return;
        }
        Vector3 originalPosition = item.transform.position;
        // The push direction runs horizontally from the creature to the item. If the squared
        // length is under 0.01, meaning the two are less than 0.1 m apart, the creature's forward
        // direction is used instead.
        Vector3 awayDirection = originalPosition - transform.position;
        awayDirection.y = 0.0f;
        if (awayDirection.sqrMagnitude < 0.01f)
        {
            awayDirection = transform.forward;
        }
        awayDirection.y = 0.0f;
        awayDirection.Normalize();
        // A random yaw of ±40° spreads landings over an 80° wedge that points away from the
        // creature.
        awayDirection = Quaternion.Euler(0.0f, UnityEngine.Random.Range(-40.0f, 40.0f), 0.0f)
            * awayDirection;

        float distance = UnityEngine.Random.Range(ScrapNudgeMinOffset, ScrapNudgeMaxOffset);
        // With a rolled distance of 2 m and a direction of +X, the candidate point is
        // originalPosition + (2, 0, 0). It is then snapped to the NavMesh within 1.5 m, and any
        // failure in the checks below leaves the item where it is.
        Vector3 candidate = originalPosition + awayDirection * distance;
        if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1.5f, agentMask))
        {
            return;
        }
        Vector3 landing = hit.position;
        if (PatrolShipDistance(landing) <= 10.0f)
        {
            return;
        }
        // Falls back to all layers when no StartOfRound instance exists.
        int sceneMask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : ~0;
        // The line runs 0.35 m above both points. Any scene collider along it means the item would
        // pass through geometry, so the nudge is abandoned.
        if (Physics.Linecast(
            originalPosition + Vector3.up * 0.35f,
            landing + Vector3.up * 0.35f,
            sceneMask,
            QueryTriggerInteraction.Ignore))
        {
            return;
        }
        // The ray starts 1.2 m above the NavMesh point and is 4 m long. Solid ground must
        // therefore lie between 1.2 m above and 2.8 m below that point.
        if (!Physics.Raycast(
            landing + Vector3.up * 1.2f,
            Vector3.down,
            out RaycastHit floorHit,
            4.0f,
            sceneMask,
            QueryTriggerInteraction.Ignore))
        {
            return;
        }

        // The item rests at the floor hit plus its vertical offset plus 0.04 m. With an offset of
        // 0.1 the final point is 0.14 m above the floor, and 0.1 is also the fallback when
        // itemProperties is missing.
        float verticalOffset = item.itemProperties != null ? item.itemProperties.verticalOffset : 0.1f;
        Vector3 finalPosition = floorHit.point + Vector3.up * (verticalOffset + 0.04f);
        // The server does not move the item directly. The move happens only inside the RPC, which
        // also runs on the host.
        if (IsSpawned)
        {
            NudgeScrapClientRpc(item.NetworkObject, finalPosition);
        }
        if (Verbose)
        {
            Plugin.Log?.LogInfo($"[ModerAI] Nudged unattended scrap '{item.itemProperties.itemName}' by {Vector3.Distance(originalPosition, finalPosition):F1} m.");
        }
    }

    [ClientRpc]
    private void NudgeScrapClientRpc(NetworkObjectReference itemRef, Vector3 newWorldPosition)
    {
        // Each peer checks the held state again, because a player may grab the item between the
        // server send and this call.
        if (!itemRef.TryGet(out NetworkObject itemNetworkObject) || itemNetworkObject == null)
        {
            return;
        }
        GrabbableObject item = itemNetworkObject.GetComponent<GrabbableObject>();
        if (item == null || item.isHeld || item.isPocketed || item.isHeldByEnemy || item.isInShipRoom || item.deactivated)
        {
            return;
        }
        // When the item has a parent, its fall fields are in that parent's local space, so the
        // world target is converted. The fall starts 0.25 m above the current local position.
        Transform parent = item.transform.parent;
        Vector3 targetLocal = parent != null ? parent.InverseTransformPoint(newWorldPosition) : newWorldPosition;
        item.startFallingPosition = item.transform.localPosition + Vector3.up * 0.25f;
        item.targetFloorPosition = targetLocal;
        // Resetting the fall time and the ground flags restarts the item's fall toward
        // targetFloorPosition.
        item.fallTime = 0.0f;
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
    }

    /// <summary>
    /// Backs about 14 m away from the player while the body keeps facing them. Returns false with
    /// no state changed if the agent is unusable or no NavMesh point exists within 6 m of the
    /// target.
    /// </summary>
    private bool BeginWalkBackRetreat(PlayerControllerB facePlayer, float now)
    {
        if (facePlayer == null || agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }
        // If the creature and the player nearly overlap, the creature backs along its own reverse
        // forward direction.
        Vector3 away = transform.position - facePlayer.transform.position;
        away.y = 0.0f;
        if (away.sqrMagnitude < 0.01f)
        {
            away = -transform.forward;
        }
        away.y = 0.0f;
        away.Normalize();
        Vector3 point = RoundManager.Instance.GetNavMeshPosition(
            transform.position + away * 14.0f,
            RoundManager.Instance.navHit,
            6.0f,
            agentMask);
        // GetNavMeshPosition reports success through the GotNavMeshPositionResult flag, so the
        // flag must be read straight after the call.
        if (!RoundManager.Instance.GotNavMeshPositionResult)
        {
            return false;
        }
        // The flee deadline gives ChargeSlackSeconds beyond the walk-back end. Rotation is taken
        // away from the agent so the stored face player can stay in view while the creature moves
        // backwards at 1.4.
        _walkBackActive = true;
        _walkBackUntil = now + WalkBackDurationSeconds;
        _walkBackFacePlayer = facePlayer;
        _fleeDestination = point;
        _fleeDeadline = _walkBackUntil + ChargeSlackSeconds;
        if (IsSpawned)
        {
            // The network variable lets every peer see the walk-back, and TryGetAmbientLookPoint
            // reads it on each of them.
            _walkingBack.Value = true;
        }
        agent.updateRotation = false;
        Move(1.4f, 12.0f);
        GoTo(point);
        return true;
    }

    /// <summary>
    /// Returns rotation to the agent. The network variable is written only on the server and only
    /// when it is still true, which avoids a redundant write.
    /// </summary>
    private void StopWalkBackServer()
    {
        _walkBackActive = false;
        _walkBackFacePlayer = null;
        if (agent != null)
        {
            agent.updateRotation = true;
        }
        if (IsServer && IsSpawned && _walkingBack.Value)
        {
            _walkingBack.Value = false;
        }
    }

    [ClientRpc]
    private void BluffBrakeClientRpc()
    {
        if (isEnemyDead)
        {
            return;
        }
        // Prefers FleeSnort, otherwise picks one of the two close roars, and uses no clip when no
        // audio set exists.
        AudioClip bluffVoice = audio != null
            ? (audio.FleeSnort != null ? audio.FleeSnort : Pick(audio.RoarClose, audio.RoarClose2))
            : null;
        PlayVoice(bluffVoice);
    }

    [ClientRpc]
    private void StareDropFearClientRpc(ulong playerSlot, ClientRpcParams clientRpcParams = default)
    {
        // Each receiving client resolves the slot to its own local victim. If that gives no player
        // or a dead one, nothing happens.
        PlayerControllerB victim = VictimRpc.LocalVictimFromSlot(playerSlot);
        if (victim == null || victim.isPlayerDead)
        {
            return;
        }
        victim.JumpToFearLevel(0.85f, allowMusic: true);
        // Insanity rises by 12 and is capped at the maximum, so with a maximum of 65 a level of 50
        // becomes 62 and a level of 60 becomes 65.
        if (victim.insanityLevel < victim.maxInsanityLevel)
        {
            victim.insanityLevel = Mathf.Min(victim.maxInsanityLevel, victim.insanityLevel + 12.0f);
        }
    }

    [ClientRpc]
    private void ShipDoorRattleClientRpc()
    {
        if (isEnemyDead)
        {
            return;
        }
        // Every peer hears the strain sound, but only a local player inside the ship room and
        // within 18 m gets the fear jump.
        PlayDoorSfx(audio != null ? audio.DoorStrain : null);

        GameNetworkManager manager = GameNetworkManager.Instance;
        PlayerControllerB localPlayer = manager != null ? manager.localPlayerController : null;
        if (localPlayer != null && !localPlayer.isPlayerDead && localPlayer.isInHangarShipRoom
            && Vector3.Distance(localPlayer.transform.position, transform.position) <= 18f)
        {
            localPlayer.JumpToFearLevel(0.55f, allowMusic: true);
        }
    }

    /// <summary>
    /// Returns a target only during Stare, or during Siege while the Stare action is active.
    /// Otherwise it returns null, as it also does for a dead creature or a missing or dead look
    /// player. The camera transform is preferred so the look aims at the player's view.
    /// </summary>
    internal Transform LookTarget
    {
        get
        {
            if (_lookPlayer == null || isEnemyDead || _lookPlayer.isPlayerDead)
            {
                return null;
            }
            switch (State)
            {
                case ModerState.Stare:
                    break;
                // _activeAction is a network variable, so every peer gives the same answer here.
                case ModerState.Siege when _activeAction.Value == (int)ModerAction.Stare:
                    break;
                default:
                    return null;
            }
            return _lookPlayer.gameplayCamera != null ? _lookPlayer.gameplayCamera.transform : _lookPlayer.transform;
        }
    }

    internal float CurrentYawRate => _yawRate;

    internal float CurrentSpeed => _lastObservedSpeed;

    /// <summary>
    /// Lean is allowed exactly when the spine is otherwise free: no player-look override
    /// (Stare/Gaze/engaged Siege), no action pose, no turn pose. False really does mean
    /// "the spine is doing something else right now", so an ambient look point and a lean
    /// target are mutually exclusive.
    /// </summary>
    internal bool AllowTurnLean
    {
        get
        {
            // Uses the same guards as TryGetAmbientLookPoint. Grab, Stare and any state not listed
            // below give false.
            if (isEnemyDead || _doorRipLocal || _activeAction.Value != NoAction || _turn.Active)
            {
                return false;
            }
            switch (State)
            {
                case ModerState.Wander:
                case ModerState.Stalk:
                case ModerState.Chase:
                case ModerState.Charge:
                case ModerState.Flee:
                case ModerState.Siege:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Ambient attention: turn the upper back toward the nearest player who is already in
    /// view range while Moder itself is just walking around. On the server, an item being
    /// inspected for scrap mischief takes precedence.
    /// </summary>
    internal bool TryGetAmbientLookPoint(out Vector3 point)
    {
        point = default;
        if (isEnemyDead || _doorRipLocal || _activeAction.Value != NoAction || _turn.Active)
        {
            return false;
        }
        ModerState state = State;
        // Charge is excluded here even though AllowTurnLean allows leaning during Charge.
        if (state == ModerState.Grab || state == ModerState.Stare || state == ModerState.Charge)
        {
            return false; // the hand tracks a victim / the look owns the spine
        }
        // Only the server sets the offering-inspect fields, in MaintainOutdoorScrapMischief, so
        // clients skip this branch and go on to the player search.
        if (IsServer && _offeringInspectActive && Time.time < _offeringInspectUntil)
        {
            if (state == ModerState.Wander || state == ModerState.Stalk)
            {
                point = _offeringInspectPosition;
                return true;
            }
        }
        // The player search runs only while wandering, stalking or walking back.
        if (state != ModerState.Stalk && state != ModerState.Wander && !_walkingBack.Value)
        {
            return false;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return false;
        }
        Vector3 eye = EyePosition;
        Vector3 forward = transform.forward;
        forward.y = 0.0f;
        if (forward.sqrMagnitude < 0.001f)
        {
            return false;
        }
        forward.Normalize();
        // Keeps the closest living, controlled player on this creature's side of the factory. That
        // player must be within AmbientLookRange, at least 1 m from the eye, and inside
        // AmbientLookHalfAngle of the flat forward direction. For example, with candidates at 9 m
        // and then 6 m, best shrinks to 6 and the 6 m player wins.
        PlayerControllerB[] players = round.allPlayerScripts;
        float best = AmbientLookRange;
        bool found = false;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB candidate = players[i];
            if (candidate == null || !candidate.isPlayerControlled || candidate.isPlayerDead
                || candidate.isInsideFactory == isOutside)
            {
                continue;
            }
            Vector3 aim = AimPosition(candidate);
            Vector3 toAim = aim - eye;
            float distance = toAim.magnitude;
            if (distance > best || distance < 1.0f)
            {
                continue;
            }
            Vector3 flatToAim = toAim;
            flatToAim.y = 0.0f;
            if (flatToAim.sqrMagnitude < 0.01f || Vector3.Angle(forward, flatToAim) > AmbientLookHalfAngle)
            {
                continue;
            }
            best = distance;
            point = aim;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Caches once. If the animator is missing or not yet initialized, the method returns before
    /// setting _animatorParamsCached, so a later call tries again. Every flag is reset before the
    /// scan so a rescan never keeps a stale true.
    /// </summary>
    private void EnsureAnimatorParametersCached()
    {
        if (_animatorParamsCached)
        {
            return;
        }
        Animator target = Anim;
        if (target == null || !target.isInitialized)
        {
            return;
        }
        _hasForwardSpeedParam = false;
        _hasTurnRateParam = false;
        _hasWalkBackParam = false;
        _hasTrotParam = false;
        _hasTurn180Params = false;
        AnimatorControllerParameter[] parameters = target.parameters;
        if (parameters == null)
        {
            return;
        }
        bool turnL = false;
        bool turnR = false;
        for (int i = 0; i < parameters.Length; i++)
        {
            int nameHash = parameters[i].nameHash;
            AnimatorControllerParameterType type = parameters[i].type;
            if (nameHash == ForwardSpeedHash && type == AnimatorControllerParameterType.Float)
            {
                _hasForwardSpeedParam = true;
            }
            else if (nameHash == TurnRateHash && type == AnimatorControllerParameterType.Float)
            {
                _hasTurnRateParam = true;
            }
            else if (nameHash == WalkBackHash && type == AnimatorControllerParameterType.Bool)
            {
                _hasWalkBackParam = true;
            }
            else if (nameHash == TrotHash && type == AnimatorControllerParameterType.Bool)
            {
                _hasTrotParam = true;
            }
            else if (nameHash == Turn180LTrigger && type == AnimatorControllerParameterType.Trigger)
            {
                turnL = true;
            }
            else if (nameHash == Turn180RTrigger && type == AnimatorControllerParameterType.Trigger)
            {
                turnR = true;
            }
        }
        // Both triggers AND their states must exist; the state check defends the "trigger in
        // the controller but clip ref dropped / state renamed" case so a TurnRun can never
        // play an empty state.
        _hasTurn180Params = turnL && turnR && target.HasState(0, Turn180LStateHash)
            && target.HasState(0, Turn180RStateHash);
        _animatorParamsCached = true;
    }

    internal float StareLowerStart => _stareLowerStart;

    internal static float StareDownSeconds => Seconds(36);

    internal Transform TorsoSpine3 => torsoSpine3;

    /// <summary>
    /// Prefers the animator field and falls back to creatureAnimator.
    /// </summary>
    private Animator Anim => animator != null ? animator : creatureAnimator;

    /// <summary>
    /// Each event has a counter, indexed by its enum value, that rises by one per event. Two reads
    /// therefore show how many times the event fired in between.
    /// </summary>
    private int EventMark(ModerAnimEvent animEvent)
    {
        return _eventMarks[(int)animEvent];
    }

    private void MarkEvent(ModerAnimEvent animEvent)
    {
        _eventMarks[(int)animEvent]++;
        if (Verbose)
        {
            Plugin.Log?.LogInfo($"[ModerAI] Event {animEvent} in {State}.");
        }
    }

    // -- ANIMATION EVENT RECEIVERS --

    internal void OnAnimStep(string kind)
    {
        // Footsteps are muted while an audio action is running. A run step on the server also
        // raises an audible noise of range 12 and loudness 0.6.
        if (isEnemyDead || AudioAction != -1)
        {
            return;
        }
        bool run = string.Equals(kind, StepKindRun, StringComparison.Ordinal);
        if (run && IsServer && RoundManager.Instance != null)
        {
            // Heavy, fast run beats are audible to other creatures.
            RoundManager.Instance.PlayAudibleNoise(transform.position, 12.0f, 0.6f);
        }
        ModerAudio moderAudio = audio;
        if (moderAudio == null)
        {
            return;
        }
        AudioClip pick = null;
        if (footsteps != null)
        {
            // Walk and run steps keep separate last-clip slots, so each pool avoids repeats on its
            // own.
            pick = run ? PickStep(moderAudio.StepRun, ref _lastRunStep) : PickStep(moderAudio.StepWalk, ref _lastWalkStep);
        }
        Animator animatorRef = Anim;
        // The MoveSpeed float gates the bass layer, which needs at least 1.0 during a run, and
        // also scales the volume. Without an animator it counts as 1.0.
        float gallopSpeed = animatorRef != null
            ? animatorRef.GetFloat(MoveSpeedHash)
            : 1.0f;
        AudioClip bass = run && gallopSpeed >= 1.0f && footstepBass != null
            ? moderAudio.StepRunBass
            : null;
        if (pick == null && bass == null)
        {
            return;
        }

        // Very light pitch variation; the stride speed scales the volume.
        float gallopPitch = Mathf.Clamp(gallopSpeed, 0.5f, 1.0f);
        float pitch = UnityEngine.Random.Range(StepPitchMin, StepPitchMax);
        float volume = (run ? 1.0f : StepWalkVolume) * gallopPitch;
        if (pick != null)
        {
            footsteps.pitch = pitch;
            CreatureAudioSetup.TransmitOneShot(footsteps, pick, volume);
        }
        if (bass != null)
        {
            footstepBass.pitch = pitch;
            CreatureAudioSetup.TransmitOneShot(footstepBass, bass, volume);
        }
    }

    /// <summary>
    /// Shuffle-no-repeat pick: walk a bounded window of the pool (at most four entries, so a
    /// misassembled pool can never cause a huge loop) and take a random entry that is both
    /// non-null and not the previous pick.
    /// </summary>
    private static AudioClip PickStep(AudioClip[] clips, ref AudioClip previous)
    {
        if (clips == null)
        {
            return null;
        }
        int limit = Mathf.Min(clips.Length, 4);
        int eligible = 0;
        AudioClip firstClip = null;
        for (int i = 0; i < limit; i++)
        {
            AudioClip clip = clips[i];
            if (clip == null)
            {
                continue;
            }
            firstClip = clip;
            if (clip != previous)
            {
                eligible++;
            }
        }
        if (eligible == 0)
        {
            if (firstClip != null)
            {
                previous = firstClip;
            }
            return firstClip; // single-entry pool, or every non-null clip already played
        }
        int pick = UnityEngine.Random.Range(0, eligible);
        for (int i = 0; i < limit; i++)
        {
            AudioClip clip = clips[i];
            if (clip == null || clip == previous)
            {
                continue;
            }
            if (pick-- == 0)
            {
                previous = clip;
                return clip;
            }
        }
        return null;
    }

    internal void OnAnimGrabContact()
    {
        MarkEvent(ModerAnimEvent.GrabContact);
        PlaySfx(audio != null ? audio.Grab : null);
    }

    internal void OnAnimPinReach()
    {
        MarkEvent(ModerAnimEvent.PinReach);
    }

    internal void OnAnimCrush()
    {
        MarkEvent(ModerAnimEvent.Crush);
        PlaySfx(audio != null ? audio.Crush : null);
    }

    internal void OnAnimDrop()
    {
        MarkEvent(ModerAnimEvent.Drop);
    }

    internal void OnAnimThrowPickup()
    {
        MarkEvent(ModerAnimEvent.ThrowPickup);
        // The victim counts as in hand only while a held player index is set.
        if (HeldPlayerIndex.Value >= 0)
        {
            _victimOnHand = true;
        }
    }

    internal void OnAnimThrowRelease()
    {
        MarkEvent(ModerAnimEvent.ThrowRelease);
        PlayVoice(audio != null ? audio.Throw : null);
    }

    internal void OnAnimAntlerPin()
    {
        MarkEvent(ModerAnimEvent.AntlerPin);
        PlaySfx(audio != null ? audio.AntlerHit : null);
    }

    internal void OnAnimDoorStart()
    {
        MarkEvent(ModerAnimEvent.DoorStart);
        PlayDoorSfx(audio != null ? audio.DoorRip : null);
    }

    internal void OnAnimDoorStrain()
    {
        MarkEvent(ModerAnimEvent.DoorStrain);
        PlayDoorSfx(audio != null ? audio.DoorStrain : null);
    }

    internal void OnAnimDoorOpen()
    {
        MarkEvent(ModerAnimEvent.DoorOpen);
        PlayDoorSfx(audio != null ? audio.DoorOpen : null);
        // The door-open event closes a local door rip using the id stored when it began.
        if (_doorRipLocal)
        {
            FinishDoorRipLocal(_doorRipLocalId);
        }
    }

    internal void OnAnimStareUp()
    {
        MarkEvent(ModerAnimEvent.StareUp);
    }

    /// <summary>
    /// Runs only on a spawned server. The action is recorded in network variables before the
    /// one-shot trigger RPC goes out.
    /// </summary>
    private void PlayActionServer(ModerAction action)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }
        RecordActionServer(action);
        PlayActionClientRpc((int)action);
    }

    // Record the action's origin for late-join phase sync BEFORE the one-shot RPC.
    private void RecordActionServer(ModerAction action)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }
        // Storing the server time at the start lets a peer work out how far into the action it is.
        // Without a NetworkManager the time is stored as 0.
        _activeActionStart.Value = NetworkManager != null ? NetworkManager.ServerTime.Time : 0.0;
        _activeAction.Value = (int)action;
    }

    private void ClearActionServer()
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }
        _activeAction.Value = NoAction;
    }

    [ClientRpc]
    private void PlayActionClientRpc(int action)
    {
        // An out-of-range index is ignored instead of indexing past the end of ActionTriggers.
        if (isEnemyDead || action < 0 || action >= ActionTriggers.Length)
        {
            return;
        }
        SetActionTrigger((ModerAction)action);
    }

    [ClientRpc]
    private void CancelActionClientRpc()
    {
        // The local action state is cleared on every peer even when the creature is dead, but
        // audio and animator changes are made only while it is alive.
        _victimOnHand = false;
        _audioAction = NoAction;
        _audioActionUntil = float.NegativeInfinity;
        if (!isEnemyDead)
        {
            StopAllAudio();
        }
        Animator target = Anim;
        if (target == null || isEnemyDead)
        {
            return;
        }
        // Every action trigger is reset so a queued trigger cannot fire after the 0.2 s crossfade
        // back to idle.
        for (int i = 0; i < ActionTriggers.Length; i++)
        {
            target.ResetTrigger(ActionTriggers[i]);
        }
        target.CrossFadeInFixedTime(IdleStateHash, 0.2f);
    }

    [ClientRpc]
    private void StareClientRpc(int targetSlot)
    {
        if (isEnemyDead)
        {
            return;
        }
        // Resolves the stare target and resets the lowering start. StareHold is set before the
        // Stare trigger is raised.
        _lookPlayer = VictimRpc.FromSlot(targetSlot);
        _stareLowerStart = float.NegativeInfinity;
        _stareDroneLocal = true;
        Animator target = Anim;
        if (target != null)
        {
            target.SetBool(StareHoldHash, true);
        }
        SetActionTrigger(ModerAction.Stare);
    }
}
