/*
 * Plans, checks, runs and ends the ghost's lunge on the server, and plays the replicated lunge on
 * every peer each frame. The planners pick a start point and test the flight line with
 * LungeLineFailure, which checks each leg through LungeSegmentClear (room, swept body, landing,
 * then closed doors). HauntingLunge hops hidden to the chosen start, calls BeginLunge and waits
 * until _lungeActive clears. EndLunge or AbortLunge then reset the run state. Every phase change
 * goes out through PublishLunge into the _lungeNet snapshot, and TickLungePresentation reads it on
 * each peer to drive position, yaw, animation, hiding, eye flare and dissolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PriveZa.Patches;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Dawn;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using PriveZa.AI;
using Unity.Netcode;

namespace PriveZa.AI
{
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Returns null when a lunge from start toward target can be flown, otherwise a short
        /// reason. strike and passEnd come from the policy and are set before any check, so callers
        /// receive them even when the line fails.
        /// </summary>
        private string LungeLineFailure(Vector3 start, Vector3 target, out Vector3 strike, out Vector3 passEnd)
        {
            strike = Vec(PassengerLungePolicy.StrikePoint(Vec(start), Vec(target)));
            passEnd = Vec(PassengerLungePolicy.PassEndPoint(Vec(start), Vec(target)));
            if (agent == null) return "no agent";
            // Each point must lie within 1 m of the NavMesh in the agent's areas. Only the sampled
            // height is kept, so x and z stay where the policy put them.
            if (!NavMesh.SamplePosition(strike, out NavMeshHit strikeHit, 1f, agent.areaMask))
                return "strike point off the NavMesh";
            if (!NavMesh.SamplePosition(passEnd, out NavMeshHit passHit, 1f, agent.areaMask))
                return "pass end off the NavMesh";
            strike.y = strikeHit.position.y;
            passEnd.y = passHit.position.y;
            // Only the horizontal length of the pass counts. A strike and pass end 0.6 m apart is
            // rejected as degenerate.
            Vector3 dir = passEnd - strike;
            dir.y = 0f;
            if (dir.magnitude < 1f)
                return $"degenerate pass {dir.magnitude:F2}m";
            // Both legs allow players in the way, because the lunge is aimed at one. The flight
            // leg runs from start to strike, and the pass leg runs from strike onward.
            if (!LungeSegmentClear(start, strike, throughPlayers: true, out string flightBlocker))
                return "flight " + flightBlocker;
            // The pass check runs 1 m past the pass end so the body also has room beyond it. For
            // example, a 3 m pass along +x is checked over 4 m.
            Vector3 dissolveEnd = passEnd + dir.normalized * 1f;
            if (!LungeSegmentClear(strike, dissolveEnd, throughPlayers: true, out string passBlocker))
                return "pass+clearance " + passBlocker;
            return null;
        }

        /// <summary>
        /// Snaps to the nearest NavMesh point within 1 m. With no agent, or no nearby mesh, it
        /// returns the input unchanged.
        /// </summary>
        private Vector3 LungeNavPoint(Vector3 point)
        {
            if (agent != null && NavMesh.SamplePosition(point, out NavMeshHit hit, 1f, agent.areaMask))
                return hit.position;
            return point;
        }

        /// <summary>
        /// Runs the room check and the swept body check in order, then the landing check, then the
        /// door probe, and stops at the first failure. The body sweep receives the inverse of
        /// throughPlayers.
        /// </summary>
        private bool LungeSegmentClear(Vector3 from, Vector3 to, bool throughPlayers, out string blocker)
        {
            // Cleared first so that a reason left by an earlier query is not reported. If neither
            // check leaves a reason, the fallback text below is used.
            _ghostRouteFailure = null;
            if (!(GhostRoomSegmentClear(from, to, throughPlayers)
                && GhostBodySweepClear(from, to, !throughPlayers)))
            {
                blocker = _ghostRouteFailure ?? "swept body blocked";
                return false;
            }
            // When players are allowed, the landing uses LungeArrivalFailure, which tolerates a
            // player standing there. Otherwise it uses plain ArrivalFailure with the same
            // arguments.
            blocker = throughPlayers ? LungeArrivalFailure(to)
                                     : ArrivalFailure(to, 0f, false);
            if (blocker != null)
            {
                blocker = "arrival " + blocker;
                return false;
            }
            return !LungeClosedDoorBetween(from, to, out blocker);
        }

        /// <summary>
        /// A lighter per-step test with no room check: a body sweep, then the lunge landing check,
        /// then the door probe. When the landing fails, the &amp;&amp; stops before the door probe,
        /// so the landing reason stays in blocker.
        /// </summary>
        private bool LungeStepClear(Vector3 from, Vector3 to, out string blocker)
        {
            _ghostRouteFailure = null;
            if (!GhostBodySweepClear(from, to, false))
            {
                blocker = _ghostRouteFailure ?? "swept body blocked";
                return false;
            }
            blocker = LungeArrivalFailure(to);
            return blocker == null && !LungeClosedDoorBetween(from, to, out blocker);
        }

        // Players may stand at a lunge landing; any other body there refuses it.
        private string LungeArrivalFailure(Vector3 point)
        {
            // Any result other than "player-body" is returned unchanged, including null for a free
            // point. Only a player-body refusal triggers the recheck below, which ignores players.
            string conditions = ArrivalFailure(point, 0f, false);
            if (conditions != "player-body")
                return conditions;
            GetPhaseBodyDimensions(out float radius, out float height);
            // The capsule is inset by DiveCrossFadeSeconds at both ends and on the radius. The
            // radius is floored at 0.1 and the top is kept no lower than the bottom. If the inset
            // were 0.1, a body of radius 0.5 and height 2 would give a bottom at 0.6, a top at 1.4
            // and a radius of 0.4.
            int count = Physics.OverlapCapsuleNonAlloc(
                point + Vector3.up * (radius + DiveCrossFadeSeconds),
                point + Vector3.up * Mathf.Max(radius + DiveCrossFadeSeconds,
                                                height - radius - DiveCrossFadeSeconds),
                Mathf.Max(0.1f, radius - DiveCrossFadeSeconds), _phaseClearanceHits, GhostPhysicalMask,
                QueryTriggerInteraction.Ignore);
            // Colliders in this ghost's own hierarchy and any collider under a PlayerControllerB
            // are skipped. The first other collider refuses the landing.
            for (int i = 0; i < count; i++)
            {
                Collider hit = _phaseClearanceHits[i];
                if (hit == null || hit.transform.IsChildOf(transform)) continue;
                if (hit.GetComponentInParent<PlayerControllerB>() != null) continue;
                return "occupied-body:" + hit.name;
            }
            return null;
        }

        /// <summary>
        /// Casts one ray, triggers included, from LungeDoorProbeHeight above from toward to. It
        /// reports the first enabled DoorLock that is locked, lacks an AnimatedObjectTrigger, or
        /// has a trigger whose boolValue is false. Segments shorter than JawClosedOpenness are not
        /// probed.
        /// </summary>
        private bool LungeClosedDoorBetween(Vector3 from, Vector3 to, out string blocker)
        {
            blocker = null;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < JawClosedOpenness) return false;
            Vector3 origin = from + Vector3.up * LungeDoorProbeHeight;
            int hitCount = Physics.RaycastNonAlloc(origin, delta / distance, _lungeDoorHits, distance, LungeDoorMask,
                QueryTriggerInteraction.Collide);
            // When the hit buffer is full, further hits may have been dropped, so the segment
            // counts as blocked rather than risk missing a door.
            if (hitCount >= _lungeDoorHits.Length) { blocker = "door probe buffer full"; return true; }
            for (int i = 0; i < hitCount; i++)
            {
                Collider surface = _lungeDoorHits[i].collider;
                DoorLock door = surface != null ? surface.GetComponentInParent<DoorLock>() : null;
                // Hits with no DoorLock in their parents, or with a disabled one, do not block.
                if (door == null || !door.isActiveAndEnabled) continue;
                AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
                if (door.isLocked || trigger == null || !trigger.boolValue)
                {
                    blocker = "closed door " + door.name;
                    return true;
                }
            }
            return false;
        }

        private void EndLungeBlocked(string blocker)
        {
            LogLunge($"Lunge segment blocked id={_lungeId}: {blocker}");
            EndLunge(PassengerLungeEndReason.SegmentBlocked);
        }

        // Reappear where the player can see him, on the player's floor and reachable by a path.
        private Vector3 PickLungeReappear(PlayerControllerB target)
        {
            // Scores every candidate first, then tries them best first until one has a ghost path
            // from the current position.
            Vector3 targetPosition = target.transform.position;
            Vector3 viewForward = GhostViewForward(target);
            Vector3 eye = target.gameplayCamera != null
                ? target.gameplayCamera.transform.position
                : targetPosition + Vector3.up * PuppetLookEyeHeight;
            // Candidates are stored at index ring * radiusCount + ri across 8 rings. With 3 radii,
            // ring 2 and radius 1 land in slot 7, so the point and score buffers must hold 8 ×
            // radiusCount entries.
            int radiusCount = PassengerLungePolicy.ReappearRadii.Length;
            for (int ring = 0; ring < 8; ring++)
            {
                for (int ri = 0; ri < radiusCount; ri++)
                {
                    int index = ring * radiusCount + ri;
                    LungeVec nudge = PassengerLungePolicy.ReappearOffset(viewForward.x, viewForward.z, ring, ri);
                    Vector3 candidate = targetPosition + new Vector3(nudge.X, 0f, nudge.Z);
                    // A candidate is on the floor only if NavMesh lies within 1 m and within 1.5 m
                    // of the target's height. Off-floor candidates keep their raw point and are
                    // scored as neither visible nor safe.
                    bool onFloor = NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1f, agent.areaMask)
                        && Mathf.Abs(hit.position.y - targetPosition.y) <= 1.5f;
                    if (onFloor) candidate = hit.position;
                    Vector3 fromTarget = candidate - targetPosition;
                    // Visible means an unobstructed line from the target's eye, or a fallback eye
                    // height, to the candidate's chest height. Safe also requires visible.
                    bool visible = onFloor
                        && !IsWorldPathBlocked(eye, candidate + Vector3.up * PhaseChestHeight, target);
                    bool safe = visible && ArrivalIsSafe(candidate, 0f, false);
                    _lungeReappearPoints[index] = candidate;
                    _lungeReappearScores[index] = PassengerLungePolicy.ReappearScore(
                        fromTarget.x, fromTarget.z, viewForward.x, viewForward.z, safe, visible);
                }
            }
            _ghostRouteQueries = 0;
            // Each chosen index is set to negative infinity so the next pass takes the next best.
            // The loop ends early when PickBest returns a negative index.
            for (int attempt = 0; attempt < _lungeReappearScores.Length; attempt++)
            {
                int best = PassengerLungePolicy.PickBest(_lungeReappearScores);
                if (best < 0) break;
                _lungeReappearScores[best] = float.NegativeInfinity;
                Vector3 point = _lungeReappearPoints[best];
                if (TryGhostNativePath(transform.position, point, out NavMeshPath _))
                {
                    Vector3 offset = point - targetPosition;
                    offset.y = 0f;
                    LogLunge($"Lunge reappear id={_lungeId} dist={offset.magnitude:F1} view-angle={Vector3.Angle(viewForward, offset):F0}");
                    return point;
                }
            }
            // When no candidate has a path, the ghost reappears where it already is.
            Vector3 stay = transform.position - targetPosition;
            stay.y = 0f;
            LogLunge($"Lunge reappear id={_lungeId}: no candidate, staying where he is dist={stay.magnitude:F1} "
                + $"view-angle={Vector3.Angle(viewForward, stay):F0}");
            return transform.position;
        }

        /// <summary>
        /// Only the server publishes. The local phase fields update even before spawn, but the
        /// network variable is written only once spawned. Sequence counts up from the last
        /// published value so peers can detect each new snapshot.
        /// </summary>
        private void PublishLunge(PassengerLungePhase phase, Vector3 from, Vector3 to, float duration,
            PassengerLungeEndReason reason = PassengerLungeEndReason.None)
        {
            if (!IsServer) return;
            _lungePhase = phase;
            _lungePhaseStart = LungeClock;
            _lungePhaseDuration = duration;
            _lungePublishedYaw = transform.eulerAngles.y;
            _lungeYawPublishedAt = Time.time;
            var net = new PassengerLungeNet
            {
                Phase = (byte)phase,
                EndReason = (byte)reason,
                Sequence = _lungeNet.Value.Sequence + 1,
                LungeId = _lungeId,
                TargetSlot = phase == PassengerLungePhase.None && reason != PassengerLungeEndReason.Impact
                    ? -1
                    : _lungeTargetSlot,
                From = from,
                To = to,
                Yaw = _lungePublishedYaw,
                Duration = duration,
                StartTime = _lungePhaseStart,
                LineY = _lungeLineY,
                ClipHold = _lungeClipHold
            };
            if (IsSpawned)
                _lungeNet.Value = net;
        }

        /// <summary>
        /// Yaw is recorded locally on any peer. Only a spawned server bumps Sequence and rewrites
        /// the snapshot, leaving every other field unchanged.
        /// </summary>
        private void PublishLungeYaw()
        {
            _lungePublishedYaw = transform.eulerAngles.y;
            _lungeYawPublishedAt = Time.time;
            if (!IsServer || !IsSpawned) return;
            PassengerLungeNet net = _lungeNet.Value;
            net.Sequence++;
            net.Yaw = _lungePublishedYaw;
            _lungeNet.Value = net;
        }

        /// <summary>
        /// Server only, and it runs once per lunge because _lungeActive is cleared first. Later
        /// steps depend on this order: the hidden state is read before the None phase is published,
        /// and the fields are reset only after logging.
        /// </summary>
        private void EndLunge(PassengerLungeEndReason reason)
        {
            if (!IsServer || !_lungeActive) return;
            _lungeActive = false;
            _lungeRoutine = null;
            PassengerLungePhase phase = _lungePhase;
            // Reads whether the body was hidden from the phase as it stood at the moment of
            // ending.
            bool wasHidden = PassengerLungePolicy.Derive(phase, LungePhaseElapsed(), _lungePhaseDuration).Hidden;
            CancelClawAttack();
            // The ghost jumps back to _lungeStart only when both the phase and the end reason call
            // for it.
            bool restoreStart = PassengerLungePolicy.RestoresAtStart(phase) && PassengerLungePolicy.RestoresAgent(reason);
            if (restoreStart)
                transform.position = _lungeStart;
            // A reveal lunge that is still visible is hidden again at a NavMesh-snapped point when
            // the policy allows it.
            if (_lungeFromReveal && _transit.Value.Mode != TransitMode.Hidden && PassengerLungePolicy.ReconcealsOnEnd(phase, reason))
                ReconcealRevealLunge(LungeNavPoint(transform.position));
            // Read after the reconceal above, so it reflects any hiding just done.
            bool concealed = _lungeFromReveal && _transit.Value.Mode == TransitMode.Hidden;
            if (PassengerLungePolicy.RestoresAgent(reason) && !concealed)
            {
                // The agent is returned to the NavMesh only if the position was reset or the agent
                // is not ready.
                if (restoreStart || !AgentReady)
                    ReturnAgentToNavMesh(transform.position, _lungeStart);
            }
            moveTowardsDestination = _lungeSavedMove;
            Vector3 end = transform.position;
            // An Impact end publishes a line from the dive launch to the end point. Every other
            // reason publishes a zero-length line at the end point.
            Vector3 from = reason == PassengerLungeEndReason.Impact ? _diveLaunch : end;
            // Set to NaN before publishing, so the final snapshot carries no fixed line height or
            // clip hold.
            _lungeLineY = _lungeClipHold = float.NaN;
            PublishLunge(PassengerLungePhase.None, from, end, 0f, reason);
            EndLungePresentation();
            float cooldown = PassengerLungePolicy.CooldownAfter(reason, _lungeSettings.CooldownSeconds);
            _lungeCooldownUntil = Time.time + cooldown;
            // Emergence audio plays only if the body was hidden, is not concealed now, and the
            // lunge did not end by death, despawn or round reset.
            if (wasHidden && !concealed
                && reason != PassengerLungeEndReason.Died
                && reason != PassengerLungeEndReason.Despawned
                && reason != PassengerLungeEndReason.RoundReset)
                AnnounceEmergenceAudio(end);
            // The hit and damage figures are logged only when no dive is active.
            string stats = _diveActive
                ? ""
                : $" hits={_lungeHits}/{_lungeSwipeCount} damage={_lungeDamageDealt}"
                  + (_lungeTargetTeleported ? " target=teleported" : "");
            LogLunge($"Lunge end id={_lungeId} reason={reason} phase={phase}{stats} "
                + $"at={end:F2} cooldown={cooldown:F1}{(concealed ? " concealed" : "")}");
            EndDiveBookkeeping(reason);
            _lungeTarget = null;
            _lungeTargetSlot = -1;
            _lungeFromReveal = _lungeStartsHidden = _lungeTargetTeleported = false;
            _lungeSwipeCount = _lungeSwipesDone = _lungeHits = _lungeDamageDealt = 0;
        }

        /// <summary>
        /// Refused while a dive is committing or a reconceal is running. The routine reference is
        /// cleared and the coroutine stopped before EndLunge runs.
        /// </summary>
        private void AbortLunge(PassengerLungeEndReason reason)
        {
            if (!IsServer || !_lungeActive || _diveCommitting || _lungeReconcealing) return;
            Coroutine routine = _lungeRoutine;
            _lungeRoutine = null;
            if (routine != null)
                StopCoroutine(routine);
            EndLunge(reason);
        }

        internal static void ResetLungeRoundState()
        {
            // Runs for every PoltergeistAI in the scene. The abort has effect only on the server,
            // while the presentation, dive and run state are cleared on every instance. The dive
            // round cap is reset last.
            PoltergeistAI[] ghosts = FindObjectsByType<PoltergeistAI>(FindObjectsSortMode.None);
            for (int i = 0; i < ghosts.Length; i++)
            {
                if (ghosts[i] == null) continue;
                ghosts[i].AbortLunge(PassengerLungeEndReason.RoundReset);
                ghosts[i].EndLungePresentation();
                ghosts[i].ResetDiveState();
                ghosts[i].ClearLungeRunState();
            }
            PassengerDiveRoundCap.Reset();
        }

        /// <summary>
        /// Clears the per-run flags and counters only. Target and cooldown are left as they are.
        /// </summary>
        private void ClearLungeRunState()
        {
            _lungeFromReveal = _lungeStartsHidden = _lungeReconcealing = _lungeTargetTeleported = false;
            _lungeLineY = _lungeClipHold = float.NaN;
            _lungeSwipeCount = _lungeSwipesDone = _lungeHits = _lungeDamageDealt = 0;
        }

        /// <summary>
        /// Server only. If the replicated snapshot still shows an active phase after the reset, a
        /// None snapshot with reason Despawned is published so peers stop presenting it.
        /// </summary>
        private void ResetLungeOnServerSpawn()
        {
            if (!IsServer) return;
            AbortLunge(PassengerLungeEndReason.Despawned);
            ResetDiveState();
            ClearLungeRunState();
            _lungeTarget = null;
            _lungeTargetSlot = -1;
            PassengerLungeNet net = _lungeNet.Value;
            var phase = (PassengerLungePhase)net.Phase;
            if (!PassengerLungePolicy.Active(phase)) return;
            LogLunge($"Lunge id={net.LungeId} snapshot cleared at spawn: phase={phase}");
            Vector3 here = transform.position;
            PublishLunge(PassengerLungePhase.None, here, here, 0f, PassengerLungeEndReason.Despawned);
        }

        /// <summary>
        /// Records the reason in slot 15 of _ghostChoiceReasons. The planned seconds go into
        /// _hauntEmergenceSeconds, or NaN on failure.
        /// </summary>
        private bool TryPlanRevealLunge(float revealMax, out RevealLungePlan plan)
        {
            plan = default;
            string failure = RevealLungePlanFailure(revealMax, ref plan);
            _ghostChoiceReasons[15] = failure ?? "ready";
            _hauntEmergenceSeconds[15] = failure == null ? plan.PlannedSeconds : float.NaN;
            return failure == null;
        }

        /// <summary>
        /// Checks run in this order: availability, enabled, not already running, cooldown, and
        /// target eligibility. The start search comes after them.
        /// </summary>
        private string RevealLungePlanFailure(float revealMax, ref RevealLungePlan plan)
        {
            if (Cfg == null || agent == null) return "unavailable";
            PassengerLungeSettings lunge = LungeSettingsNow();
            if (!lunge.Enabled) return "lunge disabled";
            if (_lungeActive) return "lunge running";
            if (Time.time < _lungeCooldownUntil)
                return $"lunge cooldown {_lungeCooldownUntil - Time.time:F1}s";

            PlayerControllerB target = targetPlayer;
            if (!WallTargetEligible(target)) return "no eligible target";

            Vector3 targetPosition = target.transform.position;
            Vector3 myPosition = transform.position;
            Vector3 viewForward = GhostViewForward(target);

            // Slot 0 is the current position, scored 0 when usable. Ring starts score minus their
            // distance from the ghost, so a usable current position beats every ring start, and
            // nearer ring starts beat farther ones.
            int startIndex = 0;
            _revealLungeStarts[startIndex] = myPosition;
            _revealLungeScores[startIndex++] = RevealLungeStartUsable(myPosition, target, in lunge, out _)
                ? 0f
                : float.NegativeInfinity;
            // Eight directions 45° apart, starting from the target's view forward, with one start
            // per ring fraction between MinRange and MaxRange. With a range of 4 to 10 m, fraction
            // 0.5 gives a start 7 m out. Slots needed are 1 + 8 × fractions.
            for (int ring = 0; ring < 8; ring++)
            {
                Vector3 outward = Quaternion.Euler(0f, ring * 45f, 0f) * viewForward;
                for (int fi = 0; fi < RevealLungeRingFractions.Length; fi++)
                {
                    float startDistance = lunge.MinRange
                        + (lunge.MaxRange - lunge.MinRange) * RevealLungeRingFractions[fi];
                    Vector3 candidate = targetPosition + outward * startDistance;
                    bool accepted = NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1f, agent.areaMask);
                    if (accepted) candidate = hit.position;
                    accepted = accepted && RevealLungeStartUsable(candidate, target, in lunge, out _);
                    _revealLungeStarts[startIndex] = candidate;
                    _revealLungeScores[startIndex++] = accepted
                        ? -Vector3.Distance(myPosition, candidate)
                        : float.NegativeInfinity;
                }
            }

            string pickSummary = $"no start {lunge.MinRange:F0}-{lunge.MaxRange:F0} m in the worker's sight";
            // Tries at most the four best starts. pickSummary keeps the reason from the last
            // rejected one.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                int idx = PassengerLungePolicy.PickBest(_revealLungeScores);
                if (idx < 0) break;
                _revealLungeScores[idx] = float.NegativeInfinity;
                Vector3 chosenStart = _revealLungeStarts[idx];

                string line = LungeLineFailure(chosenStart, targetPosition, out _, out _);
                if (line != null)
                {
                    pickSummary = "line blocked: " + line;
                    continue;
                }

                // Staying at slot 0 costs no hidden travel time.
                float hopSeconds = idx == 0
                    ? 0f
                    : HallwayCrossPolicy.HiddenTravelSeconds(Vector3.Distance(myPosition, chosenStart));
                float plannedSeconds = PassengerLungePolicy.RevealPlannedSeconds(hopSeconds, DoorwayLandingReach);
                // Written as a negated <=, so a NaN planned time is also rejected. The epsilon
                // allows a slight overrun of revealMax.
                if (!(plannedSeconds <= revealMax + FlightOffsetWriteEpsilon))
                {
                    pickSummary = $"over the reveal cap: {plannedSeconds:F2}s";
                    continue;
                }

                plan = new RevealLungePlan
                {
                    Target = target,
                    Start = chosenStart,
                    HopSeconds = hopSeconds,
                    PlannedSeconds = plannedSeconds,
                    Settings = lunge
                };
                return null;
            }
            return pickSummary;
        }

        /// <summary>
        /// A start is usable when it is within 0.8 m of the target's height, in horizontal range,
        /// visible from the target's eye at chest height, and safe to land on. distance is set even
        /// on failure so callers can report it.
        /// </summary>
        private bool RevealLungeStartUsable(Vector3 point, PlayerControllerB target, in PassengerLungeSettings settings, out float distance)
        {
            Vector3 targetPosition = target.transform.position;
            distance = HorizontalDistance(point, targetPosition);
            if (Mathf.Abs(point.y - targetPosition.y) > 0.8f
                || !PassengerLungePolicy.InRange(distance, settings.MinRange, settings.MaxRange))
                return false;
            Vector3 eye = target.gameplayCamera != null
                ? target.gameplayCamera.transform.position
                : targetPosition + Vector3.up * PuppetLookEyeHeight;
            return !IsWorldPathBlocked(eye, point + Vector3.up * PhaseChestHeight, target)
                && ArrivalIsSafe(point, 0f, false);
        }

        /// <summary>
        /// Writes the choice reason but, unlike the reveal planner, sets no emergence seconds.
        /// </summary>
        private bool TryPlanVisibleLunge(out RevealLungePlan plan)
        {
            plan = default;
            string failure = VisibleLungePlanFailure(ref plan);
            _ghostChoiceReasons[15] = failure ?? "ready";
            return failure == null;
        }

        /// <summary>
        /// Uses the same gates as the reveal planner, but only from the current position, with no
        /// hop. The planned time adds 0.5 s to the policy value.
        /// </summary>
        private string VisibleLungePlanFailure(ref RevealLungePlan plan)
        {
            if (Cfg == null || agent == null) return "unavailable";
            PassengerLungeSettings lunge = LungeSettingsNow();
            if (!lunge.Enabled) return "lunge disabled";
            if (_lungeActive) return "lunge running";
            if (Time.time < _lungeCooldownUntil)
                return $"lunge cooldown {_lungeCooldownUntil - Time.time:F1}s";

            PlayerControllerB target = targetPlayer;
            if (!WallTargetEligible(target)) return "no eligible target";

            Vector3 myPosition = transform.position;
            if (!RevealLungeStartUsable(myPosition, target, in lunge, out float distance))
                return $"not {lunge.MinRange:F0}-{lunge.MaxRange:F0} m in the worker's sight on its floor (at {distance:F1} m)";

            string line = LungeLineFailure(myPosition, target.transform.position, out _, out _);
            if (line != null) return "line blocked: " + line;

            plan = new RevealLungePlan
            {
                Target = target,
                Start = myPosition,
                HopSeconds = 0f,
                PlannedSeconds = PassengerLungePolicy.RevealPlannedSeconds(0f, DoorwayLandingReach) + 0.5f,
                Settings = lunge
            };
            return null;
        }

        private IEnumerator HauntingLunge(RevealLungePlan plan)
        {
            _lungeFlew = false;
            // Travels hidden to the start only when more than 0.3 m away.
            if (Vector3.Distance(transform.position, plan.Start) > 0.3f)
            {
                yield return GhostHiddenTravel(plan.Start);
                if (!GhostCanContinue)
                {
                    LogGhost("haunting lunge: target out of reach after the hop; staying hidden");
                    yield break;
                }
            }

            PlayerControllerB target = targetPlayer;
            // The target or the geometry may have changed during the hop, so the start is checked
            // again before committing.
            if (target != plan.Target
                || !RevealLungeStartUsable(transform.position, target, in plan.Settings, out float distance))
            {
                LogGhost("haunting lunge: start no longer usable after the hop; staying hidden");
                yield break;
            }

            RememberGhostTarget(target, "lunge");
            _ghostPattern = GhostPattern.Lunge;
            _hauntAnchor = _prePhasePosition = transform.position;
            BeginLunge(target, distance, in plan.Settings);
            // Waits a frame at a time for EndLunge to clear _lungeActive, and leaves early if the
            // haunting is no longer alive.
            while (_lungeActive)
            {
                yield return null;
                if (!HauntingAlive) yield break;
            }

            // Three outcomes follow: reconcealed by the haunt, still hidden because the lunge
            // ended before materializing, or cut short while visible.
            if (_hauntReconcealed)
            {
                _ghostOutcome = _lungeFlew
                    ? "lunge completed; hidden again"
                    : "lunge ended before its materialize; hidden again";
                LogGhost(_ghostOutcome);
                yield break;
            }
            if (_transit.Value.Mode == TransitMode.Hidden)
            {
                _ghostPattern = GhostPattern.Haunting;
                LogGhost("haunting lunge: ended before its materialize; staying hidden");
                yield break;
            }
            _ghostOutcome = "lunge cut short in the open; visible recovery";
            LogGhost(_ghostOutcome);
        }

        /// <summary>
        /// Leaves concealment: phase off, behaviour state 1, and a zero-duration None transit at
        /// the given point.
        /// </summary>
        private void LeaveRevealConcealment(Vector3 at)
        {
            _phaseActive = false;
            SwitchToBehaviourState(1);
            PublishTransit(TransitMode.None, at, at, 0f, default, default, default, default);
        }

        /// <summary>
        /// Undoes LeaveRevealConcealment: phase on, behaviour state 2, then moves to anchor and
        /// conceals there.
        /// </summary>
        private void ReconcealRevealLunge(Vector3 anchor)
        {
            _moveTowardsDestinationBeforePhase = false;
            _phaseActive = true;
            SwitchToBehaviourState(2);
            transform.position = anchor;
            ConcealHaunt(anchor);
        }

        // ---- presentation -------------------------------------------------------
        private void TickLungePresentation()
        {
            // Runs every frame on every peer. An unspawned object only ends any presentation still
            // running.
            if (!IsSpawned)
            {
                if (_lungePresenting) EndLungePresentation();
                return;
            }

            // Looks up the flight clip once the animator is ready, and caches the result.
            ResolveLungeFlightClip();
            PassengerLungeNet net = _lungeNet.Value;
            TickPossessionImpactEvent(net);
            var phase = (PassengerLungePhase)net.Phase;

            // When the snapshot goes inactive or the ghost is dead, non-owners snap to the final
            // pose once before the presentation ends.
            if (isEnemyDead || !PassengerLungePolicy.Active(phase))
            {
                if (!_lungePresenting) return;
                if (!IsOwner && !isEnemyDead)
                    SnapReplicatedPose(net.To, net.Yaw);
                EndLungePresentation();
                return;
            }

            double elapsed = LungeClock - net.StartTime;
            // A new lunge id restarts presentation with the phase set to None, so the first tick
            // counts as a phase change.
            if (!_lungePresenting || net.LungeId != _lungePresentedId)
            {
                _lungePresenting = true;
                _lungePresentedId = net.LungeId;
                _lungePresentedPhase = PassengerLungePhase.None;
            }

            bool phaseChanged = phase != _lungePresentedPhase;
            _lungePresentedPhase = phase;

            // Derived from the shared lunge clock and the snapshot's start time, so all peers
            // compute the same progress.
            PassengerLungeView view = PassengerLungePolicy.Derive(phase, elapsed, net.Duration);

            if (phaseChanged)
            {
                if (phase == PassengerLungePhase.Dive) StartDiveAnimation(elapsed);
                else StopDiveAnimation();
            }
            TickLungeScream(phase, net.LungeId, elapsed);

            // Non-owners place the body by interpolating From to To. Yaw eases at a fixed rate
            // during Dive and snaps in other phases or on a phase change.
            if (!IsOwner)
            {
                transform.position = serverPosition = Vector3.Lerp(net.From, net.To, view.Progress);
                Quaternion target = Quaternion.Euler(0f, net.Yaw, 0f);
                float slew = phase == PassengerLungePhase.Dive ? DiveYawEaseDegreesPerSecond : 0f;
                transform.rotation = slew > 0f && !phaseChanged
                    ? Quaternion.RotateTowards(transform.rotation, target, slew * Time.deltaTime)
                    : target;
            }

            // Afterimages are spawned once per lunge id and start time; StartLungeDissolve ignores
            // repeats.
            if (phase == PassengerLungePhase.Dissolve)
                StartLungeDissolve(net.LungeId, net.StartTime, elapsed);

            TickLungeAnimation(
                PassengerLungePolicy.AnimationFor(phase, PassengerLungePolicy.LineFixed(net.LineY)),
                elapsed, net.ClipHold);
            SetLungeHidden(view.Hidden);
            TickLungeEyeFlare(PassengerLungePolicy.EyeFlare(
                phase, elapsed, net.Duration,
                PassengerLungePolicy.IsPassDissolve(phase, net.ClipHold)));
            TickBodyDissolve();
        }

        /// <summary>
        /// Returns -1 for no override. A hidden view returns 1 unless the merged renderers are
        /// already hidden.
        /// </summary>
        private float LungeBodyFade()
        {
            if (!_lungePresenting || !IsSpawned || isEnemyDead) return -1f;
            PassengerLungeNet net = _lungeNet.Value;
            var phase = (PassengerLungePhase)net.Phase;
            if (!PassengerLungePolicy.Active(phase)) return -1f;
            PassengerLungeView view = PassengerLungePolicy.Derive(
                phase, LungeClock - net.StartTime, net.Duration);
            if (view.Hidden) return _mergedRenderersHidden ? -1f : 1f;
            return view.Fade;
        }

        /// <summary>
        /// Lift applies only in phases that lift the body and only when the snapshot has a fixed
        /// line height.
        /// </summary>
        private bool TryLungeBodyLift(out float lift)
        {
            lift = 0f;
            if (!_lungePresenting || isEnemyDead) return false;
            PassengerLungeNet net = _lungeNet.Value;
            if (!PassengerLungePolicy.LiftsBody((PassengerLungePhase)net.Phase)
                || !PassengerLungePolicy.LineFixed(net.LineY)) return false;
            lift = PassengerLungePolicy.BodyLift(net.LineY, transform.position.y);
            return true;
        }

        private void StartLungeDissolve(int lungeId, double startTime, double elapsed)
        {
            // The lunge id and start time pair ensures afterimages spawn once per dissolve, and
            // only once they are due.
            if ((lungeId == _lungeAfterimageId && startTime == _lungeAfterimageStarted)
                || !RevealHauntPolicy.AfterimagesDue(elapsed)) return;

            _lungeAfterimageId = lungeId;
            _lungeAfterimageStarted = startTime;
            SpawnDissolveAfterimages(elapsed);
        }

        private void ResolveLungeFlightClip()
        {
            // _lungeFlightClipKnown is 0 until resolved, then 1 if present or -1 if absent. The
            // lookup waits for an initialized animator with a controller.
            if (_lungeFlightClipKnown != 0 || creatureAnimator == null
                || !creatureAnimator.isInitialized || creatureAnimator.runtimeAnimatorController == null)
                return;
            AnimationClip[] clips = creatureAnimator.runtimeAnimatorController.animationClips;
            var names = new string[clips != null ? clips.Length : 0];
            AnimationClip flightClip = null;
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = clips[i] != null ? clips[i].name : null;
                if (flightClip == null && string.Equals(names[i], "lunge_flight", StringComparison.OrdinalIgnoreCase)) flightClip = clips[i];
            }
            // Takes the first clip named lunge_flight, ignoring case. The animator must also
            // report the state on layer 0 and the policy must accept the clip name list.
            bool known = flightClip != null
                && PassengerLungePolicy.LungeFlightClipPresent(creatureAnimator.HasState(0, LungeFlightStateHash), names);
            _lungeFlightClipKnown = known ? 1 : -1;
            if (!known)
            {
                LogLunge("bundle has no lunge_flight clip: the lunge stays on Idle and each swipe plays the attack chain");
                return;
            }
            _lungeFlightHoldSeconds = PassengerLungePolicy.LungeClipHoldSeconds(
                flightClip.length, flightClip.frameRate, flightClip.isLooping);
            LogLunge($"lunge_flight clip: length={flightClip.length:F2}s fps={flightClip.frameRate:F0} loop={flightClip.isLooping} "
                + $"hold={_lungeFlightHoldSeconds:F2}s contract={1.5333333f:F2}s");
            // The clip is still used when its length differs from 1.5333333 s by more than 0.02 s;
            // only a warning is logged.
            if (Mathf.Abs(flightClip.length - 1.5333333f) > 0.02f)
                Plugin.Log?.LogWarning($"[Passenger] lunge_flight is {flightClip.length:F2}s but this DLL expects "
                    + $"{1.5333333f:F2}s: the Passenger bundle and DLL do not match, "
                    + "so the lunge's strikes and arms are out of time. Reinstall the package so both come from one version.");
        }

        private void TickLungeAnimation(PassengerLungeAnim anim, double elapsed, float passEndSeconds)
        {
            _lungePresentedAnim = anim;
            // Idle stops the flight clip at once instead of cross-fading.
            if (anim == PassengerLungeAnim.Idle)
            {
                StopLungeFlightAnimation(instant: true);
                return;
            }
            if (!PassengerLungePolicy.AnimatesBody(anim) || isEnemyDead
                || creatureAnimator == null || !creatureAnimator.isInitialized
                || _lungeFlightClipKnown <= 0)
                return;
            // Each frame the state is scrubbed with PlayInFixedTime to a time derived from the
            // network clock, so the animation follows the lunge timing rather than running freely.
            float clipSeconds = PassengerLungePolicy.LungeClipSeconds(
                anim, elapsed, passEndSeconds, _lungeFlightHoldSeconds);
            creatureAnimator.PlayInFixedTime(LungeFlightStateHash, 0, clipSeconds);
            _lungeFlightAnimPlaying = true;
        }

        private void StopLungeFlightAnimation(bool instant)
        {
            // Acts only if TickLungeAnimation started the flight clip. If the animator is no
            // longer in that state, only the flag is cleared.
            if (!_lungeFlightAnimPlaying) return;
            _lungeFlightAnimPlaying = false;
            if (creatureAnimator == null || !creatureAnimator.isInitialized || isEnemyDead
                || !AnimatorPlaying(LungeFlightStateHash))
                return;
            if (instant) creatureAnimator.Play(IdleStateHash, 0, 0f);
            else creatureAnimator.CrossFadeInFixedTime(IdleStateHash, 0.15f, 0);
        }
    }
}
