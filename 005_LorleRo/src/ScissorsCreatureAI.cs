/*
 * Drives a networked enemy that roams a level, winds up once it sees a player, rushes that player
 * with a forward damage box for a limited time, and then falls apart into a corpse. The server
 * runs the state machine (idle walk, windup walk, rush snipping, falling apart), picks roam legs
 * and chase targets, and publishes state, target slot, damage and corpse pose through
 * NetworkVariables. Clients mirror state changes and play audio from those values and from client
 * RPCs. Every instance drives its own animator parameters, footsteps, head tracking and wheel
 * visuals each frame, and each client damages only its own local player. Navigation helpers gate
 * in-place turns, detect stalls and warp the agent back onto the NavMesh.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using BepInEx.Configuration;
using HarmonyLib;
using Dawn;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Object = UnityEngine.Object;

namespace LorleRo
{
    public sealed class ScissorsCreatureAI : EnemyAI
    {
        /// <summary>
        /// Behaviour state indices into enemyBehaviourStates; ApplyNetworkState and
        /// EnterFallApartLocal check the array length before switching to one.
        /// </summary>
        public const int StateIdleWalk = 0;
        public const int StateWindupWalk = 1;
        public const int StateRushSnipping = 2;
        public const int StateFallingApart = 3;

        /// <summary>
        /// Animator trigger names; ResetLivingTriggers clears their hashes when the creature falls
        /// apart.
        /// </summary>
        internal const string IdleWalkTrigger = "DoIdleWalk";
        internal const string WindupWalkTrigger = "DoWindupWalk";
        internal const string RushSnippingTrigger = "DoRushSnipping";
        /// <summary>
        /// Child object whose AudioSource plays footsteps; without it, footsteps fall back to
        /// creatureSFX.
        /// </summary>
        internal const string FootstepsChildName = "Footsteps";

        /// <summary>
        /// Optional scene references; ResolveRuntimeReferences fills any left empty by searching
        /// the hierarchy by name.
        /// </summary>
        [Header("Scissors Creature anchors")]
        public Transform attackOrigin;
        public Transform wheelBone;
        public Collider bodyBlockerCollider;

        [Header("Scissors Creature audio")]
        public AudioClip windupClip;
        public AudioClip attackedByPlayerClip;
        public AudioClip footstepClip;
        public AudioClip attackRunClip;
        public AudioClip tickingClip;
        public AudioClip alarmClip;
        public AudioClip idleGrowlClip;
        public AudioClip snipKillClip;
        public AudioClip fallApartClip;
        public AudioClip[] snipClips;
        /// <summary>
        /// Defaults to an empty array so rush footsteps can read Length without a null test; when
        /// it is empty, rush steps use attackRunClip or footstepClip.
        /// </summary>
        public AudioClip[] rushStepClips = new AudioClip[0];
        public AudioSource tickingAudioSource;
        public AudioSource alarmAudioSource;
        public AudioSource footstepAudioSource;

        /// <summary>
        /// Config-backed tuning values fall back to built-in defaults when Plugin.ModConfig is
        /// null. They are read on every access, but ConfigureAgentForState only reapplies them to
        /// the agent when the state changes.
        /// </summary>
        private float WalkSpeed => Plugin.ModConfig != null ? Plugin.ModConfig.WalkSpeed.Value : 0.286f;
        private float WalkPlaybackScale => Plugin.ModConfig != null ? Plugin.ModConfig.WalkPlaybackScale.Value : 1f;

        private float WindupMoveSpeed => 0.05f;

        /// <summary>
        /// Damage box around attackOrigin in the scissors frame: 1.1 m behind to 2.75 m ahead,
        /// ±1.35 m sideways, 0.75 m below to 1.35 m above. That makes a box 3.85 m long, 2.1 m tall
        /// and 2.7 m wide.
        /// </summary>
        private const float ScissorsDamageBehindOrigin = 1.1f;
        private const float ScissorsDamageAheadOfOrigin = 2.75f;
        private const float ScissorsDamageHalfWidth = 1.35f;
        private const float ScissorsDamageBelowOrigin = 0.75f;
        private const float ScissorsDamageAboveOrigin = 1.35f;
        /// <summary>
        /// Agent stopping distances per state, set by ConfigureAgentForState: windup stops 2.35 m
        /// short of its destination, rush 0.6 m short, and idle roam at the point itself.
        /// </summary>
        private const float ScissorsApproachDistance = 2.35f;
        private const float ScissorsRushStoppingDistance = 0.6f;
        /// <summary>
        /// Force passed to IHittable.Hit for enemies and other hittables caught in the damage box.
        /// </summary>
        private const int ScissorsHittableForce = 2;
        private const float SnipjackDoorwayAgentRadius = 0.46071577f;
        private const float ScissorsNavigationRadius = 0.46071577f;
        private const float ScissorsIdleStoppingDistance = 0f;
        /// <summary>
        /// Stall detection: over each 1.2 s window the agent must cover a quarter of its speed
        /// times the window length. An off-mesh agent is re-warped at most every 0.8 s.
        /// </summary>
        private const float ScissorsProgressSpeedFraction = 0.25f;
        private const float ScissorsStuckRecoverySeconds = 1.2f;
        private const float ScissorsOffMeshRepairInterval = 0.8f;
        /// <summary>
        /// Radius of the sphere, centred 0.7 m above the feet, used to look for a closed door when
        /// the agent stalls.
        /// </summary>
        private const float NavigationDoorProbeRadius = 0.75f;

        private float WalkTurnSpeed => 11.7f;
        private float RushSpeed => Plugin.ModConfig != null ? Plugin.ModConfig.RushSpeed.Value : 6.24f;
        private float TurnBeforeMoveDegrees => Plugin.ModConfig != null ? Plugin.ModConfig.TurnBeforeMoveDegrees.Value : 12f;
        private float RoamTurnInPlaceSpeed => Plugin.ModConfig != null ? Plugin.ModConfig.RoamTurnInPlaceSpeed.Value : 90f;
        private float WindupTurnInPlaceSpeed => Plugin.ModConfig != null ? Plugin.ModConfig.WindupTurnInPlaceSpeed.Value : 60f;
        /// <summary>
        /// Detection uses a default range of 28 m and a 75 degree limit from the eye's forward
        /// direction. Within ProximityAwareness (4 m), players count as seen regardless of angle or
        /// walls.
        /// </summary>
        private float DetectionRange => Plugin.ModConfig != null ? Plugin.ModConfig.DetectionRange.Value : 28f;
        private float DetectionWidth => 75f;
        private float ProximityAwareness => 4f;
        /// <summary>
        /// Windup lasts WindupDuration seconds of unstunned server time before a rush is attempted;
        /// a rush lasts at most ChaseDuration before the creature falls apart.
        /// </summary>
        private float WindupDuration => Plugin.ModConfig != null ? Plugin.ModConfig.WindupDuration.Value : 12f;
        private float ChaseDuration => Plugin.ModConfig != null ? Plugin.ModConfig.ChaseDuration.Value : 8f;
        /// <summary>
        /// The server reruns the damage-box overlap every 0.15 s. Each player or hittable can be
        /// damaged at most once per 0.45 s.
        /// </summary>
        private const float AttackOverlapInterval = 0.15f;
        private float AttackDamageCooldown => 0.45f;
        private const int DefaultAttackDamage = 35;
        /// <summary>
        /// SnipDeathAnimation is passed to DamagePlayer as the death animation.
        /// FallApartAnimatorState is played at its last frame when the fall-apart must appear
        /// already finished.
        /// </summary>
        private const int SnipDeathAnimation = 7;
        private const string FallApartAnimatorState = "FallApart";

        /// <summary>
        /// Only the server reads this, in OnNetworkSpawn, and it clamps the value to zero or more
        /// before publishing it through _networkAttackDamage.
        /// </summary>
        private int ConfiguredAttackDamage => Plugin.ModConfig != null ? Plugin.ModConfig.AttackDamage.Value : DefaultAttackDamage;
        /// <summary>
        /// Layer numbers used when the named layer does not exist in the project.
        /// </summary>
        private const int EnemiesLayerFallback = 19;
        private const int MapHazardsLayerFallback = 21;
        private const int InteractableObjectLayerFallback = 9;
        /// <summary>
        /// A target farther than 20 m is dropped, and a target out of sight is kept for 7 s after
        /// the last contact.
        /// </summary>
        private float DisengageDistance => 20f;
        private float LostContactGracePeriod => 7f;
        /// <summary>
        /// Seconds spent in windup; only TickServerState advances it, on the server.
        /// </summary>
        private float _windupTimer;
        /// <summary>
        /// Time.time at which the current rush expires, set from ChaseDuration when the rush
        /// begins.
        /// </summary>
        private float _rushDeadline;
        private float _snipAudioTimer;
        private float _footstepAudioTimer;
        /// <summary>
        /// _stepEventGap and _stepEventArrived track whether OnStep animation events are arriving.
        /// That decides whether TickFootstepAudio plays timer-based footsteps instead.
        /// </summary>
        private float _stepEventGap;
        private bool _stepEventArrived;
        private bool _loggedTimerFootsteps;
        private float _idleGrowlTimer;
        /// <summary>
        /// Number of times the ticking clip has restarted in this windup; each restart raises its
        /// pitch.
        /// </summary>
        private int _tickingRepeatCount;
        /// <summary>
        /// Where the target was last confirmed; the chase states walk here when the target is not
        /// currently in contact.
        /// </summary>
        private Vector3 _lastKnownTargetPosition;

        private const float AttackedByPlayerVolume = 9f;
        private const float SnipKillVolume = 2.8f;
        private const float FallApartVolume = 2.2f;
        /// <summary>
        /// _lastTargetContactTime records contact with any player and drives
        /// HasLostEveryTargetLongEnough. _currentTargetLastContactTime records contact with the
        /// current target and drives the grace period in TryKeepCurrentTarget.
        /// </summary>
        private float _lastTargetContactTime;
        private float _currentTargetLastContactTime;
        private Transform _wheelConnector;
        /// <summary>
        /// Preallocated buffers for the NonAlloc physics queries; a query with more hits than a
        /// buffer holds returns only the hits that fit.
        /// </summary>
        private readonly RaycastHit[] _lineOfSightHits = new RaycastHit[32];
        private readonly Collider[] _attackOverlapResults = new Collider[64];
        /// <summary>
        /// Per-player damage timestamps keyed by playerClientId and per-object timestamps keyed by
        /// Unity instance ID, both in realtimeSinceStartup seconds.
        /// </summary>
        private readonly Dictionary<ulong, float> _lastDamageTimes = new Dictionary<ulong, float>();
        private readonly Dictionary<int, float> _lastHittableDamageTimes = new Dictionary<int, float>();
        private float _wheelVisualAngle;

        /// <summary>
        /// Connector thickness and the body-space points used when there is no wheel bone, or
        /// before the fall-apart re-anchors the connector.
        /// </summary>
        private const float WheelConnectorRadius = 0.055f;
        private static readonly Vector3 WheelFallbackLocalPosition = new Vector3(0f, 2.9422f, -0.55f);
        private static readonly Vector3 WheelConnectorBodyAnchorLocalPosition = new Vector3(0f, 2.9422f, -0.12f);

        /// <summary>
        /// Head tracking gives up on a focus point more than 100 degrees off the body's forward,
        /// rescans for a player every 0.25 s, and leaves the bone at rest within 0.4 degrees.
        /// </summary>
        private const float HeadTrackAbandonYawDegrees = 100f;
        private const float HeadTrackSearchInterval = 0.25f;
        private const float HeadTrackDeadZoneDegrees = 0.4f;
        /// <summary>
        /// Noise rules: loudness of 0.5 or more, heard within 20 m, remembered for 3 s,
        /// investigated at most every 4 s, and ignored after more than 10 repeats in one spot.
        /// </summary>
        private const float NoiseMinLoudness = 0.5f;
        private const float NoiseHearingRange = 20f;
        private const float NoiseMemorySeconds = 3f;
        private const float NoiseReseedCooldown = 4f;
        private const int NoiseMaxRepeatsInOneSpot = 10;
        /// <summary>
        /// Starts far in the past so the first footstep passes PlayFootstep's 80 ms rate limit.
        /// </summary>
        private float _lastFootstepSoundTime = -1000f;
        private Vector3 _lastNavigationRecoveryPosition;
        private float _navigationStuckTimer;
        private float _nextAgentRepairTime;
        private bool _capturedWheelBase;
        private bool _windupTickingActive;
        private Quaternion _wheelBaseLocalRotation = Quaternion.identity;
        /// <summary>
        /// Bone rotated in LateUpdate to look at players or noises; CalibrateHeadTracking captures
        /// its rest rotation and forward axis once.
        /// </summary>
        private Transform _headTrackBone;
        private bool _headTrackCalibrated;
        private Quaternion _headTrackBaseLocalRotation = Quaternion.identity;
        private Vector3 _headTrackFaceLocalAxis = Vector3.forward;
        private float _headTrackYawDegrees;
        private float _headTrackPitchDegrees;
        private float _nextHeadTrackSearchTime;
        private PlayerControllerB _headTrackTarget;
        /// <summary>
        /// Noise heard on every instance, used only to aim the head's listening glance; the server
        /// also keeps _noiseMemory for choosing roam destinations.
        /// </summary>
        private readonly NoiseMemory _listenNoise = new NoiseMemory();
        /// <summary>
        /// _listenHeldSeconds feeds SnipjackListenLook; the glance and release fields smooth the
        /// head's move into and out of a listening glance.
        /// </summary>
        private float _listenHeldSeconds;
        private bool _listenGlanceActive;
        private float _listenGlanceSeconds;
        private float _listenReleaseSeconds;
        private float _listenReleaseYawRate;
        private float _listenReleasePitchRate;
        /// <summary>
        /// Target slot value for no target, matching the initial value of _networkTargetSlot.
        /// </summary>
        private int NoTargetSlot => -1;
        private bool HeadTrackingEnabled => true;
        private float HeadTrackingRange => 18f;
        /// <summary>
        /// The clamps keep head yaw within 45 degrees and pitch within 30 degrees even if these
        /// numbers are changed.
        /// </summary>
        private float HeadTrackingMaxYaw => Mathf.Clamp(22f, 0f, 45f);
        private float HeadTrackingMaxPitch => Mathf.Clamp(12f, 0f, 30f);
        private float HeadTrackingTurnSpeed => 90f;
        private readonly NoiseMemory _noiseMemory = new NoiseMemory();
        /// <summary>
        /// Server-written NetworkVariables read by every client: behaviour state, target player
        /// slot (-1 for none), attack damage, and the corpse pose captured when the creature falls
        /// apart.
        /// </summary>
        private readonly ServerOwnershipGuard _ownershipGuard = new ServerOwnershipGuard();
        private bool _audioRouted;
        private readonly NetworkVariable<int> _networkState = new NetworkVariable<int>(StateIdleWalk, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _networkTargetSlot = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> _networkAttackDamage = new NetworkVariable<int>(DefaultAttackDamage, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Vector3> _networkCorpsePosition = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _networkCorpseYaw = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Candidate names for an animator bool that shows the stunned pose; the first bool
        /// parameter matching any of them is used.
        /// </summary>
        private static readonly string[] StunnedAnimatorBoolNames = { "stunned", "Stunned", "stun" };
        /// <summary>
        /// Stun state as last reported by EnemyStun.TrackStun. While it is true, the server AI
        /// ticks and most per-frame audio and damage are skipped.
        /// </summary>
        private bool _wasStunned;
        private float _stunStartTime;
        private int _stunnedAnimatorHash;
        private Vector3 _lastFootstepPosition;
        /// <summary>
        /// _measuredSpeed is a smoothed horizontal speed and _rawSpeed is the last frame's
        /// unsmoothed one; _yawRate is a smoothed turn rate in degrees per second.
        /// </summary>
        private float _measuredSpeed;
        private float _rawSpeed;
        private float _lastYawDegrees;
        private float _yawRate;
        /// <summary>
        /// True while SnipjackLocomotion decides the walk animation should hold still; it sets
        /// Moving to false and suppresses timer footsteps.
        /// </summary>
        private bool _walkHold;

        /// <summary>
        /// True while the agent is halted so the body can rotate toward its next path corner before
        /// moving.
        /// </summary>
        private bool _turnInPlaceActive;
        private readonly Vector3[] _turnGateCorners = new Vector3[8];
        /// <summary>
        /// Agent angular speed for idle roaming, replaced once the animator's turn states are
        /// resolved.
        /// </summary>
        private float _roamTurnRate = 11.7f;
        /// <summary>
        /// Last state applied to the agent; -1 makes the first ConfigureAgentForState call apply
        /// its settings.
        /// </summary>
        private int _appliedAgentState = -1;

        /// <summary>
        /// Animator parameter hashes are looked up once, by name and type. A hash of zero means the
        /// controller lacks that parameter, and it is then never set.
        /// </summary>
        private bool _locomotionParametersResolved;
        private int _moveSpeedParameterHash;
        private int _turningParameterHash;
        private int _turnDirectionParameterHash;
        private int _movingParameterHash;
        private bool _turnStatesResolved;
        /// <summary>
        /// Static, so the roam turn-rate message is logged once per process rather than once per
        /// creature.
        /// </summary>
        private static bool _loggedRoamTurnRate;

        private const float MeasuredSpeedSmoothingSeconds = 0.3f;
        private const float FootstepMinSpeed = 0.1f;
        private const string TurnLeftState = "TurnLeft";
        private const string TurnRightState = "TurnRight";
        private static readonly int IdleWalkTriggerHash = Animator.StringToHash(IdleWalkTrigger);
        private static readonly int WindupWalkTriggerHash = Animator.StringToHash(WindupWalkTrigger);
        private static readonly int RushSnippingTriggerHash = Animator.StringToHash(RushSnippingTrigger);
        private static readonly int IdleWalkStateHash = Animator.StringToHash("IdleWalk");
        private static readonly int WindupWalkStateHash = Animator.StringToHash("WindupWalk");
        private const string MoveSpeedParameter = "MoveSpeed";
        private const string TurningParameter = "Turning";
        private const string TurnDirectionParameter = "TurnDirection";
        private const string MovingParameter = "Moving";

        /// <summary>
        /// Countdown to the next server-side damage-box overlap; it is zeroed when a rush begins so
        /// the first check runs at once.
        /// </summary>
        private float _attackOverlapTimer;
        private int _attackOverlapMask;
        private int _doorProbeMask;
        private readonly Collider[] _doorProbeResults = new Collider[16];
        /// <summary>
        /// Set after the first stalled window triggers a repath; a second stalled window in a row
        /// then warps and re-paths more forcefully.
        /// </summary>
        private bool _navigationRepathed;
        private float _nextNoiseReseedTime;
        /// <summary>
        /// Material instance created for a generated connector, destroyed in OnDestroy.
        /// </summary>
        private Material _connectorMaterial;
        /// <summary>
        /// _fallApartBegun guards the server's BeginFallApart and _fellApart guards
        /// EnterFallApartLocal on every instance, so each runs once.
        /// </summary>
        private bool _fallApartBegun;
        private bool _fellApart;
        private bool _loggedRefusedSwitch;
        /// <summary>
        /// After the fall-apart, the connector's body end is held in the wheel bone parent's local
        /// space so it follows that part.
        /// </summary>
        private Transform _connectorAnchorParent;
        private Vector3 _connectorAnchorOnParent;
        /// <summary>
        /// Harmony field reference to the base class's targetYRotation, written by PinCorpsePose.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyAI, float> VanillaTargetYaw = AccessTools.FieldRefAccess<EnemyAI, float>("targetYRotation");
        /// <summary>
        /// Server-only roam planning state; the lists and arrays are reused across leg selections.
        /// </summary>
        private System.Random _roamRandom;
        private NavMeshPath _roamPath;
        /// <summary>
        /// The lists hold (node index, flat distance) for every active AI node and (node, path
        /// length, navigable) for each probed shortlist node. _roamProbePoints holds each probe's
        /// NavMesh point at the same index.
        /// </summary>
        private readonly List<ValueTuple<int, float>> _roamNodes = new List<ValueTuple<int, float>>();
        private readonly List<SnipjackRoamCandidate> _roamShortlist = new List<SnipjackRoamCandidate>(8);
        private readonly List<ValueTuple<int, float, bool>> _roamProbes = new List<ValueTuple<int, float, bool>>(8);
        private readonly Vector3[] _roamProbePoints = new Vector3[8];
        private readonly Vector3[] _roamCorners = new Vector3[32];
        private readonly SnipjackRoamVisitMemory _roamVisits = new SnipjackRoamVisitMemory();
        /// <summary>
        /// Current roam leg: target node (-1 for a noise investigation), destination, measured path
        /// length, start time, and the best remaining distance seen so far.
        /// </summary>
        private bool _roamLegActive;
        private int _roamNode = -1;
        private Vector3 _roamDestination;
        private float _roamPathLength;
        private float _roamLegStartedAt;
        private float _roamProgressDistance;
        /// <summary>
        /// Seconds without a 1 m gain in remaining distance; TickIdleRoam abandons the leg once
        /// this reaches NoiseHearingRange (20).
        /// </summary>
        private float _roamSecondsWithoutProgress;
        /// <summary>
        /// Time.time until which the creature stands and listens after arriving at a node.
        /// </summary>
        private float _roamListenUntil;
        /// <summary>
        /// True while the custom planner has failed and the base search routine roams instead,
        /// until _nextRoamRetryTime.
        /// </summary>
        private bool _roamFallback;
        private float _nextRoamRetryTime;

        private bool RoamListening => _roamListenUntil > Time.time;
        /// <summary>
        /// Roam navigation needs an enabled agent that is on the NavMesh.
        /// </summary>
        private bool CanNavigateRoam => agent != null && agent.enabled && agent.isOnNavMesh;

        /// <summary>
        /// Any exception from base setup or reference lookup is logged instead of propagating out
        /// of Awake.
        /// </summary>
        public override void Awake()
        {
            try
            {
                base.Awake();
                ResolveRuntimeReferences();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] Awake failed: {exception}");
            }
        }

        public override void Start()
        {
            try
            {
                // ResolveRuntimeReferences only fills what is still null, so calling it again here
                // covers anything Awake could not resolve.
                base.Start();
                Plugin.EnsureScanNode(gameObject);
                ResolveRuntimeReferences();
                // Spatial audio setup may not succeed yet; Update retries it until
                // RouteAudioSources reports every source done.
                _audioRouted = RouteAudioSources();
                // The first idle growl comes 2 to 6 seconds after spawn.
                _idleGrowlTimer = UnityEngine.Random.Range(2f, 6f);
                // Damage-box overlaps look only at the Enemies and MapHazards layers. With both
                // names missing, the mask is (1 << 19) | (1 << 21). Door probes look only at
                // InteractableObject.
                _attackOverlapMask = (1 << ResolveLayer("Enemies", EnemiesLayerFallback)) | (1 << ResolveLayer("MapHazards", MapHazardsLayerFallback));
                _doorProbeMask = 1 << ResolveLayer("InteractableObject", InteractableObjectLayerFallback);
                ApplyFixedBodyAndAgentSettings();
                // Applies agent speed, turn rate and braking for the starting state.
                ConfigureAgentForState(currentBehaviourStateIndex);
                // Only the server plans roam legs, so only the server gets the random generator
                // and path object.
                if (IsServer)
                {
                    InitializeRoam();
                }

                // Seeds the per-frame deltas from the spawn pose so the first frame does not
                // measure a jump from the origin.
                _lastNavigationRecoveryPosition = transform.position;
                _lastFootstepPosition = transform.position;
                _lastYawDegrees = transform.eulerAngles.y;
                if (creatureAnimator != null)
                {
                    // Movement comes from the agent, not from animation; Update repeats this every
                    // frame.
                    creatureAnimator.applyRootMotion = false;
                    if (!_fellApart)
                    {
                        PlayAnimationOfCurrentState();
                    }
                    _stunnedAnimatorHash = FindStunnedAnimatorBool(creatureAnimator);
                }

                // A creature that has already fallen apart keeps no active colliders.
                if (_fellApart)
                {
                    DisableCreatureColliders();
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] Start failed: {exception}");
            }
        }

        /// <summary>
        /// The server publishes the configured damage and its current state. Clients subscribe to
        /// changes and also apply the current values directly, so a creature already in some state
        /// is mirrored at spawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer)
            {
                _networkAttackDamage.Value = Mathf.Max(0, ConfiguredAttackDamage);
                _networkState.Value = currentBehaviourStateIndex;
            }
            else
            {
                _networkState.OnValueChanged += OnNetworkStateChanged;
                _networkTargetSlot.OnValueChanged += OnNetworkTargetSlotChanged;
                // A client that spawns a creature that has already fallen apart jumps straight to
                // the final fall-apart pose, without sound.
                if (_networkState.Value == StateFallingApart)
                {
                    EnterFallApartLocal(instant: true);
                }
                ApplyNetworkState(_networkState.Value);
                targetPlayer = VictimRpc.FromSlot(_networkTargetSlot.Value);
            }
        }

        /// <summary>
        /// Removing handlers with -= does nothing on the server, which never added them.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (IsServer)
            {
                ClearRoamState();
            }
            _networkState.OnValueChanged -= OnNetworkStateChanged;
            _networkTargetSlot.OnValueChanged -= OnNetworkTargetSlotChanged;
            base.OnNetworkDespawn();
        }

        /// <summary>
        /// The state is applied before the fall-apart setup so the local behaviour state is current
        /// when it runs. The fall-apart plays with sound because this client saw it happen.
        /// </summary>
        private void OnNetworkStateChanged(int previous, int next)
        {
            ApplyNetworkState(next);
            if (next == StateFallingApart)
            {
                EnterFallApartLocal(instant: false);
            }
        }

        /// <summary>
        /// Mirrors a server state on a client. It ignores indices outside enemyBehaviourStates,
        /// clears the windup ticking flag when leaving windup, and switches locally only when
        /// SnipjackLifecycle.CanSwitchState allows leaving the current state.
        /// </summary>
        private void ApplyNetworkState(int state)
        {
            if (enemyBehaviourStates == null || state < 0 || state >= enemyBehaviourStates.Length)
            {
                return;
            }

            if (state != StateWindupWalk)
            {
                _windupTickingActive = false;
            }

            if (state != currentBehaviourStateIndex && SnipjackLifecycle.CanSwitchState(currentBehaviourStateIndex, state))
            {
                SwitchToBehaviourStateOnLocalClient(state);
            }
        }

        private void OnNetworkTargetSlotChanged(int previous, int next)
        {
            targetPlayer = VictimRpc.FromSlot(next);
        }

        /// <summary>
        /// Order matters. The corpse pose is pinned before base.Update. The rush deadline is
        /// checked before the dead check, so an expired rush ends in a fall-apart on the server.
        /// Server AI ticks run before the shared animation, audio and damage ticks that read their
        /// results.
        /// </summary>
        public override void Update()
        {
            try
            {
                if (_networkState.Value == StateFallingApart)
                {
                    PinCorpsePose();
                }
                _ownershipGuard.Ensure(this, Plugin.Log);
                base.Update();
                if (!_audioRouted)
                {
                    _audioRouted = RouteAudioSources();
                }

                if (IsServer && currentBehaviourStateIndex == StateRushSnipping && SnipjackLifecycle.RushExpired(Time.time, _rushDeadline))
                {
                    BeginFallApart();
                    return;
                }

                if (isEnemyDead || StartOfRound.Instance == null)
                {
                    return;
                }

                // When every player is dead, looping audio stops and nothing else runs.
                if (StartOfRound.Instance.allPlayersDead)
                {
                    StopAllLoops();
                    return;
                }

                if (creatureAnimator != null)
                {
                    creatureAnimator.applyRootMotion = false;
                }

                // EnemyStun.TrackStun updates _wasStunned and reports a start or end edge, which
                // OnStunEdge handles once per edge.
                var edge = EnemyStun.TrackStun(this, ref _wasStunned);
                if (edge != StunEdge.None)
                {
                    OnStunEdge(edge);
                }

                if (IsServer)
                {
                    // While stunned, the server holds the agent in place and skips its state,
                    // steering, roam and stall ticks, so the windup timer does not advance.
                    if (_wasStunned)
                    {
                        EnemyStun.HoldAgent(this);
                    }
                    else
                    {
                        TickServerState(Time.deltaTime);
                        TickTurnInPlaceGate(Time.deltaTime);
                        RepairAgentIfNeeded();
                        TickRoamProgress(Time.deltaTime);
                        TickNavigationRecovery(Time.deltaTime);
                    }
                }

                // These run on every instance, stunned or not, so the animator, alarm and growls
                // follow the synced state.
                TickMeasuredSpeed(Time.deltaTime);
                TickLocomotionAnimator(Time.deltaTime);
                TickAttackAlarmAudio();
                TickIdleGrowlAudio(Time.deltaTime);
                // A stunned creature makes no steps, ticking or snips and deals no damage.
                if (_wasStunned)
                {
                    return;
                }
                TickFootstepAudio(Time.deltaTime);
                TickWindupTickingAudio();
                TickSnipAudio(Time.deltaTime);
                DamageObjectsInAttackVolume(Time.deltaTime);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] Update failed: {exception}");
            }
        }

        /// <summary>
        /// Every instance sets the stunned animator bool and plays the hurt clip when a stun
        /// starts. The server also resets navigation on both edges.
        /// </summary>
        private void OnStunEdge(StunEdge edge)
        {
            bool stunned = edge == StunEdge.Started;
            if (_stunnedAnimatorHash != 0 && creatureAnimator != null)
            {
                creatureAnimator.SetBool(_stunnedAnimatorHash, stunned);
            }

            if (stunned)
            {
                PlayAttackedByPlayerAudio();
            }

            if (!IsServer)
            {
                return;
            }

            if (stunned)
            {
                _stunStartTime = Time.time;
                ClearRoamState();
                _turnInPlaceActive = false;
                EnemyStun.HoldAgent(this);
                return;
            }

            // Shifts both contact timestamps forward by the stun length, capped at now, so time
            // spent stunned does not use up the 7 s lost-contact grace. For example, with contact
            // at 10 s and a stun from 11 s to 14 s, the contact time becomes min(13, 14) = 13 s.
            if (currentBehaviourStateIndex == StateWindupWalk)
            {
                float elapsed = Time.time - _stunStartTime;
                _currentTargetLastContactTime = Mathf.Min(_currentTargetLastContactTime + elapsed, Time.time);
                _lastTargetContactTime = Mathf.Min(_lastTargetContactTime + elapsed, Time.time);
            }
            EnemyStun.ReleaseAgent(this);
            ResetNavigationRecovery();
            // Idle roaming restarts at once instead of waiting for the next AI interval.
            if (currentBehaviourStateIndex == StateIdleWalk)
            {
                DoIdleWalk();
            }
        }

        /// <summary>
        /// Returns 0 when there is no controller or no matching bool; OnStunEdge treats 0 as having
        /// no stunned parameter.
        /// </summary>
        private static int FindStunnedAnimatorBool(Animator animator)
        {
            if (animator.runtimeAnimatorController == null)
            {
                return 0;
            }

            var parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].type == AnimatorControllerParameterType.Bool &&
                    Array.IndexOf(StunnedAnimatorBoolNames, parameters[i].name) >= 0)
                {
                    return parameters[i].nameHash;
                }
            }
            return 0;
        }

        /// <summary>
        /// Horizontal speed from the position change each frame, smoothed with a 0.3 s time
        /// constant. At 60 fps each frame moves about 5.4% of the way to the new value (1 −
        /// e^(−0.0167/0.3)). The stored position updates before the zero-delta check, so a paused
        /// frame does not later show as a jump.
        /// </summary>
        private void TickMeasuredSpeed(float deltaTime)
        {
            Vector3 position = transform.position;
            Vector3 delta = position - _lastFootstepPosition;
            _lastFootstepPosition = position;
            if (deltaTime <= 0f)
            {
                return;
            }

            delta.y = 0f;
            float instantaneous = delta.magnitude / deltaTime;
            _rawSpeed = instantaneous;
            _measuredSpeed = Mathf.Lerp(
                _measuredSpeed,
                instantaneous,
                1f - Mathf.Exp(-deltaTime / MeasuredSpeedSmoothingSeconds));
        }

        /// <summary>
        /// Derives a smoothed yaw rate (0.15 s time constant) and asks SnipjackLocomotion whether
        /// to hold the walk. It then pushes MoveSpeed, Turning, TurnDirection and Moving into the
        /// animator and scales playback speed to the walk.
        /// </summary>
        private void TickLocomotionAnimator(float deltaTime)
        {
            float yawDegrees = transform.eulerAngles.y;
            if (deltaTime > 0f)
            {
                // DeltaAngle keeps a wrap from 359 to 1 degree as +2, not −358.
                float instantaneousRate = Mathf.DeltaAngle(_lastYawDegrees, yawDegrees) / deltaTime;
                _yawRate = Mathf.Lerp(_yawRate, instantaneousRate, 1f - Mathf.Exp(-deltaTime / 0.15f));
            }
            _lastYawDegrees = yawDegrees;

            bool walkState = currentBehaviourStateIndex == StateIdleWalk ||
                             currentBehaviourStateIndex == StateWindupWalk;
            // The speed a footstep-synced walk expects: WindupMoveSpeed in windup, WalkSpeed
            // otherwise.
            float footstepEventSpeed = currentBehaviourStateIndex == StateWindupWalk
                ? WindupMoveSpeed : WalkSpeed;
            _walkHold = walkState && !_wasStunned && SnipjackLocomotion.NextWalkHold(
                _walkHold, _rawSpeed, _measuredSpeed, Mathf.Abs(_yawRate), footstepEventSpeed);

            if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null)
            {
                return;
            }

            if (!_locomotionParametersResolved)
            {
                ResolveLocomotionParameters(creatureAnimator);
            }
            if (!_turnStatesResolved && creatureAnimator.isInitialized)
            {
                ResolveTurnStates(creatureAnimator);
            }

            // Turning shows only in walk states at 30 degrees per second or faster. TurnDirection
            // takes the sign of the yaw rate and keeps its last value while not turning.
            bool turning = !_wasStunned && walkState && Mathf.Abs(_yawRate) >= 30f;
            if (_moveSpeedParameterHash != 0)
            {
                creatureAnimator.SetFloat(_moveSpeedParameterHash, _measuredSpeed);
            }
            if (_turningParameterHash != 0)
            {
                creatureAnimator.SetBool(_turningParameterHash, turning);
            }
            if (turning && _turnDirectionParameterHash != 0)
            {
                creatureAnimator.SetFloat(_turnDirectionParameterHash, Mathf.Sign(_yawRate));
            }
            if (_movingParameterHash != 0)
            {
                creatureAnimator.SetBool(_movingParameterHash, !_walkHold);
            }

            // Walk states scale playback to the measured walk; other states and stuns play at
            // normal speed.
            creatureAnimator.speed = _wasStunned || !walkState
                ? 1f
                : WalkClipPlaybackSpeed(creatureAnimator, deltaTime);
        }

        /// <summary>
        /// During a transition this reads the next state, so playback already matches where the
        /// animator is heading. Only IdleWalk and WindupWalk are scaled, each against its own
        /// reference speed (0.286 equals the default WalkSpeed). During a walk hold,
        /// HoldPlaybackSpeed adjusts the current animator speed instead.
        /// </summary>
        private float WalkClipPlaybackSpeed(Animator animator, float deltaTime)
        {
            AnimatorStateInfo state = animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0)
                : animator.GetCurrentAnimatorStateInfo(0);
            float referenceSpeed;
            if (state.shortNameHash == IdleWalkStateHash)
            {
                referenceSpeed = 0.286f;
            }
            else if (state.shortNameHash == WindupWalkStateHash)
            {
                referenceSpeed = 0.183f;
            }
            else
            {
                return 1f;
            }

            return _walkHold
                ? SnipjackLocomotion.HoldPlaybackSpeed(animator.speed, deltaTime)
                : SnipjackLocomotion.WalkPlaybackSpeed(_measuredSpeed, referenceSpeed, WalkPlaybackScale);
        }

        /// <summary>
        /// Marks itself resolved before scanning, so a controller missing some parameters is not
        /// rescanned every frame.
        /// </summary>
        private void ResolveLocomotionParameters(Animator animator)
        {
            _locomotionParametersResolved = true;
            var parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                if (parameter.type == AnimatorControllerParameterType.Float && parameter.name == MoveSpeedParameter)
                {
                    _moveSpeedParameterHash = parameter.nameHash;
                }
                else if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == TurningParameter)
                {
                    _turningParameterHash = parameter.nameHash;
                }
                else if (parameter.type == AnimatorControllerParameterType.Float && parameter.name == TurnDirectionParameter)
                {
                    _turnDirectionParameterHash = parameter.nameHash;
                }
                else if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == MovingParameter)
                {
                    _movingParameterHash = parameter.nameHash;
                }
            }
        }

        /// <summary>
        /// Runs once after the animator initialises. It asks SnipjackLocomotion for a roam turn
        /// rate based on whether TurnLeft and TurnRight exist, and applies that rate at once if the
        /// agent is currently set up for idle roaming.
        /// </summary>
        private void ResolveTurnStates(Animator animator)
        {
            _turnStatesResolved = true;
            string layerPrefix = animator.layerCount > 0 ? animator.GetLayerName(0) + "." : null;
            bool hasLeft = HasBaseLayerState(animator, layerPrefix, TurnLeftState);
            bool hasRight = HasBaseLayerState(animator, layerPrefix, TurnRightState);
            _roamTurnRate = SnipjackLocomotion.RoamAgentTurnRate(hasLeft, hasRight);
            if (agent != null && _appliedAgentState == StateIdleWalk)
            {
                agent.angularSpeed = _roamTurnRate;
            }
            if (_loggedRoamTurnRate)
            {
                return;
            }
            _loggedRoamTurnRate = true;
            if (hasLeft && hasRight)
            {
                Plugin.Log.LogInfo($"[ScissorsCreature] Roam turn rate {_roamTurnRate:0.#} deg/s: the controller has {TurnLeftState} and {TurnRightState} states.");
            }
            else
            {
                Plugin.Log.LogInfo($"[ScissorsCreature] Roam turn rate {_roamTurnRate:0.#} deg/s: the controller has no {TurnLeftState}/{TurnRightState} states (in-place turns still use the stop-and-turn gate).");
            }
        }

        /// <summary>
        /// Accepts either the short state name or the path qualified by the first layer's name;
        /// with no layers it reports no state.
        /// </summary>
        private static bool HasBaseLayerState(Animator animator, string layerPrefix, string stateName)
        {
            if (layerPrefix == null)
            {
                return false;
            }
            return animator.HasState(0, Animator.StringToHash(stateName)) ||
                   animator.HasState(0, Animator.StringToHash(layerPrefix + stateName));
        }

        /// <summary>
        /// Runs after the animator has posed the skeleton each frame, so the wheel spin, connector
        /// stretch and head turn written here are not overwritten by animation. The connector is
        /// aligned even when dead so it follows the falling parts.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                if (!isEnemyDead)
                {
                    TickWheelVisual(Time.deltaTime);
                }
                AlignWheelConnector();
                if (!isEnemyDead)
                {
                    TickHeadTracking(Time.deltaTime);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] LateUpdate failed: {exception}");
            }
        }

        /// <summary>
        /// Each frame this updates the listening time and picks a desired yaw and pitch: a player,
        /// a listening glance, or straight ahead. It steps the current angles toward that target at
        /// limited speeds, then rotates the bone from its rest pose so its face axis points that
        /// way. After a glance ends, release rates apply for 0.3 s so the head returns smoothly.
        /// </summary>
        private void TickHeadTracking(float deltaTime)
        {
            if (_headTrackBone == null || !HeadTrackingEnabled)
            {
                return;
            }

            if (!CalibrateHeadTracking())
            {
                return;
            }

            _listenHeldSeconds = SnipjackListenLook.NextListenSeconds(
                _listenHeldSeconds,
                alive: !isEnemyDead,
                stunned: _wasStunned,
                idleWalkState: currentBehaviourStateIndex == StateIdleWalk,
                walkHold: _walkHold,
                yawRateDegPerSec: _yawRate,
                deltaTime);

            float desiredYaw = 0f;
            float desiredPitch = 0f;
            float yawSpeed = HeadTrackingTurnSpeed;
            Vector3 focusPoint;
            bool hasFocus = TryGetHeadTrackFocusPoint(out focusPoint);
            bool glanceWanted = !hasFocus && SnipjackListenLook.IsListening(_listenHeldSeconds);
            // A focus point beyond 100 degrees, or one with no usable direction, leaves the
            // desired angles at 0, so the head returns forward.
            if (hasFocus)
            {
                float yaw;
                float pitch;
                if (TryGetHeadAim(focusPoint, out yaw, out pitch) &&
                    Mathf.Abs(yaw) <= HeadTrackAbandonYawDegrees)
                {
                    desiredYaw = Mathf.Clamp(yaw, -HeadTrackingMaxYaw, HeadTrackingMaxYaw);
                    desiredPitch = Mathf.Clamp(pitch, -HeadTrackingMaxPitch, HeadTrackingMaxPitch);
                }
            }
            else if (glanceWanted)
            {
                // A new glance starts its sweep clock from zero.
                if (!_listenGlanceActive)
                {
                    _listenGlanceSeconds = 0f;
                }
                float glanceYaw;
                float glancePitch;
                GetListenGlanceTarget(out glanceYaw, out glancePitch);
                desiredYaw = glanceYaw;
                desiredPitch = glancePitch;
                _listenGlanceSeconds += deltaTime;
                yawSpeed = 90f;
            }

            // Pitch moves at 60% of the yaw speed, for example 54 degrees per second at the
            // default 90.
            float pitchSpeed = yawSpeed * 0.6f;
            if (glanceWanted)
            {
                _listenReleaseSeconds = 0f;
            }
            else if (_listenGlanceActive)
            {
                _listenReleaseSeconds = 0.3f;
                _listenReleaseYawRate = SnipjackListenLook.ReleaseRate(
                    _headTrackYawDegrees, desiredYaw, yawSpeed);
                _listenReleasePitchRate = SnipjackListenLook.ReleaseRate(
                    _headTrackPitchDegrees, desiredPitch, pitchSpeed);
            }
            _listenGlanceActive = glanceWanted;
            if (_listenReleaseSeconds > 0f)
            {
                yawSpeed = _listenReleaseYawRate;
                pitchSpeed = _listenReleasePitchRate;
                _listenReleaseSeconds -= deltaTime;
            }
            _headTrackYawDegrees = SnipjackListenLook.Step(
                _headTrackYawDegrees, desiredYaw, yawSpeed, deltaTime);
            _headTrackPitchDegrees = SnipjackListenLook.Step(
                _headTrackPitchDegrees, desiredPitch, pitchSpeed, deltaTime);
            // Reaching the target ends any release early.
            if (_headTrackYawDegrees == desiredYaw && _headTrackPitchDegrees == desiredPitch)
            {
                _listenReleaseSeconds = 0f;
            }

            // Restoring the rest rotation first keeps the offset from accumulating from frame to
            // frame.
            _headTrackBone.localRotation = _headTrackBaseLocalRotation;
            if (Mathf.Abs(_headTrackYawDegrees) < HeadTrackDeadZoneDegrees &&
                Mathf.Abs(_headTrackPitchDegrees) < HeadTrackDeadZoneDegrees)
            {
                return;
            }

            // Builds the desired look direction in body space and rotates the bone by the shortest
            // rotation from its current face direction to it.
            Quaternion pose = Quaternion.Euler(_headTrackPitchDegrees, _headTrackYawDegrees, 0f);
            Vector3 desiredWorld = transform.TransformDirection(pose * Vector3.forward);
            Vector3 currentWorld = _headTrackBone.TransformDirection(_headTrackFaceLocalAxis);
            if (desiredWorld.sqrMagnitude < 0.0001f || currentWorld.sqrMagnitude < 0.0001f)
            {
                return;
            }
            _headTrackBone.rotation = Quaternion.FromToRotation(currentWorld.normalized, desiredWorld.normalized)
                * _headTrackBone.rotation;
        }

        /// <summary>
        /// Captures the bone's rest rotation and which local axis of the bone points along the
        /// body's forward, falling back to the bone's own forward if that axis is degenerate. It
        /// runs once; later calls return true at once.
        /// </summary>
        private bool CalibrateHeadTracking()
        {
            if (_headTrackCalibrated)
            {
                return true;
            }
            if (_headTrackBone == null)
            {
                return false;
            }

            _headTrackBaseLocalRotation = _headTrackBone.localRotation;
            Vector3 faceLocal = _headTrackBone.InverseTransformDirection(transform.forward);
            _headTrackFaceLocalAxis = faceLocal.sqrMagnitude > 0.0001f
                ? faceLocal.normalized
                : Vector3.forward;
            _headTrackCalibrated = true;
            return true;
        }

        /// <summary>
        /// Prefers the current chase target. Otherwise it uses the closest visible player within 18
        /// m, rescanned at most every 0.25 s. It returns the player's camera position, or the body
        /// position when there is no camera.
        /// </summary>
        private bool TryGetHeadTrackFocusPoint(out Vector3 focusPoint)
        {
            focusPoint = Vector3.zero;
            PlayerControllerB player = targetPlayer;
            if (player == null || player.isPlayerDead || !PlayerIsTargetable(player, false, false, true))
            {
                if (Time.time >= _nextHeadTrackSearchTime)
                {
                    _nextHeadTrackSearchTime = Time.time + HeadTrackSearchInterval;
                    _headTrackTarget = FindClosestVisibleTargetablePlayer(HeadTrackingRange);
                }
                player = _headTrackTarget;
            }

            if (player == null || player.isPlayerDead || !PlayerIsTargetable(player, false, false, true))
            {
                _headTrackTarget = null;
                return false;
            }

            Transform targetEye = player.gameplayCamera != null
                ? player.gameplayCamera.transform
                : player.transform;
            if (Vector3.Distance(_headTrackBone.position, targetEye.position) > HeadTrackingRange)
            {
                return false;
            }

            focusPoint = targetEye.position;
            return true;
        }

        /// <summary>
        /// Converts a world point into body-relative yaw and pitch in degrees, measured from the
        /// head bone; positive pitch looks down. For example, a point 1 m right and 1 m ahead of
        /// the head at equal height gives yaw 45 and pitch 0.
        /// </summary>
        private bool TryGetHeadAim(Vector3 point, out float yaw, out float pitch)
        {
            Vector3 localDir = transform.InverseTransformDirection(point - _headTrackBone.position);
            if (localDir.sqrMagnitude > 0.0001f)
            {
                localDir.Normalize();
                yaw = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;
                pitch = -Mathf.Asin(Mathf.Clamp(localDir.y, -1f, 1f)) * Mathf.Rad2Deg;
                return true;
            }

            yaw = 0f;
            pitch = 0f;
            return false;
        }

        /// <summary>
        /// Aims at the last heard noise if it is recent and at least 1 m away horizontally, using
        /// SnipjackListenLook's clamps. Otherwise it sweeps yaw over time with level pitch.
        /// </summary>
        private void GetListenGlanceTarget(out float yaw, out float pitch)
        {
            const float minNoiseDistance = 1f;
            if (_listenNoise.HasRecent(NoiseMemorySeconds))
            {
                Vector3 heard = _listenNoise.Position;
                Vector3 head = _headTrackBone.position;
                float dx = heard.x - head.x;
                float dz = heard.z - head.z;
                float minNoiseDistanceSquared = minNoiseDistance * minNoiseDistance;
                if (dx * dx + dz * dz >= minNoiseDistanceSquared &&
                    TryGetHeadAim(heard, out float noiseYaw, out float noisePitch))
                {
                    yaw = SnipjackListenLook.ClampYaw(noiseYaw);
                    pitch = SnipjackListenLook.ClampPitch(noisePitch);
                    return;
                }
            }
            yaw = SnipjackListenLook.SweepYawDegrees(_listenGlanceSeconds);
            pitch = 0f;
        }

        /// <summary>
        /// Server-only periodic AI. A stunned creature is held in place; otherwise each live state
        /// runs its behaviour. The falling-apart state has no case and does nothing here.
        /// </summary>
        public override void DoAIInterval()
        {
            try
            {
                base.DoAIInterval();
                if (!IsServer || isEnemyDead || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
                {
                    return;
                }

                if (_wasStunned || EnemyStun.IsStunned(this))
                {
                    EnemyStun.HoldAgent(this);
                    return;
                }

                switch (currentBehaviourStateIndex)
                {
                    case StateIdleWalk:
                        DoIdleWalk();
                        break;
                    case StateWindupWalk:
                        DoWindupWalk();
                        break;
                    case StateRushSnipping:
                        DoRushSnipping();
                        break;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] DoAIInterval failed: {exception}");
            }
        }

        /// <summary>
        /// On the server, windup ends after WindupDuration seconds of unstunned frames. A rush
        /// begins if a target can still be kept or found; otherwise the creature returns to idle.
        /// </summary>
        private void TickServerState(float deltaTime)
        {
            if (currentBehaviourStateIndex == StateWindupWalk)
            {
                _windupTimer += deltaTime;
                if (_windupTimer >= WindupDuration)
                {
                    if (CanBeginRushSnipping())
                    {
                        BeginRushSnipping();
                    }
                    else
                    {
                        ReturnToIdleWalk();
                    }
                }
            }
        }

        /// <summary>
        /// Idle priority: a visible player starts a windup, then a recent noise becomes a roam leg,
        /// otherwise roaming continues.
        /// </summary>
        private void DoIdleWalk()
        {
            PlayerControllerB visiblePlayer = FindClosestVisibleTargetablePlayer(DetectionRange);
            if (visiblePlayer != null)
            {
                BeginWindup(visiblePlayer);
                return;
            }
            if (TryInvestigateNoise())
            {
                return;
            }
            TickIdleRoam();
        }

        /// <summary>
        /// Windup pursuit keeps or finds a target. With none, it walks to the last known position
        /// until every player has been out of contact for the grace period. A target kept only by
        /// the grace period is followed to its last confirmed position rather than its live one.
        /// </summary>
        private void DoWindupWalk()
        {
            bool hasMeaningfulContact;
            bool hasTarget = TryKeepCurrentTarget(out hasMeaningfulContact);

            if (!hasTarget)
            {
                hasTarget = TryAcquireMeaningfulTarget();
                hasMeaningfulContact = hasTarget;
            }

            if (!hasTarget)
            {
                if (HasLostEveryTargetLongEnough())
                {
                    ReturnToIdleWalk();
                }
                else
                {
                    MoveTowardLastKnownTarget();
                }

                return;
            }

            if (hasMeaningfulContact)
            {
                MoveTowardCurrentOrLastTarget();
            }
            else
            {
                SetDestinationToPosition(_lastKnownTargetPosition);
            }
        }

        /// <summary>
        /// A rush stops any search and chases the target, replacing it if it became invalid; with
        /// no replacement it heads for the last known position.
        /// </summary>
        private void DoRushSnipping()
        {
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch);
            }

            if (targetPlayer == null || targetPlayer.isPlayerDead || !PlayerIsTargetable(targetPlayer, false, false, true))
            {
                DropCurrentTarget();
                if (!TryAcquireMeaningfulTarget())
                {
                    SetDestinationToPosition(_lastKnownTargetPosition);
                    return;
                }
            }

            MoveTowardCurrentOrLastTarget();
        }

        /// <summary>
        /// Keeping or finding a target refreshes the contact times and the published target slot as
        /// a side effect, even when this is used only as a test.
        /// </summary>
        private bool CanBeginRushSnipping()
        {
            bool ignoredMeaningfulContact;
            return TryKeepCurrentTarget(out ignoredMeaningfulContact) || TryAcquireMeaningfulTarget();
        }

        /// <summary>
        /// Drops the target and returns false when it is gone, untargetable or beyond 20 m, or when
        /// contact has been missing for 7 s. hasMeaningfulContact is true only for contact right
        /// now; within the grace period the method returns true with it false.
        /// </summary>
        private bool TryKeepCurrentTarget(out bool hasMeaningfulContact)
        {
            hasMeaningfulContact = false;
            PlayerControllerB player = targetPlayer;
            if (!TargetIsWithinDisengageDistance(player))
            {
                DropCurrentTarget();
                return false;
            }

            if (PlayerHasMeaningfulContact(player, DisengageDistance))
            {
                SetTargetWithContact(player);
                hasMeaningfulContact = true;
                return true;
            }

            if (Time.time - _currentTargetLastContactTime < LostContactGracePeriod)
            {
                return true;
            }

            DropCurrentTarget();
            return false;
        }

        private bool TryAcquireMeaningfulTarget()
        {
            PlayerControllerB player = FindClosestMeaningfulContactTargetablePlayer(DisengageDistance);
            if (player == null)
            {
                return false;
            }

            SetTargetWithContact(player);
            return true;
        }

        /// <summary>
        /// Records contact now and publishes the player's client id as the target slot for clients.
        /// </summary>
        private void SetTargetWithContact(PlayerControllerB player)
        {
            targetPlayer = player;
            _lastKnownTargetPosition = player.transform.position;
            _currentTargetLastContactTime = Time.time;
            _lastTargetContactTime = Time.time;
            _networkTargetSlot.Value = (int)player.playerClientId;
        }

        private void DropCurrentTarget()
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            _networkTargetSlot.Value = NoTargetSlot;
        }

        private bool TargetIsWithinDisengageDistance(PlayerControllerB player)
        {
            return player != null &&
                   !player.isPlayerDead &&
                   PlayerIsTargetable(player, false, false, true) &&
                   Vector3.Distance(transform.position, player.transform.position) <= DisengageDistance;
        }

        /// <summary>
        /// Any player in contact resets the shared contact clock. Otherwise this returns true once
        /// 7 s have passed since the last contact with anyone.
        /// </summary>
        private bool HasLostEveryTargetLongEnough()
        {
            PlayerControllerB meaningfulTarget = FindClosestMeaningfulContactTargetablePlayer(DisengageDistance);
            if (meaningfulTarget != null)
            {
                _lastTargetContactTime = Time.time;
                return false;
            }
            return Time.time - _lastTargetContactTime >= LostContactGracePeriod;
        }

        /// <summary>
        /// Roam state and search are cleared before targeting, and the agent is reconfigured before
        /// the state switch. The windup RPC then starts the windup sounds on every client.
        /// </summary>
        private void BeginWindup(PlayerControllerB player)
        {
            ClearRoamState();
            StopSearch(currentSearch);
            SetTargetWithContact(player);
            _windupTimer = 0f;
            _tickingRepeatCount = 0;
            ConfigureAgentForState(StateWindupWalk);
            SwitchState(StateWindupWalk);
            PlayWindupClientRpc();
        }

        /// <summary>
        /// Zeroing the overlap timer makes the first damage check run on the next frame; the
        /// deadline fixes when the rush ends in a fall-apart.
        /// </summary>
        private void BeginRushSnipping()
        {
            ClearRoamState();
            StopSearch(currentSearch);
            _attackOverlapTimer = 0f;
            _rushDeadline = SnipjackLifecycle.RushDeadline(Time.time, ChaseDuration);
            ConfigureAgentForState(StateRushSnipping);
            SwitchState(StateRushSnipping);
            PlaySnipClientRpc();
        }

        /// <summary>
        /// Clears the target and contact clock, restores the idle agent settings and starts roaming
        /// at once.
        /// </summary>
        private void ReturnToIdleWalk()
        {
            ClearRoamState();
            _windupTimer = 0f;
            DropCurrentTarget();
            _currentTargetLastContactTime = 0f;
            ConfigureAgentForState(StateIdleWalk);
            SwitchState(StateIdleWalk);
            TickIdleRoam();
        }

        /// <summary>
        /// Server-side state change. It skips switches to the current state and refuses any switch
        /// SnipjackLifecycle disallows, logging only the first refusal. Otherwise it switches
        /// locally and publishes the state to clients.
        /// </summary>
        private void SwitchState(int state)
        {
            if (currentBehaviourStateIndex == state)
            {
                return;
            }
            if (!SnipjackLifecycle.CanSwitchState(currentBehaviourStateIndex, state))
            {
                if (!_loggedRefusedSwitch)
                {
                    _loggedRefusedSwitch = true;
                    Plugin.Log.LogDebug($"[ScissorsCreatureAI] Refused state {state}: the Snipjack has fallen apart.");
                }
                return;
            }
            SwitchToBehaviourState(state);
            _networkState.Value = state;
            if (state != StateWindupWalk)
            {
                _windupTickingActive = false;
            }
        }

        /// <summary>
        /// Sets agent speed, turn rate, acceleration, stopping distance and braking per state.
        /// Rush: RushSpeed, 324 deg/s, 36, stops 0.6 m short, no auto-braking. Windup: 0.05, 11.7
        /// deg/s, 0.6, stops 2.35 m short. Idle: WalkSpeed, the roam turn rate, 2.6, no stopping
        /// distance. Reapplying the same state does nothing, and leaving the walk states releases
        /// the turn gate.
        /// </summary>
        private void ConfigureAgentForState(int state)
        {
            if (state != StateIdleWalk && state != StateWindupWalk)
            {
                ReleaseTurnInPlaceGate();
            }

            if (agent == null || state == _appliedAgentState)
            {
                return;
            }

            _appliedAgentState = state;
            agent.speed = state == StateRushSnipping ? RushSpeed : state == StateWindupWalk ? WindupMoveSpeed : WalkSpeed;
            agent.angularSpeed = state == StateRushSnipping ? 324f : state == StateIdleWalk ? _roamTurnRate : WalkTurnSpeed;
            agent.acceleration = state == StateRushSnipping ? 36f : state == StateWindupWalk ? 0.6f : 2.6f;
            agent.stoppingDistance = state == StateRushSnipping
                ? ScissorsRushStoppingDistance
                : state == StateWindupWalk ? ScissorsApproachDistance : ScissorsIdleStoppingDistance;
            agent.autoBraking = state != StateRushSnipping;
        }

        /// <summary>
        /// Makes the body collider solid and enabled, and gives the agent a fixed radius and
        /// high-quality avoidance at priority 35.
        /// </summary>
        private void ApplyFixedBodyAndAgentSettings()
        {
            if (bodyBlockerCollider != null)
            {
                bodyBlockerCollider.isTrigger = false;
                bodyBlockerCollider.enabled = true;
            }

            if (agent == null)
            {
                return;
            }

            agent.radius = ScissorsNavigationRadius;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 35;
        }

        /// <summary>
        /// NameToLayer returns −1 for an unknown name, and the fallback number is used in that
        /// case.
        /// </summary>
        private static int ResolveLayer(string layerName, int fallback)
        {
            int layer = LayerMask.NameToLayer(layerName);
            return layer >= 0 ? layer : fallback;
        }

        /// <summary>
        /// Refreshes the last known position only from a valid target, then walks there.
        /// </summary>
        private void MoveTowardLastKnownTarget()
        {
            if (targetPlayer != null && !targetPlayer.isPlayerDead && PlayerIsTargetable(targetPlayer, false, false, true))
            {
                _lastKnownTargetPosition = targetPlayer.transform.position;
            }

            SetDestinationToPosition(_lastKnownTargetPosition);
        }

        /// <summary>
        /// A valid target is followed directly through SetMovingTowardsTargetPlayer; otherwise the
        /// creature walks to the last known position.
        /// </summary>
        private void MoveTowardCurrentOrLastTarget()
        {
            if (targetPlayer != null && !targetPlayer.isPlayerDead && PlayerIsTargetable(targetPlayer, false, false, true))
            {
                _lastKnownTargetPosition = targetPlayer.transform.position;
                moveTowardsDestination = true;
                SetMovingTowardsTargetPlayer(targetPlayer);
            }
            else
            {
                SetDestinationToPosition(_lastKnownTargetPosition);
            }
        }

        /// <summary>
        /// Server-only, for the walk states. When NextTurnGate judges the next path corner too far
        /// off the heading (threshold TurnBeforeMoveDegrees), the agent is stopped and the body
        /// turns in place: 90 deg/s when roaming, 60 in windup. The gate releases within 1 degree.
        /// For example, a 45 degree turn at 90 deg/s takes 0.5 s, 1.5 degrees per frame at 60 fps.
        /// </summary>
        private void TickTurnInPlaceGate(float deltaTime)
        {
            int state = currentBehaviourStateIndex;
            if (!IsServer || isEnemyDead || agent == null || !agent.enabled || !agent.isOnNavMesh ||
                (state != StateIdleWalk && state != StateWindupWalk))
            {
                ReleaseTurnInPlaceGate();
                return;
            }

            // While a path is being computed, an active turn stays held and no new turn starts.
            if (agent.pathPending)
            {
                if (_turnInPlaceActive)
                {
                    HoldForTurnInPlace();
                }
                return;
            }

            if (!agent.hasPath)
            {
                ReleaseTurnInPlaceGate();
                return;
            }

            Vector3 position = transform.position;
            if (!TryGetTurnGateTarget(position, out Vector3 desired))
            {
                ReleaseTurnInPlaceGate();
                return;
            }

            float dx = desired.x - position.x;
            float dz = desired.z - position.z;
            Vector3 euler = transform.eulerAngles;
            float errorDegrees = Mathf.Abs(SnipjackLocomotion.YawErrorDegrees(euler.y, dx, dz));
            if (!SnipjackLocomotion.NextTurnGate(_turnInPlaceActive, errorDegrees, TurnBeforeMoveDegrees, 1f))
            {
                ReleaseTurnInPlaceGate();
                return;
            }

            _turnInPlaceActive = true;
            HoldForTurnInPlace();
            float turnSpeed = state == StateWindupWalk ? WindupTurnInPlaceSpeed : RoamTurnInPlaceSpeed;
            euler.y = Mathf.MoveTowardsAngle(
                euler.y,
                SnipjackLocomotion.TargetYawDegrees(dx, dz),
                turnSpeed * Mathf.Max(0f, deltaTime));
            transform.eulerAngles = euler;
            if (Mathf.Abs(SnipjackLocomotion.YawErrorDegrees(euler.y, dx, dz)) <= 1f)
            {
                ReleaseTurnInPlaceGate();
            }
        }

        /// <summary>
        /// Uses the agent's steering target unless it is within 1 cm horizontally. It then tries
        /// the first path corner that far away, and returns none once the agent has essentially
        /// arrived.
        /// </summary>
        private bool TryGetTurnGateTarget(Vector3 position, out Vector3 target)
        {
            const float minCornerDistanceSquared = 0.0001f;
            target = agent.steeringTarget;
            float dx = target.x - position.x;
            float dz = target.z - position.z;
            if (dx * dx + dz * dz >= minCornerDistanceSquared)
            {
                return true;
            }

            if (agent.remainingDistance <= 0.01f)
            {
                return false;
            }

            int cornerCount = agent.path.GetCornersNonAlloc(_turnGateCorners);
            for (int i = 0; i < cornerCount; i++)
            {
                Vector3 corner = _turnGateCorners[i];
                dx = corner.x - position.x;
                dz = corner.z - position.z;
                if (dx * dx + dz * dz >= minCornerDistanceSquared)
                {
                    target = corner;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Holding also zeroes velocity so the agent does not slide while the body turns.
        /// </summary>
        private void HoldForTurnInPlace()
        {
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
        }

        /// <summary>
        /// Resumes the agent only if this gate stopped it, and only when the agent can accept
        /// commands.
        /// </summary>
        private void ReleaseTurnInPlaceGate()
        {
            if (!_turnInPlaceActive)
            {
                return;
            }

            _turnInPlaceActive = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }
        }

        /// <summary>
        /// On the server, an enabled agent that has left the NavMesh is warped to the nearest
        /// NavMesh point within 4 m, trying at most every 0.8 s.
        /// </summary>
        private void RepairAgentIfNeeded()
        {
            if (isEnemyDead || agent == null || !agent.enabled || agent.isOnNavMesh ||
                Time.time < _nextAgentRepairTime)
            {
                return;
            }

            _nextAgentRepairTime = Time.time + ScissorsOffMeshRepairInterval;
            int areaMask = agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 4f, areaMask) &&
                agent.Warp(hit.position))
            {
                ResetNavigationRecovery();
            }
        }

        /// <summary>
        /// Server stall watchdog. Movement is expected in windup and rush, and in idle while a roam
        /// leg or search is active and not listening. Each 1.2 s window must cover speed × 0.25 ×
        /// window: about 1.87 m in a default rush, about 0.086 m at the default walk. The first
        /// short window reissues the destination; the next warps within 1.5 m and re-paths by
        /// state.
        /// </summary>
        private void TickNavigationRecovery(float deltaTime)
        {
            if (isEnemyDead || agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                ResetNavigationRecovery();
                return;
            }

            bool roamSearching = currentSearch != null && currentSearch.inProgress;
            bool idleRoamInProgress = currentBehaviourStateIndex == StateIdleWalk &&
                                      !RoamListening && (_roamLegActive || roamSearching);
            bool movementExpected = currentBehaviourStateIndex == StateWindupWalk ||
                                    currentBehaviourStateIndex == StateRushSnipping ||
                                    idleRoamInProgress;
            // Counts as arrived within the stopping distance plus 0.45 m, and never less than 0.9
            // m. That gives 2.8 m in windup, 1.05 m in rush and 0.9 m when idle.
            bool destinationReached = agent.hasPath && !agent.pathPending &&
                                      agent.remainingDistance <= Mathf.Max(agent.stoppingDistance + 0.45f, 0.9f);
            if (!movementExpected || destinationReached)
            {
                ResetNavigationRecovery();
                return;
            }

            // Waiting on a path or a search node is not a stall, so the window restarts.
            if (agent.pathPending || (roamSearching &&
                (currentSearch.waitingForTargetNode || currentSearch.currentTargetNode == null)))
            {
                ResetNavigationWindow();
                return;
            }

            if (_turnInPlaceActive)
            {
                return;
            }

            _navigationStuckTimer += Mathf.Max(0f, deltaTime);
            if (_navigationStuckTimer < ScissorsStuckRecoverySeconds)
            {
                return;
            }

            Vector3 delta = transform.position - _lastNavigationRecoveryPosition;
            delta.y = 0f;
            float minimumProgress = Mathf.Max(0.01f, agent.speed) * ScissorsProgressSpeedFraction *
                                    _navigationStuckTimer;
            // The window restarts whatever the outcome, so each check measures a fresh interval.
            _navigationStuckTimer = 0f;
            _lastNavigationRecoveryPosition = transform.position;
            if (delta.sqrMagnitude >= minimumProgress * minimumProgress)
            {
                _navigationRepathed = false;
                return;
            }

            // Pressing against an unlocked closed door counts as waiting, not as being stuck, so
            // the escalation pauses.
            if (IsTouchingClosedDoor())
            {
                return;
            }

            if (!_navigationRepathed)
            {
                _navigationRepathed = true;
                Plugin.Log?.LogInfo(
                    $"[ScissorsCreatureAI] #{thisEnemyIndex} no progress for {ScissorsStuckRecoverySeconds:0.0} s in {StateName(currentBehaviourStateIndex)}; repathing.");
                agent.SetDestination(destination);
                return;
            }

            _navigationRepathed = false;
            // Postpones the off-mesh repair so it does not warp again right after this warp.
            _nextAgentRepairTime = Time.time + ScissorsOffMeshRepairInterval;
            int areaMask = agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas;
            bool warped = NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 1.5f, areaMask) &&
                          agent.Warp(hit.position);
            // A custom roam leg keeps its node and resends its destination if the warp worked; a
            // fallback search is restarted from here.
            if (currentBehaviourStateIndex == StateIdleWalk)
            {
                if (!_roamFallback)
                {
                    Plugin.Log?.LogInfo(
                        $"[ScissorsCreatureAI] #{thisEnemyIndex} still no progress in {StateName(currentBehaviourStateIndex)}; warped={warped}, retaining node {_roamNode} after {Time.time - _roamLegStartedAt:0.0} s.");
                    if (warped)
                    {
                        agent.SetDestination(_roamDestination);
                    }
                    return;
                }

                Plugin.Log?.LogInfo(
                    $"[ScissorsCreatureAI] #{thisEnemyIndex} still no progress in {StateName(currentBehaviourStateIndex)}; warped={warped}, restarting the search.");
                if (currentSearch != null && currentSearch.inProgress)
                {
                    StopSearch(currentSearch, clear: false);
                }
                StartSearch(transform.position);
                return;
            }

            // The chase states re-path to the target if it is in contact, or else to the last
            // known position.
            bool contact = PlayerHasMeaningfulContact(targetPlayer, DisengageDistance);
            Vector3 repathTarget = contact ? targetPlayer.transform.position : _lastKnownTargetPosition;
            Plugin.Log?.LogInfo(
                $"[ScissorsCreatureAI] #{thisEnemyIndex} still no progress in {StateName(currentBehaviourStateIndex)}; warped={warped}, re-pathing to the {(contact ? "target" : "last known target position")}.");
            SetDestinationToPosition(repathTarget);
        }

        /// <summary>
        /// Looks in a 0.75 m sphere at chest height on the InteractableObject layer, triggers
        /// included. It searches for an unlocked DoorLock whose AnimatedObjectTrigger boolValue is
        /// false or that has no such trigger. Each buffer slot is cleared as it is read.
        /// </summary>
        private bool IsTouchingClosedDoor()
        {
            int count = Physics.OverlapSphereNonAlloc(
                transform.position + Vector3.up * 0.7f,
                NavigationDoorProbeRadius,
                _doorProbeResults,
                _doorProbeMask,
                QueryTriggerInteraction.Collide);
            bool touching = false;
            for (int i = 0; i < count; i++)
            {
                Collider hit = _doorProbeResults[i];
                _doorProbeResults[i] = null;
                if (!touching && hit != null && hit.TryGetComponent(out DoorLock door) && !door.isLocked &&
                    (!hit.TryGetComponent(out AnimatedObjectTrigger trigger) || !trigger.boolValue))
                {
                    touching = true;
                }
            }
            return touching;
        }

        private void ResetNavigationRecovery()
        {
            _navigationRepathed = false;
            ResetNavigationWindow();
        }

        private void ResetNavigationWindow()
        {
            _navigationStuckTimer = 0f;
            _lastNavigationRecoveryPosition = transform.position;
        }

        private static string StateName(int state)
        {
            switch (state)
            {
                case StateIdleWalk:
                    return "IdleWalk";
                case StateWindupWalk:
                    return "WindupWalk";
                case StateRushSnipping:
                    return "RushSnipping";
                case StateFallingApart:
                    return "FallingApart";
                default:
                    return state.ToString();
            }
        }

        /// <summary>
        /// Returns the closest living, targetable player within range that
        /// PlayerHasMeaningfulContact accepts, or null.
        /// </summary>
        private PlayerControllerB FindClosestMeaningfulContactTargetablePlayer(float range)
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }

            PlayerControllerB closest = null;
            float closestDistance = range;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !PlayerIsTargetable(player, false, false, true))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance > closestDistance || !PlayerHasMeaningfulContact(player, range))
                {
                    continue;
                }

                closestDistance = distance;
                closest = player;
            }

            return closest;
        }

        /// <summary>
        /// Contact means alive, targetable and within range, and either within 4 m or with a clear
        /// line from the eye to the player's camera. Unlike initial detection, there is no
        /// view-angle limit.
        /// </summary>
        private bool PlayerHasMeaningfulContact(PlayerControllerB player, float range)
        {
            if (player == null || player.isPlayerDead || !PlayerIsTargetable(player, false, false, true))
            {
                return false;
            }

            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance > range)
            {
                return false;
            }
            if (distance <= ProximityAwareness)
            {
                return true;
            }

            Transform me = eye != null ? eye : transform;
            Transform target = player.gameplayCamera != null
                ? player.gameplayCamera.transform
                : player.transform;
            return !IsLineOfSightBlocked(me.position, target.position);
        }

        /// <summary>
        /// Initial detection: the player must be within range of the eye. Beyond 4 m they must also
        /// be inside the 75 degree view limit with a clear line of sight. The nearest such player
        /// is returned.
        /// </summary>
        private PlayerControllerB FindClosestVisibleTargetablePlayer(float range)
        {
            if (StartOfRound.Instance == null)
            {
                return null;
            }

            Transform me = eye != null ? eye : transform;
            PlayerControllerB closest = null;
            float closestDistance = range;

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player.isPlayerDead || !PlayerIsTargetable(player, false, false, true))
                {
                    continue;
                }

                Transform targetEye = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
                float distance = Vector3.Distance(me.position, targetEye.position);
                if (distance > closestDistance)
                {
                    continue;
                }

                if (distance > ProximityAwareness && Vector3.Angle(me.forward, targetEye.position - me.position) > DetectionWidth)
                {
                    continue;
                }

                if (distance <= ProximityAwareness || !IsLineOfSightBlocked(me.position, targetEye.position))
                {
                    closestDistance = distance;
                    closest = player;
                }
            }

            return closest;
        }

        /// <summary>
        /// Casts both ways and treats a hit in either direction as blocked, because a ray that
        /// starts inside a collider does not report that collider.
        /// </summary>
        private bool IsLineOfSightBlocked(Vector3 from, Vector3 to)
        {
            return RaycastHasNonSelfBlocker(from, to) || RaycastHasNonSelfBlocker(to, from);
        }

        /// <summary>
        /// Ignores colliders on this creature, treats rays shorter than 5 cm as clear, and uses the
        /// round's colliders-and-room mask while ignoring triggers.
        /// </summary>
        private bool RaycastHasNonSelfBlocker(Vector3 from, Vector3 to)
        {
            Vector3 offset = to - from;
            float distance = offset.magnitude;
            if (distance <= 0.05f)
            {
                return false;
            }

            int hitCount = Physics.RaycastNonAlloc(from, offset / distance, _lineOfSightHits, distance, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = _lineOfSightHits[i].collider;
                if (hitCollider != null && !hitCollider.transform.IsChildOf(transform))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// During a rush, every instance checks its own local player against the box each frame;
        /// TryDamagePlayer applies the cooldown. The server also overlaps the box every 0.15 s to
        /// hit enemies and other hittables.
        /// </summary>
        private void DamageObjectsInAttackVolume(float deltaTime)
        {
            if (currentBehaviourStateIndex != StateRushSnipping || attackOrigin == null || StartOfRound.Instance == null)
            {
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && PlayerIsInsideScissorsDamageVolume(localPlayer))
            {
                TryDamagePlayer(localPlayer, false);
            }

            if (!IsServer)
            {
                return;
            }

            _attackOverlapTimer -= deltaTime;
            if (_attackOverlapTimer > 0f)
            {
                return;
            }
            _attackOverlapTimer = AttackOverlapInterval;

            Vector3 forward = GetScissorsForward();
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            // The box centre is moved forward by (2.75 − 1.1) / 2 = 0.825 m and up by (1.35 −
            // 0.75) / 2 = 0.3 m. Half extents are 1.35 wide, (1.35 + 0.75) / 2 = 1.05 tall and
            // (2.75 + 1.1) / 2 = 1.925 long.
            Vector3 center = attackOrigin.position + forward * ((ScissorsDamageAheadOfOrigin - ScissorsDamageBehindOrigin) * 0.5f) +
                             Vector3.up * ((ScissorsDamageAboveOrigin - ScissorsDamageBelowOrigin) * 0.5f);
            Vector3 halfExtents = new Vector3(ScissorsDamageHalfWidth, (ScissorsDamageAboveOrigin + ScissorsDamageBelowOrigin) * 0.5f,
                                              (ScissorsDamageAheadOfOrigin + ScissorsDamageBehindOrigin) * 0.5f);
            int hitCount = Physics.OverlapBoxNonAlloc(center, halfExtents, _attackOverlapResults, rotation, _attackOverlapMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = _attackOverlapResults[i];
                _attackOverlapResults[i] = null;
                // Skips this creature's own colliders. Enemies are hit through their collision
                // component; other hittables are hit directly.
                if (hitCollider == null || hitCollider.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (hitCollider.TryGetComponent(out EnemyAICollisionDetect enemyCollision))
                {
                    TryDamageEnemy(enemyCollision, forward);
                    continue;
                }

                if (hitCollider.TryGetComponent(out IHittable hittable))
                {
                    TryHitGenericHittable(hittable, forward);
                }
            }
        }

        /// <summary>
        /// Touching a player damages only during a rush, and TryDamagePlayer still requires that
        /// player to be inside the damage box.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            if (currentBehaviourStateIndex != StateRushSnipping)
            {
                return;
            }

            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
            if (player != null)
            {
                TryDamagePlayer(player);
            }
        }

        /// <summary>
        /// Server only: an enemy bumped during a rush is hit when the centre of its collider's
        /// bounds lies inside the damage box.
        /// </summary>
        public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
        {
            base.OnCollideWithEnemy(other, collidedEnemy);
            if (!IsServer || isEnemyDead || EnemyStun.IsStunned(this) || currentBehaviourStateIndex != StateRushSnipping ||
                collidedEnemy == null || collidedEnemy.isEnemyDead || !ColliderIsInsideScissorsDamageVolume(other))
            {
                return;
            }

            EnemyAICollisionDetect enemyCollision = other.GetComponent<EnemyAICollisionDetect>() ??
                                                   other.GetComponentInParent<EnemyAICollisionDetect>();
            if (enemyCollision != null)
            {
                TryDamageEnemy(enemyCollision, GetScissorsForward());
            }
        }

        /// <summary>
        /// Never hits itself or a dead enemy. The cooldown is keyed by the enemy's main script, so
        /// several colliders of one enemy share it, and it starts only when Hit reports success.
        /// </summary>
        private void TryDamageEnemy(EnemyAICollisionDetect enemyCollision, Vector3 hitDirection)
        {
            if (enemyCollision == null || enemyCollision.mainScript == null || enemyCollision.mainScript == this ||
                enemyCollision.mainScript.isEnemyDead)
            {
                return;
            }

            int key = enemyCollision.mainScript.GetInstanceID();
            if (!CanDamageHittable(key))
            {
                return;
            }

            if (((IHittable)enemyCollision).Hit(ScissorsHittableForce, hitDirection, null, true, 7))
            {
                _lastHittableDamageTimes[key] = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Only Unity objects are hit, so they can be keyed by instance ID. A Hit that throws still
        /// starts the cooldown, so a failing object is retried at most every 0.45 s.
        /// </summary>
        private void TryHitGenericHittable(IHittable hittable, Vector3 hitDirection)
        {
            UnityEngine.Object unityObject = hittable as UnityEngine.Object;
            if (unityObject == null) return;

            int key = unityObject.GetInstanceID();
            if (!CanDamageHittable(key)) return;

            try
            {
                if (hittable.Hit(ScissorsHittableForce, hitDirection, null, true, 7))
                {
                    _lastHittableDamageTimes[key] = Time.realtimeSinceStartup;
                }
            }
            catch (Exception exception)
            {
                _lastHittableDamageTimes[key] = Time.realtimeSinceStartup;
                Plugin.Log.LogWarning($"[ScissorsCreatureAI] Failed to hit {unityObject.name} with scissors: {exception.Message}");
            }
        }

        /// <summary>
        /// True if the object was never hit, or last hit at least 0.45 s ago in real time.
        /// </summary>
        private bool CanDamageHittable(int key)
        {
            float now = Time.realtimeSinceStartup;
            return !_lastHittableDamageTimes.TryGetValue(key, out float lastDamageTime) || now - lastDamageTime >= AttackDamageCooldown;
        }

        /// <summary>
        /// When a local player exists, only that player is damaged here. The snip conditions must
        /// hold, plus the damage box unless the caller already checked it. It then applies the
        /// synced damage with a push of length 8 away from attackOrigin, at most once per 0.45 s,
        /// and reports a kill to the server.
        /// </summary>
        private void TryDamagePlayer(PlayerControllerB player, bool requireScissorsVolume = true)
        {
            if (player == null || player.isPlayerDead || !PlayerIsTargetable(player, false, false, true))
            {
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && player != localPlayer)
            {
                return;
            }

            if (!MeetsSnipCollisionConditions(player))
            {
                return;
            }
            if (requireScissorsVolume && !PlayerIsInsideScissorsDamageVolume(player))
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (_lastDamageTimes.TryGetValue(player.playerClientId, out float lastDamageTime) && now - lastDamageTime < AttackDamageCooldown)
            {
                return;
            }
            _lastDamageTimes[player.playerClientId] = now;

            Vector3 origin = attackOrigin != null ? attackOrigin.position : transform.position;
            Vector3 force = (player.transform.position - origin).normalized * 8f;
            player.DamagePlayer(_networkAttackDamage.Value, true, true, CauseOfDeath.Snipping, SnipDeathAnimation, false, force);
            if (player.isPlayerDead)
            {
                ReportSnipKillServerRpc((int)player.playerClientId);
            }
        }

        /// <summary>
        /// No damage while dead or stunned, before the vent animation has finished, while the
        /// player is held in an animation with an enemy, or across a closed elevator.
        /// </summary>
        private bool MeetsSnipCollisionConditions(PlayerControllerB player)
        {
            return !isEnemyDead && !EnemyStun.IsStunned(this) && ventAnimationFinished &&
                   player.inAnimationWithEnemy == null && !IsSeparatedByClosedElevator(player.transform.position);
        }

        /// <summary>
        /// Applies only indoors with dungeon type 4 and a closed elevator door. The creature and
        /// the point are separated when exactly one of them lies inside the elevator bounds.
        /// </summary>
        private bool IsSeparatedByClosedElevator(Vector3 target)
        {
            RoundManager rounds = RoundManager.Instance;
            if (rounds == null || rounds.currentDungeonType != 4 || isOutside)
            {
                return false;
            }

            MineshaftElevatorController elevator = rounds.currentMineshaftElevator;
            if (elevator == null || elevator.elevatorDoorOpen || elevator.elevatorBounds == null)
            {
                return false;
            }

            Bounds bounds = elevator.elevatorBounds.bounds;
            return bounds.Contains(target) != bounds.Contains(transform.position);
        }

        /// <summary>
        /// Tests a point 0.9 m above the player's feet against the damage box in the scissors
        /// frame. For example, a player 2 m straight ahead at the origin's level gives ahead 2,
        /// side 0 and vertical 0.9. That is inside, since 2 ≤ 2.75 and 0.9 ≤ 1.35.
        /// </summary>
        private bool PlayerIsInsideScissorsDamageVolume(PlayerControllerB player)
        {
            if (player == null || attackOrigin == null)
            {
                return false;
            }

            Vector3 localPoint = player.transform.position + Vector3.up * 0.9f - attackOrigin.position;
            Vector3 forward = GetScissorsForward();
            // The right axis is up × forward; for a vertical forward the body's right is used
            // instead.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude <= 0.001f)
            {
                right = transform.right;
            }
            right.Normalize();

            float ahead = Vector3.Dot(localPoint, forward);
            float side = Vector3.Dot(localPoint, right);
            float vertical = Vector3.Dot(localPoint, Vector3.up);
            return ahead >= -ScissorsDamageBehindOrigin && ahead <= ScissorsDamageAheadOfOrigin &&
                   Mathf.Abs(side) <= ScissorsDamageHalfWidth && vertical >= -ScissorsDamageBelowOrigin &&
                   vertical <= ScissorsDamageAboveOrigin;
        }

        /// <summary>
        /// Uses the centre of the bounds, so a large collider counts only when its centre is
        /// inside.
        /// </summary>
        private bool ColliderIsInsideScissorsDamageVolume(Collider hitCollider)
        {
            return hitCollider != null && PointIsInsideScissorsDamageVolume(hitCollider.bounds.center);
        }

        private bool PointIsInsideScissorsDamageVolume(Vector3 point)
        {
            if (attackOrigin == null)
            {
                return false;
            }

            Vector3 localPoint = point - attackOrigin.position;
            Vector3 forward = GetScissorsForward();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude <= 0.001f)
            {
                right = transform.right;
            }
            right.Normalize();

            float ahead = Vector3.Dot(localPoint, forward);
            float side = Vector3.Dot(localPoint, right);
            float vertical = Vector3.Dot(localPoint, Vector3.up);
            return ahead >= -ScissorsDamageBehindOrigin && ahead <= ScissorsDamageAheadOfOrigin &&
                   Mathf.Abs(side) <= ScissorsDamageHalfWidth && vertical >= -ScissorsDamageBelowOrigin &&
                   vertical <= ScissorsDamageAboveOrigin;
        }

        /// <summary>
        /// Horizontal direction from the body to attackOrigin. If attackOrigin sits at the body, as
        /// when it fell back to the body itself, the reverse of the body's forward is used.
        /// </summary>
        private Vector3 GetScissorsForward()
        {
            if (attackOrigin != null)
            {
                Vector3 direction = attackOrigin.position - transform.position;
                direction.y = 0f;
                if (direction.sqrMagnitude > 0.001f)
                {
                    return direction.normalized;
                }
            }

            Vector3 fallback = -transform.forward;
            fallback.y = 0f;
            return fallback.sqrMagnitude > 0.001f ? fallback.normalized : -transform.forward;
        }

        /// <summary>
        /// Fills only references still unset, by component search or by child name, then makes sure
        /// a wheel connector exists and aligns it. Calling it again changes nothing already set.
        /// </summary>
        private void ResolveRuntimeReferences()
        {
            if (creatureAnimator == null)
            {
                creatureAnimator = GetComponent<Animator>() ?? GetComponentInChildren<Animator>(true);
            }
            if (agent == null)
            {
                agent = GetComponent<NavMeshAgent>() ?? GetComponentInChildren<NavMeshAgent>(true);
            }
            if (creatureSFX == null)
            {
                creatureSFX = FindAudioSource("CreatureSFX");
            }
            if (creatureVoice == null)
            {
                creatureVoice = FindAudioSource("CreatureVoice");
            }
            if (tickingAudioSource == null)
            {
                tickingAudioSource = FindAudioSource("TickingAudio");
            }
            if (alarmAudioSource == null)
            {
                alarmAudioSource = FindAudioSource("AlarmAudio");
            }
            if (footstepAudioSource == null)
            {
                footstepAudioSource = FindFootstepAudioSource();
            }
            if (attackOrigin == null)
            {
                attackOrigin = FindChildRecursive(transform, "AttackOrigin") ?? transform;
            }
            if (wheelBone == null)
            {
                wheelBone = FindChildRecursive(transform, "back_windup_wheel_mount");
            }
            if (_headTrackBone == null)
            {
                _headTrackBone = FindChildRecursive(transform, "head_track");
            }
            if (_wheelConnector == null)
            {
                _wheelConnector = FindChildRecursive(transform, "BackWindupWheelConnector");
            }
            if (bodyBlockerCollider == null)
            {
                bodyBlockerCollider = GetComponent<CapsuleCollider>() ?? GetComponent<Collider>() ??
                                      FindChildRecursive(transform, "BodyBlocker")?.GetComponent<Collider>();
            }
            if (eye == null)
            {
                eye = FindChildRecursive(transform, "EyeTransform") ?? transform;
            }
            EnsureWheelConnector();
            AlignWheelConnector();
        }

        /// <summary>
        /// Prefers an AudioSource on the named child; otherwise it takes the first AudioSource
        /// anywhere under the creature, inactive ones included, so several roles can end up sharing
        /// one source.
        /// </summary>
        private AudioSource FindAudioSource(string childName)
        {
            Transform child = FindChildRecursive(transform, childName);
            AudioSource source = child != null ? child.GetComponent<AudioSource>() : null;
            if (source != null)
            {
                return source;
            }

            AudioSource fallback = GetComponentInChildren<AudioSource>(true);
            if (fallback != null && string.Equals(childName, "TickingAudio", StringComparison.Ordinal))
            {
                Plugin.Log.LogWarning($"[ScissorsCreatureAI] Dedicated TickingAudio source is missing; ticking is falling back to shared AudioSource '{fallback.name}'.");
            }

            return fallback;
        }

        private AudioSource FindFootstepAudioSource()
        {
            Transform child = FindChildRecursive(transform, FootstepsChildName);
            AudioSource source = child != null ? child.GetComponent<AudioSource>() : null;
            if (source != null)
            {
                return source;
            }

            Plugin.Log.LogWarning("[ScissorsCreatureAI] No Footsteps AudioSource; footsteps fall back to CreatureSFX.");
            return creatureSFX;
        }

        /// <summary>
        /// Depth-first search that also checks the starting transform and returns the first match
        /// in child order.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (parent == null)
            {
                return null;
            }

            if (parent.name == name)
            {
                return parent;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform result = FindChildRecursive(parent.GetChild(i), name);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Captures the wheel's rest rotation on first use, then spins it about its local up axis
        /// at 420 deg/s, only during a rush. The angle is kept between rushes, so the wheel does
        /// not snap back.
        /// </summary>
        private void TickWheelVisual(float deltaTime)
        {
            if (wheelBone == null)
            {
                return;
            }

            if (!_capturedWheelBase)
            {
                _wheelBaseLocalRotation = wheelBone.localRotation;
                _capturedWheelBase = true;
            }

            float visualRate = currentBehaviourStateIndex == StateRushSnipping ? 420f : 0f;
            if (visualRate > 0f)
            {
                _wheelVisualAngle += visualRate * deltaTime;
            }

            wheelBone.localRotation = _wheelBaseLocalRotation * Quaternion.AngleAxis(_wheelVisualAngle, Vector3.up);
        }

        /// <summary>
        /// The body end is the fall-apart anchor on the wheel's parent when one is set, else a
        /// fixed body-space point. The other end is the wheel bone or a fixed fallback point.
        /// </summary>
        private void AlignWheelConnector()
        {
            EnsureWheelConnector();
            if (_wheelConnector == null)
            {
                return;
            }

            Vector3 bodyAnchor = _connectorAnchorParent != null
                ? _connectorAnchorParent.TransformPoint(_connectorAnchorOnParent)
                : transform.TransformPoint(WheelConnectorBodyAnchorLocalPosition);
            AlignConnectorCylinder(_wheelConnector, bodyAnchor, ResolveWheelCenterPosition(), WheelConnectorRadius);
        }

        private Vector3 ResolveWheelCenterPosition()
        {
            return wheelBone != null ? wheelBone.position : transform.TransformPoint(WheelFallbackLocalPosition);
        }

        /// <summary>
        /// Reuses an existing connector child. Otherwise it builds a cylinder primitive, removes
        /// its collider, and tints its material instance nearly black through _BaseColor or _Color,
        /// whichever the shader has.
        /// </summary>
        private void EnsureWheelConnector()
        {
            if (_wheelConnector == null)
            {
                _wheelConnector = FindChildRecursive(transform, "BackWindupWheelConnector");
            }
            if (_wheelConnector != null)
            {
                return;
            }

            GameObject connector = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            connector.name = "BackWindupWheelConnector";
            connector.transform.SetParent(transform, false);
            _wheelConnector = connector.transform;

            Collider connectorCollider = connector.GetComponent<Collider>();
            if (connectorCollider != null)
            {
                Destroy(connectorCollider);
            }

            Renderer connectorRenderer = connector.GetComponent<Renderer>();
            if (connectorRenderer == null)
            {
                return;
            }
            Material material = connectorRenderer.material;
            _connectorMaterial = material;
            if (material == null)
            {
                return;
            }
            Color dark = new Color(0.035f, 0.03f, 0.028f, 1f);
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", dark);
            }
            else if (material.HasProperty("_Color"))
            {
                material.color = dark;
            }
        }

        /// <summary>
        /// Places a cylinder primitive between two points. It is hidden under 4 cm, centred at the
        /// midpoint and turned so its up axis follows the span. The y scale is half the length
        /// because the primitive is 2 units tall, and every scale is divided by the body's world
        /// scale.
        /// </summary>
        private void AlignConnectorCylinder(Transform connector, Vector3 start, Vector3 end, float radius)
        {
            Vector3 span = end - start;
            float length = span.magnitude;
            if (length < ScissorsIdleStoppingDistance + 0.04f)
            {
                if (connector.gameObject.activeSelf)
                {
                    connector.gameObject.SetActive(false);
                }
                return;
            }

            if (!connector.gameObject.activeSelf)
            {
                connector.gameObject.SetActive(true);
            }
            connector.position = (start + end) * 0.5f;
            connector.rotation = Quaternion.FromToRotation(Vector3.up, span.normalized);
            Vector3 parentScale = transform.lossyScale;
            connector.localScale = new Vector3(
                radius / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)),
                (length * 0.5f) / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)),
                radius / Mathf.Max(0.001f, Mathf.Abs(parentScale.z)));
        }

        /// <summary>
        /// Animation-event footstep. Marks that events are arriving, skips steps while stunned or
        /// from clips blended below half weight, and picks a random rush step clip when one exists.
        /// SnipjackFootstepEvents decides from the event's int parameter whether this contact is
        /// heard.
        /// </summary>
        public void OnStep(AnimationEvent animationEvent)
        {
            if (isEnemyDead || !isActiveAndEnabled)
            {
                return;
            }

            _stepEventArrived = true;
            if (_wasStunned || (animationEvent != null && animationEvent.isFiredByAnimator &&
                                animationEvent.animatorClipInfo.weight < 0.5f))
            {
                return;
            }

            bool rushing = currentBehaviourStateIndex == StateRushSnipping;
            int rushCount = rushStepClips != null ? rushStepClips.Length : 0;
            float volume;
            AudioClip clip = CurrentFootstepClip(out volume);
            if (rushing && rushCount > 0)
            {
                clip = rushStepClips[UnityEngine.Random.Range(0, rushCount)];
            }
            if (clip == null)
            {
                return;
            }

            bool rushRunCue = SnipjackFootstepEvents.IsRushRunCue(
                rushing, rushCount, clip == footstepClip);
            int eventSpeed = animationEvent != null ? animationEvent.intParameter : 0;
            if (SnipjackFootstepEvents.ShouldPlayContact(rushRunCue, eventSpeed))
            {
                PlayFootstep(clip, volume);
            }
        }

        /// <summary>
        /// Timer fallback footsteps, played in walking or rushing states when SnipjackLocomotion
        /// judges step events absent. They are skipped during a walk hold, and in idle below 0.1
        /// m/s. The interval is 0.9 × clip length, at least 0.12 s; a 1 s clip repeats every 0.9 s.
        /// A zero-length clip uses 0.42 s when rushing and 1.35 s otherwise.
        /// </summary>
        private void TickFootstepAudio(float deltaTime)
        {
            _stepEventGap = SnipjackLocomotion.AdvanceStepEventGap(
                _stepEventGap, deltaTime, creatureAnimator != null ? creatureAnimator.speed : 1f, _stepEventArrived);
            // Cleared each frame so the next frame sees only events that arrived since.
            _stepEventArrived = false;
            bool footstepState = currentBehaviourStateIndex == StateIdleWalk ||
                                 currentBehaviourStateIndex == StateWindupWalk ||
                                 currentBehaviourStateIndex == StateRushSnipping;
            if (!footstepState)
            {
                _footstepAudioTimer = 0f;
                return;
            }

            if (!SnipjackLocomotion.TimerFootstepsActive(_stepEventGap) || _walkHold)
            {
                return;
            }
            if (currentBehaviourStateIndex == StateIdleWalk && _measuredSpeed < FootstepMinSpeed)
            {
                return;
            }

            bool rushing = currentBehaviourStateIndex == StateRushSnipping;
            float volume;
            AudioClip clip = CurrentFootstepClip(out volume);
            if (clip == null)
            {
                return;
            }

            _footstepAudioTimer -= deltaTime;
            if (_footstepAudioTimer > 0f)
            {
                return;
            }

            float interval = rushing ? 0.42f : 1.35f;
            _footstepAudioTimer = Mathf.Max(0.12f, clip.length > 0f ? clip.length * 0.9f : interval);
            if (!PlayFootstep(clip, volume) || _loggedTimerFootsteps)
            {
                return;
            }
            _loggedTimerFootsteps = true;
            Plugin.Log.LogInfo("[ScissorsCreature] No OnStep animation events for 2 s of walk animation; using timer footsteps (fallback).");
        }

        /// <summary>
        /// A rush uses attackRunClip, or footstepClip if it is missing, at volume 1.35. Walk states
        /// use footstepClip at 1.15; other states get no clip.
        /// </summary>
        private AudioClip CurrentFootstepClip(out float volume)
        {
            if (currentBehaviourStateIndex == StateRushSnipping)
            {
                volume = 1.35f;
                return attackRunClip != null ? attackRunClip : footstepClip;
            }

            volume = 1.15f;
            return currentBehaviourStateIndex == StateIdleWalk || currentBehaviourStateIndex == StateWindupWalk ? footstepClip : null;
        }

        /// <summary>
        /// A shared 80 ms limit keeps animation-event and timer steps from doubling up.
        /// </summary>
        private bool PlayFootstep(AudioClip clip, float volume)
        {
            if (footstepAudioSource == null || Time.time - _lastFootstepSoundTime < 0.08f)
            {
                return false;
            }
            _lastFootstepSoundTime = Time.time;
            footstepAudioSource.PlayOneShot(clip, volume);
            return true;
        }

        /// <summary>
        /// The ticking clip restarts without looping each time it ends, with pitch 1.15 + 0.2 per
        /// repeat, capped at 2.5. Count 7 already hits the cap, since 1.15 + 1.4 = 2.55. It keeps
        /// going while _windupTickingActive is set, even before the state has synced to windup.
        /// </summary>
        private void TickWindupTickingAudio()
        {
            if (!_windupTickingActive && currentBehaviourStateIndex != StateWindupWalk)
            {
                StopWindupTicking(resetRepeatCount: true);
                return;
            }

            _windupTickingActive = true;
            if (tickingClip == null || tickingAudioSource == null)
            {
                return;
            }

            if (tickingAudioSource.isPlaying)
            {
                return;
            }

            tickingAudioSource.clip = tickingClip;
            tickingAudioSource.loop = false;
            tickingAudioSource.volume = 1.25f;
            tickingAudioSource.pitch = Mathf.Min(2.5f, 1.15f + (_tickingRepeatCount * 0.2f));
            tickingAudioSource.time = 0f;
            tickingAudioSource.Play();
            _tickingRepeatCount++;
        }

        private void StopWindupTicking(bool resetRepeatCount)
        {
            if (tickingAudioSource != null)
            {
                tickingAudioSource.Stop();
                tickingAudioSource.loop = false;
                tickingAudioSource.pitch = 1f;
                tickingAudioSource.time = 0f;
            }

            if (resetRepeatCount)
            {
                _tickingRepeatCount = 0;
            }
        }

        /// <summary>
        /// The alarm loops during a rush and stops in any other state.
        /// </summary>
        private void TickAttackAlarmAudio()
        {
            if (currentBehaviourStateIndex != StateRushSnipping)
            {
                StopAttackAlarm();
                return;
            }

            if (alarmClip == null || alarmAudioSource == null || alarmAudioSource.isPlaying)
            {
                return;
            }

            alarmAudioSource.clip = alarmClip;
            alarmAudioSource.loop = true;
            alarmAudioSource.volume = 1.25f;
            alarmAudioSource.pitch = 1f;
            alarmAudioSource.Play();
        }

        private void StopAttackAlarm()
        {
            if (alarmAudioSource == null)
            {
                return;
            }

            alarmAudioSource.Stop();
            alarmAudioSource.loop = false;
            alarmAudioSource.pitch = 1f;
            alarmAudioSource.time = 0f;
        }

        /// <summary>
        /// During a rush, a random snip clip plays on creatureSFX every 0.27 s.
        /// </summary>
        private void TickSnipAudio(float deltaTime)
        {
            if (currentBehaviourStateIndex != StateRushSnipping || snipClips == null || snipClips.Length == 0 || creatureSFX == null)
            {
                return;
            }

            _snipAudioTimer -= deltaTime;
            if (_snipAudioTimer > 0f)
            {
                return;
            }

            _snipAudioTimer = 0.27f;

            AudioClip clip = snipClips[UnityEngine.Random.Range(0, snipClips.Length)];
            if (clip != null)
            {
                creatureSFX.PlayOneShot(clip, 2.6f);
            }
        }

        private void PlayAttackedByPlayerAudio()
        {
            if (attackedByPlayerClip == null)
            {
                return;
            }

            AudioSource source = creatureVoice != null ? creatureVoice : creatureSFX;
            if (source != null)
            {
                source.PlayOneShot(attackedByPlayerClip, AttackedByPlayerVolume);
            }
        }

        /// <summary>
        /// Only the client whose player sits in the given slot can report that player's kill; the
        /// server then plays the kill sound on every client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void ReportSnipKillServerRpc(int victimSlot, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB victim = VictimRpc.FromSlot(victimSlot);
            if (victim == null || victim.actualClientId != rpcParams.Receive.SenderClientId) { return; }

            PlaySnipKillClientRpc();
        }

        [ClientRpc]
        private void PlaySnipKillClientRpc()
        {
            if (isEnemyDead)
            {
                return;
            }

            CreatureAudioSetup.TransmitOneShot(creatureSFX, snipKillClip, SnipKillVolume);
        }

        /// <summary>
        /// Growls every 7–12 s when idle and every 4–7 s, louder, in windup, skipping one if the
        /// voice is busy. The timer keeps its value during a rush and is zeroed in other states, so
        /// the next walk state growls at once.
        /// </summary>
        private void TickIdleGrowlAudio(float deltaTime)
        {
            if (currentBehaviourStateIndex == StateRushSnipping)
            {
                return;
            }

            if (currentBehaviourStateIndex != StateIdleWalk && currentBehaviourStateIndex != StateWindupWalk)
            {
                _idleGrowlTimer = 0f;
                return;
            }

            if (idleGrowlClip == null || creatureVoice == null)
            {
                return;
            }

            _idleGrowlTimer -= deltaTime;
            if (_idleGrowlTimer > 0f)
            {
                return;
            }

            float minTime = currentBehaviourStateIndex == StateWindupWalk ? 4f : 7f;
            float maxTime = currentBehaviourStateIndex == StateWindupWalk ? 7f : 12f;
            _idleGrowlTimer = UnityEngine.Random.Range(minTime, maxTime);
            if (!creatureVoice.isPlaying)
            {
                creatureVoice.PlayOneShot(idleGrowlClip, currentBehaviourStateIndex == StateWindupWalk ? 1.45f : 1.1f);
            }
        }

        /// <summary>
        /// Sent by the server when a windup starts. Every client stops the alarm, resets the
        /// ticking count, plays the windup clip and starts ticking at once.
        /// </summary>
        [ClientRpc]
        private void PlayWindupClientRpc()
        {
            if (isEnemyDead)
            {
                return;
            }

            _windupTickingActive = true;
            StopAttackAlarm();
            StopWindupTicking(resetRepeatCount: true);
            CreatureAudioSetup.TransmitOneShot(creatureSFX, windupClip, 1.25f);
            TickWindupTickingAudio();
        }

        /// <summary>
        /// Sent when a rush starts: snips begin on the next frame, ticking stops, and the alarm
        /// starts now if this client already shows the rush state.
        /// </summary>
        [ClientRpc]
        private void PlaySnipClientRpc()
        {
            if (isEnemyDead)
            {
                return;
            }

            _snipAudioTimer = 0f;
            _windupTickingActive = false;
            StopWindupTicking(resetRepeatCount: true);
            TickAttackAlarmAudio();
        }

        /// <summary>
        /// Sets every source up for occluded spatial sound and returns true only when all of them
        /// succeeded.
        /// </summary>
        private bool RouteAudioSources()
        {
            bool done = true;
            done &= CreatureAudioSetup.ConfigureSpatial(creatureSFX, occlude: true);
            done &= CreatureAudioSetup.ConfigureSpatial(creatureVoice, occlude: true);
            done &= CreatureAudioSetup.ConfigureSpatial(tickingAudioSource, occlude: true);
            done &= CreatureAudioSetup.ConfigureSpatial(alarmAudioSource, occlude: true);
            done &= CreatureAudioSetup.ConfigureSpatial(footstepAudioSource, occlude: true);
            return done;
        }

        private void OnDisable()
        {
            StopAllLoops();
        }

        /// <summary>
        /// Destroys the material instance made for a generated connector, which this creature owns.
        /// </summary>
        public override void OnDestroy()
        {
            StopAllLoops();
            if (_connectorMaterial != null)
            {
                Destroy(_connectorMaterial);
                _connectorMaterial = null;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// A destroying kill only silences the creature; any other kill turns into a fall-apart.
        /// When the server's BeginFallApart calls this, its _fallApartBegun guard returns at once,
        /// and EnterFallApartLocal runs here first.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            if (IsServer)
            {
                ClearRoamState();
            }
            base.KillEnemy(destroy);
            if (destroy)
            {
                StopAllLoops();
                if (creatureSFX != null)
                {
                    creatureSFX.Stop();
                }
                return;
            }
            BeginFallApart();
            EnterFallApartLocal(instant: false);
        }

        private void StopAllLoops()
        {
            _windupTickingActive = false;
            StopWindupTicking(resetRepeatCount: true);
            StopAttackAlarm();
        }

        /// <summary>
        /// Runs once, on the server: stops roaming, searching and targeting, halts the agent, and
        /// publishes the corpse pose and then the falling-apart state. It kills the creature if it
        /// is alive and runs the local fall-apart. When the kill goes through KillEnemy, that
        /// already runs EnterFallApartLocal, so the last call here returns at its guard.
        /// </summary>
        private void BeginFallApart()
        {
            if (!IsServer || _fallApartBegun)
            {
                return;
            }
            _fallApartBegun = true;
            ClearRoamState();
            StopSearch(currentSearch);
            DropCurrentTarget();
            _turnInPlaceActive = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
                agent.velocity = Vector3.zero;
            }
            _networkCorpsePosition.Value = transform.position;
            _networkCorpseYaw.Value = transform.eulerAngles.y;
            // If the local state already reads falling-apart, the state is republished so clients
            // still receive it.
            if (currentBehaviourStateIndex != StateFallingApart)
            {
                SwitchState(StateFallingApart);
            }
            else
            {
                _networkState.Value = StateFallingApart;
            }
            if (!isEnemyDead)
            {
                if (IsOwner)
                {
                    KillEnemyOnOwnerClient(destroy: false);
                }
                else
                {
                    KillEnemy(destroy: false);
                }
            }
            EnterFallApartLocal(instant: false);
        }

        /// <summary>
        /// Runs once per instance. With instant set, it jumps to the final FallApart frame without
        /// sound, for a creature that fell before this client saw it. It marks the enemy dead,
        /// clears living triggers, disables the agent and colliders, resets the head, and
        /// re-anchors the connector to the wheel's parent.
        /// </summary>
        private void EnterFallApartLocal(bool instant)
        {
            if (_fellApart)
            {
                return;
            }
            _fellApart = true;

            if (!isEnemyDead)
            {
                base.KillEnemy(destroy: false);
            }
            if (creatureAnimator != null)
            {
                creatureAnimator.speed = 1f;
                if (_turningParameterHash != 0)
                {
                    creatureAnimator.SetBool(_turningParameterHash, false);
                }
            }
            if (instant && creatureAnimator != null)
            {
                creatureAnimator.Play(FallApartAnimatorState, 0, 1f);
            }
            ResetLivingTriggers();
            if (currentBehaviourStateIndex != StateFallingApart && enemyBehaviourStates != null && enemyBehaviourStates.Length > StateFallingApart)
            {
                SwitchToBehaviourStateOnLocalClient(StateFallingApart);
            }
            StopAllLoops();
            if (creatureSFX != null)
            {
                creatureSFX.Stop();
            }
            if (!instant && fallApartClip != null)
            {
                CreatureAudioSetup.TransmitOneShot(creatureSFX, fallApartClip, FallApartVolume);
                Plugin.Log.LogDebug("[ScissorsCreatureAI] Fall-apart clip played.");
            }
            if (agent != null)
            {
                agent.enabled = false;
            }
            DisableCreatureColliders();
            if (_headTrackBone != null && _headTrackCalibrated)
            {
                _headTrackBone.localRotation = _headTrackBaseLocalRotation;
            }
            if (wheelBone != null && wheelBone.parent != null)
            {
                _connectorAnchorParent = wheelBone.parent;
                // Stores the current world body anchor in the wheel parent's space, so the
                // connector stays attached to that part.
                _connectorAnchorOnParent = _connectorAnchorParent.InverseTransformPoint(
                    transform.TransformPoint(WheelConnectorBodyAnchorLocalPosition));
            }
        }

        /// <summary>
        /// A local switch is allowed when SnipjackLifecycle permits it and, once the creature has
        /// fallen apart, only into the falling-apart state itself.
        /// </summary>
        internal bool AllowsLocalStateSwitch(int stateIndex)
        {
            return SnipjackLifecycle.CanSwitchState(currentBehaviourStateIndex, stateIndex) &&
                   (!_fellApart || stateIndex == StateFallingApart);
        }

        /// <summary>
        /// After a local switch into falling-apart, the server begins the full fall-apart and a
        /// client runs its local one; both are guarded against repeats.
        /// </summary>
        internal void OnLocalStateSwitched()
        {
            if (currentBehaviourStateIndex != StateFallingApart)
            {
                return;
            }
            try
            {
                if (IsServer)
                {
                    BeginFallApart();
                }
                else
                {
                    EnterFallApartLocal(instant: false);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] Fall-apart after a state switch failed: {exception}");
            }
        }

        /// <summary>
        /// Clears pending triggers so no living animation fires after the fall.
        /// </summary>
        private void ResetLivingTriggers()
        {
            if (creatureAnimator == null)
            {
                return;
            }
            creatureAnimator.ResetTrigger(IdleWalkTriggerHash);
            creatureAnimator.ResetTrigger(WindupWalkTriggerHash);
            creatureAnimator.ResetTrigger(RushSnippingTriggerHash);
        }

        /// <summary>
        /// Each frame while fallen, writes the published corpse position and yaw into the base
        /// class's serverPosition and targetYRotation before base.Update runs.
        /// </summary>
        private void PinCorpsePose()
        {
            serverPosition = _networkCorpsePosition.Value;
            VanillaTargetYaw(this) = _networkCorpseYaw.Value;
        }

        /// <summary>
        /// Includes colliders on inactive children.
        /// </summary>
        private void DisableCreatureColliders()
        {
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
        }

        /// <summary>
        /// Ignores hits once dead or falling apart. Every instance plays the hurt sound for a
        /// player's hit. Only the server subtracts force from enemyHP and falls apart at 0 or
        /// below; during idle roaming it answers the hit with a windup against that player.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (isEnemyDead || currentBehaviourStateIndex == StateFallingApart)
            {
                return;
            }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

            if (playerWhoHit != null)
            {
                PlayAttackedByPlayerAudio();
            }

            if (!IsServer)
            {
                return;
            }

            enemyHP -= force;
            if (enemyHP <= 0)
            {
                BeginFallApart();
                return;
            }

            if (currentBehaviourStateIndex == StateIdleWalk && playerWhoHit != null && !playerWhoHit.isPlayerDead && PlayerIsTargetable(playerWhoHit, false, false, true))
            {
                BeginWindup(playerWhoHit);
            }
        }

        /// <summary>
        /// Noise counts only in idle walk, at loudness 0.5 or more, and up to 10 repeats in one
        /// spot. Every instance records it for the head glance; the server also records it for
        /// TryInvestigateNoise.
        /// </summary>
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            try
            {
                base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
                if (isEnemyDead || EnemyStun.IsStunned(this))
                {
                    return;
                }

                if (timesPlayedInOneSpot > NoiseMaxRepeatsInOneSpot)
                {
                    return;
                }

                if (currentBehaviourStateIndex != StateIdleWalk)
                {
                    return;
                }

                if (noiseLoudness < NoiseMinLoudness)
                {
                    return;
                }

                Transform me = eye != null ? eye : transform;
                _listenNoise.Record(noisePosition, noiseLoudness, NoiseMinLoudness, me.position, NoiseHearingRange);
                if (!IsServer)
                {
                    return;
                }
                _noiseMemory.Record(noisePosition, noiseLoudness, NoiseMinLoudness, me.position, NoiseHearingRange);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"[ScissorsCreatureAI] DetectNoise failed: {exception}");
            }
        }

        /// <summary>
        /// Seeds the roam random generator from the tick count mixed with the enemy index times
        /// 397, so enemies spawned in the same tick get different seeds.
        /// </summary>
        private void InitializeRoam()
        {
            _roamRandom = new System.Random(Environment.TickCount ^ (thisEnemyIndex * 397));
            _roamPath = new NavMeshPath();
            if (allAINodes != null)
            {
                _roamNodes.Capacity = allAINodes.Length;
            }
        }

        /// <summary>
        /// Server idle roaming. An active leg ends on arrival, where the node is recorded as
        /// visited and the creature listens for 1–2 s. A leg is abandoned and replaced after 20 s
        /// without a 1 m gain; the same limit applies while the agent cannot navigate. With no leg,
        /// it waits out listening, keeps a fallback search running until the retry time, then
        /// selects a new leg.
        /// </summary>
        private void TickIdleRoam()
        {
            float now = Time.time;
            if (_roamLegActive)
            {
                if (!CanNavigateRoam)
                {
                    if (!_turnInPlaceActive && _roamSecondsWithoutProgress >= NoiseHearingRange)
                    {
                        AbandonRoamLeg();
                        SelectRoamLeg();
                    }
                    return;
                }
                Vector3 position = transform.position;
                bool pending = agent.pathPending;
                bool hasPath = agent.hasPath;
                float remaining = agent.remainingDistance;
                if (SnipjackRoamPlanner.IsLegArrived(FlatRoamDistance(position, _roamDestination), _roamDestination.y - position.y,
                                      pending, hasPath, remaining, agent.stoppingDistance))
                {
                    RecordRoamVisit();
                    _roamLegActive = false;
                    moveTowardsDestination = false;
                    StopRoamMovement();
                    _roamListenUntil = now + UnityEngine.Random.Range(1f, 2f);
                    return;
                }
                // Progress means the remaining distance fell at least 1 m below the best seen; the
                // first finite value always counts, because the best starts at infinity.
                if (!_turnInPlaceActive && hasPath && !pending && !float.IsInfinity(remaining) && !float.IsNaN(remaining) &&
                    remaining <= _roamProgressDistance - 1f)
                {
                    _roamProgressDistance = remaining;
                    _roamSecondsWithoutProgress = 0f;
                }
                if (!_turnInPlaceActive && _roamSecondsWithoutProgress >= NoiseHearingRange)
                {
                    AbandonRoamLeg();
                    SelectRoamLeg();
                }
                return;
            }
            if (RoamListening)
            {
                return;
            }
            _roamListenUntil = 0f;
            if (_roamFallback && now < _nextRoamRetryTime)
            {
                EnsureFallbackSearch();
                return;
            }
            SelectRoamLeg();
        }

        /// <summary>
        /// Lists all active AI nodes with their flat distances and lets SnipjackRoamPlanner
        /// shortlist up to 8 using visit memory and the random generator. Each one is snapped to
        /// the NavMesh within 2 m and its full path measured, then the planner chooses. No choice,
        /// no nodes or no navigation switches to the fallback search.
        /// </summary>
        private void SelectRoamLeg()
        {
            if (!CanNavigateRoam || allAINodes == null || allAINodes.Length == 0 || _roamPath == null)
            {
                EnterRoamFallback();
                return;
            }
            _roamNodes.Clear();
            if (_roamNodes.Capacity < allAINodes.Length)
            {
                _roamNodes.Capacity = allAINodes.Length;
            }

            Vector3 here = transform.position;
            for (int i = 0; i < allAINodes.Length; i++)
            {
                GameObject candidateNode = allAINodes[i];
                if (candidateNode != null && candidateNode.activeInHierarchy)
                {
                    _roamNodes.Add(new ValueTuple<int, float>(i, FlatRoamDistance(here, candidateNode.transform.position)));
                }
            }
            const int shortlistSize = 8;
            float time = Time.time;
            SnipjackRoamPlanner.BuildShortlist(_roamNodes, _roamVisits, time, _roamRandom, shortlistSize, _roamShortlist);

            _roamProbes.Clear();
            int areaMask = agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas;
            for (int i = 0; i < _roamShortlist.Count; i++)
            {
                int node = _roamShortlist[i].Node;
                if (NavMesh.SamplePosition(allAINodes[node].transform.position, out NavMeshHit snap, 2f, areaMask))
                {
                    bool navigable = agent.CalculatePath(snap.position, _roamPath) && _roamPath.status == NavMeshPathStatus.PathComplete;
                    float pathLength = navigable ? MeasureRoamPath() : 0f;
                    // Written at the index this probe is about to take, so the points stay
                    // parallel to _roamProbes.
                    _roamProbePoints[_roamProbes.Count] = snap.position;
                    _roamProbes.Add(new ValueTuple<int, float, bool>(node, pathLength, navigable));
                }
            }
            ValueTuple<int, int> choice = SnipjackRoamPlanner.Choose(_roamProbes, _roamVisits, time);
            if (choice.Item1 < 0)
            {
                EnterRoamFallback();
                return;
            }
            for (int i = 0; i < _roamProbes.Count; i++)
            {
                if (_roamProbes[i].Item1 == choice.Item1)
                {
                    CommitRoamLeg(choice.Item1, _roamProbePoints[i], _roamProbes[i].Item2, choice.Item2);
                    return;
                }
            }
        }

        /// <summary>
        /// Sums the straight segments between path corners, using at most the 32 corners the buffer
        /// holds.
        /// </summary>
        private float MeasureRoamPath()
        {
            int count = _roamPath.GetCornersNonAlloc(_roamCorners);
            float length = 0f;
            for (int i = 1; i < count; i++)
            {
                length += Vector3.Distance(_roamCorners[i - 1], _roamCorners[i]);
            }
            return length;
        }

        /// <summary>
        /// Starts a leg: stops any running search, resets progress tracking and listening, and
        /// leaves fallback mode. It then sets the agent destination and restarts stall detection;
        /// tier is only logged.
        /// </summary>
        private void CommitRoamLeg(int node, Vector3 point, float pathLength, int tier)
        {
            if (currentSearch != null && currentSearch.inProgress)
            {
                StopSearch(currentSearch);
            }
            _roamNode = node;
            _roamDestination = point;
            _roamPathLength = pathLength;
            _roamLegStartedAt = Time.time;
            _roamLegActive = true;
            _roamListenUntil = 0f;
            _roamFallback = false;
            _roamProgressDistance = float.PositiveInfinity;
            _roamSecondsWithoutProgress = 0f;
            SetDestinationToPosition(point);
            ResetNavigationRecovery();
            Plugin.Log?.LogInfo($"[ScissorsCreature] Roam leg -> node {_roamNode}, path {_roamPathLength:0.0} m, flat {FlatRoamDistance(transform.position, point):0.0} m, tier {tier}");
        }

        /// <summary>
        /// No-progress time accrues only while a leg is active and not turning in place.
        /// </summary>
        private void TickRoamProgress(float deltaTime)
        {
            if (!_roamLegActive || _turnInPlaceActive)
            {
                return;
            }
            _roamSecondsWithoutProgress += Mathf.Max(0f, deltaTime);
        }

        /// <summary>
        /// Noise legs use node −1 and are never recorded as visits.
        /// </summary>
        private void RecordRoamVisit()
        {
            if (_roamNode >= 0)
            {
                _roamVisits.Record(_roamNode, Time.time);
            }
        }

        private void AbandonRoamLeg()
        {
            if (_roamLegActive)
            {
                RecordRoamVisit();
            }
            ClearRoamState();
            StopRoamMovement();
        }

        private void StopRoamMovement()
        {
            movingTowardsTargetPlayer = false;
            ReleaseTurnInPlaceGate();
            if (CanNavigateRoam)
            {
                agent.ResetPath();
                agent.velocity = Vector3.zero;
            }
            ResetNavigationRecovery();
        }

        /// <summary>
        /// Resets the leg and fallback state, and turns moveTowardsDestination back on after an
        /// arrival turned it off.
        /// </summary>
        private void ClearRoamState()
        {
            moveTowardsDestination = true;
            _roamLegActive = false;
            _roamNode = -1;
            _roamListenUntil = 0f;
            _roamFallback = false;
            _nextRoamRetryTime = 0f;
            _roamSecondsWithoutProgress = 0f;
        }

        /// <summary>
        /// Logs once per fallback spell, then lets a search roam and retries the custom planner
        /// after 10 s.
        /// </summary>
        private void EnterRoamFallback()
        {
            if (!_roamFallback)
            {
                Plugin.Log?.LogInfo($"[ScissorsCreature] Roam fallback -> vanilla search; retry in {10.0f:0.0} s.");
            }
            _roamFallback = true;
            _nextRoamRetryTime = Time.time + 10f;
            EnsureFallbackSearch();
        }

        private void EnsureFallbackSearch()
        {
            if (currentSearch == null || !currentSearch.inProgress)
            {
                StartSearch(transform.position);
            }
        }

        /// <summary>
        /// Uses a remembered noise at most every 4 s, and the cooldown starts even if the noise
        /// cannot be reached. A reachable noise becomes a roam leg with node −1.
        /// </summary>
        private bool TryInvestigateNoise()
        {
            if (Time.time < _nextNoiseReseedTime || !_noiseMemory.TryTake(NoiseMemorySeconds, out Vector3 noisePoint))
            {
                return false;
            }
            _nextNoiseReseedTime = Time.time + NoiseReseedCooldown;
            if (!CanNavigateRoam || _roamPath == null)
            {
                return false;
            }
            int areaMask = agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas;
            if (!NavMesh.SamplePosition(noisePoint, out NavMeshHit snap, 2f, areaMask) ||
                !agent.CalculatePath(snap.position, _roamPath) || _roamPath.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }
            CommitRoamLeg(-1, snap.position, MeasureRoamPath(), 0);
            return true;
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float FlatRoamDistance(Vector3 from, Vector3 to)
        {
            float dx = to.x - from.x;
            float dz = to.z - from.z;
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }
    }
}
