/*
 * Runs a possession dive as a server coroutine and replicates the creature's transits. The dive
 * optionally vanishes and relocates, then moves the creature frame by frame along a fixed route
 * toward the victim, checking each step with capsule casts. At contact, CommitPossessionDive
 * either takes the possession or stores a refusal, which DiveAbort turns into a withdraw leg.
 * WithdrawPossessionDive swaps the running coroutine for DiveWithdrawRoutine, and both drivers use
 * a finally block plus the _lungeRoutine field to end a lunge left active. On the transit side,
 * PublishTransit writes a sequenced Transit network value on the server, OnTransitChanged and
 * TickTransitPresentation apply it, and BeginPhase with TickPhaseApproach walks the agent to a
 * phase entry before StartPhaseTraversal; ArrivalFailure is the landing test shared by dive steps,
 * phase arrivals and TryFindVanishReturn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PriveZa.AI
{
    /// <summary>
    /// Possession dive: traversal from the launch point to the victim and the impact checks.
    /// </summary>
    public partial class PoltergeistAI : EnemyAI, INoiseListener
    {
        /// <summary>
        /// Launch to impact. A refused impact ends in the withdraw leg.
        /// </summary>
        private IEnumerator PossessionDiveRoutine(bool relocate)
        {
            // The finally block runs when the iterator finishes or is disposed, including after
            // any early yield break, and ends a lunge that is still active while _lungeRoutine is
            // set; WithdrawPossessionDive clears that field before stopping this routine so that a
            // handover is not treated as a failure.
            try
            {
                // The target, settings and launch point are copied into locals at the start, so
                // later writes to these fields do not change the dive already under way.
                var victim = _lungeTarget;
                var settings = _diveSettings;
                var launch = _diveLaunch;
                IEnumerator end;
                // When relocating, the creature first plays a 0.35 s vanish at its lunge start,
                // and only then teleports to the launch point.
                if (relocate)
                {
                    PublishLunge(PassengerLungePhase.Vanish, _lungeStart, launch, 0.35f,
                        PassengerLungeEndReason.None);
                    AnnounceLungeVanish(_lungeStart);
                    // The lunge is re-checked after each frame, so the relocation can be cut
                    // short; the abort leg is then run inline by this coroutine.
                    while (LungePhaseElapsed() < 0.35f)
                    {
                        yield return null;
                        if (!LungeCanContinue(out var reason))
                        {
                            // DiveAbort is stepped by hand rather than started as its own
                            // coroutine, so the abort stays owned by the routine stored in
                            // _lungeRoutine.
                            end = DiveAbort(reason, "during the relocation");
                            while (end.MoveNext())
                            {
                                yield return end.Current;
                            }

                            yield break;
                        }
                    }

                    transform.position = launch;
                }

                // The route is computed once from the launch point; routeEnd may stop short of the
                // victim. When no route is found, the dive aborts as SegmentBlocked and uses
                // routeWhy as the logged cause.
                if (!DiveRouteFrom(launch, victim.transform.position, out var routeEnd, out var routeWhy))
                {
                    end = DiveAbort(PassengerLungeEndReason.SegmentBlocked, routeWhy);
                    while (end.MoveNext())
                    {
                        yield return end.Current;
                    }

                    yield break;
                }

                // The duration comes from the route length and the configured speed; a zero or
                // negative result means there is nothing to traverse, so the dive aborts.
                var seconds = PassengerDivePolicy.DiveSeconds(
                    Vector3.Distance(launch, routeEnd), settings.Speed);
                if (seconds <= 0f)
                {
                    end = DiveAbort(PassengerLungeEndReason.SegmentBlocked, "no route length");
                    while (end.MoveNext())
                    {
                        yield return end.Current;
                    }

                    yield break;
                }

                FaceLungeTarget();
                PublishLunge(PassengerLungePhase.Dive, launch, routeEnd, seconds,
                    PassengerLungeEndReason.None);
                // The emergence flag is cleared before the emergence audio is announced for the
                // new dive.
                _phaseEmergenceAnnounced = false;
                AnnounceEmergenceAudio(launch);
                LogLunge($"Possession dive id={_lungeId} duration={seconds:F2}s end={routeEnd:F2}");

                // The loop exits only when ImpactDue accepts the pair (progress, contact);
                // progress keeps its last value on frames where contact was found without moving.
                var progress = 0f;
                var contact = false;
                do
                {
                    yield return null;
                    if (!LungeCanContinue(out var reason))
                    {
                        end = DiveAbort(reason, "during the dive");
                        while (end.MoveNext())
                        {
                            yield return end.Current;
                        }

                        yield break;
                    }

                    // The victim may move; re-read the line every frame.
                    var diver = transform.position;
                    // Only the victim's position is read each frame. The spot the creature moves
                    // to still lies on the fixed launch-to-routeEnd line.
                    var diveVictim = victim.transform.position;
                    contact = PassengerDivePolicy.Contact(DiveVec(diver), DiveVec(diveVictim));
                    if (!contact)
                    {
                        // Progress is the elapsed time of the dive phase turned into a 0..1 flight
                        // fraction, and spot is the matching point on the route.
                        progress = PassengerLungePolicy.FlightProgress(LungePhaseElapsed(), seconds);
                        var spot = Vector3.Lerp(launch, routeEnd, progress);
                        // A Clear step moves the creature and rechecks contact from the new spot.
                        // A Victim step counts as contact only when Caught holds from the current,
                        // unmoved position. Any other result refuses the impact.
                        var step = DiveStepCheck(diver, spot, victim, out var stepWhy);
                        if (step == DiveStep.Clear)
                        {
                            transform.position = spot;
                            contact = PassengerDivePolicy.Contact(DiveVec(spot), DiveVec(diveVictim));
                        }
                        else if (step == DiveStep.Victim
                                 && PassengerDivePolicy.Caught(DiveVec(diver), DiveVec(diveVictim)))
                        {
                            contact = true;
                        }
                        else
                        {
                            // When the step check gave no reason, a fixed text is logged in its
                            // place.
                            end = DiveAbort(PassengerLungeEndReason.ImpactRefused,
                                stepWhy ?? "worker's body short of reach");
                            while (end.MoveNext())
                            {
                                yield return end.Current;
                            }

                            yield break;
                        }
                    }

                    FaceLungeTarget();
                    // The yaw is republished only when ShouldPublishYaw accepts the change since
                    // the last published yaw and the time that has passed since then.
                    if (PassengerLungePolicy.ShouldPublishYaw(_lungePublishedYaw, transform.eulerAngles.y,
                            Time.time - _lungeYawPublishedAt))
                    {
                        PublishLungeYaw();
                    }
                } while (!PassengerDivePolicy.ImpactDue(progress, contact));

                // On success, CommitPossessionDive calls EndLunge(Impact), which is expected to
                // clear _lungeActive. Otherwise it leaves _diveRefusal and _diveRefusalWhy set for
                // the abort below.
                CommitPossessionDive(victim);
                if (!_lungeActive)
                {
                    yield break;                    // possession taken
                }

                end = DiveAbort(_diveRefusal, _diveRefusalWhy);
                while (end.MoveNext())
                {
                    yield return end.Current;
                }
            }
            finally
            {
                // A warning here marks a dive routine that ended while its lunge was still active
                // and still owned, for example one disposed mid-flight; the lunge is then closed
                // as SegmentBlocked.
                if (_lungeActive && _lungeRoutine != null)
                {
                    Plugin.Log?.LogWarning(
                        $"[Passenger] Possession dive id={_lungeId} routine stopped unexpectedly; ending it.");
                    EndLunge(PassengerLungeEndReason.SegmentBlocked);
                }
            }
        }

        /// <summary>
        /// Impact: checks the victim once more and asks for the possession; a refusal
        /// is stored for the withdraw leg.
        /// </summary>
        private void CommitPossessionDive(PlayerControllerB victim)
        {
            // The method does nothing off the server or when no dive lunge is running.
            if (!IsServer || !_lungeActive || !_diveActive)
            {
                return;
            }

            var at = transform.position;
            var reason = PassengerLungeEndReason.ImpactRefused;
            string why = null;
            // The checks run in order and the first one that fails decides the reason: the victim
            // is gone or no longer targetable inside, then out of reach, then out of sight, then
            // behind a closed door, then behind another live player. Only when all of these pass
            // are the possession gate and the round cap consulted.
            if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled
                || !PlayerIsTargetable(victim, false, false, true)
                || !victim.isInsideFactory || TargetInShipSafety(victim))
            {
                reason = PassengerLungeEndReason.TargetLost;
                why = "worker no longer valid or inside";
            }
            else if (!PassengerDivePolicy.Caught(DiveVec(at), DiveVec(victim.transform.position)))
            {
                reason = PassengerLungeEndReason.TargetLost;
                why = "worker out of reach at the impact";
            }
            else if (!DiveSightClear(victim))
            {
                reason = PassengerLungeEndReason.SegmentBlocked;
                why = "no line of sight to the worker at the impact";
            }
            else if (LungeClosedDoorBetween(at, victim.transform.position, out var sealedDoor))
            {
                reason = PassengerLungeEndReason.SegmentBlocked;
                why = $"{sealedDoor} between him and the worker at the impact";
            }
            else if (DiveOtherPlayerBetween(at, victim, out var otherWorker))
            {
                reason = PassengerLungeEndReason.SegmentBlocked;
                why = $"{otherWorker} between him and the worker at the impact";
            }
            else
            {
                // PossessionGateRefusal returns null when possession is allowed; its refusals keep
                // the default ImpactRefused reason. The per-worker round cap is checked only after
                // the gate has passed.
                why = PossessionGateRefusal(victim);
                if (why == null
                    && !PassengerDiveRoundCap.Allows(victim.playerClientId, _diveSettings.MaxPerWorkerPerRound))
                {
                    why = "per-round possession cap";
                }
            }

            // A refusal is only recorded here; PossessionDiveRoutine reads it back and runs the
            // withdraw leg.
            if (why != null)
            {
                _diveRefusal = reason;
                _diveRefusalWhy = why;
                return;
            }

            // While BeginPossession runs, _diveCommitting makes WithdrawPossessionDive ignore
            // cancels. The finally block clears the flag even if BeginPossession throws.
            _diveCommitting = true;
            bool possessed;
            try
            {
                possessed = BeginPossession(victim);
            }
            finally
            {
                _diveCommitting = false;
            }

            if (!possessed)
            {
                _diveRefusal = PassengerLungeEndReason.ImpactRefused;
                _diveRefusalWhy = "the reservation refused";
                return;
            }

            // The round cap is recorded only for a possession that was actually taken.
            PassengerDiveRoundCap.Record(victim.playerClientId);
            LogLunge($"Possession dive impact id={_lungeId} victim={victim.playerUsername} at={at:F2}");
            EndLunge(PassengerLungeEndReason.Impact);
            // The agent is stopped after the lunge ends, so no leftover path moves the possessing
            // creature.
            moveTowardsDestination = false;
            StopAgentPath();
        }

        /// <summary>
        /// Abort: witnessed causes get the withdraw telegraph and reappear near the
        /// victim; the others end immediately.
        /// </summary>
        private IEnumerator DiveAbort(PassengerLungeEndReason reason, string why)
        {
            LogLunge($"Possession dive abort id={_lungeId} reason={reason}: {why}");
            // Only TargetLost, SegmentBlocked and ImpactRefused get the visible withdraw and
            // reappearance; every other reason ends the lunge at once.
            if (reason != PassengerLungeEndReason.TargetLost
                && reason != PassengerLungeEndReason.SegmentBlocked
                && reason != PassengerLungeEndReason.ImpactRefused)
            {
                EndLunge(reason);                 // torn-state causes never re-emerge
                yield break;
            }

            // The victim is read from _lungeTarget before waiting, so the reappearance spot is
            // chosen near the same worker even if that worker has since become invalid.
            var victim = _lungeTarget;
            var at = transform.position;
            var withdrawSeconds = PassengerLungePolicy.WithdrawSeconds(_lungeSettings);
            // The withdraw is published with matching from and to points, so it plays in place for
            // the policy's withdraw duration.
            PublishLunge(PassengerLungePhase.Withdraw, at, at, withdrawSeconds, PassengerLungeEndReason.None);
            AnnounceLungeVanish(at);
            // During the withdraw only the creature's own state is re-checked; if it can no longer
            // continue, the lunge ends with the reason that check reports.
            while (LungePhaseElapsed() < withdrawSeconds)
            {
                yield return null;
                if (!LungeCreatureCanContinue(out var ended))
                {
                    EndLunge(ended);
                    yield break;
                }
            }

            // The creature reappears near the victim only if that player is still alive,
            // controlled and inside; otherwise it stays at the withdraw point.
            var destination = victim != null && !victim.isPlayerDead
                && victim.isPlayerControlled && victim.isInsideFactory
                ? PickLungeReappear(victim)
                : at;
            // _lungeStart is passed as the second point to ReturnAgentToNavMesh along with the
            // chosen destination.
            ReturnAgentToNavMesh(destination, _lungeStart);
            FaceLungeTarget();
            // The lunge ends with the abort's original reason, not with the withdraw phase.
            EndLunge(reason);
        }

        /// <summary>
        /// Cancels a running dive into the withdraw leg. A cancel during the
        /// possession request (`_diveCommitting`) is ignored.
        /// </summary>
        private void WithdrawPossessionDive(PassengerLungeEndReason reason, string why)
        {
            // Cancels are dropped off the server, when no dive is running, during the possession
            // request, and when the dive is already withdrawing, so a second cancel cannot restart
            // the withdraw.
            if (!IsServer || !_lungeActive || !_diveActive || _diveCommitting
                || _lungePhase == PassengerLungePhase.Withdraw)
            {
                return;
            }

            // The field is cleared before StopCoroutine so that the stopped dive routine's finally
            // block sees no owner and does not end the lunge itself.
            var old = _lungeRoutine;
            _lungeRoutine = null;                 // retire, don't stop-and-forget the enumerator
            if (old != null)
            {
                StopCoroutine(old);
            }

            // The new withdraw routine becomes the owner that the finally-block guards check.
            _lungeRoutine = StartCoroutine(DiveWithdrawRoutine(reason, why));
        }

        /// <summary>
        /// The withdraw leg's driver, owning the `_lungeRoutine` guard's finally-clear.
        /// </summary>
        private IEnumerator DiveWithdrawRoutine(PassengerLungeEndReason reason, string why)
        {
            // This mirrors the dive routine: the abort is stepped inline, and the finally block
            // closes a lunge left active while this routine still owns _lungeRoutine.
            try
            {
                var end = DiveAbort(reason, why);
                while (end.MoveNext())
                {
                    yield return end.Current;
                }
            }
            finally
            {
                if (_lungeActive && _lungeRoutine != null)
                {
                    Plugin.Log?.LogWarning(
                        $"[Passenger] Possession dive id={_lungeId} withdraw stopped unexpectedly; ending it.");
                    EndLunge(PassengerLungeEndReason.SegmentBlocked);
                }
            }
        }

        /// <summary>
        /// Checks one dive step: the victim's body is expected contact, anything else
        /// in the body's span blocks the step.
        /// </summary>
        private DiveStep DiveStepCheck(Vector3 from, Vector3 to, PlayerControllerB victim, out string blocker)
        {
            // The result is Blocked, Victim or Clear; blocker carries the reason for Blocked and
            // may be null otherwise.
            var hitVictim = false;
            // Closed doors are checked first; on a hit, the door check has already written
            // blocker.
            if (LungeClosedDoorBetween(from, to, out blocker))
            {
                return DiveStep.Blocked;
            }

            // The capsule is built from the phase body dimensions, padded by the shared margin
            // constant; its radius never drops below 0.1.
            GetPhaseBodyDimensions(out var footHeight, out var headHeight);
            var feet = footHeight + DiveCrossFadeSeconds;
            var top = Mathf.Max(footHeight + DiveCrossFadeSeconds,
                headHeight - footHeight - DiveCrossFadeSeconds);
            var radius = Mathf.Max(0.1f, footHeight - DiveCrossFadeSeconds);

            var delta = to - from;
            var length = delta.magnitude;
            // Moves shorter than 0.003 skip the sweep, because the direction delta / length would
            // not be reliable; only the arrival test below applies to them.
            if (length >= 0.003f)
            {
                var count = Physics.CapsuleCastNonAlloc(from + Vector3.up * feet, from + Vector3.up * top,
                    radius, delta / length, _ghostMoveHits, length, GhostPhysicalMask,
                    QueryTriggerInteraction.Ignore);
                // A full hit buffer counts as blocked, since hits past the buffer's end could not
                // be inspected.
                if (count == _ghostMoveHits.Length)
                {
                    blocker = "capsule hit buffer full";
                    return DiveStep.Blocked;
                }

                for (var i = 0; i < count; i++)
                {
                    var hit = _ghostMoveHits[i].collider;
                    // The creature's own colliders are skipped.
                    if (hit == null || hit.transform.IsChildOf(transform))
                    {
                        continue;
                    }

                    // Hitting the victim is noted but the scan goes on, so anything else in the
                    // sweep still blocks the step.
                    if (hit.GetComponentInParent<PlayerControllerB>() == victim)
                    {
                        hitVictim = true;
                        continue;
                    }

                    blocker = "capsule blocker=" + hit.name + ", layer="
                              + LayerMask.LayerToName(hit.gameObject.layer);
                    return DiveStep.Blocked;
                }
            }

            // A sweep that touched the victim returns Victim without testing the landing spot.
            if (hitVictim)
            {
                return DiveStep.Victim;
            }

            // The landing test runs with zero player standoff and no visibility check, so only
            // bodies, structure, ship, turret and mine zones and recently blocked landings can
            // refuse the spot.
            blocker = ArrivalFailure(to, 0f, false);
            if (blocker == null)
            {
                return DiveStep.Clear;
            }

            // Only the "player-body" failure can be rescued; it may just mean the victim is
            // standing in the spot.
            if (blocker != "player-body")
            {
                return DiveStep.Blocked;
            }

            // The destination overlap is repeated so that each body can be identified: any
            // collider not belonging to the victim or the creature blocks, and otherwise the
            // player in the way was the victim.
            var count2 = Physics.OverlapCapsuleNonAlloc(to + Vector3.up * feet, to + Vector3.up * top, radius,
                _phaseClearanceHits, GhostPhysicalMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count2; i++)
            {
                var hit = _phaseClearanceHits[i];
                if (hit == null || hit.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (hit.GetComponentInParent<PlayerControllerB>() != victim)
                {
                    blocker = "occupied-body:" + hit.name;
                    return DiveStep.Blocked;
                }
            }

            return DiveStep.Victim;
        }

        /// <summary>
        /// A third live player inside the body's span between the creature and the
        /// victim is an obstacle.
        /// </summary>
        private bool DiveOtherPlayerBetween(Vector3 root, PlayerControllerB victim, out string blocker)
        {
            blocker = null;
            // Without a round object the check cannot see players, so it reports a blocker.
            var round = StartOfRound.Instance;
            if (round == null)
            {
                blocker = "round unavailable";
                return true;
            }

            GetPhaseBodyDimensions(out var footHeight, out var headHeight);
            var feet = footHeight + DiveCrossFadeSeconds;
            var top = Mathf.Max(footHeight + DiveCrossFadeSeconds,
                headHeight - footHeight - DiveCrossFadeSeconds);
            var radius = Mathf.Max(0.1f, footHeight - DiveCrossFadeSeconds);
            var delta = victim.transform.position - root;
            var length = delta.magnitude;
            // When the creature is almost on the victim (under 0.003), there is no span to sweep
            // and nothing can be between them.
            if (length < 0.003f)
            {
                return false;
            }

            // The sweep goes from the creature toward the victim's current position and is limited
            // to the round's player layer mask.
            var count = Physics.CapsuleCastNonAlloc(root + Vector3.up * feet, root + Vector3.up * top,
                radius, delta / length, _ghostMoveHits, length, round.playersMask,
                QueryTriggerInteraction.Ignore);
            if (count == _ghostMoveHits.Length)
            {
                blocker = "player hit buffer full";
                return true;
            }

            for (var i = 0; i < count; i++)
            {
                var hit = _ghostMoveHits[i].collider;
                if (hit == null || hit.transform.IsChildOf(transform))
                {
                    continue;
                }

                var player = hit.GetComponentInParent<PlayerControllerB>();
                // The victim and dead players are ignored; the first other live player found
                // blocks the impact.
                if (player != null && player != victim && !player.isPlayerDead)
                {
                    blocker = "worker " + player.playerUsername;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every dive end funnels here; a non-impact end restarts the repossession cooldown.
        /// </summary>
        private void EndDiveBookkeeping(PassengerLungeEndReason reason)
        {
            // The guard makes repeated calls after the first one harmless.
            if (!_diveActive)
            {
                return;
            }

            _diveActive = false;
            // Any end other than Impact keeps the victim from being dove at again until now plus
            // CooldownSeconds; for example, a 5 s cooldown set at time 100 allows the next dive at
            // 105.
            if (reason != PassengerLungeEndReason.Impact && _diveVictimId != NoPossessedPlayer)
            {
                _repossessionAllowedAt[_diveVictimId] = Time.time + _diveSettings.CooldownSeconds;
            }

            _diveVictimId = NoPossessedPlayer;
        }

        /// <summary>
        /// Clears all possession-dive state.
        /// </summary>
        private void ResetDiveState()
        {
            _diveActive = false;
            _diveCommitting = false;
            _diveVictimId = NoPossessedPlayer;
            _diveRefusal = PassengerLungeEndReason.None;
            _diveRefusalWhy = null;
            _diveDummyPickLogAt = 0f;
            _diveDummyRefusedLogAt = 0f;
        }

        /// <summary>
        /// Adopts the current lunge sequence, so only later impacts raise the event.
        /// </summary>
        private void SeedPossessionImpactEvent()
        {
            // Setting the seen sequence to the current value means a sequence that is already
            // replicated raises no impact.
            _diveSeenSequence = _lungeNet.Value.Sequence;
        }

        /// <summary>
        /// Raises the possession impact event once per committed impact.
        /// </summary>
        private void TickPossessionImpactEvent(in PassengerLungeNet net)
        {
            // RaisesImpactEvent decides from the last seen sequence and the new sequence, phase
            // and end reason whether this state is a new committed impact.
            if (!PassengerDivePolicy.RaisesImpactEvent(_diveSeenSequence, net.Sequence, net.Phase,
                    net.EndReason, false))
            {
                return;
            }

            // The sequence is marked as seen before handlers run, so a handler that throws does
            // not cause the same impact to be raised again.
            _diveSeenSequence = net.Sequence;
            var handlers = PossessionImpact;
            if (handlers == null)
            {
                return;
            }

            // A negative target slot becomes ulong.MaxValue in the event payload.
            var slot = net.TargetSlot >= 0 ? (ulong)net.TargetSlot : ulong.MaxValue;
            try
            {
                handlers(this, new PassengerPossessionImpact(slot, net.From, net.To, net.StartTime));
            }
            catch (Exception ex)
            {
                // One bad subscriber never cancels another's impact.
                LogError($"{nameof(PossessionImpact)} handler: {ex}");
            }
        }

        private void StartDiveAnimation(double elapsed)
        {
            // Nothing happens if the dive animation is already playing, the creature is dead,
            // there is no animator, or layer 0 has no dive state.
            if (_diveAnimPlaying || isEnemyDead || creatureAnimator == null
                || !creatureAnimator.HasState(0, DiveStateHash))
            {
                return;
            }

            // A NaN or non-positive elapsed time starts the animation from its beginning; a
            // positive value is used as the fixed time offset into the dive state.
            var sampleSeconds = double.IsNaN(elapsed) || elapsed <= 0d ? 0f : (float)elapsed;
            creatureAnimator.CrossFadeInFixedTime(DiveStateHash, DiveCrossFadeSeconds, 0, sampleSeconds);
            _diveAnimPlaying = true;
        }

        private void StopDiveAnimation()
        {
            if (!_diveAnimPlaying)
            {
                return;
            }

            // The flag is cleared even when no cross-fade follows. The fade back to idle happens
            // only if the dive state is still the one playing.
            _diveAnimPlaying = false;
            if (creatureAnimator != null && !isEnemyDead && AnimatorPlaying(DiveStateHash))
            {
                creatureAnimator.CrossFadeInFixedTime(IdleStateHash, DiveCrossFadeSeconds, 0);
            }
        }

        /// <summary>
        /// The path object is created on first use and then reused by every path query in this
        /// class.
        /// </summary>
        private NavMeshPath EncounterPath => _encounterPath ??= new NavMeshPath();

        private void OnTransitChanged(Transit previous, Transit next)
        {
            // A transit back to None restores visibility and colliders and snaps the pose to the
            // transit's end point and yaw.
            if (next.Mode == TransitMode.None)
            {
                ClearWallPresentation();
                SetTransitHidden(false);
                SetMergedColliders(false);
                SnapReplicatedPose(next.To, next.Yaw);
                _phaseVisualBlend = 0f;
                _ceilingProbeAt = 0f;
                if (_phasePresentationActive)
                {
                    EndPhasePresentation();
                }

                // A creature that is still possessing a player has its merged colliders turned on
                // again, and its merged renderers too unless the merge VFX is active.
                if (_possessedClientId.Value != NoPossessedPlayer && !isEnemyDead)
                {
                    SetMergedColliders(true);
                    if (!_mergeVfxActive)
                    {
                        SetMergedRenderers(true);
                    }
                }
            }
            else
            {
                TickTransitPresentation();
            }

            // The reveal presentation is updated after each transit change, whatever the new mode.
            TickRevealPresentation();
        }

        private void SnapReplicatedPose(Vector3 position, float yaw)
        {
            // Both the transform and serverPosition are set, so the replicated position starts
            // from the snapped pose.
            transform.position = serverPosition = position;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            try
            {
                // The velocity and yaw fields reached through VanillaTransitVelocity and
                // VanillaTransitYaw are reset by reflection; a failure is only logged, and the
                // snap above still stands.
                VanillaTransitVelocity.SetValue(this, Vector3.zero);
                VanillaTransitYaw.SetValue(this, yaw);
            }
            catch (Exception ex)
            {
                LogError("Replicated pose interpolation reset failed: " + ex.Message);
            }
        }

        private void TickTransitPresentation()
        {
            var transit = _transit.Value;
            TickVerticalAnimation(transit);
            if (transit.Mode == TransitMode.None || isEnemyDead)
            {
                return;
            }

            // Elapsed time is measured on the network server clock, so every peer computes the
            // same progress for a transit.
            var elapsed = NetworkManager.ServerTime.Time - transit.Started;
            // Wall transits use the vertical motion curve chosen from the y components of both
            // wall normals. Other modes use linear progress with the duration floored at 0.01; for
            // example, 0.25 s into a 0.5 s transit gives 0.5.
            var progress = transit.Mode == TransitMode.Wall
                ? GhostCombatPolicy.VerticalProgress(
                    GhostCombatPolicy.VerticalMotionOf(transit.NormalA.y, transit.NormalB.y),
                    (float)elapsed, transit.Duration)
                : Mathf.Clamp01((float)(elapsed / Math.Max(0.01, transit.Duration)));
            // Only non-owners place the creature from the replicated transit: Wall and Cross modes
            // interpolate between From and To, and other modes hold at From.
            if (!IsOwner)
            {
                transform.position = serverPosition = transit.Mode == TransitMode.Wall || transit.Mode == TransitMode.Cross
                    ? Vector3.Lerp(transit.From, transit.To, progress)
                    : transit.From;
                transform.rotation = Quaternion.Euler(0f, transit.Yaw, 0f);
            }

            // The creature is hidden only in Hidden mode, and merged colliders are on in every
            // mode except Cross.
            SetTransitHidden(transit.Mode == TransitMode.Hidden);
            SetMergedColliders(transit.Mode != TransitMode.Cross);
        }

        private void SetTransitHidden(bool hidden)
        {
            // A call that does not change the hidden state is ignored, so the flight gate check
            // and audio stop run only on a real change.
            if (_transitHidden == hidden)
            {
                return;
            }

            if (hidden)
            {
                CheckFlightGate("concealment");
            }

            _transitHidden = hidden;
            // The merged renderers and colliders follow the new hidden flag.
            SetMergedRenderers(hidden);
            SetMergedColliders(hidden);
            if (hidden)
            {
                StopPresentationAudio();
            }
        }

        private void PublishTransit(byte mode, Vector3 from, Vector3 to, float duration,
            Vector3 wallA = default, Vector3 normalA = default, Vector3 wallB = default, Vector3 normalB = default)
        {
            // Transits are published only by the server.
            if (!IsServer)
            {
                return;
            }

            // Starting any non-None transit first checks the flight gate, then cancels a scrap
            // throw, a lift and a lunge in progress.
            if (mode != TransitMode.None)
            {
                var gate = mode == TransitMode.Hidden ? "concealed transit"
                    : mode == TransitMode.Wall ? "crossing transit"
                    : "solid transit";
                CheckFlightGate(gate);
                AbortScrapThrow(ScrapThrowAbortReason.Concealed);
                EndLift(PassengerLiftEndReason.Concealed);
                AbortLunge(PassengerLungeEndReason.Transit);
            }

            var current = _transit.Value;
            // The scream window opens only for a Wall transit with an exit normal, outside the
            // Cross stage, and only when the current transit is not already such a wall transit.
            var openScream = mode == TransitMode.Wall && normalB.sqrMagnitude > 0f && _ghostStage != GhostStage.Cross
                             && (current.Mode != TransitMode.Wall || current.NormalB.sqrMagnitude == 0f);
            // The sequence is bumped on each publish, so two transits with the same data still
            // replicate as a change.
            _transit.Value = new Transit
            {
                Mode = mode,
                Sequence = current.Sequence + 1u,
                GhostId = _ghostId,
                Pattern = (byte)_ghostPattern,
                Stage = (byte)_ghostStage,
                From = from,
                To = to,
                Duration = duration,
                Started = NetworkManager.ServerTime.Time,
                Yaw = transform.eulerAngles.y,
                WallA = wallA,
                NormalA = normalA,
                WallB = wallB,
                NormalB = normalB
            };
            if (openScream)
            {
                OpenScreamWindow(duration);
            }

            BeginGhostEmergenceWatch(mode, normalB);
        }

        private Vector3 TransitHiddenPoint()
        {
            // This gives the server-side point along a transit, using the same linear progress as
            // non-wall presentation.
            var transit = _transit.Value;
            var elapsed = NetworkManager.ServerTime.Time - transit.Started;
            return Vector3.Lerp(transit.From, transit.To,
                Mathf.Clamp01((float)(elapsed / Math.Max(0.01, transit.Duration))));
        }

        private bool BeginPhase(PhasePlan plan, PhaseSource source)
        {
            // A new phase is refused while one is approaching, active or has a routine, off the
            // server, or while the agent is not ready.
            if (_phaseApproaching || _phaseActive || _phaseRoutine != null || !IsServer || !AgentReady)
            {
                return false;
            }

            GetPhaseBodyDimensions(out var radius, out _);
            var direction = (plan.Destination - transform.position).normalized;
            // The approach point is sampled below the entry point and pulled back along the travel
            // direction. It must lie within 1 m of the creature's height, have body clearance, and
            // be reachable by a complete path.
            if (!NavMesh.SamplePosition(
                    plan.EntryPoint - Vector3.up * PhaseChestHeight - direction * (radius + GhostYawPublishSeconds),
                    out var hit, 1f, agent.areaMask)
                || Mathf.Abs(hit.position.y - transform.position.y) > 1f
                || !HasPhaseBodyClearance(hit.position)
                || !NavMesh.CalculatePath(transform.position, hit.position, agent.areaMask, EncounterPath)
                || EncounterPath.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }

            // The agent's stopping distance is saved before it is overridden;
            // RestoreWallStoppingDistance puts it back when the approach ends.
            _wallSavedStoppingDistance = agent.stoppingDistance;
            agent.stoppingDistance = DiveCrossFadeSeconds;
            StopFacilitySearch();
            _phaseApproaching = true;
            _approachPlan = plan;
            _approachSource = source;
            _approachPoint = hit.position;
            // The approach has 4 s to reach its point before TickPhaseApproach gives up.
            _approachDeadline = Time.time + 4f;
            ApplyAgentSpeed(Cfg.ChaseSpeed.Value);
            MoveTo(_approachPoint);
            return true;
        }

        private bool TickPhaseApproach()
        {
            if (!_phaseApproaching)
            {
                return false;
            }

            // Wall-sourced approaches are handled by a separate tick.
            if (_approachSource == PhaseSource.Wall)
            {
                return TickWallApproach();
            }

            // The approach is dropped on timeout, agent loss or death. Sources other than Roam and
            // Flee also need a valid target.
            if (Time.time > _approachDeadline || !AgentReady || isEnemyDead
                || _approachSource != PhaseSource.Roam && _approachSource != PhaseSource.Flee && !TargetIsValid())
            {
                _phaseApproaching = false;
                RestoreWallStoppingDistance();
                return false;
            }

            // Being within 0.3 m of the approach point counts as arrived; until then the agent
            // keeps chasing it at chase speed.
            if (Vector3.Distance(transform.position, _approachPoint) > 0.3f)
            {
                ApplyAgentSpeed(Cfg.ChaseSpeed.Value);
                MoveTo(_approachPoint);
                return true;
            }

            if (HoldForFlightGround(ref _approachAwaitingGround, "phase entry"))
            {
                return true;
            }

            _phaseApproaching = false;
            RestoreWallStoppingDistance();
            // The phase is replanned from the current position toward the resume destination, and
            // the crossing starts only if that plan's destination passes the 2.8 m standoff
            // landing test.
            if (!TryPlanPhaseTo(_approachPlan.ResumeDestination, 0f, 1f, out var plan, out _))
            {
                return false;
            }

            if (!ArrivalIsSafe(plan.Destination, 2.8f, false))
            {
                return false;
            }

            // The crossing lasts distance / 14 seconds, clamped; for example, 3.5 m gives 0.25 s
            // before the clamp, and no crossing lasts over 0.45 s.
            plan.Duration = Mathf.Clamp(Vector3.Distance(transform.position, plan.Destination) / 14f,
                GhostYawPublishSeconds, 0.45f);
            StartPhaseTraversal(plan, _approachSource);
            return true;
        }

        private bool AnyObserverSees(Vector3 point)
        {
            // Without a player list, the point is treated as seen.
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return true;
            }

            foreach (var player in players)
            {
                // Players who are dead, not controlled, have no camera, or stand more than 45 m
                // away cannot see the point.
                if (player == null || player.isPlayerDead || !player.isPlayerControlled
                    || player.gameplayCamera == null
                    || Vector3.Distance(player.transform.position, point) > 45f)
                {
                    continue;
                }

                var eye = player.gameplayCamera.transform;
                for (var i = 0; i < 2; i++)
                {
                    // Two heights are tested above the point, 0.5 m and 1.7 m.
                    var sample = point + Vector3.up * (i == 0 ? 0.5f : 1.7f);
                    var toSample = sample - eye.position;
                    // A sample counts as seen when it is within 4 m of the eye (16 squared) or
                    // within 70 degrees of the view direction, and no geometry lies on the line to
                    // it.
                    if ((toSample.sqrMagnitude < 16f || Vector3.Angle(eye.forward, toSample) < 70f)
                        && !Physics.Linecast(eye.position, sample, GeometryMask, QueryTriggerInteraction.Ignore))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool ArrivalIsSafe(Vector3 point, float playerClearance = 1.25f, bool concealed = false)
        {
            return ArrivalFailure(point, playerClearance, concealed) == null;
        }

        private string ArrivalFailure(Vector3 point, float playerClearance, bool concealed)
        {
            // The checks run in a fixed order and return the first failure as a short tag; null
            // means the point is acceptable.
            if (GhostLandingRecentlyBlocked(point))
            {
                return "recently-blocked-landing";
            }

            if (!HasPhaseBodyClearance(point))
            {
                return "structural-body-clearance";
            }

            GetPhaseBodyDimensions(out var radius, out var height);
            // The body capsule is tested at the point; a full overlap buffer fails because hits
            // past it could not be inspected.
            var count = Physics.OverlapCapsuleNonAlloc(
                point + Vector3.up * (radius + DiveCrossFadeSeconds),
                point + Vector3.up * Mathf.Max(radius + DiveCrossFadeSeconds, height - radius - DiveCrossFadeSeconds),
                Mathf.Max(0.1f, radius - DiveCrossFadeSeconds),
                _phaseClearanceHits, GhostPhysicalMask, QueryTriggerInteraction.Ignore);
            if (count == _phaseClearanceHits.Length)
            {
                return "overlap-buffer-full";
            }

            // The first collider that is not the creature's own decides the failure. A player
            // gives the "player-body" tag that DiveStepCheck looks for.
            for (var i = 0; i < count; i++)
            {
                var hit = _phaseClearanceHits[i];
                if (hit != null && !hit.transform.IsChildOf(transform))
                {
                    return hit.GetComponentInParent<PlayerControllerB>() != null
                        ? "player-body"
                        : "occupied-body:" + hit.name;
                }
            }

            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return "round-unavailable";
            }

            // Points within 20 m of the elevator transform are refused as ship zone.
            if (round.elevatorTransform != null && Vector3.Distance(point, round.elevatorTransform.position) < 20f)
            {
                return "ship-zone";
            }

            // With a clearance of 0, this loop can never fail, because a distance is never below
            // zero.
            foreach (var player in round.allPlayerScripts)
            {
                if (player != null && !player.isPlayerDead && player.isPlayerControlled
                    && Vector3.Distance(point, player.transform.position) < playerClearance)
                {
                    return "player-standoff";
                }
            }

            // The turret and landmine lists are refreshed at most once every 2 s, since finding
            // objects by type scans the whole scene.
            if (Time.time >= _wallHazardsAt)
            {
                _wallHazardsAt = Time.time + 2f;
                _wallTurrets = UnityEngine.Object.FindObjectsByType<Turret>(FindObjectsSortMode.None);
                _wallMines = UnityEngine.Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None);
            }

            foreach (var turret in _wallTurrets)
            {
                if (turret != null && turret.turretActive
                    && Vector3.Distance(point, turret.transform.position) < 5f)
                {
                    return "turret-zone";
                }
            }

            foreach (var mine in _wallMines)
            {
                if (mine != null && !mine.hasExploded
                    && Vector3.Distance(point, mine.transform.position) < PuppetUnreachableBackoffSeconds)
                {
                    return "mine-zone";
                }
            }

            // Visibility matters only for concealed arrivals; for those, a point any observer can
            // see fails as "visible".
            if (!concealed || !AnyObserverSees(point))
            {
                return null;
            }

            return "visible";
        }

        private bool TryFindVanishReturn(Vector3 origin, out Vector3 landing)
        {
            landing = origin;
            // The method tries 17 probes: the origin itself, then eight directions 45 degrees
            // apart at 2 m, then the same eight at 4 m. For example, i = 9 gives 360 degrees,
            // which is straight forward at 4 m.
            for (var i = 0; i < 17; i++)
            {
                var probe = i == 0
                    ? origin
                    : origin + Quaternion.Euler(0f, (i - 1) * 45f, 0f) * Vector3.forward * (i <= 8 ? 2f : 4f);
                // A probe is accepted only if it samples onto the navmesh within 0.8 m of the
                // origin's height, is reachable by a complete path, passes the 2.8 m landing test,
                // has a ghost floor, and allows a departure. The first probe to pass wins; if none
                // does, landing stays at the origin and false is returned.
                if (NavMesh.SamplePosition(probe, out var hit, 1f, agent.areaMask)
                    && Mathf.Abs(hit.position.y - origin.y) <= 0.8f
                    && NavMesh.CalculatePath(origin, hit.position, agent.areaMask, EncounterPath)
                    && EncounterPath.status == NavMeshPathStatus.PathComplete
                    && ArrivalIsSafe(hit.position, 2.8f, false)
                    && TryGhostFloor(hit.position, out _)
                    && GhostLandingCanDepart(hit.position))
                {
                    landing = hit.position;
                    return true;
                }
            }

            return false;
        }
    }
}
