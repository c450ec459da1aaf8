/*
 * Drives the doll's server-side head tracking and observation: it picks which player or noise
 * point the head should face, keeps that choice in a pending look target, and publishes it through
 * a networked value when it changes or when a head snap is due. TickServerHeadDetectionState runs
 * the per-tick pipeline. It finds a sight or peripheral candidate, resolves and expires the
 * observed player, and builds up mutual-gaze contact time until a spot is confirmed. It then
 * updates the "plant" state, which holds the body still while the doll faces the observed player.
 * SyncServerLookTarget turns the pending focus into the published target. All of this state lives
 * in server fields shared across these methods, so it only advances on the server.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        /// <summary>
        /// Picks a random non-null clip index, avoiding a repeat of lastIndex where possible, and
        /// writes the choice back into lastIndex. It returns -1 for a null or empty array, or when
        /// no usable clip is found.
        /// </summary>
        private static int PickRandomClipIndex(AudioClip[] clips, ref int lastIndex)
        {
            if (clips == null || clips.Length == 0)
            {
                return -1;
            }

            // With one clip, a repeat is allowed. That index is returned even if it equals
            // lastIndex, unless the clip is null.
            if (clips.Length == 1)
            {
                lastIndex = clips[0] != null ? 0 : -1;
                return lastIndex;
            }

            // Up to 12 random draws look for an index that is neither the last one nor null, so
            // repeats are avoided without an unbounded loop.
            for (int i = 0; i < 12; i++)
            {
                int candidate = UnityEngine.Random.Range(0, clips.Length);
                if (candidate == lastIndex || clips[candidate] == null)
                {
                    continue;
                }

                lastIndex = candidate;
                return candidate;
            }

            // Falls back to the first valid index in order. If the only non-null clip is the
            // last-played one, nothing qualifies and the method returns -1.
            for (int i = 0; i < clips.Length; i++)
            {
                if (i == lastIndex || clips[i] == null)
                {
                    continue;
                }

                lastIndex = i;
                return i;
            }

            return -1;
        }

        /// <summary>
        /// Null source or clip is ignored. Pitch is clamped to 0.6 up to the clatter maximum, and
        /// volume to 0 up to the footstep ceiling.
        /// </summary>
        private static void PlayClipOneShot(AudioSource source, AudioClip clip, float volume, float pitch)
        {
            if (source == null || clip == null)
            {
                return;
            }

            // Pitch is only changed while the source is silent. On a Unity AudioSource, pitch also
            // affects sounds that are already playing, so changing it now would bend a clip in
            // progress.
            if (!source.isPlaying)
            {
                source.pitch = Mathf.Clamp(pitch, 0.6f, StareDownClatterPitchMaximum);
            }

            CreatureAudioSetup.TransmitOneShot(source, clip, Mathf.Clamp(volume, 0f, FootstepGainCeiling));
        }

        /// <summary>
        /// Without a player camera there is no eye distance, so the normal half-angle is used.
        /// Otherwise the gate depends on the distance from the doll's face to the camera.
        /// </summary>
        private float CurrentGazeGateDegrees(PlayerControllerB player)
        {
            if (player == null || player.gameplayCamera == null)
            {
                return GazeHalfAngleDegrees;
            }

            return EffectiveGazeHalfAngleDegrees(Vector3.Distance(GetFacePoint(), player.gameplayCamera.transform.position));
        }
        private float EffectiveGazeHalfAngleDegrees(float distance)
        {
            float near = HushdollTuning.CloseRangeGazeFullWidthDistance;
            // The far end of the gaze blend is where the narrow cone takes over, 10 m.
            float far = HushdollTuning.CloseRangeGazeNarrowDistance;
            if (distance <= near)
            {
                return CloseRangeGazeHalfAngleDegrees;
            }

            // The far <= near check keeps a misconfigured range from reaching InverseLerp with an
            // empty interval; it returns the normal angle instead.
            if (distance >= far || far <= near)
            {
                return GazeHalfAngleDegrees;
            }

            // Blends from the close-range angle at 4 m to the normal angle at the far distance.
            // With far = 10, a player 7 m away gets the midpoint of the two angles.
            return Mathf.Lerp(CloseRangeGazeHalfAngleDegrees, GazeHalfAngleDegrees, Mathf.InverseLerp(near, far, distance));
        }
        /// <summary>
        /// The buffer must hold at least three entries. Index 0 is the look-target point, 1 is 2 m
        /// above the root and 2 is 0.5 m above it. ServerPlayerHoldsMutualGaze treats the indices
        /// differently.
        /// </summary>
        private int FillBodyProbePoints(Vector3[] buffer)
        {
            buffer[0] = GetLookTargetPoint();
            buffer[1] = transform.position + Vector3.up * 2f;
            buffer[2] = transform.position + Vector3.up * 0.5f;
            return 3;
        }
        /// <summary>
        /// Kind 1 means "track a player". The player is stored by client id, so the aim follows
        /// them as they move.
        /// </summary>
        private void FocusHeadOnPlayerServer(PlayerControllerB player, float duration)
        {
            if (!IsServer || player == null || player.isPlayerDead || !HeadTrackingEnabled)
            {
                return;
            }

            SetServerHeadFocus(1, player.actualClientId, GetPlayerFocusPoint(player), duration, forceSnap: false);
        }
        private void ForceHeadSnapToPlayerServer(PlayerControllerB player, float duration)
        {
            if (!IsServer || player == null || player.isPlayerDead || !HeadTrackingEnabled)
            {
                return;
            }

            SetServerHeadFocus(1, player.actualClientId, GetPlayerFocusPoint(player), duration, forceSnap: true);
        }
        /// <summary>
        /// Kind 2 means "look at a fixed world point". There is no player, so the client id is the
        /// ulong.MaxValue sentinel.
        /// </summary>
        private void FocusHeadOnPointServer(Vector3 focusPoint, float duration)
        {
            if (!IsServer || !HeadTrackingEnabled)
            {
                return;
            }

            SetServerHeadFocus(2, ulong.MaxValue, focusPoint, duration, forceSnap: false);
        }
        /// <summary>
        /// Sets the pending head focus and its expiry. While peek-leaning, only a forced snap or a
        /// focus on the current peek target gets through; anything else is dropped.
        /// </summary>
        private void SetServerHeadFocus(byte kind, ulong clientId, Vector3 aimPoint, float duration, bool forceSnap)
        {
            if (ServerPeekLeaning && !forceSnap
                && (kind != 1 || clientId != _serverPeekTargetClientId))
            {
                return;
            }

            HushdollLookTarget currentPending = _serverPendingLook;
            bool hadFocus = HasActiveHeadFocus();
            bool isPointFocus = kind == 2;
            // True when the focus switches between a player and a point. Only this switch resets
            // the body-follow delay below.
            bool pointSourceChanged = hadFocus && (currentPending.Kind == 2) != isPointFocus;
            const float RearStimulusRebaseDistance = 0.25f;
            // A repeat request for the same player, or for a point within 0.25 m of the pending
            // one, counts as the same focus. For example, a noise point 0.2 m away keeps the old
            // point, while one 0.3 m away replaces it.
            bool samePending = hadFocus && currentPending.Kind == kind
                && (kind == 1
                    ? currentPending.ClientId == clientId
                    : (currentPending.Point - aimPoint).sqrMagnitude <= RearStimulusRebaseDistance * RearStimulusRebaseDistance);

            // The expiry is replaced, not extended: a short request after a long one shortens the
            // focus. The 0.05 s floor keeps a zero duration from expiring at once.
            _headFocusUntilTime = Time.time + Mathf.Max(0.05f, duration);
            if (forceSnap)
            {
                // The snap flag is kept even when the target is unchanged, so SyncServerLookTarget
                // can raise the snap epoch for the same target.
                _serverPendingForceSnap = true;
            }

            if (samePending)
            {
                return;
            }

            _serverPendingLook = new HushdollLookTarget
            {
                Kind = kind,
                ClientId = kind == 1 ? clientId : ulong.MaxValue,
                Point = kind == 2 ? aimPoint : Vector3.zero,
            };

            // When the switch is between player and point, the body waits again, with a longer
            // delay if the new aim point is in the rear region.
            if (pointSourceChanged)
            {
                _headBodyFollowAllowedTime = Time.time + BodyFollowDelayFor(aimPoint);
            }
        }
        private void SyncServerLookTarget()
        {
            if (!IsServer)
            {
                return;
            }

            // While stalking, the nearest watcher is re-focused on each sync with a short 0.35 s
            // window. The focus then lapses quickly once syncing stops refreshing it.
            if (_encounterState == EncounterState.Stalk && !_isClawing && !ServerExecutionActive)
            {
                PlayerControllerB nearestWatcher = FindPlayerByClientId(_serverNearestWatcherClientId);
                if (nearestWatcher != null && !nearestWatcher.isPlayerDead)
                {
                    // The focus lasts 0.35 s. This
                    // refreshes the focus on every sync while stalking.
                    FocusHeadOnPlayerServer(nearestWatcher, 0.35f);
                }
            }

            // Expired pending focus is cleared before comparing, so a stale target is published as
            // "no focus" (kind 0).
            if (_serverPendingLook.Kind != 0 && Time.time > _headFocusUntilTime)
            {
                ClearServerHeadFocus();
            }

            HushdollLookTarget previous = _serverLookTarget;
            HushdollLookTarget desired = _serverPendingLook;
            bool forceSnap = _serverPendingForceSnap;
            // The force-snap request is used up by this sync whether or not anything gets
            // published.
            _serverPendingForceSnap = false;

            bool targetChanged = desired.Kind != previous.Kind
                || desired.ClientId != previous.ClientId
                || desired.Point != previous.Point;
            if (!targetChanged && !forceSnap)
            {
                return;
            }

            // The new pending struct does not carry the epoch, so the published epoch is copied
            // forward. Clients can then see a change in the epoch as a snap request.
            desired.SnapEpoch = previous.SnapEpoch;

            // A snap is forced, or happens on its own when not in the peek approach phase, at
            // least 0.3 s after the last snap, and when the head is 18 degrees or more off the
            // active focus point. For example, a head 25 degrees off after 0.5 s snaps; 10 degrees
            // off does not.
            bool triggerHeadSnap = desired.Kind != 0
                && (forceSnap
                    || (ServerPeekPhase != PeekPhase.Approach
                        && Time.time - _serverLastSnapTime >= 0.3f
                        && TryGetActiveHeadFocus(desired, out Vector3 activeFocusPoint)
                        && HeadAimErrorToPointDegrees(activeFocusPoint) >= 18f));
            if (triggerHeadSnap)
            {
                desired.SnapEpoch = previous.SnapEpoch + 1;
                _serverLastSnapTime = Time.time;
            }

            // A forced snap with an unchanged target still publishes, because only the epoch
            // changed.
            if (!targetChanged && !triggerHeadSnap)
            {
                return;
            }

            _serverLookTarget = desired;
            // The network variable is only written once spawned. Before that, only the local copy
            // is kept.
            if (IsSpawned)
            {
                _networkLookTarget.Value = desired;
            }
        }
        private void ClearServerHeadFocus()
        {
            _headFocusUntilTime = 0f;
            _serverPendingLook = new HushdollLookTarget
            {
                Kind = 0,
                ClientId = ulong.MaxValue,
            };
        }
        /// <summary>
        /// A pending focus counts only until its expiry. SyncServerLookTarget is what actually
        /// clears expired entries.
        /// </summary>
        private bool HasActiveHeadFocus()
        {
            return _serverPendingLook.Kind != 0 && Time.time <= _headFocusUntilTime;
        }
        private float HeadAimErrorToPointDegrees(Vector3 point)
        {
            // The target pitch is clamped to the head's limits before comparing, so a point above
            // or below the reachable range is not counted as permanent error.
            float pitch = HushdollPerception.ClampHeadPitch(CalculateHeadPitchToPoint(point), HeadPitchUpLimitDegrees, HeadPitchDownLimitDegrees);
            return HushdollPerception.AngleBetweenAims(HushdollPerception.WrapDegrees(_headAim.Yaw), _headAim.Pitch,
                CalculateHeadYawToPoint(point), pitch);
        }
        private float BodyFollowDelayFor(Vector3 point)
        {
            // Targets whose head yaw is beyond the rear-region angle use the rear turn delay.
            // Negative configured delays become zero.
            bool targetBehind = Mathf.Abs(CalculateHeadYawToPoint(point)) > HeadRearRegionDegrees;
            return Mathf.Max(0f, targetBehind ? HeadRearTurnDelaySeconds : HeadBodyFollowDelay);
        }
        private void TickServerHeadDetectionState()
        {
            // When tracking can't run, observation planting is switched off and the replant
            // history is wiped, so a later re-enable starts without cooldowns.
            if (!IsServer || isEnemyDead || !HeadTrackingEnabled || StaticVisualTestMode)
            {
                _serverObservationPlanted = false;
                ResetServerObservationPlantHistory();
                return;
            }
            // During clawing or an execution, the observation state is frozen rather than cleared.
            if (_isClawing || ServerExecutionActive)
            {
                return;
            }

            // A new candidate refreshes or replaces the observation target. A peripheral candidate
            // is passed as noise-sourced, and the encounter gets the stimulus with a direct-sight
            // flag.
            PlayerControllerB sightCandidate = FindHeadTrackingDetectionCandidate(out bool isPeripheralCandidate, out string peripheralReason);
            if (sightCandidate != null)
            {
                SetServerObservationTarget(sightCandidate, fromNoise: isPeripheralCandidate, source: peripheralReason);
                NoteEncounterStimulus(sightCandidate, !isPeripheralCandidate);
            }

            // The id and flags are captured before resolving, because
            // ResolveServerObservationTarget may clear them. They are needed for the expiry log.
            ulong observedClientId = _serverObservationClientId;
            bool spotConfirmedBeforeTick = _serverSpotConfirmed;
            bool observationFromNoiseBeforeTick = _serverObservationFromNoise;

            PlayerControllerB observed = ResolveServerObservationTarget();
            if (observed == null)
            {
                if (observedClientId != ulong.MaxValue)
                {
                    LogHeadStateEvent(
                        $"observation expired: player={observedClientId}, " +
                        $"source={(observationFromNoiseBeforeTick ? "noise" : "sight")}, wasSpotConfirmed={spotConfirmedBeforeTick}. " +
                        "Head now eases back to the animated pose.");
                }
                ClearServerObservationTarget(clearHeadFocus: true);
                return;
            }

            // An unconfirmed noise observation aims at the noise point; a sighting or a confirmed
            // spot aims at the player. Each tick renews a 0.55 s focus.
            if (_serverObservationFromNoise && !_serverSpotConfirmed)
            {
                FocusHeadOnPointServer(_serverNoiseStimulusPoint, 0.55f);
            }
            else
            {
                FocusHeadOnPlayerServer(observed, 0.55f);
            }

            // Once contact has started or a spot is confirmed, the gaze test runs in relaxed mode,
            // with a wider angle and longer range, so small wobbles don't reset progress.
            bool sustaining = _serverGazeContactSeconds > 0f;
            bool relaxedActivation = sustaining || _serverSpotConfirmed;
            bool mutualGaze = ServerPlayerHoldsMutualGaze(observed, relaxedActivation, out float gazeFacingYaw, out float playerLookAngle, out string gazeFail);

            // Contact time builds up only on ticks with mutual gaze. For example, if
            // SpotConfirmSeconds were 1, about one second of held gaze would confirm.
            if (mutualGaze)
            {
                _serverGazeContactSeconds += Time.deltaTime;
                _serverGazeLastContactTime = Time.time;
                _serverGazeGraceLogged = false;
            }
            else if (sustaining && Time.time - _serverGazeLastContactTime <= SpotConfirmGraceSeconds)
            {
                // Inside the grace window the contact time is neither added to nor reset. The
                // grace log is written once per lapse.
                if (!_serverGazeGraceLogged)
                {
                    _serverGazeGraceLogged = true;
                    LogHeadStateEvent(
                        $"spot GRACE: player={_serverObservationClientId}, " +
                        $"window={SpotConfirmGraceSeconds:0.00} s, confirmed={_serverSpotConfirmed}, " +
                        $"fail={gazeFail}, facingYaw={gazeFacingYaw:0} deg, " +
                        $"playerLook={playerLookAngle:0}/{CurrentGazeGateDegrees(observed):0} deg.");
                }
            }
            else
            {
                // Past the grace window, or without earlier contact, all contact progress and the
                // confirmed spot are dropped.
                bool wasActive = _serverSpotConfirmed || sustaining;
                if (wasActive)
                {
                    LogHeadStateEvent(
                        $"spot LOST: player={_serverObservationClientId}, " +
                        $"wasConfirmed={_serverSpotConfirmed}, contact={_serverGazeContactSeconds:0.00} s, " +
                        $"fail={gazeFail}, facingYaw={gazeFacingYaw:0} deg, " +
                        $"playerLook={playerLookAngle:0}/{CurrentGazeGateDegrees(observed):0} deg.");
                }
                _serverGazeContactSeconds = 0f;
                _serverGazeLastContactTime = 0f;
                _serverGazeGraceLogged = false;
                _serverSpotConfirmed = false;
            }

            if (_serverGazeContactSeconds > 0f)
            {
                bool wasConfirmed = _serverSpotConfirmed;
                // Confirmation happens once per contact run and raises the confirm epoch, which
                // counts the separate spots.
                if (!wasConfirmed && _serverGazeContactSeconds >= SpotConfirmSeconds)
                {
                    _serverSpotConfirmed = true;
                    _serverSpotConfirmEpoch++;
                }

                if (_serverSpotConfirmed)
                {
                    _serverObservationFromNoise = false;
                    if (mutualGaze)
                    {
                        _serverSightLastSeenTime = Time.time;
                    }

                    // A confirmed spot turns the observation into a sighting. The hold is extended
                    // and never shortened, and the head is focused for the full sight hold.
                    _serverObservationUntilTime = Mathf.Max(_serverObservationUntilTime, Time.time + HeadSightHoldSeconds);
                    FocusHeadOnPlayerServer(observed, HeadSightHoldSeconds);
                    if (!wasConfirmed)
                    {
                        LogHeadStateEvent(
                            $"spot CONFIRMED: player={_serverObservationClientId}, epoch={_serverSpotConfirmEpoch}, " +
                            $"contact={_serverGazeContactSeconds:0.00}/{SpotConfirmSeconds:0.00} s accumulated, " +
                            $"facingYaw={gazeFacingYaw:0} deg, playerLook={playerLookAngle:0}/{CurrentGazeGateDegrees(observed):0} deg.");
                    }
                }
            }

            // These must run after the focus updates: tightening depends on the current
            // confirmation state, and planting reads the body-follow time.
            TightenBodyTurnDelayForRegionCrossing(observed);
            UpdateServerObservationPlant();
        }
        private void TightenBodyTurnDelayForRegionCrossing(PlayerControllerB player)
        {
            // Skipped for unconfirmed noise and while planted or after the plant is spent, so the
            // delay is only shortened before the body has settled.
            if (player == null || (_serverObservationFromNoise && !_serverSpotConfirmed)
                || _serverObservationPlanted || _serverObservationPlantSpent)
            {
                return;
            }

            float yawToTarget = CalculateHeadYawToPoint(GetPlayerFocusPoint(player));
            if (Mathf.Abs(yawToTarget) <= HeadRearRegionDegrees)
            {
                return;
            }

            // Only brings the body-follow time earlier; a delay that already ends sooner is left
            // alone. For example, with 1.2 s left and a 0.5 s rear delay, the body may follow in
            // 0.5 s.
            float desiredAllowedTime = Time.time + Mathf.Max(0f, HeadRearTurnDelaySeconds);
            if (desiredAllowedTime >= _headBodyFollowAllowedTime)
            {
                return;
            }

            _headBodyFollowAllowedTime = desiredAllowedTime;
            LogHeadStateEvent(
                $"body turn delay tightened: player={_serverObservationClientId}, " +
                $"yawToTarget={yawToTarget:0} deg (rear beyond {HeadRearRegionDegrees:0}), " +
                $"body may follow in {Mathf.Max(0f, HeadRearTurnDelaySeconds):0.00} s.");
        }
        /// <summary>
        /// Returns true only for noise input that needs a noise reset: a new player, a switch from
        /// sight to noise, or no active focus. False covers both rejection and plain updates.
        /// </summary>
        private bool SetServerObservationTarget(PlayerControllerB player, bool fromNoise,
            Vector3? noisePosition = null, string source = null)
        {
            if (!IsServer || !PlayerCanBeHeadTracked(player))
            {
                return false;
            }

            ulong clientId = player.actualClientId;
            bool changedTarget = _serverObservationClientId != clientId;
            // Noise never overrides a confirmed spot.
            if (fromNoise && _serverSpotConfirmed)
            {
                return false;
            }

            // Noise from the player already tracked by sight is ignored, so it can't downgrade the
            // sighting to a point focus.
            if (fromNoise && !changedTarget && !_serverObservationFromNoise)
            {
                return false;
            }

            // Noise from another player takes over an active sight target only if it is less than
            // half as far away. For example, with the current target at 10 m, noise at 6 m is
            // rejected and noise at 4 m is accepted.
            if (fromNoise && changedTarget && !_serverObservationFromNoise && ServerHasActiveObservationTarget())
            {
                PlayerControllerB currentObserved = FindPlayerByClientId(_serverObservationClientId);
                if (currentObserved != null)
                {
                    float currentDistance = Vector3.Distance(transform.position, currentObserved.transform.position);
                    if (Vector3.Distance(transform.position, noisePosition ?? player.transform.position) >= currentDistance * 0.5f)
                    {
                        return false;
                    }
                }
            }

            bool needsNoiseResetUpdate = fromNoise && (changedTarget || !_serverObservationFromNoise || !HasActiveHeadFocus());
            // Changing player resets all gaze and plant progress. The plant is marked spent at
            // once if this player is still on replant cooldown.
            if (changedTarget)
            {
                _serverObservationClientId = clientId;
                _serverGazeContactSeconds = 0f;
                _serverGazeLastContactTime = 0f;
                _serverGazeGraceLogged = false;
                _serverSpotConfirmed = false;
                _serverBodyTurnInProgress = false;
                _serverObservationPlanted = false;
                _serverObservationPlantStartTime = 0f;
                _serverObservationPlantAlignedTime = 0f;
                _serverObservationPlantSpent = !ServerPlantIsAvailableFor(clientId);
                _serverSightLastSeenTime = Time.time;
                Vector3 focusPoint = GetPlayerFocusPoint(player);
                float yawToTarget = CalculateHeadYawToPoint(focusPoint);
                float followDelay = BodyFollowDelayFor(focusPoint);
                _headBodyFollowAllowedTime = Time.time + followDelay;
                LogHeadStateEvent(
                    $"observation acquired: player={clientId}, " +
                    $"source={source ?? (fromNoise ? "noise" : "sight")}, " +
                    $"distance={Vector3.Distance(transform.position, player.transform.position):0.0} m, " +
                    $"yawToTarget={yawToTarget:0} deg (rear beyond {HeadRearRegionDegrees:0}), " +
                    $"bodyDelay={followDelay:0.00} s, " +
                    $"cone={HeadVisionConeDegrees:0} deg, sightRange={HeadSightRange:0}, " +
                    $"proximity={HeadProximityAwareness:0.0}, rear={HeadRearAwarenessRange:0.0}.");
            }

            _serverObservationFromNoise = fromNoise;
            // Noise holds for a fixed 4.5 s. A sighting holds for the configured sight hold, which
            // ResolveServerObservationTarget keeps extending while the player stays visible.
            _serverObservationUntilTime = Time.time + (fromNoise ? 4.5f : HeadSightHoldSeconds);
            if (fromNoise)
            {
                // Without a given noise position, the player's focus point stands in as the noise
                // source.
                _serverNoiseStimulusPoint = noisePosition ?? GetPlayerFocusPoint(player);
            }

            if (fromNoise)
            {
                FocusHeadOnPointServer(_serverNoiseStimulusPoint, 4.5f);
            }
            else
            {
                FocusHeadOnPlayerServer(player, HeadSightHoldSeconds);
            }

            return needsNoiseResetUpdate;
        }
        private PlayerControllerB ResolveServerObservationTarget()
        {
            // No target, or an expired hold, clears everything including head focus, so callers
            // never get a stale player.
            if (!IsServer || _serverObservationClientId == ulong.MaxValue || Time.time > _serverObservationUntilTime)
            {
                ClearServerObservationTarget(clearHeadFocus: true);
                return null;
            }

            PlayerControllerB player = FindPlayerByClientId(_serverObservationClientId);
            // Players who can't be tracked, or can't be targeted (including players in the ship),
            // drop the observation at once.
            if (!PlayerCanBeHeadTracked(player) || !PlayerIsTargetableByHushdoll(player, cannotBeInShip: true))
            {
                ClearServerObservationTarget(clearHeadFocus: true);
                return null;
            }

            // Only sight-based observations need ongoing line of sight. Noise observations run
            // until their hold expires.
            if (!_serverObservationFromNoise)
            {
                if (ObservationTargetIsVisible(player))
                {
                    _serverSightLastSeenTime = Time.time;
                    _serverObservationUntilTime = Mathf.Max(_serverObservationUntilTime, Time.time + HeadSightHoldSeconds);
                }
                else if (Time.time - _serverSightLastSeenTime > 0.4f)
                {
                    // A sighting lost for more than 0.4 s is dropped, even if its hold time is not
                    // yet over.
                    ClearServerObservationTarget(clearHeadFocus: true);
                    return null;
                }
            }

            return player;
        }
        private bool ObservationTargetIsVisible(PlayerControllerB player)
        {
            Vector3 targetPoint = GetPlayerFocusPoint(player);
            Vector3 eyes = GetHeadTrackingOrigin();
            Vector3 sightVector = targetPoint - eyes;
            float distance = sightVector.magnitude;
            // Points closer than 0.05 m are rejected to avoid dividing by a near-zero length.
            // Points beyond tracking range are rejected too.
            if (distance <= 0.05f || distance > HeadTrackingRange)
            {
                return false;
            }

            // Visible if either the head-tracking origin or a point 2 m above the root has a clear
            // line, so a blocked head ray alone doesn't hide the player.
            return HasClearLineOfSight(eyes, sightVector / distance, distance, player.transform) ||
                   HasClearLineOfSightFromPoint(transform.position + Vector3.up * 2f, targetPoint, player);
        }
        private bool ServerHasActiveObservationTarget()
        {
            return _serverObservationClientId != ulong.MaxValue && Time.time <= _serverObservationUntilTime;
        }
        private void UpdateServerObservationPlant()
        {
            // Planting needs a sighting or a confirmed spot; unconfirmed noise never holds the
            // body still.
            if (_serverObservationFromNoise && !_serverSpotConfirmed)
            {
                _serverObservationPlanted = false;
                return;
            }

            // Pursuing the observed player ends the plant for good, so the doll does not stand
            // still during a chase.
            if (_serverPursuitClientId != ulong.MaxValue && _serverPursuitClientId == _serverObservationClientId)
            {
                _serverObservationPlanted = false;
                _serverObservationPlantSpent = true;
                return;
            }

            if (!ServerHasActiveObservationTarget() || _serverObservationPlantSpent)
            {
                _serverObservationPlanted = false;
                return;
            }

            // The plant waits until the body is allowed to follow the head.
            if (Time.time < _headBodyFollowAllowedTime)
            {
                _serverObservationPlanted = false;
                return;
            }

            const float minimumHoldSeconds = 4.5f;
            // The cap is 4.5 s plus the time to turn 180 degrees at the follow speed, which is
            // floored at 1 deg/s. For example, at 90 deg/s the cap is 6.5 s; at 0.5 deg/s it is
            // 184.5 s.
            float maximumHoldSeconds = minimumHoldSeconds + 180f / Mathf.Max(1f, HeadBodyFollowSpeed);

            // The first eligible tick only starts the plant. Checks begin on the next tick.
            if (!_serverObservationPlanted)
            {
                _serverObservationPlanted = true;
                _serverObservationPlantStartTime = Time.time;
                _serverObservationPlantAlignedTime = 0f;
                return;
            }

            // Only the first aligned moment is recorded. Turning away afterwards does not restart
            // the hold.
            if (_serverObservationPlantAlignedTime <= 0f && ServerBodyIsAlignedWithObservation())
            {
                _serverObservationPlantAlignedTime = Time.time;
            }

            // The target counts as acknowledged once the body has faced them for the hold;
            // otherwise a cap scaled by the body turn speed ends the plant.
            bool acknowledged = _serverObservationPlantAlignedTime > 0f
                && Time.time - _serverObservationPlantAlignedTime >= minimumHoldSeconds;
            // The timeout runs from the plant's start, not from alignment, so a body that never
            // lines up still ends the plant.
            bool timedOut = Time.time - _serverObservationPlantStartTime >= maximumHoldSeconds;
            if (!acknowledged && !timedOut)
            {
                return;
            }

            // Recording the player and time starts the replant cooldown checked by
            // ServerPlantIsAvailableFor.
            _serverObservationPlanted = false;
            _serverObservationPlantSpent = true;
            _serverLastPlantedClientId = _serverObservationClientId;
            _serverLastPlantCompletedTime = Time.time;
        }
        private bool ServerPlantIsAvailableFor(ulong clientId)
        {
            // A plant is always available for a player who was not the last one planted.
            if (_serverLastPlantedClientId == ulong.MaxValue || _serverLastPlantedClientId != clientId)
            {
                return true;
            }

            // For the same player, planting waits out the cooldown from the last completion.
            return Time.time - _serverLastPlantCompletedTime >= ObservationReplantCooldownSeconds;
        }
        private void ResetServerObservationPlantHistory()
        {
            _serverLastPlantedClientId = ulong.MaxValue;
            // Negative infinity makes the elapsed time infinite, so no cooldown applies after a
            // reset.
            _serverLastPlantCompletedTime = float.NegativeInfinity;
        }
        private bool ServerBodyIsAlignedWithObservation()
        {
            PlayerControllerB observed = FindPlayerByClientId(_serverObservationClientId);
            if (observed == null)
            {
                // A missing player, or one standing within 0.1 m horizontally, counts as aligned
                // so the plant can still finish.
                return true;
            }

            Vector3 toTarget = observed.transform.position - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.01f)
            {
                return true;
            }

            // Alignment uses the flat (horizontal) direction only, with a 20-degree tolerance.
            return Vector3.Angle(transform.forward, toTarget.normalized) <= 20f;
        }
        private bool ServerHoldsStillForObservation()
        {
            // The doll holds still only while planted, and only for a sighting or a confirmed
            // spot.
            return _serverObservationPlanted && (!_serverObservationFromNoise || _serverSpotConfirmed);
        }
        /// <summary>
        /// Resets every observation and plant field, but keeps the plant cooldown history. Head
        /// focus is cleared only if asked.
        /// </summary>
        private void ClearServerObservationTarget(bool clearHeadFocus = false)
        {
            bool hadObservationTarget = _serverObservationClientId != ulong.MaxValue;
            _serverObservationClientId = ulong.MaxValue;
            _serverObservationFromNoise = false;
            _serverObservationUntilTime = 0f;
            _serverGazeContactSeconds = 0f;
            _serverGazeLastContactTime = 0f;
            _serverGazeGraceLogged = false;
            _serverSpotConfirmed = false;
            // The body-turn flag is cleared only when a target actually existed, so clearing an
            // empty state leaves an ongoing turn alone.
            if (hadObservationTarget)
            {
                _serverBodyTurnInProgress = false;
            }
            _serverNoiseStimulusPoint = Vector3.zero;
            _serverSightLastSeenTime = 0f;
            _serverObservationPlanted = false;
            _serverObservationPlantStartTime = 0f;
            _serverObservationPlantAlignedTime = 0f;
            if (clearHeadFocus)
            {
                ClearServerHeadFocus();
            }
        }
        private bool AgentDrivesBodyRotation()
        {
            // Clients always let the agent rotate the body. On the server, clawing, executions,
            // peek leaning and a still-hold planted observation take that over, unless a pursuit
            // is active.
            return !IsServer
                ? true
                : !_isClawing
                    && !ServerExecutionActive
                    && !ServerPeekLeaning
                    && (_serverPursuitClientId != ulong.MaxValue || !ServerHoldsStillForObservation());
        }
        /// <summary>
        /// Tests whether the observed player is looking at the doll with a clear line. The checks
        /// run in order: trackable, range, reachable pitch, is the observed player, then probes.
        /// failReason names the first failing step.
        /// </summary>
        private bool ServerPlayerHoldsMutualGaze(PlayerControllerB player, bool sustaining, out float facingYawDegrees, out float playerLookAngleDegrees, out string failReason)
        {
            facingYawDegrees = 0f;
            // A 180-degree default means "no measured look angle" when an early check fails.
            playerLookAngleDegrees = 180f;
            failReason = string.Empty;

            if (!PlayerCanBeHeadTracked(player) || player.gameplayCamera == null)
            {
                failReason = "untrackable";
                return false;
            }

            const float spotConfirmRelaxedGazeBoostDegrees = 8f;
            // The sustaining flag widens the angle gate by 8 degrees and scales the range by the
            // hysteresis factor, so contact in progress is harder to lose than to gain.
            float relaxation = sustaining ? spotConfirmRelaxedGazeBoostDegrees : 0f;

            Vector3 dollFace = GetFacePoint();
            Vector3 playerEye = player.gameplayCamera.transform.position;
            Vector3 dollToPlayer = playerEye - dollFace;
            float distance = dollToPlayer.magnitude;
            // With hysteresis, the range check uses the scaled sight range. For example, if the
            // hysteresis were 1.2 and the sight range 20, contact would hold out to 24 m.
            float engageRange = HeadSightRange * (sustaining ? SpotConfirmRangeHysteresis : 1f);
            if (distance <= 0.05f || distance > engageRange)
            {
                failReason = "range";
                return false;
            }

            facingYawDegrees = CalculateHeadYawToPoint(playerEye);

            Vector3 forwardAlignmentVector = (dollToPlayer) / distance;
            Vector3 targetRelativeDirection = transform.InverseTransformDirection(forwardAlignmentVector);
            float horizontalMagnitude = new Vector2(targetRelativeDirection.x, targetRelativeDirection.z).magnitude;
            // The player's eye must lie within the head's pitch range in the doll's local frame:
            // 47 degrees down and 82 degrees up.
            if (!HushdollPerception.GazePitchReachable(targetRelativeDirection.y, horizontalMagnitude,
                    maximumDownDegrees: 47f, maximumUpDegrees: 82f))
            {
                failReason = "pitch";
                return false;
            }

            // Gaze only counts for the player currently being observed; other players fail even if
            // they look.
            if (_serverObservationClientId != player.actualClientId)
            {
                failReason = "notObserved";
                return false;
            }

            // The gate narrows with distance through EffectiveGazeHalfAngleDegrees, plus the
            // relaxation.
            float gazeGate = EffectiveGazeHalfAngleDegrees(distance) + relaxation;
            bool lineToAnyAimPoint = false;
            float bestProbeAngle = 180f;
            float faceProbeAngle = 180f;
            int probeCount = FillBodyProbePoints(_bodyProbePoints);
            for (int j = 0; j < probeCount; j++)
            {
                Vector3 toAimPoint = playerEye - _bodyProbePoints[j];
                float aimPointDistance = toAimPoint.magnitude;
                if (aimPointDistance <= 0.05f)
                {
                    continue;
                }

                Vector3 dollToAimPoint = toAimPoint / aimPointDistance;
                // The look angle is between the player's camera forward and the direction from the
                // player to the probe point, so 0 means looking straight at it.
                float lookAngleToAimPoint = Vector3.Angle(player.gameplayCamera.transform.forward, -dollToAimPoint);

                if (j == 0)
                {
                    faceProbeAngle = lookAngleToAimPoint;
                }

                // The face probe also counts as visible if the 2 m probe sees the player's eye.
                if (!HasClearLineOfSight(_bodyProbePoints[j], dollToAimPoint, aimPointDistance, player.transform)
                    && !(j == 0 && HasClearLineOfSightFromPoint(_bodyProbePoints[1], playerEye, player)))
                {
                    continue;
                }

                lineToAnyAimPoint = true;
                // The low probe (index 2) can prove line of sight but is never angle-tested.
                if (j >= 2)
                {
                    continue;
                }

                bestProbeAngle = Mathf.Min(bestProbeAngle, lookAngleToAimPoint);
                // The first visible probe inside the gate returns success with its angle.
                if (lookAngleToAimPoint > gazeGate)
                {
                    continue;
                }

                playerLookAngleDegrees = lookAngleToAimPoint;
                return true;
            }

            // If only the low probe was visible, bestProbeAngle stays 180, so this still reports
            // "occluded", with the face probe's angle.
            if (!lineToAnyAimPoint || bestProbeAngle > 179f)
            {
                playerLookAngleDegrees = faceProbeAngle;
                failReason = "occluded";
                return false;
            }

            // Some upper probe was visible but outside the gate: the failure is the player's look
            // direction, reported with the closest angle.
            playerLookAngleDegrees = bestProbeAngle;
            failReason = "playerLook";
            return false;
        }
    }
}
