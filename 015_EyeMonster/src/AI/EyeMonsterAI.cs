/*
 * Runs a networked eye creature's behaviour and its presentation. On the server, DoAIInterval
 * samples who is staring at the eye and who is shining a light on it, and feeds those samples to a
 * reaction brain. The events that brain raises then drive the switches between roaming, watching,
 * chasing, attacking, blinded and retreating. The server publishes the state, the reaction and the
 * lit flag through NetworkVariables and ClientRpcs. Every peer then drives the walk and gait
 * animator parameters, eyelid closure, eye look-at, light-scare flinch and death-pose freeze from
 * Update and LateUpdate. Audio cues are picked on the server and played by RPC, and a bite's hit
 * cue is held as a pending record until the victim's client confirms the damage landed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using EyeMonster.Utils;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using ObnoTec.Shared;

namespace EyeMonster.AI
{
    /// <summary>
    /// Builds on the base EnemyAI fields it reads and writes directly (agent, targetPlayer,
    /// currentBehaviourStateIndex, creatureAnimator, eye, enemyHP), so all behaviour here sits on
    /// top of the base update and AI-interval loops.
    /// </summary>
    public class EyeMonsterAI : EnemyAI
    {
        /// <summary>
        /// Holds the nav-mesh edge observations that TickCornerClearanceEdge records each AI
        /// interval and that TickCornerClearance reads each frame; it is cleared whenever corner
        /// clearance stops applying, so a stale edge never steers the agent.
        /// </summary>
        private EyeCornerMemory _cornerMemory;

        /// <summary>
        /// Behaviour state indices, used as indices into the base enemyBehaviourStates array and
        /// mirrored into _networkState; OnNetworkSpawn bounds-checks a received value against that
        /// array, so these must stay within its length and in its order.
        /// </summary>
        public const int StateRoaming = 0;
        public const int StateWatching = 1;
        public const int StateChasing = 2;
        public const int StateAttacking = 3;
        public const int StateBlinded = 4;
        public const int StateRetreating = 5;

        [Header("Exclusive audio")] public AudioClip[] idleClips;
        public AudioClip[] vocalClips;
        public AudioClip[] playerHitClips;
        public AudioClip[] runStepClips;
        public AudioSource exclusiveAudioSource;

        [Header("Cosmetics")] public EyeMonsterSlimeTrail slimeTrail;

        [Header("Footstep audio")] public AudioSource footstepAudioSource;

        /// <summary>
        /// The integer value of each cue is sent over PlayAudioCueClientRpc and indexes
        /// _lastAudioIndices; CreateLastAudioIndices sizes that array from Death, so Death has to
        /// remain the last member.
        /// </summary>
        private enum AudioCue
        {
            Idle,
            Vocal,
            PlayerHit,
            Step,
            Mad,
            LightScare,
            Attack,
            Aggro,
            Death
        }

        /// <summary>
        /// A bite the server has sent to the victim's client, held until that client calls
        /// ConfirmHitServerRpc with the same Id within HitConfirmationWindowSeconds; only then is
        /// the hit cue relayed to the other peers.
        /// </summary>
        private struct PendingHit
        {
            public int Id;
            public ulong VictimClientId;
            public int ClipIndex;
            public double ServerTime;
            public bool Active;
        }

        /// <summary>
        /// Closure values run from 0 (lids at their open pose) to 1 (lids at their closed pose):
        /// 0.24 while roaming undisturbed, 0.72 while a light is on the eye. Each smooth time is
        /// the SmoothDamp time constant used to move toward whichever target applies.
        /// </summary>
        private const float PassiveEyelidClosure = 0.24f;
        private const float FlashlightEyelidClosure = 0.72f;
        private const float PassiveEyelidSmoothTime = 0.42f;
        private const float RevealEyelidSmoothTime = 0.24f;
        private const float FlashlightEyelidSmoothTime = 0.16f;
        private const float DeathEyelidSmoothTime = 0.13f;
        /// <summary>
        /// The next idle cue is scheduled a uniformly random 7.5 to 14 seconds ahead, so idle
        /// sounds never line up into a fixed rhythm.
        /// </summary>
        private const float IdleAudioMinSeconds = 7.5f;
        private const float IdleAudioMaxSeconds = 14.0f;
        private const string StunnedParameter = "stunned";
        private const float BiteForce = 12.0f;
        /// <summary>
        /// The reaction brain is never stepped by more than half a second; a longer gap between AI
        /// ticks is treated as a broken light beam instead of a long uninterrupted exposure.
        /// </summary>
        private const float MaxReactionStepSeconds = 0.5f;
        private const int NoPlayerSlot = -1;
        private const string BlindedStatePath = "Base Layer.Blinded";
        private const float LookAtLogSeconds = 1.0f;
        private const float RunStepCueLogSeconds = 5.0f;
        /// <summary>
        /// A pending bite older than this on the server clock can no longer be confirmed, so a very
        /// late confirmation plays no relayed cue.
        /// </summary>
        private const double HitConfirmationWindowSeconds = 3.0;
        /// <summary>
        /// While watching, a horizontal speed below 0.5 units per second counts as standing still
        /// for the walk animation, so small corrective drift does not start the run cycle.
        /// </summary>
        private const float WatchWalkMinSpeed = 0.5f;
        /// <summary>
        /// Noise handling: these values are passed to NoiseMemory when a sound is recorded and when
        /// it is taken back out. A sound repeated more than ten times in one spot is dropped before
        /// it reaches the memory, and a search reseeded at a noise cannot be reseeded again for
        /// four seconds.
        /// </summary>
        private const float NoiseMinLoudness = 0.5f;
        private const float NoiseHearingRange = 20.0f;
        private const float NoiseMemorySeconds = 3.0f;
        private const float NoiseReseedCooldown = 4.0f;
        private const int NoiseMaxRepeatsInOneSpot = 10;
        /// <summary>
        /// Watching ends once the target has been out of range or out of sight for three seconds in
        /// total, or once twelve seconds have passed without the player's stare meter rising above
        /// zero. While watching, the body turns toward the target at up to 180 degrees a second.
        /// </summary>
        private const float WatchOutageSeconds = 3.0f;
        private const float WatchFirstStareSeconds = 12.0f;
        private const float WatchTurnDegreesPerSecond = 180.0f;
        /// <summary>
        /// Eye irritation climbs from 0 to 1 over 0.35 s while frustrated and falls back over 0.5
        /// s; at 60 frames a second each rising frame adds about 0.048.
        /// </summary>
        private const float GlareRiseSeconds = 0.35f;
        private const float GlareFadeSeconds = 0.5f;
        /// <summary>
        /// Length of the blinded recoil, used by ApplyReactionSnapshot to start a late joiner's
        /// Blinded clip at the normalized time the recoil has already reached.
        /// </summary>
        private const float BlindedRecoilSeconds = 1.2f;

        /// <summary>
        /// Keyed by a player's actualClientId; DropTarget writes an expiry time here when a watch
        /// fails, and FindNoticeTarget skips that player until Time.time passes the expiry.
        /// </summary>
        private readonly Dictionary<ulong, float> _noticeCooldownUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// The last clip index used per cue, starting at -1 so that the first pick has no previous
        /// index to avoid.
        /// </summary>
        private readonly int[] _lastAudioIndices = CreateLastAudioIndices();
        private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
        private readonly NoiseMemory _noiseMemory = new NoiseMemory();
        private readonly EyeReactionBrain _brain = new EyeReactionBrain();
        private readonly EyeLookAtSolver _lookSolver = new EyeLookAtSolver();
        /// <summary>
        /// Every family-gated cue, including run steps, must pass TryAcquire on this gate before it
        /// plays; TearDownPresentation resets it.
        /// </summary>
        private readonly EyeCueGate _cueGate = new EyeCueGate(0.5f, 0.3f);

        private static readonly EyeCornerSettings CornerSettings = EyeCornerSettings.Eye;

        /// <summary>
        /// Animator hashes are computed once; ResolveAnimatorContract checks which of them the
        /// current controller actually defines before they are used as optional parameters.
        /// </summary>
        private static readonly int DoFrustratedTrigger = Animator.StringToHash("doFrustrated");
        private static readonly int DoBlindedTrigger = Animator.StringToHash("doBlinded");
        private static readonly int DoHitTrigger = Animator.StringToHash("doHit");
        private static readonly int DoAttackTrigger = Animator.StringToHash("doAttack");
        private static readonly int FrustratedStateHash = Animator.StringToHash("Frustrated");
        private static readonly int IdleStateHash = Animator.StringToHash("Idle");
        private static readonly int RunStateHash = Animator.StringToHash("Run");
        private static readonly int EyeIrritationParameter = Animator.StringToHash("EyeIrritation");
        private static readonly int DoGlareTrigger = Animator.StringToHash("doGlare");
        private static readonly int FrustratedStatePathHash = Animator.StringToHash("Base Layer.Frustrated");
        private static readonly int WatchIdleParameter = Animator.StringToHash("WatchIdle");
        private static readonly int FrustratedParameter = Animator.StringToHash("Frustrated");
        private static readonly int SettleTrigger = Animator.StringToHash("Settle");
        private static readonly int MoveForwardParameter = Animator.StringToHash("MoveForward");
        private static readonly int MoveStrafeParameter = Animator.StringToHash("MoveStrafe");
        /// <summary>
        /// Shared hit buffer for HasUnobstructedLine; only the first eight hits of a ray are
        /// examined.
        /// </summary>
        private static readonly RaycastHit[] LineCheckHits = new RaycastHit[8];

        /// <summary>
        /// Lid poses between which the closure value interpolates, position by Lerp and rotation by
        /// Slerp, from the open pose at closure 0 to the closed pose at closure 1.
        /// </summary>
        private static readonly Vector3 UpperLidOpenPosition = new Vector3(0.0f, 0.53408f, 0.668f);
        private static readonly Vector3 LowerLidOpenPosition = new Vector3(0.0f, 0.53408f, 0.668f);
        private static readonly Vector3 UpperLidClosedPosition = new Vector3(0.0f, 0.53408f, 0.668f);
        private static readonly Vector3 LowerLidClosedPosition = new Vector3(0.44242f, 0.53408f, 0.668f);
        private static readonly Quaternion UpperLidOpenRotation = Quaternion.identity;
        private static readonly Quaternion LowerLidOpenRotation = Quaternion.identity;
        private static readonly Quaternion UpperLidClosedRotation = Quaternion.Euler(35.10085f, 0.00239f, 0.00126f);
        private static readonly Quaternion LowerLidClosedRotation = Quaternion.Euler(-37.8065f, 0.00281f, -0.00115f);

        /// <summary>
        /// Written only by the server. Clients read the state on spawn to catch up, the reaction
        /// and its server start time for the late-join snapshot, and the lit flag each frame for
        /// eyelid closure.
        /// </summary>
        private readonly NetworkVariable<int> _networkState = new NetworkVariable<int>(0);
        private readonly NetworkVariable<int> _networkReaction = new NetworkVariable<int>(0);
        private readonly NetworkVariable<double> _networkReactionStart = new NetworkVariable<double>(0.0);
        private readonly NetworkVariable<bool> _networkLit = new NetworkVariable<bool>(false);
        /// <summary>
        /// Seconds the chase target has been beyond the leash or out of sight, advanced by
        /// AIIntervalTime in DoChasing and zeroed whenever a target is set or dropped.
        /// </summary>
        private float _loseTargetTimer;
        private float _attackCooldownTimer;
        private float _nextIdleAudioTime;
        private float _eyelidClosure = PassiveEyelidClosure;
        private float _eyelidClosureVelocity;
        /// <summary>
        /// Time until which a non-owner treats the body as moving; every observed position change
        /// pushes it 0.15 s ahead.
        /// </summary>
        private float _remoteMovingUntil;
        private Vector3 _lastAnimationPosition;
        private bool _hasLastAnimationPosition;
        private bool _eyelidsInitialized;
        private Coroutine _attackCoroutine;
        private bool _gazeConfirmedForTarget;
        private bool _deathAnimationStarted;
        /// <summary>
        /// Share of the lid pose this script writes, from 1 (fully script-driven) to 0 (the
        /// animator's lid pose is left untouched).
        /// </summary>
        private float _lidOverrideWeight = 1.0f;
        private float _nextNoiseReseedTime;
        private bool _wasStunned;
        private bool _audioRouted;
        private bool _attackSwingPending;
        private bool _deathPoseFrozen;
        private bool _corpseAnimatorStopped;
        /// <summary>
        /// Time of the previous reaction step; TakeReactionStep turns the gap since then into the
        /// brain's step length.
        /// </summary>
        private float _lastReactionTickTime;
        private float _watchStartedAt;
        private float _watchOutOfSightTime;
        /// <summary>
        /// Raw stare samples per player slot; _brainStareSamples holds the same slots after the
        /// stare-ignore filter, and only the filtered copy reaches the brain.
        /// </summary>
        private EyeStareSample[] _stareSamples = Array.Empty<EyeStareSample>();
        /// <summary>
        /// _publishedReaction is the server's last broadcast value; _localReaction is what this
        /// peer is currently showing; _reactionRpcReceived stops the late-join snapshot from
        /// overwriting a live RPC.
        /// </summary>
        private EyeReaction _publishedReaction;
        private EyeReaction _localReaction;
        private bool _reactionRpcReceived;
        /// <summary>
        /// The animator whose parameters were last scanned; the _has flags below describe that
        /// animator alone and are rebuilt when creatureAnimator changes.
        /// </summary>
        private Animator _contractAnimator;
        private bool _hasEyeIrritationParameter;
        private bool _hasDoGlareParameter;
        private bool _hasDoFrustratedParameter;
        private bool _hasWatchIdleParameter;
        private bool _hasFrustratedParameter;
        private bool _hasSettleParameter;
        private bool _hasMoveForwardParameter;
        private bool _hasMoveStrafeParameter;
        /// <summary>
        /// True only when the controller has EyeIrritation, doFrustrated and a Base Layer
        /// Frustrated state, which lets UpdateFrustratedLoop keep re-firing the frustrated clip.
        /// </summary>
        private bool _eyeOnlyFrustration;
        private float _eyeIrritation;
        private bool _intentsSeeded;
        private bool _watchIdleIntent;
        private bool _frustratedIntent;
        /// <summary>
        /// Triggers present in the controller that leave the run state; up to five are stored,
        /// matching the five hashes ExitsRun accepts.
        /// </summary>
        private readonly int[] _runExitTriggers = new int[5];
        private int _runExitTriggerCount;
        private PlayerControllerB _lookTarget;
        private float _nextLookScanTime;
        private float _nextLookLogTime;
        private Transform _lookFrame;
        private EyeLookBasis _lookBasis;
        private Quaternion _eyeRestLocalRotation;
        /// <summary>
        /// Static, so the bind-pose report or the look-at-disabled warning is logged at most once
        /// per process, not once per spawned creature.
        /// </summary>
        private static bool _lookRestReported;
        private Transform _eyeBone;
        private Vector3 _eyeRestLocalScale = Vector3.one;
        private Transform _upperLid;
        private Transform _lowerLid;
        private float _measuredSpeed;
        /// <summary>
        /// Reference run speed for playback scaling, refreshed by EyeGait.Blend when the controller
        /// has both MoveForward and MoveStrafe; 2.9 is used otherwise.
        /// </summary>
        private float _gaitReferenceSpeed = 2.9f;
        private bool _moving;
        private Vector3 _measuredVelocity;
        private EyeGaitState _gait;
        private EyeMonsterVisualGrounding _grounding;
        private float _nextRunStepLogTime;
        private bool _presentationTornDown;
        /// <summary>
        /// The clip index of a death cue that reached this client before its own KillEnemy ran; -1
        /// when none is waiting.
        /// </summary>
        private int _pendingDeathCueIndex = -1;
        private float _lightScareFlinchStart;
        private bool _lightScareFlinchActive;
        /// <summary>
        /// Reflection result for the base targetYRotation field, cached statically along with a
        /// flag that records the lookup was already tried.
        /// </summary>
        private static FieldInfo _targetYRotationField;
        private static bool _targetYRotationFieldResolved;
        private int _nextHitId;
        /// <summary>
        /// Four pending-bite slots; RecordPendingHit reuses a free or expired slot first and
        /// otherwise overwrites the oldest one.
        /// </summary>
        private readonly PendingHit[] _pendingHits = new PendingHit[4];
        private readonly EyeStareIgnore _stareIgnore = new EyeStareIgnore();
        private readonly EyePersonalSpace _personalSpace = new EyePersonalSpace();
        private readonly EyeRetreatTracker _retreatTracker = new EyeRetreatTracker();
        /// <summary>
        /// Random source handed to EyeFarStareRoll.Decide, returning a value from
        /// UnityEngine.Random.value.
        /// </summary>
        private static readonly Func<float> FarStareRollSource = () => UnityEngine.Random.value;
        /// <summary>
        /// Per-plan scratch buffers: seven fanned yaws, their candidate scores and snapped points,
        /// plus 32 corners for measuring path length, all reused so that planning a retreat
        /// allocates nothing.
        /// </summary>
        private readonly float[] _retreatYaws = new float[7];
        private readonly EyeRetreatCandidate[] _retreatCandidates = new EyeRetreatCandidate[7];
        private readonly Vector3[] _retreatPoints = new Vector3[7];
        private readonly Vector3[] _pathCorners = new Vector3[32];
        private EyeStareSample[] _brainStareSamples = Array.Empty<EyeStareSample>();
        private float[] _stareDistances = Array.Empty<float>();
        private float[] _leaveNodeDistances = Array.Empty<float>();
        private bool[] _leaveNodeUsable = Array.Empty<bool>();
        private ulong[] _slotOccupants = Array.Empty<ulong>();
        /// <summary>
        /// Retreat tuning: candidate points snap to the nav mesh within 2 units; arrival allows 0.3
        /// beyond the stopping distance; back-off lasts at most 3 s; the leave search tries up to 4
        /// nodes a pass; leave walks last at least 20 s unless the agent arrives first.
        /// </summary>
        private const float RetreatSnapDistance = 2.0f;
        private const float RetreatArrivalTolerance = 0.3f;
        private const float BackOffMaxSeconds = 3.0f;
        private const int LeaveNodesPerPass = 4;
        private const float RetreatPickRadius = 6.0f;
        private const float RetreatMinMoveDistance = 3.0f;
        private const float DangerRangeBonus = 2.0f;
        private const float LeaveMinimumSeconds = 20.0f;
        private int _leaveNodeCount;
        private int _leaveNodesUntried;
        private NavMeshPath _retreatPath;
        private bool _leaving;
        private bool _leaveSearching;
        private float _leaveStartedAt;
        private bool _backingOff;
        private float _backOffStartedAt;
        /// <summary>
        /// Mirrors whether agent.updateRotation has been turned off, so SetFacingLock only touches
        /// the agent on a real change.
        /// </summary>
        private bool _facingLocked;
        /// <summary>
        /// Set when a new retreat destination is issued and cleared on the next DoRetreating, so
        /// that first tick cannot report arrival while the new path may still be resolving.
        /// </summary>
        private bool _retreatLegFresh;

        /// <summary>
        /// Corner correction applies only while roaming, unstunned and alive, and only when the
        /// config enables it and the agent is on the nav mesh following a path, not stopped and not
        /// crossing an off-mesh link. The null check on ModConfig comes first so the later reads
        /// cannot fail.
        /// </summary>
        private bool CornerClearanceEligible()
        {
            return Plugin.ModConfig != null
                   && Plugin.ModConfig.CornerClearance.Value
                   && currentBehaviourStateIndex == StateRoaming
                   && !_wasStunned
                   && !isEnemyDead
                   && AgentCanNavigate
                   && !agent.isStopped
                   && !agent.isOnOffMeshLink
                   && agent.hasPath;
        }

        /// <summary>
        /// Runs once per AI interval on the server. When corner correction does not apply or no
        /// nearest edge is found, the memory is cleared, which makes TickCornerClearance skip its
        /// per-frame correction until a new edge is observed.
        /// </summary>
        private void TickCornerClearanceEdge()
        {
            NavMeshHit hit;
            if (!CornerClearanceEligible() || !agent.FindClosestEdge(out hit))
            {
                _cornerMemory.Clear();
                return;
            }

            Vector3 position = transform.position;
            float normalX = hit.normal.x;
            float normalZ = hit.normal.z;
            // The edge normal is passed by ref and replaced with the helper's orientation,
            // computed from the agent's and the edge's horizontal positions, before it is stored.
            EyeCornerClearance.OrientEdgeNormal(
                position.x, position.z, hit.position.x, hit.position.z, ref normalX, ref normalZ);
            _cornerMemory.Observe(hit.position.x, hit.position.z, normalX, normalZ, in CornerSettings);
        }

        /// <summary>
        /// Runs every frame on the server from Update. It asks EyeCornerClearance for a correction
        /// from the remembered edge, the agent's actual and desired horizontal velocity and the
        /// flat distance to its destination. For example, an agent at (0, 0) heading to (3, 4)
        /// passes a remaining distance of 5.
        /// </summary>
        private void TickCornerClearance(float deltaTime)
        {
            // No valid remembered edge, corner correction no longer applying, or a path still
            // being computed all leave the agent alone this frame.
            if (!_cornerMemory.Near.Valid || !CornerClearanceEligible() || agent.pathPending)
            {
                return;
            }

            Vector3 position = transform.position;
            Vector3 velocity = agent.velocity;
            Vector3 desiredVelocity = agent.desiredVelocity;
            Vector3 destination = agent.destination;
            float remainingX = destination.x - position.x;
            float remainingZ = destination.z - position.z;
            float remainingDistance = Mathf.Sqrt(remainingX * remainingX + remainingZ * remainingZ);

            EyeCornerCorrection correction = EyeCornerClearance.Step(
                in _cornerMemory, in CornerSettings,
                position.x, position.z, velocity.x, velocity.z,
                desiredVelocity.x, desiredVelocity.z, remainingDistance, deltaTime);
            if (!correction.Active)
            {
                return;
            }

            // Only the horizontal components are replaced; the agent's vertical velocity is kept.
            if (correction.OverrideVelocity)
            {
                agent.velocity = new Vector3(correction.VelocityX, velocity.y, correction.VelocityZ);
            }

            if (correction.MoveX != 0.0f || correction.MoveZ != 0.0f)
            {
                // NetworkTransform syncs the Eye's position, so this is seen by every observer.
                agent.Move(new Vector3(correction.MoveX, 0.0f, correction.MoveZ));
            }
        }

        /// <summary>
        /// Config-backed tuning with floors and clamps, so a zero or negative entry cannot stop the
        /// agent or make ranges vanish. These getters read Plugin.ModConfig without a null check,
        /// so the config must be loaded before any of them is used.
        /// </summary>
        private float RoamSpeed => Mathf.Max(0.1f, Plugin.ModConfig.RoamSpeed.Value);
        private float ChaseSpeed => Mathf.Max(0.1f, Plugin.ModConfig.ChaseSpeed.Value);
        private int AttackDamage => Mathf.Max(0, Plugin.ModConfig.AttackDamage.Value);
        private float AttackCooldown => Mathf.Max(0.1f, Plugin.ModConfig.AttackCooldown.Value);
        private float AttackRange => 2.5f;
        private float NoticeRange => Mathf.Max(2.0f, Plugin.ModConfig.NoticeRange.Value);
        private float NoticeViewAngle => 52.0f;
        /// <summary>
        /// Clamped to 5 to 90 degrees, so a configured 120 acts as 90 and a configured 0 acts as 5.
        /// </summary>
        private float PlayerGazeAngle => Mathf.Clamp(Plugin.ModConfig.GazeAngle.Value, 5.0f, 90.0f);
        private float StareRange => Mathf.Clamp(Plugin.ModConfig.StareRange.Value, 2.0f, 40.0f);
        private float StareAttackRange => Mathf.Clamp(Plugin.ModConfig.StareAttackRange.Value, 0.0f, 40.0f);
        private float ChaseLeashDistance => Mathf.Clamp(Plugin.ModConfig.ChaseLeashDistance.Value, 2.0f, 80.0f);
        /// <summary>
        /// Watching uses whichever is larger, the notice range or the stare range: with a notice
        /// range of 15 and a stare range of 10, a watched player stays in range up to 15.
        /// </summary>
        private float WatchRange => Mathf.Max(NoticeRange, StareRange);
        private float FlashlightDetectionRange => Mathf.Max(2.0f, Plugin.ModConfig.FlashlightRange.Value);
        private float FlashlightDetectionAngle => 25.0f;
        private bool HelmetLightCounts => Plugin.ModConfig.HelmetLightCounts.Value;
        private float LoseTargetSeconds => 3.5f;
        private float FailedNoticeCooldown => 4.0f;

        /// <summary>
        /// Built fresh on each call, so config edits reach the brain on its next tick.
        /// </summary>
        private EyeReactionThresholds ReactionThresholds => new EyeReactionThresholds(
            Plugin.ModConfig.StareWarnSeconds.Value,
            Plugin.ModConfig.StareAttackSeconds.Value,
            Plugin.ModConfig.BlindSeconds.Value);

        /// <summary>
        /// Falls back to 0 when no config is loaded, and a range of 0 switches look-at off in
        /// UpdateEyeLookAt.
        /// </summary>
        private static float LookAtRange => Plugin.ModConfig == null
            ? 0.0f
            : Mathf.Clamp(Plugin.ModConfig.LookAtRange.Value, 0.0f, 40.0f);

        /// <summary>
        /// True only while alive, out of the vent animation and not attacking, so no trail is laid
        /// during a bite.
        /// </summary>
        internal bool ShouldEmitSlimeTrail
        {
            get
            {
                return !isEnemyDead && ventAnimationFinished && currentBehaviourStateIndex != StateAttacking;
            }
        }

        private void LogError(string message)
        {
            Plugin.Log.LogError(message);
        }

        /// <summary>
        /// Debug messages are emitted only when a config exists and its DebugLogs entry is on;
        /// without a config they are silently dropped.
        /// </summary>
        private void LogDebug(string message)
        {
            var debugLogs = Plugin.ModConfig?.DebugLogs;
            if (debugLogs != null && debugLogs.Value)
            {
                Plugin.Log.LogInfo($"[EyeMon] {message}");
            }
        }

        private bool AgentCanNavigate
        {
            get { return agent != null && agent.enabled && agent.isOnNavMesh; }
        }

        /// <summary>
        /// The visual rig is cached here, before Start, so the lid, eye-bone and look-frame
        /// references exist for the first presentation frame. Errors are logged rather than thrown.
        /// </summary>
        public override void Awake()
        {
            try
            {
                base.Awake();
                Plugin.EnsureScanNode(gameObject);
                CacheVisualRig();
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.Awake: {ex}");
            }
        }

        /// <summary>
        /// Start order matters. The speed sample is seeded before any movement is measured. The
        /// server repairs the agent's placement before ConfigureAgent runs, because ConfigureAgent
        /// does nothing while the agent is off the nav mesh. Only clients apply the reaction
        /// snapshot, since the server is the one producing it.
        /// </summary>
        public override void Start()
        {
            try
            {
                base.Start();
                SeedSpeedSample();
                _audioRouted = ConfigureAudioSources();
                // Health comes from config with a floor of 1, so a zero or negative setting still
                // leaves a killable creature.
                enemyHP = Mathf.Max(1, Plugin.ModConfig.Health.Value);
                ConfigureSearchDefaults();
                if (IsServer)
                {
                    RepairAgentPlacementIfNeeded();
                }

                ConfigureAgent(RoamSpeed, 0.0f);
                if (slimeTrail != null)
                {
                    slimeTrail.Bind(this);
                }

                if (IsServer)
                {
                    ResetIdleAudioTimer();
                    _lastReactionTickTime = Time.time;
                }
                else
                {
                    ApplyReactionSnapshot();
                }

                LogDebug(
                    $"Spawned at {transform.position}, HP={enemyHP}");
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.Start: {ex}");
            }
        }

        /// <summary>
        /// The base spawn runs first, then the speed sample is reseeded so the spawn position does
        /// not register as a huge first-frame movement. Non-owners also seed the base yaw from the
        /// current rotation.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            try
            {
                SeedSpeedSample();
                if (!IsOwner)
                {
                    SeedVanillaYaw();
                }

                // The new owner may differ, so its Animator must be seeded rather than compared.
                _intentsSeeded = false;
                // The server writes its current state and a cleared reaction into the network
                // variables. A client instead adopts the server's state when that index is valid
                // for enemyBehaviourStates and differs from its own.
                if (IsServer)
                {
                    _networkState.Value = currentBehaviourStateIndex;
                    _networkReaction.Value = (int)EyeReaction.None;
                    _networkReactionStart.Value = 0.0;
                    _networkLit.Value = false;
                }
                else
                {
                    int networkState = _networkState.Value;
                    if (enemyBehaviourStates != null
                        && networkState >= 0
                        && networkState < enemyBehaviourStates.Length
                        && networkState != currentBehaviourStateIndex)
                    {
                        SwitchToBehaviourStateOnLocalClient(networkState);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.OnNetworkSpawn: {ex}");
            }
        }

        /// <summary>
        /// Copies the current body yaw into the base class's targetYRotation through reflection;
        /// when the field cannot be found, this does nothing beyond the one warning logged by the
        /// lookup.
        /// </summary>
        private void SeedVanillaYaw()
        {
            FieldInfo yaw = TargetYRotationField;
            if (yaw != null)
            {
                yaw.SetValue(this, transform.eulerAngles.y);
            }
        }

        /// <summary>
        /// The resolved flag is set before the lookup, so a missing field is searched for and
        /// warned about at most once per process, and later calls return the cached null.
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
                FieldInfo field = typeof(EnemyAI).GetField(
                    "targetYRotation",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A field of any other type is rejected, so SetValue is only ever called with a
                // float.
                _targetYRotationField = field != null && field.FieldType == typeof(float)
                    ? field
                    : null;
                if (_targetYRotationField == null)
                {
                    Plugin.Log.LogWarning(
                        "[EyeMon] EnemyAI.targetYRotation not found: a client may turn the Eye toward yaw 0 until the host's next rotation arrives.");
                }

                return _targetYRotationField;
            }
        }

        /// <summary>
        /// Lids and the eye bone are searched for by exact name under the animator's transform, or
        /// under a VisualRoot child when there is no animator, falling back to the creature root.
        /// Grounding is created only when the visual root is a separate transform from the root,
        /// since it moves that root relative to this one.
        /// </summary>
        private void CacheVisualRig()
        {
            if (eye == null)
            {
                eye = transform.Find("Eye");
            }

            Transform visualRoot = creatureAnimator != null
                ? creatureAnimator.transform
                : transform.Find("VisualRoot");
            Transform lidRoot = visualRoot != null ? visualRoot : transform;
            _eyeBone = FindDescendantByExactName(lidRoot, "eye");
            _eyeRestLocalScale = _eyeBone != null ? _eyeBone.localScale : Vector3.one;
            _upperLid = FindDescendantByExactName(lidRoot, "lid_up");
            _lowerLid = FindDescendantByExactName(lidRoot, "lid_down");

            SkinnedMeshRenderer[] creatureRenderers = lidRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer groundingRenderer = CacheLookFrame(creatureRenderers);
            // When no renderer binds the eye bone, the first skinned renderer under the lid root
            // is used for grounding instead.
            if (groundingRenderer == null && creatureRenderers.Length > 0)
            {
                groundingRenderer = creatureRenderers[0];
            }

            if (visualRoot != null && visualRoot != transform)
            {
                _grounding = new EyeMonsterVisualGrounding(transform, visualRoot, groundingRenderer,
                    GetInstanceID());
            }
        }

        /// <summary>
        /// Finds a skinned renderer whose bone list contains both the eye bone and its parent. It
        /// derives the eye's rest rotation relative to that parent from the two bind poses: since
        /// each bind pose is an inverse bind-time world matrix, parentBind multiplied by the
        /// inverse of eyeBind gives the eye's local transform under its parent. That rest rotation
        /// seeds the look basis, and the matching renderer is returned for grounding.
        /// </summary>
        private SkinnedMeshRenderer CacheLookFrame(SkinnedMeshRenderer[] renderers)
        {
            _lookFrame = null;
            // No parent candidate is taken when the eye bone is missing or is the same transform
            // as the eye anchor, which makes the loop skip and look-at stay disabled.
            Transform candidateParent = _eyeBone != null && _eyeBone != eye ? _eyeBone.parent : null;
            for (int i = 0; candidateParent != null && i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                Mesh mesh = renderer.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Transform[] bones = renderer.bones;
                Matrix4x4[] bindPoses = mesh.bindposes;
                int eyeIndex = Array.IndexOf(bones, _eyeBone);
                int parentIndex = Array.IndexOf(bones, candidateParent);
                // A renderer that does not bind both bones, or whose mesh has too few bind poses
                // for either index, cannot supply the rest rotation and is passed over.
                if (eyeIndex < 0 || parentIndex < 0 || eyeIndex >= bindPoses.Length || parentIndex >= bindPoses.Length)
                {
                    continue;
                }

                Quaternion rest = Quaternion.Normalize((bindPoses[parentIndex] * bindPoses[eyeIndex].inverse).rotation);
                _lookFrame = candidateParent;
                _eyeRestLocalRotation = rest;
                _lookBasis = EyeLookBasis.FromRestRotation(rest.x, rest.y, rest.z, rest.w);
                if (!_lookRestReported && Plugin.ModConfig?.DebugLogs.Value == true)
                {
                    // Once per run: the value baked from the bind pose and how far the prefab's
                    // authored pose sits from it.
                    _lookRestReported = true;
                    LogDebug(
                        $"Eye look rest from bind pose q=({rest.x:F5}, {rest.y:F5}, {rest.z:F5}, {rest.w:F5}); " +
                        $"prefab pose differs by {Quaternion.Angle(rest, _eyeBone.localRotation):F1} deg");
                }

                return renderer;
            }

            // Leaving _lookFrame null here is what makes UpdateEyeLookAt return at once for this
            // creature.
            if (!_lookRestReported)
            {
                _lookRestReported = true;
                Plugin.Log.LogWarning(
                    "[EyeMon] Eye look-at disabled: no skinned mesh binds the eye bone and its parent, so the pupil rest cannot be measured.");
            }

            return null;
        }

        /// <summary>
        /// Depth-first search with an ordinal, case-sensitive name match. Each child is checked
        /// before its own subtree, so the first match in child order wins; a null root returns
        /// null.
        /// </summary>
        private static Transform FindDescendantByExactName(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (string.Equals(child.name, childName, StringComparison.Ordinal))
                {
                    return child;
                }

                Transform found = FindDescendantByExactName(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Presentation runs after animation each frame in a fixed order: grounding, the death
        /// pose, moving the eye anchor onto the bone, look-at, lid pose, then the flinch. The
        /// flinch comes after the lid pose so its closure is applied on top of it. Once the corpse
        /// animator has been stopped or the presentation torn down, nothing further is written.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                if (_corpseAnimatorStopped || _presentationTornDown)
                {
                    return;
                }

                if (_grounding != null)
                {
                    _grounding.Tick(!isEnemyDead, _moving, Time.deltaTime);
                }

                if (isEnemyDead)
                {
                    UpdateDeathAnimation();
                }

                SyncEyeAnchorToBone();
                UpdateEyeLookAt();
                UpdateEyelidExpression();
                ApplyLightScareFlinch();
                if (isEnemyDead)
                {
                    TryStopCorpseAnimator();
                }
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.LateUpdate: {ex}");
            }
        }

        /// <summary>
        /// Records the flinch start time; ApplyLightScareFlinch times the flinch from it and ends
        /// it on its own. Nothing starts after teardown.
        /// </summary>
        private void StartLightScareFlinch()
        {
            if (_presentationTornDown)
            {
                return;
            }

            _lightScareFlinchStart = Time.time;
            _lightScareFlinchActive = true;
            LogDebug("Light-scare flinch: lids shut 0.12 s, reopen 0.4 s, pupil pulse 1.15x over 0.3 s.");
        }

        /// <summary>
        /// The elapsed time since the flinch began decides everything. Once EyeLightScareFlinch
        /// reports the flinch over, the pupil scale is restored and the flag cleared. Otherwise the
        /// lids are pulled from their current pose toward the closed pose by the helper's closure
        /// factor, and the eye bone is scaled from its rest scale.
        /// </summary>
        private void ApplyLightScareFlinch()
        {
            if (!_lightScareFlinchActive)
            {
                return;
            }

            float elapsed = Time.time - _lightScareFlinchStart;
            if (!EyeLightScareFlinch.IsActive(elapsed))
            {
                ResetLightScareFlinch();
                return;
            }

            float lidClosure = EyeLightScareFlinch.LidClosure(elapsed);
            // Lids are only pulled shut when something is already posing them this frame, either
            // this script's override or an active animator, so the blend always starts from a
            // fresh pose.
            bool lidsDriven = _lidOverrideWeight > 0.0f
                              || (creatureAnimator != null && creatureAnimator.isActiveAndEnabled);
            if (lidClosure > 0.0f && lidsDriven && _upperLid != null && _lowerLid != null)
            {
                _upperLid.localPosition = Vector3.Lerp(_upperLid.localPosition,
                    UpperLidClosedPosition, lidClosure);
                _upperLid.localRotation = Quaternion.Slerp(_upperLid.localRotation,
                    UpperLidClosedRotation, lidClosure);
                _lowerLid.localPosition = Vector3.Lerp(_lowerLid.localPosition,
                    LowerLidClosedPosition, lidClosure);
                _lowerLid.localRotation = Quaternion.Slerp(_lowerLid.localRotation,
                    LowerLidClosedRotation, lidClosure);
            }

            if (_eyeBone != null)
            {
                _eyeBone.localScale = _eyeRestLocalScale * EyeLightScareFlinch.PupilScale(elapsed);
            }
        }

        private void ResetLightScareFlinch()
        {
            _lightScareFlinchActive = false;
            if (_eyeBone != null)
            {
                _eyeBone.localScale = _eyeRestLocalScale;
            }
        }

        /// <summary>
        /// The animator is switched off only when the dead pose is frozen, the lids are fully shut
        /// under full script control, and the look-at weight has reached zero; until all three
        /// hold, the check repeats every LateUpdate. Setting the flag then stops LateUpdate from
        /// writing any more presentation.
        /// </summary>
        private void TryStopCorpseAnimator()
        {
            bool animationSettled = creatureAnimator == null || _deathPoseFrozen;
            bool lidsClosed = _upperLid == null || _lowerLid == null
                              || (_eyelidClosure >= 1.0f && _lidOverrideWeight >= 1.0f);
            bool lookSettled = _lookSolver.Weight <= 0.0f;
            if (!animationSettled || !lidsClosed || !lookSettled)
            {
                return;
            }

            if (creatureAnimator != null)
            {
                // A disabled Animator stops sampling and can no longer hold its pose.
                creatureAnimator.enabled = false;
            }

            _corpseAnimatorStopped = true;
        }

        /// <summary>
        /// The eye anchor, which sight checks and the focus position use as the eye's location,
        /// follows the animated eye bone's position but keeps the body's rotation, so sight
        /// direction follows the body instead of the animated bone.
        /// </summary>
        private void SyncEyeAnchorToBone()
        {
            if (eye == null || _eyeBone == null)
            {
                return;
            }

            eye.position = _eyeBone.position;
            eye.rotation = transform.rotation;
        }

        /// <summary>
        /// Each frame, the eyelid closure is smoothed toward the desired value and written as a lid
        /// pose. The first call snaps straight to the target. SmoothDamp caps the rate at 4 closure
        /// units a second, and the value snaps the rest of the way once within 0.0005. Death always
        /// aims for a closure of 1.
        /// </summary>
        private void UpdateEyelidExpression()
        {
            if (_upperLid == null || _lowerLid == null)
            {
                return;
            }

            if (!_eyelidsInitialized)
            {
                _eyelidClosure = isEnemyDead ? 1.0f : GetDesiredEyelidClosure();
                _eyelidClosureVelocity = 0.0f;
                _eyelidsInitialized = true;
            }

            float desiredClosure = isEnemyDead ? 1.0f : GetDesiredEyelidClosure();
            float smoothTime = GetEyelidSmoothTime(desiredClosure);
            _eyelidClosure = Mathf.SmoothDamp(_eyelidClosure, desiredClosure, ref _eyelidClosureVelocity,
                smoothTime, 4.0f, Time.deltaTime);
            if (Mathf.Abs(_eyelidClosure - desiredClosure) < 0.0005f)
            {
                _eyelidClosure = desiredClosure;
            }

            ResolveAnimatorContract();
            // The animator owns the lids during Blinded, and during Frustrated when the controller
            // has EyeIrritation and the creature is not retreating; a dead creature is always
            // script-driven. The override weight then slides toward its target at 10 units a
            // second, a full swing in 0.1 s.
            bool drivenByAnimator = _localReaction == EyeReaction.Blinded
                                    || (_localReaction == EyeReaction.Frustrated
                                        && _hasEyeIrritationParameter
                                        && currentBehaviourStateIndex != EyeMonsterAI.StateRetreating);
            float targetOverrideWeight = !isEnemyDead && drivenByAnimator ? 0.0f : 1.0f;
            _lidOverrideWeight = Mathf.MoveTowards(_lidOverrideWeight, targetOverrideWeight,
                Time.deltaTime / 0.1f);
            if (_lidOverrideWeight <= 0.0f)
            {
                return;
            }

            float closure = Mathf.Clamp01(_eyelidClosure);
            Vector3 upperPosition = Vector3.Lerp(UpperLidOpenPosition, UpperLidClosedPosition, closure);
            Vector3 lowerPosition = Vector3.Lerp(LowerLidOpenPosition, LowerLidClosedPosition, closure);
            Quaternion upperRotation = Quaternion.Slerp(UpperLidOpenRotation, UpperLidClosedRotation,
                closure);
            Quaternion lowerRotation = Quaternion.Slerp(LowerLidOpenRotation, LowerLidClosedRotation,
                closure);
            // While the weight is between 0 and 1, the script pose is blended with whatever the
            // animator left on the lids, so handing control over never snaps.
            if (_lidOverrideWeight < 1.0f)
            {
                float weight = _lidOverrideWeight;
                upperPosition = Vector3.Lerp(_upperLid.localPosition, upperPosition, weight);
                lowerPosition = Vector3.Lerp(_lowerLid.localPosition, lowerPosition, weight);
                upperRotation = Quaternion.Slerp(_upperLid.localRotation, upperRotation, weight);
                lowerRotation = Quaternion.Slerp(_lowerLid.localRotation, lowerRotation, weight);
            }

            _upperLid.localPosition = upperPosition;
            _lowerLid.localPosition = lowerPosition;
            _upperLid.localRotation = upperRotation;
            _lowerLid.localRotation = lowerRotation;
        }

        /// <summary>
        /// Priority order: a lit eye squints to 0.72 whatever the state. Frustration then scales
        /// closure with irritation, so irritation 0.5 gives 0.24. Any alert state opens the lids
        /// fully, and roaming keeps the passive 0.24.
        /// </summary>
        private float GetDesiredEyelidClosure()
        {
            if (_networkLit.Value)
            {
                return FlashlightEyelidClosure;
            }

            if (_localReaction == EyeReaction.Frustrated)
            {
                return Mathf.Lerp(0.0f, 0.48f, _eyeIrritation);
            }

            switch (currentBehaviourStateIndex)
            {
                case StateWatching:
                case StateChasing:
                case StateAttacking:
                case StateBlinded:
                case StateRetreating:
                    return 0.0f;
                default:
                    return PassiveEyelidClosure;
            }
        }

        /// <summary>
        /// Death closes fastest, then a lit eye. Otherwise a target above 0.001 closes with the
        /// slow passive smooth time, and a fully open target opens with the quicker reveal time.
        /// </summary>
        private float GetEyelidSmoothTime(float desiredClosure)
        {
            if (isEnemyDead)
            {
                return DeathEyelidSmoothTime;
            }

            if (_networkLit.Value)
            {
                return FlashlightEyelidSmoothTime;
            }

            return desiredClosure > 0.001f ? PassiveEyelidSmoothTime : RevealEyelidSmoothTime;
        }

        /// <summary>
        /// Turns the eye bone toward the nearest visible player within LookAtRange. The target is
        /// rescanned every 0.2 s, and frustration widens the scan to at least StareRange. Even
        /// after look-at is no longer wanted, the solver keeps ticking until its weight reaches
        /// zero, so the eye eases back to rest instead of snapping.
        /// </summary>
        private void UpdateEyeLookAt()
        {
            if (_lookFrame == null)
            {
                return;
            }

            float range = LookAtRange;
            bool wantsLook = range > 0.0f
                             && !isEnemyDead
                             && _localReaction != EyeReaction.Blinded;
            if (!wantsLook && _lookSolver.Weight <= 0.0f)
            {
                _lookTarget = null;
                return;
            }

            Vector3 eyePosition = _eyeBone.position;
            if (Time.time >= _nextLookScanTime)
            {
                _nextLookScanTime = Time.time + 0.2f;
                float scanRange = _localReaction == EyeReaction.Frustrated
                    ? Mathf.Max(range, StareRange)
                    : range;
                _lookTarget = wantsLook ? FindLookTarget(eyePosition, scanRange) : null;
            }

            bool hasTarget = false;
            float right = 0.0f;
            float up = 0.0f;
            float forward = 0.0f;
            // The direction to the player's view point is expressed in the look frame's local
            // space and projected onto the rest basis. A near-zero direction, with the player at
            // the eye, counts as no target.
            if (wantsLook && _lookTarget != null && IsLivingPlayer(_lookTarget))
            {
                Vector3 localDirection = _lookFrame.InverseTransformDirection(
                    GetPlayerViewPosition(_lookTarget) - eyePosition);
                _lookBasis.Project(localDirection.x, localDirection.y, localDirection.z,
                    out right, out up, out forward);
                hasTarget = localDirection.sqrMagnitude > 0.0001f;
            }

            _lookSolver.Tick(hasTarget, right, up, forward, wantsLook, Time.deltaTime);
            LogLookAt(right, up, forward);
            float weight = _lookSolver.Weight;
            if (weight <= 0.0f)
            {
                return;
            }

            // The solver's smoothed components are rebuilt into a local direction, rotated away
            // from the rest forward and applied on top of the rest rotation. The result is slerped
            // in by the solver's weight, so a weight of 0.5 leaves the bone halfway between its
            // animated pose and the look pose.
            _lookSolver.GetDirection(out right, out up, out forward);
            Vector3 rest = new Vector3(_lookBasis.ForwardX, _lookBasis.ForwardY, _lookBasis.ForwardZ);
            Vector3 desired = new Vector3(_lookBasis.RightX, _lookBasis.RightY, _lookBasis.RightZ) * right
                              + new Vector3(_lookBasis.UpX, _lookBasis.UpY, _lookBasis.UpZ) * up
                              + rest * forward;
            Quaternion lookRotation = Quaternion.FromToRotation(rest, desired) * _eyeRestLocalRotation;
            _eyeBone.localRotation = Quaternion.Slerp(_eyeBone.localRotation, lookRotation, weight);
        }

        /// <summary>
        /// Logs only while the solver is tracking and debug logs are on, at most once per
        /// LookAtLogSeconds.
        /// </summary>
        private void LogLookAt(float right, float up, float forward)
        {
            if (!_lookSolver.IsTracking || Time.time < _nextLookLogTime || Plugin.ModConfig?.DebugLogs.Value != true)
            {
                return;
            }

            _nextLookLogTime = Time.time + LookAtLogSeconds;
            EyeLookAtSolver.BearingDegrees(right, up, forward, out float yaw, out float pitch);
            LogDebug(
                $"Look-at {_lookTarget.playerUsername}: bearing yaw {yaw:F1} pitch {pitch:F1}, " +
                $"solved yaw {_lookSolver.YawDegrees:F1} pitch {_lookSolver.PitchDegrees:F1}, weight {_lookSolver.Weight:F2}");
        }

        /// <summary>
        /// Because the best squared distance starts at range squared, only players inside the range
        /// can win. Among those, the nearest living player with an unobstructed line from the eye
        /// is returned. This uses the living check, not the targetable check, so any living player
        /// can be looked at.
        /// </summary>
        private PlayerControllerB FindLookTarget(Vector3 eyePosition, float range)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            PlayerControllerB nearest = null;
            float bestDistanceSquared = range * range;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsLivingPlayer(player))
                {
                    continue;
                }

                Vector3 viewPosition = GetPlayerViewPosition(player);
                float distanceSquared = (viewPosition - eyePosition).sqrMagnitude;
                if (distanceSquared > bestDistanceSquared || !HasUnobstructedLine(eyePosition, viewPosition))
                {
                    continue;
                }

                nearest = player;
                bestDistanceSquared = distanceSquared;
            }

            return nearest;
        }

        /// <summary>
        /// A server-side spawn fix: when the agent is enabled but not on the nav mesh, its position
        /// is moved to the nearest nav-mesh point within 4 units. The agent is disabled while the
        /// transform moves so that it starts again from the sampled point. If nothing is found,
        /// only a warning is logged.
        /// </summary>
        private void RepairAgentPlacementIfNeeded()
        {
            if (agent == null || !agent.enabled || agent.isOnNavMesh)
            {
                return;
            }

            // An area mask of 0 would match no area, so it is widened to all areas.
            int areaMask = agent.areaMask == 0 ? NavMesh.AllAreas : agent.areaMask;
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 4.0f, areaMask))
            {
                Plugin.Log.LogWarning(
                    $"[EyeMon] Could not place NavMeshAgent near spawn position {transform.position}.");
                return;
            }

            agent.enabled = false;
            transform.position = hit.position;
            agent.enabled = true;
            LogDebug($"Repaired NavMeshAgent placement to {hit.position}.");
        }

        /// <summary>
        /// The base update runs after the ownership guard. Audio routing is retried every frame
        /// until both sources are configured. The presentation steps run on every peer. The rest is
        /// server-only and skipped while stunned: corner correction, the attack cooldown, turning
        /// to face the target and idle audio.
        /// </summary>
        public override void Update()
        {
            try
            {
                _ownership.Ensure(this, Plugin.Log);
                base.Update();

                if (!_audioRouted)
                {
                    _audioRouted = ConfigureAudioSources();
                }

                if (isEnemyDead || StartOfRound.Instance == null ||
                    StartOfRound.Instance.allPlayersDead)
                {
                    return;
                }

                UpdateStun();
                if (currentBehaviourStateIndex != StateAttacking)
                {
                    _attackSwingPending = false;
                }

                UpdateWalkingAnimation();
                UpdateFrustratedLoop();
                UpdateEyeIrritation();
                UpdateAnimatorIntents();

                if (!IsServer || _wasStunned)
                {
                    return;
                }

                TickCornerClearance(Time.deltaTime);

                if (_attackCooldownTimer > 0.0f)
                {
                    _attackCooldownTimer -= Time.deltaTime;
                }

                // Because && binds tighter than ||, the body turns toward the target while
                // watching without frustration, and at any time while retreating.
                if (currentBehaviourStateIndex == StateWatching
                    && _brain.Reaction != EyeReaction.Frustrated
                    || currentBehaviourStateIndex == StateRetreating)
                {
                    FaceWatchTarget(Time.deltaTime);
                }

                TickIdleAudio();
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.Update: {ex}");
            }
        }

        /// <summary>
        /// Tracks stun start and end through EnemyStun, and writes the stunned bool on both edges.
        /// The server cancels any running attack coroutine when a stun starts, holds the agent for
        /// every stunned frame and releases it when the stun ends.
        /// </summary>
        private void UpdateStun()
        {
            StunEdge edge = EnemyStun.TrackStun(this, ref _wasStunned);
            if (edge != StunEdge.None && creatureAnimator != null)
            {
                // Both ends, so the "Stunned1" auto-exit always fires.
                creatureAnimator.SetBool(StunnedParameter, _wasStunned);
            }

            if (edge == StunEdge.Started)
            {
                _attackSwingPending = false;
            }

            if (IsServer)
            {
                if (_wasStunned)
                {
                    if (edge == StunEdge.Started && _attackCoroutine != null)
                    {
                        StopCoroutine(_attackCoroutine);
                        _attackCoroutine = null;
                    }

                    EnemyStun.HoldAgent(this);
                }
                else if (edge == StunEdge.Ended)
                {
                    EnemyStun.ReleaseAgent(this);
                }
            }
        }

        /// <summary>
        /// Speed is measured from the transform's frame-to-frame horizontal motion rather than from
        /// the agent, so non-owners, who only see synced positions, get the same speed and velocity
        /// values for gait and playback. The owner decides it is moving from the agent's velocity,
        /// using a squared threshold of 0.01 (0.1 units a second); others use the 0.15 s window.
        /// </summary>
        private void UpdateWalkingAnimation()
        {
            Vector3 position = transform.position;
            if (_hasLastAnimationPosition)
            {
                Vector3 deltaPosition = position - _lastAnimationPosition;
                if (deltaPosition.sqrMagnitude > 0.000001f)
                {
                    _remoteMovingUntil = Time.time + 0.15f;
                }

                float deltaTime = Time.deltaTime;
                if (deltaTime > 0.0f)
                {
                    deltaPosition.y = 0.0f;
                    _measuredSpeed = EyeLocomotion.SmoothSpeed(
                        _measuredSpeed, deltaPosition.magnitude / deltaTime, deltaTime);
                    _measuredVelocity.x = EyeLocomotion.SmoothSpeed(
                        _measuredVelocity.x, deltaPosition.x / deltaTime, deltaTime);
                    _measuredVelocity.z = EyeLocomotion.SmoothSpeed(
                        _measuredVelocity.z, deltaPosition.z / deltaTime, deltaTime);
                }
            }

            _lastAnimationPosition = position;
            _hasLastAnimationPosition = true;
            bool isMoving = IsOwner
                ? AgentCanNavigate && agent.velocity.sqrMagnitude > 0.01f
                : Time.time < _remoteMovingUntil;
            // Walking is forced off during the vent animation, attacking and blinded states, slow
            // watching, and any shown reaction except while retreating, where the creature does
            // walk while frustrated.
            if (!ventAnimationFinished
                || currentBehaviourStateIndex == StateAttacking
                || (currentBehaviourStateIndex == StateWatching && _measuredSpeed < WatchWalkMinSpeed)
                || currentBehaviourStateIndex == StateBlinded
                || (_localReaction != EyeReaction.None
                    && currentBehaviourStateIndex != StateRetreating))
            {
                isMoving = false;
            }

            _moving = isMoving;

            if (creatureAnimator == null)
            {
                return;
            }

            creatureAnimator.SetBool("isWalking", isMoving);
            UpdateGait(creatureAnimator);
            // While stunned or with an inactive animator, playback runs at normal speed so the
            // stun clip is not scaled by movement speed.
            creatureAnimator.speed = !_wasStunned && creatureAnimator.isActiveAndEnabled
                ? GetRunPlaybackSpeed(creatureAnimator)
                : 1.0f;
        }

        /// <summary>
        /// Playback is scaled to the measured speed only while moving, in the Run state (or
        /// transitioning into it), with no swing pending and no run-exit trigger set; any of those
        /// returns 1 so attack, hit or reaction clips play at normal speed.
        /// </summary>
        private float GetRunPlaybackSpeed(Animator animator)
        {
            if (!_moving || _attackSwingPending)
            {
                return 1.0f;
            }

            ResolveAnimatorContract();
            for (int i = 0; i < _runExitTriggerCount; i++)
            {
                if (animator.GetBool(_runExitTriggers[i]))
                {
                    return 1.0f;
                }
            }

            AnimatorStateInfo state = animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0)
                : animator.GetCurrentAnimatorStateInfo(0);
            if (state.shortNameHash != RunStateHash)
            {
                return 1.0f;
            }

            float configuredScale = Plugin.ModConfig != null ? Plugin.ModConfig.MovePlaybackScale.Value : 1.0f;
            float referenceSpeed = _hasMoveForwardParameter && _hasMoveStrafeParameter
                ? _gaitReferenceSpeed
                : 2.9f;
            return EyeLocomotion.RunPlaybackSpeed(_measuredSpeed, referenceSpeed, configuredScale);
        }

        /// <summary>
        /// The measured world velocity is turned into body-local forward and strafe, stepped
        /// through the gait state and blended into the two animator floats. The blend also
        /// refreshes the reference speed that run playback scales against. This is skipped unless
        /// the controller has both floats.
        /// </summary>
        private void UpdateGait(Animator animator)
        {
            ResolveAnimatorContract();
            if (!_hasMoveForwardParameter || !_hasMoveStrafeParameter)
            {
                return;
            }

            Vector3 localVelocity = transform.InverseTransformDirection(_measuredVelocity);
            EyeGait.Step(ref _gait, localVelocity.x, localVelocity.z, Time.deltaTime);
            EyeGait.Blend(in _gait, out float forward, out float strafe, out _gaitReferenceSpeed);
            animator.SetFloat(MoveForwardParameter, forward);
            animator.SetFloat(MoveStrafeParameter, strafe);
        }

        /// <summary>
        /// Resets the speed sample at the current position so the next frame measures from here
        /// instead of from an older position, such as one before a spawn or teleport.
        /// </summary>
        private void SeedSpeedSample()
        {
            _lastAnimationPosition = transform.position;
            _hasLastAnimationPosition = true;
            _measuredSpeed = 0.0f;
            _measuredVelocity = Vector3.zero;
            _gait = default(EyeGaitState);
        }

        /// <summary>
        /// Server-only decision tick. Corner edges and slot occupants are refreshed even when all
        /// players are dead. The reaction step is taken before the stun check, so time spent
        /// stunned is not later fed to the brain as one long step. A stun breaks the beam and
        /// clears the lit flag. If the reactions switch the state, this tick ends there; otherwise
        /// the current state's handler runs.
        /// </summary>
        public override void DoAIInterval()
        {
            try
            {
                base.DoAIInterval();
                if (isEnemyDead || StartOfRound.Instance == null || !IsServer)
                {
                    return;
                }

                TickCornerClearanceEdge();
                WatchSlotOccupants();
                if (StartOfRound.Instance.allPlayersDead)
                {
                    return;
                }

                float step = TakeReactionStep();

                if (EnemyStun.IsStunned(this))
                {
                    _brain.BreakBeam();
                    _networkLit.Value = false;
                    return;
                }

                if (TickReactions(step))
                {
                    return;
                }

                switch (currentBehaviourStateIndex)
                {
                    case StateRoaming:
                        DoRoaming();
                        break;
                    case StateWatching:
                        DoWatching(step);
                        break;
                    case StateChasing:
                        DoChasing();
                        break;
                    case StateBlinded:
                        HoldPosition();
                        break;
                    case StateAttacking:
                        RecoverInterruptedAttack();
                        break;
                    case StateRetreating:
                        DoRetreating(step);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.DoAIInterval: {ex}");
            }
        }

        /// <summary>
        /// Returns the seconds since the previous step, clamped to 0 to 0.5. For example, a 0.2 s
        /// gap returns 0.2, while a 2 s gap breaks the beam and returns 0.5, so a stall cannot
        /// count as sustained light.
        /// </summary>
        private float TakeReactionStep()
        {
            float now = Time.time;
            float elapsed = now - _lastReactionTickTime;
            _lastReactionTickTime = now;
            if (elapsed > MaxReactionStepSeconds)
            {
                _brain.BreakBeam();
            }

            return Mathf.Clamp(elapsed, 0.0f, MaxReactionStepSeconds);
        }

        /// <summary>
        /// Roaming priority: an active leave walk or a personal-space back-off takes the tick
        /// first, then a fresh noise reseeds the search, and only otherwise does the ordinary
        /// facility search continue. Noticing a player is checked last.
        /// </summary>
        private void DoRoaming()
        {
            ConfigureAgent(RoamSpeed, 0.0f);
            if (TickLeave() || TryStartPersonalSpace())
            {
                return;
            }

            if (!TryReseedSearchAtNoise())
            {
                StartFacilitySearchIfNeeded();
            }

            PlayerControllerB noticedPlayer = FindNoticeTarget();
            if (noticedPlayer == null)
            {
                return;
            }

            BeginWatching(noticedPlayer, true);
            LogDebug("Noticed " + noticedPlayer.playerUsername + "; watching.");
        }

        /// <summary>
        /// At most once every four seconds, takes a remembered noise and restarts the search
        /// centred on it. It returns false when the cooldown is running, the agent cannot navigate,
        /// or no noise is held, so the caller then falls back to the normal search.
        /// </summary>
        private bool TryReseedSearchAtNoise()
        {
            if (Time.time < _nextNoiseReseedTime || !AgentCanNavigate)
            {
                return false;
            }

            if (!_noiseMemory.TryTake(NoiseMemorySeconds, out Vector3 notable))
            {
                return false;
            }

            _nextNoiseReseedTime = Time.time + NoiseReseedCooldown;
            ConfigureSearchDefaults();
            StopSearch(currentSearch);
            StartSearch(notable, currentSearch);
            LogDebug("Heard a noise at " + notable + "; searching there.");
            return true;
        }

        /// <summary>
        /// Stares and light beams are only sampled in the roaming, watching and retreating states;
        /// in the other states the brain is told it is outside that phase and gets no beam holder.
        /// The eye counts as lit only while someone holds a beam on it and it is not already
        /// blinded. Brain events are handled in order, and the reaction is then published once.
        /// </summary>
        private bool TickReactions(float step)
        {
            int state = currentBehaviourStateIndex;
            bool roaming = state == StateRoaming;
            bool watching = state == StateWatching;
            bool roamingPhase = roaming || watching || state == StateRetreating;

            int beamHolder = NoPlayerSlot;

            if (roamingPhase)
            {
                SampleStares();
                FilterIgnoredStares();
                beamHolder = FindBeamHolderSlot();
            }

            _brain.Tick(step, roamingPhase, _brainStareSamples, beamHolder, ReactionThresholds);

            _networkLit.Value = roamingPhase && beamHolder != NoPlayerSlot
                                             && _brain.Reaction != EyeReaction.Blinded;

            for (int i = 0; i < _brain.Events.Count; i++)
            {
                HandleReactionEvent(_brain.Events[i]);
            }

            PublishReaction();

            // True once a transition switched the behaviour state, which ends this frame.
            return currentBehaviourStateIndex != state;
        }

        /// <summary>
        /// Turns each brain event into behaviour. A stare warning is only acted on for a targetable
        /// player, and is ignored while retreating. It may be taken over by the far-stare roll;
        /// otherwise the creature starts watching that player and plays the Mad cue.
        /// </summary>
        private void HandleReactionEvent(EyeReactionEvent reactionEvent)
        {
            PlayerControllerB player = VictimRpc.FromSlot(reactionEvent.PlayerId);
            switch (reactionEvent.Kind)
            {
                case EyeReactionEventKind.WarnStarted:
                    if (!IsTargetable(player))
                    {
                        // An untargetable starer is removed from the brain so its warning does not
                        // keep firing.
                        _brain.ForgetPlayer(reactionEvent.PlayerId);
                        break;
                    }

                    if (currentBehaviourStateIndex == StateRetreating || TryRollFarStare(player, reactionEvent.PlayerId))
                    {
                        break;
                    }

                    BeginWatching(player, false);
                    BroadcastAudioCue(AudioCue.Mad, true);
                    LogDebug(player.playerUsername + " keeps staring; frustrated warning.");
                    break;

                case EyeReactionEventKind.WarnEnded:
                    // A warning that wears off only ends the watch when it belongs to the player
                    // currently watched; that player then gets the notice cooldown.
                    if (currentBehaviourStateIndex == StateWatching
                        && player != null
                        && targetPlayer == player)
                    {
                        LogDebug(player.playerUsername +
                                 "'s stare wore off; leaving them alone.");
                        DropTarget(true);
                    }

                    break;

                case EyeReactionEventKind.StareAttack:
                    if (IsTargetable(player))
                    {
                        LogDebug(player.playerUsername + " stared too long; attacking.");
                        BeginChase(player);
                    }

                    break;

                case EyeReactionEventKind.Blinded:
                    LogDebug("Blinded by " +
                             (player != null ? player.playerUsername : "a light") + ".");
                    EnterBlinded();
                    break;

                // When the recoil ends, the creature chases the blinding player if that player is
                // still targetable, and otherwise goes back to roaming without a notice cooldown.
                case EyeReactionEventKind.RecoilFinished:
                    if (IsTargetable(player))
                    {
                        LogDebug("Recovered from the light; chasing " + player.playerUsername + ".");
                        BeginChase(player);
                    }
                    else
                    {
                        LogDebug("Recovered from the light; nobody left to chase.");
                        DropTarget(false);
                    }

                    break;
            }
        }

        /// <summary>
        /// Retreating always shows as Frustrated; otherwise the brain's reaction is shown. Only a
        /// change is sent, with the server start time for late joiners and an RPC for live peers,
        /// so calling this repeatedly costs nothing.
        /// </summary>
        private void PublishReaction()
        {
            EyeReaction published = currentBehaviourStateIndex == StateRetreating
                ? EyeReaction.Frustrated
                : _brain.Reaction;
            if (published == _publishedReaction)
            {
                return;
            }

            _publishedReaction = published;
            _networkReaction.Value = (int)published;
            _networkReactionStart.Value = NetworkManager != null ? NetworkManager.ServerTime.Time : 0.0;
            PlayReactionClientRpc((int)published);
        }

        /// <summary>
        /// The network variable is written every time, but the base state switch only happens when
        /// the state actually changes.
        /// </summary>
        private void SwitchState(int state)
        {
            _networkState.Value = state;
            if (currentBehaviourStateIndex != state)
            {
                SwitchToBehaviourState(state);
            }
        }

        /// <summary>
        /// The watch clock restarts for a new watch, for a new target, or when a back-off was
        /// running. The back-off flag is read before EndRetreatModes clears it. A creature already
        /// watching only swaps its target and returns before the notice vocal and state switch.
        /// </summary>
        private void BeginWatching(PlayerControllerB player, bool noticeVocal)
        {
            bool reSeat = _backingOff;
            EndRetreatModes();
            bool wasWatching = currentBehaviourStateIndex == StateWatching;
            if ((!wasWatching || targetPlayer != player) || reSeat)
            {
                RestartWatchLifetime();
            }

            HoldPosition();
            targetPlayer = player;
            _gazeConfirmedForTarget = false;
            _loseTargetTimer = 0.0f;
            if (wasWatching)
            {
                return;
            }

            if (noticeVocal)
            {
                BroadcastAudioCue(AudioCue.Vocal, true);
            }

            SwitchState(StateWatching);
        }

        private void RestartWatchLifetime()
        {
            _watchStartedAt = Time.time;
            _watchOutOfSightTime = 0.0f;
        }

        /// <summary>
        /// Watching holds position and, with each step, adds to the time the target has been out of
        /// range or sight. For example, with steps of 0.2 s, fifteen consecutive misses reach the 3
        /// s limit; one good sighting resets the count. Watching also ends twelve seconds in if the
        /// player never built up any stare.
        /// </summary>
        private void DoWatching(float step)
        {
            PlayerControllerB player = targetPlayer;
            if (!IsTargetable(player))
            {
                StopWatching();
                return;
            }

            // A player who comes too close, or a back-off still under way, takes over the tick
            // before the sight checks.
            if (TryStartPersonalSpace() || TickBackOff())
            {
                return;
            }

            HoldPosition();
            Vector3 viewPosition = GetPlayerViewPosition(player);
            float range = WatchRange;
            bool insideRange = (viewPosition - GetEyeFocusPosition()).sqrMagnitude <= range * range;
            // The sight check uses one unit more than the range, so a player right at the edge of
            // the range is not lost to the ray's length.
            if (insideRange && HasClearSightFromEye(viewPosition, range + 1.0f))
            {
                _watchOutOfSightTime = 0.0f;
            }
            else
            {
                _watchOutOfSightTime += step;
                if (_watchOutOfSightTime >= WatchOutageSeconds)
                {
                    LogDebug("Lost sight of " + player.playerUsername +
                             " or out of watching range; stops watching.");
                    StopWatching();
                    return;
                }
            }

            if (Time.time - _watchStartedAt >= WatchFirstStareSeconds
                && _brain.StareMeter(PlayerSlot(player)) <= 0.0f)
            {
                LogDebug(player.playerUsername + " never stared; stops watching.");
                StopWatching();
            }
        }

        /// <summary>
        /// Clears the player's brain record before dropping them, so the published reaction no
        /// longer reflects the abandoned stare; the drop adds a notice cooldown.
        /// </summary>
        private void StopWatching()
        {
            int player = PlayerSlot(targetPlayer);
            _brain.ForgetPlayer(player);
            PublishReaction();
            DropTarget(true);
        }

        /// <summary>
        /// Whether the chase starts from an idle state is decided before the state changes, so the
        /// Aggro cue plays only on entering a chase, not on re-targeting mid-chase. The stopping
        /// distance is max(0.25, 2.5 × 0.65) = 1.625, inside the 2.5 attack range.
        /// </summary>
        private void BeginChase(PlayerControllerB player)
        {
            bool fromIdle = currentBehaviourStateIndex != StateChasing
                            && currentBehaviourStateIndex != StateAttacking;
            EndRetreatModes();
            _brain.Reset();
            StopFacilitySearch();
            moveTowardsDestination = true;
            SetMovingTowardsTargetPlayer(player);
            _gazeConfirmedForTarget = true;
            _loseTargetTimer = 0.0f;
            ConfigureAgent(ChaseSpeed, Mathf.Max(0.25f, AttackRange * 0.65f));
            if (fromIdle)
            {
                BroadcastAudioCue(AudioCue.Aggro, true);
            }

            SwitchState(StateChasing);
            PublishReaction();
        }

        /// <summary>
        /// Blinding cancels any bite in progress, drops the target and stops movement; which player
        /// to chase later comes from the brain's RecoilFinished event.
        /// </summary>
        private void EnterBlinded()
        {
            EndRetreatModes();
            if (_attackCoroutine != null)
            {
                StopCoroutine(_attackCoroutine);
                _attackCoroutine = null;
            }

            HoldPosition();
            targetPlayer = null;
            _gazeConfirmedForTarget = false;
            _loseTargetTimer = 0.0f;
            BroadcastAudioCue(AudioCue.LightScare, true);
            SwitchState(StateBlinded);
        }

        /// <summary>
        /// Stopping also zeroes agent speed, so any later movement must go through ConfigureAgent
        /// again.
        /// </summary>
        private void HoldPosition()
        {
            StopFacilitySearch();
            moveTowardsDestination = false;
            StopAgentPath();
        }

        /// <summary>
        /// A player's slot is their index in allPlayerScripts, the same index used for stare
        /// samples and brain records; NoPlayerSlot (-1) is returned for a null player or a missing
        /// player list.
        /// </summary>
        private static int PlayerSlot(PlayerControllerB player)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts
                : null;
            if (player == null || players == null)
            {
                return NoPlayerSlot;
            }

            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] == player)
                {
                    return i;
                }
            }

            return NoPlayerSlot;
        }

        private void DoChasing()
        {
            // A chase is started by a staring, so the proximity leg only holds the chase together.
            if (!IsTargetable(targetPlayer) || !_gazeConfirmedForTarget)
            {
                DropTarget(false);
                return;
            }

            // The chase holds while the target is within the leash and visible; otherwise
            // AIIntervalTime accumulates. With an interval of 0.2 s, eighteen missed ticks pass
            // the 3.5 s limit, and the creature then falls back to watching the same player with
            // its brain cleared.
            float distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
            bool keepingTarget = distance <= ChaseLeashDistance
                                 && HasClearSightToPlayer(targetPlayer,
                                     Mathf.Max(NoticeRange, ChaseLeashDistance));
            if (!keepingTarget)
            {
                _loseTargetTimer += AIIntervalTime;
                if (_loseTargetTimer >= LoseTargetSeconds)
                {
                    LogDebug(string.Format("Lost {0} after {1:F1}s; watching them.",
                        targetPlayer.playerUsername, _loseTargetTimer));
                    _brain.Reset();
                    PublishReaction();
                    BeginWatching(targetPlayer, true);
                    return;
                }
            }
            else
            {
                _loseTargetTimer = 0.0f;
            }

            ConfigureAgent(ChaseSpeed, Mathf.Max(0.25f, AttackRange * 0.65f));
            SetMovingTowardsTargetPlayer(targetPlayer);
            // A bite starts only inside the 2.5 attack range and after the previous bite's
            // cooldown has run out.
            if (distance <= AttackRange && _attackCooldownTimer <= 0.0f)
            {
                EnterAttacking();
            }
        }

        /// <summary>
        /// The attack switches state, fires the attack trigger on every client and starts the
        /// cooldown coroutine, replacing any earlier coroutine so only one ever runs.
        /// </summary>
        private void EnterAttacking()
        {
            if (!_gazeConfirmedForTarget || !IsTargetable(targetPlayer))
            {
                return;
            }

            StopAgentPath();
            SwitchState(StateAttacking);
            PlayAttackAnimationClientRpc();
            BroadcastAudioCue(AudioCue.Attack, true);
            if (_attackCoroutine != null)
            {
                StopCoroutine(_attackCoroutine);
            }

            _attackCoroutine = StartCoroutine(AttackRoutine());
        }

        /// <summary>
        /// C# does not allow yield return inside a try with a catch, so the setup and the
        /// resolution are wrapped separately around the wait. After one cooldown, the creature
        /// resumes the chase if its target is still valid and gaze-confirmed, and otherwise drops
        /// it. The cooldown timer set here also gates the next attack in DoChasing.
        /// </summary>
        private IEnumerator AttackRoutine()
        {
            try
            {
                _attackCooldownTimer = AttackCooldown;
            }
            catch (Exception ex)
            {
                LogError($"AttackRoutine begin: {ex}");
                _attackCoroutine = null;
                yield break;
            }

            yield return new WaitForSeconds(AttackCooldown);

            try
            {
                if (isEnemyDead)
                {
                    _attackCoroutine = null;
                    yield break;
                }

                if (!IsTargetable(targetPlayer) || !_gazeConfirmedForTarget)
                {
                    DropTarget(false);
                }
                else
                {
                    SwitchState(StateChasing);
                }
            }
            catch (Exception ex)
            {
                LogError($"AttackRoutine end: {ex}");
            }

            _attackCoroutine = null;
        }

        /// <summary>
        /// When the creature is still attacking but no coroutine is running (for example after a
        /// stun stopped it), this resolves the state the way the coroutine would have.
        /// </summary>
        private void RecoverInterruptedAttack()
        {
            if (_attackCoroutine != null)
            {
                return;
            }

            if (IsTargetable(targetPlayer) && _gazeConfirmedForTarget)
            {
                SwitchState(StateChasing);
            }
            else
            {
                DropTarget(false);
            }
        }

        /// <summary>
        /// Marks a swing as pending so hit reactions and run playback scaling leave the attack clip
        /// alone until the Anim_AttackDamage event clears the mark.
        /// </summary>
        [ClientRpc]
        public void PlayAttackAnimationClientRpc()
        {
            if (isEnemyDead || creatureAnimator == null)
            {
                return;
            }

            _attackSwingPending = true;
            creatureAnimator.SetTrigger("doAttack");
        }

        [ClientRpc]
        public void PlayReactionClientRpc(int reaction)
        {
            try
            {
                _reactionRpcReceived = true;
                ApplyReactionLocal(ToReaction(reaction), true);
            }
            catch (Exception ex)
            {
                LogError($"PlayReactionClientRpc: {ex}");
            }
        }

        /// <summary>
        /// Only Frustrated and Blinded are accepted from the wire; any other value, including
        /// unknown ones, becomes None.
        /// </summary>
        private static EyeReaction ToReaction(int value)
        {
            return value == (int)EyeReaction.Frustrated || value == (int)EyeReaction.Blinded
                ? (EyeReaction)value
                : EyeReaction.None;
        }

        /// <summary>
        /// Applies a reaction on this peer. liveTrigger is false for the late-join snapshot, which
        /// skips the one-shot glare and blinded triggers and the flinch, because those moments have
        /// already passed. A dead creature always shows None.
        /// </summary>
        private void ApplyReactionLocal(EyeReaction reaction, bool liveTrigger)
        {
            if (isEnemyDead)
            {
                reaction = EyeReaction.None;
            }

            EyeReaction previous = _localReaction;
            _localReaction = reaction;
            if (reaction == EyeReaction.Blinded)
            {
                _eyeIrritation = 0.0f;
                if (liveTrigger)
                {
                    StartLightScareFlinch();
                }
            }

            if (creatureAnimator == null)
            {
                return;
            }

            ResolveAnimatorContract();
            switch (reaction)
            {
                case EyeReaction.Frustrated:
                    creatureAnimator.ResetTrigger(DoBlindedTrigger);
                    // Pause the decaying roam run, or it drowns the glare out.
                    creatureAnimator.SetBool("isWalking", false);
                    if (liveTrigger && previous != EyeReaction.Frustrated && _hasDoGlareParameter)
                    {
                        creatureAnimator.SetTrigger(DoGlareTrigger);
                    }

                    break;
                case EyeReaction.Blinded:
                    if (_hasDoFrustratedParameter)
                    {
                        creatureAnimator.ResetTrigger(DoFrustratedTrigger);
                    }

                    if (_hasDoGlareParameter)
                    {
                        creatureAnimator.ResetTrigger(DoGlareTrigger);
                    }

                    if (_hasEyeIrritationParameter)
                    {
                        creatureAnimator.SetFloat(EyeIrritationParameter, 0.0f);
                    }

                    // Or the run clip keeps animating under the held Blinded pose.
                    creatureAnimator.SetBool("isWalking", false);
                    if (liveTrigger)
                    {
                        creatureAnimator.SetTrigger(DoBlindedTrigger);
                    }

                    break;
                default:
                    if (_hasDoFrustratedParameter)
                    {
                        creatureAnimator.ResetTrigger(DoFrustratedTrigger);
                    }

                    creatureAnimator.ResetTrigger(DoBlindedTrigger);
                    break;
            }
        }

        /// <summary>
        /// Runs once on a client at Start, and does nothing when a live reaction RPC has already
        /// arrived. The reaction's age is taken from the server clock. For example, a Blinded start
        /// at 10.0 s seen at 10.6 s gives an age of 0.6, which starts the clip at 0.5 of the 1.2 s
        /// recoil.
        /// </summary>
        private void ApplyReactionSnapshot()
        {
            if (_reactionRpcReceived || isEnemyDead)
            {
                return;
            }

            EyeReaction reaction = ToReaction(_networkReaction.Value);
            if (reaction == EyeReaction.None)
            {
                return;
            }

            double now = NetworkManager != null ? NetworkManager.ServerTime.Time : _networkReactionStart.Value;
            float age = Mathf.Max(0.0f, (float)(now - _networkReactionStart.Value));

            ApplyReactionLocal(reaction, false);
            if (reaction == EyeReaction.Blinded && creatureAnimator != null && age < BlindedRecoilSeconds)
            {
                // A late joiner picks the recoil up at the phase it has reached.
                creatureAnimator.Play(BlindedStatePath, 0, age / BlindedRecoilSeconds);
            }

            LogDebug($"Late-join snapshot: {reaction}, {age:F2}s in.");
        }

        private void UpdateFrustratedLoop()
        {
            // The retreat owns WatchIdle, eye-only frustration yields to it like the lids.
            if (_localReaction != EyeReaction.Frustrated
                || creatureAnimator == null
                || !creatureAnimator.isActiveAndEnabled)
            {
                return;
            }

            if (currentBehaviourStateIndex == EyeMonsterAI.StateRetreating)
            {
                return;
            }

            // Outside retreating, and only when the controller supports eye-only frustration, the
            // frustrated trigger is fired again whenever the base layer sits settled in
            // Frustrated, Idle or Run. A pending hit or a transition in progress holds it off, so
            // the trigger cannot cut those short.
            ResolveAnimatorContract();
            if (!_eyeOnlyFrustration)
            {
                return;
            }

            if (creatureAnimator.IsInTransition(0) || creatureAnimator.GetBool(DoHitTrigger))
            {
                return;
            }

            int state = creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (state == FrustratedStateHash
                || state == IdleStateHash
                || state == RunStateHash)
            {
                creatureAnimator.SetTrigger(DoFrustratedTrigger);
            }
        }

        /// <summary>
        /// Irritation rises toward 1 while frustrated, falls toward 0 otherwise and is cleared at
        /// once when blinded. It is mirrored to the animator only when the controller has the
        /// float.
        /// </summary>
        private void UpdateEyeIrritation()
        {
            if (_localReaction == EyeReaction.Blinded)
            {
                _eyeIrritation = 0.0f;
            }
            else if (_localReaction == EyeReaction.Frustrated)
            {
                _eyeIrritation = Mathf.MoveTowards(_eyeIrritation, 1.0f,
                    Time.deltaTime / GlareRiseSeconds);
            }
            else
            {
                _eyeIrritation = Mathf.MoveTowards(_eyeIrritation, 0.0f,
                    Time.deltaTime / GlareFadeSeconds);
            }

            ResolveAnimatorContract();
            if (_hasEyeIrritationParameter)
            {
                creatureAnimator.SetFloat(EyeIrritationParameter, _eyeIrritation);
            }
        }

        /// <summary>
        /// Mirrors watching and frustration into animator bools, writing each bool only when it
        /// changes, or on the first pass after the contract was reset. Settle is considered only
        /// once the bools have been seeded, so a fresh animator never receives a settle trigger
        /// from an unknown previous state.
        /// </summary>
        private void UpdateAnimatorIntents()
        {
            if (creatureAnimator == null)
            {
                return;
            }

            ResolveAnimatorContract();
            if (!_hasWatchIdleParameter && !_hasFrustratedParameter && !_hasSettleParameter)
            {
                return;
            }

            int state = currentBehaviourStateIndex;
            bool watchIdle = EyeAnimatorIntents.WatchIdle(
                state == StateWatching, _localReaction, isEnemyDead);
            bool frustrated = EyeAnimatorIntents.Frustrated(_localReaction, isEnemyDead);
            bool busy = state == StateChasing || state == StateAttacking
                        || state == StateBlinded || _localReaction == EyeReaction.Blinded;

            bool seeded = _intentsSeeded;
            if (_hasWatchIdleParameter)
            {
                if (!seeded || watchIdle != _watchIdleIntent)
                {
                    creatureAnimator.SetBool(WatchIdleParameter, watchIdle);
                }
            }

            if (_hasFrustratedParameter)
            {
                if (!seeded || frustrated != _frustratedIntent)
                {
                    creatureAnimator.SetBool(FrustratedParameter, frustrated);
                }
            }

            if (seeded && _hasSettleParameter
                && EyeAnimatorIntents.Settles(_watchIdleIntent, _frustratedIntent,
                    watchIdle, frustrated, busy, isEnemyDead))
            {
                creatureAnimator.SetTrigger(SettleTrigger);
            }

            _intentsSeeded = true;
            _watchIdleIntent = watchIdle;
            _frustratedIntent = frustrated;
        }

        /// <summary>
        /// Scans the animator's parameters once per animator instance. A changed animator resets
        /// every flag, the gait state and the intent seeding, so no value cached for the old
        /// controller is applied to the new one. A missing animator, or one without parameters,
        /// leaves all features off.
        /// </summary>
        private void ResolveAnimatorContract()
        {
            Animator animator = creatureAnimator;
            if (animator == _contractAnimator)
            {
                return;
            }

            _contractAnimator = null;
            _hasEyeIrritationParameter = false;
            _hasDoGlareParameter = false;
            _hasDoFrustratedParameter = false;
            _hasWatchIdleParameter = false;
            _hasFrustratedParameter = false;
            _hasSettleParameter = false;
            _hasMoveForwardParameter = false;
            _hasMoveStrafeParameter = false;
            _gait = default(EyeGaitState);
            _eyeOnlyFrustration = false;
            _intentsSeeded = false;
            _runExitTriggerCount = 0;
            if (animator == null || animator.parameterCount == 0)
            {
                return;
            }

            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger
                    && ExitsRun(parameter.nameHash)
                    && _runExitTriggerCount < _runExitTriggers.Length)
                {
                    _runExitTriggers[_runExitTriggerCount++] = parameter.nameHash;
                }

                if (parameter.nameHash == EyeIrritationParameter
                         && parameter.type == AnimatorControllerParameterType.Float)
                {
                    _hasEyeIrritationParameter = true;
                }
                else if (parameter.nameHash == DoGlareTrigger
                         && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasDoGlareParameter = true;
                }
                else if (parameter.nameHash == DoFrustratedTrigger
                         && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasDoFrustratedParameter = true;
                }
                else if (parameter.nameHash == WatchIdleParameter
                         && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    _hasWatchIdleParameter = true;
                }
                else if (parameter.nameHash == FrustratedParameter
                         && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    _hasFrustratedParameter = true;
                }
                else if (parameter.nameHash == SettleTrigger
                         && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasSettleParameter = true;
                }
                else if (parameter.nameHash == MoveForwardParameter
                         && parameter.type == AnimatorControllerParameterType.Float)
                {
                    _hasMoveForwardParameter = true;
                }
                else if (parameter.nameHash == MoveStrafeParameter
                         && parameter.type == AnimatorControllerParameterType.Float)
                {
                    _hasMoveStrafeParameter = true;
                }
            }

            // The contract is cached even when nothing matched, so the parameter scan is not
            // repeated until creatureAnimator changes.
            _eyeOnlyFrustration = _hasEyeIrritationParameter
                                  && _hasDoFrustratedParameter
                                  && animator.HasState(0, FrustratedStatePathHash);
            _contractAnimator = animator;
        }

        private static bool ExitsRun(int parameterHash)
        {
            return parameterHash == DoAttackTrigger
                   || parameterHash == DoHitTrigger
                   || parameterHash == DoBlindedTrigger
                   || parameterHash == DoFrustratedTrigger
                   || parameterHash == DoGlareTrigger;
        }

        /// <summary>
        /// Clears the brain and the published reaction on the server; the network variables are
        /// written only when the object is spawned.
        /// </summary>
        private void ClearReactionsOnDeath()
        {
            _brain.Reset();
            _publishedReaction = EyeReaction.None;
            if (!IsSpawned)
            {
                // A network behaviour cannot write a NetworkVariable before it spawns.
                return;
            }

            _networkReaction.Value = (int)EyeReaction.None;
            _networkReactionStart.Value = NetworkManager != null ? NetworkManager.ServerTime.Time : 0.0;
            _networkLit.Value = false;
        }

        /// <summary>
        /// Picks the nearest targetable player who is not under a notice cooldown, is within
        /// NoticeRange of the eye, and passes a 52-degree line-of-sight check from the eye. The
        /// sight range is rounded up, so a notice range of 12.3 checks 13.
        /// </summary>
        private PlayerControllerB FindNoticeTarget()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            PlayerControllerB nearest = null;
            float bestDistanceSquared = float.PositiveInfinity;
            float rangeSquared = NoticeRange * NoticeRange;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsTargetable(player) || IsNoticeCoolingDown(player))
                {
                    continue;
                }

                Vector3 viewPosition = player.gameplayCamera != null
                    ? player.gameplayCamera.transform.position
                    : player.transform.position + Vector3.up;
                float distanceSquared = (viewPosition - GetEyeFocusPosition()).sqrMagnitude;
                if (distanceSquared > rangeSquared || distanceSquared >= bestDistanceSquared)
                {
                    continue;
                }

                int sightRange = Mathf.CeilToInt(NoticeRange);
                if (!CheckLineOfSightForPosition(viewPosition, NoticeViewAngle, sightRange, -1f, eye))
                {
                    continue;
                }

                nearest = player;
                bestDistanceSquared = distanceSquared;
            }

            return nearest;
        }

        private bool HasClearSightToPlayer(PlayerControllerB player, float range)
        {
            if (!IsTargetable(player))
            {
                return false;
            }

            return HasClearSightFromEye(GetPlayerViewPosition(player), range);
        }

        /// <summary>
        /// Passes a 180-degree view angle, unlike the 52 degrees used for noticing, so a watched or
        /// chased player is judged by obstruction and range rather than by the eye's facing.
        /// </summary>
        private bool HasClearSightFromEye(Vector3 targetPosition, float range)
        {
            return CheckLineOfSightForPosition(targetPosition, 180.0f,
                Mathf.CeilToInt(range), -1f, eye);
        }

        private static Vector3 GetPlayerViewPosition(PlayerControllerB player)
        {
            return player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up;
        }

        /// <summary>
        /// Fills one sample per player slot: Gone for a slot with no living player, Staring or
        /// StaringClose for a targetable player looking at the eye, Away otherwise. Both arrays are
        /// reallocated when the player count changes. A slot's distance stays infinite unless the
        /// player is targetable and the sample's underlying enum value is nonzero.
        /// </summary>
        private void SampleStares()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            int count = players != null ? players.Length : 0;
            if (_stareSamples.Length != count)
            {
                _stareSamples = new EyeStareSample[count];
                _stareDistances = new float[count];
            }

            if (count == 0)
            {
                return;
            }

            Vector3 eye = GetEyeFocusPosition();
            float range = StareRange;
            int sightRange = Mathf.CeilToInt(range);
            float gazeAngle = PlayerGazeAngle;
            float closeRange = StareAttackRange;
            float closeRangeSquared = closeRange * closeRange;
            for (int i = 0; i < count; i++)
            {
                PlayerControllerB player = players[i];
                if (!IsLivingPlayer(player))
                {
                    // Only genuinely gone re-arms a spent player's full window.
                    _stareSamples[i] = EyeStareSample.Gone;
                }
                else if (IsTargetable(player)
                         && IsStaringAtEye(player, eye, range, sightRange, gazeAngle))
                {
                    // A stare attack range of 0 turns off close stares entirely; otherwise a stare
                    // from within that distance is marked close.
                    bool close = closeRange > 0.0f
                                 && (GetPlayerViewPosition(player) - eye).sqrMagnitude
                                 <= closeRangeSquared;
                    _stareSamples[i] = close ? EyeStareSample.StaringClose : EyeStareSample.Staring;
                }
                else
                {
                    _stareSamples[i] = EyeStareSample.Away;
                }

                _stareDistances[i] = (byte)_stareSamples[i] != 0 && IsTargetable(player)
                    ? (GetPlayerViewPosition(player) - eye).magnitude
                    : float.PositiveInfinity;
            }
        }

        /// <summary>
        /// A stare counts when the player's view point is within range and in front of the body
        /// (within 90 degrees of its forward), the player's own sight check with the gaze angle
        /// reaches the eye, and the eye in turn has a clear line back to the player.
        /// </summary>
        private bool IsStaringAtEye(PlayerControllerB player, Vector3 eyePosition, float range,
            int sightRange, float gazeAngle)
        {
            Vector3 viewPosition = GetPlayerViewPosition(player);
            Vector3 toPlayer = viewPosition - eyePosition;
            if (toPlayer.sqrMagnitude > range * range || Vector3.Angle(transform.forward, toPlayer) > 90.0f)
            {
                return false;
            }

            return player.HasLineOfSightToPosition(eyePosition, gazeAngle, sightRange)
                   && HasClearSightFromEye(viewPosition, range + 1.0f);
        }

        /// <summary>
        /// Without an eye anchor, the focus point is 1.45 units above the root.
        /// </summary>
        private Vector3 GetEyeFocusPosition()
        {
            return eye != null ? eye.position : transform.position + Vector3.up * 1.45f;
        }

        private bool IsTargetable(PlayerControllerB player)
        {
            return player != null && PlayerIsTargetable(player, false, false, true);
        }

        /// <summary>
        /// Only checks that the player is controlled and not dead; the stricter IsTargetable is
        /// used wherever behaviour, rather than presentation, depends on the player.
        /// </summary>
        private static bool IsLivingPlayer(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        private bool IsNoticeCoolingDown(PlayerControllerB player)
        {
            if (player == null)
            {
                return false;
            }

            float hideUntil;
            return _noticeCooldownUntil.TryGetValue(player.actualClientId, out hideUntil)
                   && Time.time < hideUntil;
        }

        /// <summary>
        /// Always returns the creature to roaming at roam speed, ending any retreat mode and
        /// running bite. With addNoticeCooldown, the dropped player cannot be noticed again for
        /// four seconds.
        /// </summary>
        private void DropTarget(bool addNoticeCooldown)
        {
            PlayerControllerB droppedPlayer = targetPlayer;
            if (addNoticeCooldown && droppedPlayer != null)
            {
                _noticeCooldownUntil[droppedPlayer.actualClientId] =
                    Time.time + FailedNoticeCooldown;
            }

            EndRetreatModes();
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            _gazeConfirmedForTarget = false;
            _loseTargetTimer = 0.0f;
            if (_attackCoroutine != null)
            {
                StopCoroutine(_attackCoroutine);
                _attackCoroutine = null;
            }

            ConfigureAgent(RoamSpeed, 0.0f);
            SwitchState(StateRoaming);
        }

        /// <summary>
        /// Turns only around the vertical axis at 180 degrees a second, so a 90-degree turn takes
        /// half a second; a target standing almost on top of the body is ignored so the look
        /// rotation never gets a zero vector.
        /// </summary>
        private void FaceWatchTarget(float deltaTime)
        {
            if (targetPlayer == null)
            {
                return;
            }

            Vector3 direction = targetPlayer.transform.position - transform.position;
            direction.y = 0.0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            Quaternion desired = Quaternion.LookRotation(direction, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, desired,
                WatchTurnDegreesPerSecond * deltaTime);
        }

        /// <summary>
        /// Creates the search routine if needed and applies the looping, randomized settings each
        /// time before a search starts, so a reseeded search behaves the same as a fresh one.
        /// </summary>
        private void ConfigureSearchDefaults()
        {
            if (currentSearch == null)
            {
                currentSearch = new AISearchRoutine();
            }

            currentSearch.loopSearch = true;
            currentSearch.randomized = true;
            currentSearch.searchWidth = 200.0f;
            currentSearch.searchPrecision = 5.0f;
        }

        private void StartFacilitySearchIfNeeded()
        {
            if (!IsServer || !AgentCanNavigate)
            {
                return;
            }

            ConfigureSearchDefaults();

            if (!currentSearch.inProgress)
            {
                StartSearch(transform.position, currentSearch);
            }
        }

        private void StopFacilitySearch()
        {
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch, false);
            }
        }

        /// <summary>
        /// Has no effect while the agent cannot navigate, so callers must not rely on it having
        /// applied the speed.
        /// </summary>
        private void ConfigureAgent(float speed, float stoppingDistance)
        {
            if (!AgentCanNavigate)
            {
                return;
            }

            agent.speed = speed;
            agent.stoppingDistance = stoppingDistance;
        }

        /// <summary>
        /// Clears the base's player-following flag even when the agent is off the nav mesh; the
        /// path, velocity and speed are cleared only when it can navigate.
        /// </summary>
        private void StopAgentPath()
        {
            movingTowardsTargetPlayer = false;
            if (!AgentCanNavigate)
            {
                return;
            }

            agent.ResetPath();
            agent.velocity = Vector3.zero;
            agent.speed = 0.0f;
        }

        /// <summary>
        /// Returns the slot of the nearest living player whose flashlight, or helmet light when
        /// allowed, points at the eye within range and the 25-degree cone (cosine about 0.906).
        /// Ties keep the lower slot, because a candidate must be strictly nearer to replace the
        /// current one.
        /// </summary>
        private int FindBeamHolderSlot()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return NoPlayerSlot;
            }

            float coneCosine = Mathf.Cos(Mathf.Clamp(FlashlightDetectionAngle, 1f, 89f) * Mathf.Deg2Rad);
            float range = FlashlightDetectionRange;
            bool helmet = HelmetLightCounts;
            Vector3 eyePosition = GetEyeFocusPosition();

            int best = NoPlayerSlot;
            float bestDistanceSquared = float.PositiveInfinity;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            for (int slot = 0; slot < players.Length; slot++)
            {
                PlayerControllerB player = players[slot];
                if (!IsLivingPlayer(player))
                {
                    continue;
                }

                bool lit = CheckFlashlightSource(player, range, coneCosine, out Vector3 source)
                           || (helmet && CheckHelmetLight(player, range, coneCosine, out source));
                if (!lit)
                {
                    continue;
                }

                float distanceSquared = (source - eyePosition).sqrMagnitude;
                if (distanceSquared >= bestDistanceSquared)
                {
                    continue;
                }

                best = slot;
                bestDistanceSquared = distanceSquared;
            }

            return best;
        }

        /// <summary>
        /// A held flashlight in use is checked at its bulb, falling back to the item's transform,
        /// and then at its glow object; the first one whose beam reaches the eye reports its
        /// position.
        /// </summary>
        private bool CheckFlashlightSource(PlayerControllerB player, float range, float angleCosine,
            out Vector3 sourcePosition)
        {
            sourcePosition = Vector3.zero;
            FlashlightItem flashlight = player.currentlyHeldObjectServer as FlashlightItem;
            if (flashlight == null || !flashlight.isBeingUsed)
            {
                return false;
            }

            Transform bulb = flashlight.flashlightBulb != null
                ? flashlight.flashlightBulb.transform
                : flashlight.transform;
            if (CheckLightBeam(bulb.position, bulb.forward, GetEyeFocusPosition(), range, angleCosine))
            {
                sourcePosition = bulb.position;
                return true;
            }

            if (flashlight.flashlightBulbGlow != null
                && CheckLightBeam(flashlight.flashlightBulbGlow.transform.position,
                    flashlight.flashlightBulbGlow.transform.forward,
                    GetEyeFocusPosition(), range, angleCosine))
            {
                sourcePosition = flashlight.flashlightBulbGlow.transform.position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A helmet light must be enabled with positive intensity. Its beam is checked from the
        /// player's camera when there is one, so it follows where the player looks.
        /// </summary>
        private bool CheckHelmetLight(PlayerControllerB player, float range, float angleCosine,
            out Vector3 sourcePosition)
        {
            sourcePosition = Vector3.zero;
            Light light = player.helmetLight;
            if (light == null || !light.enabled || light.intensity <= 0.0f)
            {
                return false;
            }

            Transform source = player.gameplayCamera != null
                ? player.gameplayCamera.transform
                : light.transform;
            if (!CheckLightBeam(source.position, source.forward, GetEyeFocusPosition(), range, angleCosine))
            {
                return false;
            }

            sourcePosition = source.position;
            return true;
        }

        /// <summary>
        /// A beam hits when the eye is more than 0.01 and at most range away from the source, the
        /// cosine of the angle between the source's forward and the direction to the eye exceeds
        /// the cone cosine, and nothing blocks the line.
        /// </summary>
        private bool CheckLightBeam(Vector3 sourcePosition, Vector3 sourceForward,
            Vector3 detectionPoint, float range, float angleCosine)
        {
            Vector3 toDetection = detectionPoint - sourcePosition;
            float distance = toDetection.magnitude;
            if (distance <= 0.01f || distance > range)
            {
                return false;
            }

            Vector3 toDetectionDirection = toDetection / distance;
            return Vector3.Dot(sourceForward.normalized, toDetectionDirection) > angleCosine
                   && HasUnobstructedLine(sourcePosition, detectionPoint);
        }

        /// <summary>
        /// Raycasts against the round's collider and room mask, ignoring triggers and any collider
        /// under this creature's own transform, so the body never blocks its own sight. With no
        /// round instance, or a line shorter than 0.01, the line counts as clear.
        /// </summary>
        private bool HasUnobstructedLine(Vector3 from, Vector3 to)
        {
            if (StartOfRound.Instance == null)
            {
                return true;
            }

            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= 0.01f)
            {
                return true;
            }

            int hitCount = Physics.RaycastNonAlloc(from, delta / distance, LineCheckHits,
                distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = LineCheckHits[i].collider;
                if (collider == null || collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// The timer is reset whenever it expires, even in states where no idle sound plays, so a
        /// missed idle cue is skipped rather than queued for later.
        /// </summary>
        private void TickIdleAudio()
        {
            if (Time.time < _nextIdleAudioTime)
            {
                return;
            }

            ResetIdleAudioTimer();
            if (currentBehaviourStateIndex == StateRoaming ||
                currentBehaviourStateIndex == StateWatching)
            {
                BroadcastAudioCue(AudioCue.Idle, false);
            }
        }

        private void ResetIdleAudioTimer()
        {
            _nextIdleAudioTime = Time.time + UnityEngine.Random.Range(
                IdleAudioMinSeconds,
                IdleAudioMaxSeconds);
        }

        /// <summary>
        /// Picks a clip on the server and sends its index to every client. Cues that belong to a
        /// sound family use EyeCuePick; the others use ChooseAudioIndex. Both are steered away from
        /// the previous index, which is recorded here. Only the death cue can be sent after death.
        /// </summary>
        private void BroadcastAudioCue(AudioCue cue, bool interrupt)
        {
            if (isEnemyDead && cue != AudioCue.Death)
            {
                return;
            }

            bool loose;
            AudioClip[] pool = GetAudioPool(cue, out loose);
            if (pool == null || pool.Length == 0)
            {
                return;
            }

            int cueIndex = (int)cue;
            int previous = _lastAudioIndices[cueIndex];
            int clipIndex = TryGetSoundFamily(cue, out _)
                ? EyeCuePick.Pick(pool.Length, previous, UnityEngine.Random.value)
                : ChooseAudioIndex(pool, previous);
            _lastAudioIndices[cueIndex] = clipIndex;
            PlayAudioCueClientRpc(cueIndex, clipIndex, interrupt);
        }

        /// <summary>
        /// Rejects cue values outside the enum. The death cue is routed separately so that it can
        /// still be received, and held, by a client that has not yet run its own KillEnemy.
        /// </summary>
        [ClientRpc]
        public void PlayAudioCueClientRpc(int cueValue, int clipIndex, bool interrupt)
        {
            if (!Enum.IsDefined(typeof(AudioCue), cueValue))
            {
                return;
            }

            AudioCue cue = (AudioCue)cueValue;
            if (cue == AudioCue.Death)
            {
                ReceiveDeathCue(clipIndex);
                return;
            }

            if (isEnemyDead)
            {
                return;
            }

            PlayAudioCueLocal(cue, clipIndex, interrupt);
        }

        /// <summary>
        /// A death cue arriving before this client's KillEnemy is held in _pendingDeathCueIndex,
        /// and KillEnemy plays it once the local death happens.
        /// </summary>
        private void ReceiveDeathCue(int clipIndex)
        {
            if (_presentationTornDown)
            {
                return;
            }

            if (isEnemyDead)
            {
                PlayAudioCueLocal(AudioCue.Death, clipIndex, true);
                return;
            }

            _pendingDeathCueIndex = clipIndex;
        }

        /// <summary>
        /// Run steps, Mad, LightScare, Attack, Aggro and Death go through FamilyPool, which prefers
        /// a loose pool when one is loaded. Idle, Vocal and PlayerHit always use the serialized
        /// arrays.
        /// </summary>
        private AudioClip[] GetAudioPool(AudioCue cue, out bool loose)
        {
            loose = false;
            switch (cue)
            {
                case AudioCue.Idle:
                    return idleClips;
                case AudioCue.Vocal:
                    return vocalClips;
                case AudioCue.PlayerHit:
                    return playerHitClips;
                case AudioCue.Step:
                    return FamilyPool(EyeSoundFamily.Move, runStepClips, out loose);
                case AudioCue.Mad:
                    return FamilyPool(EyeSoundFamily.Mad, null, out loose);
                case AudioCue.LightScare:
                    return FamilyPool(EyeSoundFamily.LightScare, null, out loose);
                case AudioCue.Attack:
                    return FamilyPool(EyeSoundFamily.Attack, null, out loose);
                case AudioCue.Aggro:
                    return FamilyPool(EyeSoundFamily.Aggro, vocalClips, out loose);
                case AudioCue.Death:
                    return FamilyPool(EyeSoundFamily.Death, null, out loose);
            }

            return null;
        }

        /// <summary>
        /// A non-empty loose pool replaces the bundled clips, and loose reports which one was used;
        /// with no loose clips the bundled array is returned, and it may be null.
        /// </summary>
        private static AudioClip[] FamilyPool(EyeSoundFamily family, AudioClip[] bundled, out bool loose)
        {
            AudioClip[] pool = EyeMonsterLooseAudio.Pool(family);
            loose = pool.Length > 0;
            return loose ? pool : bundled;
        }

        /// <summary>
        /// Returns false for Idle, Vocal and PlayerHit, which bypass the cue gate and index
        /// wrapping; callers ignore the family when false is returned.
        /// </summary>
        private static bool TryGetSoundFamily(AudioCue cue, out EyeSoundFamily family)
        {
            switch (cue)
            {
                case AudioCue.Mad:
                    family = EyeSoundFamily.Mad;
                    return true;
                case AudioCue.LightScare:
                    family = EyeSoundFamily.LightScare;
                    return true;
                case AudioCue.Attack:
                    family = EyeSoundFamily.Attack;
                    return true;
                case AudioCue.Aggro:
                    family = EyeSoundFamily.Aggro;
                    return true;
                case AudioCue.Death:
                    family = EyeSoundFamily.Death;
                    return true;
                case AudioCue.Step:
                    family = EyeSoundFamily.Move;
                    return true;
            }

            family = EyeSoundFamily.Mad;
            return false;
        }

        private static string SoundFamilyEdge(EyeSoundFamily family)
        {
            switch (family)
            {
                case EyeSoundFamily.Mad: return "warning start";
                case EyeSoundFamily.LightScare: return "light recoil";
                case EyeSoundFamily.Attack: return "attack wind-up";
                case EyeSoundFamily.Aggro: return "chase start";
                case EyeSoundFamily.Death: return "death";
                default: return "run step";
            }
        }

        /// <summary>
        /// Run-step cues fire constantly, so they are logged at most once every five seconds; the
        /// other families are logged each time they play.
        /// </summary>
        private void LogFamilyCue(EyeSoundFamily family, bool loose, int index, int count)
        {
            if (Plugin.ModConfig?.DebugLogs.Value != true)
            {
                return;
            }

            if (family == EyeSoundFamily.Move)
            {
                if (Time.time < _nextRunStepLogTime)
                {
                    return;
                }

                _nextRunStepLogTime = Time.time + RunStepCueLogSeconds;
            }

            LogDebug($"Cue {EyeSoundFamilies.Stem(family)} ({(loose ? "loose" : "bundle")} {index + 1}/{count}) " +
                     $"on {SoundFamilyEdge(family)}");
        }

        /// <summary>
        /// Returns 0 for a pool of one or none. Otherwise, a roll that repeats the previous index
        /// is shifted by 1 to length-1 slots, modulo the pool size. For example, with a pool of 4
        /// and previous 2, a roll of 2 becomes 3, 0 or 1, never 2.
        /// </summary>
        private static int ChooseAudioIndex(AudioClip[] pool, int previous)
        {
            if (pool == null || pool.Length <= 1)
            {
                return 0;
            }

            int index = UnityEngine.Random.Range(0, pool.Length);
            if (index == previous)
            {
                index = (index + UnityEngine.Random.Range(1, pool.Length)) % pool.Length;
            }

            return index;
        }

        /// <summary>
        /// One entry per cue, sized from Death as the last member, all starting at -1.
        /// </summary>
        private static int[] CreateLastAudioIndices()
        {
            int[] values = new int[(int)AudioCue.Death + 1];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = -1;
            }

            return values;
        }

        // Animation event on the run cycle.
        public void Anim_RunStep()
        {
            // Runs locally on each peer from the animation event, with no RPC involved. A step
            // that passes the cue gate lays a slime splat; its sound goes to the footstep source
            // when there is one, otherwise to the exclusive source. The index is recorded and the
            // sound passed to walkie-talkies only when it actually played.
            try
            {
                if (isEnemyDead || _presentationTornDown || currentBehaviourStateIndex == StateAttacking)
                {
                    return;
                }

                if (!_cueGate.TryAcquire(EyeSoundFamily.Move, Time.time))
                {
                    return;
                }

                if (slimeTrail != null)
                {
                    slimeTrail.EmitStepSplat();
                }

                AudioClip[] pool = GetAudioPool(AudioCue.Step, out bool loose);
                int poolCount = pool != null ? pool.Length : 0;
                int clipIndex = EyeCuePick.Pick(poolCount, _lastAudioIndices[(int)AudioCue.Step],
                    UnityEngine.Random.value);
                // EyeCuePick returns a negative index when there is nothing to pick from, such as
                // an empty or missing pool, and the step is then silent.
                if (clipIndex < 0)
                {
                    return;
                }

                AudioClip clip = pool[clipIndex];
                AudioSource source = footstepAudioSource != null ? footstepAudioSource : exclusiveAudioSource;
                if (CreatureAudio.PlayExclusive(source, clip, footstepAudioSource != null))
                {
                    _lastAudioIndices[(int)AudioCue.Step] = clipIndex;
                    WalkieTalkie.TransmitOneShotAudio(source, clip);
                    LogFamilyCue(EyeSoundFamily.Move, loose, clipIndex, poolCount);
                }
            }
            catch (Exception ex)
            {
                LogError($"Anim_RunStep: {ex}");
            }
        }

        /// <summary>
        /// Animation event at the bite's contact frame. Every peer clears the pending-swing flag
        /// here, but only the server applies damage, and only to a gaze-confirmed target within 1.5
        /// × 2.5 = 3.75 units with a clear line up to 5.75. The push is horizontal with a magnitude
        /// of 12, along the body's forward when the two positions almost coincide.
        /// </summary>
        public void Anim_AttackDamage()
        {
            try
            {
                _attackSwingPending = false;
                if (!IsServer || isEnemyDead || EnemyStun.IsStunned(this)
                    || !_gazeConfirmedForTarget || !IsTargetable(targetPlayer))
                {
                    return;
                }

                float distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
                float range = AttackRange * 1.5f;
                if (distance > range || !HasClearSightToPlayer(targetPlayer, range + 2.0f))
                {
                    return;
                }

                Vector3 force = targetPlayer.transform.position - transform.position;
                force.y = 0.0f;
                if (force.sqrMagnitude < 0.01f)
                {
                    force = transform.forward;
                }

                force = force.normalized * BiteForce;

                int clipIndex = -1;
                if (playerHitClips != null && playerHitClips.Length != 0)
                {
                    clipIndex = ChooseAudioIndex(playerHitClips, _lastAudioIndices[(int)AudioCue.PlayerHit]);
                    _lastAudioIndices[(int)AudioCue.PlayerHit] = clipIndex;
                }

                // The bite is recorded as pending before the RPC is sent, so the victim's
                // confirmation can find its slot.
                int hitId = RecordPendingHit(targetPlayer.actualClientId, clipIndex);
                ApplyAttackDamageClientRpc(targetPlayer.actualClientId, hitId, AttackDamage, force, clipIndex,
                    VictimRpc.TargetOnly(targetPlayer));
            }
            catch (Exception ex)
            {
                LogError($"Anim_AttackDamage: {ex}");
            }
        }

        /// <summary>
        /// Sent only to the victim's client. Damage is applied there, and the bite cue plays and is
        /// confirmed only when health actually dropped or the player died from it.
        /// </summary>
        [ClientRpc]
        public void ApplyAttackDamageClientRpc(ulong targetClientId, int hitId, int damage, Vector3 force,
            int clipIndex, ClientRpcParams clientRpcParams = default(ClientRpcParams))
        {
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (player == null || player.isPlayerDead)
            {
                return;
            }

            if (!VictimRpc.IsLocalVictim(targetClientId))
            {
                return;
            }

            int beforeHealth = player.health;
            bool wasAlive = !player.isPlayerDead;
            player.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, force);
            // Only a landed hit plays the bite cue: a blocked or teleport-cancelled strike
            // leaves the victim untouched and must stay silent.
            if (player.health < beforeHealth || (wasAlive && player.isPlayerDead))
            {
                PlayAudioCueLocal(AudioCue.PlayerHit, clipIndex, true);
                if (Plugin.ModConfig?.DebugLogs.Value ?? false)
                {
                    LogDebug($"hit confirmed: hitId={hitId} victim={targetClientId} damage={damage} " +
                             $"frame={Time.frameCount} clip={clipIndex}");
                }

                ConfirmHitServerRpc(hitId);
            }
        }

        /// <summary>
        /// Server-side only. Noises are ignored while dead or stunned, after more than ten repeats
        /// in one spot, and outside roaming. Accepted noises go to the noise memory together with
        /// the eye's position and hearing range.
        /// </summary>
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0,
            int noiseID = 0)
        {
            try
            {
                base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
                if (!IsServer || isEnemyDead || EnemyStun.IsStunned(this) ||
                    timesPlayedInOneSpot > NoiseMaxRepeatsInOneSpot)
                {
                    return;
                }

                if (currentBehaviourStateIndex != StateRoaming)
                {
                    return;
                }

                _noiseMemory.Record(noisePosition, noiseLoudness, NoiseMinLoudness,
                    GetEyeFocusPosition(), NoiseHearingRange);
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.DetectNoise: {ex}");
            }
        }

        /// <summary>
        /// Every peer subtracts the hit from its own HP copy, but only the owner kills. The hit
        /// animation is skipped when an attack swing is pending during the attacking state, so a
        /// bite in progress is not interrupted. Retaliation is decided on the server alone.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false,
            int hitID = -1)
        {
            try
            {
                base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
                if (isEnemyDead)
                {
                    return;
                }

                enemyHP -= force;
                if (enemyHP <= 0)
                {
                    if (IsOwner)
                    {
                        KillEnemyOnOwnerClient();
                    }

                    return;
                }

                if (creatureAnimator != null)
                {
                    if (!_attackSwingPending || currentBehaviourStateIndex != StateAttacking)
                    {
                        ResolveAnimatorContract();
                        if (_hasDoFrustratedParameter)
                        {
                            creatureAnimator.ResetTrigger(DoFrustratedTrigger);
                        }

                        if (_hasDoGlareParameter)
                        {
                            // A lingering glare trigger must not replay over the hit.
                            creatureAnimator.ResetTrigger(DoGlareTrigger);
                        }

                        creatureAnimator.SetTrigger(DoHitTrigger);
                    }
                }

                if (IsServer)
                {
                    RetaliateAgainst(playerWhoHit);
                }
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.HitEnemy: {ex}");
            }
        }

        /// <summary>
        /// Attackers are ignored mid-bite. When the brain absorbs the hit, which the log describes
        /// as the blinded case, the chase waits for the recoil; otherwise the reaction is published
        /// and the attacker is chased at once.
        /// </summary>
        private void RetaliateAgainst(PlayerControllerB attacker)
        {
            if (!IsTargetable(attacker) || currentBehaviourStateIndex == StateAttacking)
            {
                return;
            }

            if (_brain.Hit(PlayerSlot(attacker)))
            {
                // A blind recoil announces the blinding, so no second cue fires.
                LogDebug("Hit by " + attacker.playerUsername +
                         " while blinded; chasing them after the recoil.");
                return;
            }

            PublishReaction();
            BeginChase(attacker);
            LogDebug("Hit by " + attacker.playerUsername + "; retaliating.");
        }

        /// <summary>
        /// Living audio is stopped once, for a normal death, before the base kill runs. A forced
        /// destroy of a creature that is already dead still reaches the base cleanup. The cleanup
        /// after it runs only on the first real death: presentation, reactions and movement are
        /// reset, the server broadcasts the death cue, and a client plays any death cue that
        /// arrived early.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            try
            {
                bool destroying = destroy && enemyType.canBeDestroyed;
                if (isEnemyDead && !destroying)
                {
                    return;
                }

                if (!destroying && enemyType.canDie)
                {
                    // Audio dies once. Forced destroy calls later still need to reach base cleanup.
                    StopLivingAudio();
                }

                base.KillEnemy(destroy);
                if (!isEnemyDead || destroying)
                {
                    return;
                }

                ResetLightScareFlinch();

                _attackSwingPending = false;
                _localReaction = EyeReaction.None;
                UpdateDeathAnimation();
                UpdateAnimatorIntents();

                StopFacilitySearch();
                StopAgentPath();
                targetPlayer = null;
                EndRetreatModes();
                _gazeConfirmedForTarget = false;
                if (IsServer)
                {
                    ClearReactionsOnDeath();
                }

                if (_attackCoroutine != null)
                {
                    StopCoroutine(_attackCoroutine);
                    _attackCoroutine = null;
                }

                if (IsServer)
                {
                    BroadcastAudioCue(AudioCue.Death, true);
                }
                else if (_pendingDeathCueIndex >= 0)
                {
                    int pending = _pendingDeathCueIndex;
                    _pendingDeathCueIndex = -1;
                    PlayAudioCueLocal(AudioCue.Death, pending, true);
                }
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.KillEnemy: {ex}");
            }
        }

        /// <summary>
        /// The first call starts the Dead clip and clears irritation and the glare trigger. Later
        /// calls wait until the base layer settles in DeadIdle outside a transition, then set
        /// animator speed to 0 and flag the pose as frozen so the corpse can be stopped.
        /// </summary>
        private void UpdateDeathAnimation()
        {
            if (creatureAnimator == null || _deathPoseFrozen)
            {
                return;
            }

            if (!_deathAnimationStarted)
            {
                PlayDeathAnimation(creatureAnimator);
                _eyeIrritation = 0.0f;
                ResolveAnimatorContract();
                if (_hasDoGlareParameter)
                {
                    creatureAnimator.ResetTrigger(DoGlareTrigger);
                }

                if (_hasEyeIrritationParameter)
                {
                    creatureAnimator.SetFloat(EyeIrritationParameter, 0.0f);
                }

                _deathAnimationStarted = true;
                return;
            }

            if (creatureAnimator.IsInTransition(0))
            {
                return;
            }

            if (creatureAnimator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.DeadIdle"))
            {
                creatureAnimator.speed = 0.0f;
                _deathPoseFrozen = true;
            }
        }

        /// <summary>
        /// Re-enables the animator and makes it animate even when culled, so the death plays
        /// off-screen too. It clears walking and any queued action triggers, then starts the Dead
        /// state from its beginning.
        /// </summary>
        private static void PlayDeathAnimation(Animator animator)
        {
            animator.enabled = true;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.speed = 1.0f;
            animator.SetBool("isWalking", false);
            animator.SetBool("Dead", true);
            animator.ResetTrigger("doAttack");
            animator.ResetTrigger("doHit");
            animator.ResetTrigger("doBlinded");
            animator.ResetTrigger("doFrustrated");
            animator.ResetTrigger("doDeath");
            animator.ResetTrigger("KillEnemy");
            animator.Play("Base Layer.Dead", 0, 0.0f);
        }

        /// <summary>
        /// Presentation and retreat state are torn down before the base despawn; errors are logged
        /// so the base call always runs.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            try
            {
                TearDownPresentation();
                ClearRetreatState();
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.OnNetworkDespawn: {ex}");
            }

            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            try
            {
                TearDownPresentation();
                ClearRetreatState();
            }
            catch (Exception ex)
            {
                LogError($"EyeMonsterAI.OnDestroy: {ex}");
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Stops everything this creature plays or poses and returns the eye bone, grounding and
        /// slime trail to rest. It sets the torn-down flag first, which makes LateUpdate, cue
        /// reception and flinches return early afterwards. Despawn and destroy both call it.
        /// </summary>
        private void TearDownPresentation()
        {
            _presentationTornDown = true;
            if (_attackCoroutine != null)
            {
                StopCoroutine(_attackCoroutine);
                _attackCoroutine = null;
            }

            _attackSwingPending = false;
            StopLivingAudio();
            _cueGate.Reset();
            _pendingDeathCueIndex = -1;
            ResetLightScareFlinch();
            _lookSolver.Reset();
            _lookTarget = null;
            if (_lookFrame != null && _eyeBone != null)
            {
                _eyeBone.localRotation = _eyeRestLocalRotation;
            }

            if (_grounding != null)
            {
                _grounding.RestoreBasePose();
            }

            if (slimeTrail != null)
            {
                slimeTrail.Release();
            }
        }

        /// <summary>
        /// Uses the networked server time when available and local time otherwise, so pending hits
        /// are stamped and checked on the same clock.
        /// </summary>
        private double HitCueServerTime
        {
            get
            {
                return NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble;
            }
        }

        /// <summary>
        /// The first inactive or expired slot is reused; if all four are live, the one with the
        /// oldest stamp is overwritten. IDs increase with every bite, so a stale confirmation
        /// cannot match a reused slot.
        /// </summary>
        private int RecordPendingHit(ulong victimClientId, int clipIndex)
        {
            double now = HitCueServerTime;
            int oldest = 0;
            for (int i = 0; i < _pendingHits.Length; i++)
            {
                ref PendingHit slot = ref _pendingHits[i];
                if (!slot.Active || now - slot.ServerTime > HitConfirmationWindowSeconds)
                {
                    oldest = i;
                    break;
                }

                if (slot.ServerTime < _pendingHits[oldest].ServerTime)
                {
                    oldest = i;
                }
            }

            int id = ++_nextHitId;
            _pendingHits[oldest] = new PendingHit
            {
                Id = id,
                VictimClientId = victimClientId,
                ClipIndex = clipIndex,
                ServerTime = now,
                Active = true
            };

            return id;
        }

        /// <summary>
        /// A confirmation counts only when it matches an active slot by ID and comes from that
        /// slot's victim client, within the window and not from the future. Each slot is freed on
        /// first use, so a repeated confirmation relays nothing.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ConfirmHitServerRpc(int hitId, ServerRpcParams rpcParams = default(ServerRpcParams))
        {
            if (!IsServer)
            {
                return;
            }

            for (int i = 0; i < _pendingHits.Length; i++)
            {
                ref PendingHit slot = ref _pendingHits[i];
                if (!slot.Active || slot.Id != hitId || slot.VictimClientId != rpcParams.Receive.SenderClientId)
                {
                    continue;
                }

                double elapsed = HitCueServerTime - slot.ServerTime;
                if (elapsed < 0.0 || elapsed > HitConfirmationWindowSeconds)
                {
                    // Expired, free it so it can never fire.
                    slot.Active = false;
                    return;
                }

                slot.Active = false;
                PlayConfirmedHitCueClientRpc(slot.VictimClientId, hitId, slot.ClipIndex);
                return;
            }
        }

        /// <summary>
        /// Relays the confirmed bite cue to the observers; the victim is skipped because it played
        /// the cue on its own damage RPC.
        /// </summary>
        [ClientRpc]
        private void PlayConfirmedHitCueClientRpc(ulong victimClientId, int hitId, int clipIndex)
        {
            if (VictimRpc.IsLocalVictim(victimClientId))
            {
                // The victim already heard the bite on the damage RPC, which lands first.
                return;
            }

            if (PlayAudioCueLocal(AudioCue.PlayerHit, clipIndex, true)
                && (Plugin.ModConfig?.DebugLogs.Value ?? false))
            {
                LogDebug($"hit cue relayed: hitId={hitId} victim={victimClientId} frame={Time.frameCount}");
            }
        }

        /// <summary>
        /// Plays one cue clip locally on the exclusive source. For gated families the index wraps
        /// modulo the pool size, so an index chosen on another peer with a different pool still
        /// lands in range, for example index 5 with a pool of 3 plays clip 2. Other cues reject an
        /// out-of-range index. Returns true only when the clip actually played.
        /// </summary>
        private bool PlayAudioCueLocal(AudioCue cue, int clipIndex, bool interrupt)
        {
            if (isEnemyDead && cue != AudioCue.Death)
            {
                return false;
            }

            bool loose;
            AudioClip[] pool = GetAudioPool(cue, out loose);
            if (pool == null || pool.Length == 0 || clipIndex < 0)
            {
                return false;
            }

            bool gateable = TryGetSoundFamily(cue, out EyeSoundFamily family);
            if (gateable)
            {
                clipIndex %= pool.Length;
                if (!_cueGate.TryAcquire(family, Time.time))
                {
                    return false;
                }
            }
            else if (clipIndex >= pool.Length)
            {
                return false;
            }

            AudioClip clip = pool[clipIndex];
            if (!CreatureAudio.PlayExclusive(exclusiveAudioSource, clip, interrupt))
            {
                return false;
            }

            WalkieTalkie.TransmitOneShotAudio(exclusiveAudioSource, clip);
            if (gateable)
            {
                LogFamilyCue(family, loose, clipIndex, pool.Length);
            }

            return true;
        }

        /// <summary>
        /// True only when both sources were configured, so Update keeps retrying until both
        /// succeed.
        /// </summary>
        private bool ConfigureAudioSources()
        {
            bool exclusive = CreatureAudioSetup.ConfigureSpatial(exclusiveAudioSource, true);
            bool footstep = CreatureAudioSetup.ConfigureSpatial(footstepAudioSource, true);
            return exclusive && footstep;
        }

        /// <summary>
        /// Pending hits are cleared along with the audio, so a confirmation arriving after death
        /// finds no slot to relay.
        /// </summary>
        private void StopLivingAudio()
        {
            for (int i = 0; i < _pendingHits.Length; i++)
            {
                _pendingHits[i] = default(PendingHit);
            }

            CreatureAudio.Stop(exclusiveAudioSource);
            CreatureAudio.Stop(footstepAudioSource);
        }

        /// <summary>
        /// Retreat and personal-space tuning read from config and clamped; for example, a leave
        /// chance of 1.5 acts as 1.
        /// </summary>
        private float FarStareLeaveChance => Mathf.Clamp01(Plugin.ModConfig.FarStareLeaveChance.Value);
        private float RetreatSpeed => Mathf.Clamp(Plugin.ModConfig.RetreatSpeed.Value, 0.1f, 10f);
        private float RetreatMaxSeconds => Mathf.Clamp(Plugin.ModConfig.RetreatMaxSeconds.Value, 1f, 60f);
        private float LeaveIgnoreSeconds => Mathf.Clamp(Plugin.ModConfig.LeaveIgnoreSeconds.Value, 0f, 120f);
        private float PersonalSpaceRange => Mathf.Clamp(Plugin.ModConfig.PersonalSpaceRange.Value, 0f, 10f);
        private float PersonalSpaceDistance => Mathf.Clamp(Plugin.ModConfig.PersonalSpaceDistance.Value, 0.5f, 10f);
        private NavMeshPath RetreatPath => _retreatPath ?? (_retreatPath = new NavMeshPath());

        private int AgentAreaMask
        {
            get { return agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas; }
        }

        /// <summary>
        /// Runs each sample through the stare-ignore windows, slot by slot, into the brain's copy;
        /// the raw samples are kept for personal-space checks.
        /// </summary>
        private void FilterIgnoredStares()
        {
            int count = _stareSamples.Length;
            if (_brainStareSamples.Length != count)
            {
                _brainStareSamples = new EyeStareSample[count];
            }

            float now = Time.time;
            for (int i = 0; i < count; i++)
            {
                _brainStareSamples[i] = _stareIgnore.Filter(i, _stareSamples[i], now);
            }
        }

        // A staring start rolls at the moment the warning is still brand new.
        private bool TryRollFarStare(PlayerControllerB player, int slot)
        {
            // A slot out of range is treated as Gone. When the roll decides nothing, the caller
            // falls back to ordinary watching.
            EyeStareSample sample = slot >= 0 && slot < _brainStareSamples.Length
                ? _brainStareSamples[slot]
                : EyeStareSample.Gone;
            float chance = FarStareLeaveChance;
            EyeFarStareOutcome outcome = EyeFarStareRoll.Decide(sample, FarStareRollSource, chance);
            if (outcome == EyeFarStareOutcome.None)
            {
                return false;
            }

            bool leave = outcome == EyeFarStareOutcome.Leave;
            Plugin.Log.LogInfo(string.Format(
                "[EyeMon] Far stare by {0}: rolled {1} (chance {2:F2})",
                player.playerUsername, leave ? "leave" : "attack", chance));
            if (leave)
            {
                EnterRetreating(player);
            }
            else
            {
                LogDebug(player.playerUsername + " stared too long; attacking.");
                BeginChase(player);
            }

            return true;
        }

        /// <summary>
        /// Plans a first retreat leg away from the starer. If no leg can be planned, the creature
        /// attacks instead. A successful plan starts the tracker at the current position, plays the
        /// Mad cue and switches to retreating.
        /// </summary>
        private void EnterRetreating(PlayerControllerB player)
        {
            EndRetreatModes();
            StopFacilitySearch();
            targetPlayer = player;
            _gazeConfirmedForTarget = false;
            _loseTargetTimer = 0.0f;
            if (!TryStartRetreatLeg(player, RetreatPickRadius, RetreatMinMoveDistance))
            {
                RetreatBlocked(player);
                return;
            }

            Vector3 from = transform.position;
            _retreatTracker.Begin(from.x, from.z);
            BroadcastAudioCue(AudioCue.Mad, true);
            SwitchState(StateRetreating);
            LogDebug("Backing away from " + player.playerUsername + ".");
        }

        /// <summary>
        /// Each tick measures the threat's distance and visibility against StareRange plus 2 and
        /// passes them, with the step, to the tracker. The tracker decides between leaving,
        /// blocking and continuing. While continuing, a new leg is planned on arrival, and a failed
        /// plan turns into an attack.
        /// </summary>
        private void DoRetreating(float step)
        {
            PlayerControllerB player = targetPlayer;
            bool threatVisible = IsTargetable(player);
            float dangerRange = StareRange + DangerRangeBonus;
            float clockRange = 0.0f;
            bool threatClockVisible = false;
            if (threatVisible)
            {
                Vector3 viewPosition = GetPlayerViewPosition(player);
                clockRange = Vector3.Distance(viewPosition, GetEyeFocusPosition());
                threatClockVisible = HasClearSightFromEye(viewPosition, dangerRange + 1.0f);
            }

            Vector3 position = transform.position;
            // Arrival is measured at the point it was aimed at, so a path that was still
            // resolving when the aim changed cannot count as arrival at the old point.
            bool atDestination = !_retreatLegFresh
                                  && (!AgentCanNavigate || !agent.pathPending);
            _retreatLegFresh = false;
            switch (_retreatTracker.Tick(step, position.x, position.z, threatVisible,
                clockRange, threatClockVisible, dangerRange, RetreatMaxSeconds, atDestination))
            {
                case EyeRetreatOutcome.Leave:
                    BeginLeave(player);
                    break;
                case EyeRetreatOutcome.Blocked:
                    RetreatBlocked(player);
                    break;
                default:
                    ConfigureAgent(RetreatSpeed, 0.0f);
                    if (ReachedAgentDestination()
                        && !TryStartRetreatLeg(player, RetreatPickRadius, RetreatMinMoveDistance))
                    {
                        RetreatBlocked(player);
                    }

                    break;
            }
        }

        /// <summary>
        /// A blocked retreat always becomes a chase of the same player.
        /// </summary>
        private void RetreatBlocked(PlayerControllerB player)
        {
            Plugin.Log.LogInfo("[EyeMon] Retreat blocked: attacking");
            BeginChase(player);
        }

        /// <summary>
        /// Ends the retreat by forgetting the threat and any warned player in the brain. A living
        /// threat's stares are ignored for LeaveIgnoreSeconds. The creature then drops its target
        /// without a cooldown and starts walking to a distant AI node; with no node available, it
        /// simply roams.
        /// </summary>
        private void BeginLeave(PlayerControllerB threat)
        {
            int slot = PlayerSlot(threat);
            if (slot != NoPlayerSlot)
            {
                _brain.ForgetPlayer(slot);
                if (IsLivingPlayer(threat))
                {
                    _stareIgnore.Ignore(slot, Time.time, LeaveIgnoreSeconds);
                }
                else
                {
                    // A gone player must end spent, not reborn eligible when their slot empties.
                    ForgetPlayerWindows(slot);
                }
            }

            int warnedPlayer = _brain.WarnedPlayerId;
            if (warnedPlayer != NoPlayerSlot)
            {
                _brain.ForgetPlayer(warnedPlayer);
            }

            Vector3 threatPosition = threat != null ? threat.transform.position : transform.position;
            HoldPosition();
            DropTarget(false);
            PublishReaction();
            if (!StartLeaveSearch(threatPosition))
            {
                LogDebug("Leaving: no AI node to walk to; roaming.");
                return;
            }

            _leaving = true;
            _leaveSearching = true;
            StepLeaveSearch();
        }

        /// <summary>
        /// Returns true while a leave walk owns the roaming tick. The search steps first; once
        /// walking, the leave lasts until the agent arrives or twenty seconds pass.
        /// </summary>
        private bool TickLeave()
        {
            if (!_leaving)
            {
                return false;
            }

            if (_leaveSearching)
            {
                return StepLeaveSearch();
            }

            // Until the agent arrives, or at most for the minimum stroll.
            if (Time.time - _leaveStartedAt < LeaveMinimumSeconds
                && !ReachedAgentDestination())
            {
                return true;
            }

            _leaving = false;
            LogDebug("Left; roaming again.");
            return false;
        }

        /// <summary>
        /// Inactive during a leave, a back-off or any active warning. When a targetable player
        /// comes inside the personal-space range, the creature starts watching them and backs off
        /// up to PersonalSpaceDistance, needing at least half of it. For example, a distance of 2
        /// requires a path of at least 1. It still returns true when no leg can be planned, so
        /// watching takes over either way.
        /// </summary>
        private bool TryStartPersonalSpace()
        {
            if (_leaving || _backingOff || _brain.WarnedPlayerId != NoPlayerSlot)
            {
                return false;
            }

            float now = Time.time;
            float engaged = PersonalSpaceRange;
            int slot = _personalSpace.Pick(_stareSamples, _stareDistances, engaged, now);
            PlayerControllerB player = VictimRpc.FromSlot(slot);
            if (!IsTargetable(player))
            {
                return false;
            }

            _personalSpace.MarkTriggered(slot, now);
            BeginWatching(player, true);
            RestartWatchLifetime();

            float distance = PersonalSpaceDistance;
            if (!TryStartRetreatLeg(player, distance, 0.5f * distance))
            {
                LogDebug(player.playerUsername + " is too close, but there is no room to back off.");
                return true;
            }

            _backingOff = true;
            _backOffStartedAt = now;
            LogDebug(player.playerUsername + " is too close; backing off.");
            return true;
        }

        /// <summary>
        /// Continues at retreat speed until the agent arrives or three seconds pass, then unlocks
        /// facing and restarts the watch clock so the time spent backing off does not count toward
        /// it.
        /// </summary>
        private bool TickBackOff()
        {
            if (!_backingOff)
            {
                return false;
            }

            if (Time.time - _backOffStartedAt < BackOffMaxSeconds
                && !ReachedAgentDestination())
            {
                ConfigureAgent(RetreatSpeed, 0.0f);
                return true;
            }

            _backingOff = false;
            SetFacingLock(false);
            RestartWatchLifetime();
            return false;
        }

        /// <summary>
        /// Clears the leave, leave-search and back-off flags and unlocks facing together; every
        /// transition into another behaviour calls this first.
        /// </summary>
        private void EndRetreatModes()
        {
            _leaving = false;
            _leaveSearching = false;
            _backingOff = false;
            SetFacingLock(false);
        }

        /// <summary>
        /// With updateRotation off, the agent stops turning the body along its path, which leaves
        /// FaceWatchTarget in charge of keeping the eye on the player while backing away.
        /// </summary>
        private void SetFacingLock(bool locked)
        {
            if (_facingLocked == locked)
            {
                return;
            }

            _facingLocked = locked;
            if (agent != null)
            {
                agent.updateRotation = !locked;
            }
        }

        private void ForgetPlayerWindows(int slot)
        {
            _stareIgnore.Forget(slot);
            _personalSpace.Forget(slot);
        }

        /// <summary>
        /// Detects a slot whose occupant changed, became empty or uncontrolled without being dead,
        /// and clears that slot's ignore and personal-space windows so a newcomer starts fresh. The
        /// snapshot is rebuilt without clearing anything when the player count changes.
        /// </summary>
        private void WatchSlotOccupants()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            int count = players != null ? players.Length : 0;
            if (_slotOccupants.Length != count)
            {
                _slotOccupants = new ulong[count];
                for (int i = 0; i < count; i++)
                {
                    _slotOccupants[i] = SlotOccupant(players[i]);
                }
            }

            for (int i = 0; i < count; i++)
            {
                PlayerControllerB player = players[i];
                ulong occupant = SlotOccupant(player);
                if (player == null || ((!player.isPlayerControlled && !player.isPlayerDead)
                    || occupant != _slotOccupants[i]))
                {
                    ForgetPlayerWindows(i);
                }

                _slotOccupants[i] = occupant;
            }
        }

        /// <summary>
        /// An empty slot reads as ulong.MaxValue so it differs from any occupied slot.
        /// </summary>
        private static ulong SlotOccupant(PlayerControllerB player)
        {
            return player != null ? player.actualClientId : ulong.MaxValue;
        }

        private void ClearRetreatState()
        {
            EndRetreatModes();
            _stareIgnore.Clear();
            _personalSpace.Clear();
        }

        /// <summary>
        /// On success, locks facing and sends the agent toward the chosen point at retreat speed,
        /// marking the leg fresh so arrival is not counted on the same tick.
        /// </summary>
        private bool TryStartRetreatLeg(PlayerControllerB threat, float radius, float minMoveDistance)
        {
            Vector3 point;
            if (threat == null || !TryPlanRetreat(threat.transform.position, radius, minMoveDistance, out point))
            {
                return false;
            }

            SetFacingLock(true);
            ConfigureAgent(RetreatSpeed, 0.0f);
            DriveAgentTo(point);
            _retreatLegFresh = true;
            return true;
        }

        /// <summary>
        /// Fans seven yaws across 140 degrees around the direction away from the threat and
        /// projects each one radius units out. Every point must snap to the nav mesh within 2 units
        /// and have a complete path. The planner then picks among the usable candidates, scored by
        /// path length and distance from the threat. Since Atan2(x, z) gives yaw, an away vector of
        /// (1, 0, 0) is 90 degrees.
        /// </summary>
        private bool TryPlanRetreat(Vector3 threat, float radius, float minMoveDistance, out Vector3 point)
        {
            point = transform.position;
            if (!AgentCanNavigate)
            {
                return false;
            }

            Vector3 position = transform.position;
            Vector3 away = position - threat;
            away.y = 0.0f;
            // When the threat stands on the body, the fan is aimed behind the body's current
            // facing.
            float awayYaw = away.sqrMagnitude > 0.0001f
                ? Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg
                : transform.eulerAngles.y + 180.0f;
            int yawCount = _retreatYaws.Length;
            EyeRetreatPlanner.FanYaws(awayYaw, 140.0f, _retreatYaws, yawCount);
            int mask = AgentAreaMask;
            NavMeshPath path = RetreatPath;
            for (int i = 0; i < yawCount; i++)
            {
                float radians = _retreatYaws[i] * Mathf.Deg2Rad;
                Vector3 outward = position + new Vector3(Mathf.Sin(radians), 0.0f, Mathf.Cos(radians)) * radius;
                bool usable = false;
                float length = 0.0f;
                float separation = 0.0f;
                if (NavMesh.SamplePosition(outward, out NavMeshHit hit, RetreatSnapDistance, mask)
                    && NavMesh.CalculatePath(position, hit.position, mask, path)
                    && path.status == NavMeshPathStatus.PathComplete)
                {
                    usable = true;
                    length = PathLength(path);
                    separation = Vector3.Distance(hit.position, threat);
                    _retreatPoints[i] = hit.position;
                }

                _retreatCandidates[i] = new EyeRetreatCandidate(usable, length, separation);
            }

            int chosen = EyeRetreatPlanner.Pick(_retreatCandidates, yawCount, minMoveDistance);
            if (chosen < 0)
            {
                return false;
            }

            point = _retreatPoints[chosen];
            return true;
        }

        /// <summary>
        /// Marks every non-null AI node as a candidate and records its distance from the threat.
        /// The buffers only grow, so the node count is stored separately to bound later passes.
        /// </summary>
        private bool StartLeaveSearch(Vector3 threat)
        {
            GameObject[] nodes = allAINodes;
            int count = nodes != null ? nodes.Length : 0;
            if (count == 0 || !AgentCanNavigate)
            {
                return false;
            }

            if (_leaveNodeDistances.Length < count)
            {
                _leaveNodeDistances = new float[count];
                _leaveNodeUsable = new bool[count];
            }

            int usable = 0;
            for (int i = 0; i < count; i++)
            {
                GameObject node = nodes[i];
                bool has = node != null;
                _leaveNodeUsable[i] = has;
                _leaveNodeDistances[i] = has ? Vector3.Distance(node.transform.position, threat) : 0.0f;
                if (has)
                {
                    usable++;
                }
            }

            _leaveNodeCount = count;
            _leaveNodesUntried = usable;
            return usable > 0;
        }

        /// <summary>
        /// One pass a frame, so a stale array cannot stall the tick. Returns true while
        /// the walk is still going.
        /// </summary>
        private bool StepLeaveSearch()
        {
            // Each pass tries up to four nodes in the order the planner ranks them, removing each
            // one from the candidates as it is tried. The first node with a complete path becomes
            // the destination. If nodes remain untried the walk keeps going next tick; if none
            // remain, or the agent cannot walk, leaving ends and the creature roams.
            GameObject[] nodes = allAINodes;
            int count = nodes != null ? Mathf.Min(_leaveNodeCount, nodes.Length) : 0;
            if (AgentCanNavigate)
            {
                int mask = AgentAreaMask;
                NavMeshPath path = RetreatPath;
                Vector3 position = transform.position;
                for (int attempt = 0; attempt < LeaveNodesPerPass && _leaveNodesUntried > 0; attempt++)
                {
                    int chosen = EyeRetreatPlanner.PickLeaveNode(_leaveNodeDistances, _leaveNodeUsable, count);
                    if (chosen < 0)
                    {
                        _leaveNodesUntried = 0;
                        break;
                    }

                    _leaveNodeUsable[chosen] = false;
                    _leaveNodesUntried--;
                    GameObject node = nodes[chosen];
                    if (node != null
                        && NavMesh.SamplePosition(node.transform.position, out NavMeshHit hit, RetreatSnapDistance, mask)
                        && NavMesh.CalculatePath(position, hit.position, mask, path)
                        && path.status == NavMeshPathStatus.PathComplete)
                    {
                        float separation = _leaveNodeDistances[chosen];
                        _leaveSearching = false;
                        _leaveStartedAt = Time.time;
                        DriveAgentTo(hit.position);
                        LogDebug($"Leaving for an AI node {separation:F1} m from the target" +
                                 (separation < NoiseHearingRange ? " (the farthest reachable)." : "."));
                        return true;
                    }
                }

                if (_leaveNodesUntried > 0)
                {
                    return true;
                }
            }

            _leaving = false;
            _leaveSearching = false;
            LogDebug(AgentCanNavigate
                ? "Leaving: no AI node reachable; roaming."
                : "Leaving: the agent cannot walk; roaming.");
            return false;
        }

        /// <summary>
        /// Sums the straight segments between path corners; only the first 32 corners are counted.
        /// </summary>
        private float PathLength(NavMeshPath path)
        {
            int corners = path.GetCornersNonAlloc(_pathCorners);
            float length = 0.0f;
            for (int i = 1; i < corners; i++)
            {
                length += Vector3.Distance(_pathCorners[i - 1], _pathCorners[i]);
            }

            return length;
        }

        /// <summary>
        /// Clears both base movement flags before setting its own destination.
        /// </summary>
        private void DriveAgentTo(Vector3 point)
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            if (AgentCanNavigate)
            {
                agent.SetDestination(point);
            }
        }

        /// <summary>
        /// Arrival needs a resolved path and a remaining distance within the stopping distance plus
        /// 0.3; an agent that cannot navigate never counts as arrived.
        /// </summary>
        private bool ReachedAgentDestination()
        {
            return AgentCanNavigate
                   && !agent.pathPending
                   && agent.remainingDistance <= agent.stoppingDistance + RetreatArrivalTolerance;
        }
    }
}
