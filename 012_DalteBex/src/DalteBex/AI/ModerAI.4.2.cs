/*
 * Runs the creature's client-side presentation and a few patrol helpers. It picks the yaw a vigil
 * starts from, sends patrol legs toward heard noises along complete navmesh paths, and turns
 * animation events into footsteps, sounds and counters. The server records the active action and
 * its server-time start in network variables and triggers it on clients by RPC. Late joiners
 * replay that record through ApplySpawnSnapshot. Each UpdatePresentation call tracks behaviour
 * changes for alert and roar voices, drives animator locomotion, arms the antler triggers only
 * during Charge, and keeps looped audio in step with AudioAction, which gates every voice and
 * sound effect.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace DalteBex.AI
{
    public sealed partial class ModerAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// The facing comes from ModerPatrolLogic given the horizontal distance to the ship. Ship
        /// faces the ship bounds' centre, Noise faces the last investigated noise, and any other
        /// facing aims at landmark _vigilNext. When a target is missing, -1, or too close to give
        /// an angle, the current yaw is kept.
        /// </summary>
        private float VigilStartYaw(ModerVigilKind kind)
        {
            float currentYaw = transform.eulerAngles.y;
            ModerVigilFacing facing = ModerPatrolLogic.VigilFacing(kind, PatrolShipDistance(transform.position));
            switch (facing)
            {
                case ModerVigilFacing.Ship:
                    Collider ship = StartOfRound.Instance != null ? StartOfRound.Instance.shipBounds : null;
                    return ship == null ? currentYaw : YawTowards(ship.bounds.center, currentYaw);
                case ModerVigilFacing.Noise: return YawTowards(_investigatedNoise, currentYaw);
                default: return _vigilNext == -1 ? currentYaw : YawTowards(LandmarkPoint(_vigilNext), currentYaw);
            }
        }

        /// <summary>
        /// The pending flag is cleared before the path check, so a noise with no complete path is
        /// dropped rather than retried. On success the vigil is cancelled and the noise is stored
        /// for Noise facing before the leg marked -3 starts.
        /// </summary>
        private void InvestigateNoise(float speed, float now)
        {
            _noisePending = false;
            if (!TryPatrolPoint(_pendingNoise, 5f, out Vector3 destination)) return;
            _vigilActive = false;
            _vigilNext = -1;
            _investigatedNoise = _pendingNoise;
            StartLeg(-3, destination, speed, now);
        }

        /// <summary>
        /// point starts as the raw position, so an early failure hands it back unchanged. After
        /// sampling within sampleRadius, only a complete agent path counts; a partial path returns
        /// false while point keeps the sampled spot. path1 is reused and overwritten by each call.
        /// </summary>
        private bool TryPatrolPoint(Vector3 position, float sampleRadius, out Vector3 point)
        {
            point = position;
            RoundManager rounds = RoundManager.Instance;
            if (rounds == null || agent == null || !agent.enabled || !agent.isOnNavMesh || path1 == null) return false;
            point = rounds.GetNavMeshPosition(position, rounds.navHit, sampleRadius, agentMask);
            return rounds.GotNavMeshPositionResult && agent.CalculatePath(point, path1) && path1.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// 9 is a squared limit, a 3-unit sphere measured in full 3D. A noise 2.5 units away gives
        /// 6.25 and counts. The creature itself is tested first, then every living spawned enemy.
        /// </summary>
        private bool NoiseNearEnemy(Vector3 noisePosition)
        {
            if ((transform.position - noisePosition).sqrMagnitude <= 9f) return true;
            List<EnemyAI> enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            if (enemies == null) return false;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                if (enemy != null && !enemy.isEnemyDead && (enemy.transform.position - noisePosition).sqrMagnitude <= 9f) return true;
            }
            return false;
        }

        /// <summary>
        /// Infinity stands for no usable ship: absent, not landed, or leaving. Otherwise this is
        /// the ground-plane distance to the nearest point of the ship bounds, and 0 inside them.
        /// </summary>
        private static float PatrolShipDistance(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null || round.shipBounds == null || !round.shipHasLanded || round.shipIsLeaving ? float.PositiveInfinity : FlatDistance(position, round.shipBounds.ClosestPoint(position));
        }

        private float YawTowards(Vector3 position, float fallback)
        {
            Vector3 to = position - transform.position; to.y = 0f;
            return to.sqrMagnitude < 0.01f ? fallback : Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        }

        private static ModerFlatPoint FlatPoint(Vector3 position) => new ModerFlatPoint(position.x, position.z);

        /// <summary>
        /// Only a living looker during Stare yields a target, and its gameplay camera is preferred
        /// over the body so the look aims at head height.
        /// </summary>
        internal Transform LookTarget =>
            _lookPlayer == null || isEnemyDead || State != ModerState.Stare || _lookPlayer.isPlayerDead ? null :
            _lookPlayer.gameplayCamera != null ? _lookPlayer.gameplayCamera.transform : _lookPlayer.transform;
        internal float StareLowerStart => _stareLowerStart;
        internal static float StareDownSeconds => Seconds(36);
        internal Transform TorsoSpine3 => torsoSpine3;
        private Animator Anim => animator != null ? animator : creatureAnimator;
        /// <summary>
        /// Each event keeps a running count instead of a flag, so a change in the count shows that
        /// a new occurrence happened.
        /// </summary>
        private int EventMark(ModerAnimEvent animEvent) => _eventMarks[(int)animEvent];
        private void MarkEvent(ModerAnimEvent animEvent)
        {
            _eventMarks[(int)animEvent]++;
            // Step is left out of verbose logging because it fires on every footfall.
            if (Verbose && animEvent != ModerAnimEvent.Step) Plugin.Log?.LogInfo($"[ModerAI] Event {animEvent} in {State}.");
        }

        /// <summary>
        /// Steps are silent during any action audio. Run steps also raise an audible noise of range
        /// 12, on the server only so it happens once. A walk at MoveSpeed 0.3 gets cadence 0.5, so
        /// its volume is half of StepWalkVolume. The bass layer adds only on runs at full cycle
        /// speed.
        /// </summary>
        internal void OnAnimStep(string kind)
        {
            MarkEvent(ModerAnimEvent.Step);
            if (isEnemyDead || AudioAction != -1) return;
            bool run = string.Equals(kind, StepKindRun, StringComparison.Ordinal);
            if (run && IsServer && RoundManager.Instance != null) RoundManager.Instance.PlayAudibleNoise(transform.position, 12f, PivotMoveSpeed);
            ModerAudio a = audio; if (a == null) return;
            AudioClip clip = null;
            // With no footsteps source the clip stays null, but the bass layer can still play.
            if (footsteps != null) clip = run ? PickStep(a.StepRun, ref _lastRunStep) : PickStep(a.StepWalk, ref _lastWalkStep);
            Animator animator = Anim;
            float cycleSpeed = animator != null ? animator.GetFloat(MoveSpeedHash) : 1f;
            AudioClip bass = run && cycleSpeed >= 1f && footstepBass != null ? a.StepRunBass : null;
            if (clip == null && bass == null) return;
            float cadence = Mathf.Clamp(cycleSpeed, 0.5f, 1f);
            float pitch = UnityEngine.Random.Range(StepPitchMin, StepPitchMax), volume = (run ? 1f : StepWalkVolume) * cadence;
            if (clip != null) { footsteps.pitch = pitch; CreatureAudioSetup.TransmitOneShot(footsteps, clip, volume); }
            if (bass != null) { footstepBass.pitch = pitch; CreatureAudioSetup.TransmitOneShot(footstepBass, bass, volume); }
        }

        /// <summary>
        /// Only the first four slots are used. The pick is uniform among non-null clips other than
        /// previous. With [A, B, C] and previous B there are 2 eligible clips, and pick 1 selects
        /// C. If every clip equals previous, as with a single clip, that clip repeats. With no
        /// clips at all, the result is null.
        /// </summary>
        private static AudioClip PickStep(AudioClip[] clips, ref AudioClip previous)
        {
            if (clips == null) return null;
            int count = Mathf.Min(clips.Length, 4), eligible = 0; AudioClip fallback = null;
            for (int i = 0; i < count; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null) continue;
                fallback = clip;
                if (clip != previous) eligible++;
            }
            if (eligible == 0) { if (fallback != null) previous = fallback; return fallback; }
            int pick = UnityEngine.Random.Range(0, eligible);
            for (int i = 0; i < count; i++)
            {
                AudioClip clip = clips[i];
                if (clip != null && clip != previous) { if (pick-- == 0) { previous = clip; return clip; } }
            }
            return null;
        }

        internal void OnAnimGrabContact() { MarkEvent(ModerAnimEvent.GrabContact); PlaySfx(audio != null ? audio.Grab : null); }
        internal void OnAnimPinReach() => MarkEvent(ModerAnimEvent.PinReach);
        internal void OnAnimCrush() { MarkEvent(ModerAnimEvent.Crush); PlaySfx(audio != null ? audio.Crush : null); }
        internal void OnAnimDrop() => MarkEvent(ModerAnimEvent.Drop);
        /// <summary>
        /// The hand flag is set only while a player is actually held, meaning the index is 0 or
        /// more.
        /// </summary>
        internal void OnAnimThrowPickup() { MarkEvent(ModerAnimEvent.ThrowPickup); if (HeldPlayerIndex.Value >= 0) _victimOnHand = true; }
        internal void OnAnimThrowRelease() { MarkEvent(ModerAnimEvent.ThrowRelease); PlayVoice(audio != null ? audio.Throw : null); }
        internal void OnAnimAntlerPin() { MarkEvent(ModerAnimEvent.AntlerPin); PlaySfx(audio != null ? audio.AntlerHit : null); }
        internal void OnAnimDoorStart() { MarkEvent(ModerAnimEvent.DoorStart); PlayDoorSfx(audio != null ? audio.DoorRip : null); }
        internal void OnAnimDoorStrain() { MarkEvent(ModerAnimEvent.DoorStrain); PlayDoorSfx(audio != null ? audio.DoorStrain : null); }
        internal void OnAnimDoorOpen()
        {
            MarkEvent(ModerAnimEvent.DoorOpen);
            PlayDoorSfx(audio != null ? audio.DoorOpen : null);
            // A rip started on this client is completed at the open frame.
            if (_doorRipLocal) FinishDoorRipLocal(_doorRipLocalId);
        }
        internal void OnAnimStareUp() => MarkEvent(ModerAnimEvent.StareUp);

        /// <summary>
        /// The action is recorded before the RPC so a client spawning in between still sees the
        /// start time.
        /// </summary>
        private void PlayActionServer(ModerAction action)
        {
            RecordActionServer(action);
            PlayActionClientRpc((int)action);
        }

        private void RecordActionServer(ModerAction action)
        {
            // Server time gives every client one shared timebase for the elapsed-time checks.
            _activeActionStart.Value = NetworkManager.ServerTime.Time;
            _activeAction.Value = (int)action;
        }

        /// <summary>
        /// -1 means no action; AudioAction and ApplySpawnSnapshot treat any out-of-range value the
        /// same way.
        /// </summary>
        private void ClearActionServer() => _activeAction.Value = -1;

        [ClientRpc]
        private void PlayActionClientRpc(int action)
        {
            // The index arrives as a plain int, so it is bounds-checked against ActionTriggers
            // before the cast.
            if (!isEnemyDead && action >= 0 && action < ActionTriggers.Length) SetActionTrigger((ModerAction)action);
        }

        [ClientRpc]
        private void CancelActionClientRpc()
        {
            // This clears the hand flag and the local audio window, and resets every trigger so a
            // queued action can't fire after the cancel. The animator then blends back to idle
            // over 0.2 s.
            _victimOnHand = false;
            _audioAction = -1;
            _audioActionUntil = float.NegativeInfinity;
            if (!isEnemyDead) StopAllAudio();
            Animator animator = Anim;
            if (animator == null || isEnemyDead) return;
            for (int i = 0; i < ActionTriggers.Length; i++) animator.ResetTrigger(ActionTriggers[i]);
            animator.CrossFadeInFixedTime(IdleStateHash, 0.2f);
        }

        /// <summary>
        /// The hold bool is set before the trigger so the animator stays in the hold pose after the
        /// rise. The drone flag makes AudioAction report Stare until EndStareHoldClientRpc runs.
        /// </summary>
        [ClientRpc]
        private void StareClientRpc(int targetSlot)
        {
            if (isEnemyDead) return;
            _lookPlayer = VictimRpc.FromSlot(targetSlot);
            _stareLowerStart = float.NegativeInfinity;
            _stareDroneLocal = true;
            Animator animator = Anim;
            if (animator != null) animator.SetBool(StareHoldHash, true);
            SetActionTrigger(ModerAction.Stare);
        }

        [ClientRpc]
        private void EndStareHoldClientRpc()
        {
            // The lowering start time is exposed through StareLowerStart; NegativeInfinity
            // elsewhere means not lowering.
            _stareLowerStart = Time.time;
            _stareDroneLocal = false;
            _audioAction = -1;
            _audioActionUntil = float.NegativeInfinity;
            StopLoopAudio();
            Animator animator = Anim;
            if (animator != null) animator.SetBool(StareHoldHash, false);
        }

        [ClientRpc]
        private void CallDistantClientRpc()
        {
            // This is skipped while any action audio owns the creature.
            if (!isEnemyDead && AudioAction == -1) PlayVoice(audio != null ? Pick(audio.CallDistant, audio.CallDistant2) : null);
        }

        /// <summary>
        /// Returns b when a is missing, a when b is missing, null when both are missing, and
        /// otherwise either one with equal chance.
        /// </summary>
        private static AudioClip Pick(AudioClip a, AudioClip b)
        {
            // A missing variant carries the selected chance to the present call instead of silencing the distant call.
            if (a == null) return b;
            return b != null && UnityEngine.Random.value < 0.5f ? b : a;
        }
        /// <summary>
        /// Hit plays only from locomotion and leaves audio and other triggers alone, so it never
        /// interrupts a running action. Every other action restarts action audio and clears all
        /// triggers first so only the new one is pending.
        /// </summary>
        private void SetActionTrigger(ModerAction action)
        {
            if (action == ModerAction.Hit)
            {
                if (AnimatorInLocomotion()) Anim.SetTrigger(ActionTriggers[(int)action]);
                return;
            }
            BeginActionAudioLocal(action);
            Animator animator = Anim;
            if (animator == null) return;
            for (int i = 0; i < ActionTriggers.Length; i++) animator.ResetTrigger(ActionTriggers[i]);
            animator.SetTrigger(ActionTriggers[(int)action]);
        }

        /// <summary>
        /// Restores a behaviour index of 0 to 7, then replays the server's active action at its
        /// elapsed server time. A 2 s action joined 0.5 s late plays at normalized time 0.25 with a
        /// 1.5 s audio window. Actions already over are skipped. Stare keeps no duration, so it
        /// resumes mid-rise or jumps straight to the hold.
        /// </summary>
        private void ApplySpawnSnapshot()
        {
            int behaviour = _behaviourIndex.Value;
            if (behaviour >= 0 && behaviour < 8) SwitchToBehaviourStateOnLocalClient(behaviour);
            int action = _activeAction.Value; Animator animator = Anim;
            if (action < 0 || action >= ActionStateHashes.Length || animator == null || isEnemyDead) return;
            // Clamped at zero so clock skew can't produce a negative offset.
            float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - _activeActionStart.Value));
            if (action == (int)ModerAction.Stare)
            {
                BeginActionAudioLocal(ModerAction.Stare); _stareDroneLocal = true; _stareLowerStart = float.NegativeInfinity;
                _lookPlayer = VictimRpc.FromSlot(ModerLookLogic.JoinLookSlot(true, _stareLookSlot.Value));
                animator.SetBool(StareHoldHash, true);
                float riseSeconds = Seconds(StareUpFrames);
                if (elapsed < riseSeconds) animator.Play(ActionStateHashes[action], 0, elapsed / riseSeconds);
                else animator.Play(StareHoldStateHash, 0, 0f);
                return;
            }
            float duration = Seconds(ActionFrames[action]);
            if (elapsed >= duration) return;
            BeginActionAudioLocal((ModerAction)action, elapsed);
            // The door bed and the rip are rebuilt at the offset, and a rip already past its open
            // frame is finished at once because its open event won't fire on this client.
            if (action == (int)ModerAction.Door) ResumeDoorBedLocal(elapsed);
            if (action == (int)ModerAction.Door && _doorRipSnapshotId.Value != 0)
            {
                BeginDoorRipLocal(_doorRipSnapshotRoot.Value, _doorRipSnapshotYaw.Value, _doorRipSnapshotId.Value, elapsed);
                if (elapsed >= Seconds(DoorOpenFrame)) FinishDoorRipLocal(_doorRipSnapshotId.Value);
            }
            animator.Play(ActionStateHashes[action], 0, elapsed / duration);
            // A throw joined after its pickup frame restores the hand flag that the missed pickup
            // event would have set.
            if (action == (int)ModerAction.Throw && elapsed >= Seconds(ThrowPickupFrame) && HeldPlayerIndex.Value >= 0) _victimOnHand = true;
        }

        private void UpdatePresentation()
        {
            // Retried on each call until all four sources configure. The non-short-circuit & in
            // RouteAudio makes every source be tried each time.
            if (!_audioRouted) _audioRouted = RouteAudio();
            TrackStateLocal();
            UpdateAnimatorLocomotion();
            bool charge = !isEnemyDead && State == ModerState.Charge;
            SetColliderEnabled(antlerTriggerL, charge);
            SetColliderEnabled(antlerTriggerR, charge);
            UpdateDoorRipLocal();
            UpdateLoopAudio();
            ReconcilePins();
        }

        /// <summary>
        /// A mood change re-arms the alert. The first observed state, with _seenState below zero,
        /// is only recorded. Within a calm mood (0 or 1), the alert plays once on entering Chase or
        /// Charge. Going Chase → Grab → Chase keeps the flag, so the second entry roars instead.
        /// Any other state clears the flag.
        /// </summary>
        private void TrackStateLocal()
        {
            int mood = Mood.Value;
            if (mood != _seenAudioMood) { _seenAudioMood = mood; _alertPlayed = false; }
            int state = currentBehaviourStateIndex;
            if (state == _seenState) return;
            bool first = _seenState < 0;
            int previous = _seenState;
            _seenState = state;
            ModerState current = (ModerState)state;
            // Release any sticky look before present-body gates.
            if (current != ModerState.Stare)
            {
                _lookPlayer = null; _stareLowerStart = float.NegativeInfinity;
                if (previous == (int)ModerState.Stare) { _stareDroneLocal = false; if (_audioAction == (int)ModerAction.Stare) { _audioAction = -1; _audioActionUntil = float.NegativeInfinity; } }
            }
            bool calm = mood == 0 || mood == 1;
            bool hostile = current == ModerState.Chase || current == ModerState.Charge;
            if (!calm || (!hostile && current != ModerState.Grab)) _alertPlayed = false;
            bool alert = calm && hostile && !_alertPlayed;
            if (calm && (hostile || (first && current == ModerState.Grab))) _alertPlayed = true;
            // Neither the first observation nor a state change during action audio voices
            // anything.
            if (first || isEnemyDead || AudioAction != -1) return;
            switch (current)
            {
                case ModerState.Chase: case ModerState.Charge:
                    PlayVoice(audio == null ? null : alert && audio.Alert != null ? audio.Alert : Pick(audio.RoarClose, audio.RoarClose2)); break;
                case ModerState.Flee: PlayVoice(audio != null ? audio.FleeSnort : null); break;
            }
        }

        /// <summary>
        /// When the creature is idle but turning faster than 15°/s and a shuffle is allowed, a walk
        /// at PivotMoveSpeed is played so turning in place is animated.
        /// </summary>
        private void UpdateAnimatorLocomotion()
        {
            Animator animator = Anim;
            if (animator == null) return;
            float speed = ObservedSpeed();
            float yawRate = ObservedYawRate();
            bool moving = speed > MovingSpeedThreshold && !isEnemyDead && !_doorRipLocal;
            ModerLocomotion locomotion = ModerMoodLogic.LocomotionFor(State, moving);
            float moveSpeed;
            if (locomotion == ModerLocomotion.Idle && Mathf.Abs(yawRate) > 15f && CanPivotShuffle())
            {
                locomotion = ModerLocomotion.Walk;
                moveSpeed = PivotMoveSpeed;
            }
            else moveSpeed = ModerMoodLogic.MoveSpeedParameter(locomotion, speed);
            animator.SetInteger(LocomotionHash, (int)locomotion);
            animator.SetFloat(MoveSpeedHash, moveSpeed);
        }

        private bool CanPivotShuffle()
        {
            // No shuffle during a door rip, any server action, or while the turn logic suppresses
            // it.
            if (isEnemyDead || _doorRipLocal || _activeAction.Value != -1 || _turn.SuppressShuffle) return false;
            switch (State)
            {
                case ModerState.Wander: case ModerState.Stalk: case ModerState.Chase:
                case ModerState.Siege: case ModerState.Flee: return true;
                default: return false;
            }
        }

        /// <summary>
        /// A frame's yaw change above MaxObservedYawRate is read as a snap and counted as 0. The
        /// result is smoothed by 1 - exp(-12·dt); at 60 fps that is about 0.18 per frame,
        /// independent of frame rate.
        /// </summary>
        private float ObservedYawRate()
        {
            float yaw = transform.eulerAngles.y, dt = Time.deltaTime, raw = 0f;
            if (_hasLastYaw && dt > 0f)
            {
                raw = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
                if (Mathf.Abs(raw) > MaxObservedYawRate) raw = 0f;
            }
            _lastYaw = yaw; _hasLastYaw = true;
            _yawRate = Mathf.Lerp(_yawRate, raw, 1f - Mathf.Exp(-12f * dt));
            return _yawRate;
        }

        /// <summary>
        /// The owner reads agent velocity. Other clients derive speed from horizontal movement:
        /// 0.05 units in 1/60 s is 3 units/s, smoothed by 1 - exp(-8·dt). The last position is
        /// stored even on the owner, so a later switch to the remote path doesn't see a stale jump.
        /// </summary>
        private float ObservedSpeed()
        {
            Vector3 position = transform.position, delta = _hasLocomotionPosition ? position - _lastLocomotionPosition : Vector3.zero;
            delta.y = 0f; _lastLocomotionPosition = position; _hasLocomotionPosition = true;
            if (IsOwner) return agent != null && agent.enabled ? agent.velocity.magnitude : 0f;
            float raw = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
            if (raw > 30f) raw = 0f; // Ignore teleport/late-join position jumps.
            _remoteSpeed = Mathf.Lerp(_remoteSpeed, raw, 1f - Mathf.Exp(-8f * Time.deltaTime));
            return _remoteSpeed;
        }

        /// <summary>
        /// The local door-rip and stare flags win first, then the local audio window, then the
        /// server action while inside its frame duration. A server Stare counts until it is
        /// cleared. -1 means free.
        /// </summary>
        private int AudioAction
        {
            get
            {
                if (_doorRipLocal) return (int)ModerAction.Door;
                if (_stareDroneLocal) return (int)ModerAction.Stare;
                if (Time.time < _audioActionUntil) return _audioAction;
                int action = _activeAction.Value;
                if (action < 0 || action >= ActionFrames.Length || NetworkManager == null) return -1;
                if (action == (int)ModerAction.Stare) return action;
                return NetworkManager.ServerTime.Time - _activeActionStart.Value < Seconds(ActionFrames[action]) ? action : -1;
            }
        }
        /// <summary>
        /// The window covers the remaining duration: a 1.2 s action joined 0.4 s late gets 0.8 s.
        /// Stare is unbounded until the hold ends or the state changes.
        /// </summary>
        private void BeginActionAudioLocal(ModerAction action, float elapsed = 0f)
        {
            StopAllAudio();
            _audioAction = (int)action;
            _audioActionUntil = action == ModerAction.Stare
                ? float.PositiveInfinity
                : Time.time + Mathf.Max(0f, Seconds(ActionFrames[(int)action]) - elapsed);
        }

        /// <summary>
        /// Resumes the rip clip at the joined offset, unless the clip would already have finished.
        /// </summary>
        private void ResumeDoorBedLocal(float elapsed)
        {
            AudioClip clip = audio != null ? audio.DoorRip : null;
            if (creatureSFX == null || clip == null || elapsed >= clip.length) return;
            creatureSFX.clip = clip;
            creatureSFX.loop = false;
            creatureSFX.time = elapsed;
            creatureSFX.Play();
        }

        /// <summary>
        /// The drone plays during a held stare, and the breath loop at BreathLoopVolume while
        /// wandering with no action; otherwise nothing. A one-shot still playing is never replaced,
        /// and a one-shot is never swapped for silence, so loops wait for one-shots to end.
        /// </summary>
        private void UpdateLoopAudio()
        {
            if (creatureSFX == null) return;
            AudioClip wanted = null; float volume = 1f; ModerAudio a = audio;
            if (a != null && !isEnemyDead)
            {
                if (_stareDroneLocal && AudioAction == (int)ModerAction.Stare) wanted = a.StareDrone;
                else if (State == ModerState.Wander && AudioAction == -1) { wanted = a.BreathLoop; volume = BreathLoopVolume; }
            }
            if (creatureSFX.clip == wanted) return;
            if (!creatureSFX.loop && (wanted == null || creatureSFX.isPlaying)) return;
            StopLoopAudio();
            creatureSFX.clip = wanted;
            creatureSFX.loop = wanted != null;
            creatureSFX.volume = wanted != null ? volume : 1f;
            if (wanted != null) creatureSFX.Play();
        }

        private bool RouteAudio()
        {
            return CreatureAudioSetup.ConfigureSpatial(creatureSFX, spatial: true) &
                CreatureAudioSetup.ConfigureSpatial(creatureVoice, spatial: true) &
                CreatureAudioSetup.ConfigureSpatial(footsteps, spatial: true) &
                CreatureAudioSetup.ConfigureSpatial(footstepBass, spatial: true);
        }

        /// <summary>
        /// Blocked during the door action so the rip audio isn't cut off. Any loop is stopped first
        /// so drone or breath can't overlap the effect.
        /// </summary>
        private void PlaySfx(AudioClip clip)
        {
            if (isEnemyDead || AudioAction == (int)ModerAction.Door || creatureSFX == null || clip == null) return;
            StopLoopAudio();
            CreatureAudioSetup.TransmitOneShot(creatureSFX, clip);
        }

        /// <summary>
        /// Unlike PlaySfx, this has no door gate, since these are the door's own sounds.
        /// </summary>
        private void PlayDoorSfx(AudioClip clip)
        {
            if (isEnemyDead || creatureSFX == null || clip == null) return;
            StopLoopAudio();
            CreatureAudioSetup.TransmitOneShot(creatureSFX, clip);
        }

        private void PlayVoice(AudioClip clip)
        {
            // The voice is muted during the door action so the rip stays audible.
            if (isEnemyDead || AudioAction == (int)ModerAction.Door) return;
            CreatureAudioSetup.TransmitOneShot(creatureVoice, clip);
        }

        private void PlayHurtAudioLocal() => PlayVoice(audio != null ? audio.Hurt : null);

        /// <summary>
        /// Clears all sources first, and ignores the dead check so the death cry plays.
        /// </summary>
        private void PlayDeathAudioLocal()
        {
            StopAllAudio();
            CreatureAudioSetup.TransmitOneShot(creatureVoice, audio != null ? audio.Death : null);
        }

        /// <summary>
        /// Touches only a looping clip, leaving one-shots to finish, and restores volume 1 after a
        /// quieter breath loop.
        /// </summary>
        private void StopLoopAudio()
        {
            if (creatureSFX == null || !creatureSFX.loop) return;
            creatureSFX.Stop();
            creatureSFX.clip = null;
            creatureSFX.loop = false;
            creatureSFX.volume = 1f;
        }
        private void StopAllAudio()
        {
            if (creatureSFX != null) { creatureSFX.Stop(); creatureSFX.clip = null; creatureSFX.loop = false; creatureSFX.volume = 1f; }
            if (creatureVoice != null) creatureVoice.Stop();
            if (footsteps != null) footsteps.Stop();
            if (footstepBass != null) footstepBass.Stop();
        }
    }
}
