/*
 * Runs the server-side body and movement of a toy enemy: death and revival, timed dashes, stuns,
 * and the per-state steps for investigating, roaming and fleeing, plus the choice of locomotion
 * clip. Each step reads one goal (_goal, stamped with the state that set it by SetGoal), checks
 * stun, NavMesh, arrival and stuckness, and hands the point to HostMoveTo, which drives the
 * NavMeshAgent. A running dash takes priority: while _dashing is set, moves and speed changes are
 * only recorded, and EndDash returns control to the agent. Many calls re-read State after
 * HostSetState, HostSetTarget or a Raise event and stop if it changed, because those calls can run
 * other code that moves the toy to another state.
 */
using System;
using ObnoTec.Shared;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LorriLia
{
    public partial class ToyZombieAI : EnemyAI
    {
        private void RecordRestPose()
        {
            // Rigidbodies are collected including inactive ones; with no visual root the array is
            // empty, so every loop over _bodyParts and the rest arrays does nothing.
            _bodyParts = _visual != null && _visual.Root != null ? _visual.Root.GetComponentsInChildren<Rigidbody>(true) : Array.Empty<Rigidbody>();
            _bodyRestPositions = new Vector3[_bodyParts.Length];
            _bodyRestRotations = new Quaternion[_bodyParts.Length];
            for (int i = 0; i < _bodyParts.Length; i++)
            {
                // Local pose is stored per index so StandUp can put each part back in place; the
                // three arrays stay parallel to _bodyParts.
                Transform part = _bodyParts[i].transform;
                _bodyRestPositions[i] = part.localPosition;
                _bodyRestRotations[i] = part.localRotation;
            }
        }

        // ----- Death and revival ------------------------------------------
        private void HostDied()
        {
            // A second death while already dead returns here, so no new revive roll is made.
            if (_reviveClock.Dead)
            {
                return;
            }
            ToyZombieConfig config = Plugin.ModConfig;
            int chance = config.ReviveChancePercent.Value;
            float delay = config.ReviveDelaySeconds.Value;
            _reviveClock.Die(Time.timeAsDouble, chance, delay, ReviveDraw);
            // The roll is shown as a percent, for example 0.423 prints as 42.3; the delay is
            // clamped to zero only for the log text.
            HostLog(_reviveClock.WillRevive
                ? string.Format("died; revive roll {0:0.0} against {1}%: revives in {2:0.#} s", _lastReviveRoll * 100d, chance, Mathf.Max(0f, delay))
                : string.Format("died; revive roll {0:0.0} against {1}%: stays dead", _lastReviveRoll * 100d, chance));
            // The dash is stopped first, so its Ended callback runs while the toy is still alive
            // in every other respect.
            HostStopDash();
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            HostSetTarget(null, "toy died");
            HostClearMarks();
            HostSetLoopSound(null);
            HostSetSolid(false);
            HostSetVisible(true);
            HostSetLight(false);
            HostSetEyes(true);
            // The death event is raised last, after target, sounds, solidity, light and eyes are
            // all set for a corpse.
            RaiseDied();
        }

        private void GoLimp(bool twitch)
        {
            // The twitch window lasts 4 s only when asked for; otherwise _twitchUntil is 0 and no
            // window is open.
            _limp = true;
            if (_visual != null)
            {
                _visual.SetRagdoll(true);
            }
            float now = Time.time;
            _twitchUntil = twitch ? now + 4f : 0f;
            // The first twitch time is drawn from a random value through
            // ToyReviveLogic.TwitchInterval.
            _nextTwitch = now + ToyReviveLogic.TwitchInterval(Random.value);
        }

        private void HostSetEyes(bool dead)
        {
            // Rows with no eyes bodygroup name skip this; value 1 marks dead eyes and 0 living
            // eyes.
            if (!string.IsNullOrEmpty(_row.EyesBodygroup))
            {
                HostSetBodygroup(_row.EyesBodygroup, dead ? 1 : 0);
            }
        }

        private void HostRevive()
        {
            NavMeshHit hit;
            // The revive spot is the body's position snapped to the NavMesh within 2 m, or the
            // root position when no NavMesh point is that close.
            Vector3 at = NavMesh.SamplePosition(BodyPosition(), out hit, 2f, NavMesh.AllAreas) ? hit.position : transform.position;
            // Yaw is read before StandUp so the teleport keeps the heading the toy had when it
            // fell.
            float yaw = transform.eulerAngles.y;
            StandUp(at);
            HostSetEyes(false);
            _reviveClock.Clear();
            HostSetState(ToyState.Roaming);
            // If the toy still counts as dead after the state change, the revive stops without
            // teleport, sound or event.
            if (IsDead)
            {
                return;
            }
            HostLog("revived");
            HostTeleport(at, yaw);
            HostSetSolid(true);
            HostSetTarget(null, "revived");
            // Speed 0 and the idle clip leave the revived toy standing until the next movement
            // step.
            HostSetMoveSpeed(0f);
            HostPlayClip(IdleClip, 1f, 0f);
            HostPlaySound(ReviveSound);
            RaiseRevived();
        }

        // Puts the body back into its living pose and gives back the power
        // level and scan collider that death took away.
        private void StandUp(Vector3 flashAt)
        {
            // Only a dead or limp toy is stood up; on a standing toy this returns so its pose is
            // not reset.
            if (!isEnemyDead && !_limp)
            {
                return;
            }
            isEnemyDead = false;
            RestorePowerLevel();
            SetScanNodeCollider(true);
            // Only the server turns the agent back on.
            if (IsServer && agent != null)
            {
                agent.enabled = true;
            }
            _limp = false;
            _twitchUntil = 0f;
            // Leftover ragdoll motion is cleared on non-kinematic parts before the ragdoll is
            // switched off.
            for (int i = 0; i < _bodyParts.Length; i++)
            {
                Rigidbody part = _bodyParts[i];
                if (part != null && !part.isKinematic)
                {
                    part.velocity = Vector3.zero;
                    part.angularVelocity = Vector3.zero;
                }
            }
            if (_visual != null)
            {
                _visual.SetRagdoll(false);
            }
            // Each part returns to the local pose recorded by RecordRestPose, matched by index.
            for (int i = 0; i < _bodyParts.Length; i++)
            {
                if (_bodyParts[i] != null)
                {
                    _bodyParts[i].transform.SetLocalPositionAndRotation(_bodyRestPositions[i], _bodyRestRotations[i]);
                }
            }
            if (_visual != null && _visual.Animator != null)
            {
                // Rebind resets the animator, then the last applied clip is started at once (fade
                // 0) at its recorded speed.
                _visual.Animator.Rebind();
                _visual.CrossFade(_applied.ClipHash, 0f, _applied.ClipSpeed);
            }
            // A failing flash is reported through Fault so the rest of the revive still runs.
            try
            {
                ReviveFlash.Spawn(this, flashAt);
            }
            catch (Exception e)
            {
                Fault("ReviveFlash", e);
            }
        }

        private void RestorePowerLevel()
        {
            RoundManager rm = RoundManager.Instance;
            // The flag is the guard against adding power twice: it is cleared before the power is
            // added back.
            if (!removedPowerLevel || rm == null)
            {
                return;
            }
            removedPowerLevel = false;
            float power = enemyType.PowerLevel;
            // The first matching category wins, in the order daytime, outside, weed, then inside.
            if (enemyType.isDaytimeEnemy)
            {
                rm.currentDaytimeEnemyPower += power;
            }
            else if (enemyType.isOutsideEnemy)
            {
                rm.currentOutsideEnemyPower += power;
            }
            else if (enemyType.spawnFromWeeds)
            {
                rm.currentWeedEnemyPower += power;
            }
            else
            {
                rm.currentEnemyPower += power;
            }
        }

        private void SetScanNodeCollider(bool on)
        {
            Collider sc = _scanNode != null ? _scanNode.GetComponent<Collider>() : null;
            if (sc != null)
            {
                sc.enabled = on;
            }
        }

        private Vector3 BodyPosition()
        {
            // Prefer the first recorded body part; fall back to the root when
            // no body-part rigidbodies were recorded.
            if (_bodyParts.Length > 0 && _bodyParts[0] != null)
            {
                return _bodyParts[0].transform.position;
            }
            return transform.position;
        }

        // ----- Dashes -----------------------------------------------------
        private static NavMeshPath PatrolPath => _patrolPath ?? (_patrolPath = new NavMeshPath());

        internal bool IsDashing => _dashing;

        internal bool HostStartDash(in ToyDash dash)
        {
            // A dash needs the server, a spawned and bound toy that is alive, not already dashing
            // and standing on the NavMesh.
            if (!IsServer || !IsSpawned || !_bound || IsDead || _dashing || !AgentOnNavMesh())
            {
                return false;
            }
            // Written as negated comparisons so NaN speed or duration is refused as well as zero
            // or negative.
            if (!(dash.Speed > 0f) || !(dash.Duration > 0f))
            {
                return false;
            }

            HostEndSwing(ToySwingEnd.Dashing);

            // The direction is flattened and normalized; a zero vector falls back to the toy's
            // facing.
            _dash.Direction = FlatDirection(dash.Direction);
            // Speed is capped at 25, so a request of 40 dashes at 25.
            _dash.Speed = Mathf.Min(dash.Speed, 25f);
            _dash.TurnRate = dash.TurnRate;
            _dash.SteerTarget = dash.SteerTarget;
            _dash.Duration = dash.Duration;
            _dash.WallHit = dash.WallHit;
            _dash.PlayerHit = dash.PlayerHit;
            _dash.Ended = dash.Ended;

            moveTowardsDestination = false;

            // The agent is halted with zero velocity so its own path does not move the toy while
            // the dash runs.
            agent.isStopped = true;
            agent.velocity = Vector3.zero;

            transform.rotation = Quaternion.LookRotation(_dash.Direction);
            _dashEndsAt = Time.time + dash.Duration;
            // Clearing the hit mask lets each player slot be hit once in this dash.
            _dashHitMask = 0u;
            _dashing = true;
            return true;
        }

        // End the running dash, if any, through the normal ending route.
        internal void HostStopDash()
        {
            if (!IsServer || !_bound || !_dashing)
            {
                return;
            }
            // The callback is read before EndDash, because EndDash resets _dash to default and
            // would drop it.
            Action ended = _dash.Ended;
            EndDash();
            if (ended != null)
            {
                // An exception from the callback is reported through Fault and goes no further.
                try
                {
                    ended();
                }
                catch (Exception e)
                {
                    Fault("Dash.Ended", e);
                }
            }
        }

        internal void HostStun(PlayerControllerB by, float seconds)
        {
            if (!IsServer || !IsSpawned || !_bound || !MayStartStun())
            {
                return;
            }

            // The Ended callback of a running dash can change state or start another dash, hence
            // the checks after it.
            HostStopDash();
            // A dash still running here was started by that callback; it is ended without running
            // a callback again.
            if (_dashing)
            {
                EndDash();
            }

            // MayStartStun is checked after each step that can run other code, since any of them
            // may have moved the toy to a state that refuses a stun.
            if (!MayStartStun())
            {
                return;
            }

            HostSetTarget(null, "stunned");
            HostClearMarks();
            if (!MayStartStun())
            {
                return;
            }
            HostSetState(ToyState.Stunned);
            HostHoldStunned();
            HostPlayStunClip();
            // Negative seconds are clamped to 0, so such a stun ends on the next check.
            _stunEndsAt = Time.time + Mathf.Max(0f, seconds);
            RaiseStunned(by);
        }

        // False when no usable hiding spot exists; the caller then keeps
        // whatever it was doing.
        internal bool HostFleeToHidingSpot()
        {
            if (!IsServer || !IsSpawned || !_bound)
            {
                return false;
            }
            ToyState held = State;
            // A dead or executing toy never flees.
            if (held == ToyState.Dead || held == ToyState.Executing)
            {
                return false;
            }
            Vector3 spot;
            if (!HideSpots.TryFindHidingSpot(this, out spot))
            {
                return false;
            }

            HostSetState(ToyState.Fleeing);

            // The state change can be refused; then no goal is set.
            if (State != ToyState.Fleeing)
            {
                return false;
            }
            // The spot is checked for a full path on the first FleeStep, since checkPath is true.
            SetGoal(spot, ToyGait.Run, true);
            // During a dash only the goal is stored; the flee starts moving once the dash ends.
            if (!_dashing)
            {
                FleeStep();
            }
            return true;
        }

        private bool HostInvestigate(Vector3 position)
        {
            NavMeshHit hit;

            // The point must lie within 3 m of the NavMesh on the agent's own areas, otherwise
            // nothing changes.
            if (agent == null || !NavMesh.SamplePosition(position, out hit, 3f, agent.areaMask))
            {
                return false;
            }

            if (IsDead)
            {
                return false;
            }
            HostSetState(ToyState.Investigating);

            if (State != ToyState.Investigating)
            {
                return false;
            }

            // 0.0625 is 0.25 m squared: a new point 0.2 m from the current goal keeps the goal,
            // one 0.3 m away replaces it.
            if (HasGoalFor(ToyState.Investigating) && (hit.position - _goal).sqrMagnitude <= 0.0625f)
            {
                // The same spot again keeps the goal already being walked.
                return true;
            }

            SetGoal(hit.position, ToyGait.Walk, true);

            // While dashing the goal is only recorded; InvestigateStep runs once the dash is over.
            if (_dashing)
            {
                return true;
            }

            InvestigateStep();
            return true;
        }

        private void HostMoveStateChanged(ToyState current)
        {
            // Every state change drops the move point, the pending second patrol leg and the stuck
            // timer; the goal survives only if it was set for the new state.
            _hasMovePoint = false;

            if (_goalState != current)
            {
                _hasGoal = false;
            }
            _hasNextLeg = false;
            ResetStuck();
        }

        // Everything in the movement record back to its starting state.
        private void HostResetMoves()
        {
            if (_dashing)
            {
                EndDash();
            }
            _hasMovePoint = false;
            _held = false;
            _hasGoal = false;
            _goalReached = false;
            _hasNextLeg = false;
            _waitUntil = 0f;
            _stunEndsAt = 0f;
            ResetStuck();
        }

        // ----- Movement and state machine ----------------------------------
        private void HostMoveTo(Vector3 point, ToyGait gait)
        {
            if (!IsServer || !IsSpawned || !_bound || agent == null || IsDead)
            {
                return;
            }
            // The gait is stored even during a dash, so the locomotion clip and the next move use
            // it.
            _held = false;
            _moveGait = gait;
            if (_dashing)
            {
                return;
            }
            // The row's walk or run speed passes through HostGaitSpeed and then the configured
            // multiplier.
            float plain = gait == ToyGait.Run ? Row.RunSpeed : Row.WalkSpeed;
            HostSetMoveSpeed(ToySensesLogic.GaitSpeed(HostGaitSpeed(gait, plain), Plugin.ModConfig.SpeedMultiplier.Value));
            // Speed is set first, so it applies even when the agent is off the NavMesh and no
            // destination can be given.
            if (!AgentOnNavMesh())
            {
                return;
            }
            // The same point within 0.25 m while the agent has or is computing a path is not sent
            // again, so pathing is not restarted every step.
            if (_hasMovePoint && (point - _movePoint).sqrMagnitude <= 0.0625f && (agent.hasPath || agent.pathPending))
            {
                return;
            }
            _movePoint = point;
            _hasMovePoint = true;

            // Both the base class destination and the agent destination are set to the same point.
            SetDestinationToPosition(point);
            agent.SetDestination(point);
        }

        private void HostHold()
        {
            if (!IsServer || !IsSpawned || !_bound)
            {
                return;
            }
            // Holding does not stop a dash; it only zeroes speed when no dash runs.
            _held = true;
            // So a resumed leg is stamped afresh and judged stuck on its own time.
            _hasMovePoint = false;
            ResetStuck();
            if (!_dashing)
            {
                HostSetMoveSpeed(0f);
            }
        }

        // A stunned toy stands where it was hit.
        private void HostHoldStunned()
        {
            HostHold();
            if (!_dashing)
            {
                // The agent hold is skipped during a dash, which moves the toy on its own.
                EnemyStun.HoldAgent(this);
            }
        }

        // ----- Animation ----------------------------------------------------
        private void HostLocomotionClip()
        {
            if (_dashing)
            {
                return;
            }
            string clip;
            float rate;
            // Idle is chosen when held, off the NavMesh, or slower than IdleSpeed on the ground
            // plane; vertical speed is ignored.
            if (_held || !AgentOnNavMesh() || PlanarSpeed(agent.velocity) < IdleSpeed)
            {
                clip = HostIdleClip(IdleClip);
                rate = HostIdleClipSpeed(1f);
            }
            else
            {
                ToyGait gait = _moveGait;
                clip = HostGaitClip(gait, gait == ToyGait.Run ? RunClip : WalkClip);
                rate = HostGaitClipSpeed(gait, 1f);
            }
            if (string.IsNullOrEmpty(clip))
            {
                return;
            }
            // The clip already applied at the same speed is not played again.
            if (ToyZombieVisual.StateHash(clip) == _applied.ClipHash && rate.Equals(_applied.ClipSpeed))
            {
                return;
            }
            // A clip is replaced only when the one last applied may give way, so one-shots finish
            // first.
            if (SnapshotClipMayBeReplaced())
            {
                HostPlayClip(clip, rate, IdleSpeed);
            }
        }

        private bool SnapshotClipMayBeReplaced()
        {
            Animator animator = Visual?.Animator;
            // With no active animator there is nothing to protect, so replacing is allowed.
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return true;
            }
            // A new clip serial marks the frame in which that clip was first seen here.
            if (_applied.ClipSerial != _seenClipSerial)
            {
                _seenClipSerial = _applied.ClipSerial;
                _seenClipFrame = Time.frameCount;
            }
            bool transitioning = animator.IsInTransition(0);
            AnimatorStateInfo current = transitioning ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            // In that first frame the animator may not yet report the new state; when it has the
            // state but reports another, the clip is kept.
            if (current.shortNameHash != _applied.ClipHash && Time.frameCount == _seenClipFrame && animator.HasState(0, _applied.ClipHash))
            {
                return false;
            }
            // Otherwise a looping clip may always be replaced, and a one-shot only once finished
            // outside a transition, so a one-shot at 0.6 keeps playing.
            return current.loop || (!transitioning && current.normalizedTime >= 1f);
        }

        private void HostPlayStunClip()
        {
            Animator animator = Visual?.Animator;
            // Without a stun state in the animator, the normal idle or gait clip plays instead.
            if (animator != null && animator.isActiveAndEnabled && animator.HasState(0, StunClipHash))
            {
                HostPlayClip(StunClip, 1f, IdleSpeed);
            }
            else
            {
                HostLocomotionClip();
            }
        }

        // ----- Target, senses, navigation -----------------------------------

        private void HostDropChase(bool walkToLastKnown, string reason)
        {
            // The last known spot is read before the target is cleared.
            Vector3 lastKnown = LastKnownPosition;
            if (!walkToLastKnown)
            {
                // Not walking there forgets the sighting, so LastKnownPosition falls back to the
                // toy's own position.
                _targetNoticedAt = float.NegativeInfinity;
                _hasLastKnown = false;
            }
            HostSetTarget(null, reason);
            HostClearMarks();

            // Only a toy still chasing and without a new target goes on to investigate or roam.
            if (State != ToyState.Chasing || _snapshot.Value.TargetSlot >= 0)
            {
                return;
            }
            if (walkToLastKnown)
            {
                // Already near the spot, or unable to investigate it, the toy roams after a rolled
                // wait.
                if (IsNear(lastKnown) || !HostInvestigate(lastKnown))
                {
                    HostBeginRoaming(RollPatrolWait());
                }
                return;
            }
            HostBeginRoaming(0f);
        }

        private void HostBeginRoaming(float wait)
        {
            if (IsDead)
            {
                return;
            }
            // A held target is dropped first; if that changed state or a target remains, roaming
            // does not start.
            if (_snapshot.Value.TargetSlot >= 0)
            {
                ToyState before = State;
                HostSetTarget(null, "roaming");
                if (State != before || _snapshot.Value.TargetSlot >= 0)
                {
                    return;
                }
            }

            HostSetState(ToyState.Roaming);
            if (State != ToyState.Roaming)
            {
                return;
            }
            _hasGoal = false;
            _hasNextLeg = false;
            // PatrolStep holds the toy until this time before planning a goal.
            _waitUntil = Time.time + wait;
            PatrolStep();
        }

        // ----- Investigating ------------------------------------------------
        private void InvestigateStep()
        {
            // A goal taken for another state is not used; the toy roams instead.
            if (!HasGoalFor(ToyState.Investigating))
            {
                HostBeginRoaming(0f);
                return;
            }
            if (EnemyStun.IsStunned(this))
            {
                HostHoldStunned();
                return;
            }
            if (!AgentOnNavMesh())
            {
                HostHold();
                return;
            }
            // The path to the goal is checked once per goal; SetGoal resets this flag when
            // checkPath is true.
            if (!_goalChecked)
            {
                if (!SetDestinationToPosition(_goal, true))
                {
                    HostClearMarks();
                    HostBeginRoaming(0f);
                    return;
                }
                _goalChecked = true;
            }
            if (IsNear(_goal))
            {
                HostClearMarks();
                // The arrival event can move the toy to another state, in which case it does not
                // go on to roam.
                RaiseReachedDestination();
                if (State != ToyState.Investigating)
                {
                    return;
                }
                HostBeginRoaming(RollPatrolWait());
                return;
            }
            // After 5 s within 0.5 m of one spot, the toy gives up on the goal and roams.
            if (HostIsStuck())
            {
                HostClearMarks();
                HostBeginRoaming(0f);
                return;
            }
            HostMoveTo(_goal, HostGait(ToyGait.Walk, null));
        }

        private void PatrolStep()
        {
            if (EnemyStun.IsStunned(this))
            {
                HostHoldStunned();
                return;
            }
            // During the wait the toy is held; HostHold also resets the stuck timer.
            if (Time.time < _waitUntil)
            {
                HostHold();
                return;
            }
            if (HasGoalFor(ToyState.Roaming))
            {
                // On arrival the goal is dropped and a rolled wait starts, unless the arrival
                // event changed state.
                if (IsNear(_goal))
                {
                    _hasGoal = false;
                    RaiseReachedDestination();
                    if (State != ToyState.Roaming)
                    {
                        return;
                    }
                    HostClearMarks();
                    _waitUntil = Time.time + RollPatrolWait();
                    HostHold();
                    return;
                }
                // Stuck drops both goal and pending second leg, so a new plan is made below in the
                // same step.
                if (HostIsStuck())
                {
                    _hasGoal = false;
                    _hasNextLeg = false;
                }
            }
            // A fresh goal only once the current one is gone.
            if (!HasGoalFor(ToyState.Roaming) && !HostPlanPatrol())
            {
                _waitUntil = Time.time + 1f;
                HostHold();
                return;
            }
            HostMoveTo(_goal, HostGait(_goalGait, null));
        }

        private void FleeStep()
        {
            // Without a flee goal a new hiding spot is sought; when none is found and the toy is
            // still fleeing, it roams.
            if (!HasGoalFor(ToyState.Fleeing))
            {
                if (!HostFleeToHidingSpot() && State == ToyState.Fleeing)
                {
                    HostBeginRoaming(0f);
                }
                return;
            }
            if (EnemyStun.IsStunned(this))
            {
                HostHoldStunned();
                return;
            }
            float now = Time.time;
            // After reaching the spot the toy waits out the rolled wait, then roams.
            if (_goalReached)
            {
                if (now >= _waitUntil)
                {
                    HostBeginRoaming(0f);
                    return;
                }
                HostHold();
                return;
            }
            // A flee still unfinished FleeGiveUpSeconds after the goal was set is given up.
            if (now - _goalSetAt >= FleeGiveUpSeconds)
            {
                HostBeginRoaming(0f);
                return;
            }
            if (!AgentOnNavMesh())
            {
                HostHold();
                return;
            }
            if (!_goalChecked)
            {
                if (!SetDestinationToPosition(_goal, true))
                {
                    // No path to the hiding spot: stand down rather than fleeing
                    // to nowhere.
                    HostBeginRoaming(0f);
                    return;
                }
                _goalChecked = true;
            }
            if (IsNear(_goal))
            {
                _goalReached = true;
                // Arrival clears the stored stunner before the event is raised.
                _fleeStunner = null;
                RaiseReachedDestination();
                if (State != ToyState.Fleeing)
                {
                    return;
                }
                HostHold();
                _waitUntil = Time.time + RollPatrolWait();
                return;
            }
            HostMoveTo(_goal, HostGait(ToyGait.Run, null));
        }

        private void SetGoal(Vector3 point, ToyGait gait, bool checkPath)
        {
            _goal = point;
            _goalGait = gait;

            // The goal is stamped with the current state so HasGoalFor rejects it after a state
            // change.
            _goalState = State;

            // checkPath false marks the path as already checked, as patrol goals come with a
            // complete path from planning.
            _goalChecked = !checkPath;
            _goalReached = false;
            _goalSetAt = Time.time;
            _hasGoal = true;
            // Clearing the move point makes the next HostMoveTo send the destination even if the
            // point is close to the old one.
            _hasMovePoint = false;
            ResetStuck();
        }

        // True while the remembered goal was taken for this state.
        private bool HasGoalFor(ToyState state)
        {
            return _hasGoal && _goalState == state;
        }

        private bool HostPlanPatrol()
        {
            if (!AgentOnNavMesh())
            {
                return false;
            }
            NavMeshPath path = PatrolPath;

            // A pending second leg is tried first and consumed even if its path fails.
            if (_hasNextLeg)
            {
                _hasNextLeg = false;
                if (TryPathTo(_nextLeg, path))
                {
                    SetPatrolGoal(_nextLeg, PathLength(path));
                    return true;
                }
            }

            bool amongPlayers = Row.PatrolsTowardPlayers;
            Vector3 playerPoint = default;
            float playerLength = 0f;
            float playerDistance = 0f;
            // A player point is looked for only when the row patrols toward players.
            bool playerPlanned = amongPlayers && TryFindPlayerPoint(out playerPoint, out playerLength, out playerDistance);
            ToyPatrolPlan plan = ToySensesLogic.ChoosePatrolPlan(amongPlayers, playerPlanned, playerDistance);

            if (plan == ToyPatrolPlan.Random || plan == ToyPatrolPlan.DetourThenTowardPlayer)
            {
                Vector3 midpoint = default;
                float midpointLength = 0f;
                // The detour midpoint is sought within a fixed radius of 47.625.
                bool midpointPlanned = plan == ToyPatrolPlan.DetourThenTowardPlayer
                                       && TryPickPatrolPoint(47.625f, out midpoint, out midpointLength);
                if (plan == ToyPatrolPlan.Random)
                {
                    if (!TryPickPatrolPoint(Plugin.ModConfig.PatrolRadius.Value, out Vector3 random, out float randomLength))
                    {
                        return false;
                    }
                    SetPatrolGoal(random, randomLength);
                    return true;
                }
                if (midpointPlanned)
                {
                    SetPatrolGoal(midpoint, midpointLength);
                    _nextLeg = playerPoint;
                    _hasNextLeg = true;
                    return true;
                }
            }
            // Any other plan, and a detour whose midpoint could not be found, heads straight for
            // the player point.
            SetPatrolGoal(playerPoint, playerLength);
            return true;
        }

        private void SetPatrolGoal(Vector3 point, float pathLength)
        {
            // Long paths are run: the path length is compared with the configured run length by
            // PatrolRuns.
            bool gallop = ToySensesLogic.PatrolRuns(pathLength, Plugin.ModConfig.PatrolRunPathLength.Value);
            SetGoal(point, gallop ? ToyGait.Run : ToyGait.Walk, false);
        }

        private bool TryPickPatrolPoint(float radius, out Vector3 point, out float length)
        {
            point = default;
            length = 0f;
            Vector3 origin = transform.position;
            NavMeshPath path = PatrolPath;
            // Up to eight random points inside a circle of the radius on the ground plane are
            // tried.
            for (int i = 0; i < 8; i++)
            {
                Vector2 sample = Random.insideUnitCircle * radius;
                if (NavMesh.SamplePosition(origin + new Vector3(sample.x, 0f, sample.y), out NavMeshHit hit, 3f, agent.areaMask))
                {
                    // A sampled point outside the radius does not count.
                    if ((hit.position - origin).sqrMagnitude > radius * radius)
                    {
                        continue;
                    }
                    // Only points with a complete path count; the length is read from the shared
                    // path right after.
                    if (TryPathTo(hit.position, path))
                    {
                        length = PathLength(path);
                        point = hit.position;
                        return true;
                    }
                }
            }
            return false;
        }

        private bool TryFindPlayerPoint(out Vector3 point, out float length, out float distance)
        {
            point = default;
            length = 0f;
            distance = float.PositiveInfinity;
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null)
            {
                return false;
            }
            Vector3 origin = transform.position;
            NavMeshPath path = PatrolPath;
            bool found = false;
            // The nearest targetable player by straight-line distance wins, counting only those
            // with a complete path.
            for (int i = 0; i < players.Length && i < MaxPlayerSlots; i++)
            {
                PlayerControllerB player = players[i];
                if (!HostMayTarget(player) || VictimRpc.IsHostDummy(player))
                {
                    continue;
                }
                if (!NavMesh.SamplePosition(player.transform.position, out NavMeshHit hit, 3f, agent.areaMask))
                {
                    continue;
                }
                float straight = Vector3.Distance(origin, hit.position);
                // Players no nearer than the best so far are skipped before any path is computed.
                if (straight >= distance || !TryPathTo(hit.position, path))
                {
                    continue;
                }
                point = hit.position;
                // The length is taken at once, because the shared path is overwritten by the next
                // attempt.
                length = PathLength(path);
                distance = straight;
                found = true;
            }
            return found;
        }

        private bool TryPathTo(Vector3 point, NavMeshPath path)
        {
            // Partial and invalid paths count as failure.
            return agent.CalculatePath(point, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        private static float PathLength(NavMeshPath path)
        {
            float length = 0f;
            // Only corners that fit in PathCorners are summed; zero or one corner gives length 0.
            int corners = path.GetCornersNonAlloc(PathCorners);
            for (int i = 1; i < corners; i++)
            {
                length += Vector3.Distance(PathCorners[i - 1], PathCorners[i]);
            }
            return length;
        }

        // Whether the toy has stayed in place for too long.
        private bool HostIsStuck()
        {
            Vector3 here = transform.position;
            // Moving 0.5 m or more (0.25 squared) from the anchor moves the anchor and restarts
            // the timer.
            if ((here - _stuckFrom).sqrMagnitude >= 0.25f)
            {
                _stuckFrom = here;
                _stuckSince = Time.time;
                return false;
            }
            // Staying within that 0.5 m for 5 s counts as stuck.
            return Time.time - _stuckSince >= 5f;
        }

        private void ResetStuck()
        {
            _stuckFrom = transform.position;
            _stuckSince = Time.time;
        }

        private void EndDash()
        {
            _dashing = false;
            // Resetting _dash drops every callback of the finished dash.
            _dash = default;
            _hasMovePoint = false;
            ResetStuck();
            if (agent == null || !agent.isActiveAndEnabled)
            {
                return;
            }
            // On the NavMesh the agent's velocity is only zeroed; otherwise it is warped to the
            // nearest NavMesh point within 3 m, if any.
            if (agent.isOnNavMesh)
            {
                agent.velocity = Vector3.zero;
                return;
            }
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 3f, agent.areaMask))
            {
                agent.Warp(hit.position);
            }
        }

        private Vector3 SteerDash(Vector3 position, float dt)
        {
            Vector3 direction = _dash.Direction;
            PlayerControllerB target = _dash.SteerTarget;
            // No steering without a turn rate or a target the toy may still go after.
            if (_dash.TurnRate <= 0f || !HostMayTarget(target))
            {
                return direction;
            }
            Vector3 toTarget = target.transform.position - position;
            // A target almost straight above or below (under 0.01 m apart on the ground plane)
            // keeps the heading.
            if (toTarget.x * toTarget.x + toTarget.z * toTarget.z < 0.0001f)
            {
                return direction;
            }
            // Headings are degrees around Y measured from +Z; the turn per call is limited to
            // TurnRate times dt, for example 180 × 0.02 = 3.6 degrees.
            float heading = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            float wanted = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            heading = ToySensesLogic.TurnToward(heading, wanted, _dash.TurnRate * dt);
            direction = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            // The new heading is stored so the next call turns from it.
            _dash.Direction = direction;
            return direction;
        }

        private bool DashWall(Vector3 position, Vector3 direction, float distance, out Vector3 point, out float hitDistance)
        {
            // A NavMesh edge along the dash line counts as a wall first.
            if (NavMesh.Raycast(position, position + direction * distance, out NavMeshHit edge, agent.areaMask))
            {
                point = edge.position;
                hitDistance = edge.distance;
                return true;
            }
            point = default;
            hitDistance = float.PositiveInfinity;
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return false;
            }
            // Otherwise a sphere at half the agent's height is cast along the dash to find solid
            // obstacles.
            int hits = Physics.SphereCastNonAlloc(position + Vector3.up * (0.5f * agent.height), agent.radius * DashSphereFraction, direction, DashHits, distance, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = DashHits[i];
                Collider other = hit.collider;
                // Hits at distance zero, no nearer than the best, on walkable surfaces (normal.y
                // at or above WalkableNormalY) or on the toy's own colliders are skipped.
                if (other == null || hit.distance <= 0f || hit.distance >= hitDistance || hit.normal.y >= WalkableNormalY || other.transform.IsChildOf(transform))
                {
                    continue;
                }
                hitDistance = hit.distance;
                point = hit.point;
            }
            // Without any hit, the point stays default and the distance infinite, and false is
            // returned.
            return hitDistance < float.PositiveInfinity;
        }

        private void DashReachPlayers()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }
            Vector3 origin = transform.position;
            // Reach is the agent radius plus DashPlayerReach, measured on the ground plane, with a
            // 2 m height limit.
            float reach = agent.radius + DashPlayerReach;
            for (int i = 0; i < players.Length && i < MaxPlayerSlots; i++)
            {
                PlayerControllerB player = players[i];
                int slot = SlotOf(player);
                if (slot < 0 || slot >= MaxPlayerSlots)
                {
                    continue;
                }
                uint bit = 1u << slot;
                // A player already hit in this dash is not hit again.
                if ((_dashHitMask & bit) != 0u)
                {
                    continue;
                }
                Vector3 offset = player.transform.position - origin;
                if (offset.x * offset.x + offset.z * offset.z > reach * reach || Mathf.Abs(offset.y) >= 2f || !HostMayTarget(player))
                {
                    continue;
                }
                // The bit is set before the callback, so a failing callback still marks the player
                // as hit.
                _dashHitMask |= bit;
                Action<PlayerControllerB> playerHit = _dash.PlayerHit;
                if (playerHit != null)
                {
                    try
                    {
                        playerHit(player);
                    }
                    catch (Exception e)
                    {
                        Fault("Dash.PlayerHit", e);
                    }
                    // If the callback ended the dash, the remaining players are not checked.
                    if (!_dashing)
                    {
                        return;
                    }
                }
            }
        }

        private Vector3 FlatDirection(Vector3 direction)
        {
            direction.y = 0f;
            // A vertical or zero direction falls back to the toy's flat facing, and failing that
            // to world forward.
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = transform.forward;
                direction.y = 0f;
            }
            if (direction.sqrMagnitude < 0.0001f)
            {
                return Vector3.forward;
            }
            return direction.normalized;
        }

        private bool AgentOnNavMesh()
        {
            return agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh;
        }

        private bool IsNear(Vector3 point)
        {
            // Near means within 1 m in three dimensions, so height difference counts.
            return (transform.position - point).sqrMagnitude <= 1f;
        }

        private bool MayStartStun()
        {
            ToyState state = State;
            // A dead, executing, already stunned or fleeing toy takes no new stun.
            return state != ToyState.Dead && state != ToyState.Executing && state != ToyState.Stunned && state != ToyState.Fleeing;
        }

        private static float PlanarSpeed(Vector3 velocity)
        {
            return Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
        }

        private static float RollPatrolWait()
        {
            ToyZombieConfig config = Plugin.ModConfig;
            // The wait is a whole number between the configured minimum and maximum, drawn from
            // one random value.
            return ToySensesLogic.RandomWhole(config.PatrolWaitMin.Value, config.PatrolWaitMax.Value, Random.value);
        }

        /// <summary>
        /// Without a remembered sighting this is the toy's own position, so walking there counts as
        /// already near.
        /// </summary>
        internal Vector3 LastKnownPosition => _hasLastKnown ? _lastKnownPosition : transform.position;

        /// <summary>
        /// Without a target the time is infinite.
        /// </summary>
        internal float TimeSinceTargetSeen => Target != null ? Time.time - _targetNoticedAt : float.PositiveInfinity;

        /// <summary>
        /// Without an eye transform, the point 1 m above the root is used.
        /// </summary>
        internal Vector3 EyePosition => eye != null ? eye.position : transform.position + Vector3.up;

        internal ToyPlayerFacts FactsFor(PlayerControllerB player)
        {
            int slot = SlotOf(player);
            // Invalid slots, untargetable slots and players not alive and controlled all get
            // default facts.
            if (slot < 0 || slot >= MaxPlayerSlots || !_targetable[slot] || !IsCounted(player))
            {
                return default;
            }
            return _facts[slot];
        }

        internal bool HostMayTarget(PlayerControllerB player)
        {
            // Targeting is judged by ToySensesLogic with the player's inAnimationWithEnemy field
            // passed by reference, together with VanillaTargetable.
            return player != null && ToySensesLogic.JudgeWithOwnHoldAside<EnemyAI, PlayerControllerB>(ref player.inAnimationWithEnemy, this, player, VanillaTargetable);
        }

        internal static bool IsCounted(PlayerControllerB player)
        {
            // Counted players are controlled and not dead.
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        internal static void PlayerEye(PlayerControllerB player, out Vector3 position, out Vector3 forward)
        {
            // The camera gives the view; without one, a point 1.6 m above the body and its facing
            // are used.
            if (player.gameplayCamera != null)
            {
                Transform view = player.gameplayCamera.transform;
                position = view.position;
                forward = view.forward;
                return;
            }
            Transform body = player.transform;
            position = body.position + Vector3.up * 1.6f;
            forward = body.forward;
        }
    }
}
