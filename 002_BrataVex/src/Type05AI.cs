/*
 * Holds this enemy's per-instance state and implements its networked audio cues and blood visuals.
 * On the server, a cue is resolved by a seeded `Type05CueHost` into concrete leaf choices, logged,
 * and broadcast in a `ClientRpc` packet. Each peer plays cues through its own `Type05AudioPlayer`.
 * An audio cursor walks the current clip's timeline, and each sound event it crosses is sent as a
 * cue; footstep events also raise a game noise. Blood works in two halves: the server credits a
 * kill once per catch serial by writing shared state, and every peer turns state changes into
 * coat, drip and footprint visuals. `OnNetworkSpawnAudio` must run before the audio methods do
 * anything, and `OnNetworkDespawnAudio` returns them all to no-ops.
 */
using System;
using BepInEx.Logging;
using Dissonance;
using HarmonyLib;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Video;
using UnityEngine.Rendering.HighDefinition;
using BrataVex.World;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    private const string LookingCue = "RT_sfx_t5_looking";
    private const float PersonalityLookVolume = 0.45f;
    private const float StepNoiseRange = 12f;
    private const float StepNoiseLoudness = 0.6f;
    /// <summary>
    /// Mixed into the server's cue random seed together with the map seed and network object id, so
    /// robots in the same round draw different cue variations.
    /// </summary>
    private const int AudioSeedSalt = 2047189201;
    /// <summary>
    /// Set on every peer at spawn. The cue host, leaf list, leaf buffer and crossing list below are
    /// created only on the server, so client code paths must not touch them.
    /// </summary>
    private Type05CueCatalogue _audioCatalogue;
    private Type05AudioPlayer _audio;
    private Type05CueHost _cueHost;
    private List<Type05CueLeafChoice> _sendLeaves;
    /// <summary>
    /// Fixed at 255 entries because the packet sends the leaf count as a byte. Entries past the
    /// current count keep values from earlier sends.
    /// </summary>
    private Type05CueLeafChoice[] _sendBuffer;
    private List<Type05ClipCrossing> _crossings;

    private const string BloodFootLeftName = "bone_leg_foot_l";
    private const string BloodFootRightName = "bone_leg_foot_r";
    private const string BloodHandName = "blood_hand_left";
    private const string BloodHandRingName = "blood_hand_ring_left";
    private const float BloodWaterBelowFloor = 0.1f;
    private const float BloodWaterProbeRadius = 0.05f;

    // The most recent catch serial this robot has already credited a kill for.
    private int _bloodCreditedSerial;

    // Client-owned visible state. These fields are never serialized; they only
    // follow the shared state and repair spawn-in/late-join.
    private Type05BloodCoat _bloodCoat;
    private Type05FootprintPool _bloodPrints;
    private Type05BloodDrip _bloodDrip;
    private Transform _bloodHand;
    private Transform _bloodHandRing;
    private bool _bloodCanDrip;
    /// <summary>
    /// Set to 8 when a new kill credit arrives and zeroed on spawn, body change or a cleared kill
    /// time.
    /// </summary>
    private int _bloodBudget;
    private bool _bloodStepLeft;
    private Vector3 _bloodLastPosition;
    /// <summary>
    /// False until the first `UpdateBlood` frame, so the first frame reports zero velocity instead
    /// of a jump from the origin.
    /// </summary>
    private bool _bloodHasPosition;

    private static AccessTools.FieldRef<EnemyAI, Vector3> _vanillaVelocity;
    private static bool _vanillaVelocityLooked;
    private bool _isMind;
    private bool _declined;

    private const float LowProbeBottom = 0.1016f;
    private const float LowProbeTop = 2.2f;
    private const float StandingProbeAhead = 0.8128f;
    private const float StandingProbeRise = 0.1016f;
    private const float CoverProbeBottom = 0.9144f;
    private const float CoverProbeTop = 2.4384f;
    private const float MinCatchDirection = 1e-06f;
    private const int VanillaPlayerSlots = 4;

    /// <summary>
    /// Static, so a single instance is shared by every robot in the process.
    /// </summary>
    private static Type05CatchHistory _catchHistory;
    private static Type05CatchSpares _catchSpares;

    private Transform _grabSocket;
    private Type05VictimHold _victimHold;
    private BoxCollider _collisionBox;
    private bool _catchLive;
    private int _catchSerial;
    private ulong _catchClientId;
    private Type05CatchStage _catchStage;
    private Type05CatchAction _catchAction;
    private bool _catchLow;
    private Type05CatchCursor _catchCursor;
    private int _catchThrowDamage;
    private int _catchSlapDamage;
    private float _catchThrowDistance;
    private float _catchThrowSpeed;
    private float _catchThrowLift;
    private float _catchTurnSpeed;
    private bool _catchDamageSent;
    private bool _catchKillSent;
    private double _catchLaunchTime;
    private bool _catchLanded;
    private double _catchLandedAt;
    private Vector3 _catchFeet;
    private Vector3 _catchRoot;
    private int _catchPins;
    private float _catchPinMax;
    private float _catchHeadHeight;
    private float _catchFloor;
    private Type05ThrowPlan _throwPlan;
    private float _catchYaw;
    private Vector3 _heldRobot;
    private float _heldRobotYaw;
    private Vector3 _heldSocketOffset;
    private string _catchRefusal;
    private string _pickupFailure;
    private int _pickupFailureSlot;
    private ulong _pickupFailureClientId;
    private Vector3 _pickupFailureFeet;
    private Vector3 _pickupFailureRoot;

    private bool _lowHandled;
    private ulong _lowClientId;
    private double _lowCommittedAt;
    private Vector3 _lowFeet;
    private bool _lowWaits;
    private double _lowStartedAt;
    private float _lowWatchSeconds;
    private string _lowState;
    private Type05LowGrabGoals _lowGoals;
    private Type05LowGrabWatch _lowWatch;
    private ulong _lowGaveUpClientId;
    private double _lowGaveUpUntil;
    private bool _lowPath;

    private const float HeldInterval = float.MaxValue;
    private double _positionSendAt;

    private Transform _core;
    private Renderer _plateRenderer;
    private float _reactorMax;
    private int _cycle;
    private int _hitSeq;
    private double _recoverAt;
    private Vector3 _shutdownPosition;
    private bool _rebooting;
    private double _nextHurt;
    private Vector3 _hurtDirection;
    private float _hurtSpeed;
    private int _movingCycle;
    private bool _finalKill;
    private int _killCalls;
    private float _corpseLifetime;
    private double _corpseRemoveAt;
    private bool _wasStunned;
    private bool _killDeferred;
    private int _sparkNext;

    private Type05DirectorMind _director;
    private Type05DirectorInput[] _directorInputs;
    private bool[] _directorSelectable;
    private bool[] _directorTried;
    private Vector3[] _withdrawNodes;
    private float[] _withdrawAway;
    private bool _directorRunning;
    private double _directorTickAt;
    private bool _directorStopped;
    private int _stimuli;
    private bool _withdrawPending;
    private Type05Point _withdrawPendingFrom;
    private double _withdrawPendingUntil;
    private int _withdrawSlot;
    private ulong _withdrawClient;
    private int _withdrawStimuli;
    private bool _withdrawLeg;
    private int _trailsDeferred;
    private bool _directorNoPlayer;

    private const string DoorStrikeCue = "RT_sfx_Type5_5_Shot";
    private const double PressRefusalLogGap = 1d;
    private static int _lastWeldId;
    private static int _doorReconcilePass;
    private NetworkList<Type05DoorRecord> _doorLedger;
    private bool _doorReconcile;
    private ulong _sealGuardDoor;
    private bool _sealGuardPending;
    private int _doorRevision;
    private int _pressSequence;
    private const string WeldCue = "BlowTorch_Cut";
    private const float FarSideMetres = 1f;
    private const double ObservationLogSeconds = 1d;
    private const double TrapLogSeconds = 1d;
    private const double RouteLogSeconds = 5d;
    private Type05DoorOperation _doorOp;
    private int _doorEpoch;
    private Type05Trap _trap;
    private bool _trapDueLogged;
    private Type05SearchPause _searchPause;
    private Vector3 _doorStand;
    private float _doorSide;
    private double _doorCloseAt;
    private Type05LeafWatch _leafWatch;
    private double _doorCheckAt;
    private Type05SealRetry _sealRetry;
    private int _sealLoggedCount;
    private NavMeshPath _doorPath;
    private Type05DoorGroup _waitGroup;
    private Type05DoorWait _doorWait;
    private double _waitStart;
    private int _waitAttempts;
    private bool _waitPicture;
    private ulong _observationLogClient;
    private ulong _routeLogGroup;
    private string _routeLogReason;

    private const double RejectLogSeconds = 1d;
    private const double EligibleCheckSeconds = 0.2;
    private const int RetireHitCapacity = 16;
    private const int HandoverKindCount = 9;
    private Type05BodyLedger _ledger;
    private int[] _handoverIndices;
    private float[] _handoverSquared;
    private Collider[] _retireHits;
    private bool[] _eligibleLogged;
    private int[] _rejectKey;
    private double[] _rejectAt;
    private double _eligibleCheckAt;
    private bool _handoverWake;
    private double _handoverWakeEnd;
    private bool _handoverSearching;
    private bool _hasHandoverNoise;
    private Type05Noise _handoverNoise;
    private bool _hasCarriedTarget;
    private ulong _carriedTargetClient;
    private Vector3 _carriedTargetPoint;
    private double _chaseSince;
    private double _handoverCheckAt;
    private bool _depletedByPlayer;
    private int _depletedBySlot;
    private ulong _depletedByClient;
    private Vector3 _depletedByPoint;
    private bool _finalHoldLogged;

    private Type05HearingState _hearing;
    private bool _clueMoved;
    private double _nextVoiceCheck;

    private Type05HuntMind _hunt;
    private bool _huntLooks;
    private bool _chaseStartPending;
    private Type05Clip _chaseStartClip;
    private double _huntRetryAt;
    private bool _huntHeld;
    private bool _huntFacing;
    private bool _huntTargetRead;
    private Vector3 _huntTargetFeet;
    private float _huntSightDistance;
    private bool _huntReady;
    private bool _huntLossLogged;
    private bool _huntMomentumLogged;
    private bool _huntSpeedLogged;
    private bool _huntSpeedAway;
    private float _huntSpeedFactor;
    private double _huntSpeedChangedAt;
    private bool _huntSpeedSettlePending;

    private const float LampLumens = 2500f;
    private const float LampInnerPercent = 70f;
    private const float LampShadowNearPlane = 0.2f;
    private Light _lamp;
    private HDAdditionalLightData _lampData;

    private const int InitialCornerCapacity = 64;
    private const float NodeSnapUnits = 64f;
    private const float FirstWalkProbe = 0.1f;
    private const float FirstWalkWaitSeconds = 2f;
    private const float SettleSpeed = 0.05f;
    private const float SettleSeconds = 0.3f;
    private const float WalkHoldSmoothings = 3f;
    private const float CornerPassRadius = 0.25f;
    private const float MinDirectionDistance = 0.1f;
    private const float FullSpeedShare = 0.95f;
    private System.Random _random;
    private Type05WorkLoop _loop;
    private NavMeshPath _path;
    private NavMeshPath[] _candidatePaths;
    private bool[] _candidatePartial;
    private int _pickReachable;
    private List<Type05StopCandidate> _candidates;
    private List<int> _nodesInRange;
    private List<int> _sampleOrder;
    private Vector3[] _corners;
    private List<Type05Point> _ahead;
    private MotionStep _step;
    private double _stepStart;
    private double _glanceEnd;
    private double _holdEnd;
    private int _cornerCount;
    private int _cornerCursor;
    private Vector3 _stop;
    private Vector3 _lastStop;
    private float _wantedYaw;
    private float _walkSpeed;
    private bool _headLook;
    private bool _glanced;
    private string _walkEnd;
    private double _deadline;
    private float _cornerFactor;
    private double _cornerSampleAt;
    private double _lastAnchorWrite;
    private double _lastLookWrite;
    private bool _noStopLogged;
    private bool _yawSendForced;
    private LegStats _leg;
    private SenseMove _senseMove;
    private SenseNext _walkDropped;
    private TurnTrace _turn;
    private TurnTrace _closingTurn;
    private Type05Personality _personality;
    private Type05SearchMemory _memory;
    private float[] _selectionFactors;
    private float _loggedTemper;

    private const float LookStartReach = 5f;
    private const float MinLookAxis = 1e-08f;
    private Transform _headBone;
    private float _walkPhase;
    private double _walkPhaseTime;
    private double _shownLegStart;
    private Type05WalkExit _walkExit;
    private Vector3 _lastPosition;
    private float _lastYaw;
    private float _lookWeight;
    private Type05LookTrack _lookTrack;
    private GameObject _torch;
    private const string ScannerName = "scanner";
    private const int ScanTextureSize = 512;
    private const float MinScanAimSqr = 1e-6f;
    private static VideoClip[] _scanClips;
    private Transform _scanner;
    private Light _scanLight;
    private HDAdditionalLightData _scanLightData;
    private RenderTexture _scanTexture;
    private VideoPlayer _scanPlayer;
    private Type05ScanKey _scan;
    private ScanStage _scanStage;
    private long _scanFrame;
    private int _scanCookieUpdates;
    private bool _scanVisibleLogged;
    private int _scanSamples;

    private Type05SearchWorld _world;
    private Type05SearchPlan _plan;
    private float _searchSeconds;
    private ulong _searchClientId;
    private Type05SearchSource _searchSource;
    private bool _searchRestartDue;
    private SearchAct _searchAct;
    private SearchInspect _searchInspect;
    private int _searchGeneration;
    private double _searchActEnd;
    private SearchWalk _searchWalk;
    private Vector3 _searchWalkGoal;
    private float _searchWalkRadius;
    private double _searchWalkUntil;
    private Type05Lead _searchLead;
    private SearchCut _searchCut;
    private bool _searchHasGoal;
    private Vector3 _searchGoal;
    private bool _scanCueDue;
    private bool _scanCueSent;
    private byte _scanCueMovie;
    private double _scanCueStart;

    private const float SightCallWidth = 360f;
    private const float InsideSightCeiling = -80f;
    private const double LightLogSeconds = 1d;
    private const float LightLogStep = 0.1f;
    private Type05SenseMind _senses;
    private SenseTrace[] _senseTrace;
    private BreakerBox _breaker;
    private Type05SensesSettings _sensesSettings;
    private Vector3 _senseLook;
    private bool _senseHasLook;
    private bool _glimpseRefusalLogged;
    private bool _verifyGraceLogged;
    private bool _sightCeilingLogged;
    private const int BodyHitCapacity = 16;
    private RaycastHit[] _bodyHits;
    private Func<int, bool> _bodyHears;
    private Func<int, bool> _bodyReaches;
    private Type05Noise _heardNoise;
    private Type05SensesSettings _heardSettings;
    private float _heardDistance;
    private bool _heardWall;
    private double _proximityCheckAt;
    private Type05Dwell _proximityDwell;
    private ProximityTrack[] _proximityTracks;
    private bool _ambushLive;
    private bool _ambushHolding;
    private double _ambushUntil;
    private Vector3 _ambushWatch;

