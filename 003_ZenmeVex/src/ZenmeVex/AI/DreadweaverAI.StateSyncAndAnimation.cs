/*
 * Server-side movement, state and animation for a large Netcode enemy are replicated to clients,
 * and this part holds that replication along with placement, audio and setup helpers. Warps are
 * checked against capsule clearance and the nav mesh before the transform, agent, replicated yaw
 * and a teleport RPC are updated together. The server writes state, target, animation, facing,
 * locomotion speed and spotlight values into network variables, and sends RPCs for state and
 * animation changes. Clients read those values back in ApplyNetworkSnapshotLocal and
 * ApplyReplicatedFacingLocal. Footsteps, fear and clip playback speed are then derived locally
 * from the animator's current state and the replicated movement values.
 */
using System;
using BepInEx.Bootstrap;
using Unity.Netcode;
using ObnoTec.Shared;
using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace ZenmeVex.AI
{
    public sealed partial class DreadweaverAI
    {
        /// <summary>
        /// Builds the world-space capsule used for clearance tests at a candidate root position. It
        /// uses the body's own Y-axis capsule collider when one exists, and otherwise falls back to
        /// the PlacementClearance constants scaled by the world scale.
        /// </summary>
        private void GetPlacementCapsule(Vector3 rootPosition, out Vector3 bottom, out Vector3 top,
            out float radius)
        {
            var collider = GetComponent<CapsuleCollider>();
            // Direction 1 is Unity's Y-axis capsule. Capsules on the X or Z axis do not match this
            // vertical bottom/top layout, so they take the fallback.
            if (collider != null && collider.direction == 1)
            {
                Vector3 scale = collider.transform.lossyScale;
                // Radius uses the wider horizontal scale axis, with a floor of 0.1. For example,
                // radius 0.5 at scale (2,2,2) gives 1, and height 4 gives 8.
                radius = Mathf.Max(0.1f,
                    collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
                float height = Mathf.Max(radius * 2f, collider.height * Mathf.Abs(scale.y));
                // This is how far the collider centre sits above the root, so a centre offset by
                // the prefab is respected. The bottom sphere is then kept at least radius + 0.12
                // above the root so it does not touch the floor. Continuing the example with
                // centreOffset 4: extent = 8*0.5-1 = 3, lower = max(1.12, 1) = 1.12, and upper =
                // 7.
                float centerOffset = collider.transform.TransformPoint(collider.center).y - transform.position.y;
                float cylinderExtent = Mathf.Max(0f, height * 0.5f - radius);
                float lower = Mathf.Max(radius + 0.12f, centerOffset - cylinderExtent);
                // Clamping upper to lower keeps top at or above bottom even for a very short or
                // low-centred collider.
                float upper = Mathf.Max(lower, centerOffset + cylinderExtent);
                bottom = rootPosition + Vector3.up * lower;
                top = rootPosition + Vector3.up * upper;
                return;
            }

            float horizontalScale = GetHorizontalWorldScale();
            float verticalScale = GetVerticalWorldScale();
            radius = Mathf.Max(0.1f, PlacementClearanceRadius * horizontalScale);
            float worldHeight = Mathf.Max(radius * 2f, PlacementClearanceHeight * verticalScale);
            bottom = rootPosition + Vector3.up * (radius + 0.12f);
            // The 0.12 lift matches the collider branch, and the Max keeps the top sphere from
            // ending up below the bottom sphere.
            top = rootPosition + Vector3.up *
                Mathf.Max(radius + 0.12f, worldHeight - radius + 0.12f);
        }

        /// <summary>
        /// Returns true only when the nav mesh gives a complete path from start to destination
        /// whose summed corner-to-corner length stays within maxPathLength. Failed or partial paths
        /// return false.
        /// </summary>
        private bool HasShortCompletePath(Vector3 start, Vector3 destination, float maxPathLength)
        {
            // The path object and corner buffer are reused across calls to avoid allocating on
            // every query.
            _pathBuffer ??= new NavMeshPath();
            // Queries with the agent's own area mask so the answer matches where the agent can
            // actually walk. Without an agent, every area counts.
            int areaMask = agent != null
                ? agent.areaMask
                : NavMesh.AllAreas;
            if (!NavMesh.CalculatePath(start, destination, areaMask, _pathBuffer) ||
                _pathBuffer.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }

            Vector3[] corners = _pathCorners;
            int count = _pathBuffer.GetCornersNonAlloc(_pathCorners);
            // GetCornersNonAlloc fills at most the buffer's length. A full buffer may therefore
            // mean the path was cut short, so the full corners array is read instead.
            if (count >= _pathCorners.Length)
            {
                corners = _pathBuffer.corners;
                count = corners.Length;
            }

            // With fewer than two corners there are no segments to sum, so the straight-line
            // distance decides.
            if (count < 2)
            {
                return Vector3.Distance(start, destination) <= maxPathLength;
            }

            float travelled = 0f;
            for (int index = 1; index < count; index++)
            {
                travelled += Vector3.Distance(corners[index - 1], corners[index]);
                // Returns as soon as the running total passes the limit, without measuring the
                // rest of the path.
                if (travelled > maxPathLength)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Moves the root to a clear spot near position and turns it to face lookAtPoint on the
        /// horizontal plane only.
        /// </summary>
        private void TeleportFacing(Vector3 position, Vector3 lookAtPoint)
        {
            position = ResolveRootPlacement(position);
            Vector3 flat = lookAtPoint - position;
            flat.y = 0f;
            // If the look point is within 0.1 m horizontally, the direction is too short to trust,
            // so the current rotation is kept.
            Quaternion rotation = flat.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(flat.normalized, Vector3.up)
                : transform.rotation;
            ApplyRootTransform(position, rotation);
        }

        private void MoveRootTo(Vector3 position, Quaternion rotation)
        {
            ApplyRootTransform(ResolveRootPlacement(position), rotation);
        }

        /// <summary>Player warps can place this large body inside a wall, so snap it to root clearance first.</summary>
        private Vector3 ResolveRootPlacement(Vector3 position)
        {
            // Only a position that fails the clearance test is moved. The search radius is at
            // least 3.5 m and grows to twice the horizontal scale for larger bodies. If no clear
            // nav position is found, the original position is returned unchanged.
            if (!HasPlacementClearance(position) &&
                TryResolveClearNavPosition(position, Mathf.Max(3.5f, GetHorizontalWorldScale() * 2f),
                    out Vector3 clear))
            {
                position = clear;
            }

            return position;
        }

        /// <summary>
        /// Every teleport goes through here so the transform, serverPosition, nav agent, replicated
        /// yaw and clients all stay in agreement.
        /// </summary>
        private void ApplyRootTransform(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            serverPosition = position;
            if (agent != null && agent.enabled)
            {
                // Warp moves the agent along with the body. Without it, a still-enabled agent
                // would keep its old position and pull the body back.
                agent.Warp(position);
            }

            if (IsServer && CanSendRpc)
            {
                // Recording the yaw as already published stops
                // PublishAuthoritativePresentationServer from sending it a second time on its next
                // check.
                _lastPublishedFacingYaw = rotation.eulerAngles.y;
                _networkFacingYaw.Value = _lastPublishedFacingYaw;
            }

            if (CanSendRpc)
            {
                TeleportClientRpc(position, rotation);
            }
        }

        /// <summary>
        /// Turns toward point around the vertical axis only, by at most maxDegrees per call, with a
        /// floor of 1 degree. A point almost directly above or below is ignored.
        /// </summary>
        private void FacePosition(Vector3 point, float maxDegrees)
        {
            Vector3 delta = point - transform.position;
            delta.y = 0f;
            if (delta.sqrMagnitude < 0.001f)
            {
                return;
            }

            Quaternion desired = Quaternion.LookRotation(delta.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, desired,
                Mathf.Max(1f, maxDegrees));
        }

        private void FaceTargetForStalking(PlayerControllerB target)
        {
            if (target == null)
            {
                return;
            }

            // A step of 36000 degrees is larger than any possible turn, so this snaps straight
            // onto the player's focus point.
            FacePosition(GetPlayerFocusPoint(target), 36000f);
        }

        /// <summary>
        /// The server's single entry for changing behaviour state. It applies the state locally,
        /// then replicates it through both the network variable and an RPC.
        /// </summary>
        private void SetStateServer(int state)
        {
            // An attack swing only survives a move into pursuit or crawl advance. Any other state
            // cancels it and starts the attack cooldown.
            if (_isAttackAnimating && state != StatePursuit && state != StateCrawlAdvance)
            {
                CancelAttackSwing(AttackCooldown);
            }
            SetStateLocal(state);
            // _lastSentState removes repeats, so re-entering the same state sends no network
            // traffic.
            if (IsServer && CanSendRpc && state != _lastSentState)
            {
                _lastSentState = state;
                _networkState.Value = state;
                SetStateClientRpc(state);
            }

            // The spotlight is refreshed after each state change while it is shown, since its
            // settings may depend on the new state.
            if (IsServer && _logicalVisible && _spotlightActive)
            {
                RefreshCreatureSpotlightServer();
            }
        }

        /// <summary>
        /// Ignores a repeat of the current state so previousBehaviourStateIndex keeps the real
        /// prior state. An index outside enemyBehaviourStates changes the indices but leaves
        /// currentBehaviourState as it was.
        /// </summary>
        private void SetStateLocal(int state)
        {
            if (currentBehaviourStateIndex == state)
            {
                return;
            }

            previousBehaviourStateIndex = currentBehaviourStateIndex;
            currentBehaviourStateIndex = state;
            if (enemyBehaviourStates != null && state >= 0 && state < enemyBehaviourStates.Length)
            {
                currentBehaviourState = enemyBehaviourStates[state];
            }
        }

        /// <summary>
        /// Stops each tracked coroutine and then runs the cleanup that coroutine would otherwise
        /// have done at its end. A stopped coroutine never reaches its own tail, so staggers,
        /// attack flags, camo shells and slammed doors would otherwise stay half-finished.
        /// </summary>
        private void StopManagedRoutines()
        {
            if (_hitStaggerRoutine != null)
            {
                StopCoroutine(_hitStaggerRoutine);
                _hitStaggerRoutine = null;
                EndHitStagger();
            }

            if (_attackRoutine != null)
            {
                StopCoroutine(_attackRoutine);
                _attackRoutine = null;
                _isAttackAnimating = false;
                _resolvePostTargetDownAfterSwing = false;
            }
            if (_sightingExitRoutine != null)
            {
                StopCoroutine(_sightingExitRoutine);
                _sightingExitRoutine = null;
            }
            if (_camoPreviewRoutine != null)
            {
                StopCoroutine(_camoPreviewRoutine);
                _camoPreviewRoutine = null;
                SetCamoShellsShown(false);
            }
            if (_reengageCueRoutine != null)
            {
                StopCoroutine(_reengageCueRoutine);
                _reengageCueRoutine = null;
            }
            if (_stalkDoorSlamRoutine != null)
            {
                StopCoroutine(_stalkDoorSlamRoutine);
                _stalkDoorSlamRoutine = null;
                // A door that was mid-slam is still forced shut before the reference is dropped.
                TriggerDoorSlamClosed(_stalkDoorSlamDoor);
                _stalkDoorSlamDoor = null;
            }

            StopLocalLightFlicker();
            _isEndingSighting = false;
        }

        /// <summary>
        /// Ends any running search and clears both movement intents. The path is reset only while
        /// the agent is on the nav mesh, because Unity rejects ResetPath on an agent that is not
        /// placed on one.
        /// </summary>
        private void StopSearchIfNeeded()
        {
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch, true);
            }

            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
        }

        /// <summary>
        /// Leaves an existing node list alone. Otherwise it fills the list from the round's inside
        /// nodes, then from objects tagged "AINode", and finally from an empty array, so allAINodes
        /// is never left null.
        /// </summary>
        private void RepairFacilityAINodes()
        {
            if (allAINodes != null && allAINodes.Length > 0)
            {
                return;
            }

            GameObject[] nodes = null;
            if (RoundManager.Instance != null)
            {
                nodes = RoundManager.Instance.insideAINodes;
            }

            if (nodes == null || nodes.Length == 0)
            {
                nodes = GameObject.FindGameObjectsWithTag("AINode");
            }

            allAINodes = nodes ?? new GameObject[0];
        }

        private int ResolveLineOfSightMask()
        {
            // Without a StartOfRound instance, ~0 makes line-of-sight checks hit every layer.
            return StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : ~0;
        }

        /// <summary>
        /// Client-only: copies the server's replicated values into local fields and visuals, acting
        /// only where a value differs. force re-applies target, state, animation and spotlight even
        /// when they look unchanged.
        /// </summary>
        private void ApplyNetworkSnapshotLocal(bool force = false)
        {
            if (!IsSpawned || IsServer)
            {
                return;
            }

            Vector3 mimicScale = _networkModelScale.Value;
            // A scale with any axis at or below 0.01 is treated as unset, so the model is never
            // collapsed to zero.
            if (mimicScale.x > 0.01f && mimicScale.y > 0.01f && mimicScale.z > 0.01f &&
                (transform.localScale - mimicScale).sqrMagnitude > 0.0001f)
            {
                transform.localScale = mimicScale;
            }

            ulong target = _networkTargetClientId.Value;
            // The target is also re-resolved while targetPlayer is null, so a player who was not
            // yet found is picked up on a later call.
            if (force || _targetClientId != target || targetPlayer == null)
            {
                _targetClientId = target;
                targetPlayer = ResolveTargetById(target);
            }

            int netState = _networkState.Value;
            // The dead state ends the method early. KillEnemy runs once, only after Start has run,
            // and the current clip then jumps to normalized time 1 so the body rests on the final
            // frame.
            if (netState == StateDead)
            {
                if (!isEnemyDead && _startRan)
                {
                    KillEnemy();
                    if (visualAnimator != null && !string.IsNullOrEmpty(_currentAnimationName))
                    {
                        visualAnimator.Play(_currentAnimationName, 0, 1f);
                    }
                }
                return;
            }

            if (force || currentBehaviourStateIndex != netState)
            {
                SetStateLocal(netState);
            }

            // Replicated stage and presentation values are clamped to 0..2 before being cast, so
            // an out-of-range value cannot produce an undefined enum member.
            _stage = (SightingStage)Mathf.Clamp(_networkStage.Value, 0, 2);
            _pendingPresentation = (SightingPresentation)Mathf.Clamp(_networkPresentation.Value, 0, 2);
            // Visibility is read from the snapshot only until some visibility sequence has been
            // applied. After that, other visibility updates take over.
            if (_appliedVisSeq < 0)
            {
                ApplyVisibility(_networkVisible.Value, _networkVisibilitySequence.Value, 0f);
            }

            int netAnimation = _networkAnimationCode.Value;
            if (force || _currentAnimationCode != netAnimation)
            {
                // The animation starts at the server's normalized time, so a late joiner picks up
                // a clip partway through.
                PlayAnimationLocal(netAnimation, 0.18f, _networkAnimationNormalizedTime.Value);
            }

            int revealSequence = _networkRevealSequence.Value;
            // A new reveal sequence starts the presentation delay and a facing lock of at least
            // 0.75 seconds, but only while visible.
            if (_clientAppliedRevealSequence != revealSequence)
            {
                _clientAppliedRevealSequence = revealSequence;
                if (revealSequence > 0 && _networkVisible.Value)
                {
                    _presentationReadyAt = Time.time +
                                           Mathf.Max(0f, _networkPresentationReadyDelay.Value);
                    _clientFacingLockUntil = Time.time +
                                             Mathf.Max(0.75f,
                                                 _networkFacingLockDuration.Value);
                }
            }

            bool spot = _networkSpotlightActive.Value;
            float intensity = _networkSpotlightIntensity.Value;
            float angle = _networkSpotlightAngle.Value;
            float range = _networkSpotlightRange.Value;
            float height = _networkSpotlightHeight.Value;
            Vector3 spotColor = _networkSpotlightColor.Value;
            // Small tolerances stop float noise from re-applying the spotlight every frame. Any
            // real difference re-applies all six values together.
            if (force || _spotlightActive != spot ||
                Mathf.Abs(_spotlightIntensity - intensity) > 0.01f ||
                Mathf.Abs(_spotlightAngle - angle) > 0.01f ||
                Mathf.Abs(_spotlightRange - range) > 0.01f ||
                Mathf.Abs(_spotlightHeight - height) > 0.01f ||
                (_spotlightColor - spotColor).sqrMagnitude > 0.0001f)
            {
                _spotlightActive = spot;
                _spotlightIntensity = intensity;
                _spotlightAngle = angle;
                _spotlightRange = range;
                _spotlightHeight = height;
                _spotlightColor = spotColor;
                ApplyCreatureSpotlight(spot, intensity, angle, range, height, spotColor);
            }
        }

        /// <summary>
        /// Client-only: makes the body follow the server's replicated yaw in the states listed in
        /// UsesReplicatedFacing. During the reveal facing lock it snaps to that yaw; afterwards it
        /// turns at ReplicatedFacingTurnSpeed degrees per second.
        /// </summary>
        private void ApplyReplicatedFacingLocal()
        {
            if (IsServer || !IsSpawned || !_logicalVisible || !UsesReplicatedFacing(currentBehaviourStateIndex))
            {
                return;
            }

            Quaternion replicatedRotation = Quaternion.Euler(0f, _networkFacingYaw.Value, 0f);
            if (Time.time < _clientFacingLockUntil)
            {
                transform.rotation = replicatedRotation;
                return;
            }

            transform.rotation = Quaternion.RotateTowards(transform.rotation, replicatedRotation,
                ReplicatedFacingTurnSpeed * Time.deltaTime);
        }

        private static bool UsesReplicatedFacing(int state)
        {
            return state == StateSightingVisible
                   || state == StateCrawlAdvance
                   || state == StatePursuit
                   || state == StateAttackSetup;
        }

        /// <summary>
        /// Server-only publisher. force rewrites every presentation variable. Otherwise facing,
        /// speed and playback are sent at most once per 0.08 s, and only when they change by more
        /// than their dead-bands.
        /// </summary>
        private void PublishAuthoritativePresentationServer(bool force = false)
        {
            if (!IsServer || !CanSendRpc)
            {
                return;
            }

            if (force)
            {
                _networkState.Value = currentBehaviourStateIndex;
                _networkTargetClientId.Value = _targetClientId;
                _networkStage.Value = (int)_stage;
                _networkPresentation.Value = (int)_pendingPresentation;
                // int.MinValue means no animation has played yet, so Idle1 is published in its
                // place.
                _networkAnimationCode.Value = _currentAnimationCode == int.MinValue
                    ? AnimIdle1
                    : _currentAnimationCode;
                _networkAnimationNormalizedTime.Value = _currentAnimationNormalizedTime;
                _networkFacingLockDuration.Value = RevealFacingLockSeconds;
                // The ready time is sent as seconds remaining rather than an absolute time,
                // because clients apply it against their own Time.time.
                _networkPresentationReadyDelay.Value =
                    Mathf.Max(0f, _presentationReadyAt - Time.time);
                _networkModelScale.Value = transform.localScale;
                _networkVisible.Value = _logicalVisible;
                _networkVisibilitySequence.Value = _visSeq;
                _networkSpotlightActive.Value = _spotlightActive;
                _networkSpotlightIntensity.Value = _spotlightIntensity;
                _networkSpotlightAngle.Value = _spotlightAngle;
                _networkSpotlightRange.Value = _spotlightRange;
                _networkSpotlightHeight.Value = _spotlightHeight;
                _networkSpotlightColor.Value = _spotlightColor;
            }

            float yaw = transform.eulerAngles.y;
            // Yaw is sent only when it has moved by at least PresentationYawThreshold, compared
            // across the 0/360 wrap by DeltaAngle, and only on a sync tick.
            bool yawChanged = Mathf.Abs(Mathf.DeltaAngle(_lastPublishedFacingYaw, yaw))
                              >= PresentationYawThreshold;
            bool dueForFastState = force || Time.time >= _nextPresentationSyncTime;
            if (force || (dueForFastState && yawChanged))
            {
                _lastPublishedFacingYaw = yaw;
                _networkFacingYaw.Value = yaw;
            }

            if (!dueForFastState)
            {
                return;
            }

            _nextPresentationSyncTime = Time.time + 0.08f;
            float movementSpeed = agent != null && agent.enabled && !agent.isStopped
                ? agent.velocity.magnitude
                : 0f;
            float locomotionPlayback = CalculateLocomotionPlayback(movementSpeed);
            // Dead-bands of 0.04 for speed and 0.025 for playback keep tiny jitters from being
            // written as network updates.
            if (force || Mathf.Abs(_lastPublishedMovementSpeed - movementSpeed)
                >= 0.04f)
            {
                _lastPublishedMovementSpeed = movementSpeed;
                _networkMovementSpeed.Value = movementSpeed;
            }

            if (force || Mathf.Abs(_lastPublishedLocomotionPlayback - locomotionPlayback)
                >= 0.025f)
            {
                _lastPublishedLocomotionPlayback = locomotionPlayback;
                _networkLocomotionPlayback.Value = locomotionPlayback;
            }
        }

        /// <summary>
        /// Returns the animator speed multiplier for gait clips: movement speed divided by the
        /// clip's authored speed, clamped to 0.7..1.9 in pursuit and 0.7..1.35 otherwise. For
        /// example, a ratio of 2.2 in pursuit gives 1.9, and 0.5 gives 0.7. Outside locomotion,
        /// during attacks or staggers, when matching is off, or when nearly still, it returns 1.
        /// </summary>
        private float CalculateLocomotionPlayback(float movementSpeed)
        {
            if (!MatchAnimationToMovement || _isAttackAnimating || _isHitStaggering ||
                !IsLocomotionState(currentBehaviourStateIndex) || movementSpeed <= 0.05f)
            {
                return 1f;
            }

            float authoredSpeed = GetAuthoredLocomotionSpeed();
            float maximumMultiplier = currentBehaviourStateIndex == StatePursuit ? 1.9f : 1.35f;
            return Mathf.Clamp(movementSpeed / authoredSpeed, 0.7f, maximumMultiplier);
        }

        /// <summary>
        /// Plays the clip on the server, then replicates it unless it is the same looping clip
        /// already sent. Non-looping clips are always resent so a repeated attack or stinger
        /// restarts on clients.
        /// </summary>
        private void PlayAnimationServer(int animationCode, float fade, float normalizedTime = 0f)
        {
            PlayAnimationLocal(animationCode, fade, normalizedTime);
            if (!IsServer || !CanSendRpc ||
                (IsLoopingAnimation(animationCode) && animationCode == _lastSentAnimationCode))
            {
                return;
            }

            _lastSentAnimationCode = animationCode;
            _networkAnimationCode.Value = animationCode;
            _networkAnimationNormalizedTime.Value = Mathf.Clamp01(normalizedTime);
            // A clip without footsteps zeroes the published speed and resets playback to 1, which
            // stops client footsteps and gait scaling at once.
            if (!IsFootstepAnimation(ResolveAnimationStateName(animationCode)))
            {
                _lastPublishedMovementSpeed = 0f;
                _networkMovementSpeed.Value = 0f;
                _lastPublishedLocomotionPlayback = 1f;
                _networkLocomotionPlayback.Value = 1f;
            }
            PlayAnimationClientRpc(animationCode, fade, normalizedTime);
        }

        /// <summary>
        /// Plays an animation code on the local animator. Codes with no state name do nothing. The
        /// code and time are stored even when the crossfade is skipped, so later publishing still
        /// reflects what was requested.
        /// </summary>
        private void PlayAnimationLocal(int animationCode, float fade, float normalizedTime = 0f)
        {
            if (visualAnimator == null)
            {
                return;
            }

            string stateName = ResolveAnimationStateName(animationCode);
            if (string.IsNullOrEmpty(stateName))
            {
                return;
            }

            _currentAnimationCode = animationCode;
            _currentAnimationNormalizedTime = Mathf.Clamp01(normalizedTime);
            // The same state is not restarted if it loops, or if it started less than 0.5 s ago,
            // which stops stutter from repeated requests.
            if (string.Equals(_currentAnimationName, stateName, System.StringComparison.Ordinal) &&
                (IsLoopingAnimation(animationCode) || Time.time < _lastLocalMovementAnimTime + 0.5f))
            {
                return;
            }

            _currentAnimationName = stateName;
            _lastLocalMovementAnimTime = Time.time;
            // Attack codes lock out locomotion changes for most of the attack length, at least the
            // 0.75 seconds.
            if (animationCode > AnimAttackBase && animationCode < 30)
            {
                // For example, an attack lasting 2 s locks locomotion for 1.84 s, while a 0.5 s
                // attack still locks for 0.75 s.
                _animationLockUntil = Time.time +
                                      Mathf.Max(0.75f, GetAttackAnimationDuration(animationCode) *
                                          0.92f);
            }
            else if (animationCode == AnimTakingDamage1 || animationCode == AnimTakingDamage2 ||
                     animationCode == AnimDeath1 || animationCode == AnimDeath2 ||
                     animationCode == AnimWeaveFear)
            {
                _animationLockUntil = Time.time + 0.9f;
            }

            // Root motion is turned off so only the agent and transform move the body, keeping
            // server and clients aligned.
            visualAnimator.applyRootMotion = false;
            // Locomotion clips keep their authored speed between ticks; only
            // stingers/attacks snap back to normal playback.
            if (!IsFootstepAnimation(stateName))
            {
                visualAnimator.speed = 1f;
            }

            visualAnimator.CrossFadeInFixedTime(stateName, Mathf.Max(0.02f, fade), 0,
                Mathf.Clamp01(normalizedTime));
        }

        /// <summary>
        /// Server-only: chooses gait or idle for crawl advance and pursuit once any animation lock
        /// has expired.
        /// </summary>
        private void TickAuthoritativeLocomotionAnimation()
        {
            if (!IsServer || visualAnimator == null || Time.time < _animationLockUntil)
            {
                return;
            }

            float sqrSpeed = agent != null && agent.enabled ? agent.velocity.sqrMagnitude : 0f;
            // A path counts only when the agent is running, the path is ready, and more than 0.5 m
            // remains past the stopping distance.
            bool hasPath = agent != null && agent.enabled && !agent.isStopped &&
                           agent.hasPath && !agent.pathPending &&
                           agent.remainingDistance > agent.stoppingDistance + 0.5f;
            // Hysteresis: moving starts above 0.3 m/s (squared 0.09) or with a path, and stops
            // only below about 0.14 m/s (squared 0.02) with no path. This keeps the clip from
            // flickering near the threshold.
            if (_locomotionMoving)
            {
                if (sqrSpeed < 0.02f && !hasPath)
                {
                    _locomotionMoving = false;
                }
            }
            else if (sqrSpeed > 0.09f || hasPath)
            {
                _locomotionMoving = true;
            }

            bool moving = _locomotionMoving;
            switch (currentBehaviourStateIndex)
            {
                case StateCrawlAdvance:
                    EnsureLocomotionAnimationServer(moving ? _attackAdvanceAnimation : AnimIdle1);
                    break;
                case StatePursuit:
                    EnsureLocomotionAnimationServer(moving ? AnimRun : AnimIdle2);
                    break;
            }
        }

        /// <summary>
        /// Only switches when the wanted clip differs from the current one, and never during an
        /// attack swing.
        /// </summary>
        private void EnsureLocomotionAnimationServer(int animationCode)
        {
            if (_isAttackAnimating || _currentAnimationCode == animationCode)
            {
                return;
            }

            PlayAnimationServer(animationCode, 0.16f, 0f);
        }

        private void TickAnimatorPlaybackSpeed()
        {
            if (visualAnimator == null || _damageStunFrozen)
            {
                return;
            }

            // Stingers and attacks play at authored speed.
            if (!IsFootstepAnimation(_currentAnimationName))
            {
                visualAnimator.speed = 1f;
                return;
            }

            // The server works out the target speed from its own agent, while clients use the
            // value the server replicated.
            float movementSpeed = IsServer
                ? CalculateLocomotionPlayback(agent != null && agent.enabled ? agent.velocity.magnitude : 0f)
                : _networkLocomotionPlayback.Value;
            // Ease the clip speed toward its target so a planner's moving /
            // idle window flip never snaps the gait.
            visualAnimator.speed = Mathf.MoveTowards(visualAnimator.speed, movementSpeed, Time.deltaTime * 4f);
        }

        /// <summary>
        /// Plays footstep sounds locally from the animator's own cycle, so each peer times steps
        /// against what it shows. Tracking resets whenever the body is hidden, dead, in a
        /// transition, nearly still, or playing a clip without footsteps.
        /// </summary>
        private void TickLocalFootsteps()
        {
            if (!_logicalVisible || isEnemyDead || visualAnimator == null || creatureSFX == null ||
                footstepClips == null || footstepClips.Length == 0 ||
                !IsFootstepAnimation(_currentAnimationName))
            {
                ResetFootstepTracking();
                return;
            }

            // Halted (e.g. victim watching mid-cycle) — resume without replaying mid-step.
            if (visualAnimator.IsInTransition(0) || _networkMovementSpeed.Value < 0.2f)
            {
                ResetFootstepTracking();
                return;
            }

            AnimatorStateInfo state = visualAnimator.GetCurrentAnimatorStateInfo(0);
            float cycle = Mathf.Max(0f, state.normalizedTime);
            int stateHash = state.fullPathHash;
            // Two footstep ticks per loop.
            int tick = Mathf.FloorToInt((cycle + 0.92f) * 2f);
            // A new state, a freshly reset tracker, or a drop in cycle only sets the baseline
            // tick, so no step plays on that frame.
            if (_footstepAnimatorStateHash != stateHash || _footstepTick == int.MinValue ||
                // Loop seam: the cycle went backwards, restart footstep counting.
                cycle + 0.01f < _lastFootstepNormalizedTime)
            {
                _footstepAnimatorStateHash = stateHash;
                _footstepTick = tick;
                _lastFootstepNormalizedTime = cycle;
                return;
            }

            _lastFootstepNormalizedTime = cycle;
            // Only a tick higher than the last one plays, so each half-cycle produces at most one
            // step, even on long frames.
            if (tick <= _footstepTick)
            {
                return;
            }

            _footstepTick = tick;
            PlayFootstepLocal();
        }

        private static bool IsFootstepAnimation(string stateName)
        {
            switch (stateName)
            {
                case "Walk1":
                case "Walk2":
                case "Crawl":
                case "Walk_Back":
                case "Walk_Left":
                case "Walk_Left2":
                case "Walk_Right":
                case "Run":
                    return true;
                default:
                    return false;
            }
        }

        private void PlayFootstepLocal()
        {
            // Avoids repeating the last clip by shifting the index 1 to length-1 places. For
            // example, with 4 clips and a repeat of 2, the result is 3, 0 or 1.
            int index = UnityEngine.Random.Range(0, footstepClips.Length);
            if (footstepClips.Length > 1 && index == _lastFootstepClipIndex)
            {
                index = (index + UnityEngine.Random.Range(1, footstepClips.Length)) % footstepClips.Length;
            }

            AudioClip clip = footstepClips[index];
            // A null slot plays nothing, and the last index is left unchanged.
            if (clip == null)
            {
                return;
            }

            _lastFootstepClipIndex = index;
            creatureSFX.PlayOneShot(clip, 0.8f);
        }

        private void ResetFootstepTracking()
        {
            _footstepAnimatorStateHash = 0;
            _footstepTick = int.MinValue;
            _lastFootstepNormalizedTime = 0f;
        }

        private static bool IsLocomotionState(int state)
        {
            return state == StatePursuit || state == StateCrawlAdvance;
        }

        /// <summary>
        /// Returns the clip speed that CalculateLocomotionPlayback divides by. Crawl advance uses
        /// the crawl speed only when its advance clip is Crawl.
        /// </summary>
        private float GetAuthoredLocomotionSpeed()
        {
            switch (currentBehaviourStateIndex)
            {
                case StateCrawlAdvance:
                    return _attackAdvanceAnimation == AnimCrawl
                        ? AuthoredCrawlSpeed
                        : AuthoredWalkSpeed;
                case StatePursuit:
                    return AuthoredRunSpeed;
                default:
                    return AuthoredWalkSpeed;
            }
        }

        /// <summary>
        /// Depends on the looping codes being numbered contiguously from Idle1 to Crawl. A looping
        /// code outside that range would be resent and restarted on every request.
        /// </summary>
        private static bool IsLoopingAnimation(int animationCode)
        {
            return animationCode >= AnimIdle1 && animationCode <= AnimCrawl;
        }

        private static string ResolveAnimationStateName(int animationCode)
        {
            switch (animationCode)
            {
                case AnimIdle1: return "Idle1";
                case AnimIdle2: return "Idle2";
                case AnimIdle3: return "Idle3";
                case AnimIdle4: return "Idle4";
                case AnimWalk1: return "Walk1";
                case AnimWalk2: return "Walk2";
                case AnimWalkBack: return "Walk_Back";
                case AnimWalkLeft: return "Walk_Left";
                case AnimWalkLeft2: return "Walk_Left2";
                case AnimWalkRight: return "Walk_Right";
                case AnimRun: return "Run";
                case AnimCrawl: return "Crawl";
                case AnimDodgeLeft: return "Dodge_Left";
                case AnimDodgeRight: return "Dodge_Right";
                case AnimDodgeForward: return "Dodge_Forward";
                case AnimDodgeBackward: return "Dodge_Backward";
                case AnimTurnLeft: return "Turn_Left";
                case AnimTurnRight: return "Turn_Right";
                case AnimWeaveFear: return "Weave_of_Fear";
                case AnimTakingDamage1: return "Taking_Damage1";
                case AnimTakingDamage2: return "Taking_Damage2";
                case AnimDeath1: return "Death1";
                case AnimDeath2: return "Death2";
                default:
                    // Codes above AnimAttackBase and below 30 map to numbered attack states. For
                    // example, AnimAttackBase + 3 gives "Attack3". Any other code returns null,
                    // which PlayAnimationLocal ignores.
                    if (animationCode > AnimAttackBase && animationCode < 30)
                    {
                        return "Attack" + (animationCode - AnimAttackBase);
                    }

                    return null;
            }
        }

        /// <summary>
        /// Raises fear only on the targeted player's own machine, at most once every 0.75 s.
        /// Pursuit and crawl advance jump fear to 0.72, and a shown sighting raises it gradually.
        /// </summary>
        private void TickLocalFear()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (local == null || local.isPlayerDead || _targetClientId == NoTargetClientId)
            {
                return;
            }

            if (!ObnoTec.Shared.VictimRpc.IsLocalVictim(_targetClientId))
            {
                return;
            }

            if (Time.time < _nextLocalFearTime)
            {
                return;
            }

            _nextLocalFearTime = Time.time + 0.75f;
            try
            {
                if (currentBehaviourStateIndex == StatePursuit || currentBehaviourStateIndex == StateCrawlAdvance)
                {
                    local.JumpToFearLevel(0.72f, true);
                }
                else if (currentBehaviourStateIndex == StateSightingVisible && _renderersShown)
                {
                    local.IncreaseFearLevelOverTime(0.9f, 0.6f);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[DreadweaverAI] Local fear update failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Plays a reveal stinger from a temporary object at worldPosition, so the sound stays at
        /// the reveal point rather than following the body. An out-of-range index or a null clip
        /// plays nothing.
        /// </summary>
        private void PlayStalkingRevealSoundLocal(int clipIndex, Vector3 worldPosition, float volume)
        {
            if (spotClips == null || clipIndex < 0 || clipIndex >= spotClips.Length)
            {
                return;
            }

            AudioClip clip = spotClips[clipIndex];
            if (clip == null)
            {
                return;
            }

            var gameObject = new GameObject("DreadweaverSpotStinger");
            gameObject.hideFlags = HideFlags.DontSave;
            gameObject.transform.position = worldPosition;
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            // Linear 3D falloff from 2.5 m to silence at 38 m.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2.5f;
            source.maxDistance = 38f;
            source.spread = 0f;
            source.priority = 64;
            ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(source, true);
            ObnoTec.Shared.CreatureAudioSetup.TransmitOneShot(source, clip, Mathf.Clamp01(volume));
            // The object is destroyed 0.25 s after the clip ends, so the sound is not cut off.
            Destroy(gameObject, Mathf.Max(0.25f, clip.length + 0.25f));
        }

        /// <summary>
        /// Builds a short procedural gust cue once (a downward-sliding tone plus
        /// noise under an envelope), then reuses it.
        /// </summary>
        private static AudioClip GetDirectionalCamoCue()
        {
            if (_directionalCamoCue != null)
            {
                return _directionalCamoCue;
            }

            const int sampleRate = 22050;
            // 0.34 s of mono audio at 22050 Hz, about 7,500 samples, stored in a static cache
            // shared by all instances.
            int length = Mathf.CeilToInt(sampleRate * 0.34f);
            var samples = new float[length];
            // A fixed seed makes the noise, and therefore the cue, the same every time it is
            // built.
            var random = new System.Random(0x4D574556);
            float phase = 0f;
            for (int index = 0; index < length; index++)
            {
                float t = Mathf.Clamp01(index / (float)sampleRate / 0.34f);     // 0..1
                float envelope = Mathf.Sin(t * Mathf.PI);
                // The envelope becomes sin² times exp(-1.8t). At t = 0.5 that is 1 × e^-0.9 ≈
                // 0.41, giving a smooth rise and a fading tail.
                envelope *= envelope * Mathf.Exp(-t * 1.8f);  // ease in/out, gentle tail
                // Gust whose pitch slides down as it rushes past, plus rushing noise.
                float frequency = Mathf.Lerp(1050f, 170f, t);
                // Phase is accumulated rather than computed as sin(2πft), so the sliding pitch
                // stays continuous with no clicks.
                phase += 2f * Mathf.PI * frequency / sampleRate;
                float tone = Mathf.Sin(phase) * 0.42f;
                float noise = ((float)random.NextDouble() * 2f - 1f) * 0.58f;
                samples[index] = Mathf.Clamp((tone + noise) * envelope * 0.38f, -0.8f, 0.8f);
            }

            _directionalCamoCue = AudioClip.Create("Dreadweaver_DirectionalCamo", length, 1, sampleRate, false);
            _directionalCamoCue.SetData(samples, 0);
            return _directionalCamoCue;
        }

        /// <summary>
        /// Fills any references left unset, preferring serialized values. Voice falls back to SFX,
        /// and eye and attack origin fall back to the root. _referencesResolved is true only when
        /// the agent, animator and both audio sources were found.
        /// </summary>
        private void ResolveReferences()
        {
            if (agent == null)
            {
                agent = GetComponent<NavMeshAgent>() ??
                        GetComponentInChildren<NavMeshAgent>(true);
            }

            if (visualAnimator == null)
            {
                visualAnimator = creatureAnimator != null
                    ? creatureAnimator
                    : GetComponent<Animator>() ?? GetComponentInChildren<Animator>(true);
            }

            if (creatureSFX == null) creatureSFX = FindAudioSource("CreatureSFX");
            if (creatureVoice == null) creatureVoice = FindAudioSource("CreatureVoice") ?? creatureSFX;
            if (eye == null) eye = transform.Find("EyeTransform") ?? transform;
            if (attackOrigin == null) attackOrigin = transform.Find("AttackOrigin") ?? transform;
            _referencesResolved = agent != null && visualAnimator != null && creatureSFX != null && creatureVoice != null
                                  && eye != null && attackOrigin != null;
        }

        private AudioSource FindAudioSource(string childName)
        {
            Transform child = transform.Find(childName);
            return child != null ? child.GetComponent<AudioSource>() : null;
        }

        /// <summary>Configures both creature audio sources for spatial playback.</summary>
        private bool RouteAudioSources()
        {
            // The non-short-circuit & makes sure both sources are configured even if the first
            // fails. The result is true only when both succeed.
            return ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(creatureSFX, true) &
                   ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(creatureVoice, true);
        }

        private void OnDisable()
        {
            StopRoutinesAndRestoreBody();
        }
    }
}
