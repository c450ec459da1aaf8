/*
 * Runs the doll enemy's execution presentation, its replicated locomotion Animator, its siren song
 * and its stare-down audio on every peer. The server writes locomotion and song state into network
 * variables, and each peer reads them back through ReplicatedLow, ReplicatedLocomotionSpeed and
 * CurrentSirenSong to drive its own Animator and AudioSources. Execution presentation shares a set
 * of _localExecution fields and flags: BeginLocalVictimHold and the tick methods consume them, and
 * ReleaseLocalExecution clears them and hands control back to locomotion. Every Animator write
 * goes through AnimatorContractReady, which checks the controller's parameters once and caches the
 * result.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SyroLix
{
    public sealed partial class CreepyDollAI : EnemyAI
    {
        #region VictimExecution

        /// <summary>
        /// Rebuilds the execution alignment from replicated state alone. The camera point is placed
        /// `distance` from the anchor along its yaw, with sin giving x and cos giving z, so yaw 0
        /// points along +Z. Example: yaw 90° and distance 2 put the camera at (anchor.x + 2,
        /// anchor.z).
        /// </summary>
        private static ExecutionAlignment ReplicatedExecutionAlignment(in HushdollExecutionState state)
        {
            byte kind = state.Kind;
            float distance = HushdollExecution.CameraDistance((ExecutionKind)kind);
            float yawRadians = state.AnchorYaw * Mathf.Deg2Rad;
            float cameraX = state.Anchor.x + Mathf.Sin(yawRadians) * distance;
            float cameraZ = state.Anchor.z + Mathf.Cos(yawRadians) * distance;
            return HushdollExecution.Align(
                (ExecutionKind)kind,
                state.Anchor.x,
                state.Anchor.z,
                cameraX,
                cameraZ,
                state.AnchorYaw);
        }

        private void BeginLocalVictimHold(PlayerControllerB victim)
        {
            // Only the local, owning, living and controlled player gets a hold; every other call
            // is a no-op.
            if (victim == null || victim != StrictLocalPlayer() || !victim.IsOwner || victim.isPlayerDead || !victim.isPlayerControlled)
            {
                return;
            }
            // On a client, the doll's presented anchor is recomputed around the victim's own
            // current position, so the act lines up with what the victim sees. The flag makes
            // ResumeClientSmoothingAfterExecution later start from the replicated anchor instead
            // of this presented one.
            if (!IsServer)
            {
                Vector3 viewer = victim.transform.position;
                HushdollExecution.VictimPeerDollPosition(viewer.x, viewer.z, _localExecution.AnchorYaw, _localExecution.Distance, out float anchorX, out float anchorZ);
                _localExecutionPresentedAnchor = new Vector3(anchorX, _localExecution.Anchor.y, anchorZ);
                _localExecutionVictimPeerAnchor = true;
            }
            // The component is looked up on the GameObject before one is added, and the reference
            // is then cached for later executions.
            if (_victimHold == null)
            {
                _victimHold = GetComponent<HushdollVictimHold>();
                if (_victimHold == null)
                {
                    _victimHold = gameObject.AddComponent<HushdollVictimHold>();
                }
            }
            // The hold receives the serial, the alignment, the local and server start clocks and
            // the victim point the server uses. These let it line the victim up with the same
            // timeline and placement as the server.
            _victimHold.Begin(victim, LocalExecutionKind, _localExecution.Serial, _localExecutionAlignment,
                _localExecution.Anchor.y, _localExecutionClockStart, _localExecution.StartServerTime, ServerObservedVictimPoint(in _localExecution));
        }

        /// <summary>
        /// Finds where the server places the victim from the anchor, its yaw and the distance.
        /// Height is not computed: it is copied from the anchor's y.
        /// </summary>
        private static Vector3 ServerObservedVictimPoint(in HushdollExecutionState state)
        {
            HushdollExecution.ServerObservedVictimPosition(state.Anchor.x, state.Anchor.z, state.AnchorYaw, state.Distance,
                out float x, out float z);
            return new Vector3(x, state.Anchor.y, z);
        }

        /// <summary>
        /// Called each frame during presentation. A pending snap jumps straight to the target pose
        /// once; after that the doll moves at 8 m/s and turns at ExecutionTurnDegreesPerSecond.
        /// Example: 0.5 m off at 60 fps is about 0.133 m per frame, so it arrives in about four
        /// frames.
        /// </summary>
        private void TickLocalExecution()
        {
            if (!isEnemyDead)
            {
                Vector3 targetPosition = _localExecutionPresentedAnchor;
                Quaternion targetRotation = Quaternion.Euler(0f, _localExecution.AnchorYaw, 0f);
                if (_localExecutionSnapPending)
                {
                    _localExecutionSnapPending = false;
                    transform.SetPositionAndRotation(targetPosition, targetRotation);
                }
                else
                {
                    transform.SetPositionAndRotation(
                        Vector3.MoveTowards(transform.position, targetPosition, 8f * Time.deltaTime),
                        Quaternion.RotateTowards(transform.rotation, targetRotation, ExecutionTurnDegreesPerSecond * Time.deltaTime));
                }
            }
            // The kill-sound check sits outside the isEnemyDead guard, so it fires even if the
            // doll dies mid-act. The latch plays it once per presentation, on the first tick where
            // the clock reaches KillSeconds.
            if (!_localExecutionKillSoundPlayed && LocalExecutionClock >= HushdollExecution.KillSeconds(LocalExecutionKind))
            {
                _localExecutionKillSoundPlayed = true;
                PlayExecutionKillSoundLocal();
            }
        }

        private void PlayExecutionKillSoundLocal()
        {
            // References are refreshed first because the clip is routed through creatureSFX and
            // falls back to creatureVoice when that is missing. The pitch is jittered between 0.96
            // and 1.03.
            ResolveRuntimeReferences();
            PlayClipOneShot(creatureSFX != null ? creatureSFX : creatureVoice, killClip, 0.95f, UnityEngine.Random.Range(0.96f, 1.03f));
            // A contact cue plays only for Hush and Catch; any other kind gets the kill clip
            // alone.
            if (LocalExecutionKind == ExecutionKind.Hush)
            {
                PlayCueLocal(HushdollCue.HushContact, 1f);
            }
            else if (LocalExecutionKind == ExecutionKind.Catch)
            {
                PlayCueLocal(HushdollCue.CatchContact, 1f);
            }
        }

        private void TickExecutionAnimator()
        {
            // Does the Animator work once per presentation. The pending flag is cleared only after
            // the Animator checks pass, so an Animator that is not ready yet is retried on the
            // next call.
            if (!_localExecutionPresenting || !_localExecutionAnimatorPending)
            {
                return;
            }
            if (creatureAnimator == null || StaticVisualTestMode || !AnimatorContractReady())
            {
                return;
            }
            _localExecutionAnimatorPending = false;
            // An upper-body claw in progress is cancelled so it does not overlay the execution
            // clip.
            CancelAnimatorClaw();
            bool hush = LocalExecutionKind == ExecutionKind.Hush;
            // A peer that joins late jumps into the clip at the current normalized time instead of
            // triggering it from the start. Example: 1.2 s into a 3 s act plays from 0.4; a clock
            // past the length clamps to 1.
            if (_localExecutionLateJoin)
            {
                float length = HushdollExecution.LengthSeconds(LocalExecutionKind);
                creatureAnimator.Play(hush ? AnimStateHush : AnimStateCatch, 0,
                    Mathf.Clamp01(LocalExecutionClock / length));
            }
            else
            {
                creatureAnimator.SetTrigger(hush ? AnimHush : AnimCatch);
            }
        }

        private ExecutionRelease ClassifyLocalExecutionRelease()
        {
            // Judges a release by whichever clock is further along, the local one or the server's
            // elapsed time. Anything within 0.25 s of the full length counts as a finished act.
            // Example: length 3, local 2.6 and server 2.8 gives 2.8 ≥ 2.75, so End; both at 2.7
            // gives Abort.
            float length = HushdollExecution.LengthSeconds(LocalExecutionKind);
            float serverElapsed = (float)(ServerTimeNow - _localExecution.StartServerTime);
            return Mathf.Max(LocalExecutionClock, serverElapsed) >= length - 0.25f
                ? ExecutionRelease.End
                : ExecutionRelease.Abort;
        }

        private void ReleaseLocalExecution(ExecutionRelease release)
        {
            // The presenting flag makes a repeated release a no-op, so cancel and end paths can
            // both call this.
            if (!_localExecutionPresenting)
            {
                return;
            }
            _localExecutionPresenting = false;
            _localExecutionAnimatorPending = false;
            _localExecutionSnapPending = false;
            if (_victimHold != null)
            {
                // The hold is not allowed to probe when the release comes from a despawn.
                _victimHold.Release(DescribeHoldRelease(release), allowProbe: release != ExecutionRelease.Despawn);
            }
            PlayerControllerB victim = _localExecutionVictim;
            // Only flags this execution set are undone. If another enemy now holds the player, its
            // claim is left alone; a dead player with no holder just loses the interact flag.
            if (victim != null && _localExecutionVictimFlagsSet)
            {
                if (victim.inAnimationWithEnemy == this)
                {
                    victim.inAnimationWithEnemy = null;
                    victim.inSpecialInteractAnimation = false;
                }
                else if (victim.inAnimationWithEnemy == null && victim.isPlayerDead)
                {
                    victim.inSpecialInteractAnimation = false;
                }
            }
            _localExecutionVictim = null;
            _localExecutionVictimFlagsSet = false;
            inSpecialAnimation = false;
            inSpecialAnimationWithPlayer = null;
            // A despawn release stops here, skipping the Animator crossfade and the client
            // smoothing hand-back.
            if (release == ExecutionRelease.Despawn)
            {
                return;
            }
            ReleaseExecutionAnimator(aborted: release == ExecutionRelease.Abort);
            ResumeClientSmoothingAfterExecution();
        }

        /// <summary>
        /// Releases the player's animation flags early while the presentation itself goes on.
        /// Clearing _localExecutionVictimFlagsSet stops ReleaseLocalExecution from touching the
        /// player again later. Only the current victim is affected.
        /// </summary>
        internal void ReleaseLocalVictimFlags(PlayerControllerB player)
        {
            if (!_localExecutionPresenting || !_localExecutionVictimFlagsSet || player == null || player != _localExecutionVictim)
            {
                return;
            }
            _localExecutionVictimFlagsSet = false;
            if (player.inAnimationWithEnemy == this)
            {
                player.inAnimationWithEnemy = null;
                player.inSpecialInteractAnimation = false;
            }
        }

        private static string DescribeHoldRelease(ExecutionRelease release)
        {
            // Gives the label handed to the hold: End maps to "end", Despawn to
            // ExecutionAbortDespawn, and Abort or any other value to "abort".
            switch (release)
            {
                case ExecutionRelease.End:
                    return "end";
                case ExecutionRelease.Despawn:
                    return ExecutionAbortDespawn;
                default:
                    return "abort";
            }
        }

        private void ReleaseExecutionAnimator(bool aborted)
        {
            if (creatureAnimator == null || StaticVisualTestMode || !AnimatorContractReady())
            {
                return;
            }
            // Both execution triggers are reset so a trigger that was queued but never consumed
            // cannot fire later.
            creatureAnimator.ResetTrigger(AnimHush);
            creatureAnimator.ResetTrigger(AnimCatch);
            // A stun reaction owns the Animator while the encounter state is Stunned or the stun
            // timer is still running, so an abort then leaves the reaction alone. An End never
            // forces a crossfade. An abort without a stun blends to the low or upright locomotion
            // state over 0.25 s.
            bool reactionOwns = ReplicatedEncounterState == EncounterState.Stunned || stunNormalizedTimer > 0f;
            if (aborted && !reactionOwns)
            {
                creatureAnimator.CrossFadeInFixedTime(LocomotionStateHash(!isEnemyDead && ReplicatedLow),
                    0.25f, 0);
            }
        }

        private void ResumeClientSmoothingAfterExecution()
        {
            // Only non-owners hand back to smoothing. The owner's transform is already
            // authoritative.
            if (IsOwner)
            {
                return;
            }
            // A victim peer that moved its presented anchor resumes from the replicated anchor and
            // yaw. Other peers resume from wherever the doll now stands.
            serverPosition = _localExecutionVictimPeerAnchor ? _localExecution.Anchor : transform.position;
            FieldInfo targetYRotationField = TargetYRotationField;
            if (targetYRotationField != null)
            {
                targetYRotationField.SetValue(this, _localExecutionVictimPeerAnchor ? _localExecution.AnchorYaw : transform.eulerAngles.y);
            }
        }

        /// <summary>
        /// Resolved once per process through reflection and cached. A missing result is cached too,
        /// so the lookup and the warning happen only once. The field is accepted only if it exists
        /// and is a float; otherwise the yaw hand-back is skipped.
        /// </summary>
        private static FieldInfo TargetYRotationField
        {
            get
            {
                if (_targetYRotationFieldResolved)
                {
                    return _targetYRotationField;
                }
                _targetYRotationFieldResolved = true;
                FieldInfo candidate = typeof(EnemyAI).GetField("targetYRotation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _targetYRotationField = candidate != null && candidate.FieldType == typeof(float) ? candidate : null;
                if (_targetYRotationField == null)
                {
                    Plugin.Log?.LogWarning("[CreepyDollAI][combat] EnemyAI.targetYRotation not found: a client may turn her back toward her pre-execution yaw until the host's next rotation arrives.");
                }
                return _targetYRotationField;
            }
        }

        #endregion

        #region Locomotion
        public override void CancelSpecialAnimationWithPlayer()
        {
            // Both aborts run inside the try so the base cancel is still reached if either one
            // throws. The error is logged.
            try
            {
                AbortServerExecution(ExecutionAbortCancel);
                ReleaseLocalExecution(_networkDespawning ? ExecutionRelease.Despawn : ExecutionRelease.Abort);
            }
            catch (Exception error)
            {
                Plugin.Log?.LogError($"[CreepyDollAI] CancelSpecialAnimationWithPlayer failed: {error}");
            }
            base.CancelSpecialAnimationWithPlayer();
        }

        /// <summary>
        /// Outside an execution the gaze has full weight (1). During one it follows the kind's
        /// curve over the execution clock.
        /// </summary>
        private float LocalExecutionGazeWeight()
        {
            if (!_localExecutionPresenting)
            {
                return 1f;
            }
            return HushdollExecution.GazeWeight(LocalExecutionKind, LocalExecutionClock);
        }

        private bool TryGetExecutionFocus(out Vector3 focusPoint)
        {
            // The focus point is refreshed only while the victim is alive and controlled. After
            // that the last sampled point is kept, so the gaze holds where the victim was. The
            // method returns false until a point has been sampled at least once.
            PlayerControllerB victim = _localExecutionVictim;
            if (victim != null && victim.isPlayerControlled && !victim.isPlayerDead)
            {
                _localExecutionFocusPoint = GetPlayerFocusPoint(victim);
                _localExecutionHasFocusPoint = true;
            }
            focusPoint = _localExecutionFocusPoint;
            return _localExecutionHasFocusPoint;
        }

        private void SampleExecutionGaze()
        {
            // Debug-only gaze logging. It needs debug logs on, an active presentation, a living
            // doll and a head bone.
            if (!DebugLogs || !_localExecutionPresenting || isEnemyDead || _headBone == null)
            {
                return;
            }
            float sampleScale = ExecutionGazeSampleSeconds;
            float elapsed = LocalExecutionClock;
            if (elapsed < _localExecutionNextGazeSample)
            {
                return;
            }
            // Samples are aligned to a fixed grid of ExecutionGazeSampleSeconds, so slow frames do
            // not drift the sample times. Example: a step of 0.25 and an elapsed time of 0.6 gives
            // floor(2.4) + 1 = 3, so the next sample is at 0.75.
            _localExecutionNextGazeSample = (Mathf.Floor(elapsed / sampleScale) + 1f) * sampleScale;
            if (!TryGetExecutionFocus(out Vector3 focus))
            {
                return;
            }
            // The head's forward vector is moved into the body's local space. Yaw is atan2(x, z)
            // and pitch is atan2(y, horizontal length), so a local forward of (0, 0, 1) reads as
            // yaw 0 and pitch 0. aimErr is the world angle between the head's forward and the
            // direction to the focus point.
            Vector3 headForward = _headBone.rotation * Vector3.forward;
            Vector3 localForward = Quaternion.Inverse(transform.rotation) * headForward;
            float yaw = Mathf.Atan2(localForward.x, localForward.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(localForward.y, new Vector2(localForward.x, localForward.z).magnitude) * Mathf.Rad2Deg;
            float aimError = Vector3.Angle(headForward, focus - _headBone.position);
            string text = FormattableString.Invariant($"exec gaze #{_localExecution.Serial} {LocalExecutionKind} t={elapsed:F2} peer={(IsServer ? "server" : "client")} ") +
                          FormattableString.Invariant($"victim={_localExecution.VictimClientId} target=({focus.x:F2},{focus.y:F2},{focus.z:F2}) ") +
                          FormattableString.Invariant($"headYaw={yaw:F1} headPitch={pitch:F1} aimErr={aimError:F1} gaze={_gazeAuthorityWeight:F2}");
            // Camera numbers are appended only when the hold can provide a sample.
            if (_victimHold != null && _victimHold.TryGetCameraSample(out float cameraHeight, out float cameraYaw, out float cameraPitch))
            {
                text += FormattableString.Invariant($" camH={cameraHeight:F2} camYaw={cameraYaw:F1} camPitch={cameraPitch:F1}");
            }
            LogExecution(text);
        }

        private bool ReplicatedLow => _networkLocomotion.Value.Low;

        /// <summary>
        /// Speed travels over the network as quantized steps and is turned back into a float here.
        /// </summary>
        private float ReplicatedLocomotionSpeed => HushdollLocomotion.DequantizeSpeed(_networkLocomotion.Value.SpeedSteps);

        private bool ServerMobileClawActive => _isClawing;

        private void ContinueMobileClawPursuit(PlayerControllerB player)
        {
            // Server-only pursuit during a mobile claw. An inactive claw or a dead or untargetable
            // player clears the path.
            if (!IsServer || !ServerMobileClawActive || player == null || player.isPlayerDead || !PlayerIsTargetableByHushdoll(player, cannotBeInShip: true))
            {
                StopAgentPath();
                return;
            }
            // Failing to reach the navmesh within 8 m, or the player falling outside contact range
            // plus 4 m or out of sight, returns without stopping. The agent keeps whatever path it
            // already had.
            if (!EnsureAgentOnNavMesh(8f))
            {
                return;
            }
            if (!PlayerFitsContactGeometry(player, ContactRange + 4f, requireFacing: false,
                requireLineOfSight: true))
            {
                return;
            }
            movingTowardsTargetPlayer = false;
            ApplyAgentSpeed();
            agent.updateRotation = false;
            Vector3 offset = player.transform.position - transform.position;
            offset.y = 0f;
            // Distance is measured on the horizontal plane only. The standoff check runs before
            // the divide, so a zero distance never reaches it as long as the standoff is
            // non-negative.
            float distance = offset.magnitude;
            if (distance <= HushdollTuning.ClawStandoffDistance)
            {
                StopAgentPath();
                return;
            }
            agent.isStopped = false;
            // The destination sits ClawStandoffDistance short of the player, on the line from the
            // doll to the player. Example: a player 5 m away and a standoff of 1.5 give a point
            // 3.5 m ahead of the doll.
            SetDestinationToPosition(player.transform.position - (offset / distance) * HushdollTuning.ClawStandoffDistance, checkForPath: true);
        }

        private void TickServerLocomotion()
        {
            if (!IsServer)
            {
                return;
            }
            // During a server execution, locomotion is reset and keeps publishing the low or
            // upright posture captured when the execution started. The pose does not drift
            // mid-act.
            if (ServerExecutionActive)
            {
                _locomotionOwner.Reset(hasAuthority: true);
                PublishServerLocomotion(_serverExecutionStartLow);
                return;
            }
            float deltaTime = Time.deltaTime;
            bool rushLow = ServerRushLow;
            _locomotionOwner.Step(
                hasAuthority: true, ResolveServerActualSpeed(), deltaTime, rushLow);
            // A turn in place is only considered when the doll is neither clawing nor
            // peek-leaning.
            _locomotionOwner.TryStartTurn(hasAuthority: true, ResolveServerFacingYawError(), !_isClawing && !ServerPeekLeaning, deltaTime);
            PublishServerLocomotion(rushLow);
        }

        private float ResolveServerActualSpeed()
        {
            // A missing, disabled or off-navmesh agent reports zero speed. Only horizontal
            // velocity counts.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return 0f;
            }
            Vector3 velocity = agent.velocity;
            return HushdollLocomotion.HorizontalSpeed(velocity.x, velocity.z);
        }

        private float ResolveServerFacingYawError()
        {
            // Returns NaN when no facing target was recorded this frame or the last one, meaning
            // there is no fresh target to turn toward.
            if (!ServerRecordedSinceLastLocomotionTick(_serverFacingTargetFrame))
            {
                return float.NaN;
            }
            return Mathf.DeltaAngle(transform.eulerAngles.y, _serverFacingTargetYawDegrees);
        }

        private static bool ServerRecordedSinceLastLocomotionTick(int frame)
        {
            // Accepts the current frame or the one before it, so the order of updates within a
            // frame does not matter. Example: at frameCount 100, a target recorded on frame 99
            // counts and one from frame 98 does not.
            return frame >= Time.frameCount - 1;
        }

        private void RecordServerFacingTarget(Quaternion desired)
        {
            // Stores the desired yaw and the frame it was recorded on, for
            // ResolveServerFacingYawError to read.
            _serverFacingTargetYawDegrees = desired.eulerAngles.y;
            _serverFacingTargetFrame = Time.frameCount;
        }

        private void PublishServerLocomotion(bool low)
        {
            // Publishes only from a spawned server that is not despawning.
            if (!IsServer || !IsSpawned || _networkDespawning)
            {
                return;
            }
            // The current network value is copied into a snapshot and the locomotion owner edits
            // it. It is written back only when Publish reports a change, so unchanged frames do
            // not rewrite the network variable.
            LocomotionSnapshot snapshot = _networkLocomotion.Value.ToSnapshot();
            if (_locomotionOwner.Publish(hasAuthority: true, low, ServerDark, ref snapshot))
            {
                _networkLocomotion.Value = HushdollLocomotionState.FromSnapshot(snapshot);
            }
        }

        private void TickAnimatorLocomotion()
        {
            if (creatureAnimator == null || StaticVisualTestMode || !AnimatorContractReady())
            {
                return;
            }
            bool dead = isEnemyDead;
            // A dead doll drops any claw, eases its speed toward zero and is never treated as low.
            if (dead)
            {
                CancelAnimatorClaw();
            }
            bool low = !dead && ReplicatedLow;
            float target = dead ? 0f : ReplicatedLocomotionSpeed;
            HushdollLocomotionState animatorState = _networkLocomotion.Value;
            bool seededAnimator = !_localLocomotionApplied;
            if (seededAnimator)
            {
                // First visit: seed the Animator with the replicated pose.
                creatureAnimator.Play(LocomotionStateHash(low), 0, 0f);
                _localAnimatorSpeed = target;
                _localLocomotionApplied = true;
            }
            else
            {
                // After the first visit, the Animator speed eases toward the replicated speed over
                // the tuned smoothing time instead of jumping to it.
                _localAnimatorSpeed = HushdollLocomotion.SmoothSpeed(
                    _localAnimatorSpeed, target, Time.deltaTime, HushdollTuning.LocomotionAnimatorSpeedSmoothingSeconds);
            }
            // During a transition the target state is classified, so the family reflects where the
            // Animator is heading.
            bool animatorInTransition = creatureAnimator.IsInTransition(0);
            LocomotionFamily clipFamily = ClassifyLocomotionState(animatorInTransition
                ? creatureAnimator.GetNextAnimatorStateInfo(0).shortNameHash
                : creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            // The state clock advances only once seeding is done and no transition is running.
            bool advanceStateClock = !seededAnimator && !animatorInTransition;
            if (!seededAnimator)
            {
                _localAnimatorSpeed = HushdollLocomotion.PresentedSpeed(
                    _localAnimatorSpeed, clipFamily, _localLocomotionFamily, dead, 0.6f, 2.5f);
            }
            // Cues fire on family changes from the previous frame: Dropping to Low plays the drop
            // impact and Low to Rising plays the creak. Each change is seen only once, so each cue
            // plays once per transition.
            if (!seededAnimator && !dead)
            {
                if (_localLocomotionFamily == LocomotionFamily.Dropping && clipFamily == LocomotionFamily.Low)
                {
                    PlayCueLocal(HushdollCue.DropImpact, 1f);
                }
                else if (_localLocomotionFamily == LocomotionFamily.Low && clipFamily == LocomotionFamily.Rising)
                {
                    PlayCueLocal(HushdollCue.RiseCreak, 1f);
                }
            }
            // The family is recorded as Other on the seeding frame, so the next frame cannot see a
            // false Dropping or Low change.
            _localLocomotionFamily = seededAnimator ? LocomotionFamily.Other : clipFamily;
            creatureAnimator.SetFloat(AnimSpeed, _localAnimatorSpeed);
            // The low-rate value snaps to its target on the seeding frame and is smoothed on later
            // frames.
            _localLowRate = seededAnimator ? HushdollLocomotion.LowRateTarget(
                _localAnimatorSpeed, !low, 2.5f, 0f) : HushdollLocomotion.StepLowRate(
                _localLowRate, _localAnimatorSpeed, !low, Time.deltaTime, 2.5f, 0f, HushdollTuning.LowRateSmoothingSeconds);
            creatureAnimator.SetFloat(AnimLowRate, _localLowRate);
            creatureAnimator.SetBool(AnimLow, low);
            if (_localExecutionPresenting)
            {
                // The Hush/Catch states play in execution; stale Lope triggers armed by the
                // last walk before the grab must not fire mid-act.
                ApplyAnimatorTrigger(AnimDropToLope, false);
                ApplyAnimatorTrigger(AnimRiseFromLope, false);
                // The turn serial is still recorded during an execution, so a turn requested
                // mid-act does not play once the act ends.
                _localAppliedTurnSerial = animatorState.TurnSerial;
                return;
            }
            bool lopeDrop, lopeRise;
            HushdollLocomotion.ResolveLopeTriggers(low, clipFamily, !advanceStateClock, _localAnimatorSpeed,
                2.5f, out lopeDrop, out lopeRise);
            ApplyAnimatorTrigger(AnimDropToLope, lopeDrop);
            ApplyAnimatorTrigger(AnimRiseFromLope, lopeRise);
            // A turn clip plays only when ShouldPlayTurn accepts the new serial. Its direction
            // comes from the replicated TurnClockwise flag.
            if (HushdollLocomotion.ShouldPlayTurn(animatorState.TurnSerial, _localAppliedTurnSerial,
                seededAnimator, low, target, clipFamily))
            {
                creatureAnimator.CrossFadeInFixedTime(
                    animatorState.TurnClockwise ? AnimStateTurnR : AnimStateTurnL, HushdollTuning.TurnInPlaceCrossfadeSeconds, 0);
            }
            _localAppliedTurnSerial = animatorState.TurnSerial;
            if (advanceStateClock && clipFamily == LocomotionFamily.Turning && !low
                && target >= HushdollTuning.TurnInPlaceMaximumSpeedMetresPerSecond)
            {
                // The run has outlasted the turn clip (a clip does not retrigger into
                // itself): recover into the upright run instead of stepping in place.
                creatureAnimator.CrossFadeInFixedTime(AnimStateUpright, 0.25f, 0);
            }
        }

        private void CancelAnimatorClaw()
        {
            // The claw trigger is reset first. The upper-body crossfade is skipped while the layer
            // index is unknown or the layer was not found (negative).
            creatureAnimator.ResetTrigger(AnimClaw);
            int upperBodyLayer = _upperBodyLayerIndex;
            if (upperBodyLayer < 0)
            {
                return;
            }
            // Checking the next state as well catches a claw that is still blending in.
            int upperStateHash = creatureAnimator.IsInTransition(upperBodyLayer)
                ? creatureAnimator.GetNextAnimatorStateInfo(upperBodyLayer).shortNameHash
                : creatureAnimator.GetCurrentAnimatorStateInfo(upperBodyLayer).shortNameHash;
            if (upperStateHash == AnimStateClaw)
            {
                creatureAnimator.CrossFadeInFixedTime(AnimStateEmpty, HushdollTuning.ClawCancelCrossfadeSeconds, upperBodyLayer);
            }
        }

        private void ApplyAnimatorTrigger(int trigger, bool set)
        {
            if (set)
            {
                creatureAnimator.SetTrigger(trigger);
            }
            else
            {
                creatureAnimator.ResetTrigger(trigger);
            }
        }

        private static int LocomotionStateHash(bool low)
        {
            return low ? AnimStateLow : AnimStateUpright;
        }

        private static LocomotionFamily ClassifyLocomotionState(int shortNameHash)
        {
            // Notice counts as upright. Any hash not listed is Other.
            if (shortNameHash == AnimStateUpright || shortNameHash == AnimStateNotice)
            {
                return LocomotionFamily.Upright;
            }
            if (shortNameHash == AnimStateTurnL || shortNameHash == AnimStateTurnR)
            {
                return LocomotionFamily.Turning;
            }
            if (shortNameHash == AnimStateDropToLope)
            {
                return LocomotionFamily.Dropping;
            }
            if (shortNameHash == AnimStateLow)
            {
                return LocomotionFamily.Low;
            }
            if (shortNameHash == AnimStateRiseFromLope)
            {
                return LocomotionFamily.Rising;
            }
            return LocomotionFamily.Other;
        }

        private void ResetAnimatorLocomotion()
        {
            if (!AnimatorContractReady())
            {
                return;
            }
            // Restarts upright locomotion and clears every trigger the controller uses, so no
            // leftover trigger fires after the reset.
            creatureAnimator.Play(AnimStateUpright, 0, 0f);
            creatureAnimator.ResetTrigger(AnimDropToLope);
            creatureAnimator.ResetTrigger(AnimRiseFromLope);
            creatureAnimator.ResetTrigger(AnimClaw);
            creatureAnimator.ResetTrigger(AnimHush);
            creatureAnimator.ResetTrigger(AnimCatch);
            creatureAnimator.ResetTrigger(AnimNotice);
            creatureAnimator.ResetTrigger(AnimStunFreeze);
            creatureAnimator.ResetTrigger(AnimHitSnap);
        }

        private void FireAnimatorReaction(int trigger)
        {
            if (creatureAnimator != null && !StaticVisualTestMode && AnimatorContractReady())
            {
                creatureAnimator.SetTrigger(trigger);
            }
        }

        private void ApplyAnimatorCrouchAmount(float amount)
        {
            if (AnimatorContractReady())
            {
                creatureAnimator.SetFloat(AnimCrouchAmount, amount);
            }
        }

        private bool AnimatorContractReady()
        {
            // The cache has three values: 0 means unchecked, 1 means the contract is present and
            // -1 means parameters are missing. A missing or uninitialized Animator returns false
            // without caching, so the check repeats until the Animator is ready.
            if (_animatorContractPresence != 0)
            {
                return _animatorContractPresence > 0;
            }
            if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null || !creatureAnimator.isInitialized)
            {
                return false;
            }
            AnimatorControllerParameter[] parameters = creatureAnimator.parameters;
            string missing = string.Empty;
            // Each required parameter must match both name and type, so a parameter with the right
            // name but the wrong type counts as missing. All missing parameters are gathered into
            // one message.
            foreach ((string name, AnimatorControllerParameterType type) in AnimatorContractParameters)
            {
                bool found = false;
                foreach (AnimatorControllerParameter parameter in parameters)
                {
                    if (parameter.type == type && parameter.name == name)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    missing += (missing.Length > 0 ? ", " : string.Empty) + $"{name} ({type})";
                }
            }
            _animatorContractPresence = missing.Length == 0 ? 1 : -1;
            // The upper-body layer index is captured at the same time the contract is first
            // checked. CancelAnimatorClaw depends on it.
            _upperBodyLayerIndex = creatureAnimator.GetLayerIndex(UpperBodyLayerName);
            // The outcome is logged once, whether the contract is present or missing.
            if (!_loggedAnimatorContract)
            {
                _loggedAnimatorContract = true;
                string controllerName = creatureAnimator.runtimeAnimatorController.name;
                if (_animatorContractPresence > 0)
                {
                    Plugin.Log?.LogInfo($"[CreepyDollAI][locomotion] controller '{controllerName}' carries the contract (Speed, Low, CrouchAmount, DropToLope, RiseFromLope, Claw, Hush, Catch, Notice, StunFreeze, HitSnap, LowRate).");
                }
                else
                {
                    Plugin.Log?.LogError($"[CreepyDollAI][locomotion] controller '{controllerName}' is missing {missing}: the Animator is left undriven (no locomotion, stoop, claw, execution or reaction).");
                }
            }
            return _animatorContractPresence > 0;
        }
        #endregion

        #region SirenSong

        /// <summary>
        /// The server reads its own song state. Clients unpack the song from the replicated
        /// encounter value.
        /// </summary>
        private SirenSongReplica CurrentSirenSong => IsServer ? _serverSirenSong.Replica : HushdollSirenSong.UnpackSong(_networkEncounterState.Value);

        private void TickServerSirenSong()
        {
            if (!IsServer)
            {
                return;
            }
            float now = Time.time;
            // Each tick, the song state is advanced with whether the gate is open. A Pause request
            // starts a pause of random length. A Roll request picks a song from the mask and
            // begins it with the clip's length, or 0 if the clip is missing. Other requests do
            // nothing.
            switch (_serverSirenSong.Advance(HushdollSirenSong.GateOpen(_encounterState, ServerExecutionActive), now))
            {
                case SirenSongRequest.Pause:
                    _serverSirenSong.StartPause(now, HushdollSirenSong.PauseSeconds(UnityEngine.Random.value));
                    break;
                case SirenSongRequest.Roll:
                    int index = HushdollSirenSong.PickIndex(UnityEngine.Random.value, HushdollLooseAudio.SirenSongMask);
                    AudioClip song = HushdollLooseAudio.SirenSong(index);
                    _serverSirenSong.Begin(index, now, song != null ? song.length : 0f);
                    if (DebugLogs && song != null)
                    {
                        Plugin.Log?.LogInfo($"[CreepyDollAI][song] {song.name} ({song.length:0.0} s) in {_encounterState}.");
                    }
                    break;
            }
        }

        private void StopServerSirenSong()
        {
            if (!IsServer)
            {
                return;
            }
            _serverSirenSong.Clear();
            // The state is cleared, but it is pushed to clients only while the object is not
            // despawning.
            if (!_networkDespawning)
            {
                SyncServerReplicatedEncounter();
            }
        }

        private void TickSirenSong()
        {
            // Runs on every peer. The action depends on whether the doll is active, the encounter
            // state, whether an execution is in progress (nonzero kind) and whether the replica
            // says a song is playing.
            bool monsterActive = IsSpawned && !_networkDespawning && !isEnemyDead;
            SirenSongReplica replica = CurrentSirenSong;
            SirenSongAction action = HushdollSirenSong.Resolve(monsterActive, ReplicatedEncounterState,
                CurrentExecution.Kind != 0, replica.Playing);
            bool speaking = _sirenSongSource != null && _sirenSongSource.isPlaying;
            switch (_sirenSongListener.Step(replica, action, speaking, Time.deltaTime))
            {
                case SirenSongVoiceCommand.Start:
                    StartSirenSongLocal(replica.Index);
                    break;
                // Sound commands scale the volume by the listener's current fade level.
                case SirenSongVoiceCommand.Sound:
                    _sirenSongSource.volume = _sirenSongListener.Level * SirenSongVolume;
                    break;
                case SirenSongVoiceCommand.Release:
                    ReleaseSirenSongSource();
                    break;
            }
        }

        private void StartSirenSongLocal(int index)
        {
            AudioClip song = HushdollLooseAudio.SirenSong(index);
            // An index with no clip releases the source instead of playing silence.
            if (song == null)
            {
                ReleaseSirenSongSource();
                return;
            }
            // The source is created once on first use as a non-looping 3D source and reused
            // afterwards. Playback starts at full SirenSongVolume, and later Sound commands scale
            // it.
            if (_sirenSongSource == null)
            {
                _sirenSongSource = CreateStareDownLoopSource(SirenSongObjectName, null, 2f, 3f, 25f);
                _sirenSongSource.loop = false;
            }
            _sirenSongSource.clip = song;
            _sirenSongSource.volume = SirenSongVolume;
            _sirenSongSource.Play();
        }

        private void StopSirenSong()
        {
            _sirenSongListener.Clear();
            ReleaseSirenSongSource();
        }

        private void ReleaseSirenSongSource()
        {
            if (_sirenSongSource == null)
            {
                return;
            }
            if (_sirenSongSource.isPlaying)
            {
                _sirenSongSource.Stop();
            }
            // Clearing the clip leaves the source empty until the next song starts.
            _sirenSongSource.clip = null;
        }

        #endregion

        #region StareDownAudio

        private void TickStareDownAudio()
        {
            // An inactive doll silences both loops and forgets the state it last observed.
            if (!IsSpawned || _networkDespawning || isEnemyDead)
            {
                StopStareDownAudio();
                return;
            }
            EnsureStareDownSources();
            EncounterState observed = ReplicatedEncounterState;
            // The ratchet plays only on entering Rush from an already observed state. The first
            // tick after spawning or after StopStareDownAudio cannot play it, even if the state is
            // already Rush.
            if (_stareDownStateObserved && observed == EncounterState.Rush && _stareDownObservedState != EncounterState.Rush)
            {
                PlayClipOneShot(creatureSFX != null ? creatureSFX : stepAudioSource, HushdollLooseAudio.RushRatchet, StareDownRatchetVolume, 1f);
            }
            _stareDownObservedState = observed;
            _stareDownStateObserved = true;
            // The breathy hum is the Stalk tension bed; Rush owns the ratchet and locomotion thrums.
            TickStareDownHum(observed == EncounterState.Stalk);
            TickStareDownClatter();
        }

        private void TickStareDownHum(bool stalking)
        {
            AudioSource source = _stareDownHumSource;
            if (source == null || HushdollLooseAudio.StalkHum == null)
            {
                return;
            }
            float target = stalking ? 1f : 0f;
            // The hum fades fully in or out in 0.3 s. At 60 fps each frame moves the level by
            // about 0.056, and full level plays at volume 0.22.
            _stareDownHumLevel = Mathf.MoveTowards(_stareDownHumLevel, target, Time.deltaTime / 0.3f);
            if (_stareDownHumLevel <= 0f)
            {
                if (source.isPlaying)
                {
                    source.Stop();
                }
                return;
            }
            source.volume = _stareDownHumLevel * 0.22f;
            if (!source.isPlaying)
            {
                source.Play();
            }
        }

        private void TickStareDownClatter()
        {
            AudioSource source = _stareDownClatterSource;
            if (source == null || HushdollLooseAudio.LopeClatter == null)
            {
                return;
            }
            float speed = ReplicatedLocomotionSpeed;
            bool low = ReplicatedLow;
            // The clatter plays only while low and moving faster than 0.05 m/s.
            if (!low || speed <= 0.05f)
            {
                if (source.isPlaying)
                {
                    source.Stop();
                }
                return;
            }
            // Pitch follows speed divided by 6 and is clamped to the tuned range. Example: 3 m/s
            // gives 0.5 before clamping.
            source.pitch = Mathf.Clamp(speed / 6f, StareDownClatterPitchMinimum, StareDownClatterPitchMaximum);
            source.volume = Mathf.Clamp01(StareDownClatterVolume * FootstepVolume);
            if (!source.isPlaying)
            {
                source.Play();
            }
        }

        private void StopStareDownAudio()
        {
            // Resetting the observed flag keeps the Rush ratchet from firing on the first tick
            // after audio resumes.
            _stareDownHumLevel = 0f;
            _stareDownStateObserved = false;
            if (_stareDownHumSource != null && _stareDownHumSource.isPlaying)
            {
                _stareDownHumSource.Stop();
            }
            if (_stareDownClatterSource != null && _stareDownClatterSource.isPlaying)
            {
                _stareDownClatterSource.Stop();
            }
        }
        #endregion
    }
}