#pragma warning disable IDE0060

    /// <summary>
    /// Server-only entry point that plays a named cue now. It returns false when not the server,
    /// not spawned, before audio setup, or when the name is missing from the catalogue (logged as
    /// an error). Otherwise it returns whether `SendCue` produced an event.
    /// </summary>
    internal bool PlayCueHost(string cueName, float volume = 1f,
        float pitch = 1f, Type05CueGroup group = Type05CueGroup.None,
        Type05FootSide side = Type05FootSide.None)
    {
        // `_cueHost` is null on clients and whenever the catalogue was unavailable at spawn, so
        // this guard also covers "audio not set up".
        if (!IsServer || !IsSpawned || _cueHost == null) return false;
        if (!_audioCatalogue.TryFindCue(cueName, out int cue)) {
            Plugin.Log.LogError("[Type05] cue '" + cueName +
                "' is not in the cue table.");
            return false;
        }
        // `SendCue` returns 0 when the host cannot resolve any leaves, which is reported here as
        // false.
        return SendCue(cue, ServerNow, volume, pitch, group, side) != 0;
    }

    /// <summary>
    /// Takes an event id from the same counter `SendCue` uses and broadcasts it with the group, so
    /// stops and plays share one id sequence on the clients.
    /// </summary>
    internal void StopCueGroupHost(Type05CueGroup group)
    {
        if (!IsServer || !IsSpawned || _cueHost == null) return;
        ulong eventId = _cueHost.NextEventId();
        Plugin.Log.LogInfo(string.Format(
            "[Type05] cue-stop robot={0} event={1} group={2}",
            NetworkObjectId, eventId, group));
        StopCueGroupClientRpc(eventId, (byte)group);
    }

    [ClientRpc]
    private void StopCueGroupClientRpc(ulong eventId, byte group)
    {
        // Peers whose audio was never built, because no catalogue was available at spawn, ignore
        // the stop.
        if (_audio != null) _audio.StopGroup(eventId,
            (Type05CueGroup)group);
    }

    /// <summary>
    /// Runs on every peer. The player's voice capacity is the sum of `MaxLeaves` over the main cues
    /// found in the catalogue, and its range is the largest `MaxDistance`; for example, cues with 3
    /// and 5 leaves give capacity 8. Cues missing from the catalogue are skipped silently.
    /// </summary>
    private void OnNetworkSpawnAudio()
    {
        Type05CueCatalogue catalogue = Type05AudioAssets.Catalogue;
        // Without a catalogue, every audio field stays null and each audio method returns at its
        // first guard.
        if (catalogue == null) return;
        int capacity = 0;
        float maxDistance = 0f;
        foreach (string name in MainCues) {
            if (!catalogue.TryFindCue(name, out int cue)) continue;
            capacity += catalogue.MaxLeaves(cue);
            maxDistance = Mathf.Max(maxDistance,
                catalogue.MaxDistance(cue));
        }
        _audioCatalogue = catalogue;
        _audio = new Type05AudioPlayer(creatureVoice.transform, catalogue,
            Type05AudioAssets.Clips, capacity, maxDistance);
        // Clients stop here, because they only play what the server sends.
        if (!IsServer) return;
        // Falls back to 0 when there is no round instance, so the seed then depends only on the
        // object id and salt.
        int spawnSeed = StartOfRound.Instance != null
            ? StartOfRound.Instance.randomMapSeed : 0;
        // `*` binds tighter than `^`, so the seed is `(spawnSeed*397) ^ id ^ salt`. For seed 1 and
        // id 5, that is 397 ^ 5 = 392, then XORed with the salt. Overflow wraps in the default
        // unchecked context.
        _cueHost = new Type05CueHost(catalogue, new System.Random(
            spawnSeed * 397 ^ (int)NetworkObjectId ^ AudioSeedSalt));
        _sendLeaves = new List<Type05CueLeafChoice>(255);
        _sendBuffer = new Type05CueLeafChoice[255];
        _crossings = new List<Type05ClipCrossing>();
        // Primes the cursor for the state the robot already holds at spawn, since
        // `AudioStateWrite` only reacts to later changes.
        Type05State currentState = State;
        Type05ClipKey key = Type05ClipKey.Of(in currentState);
        BeginAudioCursor(in key);
    }

    /// <summary>
    /// Stops every playing and pending voice, resets the host's state, and clears the cursor. It
    /// then drops every audio reference so `UpdateAudio`, the host methods and the send path all
    /// become no-ops until the next spawn.
    /// </summary>
    private void OnNetworkDespawnAudio()
    {
        if (_audio == null) return;
        _audio.StopAll(out int stopped, out int cancelled);
        if (_cueHost != null) _cueHost.Reset();
        _audioCursor.Clear();
        Plugin.Log.LogInfo(string.Format(
            "[Type05] audio-reset robot={0} stopped={1} cancelled={2}",
            NetworkObjectId, stopped, cancelled));
        _audio = null;
        _audioCatalogue = null;
        _cueHost = null;
        _sendLeaves = null;
        _sendBuffer = null;
        _crossings = null;
    }

    /// <summary>
    /// Per-frame driver. Output routing is attached once, on the first frame that has a player. On
    /// the server, a non-walking clip is advanced by wall time since the clip's start; a walking
    /// clip is left to `AdvanceWalkAudio`, which steps by animation phase instead. The player is
    /// then ticked with the listener position on every peer.
    /// </summary>
    private void UpdateAudio()
    {
        if (_audio == null) return;
        if (!_audio.Routed) _audio.Route(creatureSFX, creatureVoice);
        double now = ServerNow;
        if (_cueHost != null && _audioCursor.Active
            && _audioCursor.Key.Phase != Type05Phase.Walking) {
            double elapsed = now - _audioCursor.Key.Start;
            // The elapsed seconds double as the "shown phase" value, which is only used in
            // footstep logs.
            AdvanceAudioCursor(elapsed, (float)elapsed);
        }
        _audio.Tick(now, Type05AudioPlayer.ListenerPosition());
    }

    /// <summary>
    /// Server-side hook for state writes. If the clip key is unchanged, nothing happens. Otherwise,
    /// a non-walking cursor is first advanced up to the new clip's start time, so events between
    /// the last frame and the switch still fire. For example, an old start of 10.0 and a new
    /// `ClipStartTime` of 10.4 advance to 0.4 before the new cursor begins.
    /// </summary>
    private void AudioStateWrite(in Type05State previous,
        in Type05State next)
    {
        if (_cueHost == null) return;
        Type05ClipKey newKey = Type05ClipKey.Of(next);
        if (newKey == Type05ClipKey.Of(in previous)) return;
        if (_audioCursor.Active
            && _audioCursor.Key.Phase != Type05Phase.Walking) {
            double reached = next.ClipStartTime
                - _audioCursor.Key.Start;
            AdvanceAudioCursor(reached, (float)reached);
        }
        BeginAudioCursor(in newKey);
    }

    /// <summary>
    /// Walking clips are not started here; the cursor is cleared and `BeginWalkAudio` starts it
    /// later with the real gait phase. Other clips start at progress 0, with their length taken
    /// from `Plugin.ClipLengths` and looping decided by the phase.
    /// </summary>
    private void BeginAudioCursor(in Type05ClipKey key)
    {
        if (key.Phase == Type05Phase.Walking) {
            _audioCursor.Clear();
            return;
        }
        _audioCursor.Begin(key, _audioCatalogue.EventsFor(key.Clip),
            Plugin.ClipLengths[(int)key.Clip],
            Type05ClipAudio.Loops(key.Phase), 0d);
    }

    /// <summary>
    /// Starts the cursor partway into the clip. For example, phase 0.25 of a 1.2 s clip starts at
    /// 0.3 s, so footsteps line up with the shown gait.
    /// </summary>
    private void BeginWalkAudio(in Type05State state, float phase)
    {
        if (_cueHost == null) return;
        float duration = Plugin.ClipLengths[state.Clip];
        _audioCursor.Begin(Type05ClipKey.Of(in state),
            _audioCatalogue.EventsFor((Type05Clip)state.Clip), duration,
            Type05ClipAudio.Loops(state.Phase), phase * duration);
    }

    /// <summary>
    /// `step` is a fraction of one gait cycle converted to seconds of clip. For example, progress
    /// 0.3 plus a step of 0.1 on a 1.2 s clip advances to 0.42.
    /// </summary>
    private void AdvanceWalkAudio(float step)
    {
        if (_cueHost == null || !_audioCursor.Active
            || _audioCursor.Key.Phase != Type05Phase.Walking) return;
        AdvanceAudioCursor(_audioCursor.Progress
            + step * Plugin.ClipLengths[(int)_audioCursor.Key.Clip],
            _walkPhase);
    }

    /// <summary>
    /// While `CatchSoundsWait` holds, the cursor is neither advanced nor allowed to send, and it
    /// keeps its earlier progress. Each crossed event becomes one cue send.
    /// </summary>
    private void AdvanceAudioCursor(double to, float shownPhase)
    {
        if (CatchSoundsWait) return;
        _crossings.Clear();
        _audioCursor.Advance(to, _crossings);
        Type05ClipKey key = _audioCursor.Key;
        for (int i = 0; i < _crossings.Count; i++) {
            Type05ClipCrossing crossing = _crossings[i];
            Type05ClipSoundEvent sound = _audioCursor.Event(
                crossing.Event);
            // A walking cursor's progress is not anchored to the key's start time, so its events
            // are stamped with the current server time. Other clips use the clip start plus the
            // event's offset.
            double eventTime = key.Phase == Type05Phase.Walking
                ? ServerNow : key.Start + crossing.Progress;
            ulong cueEvent = SendCue(sound.Cue, eventTime, sound.Volume,
                sound.Pitch, Type05CueGroup.None, sound.Side);
            // Footsteps also raise a game noise even when the cue send failed, in which case the
            // logged event id is 0.
            if (sound.Cue == _audioCatalogue.FootstepCue)
                PlayStepNoise(cueEvent, key.Clip, crossing.Cycle,
                    in sound, shownPhase);
        }
    }

    /// <summary>
    /// True only during a live catch whose stage and action the catch rules say should hold sounds,
    /// and only while the cursor is on an attacking clip.
    /// </summary>
    private bool CatchSoundsWait => _catchLive
        && Type05CatchRules.SoundsWait(_catchStage, _catchAction)
        && _audioCursor.Key.Phase == Type05Phase.Attacking;

    /// <summary>
    /// Raises a game noise at the robot's position with range 12, loudness 0.6 and noise id 0. The
    /// event, clip, cycle and phase arguments only feed the log line, which is written even when no
    /// round manager exists.
    /// </summary>
    private void PlayStepNoise(ulong eventId, Type05Clip clip, int cycle,
        in Type05ClipSoundEvent sound, float shownPhase)
    {
        Vector3 worldPosition = transform.position;
        if (RoundManager.Instance != null)
            RoundManager.Instance.PlayAudibleNoise(worldPosition,
                StepNoiseRange, StepNoiseLoudness, 0);
        char side = sound.Side == Type05FootSide.Left ? 'L'
            : sound.Side == Type05FootSide.Right ? 'R' : '-';
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] PlayAudibleNoise event={eventId} clip={Type05ClipPlan.StateName(clip)} cycle={cycle} t={sound.Time:F3} phase={shownPhase:F3} side={side} pos=({worldPosition.x:F2}, {worldPosition.y:F2}, {worldPosition.z:F2}) range={StepNoiseRange} loudness={StepNoiseLoudness} noiseID=0"));
    }

    /// <summary>
    /// Resolves the cue into leaf choices at the current server time. On failure it logs a cue-gap
    /// and returns 0. `startedAt` can lie before the send time when it comes from a clip timeline,
    /// so clients receive both the seed and the timeline start.
    /// </summary>
    private ulong SendCue(int cue, double startedAt, float volume,
        float pitch, Type05CueGroup group, Type05FootSide side)
    {
        double sent = ServerNow;
        if (!_cueHost.TryResolve(cue, sent, _sendLeaves, out ushort seed)) {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] cue-gap robot={NetworkObjectId} cue={_audioCatalogue.CueName(cue)} at {sent:F3}"));
            return 0;
        }
        ulong eventId = _cueHost.NextEventId();
        // The packet carries the whole fixed buffer plus `Count`, so only the first `Count`
        // entries are meaningful to receivers.
        _sendLeaves.CopyTo(_sendBuffer);
        // `CueLine` is cleared before use, so each send produces exactly one log line.
        var line = CueLine.Clear().Append(FormattableString.Invariant($"[Type05] cue-send robot={NetworkObjectId} event={eventId} cue={_audioCatalogue.CueName(cue)} seed={seed} start={startedAt:F3} vol={volume:F3} pitch={pitch:F3} group={group} side={side} leaves={_sendLeaves.Count}:"));
        string separator = " ";
        for (int i = 0; i < _sendLeaves.Count; i++) {
            Type05CueLeafChoice leaf = _sendLeaves[i];
            line.Append(separator).Append(FormattableString.Invariant(
                $"{_audioCatalogue.FileName(leaf.File)}@{leaf.Delay:F3} v{leaf.Volume:F3} p{leaf.Pitch:F3}"));
            separator = "; ";
        }
        Plugin.Log.LogInfo(line.ToString());
        PlayCueClientRpc(new Type05CuePacket {
            EventId = eventId,
            Cue = (ushort)cue,
            Seed = seed,
            StartedAt = startedAt,
            Volume = volume,
            Pitch = pitch,
            Group = (byte)group,
            Side = (byte)side,
            Count = (byte)_sendLeaves.Count,
            Leaves = _sendBuffer
        });
        return eventId;
    }
