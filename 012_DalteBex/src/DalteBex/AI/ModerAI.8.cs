/*
 * Runs the grab, crush, throw and antler-pin attacks, with the server deciding outcomes and
 * clients applying them. The server-side GrabRoutine plays each clip, waits for its animation
 * event or a deadline, then writes HeldPlayerIndex or sends kill and launch ClientRpcs. Clients
 * react to HeldPlayerIndex changes by locking the named victim to or releasing them from this
 * enemy through ModerVictimLock. Antler touches go the other way: the victim's own client asks the
 * server to pin, and the server re-checks state, sender ownership and distance before killing and
 * pinning. A victim's client can also ask to be let out of the hand, which ends an ongoing grab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace DalteBex.AI;

public sealed partial class ModerAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Clip lengths and event points in frames at ClipFrameRate; Seconds converts them, e.g.
    /// GrabContactFrame 36 is 0.6 s and GrabFrames 72 is 1.2 s.
    /// </summary>
    private const float ClipFrameRate = 60f;
    private const int GrabFrames = 72;
    private const int GrabContactFrame = 36;
    private const int LiftCrushFrames = 270;
    private const int CrushFrame = 210;
    private const int DropFrame = 216;
    private const int ThrowFrames = 96;
    private const int ThrowPickupFrame = 14;
    private const int ThrowReleaseFrame = 60;
    private const int AntlerHitFrames = 36;
    // Small slack past an event frame before the coroutine gives up waiting for the mirror.
    private const float EventSlackSeconds = 0.5f;
    /// <summary>
    /// Extra reach the server allows over Config.GrabReach when it re-checks a grab request.
    /// </summary>
    private const float GrabServerSlack = 0.65f;
    private const float GrabBodyHeight = 1.8f;
    private const float ThrowElevationDegrees = 35f;
    /// <summary>
    /// A pin request is refused once the victim stands farther than this from the enemy's root.
    /// </summary>
    private const float PinServerReach = 8f;
    private const float PinAttachWindowSeconds = 2f;
    // The 0.5 between two clientside pin requests is the only thing standing between an antler that
    // stays inside the trigger and a stream of ServerRpcs.
    private const float PinRequestCooldownSeconds = 0.5f;
    private const int DeadBodyLimbIndex = 5;

    /// <summary>
    /// Picks between the right-hand bone and grabPoint in VictimSocket; every HeldPlayerIndex
    /// change resets it to false here.
    /// </summary>
    private bool _victimOnHand;
    /// <summary>
    /// Time.time before which OnAntlerTouch sends no new pin request from this client.
    /// </summary>
    private float _pinRequestBlockedUntil;

    private const float SightRange = 60f;
    private const float SightHalfAngle = 70f;
    private const float ProximityAwareness = 12f;
    private const float LookConeDegrees = 15f;
    private const int LookRange = 120;

    private const float TurnDegreesPerSecond = 120f;
    private const float DefaultAcceleration = 12f;
    private const float ChargeAcceleration = 40f;
    private const float ChargeOvershoot = 8f;
    private const float ChargeAheadDegrees = 35f;
    private const float ChargeCooldownSeconds = 8f;
    private const float ChargeArriveDistance = 2f;
    private const float ChargeSlackSeconds = 1.5f;
    private const float FleeArriveDistance = 6f;
    private const float FleeTimeoutSeconds = 40f;
    private const float FleeFallbackDistance = 60f;
    private const float StalkRepathSeconds = 6f;
    private const float StalkCircleMinStep = 8f;
    private const float StalkSeenPenalty = 30f;
    private const float StalkNodeEyeHeight = 3f;
    private const float CallMinSeconds = 25f;
    private const float CallMaxSeconds = 40f;

    /// <summary>A single fallback figure, and only where the model has no resolved eye at all.</summary>
    private const float FallbackEyeHeight = 4.5f;
    private const float FallbackAimHeight = 1.45f;
    private const float PlayerEyeHeight = 1.6f;
    private const float StareApproachExtraSeconds = 10f;
    private const float StareApproachPathCheckSeconds = 1f;

    [SerializeField] private Animator animator;
    [SerializeField] private AudioSource footsteps;
    [SerializeField] private Transform grabPoint;
    [SerializeField] private Transform scanPoint;
    [SerializeField] private Transform antlerSocketL;
    [SerializeField] private Transform antlerSocketR;
    [SerializeField] private Transform eyeL;
    [SerializeField] private Transform eyeR;
    [SerializeField] private Transform torsoHandR;
    [SerializeField] private Transform torsoSpine3;
    [SerializeField] private Collider antlerTriggerL;
    [SerializeField] private Collider antlerTriggerR;
    [SerializeField] private Transform doorReach;
    [SerializeField] private Collider torsoHitbox;
    [SerializeField] private ModerAnimEvents animEvents;

    private Coroutine _actionRoutine;
    private PlayerControllerB _senseTarget;
    private PlayerControllerB _stalkNearest;
    private PlayerControllerB _looker;
    private PlayerControllerB _faceTarget;
    private PlayerControllerB _closeTarget;
    private Vector3 _approachPosition;
    private float _approachTime;
    private bool _rollPending;
    private float _lastTargetTime;
    private float _lastSeenTime;
    private float _lastIntervalTime;
    private float _lookedAtSeconds;

    private ModerStareStage _stareStage;
    /// <summary>Roll taken for Down -> Walk; the walk speed is read from it when Walk begins.</summary>
    private double _stareRoll;
    private float _stareStageDeadline;
    private float _stareNextPathCheck;
    /// <summary>Events already seen for the blessed and warned descent; every observer mirrors them.</summary>
    private int _stareUpMark;

    private Vector3 _chargeEnd;
    private float _chargeDeadline;
    private bool _chargeHit;
    private float _chargeHitTime;
    private float _nextChargeTime;
    private bool _actionDone;
    private bool _threw;
    private double _throwRoll;
    private Vector3 _stalkDestination;
    private float _nextStalkRepathTime;
    private Vector3 _fleeDestination;
    private float _fleeDeadline;
    private float _nextCallTime;
    private bool _siegeDoorway;

    /// <summary>
    /// Negative sentinels, so they cannot collide with a real landmark index, which would be zero
    /// or more.
    /// </summary>
    private const int NoLandmark = -1;
    private const int ShipEdgeLandmark = -2;
    private const int NoiseLandmark = -3;
    private const float RingRetrySeconds = 10f;
    private const float RingNodeMinDistance = 5f;
    private const float LandmarkSampleRadius = 1.75f;
    private const float NoiseSampleRadius = 5f;
    private const float NoiseEnemyRadius = 3f;
    private const int NoiseOcclusionMask = 256;

    private Vector3 _territoryAnchor;
    private bool _ringBuilt;
    private float _nextRingBuildTime;
    private bool _shipEdgeKnown;
    private Vector3 _shipEdgePoint;
    private float _shipEdgeFromAnchor;
    private int _pickNumber;
    private bool _legActive;
    private Vector3 _legTarget;
    private ModerLeg _leg;
    private bool _vigilActive;
    private float _vigilStart;
    private float _vigilDuration;
    private bool _vigilTurned;
    private float _vigilYaw;
    private bool _noisePending;
    private Vector3 _pendingNoise;
    private Vector3 _investigatedNoise;

    private const int StareUpFrames = 180;
    private const int StareUpEventFrame = 90;
    private const int StareDownFrames = 36;
    /// <summary>Walking animation engages here; below it the legs stand.</summary>
    private const float MovingSpeedThreshold = 0.3f;
    private const float MaxObservedSpeed = 30f;
    private const float RemoteSpeedSmoothing = 8f;
    private const float PivotYawRate = 15f;
    private const float PivotMoveSpeed = 0.6f;
    private const float YawRateSmoothing = 12f;
    private const float MaxObservedYawRate = 720f;
    private const float StepPitchMin = 0.92f;
    private const float StepPitchMax = 1.08f;
    private const float StepWalkVolume = 0.8f;
    private const float StepRunVolume = 1f;
    public AudioSource footstepBass;
    private const float StepMinPace = 0.5f;
    private const int MaxStepVariants = 4;

    private const float StepRunBassThreshold = 1f;

    private const float BreathLoopVolume = 0.35f;
    private const string EyeMaterialName = "M_DeerGod_Eyes";
    private const string StepKindRun = "run";
    private const int NoAction = -1;
    private const float ActionCancelFadeSeconds = 0.2f;
    [SerializeField] private Light eyeLight;

    private Vector3 _lastLocomotionPosition;
    private bool _hasLocomotionPosition;
    private float _remoteSpeed;
    private float _lastYaw;
    private bool _hasLastYaw;
    private float _yawRate;

    private bool _audioRouted;
    private bool _stareDroneLocal;
    private AudioClip _lastWalkStep;
    private AudioClip _lastRunStep;
    private bool _alertPlayed;

    private PlayerControllerB _lookPlayer;

    private const int DoorRipFrames = 300;
    private const int DoorOpenFrame = 252;
    private const float SiegeTimeoutSeconds = 180f;
    private const float DoorAlignmentSeconds = 0.2f;
    private const float DoorReachFallbackDistance = 2.4f;
    private const float ShipDoorSearchInterval = 5f;
    private const float DoorPoseTolerance = 1f;
    private const float PathClearanceSkin = 0.05f;
    private const string ShipDoorClosedBool = "Closed";
    private const string ShipDoorPryBool = "PryingOpenDoor";
    private const string ShipDoorPryFloat = "pryOpenDoor";

    private HangarShipDoor _shipDoor;
    private float _siegeDeadline;
    private bool _siegeMoving;
    private float _siegeApproachStarted;
    private bool _siegeRecoveryUsed;
    private bool _siegeFailed;
    private bool _siegeBackingOut;
    private Vector3 _siegeBackoutRoot;
    private Vector3 _siegeRoot;
    private float _siegeYaw;
    private float _shipEntryUntil;
    private bool _siegeOpenedDoor;
    private bool _shipPursuing;
    private bool _shipExiting;
    private bool _doorRipLocal;
    private int _doorRipLocalId;
    private int _doorRipFinishedId;
    private int _doorRipLastId;
    private float _doorRipStartLocal;
    private Vector3 _doorRipRoot;
    private float _doorRipYaw;
    private Vector3 _doorRipAlignFrom;
    private Quaternion _doorRipRotationFrom;
    private bool _doorRipAligned;
    private float _nextSiegeTime;
    private bool[] _sheltered;
    private EnemyAI _retaliationFaceEnemy;
    private PlayerControllerB _retaliationFacePlayer;
    private float _retaliationFaceUntil;
    private bool _turnModelPosed;
    private byte _turnSerial;
    private ModerState _turnStartState;
    private float _turnStartWantedYaw;
    private float _turnWantedYaw;

    /// <summary>
    /// Unlike IsHeldSlot, this also answers false for a null player or a dead enemy.
    /// </summary>
    internal bool IsHolding(PlayerControllerB player)
    {
        return player != null && !isEnemyDead && HeldPlayerIndex.Value >= 0 &&
               VictimRpc.FromSlot(HeldPlayerIndex.Value) == player;
    }

    /// <summary>
    /// Where the held victim is attached: the right hand bone once the victim is on the hand,
    /// otherwise grabPoint, otherwise the root.
    /// </summary>
    internal Transform VictimSocket
    {
        get
        {
            if (_victimOnHand && torsoHandR != null) return torsoHandR;
            if (grabPoint != null) return grabPoint;
            return transform;
        }
    }

    /// <summary>
    /// Turned half a circle from the enemy's heading, so the held victim faces back toward the
    /// body.
    /// </summary>
    internal float VictimYaw => transform.eulerAngles.y + 180f;

    /// <summary>
    /// Null while HeldPlayerIndex is negative, which is how "nothing held" is stored.
    /// </summary>
    private PlayerControllerB HeldPlayer
    {
        get
        {
            if (HeldPlayerIndex.Value < 0) return null;
            return VictimRpc.FromSlot(HeldPlayerIndex.Value);
        }
    }

    /// <summary>
    /// Frames to seconds at 60 fps, e.g. 210 frames gives 3.5 s.
    /// </summary>
    private static float Seconds(int frames)
    {
        return frames / ClipFrameRate;
    }

    private bool IsHeldSlot(PlayerControllerB player)
    {
        return HeldPlayerIndex.Value >= 0 && VictimRpc.FromSlot(HeldPlayerIndex.Value) == player;
    }

    /// <summary>
    /// Clears the result flags of any earlier action before the coroutine starts, so readers of
    /// _actionDone and _threw never see stale values from a previous grab.
    /// </summary>
    private void BeginGrab(PlayerControllerB target)
    {
        _actionDone = false;
        _threw = false;
        _throwRoll = 0d;
        _thrown = ModerPlayer.None;
        Halt();
        targetPlayer = target;
        _actionRoutine = StartCoroutine(GrabRoutine(target));
    }

    /// <summary>
    /// Server-side sequence: grab clip, then either lift-and-crush or throw if someone ended up in
    /// the hand. Every wait also ends early if the enemy dies.
    /// </summary>
    private System.Collections.IEnumerator GrabRoutine(PlayerControllerB target)
    {
        var start = Time.time;
        var contactMark = EventMark(ModerAnimEvent.GrabContact);
        _faceTarget = target;
        PlayActionServer(ModerAction.Grab);

        // The event at frame 36 is expected at 0.6 s; the wait gives up at 1.1 s if the event mark
        // never changes.
        var contactDeadline = start + Seconds(GrabContactFrame) + EventSlackSeconds;
        while (!isEnemyDead && EventMark(ModerAnimEvent.GrabContact) == contactMark && Time.time < contactDeadline)
            yield return null;
        // Facing is only forced until contact, so the enemy stops turning toward the target once
        // the hand closes.
        _faceTarget = null;

        // The seize is decisive here: one reach question at the instant the mouth comes down, and the
        // person the hand is shut around decides what happens next.
        if (!isEnemyDead)
        {
            // Only the nearest grabbable player in reach and sight at contact is chosen; the
            // server RPC then re-validates before HeldPlayerIndex is set.
            var victim = ResolveGrabVictim();
            if (victim != null) RequestGrabServerRpc(SlotOf(victim));
        }

        // The rest of the grab clip plays out to 1.2 s whether or not anyone was caught.
        var grabEnd = start + Seconds(GrabFrames);
        while (!isEnemyDead && Time.time < grabEnd)
            yield return null;

        // If the grab missed, both follow-ups are skipped and the routine goes straight to marking
        // the action done.
        if (!isEnemyDead && HeldPlayer != null)
        {
            // ChooseCrush gets a fresh random value and the configured chance; when it answers
            // false, the held player is thrown instead.
            if (ModerMoodLogic.ChooseCrush(UnityEngine.Random.value, Config.CrushChance.Value))
            {
                var crushStart = Time.time;
                var crushMark = EventMark(ModerAnimEvent.Crush);
                var dropMark = EventMark(ModerAnimEvent.Drop);
                PlayActionServer(ModerAction.LiftCrush);

                // Crush event at frame 210 is expected at 3.5 s after crushStart, so the wait ends
                // by 4.0 s.
                var crushDeadline = crushStart + Seconds(CrushFrame) + EventSlackSeconds;
                while (!isEnemyDead && EventMark(ModerAnimEvent.Crush) == crushMark && Time.time < crushDeadline)
                    yield return null;

                // Re-read after the wait because the victim may have been released meanwhile, in
                // which case no kill is sent.
                var held = HeldPlayer;
                if (!isEnemyDead && held != null)
                    CrushVictimClientRpc((ulong)HeldPlayerIndex.Value, VictimRpc.TargetOwner(held));

                // Drop at frame 216 (3.6 s) is waited for up to 4.1 s before the hand is emptied.
                var dropDeadline = crushStart + Seconds(DropFrame) + EventSlackSeconds;
                while (!isEnemyDead && EventMark(ModerAnimEvent.Drop) == dropMark && Time.time < dropDeadline)
                    yield return null;
                if (!isEnemyDead)
                    HeldPlayerIndex.Value = -1;

                // Holds the state until the whole 270-frame clip, 4.5 s, has played.
                var crushEnd = crushStart + Seconds(LiftCrushFrames);
                while (!isEnemyDead && Time.time < crushEnd)
                    yield return null;
            }
            else
            {
                var releaseStart = Time.time;
                var releaseMark = EventMark(ModerAnimEvent.ThrowRelease);
                PlayActionServer(ModerAction.Throw);

                // Release event at frame 60 is expected at 1.0 s; the wait ends by 1.5 s.
                var releaseDeadline = releaseStart + Seconds(ThrowReleaseFrame) + EventSlackSeconds;
                while (!isEnemyDead
                    && EventMark(ModerAnimEvent.ThrowRelease) == releaseMark
                    && Time.time < releaseDeadline)
                    yield return null;

                var thrown = HeldPlayer;
                if (!isEnemyDead && thrown != null)
                {
                    // The slot is captured before HeldPlayerIndex is cleared, since HeldPlayer
                    // reads null once it is -1.
                    var slot = HeldPlayerIndex.Value;
                    _thrown = new ModerPlayer(slot, thrown.actualClientId);
                    var launch = ThrowLaunch();
                    // Clearing the index first makes every client release the victim lock through
                    // the change callback; the ClientRpc then applies the launch on the victim's
                    // side.
                    HeldPlayerIndex.Value = -1;
                    ThrowVictimClientRpc((ulong)slot, launch, VictimRpc.TargetOwner(thrown));
                }
                else if (!isEnemyDead)
                {
                    HeldPlayerIndex.Value = -1;
                }

                // Set even when nobody was left to throw, so later logic sees that the throw
                // branch ran.
                _threw = true;
                var throwEnd = releaseStart + Seconds(ThrowFrames);
                while (!isEnemyDead && Time.time < throwEnd)
                    yield return null;
            }
        }

        // A new roll is drawn on every exit, including misses and deaths, before _actionDone
        // signals completion.
        _throwRoll = UnityEngine.Random.value;
        _actionDone = true;
        _actionRoutine = null;
    }

    /// <summary>
    /// Each accepted candidate shrinks reach to its own distance, so the closest player wins; on an
    /// exact tie the later one in allPlayerScripts replaces the earlier.
    /// </summary>
    private PlayerControllerB ResolveGrabVictim()
    {
        var origin = GrabHandPosition;
        var reach = Config.GrabReach.Value;
        PlayerControllerB best = null;
        foreach (var candidate in StartOfRound.Instance.allPlayerScripts)
        {
            if (!IsGrabbable(candidate)) continue;
            var distance = DistanceToBody(origin, candidate);
            if (distance > reach || !HasLineOfSight(candidate)) continue;
            best = candidate;
            reach = distance;
        }

        return best;
    }

    /// <summary>
    /// Falls back to a point 3 units ahead of the root when the hand bone is not assigned.
    /// </summary>
    private Vector3 GrabHandPosition
    {
        get
        {
            if (torsoHandR != null) return torsoHandR.position;
            return transform.position + transform.forward * 3f;
        }
    }

    /// <summary>
    /// Distance from a point to the player's body, treated as a vertical segment from the feet up
    /// to 1.8 units.
    /// </summary>
    private static float DistanceToBody(Vector3 point, PlayerControllerB player)
    {
        var position = player.transform.position;
        // Example: hand at y 3 and feet at y 0 clamp to y 1.8; with 1 unit horizontal gap the
        // result is sqrt(1 + 1.44), about 1.56.
        var bodyY = Mathf.Clamp(point.y, position.y, position.y + GrabBodyHeight);
        return Vector3.Distance(point, new Vector3(position.x, bodyY, position.z));
    }

    /// <summary>
    /// Builds the launch velocity: a flat direction at 35 degrees elevation scaled to
    /// Config.ThrowSpeed.
    /// </summary>
    private Vector3 ThrowLaunch()
    {
        var away = transform.forward;
        away.y = 0f;
        // A near-vertical forward would give a zero flat vector, so world forward is used instead.
        away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
        var handed = torsoHandR != null ? torsoHandR.forward : away;
        handed.y = 0f;
        // The hand's flat direction is kept only when it points at least partly the way the body
        // faces; otherwise the body direction is used.
        if (handed.sqrMagnitude < 0.0001f || Vector3.Dot(handed.normalized, away) < 0f)
            handed = away;
        else
            handed.Normalize();

        // Speed 10 gives about 8.19 horizontally (cos 35 is about 0.819) and 5.74 upward (sin 35
        // is about 0.574).
        var speed = Config.ThrowSpeed.Value;
        var elevation = ThrowElevationDegrees * Mathf.Deg2Rad;
        return handed * (speed * Mathf.Cos(elevation))
               + Vector3.up * (speed * Mathf.Sin(elevation));
    }

    /// <summary>
    /// Players on ladders can never be grabbed.
    /// </summary>
    private bool IsGrabbable(PlayerControllerB player)
    {
        return IsTargetable(player) && !player.isClimbingLadder;
    }

    /// <summary>
    /// Server-side re-check of a grab: only during Grab, only with an empty hand, and with
    /// GrabServerSlack added to the reach.
    /// </summary>
    private bool CanServerGrab(PlayerControllerB player)
    {
        if (!IsServer || isEnemyDead) return false;
        if (State != ModerState.Grab) return false;
        if (HeldPlayerIndex.Value >= 0) return false;
        if (!IsGrabbable(player)) return false;
        return DistanceToBody(GrabHandPosition, player) <= Config.GrabReach.Value + GrabServerSlack
               && HasLineOfSight(player);
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestGrabServerRpc(int playerIndex, ServerRpcParams rpcParams = default)
    {
        // Requests are dropped unless they arrive from the server's own client id, which is where
        // GrabRoutine runs.
        if (!IsServer || rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        var player = VictimRpc.FromSlot(playerIndex);
        if (!CanServerGrab(player)) return;

        HeldPlayerIndex.Value = playerIndex;
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Grabbed {PlayerName(player)}.");
    }

    /// <summary>
    /// Called for a player who leaves the hand; does nothing for a player without a slot or when
    /// the enemy is despawned or dead.
    /// </summary>
    internal void RequestReleaseHeld(PlayerControllerB player)
    {
        var playerIndex = SlotOf(player);
        if (playerIndex >= 0 && IsSpawned && !isEnemyDead)
            ReleaseHeldServerRpc(playerIndex);
    }

    [ServerRpc(RequireOwnership = false)]
    private void ReleaseHeldServerRpc(int playerIndex, ServerRpcParams rpcParams = default)
    {
        // Ignored unless the named slot is the one currently held.
        if (!IsServer || isEnemyDead || playerIndex < 0 || HeldPlayerIndex.Value != playerIndex) return;
        var player = VictimRpc.FromSlot(playerIndex);
        // Only the client owning that player's slot may release them.
        if (!VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, player)) return;

        HeldPlayerIndex.Value = -1;
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] {PlayerName(player)} was teleported out of the hand.");
        // The hand is emptied in any state, but the attack is only interrupted when still in Grab.
        if (State != ModerState.Grab) return;

        // The coroutine stops and all clients cancel the playing clip before the new state begins,
        // so no further grab steps run.
        StopActionRoutine();
        CancelActionClientRpc();
        // The next state comes from the current mood via ReleasedGrabOutcome, with a follow-up
        // target chosen first.
        _senseTarget = FollowUpTarget();
        EnterState(ModerMoodLogic.ReleasedGrabOutcome((ModerMood)Mood.Value));
    }

    /// <summary>
    /// Runs on the clients chosen by the params; resolves the victim locally and kills them by
    /// crushing with a gib effect.
    /// </summary>
    [ClientRpc]
    private void CrushVictimClientRpc(ulong playerSlot, ClientRpcParams clientRpcParams = default)
    {
        var victim = VictimRpc.LocalVictimFromSlot(playerSlot);
        // Already-dead or missing victims are skipped, so a repeated RPC cannot kill twice.
        if (victim == null || victim.isPlayerDead) return;
        ModerBloodFxBridge.RequestGib(victim, "ModerCrush", 3);
        victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing, 0);
    }

    /// <summary>
    /// Frees the victim from this enemy's lock and hands them the launch velocity as an external
    /// force.
    /// </summary>
    [ClientRpc]
    private void ThrowVictimClientRpc(ulong playerSlot, Vector3 launch, ClientRpcParams clientRpcParams = default)
    {
        var victim = VictimRpc.LocalVictimFromSlot(playerSlot);
        if (victim == null || victim.isPlayerDead) return;
        DalteBex.World.ModerVictimLock.Release(victim, this);
        victim.externalForceAutoFade = launch;
    }

    /// <summary>
    /// Empties the hand when the held player is gone, dead, no longer controlled, or the state has
    /// left Grab.
    /// </summary>
    private void ValidateHeldPlayer()
    {
        var index = HeldPlayerIndex.Value;
        if (index < 0) return;

        var held = VictimRpc.FromSlot(index);
        if (held == null || !held.isPlayerControlled || held.isPlayerDead || State != ModerState.Grab)
            HeldPlayerIndex.Value = -1;
    }

    /// <summary>
    /// Network-variable change callback; all local attach and detach work happens in
    /// ApplyHeldPlayerIndexLocal.
    /// </summary>
    private void OnHeldPlayerIndexChanged(int previous, int next)
    {
        ApplyHeldPlayerIndexLocal(previous, next);
    }

    private void ApplyHeldPlayerIndexLocal(int previous, int next)
    {
        // A changed index releases the previous victim's lock before the new one is taken; setting
        // the same index again leaves the lock untouched.
        if (previous >= 0 && previous != next)
            ReleaseHeldLocal(previous);

        // No lock is taken for -1 or while the enemy is dead.
        _victimOnHand = false;
        if (next < 0 || isEnemyDead) return;

        var player = VictimRpc.FromSlot(next);
        if (player != null) DalteBex.World.ModerVictimLock.Hold(player, this);
    }

    private void ReleaseHeldLocal(int playerIndex)
    {
        if (playerIndex < 0) return;

        var player = VictimRpc.FromSlot(playerIndex);
        if (player != null) DalteBex.World.ModerVictimLock.Release(player, this);
    }

    /// <summary>
    /// Runs on the client where the touched player is the local victim, and only during a charge.
    /// </summary>
    internal void OnAntlerTouch(PlayerControllerB player, int side)
    {
        if (isEnemyDead || State != ModerState.Charge || player == null || player.isPlayerDead ||
            !player.isPlayerControlled)
            return;
        // Blocks repeats for 0.5 s after each request, since a player can stay inside the antler
        // trigger over many frames.
        if (!VictimRpc.IsVictimLocal(player) || Time.time < _pinRequestBlockedUntil)
            return;

        var playerIndex = SlotOf(player);
        if (playerIndex < 0) return;

        _pinRequestBlockedUntil = Time.time + PinRequestCooldownSeconds;
        RequestAntlerPinServerRpc(playerIndex, side);
    }

    /// <summary>
    /// Server answer to an antler touch; after validation the victim is always killed, and pinned
    /// only if a side is free.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestAntlerPinServerRpc(int playerIndex, int side, ServerRpcParams rpcParams = default)
    {
        var player = VictimRpc.FromSlot(playerIndex);
        if (!CanServerPin(player, playerIndex, rpcParams.Receive.SenderClientId))
            return;

        // ChoosePinSide works from the current mask and the touched side; a negative result means
        // the body is not pinned.
        var kmSide = ModerMoodLogic.ChoosePinSide(PinnedBodiesMask.Value, side);
        KillPinnedVictimClientRpc((ulong)playerIndex, VictimRpc.TargetOwner(player));
        // Pinned slot and mask bit are set together so the mask reflects the occupied side.
        if (kmSide >= 0)
        {
            SetPinnedPlayer(kmSide, playerIndex);
            PinnedBodiesMask.Value = ModerMoodLogic.WithPin(PinnedBodiesMask.Value, kmSide);
        }
        // Only the first hit of a charge halts movement and starts the antler-hit clip; later pins
        // in the same charge skip this.
        if (!_chargeHit)
        {
            _chargeHit = true;
            _chargeHitTime = Time.time;
            Halt();
            PlayActionServer(ModerAction.AntlerHit);
        }
        if (Verbose) Plugin.Log?.LogInfo($"[ModerAI] Antler hit {PlayerName(player)} (touched side {side}, pinned side {kmSide}).");
    }

    /// <summary>
    /// Requires Charge state, a sender owning the slot, a targetable player not already pinned, and
    /// at most 8 units between the player and the enemy root.
    /// </summary>
    private bool CanServerPin(PlayerControllerB player, int playerIndex, ulong senderClientId)
    {
        if (!IsServer || isEnemyDead || State != ModerState.Charge || player == null) return false;
        if (!VictimRpc.SenderOwnsSlot(senderClientId, player) || !IsTargetable(player)) return false;
        if (IsPinnedSlot(playerIndex)) return false;
        return Vector3.Distance(player.transform.position, transform.position) <= PinServerReach;
    }
}
