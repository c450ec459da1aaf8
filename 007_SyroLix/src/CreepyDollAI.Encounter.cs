/*
 * Runs the doll's encounter on the server and presents its state edges on clients. On the server,
 * DoAIInterval refreshes the navigation context, samples who is watching and how every player
 * moves, then tries contact before dispatching on the encounter state to stand still, pursue or
 * peek, investigate, or roam. TickServerEncounterState feeds a snapshot of stun, target, watch,
 * darkness and detection into HushdollStareDown.Next, and TransitionEncounterState applies the
 * entry actions for each new state once. The state is packed with the siren-song replica into one
 * replicated byte, and clients react to its changes in OnEncounterStateChanged. Despawn, disable
 * and destroy tear down claw, execution, audio, visuals, peek and the teleport subscription, with
 * the despawn flag set first.
 */
using GameNetcodeStuff;
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SyroLix
{
    /// <summary>
    /// Encounter AI — "Stare Down".
    ///
    /// The encounter is a readable loop: roam -> notice -> stalk while
    /// watched -> rush when nobody watches (or when watched in the dark) ->
    /// claw or execution on contact -> search where the target was last
    /// seen -> roam again. Hitting it stuns it.
    /// </summary>
    public sealed partial class CreepyDollAI : EnemyAI
    {
        /// <summary>
        /// Server and clients both run this teardown. A failure in any step is logged, and the
        /// remaining steps of the try block are skipped.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            try
            {
                // Declare the despawn before the teardown below so late state
                // edges and the disable path see it.
                _networkDespawning = true;
                // Claw and execution are stopped with the despawn reason before the local
                // execution presentation is released.
                CancelServerClaw();
                AbortServerExecution(ExecutionAbortDespawn);
                ReleaseLocalExecution(ExecutionRelease.Despawn);
                // Removing the handler means no notice or stun presentation fires on this instance
                // after despawn.
                _networkEncounterState.OnValueChanged -= OnEncounterStateChanged;
                CancelTicGlitch();
                StopStareDownAudio();
                StopServoWhine();
                StopSirenSong();
                StopStunSparkLocal();
                ResetEyeGlow();
                ResetFootfalls();
                ResetWalkTics();
                EndServerPeek(PeekAbort.Despawned);
                // OnDestroy repeats this call. A second call does nothing further because the
                // event source field is already null.
                UnsubscribeServerPlayerTeleported();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(OnNetworkDespawn)} failed: {ex}");
            }
            // The base call sits outside the try, so a teardown exception never skips it.
            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            try
            {
                // OnDestroy can run without a preceding network despawn, so the subscription and
                // looping emitters are cleared here too.
                UnsubscribeServerPlayerTeleported();
                // Last-resort guard so no looping emitter survives the object.
                CancelTicGlitch();
                StopSirenSong();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(OnDestroy)} failed: {ex}");
            }
            base.OnDestroy();
        }

        // ------------------------------------------------------------------
        // Ownership correction
        // ------------------------------------------------------------------
        //
        // The server owns the doll. When ownership moves to a client, the
        // server takes it back and reports it once per foreign owner.
        private void EnsureServerOwnership()
        {
            // Ownership is only corrected by a spawned server instance.
            if (!base.IsServer || !base.IsSpawned) return;
            ulong ownerId = base.OwnerClientId;
            if (ownerId == NetworkManager.ServerClientId)
            {
                // The reported-owner marker is reset when the server owns the object, so a later
                // move to the same client is logged and corrected again.
                _serverReportedForeignOwner = ulong.MaxValue;
                return;
            }
            // Example: ownership moves to client 3 and is corrected, with the marker now set to 3.
            // Later calls that still read owner 3 return here without logging or changing
            // ownership again.
            if (_serverReportedForeignOwner == ownerId)
            {
                return;
            }
            _serverReportedForeignOwner = ownerId;
            Plugin.Log?.LogWarning($"[{nameof(CreepyDollAI)}] NetworkObject owner moved to client {ownerId}; restoring server ownership.");
            base.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
            // The server's client id is mapped to a player index through ClientPlayerList. The
            // local ownership index and the clients are only updated when that entry exists.
            if (StartOfRound.Instance != null && StartOfRound.Instance.ClientPlayerList.TryGetValue(NetworkManager.ServerClientId, out int playerIndex))
            {
                currentOwnershipOnThisClient = playerIndex;
                base.ChangeEnemyOwnerClientRpc(playerIndex);
            }
        }

        /// <summary>
        /// Packs the server encounter state and the siren-song replica into one byte and publishes
        /// it to clients.
        /// </summary>
        private void SyncServerReplicatedEncounter()
        {
            if (!base.IsServer || !base.IsSpawned)
            {
                return;
            }
            byte packed = HushdollSirenSong.Pack(_encounterState, _serverSirenSong.Replica);
            // The value is only assigned when the packed byte differs, so an unchanged pair causes
            // no write.
            if (_networkEncounterState.Value != packed)
            {
                _networkEncounterState.Value = packed;
            }
        }

        // ------------------------------------------------------------------
        // Encounter presentation (client side of the encounter-state edges)
        // ------------------------------------------------------------------
        private void OnEncounterStateChanged(byte previous, byte current)
        {
            // Only the state bits are compared. A change in the siren-song bits alone unpacks to
            // the same state and returns without presentation.
            var next = HushdollSirenSong.UnpackState(current);
            if (HushdollSirenSong.UnpackState(previous) == next || isEnemyDead)
            {
                return;
            }
            // Eye timing, cues and sparks need a live, spawned, non-despawning object. The
            // animator reactions below are still allowed outside that check.
            bool live = isActiveAndEnabled && base.IsSpawned && !_networkDespawning;
            if (next == EncounterState.Notice)
            {
                // The notice edge time is stored for the eye glow, and the stinger plays at full
                // volume.
                if (live)
                {
                    _eyeNoticeEdgeTime = UnityEngine.Time.time;
                    PlayCueLocal(HushdollCue.NoticeStinger, 1f);
                }
                // On ReplicatedLow instances the notice animation is not fired.
                if (!ReplicatedLow)
                {
                    FireAnimatorReaction(AnimNotice);
                }
            }
            else if (next == EncounterState.Stunned)
            {
                // A running claw presentation is cancelled before the stun
                // reaction.
                if (creatureAnimator != null && !StaticVisualTestMode && AnimatorContractReady())
                {
                    // The claw is only cancelled when an animator exists, static visual test mode
                    // is off, and the animator contract is ready.
                    CancelAnimatorClaw();
                }
                // The stun freeze reaction fires whether or not the instance is live.
                FireAnimatorReaction(AnimStunFreeze);
                if (live)
                {
                    _eyeStunEdgeTime = UnityEngine.Time.time;
                    // Setting the flicker sample to -1 restarts the eye flicker sampling from this
                    // stun edge.
                    _eyeFlickerSample = -1;
                    PlayCueLocal(HushdollCue.StunHit, 1f);
                    PlayStunSparkLocal();
                }
            }
        }

        /// <summary>
        /// The base hit handling runs first and outside the try. A failure in the hit-snap reaction
        /// is logged and cannot undo the base handling.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            try
            {
                // The hit-snap reaction is skipped when dead, on ReplicatedLow, or while a local
                // execution is being presented.
                if (!isEnemyDead && !ReplicatedLow && !_localExecutionPresenting)
                {
                    FireAnimatorReaction(AnimHitSnap);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(HitEnemy)} failed: {ex}");
            }
        }

        // ------------------------------------------------------------------
        // Per-frame
        // ------------------------------------------------------------------

        private void LateUpdate()
        {
            try
            {
                // Per-frame visual chain, in a fixed order: grounding, head references, standing
                // metrics, posture smoothing, procedural pose, then gaze, eyes and footfalls. An
                // exception stops the rest of that frame's steps.
                StabilizeVisualRootOnGround();

                ResolveHeadTrackingReferences();

                // Track standing metrics before posture smoothing so the
                // same frame's settle consumes fresh values.
                TrackStandingHeadHeight();

                TickHeadPostureSmoothing();

                // The procedural pose is applied after posture smoothing, so it uses the head
                // posture settled in this same frame.
                ApplyProceduralPose();

                // Execution gaze is sampled after the pose, so it reads the bones as posed for
                // this frame.
                SampleExecutionGaze();

                LogCrouchCapHeadOnce();

                TickEyeGlow();

                TickFootfalls();

            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(LateUpdate)} failed: {ex}");
            }
        }

        /// <summary>
        /// Runs the same teardown as despawn, then returns crouch, the upper-body collider and
        /// locomotion to their standing defaults.
        /// </summary>
        private void OnDisable()
        {
            try
            {
                CancelTicGlitch();
                StopConstantLoop();
                StopServoWhine();
                StopStunSparkLocal();
                ResetEyeGlow();
                ResetFootfalls();
                ResetWalkTics();
                CancelServerClaw();
                AbortServerExecution(ExecutionAbortDespawn);
                ReleaseLocalExecution(ExecutionRelease.Despawn);
                EndServerPeek(PeekAbort.Disabled);
                ClearServerDoorwayDuck();
                // The crouch target is a server write. It is skipped on clients, on unspawned
                // objects, and during despawn.
                if (base.IsServer && base.IsSpawned && !_networkDespawning)
                {
                    WriteServerCrouchTarget(0f);
                }
                StopServerSirenSong();
                // The local crouch state and the animator crouch value are zeroed, so a re-enabled
                // doll starts upright.
                _localCrouchAmount = 0f;
                _localCrouchWasAtCap = false;
                ApplyAnimatorCrouchAmount(0f);
                if (_upperBodyCollider != null)
                {
                    // The capsule is restored to a standing height of 3.9 with its center at 1.95,
                    // half the height, so its base sits at the root.
                    float standingHeight = 3.9f;
                    _upperBodyColliderHeight = standingHeight;
                    _upperBodyCollider.height = standingHeight;
                    _upperBodyCollider.center = new Vector3(0f, standingHeight * 0.5f, 0f);
                }
                // Clearing the applied flag and setting the rate back to 1 leaves no locomotion
                // state to carry over into the next enable.
                _localLocomotionApplied = false;
                _localLowRate = 1f;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(OnDisable)} failed: {ex}");
            }
        }

        public override void DoAIInterval()
        {
            try
            {
                // The base interval runs before the server checks.
                base.DoAIInterval();
                // On clients, when dead, without a round, or when every player is dead, only the
                // travel bookkeeping is cleared and nothing else runs.
                if (!base.IsServer || isEnemyDead || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
                {
                    ResetServerNavigationTravel();
                    return;
                }
                // The navigation owner is resolved before the progress tick, so progress measured
                // under a changed owner is reset first.
                PrepareServerNavigationContext();
                TickServerNavigationProgress();
                // During an execution or execution freeze the agent is left alone. Stun alone
                // stops movement. Every one of these cases ends the interval.
                if (ServerExecutionActive || _serverExecutionAgentFrozen || stunNormalizedTimer > 0f)
                {
                    if (!ServerExecutionActive && !_serverExecutionAgentFrozen)
                    {
                        StopMovingServer();
                    }
                    return;
                }
                // Watch, motion, agent and node setup all run before any decision, so the contact
                // read at the next step uses this interval's motion samples.
                EvaluateServerWatched();
                SampleServerPlayerMotion();
                ConfigureAgent();
                ConfigureSearchDefaults();
                RepairFacilityAINodes();
                // While clawing, the doll keeps closing on the slash target, or stops if that
                // player is gone or dead, and skips contact and state dispatch.
                if (_isClawing)
                {
                    // A stale claw latch that gets released ends this interval without pursuit.
                    if (ReleaseStaleClawLatch())
                    {
                        return;
                    }
                    PlayerControllerB slashTarget = FindPlayerByClientId(_serverSlashTargetClientId);
                    if (slashTarget != null && !slashTarget.isPlayerDead)
                    {
                        ContinueMobileClawPursuit(slashTarget);
                        FocusHeadOnPlayerServer(slashTarget, 0.45f);
                    }
                    else
                    {
                        StopAgentPath();
                    }
                    return;
                }
                // Contact is only attempted outside stun and once the cooldown in _nextContactTime
                // has passed.
                if (_encounterState != EncounterState.Stunned && stunNormalizedTimer <= 0f && Time.time >= _nextContactTime)
                {
                    PlayerControllerB attackTarget = FindBasicAttackTarget();
                    if (attackTarget != null)
                    {
                        ContactReading contact = ReadServerContact(attackTarget);
                        // A contact that starts an execution or a claw ends the interval.
                        // Otherwise dispatch continues with the current state.
                        if (RaiseServerContact(in contact, attackTarget))
                        {
                            return;
                        }
                    }
                }
                switch (_encounterState)
                {
                    // Notice and Stunned hold position.
                    case EncounterState.Notice:
                    case EncounterState.Stunned:
                        StopMovingServer();
                        return;
                    case EncounterState.Stalk:
                    case EncounterState.Rush:
                    {
                        // Stalk and Rush both need a resolved pursuit player. Without one, the
                        // doll stops.
                        PlayerControllerB pursuitTarget = ResolveServerPursuitPlayer();
                        if (pursuitTarget == null)
                        {
                            StopMovingServer();
                            return;
                        }
                        // Only Rush uses peeks. A running peek is ticked first, then a new one may
                        // start. Either of them replaces normal pursuit for this interval.
                        if (_encounterState == EncounterState.Rush)
                        {
                            if (TickServerPeekMovement() || TryBeginServerPeek(pursuitTarget))
                            {
                                return;
                            }
                        }
                        PursueServerTarget(pursuitTarget);
                        return;
                    }
                    case EncounterState.Search:
                        // When the investigation tick returns false, Search falls back to roaming.
                        if (!TickServerInvestigation())
                        {
                            RoamServer();
                        }
                        return;
                    // Roam and any other state roam.
                    default:
                        RoamServer();
                        return;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(DoAIInterval)} failed: {ex}");
            }
        }

        // ------------------------------------------------------------------
        // Encounter state (server)
        // ------------------------------------------------------------------
        private void TickServerEncounterState()
        {
            // Encounter decisions are made only on a live server instance.
            if (!base.IsServer || isEnemyDead)
            {
                return;
            }
            // During an execution the pending detection is dropped, so a stimulus heard then
            // cannot trigger Notice afterwards.
            if (ServerExecutionActive)
            {
                _serverPendingDetected = false;
                return;
            }
            PlayerControllerB pursuitPlayer = ResolveServerPursuitPlayer();
            // Computing targetKnown refreshes the last-seen data whenever the target is currently
            // visible, which Search entry later uses.
            bool targetKnown = pursuitPlayer != null && ServerTargetKnown(pursuitPlayer);
            // The inputs are a snapshot for this call. SecondsInState is measured from the last
            // transition.
            StareDownInputs inputs = new StareDownInputs
            {
                Stunned = stunNormalizedTimer > 0f,
                TargetKnown = targetKnown,
                Watched = _serverWatched.Watched,
                Dark = ServerDarkLetsHerCrawl,
                Detected = _serverPendingDetected,
                SecondsInState = Time.time - _encounterStateEnteredTime
            };
            // Detection is consumed by one evaluation, whatever state results.
            _serverPendingDetected = false;
            EncounterState next = HushdollStareDown.Next(_encounterState, in inputs);
            if (next != _encounterState)
            {
                // The reason is built before the transition, while _encounterState still holds the
                // previous state.
                TransitionEncounterState(next, DescribeEncounterTransition(next, targetKnown));
            }
            // Example: Search is entered at t = 10, which sets the next vocal to 14. The idle beat
            // then plays at or after 14 and reschedules for 18.
            if (_encounterState == EncounterState.Search && Time.time >= _nextSearchVocalTime)
            {
                _nextSearchVocalTime = Time.time + 4f;
                PlayIdleBeatClientRpc(0.5f, 1f);
            }
        }

        /// <summary>
        /// Within HeadTrackingRange and with a clear line of sight to the face, the target counts
        /// as known, and its visible time and position are stored.
        /// </summary>
        private bool ServerTargetKnown(PlayerControllerB target)
        {
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance <= HeadTrackingRange && HasClearLineOfSightToPlayerFace(target))
            {
                _serverPursuitLastVisibleTime = Time.time;
                _serverPursuitLastSeenPosition = target.transform.position;
                _hasServerPursuitLastSeen = true;
                return true;
            }
            // Out of sight, retention is decided from distance, seconds unseen, seconds since
            // acquisition, PursuitDropRange and the constant 12.
            return HushdollPerception.RetainPursuit(distance, false, Time.time - _serverPursuitLastVisibleTime, Time.time - _serverPursuitAcquiredTime, PursuitDropRange, 12f);
        }

        /// <summary>
        /// Produces only log text. It reads _encounterState as the state being left, since the
        /// transition has not happened yet.
        /// </summary>
        private string DescribeEncounterTransition(EncounterState next, bool targetKnown)
        {
            switch (next)
            {
                case EncounterState.Stunned:
                    return ExecutionAbortStunned;
                case EncounterState.Notice:
                    return targetKnown ? "sighted" : "heard";
                case EncounterState.Stalk:
                    return "target known, watched";
                case EncounterState.Rush:
                    // The "watched in the dark" wording needs both watched and dark. Any other
                    // Rush entry is reported as nobody watching.
                    if (!_serverWatched.Watched || !ServerDarkLetsHerCrawl)
                    {
                        return "target known, nobody watching";
                    }
                    return "target known, watched in the dark";
                case EncounterState.Search:
                    // Leaving Notice straight into Search means the noticed stimulus had no
                    // pursuable player.
                    if (_encounterState == EncounterState.Notice)
                    {
                        return "noticed nobody to pursue";
                    }
                    // When a pursuit id is still held, the reason includes the seconds unseen, for
                    // example "target lost: unseen 3.20 s".
                    if (_serverPursuitClientId != ulong.MaxValue)
                    {
                        return $"target lost: unseen {Time.time - _serverPursuitLastVisibleTime:0.00} s";
                    }
                    return "target gone (dead, in the ship or untargetable)";
                default:
                    // The default case covers Roam. Coming from Search it reads "search gave up",
                    // and from any other state "stun over, no target".
                    return _encounterState != EncounterState.Search ? "stun over, no target" : "search gave up";
            }
        }

        private void TransitionEncounterState(EncounterState next, string reason)
        {
            // Transitions are server-only, and a repeat of the current state is ignored, so entry
            // actions run once per edge.
            if (!base.IsServer || next == _encounterState)
            {
                return;
            }
            EncounterState previous = _encounterState;
            // Dwell is measured before the entry time is overwritten, so the log reports time
            // spent in the state being left.
            float dwell = Time.time - _encounterStateEnteredTime;
            _encounterState = next;
            _encounterStateEnteredTime = Time.time;
            // Ramp stances restart their ramp at the entry time. Every other state clears it.
            if (HushdollStareDown.IsRampStance(next))
            {
                _serverStanceRamp.Restart(next, Time.time);
            }
            else
            {
                _serverStanceRamp.Clear();
            }
            // The investigation is ended when Search is left, before the new state's entry actions
            // run.
            if (previous == EncounterState.Search)
            {
                EndServerInvestigation($"left search for {next}");
            }
            switch (next)
            {
                // Entering Roam drops the pursuit and encounter target. The idle beat plays only
                // when Roam follows Search.
                case EncounterState.Roam:
                    if (previous == EncounterState.Search)
                    {
                        PlayIdleBeatClientRpc(0.3f, 0.94f);
                    }
                    ClearServerPursuitTarget(true);
                    _encounterTargetClientId = ulong.MaxValue;
                    break;
                case EncounterState.Notice:
                {
                    // Notice stops the agent and snaps the head to the pursuit player if one
                    // resolves.
                    StopMovingServer();
                    PlayerControllerB noticed = ResolveServerPursuitPlayer();
                    if (noticed != null)
                    {
                        ForceHeadSnapToPlayerServer(noticed, HeadSightHoldSeconds);
                    }
                    break;
                }
                case EncounterState.Search:
                    // Search investigates the last-seen position if one exists. Otherwise it
                    // investigates the stimulus point, but only when coming from Notice. The
                    // pursuit is cleared after the point has been passed on.
                    if (_hasServerPursuitLastSeen)
                    {
                        BeginServerInvestigation(_serverPursuitLastSeenPosition);
                    }
                    else if (previous == EncounterState.Notice)
                    {
                        BeginServerInvestigation(_serverStimulusPoint);
                    }
                    ClearServerPursuitTarget(true);
                    // The first search vocal is scheduled 4 s after entry, after the immediate
                    // idle beat below.
                    _nextSearchVocalTime = Time.time + 4f;
                    PlayIdleBeatClientRpc(0.55f, 1f);
                    break;
                case EncounterState.Stunned:
                    // Stun cancels any running claw and stops movement.
                    CancelServerClaw();
                    StopMovingServer();
                    break;
            }
            // The agent speed is re-applied after every real transition, so it matches the new
            // state.
            ApplyAgentSpeed();
            LogHeadStateEvent($"[encounter] {previous} -> {next}: reason={reason}, "
                + "target=" + (_encounterTargetClientId == ulong.MaxValue ? "none" : _encounterTargetClientId.ToString()) + ", "
                + $"watched={_serverWatched.Watched}, dark={ServerDarkLetsHerCrawl}, dwell={dwell:0.0}s");
        }

        /// <summary>
        /// Records a heard or seen stimulus from a targetable, living player. It is ignored while
        /// stunned or dead, and on clients.
        /// </summary>
        private void NoteEncounterStimulus(PlayerControllerB player, bool seen, Vector3? point = null)
        {
            if (!base.IsServer || isEnemyDead || _encounterState == EncounterState.Stunned || player == null || player.isPlayerDead || !PlayerIsTargetableByHushdoll(player, true))
            {
                return;
            }
            // Any stimulus marks a pending detection for the next evaluation. The stimulus point
            // defaults to the player's position.
            _serverPendingDetected = true;
            _serverStimulusPoint = point ?? player.transform.position;
            // A heard stimulus stops here and does not change the pursuit target.
            if (!seen)
            {
                return;
            }
            PlayerControllerB current = ResolveServerPursuitPlayer();
            if (current != null)
            {
                // The current target is kept when it is the same player or is no farther away.
                // Example: current target 5 m away and new player 8 m away keeps the current one,
                // while a new player 3 m away replaces it.
                if (current == player || (current.transform.position - transform.position).sqrMagnitude <= (player.transform.position - transform.position).sqrMagnitude)
                {
                    return;
                }
            }
            ulong clientId = player.actualClientId;
            SetServerPursuitTarget(player, "sight");
            // SetServerPursuitTarget can leave the pursuit unchanged, so the acquisition time and
            // encounter target are only stamped when the pursuit id became this player.
            if (_serverPursuitClientId != clientId)
            {
                return;
            }
            _serverPursuitAcquiredTime = Time.time;
            _encounterTargetClientId = clientId;
            if (current != null)
            {
                LogHeadStateEvent($"[encounter] target switched to nearer player={clientId} (was {current.actualClientId}).");
            }
        }

        // ------------------------------------------------------------------
        // Perception (server)
        // ------------------------------------------------------------------
        private void EvaluateServerWatched()
        {
            // Finds the nearest player whose camera sees a watched point on the doll, then updates
            // the watched state with a loss grace.
            float now = Time.time;
            ulong watcherId = ulong.MaxValue;
            float nearestSqr = float.PositiveInfinity;
            WatchedPoint watchedPoint = WatchedPoint.None;
            float watchDistance = 0f;
            WatchedProbe probe = default(WatchedProbe);
            // Without a round or player list, no one counts as watching during this sample.
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                probe.Doll = this;
                probe.Head = GetFacePoint();
                ResolveWatchedBodyPoints(out probe.Chest, out probe.Hips);
                // The range is stored squared for the watched-point probe.
                probe.RangeSqr = HeadSightRange * HeadSightRange;
                PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                PlayerControllerB localPlayer = StrictLocalPlayer();
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerControllerB player = players[i];
                    if (!ServerPlayerCanWatch(player))
                    {
                        continue;
                    }
                    Camera camera = player.gameplayCamera;
                    Vector3 cameraPosition;
                    Quaternion cameraRotation;
                    // The local player uses a fresh camera sample when one exists. Everyone else,
                    // or a stale sample, uses the gameplay camera transform.
                    if (player != localPlayer || !HushdollLocalCameraSample.TryGetFresh(player, out cameraPosition, out cameraRotation))
                    {
                        Transform cameraTransform = camera.transform;
                        cameraPosition = cameraTransform.position;
                        cameraRotation = cameraTransform.rotation;
                    }
                    float distanceSqr = (probe.Head - cameraPosition).sqrMagnitude;
                    // Cameras no closer than the current best watcher are skipped before the
                    // visibility probe runs.
                    if (distanceSqr >= nearestSqr)
                    {
                        continue;
                    }
                    probe.CameraPosition = cameraPosition;
                    probe.WorldToCamera = Quaternion.Inverse(cameraRotation);
                    probe.Frustum = ViewFrustum.FromCamera(camera.fieldOfView, camera.aspect);
                    probe.PlayerRoot = player.transform;
                    // The probe is passed by ref and reused across players. Only the camera fields
                    // change per player.
                    WatchedPoint point = HushdollPerception.FirstWatchedPoint(ref probe);
                    if (point != WatchedPoint.None)
                    {
                        watcherId = player.actualClientId;
                        nearestSqr = distanceSqr;
                        watchedPoint = point;
                        // The watch distance is kept only for the log line below.
                        watchDistance = Vector3.Distance(probe.Point(point), probe.CameraPosition);
                    }
                }
            }
            bool watchedNow = watcherId != ulong.MaxValue;
            bool facingGrace = false;
            float graceSeconds = 0f;
            // Facing grace is only considered on a sample where watching just stopped.
            if (!watchedNow && _serverWatched.Watched)
            {
                CreepyDollConfig config = Plugin.ModConfig;
                // Without config, the defaults are 3.5 s of grace, 30° and 12 m. Grace longer than
                // 0.5 s also needs the last watcher to still face the chest.
                graceSeconds = config?.ObstacleGraceSeconds?.Value ?? 3.5f;
                facingGrace = graceSeconds > 0.5f
                    && LastWatcherFacesChest(probe.Chest, config?.ObstacleGraceAngle?.Value ?? 30f, config?.ObstacleGraceRange?.Value ?? 12f);
            }
            // Sample takes a 0.5 s base loss window and the grace seconds, and returns whether the
            // watched flag flipped.
            bool changed = _serverWatched.Sample(watchedNow, facingGrace, now, 0.5f, graceSeconds);
            if (watchedNow)
            {
                _serverNearestWatcherClientId = watcherId;
            }
            else if (!_serverWatched.Watched || !ServerPlayerCanWatch(FindPlayerByClientId(_serverNearestWatcherClientId)))
            {
                _serverNearestWatcherClientId = ulong.MaxValue;
            }
            // Logging happens only when the watched flag flipped.
            if (!changed)
            {
                return;
            }
            // The grace shown in the log is at least 0.5 s, and uses the configured grace when
            // facing grace applied.
            float lossGrace = facingGrace ? Mathf.Max(0.5f, graceSeconds) : 0.5f;
            LogHeadStateEvent(_serverWatched.Watched
                ? FormattableString.Invariant($"watched: player={watcherId} via {HushdollPerception.DescribeWatchedPoint(watchedPoint)}, distance={watchDistance:F1} m.")
                : FormattableString.Invariant($"unwatched: last on screen {now - _serverWatched.LastSeenTime:F2} s ago, loss grace {lossGrace:F1} s{(facingGrace ? " (facing)" : string.Empty)}."));
        }

        /// <summary>
        /// Checks whether the last recorded watcher's view direction points at the chest within the
        /// given angle and distance, using the same camera source rule as the watch scan.
        /// </summary>
        private bool LastWatcherFacesChest(Vector3 chest, float maxAngleDegrees, float maxDistance)
        {
            PlayerControllerB watcher = FindPlayerByClientId(_serverNearestWatcherClientId);
            if (!ServerPlayerCanWatch(watcher))
            {
                return false;
            }
            Vector3 cameraPosition;
            Quaternion cameraRotation;
            if (watcher != StrictLocalPlayer() || !HushdollLocalCameraSample.TryGetFresh(watcher, out cameraPosition, out cameraRotation))
            {
                Transform cameraTransform = watcher.gameplayCamera.transform;
                cameraPosition = cameraTransform.position;
                cameraRotation = cameraTransform.rotation;
            }
            // The forward vector comes from the camera rotation, so a fresh local sample and the
            // transform fallback give the same kind of input.
            Vector3 forward = cameraRotation * Vector3.forward;
            return HushdollPerception.IsFacing(
                new PerceptionPoint(cameraPosition.x, cameraPosition.y, cameraPosition.z),
                new PerceptionPoint(forward.x, forward.y, forward.z),
                new PerceptionPoint(chest.x, chest.y, chest.z),
                maxAngleDegrees,
                maxDistance);
        }

        private bool ServerPlayerCanWatch(PlayerControllerB player)
        {
            // A watcher must be a living, controlled player with a camera and must share the
            // doll's side. Example: an indoor doll, with isOutside false, needs isInsideFactory to
            // be true.
            return player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory != isOutside && player.gameplayCamera != null;
        }

        private void ResolveWatchedBodyPoints(out Vector3 chest, out Vector3 hips)
        {
            Vector3 origin = transform.position;
            Vector3 up = transform.up;
            // Without the bones, fixed offsets along the doll's up axis are used. Upright at y =
            // 0, the chest is at 2.8 and the hips are at 1.4.
            chest = _upperSpineBone != null ? _upperSpineBone.position : origin + up * 2.8f;
            hips = _hipBone != null ? _hipBone.position : origin + up * 1.4f;
        }

        // ------------------------------------------------------------------
        // Contact (server)
        // ------------------------------------------------------------------
        private ContactReading ReadServerContact(PlayerControllerB victim)
        {
            // Both angles are computed in the horizontal x/z plane from the victim toward the
            // doll. The facing angle uses the victim's forward, and the lateral angle uses its
            // sampled velocity.
            Vector3 victimForward = victim.transform.forward;
            Vector3 toDoll = transform.position - victim.transform.position;
            // A player without a motion slot gets a default sample.
            ContactMotionSample motion = ServerPlayerMotion(victim);
            return new ContactReading(
                _encounterState,
                HushdollStareDown.VictimFacingAwayDegrees(victimForward.x, victimForward.z, toDoll.x, toDoll.z),
                CatchBackAngle,
                motion.Speed,
                HushdollStareDown.VictimLateralDegrees(motion.VelocityX, motion.VelocityZ, toDoll.x, toDoll.z));
        }

        /// <summary>
        /// Tries an execution first when the contact kind maps to one. If it is refused, or there
        /// is no mapped kind, a claw is tried.
        /// </summary>
        private bool RaiseServerContact(in ContactReading contact, PlayerControllerB victim)
        {
            ExecutionKind kind = HushdollExecution.ForContact(contact.Kind);
            string refusal = null;
            if (kind != ExecutionKind.None && TryBeginServerExecution(kind, in contact, victim, out refusal))
            {
                return true;
            }
            // Returning false when no claw begins lets DoAIInterval continue with state dispatch
            // this interval.
            if (!BeginClawServer(victim))
            {
                return false;
            }
            // The refusal reason is logged when an execution was refused and a claw happened
            // instead.
            LogExecution(refusal == null
                ? FormattableString.Invariant($"contact {contact.Kind}: player={victim.actualClientId} {contact.Describe()}")
                : FormattableString.Invariant($"contact {contact.Kind} -> Claw (exec refused: {refusal}): player={victim.actualClientId} {contact.Describe()}"));
            return true;
        }

        private void SampleServerPlayerMotion()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (players == null)
            {
                return;
            }
            // The sample array mirrors allPlayerScripts by index and is reallocated when the
            // player count changes, which drops earlier samples.
            if (_serverPlayerMotion == null || _serverPlayerMotion.Length != players.Length)
            {
                _serverPlayerMotion = new ContactMotionSample[players.Length];
            }
            float now = Time.time;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null)
                {
                    // Empty player slots are zeroed so later reads see no motion.
                    _serverPlayerMotion[i] = default(ContactMotionSample);
                }
                else
                {
                    Vector3 position = player.transform.position;
                    // Each sample records the horizontal position, the inside flag and the time.
                    _serverPlayerMotion[i].Sample(position.x, position.z, player.isInsideFactory, now);
                }
            }
        }

        private ContactMotionSample ServerPlayerMotion(PlayerControllerB player)
        {
            // A player without a slot yields a default sample instead of an index error.
            int slot = ServerPlayerMotionSlot(player);
            if (slot < 0)
            {
                return default(ContactMotionSample);
            }
            return _serverPlayerMotion[slot];
        }

        private int ServerPlayerMotionSlot(PlayerControllerB player)
        {
            if (player == null || _serverPlayerMotion == null || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return -1;
            }
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            // The search stops at the shorter of the two arrays, so a player list that grew since
            // the last sample returns -1 instead of indexing past the samples.
            int count = Mathf.Min(players.Length, _serverPlayerMotion.Length);
            for (int i = 0; i < count; i++)
            {
                if (players[i] == player)
                {
                    return i;
                }
            }
            return -1;
        }

        private void SubscribeServerPlayerTeleported()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            // Subscription is skipped without a round or event, or when already attached to this
            // same instance.
            if (startOfRound == null || startOfRound.playerTeleportedEvent == null || _serverTeleportEventSource == startOfRound)
            {
                return;
            }
            // Any subscription to an earlier StartOfRound is removed before attaching to the
            // current one.
            UnsubscribeServerPlayerTeleported();
            startOfRound.playerTeleportedEvent.AddListener(OnServerPlayerTeleported);
            _serverTeleportEventSource = startOfRound;
        }

        private void UnsubscribeServerPlayerTeleported()
        {
            // The listener is removed only from the instance it was added to. The source is
            // cleared in every case.
            if (_serverTeleportEventSource != null && _serverTeleportEventSource.playerTeleportedEvent != null)
            {
                _serverTeleportEventSource.playerTeleportedEvent.RemoveListener(OnServerPlayerTeleported);
            }
            _serverTeleportEventSource = null;
        }

        // A teleported player's motion sample is invalidated so the jump is
        // not read as movement.
        private void OnServerPlayerTeleported(PlayerControllerB player)
        {
            try
            {
                // Only the server keeps motion samples. Players without a slot are ignored.
                if (!base.IsServer)
                {
                    return;
                }
                int slot = ServerPlayerMotionSlot(player);
                if (slot >= 0)
                {
                    _serverPlayerMotion[slot].Invalidate();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[{nameof(CreepyDollAI)}] {nameof(OnServerPlayerTeleported)} failed: {ex}");
            }
        }

        // ------------------------------------------------------------------
        // Navigation (server)
        // ------------------------------------------------------------------
        private bool EncounterStateAllowsRoaming()
        {
            // Roaming is allowed in Roam, or in Search once no investigation is running.
            return _encounterState == EncounterState.Roam || (_encounterState == EncounterState.Search && !_serverInvestigating);
        }

        private void PursueServerTarget(PlayerControllerB target)
        {
            // Pursuit is refused for a dead or missing target, and during execution, freeze or
            // stun.
            if (!base.IsServer || target == null || target.isPlayerDead || ServerExecutionActive || _serverExecutionAgentFrozen || stunNormalizedTimer > 0f)
            {
                return;
            }
            targetPlayer = target;
            // The target player is recorded but movingTowardsTargetPlayer is cleared, so movement
            // goes through the checked navigation below.
            movingTowardsTargetPlayer = false;
            StopSearchIfNeeded(false);
            FocusHeadOnPlayerServer(target, 0.65f);
            PrepareServerNavigationContext();
            // Navigation is only driven when the agent is on or can be placed onto the NavMesh,
            // with 8 passed as the limit. Otherwise travel stops and a diagnostic is logged.
            if (EnsureAgentOnNavMesh(8f))
            {
                if (!TryDriveCheckedServerNavigation(target.transform.position, false))
                {
                    // A rejected path goes to recovery with the "invalid-path" reason.
                    RecoverServerNavigation(target.transform.position, 0f, 0d, "invalid-path", false);
                }
            }
            else
            {
                StopCheckedServerNavigation();
                LogMovementDiagnostic("target movement skipped: agent is not on NavMesh");
            }
            // When the agent does not rotate the body, the doll is turned toward the target
            // directly.
            if (!AgentDrivesBodyRotation())
            {
                FacePosition(target.transform.position);
            }
            // Behaviour state 1 is only switched to when not already active, and never in static
            // visual test mode.
            if (!StaticVisualTestMode && currentBehaviourStateIndex != 1)
            {
                base.SwitchToBehaviourState(1);
            }
        }

        /// <summary>
        /// Decides which activity owns navigation, and resets travel progress whenever the owner,
        /// its start time, the encounter state or its entry time, the target, or the execution
        /// serial changes.
        /// </summary>
        private void PrepareServerNavigationContext()
        {
            ServerNavigationOwner owner = ServerNavigationOwner.None;
            float ownerStartedTime = 0f;
            ulong targetId = _serverPursuitClientId;
            if (base.IsServer && !isEnemyDead && !ServerExecutionActive && !_serverExecutionAgentFrozen && stunNormalizedTimer <= 0f && !_isClawing)
            {
                if (_encounterState == EncounterState.Stalk || _encounterState == EncounterState.Rush)
                {
                    // A peek approach owns navigation toward the peek target. During the lean, no
                    // one owns it.
                    if (ServerPeekPhase == PeekPhase.Approach)
                    {
                        owner = ServerNavigationOwner.PeekApproach;
                        ownerStartedTime = _serverPeekPhaseStartTime;
                        targetId = _serverPeekTargetClientId;
                    }
                    else if (ServerPeekPhase != PeekPhase.Lean && _serverPursuitPlayer != null && !_serverPursuitPlayer.isPlayerDead)
                    {
                        owner = ServerNavigationOwner.Pursuit;
                        ownerStartedTime = _serverPursuitAcquiredTime;
                    }
                }
                else if (_encounterState == EncounterState.Search && _serverInvestigating && !_serverInvestigateLooking && !_serverInvestigateLingering)
                {
                    owner = ServerNavigationOwner.Investigation;
                    ownerStartedTime = _serverInvestigateStartedTime;
                }
            }
            // Example: the same pursuit of the same player across intervals matches every key, and
            // its progress survives. A new execution serial or a re-entered state does not match,
            // and travel restarts.
            if (owner == _serverNavigationOwner
                && ownerStartedTime == _serverNavigationOwnerStartedTime
                && _encounterState == _serverNavigationEncounterState
                && _encounterStateEnteredTime == _serverNavigationStateEnteredTime
                && targetId == _serverNavigationTargetId
                && _serverExecutionSerial == _serverNavigationExecutionSerial)
            {
                return;
            }
            ResetServerNavigationTravel();
            _serverNavigationOwner = owner;
            _serverNavigationEncounterState = _encounterState;
            _serverNavigationOwnerStartedTime = ownerStartedTime;
            _serverNavigationStateEnteredTime = _encounterStateEnteredTime;
            _serverNavigationTargetId = targetId;
            _serverNavigationExecutionSerial = _serverExecutionSerial;
        }

        /// <summary>
        /// Clears travel progress and the destination. The zero refresh time lets the next refresh
        /// happen at once, and the negative-infinity repath time counts as no repath ever made.
        /// </summary>
        private void ResetServerNavigationTravel()
        {
            _serverNavigationProgress.Reset();
            _nextServerNavigationRefreshTime = 0f;
            _serverNavigationRepathTime = float.NegativeInfinity;
            _serverNavigationRepathActive = false;
            _serverNavigationRecoveryUntilTime = 0f;
            _hasServerNavigationDestination = false;
        }
    }
}
