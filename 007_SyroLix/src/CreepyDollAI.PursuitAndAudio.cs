/*
 * Handles the doll's server-side hearing, the gating of claw strikes, pursuit and the search of a
 * last-seen position, and also routes its audio and plays its footfalls. Noises and sightings feed
 * SetServerPursuitTarget and the observation target. BeginClawServer takes a claw latch tagged
 * with a sequence number, so only the coroutine holding the current number, the watchdog or
 * CancelServerClaw can release it. TickServerInvestigation runs an approach, a timed look and a
 * timed area search before it hands movement back to its caller. TickCreatureAudio stamps mixer
 * routing onto child AudioSources once and keeps the loops alive, and TickFootfalls turns animator
 * progress into step and hand sounds.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using static ObnoTec.Shared.CreatureAudioSetup;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            // The base call runs before any filter, so the base handling sees every noise,
            // including the ones this override ignores.
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // Only the server turns noises into targets. Noises are also ignored while the doll is
            // dead, while head tracking is off, and during an execution.
            if (!IsServer || isEnemyDead || !HeadTrackingEnabled || ServerExecutionActive)
            {
                return;
            }

            // The cooldown is stamped only when a noise is accepted further down, so rejected
            // noises never delay the next acceptable one.
            if (Time.time < _nextNoiseAcceptTime)
            {
                return;
            }

            float distance = Vector3.Distance(transform.position, noisePosition);
            // Noises beyond hearing range are dropped. So are noises within 0.05 m, which sit on
            // the doll's own position.
            if (distance > HeadHearingRange || distance <= 0.05f)
            {
                return;
            }

            // ambient noise is below the floor
            if (noiseLoudness < 0.3f)
            {
                return;
            }

            // perceived loudness falls off with distance
            if (noiseLoudness / Mathf.Max(distance, 1f) < NoiseMinimumPerceivedLoudness)
            {
                return;
            }

            // The noise is attributed to a player found within 4 m of where it was made. If no
            // targetable player is found there, the noise is discarded.
            GameNetcodeStuff.PlayerControllerB player = FindPlayerNearPosition(noisePosition, 4f);
            if (!PlayerCanBeHeadTracked(player) || !PlayerIsTargetableByHushdoll(player, true))
            {
                return;
            }

            // far noises only count when the player's face is in view
            if (distance > HeadHearingRange * 0.5f && !HasClearLineOfSightToPlayerFace(player))
            {
                return;
            }

            _nextNoiseAcceptTime = Time.time + NoiseAcceptCooldownSeconds;
            // Order matters: the cooldown is set first, then the player becomes the observation
            // target at the noise position, and then the encounter is told about the stimulus.
            SetServerObservationTarget(player, true, noisePosition, "noise");
            NoteEncounterStimulus(player, false, noisePosition);
        }

        private bool BeginClawServer(PlayerControllerB player)
        {
            // A claw is refused while another one is latched, during an execution, and before
            // _nextContactTime. StartClawWindupServer pushes that time forward.
            if (!IsServer || player == null || player.isPlayerDead || !PlayerIsTargetableByHushdoll(player, true) ||
                _isClawing || ServerExecutionActive || Time.time < _nextContactTime)
            {
                return false;
            }

            // The reach check here skips facing but requires line of sight. ClassifyClawContact,
            // by contrast, widens the range and demands facing.
            if (!PlayerFitsContactGeometry(player, ContactRange, false, true))
            {
                return false;
            }

            // The crouch state and whether the doll is moving decide the outcome: refuse, stand up
            // first, or claw as is.
            ClawCrouchAction crouchAction = HushdollPerception.ClassifyClawCrouch(ServerIsCrouching(), DollIsTranslating());
            if (crouchAction == ClawCrouchAction.Refuse)
            {
                LogClawCrouchRefusal(player.actualClientId);
                return false;
            }

            if (crouchAction == ClawCrouchAction.StandFirst)
            {
                // After standing up, execution carries on and takes the latch in the same call.
                // The stand-up is recorded in _serverStandingToClaw.
                StandUpToClawServer(player.actualClientId);
            }

            _isClawing = true;
            // records whether the commit had to rise first
            _serverStandingToClaw = crouchAction == ClawCrouchAction.StandFirst;
            // one sequence per slash: whichever path resolves first releases the latch
            _serverSlashSequence++;
            _serverSlashLatchedTime = Time.time;
            // outer bound for the watchdog, so it only intervenes in deadlock
            _serverSlashLatchLimitSeconds = 3.8000002f;
            // The target client id is kept so the watchdog can name the player in its warning.
            _serverSlashTargetClientId = player.actualClientId;
            targetPlayer = player;
            // Any running search is stopped so that wandering does not move the doll during the
            // slash.
            StopSearchIfNeeded(false);
            // The number is copied before the coroutine starts, so the routine and the ownership
            // check below test the same value.
            int slashSequence = _serverSlashSequence;
            Coroutine slashRoutine = StartCoroutine(ServerSlashSequence(player.actualClientId, slashSequence));
            // The routine may release the latch before StartCoroutine returns to this
            // assignment. Never publish a dead handle as the active slash.
            if (ServerOwnsClaw(slashSequence))
            {
                _serverClawRoutine = slashRoutine;
            }
            return true;
        }

        // a latch belongs to the slash that took it: a superseded coroutine must not
        // release or cancel one that came after it
        private bool ServerOwnsClaw(int sequence)
        {
            // Both conditions are needed. After a release, _isClawing is false, so no sequence
            // owns the claw. After a new BeginClawServer the counter has moved on, so an older
            // routine's number no longer matches.
            return _isClawing && _serverSlashSequence == sequence;
        }

        // every path that ends a slash's ownership funnels through here
        private void ReleaseClawLatch()
        {
            // The latch is cleared but no coroutine is stopped here. CancelServerClaw is the path
            // that also stops the routine. _serverSlashSequence is left as it is, so numbers keep
            // rising across slashes.
            _isClawing = false;
            _serverStandingToClaw = false;
            _serverSlashPresentationOpen = false;
            _serverSlashTargetClientId = ulong.MaxValue;
            _serverSlashLatchedTime = 0f;
            _serverSlashLatchLimitSeconds = 0f;
            _serverClawRoutine = null;
        }

        // stop a slash's coroutine and release its latch as one step, so a latch can never
        // dangle with no routine to resolve it
        private void CancelServerClaw()
        {
            // take the routine handle before StopCoroutine
            Coroutine slashRoutine = _serverClawRoutine;
            // The field is cleared before stopping, so nothing that runs during the stop can see
            // or stop the same handle again.
            _serverClawRoutine = null;
            if (slashRoutine != null)
            {
                StopCoroutine(slashRoutine);
            }

            // a slash whose presentation is open must be stood down on the clients
            if (_serverSlashPresentationOpen && IsServer && IsSpawned)
            {
                // If the RPC throws, the error is only logged, so the latch below is still
                // released and the server never stays stuck in a slash.
                try
                { ResolveClawClientRpc(false); }
                catch (Exception ex) { Plugin.Log?.LogWarning("[CreepyDollAI][combat] slash cancel could not reach peers: " + ex.Message); }
            }

            ReleaseClawLatch();
        }

        // the server unstick watchdog: a latch that outlives its limit is cancelled entirely.
        // Returns whether it had to intervene.
        private bool ReleaseStaleClawLatch()
        {
            // Example: a latch taken at time 10.0 with a limit of 3.8 s is held for 3.9 s at time
            // 13.9, which exceeds the limit, so it is cancelled. At time 13.7 it is left alone.
            float held = Time.time - _serverSlashLatchedTime;
            // When no claw is latched the method always returns false, whatever the stored time
            // says, because ReleaseClawLatch zeroes both time fields.
            if (!_isClawing || held <= _serverSlashLatchLimitSeconds)
            {
                return false;
            }

            Plugin.Log?.LogWarning("[CreepyDollAI][combat] slash latch watchdog: released a slash on " +
                string.Format("player={0} latched {1:0.00} s ago ", _serverSlashTargetClientId, held) +
                string.Format("(limit {0:0.00} s); its coroutine stopped without resolving.", _serverSlashLatchLimitSeconds));
            // Cancelling also stands down a slash presentation that is still open on the clients,
            // not just the latch.
            CancelServerClaw();
            return true;
        }

        private void StartClawWindupServer(PlayerControllerB player)
        {
            // The cooldown has a floor of 0.5 s. With ContactCooldown at 0.2 the next contact is
            // allowed 0.5 s later, and with 1.5 it is allowed 1.5 s later.
            _nextContactTime = Time.time + Mathf.Max(0.5f, ContactCooldown);
            Plugin.Log?.LogInfo(string.Format("[CreepyDollAI][combat] slash windup: player={0}, ", player.actualClientId) +
                string.Format("distance={0:0.00} m.", Vector3.Distance(transform.position, player.transform.position)));

            // the doll stares it down while lining the strike up
            FocusHeadOnPlayerServer(player, 1.9f);

            // a pounce keeps walking; a planted slash stops and faces the player
            if (ServerMobileClawActive)
            {
                // The choice depends on ServerMobileClawActive: either keep following the player
                // or stop the agent and turn to face them.
                ContinueMobileClawPursuit(player);
            }
            else
            {
                StopAgentPath();
                FacePosition(player.transform.position);
            }

            // clients tween the claw arm into the swing
            PlayClawClientRpc();
            // The flag is raised only after the swing RPC is sent. From then on, CancelServerClaw
            // knows the clients need ResolveClawClientRpc(false).
            _serverSlashPresentationOpen = true;
        }

        private ClawGeometry ClassifyClawContact(PlayerControllerB player)
        {
            // Contact is judged at the contact range widened by ClawImpactRangeGrace,
            // and requires both facing and line of sight.
            return ClassifyClawGeometry(player, ContactRange + HushdollTuning.ClawImpactRangeGrace, requireFacing: true, requireLineOfSight: true);
        }

        private bool PlayerFitsContactGeometry(PlayerControllerB player, float maximumRange, bool requireFacing, bool requireLineOfSight)
        {
            return ClassifyClawGeometry(player, maximumRange, requireFacing, requireLineOfSight) == ClawGeometry.InReach;
        }

        private ClawGeometry ClassifyClawGeometry(PlayerControllerB player, float maximumRange, bool requireFacing, bool requireLineOfSight)
        {
            if (player == null)
            {
                return ClawGeometry.Untargetable;
            }

            // Height is split off before the range is measured, so reach is horizontal distance
            // and elevation is judged on its own against ClawVerticalTolerance.
            Vector3 toward = player.transform.position - transform.position;
            float elevation = toward.y;
            toward.y = 0f;

            float range = toward.magnitude;
            // When the player is within 1 mm horizontally, the angle is set to 0 instead of
            // normalizing a near-zero vector, so a player directly above or below counts as
            // straight ahead.
            float offAxis = range > 0.001f ? Vector3.Angle(transform.forward, toward / range) : 0f;
            ClawGeometry geometry = HushdollPerception.ClassifyClawReach(
                !player.isPlayerDead,
                PlayerIsTargetableByHushdoll(player, true),
                range,
                elevation,
                offAxis,
                maximumRange,
                requireFacing,
                HushdollTuning.ClawVerticalTolerance,
                75f);

            // Line of sight is traced only for a result that is already in reach and only when the
            // caller asks, which avoids raycasts for players who are out of range.
            if (geometry != ClawGeometry.InReach || !requireLineOfSight)
            {
                return geometry;
            }

            return HushdollPerception.ApplyClawLineOfSight(geometry, ClawHasLineOfSight(player));
        }

        private bool ClawHasLineOfSight(PlayerControllerB player)
        {
            // All rays start 2 m above the doll's root.
            Vector3 origin = transform.position + Vector3.up * 2f;
            Vector3 playerPosition = player.transform.position;
            // The rays try three targets in order: the camera, the upper spine, then the lower
            // spine. If a bone is missing, its target falls back to 2.2, 1.4 or 0.9 m above the
            // player's root. The first clear ray ends the search, so a player whose head is hidden
            // but whose chest is visible is still hittable.
            Vector3 cameraTarget = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : playerPosition + Vector3.up * 2.2f;

            if (SightLineIsClear(origin, cameraTarget, player.transform))
            {
                return true;
            }

            Vector3 chestTarget = player.upperSpine != null
                ? player.upperSpine.position
                : playerPosition + Vector3.up * 1.4f;

            if (SightLineIsClear(origin, chestTarget, player.transform))
            {
                return true;
            }

            Vector3 torsoTarget = player.lowerSpine != null
                ? player.lowerSpine.position
                : playerPosition + Vector3.up * 0.9f;

            return SightLineIsClear(origin, torsoTarget, player.transform);
        }

        private bool SightLineIsClear(Vector3 origin, Vector3 target, Transform playerRoot)
        {
            Vector3 offset = target - origin;
            float length = offset.magnitude;
            // A non-finite length from bad positions counts as blocked rather than being passed on
            // to the ray test.
            if (!HushdollPerception.IsFinite(length))
            {
                return false;
            }

            // Targets within 0.05 m count as visible, which also avoids dividing by a near-zero
            // length for the direction.
            if (length <= 0.05f)
            {
                return true;
            }

            return HasClearLineOfSight(origin, offset / length, length, playerRoot);
        }

        private void SetServerPursuitTarget(PlayerControllerB player, string source)
        {
            if (!IsServer || player == null || player.isPlayerDead || !PlayerIsTargetableByHushdoll(player, true))
            {
                return;
            }

            ulong playerClientId = player.actualClientId;
            // This compares the client id and not the player reference, so refreshing the same
            // player never counts as a retarget and is not logged again.
            bool retargeted = _serverPursuitClientId != playerClientId;
            _serverPursuitPlayer = player;
            _serverPursuitClientId = playerClientId;
            // Every call refreshes the last-visible time and the last-seen position, even when the
            // target is unchanged.
            _serverPursuitLastVisibleTime = Time.time;
            // When the source is null or empty it is recorded as "sight".
            _serverPursuitSource = string.IsNullOrEmpty(source) ? "sight" : source;
            _serverPursuitLastSeenPosition = player.transform.position;
            _hasServerPursuitLastSeen = true;

            // committed to the chase now: any investigation ends
            EndServerInvestigation("new pursuit acquired");
            _serverObservationPlanted = false;
            // The plant is cleared and marked as spent, so acquiring a pursuit ends any planted
            // observation hold.
            _serverObservationPlantSpent = true;

            if (retargeted)
            {
                LogHeadStateEvent(string.Format("pursuit target latched: player={0}, source={1}, ", playerClientId, _serverPursuitSource) +
                    string.Format("distance={0:0.0} m.", Vector3.Distance(transform.position, player.transform.position)));
            }
        }

        private PlayerControllerB ResolveServerPursuitPlayer()
        {
            // ulong.MaxValue is the marker for "no pursuit target", and ClearServerPursuitTarget
            // sets it.
            if (!IsServer || _serverPursuitClientId == ulong.MaxValue)
            {
                return null;
            }

            PlayerControllerB player = _serverPursuitPlayer;
            // The cached reference is trusted only while its client id still matches. Otherwise
            // the player is looked up again by id.
            if (player == null || player.actualClientId != _serverPursuitClientId)
            {
                player = FindPlayerByClientId(_serverPursuitClientId);
            }

            if (player == null || player.isPlayerDead || !PlayerIsTargetableByHushdoll(player, true))
            {
                // A target that is missing, dead or untargetable clears the pursuit, along with an
                // observation aimed at the same client, so callers only ever see null or a valid
                // player.
                ClearServerPursuitTarget(clearObservationForSameTarget: true);
                return null;
            }

            _serverPursuitPlayer = player;
            return player;
        }

        private void BeginServerInvestigation(Vector3 point)
        {
            // Every phase flag is reset, so a new investigation always starts in the approach
            // phase. The start time here drives the 12 s approach budget in
            // TickServerInvestigation.
            _serverInvestigating = true;
            _serverInvestigateLooking = false;
            _serverInvestigateLingering = false;
            _serverInvestigateLingerUntilTime = 0f;
            _serverInvestigatePoint = point;
            _serverInvestigateStartedTime = Time.time;

            LogHeadStateEvent(string.Format("investigating last seen position {0} ", point) +
                string.Format("({0:0.0} m away).", Vector3.Distance(transform.position, point)));
        }

        private void EndServerInvestigation(string reason)
        {
            // This is a no-op when nothing is being investigated, so SetServerPursuitTarget can
            // call it on every sighting without logging anything.
            if (!_serverInvestigating)
            {
                return;
            }

            _serverInvestigating = false;
            _serverInvestigateLooking = false;
            _serverInvestigateLingering = false;
            _serverInvestigateLingerUntilTime = 0f;
            LogHeadStateEvent("investigation ended: " + reason + ".");
        }

        // Returns true when the investigation owns movement this tick, so the caller must not run its own pursuit.
        private bool TickServerInvestigation()
        {
            if (!IsServer || !_serverInvestigating)
            {
                return false;
            }

            // Player targeting is cleared on every tick of the investigation, so no chase logic
            // steers while the point is being searched.
            targetPlayer = null;
            movingTowardsTargetPlayer = false;

            if (_serverInvestigateLingering)
            {
                // lingers sweeping the area for a while, then stands down and lets the normal wander resume
                if (Time.time >= _serverInvestigateLingerUntilTime)
                {
                    EndServerInvestigation("search exhausted");
                    // Returning false here hands movement back to the caller in the same tick the
                    // search ends.
                    return false;
                }

                if (!EnsureAgentOnNavMesh(8f))
                {
                    EndServerInvestigation("agent is not on NavMesh");
                    return false;
                }

                agent.updateRotation = AgentDrivesBodyRotation();
                agent.isStopped = false;

                // The linger search is restarted whenever the current search is not the facility
                // search or that search has stopped.
                if (facilitySearch == null || currentSearch != facilitySearch || !facilitySearch.inProgress)
                {
                    StartLingerSearch();
                }

                if (!StaticVisualTestMode && currentBehaviourStateIndex != 1)
                {
                    SwitchToBehaviourState(1);
                }
                return true;
            }

            // The phases run approach, then look for 5 s, then linger for 30 s, then end. For
            // example, a start at time 0 that arrives at 4 s looks until 9 s and sweeps until 39
            // s.
            if (_serverInvestigateLooking)
            {
                // time-only hold at the point before the linger search begins
                if (Time.time >= _serverInvestigateLookUntilTime)
                {
                    _serverInvestigateLooking = false;
                    _serverInvestigateLingering = true;
                    // The linger deadline is set once, when the look ends, and is then checked on
                    // every linger tick.
                    _serverInvestigateLingerUntilTime = Time.time + 30f;
                    StartLingerSearch();
                    LogHeadStateEvent("look hold complete: sweeping the area for " +
                        string.Format("{0:0} s before standing down.", 30f));
                    return true;
                }

                // During the look the agent is halted and the behaviour state drops to 0 on every
                // tick.
                StopMovingServer();
                return true;
            }

            PrepareServerNavigationContext();

            // Arrival is measured against the agent's current destination when a navigation
            // destination exists and no recovery is pending. Otherwise it is measured against the
            // investigated point itself.
            Vector3 navDestination = _hasServerNavigationDestination && _serverNavigationRecoveryUntilTime <= 0f ? destination : _serverInvestigatePoint;
            Vector3 delta = transform.position - navDestination;
            delta.y = 0f;
            // 2.56 is 1.6 squared, so arrival means being within 1.6 m horizontally. Height
            // differences are ignored.
            bool nearDestination = delta.sqrMagnitude <= 2.5600002f;
            // a bounded search, not a commitment: the approach always has a time budget
            bool timedOut = Time.time - _serverInvestigateStartedTime > 12f;

            if (nearDestination || timedOut)
            {
                _serverInvestigateLooking = true;
                _serverInvestigateLookUntilTime = Time.time + 5f;
                // Head focus is cleared as the look begins, so the hold does not keep staring at
                // the point it aimed at while walking.
                ClearServerHeadFocus();
                StopMovingServer();
                return true;
            }

            StopSearchIfNeeded(false);

            if (!EnsureAgentOnNavMesh(8f))
            {
                EndServerInvestigation("agent is not on NavMesh");
                return false;
            }

            // If navigation toward the point fails, the whole investigation ends instead of
            // retrying, and the caller gets movement back.
            if (!TryDriveCheckedServerNavigation(_serverInvestigatePoint, false))
            {
                EndServerInvestigation("last seen position unreachable");
                return false;
            }

            // eyes toward the presumed position while walking
            FocusHeadOnPointServer(_serverInvestigatePoint + Vector3.up * 1.4f, 0.8f);

            if (!StaticVisualTestMode && currentBehaviourStateIndex != 1)
            {
                SwitchToBehaviourState(1);
            }
            return true;
        }

        private void ClearServerPursuitTarget(bool clearObservationForSameTarget)
        {
            ulong previousClientId = _serverPursuitClientId;
            _serverPursuitPlayer = null;
            _serverPursuitClientId = ulong.MaxValue;
            _serverPursuitLastVisibleTime = 0f;
            _serverPursuitSource = "none";
            _hasServerPursuitLastSeen = false;

            // targetPlayer is cleared only if it is the same client as the pursuit being dropped.
            // A target set by another path for a different player is kept.
            if (targetPlayer != null && previousClientId != ulong.MaxValue && targetPlayer.actualClientId == previousClientId)
            {
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
            }

            // The observation target is cleared only on request and only when it points at the
            // same client as the dropped pursuit.
            if (clearObservationForSameTarget && previousClientId != ulong.MaxValue && _serverObservationClientId == previousClientId)
            {
                ClearServerObservationTarget(true);
            }
        }

        private void StopMovingServer()
        {
            if (!IsServer)
            {
                return;
            }

            // The agent is only paused and its path is not reset, so resuming with isStopped false
            // continues on the same path.
            StopAgentPath();
            if (agent != null && agent.enabled)
            {
                // Body rotation is handed back according to AgentDrivesBodyRotation whenever the
                // agent is enabled.
                agent.updateRotation = AgentDrivesBodyRotation();
            }

            if (!StaticVisualTestMode && currentBehaviourStateIndex != 0)
            {
                SwitchToBehaviourState(0);
            }
        }

        private void StopAgentPath()
        {
            // Unity's NavMeshAgent reports an error if isStopped is set on an agent that is
            // disabled or not on a NavMesh, so those cases return early.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            if (!agent.isStopped)
            {
                agent.isStopped = true;
            }
        }

        private void TickCreatureAudio()
        {
            // The order matters: the stare-down, servo and siren ticks run first, then mixer
            // routing, then loop upkeep, and the glitch runs last.
            TickStareDownAudio();
            TickServoWhine();
            TickSirenSong();

            // The flag is sampled before and after, so the routing summary is logged only in the
            // tick where parity first succeeds.
            bool wasParityApplied = _audioParityApplied;
            ApplyVanillaAudioParity();
            EnsureConstantLoop();
            EnsureIdleAudioSourceSettings();
            if (!wasParityApplied && _audioParityApplied)
            {
                LogAudioRouting();
            }

            TickTicGlitch();
        }

        // Routes this creature's audio sources into the game's diegetic mixer and gives them the
        // vanilla rolloff shape. Does nothing until the diegetic mixer is resolvable (SoundManager
        // alive), then stamps each child AudioSource exactly once.
        private void ApplyVanillaAudioParity()
        {
            if (_audioParityApplied)
            {
                return;
            }

            // The method is retried on every tick until SoundManager and its diegetic mixer exist.
            SoundManager soundManager = SoundManager.Instance;
            if (soundManager == null || soundManager.diageticMixer == null)
            {
                return;
            }

            AudioMixerGroup[] diegeticGroups = soundManager.diageticMixer.FindMatchingGroups("Master");
            if (diegeticGroups == null || diegeticGroups.Length == 0)
            {
                Plugin.Log?.LogWarning("[CreepyDollAI] Diagetic mixer has no Master group; audio left unrouted.");
                return;
            }

            // Only the first group matching "Master" is used.
            AudioMixerGroup diegeticGroup = diegeticGroups[0];
            int routed = 0;
            int added = 0;
            AudioSource footstepSourceForLogging = null;
            // Inactive children are included (true), so sources that are disabled at this moment
            // are stamped as well.
            AudioSource[] sources = GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource source in sources)
            {
                if (source == null)
                {
                    continue;
                }

                if (IsFootstepSource(source))
                {
                    footstepSourceForLogging = source;
                }

                // a failure aborts the pass; the flag flips only after every source
                if (!ApplySourceAudioParity(source, out bool occludeAdded))
                {
                    // Sources handled before a failure have already been changed, and the next
                    // tick stamps all sources again from the start. The counts only reflect the
                    // pass that completes.
                    return;
                }

                routed++;
                if (occludeAdded)
                {
                    added++;
                }
            }

            _audioParityApplied = true;
            Plugin.Log?.LogInfo(string.Format("[CreepyDollAI] Audio parity applied: routed {0} source(s) to ", routed) +
                string.Format("Diagetic/{0}, added OccludeAudio to {1}.", diegeticGroup.name, added));
            // If no child matched as a footstep source, the state of the assigned stepAudioSource
            // is logged instead.
            LogResolvedStepSourceState(footstepSourceForLogging ?? stepAudioSource);
        }

        private bool ApplySourceAudioParity(AudioSource source, out bool addedOcclusion)
        {
            addedOcclusion = false;

            // This flag is true only for sources that are neither the constant loop nor the servo
            // whine.
            bool constantLoop = !IsConstantLoopSource(source) && !IsServoWhineSource(source);

            bool footstep = IsFootstepSource(source);
            bool creatureSpatial = source.spatialBlend > 0f && !footstep && constantLoop;
            // Whether an OccludeAudio already existed is checked before ConfigureSpatial runs, so
            // the reported addition compares against the source's state before this call.
            bool wasOccluded = creatureSpatial && ((Component)source).GetComponent<OccludeAudio>() != null;
            if (!ConfigureSpatial(source, creatureSpatial))
            {
                return false;
            }

            addedOcclusion = creatureSpatial && !wasOccluded;

            // The rolloff is forced to linear before the spatial check, so fully 2D sources get it
            // as well. The footstep branch below can still replace it with a custom curve.
            source.rolloffMode = AudioRolloffMode.Linear;
            // 2D sources stop here, after routing and rolloff, and skip the reverb, spread and
            // occlusion changes.
            if (source.spatialBlend <= 0f)
            {
                return true;
            }

            source.reverbZoneMix = 1f;
            source.bypassReverbZones = false;
            // An authored spread is kept, and CreatureAudioSpread fills in only when the spread is
            // zero.
            if (source.spread <= 0f)
            {
                source.spread = CreatureAudioSpread;
            }

            if (footstep)
            {
                // When the footstep source is the shared creatureSFX, it keeps the linear rolloff,
                // so the footstep curve never reshapes the creature's other sounds.
                if (source != creatureSFX)
                {
                    // The curve is built once from HushdollTuning.FootstepRolloffKeys and cached,
                    // and the same instance is shared by later footstep sources. Each key uses one
                    // tangent for both its in and out slopes.
                    if (_footstepRolloffCurve == null)
                    {
                        (float, float, float)[] keys = HushdollTuning.FootstepRolloffKeys;
                        Keyframe[] keyframes = new Keyframe[keys.Length];
                        for (int i = 0; i < keys.Length; i++)
                        {
                            (float x, float y, float tangent) = keys[i];
                            keyframes[i] = new Keyframe(x, y, tangent, tangent);
                        }
                        _footstepRolloffCurve = new AnimationCurve(keyframes);
                    }
                    source.minDistance = 3f;
                    source.maxDistance = 55f;
                    source.rolloffMode = AudioRolloffMode.Custom;
                    source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _footstepRolloffCurve);
                }
                NeutralizeAuthoredOcclusion(source);
                return true;
            }

            // A source that is neither the constant loop nor the servo whine ends here. Only those
            // two, when spatial, go on to the occlusion setup below.
            if (constantLoop)
            {
                return true;
            }

            OccludeAudio occlude = ((Component)source).GetComponent<OccludeAudio>();
            if (occlude == null)
            {
                occlude = ((Component)source).gameObject.AddComponent<OccludeAudio>();
                // Occlusion reverb is switched off whether the component is new or already
                // present, and any reverb filter is disabled as well.
                occlude.useReverb = false;
                addedOcclusion = true;
            }
            else
            {
                occlude.useReverb = false;
            }

            AudioReverbFilter reverb = ((Component)source).GetComponent<AudioReverbFilter>();
            if (reverb != null)
            {
                reverb.enabled = false;
            }

            return true;
        }

        private bool IsFootstepSource(AudioSource source)
        {
            if (source == null)
            {
                return false;
            }

            // A source matches either by reference to the assigned field or by an exact,
            // case-sensitive GameObject name. The same rule applies in the two checks that follow.
            return source == stepAudioSource || string.Equals(((Component)source).gameObject.name, "StepSFX", StringComparison.Ordinal);
        }

        private bool IsConstantLoopSource(AudioSource source)
        {
            if (source == null)
            {
                return false;
            }

            return source == constantAudioSource || string.Equals(((Component)source).gameObject.name, "ConstantLoopSFX", StringComparison.Ordinal);
        }

        private bool IsServoWhineSource(AudioSource source)
        {
            if (source == null)
            {
                return false;
            }

            return source == _servoWhineSource || string.Equals(((Component)source).gameObject.name, ServoWhineObjectName, StringComparison.Ordinal);
        }

        // Neutralize prefab-authored occlusion on a footstep source by opening its low-pass fully.
        private static void NeutralizeAuthoredOcclusion(AudioSource source)
        {
            // Only one path applies. If OccludeAudio is present, its low-pass override is set to
            // 20 kHz and any separate AudioLowPassFilter is left as it is. Only when it is absent
            // is the filter's own cutoff raised.
            OccludeAudio authored = ((Component)source).GetComponent<OccludeAudio>();
            if (authored != null)
            {
                authored.overridingLowPass = true;
                authored.lowPassOverride = 20000f;
                return;
            }

            AudioLowPassFilter authoredLowPass = ((Component)source).GetComponent<AudioLowPassFilter>();
            if (authoredLowPass != null)
            {
                authoredLowPass.cutoffFrequency = 20000f;
            }
        }

        private void LogResolvedStepSourceState(AudioSource source)
        {
            if (source == null)
            {
                // This warning states that steps will use CreatureSFX, the same fallback that
                // TickFootfalls applies when stepAudioSource is null.
                Plugin.Log?.LogWarning("[CreepyDollAI][stepsfx] No footstep AudioSource resolved at audio parity; steps will fall back to CreatureSFX.");
                return;
            }

            OccludeAudio occludeAudio = ((Component)source).GetComponent<OccludeAudio>();
            AudioLowPassFilter audioLowPassFilter = ((Component)source).GetComponent<AudioLowPassFilter>();
            string mixerGroupName = source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "<none>";
            string occlusionState = occludeAudio == null
                ? "none"
                : string.Format("present(enabled={0}, overridden={1}@{2:0})", occludeAudio.enabled, occludeAudio.overridingLowPass, occludeAudio.lowPassOverride);
            string lowPassState = audioLowPassFilter == null ? "none" : string.Format("{0:0} Hz", audioLowPassFilter.cutoffFrequency);

            Plugin.Log?.LogInfo(string.Format("[CreepyDollAI][stepsfx] resolved '{0}': volume={1:0.00}, ", ((Component)source).gameObject.name, source.volume) +
                string.Format("mixer={0}, spatialBlend={1:0.00}, ", mixerGroupName, source.spatialBlend) +
                string.Format("min/max={0:0.00}/{1:0.00} m, ", source.minDistance, source.maxDistance) +
                string.Format("rolloff={0}, spread={1:0}, doppler={2:0.00}, ", source.rolloffMode, source.spread, source.dopplerLevel) +
                string.Format("priority={0}, mute={1}, occludeAudio={2}, lowPass={3}, ", source.priority, source.mute, occlusionState, lowPassState) +
                string.Format("footstepVolume={0:0.00}, stepPool={1}, ", FootstepVolume, HushdollLooseAudio.StepClips.Length) +
                string.Format("handPool={0}.", HushdollLooseAudio.HandClips.Length));
        }

        private void LogAudioRouting()
        {
            // The routing summary is written at most once per instance.
            if (_audioRoutingLogged)
            {
                return;
            }

            _audioRoutingLogged = true;
            System.Text.StringBuilder line = new System.Text.StringBuilder("[CreepyDollAI][audio] routed via CreatureAudioSetup: ");
            bool first = true;
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null)
                {
                    continue;
                }

                if (!first)
                {
                    line.Append(", ");
                }
                first = false;
                AppendRoutedSourceState(line, source);
            }

            Plugin.Log?.LogInfo(line.ToString());
        }

        // Late-registered sources are logged on their own, only with debug logs on
        private void LogLateRoutedSource(AudioSource source)
        {
            if (!DebugLogs || source == null)
            {
                return;
            }

            System.Text.StringBuilder line = new System.Text.StringBuilder("[CreepyDollAI][audio] routed late via CreatureAudioSetup: ");
            AppendRoutedSourceState(line, source);
            Plugin.Log?.LogInfo(line.ToString());
        }

        private static void AppendRoutedSourceState(System.Text.StringBuilder line, AudioSource source)
        {
            OccludeAudio occlude = ((Component)source).GetComponent<OccludeAudio>();
            // The distances are formatted with the invariant culture, so the log reads the same
            // whatever the machine's locale.
            line.Append(((Component)source).gameObject.name)
                .Append("(mixer=").Append(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "<none>")
                .Append(", ").Append(source.rolloffMode.ToString())
                .Append(' ').Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}-{1:0.##} m", source.minDistance, source.maxDistance))
                .Append(", occlude=").Append(occlude == null ? "off" : (occlude.useReverb ? "on reverb=on" : "on reverb=off"))
                .Append(')');
        }

        private void EnsureConstantLoop()
        {
            // Nothing happens without a source or clip, or after death, so a dead doll's loop is
            // not restarted here.
            if (constantAudioSource == null || constantClip == null || isEnemyDead)
            {
                return;
            }

            // reapply settings only on source replacement, but keep the loop playing
            if (_constantLoopConfiguredSource != constantAudioSource)
            {
                constantAudioSource.clip = constantClip;
                constantAudioSource.loop = true;
                // The volume comes from ConstantLoopVolume. Audible range is 2 to 6
                // m, with linear rolloff.
                constantAudioSource.volume = HushdollTuning.ConstantLoopVolume;
                constantAudioSource.spatialBlend = 1f;
                constantAudioSource.minDistance = 2f;
                constantAudioSource.maxDistance = 6f;
                constantAudioSource.rolloffMode = AudioRolloffMode.Linear;
                _constantLoopConfiguredSource = constantAudioSource;
            }

            // A loop that was stopped, for example by StopConstantLoop, is started again on the
            // next call unless one of the guards above applies.
            if (!constantAudioSource.isPlaying)
            {
                constantAudioSource.Play();
            }
        }

        private void StopConstantLoop()
        {
            // Stopping also silences the stare-down and siren audio, so one call quiets every loop
            // this file manages.
            if (constantAudioSource != null && constantAudioSource.isPlaying)
            {
                constantAudioSource.Stop();
            }
            StopStareDownAudio();
            StopSirenSong();
        }

        private void EnsureIdleAudioSourceSettings()
        {
            if (idleAudioSource == null)
            {
                // The tracker is cleared when the source is missing, so a source assigned later is
                // configured even if it is the same object as before.
                _idleAudioConfiguredSource = null;
                return;
            }

            if (_idleAudioConfiguredSource == idleAudioSource)
            {
                return;
            }

            // configured once per source rather than every frame
            idleAudioSource.spatialBlend = 1f;
            idleAudioSource.volume = 1f;
            idleAudioSource.minDistance = 2f;
            idleAudioSource.maxDistance = 30f;
            _idleAudioConfiguredSource = idleAudioSource;
        }

        // Client-side, per-frame footfalls driven by the current animator state
        private void TickFootfalls()
        {
            // Every peer runs this, but it only plays once the object is spawned, alive, not
            // despawning, and has a working animator contract.
            if (!IsSpawned || _networkDespawning || isEnemyDead || StaticVisualTestMode ||
                creatureAnimator == null || !AnimatorContractReady())
            {
                return;
            }

            LogFootfallDiagnostic();

            bool low = ReplicatedLow;
            // Switching between the upright and low posture resets the scheduler, so contact
            // timing from one posture never carries into the other.
            if (low != _footfallLastLow)
            {
                ResetFootfalls();
                _footfallLastLow = low;
            }

            AnimatorStateInfo current = creatureAnimator.GetCurrentAnimatorStateInfo(0);
            // The scheduler gets a tree only while the animator is in the upright or the low
            // state. Any other state passes None.
            FootfallTree tree = current.shortNameHash == AnimStateUpright ? FootfallTree.Upright
                              : current.shortNameHash == AnimStateLow ? FootfallTree.Low
                              : FootfallTree.None;
            // Footfalls are suppressed during animator transitions, execution presentation, a
            // stunned encounter, and while dropping or rising.
            bool suppressed = creatureAnimator.IsInTransition(0)
                || _localExecutionPresenting
                || ReplicatedEncounterState == EncounterState.Stunned
                || _localLocomotionFamily == LocomotionFamily.Dropping
                || _localLocomotionFamily == LocomotionFamily.Rising;
            // The scheduler writes the contacts that fire this frame into _footfallFired and
            // returns how many it wrote, so only that many entries are read below.
            int contactCount = _footfallScheduler.Advance(tree, current.normalizedTime,
                _localAnimatorSpeed, ReplicatedLocomotionSpeed, suppressed,
                Time.timeAsDouble, _footfallFired);
            if (contactCount == 0)
            {
                return;
            }

            AudioSource source = stepAudioSource ?? creatureSFX;
            // The clip choice comes from the networked seed, the tree, the pool and the contact's
            // ordinal, and not from a local random roll.
            int seed = _networkStepSeed.Value;
            for (int i = 0; i < contactCount; i++)
            {
                FootfallContact contact = _footfallFired[i];
                FootfallPool pool = HushdollFootfalls.PoolFor(contact.Limb);
                bool hands = pool == FootfallPool.Hands;
                AudioClip[] clips = hands ? HushdollLooseAudio.HandClips : HushdollLooseAudio.StepClips;
                int pick = HushdollStepPicker.Pick(seed, tree, pool, contact.Ordinal, clips.Length);
                // A negative pick plays nothing, but the contact is still counted and can still
                // advance the idle beat.
                if (pick >= 0)
                {
                    // Hand contacts play at 70% of FootstepVolume, for example 0.7 × 0.5 = 0.35,
                    // while foot contacts play at the full value.
                    PlayClipOneShot(source, clips[pick], FootstepVolume * (hands ? 0.7f : 1f), 1f);
                }

                if (hands)
                {
                    _footfallHandContacts++;
                }
                else
                {
                    _footfallFootContacts++;
                    // Only foot contacts in the upright tree advance the idle-beat countdown.
                    // Hands and low-posture steps never do.
                    if (tree == FootfallTree.Upright)
                    {
                        MaybeCueIdleBeat();
                    }
                }
            }
        }

        private void ResetFootfalls()
        {
            _footfallScheduler.Reset();
            // The flag is reset to false here, and TickFootfalls then records the actual posture
            // right after calling this.
            _footfallLastLow = false;
        }

        // every 5-10 upright foot contacts the server cues an idle beat on all clients
        private void MaybeCueIdleBeat()
        {
            // Only the server counts steps. Every peer runs TickFootfalls, but only the server's
            // calls can trigger the RPC.
            if (!IsServer || idleBeatClip == null)
            {
                return;
            }

            // The first draw happens only while the counter is negative. Unity's integer
            // Random.Range excludes its upper bound, so each draw is 5 to 9.
            if (_stepsUntilIdleBeat < 0)
            {
                _stepsUntilIdleBeat = UnityEngine.Random.Range(5, 10);
            }
            // Example: a draw of 7 is decremented to 6 on the same call, and the 7th counted
            // contact brings it to 0 and cues the beat. A fresh draw then starts the next
            // countdown.
            if (--_stepsUntilIdleBeat > 0)
            {
                return;
            }

            _stepsUntilIdleBeat = UnityEngine.Random.Range(5, 10);
            // The beat plays at volume 0.4 with a random pitch between 0.94 and 1.05, and the same
            // values are sent to every client.
            PlayIdleBeatClientRpc(0.4f, UnityEngine.Random.Range(0.94f, 1.05f));
        }
    }
}
