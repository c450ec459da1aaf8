/*
 * Declares the server-written network state, local timers and pin arrays of the enemy, and
 * implements the threat-query interface from that state. It also makes the enemy strike back at
 * other enemies that bump into it, and runs a turn-in-place system. The server decides turns in
 * TurnHoldsFacing, starts them locally and broadcasts them through TurnClientRpc with a byte
 * serial, so a later cancel (direction 0) only stops the matching turn. Every peer then drives its
 * own turn from LateUpdate: it samples the Animator, steps the shared _turn presenter, rotates the
 * root and offsets the model until the turn ends.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using ObnoTec.Shared;

namespace DalteBex.AI
{
    public sealed partial class ModerAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// Sound set for this enemy; the retaliation RPC reads its AntlerHit clip and falls back to
        /// null when the set is missing.
        /// </summary>
        [SerializeField]
        private ModerAudio audio = new();

        /// <summary>
        /// The networked values here are written only by the server and readable by every peer, so
        /// clients observe them but never change them.
        /// </summary>
        internal readonly NetworkVariable<int> Mood = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        internal readonly NetworkVariable<int> HeldPlayerIndex = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        internal readonly NetworkVariable<int> PinnedBodiesMask = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _pinnedPlayerLeft = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _pinnedPlayerRight = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _behaviourIndex = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// The turn code treats -1 as "no action running"; any other value is passed to
        /// ModerTurnLogic as an active action, which affects both starting and interrupting turns.
        /// </summary>
        private readonly NetworkVariable<int> _activeAction = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> _activeActionStart = new(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _stareLookSlot = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly ServerOwnershipGuard _ownership = new();

        private ModerPlayer _approachPlayer = ModerPlayer.None;
        /// <summary>
        /// Timestamps start at negative infinity so that the first "now minus last" elapsed-time
        /// check always passes.
        /// </summary>
        private float _lastRollTime = float.NegativeInfinity;
        private ModerPlayer _thrown = ModerPlayer.None;
        private float _lastCallTime = float.NegativeInfinity;
        private ModerQuarry _quarry = ModerQuarry.None;
        private Vector3[] _ringPoints = Array.Empty<Vector3>();
        private ModerFlatPoint[] _ringFlat = Array.Empty<ModerFlatPoint>();
        private int _ringIndex = -1;
        private int _lastVigilLandmark = -1;
        private float _lastNoiseInvestigation = float.NegativeInfinity;
        private int _legLandmark = -1;
        private int _vigilNext = -1;
        private readonly int[] _eventMarks = new int[12];
        private int _seenState = -1;
        private int _audioAction = -1;
        private float _audioActionUntil = float.NegativeInfinity;
        private int _seenAudioMood = int.MinValue;
        private float _stareLowerStart = float.NegativeInfinity;
        private float _shipDoorSearchedAt = float.NegativeInfinity;
        private ModerPlayer _shipQuarry = ModerPlayer.None;
        private readonly NetworkVariable<Vector3> _doorRipSnapshotRoot = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _doorRipSnapshotYaw = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _doorRipSnapshotId = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Set by NoteEnemyHit; OnCollideWithEnemy passes it to ModerThreatLogic.ShouldRetaliate,
        /// so retaliation depends on having been hit recently.
        /// </summary>
        private float _lastEnemyHitTime = float.NegativeInfinity;
        private float _lastEnemyHitVoiceTime = float.NegativeInfinity;
        /// <summary>
        /// Per-enemy retaliation cooldowns, keyed by the colliding enemy's Unity instance ID.
        /// </summary>
        private readonly Dictionary<int, float> _retaliationTimes = new();
        /// <summary>
        /// TurnHoldsFacing refuses a new turn until the Hit action's length (ActionFrames[6], 30
        /// frames, through Seconds) plus 0.1 s has passed since this time.
        /// </summary>
        private float _lastFlinchTime = float.NegativeInfinity;

        private readonly ModerTurnPresenter _turn = new();

        /// <summary>
        /// Parallel two-entry arrays: entry i of each array describes the same pin slot.
        /// </summary>
        private readonly int[] _pinSlot = new[] { -1, -1 };
        private readonly DeadBodyInfo[] _pinBody = new DeadBodyInfo[2];
        private readonly Transform[] _pinSocket = new Transform[2];
        private readonly bool[] _pinAttached = new bool[2];
        private readonly bool[] _pinClosed = new bool[2];
        private readonly float[] _pinDeadline = new float[2];

        int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition) => CurrentThreatLevel;
        int IVisibleThreat.GetInterestLevel() => 0;

        Transform IVisibleThreat.GetThreatLookTransform() => eye != null ? eye : transform;
        Transform IVisibleThreat.GetThreatTransform() => transform;
        /// <summary>
        /// Only the owner runs the NavMeshAgent, so other peers report zero velocity.
        /// </summary>
        Vector3 IVisibleThreat.GetThreatVelocity() => IsOwner && agent != null ? agent.velocity : Vector3.zero;
        /// <summary>
        /// Non-owners use the replicated _remoteSpeed; the enemy counts as moving once the speed
        /// reaches MovingSpeedThreshold.
        /// </summary>
        float IVisibleThreat.GetVisibility() { float s = IsOwner ? AgentSpeed() : _remoteSpeed; return ModerThreatLogic.Visibility(isEnemyDead, CurrentThreatLevel, s >= MovingSpeedThreshold); }
        int IVisibleThreat.SendSpecialBehaviour(int id) => 0;
        GrabbableObject IVisibleThreat.GetHeldObject() => null;
        bool IVisibleThreat.IsThreatDead() => isEnemyDead;

        private void InstallThreatColliders()
        {
            // includeInactive is true, so collision detectors on disabled children are bound too.
            foreach (var detect in GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                // Skips detectors that belong to another enemy script and those that already carry
                // a ModerThreatCollider, so repeated calls add no duplicates.
                if (detect.mainScript != this || detect.GetComponent<ModerThreatCollider>() != null)
                    continue;
                detect.gameObject.AddComponent<ModerThreatCollider>().Bind(this);
            }
        }

        // ---------------------------------------------------------------- combat / retaliation ---

        private void NoteEnemyHit(int force, bool voice)
        {
            // The hit time is always recorded, even when the hurt sound is suppressed by the voice
            // cooldown.
            float now = Time.time;
            _lastEnemyHitTime = now;
            if (voice && ModerThreatLogic.ShouldVoiceEnemyHit(_lastEnemyHitVoiceTime, now))
            {
                _lastEnemyHitVoiceTime = now;
                PlayHurtAudioLocal();
            }
            if (Verbose)
                Plugin.Log?.LogInfo($"[ModerAI] Hit by an enemy for {force}{(voice ? " (invulnerable)" : "")}.");
        }

        /// <summary>
        /// Retaliates against an enemy that collides with it while a recent hit allows it.
        /// Server only; each colliding enemy has its own cooldown.
        /// </summary>
        public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
        {
            try
            {
                base.OnCollideWithEnemy(other, collidedEnemy);
                // Retaliation is decided only on the server, and never against dead enemies or
                // another ModerAI.
                if (!IsServer || isEnemyDead || collidedEnemy == null || collidedEnemy.isEnemyDead || collidedEnemy is ModerAI)
                    return;

                float now = Time.time;
                int id = collidedEnemy.GetInstanceID();
                // An enemy seen for the first time has no cooldown yet.
                if (!_retaliationTimes.TryGetValue(id, out float last))
                    last = float.NegativeInfinity;
                if (!ModerThreatLogic.ShouldRetaliate(_lastEnemyHitTime, now, last, RetaliationBlocked))
                    return;
                // The cooldown is stored before Retaliate runs, so a throw inside it still counts
                // this collision.
                _retaliationTimes[id] = now;
                Retaliate(collidedEnemy);
            }
            catch (Exception e)
            {
                // Exceptions are logged instead of escaping the collision callback.
                Plugin.Log?.LogError($"[ModerAI] OnCollideWithEnemy failed: {e}");
            }
        }

        private void Retaliate(EnemyAI enemy)
        {
            Vector3 dir = (enemy.transform.position - transform.position);
            // The direction is flattened to the horizontal plane. When the two positions are
            // nearly the same (squared distance at most 0.0001, about 1 cm), forward is used
            // instead of normalizing a near-zero vector.
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            enemy.HitEnemyOnLocalClient(2, dir, null, true);
            // Plays the antler sound on every client, because the hit itself is applied only here
            // on the server.
            AntlerRetaliationClientRpc();
            // Face the target for ~1s, then the turn machine owns facing again.
            _retaliationFaceEnemy = enemy;
            _retaliationFacePlayer = null;
            // FaceRetaliationTarget keeps turning towards the enemy until this time; clearing the
            // player target makes the enemy the only one.
            _retaliationFaceUntil = Time.time + 1.0f;
            if (Verbose)
            {
                string name = enemy.enemyType != null ? enemy.enemyType.enemyName : null;
                Plugin.Log?.LogInfo($"[ModerAI] Antler retaliation: HitEnemy(2) on {name} #{enemy.thisEnemyIndex}.");
            }
        }

        [ClientRpc]
        private void AntlerRetaliationClientRpc()
        {
            PlaySfx(audio != null ? audio.AntlerHit : null);
        }

        // Face the current retaliation target while the retaliation window is open.
        private void FaceRetaliationTarget()
        {
            // The window closes when it expires, when retaliation is blocked or when the target
            // dies; both targets are cleared so nothing stale is kept.
            if (Time.time > _retaliationFaceUntil || RetaliationBlocked
                || (_retaliationFacePlayer != null && _retaliationFacePlayer.isPlayerDead)
                || (_retaliationFaceEnemy != null && _retaliationFaceEnemy.isEnemyDead))
            {
                _retaliationFacePlayer = null;
                _retaliationFaceEnemy = null;
                return;
            }
            // A player target takes precedence over an enemy target.
            if (_retaliationFacePlayer != null)
            {
                FaceTowards(_retaliationFacePlayer.transform.position);
                return;
            }
            if (_retaliationFaceEnemy != null)
                FaceTowards(_retaliationFaceEnemy.transform.position);
        }

        // ---------------------------------------------------------------- turning ---

        private bool TurnHoldsFacing(Quaternion wanted)
        {
            // Clients never start turns; they only follow TurnClientRpc.
            if (!IsServer)
                return false;
            float wantedYaw = wanted.eulerAngles.y;
            // While a turn is already rotating the root, only the wanted yaw is updated.
            // UpdateTurnLocal compares it with the start yaw to decide whether to interrupt, and
            // true tells the caller that facing is handled.
            if (_turn.OwnsRootYaw)
            {
                _turnWantedYaw = wantedYaw;
                return true;
            }
            if (Time.time - _lastFlinchTime < Seconds(ActionFrames[6]) + 0.1f)
                return false;

            // DeltaAngle gives the signed shortest difference, e.g. current 350° and wanted 10°
            // give +20. ChooseTurn returns 1 for right, -1 for left, or 0 for no turn.
            sbyte direction = ModerTurnLogic.ChooseTurn(
                Mathf.DeltaAngle(transform.eulerAngles.y, wantedYaw),
                AgentSpeed(),
                !isEnemyDead,
                _doorRipLocal,
                _activeAction.Value != -1,
                TurnAllowedIn(State),
                AnimatorIdleSteady(),
                Time.time - _turn.LastTurnEndTime);
            if (direction == 0)
                return false;

            // The serial wraps from 255 to 0 because of the byte cast.
            byte serial = (byte)(_turnSerial + 1);
            // The serial and start values are committed only if the local Animator accepted the
            // turn, so clients never hear of a turn the server failed to begin.
            if (!BeginTurnLocal(direction, serial))
                return false;
            _turnSerial = serial;
            _turnStartState = State;
            _turnStartWantedYaw = wantedYaw;
            _turnWantedYaw = wantedYaw;
            // Broadcasts the turn together with its serial so that a later cancel can name this
            // exact turn.
            TurnClientRpc(direction, serial);
            if (Verbose)
                Plugin.Log?.LogInfo($"[ModerAI] Turn {serial} {(direction > 0 ? "right" : "left")} in {State}.");
            return true;
        }

        [ClientRpc]
        private void TurnClientRpc(sbyte direction, byte serial)
        {
            // Direction 0 encodes a cancel of the turn that carries this serial.
            if (direction == 0)
            {
                CancelTurnLocal(serial);
                return;
            }
            // Any value other than 1 or -1 is ignored, and dead enemies start no turns.
            if (!isEnemyDead && (direction == 1 || direction == -1))
                BeginTurnLocal(direction, serial);
        }

        private bool BeginTurnLocal(sbyte direction, byte serial)
        {
            Animator anim = Anim;
            // If _turn.Begin refuses the turn, the Animator triggers are left untouched.
            if (anim == null || !_turn.Begin(direction, serial, transform.eulerAngles.y, Time.time))
                return false;
            bool right = direction == 1;
            // The stop trigger and the opposite trigger are cleared first so a stale one cannot
            // fire after the new turn starts.
            anim.ResetTrigger(TurnStopTrigger);
            anim.ResetTrigger(right ? TurnLTrigger : TurnRTrigger);
            anim.SetTrigger(right ? TurnRTrigger : TurnLTrigger);
            return true;
        }

        private bool CancelTurnLocal(byte serial)
        {
            // Nothing happens unless _turn.Cancel accepts the serial; only then is TurnStop set.
            if (!_turn.Cancel(serial, Time.time))
                return false;
            Animator anim = Anim;
            if (anim != null)
                anim.SetTrigger(TurnStopTrigger);
            return true;
        }

        private void LateUpdate()
        {
            // The posed flag lets one more pass run after a turn ends, so the model rotation is
            // put back to identity.
            if (!_turn.Active && !_turnModelPosed)
                return;
            try
            {
                UpdateTurnLocal();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[ModerAI] LateUpdate failed: {e}");
            }
        }

        private void UpdateTurnLocal()
        {
            Animator anim = Anim;
            if (anim == null)
            {
                // Without an Animator no turn can be sampled, so all turn state is dropped.
                _turn.Reset();
                _turnModelPosed = false;
                return;
            }

            if (_turn.Active)
            {
                bool doorRip = _doorRipLocal;
                // The server interrupts only outside a door rip and while the turn owns root yaw,
                // and it tells clients only when the local cancel succeeded.
                if (IsServer && !doorRip && _turn.OwnsRootYaw
                    && ModerTurnLogic.ShouldInterrupt(_turnStartWantedYaw, _turnWantedYaw, State != _turnStartState,
                        !isEnemyDead, _activeAction.Value != -1, AgentSpeed())
                    && CancelTurnLocal(_turn.Serial))
                {
                    TurnClientRpc(0, _turn.Serial);
                }

                ModerTurnSample sample = SampleTurn(anim);
                // The presenter advances from the Animator sample and yields this frame's root
                // rotation, trigger reset and abort flags.
                _turn.Step(in sample, transform.eulerAngles.y, Time.time, IsServer, doorRip);
                if (_turn.RootYawDelta != 0f)
                    transform.Rotate(0f, _turn.RootYawDelta, 0f, Space.World);
                if (_turn.ResetTriggers)
                    ResetTurnTriggers(anim);
                if (_turn.Aborted && Verbose)
                    Plugin.Log?.LogInfo($"[ModerAI] Turn {_turn.Serial} dropped: the Animator never entered it.");
            }

            if (_turn.Active)
            {
                // While turning, the animated model carries a yaw offset relative to the root;
                // when the turn ends it is reset to identity.
                anim.transform.localRotation = Quaternion.Euler(0f, _turn.ModelYawOffset, 0f);
                _turnModelPosed = true;
                return;
            }
            anim.transform.localRotation = Quaternion.identity;
            _turnModelPosed = false;
        }

        private ModerTurnSample SampleTurn(Animator anim)
        {
            // The Animator state hash to match depends on the turn direction: 1 means TurnR,
            // otherwise TurnL.
            int turnHash = _turn.Direction == 1 ? TurnRStateHash : TurnLStateHash;
            AnimatorStateInfo current = anim.GetCurrentAnimatorStateInfo(0);
            bool inCurrent = current.fullPathHash == turnHash;
            bool inTransition = anim.IsInTransition(0);
            bool inNext = false;
            // The turn progress is the normalized time of the turn state, or 0 while the Animator
            // is not in it. During a transition the next state's time is used when the next state
            // is the turn.
            float turnTime = inCurrent ? current.normalizedTime : 0f;
            float transitionTime = 0f;
            if (inTransition)
            {
                AnimatorStateInfo next = anim.GetNextAnimatorStateInfo(0);
                inNext = next.fullPathHash == turnHash;
                if (inNext)
                    turnTime = next.normalizedTime;
                transitionTime = anim.GetAnimatorTransitionInfo(0).normalizedTime;
            }
            return new ModerTurnSample(inCurrent, inNext, inTransition, turnTime, transitionTime);
        }

        private static void ResetTurnTriggers(Animator anim)
        {
            anim.ResetTrigger(TurnLTrigger);
            anim.ResetTrigger(TurnRTrigger);
            anim.ResetTrigger(TurnStopTrigger);
        }

        private void ResetTurnLocal()
        {
            _turn.Reset();
            Animator anim = Anim;
            if (_turnModelPosed && anim != null)
                anim.transform.localRotation = Quaternion.identity;
            _turnModelPosed = false;
        }

        private bool AnimatorIdleSteady()
        {
            Animator anim = Anim;
            // The Animator counts as steady only when it is active, not transitioning, and in the
            // Idle state inside the Locomotion sub-state machine.
            if (anim != null && anim.isActiveAndEnabled && !anim.IsInTransition(0))
                return anim.GetCurrentAnimatorStateInfo(0).fullPathHash == IdleStateHash;
            return false;
        }

        // ---------------------------------------------------------------- model animation ---

        private static readonly int LocomotionHash = Animator.StringToHash("Locomotion");
        private static readonly int MoveSpeedHash = Animator.StringToHash("MoveSpeed");
        private static readonly int StareHoldHash = Animator.StringToHash("StareHold");

        /// <summary>
        /// ActionTriggers, ActionStateHashes and ActionFrames are parallel arrays: index i in each
        /// describes the same action, with seven entries, and index 6 is Hit.
        /// </summary>
        private static readonly int[] ActionTriggers =
        {
            Animator.StringToHash("Grab"), Animator.StringToHash("LiftCrush"),
            Animator.StringToHash("Throw"), Animator.StringToHash("AntlerHit"), Animator.StringToHash("DoorRip"),
            Animator.StringToHash("Stare"), Animator.StringToHash("Hit"),
        };
        private static readonly int[] ActionStateHashes =
        {
            Animator.StringToHash("Base Layer.Grab"), Animator.StringToHash("Base Layer.LiftCrush"),
            Animator.StringToHash("Base Layer.Throw"), Animator.StringToHash("Base Layer.AntlerHit"), Animator.StringToHash("Base Layer.DoorRip"),
            Animator.StringToHash("Base Layer.StareUp"), Animator.StringToHash("Base Layer.Hit"),
        };
        /// <summary>
        /// Action lengths in frames; they are turned into seconds through Seconds, as the flinch
        /// check does with index 6.
        /// </summary>
        private static readonly int[] ActionFrames = { 72, 270, 96, 36, 300, 180, 30 };

        private static readonly int StareHoldStateHash = Animator.StringToHash("Base Layer.StareHold");
        private static readonly int IdleStateHash = Animator.StringToHash("Base Layer.Locomotion.Idle");
        private static readonly int StareUpStateHash = Animator.StringToHash("Base Layer.StareUp");
        private static readonly int StareDownStateHash = Animator.StringToHash("Base Layer.StareDown");

        private static readonly int TurnLTrigger = Animator.StringToHash("TurnL");
        private static readonly int TurnRTrigger = Animator.StringToHash("TurnR");
        private static readonly int TurnStopTrigger = Animator.StringToHash("TurnStop");
        private static readonly int TurnLStateHash = Animator.StringToHash("Base Layer.TurnL");
        private static readonly int TurnRStateHash = Animator.StringToHash("Base Layer.TurnR");

        /// <summary>
        /// Returns zero when the agent is missing or disabled, so speed checks treat the enemy as
        /// still.
        /// </summary>
        private float AgentSpeed() => agent != null && agent.enabled ? agent.velocity.magnitude : 0f;

        /// <summary>
        /// Turns may only start in these four states; every other state blocks them through
        /// ChooseTurn.
        /// </summary>
        private static bool TurnAllowedIn(ModerState state) =>
            state is ModerState.Spawn or ModerState.Watch
                or ModerState.Chase or ModerState.Flee;
    }
}
