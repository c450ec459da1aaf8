/*
 * Moves the poltergeist and runs its lunge attack. Ghost navigation steers the NavMesh agent, but
 * each frame a capsule sweep shaped like the body can halt it, and a progress watchdog gives up on
 * stalled routes. Exploration, pursuit and manifest pressure each start or continue that
 * navigation and share its timers (_nativeBlockedUntil, _nativeRepathAt, _ghostRouteQueries).
 * BeginLunge suspends the agent and starts LungeRoutine. The routine moves the transform directly
 * through conceal, hidden flight, reappear, a pass with timed swipes, dissolve, withdraw and
 * re-concealment. A lunge id, checked after every yield, lets an older routine notice it no longer
 * owns the lunge and stop quietly.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode.Components;
using Unity.Netcode;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Returns false when the body would hit something within one frame's travel toward goal,
        /// and leaves a description in _nativeBlocker. The sweep length is min(distance to goal,
        /// max(DirectorSampleSeconds, speed * max(0.05, deltaTime) + 0.1)). For example, at speed 4
        /// and deltaTime 0.02 the frame term is 4 * 0.05 + 0.1 = 0.3, so short frames still probe a
        /// useful distance.
        /// </summary>
        private bool GhostNativeSweepClear(Vector3 from, Vector3 goal, float speed,
                                           bool hiddenRoute = false)
        {
            // Cleared first so a leftover name from an earlier sweep is never reported for this
            // one.
            _nativeBlocker = null;
            Vector3 delta = goal - from;
            // Flattened so the sweep runs horizontally; the height gap between from and goal on
            // slopes or stairs is not swept.
            delta.y = 0f;
            // A near-zero move has nothing to sweep, and this also avoids normalizing a zero
            // vector below.
            if (delta.sqrMagnitude < FlightOffsetWriteEpsilon) return true;
            GetPhaseBodyDimensions(out float radius, out float height);
            // The lower sphere is lifted by the agent's climb height, so steps the agent can climb
            // do not count as blockers. The clamp keeps the lift within the capsule's straight
            // part. Example: height 2 and radius 0.5 allow at most max(0.1, 2 - 1 - 0.1) = 0.9, so
            // a climb of 0.4 stays 0.4.
            float step = Mathf.Clamp(NavMesh.GetSettingsByID(agent.agentTypeID).agentClimb,
                                     0.1f, Mathf.Max(0.1f, height - 2f * radius - 0.1f));
            // The sweep radius is smaller than the body by DiveCrossFadeSeconds (never under 0.1),
            // so walls the body only grazes are not hit.
            float r = Mathf.Max(0.1f, radius - DiveCrossFadeSeconds);
            Vector3 bottom = from + Vector3.up * (r + step + DiveCrossFadeSeconds);
            // The top centre never drops below the bottom one, so a short body cannot produce an
            // inverted capsule.
            Vector3 top = from + Vector3.up * Mathf.Max(r + step + DiveCrossFadeSeconds,
                                                        height - r - DiveCrossFadeSeconds);
            float segment = Mathf.Min(delta.magnitude,
                Mathf.Max(DirectorSampleSeconds, speed * Mathf.Max(0.05f, Time.deltaTime) + 0.1f));
            // While the body travels visibly, the visible-travel mask applies; hidden routes, or
            // hiddenRoute = true, use the native mask.
            int count = Physics.CapsuleCastNonAlloc(
                bottom, top, r, delta.normalized, _ghostMoveHits, segment,
                !hiddenRoute && TravelsVisiblyNow ? GhostVisibleTravelSweepMask
                                                  : GhostNativeSweepMask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the move counts as blocked rather than
            // clear.
            if (count == _ghostMoveHits.Length) { _nativeBlocker = "hit buffer full"; return false; }
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _ghostMoveHits[i];
                // The ghost's own colliders and their children are never blockers.
                if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                // Surfaces whose normal points mostly upward (y above 0.55) are treated as floor
                // or ramp the capsule rides over.
                if (h.normal.y > 0.55f) continue;
                // Contacts that GhostSeparatingContact accepts for this position and direction are
                // ignored.
                if (GhostSeparatingContact(h.collider, from, bottom, top, r, delta.normalized)) continue;
                // The first real blocker is named with its layer and parent for the logs; a
                // parentless collider adds nothing after "parent=".
                _nativeBlocker = h.collider.name +
                                 ", layer=" + LayerMask.LayerToName(h.collider.gameObject.layer) +
                                 ", parent=" + h.collider.transform.parent?.name;
                // Also kept as the route failure, so TickGhostNavigation's no-progress message can
                // show it.
                _ghostRouteFailure = "manifest body blocker=" + _nativeBlocker;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Advances one frame of ghost navigation. Returns true while the route is still being
        /// followed or has arrived, and false when not navigating or when the route is abandoned.
        /// Progress means moving DirectorSampleSeconds from the last progress mark. A stall longer
        /// than ArmPreferredForward seconds first triggers one replan, and a second stall with no
        /// progress in between ends navigation and blocks approaches for 2 s.
        /// </summary>
        private bool TickGhostNavigation()
        {
            if (!_ghostNavigating || !AgentReady) return false;
            // Position is sent to clients at most every 0.1 s, not every frame.
            if (Time.time >= _nativeSyncAt)
            {
                _nativeSyncAt = Time.time + 0.1f;
                SyncPositionToClients();
            }
            // 0.35 m is the same arrival radius GhostNavigate loops on, and arriving clears the
            // failure count.
            if (Vector3.Distance(transform.position, _nativeDestination) < 0.35f)
            {
                _nativeFailures = 0;
                return true;
            }
            // While the path is still being computed, the sweep and the watchdog are skipped this
            // frame.
            if (agent.pathPending) return true;
            // Written every tick, so the agent starts moving again as soon as a later sweep
            // clears.
            agent.isStopped = !GhostNativeSweepClear(
                transform.position, agent.steeringTarget, agent.speed,
                hiddenRoute: false);
            // Progress is measured as straight-line distance from the last mark, so circling in
            // place does not count.
            if (Vector3.Distance(transform.position, _nativeProgressPosition) >=
                DirectorSampleSeconds)
            {
                _nativeProgressAt = Time.time;
                _nativeProgressPosition = transform.position;
                _nativeFailures = 0;
            }
            if (Time.time - _nativeProgressAt < ArmPreferredForward) return true;
            // The window restarts from now, so the next stall must again last ArmPreferredForward
            // seconds.
            _nativeFailures++;
            _nativeProgressAt = Time.time;
            _nativeProgressPosition = transform.position;
            _ghostRouteFailure =
                $"no progress; blocker={_nativeBlocker ?? "none"}, path={agent.pathStatus}, " +
                $"desired={agent.desiredVelocity.magnitude:F2}, actual={agent.velocity.magnitude:F2}, " +
                $"goal={_nativeDestination:F2}";
            // Only the first stall gets a replan. _nativeFailures resets only on progress or
            // arrival, so a second stall goes straight to the blocked path, as does a replan that
            // SetDestination rejects.
            if (_nativeFailures == 1 && agent.SetDestination(_nativeDestination))
            {
                LogGhost("manifest replan: " + _ghostRouteFailure);
                return true;
            }

            LogGhost("manifest blocked: " + _ghostRouteFailure);
            RecordGhostBlock();
            // TickManifestPressure refuses to start a new approach until this time passes.
            _nativeBlockedUntil = Time.time + 2f;
            EndGhostNavigation();
            return false;
        }

        /// <summary>
        /// Safe to call repeatedly; the agent path is stopped only when the agent is usable.
        /// </summary>
        private void EndGhostNavigation()
        {
            _ghostNavigating = false;
            if (AgentReady) StopAgentPath();
        }

        /// <summary>
        /// The outcome goes to _ghostMoveFailed, since a coroutine cannot return a value. The time
        /// limit is twice the straight-line travel time plus 1 s, never under 1.5 s. Example: 10 m
        /// at speed 4 gives 10 / 4 * 2 + 1 = 6 s. If GhostCanContinue turns false, the loop just
        /// exits and _ghostMoveFailed stays false.
        /// </summary>
        private System.Collections.IEnumerator GhostNavigate(Vector3 destination, float speed)
        {
            _ghostMoveFailed = false;
            _ghostRouteQueries = 0;
            // Reset before starting, so a failure left over from an earlier move is not reported
            // for this one.
            if (!BeginGhostNavigation(destination, speed))
            {
                _ghostMoveFailed = true;
                yield break;
            }
            float deadline = Time.time +
                Mathf.Max(1.5f,
                    Vector3.Distance(transform.position, destination) / Mathf.Max(speed, 0.1f) *
                    2f + 1f);
            // The finally ends navigation on every exit from the loop, including both yield break
            // paths.
            try
            {
                while (GhostCanContinue &&
                       Vector3.Distance(transform.position, destination) > 0.35f)
                {
                    if (!TickGhostNavigation() || Time.time > deadline)
                    {
                        _ghostMoveFailed = true;
                        yield break;
                    }
                    yield return null;
                }
            }
            finally
            {
                EndGhostNavigation();
            }
        }

        /// <summary>
        /// Runs the pressure step of a pursuit. Returns true when it handled this tick: possession
        /// state, a haunt begun, holding at stand-off, or navigation continuing. Returns false when
        /// there is no usable target, during a block cooldown, or when no approach could start;
        /// TickGhostPursuit then tries an entry-wall route.
        /// </summary>
        private bool TickManifestPressure()
        {
            // State 5 is the state LungeCreatureCanContinue treats as possession; nothing is done
            // here.
            if (currentBehaviourStateIndex == 5) return true;
            if (!AgentReady || !GhostTargetKnown()) return false;
            float distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
            bool close = GhostInCloseRange();
            // At close range a ready haunt takes priority over any movement.
            if (close && GhostHauntReady && TryBeginGhostHaunt()) return true;
            if (currentBehaviourStateIndex != 1) SwitchToBehaviourState(1);
            // Within stand-off distance plus 0.1 m, the ghost stops and faces only if it is close
            // or GhostAtStandOff agrees; otherwise it keeps approaching.
            if (distance <= Cfg.StandOff.Value + 0.1f)
            {
                if (close || GhostAtStandOff())
                {
                    EndGhostNavigation();
                    FaceGhostTarget();
                    return true;
                }
            }
            if (_ghostStage != GhostStage.Approach) SetGhostStage(GhostStage.Approach);
            if (Time.time < _nativeBlockedUntil) return false;
            // The approach point is recomputed every 0.45 s, or at once when navigation has ended,
            // so it follows a moving target.
            if (Time.time >= _nativeRepathAt || !_ghostNavigating)
            {
                _nativeRepathAt = Time.time + 0.45f;
                _ghostRouteQueries = 0;
                if (!TryGhostApproach(transform.position, out Vector3 approach) ||
                    !BeginGhostNavigation(approach, Cfg.ChaseSpeed.Value))
                {
                    RecordGhostBlock();
                    // A failed approach backs off for 1.5 s instead of retrying every frame.
                    _nativeBlockedUntil = Time.time + 1.5f;
                    _ghostOutcome = "approach blocked";
                    EndGhostNavigation();
                    return false;
                }
            }
            return TickGhostNavigation();
        }

        /// <summary>
        /// Cooldown set by TryBeginGhostHaunt: 1 s after a failed start, 8 s after a successful
        /// one.
        /// </summary>
        private bool GhostHauntReady => Time.time >= _ghostHauntReadyAt;

        /// <summary>
        /// If the ghost is already active, the stand ends at once (_ghostSolidUntil = now) and a
        /// reposition is queued; this branch leaves the cooldown unchanged. Otherwise it tries
        /// TryStartHaunting and sets a 1 s retry or an 8 s cooldown.
        /// </summary>
        private bool TryBeginGhostHaunt()
        {
            if (_ghostActive)
            {
                EndGhostNavigation();
                FaceGhostTarget();
                _ghostSolidUntil = Time.time;
                _ghostRepositionDue = true;
                _ghostOutcome = "haunt; ending the stand to re-conceal";
                LogGhost(_ghostOutcome);
                return true;
            }
            if (!TryStartHaunting())
            {
                _ghostHauntReadyAt = Time.time + 1f;
                return false;
            }
            _ghostHauntReadyAt = Time.time + 8f;
            LogGhost("close-range haunt: re-concealing");
            return true;
        }

        /// <summary>
        /// Caches AI node positions as RoamPoints, rebuilding only when allAINodes is a different
        /// array or a different length. A rebuild clears roam memory, since the indices stored
        /// there refer to the old array.
        /// </summary>
        private void RefreshRoamPoints()
        {
            if (_roamPointsSource == allAINodes && _roamPoints.Length == allAINodes.Length) return;
            _roamPointsSource = allAINodes;
            _roamPoints = new RoamPoint[allAINodes.Length];
            for (int i = 0; i < _roamPoints.Length; i++)
            {
                if (allAINodes[i] == null)
                {
                    // Null nodes still get a slot (NaN), so each index keeps matching allAINodes.
                    _roamPoints[i] = new RoamPoint(float.NaN, float.NaN, float.NaN);
                }
                else
                {
                    Vector3 position = allAINodes[i].transform.position;
                    _roamPoints[i] = new RoamPoint(position.x, position.y, position.z);
                }
            }
            _roamMemory.Clear();
        }

        /// <summary>
        /// Logs only when a pass was in progress, so clearing an empty memory stays silent.
        /// </summary>
        internal void ResetRoamMemory(string reason)
        {
            bool inProgress = _roamMemory.InProgress;
            _roamMemory.Clear();
            if (inProgress) LogGhost("roam memory cleared: " + reason);
        }

        /// <summary>
        /// Clears roam memory on every PoltergeistAI instance that FindObjectsByType returns.
        /// </summary>
        internal static void ResetRoamRoundState()
        {
            PoltergeistAI[] ghosts = FindObjectsByType<PoltergeistAI>(FindObjectsSortMode.None);
            for (int i = 0; i < ghosts.Length; i++)
            {
                if (ghosts[i] != null) ghosts[i].ResetRoamMemory("round reset");
            }
        }

        /// <summary>
        /// Roaming tick with two modes. While an investigate or resume window is open and the
        /// destination is farther than LungeDoorProbeHeight, the current route is followed.
        /// Otherwise both windows close, and every LiftEntrySampleMeters seconds a new roam point
        /// is chosen from the ranked list. TryRoutineWall runs at the end of every tick that gets
        /// past the agent and unstuck checks.
        /// </summary>
        private void TickGhostExploration()
        {
            StopFacilitySearch();
            if (!AgentReady) return;
            if (TryGhostUnstuck()) return;
            Vector3 destination = ExplorationDestination();
            bool resuming = _investigateUntil > Time.time || _explorationResumeUntil > Time.time;
            // Coming within LungeDoorProbeHeight counts as arrived and drops into picking a new
            // point.
            if (resuming && Vector3.Distance(transform.position, destination) > LungeDoorProbeHeight)
            {
                if (!_ghostNavigating)
                {
                    _ghostRouteQueries = 0;
                    if (!BeginGhostNavigation(destination, Cfg.RoamSpeed.Value))
                    {
                        RecordGhostBlock();
                        // If the route cannot start, the resume is dropped and both windows are
                        // cleared below.
                        resuming = false;
                    }
                }
                if (resuming && !TickGhostNavigation()) resuming = false;
            }
            else
            {
                resuming = false;
            }
            if (!resuming)
            {
                _explorationResumeUntil = 0f;
                _investigateUntil = 0f;
                EndGhostNavigation();
            }
            // A freshly committed point sets a 16 s resume window, so the following ticks take the
            // resuming branch and skip this block until the point is reached or lost.
            if (!resuming && Time.time >= _explorationDecisionAt)
            {
                _explorationDecisionAt = Time.time + LiftEntrySampleMeters;
                _explorationResumeUntil = 0f;
                _ghostRouteQueries = 0;
                EndGhostNavigation();
                if (allAINodes != null && allAINodes.Length != 0)
                {
                    RefreshRoamPoints();
                    Vector3 position = transform.position;
                    // Rank fills _roamRanked; its true result is logged as a memory refill, and
                    // only with phase diagnostics on.
                    if (PassengerRoamPolicy.Rank(new RoamPoint(position.x, position.y, position.z),
                            _roamPoints, _roamMemory, _roamRanked) &&
                        _roamRanked.Count > 0 && Cfg != null && Cfg.PhaseDiagnostics.Value)
                    {
                        LogGhost("roam pass " + _roamMemory.Pass + ": memory refilled");
                    }
                    // At most GhostRingAttempts candidates are tried per decision, in rank order.
                    int attempts = Math.Min(GhostRingAttempts, _roamRanked.Count);
                    for (int i = 0; i < attempts; i++)
                    {
                        int index = _roamRanked[i];
                        RoamPoint point = _roamPoints[index];
                        // Each node is snapped to the NavMesh within 1.5 m. A candidate that
                        // cannot be snapped or routed is recorded as rejected, and the next one is
                        // tried.
                        if (!NavMesh.SamplePosition(new Vector3(point.X, point.Y, point.Z),
                                out NavMeshHit hit, 1.5f, agent.areaMask) ||
                            !BeginGhostNavigation(hit.position, Cfg.RoamSpeed.Value))
                        {
                            PassengerRoamPolicy.Reject(index, _roamMemory);
                            continue;
                        }
                        // The first routable candidate is committed to memory and becomes the
                        // goal; the loop stops there.
                        PassengerRoamPolicy.Commit(index, _roamPoints, _roamMemory);
                        _explorationGoal = hit.position;
                        _explorationResumeUntil = Time.time + 16f;
                        break;
                    }
                }
            }
            TryRoutineWall();
        }

        /// <summary>
        /// Chase tick. A lost target hands over to roaming with a 6 s investigate window, which
        /// keeps TickGhostExploration in its resuming branch. Otherwise the order is: unstuck, a
        /// due conceal haunt, an ongoing alternative route (only outside close range), manifest
        /// pressure, then an entry-wall route tried every LiftEntrySampleMeters seconds.
        /// </summary>
        private void TickGhostPursuit()
        {
            if (!GhostTargetKnown())
            {
                _investigatePosition = _ghostKnownPosition;
                _investigateUntil = Time.time + 6f;
                EndGhostNavigation();
                ReturnToRoaming();
                return;
            }
            if (TryGhostUnstuck()) return;
            if (DirectorConcealDue() && TryStartHaunting()) return;
            // Close range interrupts the alternative route, so pressure and haunting can act.
            if (Time.time < _nativeAlternativeUntil && _ghostNavigating && !GhostInCloseRange())
            {
                TickGhostNavigation();
                return;
            }
            if (TickManifestPressure()) return;
            if (Time.time >= _nativeAlternativeAt)
            {
                _nativeAlternativeAt = Time.time + LiftEntrySampleMeters;
                _ghostRouteQueries = 0;
                if (TryEntryWall(out WallPlan plan) &&
                    BeginGhostNavigation(plan.Approach, Cfg.StalkSpeed.Value))
                {
                    // A started entry-wall route is followed for LungeDoorProbeHeight seconds
                    // before pressure takes over again.
                    _nativeAlternativeUntil = Time.time + LungeDoorProbeHeight;
                }
            }
            // The result is ignored; a failed tick has already ended navigation.
            TickGhostNavigation();
        }

        private static int LungeDoorMask
        {
            get
            {
                // Zero means not yet computed. If neither layer exists, GetMask returns 0 and the
                // lookup repeats on each call.
                if (_lungeDoorMask == 0)
                    return _lungeDoorMask = LayerMask.GetMask("Props", "InteractableObject");
                return _lungeDoorMask;
            }
        }

        private bool LungeBodyPresenting =>
            _lungePresenting && PassengerLungePolicy.SuppressesPhaseVisual(_lungePresentedPhase);

        private bool LungeBodyAnimating =>
            _lungePresenting && PassengerLungePolicy.AnimatesBody(_lungePresentedAnim);

        /// <summary>
        /// Either the transit or the lunge hiding flag counts as concealed.
        /// </summary>
        private bool BodyConcealed => _transitHidden || _lungeHidden;

        private double LungeClock => ScrapThrowNow();

        /// <summary>
        /// Time into the current phase, measured on LungeClock from _lungePhaseStart.
        /// </summary>
        private double LungePhaseElapsed()
        {
            return LungeClock - _lungePhaseStart;
        }

        private static void LogLunge(string message)
        {
            Plugin.Log?.LogInfo("[Passenger] " + message);
        }

        private static void LogLungeDebug(string message)
        {
            if (Cfg != null && Cfg.DebugLogs.Value)
                Plugin.Log?.LogInfo("[Passenger] " + message);
        }

        /// <summary>
        /// Logs at most once per 10 s for each caller's nextAt field, and only with debug logs
        /// enabled.
        /// </summary>
        private static void LogLungeLimited(ref float nextAt, string message)
        {
            if (Time.time < nextAt || Cfg == null || !Cfg.DebugLogs.Value) return;
            nextAt = Time.time + 10f;
            Plugin.Log?.LogInfo("[Passenger] " + message);
        }

        /// <summary>
        /// Reads all lunge options from config at the moment of the call; BeginLunge stores the
        /// result in _lungeSettings.
        /// </summary>
        private static PassengerLungeSettings LungeSettingsNow()
        {
            return new PassengerLungeSettings(
                Cfg.LungeEnabled.Value, Cfg.LungeCooldownSeconds.Value,
                Cfg.LungeMinRange.Value, Cfg.LungeMaxRange.Value,
                Cfg.LungeSpeed.Value, Cfg.LungeReappearDelay.Value,
                Cfg.LungeSwipeCount.Value, Cfg.LungeSweepDamage.Value);
        }

        private static LungeVec Vec(Vector3 v)
        {
            return new LungeVec(v.x, v.y, v.z);
        }

        private static Vector3 Vec(LungeVec v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Uses the player's camera as the eye; without one, the body position plus
        /// PuppetLookEyeHeight.
        /// </summary>
        private static Vector3 LungeTargetEye(PlayerControllerB target)
        {
            if (target.gameplayCamera == null)
                return target.transform.position + Vector3.up * PuppetLookEyeHeight;
            return target.gameplayCamera.transform.position;
        }

        /// <summary>
        /// Resets all per-lunge state, suspends the agent, and starts LungeRoutine. StartCoroutine
        /// runs the routine at once up to its first yield, and a hidden start with a blocked line
        /// can end the lunge before any yield. _lungeRoutineStarting lets the routine's finally see
        /// it as running before _lungeRoutine is assigned, and the last line drops the handle if
        /// the lunge already ended.
        /// </summary>
        private void BeginLunge(PlayerControllerB target, float distance, in PassengerLungeSettings settings)
        {
            _lungeActive = true;
            _lungeFromReveal = true;
            _lungeStartsHidden = PassengerLungePolicy.StartsHidden(_transit.Value.Mode, _transitHidden);
            // NaN means not yet set. The routine assigns the line height after its line check and
            // holds _lungeClipHold only around the final dissolve publish.
            _lungeLineY = _lungeClipHold = float.NaN;
            // One past the networked id, so LungeRoutineOwns can tell this run from any earlier
            // one.
            _lungeId = _lungeNet.Value.LungeId + 1;
            _lungeTarget = target;
            _lungeTargetSlot = (int)target.playerClientId;
            _lungeTargetLastPosition = target.transform.position;
            _lungeStart = transform.position;
            _lungeSettings = settings;
            _lungeSwipeCount = settings.SwipeCount;
            _lungeSwipesDone = _lungeHits = _lungeDamageDealt = 0;
            _lungeTargetTeleported = _lungeFlew = false;
            if (_ghostNavigating) CancelGhostPlanning();
            CancelClawAttack();
            // moveTowardsDestination is saved before the agent is suspended for the traversal.
            _lungeSavedMove = moveTowardsDestination;
            SuspendAgentForTraversal();
            FaceLungeTarget();
            LogLunge($"Lunge start id={_lungeId} target={target.playerUsername} dist={distance:F1} " +
                     "start=" + (_lungeStartsHidden ? "hidden" : "visible-conceal"));
            _lungeRoutineStarting = true;
            try
            {
                _lungeRoutine = StartCoroutine(LungeRoutine());
            }
            finally
            {
                _lungeRoutineStarting = false;
            }
            if (!_lungeActive) _lungeRoutine = null;
        }

        /// <summary>
        /// Runs the lunge phases in order. Each wait yields first, then stops quietly if it no
        /// longer owns the lunge, or ends it with the reason from the continue check. Until the
        /// strike, LungeCanContinue also requires the target to be held. From reappearance on, only
        /// the creature's own state is checked, so a lost target does not cut the visible pass
        /// short. The outer finally ends a lunge that is still owned and running, which covers
        /// exits that skip EndLunge, such as an exception.
        /// </summary>
        private System.Collections.IEnumerator LungeRoutine()
        {
            int lungeId = _lungeId;
            try
            {
                PlayerControllerB target = _lungeTarget;
                PassengerLungeSettings settings = _lungeSettings;
                Vector3 start = _lungeStart;
                bool startsHidden = _lungeStartsHidden;
                float concealSeconds = 0.5f;
                // Computed up front with a flight time of 0, since the real flight time is not
                // known yet.
                float passDissolveSeconds =
                    PassengerLungePolicy.PhaseSeconds(PassengerLungePhase.Dissolve, 0f, in settings);
                PassengerLungeEndReason reason;
                // A visible start first plays a 0.5 s conceal dissolve in place; a hidden start
                // goes straight to the line check.
                if (!startsHidden)
                {
                    PublishLunge(PassengerLungePhase.Dissolve, start, start, concealSeconds,
                        PassengerLungeEndReason.None);
                    AnnounceLungeVanish(start);
                    LogLunge($"Lunge conceal id={_lungeId} at={start:F2} dissolve={concealSeconds:F2}s");
                    while (LungePhaseElapsed() < concealSeconds)
                    {
                        yield return null;
                        if (!LungeRoutineOwns(lungeId)) yield break;
                        if (!LungeCanContinue(out reason))
                        {
                            EndLunge(reason);
                            yield break;
                        }
                    }
                }

                // A non-null result means no usable line from start past the target's current
                // position; strike and passEnd are only used when it is null.
                string failure = LungeLineFailure(start, target.transform.position,
                    out Vector3 strike, out Vector3 passEnd);
                if (failure != null)
                {
                    EndLungeBlocked(failure);
                    yield break;
                }
                // The target's eye height sets the swipe line and the body lift for the whole
                // lunge.
                float lineY = LungeTargetEye(target).y;
                _lungeLineY = lineY;
                float flightSeconds =
                    PassengerLungePolicy.FlightSeconds(Vector3.Distance(start, strike), settings.Speed);
                float materializeSeconds =
                    PassengerLungePolicy.PhaseSeconds(PassengerLungePhase.Reappear, flightSeconds, in settings);
                float withdrawSeconds =
                    PassengerLungePolicy.PhaseSeconds(PassengerLungePhase.Withdraw, flightSeconds, in settings);
                FaceLungeTarget();
                PublishLunge(PassengerLungePhase.Flight, start, strike, flightSeconds,
                    PassengerLungeEndReason.None);
                LogLunge($"Lunge flight id={_lungeId} duration={flightSeconds:F2}s strike={strike:F2} hidden");
                LogLunge($"Lunge t={Time.time:F1} id={_lungeId} target={target.playerUsername} " +
                         $"start={start:F2} end={passEnd:F2} beat=director");
                LogLunge($"lunge presentation: start={(startsHidden ? "hidden" : "visible-conceal")} lineY={lineY:F2} " +
                         $"bodyLift={PassengerLungePolicy.BodyLift(lineY, strike.y):F2} " +
                         $"conceal={(startsHidden ? 0f : concealSeconds):F2} " +
                         $"materialize={materializeSeconds:F2} pass={LiftEntrySampleMeters:F2} " +
                         $"dissolve={passDissolveSeconds:F2} withdraw={withdrawSeconds:F2}");

                // The hidden flight moves the transform directly along start→strike. A step into
                // an obstacle ends the lunge as blocked instead of passing through it.
                float progress = 0f;
                while (progress < 1f)
                {
                    yield return null;
                    if (!LungeRoutineOwns(lungeId)) yield break;
                    if (!LungeCanContinue(out reason))
                    {
                        EndLunge(reason);
                        yield break;
                    }
                    progress = PassengerLungePolicy.FlightProgress(LungePhaseElapsed(), flightSeconds);
                    Vector3 next = Vector3.Lerp(start, strike, progress);
                    if (!LungeStepClear(transform.position, next, out failure))
                    {
                        EndLungeBlocked(failure);
                        yield break;
                    }
                    transform.position = next;
                }

                // The body turns to face along the pass before reappearing; a pass with almost no
                // horizontal length keeps the current rotation.
                Vector3 facing = passEnd - strike;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(facing);
                PublishLunge(PassengerLungePhase.Reappear, strike, strike, materializeSeconds,
                    PassengerLungeEndReason.None);
                _lungeFlew = true;
                // TickBodyDissolve and LeaveRevealConcealment can end the lunge, so ownership is
                // checked again after each.
                TickBodyDissolve();
                if (!LungeRoutineOwns(lungeId)) yield break;
                LeaveRevealConcealment(strike);
                if (!LungeRoutineOwns(lungeId)) yield break;
                // Cleared right before the emergence audio, as AnnounceLungeVanish does before the
                // vanish audio.
                _phaseEmergenceAnnounced = false;
                AnnounceEmergenceAudio(strike);
                LogLunge($"Lunge materialize id={_lungeId} at={strike:F2} seconds={materializeSeconds:F2}");
                while (LungePhaseElapsed() < materializeSeconds)
                {
                    yield return null;
                    if (!LungeRoutineOwns(lungeId)) yield break;
                    if (!LungeCreatureCanContinue(out reason))
                    {
                        EndLunge(reason);
                        yield break;
                    }
                }

                // The pass lasts LiftEntrySampleMeters seconds. The do-while takes at least one
                // step, and a blocked step stops the pass where it is but still goes on to
                // dissolve.
                PublishLunge(PassengerLungePhase.Pass, strike, passEnd, LiftEntrySampleMeters,
                    PassengerLungeEndReason.None);
                bool blocked = false;
                do
                {
                    yield return null;
                    if (!LungeRoutineOwns(lungeId)) yield break;
                    if (!LungeCreatureCanContinue(out reason))
                    {
                        EndLunge(reason);
                        yield break;
                    }
                    double elapsed = LungePhaseElapsed();
                    progress = PassengerLungePolicy.FlightProgress(elapsed, LiftEntrySampleMeters);
                    Vector3 next = Vector3.Lerp(strike, passEnd, progress);
                    if (!LungeStepClear(transform.position, next, out failure))
                    {
                        blocked = true;
                        LogLunge($"Lunge segment blocked id={_lungeId}: pass {failure}; " +
                                 $"dissolving at={transform.position:F2}");
                        break;
                    }
                    transform.position = next;
                    // A jump of more than 8 m between frames is flagged as a teleport but does not
                    // stop the pass. Example: a 9 m jump gives 81 > 64.
                    if (target != null)
                    {
                        Vector3 targetPosition = target.transform.position;
                        float teleportDistance = 8f;
                        if ((targetPosition - _lungeTargetLastPosition).sqrMagnitude >
                            teleportDistance * teleportDistance)
                        {
                            _lungeTargetTeleported = true;
                        }
                        _lungeTargetLastPosition = targetPosition;
                    }
                    // The while loop catches up when a slow frame makes several swipes due at
                    // once, so each index still fires exactly once.
                    int swipesDue = PassengerLungePolicy.SwipesDue(elapsed, _lungeSwipeCount);
                    while (_lungeSwipesDone < swipesDue)
                    {
                        LungeSwipe(_lungeSwipesDone, target, strike, passEnd, lineY);
                        _lungeSwipesDone++;
                    }
                } while (!(progress >= 1f));

                // The dissolve starts where the body actually stopped, which is the block point if
                // the pass was cut short.
                Vector3 end = transform.position;
                // Holds a value only during the Dissolve publish and is NaN again right after.
                _lungeClipHold = PassengerLungePolicy.PassEndClipSeconds(LungePhaseElapsed());
                PublishLunge(PassengerLungePhase.Dissolve, end, end, passDissolveSeconds,
                    PassengerLungeEndReason.None);
                _lungeClipHold = float.NaN;
                AnnounceLungeVanish(end);
                while (LungePhaseElapsed() < passDissolveSeconds)
                {
                    yield return null;
                    if (!LungeRoutineOwns(lungeId)) yield break;
                    if (!LungeCreatureCanContinue(out reason))
                    {
                        EndLunge(reason);
                        yield break;
                    }
                }

                PublishLunge(PassengerLungePhase.Withdraw, end, end, withdrawSeconds,
                    PassengerLungeEndReason.None);
                while (LungePhaseElapsed() < withdrawSeconds)
                {
                    yield return null;
                    if (!LungeRoutineOwns(lungeId)) yield break;
                    if (!LungeCreatureCanContinue(out reason))
                    {
                        EndLunge(reason);
                        yield break;
                    }
                }

                // The flag is set only while ReconcealRevealLunge runs, and the finally clears it
                // even if that call throws.
                _lungeReconcealing = true;
                try
                {
                    ReconcealRevealLunge(LungeNavPoint(end));
                }
                finally
                {
                    _lungeReconcealing = false;
                }
                // A pass cut short by an obstacle is reported as SegmentBlocked, even though the
                // phases after it ran.
                EndLunge(blocked ? PassengerLungeEndReason.SegmentBlocked : PassengerLungeEndReason.Completed);
            }
            finally
            {
                if (_lungeActive && _lungeId == lungeId &&
                    (_lungeRoutine != null || _lungeRoutineStarting))
                {
                    Plugin.Log?.LogWarning($"[Passenger] Lunge id={_lungeId} routine stopped unexpectedly; ending it.");
                    EndLunge(PassengerLungeEndReason.SegmentBlocked);
                }
            }
        }

        /// <summary>
        /// The creature checks win. The target check runs only when they pass, and a lost target is
        /// reported as TargetLost. LungeTargetHeld also moves the last-position mark, so each call
        /// checks teleports across one frame.
        /// </summary>
        private bool LungeCanContinue(out PassengerLungeEndReason reason)
        {
            if (LungeCreatureCanContinue(out reason) && !LungeTargetHeld())
                reason = PassengerLungeEndReason.TargetLost;
            return reason == PassengerLungeEndReason.None;
        }

        /// <summary>
        /// Checks in priority order: despawn, death, stun, then the concealment mode, then
        /// possession. BeginLunge sets _lungeFromReveal, so a lunge started there needs the ghost
        /// to stay active. Other lunges end on any transit mode or an active ghost. Possession is
        /// reported only when no earlier reason applies.
        /// </summary>
        private bool LungeCreatureCanContinue(out PassengerLungeEndReason reason)
        {
            reason = PassengerLungeEndReason.None;
            if (!IsSpawned)
            {
                reason = PassengerLungeEndReason.Despawned;
            }
            else if (isEnemyDead)
            {
                reason = PassengerLungeEndReason.Died;
            }
            else if (_wasStunned || EnemyStun.IsStunned(this))
            {
                reason = PassengerLungeEndReason.Stunned;
            }
            else if (_lungeFromReveal)
            {
                if (!_ghostActive) reason = PassengerLungeEndReason.Ghost;
            }
            else if (_transit.Value.Mode != default)
            {
                reason = PassengerLungeEndReason.Transit;
            }
            else if (_ghostActive)
            {
                reason = PassengerLungeEndReason.Ghost;
            }
            if (reason == PassengerLungeEndReason.None &&
                (currentBehaviourStateIndex == 5 || _possessedClientId.Value != NoPossessedPlayer))
            {
                reason = PassengerLungeEndReason.Possession;
            }
            return reason == PassengerLungeEndReason.None;
        }

        /// <summary>
        /// A newer lunge or an ended one makes this false, so an older routine stops without
        /// touching the current lunge.
        /// </summary>
        private bool LungeRoutineOwns(int lungeId)
        {
            return _lungeActive && _lungeId == lungeId;
        }

        /// <summary>
        /// The target is held while alive, player-controlled, inside the factory, and no more than
        /// 8 m from where it was at the last check; each call updates that position.
        /// </summary>
        private bool LungeTargetHeld()
        {
            PlayerControllerB target = _lungeTarget;
            if (target == null || target.isPlayerDead || !target.isPlayerControlled || !target.isInsideFactory)
                return false;
            Vector3 position = target.transform.position;
            float teleportDistance = 8f;
            bool teleported = (position - _lungeTargetLastPosition).sqrMagnitude >
                              teleportDistance * teleportDistance;
            _lungeTargetLastPosition = position;
            return !teleported;
        }

        private void FaceLungeTarget()
        {
            if (_lungeTarget == null) return;
            Vector3 toTarget = _lungeTarget.transform.position - transform.position;
            toTarget.y = 0f;
            // Below JawClosedOpenness squared length, the rotation is left alone, which avoids
            // LookRotation with a near-zero vector.
            if (toTarget.sqrMagnitude > JawClosedOpenness)
                transform.rotation = Quaternion.LookRotation(toTarget);
        }

        /// <summary>
        /// Plays one of three attack animations in turn and asks the policy whether the swipe
        /// lands. The check uses the pass line at eye height and the swipe's instant as a fraction
        /// of the LiftEntrySampleMeters pass. Hits stop counting once MaxHits is reached.
        /// </summary>
        private void LungeSwipe(int index, PlayerControllerB target, Vector3 strike, Vector3 passEnd, float lineY)
        {
            PlayAttackAnimationClientRpc(index % 3);
            float instant = PassengerLungePolicy.SwipeInstant(index, _lungeSwipeCount);
            Vector3 position = transform.position;
            // Without a target, the eye is placed on the line height at the body's position, so
            // the log still has values.
            Vector3 eye = target != null ? LungeTargetEye(target) : new Vector3(position.x, lineY, position.z);
            Vector3 pass = passEnd - strike;
            pass.y = 0f;
            Vector3 toEye = eye - strike;
            toEye.y = 0f;
            // Perpendicular horizontal distance from the eye to the pass line, used only in the
            // log. Example: pass (4,0,0) and toEye (1,0,3) give 3.
            float lateral = pass.sqrMagnitude > 0.0001f
                ? Vector3.Cross(pass.normalized, toEye).magnitude
                : toEye.magnitude;
            // A hit counts toward MaxHits even when the configured damage is 0.
            bool lands = target != null && !target.isPlayerDead && target.isPlayerControlled &&
                         target.isInsideFactory &&
                         _lungeHits < PassengerLungePolicy.MaxHits(_lungeSwipeCount) &&
                         PassengerLungePolicy.SwipeLands(
                             new LungeVec(strike.x, lineY, strike.z),
                             new LungeVec(passEnd.x, lineY, passEnd.z),
                             instant / LiftEntrySampleMeters, Vec(eye));
            int damage = lands ? _lungeSettings.SwipeDamage : 0;
            if (lands)
            {
                _lungeHits++;
                if (damage > 0)
                {
                    // Knockback is 8 along the pass plus 2 upward, so a pass along +x gives
                    // (8,2,0); a pass with no horizontal length uses the body's forward.
                    Vector3 force = (pass.sqrMagnitude > 0.0001f ? pass.normalized : transform.forward) * 8f +
                                    Vector3.up * 2f;
                    ApplyClawDamageClientRpc(target.playerClientId, damage, force, VictimRpc.TargetOwner(target));
                    _lungeDamageDealt += damage;
                }
            }
            LogLunge($"Lunge swipe id={_lungeId} n={index + 1}/{_lungeSwipeCount} t={instant:F2} {(lands ? "hit" : "miss")} " +
                     $"dist={HorizontalDistance(position, eye):F2} lateral={lateral:F2} dy={eye.y - lineY:F2} damage={damage}");
        }

        /// <summary>
        /// Clears the emergence flag before the vanish audio.
        /// </summary>
        private void AnnounceLungeVanish(Vector3 position)
        {
            _phaseEmergenceAnnounced = false;
            AnnounceVanishAudio(position);
        }
    }
}
