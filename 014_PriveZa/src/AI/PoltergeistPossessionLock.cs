using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;
using PriveZa.AI.Voice;
using PriveZa.Patches;

namespace PriveZa.AI
{
    // Locks the possessed player's controls, drives their body and gaze toward the poltergeist's targets,
    // and plays the possession scene on the victim's own client.
    public sealed class PoltergeistPossessionLock : MonoBehaviour, IPossessionLockTeardownHost
    {
        /// <summary>
        /// Degrees per second for both the body yaw and the camera pitch; at 60 fps that is 4
        /// degrees a frame, so a half turn takes about three quarters of a second.
        /// </summary>
        private const float PuppetLookTurnSpeed = 240f;
        /// <summary>
        /// Pitch is clamped to plus or minus 60 degrees, so a look point straight overhead or
        /// underfoot tilts the head only that far.
        /// </summary>
        private const float PuppetLookMaxPitch = 60f;
        // Travel angle bands against the body's facing: above 60 degrees reads as sideways, from 120 as backwards.
        private const float PuppetSidewaysAngle = 60f;
        private const float PuppetBackwardsAngle = 120f;
        // Downward speed applied to a driven host dummy so it stays on the ground while it walks.
        private const float HostDummyFallSpeed = 7f;
        /// <summary>
        /// Rotation is sent at most once every 0.05s, checked against updatePlayerLookInterval,
        /// which is zeroed after each send.
        /// </summary>
        private const float RotationSyncInterval = 0.05f;
        /// <summary>
        /// A send is skipped while the summed pitch and yaw differ from the last sent pair by 1.5
        /// degrees or less.
        /// </summary>
        private const float RotationSyncThreshold = 1.5f;
        /// <summary>
        /// Holder key for PlayerInputLock; Acquire and Release must pass the same string or the
        /// lock is never handed back.
        /// </summary>
        private const string InputLockHolder = "PriveZa.PossessionLock";
        // PlayerControllerB member access resolves up front; an unreadable member disables the behaviour
        // named in the warning instead of flooding a LateUpdate with exceptions.
        private static AccessTools.FieldRef<PlayerControllerB, float> ResolvePlayerFloatField(string name, string cost)
        {
            // A failed lookup leaves a null ref, and every caller checks for null before invoking
            // it.
            try
            {
                return AccessTools.FieldRefAccess<PlayerControllerB, float>(name);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"[PoltergeistPossessionLock] PlayerControllerB.{name} could not be resolved ({exception.Message}); {cost}.");
                return null;
            }
        }

        /// <summary>
        /// These refs resolve once when the type loads, so a missing field warns once rather than
        /// on every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUpRef = ResolvePlayerFloatField("cameraUp", "the puppet's head pitch will not replicate to other clients");
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> LookIntervalRef = ResolvePlayerFloatField("updatePlayerLookInterval", "the puppet's rotation will not replicate to other clients");
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> OldCameraUpRef = ResolvePlayerFloatField("oldCameraUp", "the puppet's rotation will not replicate to other clients");
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> PreviousYRotRef = ResolvePlayerFloatField("previousYRot", "the puppet's rotation will not replicate to other clients");
        // Holding a host dummy's body still means holding targetYRot at the current facing; otherwise the
        // body eases back toward the old heading.
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> TargetYRotRef = ResolvePlayerFloatField("targetYRot", "a possessed host dummy's body will turn back after each step");
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> TargetLookRotRef = ResolvePlayerFloatField("targetLookRot", "a possessed host dummy's head will tilt back after each look");

        /// <summary>
        /// Null when the RPC cannot be bound; ReplicatePuppetRotation then returns without sending
        /// anything.
        /// </summary>
        private static readonly Action<PlayerControllerB, short, short> UpdatePlayerRotationRpc = ResolveRotationRpc();

