/*
 * Drives one flying television enemy. On the server, Update and DoAIInterval move it through
 * roaming, approach, a stop-and-look check, a video phase, an attack hunt and a departure. Every
 * peer renders the screen, voice lines, damage effects and the death blast. The host's decisions
 * reach clients through four server-written network variables (target slot, hum, damage stage,
 * tilt) and through client RPCs for voice lines, video start and stop, and strike damage; the
 * target's client reports the video's end or failure back by server RPC. Coroutines run the check
 * sampling, the video monitoring and local playback. While a hit or an external stun freezes the
 * unit, the host's encounter deadlines and the local video timers are pushed forward by each
 * frozen frame's time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Video;
using ObnoTec.Shared;

namespace TalroLio
{
    /// <summary>
    /// Instance AI for one Flying TV enemy. Host-authoritative roaming, approach, voice check, chase, and leave.
    /// </summary>
    public sealed class FlyingTVAi : EnemyAI
    {
        /// <summary>
        /// Behaviour state indices. EnsureBehaviourStates lists its entries in this same 0–6 order,
        /// so the two must change together.
        /// </summary>
        private const int StateRoaming = 0;
        private const int StateApproach = 1;
        private const int StateChecking = 2;
        private const int StateVideo = 3;
        private const int StateAttack = 4;
        private const int StateLeave = 5;
        private const int StateDead = 6;

        /// <summary>
        /// Period between target position samples in CheckRoutine; the stop window itself is
        /// PlayerStopWindowSeconds.
        /// </summary>
        private const float StopSampleIntervalSeconds = 0.1f;
        /// <summary>
        /// Damage sent per strike; it is cast to int when sent, giving 25.
        /// </summary>
        private const float AttackDamage = 25f;
        /// <summary>
        /// Minimum seconds between strikes. The same 1.4 is also used as the height above a
        /// player's feet for sight lines, facing and the strike's chest point.
        /// </summary>
        private const float AttackCooldown = 1.4f;
        private const float AttackRange = 2.2f;
        /// <summary>
        /// Starting enemyHP, set in Start. HitEnemy removes at least 1 per hit, so six force-1 hits
        /// are lethal.
        /// </summary>
        private const int FlyingTVHealth = 6;
        /// <summary>
        /// Pad added to a voice clip's remaining time, so the following phase starts just after the
        /// line ends.
        /// </summary>
        private const float VoiceToVideoGapSeconds = 0.15f;
        /// <summary>
        /// Gap between the server's start broadcast and the shared playback start, giving the RPC
        /// time to reach clients.
        /// </summary>
        private const float PlaybackStartLeadSeconds = 0.35f;
        /// <summary>
        /// Seconds after the scheduled playback start before video noncompliance is judged at all.
        /// </summary>
        private const float VideoNoncomplianceGraceSeconds = 5f;
        private const float VideoMonitorIntervalSeconds = 0.25f;

        // Greeting close-up (the "fill the target's view" flyby during the voice line)
        private const float CloseUpFallbackHoldSeconds = 2f;

        /// <summary>
        /// The YouTube timeout is counted in game time by the host's pre-roll wait and in real time
        /// by local playback; the prepare timeout is counted in real time.
        /// </summary>
        private const float YoutubeResolutionTimeoutSeconds = 90f;
        private const float VideoPrepareTimeoutSeconds = 20f;

        /// <summary>
        /// Size of each procedural static frame and of the fallback texture.
        /// </summary>
        private const int StaticTextureWidth = 256;
        private const int StaticTextureHeight = 144;
        private const int StaticFrameCount = 12;
        /// <summary>
        /// Twelve static frames per second; halved to 24 per second while the close-up burst runs.
        /// </summary>
        private const float StaticFrameIntervalSeconds = 1f / 12f;
        private const float RoamSearchWidth = 70f;
        private const float RoamSearchPrecision = 4f;
        private const float RoamSearchRetargetMinSeconds = 3.5f;
        private const float RoamSearchRetargetMaxSeconds = 7.5f;
        private const float HoverBobSpeed = 1.2f;
        private const float HoverBobAmplitude = 0.16f;
        /// <summary>
        /// Gap kept between the top of the body and a ceiling found above the hover point.
        /// </summary>
        private const float CeilingClearance = 0.6f;
        private const float HoverProbeIntervalSeconds = 0.1f;
        private const float NavMeshRepairIntervalSeconds = 1f;
        /// <summary>
        /// Assigned to the base updatePositionThreshold in Start.
        /// </summary>
        private const float PositionSyncThreshold = 0.3f;
        private const float TargetStoppingDistance = 0.6f;
        /// <summary>
        /// Agent speed falls 9% per registered hit down to 55%, which five hits reach; the wobble
        /// grows 0.2 per damage stage up to 1.1.
        /// </summary>
        private const float DamageSlowPerHit = 0.09f;
        private const float MinDamageSpeedMultiplier = 0.55f;
        private const float DamageWobblePerHit = 0.2f;
        private const float MaxDamageWobble = 1.1f;
        /// <summary>
        /// Knockback on the local player from the death blast: it reaches 10 m, and its horizontal
        /// push is scaled between 12 and 34 by nearness.
        /// </summary>
        private const float DeathExplosionKnockbackRadius = 10f;
        private const float DeathExplosionMaxKnockback = 34f;
        private const float DeathExplosionMinKnockback = 12f;
        private const float DeathDespawnDelaySeconds = 0.35f;
        /// <summary>
        /// A hit freezes the unit for 0.3 s; no new freeze can start until 1.5 s after that freeze
        /// ends.
        /// </summary>
        private const float HitFreezeSeconds = 0.3f;
        private const float DamageFreezeGraceSeconds = 1.5f;
        /// <summary>
        /// Largest feet-to-feet height gap allowed for a strike, and the height mismatch at which a
        /// partial path end counts as off the target's level.
        /// </summary>
        private const float AttackVerticalTolerance = 1.6f;

        // Approach progress watchdog: a stalled approach means the target is unreachable,
        // so stalls end in a quiet give-up.
        private const float ApproachProgressStep = 1f;
        /// <summary>
        /// While within FollowDistance plus this slack and in sight, the approach counts as making
        /// progress.
        /// </summary>
        private const float ApproachKeepUpSlack = 2f;
        private const float ApproachNoProgressSeconds = 8f;
        // A path that ends a real gap away from the target is a hopeless route regardless of
        // the current distance, so the give-up clock starts as soon as the end is seen.
        private const float UnreachableGiveUpSeconds = 3f;
        /// <summary>
        /// After an unreachable give-up, detection is ignored this long, so the same player is not
        /// approached again at once.
        /// </summary>
        private const float UnreachableIgnoreDetectionSeconds = 20f;

        // Leave departure: head away from the target until no player can see the TV any more
        private const float LeaveSightHalfAngle = 70f;
        /// <summary>
        /// Range passed to each player's line-of-sight test in IsInViewOfAudience.
        /// </summary>
        private const int LeaveSightRange = 60;
        private const float LeaveMinStepDistance = 2f;
        private const float LeaveArrivalDistance = 1.5f;

        // Noise memory
        private const float NoiseMinLoudness = 0.5f;
        /// <summary>
        /// Passed to NoiseMemory.Record as its loudness floor and hearing range; what is kept is
        /// decided there.
        /// </summary>
        private const float NoiseHearingRange = 20f;
        private const float NoiseMemorySeconds = 3f;
        private const float NoiseReseedCooldownSeconds = 4f;
        /// <summary>
        /// Noises repeated more than ten times in one spot are dropped before they reach memory.
        /// </summary>
        private const int NoiseMaxRepeatsInOneSpot = 10;
        private const float NoiseSearchWidth = 35f;

        // Lose-sight hunt: chase while seen, sweep the last-known spot when hidden.
        private const float HuntArrivalDistance = 1.5f;
        private const float HuntSearchWidth = 25f;
        /// <summary>
        /// Minimum gap between two writes of the same hunt log line.
        /// </summary>
        private const float HuntLogRepeatSeconds = 2f;

        /// <summary>
        /// Voice line ids, sent by value in PlayVoiceClientRpc and mapped to clips by
        /// ResolveVoiceClip; both stay ids share one clip at different volumes.
        /// </summary>
        private const int VoiceGreeting = 0;
        private const int VoiceNoncompliance = 1;
        private const int VoiceCompliance = 2;
        private const int VoiceStay = 3;
        private const int VoiceStayRepeat = 4;

        private const int NoPlayerSlot = -1;
        /// <summary>
        /// Renderer-name token that marks an authored screen surface; such renderers score highest
        /// in FindBestScreenRenderer and are never treated as standalone.
        /// </summary>
        private const string EmbeddedScreenSurfaceName = "FlyingTVEmbeddedScreenSurface";
        /// <summary>
        /// Used by both the capsule collider and the NavMeshAgent, so pathing and collision share
        /// one body size.
        /// </summary>
        internal const float BodyColliderRadius = 0.65f;
        internal const float BodyColliderHeight = 1.35f;

        /// <summary>
        /// Animator parameter hashes; each is written only after HasParam confirms the controller
        /// has it with the right type.
        /// </summary>
        private static readonly int MovingHash = Animator.StringToHash("Moving");
        private static readonly int DeathHash = Animator.StringToHash("Death");
        private static readonly int DamageStageHash = Animator.StringToHash("DamageStage");
        private static readonly int HitHash = Animator.StringToHash("Hit");

        /// <summary>
        /// Leave candidates along the away direction, tried farthest first.
        /// </summary>
        private static readonly float[] LeaveSampleDistances = { 16f, 8f, 4f };
        /// <summary>
        /// Extensions searched, in this order, when no video name is given; the first extension
        /// that has any match wins.
        /// </summary>
        private static readonly string[] VideoExtensions = { ".mp4", ".webm", ".mov", ".m4v", ".ogv", ".avi" };
        /// <summary>
        /// Texture slots written with each screen frame; slots the shader lacks are skipped.
        /// </summary>
        private static readonly int[] ScreenTexturePropertyIds =
        {
            Shader.PropertyToID("_BaseColorMap"),
            Shader.PropertyToID("_UnlitColorMap"),
            Shader.PropertyToID("_EmissiveColorMap"),
            Shader.PropertyToID("_MainTex"),
            Shader.PropertyToID("_BaseMap"),
            Shader.PropertyToID("_EmissionMap"),
        };
        /// <summary>
        /// Static frames shared by all instances, built once on first use and never rebuilt.
        /// </summary>
        private static Texture2D[] s_staticFrames;
        /// <summary>
        /// One renderer plus the material slot on it that shows the screen image.
        /// </summary>
        private struct ScreenMaterialTarget
        {
            public Renderer Renderer;
            public int MaterialIndex;

            public ScreenMaterialTarget(Renderer renderer, int materialIndex)
            {
                Renderer = renderer;
                MaterialIndex = materialIndex;
            }
        }

        /// <summary>
        /// Hold range for the check phase; the video and greet distances below never fall under it.
        /// </summary>
        private float FollowDistance => Mathf.Max(1f, FlyingTVConfig.FollowDistance.Value);
        /// <summary>
        /// Evaluates to 1 s, and can never be shorter than one sample interval.
        /// </summary>
        private float PlayerStopWindowSeconds => Mathf.Max(StopSampleIntervalSeconds, 1f);
        private float PlayerStopThreshold => 0.35f;
        private float VideoNoncomplianceDistance => Mathf.Max(FollowDistance, FlyingTVConfig.VideoNoncomplianceDistance.Value);
        /// <summary>
        /// Both gaze angles are clamped to 10–89 degrees before they reach IsLookingAway.
        /// </summary>
        private float TurnAwayAngleThreshold => Mathf.Clamp(FlyingTVConfig.TurnAwayAngleThreshold.Value, 10f, 89f);
        private float VideoGazeAngleThreshold => Mathf.Clamp(FlyingTVConfig.VideoGazeAngleThreshold.Value, 10f, 89f);
        private float VideoNoncomplianceSustainSeconds => Mathf.Max(0f, FlyingTVConfig.VideoNoncomplianceSustainSeconds.Value);
        private float GreetDistance => Mathf.Max(FollowDistance, FlyingTVConfig.GreetDistance.Value);
        private float GreetApproachSeconds => Mathf.Max(0f, FlyingTVConfig.GreetApproachSeconds.Value);
        private float WarningGraceSeconds => Mathf.Max(0f, FlyingTVConfig.WarningGraceSeconds.Value);
        private float AggroPersistSeconds => Mathf.Max(0f, FlyingTVConfig.AggroPersistSeconds.Value);
        private float StrikeReach => Mathf.Max(0f, FlyingTVConfig.StrikeReach.Value);
        private float VideoTrackDegreesPerSecond => Mathf.Max(0f, FlyingTVConfig.VideoTrackDegreesPerSecond.Value);
        private float TiltPerHitDegrees => FlyingTVConfig.TiltPerHitDegrees.Value;
        private float ExitRiseSpeed => Mathf.Max(0f, FlyingTVConfig.ExitRiseSpeed.Value);
        private float ExitRiseHeight => Mathf.Max(0f, FlyingTVConfig.ExitRiseHeight.Value);

        private float ApproachSpeed => Mathf.Max(1f, FlyingTVConfig.ApproachSpeed.Value);
        private float LeaveSpeed => 7f;
        private float ChaseLoseAggroSeconds => 4f;
        /// <summary>
        /// The approach gives up past max(DetectionRange + 5, 45) m; a 30 m detection range gives
        /// 45 m, a 50 m range gives 55 m.
        /// </summary>
        private float ApproachLoseAggroDistance => Mathf.Max(
            FlyingTVConfig.DetectionRange.Value + 5f,
            45f);
        private float ApproachLoseAggroSeconds => 8f;

        private float ConfiguredHoverHeight => 1.9f;
        private float RoamSpeed => Mathf.Max(0.1f, FlyingTVConfig.RoamSpeed.Value);
        private float ChaseSpeed => Mathf.Max(0.1f, FlyingTVConfig.ChaseSpeed.Value);
        /// <summary>
        /// Example: three hits give 1 - 0.27 = 0.73 of the state speed; five or more hits sit at
        /// the 0.55 floor.
        /// </summary>
        private float DamageSpeedMultiplier => Mathf.Max(MinDamageSpeedMultiplier, 1f - _damageHitCount * DamageSlowPerHit);
        /// <summary>
        /// Reads the replicated stage, so every peer wobbles alike; stage 3 gives 0.6, and stage 6
        /// or more caps at 1.1.
        /// </summary>
        private float DamageWobbleAmount => Mathf.Min(MaxDamageWobble, _networkDamageStage.Value * DamageWobblePerHit);

        /// <summary>
        /// Search routine reused for roaming, noise sweeps, lost-aggro sweeps and the hunt sweep;
        /// each StartFacilitySearch resets its width.
        /// </summary>
        public AISearchRoutine facilitySearch = new AISearchRoutine();

        public Transform visualRoot;
        public Renderer screenRenderer;
        public AudioSource videoAudioSource;
        public AudioClip greetingsClip;
        public AudioClip noncomplianceClip;
        public AudioClip complianceClip;
        public AudioClip propellerLoopClip;
        public AudioClip stayClip;
        public AudioClip hitClankClip;
        public AudioClip smokeLoopClip;
        public AudioClip idleHumClip;
        public AudioClip explosionClip;

        /// <summary>
        /// Separate sources so the voice, the three loops and the hit sounds can overlap; each is
        /// found or created in OnNetworkSpawn.
        /// </summary>
        private AudioSource _voiceSource;
        private AudioSource _propellerSource;
        private AudioSource _humSource;
        private AudioSource _smokeSource;
        private AudioSource _sfxSource;

        private Coroutine _checkRoutine;
        private Coroutine _videoRoutine;
        private Vector3 _leaveDestination;
        private Vector3 _lastKnownTargetPosition;
        private Quaternion _videoHoldRotation;
        /// <summary>
        /// Server game time at which the video phase ends. StartVideoPhase first estimates it, the
        /// playback broadcast resets it, freezes shift it, and completion or failure reports pull
        /// it earlier.
        /// </summary>
        private float _serverVideoEndTime;
        /// <summary>
        /// Infinity until playback is broadcast, so TickVideoCompliance judges nothing during the
        /// pre-roll.
        /// </summary>
        private float _serverNoncomplianceEnableTime = float.PositiveInfinity;
        private float _lastVoiceStartTime;
        private float _leaveDeadline;
        private float _leaveMovementStartTime;
        private float _nextAttackTime;
        /// <summary>
        /// -1 means no lose-aggro timer is running; otherwise it is the time the losing condition
        /// first held.
        /// </summary>
        private float _attackLostAggroSince = -1f;
        private float _nextRoamSearchRetargetTime;
        private float _roamAngle;
        /// <summary>
        /// Hit count clamped to 0–10; it drives agent speed and, through
        /// WardenEncounterMath.DamageStage, the replicated stage.
        /// </summary>
        private int _damageHitCount;
        private string _videoName = string.Empty;
        private bool _checkActive;
        private bool _videoActive;
        private bool _selectedVideoPlaying;
        // Slot assigned by the spawner.
        private int _assignedPlayerIndex = NoPlayerSlot;
        private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
        private readonly NoiseMemory _noiseMemory = new NoiseMemory();
        private bool _destroying;
        private bool _leaveMovementStarted;
        private bool _deathExplosionTriggered;
        private Coroutine _deathDespawnRoutine;
        /// <summary>
        /// Video length from the spawner or config; 0 makes ResolveVideoDuration use its 300 s
        /// default.
        /// </summary>
        private float _forcedDurationSeconds;
        private Vector3 _lastPosition;
        private Vector3 _visualBaseLocalPosition;
        private bool _hasVisualBaseLocalPosition;
        private float _hoverHeight;
        private float _nextNavMeshRepairTime;
        /// <summary>
        /// Closest flat distance reached so far in this approach; infinity after a reset, so the
        /// first measurement counts as progress.
        /// </summary>
        private float _approachBestDistance = float.PositiveInfinity;
        private float _approachProgressSince;
        /// <summary>
        /// -1 while the path end is acceptable; otherwise the time it was first seen away from the
        /// target.
        /// </summary>
        private float _unreachableSince = -1f;
        /// <summary>
        /// Roaming skips player detection until this time.
        /// </summary>
        private float _ignoreDetectionUntil;
        private float _damageStunUntil;
        private float _preDamageStunAnimatorSpeed = 1f;
        private bool _hasMovingParameter;
        private bool _damageStunFrozen;
        // Applied-settings cache, so each tick does not re-write unchanged values.
        private int _appliedAgentState = -1;
        private int _appliedAgentHitCount = -1;
        private float _appliedPropellerVolume = -1f;
        private readonly WardenGreetingGate _greetingGate = new WardenGreetingGate();
        private readonly WardenComplianceGate _complianceGate = new WardenComplianceGate();
        /// <summary>
        /// Last tick times of the greeting, compliance and hunt gates; -1 makes the next tick pass
        /// a zero delta.
        /// </summary>
        private float _lastGreetingTickTime = -1f;
        private float _lastComplianceTickTime = -1f;
        private readonly WardenHuntMemory _hunt = new WardenHuntMemory();
        private float _lastHuntTickTime = -1f;
        private float _huntLostLogTime = float.NegativeInfinity;
        private float _huntReacquireLogTime = float.NegativeInfinity;
        private AudioClip _lastVoiceClip;
        private float _videoPresentationStartTime;
        /// <summary>
        /// Search request kept when the agent or AI nodes were not ready; EnsureRoamingSearch
        /// retries it.
        /// </summary>
        private bool _hasPendingSearchSeed;
        private Vector3 _pendingSearchSeed;
        private float _pendingSearchWidth;
        private float _nextNoiseReseedTime;
        private bool _audioRouted;
        // True only on the server while a video broadcast is active, so it can be stopped.
        private bool _playbackBroadcast;
        /// <summary>
        /// Host-side sight to the target, refreshed on each AI interval by EvaluateEngagement.
        /// </summary>
        private bool _targetInSight;
        private float _nextHoverProbeTime;
        private float _hoverTargetHeight;
        private float _damageFreezeImmuneUntil;
        private float _tiltSide = 1f;
        // Recorded local base rotation of the visual root; the tilt is applied on top of it.
        private Quaternion _visualRootBaseLocalRotation = Quaternion.identity;
        // The target singled out by the close-up fly-by, shared in the voice RPC so every client
        // fills the same player's view.
        private int _closeUpTargetSlot = NoPlayerSlot;
        /// <summary>
        /// Replicated slot of the engaged player; clients use it in LocalPlayerIsTarget, and the
        /// voice RPC sends it.
        /// </summary>
        private readonly NetworkVariable<int> _networkTargetSlot = new NetworkVariable<int>(
            NoPlayerSlot,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> _networkHumActive = new NetworkVariable<bool>(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Replicated damage stage and the lean it produces, so every peer shows the same smoke,
        /// animator stage and tilt.
        /// </summary>
        private readonly NetworkVariable<int> _networkDamageStage = new NetworkVariable<int>(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> _networkTiltDegrees = new NetworkVariable<float>(
            0f,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Set by a lethal HitEnemy; Update performs the kill on the owner in a later frame.
        /// </summary>
        private bool _lethalKillPending;
        // Logs the end-of-video hold only once per video phase.
        private bool _videoEndHoldLogged;
        private int _lethalKillFrame;
        // Last position the host had line of sight on the target; chase->hunt hand-off.
        private Vector3 _huntLastSeenPosition;
        private int _screenMaterialIndex = -1;
        /// <summary>
        /// Sliding window of target positions during the check phase, oldest first.
        /// </summary>
        private readonly List<PlayerMovementSample> _playerMovementSamples = new List<PlayerMovementSample>();
        private readonly List<ScreenMaterialTarget> _screenMaterialTargets = new List<ScreenMaterialTarget>();
        private bool _screenTargetsCollected;
        private bool _screenMaterialApplied;
        private bool _missingScreenTargetLogged;
        private Vector3 _leaveAwayDirection;
        private bool _leaveHasDestination;
        private float _exitRiseOffset;
        /// <summary>
        /// Ceiling height above the floor from the last probe, or null when nothing was hit within
        /// the ray.
        /// </summary>
        private float? _ceilingHeightAboveFloor;
        private VideoPlayer _videoPlayer;
        private Coroutine _playbackRoutine;
        private RenderTexture _renderTexture;
        private Texture2D _fallbackTexture;
        private bool _staticPlaying;
        private float _nextStaticFrameTime;
        private int _staticFrameIndex;
        private bool _videoPausedForFreeze;
        /// <summary>
        /// Freeze time gathered while the selected video plays; it delays the synced start and is
        /// taken off the seek offset.
        /// </summary>
        private float _videoFreezePausedSeconds;
        /// <summary>
        /// Local game time at which the selected video counts as finished.
        /// </summary>
        private float _localVideoEndTime;
        /// <summary>
        /// Path whose lease was taken in StartVideoPlayback; StopVideoPlayer releases it.
        /// </summary>
        private string _leasedVideoPath;
        private FlyingTVDamageVisual _damageVisual;
        private int _appliedDamageStage;
        private float _currentTilt;
        private bool _hasVisualRootBaseLocalRotation;
        private bool _hasDeathTrigger;
        private bool _hasDamageStageParameter;
        private bool _hasHitTrigger;
        private bool _closeUpActive;
        private float _closeUpStartTime;
        private float _closeUpHoldSeconds;
        private bool _staticBurstActive;
        private bool _smokeSuspendedForCloseUp;
        private CapsuleCollider _bodyCollider;
        private Rigidbody _bodyRigidbody;
        private Material _screenMaterial;
        private Material _screenBlankMaterial;

        /// <summary>
        /// Runs on every peer. Sets up the agent, references, behaviour states and audio, and
        /// starts the static on a random frame. On the server it also picks the video and starts
        /// roaming from the spawn point.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _hoverHeight = ConfiguredHoverHeight;
            _hoverTargetHeight = _hoverHeight;
            EnsureNavigationAgent();
            ResolveReferences();
            EnsureBehaviourStates();
            ConfigureSearchDefaults();
            _voiceSource = EnsureAudioSource(creatureVoice, "FlyingTVVoice", 34f);
            // The voice source replaces the base creatureVoice, so base-class sounds go through
            // the same routed source.
            creatureVoice = _voiceSource;
            _propellerSource = EnsureAudioSource(_propellerSource, "FlyingTVPropellerLoop", 38f);
            _humSource = EnsureAudioSource(_humSource, "FlyingTVHumLoop", 38f);
            _smokeSource = EnsureAudioSource(_smokeSource, "FlyingTVSmokeLoop", 38f);
            _sfxSource = EnsureAudioSource(_sfxSource, "FlyingTVSfx", 34f);
            _audioRouted = RouteAudioSources();
            EnsurePropellerLoopPlaying();
            _staticFrameIndex = UnityEngine.Random.Range(0, StaticFrameCount);
            StartStaticPlayback();

            _damageVisual = GetComponent<FlyingTVDamageVisual>();
            if (_damageVisual == null)
            {
                _damageVisual = gameObject.AddComponent<FlyingTVDamageVisual>();
            }
            _damageVisual.Initialize(visualRoot);

            // The lean side comes from the parity of the network object id, which all peers share,
            // so the tilt leans the same way everywhere.
            _tiltSide = (NetworkObjectId % 2UL) == 0UL ? 1f : -1f;
            _roamAngle = UnityEngine.Random.Range(0f, 360f);

            if (IsServer)
            {
                _videoName = FlyingTVConfig.ResolveVideoSource(null);
                // A missing config entry counts as no forced duration.
                _forcedDurationSeconds = FlyingTVConfig.PlaybackDurationSeconds != null
                    ? Mathf.Max(0f, FlyingTVConfig.PlaybackDurationSeconds.Value)
                    : 0f;
                // The spawn point may be off the NavMesh, so the unit is snapped before the search
                // below needs a working agent.
                SnapToNavMesh(logAlways: true);
                currentBehaviourStateIndex = StateRoaming;
                SwitchToBehaviourState(StateRoaming);
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = true;
                StartFacilitySearch(transform.position, RoamSearchWidth, recentre: false);
            }
        }

        /// <summary>
        /// Finishes per-peer setup: position sync threshold, scan node, eye, collision body and
        /// health 6. The server also tells clients to start resolving the video early.
        /// </summary>
        public override void Start()
        {
            base.Start();
            EnsureNavigationAgent();
            updatePositionThreshold = PositionSyncThreshold;
            Plugin.EnsureScanNode(gameObject);
            EnsureEyeTransform();
            EnsureCollisionBody();
            ConfigureSearchDefaults();
            enemyHP = FlyingTVHealth;
            _lastPosition = transform.position;

            if (IsServer)
            {
                PrefetchYoutubePlaybackClientRpc(_videoName);
            }
        }

        /// <summary>
        /// Roaming searches loop: when one finishes in roaming, a fresh one starts around the
        /// current position. In other states it stays stopped.
        /// </summary>
        public override void FinishedCurrentSearchRoutine()
        {
            base.FinishedCurrentSearchRoutine();
            if (currentSearch == facilitySearch && currentBehaviourStateIndex == StateRoaming)
            {
                StartFacilitySearch(transform.position, RoamSearchWidth, recentre: false);
            }
        }

        /// <summary>
        /// Finds or adds the NavMeshAgent. The agent moves the transform but not its rotation or up
        /// axis, since facing is set by hand. Clients stop after the body settings; only the server
        /// enables the agent and sets its hover offset.
        /// </summary>
        private void EnsureNavigationAgent()
        {
            if (agent == null)
            {
                agent = GetComponentInChildren<NavMeshAgent>(true);
            }
            if (agent == null)
            {
                agent = gameObject.AddComponent<NavMeshAgent>();
            }

            agent.updatePosition = true;
            agent.updateRotation = false;
            agent.updateUpAxis = false;
            ConfigureAgentBody();

            if (!IsServer)
            {
                return;
            }

            agent.enabled = true;
            agent.baseOffset = _hoverHeight;
            // Clears the applied-settings cache so speed is rewritten for the fresh agent.
            _appliedAgentState = -1;
        }

        private void ConfigureAgentBody()
        {
            agent.acceleration = 10f;
            agent.angularSpeed = 360f;
            agent.radius = BodyColliderRadius;
            agent.height = BodyColliderHeight;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.autoTraverseOffMeshLink = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            agent.avoidancePriority = 45;

            // A zero mask matches no area, so it falls back to all areas.
            if (agent.areaMask == 0)
            {
                agent.areaMask = NavMesh.AllAreas;
            }

            if (openDoorSpeedMultiplier <= 0f)
            {
                openDoorSpeedMultiplier = 1f;
            }
        }

        /// <summary>
        /// Writes speed and stopping distance only when the state or the hit count changed since
        /// the last write. Example: Attack with ChaseSpeed 6 after two hits gives 6 × 0.82 = 4.92.
        /// </summary>
        private void ApplyAgentStateSettings()
        {
            int state = currentBehaviourStateIndex;
            if (state == _appliedAgentState && _damageHitCount == _appliedAgentHitCount)
            {
                return;
            }

            // The cache is not updated on this path, so the settings still apply once the agent is
            // ready.
            if (agent == null || !agent.enabled)
            {
                return;
            }

            _appliedAgentState = state;
            _appliedAgentHitCount = _damageHitCount;

            float stateSpeed;
            switch (state)
            {
                case StateApproach:
                case StateChecking:
                    stateSpeed = ApproachSpeed;
                    break;
                case StateAttack:
                    stateSpeed = ChaseSpeed;
                    break;
                case StateLeave:
                    stateSpeed = LeaveSpeed;
                    break;
                default:
                    stateSpeed = RoamSpeed;
                    break;
            }

            agent.speed = Mathf.Max(0.1f, stateSpeed * DamageSpeedMultiplier);
            // Roaming and leaving drive to points and stop right on them; the target-following
            // states stop 0.6 m short.
            agent.stoppingDistance = state == StateRoaming || state == StateLeave ? 0f : TargetStoppingDistance;
        }

        /// <summary>
        /// Sets agent.baseOffset, the height the body floats above the NavMesh. Every 0.1 s a ray
        /// is cast up from just above the floor point; a hit lowers the target height to fit under
        /// the ceiling, and during the leave exit-rise the offset climbs. The actual height then
        /// eases toward the target.
        /// </summary>
        private void ApplyHoverHeight()
        {
            if (agent == null || !agent.enabled)
            {
                return;
            }

            float hoverHeight = ConfiguredHoverHeight;
            float collisionRadius = BodyColliderHeight * 0.5f;
            bool usesExitRiseHeight = currentBehaviourStateIndex == StateLeave && _leaveMovementStarted;

            if (Time.time >= _nextHoverProbeTime)
            {
                _nextHoverProbeTime = Time.time + HoverProbeIntervalSeconds;
                // The transform sits baseOffset above the NavMesh, so subtracting it gives the
                // floor point.
                Vector3 center = transform.position - Vector3.up * agent.baseOffset;
                // The normal ray covers hover height, half the body height and the clearance: 1.9
                // + 0.675 + 0.6 = 3.175 m.
                float rayLength = usesExitRiseHeight
                    ? hoverHeight + ExitRiseHeight + collisionRadius + 0.5f
                    : hoverHeight + collisionRadius + CeilingClearance;

                // Cleared before each probe, so a ceiling that is no longer overhead does not
                // linger.
                _ceilingHeightAboveFloor = null;
                if (Physics.Raycast(
                    center + Vector3.up * 0.1f,
                    Vector3.up,
                    out RaycastHit ceilingHit,
                    rayLength,
                    GetWorldCollisionMask(),
                    QueryTriggerInteraction.Ignore))
                {
                    // The 0.1 m start lift is added back to get the height above the floor.
                    _ceilingHeightAboveFloor = ceilingHit.distance + 0.1f;
                }
            }

            float targetHeight = hoverHeight;
            if (_ceilingHeightAboveFloor.HasValue)
            {
                // Example: a ceiling 2.6 m above the floor gives 2.6 - 0.675 - 0.6 = 1.325 m; a
                // ceiling under 1.275 m clamps the height to 0.
                targetHeight = Mathf.Clamp(
                    _ceilingHeightAboveFloor.Value - collisionRadius - CeilingClearance, 0f, hoverHeight);
            }

            if (usesExitRiseHeight)
            {
                // The step size of the exit-rise offset and its ceiling limit come from
                // WardenEncounterMath.ExitRiseStep.
                _exitRiseOffset = WardenEncounterMath.ExitRiseStep(
                    _exitRiseOffset, Time.deltaTime, ExitRiseSpeed, ExitRiseHeight,
                    hoverHeight, collisionRadius, _ceilingHeightAboveFloor, 0.5f);

                if (_exitRiseOffset > 0f)
                {
                    targetHeight = hoverHeight + _exitRiseOffset;
                }
            }

            _hoverTargetHeight = targetHeight;
            if (_hoverHeight == _hoverTargetHeight)
            {
                return;
            }

            // Ease rate in metres per second, never below 1; a target of 1.325 gives 2.65 m/s.
            // During the exit rise, climbing is paced by ExitRiseSpeed.
            float maxChange = Mathf.Max(0.5f, _hoverTargetHeight) * 2f;
            if (usesExitRiseHeight)
            {
                maxChange = _hoverTargetHeight > _hoverHeight
                    ? ExitRiseSpeed
                    : Mathf.Max(maxChange, ExitRiseSpeed);
            }

            _hoverHeight = Mathf.MoveTowards(_hoverHeight, _hoverTargetHeight, maxChange * Time.deltaTime);
            agent.baseOffset = _hoverHeight;
        }

        /// <summary>
        /// While the agent is off the NavMesh or disabled, repair is tried at most once per second.
        /// </summary>
        private void RepairOffNavMeshIfNeeded()
        {
            if (!IsServer || agent == null || Time.time < _nextNavMeshRepairTime)
            {
                return;
            }

            if (agent.enabled && agent.isOnNavMesh)
            {
                return;
            }

            _nextNavMeshRepairTime = Time.time + NavMeshRepairIntervalSeconds;
            SnapToNavMesh(logAlways: false);
        }

        /// <summary>
        /// Tries three sources in order: the NavMesh within 14 m using the agent mask, the NavMesh
        /// near the closest AI node, then any area within 80 m. Returns whether the agent ended up
        /// on the mesh.
        /// </summary>
        private bool SnapToNavMesh(bool logAlways)
        {
            if (!IsServer || agent == null)
            {
                return false;
            }

            if (agent.enabled && agent.isOnNavMesh)
            {
                return true;
            }

            Vector3 candidate = transform.position;
            int areaMask = agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas;

            if (TrySampleNavMesh(candidate, 14f, areaMask, out Vector3 sampled)
                || TrySampleNearestAINode(candidate, areaMask, out sampled)
                || TrySampleNavMesh(candidate, 80f, NavMesh.AllAreas, out sampled))
            {
                // The agent is disabled around the move so it does not drag the transform back;
                // Warp then binds it to the new point.
                agent.enabled = false;
                transform.position = sampled;
                agent.enabled = true;

                bool warped = agent.Warp(sampled);
                if (logAlways)
                {
                    Plugin.Log?.LogInfo($"[FlyingTV] Placed on the NavMesh at {sampled} (from {candidate}, warp={warped}).");
                }
                return warped || agent.isOnNavMesh;
            }

            Plugin.Log?.LogWarning($"[FlyingTV] No NavMesh point found near spawn at {candidate}; the TV cannot path.");
            return false;
        }

        /// <summary>
        /// The search radius is floored at 0.25 m; on failure the out value is the zero vector.
        /// </summary>
        private static bool TrySampleNavMesh(Vector3 candidate, float radius, int areaMask, out Vector3 position)
        {
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, Mathf.Max(0.25f, radius), areaMask))
            {
                position = hit.position;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Picks the AI node nearest in a straight line and samples within 12 m of it; no other
        /// node is tried.
        /// </summary>
        private bool TrySampleNearestAINode(Vector3 from, int areaMask, out Vector3 position)
        {
            position = Vector3.zero;
            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            GameObject nearest = null;
            float nearestSqr = float.PositiveInfinity;

            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject node = nodes[i];
                if (node == null)
                {
                    continue;
                }

                float sqr = (node.transform.position - from).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = node;
                }
            }

            return nearest != null && TrySampleNavMesh(nearest.transform.position, 12f, areaMask, out position);
        }

        /// <summary>
        /// Reuses or creates a child named FlyingTVEye at the origin, turned to the screen's local
        /// facing, so the eye looks out of the screen side.
        /// </summary>
        private void EnsureEyeTransform()
        {
            if (eye == null)
            {
                Transform existing = transform.Find("FlyingTVEye");
                if (existing == null)
                {
                    existing = new GameObject("FlyingTVEye").transform;
                    existing.SetParent(transform, false);
                }
                eye = existing;
            }

            eye.localPosition = Vector3.zero;
            eye.localRotation = Quaternion.LookRotation(FlyingTVManager.GetScreenLocalFacingDirection(), Vector3.up);
        }

        /// <summary>
        /// A kinematic rigidbody with an upright (axis 1 is Y), non-trigger capsule lets the body
        /// collide without physics moving it.
        /// </summary>
        private void EnsureCollisionBody()
        {
            _bodyCollider = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
            _bodyCollider.enabled = true;
            _bodyCollider.isTrigger = false;
            _bodyCollider.direction = 1;
            _bodyCollider.center = Vector3.zero;
            _bodyCollider.radius = BodyColliderRadius;
            _bodyCollider.height = BodyColliderHeight;

            _bodyRigidbody = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
            _bodyRigidbody.isKinematic = true;
            _bodyRigidbody.useGravity = false;
            _bodyRigidbody.detectCollisions = true;
            _bodyRigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }

        public override void Update()
        {
            _ownership.Ensure(this, Plugin.Log);
            // A lethal hit queued in an earlier frame is settled here. If the unit is already dead
            // the flag clears; the owner performs the kill; other clients drop the flag. A server
            // that is not the owner keeps waiting until the death arrives.
            if (_lethalKillPending && Time.frameCount > _lethalKillFrame)
            {
                if (isEnemyDead)
                {
                    _lethalKillPending = false;
                }
                else if (IsOwner)
                {
                    _lethalKillPending = false;
                    KillEnemyOnOwnerClient();
                }
                else if (!IsServer)
                {
                    _lethalKillPending = false;
                }
            }

            base.Update();

            // Audio routing can fail early on, so it is retried each frame until all six sources
            // are configured.
            if (!_audioRouted)
            {
                _audioRouted = RouteAudioSources();
            }

            // Screen static advances here on every peer; UpdateStaticPlayback checks the freeze
            // itself.
            UpdateStaticPlayback();

            if (isEnemyDead)
            {
                return;
            }

            EnsurePropellerLoopPlaying();
            UpdateHumLoop();
            ApplyReplicatedDamageStage();

            if (IsServer)
            {
                SyncTargetSlot();
            }

            // While frozen, video and host deadlines are shifted by this frame's time, and
            // animation, hover and movement are skipped.
            if (ApplyDamageStunFreeze())
            {
                PauseLocalVideoTimers(Time.deltaTime);
                if (IsServer)
                {
                    PauseServerTimers(Time.deltaTime);
                }

                return;
            }

            UpdateAnimation();
            TickVisualHover();

            if (IsServer)
            {
                UpdateServerMovement();
            }
        }

        /// <summary>
        /// Host-only decision tick at the base class interval; skipped while frozen and once all
        /// players are dead. The four engagement states share EvaluateEngagement.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();

            if (!IsServer || isEnemyDead || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }

            if (IsFrozen)
            {
                return;
            }

            switch (currentBehaviourStateIndex)
            {
                case StateRoaming:
                    EvaluateRoaming();
                    break;
                case StateLeave:
                    EvaluateLeave();
                    break;
                case StateApproach:
                case StateChecking:
                case StateVideo:
                case StateAttack:
                    EvaluateEngagement(currentBehaviourStateIndex);
                    break;
            }
        }

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);

            // Noise counts only on the server, while alive and not frozen, and when repeated no
            // more than ten times in one spot.
            if (!IsServer || isEnemyDead || IsFrozen || timesPlayedInOneSpot > NoiseMaxRepeatsInOneSpot)
            {
                return;
            }

            // roaming only
            if (currentBehaviourStateIndex != StateRoaming)
            {
                return;
            }

            _noiseMemory.Record(noisePosition, noiseLoudness, NoiseMinLoudness,
                transform.position, NoiseHearingRange);
        }

        /// <summary>
        /// Detection wins over noise: a detected player starts the approach and skips the noise
        /// reseed for this tick.
        /// </summary>
        private void EvaluateRoaming()
        {
            if (Time.time >= _ignoreDetectionUntil)
            {
                PlayerControllerB detected = FindDetectedPlayer();
                if (detected != null)
                {
                    targetPlayer = detected;
                    StartApproach();
                    return;
                }
            }

            TryReseedSearchAtNoise();
        }

        /// <summary>
        /// At most one noise-driven search every 4 s, using a noise remembered within the last 3 s;
        /// recentre restarts the search on the noise.
        /// </summary>
        private void TryReseedSearchAtNoise()
        {
            if (Time.time < _nextNoiseReseedTime || !CanUseVanillaSearch())
            {
                return;
            }

            if (!_noiseMemory.TryTake(NoiseMemorySeconds, out Vector3 noisePosition))
            {
                return;
            }

            _nextNoiseReseedTime = Time.time + NoiseReseedCooldownSeconds;
            StartFacilitySearch(noisePosition, NoiseSearchWidth, recentre: true);
        }

        /// <summary>
        /// Host tick for approach, checking, video and attack. A lost or untargetable target makes
        /// attack and video leave, and sends approach and checking back to roaming. Otherwise it
        /// records position and sight, greets, and for approach and checking tests the lose-aggro
        /// and stall give-ups; video only refreshes them, and attack runs the hunt.
        /// </summary>
        private void EvaluateEngagement(int state)
        {
            PlayerControllerB target = targetPlayer;
            if (!FlyingTVManager.IsValidLivingPlayer(target) || !PlayerIsTargetable(target, false, false, true))
            {
                if (state == StateAttack || state == StateVideo)
                {
                    GiveUpAndLeave();
                }
                else
                {
                    // Roaming resumes with a sweep around the last known position and 4 s of
                    // ignored detection.
                    LoseAttackAggro(ChaseLoseAggroSeconds, sweepLastKnown: true);
                }
                return;
            }

            _lastKnownTargetPosition = target.transform.position;
            _targetInSight = HasLineOfSightToTarget(target);

            if (state == StateApproach || state == StateChecking)
            {
                TickGreeting(target);
            }

            if (state == StateVideo)
            {
                return;
            }

            if (state == StateAttack)
            {
                EvaluateHunt(target);
                return;
            }

            // Uses the 45-m-or-more approach distance and an 8 s timer: a target that stays far or
            // hidden for 8 s drops the TV back to roaming.
            if (ShouldLoseAggro(target, ApproachLoseAggroDistance, ApproachLoseAggroSeconds))
            {
                LoseAttackAggro(ChaseLoseAggroSeconds);
                return;
            }

            if (IsApproachStalled(target))
            {
                // An unreachable target is ignored for 20 s, and the sweep starts from the TV
                // rather than from the target.
                LoseAttackAggro(UnreachableIgnoreDetectionSeconds, sweepLastKnown: false);
            }
        }

        /// <summary>
        /// Feeds the greeting gate the time since its last tick, the flat distance and sight; when
        /// the gate answers true the greeting line plays. Once greeted it stops ticking.
        /// </summary>
        private void TickGreeting(PlayerControllerB target)
        {
            if (_greetingGate.Greeted)
            {
                return;
            }

            float now = Time.time;
            // The first tick of an approach passes zero elapsed time.
            float thisTick = _lastGreetingTickTime < 0f ? 0f : now - _lastGreetingTickTime;
            _lastGreetingTickTime = now;

            Vector3 flat = target.transform.position - transform.position;
            flat.y = 0f;
            if (_greetingGate.Tick(thisTick, flat.magnitude, _targetInSight, GreetDistance, GreetApproachSeconds))
            {
                PlayVoiceLine(VoiceGreeting);
            }
        }

        /// <summary>
        /// Two give-ups. The hopeless-route clock fires 3 s after the path end is first seen away
        /// from the target. The progress clock fires when the flat distance has not beaten the best
        /// by 1 m for 8 s; being in sight within FollowDistance + 2 m counts as progress. Example:
        /// with a best of 12 m, 11.5 m is not progress but 10.9 m is.
        /// </summary>
        private bool IsApproachStalled(PlayerControllerB target)
        {
            float now = Time.time;

            // hopeless-route clock: the path end sits a real gap from the target
            if (!IsPathEndAwayFrom(target))
            {
                _unreachableSince = -1f;
            }
            else if (_unreachableSince < 0f)
            {
                _unreachableSince = now;
            }
            else if (now - _unreachableSince >= UnreachableGiveUpSeconds)
            {
                Plugin.Log?.LogInfo("[FlyingTV] Target is unreachable (path ends away from them); giving up.");
                return true;
            }

            Vector3 gap = target.transform.position - transform.position;
            gap.y = 0f;
            float distance = gap.magnitude;

            if (distance <= FollowDistance + ApproachKeepUpSlack && _targetInSight)
            {
                _approachBestDistance = distance;
                _approachProgressSince = now;
                return false;
            }

            if (distance < _approachBestDistance - ApproachProgressStep)
            {
                _approachBestDistance = distance;
                _approachProgressSince = now;
                return false;
            }

            if (now - _approachProgressSince < ApproachNoProgressSeconds)
            {
                return false;
            }

            Plugin.Log?.LogInfo($"[FlyingTV] Approach made no progress for {ApproachNoProgressSeconds:0} s; giving up.");
            return true;
        }

        private void ResetApproachProgress()
        {
            _approachBestDistance = float.PositiveInfinity;
            _approachProgressSince = Time.time;
            _unreachableSince = -1f;
        }

        // Only trust the status once the current path has been computed
        private bool IsPathEndAwayFrom(PlayerControllerB target)
        {
            // With no ready agent, no following or a path still being computed this returns false,
            // which resets the hopeless-route clock.
            if (!AgentReady || !movingTowardsTargetPlayer || agent.pathPending)
            {
                return false;
            }

            NavMeshPathStatus status = agent.pathStatus;
            if (status == NavMeshPathStatus.PathInvalid)
            {
                // No valid path at all counts as away.
                return true;
            }

            // A complete path reaches the target; with no path there is nothing to judge.
            if (status == NavMeshPathStatus.PathComplete || !agent.hasPath)
            {
                return false;
            }

            Vector3 end = agent.pathEndPosition;
            Vector3 anchor = target.transform.position;

            // a path ending off the target's level counts as unreachable
            if (Mathf.Abs(end.y - anchor.y) > AttackVerticalTolerance)
            {
                return true;
            }

            end.y = anchor.y;

            // Example: FollowDistance 3 gives a 4 m limit, so a partial path ending 4.5 m away on
            // the same level counts as away.
            float far = FollowDistance + 1.0f;
            return (end - anchor).sqrMagnitude > far * far;
        }

        /// <summary>
        /// Checks cooldown and reach, then sends 25 damage to the target's client only. The
        /// cooldown is set before sending, so the next strike waits 1.4 s.
        /// </summary>
        private void TryStrike(PlayerControllerB target)
        {
            if (Time.time < _nextAttackTime || !IsTargetInStrikeReach(target))
            {
                return;
            }

            _nextAttackTime = Time.time + AttackCooldown;
            ApplyAttackDamageClientRpc(target.actualClientId, (int)AttackDamage,
                VictimRpc.TargetOnly(target));
        }

        /// <summary>
        /// Feeds WardenHuntMemory the sight, reacquire-cone and arrival flags plus the aggro
        /// persistence time, then acts on its event: give-up leaves, reacquire chases, lost contact
        /// flies to the last-seen spot, and search sweeps around it. A strike is tried after every
        /// event except give-up.
        /// </summary>
        private void EvaluateHunt(PlayerControllerB target)
        {
            float now = Time.time;
            // The first hunt tick passes zero elapsed time.
            float dt = _lastHuntTickTime < 0f ? 0f : now - _lastHuntTickTime;
            _lastHuntTickTime = now;

            WardenHuntEvent verdict = _hunt.Tick(dt, _targetInSight,
                _targetInSight && IsTargetInReacquireCone(target),
                HasReachedHuntLastSeen(), AggroPersistSeconds);

            // While in contact the last-seen point follows the target, so losing sight leaves it
            // where the target last was.
            if (_hunt.InContact)
            {
                _huntLastSeenPosition = target.transform.position;
            }

            switch (verdict)
            {
                case WardenHuntEvent.GiveUp:
                    Plugin.Log?.LogInfo($"[FlyingTV] Hunt: no sight of the target for {AggroPersistSeconds:0.#} s; giving up and leaving.");
                    GiveUpAndLeave();
                    return;
                case WardenHuntEvent.Reacquire:
                    if (ShouldLogHuntLine(ref _huntReacquireLogTime, now))
                    {
                        Plugin.Log?.LogInfo("[FlyingTV] Hunt: target back in sight; chasing.");
                    }
                    ChaseHuntTarget(target);
                    break;
                case WardenHuntEvent.LoseContact:
                    if (ShouldLogHuntLine(ref _huntLostLogTime, now))
                    {
                        Plugin.Log?.LogInfo($"[FlyingTV] Hunt: lost sight of the target; flying to where it was last seen {_huntLastSeenPosition}.");
                    }
                    // Stops following the player and flies to the stored point instead.
                    movingTowardsTargetPlayer = false;
                    SetDestinationToPosition(_huntLastSeenPosition);
                    ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
                    break;
                case WardenHuntEvent.Search:
                    Plugin.Log?.LogInfo("[FlyingTV] Hunt: reached the last-seen spot; searching around it.");
                    SearchAroundHuntLastSeen();
                    break;
            }

            TryStrike(target);
        }

        // Caps the two per-unit hunt lines: losing and reacquiring the target in quick succession
        // (sight flicker through a doorway) must not write a line per flicker.
        private static bool ShouldLogHuntLine(ref float lastLoggedTime, float now)
        {
            if (now - lastLoggedTime < HuntLogRepeatSeconds)
            {
                return false;
            }

            lastLoggedTime = now;
            return true;
        }

        /// <summary>
        /// Flat cone test around the screen-facing direction with a 70-degree argument; both
        /// heights are zeroed.
        /// </summary>
        private bool IsTargetInReacquireCone(PlayerControllerB target)
        {
            Vector3 sight = GetCurrentScreenSideDirection();
            Vector3 to = target.transform.position - transform.position;
            return WardenEncounterMath.IsWithinCone(sight.x, 0f, sight.z, to.x, 0f, to.z, 70f);
        }

        /// <summary>
        /// Stops any search without clearing it, then follows the target.
        /// </summary>
        private void ChaseHuntTarget(PlayerControllerB target)
        {
            StopSearchIfNeeded(clear: false);
            movingTowardsTargetPlayer = true;
            moveTowardsDestination = true;
            SetMovingTowardsTargetPlayer(target);
            ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
        }

        /// <summary>
        /// Counts only while tracking toward the spot with a computed path: within 1.5 m flat, with
        /// no path left, or with 1.5 m or less of path remaining.
        /// </summary>
        private bool HasReachedHuntLastSeen()
        {
            if (_hunt.Phase != WardenHuntPhase.Tracking || !AgentReady || agent.pathPending)
            {
                return false;
            }

            Vector3 toSpot = _huntLastSeenPosition - transform.position;
            toSpot.y = 0f;

            return toSpot.sqrMagnitude <= HuntArrivalDistance * HuntArrivalDistance
                || !agent.hasPath
                || agent.remainingDistance <= HuntArrivalDistance;
        }

        private void SearchAroundHuntLastSeen()
        {
            if (!CanUseVanillaSearch())
            {
                return;
            }

            // nodes outside the search radius around the last-seen spot are dropped
            StartFacilitySearch(_huntLastSeenPosition, HuntSearchWidth, recentre: true);

            // Distance here is full 3D, so a node on another floor within 25 m stays in the list.
            List<GameObject> nodes = facilitySearch.unsearchedNodes;
            float radiusSqr = facilitySearch.searchWidth * facilitySearch.searchWidth;
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                if ((nodes[i].transform.position - _huntLastSeenPosition).sqrMagnitude > radiusSqr)
                {
                    nodes.RemoveAt(i);
                }
            }

            // If nothing is left, the search stops without clearing and the TV stays at the spot
            // until the hunt gives up.
            if (nodes.Count > 0)
            {
                return;
            }

            base.StopSearch(facilitySearch, clear: false);
            Plugin.Log?.LogInfo($"[FlyingTV] Hunt: no AI node within {facilitySearch.searchWidth:0} m of the last-seen spot; holding there.");
        }

        private void EvaluateLeave()
        {
            // Nothing is decided until leave movement has begun.
            if (!_leaveMovementStarted)
            {
                return;
            }

            // Despawn once no living player can see the TV, or when the leave window runs out.
            if (Time.time >= _leaveDeadline || !IsInViewOfAudience())
            {
                DespawnSelf();
                return;
            }

            // Each reached waypoint picks a new one farther away, so the TV keeps moving until it
            // is unseen or the deadline passes.
            if (HasReachedLeaveDestination())
            {
                PickLeaveDestination();
            }
        }

        /// <summary>
        /// True if any valid living player has sight to the TV within 70 degrees and 60 m; a
        /// missing player array counts as unseen.
        /// </summary>
        private bool IsInViewOfAudience()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (players == null)
            {
                return false;
            }

            Vector3 origin = transform.position;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (FlyingTVManager.IsValidLivingPlayer(player)
                    && player.HasLineOfSightToPosition(origin, LeaveSightHalfAngle, LeaveSightRange))
                {
                    return true;
                }
            }

            return false;
        }

        private void DespawnSelf()
        {
            // Despawning needs a spawned network object; otherwise nothing happens.
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                NetworkObject.Despawn();
            }
        }

        /// <summary>
        /// Runs wherever the hit is registered. Each hit removes at least 1 HP (force 0 still
        /// counts as 1), adds to the damage stage and slow, may freeze the unit, and plays
        /// feedback. A lethal hit on the server or owner queues the kill for a later frame. On the
        /// server a surviving hit publishes the stage and turns the encounter hostile toward the
        /// hitter.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }

            if (_lethalKillPending)
            {
                // a kill is already queued; further hits are presentation-only
                PlayHitFeedback();
                return;
            }

            enemyHP -= Mathf.Max(1, force);
            RegisterDamageHit();
            BeginDamageStunFreeze();
            PlayHitFeedback();

            if (enemyHP <= 0)
            {
                if (IsServer || IsOwner)
                {
                    // Defer the kill to a later frame.
                    _lethalKillPending = true;
                    _lethalKillFrame = Time.frameCount;
                }
                return;
            }

            if (IsServer)
            {
                PublishDamageStage();
            }

            if (IsServer && playerWhoHit != null)
            {
                TriggerNonComplianceFromAttack(playerWhoHit);
            }
        }

        /// <summary>
        /// Repeat calls return at once through isEnemyDead. Stops routines, video, propeller and
        /// freeze, explodes the damage visual and plays the blast before the base kill runs; the
        /// server then despawns 0.35 s later, after the blast is visible.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            if (isEnemyDead)
            {
                return;
            }

            isEnemyDead = true;
            _destroying = true;
            if (IsServer)
            {
                _networkHumActive.Value = false;
            }
            StopAllServerRoutines();
            CleanupVideoResources();
            StopPropellerLoop();
            ClearDamageStunFreeze();
            if (_voiceSource != null)
            {
                _voiceSource.Stop();
            }
            if (_damageVisual != null)
            {
                _damageVisual.Explode();
            }
            TriggerDeathExplosionPresentation(transform.position);
            // The Dead state is switched locally on each peer that runs the kill.
            SwitchToBehaviourStateOnLocalClient(StateDead);
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            base.KillEnemy(destroy);
            if (IsServer && _deathDespawnRoutine == null && NetworkObject != null && NetworkObject.IsSpawned)
            {
                // After the visible blast, despawn this unit.
                _deathDespawnRoutine = StartCoroutine(DeathDespawnRoutine());
            }
        }

        public override void OnDestroy()
        {
            // Flagging destruction stops video coroutines from restarting playback while cleanup
            // runs.
            _destroying = true;
            CleanupVideoResources();
            base.OnDestroy();
        }

        public override void OnNetworkDespawn()
        {
            _lethalKillPending = false;
            StopHumLoop();
            StopSmokeLoop();
            base.OnNetworkDespawn();
        }

        /// <summary>
        /// Spawner entry on the server: sets the video and duration and, if the slot holds a living
        /// player, remembers it as the assigned slot and starts the roaming search around them. The
        /// player is not targeted until roaming detects them.
        /// </summary>
        internal void InitializeServer(int targetPlayerIndex, string videoName, float durationSeconds)
        {
            if (!IsServer)
            {
                return;
            }

            ResolveReferences();
            _videoName = videoName ?? string.Empty;
            // Negative durations become 0, which means the default length.
            _forcedDurationSeconds = Mathf.Max(0f, durationSeconds);

            PlayerControllerB target = FlyingTVManager.GetPlayer(targetPlayerIndex);
            if (FlyingTVManager.IsValidLivingPlayer(target))
            {
                _assignedPlayerIndex = targetPlayerIndex;
                _lastKnownTargetPosition = target.transform.position;
                StartFacilitySearch(target.transform.position, RoamSearchWidth, recentre: false);
            }
        }

        /// <summary>
        /// True for the assigned slot or the current target while the unit is spawned, alive and
        /// not leaving.
        /// </summary>
        internal bool IsEngagedWith(int playerIndex)
        {
            if (!IsSpawned || isEnemyDead || currentBehaviourStateIndex == StateLeave)
            {
                return false;
            }

            if (_assignedPlayerIndex == playerIndex)
            {
                return true;
            }

            return targetPlayer != null && (int)targetPlayer.playerClientId == playerIndex;
        }

        /// <summary>
        /// Clients learn the target from this; with no target the assigned slot is published, which
        /// is -1 when none was given.
        /// </summary>
        private void SyncTargetSlot()
        {
            int slot = targetPlayer != null ? (int)targetPlayer.playerClientId : _assignedPlayerIndex;
            if (_networkTargetSlot.Value != slot)
            {
                _networkTargetSlot.Value = slot;
            }
        }

        /// <summary>
        /// A client compares the replicated slot with its own player's id; the server compares the
        /// player object directly.
        /// </summary>
        private bool LocalPlayerIsTarget()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (local == null)
            {
                return false;
            }

            if (!IsServer)
            {
                return _networkTargetSlot.Value == (int)local.playerClientId;
            }

            return targetPlayer == local;
        }

        /// <summary>
        /// Called for each frozen frame with that frame's delta. Only running timers are shifted,
        /// so those at -1 stay off, and the video deadlines are shifted only while the video phase
        /// is active.
        /// </summary>
        private void PauseServerTimers(float deltaTime)
        {
            // Host-side deadlines are pushed back while a stun freezes the unit.
            _nextAttackTime += deltaTime;

            if (_attackLostAggroSince >= 0f)
            {
                _attackLostAggroSince += deltaTime;
            }

            _approachProgressSince += deltaTime;
            if (_unreachableSince >= 0f)
            {
                _unreachableSince += deltaTime;
            }

            if (_videoActive)
            {
                _videoPresentationStartTime += deltaTime;
                _serverVideoEndTime += deltaTime;
                // Infinity plus the delta stays infinity, so an unscheduled video is unaffected.
                _serverNoncomplianceEnableTime += deltaTime;
            }

            if (_lastGreetingTickTime >= 0f)
            {
                _lastGreetingTickTime += deltaTime;
            }
            if (_lastComplianceTickTime >= 0f)
            {
                _lastComplianceTickTime += deltaTime;
            }
            if (_lastHuntTickTime >= 0f)
            {
                _lastHuntTickTime += deltaTime;
            }
            if (currentBehaviourStateIndex == StateLeave)
            {
                _leaveMovementStartTime += deltaTime;
                _leaveDeadline += deltaTime;
            }
        }

        /// <summary>
        /// Only from roaming. Follows the target, assumes sight at once, resets the stall clocks
        /// and restarts the greeting gate for this approach.
        /// </summary>
        private void StartApproach()
        {
            if (currentBehaviourStateIndex != StateRoaming)
            {
                return;
            }

            StopSearchIfNeeded(clear: false);
            movingTowardsTargetPlayer = true;
            moveTowardsDestination = true;
            if (targetPlayer != null)
            {
                SetMovingTowardsTargetPlayer(targetPlayer);
            }
            ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
            _targetInSight = true;

            ResetApproachProgress();
            SwitchToBehaviourState(StateApproach);
            _greetingGate.RestartApproach();
            _lastGreetingTickTime = -1f;
        }

        /// <summary>
        /// Halts the agent and starts the stop-check coroutine; _checkActive blocks a second start.
        /// </summary>
        private void StartCheckPhase()
        {
            if (_checkActive)
            {
                return;
            }

            _checkActive = true;
            _playerMovementSamples.Clear();
            _complianceGate.Reset();
            _lastComplianceTickTime = -1f;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            StopAgentForHold();
            SwitchToBehaviourState(StateChecking);

            _checkRoutine = StartCoroutine(CheckRoutine());
        }

        /// <summary>
        /// Host coroutine that samples the target every 0.1 s. After the greeting has played, it
        /// decides whether they stood still facing the TV, which starts the video, or ignored it,
        /// which starts the attack. It exits on death, a state change or a lost target.
        /// </summary>
        private IEnumerator CheckRoutine()
        {
            while (IsServer && !isEnemyDead && _checkActive && currentBehaviourStateIndex == StateChecking && FlyingTVManager.IsValidLivingPlayer(targetPlayer))
            {
                // While frozen the window restarts, so a stop must be seen again after the freeze.
                if (IsFrozen)
                {
                    _playerMovementSamples.Clear();
                    yield return null;
                    continue;
                }

                PlayerControllerB player = targetPlayer;
                float now = Time.time;
                float sampleInterval = PlayerStopWindowSeconds;
                Vector3 pos = player.transform.position;
                _playerMovementSamples.Add(new PlayerMovementSample(now, pos));

                // Drops old samples but keeps the newest one at or before the cutoff, so the
                // window always spans at least 1 s. Example at now = 1.2 with samples every 0.1 s:
                // the cutoff is 0.2, earlier samples are removed, and 0.2 becomes the oldest.
                float cutoff = now - sampleInterval;
                while (_playerMovementSamples.Count > 1 && _playerMovementSamples[1].Timestamp <= cutoff)
                {
                    _playerMovementSamples.RemoveAt(0);
                }

                // With less than 1 s of history the player cannot yet count as stopped.
                bool hasWindow = _playerMovementSamples[0].Timestamp <= cutoff;
                bool playerStopped = false;
                if (hasWindow)
                {
                    playerStopped = true;
                    for (int i = 0; i < _playerMovementSamples.Count; i++)
                    {
                        Vector3 delta = pos - _playerMovementSamples[i].Position;
                        if (delta.magnitude > PlayerStopThreshold)
                        {
                            playerStopped = false;
                            break;
                        }
                    }
                }

                // Counting as near needs both a 1 s stop within 0.35 m and being inside
                // FollowDistance in sight.
                bool nearPlayer = playerStopped && IsWithinFollowRange(player);
                if (_greetingGate.Greeted)
                {
                    // Looking away is judged only while stopped and near, so a moving player is
                    // not fed to the gate as looking away.
                    bool lookingAway = nearPlayer && IsPlayerLookingAwayFromTV(player, WardenGazePhase.StopCheck);
                    WardenComplianceEvent verdict = _complianceGate.Tick(TakeComplianceTickSeconds(), lookingAway,
                        sustainSeconds: VideoNoncomplianceSustainSeconds,
                        graceSeconds: WarningGraceSeconds);

                    bool turnHostile = ApplyComplianceEvent(verdict, "Check",
                        Vector3.Distance(pos, transform.position), lookingAway);

                    // A hostile verdict attacks, and a near, stopped, facing player starts the
                    // video; every other case keeps sampling.
                    if (turnHostile || (nearPlayer && !lookingAway))
                    {
                        _checkActive = false;
                        _checkRoutine = null;
                        _playerMovementSamples.Clear();
                        if (turnHostile)
                        {
                            StartAttack();
                        }
                        else
                        {
                            StartVideoPhase();
                        }
                        yield break;
                    }
                }

                yield return new WaitForSeconds(StopSampleIntervalSeconds);
            }

            _checkActive = false;
            _checkRoutine = null;
            _playerMovementSamples.Clear();
        }

        /// <summary>
        /// Stops the agent, turns the hum on for all peers and estimates the end as the voice
        /// remainder plus the video length; the coroutine replaces that estimate once playback is
        /// broadcast.
        /// </summary>
        private void StartVideoPhase()
        {
            if (_videoActive)
            {
                return;
            }

            _videoActive = true;
            _complianceGate.RestartPhase();
            _lastComplianceTickTime = -1f;
            _videoEndHoldLogged = false;
            _serverNoncomplianceEnableTime = float.PositiveInfinity;
            // UpdateServerMovement forces this hold rotation onto the transform each frame and
            // slews it toward the target.
            _videoHoldRotation = transform.rotation;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            StopAgentForHold();
            SwitchToBehaviourState(StateVideo);

            _networkHumActive.Value = true;
            float duration = ResolveVideoDuration();
            float voiceRemaining = GetCurrentVoiceRemainingSeconds();
            _serverVideoEndTime = Time.time + voiceRemaining + duration;

            if (_videoRoutine != null)
            {
                StopCoroutine(_videoRoutine);
            }

            _videoRoutine = StartCoroutine(VideoStartAndMonitorRoutine(voiceRemaining, duration));
        }

        private float ResolveVideoDuration()
        {
            if (_forcedDurationSeconds > 0f)
            {
                return _forcedDurationSeconds;
            }

            return 300f;
        }

        /// <summary>
        /// Waits out the greeting's remainder, with frozen frames not counting, and lets the host
        /// resolve a YouTube link when the host's own player is the target. It then schedules a
        /// shared start 0.35 s ahead in server time and checks compliance every 0.25 s until attack
        /// or completion.
        /// </summary>
        private IEnumerator VideoStartAndMonitorRoutine(float videoStartDelay, float videoDuration)
        {
            _videoPresentationStartTime = Time.time + Mathf.Max(0f, videoStartDelay);
            while (_videoActive && !isEnemyDead && targetPlayer != null
                   && (IsFrozen || Time.time < _videoPresentationStartTime))
            {
                yield return null; // frozen video must not tick down its own pre-roll
            }

            if (!_videoActive || isEnemyDead || targetPlayer == null)
            {
                _videoRoutine = null;
                yield break;
            }

            // Runs only when the host's own player is the target; other targets resolve on their
            // own client during playback.
            if (YoutubeVideoResolver.IsYoutubeUrl(_videoName) && LocalPlayerIsTarget())
            {
                Task<YoutubeVideoStreams> localPrefetchTask = YoutubeVideoResolver.ResolveAsync(_videoName);
                float prefetchDeadline = Time.time + YoutubeResolutionTimeoutSeconds;
                while (_videoActive && !isEnemyDead && targetPlayer != null
                       && (IsFrozen || !localPrefetchTask.IsCompleted && Time.time < prefetchDeadline))
                {
                    if (IsFrozen)
                    {
                        // frozen time does not count toward the timeout
                        prefetchDeadline += Time.deltaTime;
                    }

                    yield return null;
                }

                if (!_videoActive || isEnemyDead || targetPlayer == null)
                {
                    _videoRoutine = null;
                    yield break;
                }

                if (!localPrefetchTask.IsCompleted)
                {
                    Plugin.Log?.LogWarning("[FlyingTV] YouTube prefetch did not finish before the presentation deadline.");
                }
            }

            // Deadlines are rebased on the broadcast. Example: a broadcast at t = 100 with 300 s
            // of video gives an end of 400.35 and judging from 105.35.
            double playbackStartServerTime = GetSynchronizedServerTime() + PlaybackStartLeadSeconds;
            _serverVideoEndTime = Time.time + PlaybackStartLeadSeconds + videoDuration;
            _serverNoncomplianceEnableTime = Time.time + PlaybackStartLeadSeconds + VideoNoncomplianceGraceSeconds;

            StartPlaybackClientRpc(_videoName, _forcedDurationSeconds, playbackStartServerTime);
            _playbackBroadcast = true;

            while (_videoActive && !isEnemyDead && targetPlayer != null)
            {
                if (IsFrozen)
                {
                    yield return null;
                    continue;
                }

                if (TickVideoCompliance(targetPlayer))
                {
                    _videoActive = false;
                    _videoRoutine = null;
                    StartAttack();
                    yield break;
                }

                // The end is held while an infraction is pending, so a violation near the end is
                // still resolved.
                if (Time.time >= _serverVideoEndTime && !HoldVideoEndForInfraction())
                {
                    CompleteVideoAndLeave();
                    _videoRoutine = null;
                    yield break;
                }

                yield return new WaitForSeconds(VideoMonitorIntervalSeconds);
            }

            // Also reached when the target becomes null or the unit dies; CompleteVideoAndLeave
            // does nothing unless still in the video state.
            CompleteVideoAndLeave();
            _videoRoutine = null;
        }

        /// <summary>
        /// Entered from the check, the video or a hit. Stops routines and the broadcast, pins the
        /// last-seen point to the target, begins the hunt and plays the noncompliance line.
        /// </summary>
        private void StartAttack()
        {
            if (currentBehaviourStateIndex == StateAttack)
            {
                return;
            }

            StopAllServerRoutines();
            StopBroadcastPlayback();
            StopSearchIfNeeded(clear: false);
            movingTowardsTargetPlayer = true;
            moveTowardsDestination = true;
            if (targetPlayer != null)
            {
                _lastKnownTargetPosition = targetPlayer.transform.position;
                _huntLastSeenPosition = _lastKnownTargetPosition;
                SetMovingTowardsTargetPlayer(targetPlayer);
            }
            _hunt.Begin();
            _lastHuntTickTime = -1f;
            ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
            SwitchToBehaviourState(StateAttack);
            _networkHumActive.Value = false;
            _attackLostAggroSince = -1f;
            PlayVoiceLine(VoiceNoncompliance);
        }

        /// <summary>
        /// Stops everything, holds the agent and records the away direction. Movement begins after
        /// the delay, which is the compliance line's remainder; the despawn deadline is 10 s after
        /// movement starts.
        /// </summary>
        private void StartLeave(float movementDelaySeconds = 0f)
        {
            if (currentBehaviourStateIndex == StateLeave)
            {
                return;
            }

            StopAllServerRoutines();
            StopBroadcastPlayback();
            StopSearchIfNeeded(clear: false);
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            SwitchToBehaviourState(StateLeave);
            _networkHumActive.Value = false;
            _leaveAwayDirection = ResolveLeaveAwayDirection();
            _leaveMovementStartTime = Time.time + Mathf.Max(0f, movementDelaySeconds);
            _leaveDeadline = _leaveMovementStartTime + 10f;
            _leaveMovementStarted = false;
            _leaveHasDestination = false;
            _exitRiseOffset = 0f;
            StopAgentForHold();

            if (movementDelaySeconds <= 0f)
            {
                BeginLeaveMovement();
            }
        }

        /// <summary>
        /// Flat direction from the target to the TV, falling back to the target's backward
        /// direction; with no target, the TV's forward.
        /// </summary>
        private Vector3 ResolveLeaveAwayDirection()
        {
            if (targetPlayer != null)
            {
                return FlyingTVManager.FlatDirection(
                    transform.position - targetPlayer.transform.position,
                    -targetPlayer.transform.forward);
            }

            return transform.forward;
        }

        /// <summary>
        /// Runs once per leave; releases the agent and picks the first waypoint.
        /// </summary>
        private void BeginLeaveMovement()
        {
            if (_leaveMovementStarted)
            {
                return;
            }

            _leaveMovementStarted = true;
            ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
            PickLeaveDestination();
        }

        /// <summary>
        /// Tries points 16, 8 and 4 m along the away direction from the floor point, sampling the
        /// NavMesh with the same radius. Results under 2 m away on the flat are skipped, and the
        /// first with a path is taken. If none works the TV holds still and the exit rise lifts it.
        /// </summary>
        private void PickLeaveDestination()
        {
            if (FlyingTVManager.IsValidLivingPlayer(targetPlayer))
            {
                // The away direction is refreshed from the live target, so each new waypoint still
                // leads away from them.
                _leaveAwayDirection = ResolveLeaveAwayDirection();
            }

            _leaveHasDestination = false;
            if (AgentReady)
            {
                int areaMask = agent.areaMask != 0 ? agent.areaMask : NavMesh.AllAreas;
                Vector3 pathFrom = transform.position - Vector3.up * agent.baseOffset;

                for (int i = 0; i < LeaveSampleDistances.Length; i++)
                {
                    float distance = LeaveSampleDistances[i];
                    if (TrySampleNavMesh(pathFrom + _leaveAwayDirection * distance, distance, areaMask, out Vector3 candidate))
                    {
                        Vector3 lateral = candidate - pathFrom;
                        lateral.y = 0f;
                        if (lateral.sqrMagnitude < LeaveMinStepDistance * LeaveMinStepDistance)
                        {
                            continue;
                        }

                        if (SetDestinationToPosition(candidate, checkForPath: true))
                        {
                            _leaveDestination = candidate;
                            _leaveHasDestination = true;
                            return;
                        }
                    }
                }
            }

            Plugin.Log?.LogInfo("[FlyingTV] No path to a leave point; holding here and rising out of sight.");
            moveTowardsDestination = false;
            StopAgentForHold();
        }

        /// <summary>
        /// Arrival is within 1.5 m flat or when the agent has no path left.
        /// </summary>
        private bool HasReachedLeaveDestination()
        {
            if (!_leaveHasDestination || !AgentReady || agent.pathPending)
            {
                return false;
            }

            Vector3 toPoint = _leaveDestination - transform.position;
            toPoint.y = 0f;

            return toPoint.sqrMagnitude <= LeaveArrivalDistance * LeaveArrivalDistance
                || !agent.hasPath;
        }

        /// <summary>
        /// Runs once per unit on each peer: silences everything, plays the blast audio, hides the
        /// body, spawns blast visuals and pushes the local player.
        /// </summary>
        private void TriggerDeathExplosionPresentation(Vector3 position)
        {
            if (_deathExplosionTriggered)
            {
                return;
            }

            _deathExplosionTriggered = true;
            StopLocalPlayback(resumeStatic: false);
            StopPropellerLoop();
            StopHumLoop();
            StopSmokeLoop();
            if (_voiceSource != null)
            {
                _voiceSource.Stop();
            }
            PlayDetachedExplosionAudio(position);
            HideDeathBody();
            SpawnVanillaDeathExplosions(position);
            ApplyLocalDeathExplosionKnockback(position);
        }

        /// <summary>
        /// Three stacked blast visuals at 0.25, 0.7 and 1.6 m above the position, each spawned with
        /// all numeric arguments zero.
        /// </summary>
        private void SpawnVanillaDeathExplosions(Vector3 position)
        {
            Vector3 blastCenter = position + Vector3.up * 0.7f;
            SpawnVanillaExplosionVisual(blastCenter);
            SpawnVanillaExplosionVisual(blastCenter + Vector3.up * 0.9f);
            SpawnVanillaExplosionVisual(blastCenter - Vector3.up * 0.45f);
        }

        private static void SpawnVanillaExplosionVisual(Vector3 position)
        {
            Landmine.SpawnExplosion(position, true, 0f, 0f, 0, 0f, null, false);
        }

        /// <summary>
        /// Runs on each peer for its own player. The push scales with nearness and needs a clear
        /// line from the blast to 1 m above the player's feet. Example at 5 m: strength 0.5,
        /// horizontal push 23 and upward push 6.5.
        /// </summary>
        private void ApplyLocalDeathExplosionKnockback(Vector3 position)
        {
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (!FlyingTVManager.IsValidLivingPlayer(player))
            {
                return;
            }

            Vector3 blastCenter = position + Vector3.up * 0.7f;
            Vector3 offset = player.transform.position - position;
            float distance = offset.magnitude;
            if (distance > DeathExplosionKnockbackRadius)
            {
                return;
            }

            if (Physics.Linecast(
                    blastCenter,
                    player.transform.position + Vector3.up * 1.0f,
                    GetWorldCollisionMask(),
                    QueryTriggerInteraction.Ignore))
            {
                return;
            }

            offset.y = 0f;
            // A player standing right on the blast point is pushed along their own facing.
            if (offset.sqrMagnitude < 0.01f)
            {
                offset = player.transform.forward;
            }

            float strength = Mathf.Clamp01(1f - distance / DeathExplosionKnockbackRadius);
            Vector3 knockback = offset.normalized * Mathf.Lerp(DeathExplosionMinKnockback, DeathExplosionMaxKnockback, strength)
                + Vector3.up * Mathf.Lerp(4f, 9f, strength);
            player.externalForces += knockback;

            if (player.playerBodyAnimator != null)
            {
                player.playerBodyAnimator.SetTrigger("Damage");
            }
        }

        /// <summary>
        /// Disables every renderer and collider under the unit, inactive ones included, so nothing
        /// of the body remains visible or solid during the despawn delay.
        /// </summary>
        private void HideDeathBody()
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                renderers[i].enabled = false;
                renderers[i].forceRenderingOff = true;
            }

            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = false;
                }
            }

            if (_bodyRigidbody != null)
            {
                _bodyRigidbody.detectCollisions = false;
            }
        }

        /// <summary>
        /// Plays on a separate object so the sound outlives the body's despawn; that object is
        /// destroyed 0.25 s after the clip ends.
        /// </summary>
        private void PlayDetachedExplosionAudio(Vector3 position)
        {
            AudioClip clip = explosionClip;
            if (clip == null)
            {
                return;
            }

            GameObject audioObject = new GameObject("FlyingTVExplosionAudio");
            audioObject.transform.position = position;
            AudioSource source = audioObject.AddComponent<AudioSource>();
            ConfigureAudioSource(source, 34f);
            ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(source, occlude: true);
            ObnoTec.Shared.CreatureAudioSetup.TransmitOneShot(source, clip, 1f);
            UnityEngine.Object.Destroy(audioObject, clip.length + 0.25f);
        }

        private IEnumerator DeathDespawnRoutine()
        {
            yield return new WaitForSeconds(DeathDespawnDelaySeconds);
            DespawnSelf();
            _deathDespawnRoutine = null;
        }

        /// <summary>
        /// Returns to roaming. Stops routines and playback, clears the target, ignores detection
        /// for the given time, and searches 52.5 m wide around the last known point, or around the
        /// TV when sweepLastKnown is false or the stored point is the zero vector.
        /// </summary>
        private void LoseAttackAggro(float ignoreDetectionSeconds, bool sweepLastKnown = true)
        {
            StopAllServerRoutines();
            StopBroadcastPlayback();
            _networkHumActive.Value = false;
            _attackLostAggroSince = -1f;
            _targetInSight = false;
            _ignoreDetectionUntil = Time.time + ignoreDetectionSeconds;

            Vector3 searchOrigin = sweepLastKnown && _lastKnownTargetPosition != Vector3.zero
                ? _lastKnownTargetPosition
                : transform.position;

            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
            SwitchToBehaviourState(StateRoaming);
            StartFacilitySearch(searchOrigin, RoamSearchWidth * 0.75f, recentre: false);
        }

        private void GiveUpAndLeave()
        {
            _attackLostAggroSince = -1f;
            _targetInSight = false;
            // StartLeave runs before the target is cleared so the away direction is still taken
            // from them.
            StartLeave(0f);
            targetPlayer = null;
        }

        /// <summary>
        /// Sends the stop RPC only if a broadcast is active, then marks it stopped.
        /// </summary>
        private void StopBroadcastPlayback()
        {
            if (!_playbackBroadcast)
            {
                return;
            }

            _playbackBroadcast = false;
            StopPlaybackClientRpc();
        }

        /// <summary>
        /// Stops the check and video coroutines and clears their flags and samples; it touches no
        /// local playback.
        /// </summary>
        private void StopAllServerRoutines()
        {
            if (_checkRoutine != null)
            {
                StopCoroutine(_checkRoutine);
                _checkRoutine = null;
            }

            if (_videoRoutine != null)
            {
                StopCoroutine(_videoRoutine);
                _videoRoutine = null;
            }

            _checkActive = false;
            _videoActive = false;
            _playerMovementSamples.Clear();
        }

        /// <summary>
        /// The hitter becomes the target. If the hunt is already under way, as judged by
        /// ShouldReseedHuntOnHit, it restarts on them; otherwise any state but attack, dead or
        /// leave turns into an attack.
        /// </summary>
        private void TriggerNonComplianceFromAttack(PlayerControllerB attacker)
        {
            if (!IsServer || isEnemyDead || !FlyingTVManager.IsValidLivingPlayer(attacker))
            {
                return;
            }

            bool wasHunting = WardenEncounterMath.ShouldReseedHuntOnHit(
                currentBehaviourStateIndex == StateAttack, attacker == targetPlayer, _hunt.Phase);

            targetPlayer = attacker;
            _lastKnownTargetPosition = attacker.transform.position;

            if (wasHunting)
            {
                RetargetHunt(attacker);
                return;
            }

            if (currentBehaviourStateIndex != StateAttack
                && currentBehaviourStateIndex != StateDead
                && currentBehaviourStateIndex != StateLeave)
            {
                StartAttack();
            }
        }

        /// <summary>
        /// Restarts the hunt from the attacker's current position and chases them at once.
        /// </summary>
        private void RetargetHunt(PlayerControllerB attacker)
        {
            _huntLastSeenPosition = attacker.transform.position;
            _hunt.Begin();
            _lastHuntTickTime = -1f;
            ChaseHuntTarget(attacker);
            Plugin.Log?.LogInfo($"[FlyingTV] Hunt: hit by player index {attacker.playerClientId}; hunting them.");
        }

        /// <summary>
        /// The hit count caps at 10; each hit also jolts the roam angle by 12–38, which shifts the
        /// idle facing and the wobble phase.
        /// </summary>
        private void RegisterDamageHit()
        {
            _damageHitCount = Mathf.Clamp(_damageHitCount + 1, 0, 10);
            _roamAngle += UnityEngine.Random.Range(12f, 38f);
        }

        private void PublishDamageStage()
        {
            int stage = WardenEncounterMath.DamageStage(_damageHitCount);
            _networkDamageStage.Value = stage;
            _networkTiltDegrees.Value = WardenEncounterMath.TiltDegrees(stage, TiltPerHitDegrees);
        }

        /// <summary>
        /// The clank and the Hit trigger play even when a kill is already queued.
        /// </summary>
        private void PlayHitFeedback()
        {
            ObnoTec.Shared.CreatureAudioSetup.TransmitOneShot(_sfxSource, hitClankClip, 1f);
            if (_hasHitTrigger && creatureAnimator != null)
            {
                creatureAnimator.SetTrigger(HitHash);
            }
        }

        /// <summary>
        /// Example: a hit at t = 10.0 freezes the unit until 10.3 and blocks new freezes until
        /// 11.8; a hit at 11.0 still does damage but does not freeze again.
        /// </summary>
        private void BeginDamageStunFreeze()
        {
            if (Time.time < _damageFreezeImmuneUntil)
            {
                return;
            }

            _damageStunUntil = Time.time + HitFreezeSeconds;
            _damageFreezeImmuneUntil = _damageStunUntil + DamageFreezeGraceSeconds;
            ApplyDamageStunFreeze();
        }

        /// <summary>
        /// Either an external stun or the short damage freeze.
        /// </summary>
        private bool IsFrozen => ObnoTec.Shared.EnemyStun.IsStunned(this) || Time.time < _damageStunUntil;

        /// <summary>
        /// Called every Update and on each new freeze. Entering the freeze records the animator
        /// speed once and pauses video; each frozen frame holds the agent and zeroes the animator
        /// speed. Leaving restores the speed, resumes video and releases the agent unless the
        /// current state keeps it parked.
        /// </summary>
        private bool ApplyDamageStunFreeze()
        {
            if (!IsFrozen)
            {
                bool wasFrozen = _damageStunFrozen;
                ClearDamageStunFreeze();
                if (wasFrozen)
                {
                    ResumeVideoAfterFreeze();
                    if (IsServer && !IsInStationaryHold())
                    {
                        ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
                    }
                }
                return false;
            }

            ObnoTec.Shared.EnemyStun.HoldAgent(this);
            if (!_damageStunFrozen)
            {
                // Floored at 0.01, so restoring the speed cannot leave the animator stopped.
                _preDamageStunAnimatorSpeed = creatureAnimator != null
                    ? Mathf.Max(0.01f, creatureAnimator.speed)
                    : 1f;
                _damageStunFrozen = true;
                PauseVideoForFreeze();
            }

            if (creatureAnimator != null)
            {
                creatureAnimator.speed = 0f;
            }

            return true;
        }

        // States in which the agent stays held after a stun ends.
        private bool IsInStationaryHold()
        {
            // Checking parks only while not following, video parks throughout, and leave parks
            // until its movement begins.
            switch (currentBehaviourStateIndex)
            {
                case StateChecking:
                    return !movingTowardsTargetPlayer;
                case StateVideo:
                    return true;
                case StateLeave:
                    return !_leaveMovementStarted;
                default:
                    return false;
            }
        }

        private void PauseVideoForFreeze()
        {
            if (_videoPlayer == null || !_videoPlayer.isPlaying)
            {
                return;
            }

            _videoPlayer.Pause();
            _videoPausedForFreeze = true;
        }

        /// <summary>
        /// Playback resumes only if the selected video is still the one playing and is prepared.
        /// </summary>
        private void ResumeVideoAfterFreeze()
        {
            if (!_videoPausedForFreeze)
            {
                return;
            }

            _videoPausedForFreeze = false;
            if (_videoPlayer != null && _selectedVideoPlaying && _videoPlayer.isPrepared)
            {
                _videoPlayer.Play();
            }
        }

        /// <summary>
        /// Shifting the end time and adding to the paused total mirror the host-side shift in
        /// PauseServerTimers.
        /// </summary>
        private void PauseLocalVideoTimers(float deltaTime)
        {
            if (!_selectedVideoPlaying)
            {
                return;
            }

            _videoFreezePausedSeconds += deltaTime;
            _localVideoEndTime += deltaTime;
        }

        private void ClearDamageStunFreeze()
        {
            if (!_damageStunFrozen)
            {
                return;
            }

            if (creatureAnimator != null)
            {
                creatureAnimator.speed = _preDamageStunAnimatorSpeed;
            }
            _damageStunFrozen = false;
        }

        /// <summary>
        /// Looping, randomized search of all nodes, not just those in sight; an unset width becomes
        /// 70 m.
        /// </summary>
        private void ConfigureSearchDefaults()
        {
            facilitySearch ??= new AISearchRoutine();
            facilitySearch.loopSearch = true;
            facilitySearch.randomized = true;
            facilitySearch.onlySearchNodesInLOS = false;
            facilitySearch.searchPrecision = RoamSearchPrecision;
            if (facilitySearch.searchWidth <= 0f)
            {
                facilitySearch.searchWidth = RoamSearchWidth;
            }
        }

        /// <summary>
        /// Starts a roaming search when none is running and the retarget time has passed,
        /// preferring a seed saved while search was unavailable.
        /// </summary>
        private void EnsureRoamingSearch()
        {
            if (!IsServer || isEnemyDead || currentBehaviourStateIndex != StateRoaming)
            {
                return;
            }

            if (facilitySearch != null && currentSearch == facilitySearch && facilitySearch.inProgress)
            {
                return;
            }

            if (Time.time < _nextRoamSearchRetargetTime)
            {
                return;
            }

            if (_hasPendingSearchSeed)
            {
                StartFacilitySearch(_pendingSearchSeed, _pendingSearchWidth, recentre: false);
            }
            else
            {
                StartFacilitySearch(transform.position, RoamSearchWidth, recentre: false);
            }
        }

        /// <summary>
        /// The width is clamped to 8–160 m. Without an agent or AI nodes the request is stored and
        /// retried 0.5 s later. Otherwise an idle search, or any search when recentre is true, is
        /// stopped before starting at the point, and the next retarget is set 3.5–7.5 s ahead.
        /// </summary>
        private void StartFacilitySearch(Vector3 start, float width, bool recentre = false)
        {
            if (!IsServer || isEnemyDead)
            {
                return;
            }

            ConfigureSearchDefaults();
            facilitySearch.searchWidth = Mathf.Clamp(width, 8f, 160f);
            facilitySearch.searchPrecision = RoamSearchPrecision;

            if (!CanUseVanillaSearch())
            {
                _pendingSearchSeed = start;
                _pendingSearchWidth = width;
                _hasPendingSearchSeed = true;
                _nextRoamSearchRetargetTime = Time.time + 0.5f;
                return;
            }

            _hasPendingSearchSeed = false;
            if (!facilitySearch.inProgress || recentre)
            {
                base.StopSearch(facilitySearch);
            }
            base.StartSearch(start, facilitySearch);
            _nextRoamSearchRetargetTime = Time.time + UnityEngine.Random.Range(
                RoamSearchRetargetMinSeconds,
                RoamSearchRetargetMaxSeconds);
        }

        private bool CanUseVanillaSearch()
        {
            return IsServer && AgentReady && allAINodes != null && allAINodes.Length > 0;
        }

        private void StopSearchIfNeeded(bool clear)
        {
            if (IsServer && currentSearch != null && currentSearch.inProgress)
            {
                base.StopSearch(currentSearch, clear);
            }
        }

        /// <summary>
        /// The roam angle drifts 0.6 per second, faster when damaged; it affects facing only when
        /// the agent is nearly still.
        /// </summary>
        private void UpdateRoamingSearch()
        {
            EnsureRoamingSearch();
            float wobbleAmount = DamageWobbleAmount;
            _roamAngle += Time.deltaTime * (0.6f + wobbleAmount * 0.45f);
            FaceTravelDirection();
        }

        /// <summary>
        /// Turns the screen toward travel when moving faster than 0.2 m/s (0.04 squared); otherwise
        /// toward a direction from half the roam angle, read as radians. Turning eases by 2.5 ×
        /// delta per frame.
        /// </summary>
        private void FaceTravelDirection()
        {
            Vector3 travelDirection = agent != null && agent.enabled ? agent.velocity : Vector3.zero;
            travelDirection.y = 0f;
            Quaternion targetRotation;
            if (travelDirection.sqrMagnitude > 0.04f)
            {
                targetRotation = FlyingTVManager.BuildScreenFacingRotation(travelDirection.normalized);
            }
            else
            {
                Vector3 fallback = new Vector3(
                    Mathf.Cos(_roamAngle * 0.5f),
                    0f,
                    Mathf.Sin(_roamAngle * 0.5f));
                targetRotation = FlyingTVManager.BuildScreenFacingRotation(fallback);
            }

            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Mathf.Clamp01(Time.deltaTime * 2.5f));
        }

        /// <summary>
        /// The cone is clamped to 10–360 degrees and halved for the base sight check; 3 is passed
        /// as its proximity awareness.
        /// </summary>
        private PlayerControllerB FindDetectedPlayer()
        {
            float detectionRange = Mathf.Max(1f, FlyingTVConfig.DetectionRange.Value);
            float coneDegrees = Mathf.Clamp(FlyingTVConfig.DetectionConeDegrees.Value, 10f, 360f);
            int lineOfSightRange = Mathf.RoundToInt(detectionRange);
            int proximityAwareness = 3;

            PlayerControllerB detected = CheckLineOfSightForPlayer(coneDegrees * 0.5f, lineOfSightRange, proximityAwareness);
            if (!FlyingTVManager.IsValidLivingPlayer(detected) || !PlayerIsTargetable(detected, false, false, true))
            {
                return null;
            }

            return detected;
        }

        /// <summary>
        /// Per-frame host movement: repairs the NavMesh position, hover height and agent settings,
        /// then roams, leaves or handles the target by state. States that need a target stop if it
        /// is invalid.
        /// </summary>
        private void UpdateServerMovement()
        {
            int state = currentBehaviourStateIndex;
            if (state == StateDead)
            {
                return;
            }

            RepairOffNavMeshIfNeeded();
            ApplyHoverHeight();
            ApplyAgentStateSettings();

            if (state == StateRoaming)
            {
                UpdateRoamingSearch();
                return;
            }

            if (state == StateLeave)
            {
                UpdateLeave();
                return;
            }

            PlayerControllerB target = targetPlayer;
            if (!FlyingTVManager.IsValidLivingPlayer(target))
            {
                return;
            }

            switch (state)
            {
                case StateApproach:
                    FaceTarget(target);
                    // The check phase starts once the target is within FollowDistance and in
                    // sight.
                    if (!_checkActive && IsWithinFollowRange(target))
                    {
                        StartCheckPhase();
                    }
                    break;
                case StateChecking:
                    FollowTargetDuringCheck(target);
                    break;
                case StateVideo:
                    TrackTargetDuringVideo(target);
                    transform.rotation = _videoHoldRotation;
                    break;
                case StateAttack:
                    // face the target while in contact, otherwise face the travel direction
                    if (_hunt.Phase == WardenHuntPhase.Chasing)
                    {
                        FaceTarget(target);
                    }
                    else
                    {
                        FaceTravelDirection();
                    }
                    break;
            }
        }

        /// <summary>
        /// True when the agent exists, is enabled and stands on the NavMesh.
        /// </summary>
        private bool AgentReady
        {
            get { return agent != null && agent.enabled && agent.isOnNavMesh; }
        }

        /// <summary>
        /// Parks the agent where it is, dropping its path and velocity; any search is stopped first
        /// so it cannot set a new destination.
        /// </summary>
        private void StopAgentForHold()
        {
            StopSearchIfNeeded(clear: false);
            if (!AgentReady)
            {
                return;
            }

            agent.isStopped = true;
            agent.ResetPath();
            agent.velocity = Vector3.zero;
        }

        /// <summary>
        /// Inside follow range the agent parks; outside it follows again, restarting only when a
        /// flag was off, and it is released if stopped.
        /// </summary>
        private void FollowTargetDuringCheck(PlayerControllerB target)
        {
            FaceTarget(target);
            if (IsWithinFollowRange(target))
            {
                if (movingTowardsTargetPlayer || moveTowardsDestination || (AgentReady && !agent.isStopped))
                {
                    movingTowardsTargetPlayer = false;
                    moveTowardsDestination = false;
                    StopAgentForHold();
                }
                return;
            }

            bool needsRestart = !movingTowardsTargetPlayer || !moveTowardsDestination;
            if (needsRestart)
            {
                movingTowardsTargetPlayer = true;
                moveTowardsDestination = true;
                SetMovingTowardsTargetPlayer(target);
            }

            if (needsRestart || (AgentReady && agent.isStopped))
            {
                ObnoTec.Shared.EnemyStun.ReleaseAgent(this);
            }
        }

        /// <summary>
        /// Flat distance only, and it also needs sight.
        /// </summary>
        private bool IsWithinFollowRange(PlayerControllerB target)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            return to.sqrMagnitude <= FollowDistance * FollowDistance && _targetInSight;
        }

        /// <summary>
        /// Keeps facing a valid target until the delay ends, then starts leave movement; later
        /// calls return at once inside BeginLeaveMovement.
        /// </summary>
        private void UpdateLeave()
        {
            if (FlyingTVManager.IsValidLivingPlayer(targetPlayer))
            {
                FaceTarget(targetPlayer);
            }

            if (Time.time < _leaveMovementStartTime)
            {
                return;
            }

            BeginLeaveMovement();
        }

        /// <summary>
        /// Horizontal reach and height gap are judged by WardenEncounterMath with StrikeReach and
        /// the 1.6 m band; the TV's feet are its position minus the live hover offset. Example:
        /// hovering 1.9 m above a floor level with the player's feet gives a height gap of 0.
        /// </summary>
        private bool IsTargetInStrikeReach(PlayerControllerB target)
        {
            if (!PlayerIsTargetable(target, false, false, true))
            {
                return false;
            }

            Vector3 selfHead = transform.position;
            Vector3 targetCenter = target.transform.position;

            // Horizontal reach vs. a vertical band that follows the live hover height
            float hoverHeight = agent != null ? agent.baseOffset : 0f;
            float selfFeet = selfHead.y - hoverHeight;
            float targetFeet = targetCenter.y;
            Vector3 toTarget = targetCenter - selfHead;
            toTarget.y = 0f;
            float flatDistance = toTarget.magnitude;
            float heightDifference = targetFeet - selfFeet;

            if (!WardenEncounterMath.IsWithinStrikeReach(
                    flatDistance, heightDifference, StrikeReach, AttackVerticalTolerance))
            {
                return false;
            }

            // Sight line checked in both directions between the TV and the target's chest
            Vector3 chest = targetCenter + Vector3.up * AttackCooldown;
            // A linecast misses a collider it starts inside, so testing both directions also
            // catches a wall that either end is touching.
            return !IsSightLineBlocked(selfHead, chest) && !IsSightLineBlocked(chest, selfHead);
        }

        /// <summary>
        /// Addressed to the target's client; the victim check is repeated here, and damage goes
        /// through that player's own controller.
        /// </summary>
        [ClientRpc]
        private void ApplyAttackDamageClientRpc(ulong targetClientId, int damage, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead)
            {
                return;
            }

            if (!VictimRpc.IsLocalVictim(targetClientId))
            {
                return;
            }

            local.DamagePlayer(damage, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning);
        }

        /// <summary>
        /// The target counts as lost when at or past loseDistance, or more than 3.2 m away and out
        /// of sight, and this must hold for loseSeconds in a row. The first losing tick only starts
        /// the timer. Example with 8 s: losing from t = 20 returns true from t = 28.
        /// </summary>
        private bool ShouldLoseAggro(PlayerControllerB target, float loseDistance, float loseSeconds)
        {
            float distance = Vector3.Distance(transform.position, target.transform.position);
            bool farAway = distance >= loseDistance;
            bool outOfChase = distance > 3.2f && !_targetInSight;

            if (!farAway && !outOfChase)
            {
                _attackLostAggroSince = -1f;
                return false;
            }

            if (_attackLostAggroSince < 0f)
            {
                _attackLostAggroSince = Time.time;
                return false;
            }

            return Time.time - _attackLostAggroSince >= loseSeconds;
        }

        /// <summary>
        /// Aims 1.4 m above the target's feet.
        /// </summary>
        private bool HasLineOfSightToTarget(PlayerControllerB target)
        {
            return !IsSightLineBlocked(
                transform.position,
                target.transform.position + Vector3.up * AttackCooldown);
        }

        /// <summary>
        /// The world mask ignores triggers, and a hit on the TV's own hierarchy is not a blocker.
        /// </summary>
        private bool IsSightLineBlocked(Vector3 from, Vector3 to)
        {
            // Hits on our own hierarchy do not block.
            return Physics.Linecast(
                from,
                to,
                out RaycastHit hit,
                GetWorldCollisionMask(),
                QueryTriggerInteraction.Ignore) && !hit.transform.IsChildOf(transform);
        }

        /// <summary>
        /// Runs on every peer: bobs and sways the visual root around its recorded base position,
        /// applies the tilt, then the greeting close-up, which can move the visual far from the
        /// body and drives the static burst and smoke suspension.
        /// </summary>
        private void TickVisualHover()
        {
            if (visualRoot == null)
            {
                return;
            }

            if (!_hasVisualBaseLocalPosition)
            {
                _visualBaseLocalPosition = visualRoot.localPosition;
                _hasVisualBaseLocalPosition = true;
            }

            if (isEnemyDead)
            {
                visualRoot.localPosition = _visualBaseLocalPosition;
                return;
            }

            float wobbleAmount = DamageWobbleAmount;
            float t = Time.time * HoverBobSpeed;
            // The bob is 0.16 m at rest and grows with damage wobble.
            float bobY = Mathf.Sin(t * 1.3f) * (HoverBobAmplitude + wobbleAmount * DamageSlowPerHit);
            float wobbleX = Mathf.Sin(t * 1.7f + _roamAngle) * wobbleAmount * 0.11f;
            visualRoot.localPosition = _visualBaseLocalPosition + new Vector3(wobbleX, bobY, 0f);

            TickTilt();

            float closeUpWeight = TickCloseUp();
            SetStaticBurst(closeUpWeight > 0f && !_selectedVideoPlaying);
            SuspendSmokeForCloseUp(closeUpWeight > 0f);
        }

        /// <summary>
        /// The tilt eases toward the replicated lean at 60 degrees per second, on top of the
        /// recorded base rotation.
        /// </summary>
        private void TickTilt()
        {
            // replicated value -> the same lean on the host and every viewer
            float targetTilt = _networkTiltDegrees.Value * _tiltSide;
            _currentTilt = Mathf.MoveTowards(_currentTilt, targetTilt, 60f * Time.deltaTime);
            visualRoot.localRotation = Quaternion.AngleAxis(_currentTilt, Vector3.forward) * _visualRootBaseLocalRotation;
        }

        // The targeted player comes from the voice RPC's shared slot, so every client renders the
        // same fly-by.
        private void BeginCloseUp(int targetSlot, AudioClip greeting)
        {
            if (!FlyingTVManager.IsValidLivingPlayer(FlyingTVManager.GetPlayer(targetSlot)))
            {
                return;
            }

            _closeUpActive = true;
            _closeUpStartTime = Time.time;
            _closeUpTargetSlot = targetSlot;
            _closeUpHoldSeconds = greeting != null
                ? Mathf.Clamp(greeting.length - 0.35f, 0.5f, 3f)
                : CloseUpFallbackHoldSeconds;
        }

        /// <summary>
        /// Shortens a running close-up when another voice line plays. During the lead-in it jumps
        /// to the matching point of the return, so the TV flies back over only the distance already
        /// covered; during the hold it ends the hold now. Example: 0.175 s in, progress is 0.5, so
        /// 0.3 s of the 0.6 s return remains.
        /// </summary>
        private void EndCloseUpEarly()
        {
            if (!_closeUpActive)
            {
                return;
            }

            float leadInSeconds = 0.35f;
            float elapsed = Time.time - _closeUpStartTime;
            if (elapsed < leadInSeconds)
            {
                float progress = elapsed / leadInSeconds;
                _closeUpHoldSeconds = 0f;
                _closeUpStartTime = Time.time - (leadInSeconds + (1f - progress) * 0.6f);
                return;
            }

            if (elapsed < leadInSeconds + _closeUpHoldSeconds)
            {
                _closeUpHoldSeconds = elapsed - leadInSeconds;
            }
        }

        /// <summary>
        /// Weight comes from CloseUpWeight over a 0.35 s lead-in, the hold and a 0.6 s return. The
        /// visual root is pulled toward a point 0.85 m from the target's camera on the TV's side
        /// horizontally, or along the camera forward. It ends when time runs out or the target is
        /// gone.
        /// </summary>
        private float TickCloseUp()
        {
            if (!_closeUpActive)
            {
                return 0f;
            }

            float elapsed = Time.time - _closeUpStartTime;
            float leadInSeconds = 0.35f;
            float returnSeconds = 0.6f;
            PlayerControllerB target = FlyingTVManager.GetPlayer(_closeUpTargetSlot);
            if (elapsed >= leadInSeconds + _closeUpHoldSeconds + returnSeconds
                || !FlyingTVManager.IsValidLivingPlayer(target) || target.gameplayCamera == null)
            {
                _closeUpActive = false;
                return 0f;
            }

            float weight = WardenEncounterMath.CloseUpWeight(
                elapsed, leadInSeconds, _closeUpHoldSeconds, returnSeconds);
            if (weight <= 0f)
            {
                return 0f;
            }

            // hover a fixed stand-off in front of the target's eyes
            Transform eye = target.gameplayCamera.transform;
            Vector3 eyePosition = eye.position;
            Vector3 targetPoint = eyePosition
                + FlyingTVManager.FlatDirection(transform.position - eyePosition, eye.forward) * 0.85f;
            visualRoot.position = Vector3.Lerp(visualRoot.position, targetPoint, weight);

            return weight;
        }

        /// <summary>
        /// During the close-up over static, emission rises and the static runs at double speed.
        /// </summary>
        private void SetStaticBurst(bool active)
        {
            if (active == _staticBurstActive)
            {
                return;
            }

            _staticBurstActive = active;
            ApplyScreenEmission();
        }

        /// <summary>
        /// Smoke is hidden during the close-up and restored to the current stage afterwards.
        /// </summary>
        private void SuspendSmokeForCloseUp(bool suspend)
        {
            if (suspend == _smokeSuspendedForCloseUp)
            {
                return;
            }

            _smokeSuspendedForCloseUp = suspend;
            if (_damageVisual != null)
            {
                _damageVisual.SetStage(suspend ? 0 : _appliedDamageStage);
            }
        }

        /// <summary>
        /// Applied on every peer when the replicated stage changes; the smoke visual waits while
        /// the close-up suspends it.
        /// </summary>
        private void ApplyReplicatedDamageStage()
        {
            int stage = _networkDamageStage.Value;
            if (stage == _appliedDamageStage)
            {
                return;
            }

            _appliedDamageStage = stage;
            if (_damageVisual != null && !_smokeSuspendedForCloseUp)
            {
                _damageVisual.SetStage(stage);
            }

            if (_hasDamageStageParameter && creatureAnimator != null)
            {
                creatureAnimator.SetInteger(DamageStageHash, stage);
            }

            UpdateSmokeLoop(stage);
        }

        /// <summary>
        /// Uses the game's combined mask when available, else Default plus whichever of Room,
        /// MapProps and Colliders exist.
        /// </summary>
        private static int GetWorldCollisionMask()
        {
            if (StartOfRound.Instance != null)
            {
                return StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            }

            int mask = LayerMask.GetMask("Default");
            AddLayerToMask(ref mask, "Room");
            AddLayerToMask(ref mask, "MapProps");
            AddLayerToMask(ref mask, "Colliders");
            return mask;
        }

        private static void AddLayerToMask(ref int mask, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0)
            {
                mask |= 1 << layer;
            }
        }

        /// <summary>
        /// Rotates the body so its screen side, which need not be transform.forward, turns toward
        /// the target on the flat, easing by 8 × delta per frame.
        /// </summary>
        private void FaceTarget(PlayerControllerB target)
        {
            if (target == null)
            {
                return;
            }

            // The zero-length fallbacks keep FromToRotation from getting an empty vector.
            Vector3 toTarget = target.transform.position + Vector3.up * AttackCooldown - transform.position;
            if (toTarget.sqrMagnitude < 0.001f)
            {
                toTarget = transform.forward;
            }

            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.001f)
            {
                toTarget = transform.forward;
            }

            Vector3 screenSide = GetCurrentScreenSideDirection();
            if (screenSide.sqrMagnitude < 0.001f)
            {
                screenSide = transform.forward;
            }

            Quaternion targetRotation = Quaternion.FromToRotation(screenSide.normalized, toTarget.normalized) * transform.rotation;
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Mathf.Clamp01(Time.deltaTime * 8f));
        }

        /// <summary>
        /// Turns the video hold rotation toward the target by at most VideoTrackDegreesPerSecond; 0
        /// turns tracking off.
        /// </summary>
        private void TrackTargetDuringVideo(PlayerControllerB target)
        {
            float trackSpeed = VideoTrackDegreesPerSecond;
            Vector3 toTarget = target.transform.position - transform.position;
            toTarget.y = 0f;

            if (trackSpeed <= 0f || toTarget.sqrMagnitude < 0.001f)
            {
                return;
            }

            float desiredYaw = FlyingTVManager.BuildScreenFacingRotation(toTarget).eulerAngles.y;
            float currentYaw = _videoHoldRotation.eulerAngles.y;
            float nextYaw = WardenEncounterMath.SlewYaw(currentYaw, desiredYaw, trackSpeed, Time.deltaTime);
            // Applies only the yaw change around world up, so the hold's other axes are kept.
            _videoHoldRotation = Quaternion.AngleAxis(Mathf.DeltaAngle(currentYaw, nextYaw), Vector3.up) * _videoHoldRotation;
        }

        /// <summary>
        /// Flat screen facing; a nearly vertical screen, whose flat length is 0.05 or less, falls
        /// back to forward.
        /// </summary>
        private Vector3 GetCurrentScreenSideDirection()
        {
            Vector3 screenFacing = FlyingTVManager.GetScreenFacingDirection(transform);
            screenFacing.y = 0f;
            if (screenFacing.sqrMagnitude > 0.0025f)
            {
                return screenFacing.normalized;
            }

            return transform.forward;
        }

        /// <summary>
        /// Measured from the player's camera, or their body without one, to the screen's bounds
        /// centre.
        /// </summary>
        private bool IsPlayerLookingAwayFromTV(PlayerControllerB player, WardenGazePhase phase)
        {
            if (player == null)
            {
                return false;
            }

            Transform eye = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            Vector3 toTv = (screenRenderer != null ? screenRenderer.bounds.center : transform.position + Vector3.up * 0.5f) - eye.position;
            Vector3 look = eye.forward;
            return WardenEncounterMath.IsLookingAway(
                phase, look.x, look.y, look.z, toTv.x, toTv.y, toTv.z,
                TurnAwayAngleThreshold, VideoGazeAngleThreshold);
        }

        /// <summary>
        /// During the video, noncompliance is being farther than VideoNoncomplianceDistance or
        /// looking away; nothing is judged before the enable time.
        /// </summary>
        private bool TickVideoCompliance(PlayerControllerB player)
        {
            if (!FlyingTVManager.IsValidLivingPlayer(player) || Time.time < _serverNoncomplianceEnableTime)
            {
                return false;
            }

            float distance = Vector3.Distance(player.transform.position, transform.position);
            bool lookingAway = IsPlayerLookingAwayFromTV(player, WardenGazePhase.Video);

            WardenComplianceEvent verdict = _complianceGate.Tick(TakeComplianceTickSeconds(),
                distance > VideoNoncomplianceDistance || lookingAway,
                sustainSeconds: VideoNoncomplianceSustainSeconds,
                graceSeconds: WarningGraceSeconds);

            return ApplyComplianceEvent(verdict, "Video", distance, lookingAway);
        }

        /// <summary>
        /// Time since the last compliance tick; the first tick of a phase returns 0.
        /// </summary>
        private float TakeComplianceTickSeconds()
        {
            float now = Time.time;
            float dt = _lastComplianceTickTime < 0f ? 0f : now - _lastComplianceTickTime;
            _lastComplianceTickTime = now;
            return dt;
        }

        /// <summary>
        /// Logs the hold only once per video phase.
        /// </summary>
        private bool HoldVideoEndForInfraction()
        {
            bool hold = WardenEncounterMath.HoldsVideoCompletion(
                _complianceGate.InfractionPending, Time.time - _serverVideoEndTime,
                VideoNoncomplianceSustainSeconds, WarningGraceSeconds, VideoMonitorIntervalSeconds);
            if (hold && !_videoEndHoldLogged)
            {
                _videoEndHoldLogged = true;
                Plugin.Log?.LogInfo($"[FlyingTV] Video ended with an infraction pending; holding the departure up to " +
                    $"{VideoNoncomplianceSustainSeconds + WarningGraceSeconds:0.0} s for it to resolve.");
            }
            return hold;
        }

        // Presentation hooks for the compliance gate: one warning voice line, a louder repeat, and
        // the attack when the target turns hostile. Returns true exactly when the encounter ends in an attack.
        private bool ApplyComplianceEvent(WardenComplianceEvent verdict, string phase,
            float distance, bool outsideViewCone)
        {
            switch (verdict)
            {
                case WardenComplianceEvent.Warn:
                    Plugin.Log?.LogInfo($"[FlyingTV] {phase} noncompliance: distance={distance:0.0}m " +
                        $"(limit {VideoNoncomplianceDistance:0.0}m), outsideViewCone={outsideViewCone}; " +
                        $"warning, {WarningGraceSeconds:0.0} s to comply.");
                    PlayVoiceLine(VoiceStay);
                    return false;

                case WardenComplianceEvent.RepeatWarn:
                    // the louder repeat is skipped while the first "stay" line is still playing
                    if (GetCurrentVoiceRemainingSeconds() > 0f)
                    {
                        Plugin.Log?.LogInfo($"[FlyingTV] {phase}: first \"stay\" still playing at mid-grace; louder repeat skipped.");
                        return false;
                    }
                    PlayVoiceLine(VoiceStayRepeat);
                    return false;

                case WardenComplianceEvent.Cancel:
                    Plugin.Log?.LogInfo($"[FlyingTV] {phase}: target complied within the warning grace; warning cancelled.");
                    return false;

                case WardenComplianceEvent.Reoffend:
                    Plugin.Log?.LogInfo($"[FlyingTV] {phase} noncompliance after this encounter's one warning: distance={distance:0.0}m " +
                        $"(limit {VideoNoncomplianceDistance:0.0}m), outsideViewCone={outsideViewCone}; turning hostile without a warning.");
                    return true;

                case WardenComplianceEvent.Attack:
                    Plugin.Log?.LogInfo($"[FlyingTV] {phase} noncompliance outlasted the warning: distance={distance:0.0}m " +
                        $"(limit {VideoNoncomplianceDistance:0.0}m), outsideViewCone={outsideViewCone}; turning hostile.");
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The compliance line plays, and leaving waits until it ends plus 0.15 s.
        /// </summary>
        private void CompleteVideoAndLeave()
        {
            if (!IsServer || isEnemyDead || currentBehaviourStateIndex != StateVideo)
            {
                return;
            }

            _videoActive = false;
            StopBroadcastPlayback();
            PlayVoiceLine(VoiceCompliance);
            float compliantCloseSeconds = GetCurrentVoiceRemainingSeconds();
            StartLeave(compliantCloseSeconds);
        }

        /// <summary>
        /// Moving is forced true in approach, attack and leave; otherwise it follows measured speed
        /// over 0.2 m/s.
        /// </summary>
        private void UpdateAnimation()
        {
            if (creatureAnimator == null || !_hasMovingParameter)
            {
                return;
            }

            float speed = (transform.position - _lastPosition).magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            bool moving = currentBehaviourStateIndex == StateApproach
                          || currentBehaviourStateIndex == StateAttack
                          || currentBehaviourStateIndex == StateLeave
                          || speed > 0.2f;

            creatureAnimator.SetBool(MovingHash, moving);
            _lastPosition = transform.position;
        }

        /// <summary>
        /// Host side. The clip and start time are recorded even when null, and later
        /// voice-remaining checks read them. A missing non-greeting clip sends nothing; a greeting
        /// is sent regardless, so clients still run the close-up.
        /// </summary>
        private void PlayVoiceLine(int voiceId)
        {
            AudioClip clip = ResolveVoiceClip(voiceId);
            _lastVoiceClip = clip;
            _lastVoiceStartTime = Time.time;

            if (clip == null && voiceId != VoiceGreeting)
            {
                return;
            }

            SyncTargetSlot();
            PlayVoiceClientRpc(voiceId, _networkTargetSlot.Value);
        }

        /// <summary>
        /// On every peer: plays the line, then a greeting starts the close-up on the given slot
        /// while any other line cuts it short.
        /// </summary>
        [ClientRpc]
        private void PlayVoiceClientRpc(int voiceId, int targetSlot)
        {
            AudioClip clip = ResolveVoiceClip(voiceId);
            PlayVoiceClip(clip, ResolveVoiceVolume(voiceId));

            if (voiceId == VoiceGreeting)
            {
                BeginCloseUp(targetSlot, clip);
            }
            else
            {
                EndCloseUpEarly();
            }
        }

        private AudioClip ResolveVoiceClip(int voiceId)
        {
            switch (voiceId)
            {
                case VoiceGreeting:
                    return greetingsClip;
                case VoiceNoncompliance:
                    return noncomplianceClip;
                case VoiceCompliance:
                    return complianceClip;
                case VoiceStay:
                case VoiceStayRepeat:
                    // Both stay lines fall back to the noncompliance clip.
                    return stayClip != null ? stayClip : noncomplianceClip;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The first stay warning plays at half volume; the repeat plays at full volume.
        /// </summary>
        private static float ResolveVoiceVolume(int voiceId)
        {
            switch (voiceId)
            {
                case VoiceStay: return 0.5f;
                case VoiceStayRepeat: return 1f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Stops any line in progress, so lines never overlap.
        /// </summary>
        private void PlayVoiceClip(AudioClip clip, float volume)
        {
            if (_voiceSource == null || clip == null || isEnemyDead)
            {
                return;
            }

            _voiceSource.Stop();
            ObnoTec.Shared.CreatureAudioSetup.TransmitOneShot(_voiceSource, clip, volume);
        }

        /// <summary>
        /// Example: a 3 s clip started 1 s ago gives 2.15 s; once the clip has ended the result is
        /// 0, with no pad.
        /// </summary>
        private float GetCurrentVoiceRemainingSeconds()
        {
            if (_lastVoiceClip == null)
            {
                return 0f;
            }

            float elapsed = Mathf.Max(0f, Time.time - _lastVoiceStartTime);
            float remaining = _lastVoiceClip.length - elapsed;
            if (remaining <= 0f)
            {
                return 0f;
            }

            return remaining + VoiceToVideoGapSeconds;
        }

        /// <summary>
        /// Called every Update; writes the volume only when the configured value changed, and
        /// restarts the loop if it stopped.
        /// </summary>
        private void EnsurePropellerLoopPlaying()
        {
            if (_propellerSource == null)
            {
                return;
            }

            if (propellerLoopClip == null)
            {
                propellerLoopClip = Plugin.PropellerClip;
            }

            if (propellerLoopClip == null)
            {
                return;
            }

            float desired = FlyingTVConfig.PropellerVolume != null
                ? Mathf.Clamp01(FlyingTVConfig.PropellerVolume.Value)
                : 0.65f;
            if (desired != _appliedPropellerVolume)
            {
                _appliedPropellerVolume = desired;
                _propellerSource.volume = desired;
            }

            if (_propellerSource.clip != propellerLoopClip)
            {
                _propellerSource.clip = propellerLoopClip;
                _propellerSource.loop = true;
            }

            if (!_propellerSource.isPlaying)
            {
                _propellerSource.Play();
            }
        }

        private void StopPropellerLoop()
        {
            if (_propellerSource != null)
            {
                _propellerSource.Stop();
            }
        }

        /// <summary>
        /// Follows the replicated hum flag, playing at 0.25 volume during the video phase.
        /// </summary>
        private void UpdateHumLoop()
        {
            if (_humSource == null)
            {
                return;
            }

            if (!_networkHumActive.Value || idleHumClip == null)
            {
                if (_humSource.isPlaying)
                {
                    _humSource.Stop();
                }
                return;
            }

            if (_humSource.clip != idleHumClip)
            {
                _humSource.clip = idleHumClip;
                _humSource.loop = true;
                _humSource.volume = 0.25f;
            }

            if (!_humSource.isPlaying)
            {
                _humSource.Play();
            }
        }

        private void StopHumLoop()
        {
            if (_humSource != null)
            {
                _humSource.Stop();
            }
        }

        /// <summary>
        /// Stage 0 silences the smoke; otherwise the volume comes from SmokeLoopVolume for that
        /// stage.
        /// </summary>
        private void UpdateSmokeLoop(int stage)
        {
            if (_smokeSource == null)
            {
                return;
            }

            if (stage < 1 || smokeLoopClip == null)
            {
                _smokeSource.Stop();
                return;
            }

            _smokeSource.volume = WardenEncounterMath.SmokeLoopVolume(stage);

            if (_smokeSource.clip != smokeLoopClip)
            {
                _smokeSource.clip = smokeLoopClip;
                _smokeSource.loop = true;
            }

            if (!_smokeSource.isPlaying)
            {
                _smokeSource.Play();
            }
        }

        private void StopSmokeLoop()
        {
            if (_smokeSource != null)
            {
                _smokeSource.Stop();
            }
        }

        /// <summary>
        /// Starts resolving the link on every peer at spawn; the task is not kept here, and later
        /// ResolveAsync calls use the same link.
        /// </summary>
        [ClientRpc]
        private void PrefetchYoutubePlaybackClientRpc(string youtubeUrl)
        {
            if (YoutubeVideoResolver.IsYoutubeUrl(youtubeUrl))
            {
                YoutubeVideoResolver.ResolveAsync(youtubeUrl);
            }
        }

        /// <summary>
        /// Runs on every peer, host included. The name and duration are stored either way, but
        /// playback starts only if none is already running.
        /// </summary>
        [ClientRpc]
        private void StartPlaybackClientRpc(string videoName, float durationSeconds, double playbackStartServerTime)
        {
            _videoName = videoName ?? string.Empty;
            _forcedDurationSeconds = Mathf.Max(0f, durationSeconds);

            if (_selectedVideoPlaying)
            {
                return;
            }

            ResolveReferences();
            _selectedVideoPlaying = true;
            _videoFreezePausedSeconds = 0f;
            _videoPausedForFreeze = false;

            if (YoutubeVideoResolver.IsYoutubeUrl(videoName))
            {
                StartYoutubeVideoPlayback(videoName, _forcedDurationSeconds, playbackStartServerTime);
                return;
            }

            string videoLocation = ResolveVideoLocation(videoName);
            StartVideoPlayback(videoLocation, loop: false, playAudio: true, selectedVideo: true,
                _forcedDurationSeconds, playbackStartServerTime);
        }

        /// <summary>
        /// Any earlier playback coroutine and player are stopped before resolution begins.
        /// </summary>
        private void StartYoutubeVideoPlayback(string youtubeUrl, float durationSeconds, double playbackStartServerTime)
        {
            if (_playbackRoutine != null)
            {
                StopCoroutine(_playbackRoutine);
                _playbackRoutine = null;
            }

            StopVideoPlayer();
            _playbackRoutine = StartCoroutine(ResolveAndStartYoutubePlayback(
                youtubeUrl,
                durationSeconds,
                playbackStartServerTime));
        }

        /// <summary>
        /// Waits up to 90 s of real time for the link to resolve, then plays the video stream. A
        /// timeout, fault or cancel passes a null location, which PrepareAndPlayVideo treats as a
        /// failed selected video.
        /// </summary>
        private IEnumerator ResolveAndStartYoutubePlayback(string youtubeUrl, float durationSeconds, double playbackStartServerTime)
        {
            Task<YoutubeVideoStreams> resolutionTask = YoutubeVideoResolver.ResolveAsync(youtubeUrl);
            float resolutionDeadline = Time.realtimeSinceStartup + YoutubeResolutionTimeoutSeconds;

            while (!resolutionTask.IsCompleted && _selectedVideoPlaying && !_destroying && !isEnemyDead
                   && Time.realtimeSinceStartup < resolutionDeadline)
            {
                yield return null;
            }

            if (!_selectedVideoPlaying || _destroying || isEnemyDead)
            {
                _playbackRoutine = null;
                yield break;
            }

            YoutubeVideoStreams streams = null;
            if (!resolutionTask.IsCompleted)
            {
                Plugin.Log?.LogWarning("[FlyingTV] Local YouTube resolution timed out; showing the fallback screen.");
            }
            else if (!resolutionTask.IsCanceled && !resolutionTask.IsFaulted)
            {
                streams = resolutionTask.Result;
            }

            _playbackRoutine = null;
            StartVideoPlayback(
                streams?.VideoUrl,
                loop: false,
                playAudio: true,
                selectedVideo: true,
                durationSeconds: durationSeconds,
                playbackStartServerTime: playbackStartServerTime);
        }

        [ClientRpc]
        private void StopPlaybackClientRpc()
        {
            StopLocalPlayback(resumeStatic: true);
        }

        /// <summary>
        /// Accepted only from the target's client, so reports from other clients cannot end the
        /// phase.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SelectedPlaybackFinishedServerRpc(ServerRpcParams rpcParams = default)
        {
            if (IsReportFromTarget(rpcParams))
            {
                RequestVideoCompletion();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void SelectedPlaybackFailedServerRpc(ServerRpcParams rpcParams = default)
        {
            if (IsReportFromTarget(rpcParams))
            {
                ShortenVideoToFallback();
            }
        }

        private bool IsReportFromTarget(ServerRpcParams rpcParams)
        {
            return targetPlayer != null
                && rpcParams.Receive.SenderClientId == targetPlayer.actualClientId;
        }

        /// <summary>
        /// Only pulls the end earlier, never later.
        /// </summary>
        private void RequestVideoCompletion()
        {
            if (!IsServer || isEnemyDead || !_videoActive || currentBehaviourStateIndex != StateVideo)
            {
                return;
            }

            if (_serverVideoEndTime > Time.time)
            {
                _serverVideoEndTime = Time.time;
            }
        }

        /// <summary>
        /// Caps the remaining time at 10 s. Example at now = 100: an end of 400 becomes 110, an end
        /// of 105 stays, and an end already passed becomes 110.
        /// </summary>
        private void ShortenVideoToFallback()
        {
            if (!IsServer || isEnemyDead || !_videoActive || currentBehaviourStateIndex != StateVideo)
            {
                return;
            }

            const float fallbackSeconds = 10f;
            float fallbackEnd = Time.time + fallbackSeconds;
            if (_serverVideoEndTime <= Time.time || _serverVideoEndTime > fallbackEnd)
            {
                _serverVideoEndTime = fallbackEnd;
            }

            Plugin.Log?.LogWarning($"[FlyingTV] Selected video failed for the target; showing animated static for {fallbackSeconds:0} seconds before leaving.");
        }

        /// <summary>
        /// Not started while the selected video plays or after death; it resumes at the current
        /// frame index.
        /// </summary>
        private void StartStaticPlayback()
        {
            if (_destroying || isEnemyDead || _selectedVideoPlaying)
            {
                return;
            }

            ResolveReferences();
            StopVideoPlayer();
            EnsureScreenMaterial();
            ApplyTextureToScreen(EnsureStaticFrames()[_staticFrameIndex]);
            _staticPlaying = true;
            _nextStaticFrameTime = Time.unscaledTime + StaticFrameIntervalSeconds;
            Plugin.Log?.LogInfo("[FlyingTV] Started procedural animated static playback.");
        }

        /// <summary>
        /// Replaces any running playback and leases the location for a selected video before
        /// preparing it.
        /// </summary>
        private void StartVideoPlayback(string videoLocation, bool loop, bool playAudio, bool selectedVideo, float durationSeconds, double playbackStartServerTime)
        {
            if (_destroying || isEnemyDead)
            {
                return;
            }

            if (_playbackRoutine != null)
            {
                StopCoroutine(_playbackRoutine);
                _playbackRoutine = null;
            }

            StopVideoPlayer();
            if (selectedVideo && YoutubeVideoResolver.AcquireVideoLease(videoLocation))
            {
                _leasedVideoPath = videoLocation;
            }
            _playbackRoutine = StartCoroutine(PrepareAndPlayVideo(videoLocation, loop, playAudio, selectedVideo, durationSeconds, playbackStartServerTime));
        }

        /// <summary>
        /// Checks the source, sets the player to render into the screen texture, and prepares it
        /// within 20 s of real time. It then sizes the render texture to the video, waits for the
        /// shared start, seeks by any lateness and plays. For a selected video with a duration, it
        /// finishes when the local end time passes.
        /// </summary>
        private IEnumerator PrepareAndPlayVideo(string videoLocation, bool loop, bool playAudio, bool selectedVideo, float durationSeconds, double playbackStartServerTime)
        {
            EnsureScreenMaterial();

            bool isRemote = IsVideoUrl(videoLocation);
            // A missing local file fails without trying the player.
            if (string.IsNullOrEmpty(videoLocation) || (!isRemote && !File.Exists(videoLocation)))
            {
                if (selectedVideo)
                {
                    _playbackRoutine = null;
                    HandleSelectedVideoFailed();
                }
                else
                {
                    ShowFallbackTexture();
                    _playbackRoutine = null;
                }
                yield break;
            }

            _videoPlayer = gameObject.GetComponent<VideoPlayer>();
            if (_videoPlayer == null)
            {
                _videoPlayer = gameObject.AddComponent<VideoPlayer>();
            }

            _videoPlayer.playOnAwake = false;
            _videoPlayer.waitForFirstFrame = true;
            _videoPlayer.skipOnDrop = true;
            _videoPlayer.aspectRatio = VideoAspectRatio.Stretch;
            _videoPlayer.isLooping = loop;
            _videoPlayer.source = VideoSource.Url;
            // Local paths are turned into file URIs for the URL source.
            _videoPlayer.url = isRemote ? videoLocation : new Uri(videoLocation).AbsoluteUri;

            const int requestedWidth = 1024;
            const int requestedHeight = 576;
            const uint maxTextureSize = 2048u;

            _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            _videoPlayer.targetTexture = _renderTexture;
            _videoPlayer.audioOutputMode = playAudio ? VideoAudioOutputMode.AudioSource : VideoAudioOutputMode.None;
            _videoPlayer.controlledAudioTrackCount = playAudio ? (ushort)1 : (ushort)0;
            if (playAudio)
            {
                _videoPlayer.SetTargetAudioSource(0, videoAudioSource);
            }

            // Removing before adding keeps a reused player from gaining duplicate handlers.
            _videoPlayer.loopPointReached -= OnVideoLoopPointReached;
            _videoPlayer.loopPointReached += OnVideoLoopPointReached;
            _videoPlayer.errorReceived -= OnVideoErrorReceived;
            _videoPlayer.errorReceived += OnVideoErrorReceived;

            _videoPlayer.Prepare();
            float prepareDeadline = Time.realtimeSinceStartup + VideoPrepareTimeoutSeconds;
            while (!_videoPlayer.isPrepared && Time.realtimeSinceStartup < prepareDeadline)
            {
                yield return null;
            }

            if (!_videoPlayer.isPrepared)
            {
                Plugin.Log?.LogWarning($"[FlyingTV] Video failed to prepare within {VideoPrepareTimeoutSeconds:0} seconds: " + GetSafeVideoLocationLabel(videoLocation));
                if (selectedVideo)
                {
                    _playbackRoutine = null;
                    HandleSelectedVideoFailed();
                }
                else
                {
                    ShowFallbackTexture();
                    _playbackRoutine = null;
                }
                yield break;
            }

            // The render size follows the video, capped at 2048, with 1024 × 576 when the size is
            // unknown.
            int width = _videoPlayer.width > 0 ? (int)Math.Min(_videoPlayer.width, maxTextureSize) : requestedWidth;
            int height = _videoPlayer.height > 0 ? (int)Math.Min(_videoPlayer.height, maxTextureSize) : requestedHeight;
            EnsureRenderTexture(width, height);

            _videoPlayer.targetTexture = _renderTexture;

            double playbackOffsetSeconds = 0d;
            // Selected playback waits for server time to reach the start plus any freeze time,
            // then starts late by however far it overshot.
            if (selectedVideo && playbackStartServerTime > 0d)
            {
                while (_selectedVideoPlaying
                       && (IsFrozen || GetSynchronizedServerTime()
                           < playbackStartServerTime + _videoFreezePausedSeconds))
                {
                    yield return null;
                }
                if (!_selectedVideoPlaying)
                {
                    yield break;
                }
                playbackOffsetSeconds = Math.Max(
                    0d,
                    GetSynchronizedServerTime() - playbackStartServerTime - _videoFreezePausedSeconds);

                // Joining after the whole duration has passed finishes at once.
                if (durationSeconds > 0f && playbackOffsetSeconds >= durationSeconds)
                {
                    _playbackRoutine = null;
                    HandleSelectedVideoFinished();
                    yield break;
                }

                SeekPreparedPlayer(_videoPlayer, playbackOffsetSeconds);
            }

            StopStaticPlayback();
            ApplyTextureToScreen(_renderTexture);
            _videoPlayer.Play();
            Plugin.Log?.LogInfo($"[FlyingTV] Video render target resized to {_renderTexture.width}x{_renderTexture.height}.");
            Plugin.Log?.LogInfo(selectedVideo
                ? "[FlyingTV] Started selected video playback with picture and audio."
                : "[FlyingTV] Started local video playback.");

            if (selectedVideo && durationSeconds > 0f)
            {
                // Example: a 60 s duration joined 2 s late leaves 58 s.
                _localVideoEndTime = Time.time + Mathf.Max(0f, durationSeconds - (float)playbackOffsetSeconds);
                while (_selectedVideoPlaying && (IsFrozen || Time.time < _localVideoEndTime))
                {
                    yield return null;
                }

                if (!_selectedVideoPlaying)
                {
                    yield break;
                }

                _playbackRoutine = null;
                HandleSelectedVideoFinished();
            }
            else
            {
                _playbackRoutine = null;
            }
        }

        /// <summary>
        /// Skips offsets of 50 ms or less and keeps seeks 50 ms short of the end.
        /// </summary>
        private static void SeekPreparedPlayer(VideoPlayer player, double playbackOffsetSeconds)
        {
            if (player == null || !player.isPrepared || playbackOffsetSeconds <= 0.05d || !player.canSetTime)
            {
                return;
            }

            double targetTime = playbackOffsetSeconds;
            if (player.length > 0d)
            {
                targetTime = Math.Min(targetTime, Math.Max(0d, player.length - 0.05d));
            }

            player.time = targetTime;
        }

        /// <summary>
        /// Logs only the scheme and host of web links, or the bare file name.
        /// </summary>
        private static string GetSafeVideoLocationLabel(string videoLocation)
        {
            if (string.IsNullOrWhiteSpace(videoLocation))
            {
                return "no media source";
            }

            if (Uri.TryCreate(videoLocation, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return uri.Scheme + "://" + uri.IdnHost + "/...";
            }

            string fileName = Path.GetFileName(videoLocation);
            return string.IsNullOrEmpty(fileName) ? "local media file" : fileName;
        }

        private static string GetSafeVideoError(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "no decoder diagnostic was returned";
            }

            // Unity can include the resolved signed URL or local path in native diagnostics.
            string safe = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (safe.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "the decoder reported an HTTP media failure (signed URL omitted)";
            }

            return safe.Length > 300 ? safe.Substring(0, 300) + "..." : safe;
        }

        /// <summary>
        /// Without a network manager it falls back to real time since startup, which peers do not
        /// share.
        /// </summary>
        private static double GetSynchronizedServerTime()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null ? manager.ServerTime.Time : Time.realtimeSinceStartup;
        }

        private void OnVideoLoopPointReached(VideoPlayer source)
        {
            if (_selectedVideoPlaying)
            {
                HandleSelectedVideoFinished();
            }
        }

        /// <summary>
        /// A failed selected video goes through the failure report; any other video falls back to
        /// the static fallback image.
        /// </summary>
        private void OnVideoErrorReceived(VideoPlayer source, string message)
        {
            Plugin.Log?.LogWarning("[FlyingTV] Video error: " + GetSafeVideoError(message));
            if (_selectedVideoPlaying)
            {
                HandleSelectedVideoFailed();
            }
            else
            {
                StopVideoPlayer();
                ShowFallbackTexture();
            }
        }

        /// <summary>
        /// Every peer returns to static; only the target reports completion, directly on the host
        /// or by server RPC.
        /// </summary>
        private void HandleSelectedVideoFinished()
        {
            if (!_selectedVideoPlaying)
            {
                return;
            }

            _selectedVideoPlaying = false;
            StopVideoPlayer();
            StartStaticPlayback();

            if (!LocalPlayerIsTarget())
            {
                return;
            }

            if (IsServer)
            {
                RequestVideoCompletion();
            }
            else if (IsSpawned)
            {
                SelectedPlaybackFinishedServerRpc();
            }
        }

        /// <summary>
        /// Same routing as the finish handler, but the host shortens the video to the fallback
        /// time.
        /// </summary>
        private void HandleSelectedVideoFailed()
        {
            if (!_selectedVideoPlaying)
            {
                return;
            }

            _selectedVideoPlaying = false;
            StopVideoPlayer();
            StartStaticPlayback();

            if (!LocalPlayerIsTarget())
            {
                return;
            }

            if (IsServer)
            {
                ShortenVideoToFallback();
            }
            else if (IsSpawned)
            {
                SelectedPlaybackFailedServerRpc();
            }
        }

        private void StopLocalPlayback(bool resumeStatic)
        {
            _selectedVideoPlaying = false;
            StopVideoPlayer();
            StopStaticPlayback();

            if (resumeStatic)
            {
                StartStaticPlayback();
            }
        }

        /// <summary>
        /// Stops the coroutine, unhooks events, stops the player and the video audio, and releases
        /// the lease; the player component is kept for reuse.
        /// </summary>
        private void StopVideoPlayer()
        {
            if (_playbackRoutine != null)
            {
                StopCoroutine(_playbackRoutine);
                _playbackRoutine = null;
            }

            if (_videoPlayer != null)
            {
                _videoPlayer.loopPointReached -= OnVideoLoopPointReached;
                _videoPlayer.errorReceived -= OnVideoErrorReceived;
                _videoPlayer.Stop();
            }
            _videoPausedForFreeze = false;

            if (_leasedVideoPath != null)
            {
                YoutubeVideoResolver.ReleaseVideoLease(_leasedVideoPath);
                _leasedVideoPath = null;
            }

            if (videoAudioSource != null)
            {
                videoAudioSource.Stop();
            }
        }

        /// <summary>
        /// Stops playback without restarting static, then frees the render texture and the runtime
        /// materials and textures.
        /// </summary>
        private void CleanupVideoResources()
        {
            StopLocalPlayback(resumeStatic: false);

            if (_renderTexture != null)
            {
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
                _renderTexture = null;
            }

            if (_screenMaterial != null)
            {
                UnityEngine.Object.Destroy(_screenMaterial);
                _screenMaterial = null;
                _screenMaterialIndex = -1;
            }

            if (_screenBlankMaterial != null)
            {
                UnityEngine.Object.Destroy(_screenBlankMaterial);
                _screenBlankMaterial = null;
            }

            if (_fallbackTexture != null)
            {
                UnityEngine.Object.Destroy(_fallbackTexture);
                _fallbackTexture = null;
            }
        }

        /// <summary>
        /// Builds one runtime material from the first target's original material, or the screen
        /// renderer's. Once only, it assigns that material to every target, blanks the original
        /// screen surfaces and checks that an embedded target exists.
        /// </summary>
        private void EnsureScreenMaterial()
        {
            if (!_screenTargetsCollected)
            {
                CollectScreenMaterialTargets();
            }

            if (_screenMaterial == null)
            {
                Material source = null;
                if (_screenMaterialTargets.Count > 0)
                {
                    ScreenMaterialTarget target = _screenMaterialTargets[0];
                    Material[] materials = target.Renderer != null ? target.Renderer.sharedMaterials : null;
                    if (materials != null && target.MaterialIndex >= 0 && target.MaterialIndex < materials.Length)
                    {
                        source = materials[target.MaterialIndex];
                    }
                }
                else if (screenRenderer != null)
                {
                    Material[] materials = screenRenderer.sharedMaterials;
                    if (materials != null && materials.Length > 0)
                    {
                        _screenMaterialIndex = ResolveScreenMaterialIndex(materials, _screenMaterialIndex);
                        source = materials[_screenMaterialIndex] != null
                            ? materials[_screenMaterialIndex]
                            : screenRenderer.sharedMaterial;
                    }
                }

                _screenMaterial = CreateRuntimeScreenMaterial(source);
                _screenMaterial.name = "FlyingTV_RuntimeScreen";
            }

            if (_screenMaterialApplied)
            {
                return;
            }

            _screenMaterialApplied = true;
            ApplyScreenMaterialToTargets();
            NeutralizeOriginalScreenSurfaces();
            EnsureVideoDisplaySurface();
        }

        /// <summary>
        /// Size is clamped to 64–2048. A created texture of the same size is reused; otherwise the
        /// old one is detached from the player, released and replaced.
        /// </summary>
        private void EnsureRenderTexture(int requestedWidth, int requestedHeight)
        {
            int width = Mathf.Clamp(requestedWidth, 64, 2048);
            int height = Mathf.Clamp(requestedHeight, 64, 2048);

            if (_renderTexture != null && _renderTexture.width == width && _renderTexture.height == height
                && _renderTexture.IsCreated())
            {
                return;
            }

            if (_renderTexture != null)
            {
                if (_videoPlayer != null && _videoPlayer.targetTexture == _renderTexture)
                {
                    _videoPlayer.targetTexture = null;
                }
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
                _renderTexture = null;
            }

            _renderTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            _renderTexture.name = "FlyingTVVideoRT";
            _renderTexture.useMipMap = false;
            _renderTexture.autoGenerateMips = false;
            _renderTexture.Create();
        }

        /// <summary>
        /// The fallback texture is built on first need and then reused.
        /// </summary>
        private void ShowFallbackTexture()
        {
            StopStaticPlayback();
            EnsureScreenMaterial();
            if (_fallbackTexture == null)
            {
                _fallbackTexture = BuildFallbackTexture();
            }

            ApplyTextureToScreen(_fallbackTexture);
        }

        /// <summary>
        /// Fills 12 frames with xorshift noise from a fixed seed, so every run builds the same
        /// frames. Every fourth row is halved. A 7-row band that moves down 12 rows per frame is
        /// tinted red in 12 of every 16 columns, shifted 7 columns per frame. The generator state
        /// runs on across frames, so each frame continues the sequence instead of repeating it.
        /// </summary>
        private static Texture2D[] EnsureStaticFrames()
        {
            if (s_staticFrames != null)
            {
                return s_staticFrames;
            }

            Texture2D[] frames = new Texture2D[StaticFrameCount];
            Color32[] pixels = new Color32[StaticTextureWidth * StaticTextureHeight];
            const uint seed = 0x9E3779B9u;
            uint state = seed;
            for (int frame = 0; frame < StaticFrameCount; frame++)
            {
                int sweepY = frame * StaticTextureHeight / StaticFrameCount;
                int p = 0;
                Texture2D texture;
                for (int y = 0; y < StaticTextureHeight; y++)
                {
                    bool scanLine = (y & 3) == 0;
                    bool sweep = Mathf.Abs(y - sweepY) <= 3;
                    for (int x = 0; x < StaticTextureWidth; x++)
                    {
                        state ^= state << 13;
                        state ^= state >> 17;
                        state ^= state << 5;
                        // Adding 24 to the masked noise keeps pixels off pure black and below 256.
                        byte value = (byte)(24 + (state & 0xD7));
                        if (scanLine)
                        {
                            value = (byte)(value / 2);
                        }
                        if (sweep && ((x + frame * 7) & 0xF) < StaticFrameCount)
                        {
                            byte warningRed = (byte)Mathf.Max(95, value);
                            pixels[p++] = new Color32(warningRed, (byte)(value / 10), 4, 255);
                        }
                        else
                        {
                            pixels[p++] = new Color32(value, value, value, 255);
                        }
                    }
                }

                texture = new Texture2D(StaticTextureWidth, StaticTextureHeight, TextureFormat.RGBA32, false);
                texture.name = "FlyingTVProceduralStatic" + frame;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Point;
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.SetPixels32(pixels);
                // Pixel data is dropped from CPU memory after the upload.
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                frames[frame] = texture;
            }

            s_staticFrames = frames;
            return frames;
        }

        /// <summary>
        /// Runs on unscaled time. The next frame time moves on even when the screen is not visible,
        /// so hidden units skip the texture write but keep their timing.
        /// </summary>
        private void UpdateStaticPlayback()
        {
            if (!_staticPlaying || _screenMaterial == null || Time.unscaledTime < _nextStaticFrameTime)
            {
                return;
            }

            // The static does not animate while the unit is frozen.
            if (!isEnemyDead && IsFrozen)
            {
                return;
            }

            _nextStaticFrameTime = Time.unscaledTime + (_staticBurstActive
                ? StaticFrameIntervalSeconds * 0.5f
                : StaticFrameIntervalSeconds);
            if (screenRenderer != null && !screenRenderer.isVisible)
            {
                return;
            }

            Texture2D[] staticFrames = s_staticFrames;
            if (staticFrames == null)
            {
                return;
            }

            _staticFrameIndex = (_staticFrameIndex + 1) % StaticFrameCount;
            Texture2D texture = staticFrames[_staticFrameIndex];
            if (texture != null)
            {
                SetScreenTexture(texture);
            }
        }

        private void StopStaticPlayback()
        {
            _staticPlaying = false;
        }

        /// <summary>
        /// Sets the texture on every known slot, flips it upright, whites the tints, sets emission
        /// and forces an opaque, double-sided surface through whichever properties the shader has.
        /// </summary>
        private void ApplyTextureToScreen(Texture texture)
        {
            if (_screenMaterial == null || texture == null)
            {
                return;
            }

            try
            {
                _screenMaterial.mainTexture = texture;
            }
            catch
            {
                // Some shaders reject direct mainTexture writes; the named properties below cover them.
            }

            SetScreenTexture(texture);
            ApplyUprightVideoTextureTransform(_screenMaterial);
            SetColor(_screenMaterial, "_BaseColor", Color.white);
            SetColor(_screenMaterial, "_Color", Color.white);
            SetColor(_screenMaterial, "_UnlitColor", Color.white);
            ApplyScreenEmission();
            SetFloat(_screenMaterial, "_SurfaceType", 0f);
            SetFloat(_screenMaterial, "_BlendMode", 0f);
            SetFloat(_screenMaterial, "_AlphaClip", 0f);
            SetFloat(_screenMaterial, "_Cutoff", 0f);
            SetFloat(_screenMaterial, "_ZWrite", 1f);
            SetFloat(_screenMaterial, "_SrcBlend", 1f);
            SetFloat(_screenMaterial, "_DstBlend", 0f);
            ConfigureDoubleSided(_screenMaterial);
            _screenMaterial.EnableKeyword("_EMISSION");
            _screenMaterial.EnableKeyword("_EMISSIVE_COLOR_MAP");
        }

        /// <summary>
        /// Emission is 2.2 normally and 5.5 during the close-up burst.
        /// </summary>
        private void ApplyScreenEmission()
        {
            float emission = _staticBurstActive ? 5.5f : 2.2f;
            Color emissionColor = Color.white * emission;
            SetColor(_screenMaterial, "_EmissiveColor", emissionColor);
            SetColor(_screenMaterial, "_EmissionColor", emissionColor);
            SetFloat(_screenMaterial, "_EmissiveIntensity", emission);
        }

        /// <summary>
        /// Sets the texture only on the slots this shader has.
        /// </summary>
        private void SetScreenTexture(Texture texture)
        {
            for (int i = 0; i < ScreenTexturePropertyIds.Length; i++)
            {
                int propertyId = ScreenTexturePropertyIds[i];
                if (_screenMaterial.HasProperty(propertyId))
                {
                    _screenMaterial.SetTexture(propertyId, texture);
                }
            }
        }

        /// <summary>
        /// The shader chain prefers unlit shaders. With none found the source is copied, and as a
        /// last resort the Diffuse lookup runs again. The source's first texture seeds the new
        /// material.
        /// </summary>
        private static Material CreateRuntimeScreenMaterial(Material source)
        {
            Shader shader = Shader.Find("HDRP/Unlit")
                            ?? Shader.Find("Unlit/Texture")
                            ?? Shader.Find("HDRP/Lit")
                            ?? Shader.Find("Standard")
                            ?? Shader.Find("Diffuse");

            Material material = shader != null
                ? new Material(shader)
                : source != null
                    ? new Material(source)
                    : new Material(Shader.Find("Diffuse"));

            Texture texture = source != null ? GetFirstTexture(source) : null;
            if (texture != null)
            {
                try
                {
                    material.mainTexture = texture;
                }
                catch
                {
                }
            }

            ConfigureDoubleSided(material);

            return material;
        }

        /// <summary>
        /// Cached opaque black, non-emissive material that covers the original printed screen.
        /// </summary>
        private Material CreateScreenBlankMaterial()
        {
            if (_screenBlankMaterial != null)
            {
                return _screenBlankMaterial;
            }

            Shader shader = Shader.Find("HDRP/Unlit")
                            ?? Shader.Find("Unlit/Color")
                            ?? Shader.Find("HDRP/Lit")
                            ?? Shader.Find("Standard")
                            ?? Shader.Find("Diffuse");
            _screenBlankMaterial = shader != null ? new Material(shader) : new Material(Shader.Find("Diffuse"));
            _screenBlankMaterial.name = "FlyingTV_BlankedOriginalScreen";

            Color black = new Color(0f, 0f, 0f, 1f);
            try
            {
                _screenBlankMaterial.mainTexture = null;
            }
            catch
            {
            }

            SetColor(_screenBlankMaterial, "_BaseColor", black);
            SetColor(_screenBlankMaterial, "_Color", black);
            SetColor(_screenBlankMaterial, "_UnlitColor", black);
            SetColor(_screenBlankMaterial, "_EmissiveColor", Color.black);
            SetColor(_screenBlankMaterial, "_EmissionColor", Color.black);
            SetFloat(_screenBlankMaterial, "_EmissiveIntensity", 0f);
            SetFloat(_screenBlankMaterial, "_SurfaceType", 0f);
            SetFloat(_screenBlankMaterial, "_BlendMode", 0f);
            SetFloat(_screenBlankMaterial, "_AlphaClip", 0f);
            SetFloat(_screenBlankMaterial, "_Cutoff", 0f);
            SetFloat(_screenBlankMaterial, "_ZWrite", 1f);
            SetFloat(_screenBlankMaterial, "_SrcBlend", 1f);
            SetFloat(_screenBlankMaterial, "_DstBlend", 0f);
            _screenBlankMaterial.DisableKeyword("_EMISSION");
            _screenBlankMaterial.DisableKeyword("_EMISSIVE_COLOR_MAP");

            return _screenBlankMaterial;
        }

        /// <summary>
        /// Logs once when no embedded target exists; no overlay is created.
        /// </summary>
        private void EnsureVideoDisplaySurface()
        {
            if (HasEmbeddedScreenMaterialTarget() || _missingScreenTargetLogged)
            {
                return;
            }

            _missingScreenTargetLogged = true;
            Plugin.Log?.LogWarning("[FlyingTV] No embedded TV screen material target found; refusing to create a detached runtime overlay.");
        }

        /// <summary>
        /// sharedMaterials returns a copy, so the array is edited and assigned back. Standalone
        /// screen renderers keep their enabled state; the rest are enabled.
        /// </summary>
        private void ApplyScreenMaterialToTargets()
        {
            if (_screenMaterial == null)
            {
                return;
            }

            for (int i = 0; i < _screenMaterialTargets.Count; i++)
            {
                ScreenMaterialTarget target = _screenMaterialTargets[i];
                Renderer renderer = target.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                int materialIndex = Mathf.Clamp(target.MaterialIndex, 0, materials.Length - 1);
                materials[materialIndex] = _screenMaterial;
                renderer.sharedMaterials = materials;

                if (!IsStandaloneScreenRenderer(renderer))
                {
                    renderer.enabled = true;
                }
            }
        }

        private bool HasEmbeddedScreenMaterialTarget()
        {
            for (int i = 0; i < _screenMaterialTargets.Count; i++)
            {
                Renderer renderer = _screenMaterialTargets[i].Renderer;
                if (renderer != null && !IsStandaloneScreenRenderer(renderer))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans all child renderers. Material slots whose name or first texture has a screen token
        /// are preferred; if there are none, standalone screen renderers are used at slot 0. The
        /// first target becomes screenRenderer.
        /// </summary>
        private void CollectScreenMaterialTargets()
        {
            _screenTargetsCollected = true;
            _screenMaterialTargets.Clear();

            List<ScreenMaterialTarget> screenMaterials = new List<ScreenMaterialTarget>();
            List<ScreenMaterialTarget> standaloneScreens = new List<ScreenMaterialTarget>();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                bool standalone = IsStandaloneScreenRenderer(renderer);
                int materialCount = 0;
                if (materials != null)
                {
                    for (int m = 0; m < materials.Length; m++)
                    {
                        if (IsScreenMaterial(renderer, materials[m]))
                        {
                            screenMaterials.Add(new ScreenMaterialTarget(renderer, m));
                            materialCount++;
                        }
                    }
                }

                // A standalone screen renderer without a matching material is only used as a fallback target.
                if (materialCount == 0 && standalone)
                {
                    standaloneScreens.Add(new ScreenMaterialTarget(renderer, 0));
                }
            }

            if (screenMaterials.Count > 0)
            {
                _screenMaterialTargets.AddRange(screenMaterials);
            }
            else
            {
                _screenMaterialTargets.AddRange(standaloneScreens);
            }

            if (_screenMaterialTargets.Count > 0)
            {
                screenRenderer = _screenMaterialTargets[0].Renderer;
                _screenMaterialIndex = Mathf.Max(0, _screenMaterialTargets[0].MaterialIndex);
            }

            Plugin.Log?.LogInfo("[FlyingTV] Screen material targets: " + BuildScreenTargetLog());
        }

        /// <summary>
        /// Hides standalone screen renderers and replaces original static monitor materials on the
        /// other renderers with the black blank.
        /// </summary>
        private void NeutralizeOriginalScreenSurfaces()
        {
            Material blankMaterial = CreateScreenBlankMaterial();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (IsStandaloneScreenRenderer(renderer))
                {
                    renderer.enabled = false;
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                bool changed = false;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (!IsOriginalStaticMaterial(materials[m])) continue;
                    materials[m] = blankMaterial;
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Lists each target as hierarchy path, slot and material name for the log.
        /// </summary>
        private string BuildScreenTargetLog()
        {
            if (_screenMaterialTargets.Count == 0)
            {
                return "(none)";
            }

            List<string> parts = new List<string>(_screenMaterialTargets.Count);
            for (int i = 0; i < _screenMaterialTargets.Count; i++)
            {
                ScreenMaterialTarget target = _screenMaterialTargets[i];
                Renderer renderer = target.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                string materialName = target.MaterialIndex >= 0
                    && materials != null
                    && target.MaterialIndex < materials.Length
                    && materials[target.MaterialIndex] != null
                        ? materials[target.MaterialIndex].name
                        : "<none>";
                parts.Add($"{GetHierarchyPath(renderer.transform)}[{target.MaterialIndex}]={materialName}");
            }

            return parts.Count > 0 ? string.Join(", ", parts) : "(none)";
        }

        /// <summary>
        /// An empty slot counts only on a standalone renderer; the unit's own runtime materials
        /// never count.
        /// </summary>
        private bool IsScreenMaterial(Renderer renderer, Material material)
        {
            if (material == null)
            {
                return IsStandaloneScreenRenderer(renderer);
            }

            // Our own runtime materials are never adopted as original targets.
            if (IsRuntimeMaterial(material))
            {
                return false;
            }

            if (ContainsScreenToken(material.name))
            {
                return true;
            }

            Texture texture = GetFirstTexture(material);
            return texture != null && ContainsScreenToken(texture.name);
        }

        /// <summary>
        /// True when the name has a screen token, no body-part token, and is not the authored
        /// embedded surface. Example: Screen is standalone, ScreenFrame is not.
        /// </summary>
        private static bool IsStandaloneScreenRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            if (IsAuthoredEmbeddedScreenRenderer(renderer))
            {
                return false;
            }

            string rendererName = renderer.name ?? string.Empty;
            if (!ContainsScreenToken(rendererName))
            {
                return false;
            }

            return !ContainsBodyToken(rendererName);
        }

        /// <summary>
        /// Case-insensitive substring match on screen, display or crt.
        /// </summary>
        private static bool ContainsScreenToken(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("screen", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("display", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("crt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches the monitor material names, or a first texture named for the silo monitor.
        /// </summary>
        private bool IsOriginalStaticMaterial(Material material)
        {
            if (material == null || IsRuntimeMaterial(material))
            {
                return false;
            }

            string materialName = material.name ?? string.Empty;
            if (materialName.IndexOf("FlyingTV_Monitor", StringComparison.OrdinalIgnoreCase) >= 0
                || materialName.IndexOf("silo_monitor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            Texture texture = GetFirstTexture(material);
            string textureName = texture != null ? texture.name ?? string.Empty : string.Empty;
            return textureName.IndexOf("silo_monitor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsRuntimeMaterial(Material material)
        {
            return material == _screenMaterial || material == _screenBlankMaterial;
        }

        private static bool ContainsBodyToken(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("case", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("bezel", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("propeller", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("rotor", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("blade", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("antenna", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetHierarchyPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            List<string> names = new List<string>();
            Transform current = transform;
            while (current != null)
            {
                names.Add(current.name);
                current = current.parent;
            }

            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// mainTexture can throw on shaders without one; the named slots are then tried in order.
        /// </summary>
        private static Texture GetFirstTexture(Material material)
        {
            if (material == null)
            {
                return null;
            }

            Texture texture = null;
            try
            {
                texture = material.mainTexture;
            }
            catch
            {
            }

            return texture
                   ?? GetTextureIfPresent(material, "_BaseColorMap")
                   ?? GetTextureIfPresent(material, "_UnlitColorMap")
                   ?? GetTextureIfPresent(material, "_EmissiveColorMap")
                   ?? GetTextureIfPresent(material, "_MainTex")
                   ?? GetTextureIfPresent(material, "_BaseMap");
        }

        /// <summary>
        /// A valid preferred index wins; otherwise the first slot whose name contains Screen, else
        /// 0.
        /// </summary>
        private static int ResolveScreenMaterialIndex(Material[] materials, int preferredIndex)
        {
            if (materials == null || materials.Length == 0)
            {
                return 0;
            }

            if (preferredIndex >= 0 && preferredIndex < materials.Length)
            {
                return preferredIndex;
            }

            for (int i = 0; i < materials.Length; i++)
            {
                string name = materials[i] != null ? materials[i].name : string.Empty;
                if (name.IndexOf("FlyingTV_Screen", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Dark screen with sparse light specks, a red band across rows 63–81, and every fourth row
        /// dimmed.
        /// </summary>
        private static Texture2D BuildFallbackTexture()
        {
            Texture2D texture = new Texture2D(StaticTextureWidth, StaticTextureHeight, TextureFormat.RGBA32, false);
            texture.name = "FlyingTVFallback";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;

            Color dark = new Color(0.015f, 0.018f, 0.02f, 1f);
            Color warningRed = new Color(0.85f, 0.05f, 0.03f, 1f);
            Color faintText = new Color(0.82f, 0.88f, 0.9f, 1f);

            for (int y = 0; y < StaticTextureHeight; y++)
            {
                for (int x = 0; x < StaticTextureWidth; x++)
                {
                    bool scanLine = (y % 4) == 0;
                    bool noise = ((x * 19 + y * 47) & 31) < 3;
                    Color c = y > 62 && y < 82 ? warningRed : noise ? faintText : dark;
                    if (scanLine)
                    {
                        c *= 0.55f;
                    }

                    texture.SetPixel(x, y, c);
                }
            }

            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Given a name: web or file links and rooted paths are used as is, then a file beside the
        /// plugin assembly, otherwise the path inside the video directory even if it is missing,
        /// which the later existence check fails. With no name: the first file, sorted
        /// case-insensitively, of the first extension that has any match in the video directory;
        /// null if none.
        /// </summary>
        private string ResolveVideoLocation(string videoName)
        {
            if (!string.IsNullOrWhiteSpace(videoName))
            {
                string trimmed = videoName.Trim();
                if (IsVideoUrl(trimmed))
                {
                    return trimmed;
                }

                if (Path.IsPathRooted(trimmed))
                {
                    return trimmed;
                }

                string nextToAssembly = Path.Combine(Plugin.AssemblyDirectory, trimmed);
                if (File.Exists(nextToAssembly))
                {
                    return nextToAssembly;
                }

                string inVideoDir = Path.Combine(GetVideoDir(), trimmed);
                return inVideoDir;
            }

            string videoDir = GetVideoDir();
            if (!Directory.Exists(videoDir))
            {
                return null;
            }

            for (int i = 0; i < VideoExtensions.Length; i++)
            {
                string[] candidates = Directory.GetFiles(videoDir, "*" + VideoExtensions[i], SearchOption.TopDirectoryOnly);
                if (candidates.Length > 0)
                {
                    Array.Sort(candidates, StringComparer.OrdinalIgnoreCase);
                    return candidates[0];
                }
            }

            return null;
        }

        /// <summary>
        /// A relative setting is resolved against the plugin assembly's directory.
        /// </summary>
        private string GetVideoDir()
        {
            string configuredDir = FlyingTVConfig.VideoDirectory != null ? FlyingTVConfig.VideoDirectory.Value : "FlyingTvVideos";
            if (Path.IsPathRooted(configuredDir))
            {
                return configuredDir;
            }

            return Path.Combine(Plugin.AssemblyDirectory ?? string.Empty, configuredDir);
        }

        /// <summary>
        /// Accepts only absolute http, https and file URIs.
        /// </summary>
        private static bool IsVideoUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                return false;
            }

            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile;
        }

        /// <summary>
        /// Repeatable lookups run from spawn, server init and playback: body, visual root and its
        /// base rotation (recorded once), animator, screen renderer and targets (collected once),
        /// the video audio source (found or created) and missing clips from the plugin's loaded
        /// ones, then which animator parameters exist.
        /// </summary>
        private void ResolveReferences()
        {
            EnsureCollisionBody();

            if (visualRoot == null)
            {
                Transform authoredVisualRoot = transform.Find("VisualRoot");
                if (authoredVisualRoot != null)
                {
                    visualRoot = authoredVisualRoot;
                }
            }

            if (visualRoot != null && !_hasVisualRootBaseLocalRotation)
            {
                _visualRootBaseLocalRotation = visualRoot.localRotation;
                _hasVisualRootBaseLocalRotation = true;
            }

            if (creatureAnimator == null)
            {
                creatureAnimator = GetComponentInChildren<Animator>(true);
            }

            if (!_screenTargetsCollected)
            {
                // A screen renderer with no screen-named material is replaced by the best-scored
                // renderer.
                if (screenRenderer == null || FindNamedScreenMaterialIndex(screenRenderer.sharedMaterials) < 0)
                {
                    Renderer found = FindBestScreenRenderer(transform, out _screenMaterialIndex);
                    if (found != null)
                    {
                        screenRenderer = found;
                    }
                }
                else
                {
                    _screenMaterialIndex = ResolveScreenMaterialIndex(screenRenderer.sharedMaterials, _screenMaterialIndex);
                }

                CollectScreenMaterialTargets();
            }

            if (videoAudioSource == null)
            {
                Transform found = Plugin.FindChildRecursive(transform, "VideoAudio");
                if (found != null)
                {
                    videoAudioSource = found.GetComponent<AudioSource>();
                }
            }

            if (videoAudioSource == null)
            {
                GameObject go = new GameObject("VideoAudio");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.zero;
                videoAudioSource = go.AddComponent<AudioSource>();
            }
            ConfigureAudioSource(videoAudioSource, 34f);
            _propellerSource = EnsureAudioSource(_propellerSource, "FlyingTVPropellerLoop", 38f);

            if (greetingsClip == null)
            {
                greetingsClip = Plugin.GreetingsClip;
            }
            if (noncomplianceClip == null)
            {
                noncomplianceClip = Plugin.NoncomplianceClip;
            }
            if (complianceClip == null)
            {
                complianceClip = Plugin.ComplianceClip;
            }
            if (propellerLoopClip == null)
            {
                propellerLoopClip = Plugin.PropellerClip;
            }
            if (stayClip == null)
            {
                stayClip = Plugin.StayClip;
            }
            if (hitClankClip == null)
            {
                hitClankClip = Plugin.HitClankClip;
            }
            if (smokeLoopClip == null)
            {
                smokeLoopClip = Plugin.SmokeLoopClip;
            }
            if (idleHumClip == null)
            {
                idleHumClip = Plugin.IdleHumClip;
            }
            if (explosionClip == null)
            {
                explosionClip = Plugin.ExplosionClip;
            }

            if (creatureAnimator != null)
            {
                creatureAnimator.applyRootMotion = false;
                creatureAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _hasMovingParameter = HasParam(creatureAnimator, MovingHash, AnimatorControllerParameterType.Bool);
                _hasDeathTrigger = HasParam(creatureAnimator, DeathHash, AnimatorControllerParameterType.Trigger);
                _hasDamageStageParameter = HasParam(creatureAnimator, DamageStageHash, AnimatorControllerParameterType.Int);
                _hasHitTrigger = HasParam(creatureAnimator, HitHash, AnimatorControllerParameterType.Trigger);
            }
        }

        /// <summary>
        /// Entries are listed in the order of the state constants 0–6.
        /// </summary>
        private void EnsureBehaviourStates()
        {
            // Without a Death trigger the Dead state falls back to Moving=false.
            EnemyBehaviourState dead = _hasDeathTrigger
                ? new EnemyBehaviourState { name = "Dead", IsAnimTrigger = true, parameterString = "Death" }
                : new EnemyBehaviourState { name = "Dead", IsAnimTrigger = false, parameterString = "Moving", boolValue = false };
            enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "Roaming", IsAnimTrigger = false, parameterString = "Moving", boolValue = true },
                new EnemyBehaviourState { name = "Approach", IsAnimTrigger = false, parameterString = "Moving", boolValue = true },
                new EnemyBehaviourState { name = "Checking", IsAnimTrigger = false, parameterString = "Moving", boolValue = false },
                new EnemyBehaviourState { name = "Video", IsAnimTrigger = false, parameterString = "Moving", boolValue = false },
                new EnemyBehaviourState { name = "Attack", IsAnimTrigger = false, parameterString = "Moving", boolValue = true },
                new EnemyBehaviourState { name = "Leave", IsAnimTrigger = false, parameterString = "Moving", boolValue = true },
                dead
            };
        }

        /// <summary>
        /// Reuses the given source, else a child of that name, else creates one, then applies the
        /// shared 3D settings.
        /// </summary>
        private AudioSource EnsureAudioSource(AudioSource existing, string name, float maxDistance)
        {
            AudioSource source = existing;
            if (source == null)
            {
                Transform existingChild = transform.Find(name);
                if (existingChild == null)
                {
                    existingChild = new GameObject(name).transform;
                    existingChild.SetParent(transform, false);
                    existingChild.localPosition = Vector3.zero;
                }

                source = existingChild.GetComponent<AudioSource>() ?? existingChild.gameObject.AddComponent<AudioSource>();
            }

            ConfigureAudioSource(source, maxDistance);
            return source;
        }

        /// <summary>
        /// Fully 3D, with logarithmic falloff from 2 m to maxDistance.
        /// </summary>
        private static void ConfigureAudioSource(AudioSource source, float maxDistance = 34f)
        {
            if (source == null)
            {
                return;
            }

            source.playOnAwake = false;
            source.spatialize = false;
            source.spatializePostEffects = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = maxDistance;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
        }

        /// <summary>
        /// Each source is configured on every call; the result is true only when all six succeed.
        /// </summary>
        private bool RouteAudioSources()
        {
            bool voice = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_voiceSource, true);
            bool propeller = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_propellerSource, true);
            bool video = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(videoAudioSource, true);
            bool hum = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_humSource, true);
            bool smoke = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_smokeSource, true);
            bool sfx = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_sfxSource, true);

            return voice && propeller && video && hum && smoke && sfx;
        }

        /// <summary>
        /// Matches both name hash and type, so a parameter with the right name but the wrong type
        /// is treated as missing.
        /// </summary>
        private static bool HasParam(Animator anim, int hash, AnimatorControllerParameterType type)
        {
            if (anim == null)
            {
                return false;
            }

            AnimatorControllerParameter[] parameters = anim.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = parameters[i];
                if (parameter.nameHash == hash && parameter.type == type)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flips V (scale -1, offset 1) on every texture slot so the image shows upright.
        /// </summary>
        private static void ApplyUprightVideoTextureTransform(Material material)
        {
            if (material == null)
            {
                return;
            }

            try
            {
                material.mainTextureScale = new Vector2(1f, -1f);
                material.mainTextureOffset = new Vector2(0f, 1f);
            }
            catch
            {
            }

            SetTextureTransform(material, "_BaseColorMap");
            SetTextureTransform(material, "_UnlitColorMap");
            SetTextureTransform(material, "_EmissiveColorMap");
            SetTextureTransform(material, "_MainTex");
            SetTextureTransform(material, "_BaseMap");
            SetTextureTransform(material, "_EmissionMap");
        }

        private static void SetTextureTransform(Material material, string property)
        {
            if (material == null || !material.HasProperty(property))
            {
                return;
            }

            material.SetTextureScale(property, new Vector2(1f, -1f));
            material.SetTextureOffset(property, new Vector2(0f, 1f));
        }

        private static void SetColor(Material m, string prop, Color c) { if (m && m.HasProperty(prop)) m.SetColor(prop, c); }
        private static void SetFloat(Material m, string prop, float v) { if (m && m.HasProperty(prop)) m.SetFloat(prop, v); }

        /// <summary>
        /// Sets whichever cull and double-sided properties exist to render both faces.
        /// </summary>
        private static void ConfigureDoubleSided(Material material)
        {
            SetFloat(material, "_Cull", 0f);
            SetFloat(material, "_CullMode", 0f);
            SetFloat(material, "_CullModeForward", 0f);
            SetFloat(material, "_TransparentCullMode", 0f);
            SetFloat(material, "_DoubleSidedEnable", 1f);
            material?.EnableKeyword("_DOUBLESIDED_ON");
        }

        private static Texture GetTextureIfPresent(Material material, string prop)
        {
            if (material == null || !material.HasProperty(prop))
            {
                return null;
            }

            return material.GetTexture(prop);
        }

        /// <summary>
        /// Scores candidates: authored embedded surface 1000, screen-named material 100, TV or
        /// Monitor in the name 30, Screen in the name 20, disabled -5; the first highest wins.
        /// Example: an enabled renderer named TVScreen with a Screen material scores 150. The
        /// chosen slot is its screen material, or 0.
        /// </summary>
        private static Renderer FindBestScreenRenderer(Transform root, out int materialIndex)
        {
            materialIndex = -1;
            if (root == null)
            {
                return null;
            }

            Renderer best = null;
            int bestScore = int.MinValue;
            int bestMaterialIndex = -1;

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                int screenMaterialIndex = FindNamedScreenMaterialIndex(renderer.sharedMaterials);
                string name = renderer.name ?? string.Empty;
                bool embeddedScreenSurface = IsAuthoredEmbeddedScreenRenderer(renderer);
                bool hasScreenName = name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0;
                bool hasDisplayName = name.IndexOf("TV", StringComparison.OrdinalIgnoreCase) >= 0
                                      || name.IndexOf("Monitor", StringComparison.OrdinalIgnoreCase) >= 0;
                if (screenMaterialIndex < 0 && !hasScreenName && !hasDisplayName)
                {
                    continue;
                }

                int score = 0;
                if (embeddedScreenSurface)
                {
                    score += 1000;
                }
                if (screenMaterialIndex >= 0)
                {
                    score += 100;
                }
                if (hasDisplayName)
                {
                    score += 30;
                }
                if (hasScreenName)
                {
                    score += 20;
                }
                if (!renderer.enabled)
                {
                    score -= 5;
                }

                if (score > bestScore)
                {
                    best = renderer;
                    bestScore = score;
                    bestMaterialIndex = screenMaterialIndex >= 0 ? screenMaterialIndex : 0;
                }
            }

            materialIndex = Mathf.Max(0, bestMaterialIndex);
            return best;
        }

        /// <summary>
        /// Returns the first slot whose material name contains Screen, or -1.
        /// </summary>
        private static int FindNamedScreenMaterialIndex(Material[] materials)
        {
            if (materials == null)
            {
                return -1;
            }

            for (int i = 0; i < materials.Length; i++)
            {
                string name = materials[i] != null ? materials[i].name : string.Empty;
                if (name.IndexOf("FlyingTV_Screen", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool IsAuthoredEmbeddedScreenRenderer(Renderer renderer)
        {
            return renderer != null
                && renderer.name.IndexOf(EmbeddedScreenSurfaceName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// One timestamped target position in the check window.
        /// </summary>
        private struct PlayerMovementSample
        {
            public float Timestamp;
            public Vector3 Position;

            public PlayerMovementSample(float timestamp, Vector3 position)
            {
                Timestamp = timestamp;
                Position = position;
            }
        }
    }
}
