/*
 * Runs the server side of the bulls' idle life: random ambient actions, lying down and standing
 * up, moo echoes, rest hooks, and two social ambients (sparring and dust bathing). When
 * AmbientServerTick runs, it first advances any social ambient, then a deferred hit response, the
 * leader's night rest and any current lie, and only then rolls a config-weighted idle action.
 * Every action goes through PlayAmbientServer, which opens a busy window and a minimum gap and
 * sends the action to clients with AmbientClientRpc. Sparring links two herd members through
 * _sparPartner on both bulls, and the initiator alone times the bout for both. _lying,
 * _ambientBusyUntil and _ambientGapEnd are the shared state that most checks here read.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;
using ObnoTec.Shared;
using BepInEx.Bootstrap;

namespace TeldeTra.AI;

public sealed partial class BeetleBullAI : EnemyAI, IVisibleThreat
{
    private const float IdleKickClipSeconds = 2f;
    private const float HeadShakeClipSeconds = 1.2f;
    private const float SniffClipSeconds = 2f;
    private const float ScratchClipSeconds = 3f;
    private const float FlutterClipSeconds = 1.5f;
    private const float MooClipSeconds = 3.5f;
    private const float LieDownClipSeconds = 2f;
    private const float StandUpClipSeconds = 2f;
    /// <summary>
    /// A hit that lands while the bull is down is answered this many seconds after its stand-up
    /// began. For example, a stand-up starting at t=20 answers at t=21.5.
    /// </summary>
    private const float DownResponseDelaySeconds = 1.5f;
    private const float BoutSettleSecondsMin = 0.3f;
    private const float BoutSettleSecondsMax = 1.2f;
    /// <summary>
    /// After every idle roll, whether it succeeds or not, the next roll waits a random 8 to 14
    /// seconds.
    /// </summary>
    private const float IdleRerollSecondsMin = 8f;
    private const float IdleRerollSecondsMax = 14f;
    private const float MooEchoChance = 0.4f;
    private const float MooEchoDelayMin = 1f;
    private const float MooEchoDelayMax = 3f;
    /// <summary>
    /// Passed to RoundManager.PlayAudibleNoise each time a moo plays: the range in units and the
    /// loudness.
    /// </summary>
    private const float MooNoiseRange = 25f;
    private const float MooNoiseLoudness = 0.8f;
    private const float MooVoiceRepeatGuardSeconds = 1f;
    private const float KickDustVolume = 0.6f;
    private const float ClockStartHour = 6f;
    private const float MiddayRestStartHour = 10f;
    private const float MiddayRestEndHour = 16f;
    private const float MiddayRestIntervalHoursMin = 2f;
    private const float MiddayRestIntervalHoursMax = 3f;
    private const float MiddayRestStaggerHours = 0.6f;
    private const float MiddayRestSecondsMin = 40f;
    private const float MiddayRestSecondsMax = 90f;
    private const float RestRetrySeconds = 60f;
    private const float RestCheckSeconds = 0.5f;
    private const float NightSettleSeconds = 10f;
    private const float NightLieGapSecondsMin = 1f;
    private const float NightLieGapSecondsMax = 3f;
    private const float NightWatchSecondsMin = 60f;
    private const float NightWatchSecondsMax = 120f;

    /// <summary>
    /// Counts as busy from the moment a spar pair is linked (during the walk to the slot, before
    /// _sparring is set) and for the whole dust bath. While it is true, AmbientServerTick skips
    /// everything after the social tick.
    /// </summary>
    private bool SocialAmbientBusyServer => _sparPartner != null || _sparring.Value || UnityEngine.Time.time < _dustBathEndTime;
    /// <summary>
    /// Each fallback applies only when ModConfig is null. The chance is clamped to 0..1, so a
    /// configured 1.5 acts as 1, and the gap is never negative.
    /// </summary>
    private static float AmbientChance => Mathf.Clamp01(Plugin.ModConfig?.AmbientChance.Value ?? 0.6f);
    private static float AmbientMinGap => Mathf.Max(0f, Plugin.ModConfig?.AmbientMinGap.Value ?? 4f);
    private static bool MiddayRest => Plugin.ModConfig?.MiddayRest.Value ?? true;
    private static bool NightRest => Plugin.ModConfig?.NightRest.Value ?? true;

    private static bool _missingParametersLogged;
    private const byte SparringFallbackFlag = 128;
    private static bool _missingDustFxLogged;

    public AudioClip kickDustClip;
    public ParticleSystem kickDustFx;
    public ParticleSystem dustBathFx;

    private BeetleBullAI _sparPartner;
    private bool _sparInitiator;
    private Vector3 _sparSetupTarget;
    private float _sparSetupEndTime;
    private float _sparEndTime;
    private float _sparStoppingDistance;
    private float _sparKickTime;
    private float _sparCooldownUntil;
    private float _dustBathEndTime;

    private bool _ambientIdle;
    private float _nextAmbientRollTime;
    private float _ambientBusyUntil;
    private float _ambientGapEnd;
    private float _lieEndTime;
    private float _standUpStartTime;
    private float _standUpEndTime;
    private bool _hasDownResponse;
    private float _downResponseTime;
    private PlayerControllerB _downResponseAttacker;
    private RestKind _restKind;
    private float _restEndTime;
    private bool _middayRestScheduled;
    private float _nextMiddayRestHour;
    private float _restRetryTime;
    private float _nextRestCheckTime;
    private bool _nightStill;
    private BeetleBullAI _nightWatch;
    private BeetleBullAI _watchSuccessor;
    private float _nextWatchChangeTime;
    private float _nextNightRestCheckTime;

    private Animator _parameterCacheAnimator;
    private bool _hasSparringParameter;
    private bool _hasDustBathParameter;
    private bool _hasCuriousParameter;
    private byte _dustBathFallbackStage;

    internal bool IsSleepingPresentation => _sleeping.Value;

    private const int VanillaCollidersAndRoomMaskAndDefault = 1107298561;

    private NavMeshPath _clearancePath;
    private int _stuckSampleCount;
    private int _stuckSampleHead;
    private float _nextStuckSampleTime;
    private float _nextProbeTime;
    private int _probeHitStreak;
    private bool _probeSlowed;
    private float _blockedGraceUntil;
    private bool _turnFootprintBlocked;
    private bool _slotPickValid;
    private bool _slotPickFound;
    private float _slotPickRetryTime;
    private Vector3 _slotPickRaw;
    private Vector3 _slotPickPoint;
    private Vector3 _slotAvoidPoint;
    private float _slotAvoidUntil;

    /// <summary>
    /// Behaviour state indices. Idle and social ambients only start in StateGraze.
    /// </summary>
    public const int StateGraze = 0;
    public const int StateAlert = 1;
    public const int StateCharge = 2;
    public const int StateRecover = 3;
    public const int StateDead = 4;
    public const int StateFlee = 5;

    internal const string AnimWalking = "Walking";
    internal const string AnimGrazing = "Grazing";
    internal const string AnimCharging = "Charging";
    internal const string AnimStunned = "Stunned";
    private const string AnimListening = "Listening";
    private const string AnimLying = "Lying";
    private const string AnimIdleKick = "IdleKick";
    private const string AnimMoo = "Moo";
    private const string AnimHeadShake = "HeadShake";
    private const string AnimSniff = "Sniff";
    private const string AnimScratch = "Scratch";
    private const string AnimFlutter = "Flutter";
    private const string AnimLieDown = "LieDown";
    private const string AnimStandUp = "StandUp";
    private const string AnimTrotting = "Trotting";
    private const string AnimSpeed = "Speed";
    internal const string AnimTurn = "Turn";
    internal const string AnimSleeping = "Sleeping";

    private const float RamHitClipSeconds = 0.7f;

    private const int NoHerd = 0;
    private const ulong NoLeader = ulong.MaxValue;

    public Transform headBone;
    public Transform ramHitPoint;
    public SkinnedMeshRenderer bodyRenderer;
    public SkinnedMeshRenderer eyesRenderer;
    public AudioClip alertClip;
    public AudioClip ramClip;

    private Herd _herd;
    private GrazePhase _grazePhase;
    private float _phaseEndTime;
    private float _nextGrazeNoiseTime;
    private float _followDistance;
    private float _followAngle;
    private float _slotHoldAngle;
    private bool _followerSettled;
    private GrazePhase _followerGrazePhase;
    private float _followerGrazePhaseEndTime;
    private bool _separating;
    private float _separationStartTime;
    private float _separationEndTime;
    private float _nextSeparationTime;
    private bool _moving;
    private Vector3 _requestedTarget;
    private Vector3 _moveTarget;
    private float _moveStartTime;
    private float _alertEndTime;
    private float _chargeEndTime;
    private float _calmTime;
    private Vector3 _shipPosition;
    private Vector3 _mainEntrancePosition;
    private bool _hasShipPosition;
    private bool _hasMainEntrance;
    private int _ramMask;
    private float _backAwayTime;
    private bool _ramBlockedLogged;
    private PlayerControllerB _grudgePlayer;
    private float _grudgeUntil;
    private bool _grudgeFirstRamDone;
    private bool _grudgeFollowUpCharge;
    private MotionTier _agentTier;
    private bool _turningInPlace;
    private bool _nextGrazeIsWander;
    private float _nextHerdMeetTime;
    private int _migrationRank;
    private Vector3 _lastFramePosition;
    private float _planarSpeed;
    private float _lastFrameYaw;
    private float _yawRate;
    private float _ramPresentationEndTime;
    private int _animatedState;
    private bool _wasStunned;
    private bool _audioRouted;
    private bool _deathPresented;

    private const float FootstepRayStartHeight = 1f;
    private const float FootstepRayLength = 3f;
    private const float FootstepPitchMin = 0.8f;
    private const float FootstepPitchMax = 0.95f;
    private const float ChargeFootstepPitch = 0.7f;
    private const float ChargeFootstepVolumeScale = 1.1111112f;
    private const float FootstepSourceHeight = 0.3f;
    private const int TerrainFootstepSurface = 4;
    private const int TerrainGrassFootstepSurface = 5;
    private const float BullWalkPitchMin = 0.9f;
    private const float BullWalkPitchMax = 1.05f;
    private const float BullTrotPitchMin = 0.85f;
    private const float BullTrotPitchMax = 0.95f;
    private const float BullChargePitch = 0.8f;
    private const int NotOnTerrain = -1;
    private static StartOfRound _footstepSurfacesOwner;
    private static FootstepSurface[] _footstepSurfaces;
    private static bool _footstepSurfacesMissingLogged;
    private AudioSource _footstepSource;
    private bool _footstepSourceRouted;
    private int _footstepSurfaceIndex = NotOnTerrain;
    private AudioClip _previousBullStepClip;
    private AudioClip _previousChargeThudClip;

    private const byte ListenKindNone = 0;
    private const byte ListenKindPlayer = 1;
    private const byte ListenKindPoint = 2;
    private const byte ListenKindGlancePlayer = 3;
    private const byte ListenKindGlancePoint = 4;
    private const ulong NoListenPlayer = ulong.MaxValue;
    private const int BoomboxNoiseId = 5;
    private const float ListenHoldSeconds = 3f;
    private const float ListenScanIntervalSeconds = 0.25f;
    private const float ListenReactionMinSeconds = 4f;
    private const float ListenReactionMaxSeconds = 8f;
    private const float ListenFlutterChance = 0.4f;
    private const float ListenMooChance = 0.15f;
    private const float ListenCurrentSourceBias = 2f;
    private const float ListenRestageDistance = 2f;
    private const float ListenPointResendDistance = 0.25f;
    private const int StareRingCount = 3;
    private const float HeadAimYawLimit = 60f;
    private const float HeadAimPitchLimit = 30f;
    private const float HeadAimSmoothing = 6f;
    private const float HeadAimBlendSeconds = 0.5f;
    private const float HeadAimPoseZeroPitch = -50f;
    private const float HeadAimPoseFullPitch = -25f;
    private const float HeadAimPoseYawLimit = 100f;
    private bool _listenActive;
    private bool _listenStaring;
    private float _listenConfirmedTime;
    private float _nextListenScanTime;
    private float _nextListenReactionTime;
    private Vector3 _boomboxPosition;
    private bool _hasStareSlot;
    private Vector3 _stareSlot;
    private Vector3 _stareSlotSource;
    private bool _stareSlotClear;
    private bool _stareSlotIssued;
    private bool _listenHeld;
    public Vector3 headRestForwardLocal;
    public Transform headAimBodyFrame;
    private float _headAimYaw;
    private float _headAimPitch;
    private float _headAimWeight;
    private bool _headAimApplied;
    private Quaternion _headAimBaseLocal;
    private Quaternion _headAimWrittenLocal;

    private const int RemoteFootstepNoiseId = 7;
    private const int LocalFootstepNoiseId = 6;
    private const float RompMinDistance = 20f;
    private const float RompCatchUpDistance = 6f;
    private const float TrotBurstDistanceMin = 6f;
    private const float TrotBurstDistanceMax = 10f;
    private const float TrotBurstNavMeshSample = 2f;
    private const int TrotBurstAttempts = 4;
    private const float TrotBurstCooldownSeconds = 30f;
    private const float TrotBurstMaxSeconds = 6f;
    private System.Random _bullRng;
    private Reaction _reaction;
    private float _reactionStartTime;
    private float _reactionEndTime;
    private Vector3 _reactionPoint;
    private float _nextApproachScanTime;
    private float _nextHeadReactionTime;
    private float _headUpRearmTime;
    private float _nextStepBackTime;
    private float _slotHoldDistance;
    private float _slotHoldTime;
    private float _slotHoldRearmSeconds;
    private float _nextStartleTime;
    private bool _headLiftPending;
    private float _headLiftTime;
    private Vector3 _headLiftPoint;
    private bool _driftActive;
    private Vector3 _driftPoint;
    private float _driftSeenTime;
    private FleeCause _fleeCause;
    private Vector3 _fleeThreatPosition;
    private EnemyAI _fleeThreatEnemy;
    private PlayerControllerB _fleeThreatPlayer;
    private float _fleeStartTime;
    private float _fleeSeconds;
    private float _fleeEndTime;
    private bool _fleeTargetSet;
    private Vector3 _fleeTarget;
    private float _nextFleePickTime;
    private float _nextFleeBellowTime;
    private float _nextThreatScanTime;
    private bool _fleePending;
    private float _fleePendingTime;
    private FleeCause _fleePendingCause;
    private Vector3 _fleePendingThreat;
    private EnemyAI _fleePendingEnemy;
    private PlayerControllerB _fleePendingPlayer;
    private bool _eveningStarted;
    private bool _eveningMooPending;
    private float _eveningMooTime;
    private bool _morningTrot;
    private bool _wasNight;
    private bool _burstRollPending;
    private float _burstRollTime;
    private float _nextTrotBurstTime;
    private CuriousPhase _curiousPhase;
    private PlayerControllerB _curiousPlayer;
    private float _curiousPhaseStart;
    private float _curiousPhaseEnd;
    private float _nextCuriousScanTime;

    private const float LoopFadeSeconds = 0.25f;
    private const float ChargeRumbleVolume = 0.8f;
    private const float SleepBreathVolume = 0.5f;
    private const float GrazeChewVolume = 0.55f;
    private const float GrazeChewFirstSecondsMin = 1f;
    private const float GrazeChewFirstSecondsMax = 2f;
    private const float GrazeChewGapSecondsMin = 2.5f;
    private const float GrazeChewGapSecondsMax = 4f;
    private AudioSource _loopSource;
    private bool _loopSourceRouted;
    private AudioClip _loopClip;
    private float _loopFade;
    private float _loopGain;
    private bool _chewing;
    private float _nextChewTime;
    private AudioClip _previousChewClip;
    private AudioClip _previousMooClip;
    private AudioClip _previousSparClackClip;
    private AudioClip _previousDustShakeClip;
    private AudioClip _previousFleeBellowClip;
    private bool _sparClacking;
    private float _nextSparClackTime;
    private BeetleBullJawDriver _jawDriver;
    private bool _jawDriverResolved;
    private bool _voiceRouted;
    private bool _jawSeenAlive;
    private bool _jawStunSeeded;
    private bool _jawWasStunned;

    private void AmbientServerTick()
    {
        // A dead bull runs no ambient logic.
        if (isEnemyDead)
        {
            return;
        }
        float now = UnityEngine.Time.time;
        // Night is evaluated once per tick and shared by the social and night-rest ticks, so both
        // see the same answer.
        bool night = IsNight();
        // Social ambients are advanced first so that an interrupted spar or dust bath is cleared
        // before the busy check below.
        TickSocialAmbientServer(now, night);
        if (SocialAmbientBusyServer)
        {
            return;
        }
        // Fires the response queued by DeferHitWhileDownServer once its time has passed.
        // RespondAfterStandUpServer clears the flag, so it runs only once.
        if (_hasDownResponse && now >= _downResponseTime)
        {
            RespondAfterStandUpServer();
        }
        // Night rest is advanced only on the bull that ResolveLeaderServer returns as itself.
        if (ResolveLeaderServer() == this)
        {
            TickNightRestServer(now, night);
        }
        // Outside Graze, a lying bull stands up. The idle flag is reset so that a return to Graze
        // waits a fresh settle delay, and a pending moo echo is dropped (-1 means none).
        if (currentBehaviourStateIndex != StateGraze)
        {
            if (_lying.Value)
            {
                StandUpServer("left Graze");
            }
            _ambientIdle = false;
            _mooEchoTime = -1f;
            return;
        }
        bool stunned = EnemyStun.IsStunned(this);
        if (_lying.Value)
        {
            // While stunned, the lie end is pulled to now on every tick. Once the stun wears off,
            // the next tick takes the "lie over" branch and stands up.
            if (stunned)
            {
                _lieEndTime = now;
            }
            else if (now >= _lieEndTime)
            {
                StandUpServer("lie over");
                // The trot-burst roll is queued for the end of the stand-up clip, not for now.
                QueueTrotBurstRollServer(_standUpEndTime);
            }
            else if (_restKind == RestKind.Night && !NightRestHoldsServer(night))
            {
                StandUpServer("night rest over");
            }
            // A lying bull does nothing else this tick.
            return;
        }
        if (stunned)
        {
            _ambientIdle = false;
            return;
        }
        // The echo is consumed even when the bull is busy, so it is dropped rather than delayed.
        // It is played with echo=true, so it cannot schedule another echo.
        if (_mooEchoTime >= 0f && now >= _mooEchoTime)
        {
            _mooEchoTime = -1f;
            if (!LivelinessBusyServer)
            {
                TryStartAmbientServer(AmbientAction.Moo, true);
            }
        }
        TickMiddayRestServer(now, night);
        // Any movement, grazing, listening or liveliness activity resets idling, so the settle
        // delay starts over when the bull is next still.
        if (_moving || _grazing.Value || IsListeningServer || LivelinessBusyServer)
        {
            _ambientIdle = false;
            return;
        }
        // On the first idle tick the first roll waits a short 0.3 to 1.2 seconds.
        if (!_ambientIdle)
        {
            _ambientIdle = true;
            _nextAmbientRollTime = now + BullRandom(0.3f, 1.2f);
        }
        // A roll needs all three timers to have passed: the roll timer, the current clip and the
        // post-clip gap.
        if (now < _nextAmbientRollTime || now < _ambientBusyUntil || now < _ambientGapEnd)
        {
            return;
        }
        _nextAmbientRollTime = now + BullRandom(IdleRerollSecondsMin, IdleRerollSecondsMax);
        // With the default chance of 0.6, a roll of 0.6 or more skips this slot, so about 40% of
        // rolls do nothing.
        if (BullRandom(0f, 1f) >= AmbientChance)
        {
            return;
        }
        AmbientAction action = PickAmbientActionServer();
        // None comes back when the config is missing or all weights are zero.
        if (action != AmbientAction.None)
        {
            TryStartAmbientServer(action, false);
        }
    }

    /// <summary>
    /// An outside request, honoured only on the server. A refusal is only logged, and echo=false
    /// lets an accepted moo schedule its own echo.
    /// </summary>
    internal void RequestAmbientServer(AmbientAction action)
    {
        if (!IsServer)
        {
            return;
        }
        if (!TryStartAmbientServer(action, false) && DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: ambient {action} request refused.");
        }
    }

    /// <summary>
    /// Reports true while this bull is lying, standing up, in a social ambient or inside an ambient
    /// clip. A herd leader also reports true while any other living member is lying or standing up.
    /// </summary>
    private bool AmbientHoldsHerdServer()
    {
        if (IsLyingServer || SocialAmbientBusyServer || UnityEngine.Time.time < _ambientBusyUntil)
        {
            return true;
        }
        Herd herd = _herd;
        if (herd == null || herd.Leader != this)
        {
            return false;
        }
        List<BeetleBullAI> members = herd.Members;
        for (int i = 0; i < members.Count; i++)
        {
            BeetleBullAI bull = members[i];
            if (bull != null && bull != this && bull.IsLivingMemberOf(herd) && bull.IsLyingServer)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Also true during the stand-up clip, so checks treat a rising bull as still down.
    /// </summary>
    internal bool IsLyingServer => _lying.Value || UnityEngine.Time.time < _standUpEndTime;

    /// <summary>
    /// Returns true when the hit's response is deferred until after stand-up, and false when the
    /// caller should react now. A pending trot burst is cancelled in both cases.
    /// </summary>
    private bool DeferHitWhileDownServer(PlayerControllerB attacker, string standUpReason)
    {
        CancelTrotBurstServer();
        if (!IsLyingServer)
        {
            return false;
        }
        // A bull already in its stand-up window is not told to stand again, so its earlier
        // _standUpStartTime stays in force.
        if (_lying.Value)
        {
            StandUpServer(standUpReason);
        }
        float respondAt = _standUpStartTime + DownResponseDelaySeconds;
        // If the response time has already passed, for example a hit at t=22 on a stand-up that
        // began at t=20, nothing is deferred.
        if (UnityEngine.Time.time >= respondAt)
        {
            return false;
        }
        // A later hit with no attacker keeps the attacker stored by an earlier hit.
        if (attacker != null)
        {
            _downResponseAttacker = attacker;
        }
        _hasDownResponse = true;
        _downResponseTime = respondAt;
        return true;
    }

    private void RespondAfterStandUpServer()
    {
        // The flags are cleared before acting, so the response cannot repeat even if
        // BeginAlertServer changes state.
        PlayerControllerB attacker = _downResponseAttacker;
        _hasDownResponse = false;
        _downResponseAttacker = null;
        if (attacker != null && CanStartAlert() && IsValidRamTarget(attacker))
        {
            if (DebugLogsEnabled)
            {
                Dbg($"#{NetworkObjectId}: stood up, alert on player {attacker.playerClientId}.");
            }
            // An alert needs a stored attacker who is still a valid ram target and a bull able to
            // alert. Otherwise the bull only flinches, and not even that while stunned.
            BeginAlertServer(attacker);
        }
        else if (!EnemyStun.IsStunned(this))
        {
            HitFlinchClientRpc();
        }
    }

    private AmbientAction PickAmbientActionServer()
    {
        BeetleBullConfig config = Plugin.ModConfig;
        if (config == null)
        {
            return AmbientAction.None;
        }
        // Negative config weights count as zero. Lying down gets weight only when CanLieDownServer
        // allows it.
        int idleKick = Math.Max(0, config.WeightIdleKick.Value);
        int headShake = Math.Max(0, config.WeightHeadShake.Value);
        int sniff = Math.Max(0, config.WeightSniff.Value);
        int scratch = Math.Max(0, config.WeightScratch.Value);
        int flutter = Math.Max(0, config.WeightFlutter.Value);
        int moo = Math.Max(0, config.WeightMoo.Value);
        int lieDown = CanLieDownServer() ? Math.Max(0, config.WeightLieDown.Value) : 0;
        // Sparring and dust bath count only when their weight is positive and a partner or slot is
        // available right now. The partner found here is only a check, and TryStartSparringServer
        // searches again.
        int sparring = config.WeightSparring.Value > 0 && FindSparPartnerServer() != null ? config.WeightSparring.Value : 0;
        int dustBath = config.WeightDustBath.Value > 0 && CanStartSocialAmbientServer() ? config.WeightDustBath.Value : 0;
        int total = idleKick + headShake + sniff + scratch + flutter + moo + lieDown + sparring + dustBath;
        if (total <= 0)
        {
            return AmbientAction.None;
        }
        // The cast floors the random value, and Min guards the top edge in case the value equals
        // total. Example: with weights IdleKick 3 and HeadShake 2 (total 5), a roll of 4 leaves 1
        // after IdleKick and -1 after HeadShake, so HeadShake is chosen.
        int roll = Math.Min(total - 1, (int)BullRandom(0f, total));
        if ((roll -= idleKick) < 0)
        {
            return AmbientAction.IdleKick;
        }
        if ((roll -= headShake) < 0)
        {
            return AmbientAction.HeadShake;
        }
        if ((roll -= sniff) < 0)
        {
            return AmbientAction.Sniff;
        }
        if ((roll -= scratch) < 0)
        {
            return AmbientAction.Scratch;
        }
        if ((roll -= flutter) < 0)
        {
            return AmbientAction.Flutter;
        }
        if ((roll -= moo) < 0)
        {
            return AmbientAction.Moo;
        }
        if ((roll -= lieDown) < 0)
        {
            return AmbientAction.LieDown;
        }
        if ((roll -= sparring) < 0)
        {
            return AmbientAction.Sparring;
        }
        // DustBath takes the remainder, so the order of the subtractions above sets which action
        // owns each slice.
        return AmbientAction.DustBath;
    }

    private bool TryStartAmbientServer(AmbientAction action, bool echo)
    {
        // Sparring skips CanStartAmbientServer here because FindSparPartnerServer already runs the
        // same checks through CanStartSocialAmbientServer.
        if (action == AmbientAction.Sparring)
        {
            return TryStartSparringServer();
        }
        if (action == AmbientAction.DustBath && !CanStartSocialAmbientServer())
        {
            return false;
        }
        if (!CanStartAmbientServer(action))
        {
            return false;
        }
        // Only a non-echo play may schedule a moo echo. The tag just marks the debug log.
        PlayAmbientServer(action, !echo, echo ? " (echo)" : string.Empty);
        return true;
    }

    /// <summary>
    /// Checks state, stun, lying, social activity and the current clip. Unlike
    /// CanStartAmbientServer, it ignores _moving and the post-clip gap, and it never schedules an
    /// echo.
    /// </summary>
    internal bool TryPlayReactionClipServer(AmbientAction action)
    {
        if (!IsSpawned || isEnemyDead || currentBehaviourStateIndex != StateGraze || EnemyStun.IsStunned(this))
        {
            return false;
        }
        if (IsLyingServer || SocialAmbientBusyServer || UnityEngine.Time.time < _ambientBusyUntil)
        {
            return false;
        }
        PlayAmbientServer(action, false, " (reaction)");
        return true;
    }

    private void PlayAmbientServer(AmbientAction action, bool scheduleEcho, string tag)
    {
        float now = UnityEngine.Time.time;
        // Any walk is stopped and grazing is turned off before the clip, so the animation plays in
        // place.
        StandStill();
        SetGrazing(false);
        // The gap runs after the clip ends. For example, a 2 s clip at t=100 with a 4 s gap is
        // busy until 102, and no new ambient starts before 106.
        _ambientBusyUntil = now + AmbientClipSeconds(action);
        _ambientGapEnd = _ambientBusyUntil + AmbientMinGap;
        if (action == AmbientAction.LieDown)
        {
            // The minimum lie is at least 1 s and the maximum is never below the minimum. The lie
            // is timed from the end of the lie-down clip, so busy until 102 plus a roll of 30
            // gives a lie end of 132.
            float lieMin = Math.Max(1f, Plugin.ModConfig?.LieSecondsMin.Value ?? 20f);
            float lieMax = Math.Max(lieMin, Plugin.ModConfig?.LieSecondsMax.Value ?? 45f);
            _lying.Value = true;
            _lieEndTime = _ambientBusyUntil + BullRandom(lieMin, lieMax);
            // RestKind.None marks an ordinary ambient lie, which AmbientServerTick ends on its
            // timer and not through NightRestHoldsServer.
            _restKind = RestKind.None;
            _restEndTime = _lieEndTime;
            int downCount = 1;
            int total = 1;
            if (_herd != null)
            {
                // The extra herd counts are used only for the log line.
                downCount = CountHerdDownServer(_herd, out total, true);
            }
            Plugin.Log?.LogInfo(string.Format(
                "[BeetleBull] bull {0} (herd {1}) rests ({2}/{3} down)",
                NetworkObjectId,
                _herd?.Id,
                downCount,
                total));
        }
        else if (action == AmbientAction.HeadShake)
        {
            // A head shake queues a trot-burst roll for when its clip ends.
            QueueTrotBurstRollServer(_ambientBusyUntil);
        }
        else if (action == AmbientAction.Moo)
        {
            if (RoundManager.Instance != null)
            {
                RoundManager.Instance.PlayAudibleNoise(transform.position, MooNoiseRange, MooNoiseLoudness);
            }
            if (scheduleEcho)
            {
                TryScheduleMooEchoServer();
            }
        }
        else if (action == AmbientAction.DustBath)
        {
            // This end time is what SocialAmbientBusyServer and TickSocialAmbientServer read, so
            // the dust bath lasts exactly one clip.
            _dustBathEndTime = _ambientBusyUntil;
            Plugin.Log?.LogInfo(string.Format(
                "[BeetleBull] bull {0} (herd {1}) dust bath",
                NetworkObjectId,
                _herd?.Id));
        }
        // The action goes to clients as a byte, so AmbientAction values must fit in 0..255.
        AmbientClientRpc((byte)action);
        if (DebugLogsEnabled)
        {
            Dbg($"#{NetworkObjectId}: ambient {action}{tag}.");
        }
    }

    private bool CanStartAmbientServer(AmbientAction action)
    {
        if (!IsSpawned || isEnemyDead || currentBehaviourStateIndex != StateGraze || EnemyStun.IsStunned(this))
        {
            return false;
        }
        // StandUp is driven only by StandUpServer, and None means no action, so neither can start
        // as an ambient.
        if (action == AmbientAction.None || action == AmbientAction.StandUp)
        {
            return false;
        }
        if (IsLyingServer || _moving || SocialAmbientBusyServer)
        {
            return false;
        }
        float left = UnityEngine.Time.time;
        if (left < _ambientBusyUntil || left < _ambientGapEnd)
        {
            return false;
        }
        // Only LieDown has an extra condition, from CanLieDownServer.
        return action != AmbientAction.LieDown || CanLieDownServer();
    }

    private bool CanStartSocialAmbientServer()
    {
        // HeadShake is passed only to run the general checks without the lie-down rule. Social
        // ambients also need a bull that is not grazing, listening or reacting, in a herd that is
        // not migrating or fleeing.
        if (!CanStartAmbientServer(AmbientAction.HeadShake) || _grazing.Value || IsListeningServer || _reaction != Reaction.None)
        {
            return false;
        }
        return (_herd == null || !_herd.Migrating) && !HerdFleeingServer();
    }

    private BeetleBullAI FindSparPartnerServer()
    {
        // Needs a herd, daytime, an expired cooldown, no player within 3 units and an agent on the
        // NavMesh.
        if (_herd == null || IsNight() || UnityEngine.Time.time < _sparCooldownUntil || !CanStartSocialAmbientServer())
        {
            return null;
        }
        if (AnyPlayerWithinServer(3f) || agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return null;
        }
        BeetleBullAI best = null;
        float bestDistance = 8f;
        List<BeetleBullAI> members = _herd.Members;
        for (int i = 0; i < members.Count; i++)
        {
            BeetleBullAI other = members[i];
            if (other == null || !other.IsLivingMemberOf(_herd))
            {
                continue;
            }
            // If any member is already paired or sparring, the whole search fails, so a herd has
            // at most one spar at a time.
            if (other._sparPartner != null || other._sparring.Value)
            {
                return null;
            }
            if (other == this || UnityEngine.Time.time < other._sparCooldownUntil)
            {
                continue;
            }
            if (!other.CanStartSocialAmbientServer() || other.AnyPlayerWithinServer(3f))
            {
                continue;
            }
            float distance = PlanarDistance(transform.position, other.transform.position);
            // The nearest eligible member within 8 planar units wins. Because the test is <=, a
            // tie goes to the member later in the list.
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }
        return best;
    }

    private bool TryStartSparringServer()
    {
        BeetleBullAI partner = FindSparPartnerServer();
        if (partner == null)
        {
            return false;
        }
        // The initiator's target is 2.4 units ahead of the partner and must resolve to a clear
        // point within 0.35 of that spot. Otherwise no pair is formed.
        Vector3 slot = partner.transform.position + partner.FlatForward() * 2.4f;
        if (!TryClearTripServer(
                slot,
                0.35f,
                true,
                out Vector3 point,
                out _) ||
            PlanarDistance(slot, point) > 0.35f)
        {
            return false;
        }
        // The links are set on both bulls, and only the initiator drives the bout in
        // TickSocialAmbientServer.
        _sparPartner = partner;
        partner._sparPartner = this;
        _sparInitiator = true;
        partner._sparInitiator = false;
        _sparSetupTarget = point;
        _sparSetupEndTime = UnityEngine.Time.time + 8f;
        // The agent's stopping distance is saved in _sparStoppingDistance and set to zero so the
        // walk ends on the slot itself.
        _sparStoppingDistance = agent.stoppingDistance;
        agent.stoppingDistance = 0f;
        // Pending moo echoes and trot-burst rolls are cleared on both bulls so neither fires
        // during setup.
        _mooEchoTime = partner._mooEchoTime = -1f;
        _burstRollPending = partner._burstRollPending = false;
        partner.StandStill();
        partner.SetGrazing(false);
        MoveTo(point, 0f, MotionTier.Walk);
        // If MoveTo did not start a walk, the pairing is undone at once and the ambient counts as
        // failed.
        if (!_moving)
        {
            EndSparringServer("setup blocked", false);
            return false;
        }
        return true;
    }

    private void TickSocialAmbientServer(float now, bool night)
    {
        // A dust bath stops on leaving Graze, a stun, a herd flight or lying down. When none of
        // these happens, it ends on its timer and 0 marks no bath.
        if (_dustBathEndTime > 0f &&
            (currentBehaviourStateIndex != StateGraze ||
             EnemyStun.IsStunned(this) ||
             HerdFleeingServer() ||
             IsLyingServer))
        {
            CancelSocialAmbientServer("interrupted");
        }
        else if (_dustBathEndTime > 0f && now >= _dustBathEndTime)
        {
            _dustBathEndTime = 0f;
        }
        BeetleBullAI partner = _sparPartner;
        if (partner == null)
        {
            return;
        }
        // A non-null reason from SparInterruptReasonServer ends the pairing for both bulls.
        string reason = SparInterruptReasonServer(partner, night);
        if (reason != null)
        {
            CancelSocialAmbientServer(reason);
            return;
        }
        // The partner returns here. Its facing and timing are set by the initiator's tick.
        if (!_sparInitiator)
        {
            return;
        }
        // Sparring bulls turn toward each other at 90 degrees per second.
        float step = 90f * UnityEngine.Time.deltaTime;
        // The partner turns toward the initiator on every tick, including during the walk to the
        // slot.
        partner.FaceTowards(transform.position, step);
        if (!_sparring.Value)
        {
            // Setup has 8 seconds from pairing before it times out.
            if (now >= _sparSetupEndTime)
            {
                EndSparringServer("setup timeout", false);
                return;
            }
            // While the initiator is more than 0.35 from the slot it keeps walking. If it has
            // stopped short, the pairing ends.
            if (PlanarDistance(transform.position, _sparSetupTarget) > 0.35f)
            {
                if (!_moving)
                {
                    EndSparringServer("setup blocked", false);
                }
                return;
            }
            StandStill();
            FaceTowards(partner.transform.position, step);
            Vector3 toPartner = partner.transform.position - transform.position;
            toPartner.y = 0f;
            // The bout starts only when the bulls are 2.4 apart within 0.35 and each faces the
            // other within 10 degrees. A partner who has drifted keeps the pair waiting until it
            // lines up or setup times out.
            if (Mathf.Abs(toPartner.magnitude - 2.4f) > 0.35f ||
                Vector3.Angle(FlatForward(), toPartner) > 10f ||
                Vector3.Angle(partner.FlatForward(), -toPartner) > 10f)
            {
                return;
            }
            // The bout lasts 3 to 6 seconds, with a single kick exchange 1.5 seconds in. Both
            // sparring flags are set together.
            float duration = BullRandom(3f, 6f);
            _sparEndTime = now + duration;
            _sparKickTime = now + 1.5f;
            _sparring.Value = partner._sparring.Value = true;
            SparFallbackPairServer(partner, AmbientAction.HeadShake);
            Plugin.Log?.LogInfo(string.Format(
                "[BeetleBull] bulls {0} and {1} (herd {2}) spar for {3:F1} s",
                NetworkObjectId,
                partner.NetworkObjectId,
                _herd.Id,
                duration));
            return;
        }
        FaceTowards(partner.transform.position, step);
        // Reaching the end time ends the bout normally, which passes true to EndSparringServer,
        // unlike the setup failures.
        if (now >= _sparEndTime)
        {
            EndSparringServer("finished", true);
            return;
        }
        if (_sparKickTime > 0f && now >= _sparKickTime)
        {
            // _sparKickTime is zeroed so the kick exchange fires only once per bout.
            _sparKickTime = 0f;
            SparFallbackPairServer(partner, AmbientAction.IdleKick);
        }
    }
}