#pragma warning restore IDE0060

    /// <summary>
    /// Server-only. `TryCredit` derives the new blood level from the current level, this catch's
    /// serial and the last credited serial. A refusal is logged as stale and leaves state
    /// untouched.
    /// </summary>
    internal void CreditBloodKill()
    {
        if (!IsServer) return;
        Type05State state = State;
        if (!Type05BloodRules.TryCredit(state.BloodLevel, _catchSerial,
            _bloodCreditedSerial, out byte newLevel)) {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] blood-skip robot={NetworkObjectId} serial={_catchSerial} last={_bloodCreditedSerial} reason=stale"));
            return;
        }
        double killedAt = ServerNow;
        // Recording the serial before the write means a repeated credit call for the same catch
        // reaches `TryCredit` with matching serials.
        _bloodCreditedSerial = _catchSerial;
        // The credit goes through shared state, so every peer sees it in `ApplyBlood` rather than
        // through a separate message.
        WriteState(Type05BloodRules.WithCredit(state, newLevel, killedAt));
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[Type05] blood-credit robot={NetworkObjectId} body={state.BodyIndex} serial={_catchSerial} old={state.BloodLevel} level={newLevel} at={killedAt:F3}"));
    }

    /// <summary>
    /// Runs on every peer to turn a state transition into blood visuals. A new credit refills the
    /// drip budget, then fades the coat if the level rose and otherwise snaps it. Without a new
    /// credit, the coat is re-snapped on spawn, on a body change, or when the shown level drifted
    /// from the state.
    /// </summary>
    private void ApplyBlood(in Type05State previous, in Type05State current,
        bool spawn)
    {
        if (_bloodCoat == null) return;
        if (Type05BloodRules.IsNewCredit(in previous, in current, spawn)) {
            _bloodBudget = 8;
            if (Type05BloodRules.CoatRose(in previous, in current, spawn))
                _bloodCoat.FadeTo(current.BloodLevel, ServerNow);
            else _bloodCoat.Show(current.BloodLevel);
        } else if (spawn || previous.BodyIndex != current.BodyIndex
            || current.BloodLevel != _bloodCoat.Shown) {
            _bloodCoat.Show(current.BloodLevel);
        }
        // Spawn, a body switch, or a kill time dropping from positive to zero clears the budget
        // and both footprint flags, so old prints and drips do not carry over.
        if (spawn || previous.BodyIndex != current.BodyIndex
            || previous.BloodKillAt > 0d && current.BloodKillAt <= 0d) {
            _bloodBudget = 0;
            _bloodHasPrint[0] = false;
            _bloodHasPrint[1] = false;
        }
        // Exact double comparison is intended here, because the kill time is copied through state
        // unchanged. Without a level or kill-time change, nothing is logged.
        if (!spawn && previous.BloodLevel == current.BloodLevel
            && previous.BloodKillAt.Equals(current.BloodKillAt)) return;
        string killAge = current.BloodKillAt > 0d
            ? FormattableString.Invariant($"{ServerNow - current.BloodKillAt:F2}")
            : "-";
        Plugin.Log.LogInfo(string.Format(
            "[Type05] blood-sync robot={0} body={1} level={2} killAge={3} spawn={4}",
            NetworkObjectId, current.BodyIndex, current.BloodLevel,
            killAge, spawn ? 1 : 0));
    }

    /// <summary>
    /// Per-frame, on every peer with a coat. Velocity comes from the position change over
    /// `Time.deltaTime`; for example, 0.1 m in 0.02 s gives 5 m/s. It is zero on the first frame or
    /// when delta is 0.
    /// </summary>
    private void UpdateBlood()
    {
        if (_bloodCoat == null) return;
        double now = ServerNow;
        if (_bloodCoat.Fading) _bloodCoat.Tick(now);
        Vector3 floor = transform.position;
        float delta = Time.deltaTime;
        Vector3 velocity = _bloodHasPosition && delta > 0f
            ? (floor - _bloodLastPosition) / delta : Vector3.zero;
        _bloodLastPosition = floor;
        _bloodHasPosition = true;
        // The drip is built lazily, only once assets are ready and the rules say a recent kill
        // still drips. After that it is ticked every frame, even after the drip window passes.
        if (_bloodCanDrip && Type05BloodAssets.DripReady) {
            Type05State state = State;
            bool moving = Type05BloodRules.IsAwakePhase(state.Phase);
            if (_bloodDrip == null && Type05BloodRules.DripLive(
                state.BloodKillAt, now, moving))
                _bloodDrip = new Type05BloodDrip(NetworkObjectId);
            _bloodDrip?.Tick(now, state.BloodKillAt, moving, velocity,
                _bloodHand, _bloodHandRing);
        }
        // Footprints age on local `Time.time`, while the coat and drip follow server time.
        _bloodPrints?.Tick(Time.time);
    }
}
