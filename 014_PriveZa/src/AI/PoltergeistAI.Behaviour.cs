// GhostAi — the Poltergeist's nav-bypassed pursuit state machine.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PriveZa.AI
{
    public partial class PoltergeistAI
    {
        private void SubscribeTeleportEvent()
        {
            if (_teleportListenerSubscribed) return;
            var round = StartOfRound.Instance;
            if (round == null || round.playerTeleportedEvent == null) return;
            if (_playerTeleportedListener == null)
                _playerTeleportedListener = OnPlayerTeleportedServer;
            round.playerTeleportedEvent.AddListener(_playerTeleportedListener);
            _teleportListenerSubscribed = true;
        }

        private void UnsubscribeTeleportEvent()
        {
            if (!_teleportListenerSubscribed) return;
            _teleportListenerSubscribed = false;
            var round = StartOfRound.Instance;
            if (round != null && round.playerTeleportedEvent != null)
                round.playerTeleportedEvent.RemoveListener(_playerTeleportedListener);
        }

        public override void Start()
        {
            base.Start();
            try
            {
                Plugin.EnsureScanNode(gameObject);
                enemyHP = Cfg != null ? Cfg.Health.Value : 5;
                LogDebug(
                    "phase-policy=ghost-doorway-v7; " +
                    $"chase={Cfg?.ChaseSpeed.Value:F1}, " +
                    $"stand-off={Cfg?.StandOff.Value:F1}, " +
                    $"wall-phasing={Cfg?.WallPhasingEnabled.Value}, " +
                    $"manifest={Cfg?.ManifestPressureSeconds.Value:F1}, " +
                    $"reveal-max={Cfg?.RevealMaxSeconds.Value:F1}, " +
                    $"pass-speed={Cfg?.WallPassSpeed.Value:F1}, " +
                    $"legacy-phase-cooldown={Cfg?.PhaseCooldown.Value:F1}. " +
                    $"Source={typeof(PoltergeistAI).Assembly.Location}");

                _lastSpeedSamplePosition = transform.position;
                ResolveAttackHands();
                Plugin.ConfigureWorldAudioSource(creatureSFX, 3f, 38f);
                Plugin.ConfigureWorldAudioSource(creatureVoice, 3f, 44f);
                EnsurePresentationAudioSources();

                ApplyAgentSpeed(Cfg != null ? Cfg.RoamSpeed.Value : PuppetLookEyeHeight);
                if (IsOwner)
                    SwitchToBehaviourState((int)State.Roaming);
            }
            catch (Exception exc)
            {
                LogError($"Start: {exc}");
            }
        }

        public override void Update()
        {
            // Normal state logic is provisional: ownership can finish
            // synchronising after Start. Service its guard before that
            // early return, exactly once, then let the native loop continue.
            _ownershipGuard.Ensure(this, Plugin.Log);
            // Turning wall phasing off in the config while the game runs cancels any ghost plan on
            // the owner. This check runs every frame, before the base loop.
            if (IsOwner && Cfg != null && !Cfg.WallPhasingEnabled.Value && _ghostNavigating)
                CancelGhostPlanning();

            // The real inSpecialAnimation is saved here, forced true for the base.Update call
            // while a phase, a transit, an unnavigated ghost step, a lunge or a lifted pose is in
            // progress, and restored right after it. The base loop therefore treats those frames
            // as a special animation, but code running later this frame sees the flag's own value.
            var suppressNative = inSpecialAnimation;
            if (_phaseActive ||
                _transit.Value.Mode != TransitMode.None ||
                (_ghostActive && !_ghostNavigating) ||
                (IsSpawned && _lungeNet.Value.Phase != (byte)PassengerLungePhase.None) ||
                LiftPosesRoot)
                inSpecialAnimation = true;

            base.Update();
            inSpecialAnimation = suppressNative;

            // The presentation ticks run on every instance and before the death check, so visual
            // and audio state keeps updating even once the enemy is dead.
            TickTransitPresentation();
            TickLungePresentation();
            TickLiftPresentation();
            TickScreamWindow();
            TickVocalPresentation();
            TickScrapThrowPresentation();
            TickDirectorPresentation();
            if (isEnemyDead) return;

            try
            {
                var dt = Time.deltaTime;
                // Stun changes arrive as edges, so OnStunEdge runs once for each start or end and
                // not on every stunned frame; _wasStunned is updated through the ref.
                var stunEdge = EnemyStun.TrackStun(this, ref _wasStunned);
                if (stunEdge != StunEdge.None)
                    OnStunEdge(stunEdge);
                if (IsServer)
                {
                    TickGhostEmergenceWatches();
                    // When the stranded-agent tick returns true, the whole rest of the frame is
                    // skipped, including the other server ticks, ghost navigation and every timer
                    // below.
                    if (TickStrandedAgentServer()) return;
                    if (_wasStunned) HoldStunnedServer();
                    TickPossessionServer();
                    TickScrapThrowServer();
                    TickLiftServer();
                    TickFlightServer();
                    TickDirectorServer();
                }
                // Ghost navigation is stepped only on the owner, and only while planning is under
                // way but no ghost sequence is active yet.
                if (IsOwner && _ghostNavigating && !_ghostActive)
                    TickGhostNavigation();

                // These timers count down by frame time and may end slightly below zero; their
                // checks use greater-than-zero, so a negative value counts as expired.
                if (_phaseCooldownTimer > 0f) _phaseCooldownTimer -= dt;
                if (_phaseEvaluateTimer > 0f) _phaseEvaluateTimer -= dt;
                UpdateObservedSpeed(dt);
                TickBackpedalBeat(dt);
                TickLocomotionAnimation();
                TickAnimatorPlaybackSpeed(dt);
                TickRevealPresentation();
                TickPhaseVisual(dt);
                TickPhaseDiagnostics(dt);
                TickFacing(dt);
                TickEmergeHold(dt);
                TickPossessionReconcile(dt);
            }
            catch (Exception exc) { LogError($"Update: {exc}"); }
        }

        // Late seam: sampled AFTER the Animator writes the root's translation this frame, so
        // offsetting here neither fights locomotion's root motion nor waits a frame.
        private void LateUpdate()
        {
            try
            {
                TickFlightOffset();
                TickFaceOffset(Time.deltaTime);
                if (_mergeVfxActive)
                    TickMergeVfx(Time.deltaTime);
                TickSuspension(Time.deltaTime);
            }
            catch (Exception exc)
            {
                LogError($"LateUpdate: {exc}");
                // When an error occurs, a running merge effect is aborted so it does not stay
                // stuck partway through on later frames.
                if (_mergeVfxActive) AbortMergeVfx();
            }
        }

        public override void DoAIInterval()
        {
            if (_ghostActive)
            {
                // A local straight-line phase step moves the simulation body in Update
                // before the ordinary server interval runs. Publish only that local
                // authority here; do not advance combat priorities or behaviour logic.
                if (_ghostNavigating && IsOwner)
                    SyncPositionToClients();
                return;
            }
            // Lunges and lifts are full-body animations. Each must own root motion
            // through landing; otherwise the ordinary navmesh driver veers or clips the arc.
            if (_lungeActive) return;
            if (LiftOwnsBody) return;
            // base.DoAIInterval runs on every instance; everything after the next check runs only
            // on the owner of a live enemy.
            base.DoAIInterval();

            if (isEnemyDead || !IsOwner) return;

            // Both the tracked flag and the live stun state are checked, so a stun that begins
            // between Update and this interval is still held here.
            if (_wasStunned || EnemyStun.IsStunned(this))
            {
                EnemyStun.HoldAgent(this);
                return;
            }

            var round = StartOfRound.Instance;
            if (round == null || round.allPlayersDead) return;

            try
            {
                // The order of these checks sets priority: an active scrap throw, then a lift,
                // then the arrival hold, then a phase approach, and only then the behaviour state.
                // Each early return stops lower priorities from issuing a conflicting move in the
                // same interval.
                if (_scrapThrowActive)
                {
                    TickScrapThrowAi();
                    return;
                }
                if (_liftActive)
                {
                    TickLiftAi();
                    return;
                }
                // Until _arrivalReadyAt is reached, the agent's path is cleared on every interval,
                // which keeps the body in place.
                if (Time.time < _arrivalReadyAt)
                {
                    StopAgentPath();
                    return;
                }

                if (TickPhaseApproach()) return;

                switch (currentBehaviourStateIndex)
                {
                    case (int)State.Roaming: TickRoaming(); break;
                    case (int)State.Stalking: TickStalking(); break;
                    case (int)State.Possessing: TickPossessing(); break;
                    case (int)State.Fleeing: TickFleeing(); break;
                }
            }
            catch (Exception exc) { LogError($"DoAIInterval: {exc}"); }
        }

        /// <summary>
        /// Runs on the server only. On the end edge it releases the agent and resets
        /// _nativeProgressAt to now, so progress timing does not count the stun. On the start edge
        /// it stops every running action, cancels a pending wall approach (restoring the stopping
        /// distance, and scheduling a retry if that approach came from a wall), cancels ghost
        /// planning, and freezes the agent.
        /// </summary>
        private void OnStunEdge(StunEdge edge)
        {
            if (!IsServer) return;
            if (edge == StunEdge.Ended)
            {
                EnemyStun.ReleaseAgent(this);
                _nativeProgressAt = Time.time;
                return;
            }
            SinkFlight("stun");
            CancelClawAttack();
            AbortScrapThrow(ScrapThrowAbortReason.Stunned);
            EndLift(PassengerLiftEndReason.Stunned);
            AbortLunge(PassengerLungeEndReason.Stunned);
            if (_phaseApproaching)
            {
                _phaseApproaching = false;
                RestoreWallStoppingDistance();
                if (_approachSource == PhaseSource.Wall)
                    ScheduleWallRetry();
            }
            if (_ghostNavigating) CancelGhostPlanning();
            EnemyStun.HoldAgent(this);
            LogPossession("Stunned: wall approach cancelled; holding in place.");
            AnnounceHurtCue("stunned");
        }

        /// <summary>
        /// Called on every stunned server frame. It drops any possession and aborts a ghost
        /// sequence that has not yet entered its phase; a phase already under way is not aborted
        /// here.
        /// </summary>
        private void HoldStunnedServer()
        {
            if (_possessedClientId.Value != NoPossessedPlayer)
                ReleasePossession(PossessionEndReason.Stunned);
            if (_ghostActive && !_phaseActive) AbortGhostSequence();
            EnemyStun.HoldAgent(this);
        }

        // ===================================================== ROAMING

        private void TickRoaming()
        {
            if (currentBehaviourStateIndex != (int)State.Roaming) return;

            ApplyAgentSpeed(Cfg.RoamSpeed.Value);
            // With phasing off, a facility search is started only when DriveExplorationCommitment
            // returns false.
            if (!Cfg.WallPhasingEnabled.Value && !DriveExplorationCommitment())
                StartFacilitySearchIfNeeded();

            var player = FindVisiblePlayer();
            if (player == null)
            {
                if (Cfg.WallPhasingEnabled.Value)
                {
                    TickGhostExploration();
                    return;
                }

                // Walls still matter while no player is visible.
                TryRoutineWall();
                return;
            }

            // Seeing a player ends ghost navigation and clears the investigation,
            // exploration-resume, lose-target and tactic timers. Because _tacticTimer is now 0,
            // the first Stalking interval passes the hold check in TickTacticCommitment and picks
            // a tactic at once.
            EndGhostNavigation();
            targetPlayer = player;
            RememberGhostTarget(player, "sight");
            _investigateUntil = _explorationResumeUntil = 0f;
            _loseTargetTimer = 0f;
            _tacticTimer = 0f;
            StopFacilitySearch();
            SwitchToBehaviourState((int)State.Stalking);
        }

        // ===================================================== STALKING

        private void TickStalking()
        {
            if (!TargetIsValid())
            {
                ReturnToRoaming();
                return;
            }

            // Beyond 55 units the target is dropped. The vector points from the target toward this
            // enemy, but only its length is used.
            var toTarget = transform.position - targetPlayer.transform.position;
            if (toTarget.magnitude > 55f)
            {
                ReturnToRoaming();
                return;
            }

            // Directed beats are tried in a fixed order: scrap throw, then lift, then possession
            // dive. The first one that starts ends this interval.
            if (TryBeginDirected(CommittedAction.ScrapThrow, BeatStaging.Ideal))
                return;
            if (TryBeginDirected(CommittedAction.Lift, BeatStaging.Ideal))
                return;
            if (TryBeginPossessionDive())
                return;

            if (Cfg.WallPhasingEnabled.Value)
            {
                // With wall phasing on, the ghost pursuit drives the approach on its own.
                TickGhostPursuit();
                return;
            }

            var distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
            var observed = TargetIsWatchingMe();
            var hasLos = HasLineOfSightTo(targetPlayer);
            // The tactic is updated before the sight bookkeeping, so the exemption below is
            // checked against the tactic that was just chosen.
            TickTacticCommitment(distance, observed);
            if (hasLos)
                _loseTargetTimer = 0f;
            else if (!TacticHidesOnPurpose(_tactic))
            {
                _loseTargetTimer += AIIntervalTime;
                if (_loseTargetTimer >= 6f)
                {
                    ReturnToRoaming();
                    return;
                }
            }
            DriveTactic(distance);
        }

        // ===================================================== FLEEING

        private void TickFleeing()
        {
            // The flee lasts until _fleeTimer runs out; it is counted down in AI intervals, not in
            // frames.
            _fleeTimer -= AIIntervalTime;
            if (_fleeTimer <= 0f)
            {
                ReturnToRoaming();
                return;
            }

            ApplyAgentSpeed(Cfg.FleeSpeed.Value);
            if (TryStartFleePhase()) return;
            if (!AgentReady) return;

            // The flee point counts as reached once no path is pending and the remaining distance
            // is within the stopping distance plus ArmPreferredForward. A new point is then picked
            // away from the same threat, so the flee keeps moving until the timer ends.
            var reached = !agent.pathPending &&
                          agent.remainingDistance <= agent.stoppingDistance + ArmPreferredForward;
            if (reached)
                _fleeAnchor = PickFleeDestination(_fleeThreat);
            MoveTo(_fleeAnchor);
        }

        /// <summary>
        /// Shared teardown for losing a target. Roam memory is reset only when there was a target.
        /// Throw and lift are aborted, ghost planning is cancelled, a leftover "approach blocked"
        /// outcome is cleared when no ghost sequence is active, and the chase stopping distance and
        /// roam speed are restored before the state switches.
        /// </summary>
        private void ReturnToRoaming()
        {
            if (targetPlayer != null)
                ResetRoamMemory("target lost");
            AbortScrapThrow(ScrapThrowAbortReason.TargetLost);
            EndLift(PassengerLiftEndReason.TargetLost);
            CancelGhostPlanning();
            targetPlayer = null;
            if (!_ghostActive && _ghostOutcome == "approach blocked")
                _ghostOutcome = "none";
            _loseTargetTimer = 0f;
            RestoreAgentStoppingDistance();
            ApplyAgentSpeed(Cfg.RoamSpeed.Value);
            SwitchToBehaviourState((int)State.Roaming);
            if (!Cfg.WallPhasingEnabled.Value)
                StartFacilitySearchIfNeeded();
        }

        private void ApplyLegacyChaseStoppingDistance()
        {
            // The flag makes this apply once per chase. The stopping distance is StandOff scaled
            // by LiftEntrySampleMeters, with a floor of 0.4.
            if (_legacyChaseStopApplied || !AgentReady) return;
            // Stop before the player's body, not at its origin.
            agent.stoppingDistance = Mathf.Max(0.4f, Cfg.StandOff.Value * LiftEntrySampleMeters);
            _legacyChaseStopApplied = true;
        }

        private void RestoreAgentStoppingDistance()
        {
            // Acts only if the chase stopping distance was applied. A held saved wall value
            // (non-negative) is also set to 0.12, so both it and the live agent end up with the
            // same value.
            if (!_legacyChaseStopApplied) return;
            _legacyChaseStopApplied = false;
            if (_wallSavedStoppingDistance >= 0f)
                _wallSavedStoppingDistance = 0.12f;
            if (agent != null)
                agent.stoppingDistance = 0.12f;
        }

        /// <summary>
        /// These are the tactics under which losing sight is intended, so TickStalking does not
        /// count it toward giving up.
        /// </summary>
        private static bool TacticHidesOnPurpose(Tactic tactic)
            => tactic == Tactic.Stalk || tactic == Tactic.Withdraw;

        private bool TargetIsWatchingMe()
        {
            if (targetPlayer == null || Cfg == null) return false;

            // Checks whether the target player can see a point at this enemy's chest height, using
            // the configured sight range rounded up to whole units. Without a target or a config
            // the answer is false.
            return targetPlayer.HasLineOfSightToPosition(
                transform.position + Vector3.up * PhaseChestHeight,
                50f,
                Mathf.CeilToInt(Cfg.SightRange.Value),
                -1f,
                -1);
        }

        /// <summary>
        /// With phasing on, the tactic is always forced to Direct. During a wall-follow window the
        /// tactic is left unchanged. Otherwise the current tactic is kept until its timer runs out
        /// or it stops being legal. A Stalk that lapses while the enemy is unobserved goes straight
        /// to Direct; any other lapse leads to a weighted reselection.
        /// </summary>
        private void TickTacticCommitment(float distance, bool observed)
        {
            if (Cfg.WallPhasingEnabled.Value)
            {
                if (_tactic != Tactic.Direct)
                    CommitTactic(Tactic.Direct, distance);
                return;
            }
            if (Time.time < _wallFollowUntil) return;
            if (Cfg == null || !Cfg.TacticsEnabled.Value)
            {
                _tactic = Tactic.Direct;
                return;
            }

            _tacticTimer -= AIIntervalTime;
            if (_tacticTimer > 0f && TacticIsLegal(_tactic, distance, observed))
                return;
            if (_tactic == Tactic.Stalk && !observed)
            {
                CommitTactic(Tactic.Direct, distance);
                return;
            }
            SelectTactic(distance, observed);
        }

        // Range and whether the target is watching decide which tactics are allowed.
        private bool TacticIsLegal(Tactic tactic, float distance, bool observed)
        {
            // Withdraw is never legal, so the weighted roll never picks it. Example: watched at 7
            // units, Stalk fails (it needs more than 7.7) and Ambush fails (it needs to be
            // unobserved), leaving Direct plus Flank if the flank threshold is below 7.
            switch (tactic)
            {
                case Tactic.Direct: return true;
                case Tactic.Flank: return distance > Cfg.StandOff.Value * PuppetUnreachableBackoffSeconds;
                case Tactic.Stalk: return !Cfg.WallPhasingEnabled.Value && observed && distance > 7.7f;
                case Tactic.Ambush: return distance <= 6.5f && !observed;
                case Tactic.Withdraw: return false;
            }
            return false;
        }

        private int TacticWeight(Tactic tactic)
        {
            switch (tactic)
            {
                case Tactic.Direct: return GhostRingAttempts;
                case Tactic.Flank: return 22;
                case Tactic.Stalk: return GhostRingAttempts;
                case Tactic.Ambush: return 20;
                case Tactic.Withdraw: return GhostRingAttempts;
            }
            return 0;
        }

        private static float TacticCommitScale(Tactic tactic)
        {
            // Scales the 3-second base hold in CommitTactic: Flank holds 4.8 s, Withdraw 6 s, and
            // Direct or any unlisted tactic 3 s.
            switch (tactic)
            {
                case Tactic.Ambush: return LiftEntrySampleMeters;
                case Tactic.Flank: return 1.6f;
                case Tactic.Stalk: return PuppetWaypointMinDistance;
                case Tactic.Withdraw: return 2f;
                default: return 1f;
            }
        }

        private void SelectTactic(float distance, bool observed)
        {
            // Runs a weighted roll over legal tactics with a positive weight; the current tactic's
            // weight is cut to a third (at least 1) to favour a change. If only Flank (22) and
            // Ambush (20, current) were counted, the weights would be 22 and 6, totalling 28.
            // Random.Range(0, 28) returns 0 to 27, so 0 to 21 picks Flank and 22 to 27 picks
            // Ambush. If nothing qualifies, the result is Direct.
            var legalCount = 0;
            var totalWeight = 0;
            for (var i = 0; i < AllTactics.Length; i++)
            {
                var candidate = AllTactics[i];
                if (!TacticIsLegal(candidate, distance, observed)) continue;
                var weight = Mathf.Max(0, TacticWeight(candidate));
                if (weight <= 0) continue;
                if (candidate == _tactic) weight = Mathf.Max(1, weight / 3);
                // _tacticCandidates and _tacticWeights are reused buffers and must each hold at
                // least AllTactics.Length entries.
                _tacticCandidates[legalCount] = candidate;
                _tacticWeights[legalCount] = weight;
                legalCount++;
                totalWeight += weight;
            }

            var selected = Tactic.Direct;
            if (legalCount > 0 && totalWeight > 0)
            {
                var roll = Random.Range(0, totalWeight);
                for (var i = 0; i < legalCount; i++)
                {
                    roll -= _tacticWeights[i];
                    if (roll < 0)
                    {
                        selected = _tacticCandidates[i];
                        break;
                    }
                }
            }
            CommitTactic(selected, distance);
        }

        private void CommitTactic(Tactic tactic, float distance)
        {
            _tactic = tactic;
            // The hold time is never under 0.5 s. Every commit clears the anchor first, so Direct
            // and Ambush always end with an invalid anchor.
            _tacticTimer = Mathf.Max(0.5f, 3f * TacticCommitScale(tactic));
            _tacticAnchorValid = false;
            switch (tactic)
            {
                case Tactic.Flank:
                    // Flank looks for a side point 55 to 110 degrees off the line to the target,
                    // at 80% of the current distance with a minimum of 4. Stalk uses 30 to 120
                    // degrees at a fixed 11 units. Withdraw picks a flee point away from the
                    // target, or away from this enemy's own position when there is no target.
                    _tacticAnchorValid = TryResolveOffAxisAnchor(55f, 110f,
                        Mathf.Max(4f, distance * 0.8f), out _tacticAnchor);
                    break;
                case Tactic.Stalk:
                    _tacticAnchorValid = TryResolveOffAxisAnchor(30f, 120f, 11f, out _tacticAnchor);
                    break;
                case Tactic.Withdraw:
                    _tacticAnchor = PickFleeDestination(targetPlayer != null
                        ? targetPlayer.transform.position : transform.position);
                    _tacticAnchorValid = true;
                    break;
            }
            LogDebug($"Tactic -> {_tactic} at {distance:F1}m, observed anchor {_tacticAnchorValid}, holding {_tacticTimer:F1}s.");
        }

        // Pick a navmesh point well off the player↔stalker line so the approach arrives
        // from the side, yet still near the target.
        private bool TryResolveOffAxisAnchor(float minDegrees, float maxDegrees, float radius, out Vector3 anchor)
        {
            anchor = Vector3.zero;
            if (targetPlayer == null) return false;

            var origin = targetPlayer.transform.position;
            var toStalker = transform.position - origin;
            toStalker.y = 0f;
            // When this enemy stands almost on the target, a fixed forward direction is used
            // instead, which avoids normalizing a near-zero vector.
            if (toStalker.sqrMagnitude < JawClosedOpenness) toStalker = Vector3.forward;
            toStalker.Normalize();

            // Several angular candidates: the obvious side can be lava, a closed
            // shutter, or simply unnavmeshed.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                var angle = Random.Range(minDegrees, maxDegrees);
                if (Random.value < 0.5f) angle = -angle;
                // Each retry shrinks the radius linearly from full to 40%; with a radius of 11,
                // attempt 0 uses 11 and attempt 7 uses 4.4. The sign of the angle is random, so
                // either side can be chosen.
                var tryRadius = radius * Mathf.Lerp(1f, 0.4f, attempt / 7f);
                // Any navmesh point within 5 units of the candidate is accepted; after eight
                // misses the method fails and the anchor stays invalid.
                if (NavMesh.SamplePosition(origin + Quaternion.Euler(0f, angle, 0f) * toStalker * tryRadius,
                        out var hit, 5f, NavMesh.AllAreas))
                {
                    anchor = hit.position;
                    return true;
                }
            }
            return false;
        }

        private bool DriveTactic(float distance)
        {
            // Applies the chase stopping distance once, then moves according to the committed
            // tactic.
            ApplyLegacyChaseStoppingDistance();
            switch (_tactic)
            {
                case Tactic.Flank: DriveFlank(distance); return false;
                case Tactic.Stalk: DriveStalk(distance); return false;
                case Tactic.Ambush:
                    ApplyAgentSpeed(Cfg.ChaseSpeed.Value);
                    MoveTo(targetPlayer.transform.position);
                    return false;
                case Tactic.Withdraw: DriveDirect(distance); return false;
                default: DriveDirect(distance); return false;
            }
        }

        private void DriveDirect(float distance)
        {
            ApplyAgentSpeed(Cfg.ChaseSpeed.Value);
            MoveTo(targetPlayer.transform.position);
        }

        private void DriveFlank(float distance)
        {
            // Once the anchor is invalid or reached, Flank falls back to a direct chase.
            if (!_tacticAnchorValid || ArrivedAt(_tacticAnchor, PuppetUnreachableBackoffSeconds))
            {
                DriveDirect(distance);
                return;
            }
            ApplyAgentSpeed(Cfg.ChaseSpeed.Value);
            MoveTo(_tacticAnchor);
        }

        // Hold a comfortable radius: fall back to the anchor when too close, close in
        // when too far, and otherwise wait.
        private void DriveStalk(float distance)
        {
            ApplyAgentSpeed(Cfg.StalkSpeed.Value);
            var desired = 11f;
            // With a desired distance of 11: closer than 8.8, it retreats to the anchor if one
            // exists; beyond 11 times PuppetStopDistance, it closes in; anywhere between, it stops
            // and waits.
            if (distance < desired * 0.8f && _tacticAnchorValid)
                MoveTo(_tacticAnchor);
            else if (distance > desired * PuppetStopDistance)
                MoveTo(targetPlayer.transform.position);
            else
                StopAgentPath();
        }

        private void DriveWithdraw()
        {
            ApplyAgentSpeed(Cfg.FleeSpeed.Value);
            // A new flee point is picked whenever there is none or the current one is within 2
            // units, so withdrawing keeps moving away. This requires a non-null targetPlayer.
            if (!_tacticAnchorValid || ArrivedAt(_tacticAnchor, 2f))
            {
                _tacticAnchor = PickFleeDestination(targetPlayer.transform.position);
                _tacticAnchorValid = true;
            }
            MoveTo(_tacticAnchor);
        }

        private void MoveTo(Vector3 destination)
        {
            // Does nothing without a ready agent. It releases a stun hold left on the agent unless
            // the enemy is still stunned, then routes through SetDestinationToPosition. If that
            // leaves no path and none is pending, it sets the agent's destination directly.
            if (!AgentReady) return;
            if (!EnemyStun.IsStunned(this)) EnemyStun.ReleaseAgent(this);
            SetDestinationToPosition(destination);
            if (!agent.hasPath && !agent.pathPending) agent.SetDestination(destination);
        }

        private bool ArrivedAt(Vector3 destination, float tolerance)
        {
            // The check is horizontal only, so height differences are ignored. It compares squared
            // lengths, which avoids a square root.
            var flat = destination - transform.position;
            flat.y = 0f;
            return flat.sqrMagnitude <= tolerance * tolerance;
        }

        // ===================================================== PHASING

        private static int GeometryMask
        {
            get
            {
                // Resolved once and cached in a static field shared by every instance, where 0
                // means not yet resolved. The round's collider, room and default mask is
                // preferred; otherwise a mask is built from layer names. Whichever mask is
                // resolved first is kept for the rest of the process.
                if (_geometryMask != 0) return _geometryMask;
                var visibility = StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 0;
                if (visibility == 0)
                {
                    var room = LayerMask.NameToLayer("Room");
                    var colliders = LayerMask.NameToLayer("Colliders");
                    var defaultLayer = LayerMask.NameToLayer("Default");
                    if (room >= 0) visibility |= 1 << room;
                    if (colliders >= 0) visibility |= 1 << colliders;
                    // Some interior walls sit on the Default layer; include it too.
                    if (defaultLayer >= 0) visibility |= 1 << defaultLayer;
                }
                // Only a total resolution failure falls back to all layers.
                // In particular, do not fall back when Default is absent.
                if (visibility == 0) visibility = ~0;
                LogPhase($"Breach geometry mask resolved to {visibility} " +
                         "(includes Default where the interior does).");
                _geometryMask = visibility;
                return _geometryMask;
            }
        }

        private bool TryStartFleePhase()
        {
            // The gates run in a fixed order, and that order decides which reject reason is
            // recorded: busy, disabled, cooldown, no agent, throttled, then distance.
            if (_phaseActive || _phaseRoutine != null) return RejectPhase(PhaseReject.Busy);
            if (Cfg == null || !Cfg.WallPhasingEnabled.Value) return RejectPhase(PhaseReject.Disabled);
            if (_phaseCooldownTimer > 0f) return RejectPhase(PhaseReject.Cooldown);
            if (!AgentReady) return RejectPhase(PhaseReject.NoAgent);
            if (_phaseEvaluateTimer > 0f) return RejectPhase(PhaseReject.Throttled);

            var toward = _fleeAnchor - transform.position;
            toward.y = 0f;
            var distance = toward.magnitude;
            // Breaches are shortcuts between genuinely separated points: anything under
            // 4 m is rejected, and targets beyond 18 m are clamped to 18 m.
            if (distance < 4f)
            {
                RecordPhaseBand(distance);
                return RejectPhase(PhaseReject.OutOfBand);
            }

            // The throttle is set only after the distance band is passed, so a flee point that is
            // too close is checked again on the next interval.
            _phaseEvaluateTimer = 1f;
            // Example: a flee point 30 units away becomes a point 18 units along the same flat
            // direction, at this enemy's current height.
            var desired = distance > 18f
                ? transform.position + toward / distance * 18f
                : _fleeAnchor;
            if (!TryPlanPhaseTo(desired, 0f, 0f, out var plan, out var reason))
                return RejectPhase(reason);
            return BeginPhase(plan, PhaseSource.Flee);
        }

        private bool TryPlanPhaseTo(Vector3 desired, float ratio, float impulseChance,
            out PhasePlan plan, out PhaseReject reason)
        {
            plan = default;
            reason = PhaseReject.Started;
            if (!AgentReady) { reason = PhaseReject.NoAgent; return false; }

            // The target must sample onto the navmesh within 1 unit and lie within 0.8 vertically
            // of the requested point, so a hit on a floor above or below is refused.
            if (!NavMesh.SamplePosition(desired, out var destination, 1f, agent.areaMask) ||
                Mathf.Abs(destination.position.y - desired.y) > 0.8f)
            {
                reason = PhaseReject.NoNavPoint;
                return false;
            }

            var start = transform.position;
            var navmeshDestination = destination.position;
            if (Vector3.Distance(start, navmeshDestination) > 18f)
            {
                reason = PhaseReject.DestinationTooFar;
                return false;
            }

            // Cast from chest height at the start to chest height above the destination.
            var to = navmeshDestination + Vector3.up * PhaseChestHeight -
                     (start + Vector3.up * PhaseChestHeight);
            var length = to.magnitude;
            if (length < 1f) { reason = PhaseReject.TravelTooShort; return false; }

            var direction = to / length;
            // The wall must lie on the straight chest-height line between start and destination;
            // with no blocking geometry there is nothing to phase through.
            if (!TryFindPhaseSurface(start + Vector3.up * PhaseChestHeight,
                    direction, length, out var entry))
            {
                reason = PhaseReject.NoWall;
                return false;
            }

            // Phase only when the walking path is worse than the straight line by the
            // given ratio, unless a rare impulse allows it anyway.
            if (!PathIsWorseThan(navmeshDestination, ratio, out var currentPath))
            {
                // The flee caller passes an impulse chance of 0, so for flee phases this override
                // never applies.
                if (!(impulseChance > 0f && Random.value < impulseChance))
                {
                    RecordPhaseRatio(currentPath, ratio);
                    reason = PhaseReject.PathNotWorse;
                    return false;
                }
            }

            if (!TryResolvePhaseLanding(entry, direction, start, length,
                    out var landing, out var exit))
            {
                reason = PhaseReject.NoClearLanding;
                return false;
            }

            plan.Destination = landing;
            plan.ResumeDestination = navmeshDestination;
            plan.EntryPoint = entry.point;
            plan.EntryNormal = entry.normal;
            // When no exit face was found, the entry point and the reversed entry normal are used
            // for the exit as well.
            plan.ExitPoint = exit.collider != null ? exit.point : entry.point;
            plan.ExitNormal = exit.collider != null ? exit.normal : -entry.normal;
            // Duration is the straight-line distance divided by 18 per second, clamped between
            // 0.22 and 0.45. For example, a 6-unit hop takes 0.33 s, anything under about 3.96
            // units takes 0.22 s, and anything over 8.1 units takes 0.45 s.
            plan.Duration = Mathf.Clamp(Vector3.Distance(start, landing) / 18f, 0.22f, 0.45f);
            return true;
        }

        private bool TryFindPhaseSurface(Vector3 origin, Vector3 direction, float distance,
            out RaycastHit surface)
        {
            surface = default;
            // Uses the preallocated _phaseSurfaceHits buffer, so any hits beyond its length are
            // dropped. RaycastNonAlloc does not sort its results, which is why the nearest
            // qualifying hit is chosen by hand below.
            var hitCount = Physics.RaycastNonAlloc(new Ray(origin, direction), _phaseSurfaceHits,
                distance, GeometryMask, QueryTriggerInteraction.Ignore);
            var nearest = float.MaxValue;
            for (var i = 0; i < hitCount; i++)
            {
                var candidate = _phaseSurfaceHits[i];
                if (!IsPhaseGeometryCollider(candidate.collider)) continue;
                if (candidate.distance >= nearest) continue;
                nearest = candidate.distance;
                surface = candidate;
            }
            return surface.collider != null;
        }

        private bool IsPhaseGeometryCollider(Collider collider)
        {
            // Phase geometry excludes triggers, this enemy's own children, anything parented under
            // a player, an enemy or a grabbable object, and colliders on non-kinematic
            // rigidbodies.
            if (collider == null || collider.isTrigger) return false;
            var candidateTransform = collider.transform;
            if (candidateTransform == null || candidateTransform.IsChildOf(transform))
                return false;
            var owners = ResolveColliderOwner(collider);
            if (owners != ColliderOwner.None) return false;
            var body = collider.attachedRigidbody;
            return body == null || body.isKinematic;
        }

        private ColliderOwner ResolveColliderOwner(Collider collider)
        {
            var id = collider.GetInstanceID();
            // Owner flags are cached by collider instance ID, so each collider's parent searches
            // run only the first time it is seen.
            if (_colliderOwners.TryGetValue(id, out var cached)) return cached;
            var owners = ColliderOwner.None;
            if (collider.GetComponentInParent<PlayerControllerB>() != null) owners |= ColliderOwner.Player;
            if (collider.GetComponentInParent<EnemyAI>() != null) owners |= ColliderOwner.Enemy;
            if (collider.GetComponentInParent<GrabbableObject>() != null) owners |= ColliderOwner.Grabbable;
            _colliderOwners[id] = owners;
            return owners;
        }

        private bool TryResolvePhaseLanding(RaycastHit entry, Vector3 travelDirection,
            Vector3 phaseStart, float plannedTravelDistance,
            out Vector3 landing, out RaycastHit exit)
        {
            landing = Vector3.zero;
            exit = default;

            GetPhaseBodyDimensions(out var halfWidth, out var height);
            var footprintRadius = halfWidth + 0.15f;
            var step = Mathf.Max(0.1f, 0.35f);
            // far is the travel left after the entry point plus half the footprint, capped at 6;
            // if it is shorter than the footprint, there is no room to land. Example: a half-width
            // of 0.5 gives a footprint of 0.65. With 3 units remaining, far is 3.325, giving 9
            // samples from 0.65 in steps of 0.35, with the last clamped to 3.325.
            var far = Mathf.Min(6f,
                Mathf.Max(0f, plannedTravelDistance - Vector3.Dot(
                    entry.point - (phaseStart + Vector3.up * PhaseChestHeight),
                    travelDirection)) + footprintRadius * 0.5f);
            if (far < footprintRadius) return false;

            // Walk forward along the travel line from the crossing, at floor height,
            // for the first navmesh point beyond the wall with room for the body.
            var point = entry.point - Vector3.up * PhaseChestHeight;

            var lineSamples = Mathf.CeilToInt((far - footprintRadius) / step);
            for (var lineIndex = 0; lineIndex <= lineSamples; lineIndex++)
            {
                var lineDistance = Mathf.Min(far, footprintRadius + lineIndex * step);
                // Skips candidates that are off the navmesh or more than 1 unit above or below the
                // start height.
                if (!NavMesh.SamplePosition(point + travelDirection * lineDistance,
                        out var desired, 0.8f, agent.areaMask) ||
                    Mathf.Abs(desired.position.y - phaseStart.y) > 1f)
                    continue;

                var chest = desired.position + Vector3.up * PhaseChestHeight;
                // The chest must sit at least one footprint beyond the wall surface along the
                // travel line, and the landing must lie ahead of the start, so the enemy never
                // lands back on the near side.
                if (Vector3.Dot(chest - entry.point, travelDirection) < footprintRadius)
                    continue;
                if (Vector3.Dot(desired.position - phaseStart, travelDirection) <= 0f)
                    continue;
                if (!HasPhaseBodyClearance(desired.position)) continue;

                landing = desired.position;
                // The exit face is found by casting from the landing's chest back toward the
                // entry, a little past their separation. A miss leaves exit empty, and
                // TryPlanPhaseTo handles that case.
                var exitMaximum = Vector3.Distance(chest, entry.point) + 0.5f;
                TryFindPhaseSurface(chest, -travelDirection, exitMaximum, out exit);
                return true;
            }
            return false;
        }
    }
}