        private static Action<PlayerControllerB, short, short> ResolveRotationRpc()
        {
            try
            {
                var rpc = AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerRotationServerRpc", new[] { typeof(short), typeof(short) });
                if (rpc == null)
                {
                    // AccessTools.Method returns null rather than throwing, so the throw routes
                    // that case into the same warning as a failed bind.
                    throw new MissingMethodException(nameof(PlayerControllerB), "UpdatePlayerRotationServerRpc");
                }

                // Open-instance delegate: the first argument is the PlayerControllerB the RPC is
                // invoked on.
                return (Action<PlayerControllerB, short, short>)Delegate.CreateDelegate(typeof(Action<PlayerControllerB, short, short>), rpc);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"[PoltergeistPossessionLock] PlayerControllerB.UpdatePlayerRotationServerRpc could not be resolved ({exception.Message}); the puppet's rotation will not replicate to other clients.");
                return null;
            }
        }

        private readonly PossessionLockTeardown _teardown = new PossessionLockTeardown();
        private PlayerControllerB _player;
        private PoltergeistAI _poltergeist;
        internal PoltergeistAI Poltergeist => _poltergeist;
        /// <summary>
        /// True from MarkConfigured until the teardown clears it; the camera offset is only applied
        /// while this holds.
        /// </summary>
        internal bool Holds => _teardown.Configured;

        private AudioSource _possessionLoop;
        private readonly PassengerOwnerSceneState _scene = new PassengerOwnerSceneState();
        // Fear level captured when the scene begins, restored against on release.
        private float _capturedFear;
        private float _capturedFearTime;
        private bool _fearAsserted;
        // The scene's camera offset is applied in Application.onBeforeRender and removed again at
        // endContextRendering, so gameplay code never sees the offset rotation.
        private bool _camOffsetActive;
        private Quaternion _camBase;
        private Quaternion _camApplied;
        private bool _renderHooked;
        private UnityAction _onBeforeRender;
        private Action<ScriptableRenderContext, List<Camera>> _onEndContextRendering;
        private GameObject _vignetteHost;
        private Volume _vignetteVolume;
        private VolumeProfile _vignetteProfile;
        private Vignette _vignette;
        // The puppet ground speed DrivePuppetMovement eases toward its target and writes through Move, so the
        // body slides instead of stepping between waypoints.
        private float _puppetSpeed;
        // A ground-truth impact rides its knock over 350ms instead of arriving as one teleport.
        private bool _knockStarted;
        private bool _knockFinished;
        /// <summary>
        /// Sequence of the last impact seen, consumed or refused, so the same impact is never
        /// played twice.
        /// </summary>
        private int _knockImpactSequence;
        private float _knockStartTime;
        /// <summary>
        /// Fraction of the knock already moved; each tick applies only the difference from the new
        /// progress.
        /// </summary>
        private float _knockProgress;
        private float _knockMeters;
        private Vector3 _knockDirection;
        // Travel direction and speed are measured from the body's actual movement between presentation ticks.
        private Vector3 _lastPresentationPosition;
        private Vector3 _lastTravelDirection;
        /// <summary>
        /// Time.time until which the body still counts as travelling, pushed forward on every tick
        /// that moves it.
        /// </summary>
        private float _presentationMovingUntil;
        // HUDManager.hudHidden is read by reflection, resolved on first read; null when it cannot be resolved.
        private static AccessTools.FieldRef<HUDManager, bool> _hudHiddenRef;
        /// <summary>
        /// Set before the lookup is tried, so a failed resolve is attempted and logged only once.
        /// </summary>
        private static bool _hudHiddenRefResolved;

        // walkForce is cleared when the controls lock so momentum from before the possession does not carry on.
        private static readonly AccessTools.FieldRef<PlayerControllerB, Vector3> WalkForceRef = ResolveWalkForce();

        private static AccessTools.FieldRef<PlayerControllerB, Vector3> ResolveWalkForce()
        {
            try
            {
                return AccessTools.FieldRefAccess<PlayerControllerB, Vector3>("walkForce");
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Cannot clear pre-possession momentum: " + exception.Message);
                return null;
            }
        }

        internal void Configure(PlayerControllerB player, PoltergeistAI poltergeist)
        {
            // Same player under the same poltergeist: a repeat Configure changes nothing.
            if (_teardown.Configured && _player == player && _poltergeist == poltergeist)
            {
                return;
            }

            // A lock already held by another poltergeist refuses a second claim.
            if (_teardown.Configured && _poltergeist != null && _poltergeist != poltergeist)
            {
                return;
            }

            // Re-targeting rolls the previous player's flags back first.
            if (_teardown.Configured)
            {
                RestorePlayerFlags();
            }

            _player = player;
            _poltergeist = poltergeist;
            // A null player or poltergeist leaves the component disabled, with the teardown still
            // unconfigured.
            if (_player == null || _poltergeist == null)
            {
                enabled = false;
                return;
            }

            // Marked before the controls go on, so the catch below and AbortConfigure can see the
            // lock as configured and roll it back.
            _teardown.MarkConfigured();
            try
            {
                var victim = VictimRole();

                // Remote victims have no local PlayerControllerB to disable; only the local puppet gets
                // control flags.
                if (PossessionVictimPolicy.AppliesHumanControls(victim) && !ApplyLocalPossessionControls())
                {
                    // restoreFirst is false because nothing was applied when Acquire failed.
                    RefuseHeldPlayer(restoreFirst: false);
                    return;
                }

                _teardown.MarkHostDummyDriven(victim == PossessionVictimRole.HostDummy);
                if (_teardown.HostDummyDriven)
                {
                    PoltergeistAI.LogPossession($"Host dummy possession drive engaged on {_player.playerUsername} (no human controls).");
                }
            }
            catch
            {
                // Roll half-applied controls and any half-built scene state back.
                _teardown.AbortConfigure(this);
                // The exception is rethrown after the rollback so the caller still sees the
                // failure.
                throw;
            }
            // Seeds the travel baseline so the first presentation tick does not read a jump from
            // the world origin as movement.
            _lastPresentationPosition = _player.transform.position;
            enabled = true;
        }

        // A player already held elsewhere cannot accept a second hold.
        private void RefuseHeldPlayer(bool restoreFirst)
        {
            _teardown.RefuseHeld(this, restoreFirst);
        }

        private void LateUpdate()
        {
            // Release is judged from one snapshot of state each frame; anything other than Holds
            // or NotConfigured tears the lock down.
            var facts = LockFacts();
            var lockBreak = PoltergeistPossessionRelease.LockBreak(in facts);

            switch (lockBreak)
            {
                case PossessionLockBreak.NotConfigured:
                    break;
                case PossessionLockBreak.Holds:
                {
                    var victim = VictimRole();
                    if (!PossessionVictimPolicy.DrivesPuppet(victim))
                    {
                        // Bodies this client does not drive still get the locomotion presentation.
                        ApplyLocomotionPresentation();
                        return;
                    }

                    if (!PossessionVictimPolicy.AppliesHumanControls(victim))
                    {
                        // Host dummy operands carry no human controls: no input lock, flags or voice here.
                        return;
                    }

                    // The input lock is acquired again every frame; losing it to another holder
                    // refuses the player and restores them first.
                    if (!PlayerInputLock.Acquire(_player, InputLockHolder))
                    {
                        RefuseHeldPlayer(restoreFirst: true);
                        return;
                    }

                    _player.disableInteract = true;
                    // Retried every frame, so the loop starts once the clip and config are present
                    // and stays off while the volume is 0.
                    StartPossessionLoopIfReady();
                    if (_poltergeist != null)
                    {
                        _poltergeist.TickPossessedVoiceLocal(_player);
                    }
                    TickSceneEffects();
                    return;
                }
                default:
                    PoltergeistAI.LogPossession($"Possession lock on {(_player != null ? _player.playerUsername : "a missing player")} released itself ({lockBreak}).");
                    break;
            }
            ReleaseNow();
        }

        // Drives the local victim's CharacterController toward the poltergeist's waypoint once per tick.
        // PlayerControllerB's controller resolves collisions; a queued impact knock rides on top.
        internal void DrivePuppetMovement()
        {
            if (!_teardown.Configured || _player == null || _poltergeist == null)
            {
                return;
            }

            var victim = VictimRole();
            if (!PossessionVictimPolicy.DrivesPuppet(victim))
            {
                return;
            }

            // Ladder, enemy animation and death all leave the body to the game; no walk, knock or
            // presentation this tick.
            if (_player.isPlayerDead || _player.isClimbingLadder || _player.thisController == null || _player.inAnimationWithEnemy != null)
            {
                return;
            }

            // Knocks and moves are held back during a special interact animation or while the
            // controller is disabled.
            var allowKnocks = !_player.inSpecialInteractAnimation && _player.thisController.enabled;
            if (allowKnocks)
            {
                DriveImpactKnock();
            }

            var toWaypoint = _poltergeist.PuppetWaypoint - _player.transform.position;
            toWaypoint.y = 0f;
            // No travel before the scene timeline unlocks the puppet; sprinting scales the walk speed.
            var walking = _poltergeist.TryGetPossessionElapsed(out var possessionElapsed) && PassengerPossessionScenePolicy.PuppetUnlocked(possessionElapsed) && _poltergeist.PuppetWalking && toWaypoint.magnitude > 0.05f;
            // Walk target is 3.5 m/s, or 7.875 m/s when sprinting.
            var walkTarget = walking ? 3.5f : 0f;
            if (walking && _poltergeist.PuppetSprinting)
            {
                walkTarget *= 2.25f;
            }

            // Speed changes by at most 20 m/s per second, so walk speed is reached in about 0.18s
            // and a stop is just as short.
            _puppetSpeed = Mathf.MoveTowards(_puppetSpeed, walkTarget, 20f * Time.deltaTime);

            // Host dummies also get gravity and have their server position pinned to the driven body.
            var pinSyncTargets = PossessionVictimPolicy.PinsVanillaSyncTargets(victim);
            if (allowKnocks && (walking || pinSyncTargets))
            {
                var move = Vector3.zero;
                if (walking)
                {
                    // Wall / terrain / collider blocks are untouched: Move still resolves collisions.
                    var step = Mathf.Min(toWaypoint.magnitude, _puppetSpeed * Time.deltaTime);
                    move = toWaypoint.normalized * step;
                }

                if (pinSyncTargets)
                {
                    // At 60 fps this adds about 0.12m of downward travel a frame; Move stops it at
                    // the ground.
                    move.y -= HostDummyFallSpeed * Time.deltaTime;
                }

                // A dummy that is not walking still gets a Move call here, which carries the
                // gravity step.
                _player.thisController.Move(move);
            }

            if (pinSyncTargets)
            {
                // Keeps the server's recorded position on the driven body so it is not pulled back.
                _player.serverPlayerPosition = _player.transform.localPosition;
            }

            ApplyLocomotionPresentation();
        }

        // Plays one queued ground-transmitted impact as a short knock on top of the walk.
        private void DriveImpactKnock()
        {
            // Only one knock is played per lock; once finished, later impacts are not consumed
            // here.
            if (_knockFinished)
            {
                return;
            }

            var timestamp = Time.time;
            if (!_knockStarted)
            {
                // No new impact, or the same sequence as last time, leaves the knock waiting.
                if (!PassengerPossessionScene.TryGetImpact(_player.playerClientId, out var sequence, out var impactUnlockedTime, out var direction) || sequence == _knockImpactSequence)
                {
                    return;
                }

                // One run consumes each impact; a stale one is refused.
                var knockAge = timestamp - impactUnlockedTime;
                // Impacts older than 0.75s are refused; the sequence is recorded either way so a
                // refused impact is not looked at again.
                var consume = PassengerPossessionScenePolicy.ShouldConsumeImpact(sequence, _knockImpactSequence, knockAge, 0.75f);
                _knockImpactSequence = sequence;
                if (!consume)
                {
                    return;
                }

                _knockStarted = true;
                // The knock clock starts at the impact's unlock time rather than now, so a late
                // pickup joins partway through the 0.35s.
                _knockStartTime = impactUnlockedTime;
                _knockMeters = PassengerPossessionScenePolicy.KnockOffsetMeters(
                    0.35f, Plugin.ModConfig.ImpactKnockMeters.Value);
                direction.y = 0f;

                var directionMagnitude = direction.magnitude;
                // An impact picked up after its 0.35s window, a zero distance or a flat or
                // infinite direction ends the knock without moving.
                if (knockAge > 0.35f || _knockMeters <= 0f || !(directionMagnitude > 0.001f) || float.IsInfinity(directionMagnitude))
                {
                    _knockFinished = true;
                    return;
                }

                // The direction was flattened above, so the knock only ever pushes horizontally.
                _knockDirection = direction / directionMagnitude;
            }

            var elapsed = timestamp - _knockStartTime;
            var progress = PassengerPossessionScenePolicy.KnockProgress(elapsed);
            // Only the newly gained fraction is moved each tick; the total over the run comes to
            // _knockMeters.
            var stepMeters = (progress - _knockProgress) * _knockMeters;
            // Finish is marked before the move so the last partial step still lands on this tick.
            if (elapsed >= 0.35f)
            {
                _knockFinished = true;
            }

            if (stepMeters <= 0f)
            {
                return;
            }

            _knockProgress = progress;
            var knockOffset = _knockDirection * stepMeters;
            var destination = _player.transform.position + knockOffset;

            // The knock only lands where ground lies within the body's step height below the destination.
            var startOfRound = StartOfRound.Instance;
            // The ray starts 0.5m above the destination and reaches stepOffset plus 1m, so ground
            // up to stepOffset plus 0.5m below counts.
            var onGround = startOfRound != null && Physics.Raycast(destination + Vector3.up * 0.5f, Vector3.down,
                _player.thisController.stepOffset + 1f, startOfRound.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

            if (!onGround)
            {
                // A knock that would push the body over an edge stops for good instead of waiting
                // for ground.
                _knockFinished = true;
                return;
            }

            _player.thisController.Move(knockOffset);
        }

        // Sets the walk, sprint and sidestep presentation of the possessed body from its actual travel.
        internal void ApplyLocomotionPresentation()
        {
            if (!_teardown.Configured || _player == null || _poltergeist == null)
            {
                return;
            }

            var moved = _player.transform.position - _lastPresentationPosition;
            _lastPresentationPosition = _player.transform.position;
            moved.y = 0f;
            // Travel is held for 0.12s after the last movement so short stalls do not flicker the walk pose;
            // the last direction is kept for the angle below.
            if (moved.sqrMagnitude > 0.000001f)
            {
                _presentationMovingUntil = Time.time + 0.12f;
                _lastTravelDirection = moved;
            }

            var walking = _poltergeist.PuppetWalking && Time.time < _presentationMovingUntil;
            // From here on the direction is the last real travel, so the angle survives a stall
            // within the hold window.
            moved = _lastTravelDirection;
            var sprinting = walking && _poltergeist.PuppetSprinting;
            var crouching = _player.isCrouching;

            // The travel angle is read in the body's frame so a sideways move keeps the sidestep clips.
            var body = _player.thisPlayerBody != null ? _player.thisPlayerBody : _player.transform;
            // Signed angle around up: negative when travel is to the body's left, which picks the
            // mirrored sidestep.
            var yawDegrees = walking ? Vector3.SignedAngle(body.forward, moved, Vector3.up) : 0f;
            var absoluteYaw = Mathf.Abs(yawDegrees);
            var sideways = walking
                && absoluteYaw > PuppetSidewaysAngle && absoluteYaw < PuppetBackwardsAngle;

            // Backwards is read from the yaw alone; when not walking the yaw is 0, so it is false.
            var backwards = absoluteYaw >= PuppetBackwardsAngle;
            var reversing = backwards ? -1f : 1f;
            // The clip play rate follows the puppet's drive speed (3.5 walk, 2.25x sprint).
            var animationSpeed = PassengerPossessionScenePolicy.LegAnimationSpeed(
                3.5f, 2.25f,
                sprinting, backwards, sideways, yawDegrees < 0f);

            PoltergeistPossessedPose.ApplyLocomotion(_player, walking, sprinting, sideways, crouching, reversing, animationSpeed);

            var animator = _player.playerBodyAnimator;
            if (animator != null)
            {
                animator.SetBool("Walking", walking);
                animator.SetBool("Sprinting", sprinting);
                animator.SetBool("Sideways", sideways);
                animator.SetFloat("animationSpeed", animationSpeed);
            }
        }

        // Drives the local victim's body and camera toward the look point, written after the vanilla look input each tick.
        internal void DrivePuppetLook()
        {
            if (!_teardown.Configured || _player == null || _poltergeist == null)
            {
                return;
            }

            var victim = VictimRole();
            if (!PossessionVictimPolicy.DrivesPuppet(victim))
            {
                return;
            }

            var pinBodyData = PossessionVictimPolicy.PinsVanillaSyncTargets(victim);
            if (_player.isPlayerDead || _player.inSpecialInteractAnimation || _player.inAnimationWithEnemy != null)
            {
                return;
            }

            // No head turn before the scene timeline unlocks the puppet.
            if (!_poltergeist.TryGetPossessionElapsed(out var possessionElapsed) || !PassengerPossessionScenePolicy.PuppetUnlocked(possessionElapsed))
            {
                if (pinBodyData)
                {
                    HoldHostDummyFacing();
                }
                return;
            }

            var target = _poltergeist.PuppetLookPoint;
            // A zero look point is read as no target this tick.
            if (target == Vector3.zero)
            {
                return;
            }

            var body = _player.thisPlayerBody != null ? _player.thisPlayerBody : _player.transform;
            // Yaw is turned on the flattened direction so height differences only affect the
            // camera pitch.
            var toTarget = target - body.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.001f)
            {
                var desired = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                body.rotation = Quaternion.RotateTowards(body.rotation, desired, PuppetLookTurnSpeed * Time.deltaTime);
            }

            // Pin targetYRot to the body's new facing or the body turns back to the old heading.
            if (pinBodyData && TargetYRotRef != null)
            {
                // Local Y is written because targetYRot is held in the same local space.
                TargetYRotRef.Invoke(_player) = _player.transform.localEulerAngles.y;
            }

            var camera = _player.gameplayCamera;
            if (camera == null)
            {
                return;
            }

            var toEye = target - camera.transform.position;
            var horizontal = new Vector2(toEye.x, toEye.z).magnitude;
            // A target at the eye itself gives no direction; the pitch is left where it is.
            if (horizontal <= 0.001f && Mathf.Abs(toEye.y) <= 0.001f)
            {
                return;
            }

            // The sign is flipped because a positive X euler angle tilts the camera down; a target
            // 1m up at 1m away gives -45 degrees.
            var desiredPitch = Mathf.Clamp(-Mathf.Atan2(toEye.y, horizontal) * Mathf.Rad2Deg, -PuppetLookMaxPitch, PuppetLookMaxPitch);
            var current = camera.transform.localEulerAngles;
            // Euler X runs from 0 to 360; 350 becomes -10 so MoveTowards turns the short way.
            var currentPitch = current.x > 180f ? current.x - 360f : current.x;
            var pitch = Mathf.MoveTowards(currentPitch, desiredPitch, PuppetLookTurnSpeed * Time.deltaTime);
            camera.transform.localEulerAngles = new Vector3(pitch, current.y, current.z);

            // targetLookRot and cameraUp carry the head pitch; without overwriting them the head snaps back
            // to the pre-possession pitch.
            if (pinBodyData && TargetLookRotRef != null)
            {
                TargetLookRotRef.Invoke(_player) = pitch;
            }

            if (CameraUpRef != null)
            {
                // cameraUp is written for every driven victim, not just dummies, because it is the
                // pitch the game sends to other clients.
                CameraUpRef.Invoke(_player) = pitch;
            }

            ReplicatePuppetRotation(pitch);
        }

        // Pins a host dummy body to its current facing and gaze so it does not ease back toward an old baseline.
        private void HoldHostDummyFacing()
        {
            if (TargetYRotRef != null)
            {
                TargetYRotRef.Invoke(_player) = _player.transform.localEulerAngles.y;
            }

            var camera = _player.gameplayCamera;
            if (camera == null || TargetLookRotRef == null)
            {
                return;
            }

            var current = camera.transform.localEulerAngles;
            TargetLookRotRef.Invoke(_player) = current.x > 180f ? current.x - 360f : current.x;
        }

        // Replicates the locally-driven rotation with the vanilla throttle and threshold, the same RPC and writes
        // the game makes when a client looks around.
        private void ReplicatePuppetRotation(float cameraPitch)
        {
            if (UpdatePlayerRotationRpc == null || LookIntervalRef == null || OldCameraUpRef == null || PreviousYRotRef == null)
            {
                return;
            }

            // Only the owning client may send the rotation RPC.
            if (!_player.IsOwner)
            {
                return;
            }

            var playersManager = _player.playersManager;
            if (playersManager == null || playersManager.newGameIsLoading)
            {
                return;
            }

            // Alone in the session no one receives the rotation, so the send and its bookkeeping
            // are skipped.
            var runningAlone = _player.isTestingPlayer || (_player.IsServer && playersManager.connectedPlayersAmount < 1);
            if (runningAlone)
            {
                return;
            }

            ref var interval = ref LookIntervalRef.Invoke(_player);
            if (interval <= RotationSyncInterval)
            {
                return;
            }

            interval = 0f;

            var body = _player.thisPlayerBody != null ? _player.thisPlayerBody : _player.transform;
            var bodyYaw = body.eulerAngles.y;
            var yRot = body.localEulerAngles.y;
            // Compares sums as the game does, so opposite changes in pitch and yaw of equal size
            // cancel and send nothing.
            if (Mathf.Abs((OldCameraUpRef.Invoke(_player) + PreviousYRotRef.Invoke(_player)) - (cameraPitch + bodyYaw)) <= RotationSyncThreshold)
            {
                return;
            }

            // Angles are cut to whole degrees by the short cast; the remembered values keep the
            // fraction.
            UpdatePlayerRotationRpc.Invoke(_player, (short)cameraPitch, (short)yRot);
            OldCameraUpRef.Invoke(_player) = cameraPitch;
            PreviousYRotRef.Invoke(_player) = yRot;
        }

        private PossessionLockFacts LockFacts()
        {
            var player = _player != null;
            var agent = _poltergeist != null;

            // -1 never equals a real client id, so a missing reference reads as "holding nobody" instead of 0.
            return new PossessionLockFacts(
                _teardown.Configured,
                player,
                player && _player.isPlayerDead,
                player && _player.isPlayerControlled,
                agent,
                agent && _poltergeist.isEnemyDead,
                agent ? (ulong)_poltergeist.PossessedPlayerClientId : unchecked((ulong)-1),
                player ? _player.playerClientId : unchecked((ulong)-1),
                agent ? _poltergeist.PossessionSecondsRemaining : 0f);
        }

        internal void ReleaseNow()
        {
            _teardown.ReleaseNow(this);
        }

        private void OnDestroy()
        {
            _teardown.OnDestroy(this);
        }

        // False when another holder already owns the player's input.
        private bool ApplyLocalPossessionControls()
        {
            if (!PlayerInputLock.Acquire(_player, InputLockHolder))
            {
                return false;
            }

            _teardown.MarkHumanControlsApplied();
            _player.disableInteract = true;

            // Kills any shove velocity left over from before the possession, so the body holds still the
            // instant the locks go on.
            if (WalkForceRef != null)
            {
                WalkForceRef.Invoke(_player) = Vector3.zero;
            }
            _puppetSpeed = 0f;
            PoltergeistAI.LogPossession($"Local possession controls engaged on {_player.playerUsername} (move, interact and look all locked).");
            _player.CancelSpecialTriggerAnimations();
            if (_player.performingEmote) _player.StopPerformingEmoteServerRpc();
            if (_player.isCrouching) _player.Crouch(false);
            _player.DropAllHeldItemsAndSyncNonexact();
            PossessionInteractionBridge.TryStopInteractions(_player);

            // The local overlay: fear, vignette, camera shake, muffle and the possession loop.
            BeginSceneEffects();
            StartPossessionLoopIfReady();
            TickSceneEffects();
            return true;
        }

        private void RestorePlayerFlags()
        {
            _teardown.RestoreFlags(this);
        }

        private void StartPossessionLoopIfReady()
        {
            // One loop per lock; a clip or config that is not loaded yet just means another try
            // next frame.
            if (_possessionLoop != null || _player == null || Plugin.ModConfig == null || Plugin.PossessedLoopClip == null)
            {
                return;
            }

            var volume = Mathf.Clamp01(Plugin.ModConfig.PossessionLoopVolume.Value);
            if (volume <= 0f)
            {
                return;
            }

            // Loop sits as a child of the camera, following the possessed body's facing instead of a world point.
            var parent = _player.gameplayCamera != null ? _player.gameplayCamera.transform : _player.transform;
            var host = new GameObject("PoltergeistPossessionLoop");
            // false keeps the local transform at zero, so the source sits exactly at the camera.
            host.transform.SetParent(parent, false);
            _possessionLoop = host.AddComponent<AudioSource>();
            _possessionLoop.clip = Plugin.PossessedLoopClip;
            _possessionLoop.loop = true;
            _possessionLoop.volume = volume;
            Plugin.ConfigureLocalAudioSource(_possessionLoop);
            // Set after ConfigureLocalAudioSource so the loop skips listener effects, including
            // the scene's own muffle.
            _possessionLoop.bypassListenerEffects = true;
            _possessionLoop.Play();
        }

        private void StopPossessionLoop()
        {
            if (_possessionLoop == null)
            {
                return;
            }

            _possessionLoop.Stop();
            // The whole host object goes with the source so nothing is left parented to the
            // camera.
            Destroy(_possessionLoop.gameObject);
            _possessionLoop = null;
        }

        // The victim's possessed voice falls silent with the control locks; only the locally victimised
        // client drives one.
        private void EndPossessedVoice(bool localVictim)
        {
            if (!localVictim)
            {
                return;
            }

            if (_poltergeist != null)
            {
                _poltergeist.EndPossessedVoiceLocal();
            }
            else
            {
                // Without a poltergeist there is no single voice to end, so every sender is
                // stopped.
                PossessedVoiceSender.EndAll();
            }
        }

        // Raises the round's fear to the scene's level without lowering a higher one; the release restores it.
        private void SustainPossessionFear(float level)
        {
            try
            {
                var round = StartOfRound.Instance;
                // A fear level already above the scene's is left alone, and _fearAsserted stays
                // false so the release does not lower it.
                if (level <= 0f || round == null || round.fearLevel > level)
                {
                    return;
                }

                _player.JumpToFearLevel(level, false);
                _fearAsserted = true;
            }
            catch
            {
                // Round state is vanilla-owned; a changed shape must not throw from the lock.
            }
        }

        // HUD visibility reader, resolved once per session; an unresolved field reads as visible.
        private static bool IsHudHidden(HUDManager hud)
        {
            if (!_hudHiddenRefResolved)
            {
                // A missing reference is a plain null check, not a throw, so the flag is set first
                // to keep retries out.
                _hudHiddenRefResolved = true;
                try
                {
                    _hudHiddenRef = AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden");
                }
                catch (Exception exception)
                {
                    Plugin.Log?.LogWarning($"[PoltergeistPossessionLock] HUDManager.hudHidden could not be resolved ({exception.Message}); treating the HUD as visible.");
                }
            }

            return _hudHiddenRef != null && _hudHiddenRef(hud);
        }

        // Starts the victim's local scene: captures fear, begins the shared timeline, hooks the camera offset
        // and builds the vignette.
        private void BeginSceneEffects()
        {
            var config = Plugin.ModConfig;
            if (_player == null || config == null)
            {
                return;
            }

            // BeginScene refuses a second start, so the fear capture and render hooks run once per
            // lock.
            if (!_teardown.BeginScene(this))
            {
                return;
            }

            var startOfRound = StartOfRound.Instance;
            // The captured fear is what the release restores toward; 0 without a round.
            _capturedFear = startOfRound != null ? startOfRound.fearLevel : 0f;
            _capturedFearTime = Time.time;
            _fearAsserted = false;

            var blurAmount = config.PossessionBlur.Value;
            _scene.Begin(Time.time, config.PossessionShake.Value, blurAmount, config.PossessionMuffle.Value);

            HookSceneRender();
            if (blurAmount > 0f)
            {
                // With blur at 0 no vignette is built, and TickSceneEffects skips the vignette
                // while it is null.
                CreateVignette();
            }
        }

        // Own global Volume with a vignette override. Never modifies HUDManager.Instance.insanityScreenFilter,
        // and is gone with the release.
        private void CreateVignette()
        {
            var hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            try
            {
                var hostVolume = hud.insanityScreenFilter;
                _vignetteHost = new GameObject("PoltergeistPossessionVignette");
                // Layer and priority follow the insanity filter so this volume is seen by the same
                // camera and blends over it.
                _vignetteHost.layer = hostVolume != null ? hostVolume.gameObject.layer : 0;
                _vignetteVolume = _vignetteHost.AddComponent<Volume>();
                _vignetteVolume.isGlobal = true;
                _vignetteVolume.priority = hostVolume != null ? hostVolume.priority + 1f : 100f;
                // Starts at weight 0 so nothing shows until the first sampled vignette above 0.
                _vignetteVolume.weight = 0f;
                _vignetteProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _vignetteVolume.sharedProfile = _vignetteProfile;

                _vignette = _vignetteProfile.Add<Vignette>(true);
                _vignette.intensity.Override(0f);
                _vignette.smoothness.Override(0.45f);
                _vignette.color.Override(Color.black);
                _vignette.rounded.Override(true);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"[Passenger] Possession vignette could not be created; no vignette this possession: {exception.Message}");
                // Whatever part was built before the failure is destroyed, leaving all four fields
                // null.
                DestroyVignette();
            }
        }

        private void DestroyVignette()
        {
            // The override and profile are ScriptableObjects not owned by the GameObject, so each
            // is destroyed on its own.
            if (_vignetteHost != null) UnityEngine.Object.Destroy(_vignetteHost);
            if (_vignette != null) UnityEngine.Object.Destroy(_vignette);
            if (_vignetteProfile != null) UnityEngine.Object.Destroy(_vignetteProfile);
            _vignetteHost = null; _vignetteVolume = null; _vignetteProfile = null; _vignette = null;
        }

        private void TickSceneEffects()
        {
            if (!_teardown.SceneBegun || _player == null)
            {
                return;
            }

            var now = Time.time;

            // A new impact for this player starts a camera kick, its direction projected into the current
            // camera axes.
            if (PassengerPossessionScene.TryGetImpact(_player.playerClientId, out var impactSequence, out var impactUnlockedTime, out var impactDirection) && impactSequence != _scene.SeenImpactSequence)
            {
                var forward = 0f;
                var right = 0f;
                var camera = _player.gameplayCamera;
                if (camera != null)
                {
                    var cameraForward = camera.transform.forward;
                    var cameraRight = camera.transform.right;
                    cameraForward.y = 0f;
                    cameraRight.y = 0f;
                    // Dot products against the flattened camera axes give how much of the impact
                    // is ahead of and to the right of the view.
                    forward = Vector3.Dot(impactDirection, cameraForward.normalized);
                    right = Vector3.Dot(impactDirection, cameraRight.normalized);
                }

                if (_scene.TryBeginKick(impactSequence, impactUnlockedTime, now, forward, right))
                {
                    Plugin.Log?.LogDebug($"[Passenger] Possession impact #{impactSequence} felt on {_player.playerUsername}: kick forward {forward:F2}, right {right:F2}.");
                }
            }

            var sample = _scene.Sample(now);
            PossessionMufflePatch.Level = sample.Muffle;
            if (_vignette != null && _vignetteVolume != null)
            {
                _vignette.intensity.value = sample.Vignette;
                // Weight snaps between 0 and 1; the intensity alone carries the fade.
                _vignetteVolume.weight = sample.Vignette > 0f ? 1f : 0f;
            }

            SustainPossessionFear(sample.FearLevel);
        }

        private void HookSceneRender()
        {
            if (_renderHooked)
            {
                return;
            }
            // The delegates are built once and reused so the same instances can be removed again
            // on unhook.
            if (_onBeforeRender == null)
            {
                _onBeforeRender = ApplySceneCameraOffset;
                _onEndContextRendering = OnEndContextRendering;
            }
            Application.onBeforeRender += _onBeforeRender;
            RenderPipelineManager.endContextRendering += _onEndContextRendering;
            _renderHooked = true;
        }

        private void UnhookSceneRender()
        {
            if (!_renderHooked)
            {
                return;
            }
            Application.onBeforeRender -= _onBeforeRender;
            RenderPipelineManager.endContextRendering -= _onEndContextRendering;
            _renderHooked = false;
        }

        private void OnEndContextRendering(ScriptableRenderContext context, List<Camera> cameras)
        {
            // The callback is static-scoped; this == null catches a destroyed behaviour still
            // subscribed.
            if (this == null || !_teardown.SceneBegun)
            {
                return;
            }
            RemoveSceneCameraOffset();
        }

        internal void RemoveSceneCameraOffset()
        {
            if (!_camOffsetActive)
            {
                return;
            }

            _camOffsetActive = false;
            var camera = _player != null ? _player.gameplayCamera : null;
            if (camera == null)
            {
                return;
            }

            var camTransform = camera.transform;
            // Within 0.01 degrees nothing else touched the camera, so the exact base is put back.
            if (Quaternion.Angle(camTransform.localRotation, _camApplied) <= 0.01f)
            {
                camTransform.localRotation = _camBase;
            }
            else
            {
                // Look input changed the rotation while the offset rode it: keep the input's pitch and restore
                // only yaw and roll from the base, so no snap frame.
                var current = camTransform.localEulerAngles;
                var baseEuler = _camBase.eulerAngles;
                camTransform.localEulerAngles = new Vector3(current.x, baseEuler.y, baseEuler.z);
            }
        }

        // Runs from Application.onBeforeRender, so it guards against a destroyed behaviour itself.
        private void ApplySceneCameraOffset()
        {
            if (this == null || !_teardown.SceneBegun)
            {
                return;
            }

            // Last frame's offset is removed first so offsets never stack when endContextRendering
            // did not run.
            RemoveSceneCameraOffset();
            if (!Holds || !_scene.Active || _player == null || _player.isPlayerDead || _player.inSpecialInteractAnimation || _player.inAnimationWithEnemy != null)
            {
                return;
            }

            var camera = _player.gameplayCamera;
            if (camera == null)
            {
                return;
            }

            var sample = _scene.Sample(Time.time);
            if (!sample.CameraActive)
            {
                return;
            }

            var camTransform = camera.transform;
            // The base is captured fresh each frame, so look input from gameplay is kept under the
            // offset.
            _camBase = camTransform.localRotation;
            _camApplied = _camBase * Quaternion.Euler(sample.Pitch, sample.Yaw, sample.Roll);
            camTransform.localRotation = _camApplied;
            _camOffsetActive = true;
        }

        // IPossessionLockTeardownHost: the teardown engine owns the ordering and calls back into these steps.
        bool IPossessionLockTeardownHost.HasPlayer => _player != null;
        bool IPossessionLockTeardownHost.IsLocalVictim => IsLocalPlayer();
        bool IPossessionLockTeardownHost.HudAvailable => HUDManager.Instance != null;
        bool IPossessionLockTeardownHost.HudHidden
        {
            get
            {
                var hud = HUDManager.Instance;
                return hud != null && IsHudHidden(hud);
            }
        }
        bool IPossessionLockTeardownHost.VictimDead => _player != null && _player.isPlayerDead;
        bool IPossessionLockTeardownHost.ShipLeaving => StartOfRound.Instance != null && StartOfRound.Instance.shipIsLeaving;
        void IPossessionLockTeardownHost.HideHud()
        {
            HUDManager.Instance.HideHUD(true);
            PoltergeistAI.LogPossession("Local possession HUD hidden.");
        }
        void IPossessionLockTeardownHost.RevealHud()
        {
            HUDManager.Instance.HideHUD(false);
            PoltergeistAI.LogPossession("Local possession HUD restored.");
        }
        void IPossessionLockTeardownHost.LogHudHandBack() => PoltergeistAI.LogPossession("Local possession HUD handed back to vanilla.");
        void IPossessionLockTeardownHost.StopPossessionLoop() => StopPossessionLoop();
        void IPossessionLockTeardownHost.EndPossessedVoice(bool localVictim) => EndPossessedVoice(localVictim);
        void IPossessionLockTeardownHost.ReleaseSceneVisuals()
        {
            // Unhooked first so no render callback reapplies the offset after it is removed below.
            UnhookSceneRender();          // before the camera and vignette go away
            RemoveSceneCameraOffset();    // strip our offset before dropping _scene
            DestroyVignette();
        }
        void IPossessionLockTeardownHost.ReleaseSceneState()
        {
            PossessionMufflePatch.Level = 0f;
            if (_fearAsserted)
            {
                var startOfRound = StartOfRound.Instance;
                if (startOfRound != null)
                {
                    // The restore depends on how long the scene ran, measured from when fear was
                    // captured.
                    startOfRound.fearLevel = PassengerPossessionScenePolicy.RestoredFearLevel(startOfRound.fearLevel, _capturedFear, Time.time - _capturedFearTime);
                }
                _fearAsserted = false;
            }
            _scene.Release();
        }
        void IPossessionLockTeardownHost.ReleaseHumanInput()
        {
            PlayerInputLock.Release(_player, InputLockHolder);
            _player.disableInteract = false;
        }
        void IPossessionLockTeardownHost.StandBodyDown(bool humanControls)
        {
            _puppetSpeed = 0f;
            if (_player.playerBodyAnimator != null)
            {
                _player.playerBodyAnimator.SetBool("Walking", false);
                _player.playerBodyAnimator.SetBool("Sprinting", false);
                _player.playerBodyAnimator.SetBool("Sideways", false);
                _player.playerBodyAnimator.SetFloat("animationSpeed", 1f);
            }

            PoltergeistAI.LogPossession(humanControls
                ? $"Local possession controls released on {_player.playerUsername}."
                : $"Host dummy possession drive released on {_player.playerUsername}.");
        }
        void IPossessionLockTeardownHost.LogRefusal() => PoltergeistAI.LogPossession($"Local possession refused on {_player.playerUsername}: look/move input is already held by something else.");
        void IPossessionLockTeardownHost.DisableSelf() => enabled = false;
        void IPossessionLockTeardownHost.DestroySelf() => UnityEngine.Object.Destroy(this);
        void IPossessionLockTeardownHost.ReportRefusal()
        {
            if (_poltergeist != null)
            {
                _poltergeist.ReportPossessionRefusedLocal(_player);
            }
        }

        private bool IsLocalPlayer()
        {
            // Only the local victim can receive client-side camera/input changes, scene effects, or start the
            // possession loop/voice sender.
            return _player != null && GameNetworkManager.Instance != null && _player == GameNetworkManager.Instance.localPlayerController;
        }

        // Client-resolved victim role from whether the player is local and whether it is a host dummy.
        private PossessionVictimRole VictimRole()
        {
            // The role is derived every call, so a change in local player or dummy status is
            // picked up on the next tick.
            return PossessionVictimPolicy.Role(IsLocalPlayer(), VictimRpc.IsHostDummy(_player));
        }
    }
}
