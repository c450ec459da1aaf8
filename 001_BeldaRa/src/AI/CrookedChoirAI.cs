/*
 * Runs a networked creature whose behaviour lives in one server-written NetworkVariable snapshot.
 * On the host, Dispatch packs what the creature senses (target search, line of sight, strike-band
 * and capture-box tests, navmesh landing probes) into a ChoirInput. ChoirStateReducer.Reduce turns
 * that into the next state, and Commit publishes it and fires the side effects: the kill RPC,
 * soldier capture, masked spawn and AfterConsume. Every peer renders from the snapshot through
 * ApplySnapshotLocal, Update and LateUpdate, timed on server time so late joiners land mid-phase.
 * ResetRoundState clears the statics that instances share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BeldaRa.Motion;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace BeldaRa.AI;

[DefaultExecutionOrder(10000)]
public sealed partial class CrookedChoirAI : EnemyAI
{
    /// <summary>
    /// Every started instance; Start adds it and OnDestroy removes it. ResetRoundState walks it
    /// from the end and skips entries whose Unity object is already destroyed, since those compare
    /// equal to null.
    /// </summary>
    private static readonly List<CrookedChoirAI> LiveChoirs = new List<CrookedChoirAI>();
    private readonly ChoirBodyLayers _bodyLayers = new ChoirBodyLayers();
    /// <summary>
    /// Harmony reference to the base EnemyAI's private smoothing velocity. Update reads it to
    /// replay the base class's SmoothDamp step, and ApplyShiftLocal zeroes it so smoothing restarts
    /// cleanly after a shift.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyAI, Vector3> VanillaInterpolationVelocity =
        AccessTools.FieldRefAccess<EnemyAI, Vector3>("tempVelocity");
    /// <summary>
    /// Masked enemies spawned by any instance whose power level was added to the round budget.
    /// SettleChargedMaskedKill takes it back out exactly once per entry, and ReleaseMaskedCharges
    /// empties the list on a round reset.
    /// </summary>
    private static readonly List<MaskedPlayerEnemy> ChargedMasked = new List<MaskedPlayerEnemy>();
    /// <summary>
    /// Holds the whole behaviour state plus the root-warp revision. Only the host writes it
    /// (Dispatch, Commit, ApplyRootWarp); clients react in OnSnapshotChanged.
    /// </summary>
    private readonly NetworkVariable<ChoirSnapshot> _snapshot = new NetworkVariable<ChoirSnapshot>(new ChoirSnapshot
    {
        State = ChoirState.Initial,
    });
    private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
    private readonly AISearchRoutine _roamSearch = new AISearchRoutine();
    /// <summary>
    /// Set again on each network spawn and cleared by the first ApplySnapshotLocal. That first
    /// application skips phase-entry effects, applies a root shift only for phases that rest on it,
    /// and opens any running devour in seed mode.
    /// </summary>
    private bool _firstSnapshot = true;
    // Server-side sighting memory fed into the reducer input.
    private double _targetSeenAt = double.NegativeInfinity;
    /// <summary>
    /// Dispatch forwards _targetSeenAt only while the input target equals this victim, so switching
    /// victims reports negative infinity instead of the old sighting time.
    /// </summary>
    private ChoirVictim _targetSeenVictim = ChoirVictim.None;
    /// <summary>
    /// Capture token of the last kill this peer tried. TryKillVictimLocal runs every frame, and
    /// this keeps it to one KillPlayer call and one status report per capture.
    /// </summary>
    private uint _lastKilledCapture;
    private ChoirCorpse _corpse;
    private Transform _corpseMount;
    private ChoirSoldierCorpse _soldierCorpse;
    /// <summary>
    /// Capture token of the devour open on this peer; 0 means none is open. _seenSnap counts snaps
    /// already handled (0 to DevourSnaps). While _devourAborted is set, no more snaps are processed
    /// until the devour closes.
    /// </summary>
    private uint _devourCapture;
    private double _devourStartedAt;
    private ChoirPhase _devourPhase;
    private int _seenSnap;
    private bool _devourAborted;

    public AudioClip[] CueClips = Array.Empty<AudioClip>();
    public AudioClip[] ChatterClips = Array.Empty<AudioClip>();
    public AudioClip[] StalkBreathClips = Array.Empty<AudioClip>();
    public AudioClip[] FootstepClips = Array.Empty<AudioClip>();
    public Transform VisualRoot;
    public ChoirMotion Motion;
    public Animator VisualAnimator;
    private readonly float[] _voiceSamples = new float[256];
    private ChoirTiming _timing;
    private StartOfRound _round;
    private bool _started;
    private bool _roundStopped;
    private ChoirWarpDetector _rootWarp;
    private float _navigationAcceleration;
    private NetworkManager _subscribedManager;
    private bool _audioRouted;

    public bool BundleFootstepsAuthored;

    /// <summary>
    /// Landing probe tuning used by SurfacePoint and TryLanding. The allowed height change is one
    /// metre per metre of horizontal run plus 0.25 m. Heights are probed in 0.5 m steps with a 0.3
    /// m sample radius, refined up to two more times, and the result may sit at most 0.5 m sideways
    /// from the wanted end point.
    /// </summary>
    private const float LandingSampleRadius = 1f;
    private const float LandingRisePerRun = 1f;
    private const float LandingHeightSlack = 0.25f;
    private const float LandingProbeStep = 0.5f;
    private const float LandingProbeRadius = 0.3f;
    private const int LandingRefinements = 2;
    private const float LandingLateralSlack = 0.5f;
    /// <summary>
    /// Number of devour snaps. Snaps below this count step the corpse; reaching it finishes the
    /// corpse and the soldier corpse.
    /// </summary>
    private const int DevourSnaps = 4;

    public AudioSource FootstepSource;
    public ChoirMouthEmitter MouthEmitter;
    public GameObject PipeBloodPrefab;
    private ChoirPipeBlood _pipeBlood;

    private float _jawWeight;
    private double _chatterAt;
    private double _chatterEndsAt;
    private bool _chatterEligible;
    private double _breathNextAt;
    private double _breathEndsAt;
    private int _breathIndex;
    private bool _cueKeyed;
    private ChoirPhase _cuePhase;
    private double _cueStartedAt;
    private int _cueNext;
    private bool _spotFromRoam;
    // Post-consume ally state, snapshotted when the masked spawn is scheduled.
    private PlayerControllerB _consumedPlayer;
    private ulong _consumedClient;
    private int _consumedSuit;
    private uint _scheduledCapture;
    /// <summary>
    /// How many numberSpawned increments on the masked enemy type were made by this class during
    /// the round. ReleaseMaskedCharges subtracts exactly this many, clamped at zero.
    /// </summary>
    private static int _maskedCounted;
    private Animator _mouthAnimator;
    private Transform _victimAnchorPin;

    /// <summary>
    /// Sized to Motion.LegCount in Start. LateUpdate keeps each leg's last foot phase and reset
    /// generation here, so a swing-to-stance edge can be told apart from a reseed.
    /// </summary>
    private FootPhase[] _footPhases;
    private uint[] _footResets;
    private bool _footSampled;
    /// <summary>
    /// Bitmasks with one bit per leg group: groups airborne in the previous sample, and groups that
    /// took off and have not yet played their touchdown step.
    /// </summary>
    private int _airborneGroups;
    private int _pendingTouchdownGroups;
    private int _footstepIndex;
    private int _animationState;
    private ObservedGaitLatch _gait;
    private const float GaitCrossfadeSeconds = 0.2f;
    /// <summary>
    /// A strike entry blend of four 30 fps frames, about 0.133 s. _strikeCrossfadeAt holds the
    /// StartedAt of the strike being blended. NaN means none, and because NaN equals nothing the
    /// check in UpdateAnimationLocal fails until a blend begins.
    /// </summary>
    private const float StrikeCrossfadeSeconds = 4f / 30f;
    private double _strikeCrossfadeAt = double.NaN;

    /// <summary>
    /// Root-shift bookkeeping. _appliedShiftRevision stops a shift being applied twice. The
    /// _retreat fields cache the wall-retreat vector per shift revision and record how much of it
    /// has already been moved.
    /// </summary>
    private uint _appliedShiftRevision;
    private uint _retreatShift;
    private bool _retreatKnown;
    private Vector3 _retreatVector;
    private float _retreatApplied;

    /// <summary>
    /// Gait logging admits at most 8 events per 0.5 s window. The periodic line is also emitted at
    /// most every 0.5 s and reports how many events were suppressed since the last one. A frame
    /// longer than 50 ms counts as a long frame.
    /// </summary>
    private const double GaitLogInterval = 0.5;
    private const int GaitEventBudget = 8;
    private const float LongFrameSeconds = 0.05f;
    private bool _gaitLog;
    private bool _gaitLogSeeded;
    private double _gaitWindowAt;
    private int _gaitWindowEvents;
    private int _gaitSuppressed;
    private double _gaitPeriodicAt;
    private uint _gaitSeenRevision;
    private uint _gaitSeenWarp;
    private uint _gaitSeenResets;
    private int _gaitSeenPlannerResets;
    private int _gaitSeenFallbacks;

    private ulong _soldierCacheId;
    private EnemyAI _soldierCache;
    private ChoirSoldierHold _soldierHold;
    private EnemyAI _heldSoldier;
    private ChoirSoldierStatus _soldierStatus;

    /// <summary>
    /// Binds the body layers to the current animator, then starts the death layer. With no Motion
    /// the capture blend is taken as 1. When the layer reports it has entered death, the capture
    /// blend is copied to Motion.
    /// </summary>
    private void EnterDeathPresentation(bool live)
    {
        CacheMouthBindings();
        if (_bodyLayers.EnterDeath(live,
                Motion != null ? Motion.CaptureBlend : 1f, Time.time))
            ApplyDeathCapture();
    }

    private void UpdateBodyLayers()
    {
        CacheMouthBindings();
        _bodyLayers.Tick(_snapshot.Value.State.Phase, Time.time);
        if (_bodyLayers.DeathEntered)
            ApplyDeathCapture();
    }

    private void StartHitOverlay()
    {
        CacheMouthBindings();
        _bodyLayers.TryStartHit(_snapshot.Value.State.Phase, !isEnemyDead, Time.time);
    }

    private void ResetBodyLayers()
    {
        CacheMouthBindings();
        _bodyLayers.Reset();
        if (_bodyLayers.DeathEntered)
            ApplyDeathCapture();
    }

    /// <summary>
    /// Once the death layer says its capture settled, Motion is disabled, and the early return then
    /// stops any later writes. Until then, each call copies the layer's blend into Motion.
    /// </summary>
    private void ApplyDeathCapture()
    {
        if (Motion == null || !Motion.enabled) return;
        // Keep the recovery blend live until the death layer says its capture settled.
        Motion.CaptureBlend = _bodyLayers.CaptureBlend;
        if (_bodyLayers.CaptureSettled)
            Motion.enabled = false;
    }

    /// <summary>
    /// Static reset across every live instance. Masked charges and identities are cleared first,
    /// then each choir is marked round-stopped and its effects, body layers and navigation are
    /// reset. Stop is dispatched only by spawned host instances, because Dispatch has no effect
    /// elsewhere.
    /// </summary>
    internal static void ResetRoundState(bool advanceIdentityEpoch = true)
    {
        ReleaseMaskedCharges();
        ChoirMaskedIdentity.Reset(advanceIdentityEpoch);
        for (int index = LiveChoirs.Count - 1; index >= 0; index--)
        {
            CrookedChoirAI choir = LiveChoirs[index];
            if (choir == null) continue;
            choir._roundStopped = true;
            choir.ResetEffects("round-reset");
            choir.ResetBodyLayers();
            choir.StopNavigation();
            if (choir.IsServer && choir.IsSpawned) choir.Dispatch(ChoirEvent.Stop);
        }
    }

    /// <summary>
    /// Closes presentation, capture and navigation on disable. Stop is dispatched while the object
    /// is still spawned, so the snapshot leaves its phase before the soldier hold is released.
    /// </summary>
    private void OnDisable()
    {
        ResetEffects("disable");
        ResetBodyLayers();
        if (IsServer && IsSpawned) Dispatch(ChoirEvent.Stop);
        EndSoldierCapture("disable");
        StopNavigation();
        ResetRootWarpTracking();
    }

    // The reducer still rejects a valid host or victim from another victim's capture epoch.
    private void HandleCaptureStatus(
        ulong victimSlot, uint capture, ChoirCaptureStatus status, ulong sender)
    {
        // Reports are dropped unless the host is live and ChoirVictimIdentity accepts the slot,
        // capture token and sender against the current state. Only then does a Consumed or
        // Released event reach the reducer.
        ChoirState state = _snapshot.Value.State;
        if (!IsServer || !IsSpawned || isEnemyDead || _roundStopped || !RoundActive ||
            !ChoirVictimIdentity.AcceptCaptureReport(state, victimSlot, capture, sender))
            return;
        Dispatch(status == ChoirCaptureStatus.Consumed
            ? ChoirEvent.Consumed : ChoirEvent.Released);
    }

    /// <summary>
    /// Commit sends this only to the victim's owning client through VictimRpc.TargetOwner. It can
    /// arrive after the snapshot has moved on, which is why the slot and capture are checked
    /// against the current state.
    /// </summary>
    [ClientRpc]
    private void KillVictimClientRpc(
        ulong victimSlot, uint capture, ClientRpcParams rpcParams = default)
    {
        ChoirState state = _snapshot.Value.State;
        // Never kill by a client id that no longer belongs to this capture's victim.
        if (state.Victim != ChoirVictim.Player(victimSlot) ||
            state.Capture != capture) return;
        TryKillVictimLocal();
    }

    /// <summary>
    /// Runs on every peer each frame and from the RPC, but acts only where the victim slot resolves
    /// to a local player through VictimRpc.LocalVictimFromSlot. Consumed is reported only when this
    /// call turned a living player dead; an already-dead or surviving player is reported as
    /// Released, so the host can leave the capture.
    /// </summary>
    private void TryKillVictimLocal()
    {
        if (!_started || !IsSpawned || isEnemyDead || !RoundActive || _roundStopped) return;
        ChoirState state = _snapshot.Value.State;
        if (!ChoirStateReducer.KillPending(state) ||
            state.Capture == _lastKilledCapture ||
            !state.Victim.TryGetPlayerSlot(out ulong victimSlot)) return;

        PlayerControllerB victim = VictimRpc.LocalVictimFromSlot(victimSlot);
        if (victim == null) return;
        // Vanilla KillPlayer has no already-dead guard: only the first locally observed
        // death owns the capture lifecycle.
        _lastKilledCapture = state.Capture;
        bool wasDead = victim.isPlayerDead;
        if (!wasDead)
            victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        // KillPlayer can leave the player alive, so success is measured as alive before and dead
        // after rather than taken from the call.
        bool killed = !wasDead && victim.isPlayerDead;
        LogCapture(killed ? "killed"
            : (wasDead ? "kill-refused reason=already-dead" : "kill-refused"),
            state.Victim, state.Capture);
        ReportCaptureStatusServerRpc(victimSlot, state.Capture,
            killed ? ChoirCaptureStatus.Consumed : ChoirCaptureStatus.Released);
    }

    /// <summary>
    /// Debug-only. The distance is -1 when the target no longer resolves to a live object.
    /// </summary>
    private void LogCapture(string action, ChoirVictim target, uint capture)
    {
        if (Plugin.ModConfig == null || !Plugin.ModConfig.DebugLogs.Value) return;
        float distance = TryGetVictimPosition(target, out Vector3 position)
            ? Vector3.Distance(transform.position, position)
            : -1f;
        Plugin.Log.LogInfo(
            $"[ZENRIRIX Crooked Choir] {(IsServer ? "host" : "client")} time={Now:F3} " +
            $"{action} target={target} distance={distance:F3} token={capture}");
    }

    /// <summary>
    /// Logs only phase changes. The host calls it from Commit and clients from OnSnapshotChanged,
    /// so each side logs its own transitions once.
    /// </summary>
    private void LogTransition(ChoirState before, ChoirState after)
    {
        if (Plugin.ModConfig == null || !Plugin.ModConfig.DebugLogs.Value ||
            before.Phase == after.Phase) return;
        float distance = TryGetVictimPosition(after.Victim, out Vector3 position)
            ? Vector3.Distance(transform.position, position)
            : -1f;
        Plugin.Log.LogInfo(
            $"[ZENRIRIX Crooked Choir] {(IsServer ? "host" : "client")} time={Now:F3} " +
            $"{before.Phase}->{after.Phase} target={after.Victim} distance={distance:F3} token={after.Capture} snap={after.SnapIndex}");
    }

    /// <summary>
    /// Creates the mount object and both corpse helpers lazily; calling it again keeps the existing
    /// ones.
    /// </summary>
    private void InitializeCorpse()
    {
        if (_corpseMount == null)
            _corpseMount = new GameObject("ChoirCorpseMount").transform;
        if (_corpse == null)
            _corpse = new ChoirCorpse(_corpseMount);
        if (_soldierCorpse == null)
            _soldierCorpse = new ChoirSoldierCorpse();
    }

    /// <summary>
    /// The mount is a separate scene object, not a child, so it has to be destroyed explicitly. The
    /// soldier corpse helper has no scene object and is left alone.
    /// </summary>
    private void DestroyCorpseMount()
    {
        if (_corpseMount != null) Destroy(_corpseMount.gameObject);
        _corpseMount = null;
        _corpse = null;
    }

    /// <summary>
    /// Local devour driver, run each Update with seed false and from ApplySnapshotLocal with seed
    /// set on the first snapshot. It opens a devour when the snapshot enters Devour with a new
    /// non-zero capture. It closes when neither that devour nor its Recover is running, cuts the
    /// corpse short if Recover arrives before all snaps, and otherwise plays due snaps in order and
    /// then drives or settles the corpse.
    /// </summary>
    private void UpdateDevourLocal(bool seed)
    {
        ChoirState state = _snapshot.Value.State;
        // Disabled, despawned, stopped-round, and dead objects close through the same abort.
        bool live = _started && isActiveAndEnabled && IsSpawned && !isEnemyDead && !_roundStopped;
        bool pending = live && state.Phase == ChoirPhase.Devour && state.Capture != 0;
        // A new capture token replaces whatever devour was open; OpenDevourLocal closes the old
        // one first. While the round is inactive nothing opens, and the next line then treats the
        // old capture as no longer pending.
        if (pending && state.Capture != _devourCapture && RoundActive)
            OpenDevourLocal(state, seed);
        if (_devourCapture == 0) return;
        pending = pending && state.Capture == _devourCapture;
        bool recovering = live && state.Phase == ChoirPhase.Recover &&
            state.Capture == _devourCapture;
        // The close reason is recover-end only if this peer last saw the Recover phase while still
        // live; any other way out logs abort.
        if (!pending && !recovering)
        {
            CloseDevourLocal(live && _devourPhase == ChoirPhase.Recover
                ? "recover-end" : "abort");
            return;
        }
        _devourPhase = state.Phase;
        if (_devourAborted) return;
        // Recover with fewer than DevourSnaps snaps means the devour was cut short. The corpse and
        // blood are aborted, but the capture stays open so Recover can finish without reopening,
        // and the flag stops this branch from repeating.
        if (recovering && state.SnapIndex < DevourSnaps)
        {
            AbortDevourCorpse("devour-cancelled");
            if (_pipeBlood != null) _pipeBlood.End("devour-cancelled");
            _devourAborted = true;
            return;
        }
        // In Devour, snaps due follow the reducer's effective snap at server time; in Recover all
        // of them are due. For example, with _seenSnap 0 and EffectiveSnap 2, OnDevourSnap runs
        // for 1 and then 2 in the same frame.
        int snapsDue = pending ? ChoirStateReducer.EffectiveSnap(state, Now)
            : DevourSnaps;
        while (_seenSnap < snapsDue) OnDevourSnap(state, ++_seenSnap);
        // While snaps remain, the corpse follows the mouth pin. After the last snap, or during
        // Recover, Settle is called each frame so a body that arrives late still ends up placed.
        if (pending && _seenSnap < DevourSnaps) { DriveCorpse(state); return; }
        if (_corpse != null)
            LogCorpse(_corpse.Settle(_devourCapture,
                ChoirVictimIdentity.FromVictim(state.Corpse)), "late-body", state);
    }

    // `seed` means this object came into being mid-capture: snaps already past are skipped.
    private void OpenDevourLocal(ChoirState state, bool seed)
    {
        // OpenDevourLocal stores StartedAt because OnDevourSnap times each closure cue from it.
        if (_devourCapture != 0) CloseDevourLocal("abort");
        _devourCapture = state.Capture;
        _devourStartedAt = state.StartedAt;
        _devourPhase = ChoirPhase.Devour;
        _devourAborted = false;
        int effective = ChoirStateReducer.EffectiveSnap(state, Now);
        // A seeded open treats every snap already reached as seen, so none of them pulse or sting
        // late. If the devour is already complete, the corpse is finished at once.
        _seenSnap = seed ? effective : 0;
        if (_pipeBlood != null) _pipeBlood.BeginDevour(GetInstanceID(), transform);
        if (seed && effective >= DevourSnaps && _corpse != null)
            LogCorpse(_corpse.Finish(state.Capture,
                ChoirVictimIdentity.FromVictim(state.Corpse)), "late-join", state);
    }

    /// <summary>
    /// Clears the open capture and snap count so the next Devour capture opens fresh.
    /// </summary>
    private void CloseDevourLocal(string reason)
    {
        AbortDevourCorpse(reason);
        if (_pipeBlood != null) _pipeBlood.End(reason);
        _devourCapture = 0;
        _seenSnap = 0;
        _devourAborted = false;
    }

    /// <summary>
    /// Handles one snap edge. The blood pulses on every snap, but closure cues play only if their
    /// moment, StartedAt plus ClosureSeconds(snap), is still fresh on this observer. NextClosureCue
    /// walks the shared cue table for entries belonging to this snap. Snaps below DevourSnaps step
    /// the player corpse; the last one finishes both the soldier corpse and the player corpse.
    /// </summary>
    private void OnDevourSnap(ChoirState state, int snap)
    {
        if (_pipeBlood != null) _pipeBlood.Pulse(snap);
        // A snap edge already in the past on this observer does not replay its sting.
        if (ChoirEffectsTiming.AudioCueFresh(Now, _devourStartedAt +
            ChoirTiming.ClosureSeconds(snap)))
        {
            ChoirCue[] cueTable = ChoirAudioCues.Table;
            for (int index = ChoirAudioCues.NextClosureCue(snap, 0);
                 index < cueTable.Length;
                 index = ChoirAudioCues.NextClosureCue(snap, index + 1))
                PlayCue(cueTable[index]);
        }
        if (snap >= DevourSnaps && _soldierCorpse != null)
            LogSoldierCorpse(_soldierCorpse.Finish(_devourCapture), "snap4", state);
        if (_corpse == null) return;
        ChoirCorpseStep step = snap < DevourSnaps
            ? _corpse.Snap(_devourCapture)
            : _corpse.Finish(_devourCapture, ChoirVictimIdentity.FromVictim(state.Corpse));
        LogCorpse(step, "snap" + snap, state);
    }

    /// <summary>
    /// A soldier victim, or a soldier corpse still posing from earlier, is driven through the
    /// soldier path. The player corpse is pinned to the mouth pin frame, falls back to unanchored
    /// when that pin is missing, and gets the devour age clamped at zero.
    /// </summary>
    private void DriveCorpse(ChoirState state)
    {
        bool soldier = state.Corpse.Kind == ChoirVictimKind.Soldier;
        if (_soldierCorpse != null && (soldier || _soldierCorpse.Posing))
            DriveSoldierCorpse(state);
        if (soldier || _corpse == null) return;
        bool anchored = TryGetVictimFrame(out Vector3 position, out Quaternion rotation);
        LogCorpse(_corpse.Drive(
                state.Capture, ChoirVictimIdentity.FromVictim(state.Corpse),
                anchored, position, rotation,
                (float)System.Math.Max(0.0, Now - state.StartedAt)),
            "attach", state);
    }

    /// <summary>
    /// Same anchor and age as DriveCorpse; the soldier is resolved from its network id each frame
    /// through the one-slot cache.
    /// </summary>
    private void DriveSoldierCorpse(ChoirState state)
    {
        LogSoldierCorpse(_soldierCorpse.Drive(
                this, state.Capture, ResolveSoldier(state.Corpse),
                TryGetVictimFrame(out Vector3 position, out Quaternion rotation),
                position, rotation,
                (float)System.Math.Max(0.0, Now - state.StartedAt)),
            "attach", state);
    }

    /// <summary>
    /// Aborts both corpse helpers and logs any step they report against the current snapshot.
    /// </summary>
    private void AbortDevourCorpse(string reason)
    {
        if (_corpse != null)
            LogCorpse(_corpse.Abort(), reason, _snapshot.Value.State);
        if (_soldierCorpse != null)
            LogSoldierCorpse(_soldierCorpse.Abort(), reason, _snapshot.Value.State);
    }

    /// <summary>
    /// Debug-only translation of a corpse step into log lines. None is silent, and Released logs
    /// both a detach and a deactivate line.
    /// </summary>
    private void LogCorpse(ChoirCorpseStep step, string reason, ChoirState state)
    {
        if (step == ChoirCorpseStep.None || Plugin.ModConfig == null ||
            !Plugin.ModConfig.DebugLogs.Value) return;
        string head = $"[ZENRIRIX Crooked Choir] {(IsServer ? "host" : "client")} time={Now:F3} ";
        string tail = $" target={state.Corpse} token={_devourCapture}";
        switch (step)
        {
            case ChoirCorpseStep.Attached:
                Plugin.Log.LogInfo(head + $"corpse-attach distance={_corpse.AttachDistance:F3} lerp={_corpse.Lerping}" + tail);
                break;
            case ChoirCorpseStep.Released:
                Plugin.Log.LogInfo(head + $"corpse-detach reason={reason}" + tail);
                Plugin.Log.LogInfo(head + $"corpse-deactivate reason={reason}" + tail);
                break;
            case ChoirCorpseStep.Hidden:
                Plugin.Log.LogInfo(head + $"corpse-deactivate reason={reason} unattached" + tail);
                break;
            case ChoirCorpseStep.Lost:
                Plugin.Log.LogInfo(head + "corpse-lost reason=taken-by-another" + tail);
                break;
            case ChoirCorpseStep.Dropped:
                Plugin.Log.LogInfo(head + "corpse-detach reason=slot-cleared kept-visible" + tail);
                break;
        }
    }

    private void LogSoldierCorpse(ChoirCorpseStep step, string reason, ChoirState state)
    {
        if (step == ChoirCorpseStep.None || Plugin.ModConfig == null ||
            !Plugin.ModConfig.DebugLogs.Value) return;
        string head = $"[ZENRIRIX Crooked Choir] {(IsServer ? "host" : "client")} time={Now:F3} ";
        string tail = $" target={state.Corpse} token={_devourCapture}";
        switch (step)
        {
            case ChoirCorpseStep.Attached:
                Plugin.Log.LogInfo(head + $"corpse-attach soldier distance={_soldierCorpse.AttachDistance:F3} lerp={_soldierCorpse.Lerping}" + tail);
                break;
            case ChoirCorpseStep.Released:
                Plugin.Log.LogInfo(head + $"corpse-detach soldier reason={reason}" + tail);
                break;
            case ChoirCorpseStep.Lost:
                Plugin.Log.LogInfo(head + "corpse-lost soldier reason=hold-ended" + tail);
                break;
            case ChoirCorpseStep.Dropped:
                Plugin.Log.LogInfo(head + "corpse-detach soldier reason=soldier-lost" + tail);
                break;
        }
    }

    /// <summary>
    /// Server time from Netcode, so phase ages computed from StartedAt agree between host and
    /// clients. Local time is used when no NetworkManager is present.
    /// </summary>
    private double Now => NetworkManager != null
        ? NetworkManager.ServerTime.Time
        : Time.timeAsDouble;

    private bool Stunned => stunNormalizedTimer > 0f || stunnedIndefinitely > 0;

    /// <summary>
    /// False with no StartOfRound. Otherwise the reducer decides from the ship, loading, all-dead
    /// and leaving flags together with the current phase.
    /// </summary>
    private bool RoundActive => _round != null && ChoirStateReducer.RoundLive(
        _round.inShipPhase, _round.newGameIsLoading, _round.allPlayersDead,
        _round.shipIsLeaving, _snapshot.Value.State.Phase);

    /// <summary>
    /// Builds 12 behaviour states, where slot i is named after (ChoirPhase)i. ApplySnapshotLocal
    /// indexes them with (int)Phase.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        enemyBehaviourStates = new EnemyBehaviourState[12];
        for (int index = 0; index < enemyBehaviourStates.Length; index++)
            enemyBehaviourStates[index] = new EnemyBehaviourState { name = ((ChoirPhase)index).ToString() };
    }

    /// <summary>
    /// May run before or after Start. Once Start has run, the current snapshot is applied here;
    /// otherwise Start applies it. The manager is remembered so Unsubscribe detaches from the same
    /// instance it subscribed to.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _firstSnapshot = true;
        ResetRootWarpTracking();
        _snapshot.OnValueChanged += OnSnapshotChanged;
        _subscribedManager = NetworkManager;
        if (_subscribedManager != null)
            _subscribedManager.OnClientDisconnectCallback += OnClientDisconnected;
        if (_started)
            ApplySnapshotLocal(_snapshot.Value, false);
    }

    /// <summary>
    /// Start order matters here. The timing must exist before ReadClipDurations overwrites its clip
    /// lengths, and _started must be set before InitializeEffects and the Spawn dispatch. The final
    /// ApplySnapshotLocal renders whatever state is current, whether fresh from Spawn or
    /// replicated.
    /// </summary>
    public override void Start()
    {
        base.Start();
        creatureAnimator = VisualAnimator;
        enemyHP = Plugin.ModConfig.HitPoints.Value;
        LiveChoirs.Add(this);
        // The non-short-circuit & makes all three sources get configured even when one fails;
        // while the result is false, Update retries each frame.
        _audioRouted = CreatureAudioSetup.ConfigureSpatial(creatureSFX) &
                       CreatureAudioSetup.ConfigureSpatial(creatureVoice) &
                       CreatureAudioSetup.ConfigureSpatial(FootstepSource);
        // The agent's authored acceleration, or 8 without an agent. UpdateNavigation writes it
        // back every server frame.
        _navigationAcceleration = agent != null ? agent.acceleration : 8f;
        _timing = ChoirTiming.Authored(
            Plugin.ModConfig.StrikeCooldown.Value,
            Plugin.ModConfig.StrikeRange.Value);
        ReadClipDurations();
        _round = StartOfRound.Instance;
        if (_round != null) _round.playerTeleportedEvent.AddListener(OnPlayerTeleported);
        if (Motion != null)
        {
            Motion.InitializeBindings();
            Motion.Teleported();
            _footPhases = new FootPhase[Motion.LegCount];
            _footResets = new uint[Motion.LegCount];
        }
        if (VisualAnimator != null) VisualAnimator.applyRootMotion = false;
        ResetRootWarpTracking();
        InitializeCorpse();
        _started = true;
        InitializeEffects();
        if (IsServer && !isEnemyDead) Dispatch(ChoirEvent.Spawn);
        ApplySnapshotLocal(_snapshot.Value, false);
    }

    // Clip durations come from the controller; a missing or mismatched clip falls back
    // to the authored frame count.
    private void ReadClipDurations()
    {
        RuntimeAnimatorController controller =
            VisualAnimator != null ? VisualAnimator.runtimeAnimatorController : null;
        AnimationClip[] clips = controller != null ? controller.animationClips : null;
        // The number after each name is the authored frame count used when the controller's clip
        // is missing or its length does not match.
        _timing.Strike = ClipSeconds(clips, "Strike", 14);
        _timing.Devour = ClipSeconds(clips, "Devour", 36);
        _timing.Recover = ClipSeconds(clips, "Recover", 15);
        _timing.Stumble = ClipSeconds(clips, "Stumble", 45);
        _timing.RunWall = ClipSeconds(clips, "RunWall", 90);
        _timing.RunRecover = ClipSeconds(clips, "RunRecover", 90);
        _timing.Sneeze = ClipSeconds(clips, "Sneeze", 91);
        _bodyLayers.HitSeconds = ClipSeconds(clips, "Hit", 15);
    }

    /// <summary>
    /// Takes the first controller clip with the exact name; null entries are skipped.
    /// ChoirTiming.TryClipSeconds picks the seconds, passing NaN when no clip was found, and a
    /// refusal logs a warning showing the fallback.
    /// </summary>
    private static float ClipSeconds(AnimationClip[] clips, string name, int frames)
    {
        AnimationClip clip = null;
        if (clips != null)
            for (int index = 0; index < clips.Length && clip == null; index++)
                if (clips[index] != null && clips[index].name == name) clip = clips[index];
        bool found = clip != null;
        bool ok = ChoirTiming.TryClipSeconds(frames, found ? clip.length : float.NaN,
            found, out float seconds);
        if (!ok)
            Plugin.Log.LogWarning(
                $"[CrookedChoir] Controller clip '{name}' " +
                $"{(clip == null ? "is missing" : $"lasts {clip.length:F4} s")}; using the authored {frames} frames ({seconds:F4} s).");
        return seconds;
    }

    /// <summary>
    /// Per-frame order: host navigation and wall retreat, base update with its network smoothing,
    /// warp detection, body layers, then the round-stop check. Only while the round is live do the
    /// authority tick, motion sampling, animation, effects, devour and local kill run.
    /// </summary>
    public override void Update()
    {
        if (!_started) return;
        _ownership.Ensure(this, Plugin.Log);
        if (!_audioRouted)
            _audioRouted = CreatureAudioSetup.ConfigureSpatial(creatureSFX) &
                           CreatureAudioSetup.ConfigureSpatial(creatureVoice) &
                           CreatureAudioSetup.ConfigureSpatial(FootstepSource);

        if (IsServer)
        {
            UpdateNavigation();
            UpdateWallRetreat();
        }
        // For non-owners, the root and a copy of the base class's smoothing velocity are taken
        // before base.Update. The same SmoothDamp step can then be replayed afterwards and handed
        // to the warp detector as accepted movement, so ordinary smoothing is not taken for a
        // teleport.
        Vector3 rootBefore = IsOwner ? default : transform.position;
        Vector3 interpolationVelocity = IsOwner ? default : VanillaInterpolationVelocity(this);
        base.Update();
        if (!IsOwner && ventAnimationFinished && !inSpecialAnimation)
        {
            Vector3 correctedPosition = Vector3.SmoothDamp(
                rootBefore, serverPosition, ref interpolationVelocity,
                syncMovementSpeed);
            // Adoption movement is still root movement and must be observed.
            _rootWarp.AcceptInterpolation(ToVec3(correctedPosition - rootBefore));
        }
        HoldStrikeYaw(_snapshot.Value.State);
        // Runs after the smoothing step and the strike-yaw hold, so the detector compares against
        // the root this frame actually ends with.
        ObserveRootWarp();
        UpdateBodyLayers();

        // A stopped round clears effects every frame, but only the host dispatches Stop and does
        // it once.
        if (!RoundActive)
        {
            ResetEffects("round-stop");
            ResetRootWarpTracking();
            if (IsServer && !_roundStopped)
            {
                _roundStopped = true;
                Dispatch(ChoirEvent.Stop);
                StopNavigation();
            }
            return;
        }
        VisibleThreatInsanity.Tick(this,
            eye != null ? eye.position : transform.position + Vector3.up, Time.deltaTime);
        // The host advances the state machine only after the round check, so a stopped round does
        // not produce further transitions.
        if (IsServer && !isEnemyDead && !_roundStopped) TickAuthority();
        SampleObservedMotion();
        UpdateAnimationLocal();
        // UpdateDevourLocal runs before TryKillVictimLocal; both read the snapshot as it stands
        // after this frame's authority tick.
        UpdateDevourLocal(false);
        TryKillVictimLocal();
    }

    /// <summary>
    /// Host-only AI tick. Roam looks for the nearest visible target and otherwise starts a search;
    /// Stalk paths toward the current victim. The base call follows so the search routine and
    /// destination handling still run.
    /// </summary>
    public override void DoAIInterval()
    {
        if (!IsServer || !_started || isEnemyDead || !RoundActive || _roundStopped) return;
        ChoirState state = _snapshot.Value.State;

        // Only Roam searches. Roaming starts only when nothing is seen and the agent can path.
        if ((state.Phase == ChoirPhase.Roam) && !Stunned)
        {
            ChoirTarget target = FindTarget();
            if (target.Present) Dispatch(ChoirEvent.TargetSeen, target);
            else if (!_roamSearch.inProgress && agent != null && agent.enabled && agent.isOnNavMesh)
                StartSearch(transform.position, _roamSearch);
        }
        else if (state.Phase == ChoirPhase.Stalk && !Stunned)
        {
            // The destination is refreshed only while the victim is eligible and visible;
            // otherwise the agent keeps its last destination.
            ChoirTarget target = ResolveTarget(state.Victim);
            if (Eligible(target) && CanSee(target))
                SetDestinationToPosition(target.Root.position, false);
        }
        base.DoAIInterval();
    }

    /// <summary>
    /// First hands in any pending soldier capture status. The sneeze phases are cancelled once the
    /// stored consumed player no longer checks out. Recover, Stumble and RunRecover get a fresh
    /// FindTarget after their duration, so the reducer can choose a new target as they end. Every
    /// other tick carries no target.
    /// </summary>
    private void TickAuthority()
    {
        DispatchSoldierStatus();
        ChoirState observed = _snapshot.Value.State;
        if (observed.Phase == ChoirPhase.SneezeWait ||
            observed.Phase == ChoirPhase.Sneeze)
        {
            if (!PendingMaskedValid())
            {
                ClearPendingMasked();
                Dispatch(ChoirEvent.Cancel);
                return;
            }
        }
        if ((observed.Phase == ChoirPhase.Recover ||
            observed.Phase == ChoirPhase.Stumble ||
            observed.Phase == ChoirPhase.RunRecover) &&
            Now >= observed.StartedAt + observed.Duration)
            Dispatch(ChoirEvent.Tick, FindTarget());
        else Dispatch(ChoirEvent.Tick);
    }

    /// <summary>
    /// Host-only path into the reducer. With no explicit target, the current victim is re-resolved,
    /// and distance, validity, visibility and strike band are taken from it. When a Strike or
    /// Stumble has run its duration, the navmesh landing and the strike hit are sampled before
    /// Reduce. Commit then applies the decision.
    /// </summary>
    private void Dispatch(
        ChoirEvent cause, ChoirTarget target = default, float effectDelay = 0f)
    {
        if (!IsServer || !IsSpawned) return;
        ChoirSnapshot old = _snapshot.Value;
        ChoirState oldState = old.State;
        ChoirTarget observedTarget = target.Present
            ? target : ResolveTarget(oldState.Victim);
        ChoirInput input = new ChoirInput
        {
            Event = cause,
            Now = Now,
            EffectDelay = effectDelay,
            Target = target.Present ? target.Victim : oldState.Victim,
            TargetPresent = observedTarget.Present,
            VictimValid = Eligible(observedTarget),
            Stunned = Stunned,
            TargetDistance = observedTarget.Present
                ? Vector3.Distance(observedTarget.Root.position, transform.position)
                : float.PositiveInfinity,
            Position = ToVec3(transform.position),
            Yaw = transform.eulerAngles.y,
        };
        if (observedTarget.Present)
        {
            // Line of sight costs a linecast, so it is tested only in the phases listed here; in
            // any other phase TargetVisible stays false.
            if (oldState.Phase == ChoirPhase.Roam ||
                oldState.Phase == ChoirPhase.Stalk ||
                oldState.Phase == ChoirPhase.Recover ||
                oldState.Phase == ChoirPhase.Stumble || ChoirStateReducer.WallMiss(oldState.Phase))
                input.TargetVisible = CanSee(observedTarget);
        }
        if (input.TargetVisible)
        {
            _targetSeenAt = input.Now;
            _targetSeenVictim = input.Target;
        }
        // Passes the stored sighting time only for the same victim, so a different target starts
        // with no sighting.
        input.TargetSeenAt = !input.Target.IsNone && _targetSeenVictim == input.Target
            ? _targetSeenAt : double.NegativeInfinity;
        if (observedTarget.Present && oldState.Phase == ChoirPhase.Stalk)
            input.InStrikeBand = ChoirKinematics.InStrikeBand(
                ChoirKinematics.ToRootLocal(
                    ToVec3(observedTarget.Root.position - transform.position), input.Yaw),
                CaptureCenter, CaptureHalfExtents, _timing.StrikeRange);
        // For example, a Strike started at 10.0 with duration 0.47 becomes due at 10.47. Ticks
        // before that carry no landing or hit sample.
        bool effectDue = (oldState.Phase == ChoirPhase.Strike ||
            oldState.Phase == ChoirPhase.Stumble) &&
            input.Now - oldState.StartedAt >= oldState.Duration;
        if (effectDue) input.Landing = ShiftLanding(oldState);
        if (effectDue && oldState.Phase == ChoirPhase.Strike)
            SampleStrikeHit(oldState, observedTarget, ref input);
        Commit(old, input, ChoirStateReducer.Reduce(oldState, input, _timing), observedTarget);
    }

    // Host-only Strike hit sample: the victim's current root against the capture box
    // frozen at the strike origin and yaw, then a line-of-sight check from its centre.
    private void SampleStrikeHit(ChoirState state, ChoirTarget victim, ref ChoirInput input)
    {
        if (!victim.Present) return;
        var origin = new Vector3(state.StrikeOriginX, state.StrikeOriginY, state.StrikeOriginZ);
        Vec3 localTarget = ChoirKinematics.ToRootLocal(
            ToVec3(victim.Root.position - origin), state.StrikeYaw);
        Vec3 captureCenter = CaptureCenter;
        input.CaptureBox = ChoirKinematics.TestCaptureBox(
            localTarget, captureCenter, CaptureHalfExtents);
        // Forward distance and sideways offset from the box centre are kept only for the miss log.
        input.TargetForward = localTarget.Z;
        input.TargetLateral = localTarget.X - captureCenter.X;
        // LineClear stays false unless the victim is inside the box and a round exists; the
        // linecast ends 0.1 m above the victim's root.
        if (input.CaptureBox != ChoirBoxTest.Inside || _round == null) return;
        Vector3 sourcePoint = origin + Quaternion.Euler(0f, state.StrikeYaw, 0f)
            * new Vector3(captureCenter.X, captureCenter.Y, captureCenter.Z);
        input.LineClear = !Physics.Linecast(
            sourcePoint, victim.Root.position + Vector3.up * 0.1f,
            _round.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Both fall back to zero without Motion, which leaves a zero-size capture box.
    /// </summary>
    private Vec3 CaptureCenter =>
        Motion != null ? ToVec3(Motion.CaptureCenter) : Vec3.Zero;

    private Vec3 CaptureHalfExtents =>
        Motion != null ? ToVec3(Motion.CaptureHalfExtents) : Vec3.Zero;

    // Server-only: the navmesh floor the shift lands on, sampled before the reducer advances.
    private Vec3 ShiftLanding(ChoirState state)
    {
        // A Strike lunges 2.5 m from the strike origin, while a Stumble moves 1 m from the current
        // shift point, both along the strike yaw.
        bool strike = state.Phase == ChoirPhase.Strike;
        Vector3 body = strike
            ? new Vector3(state.StrikeOriginX, state.StrikeOriginY, state.StrikeOriginZ)
            : new Vector3(state.ShiftX, state.ShiftY, state.ShiftZ);
        Vec3 prediction = ChoirKinematics.ShiftTarget(
            ToVec3(body), state.StrikeYaw, strike ? 2.5f : 1f);
        int areas = agent != null ? agent.areaMask : NavMesh.AllAreas;
        // If the body is not within 1 m of the navmesh, no probing happens and the body position
        // itself is the landing.
        if (!NavMesh.SamplePosition(body, out NavMeshHit tile, LandingSampleRadius, areas))
            return ToVec3(body);
        Vector3 predicted = new Vector3(prediction.X, prediction.Y, prediction.Z);
        // NavMesh.Raycast returns true on hitting an edge, so the predicted point is pulled back
        // to the first blocking edge.
        if (NavMesh.Raycast(tile.position, predicted, out NavMeshHit reach, areas))
            predicted = reach.position;
        return ToVec3(SurfacePoint(tile.position, predicted, areas,
                out Vector3 landing) ? landing : tile.position);
    }

    /// <summary>
    /// Same pattern as ShiftLanding for the wall-retreat end point: clip to the first navmesh edge,
    /// then find a reachable surface, or stay at the landing.
    /// </summary>
    private Vector3 RetreatEnd(Vector3 landing, float strikeYaw)
    {
        Vec3 touch = ChoirKinematics.RetreatTarget(ToVec3(landing), strikeYaw);
        var end = new Vector3(touch.X, touch.Y, touch.Z);
        int areas = agent != null ? agent.areaMask : NavMesh.AllAreas;
        if (NavMesh.Raycast(landing, end, out NavMeshHit reach, areas)) end = reach.position;
        return SurfacePoint(landing, end, areas, out Vector3 surface) ? surface
            : landing;
    }

    /// <summary>
    /// Probes heights around the start level, first 0 and then alternating +h and -h, in 0.5 m
    /// steps up to the slope allowance. For a 2 m horizontal run the allowance is 2 × 1 + 0.25 =
    /// 2.25, so the order is 0, +0.5, -0.5, +1, -1, +1.5, -1.5, +2, -2. The first accepted landing
    /// wins.
    /// </summary>
    private static bool SurfacePoint(Vector3 start, Vector3 end, int areas, out Vector3 point)
    {
        float rise = HorizontalDistance(start, end) * LandingRisePerRun + LandingHeightSlack;
        for (float height = 0f; height <= rise; height += LandingProbeStep)
        {
            if (TryLanding(start, end, height, areas, out point) ||
                height > 0f && TryLanding(start, end, -height, areas, out point))
                return true;
        }
        point = default;
        return false;
    }

    /// <summary>
    /// Samples the navmesh above the end point at the given height, then re-samples up to two more
    /// times at the height just found, so the point settles onto the local surface. It is accepted
    /// only within 0.5 m sideways of the end point and within the slope allowance from the start.
    /// For example, 2 m away, a rise of 1.5 passes the 2.25 limit but 2.5 fails.
    /// </summary>
    private static bool TryLanding(Vector3 start, Vector3 end, float rise,
        int areas, out Vector3 landing)
    {
        landing = default;
        bool settled = false;
        float height = start.y + rise;
        for (int pass = 0; pass <= LandingRefinements; pass++)
        {
            if (!NavMesh.SamplePosition(new Vector3(end.x, height, end.z), out NavMeshHit nav,
                    LandingProbeRadius, areas)) break;
            landing = nav.position;
            height = landing.y;
            settled = true;
        }
        return settled && HorizontalDistance(landing, end) <= LandingLateralSlack &&
            Mathf.Abs(landing.y - start.y) <=
                HorizontalDistance(start, landing) * LandingRisePerRun + LandingHeightSlack;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = b.x - a.x;
        float dz = b.z - a.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private static Vec3 ToVec3(Vector3 value) => new Vec3(value.x, value.y, value.z);

    /// <summary>
    /// Uses squared distances against the configured range, then one linecast from the eye to the
    /// target's sight point.
    /// </summary>
    private bool CanSee(ChoirTarget target)
    {
        if (!target.Present || eye == null || _round == null ||
            (target.Root.position - transform.position).sqrMagnitude >
            Plugin.ModConfig.DetectionRange.Value * Plugin.ModConfig.DetectionRange.Value) return false;
        return InSight(SightPoint(target));
    }

    private bool InSight(Vector3 point) =>
        !Physics.Linecast(eye.position, point, _round.collidersAndRoomMask,
            QueryTriggerInteraction.Ignore);

    // Players answer through the gameplay camera; other prey through its look transform.
    private static Vector3 SightPoint(ChoirTarget target)
    {
        if (target.Player != null && target.Player.gameplayCamera != null)
            return target.Player.gameplayCamera.transform.position;
        Transform look = target.Soldier != null
            ? ChoirPreyBridge.GetLookTransform(target.Soldier) : null;
        return look != null ? look.position
            : target.Root.position + Vector3.up;
    }

    private bool Eligible(ChoirTarget target)
    {
        if (target.Player == null) return EligibleSoldier(target.Soldier);
        return Eligible(target.Player);
    }

    /// <summary>
    /// Rejects dead, uncontrolled, outdoor, ladder-climbing, ship-room and elevator-separated
    /// players first. The host alone also requires a connected client. A player held by another
    /// enemy's animation is rejected so that interaction is not interrupted.
    /// </summary>
    private bool Eligible(PlayerControllerB victim)
    {
        if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled ||
            !victim.isInsideFactory || victim.isClimbingLadder ||
            victim.isInHangarShipRoom ||
            IsSeparatedByClosedElevator(victim.transform.position)) return false;
        // The connected-client ledger is host-only.
        if (NetworkManager != null && IsServer &&
            !NetworkManager.ConnectedClients.ContainsKey(victim.actualClientId))
            return false;
        // Another enemy's interaction with this player is not interrupted.
        if (victim.inAnimationWithEnemy != null &&
            victim.inAnimationWithEnemy != this) return false;
        return PlayerIsTargetable(victim, false, false, true) &&
            !victim.inSpecialInteractAnimation;
    }

    /// <summary>
    /// Soldiers must be spawned, indoors, accepted as prey by the bridge and not cut off by the
    /// closed elevator.
    /// </summary>
    private bool EligibleSoldier(EnemyAI soldier) =>
        soldier != null && soldier.IsSpawned && !soldier.isOutside &&
        ChoirPreyBridge.IsPrey(soldier) &&
        !IsSeparatedByClosedElevator(soldier.transform.position);

    // True only indoors on the mineshaft level when the closed elevator's bounds
    // separate the two points.
    private bool IsSeparatedByClosedElevator(Vector3 target)
    {
        RoundManager round = RoundManager.Instance;
        // Any other dungeon type, an outdoor creature, an open door or missing bounds means
        // nothing separates the two points.
        if (round == null || round.currentDungeonType != 4 || isOutside) return false;
        MineshaftElevatorController elevator = round.currentMineshaftElevator;
        if (elevator == null || elevator.elevatorDoorOpen || elevator.elevatorBounds == null)
            return false;
        Bounds bounds = elevator.elevatorBounds.bounds;
        // The points are separated when exactly one of them lies inside the elevator bounds.
        return bounds.Contains(target) != bounds.Contains(transform.position);
    }

    /// <summary>
    /// Players are offered first, then soldiers when hunting is on. Both go through one
    /// ChoirPreyPicker, so a nearer soldier beats a farther player. With no round or no eye, the
    /// result is the default, non-present target.
    /// </summary>
    private ChoirTarget FindTarget()
    {
        if (_round == null || eye == null) return default;
        // One window over both kinds: the nearest visible eligible target wins.
        ChoirPreyPicker picker = new ChoirPreyPicker(Plugin.ModConfig.DetectionRange.Value);
        ChoirTarget chosen = default;
        foreach (PlayerControllerB player in _round.allPlayerScripts)
        {
            if (!Eligible(player)) continue;
            float distanceSqr = (player.transform.position - transform.position).sqrMagnitude;
            ChoirTarget candidate = ChoirTarget.For(player);
            // Only a candidate that would actually win the window spends a
            // line-of-sight cast.
            if (!picker.Nearer(distanceSqr) || !InSight(SightPoint(candidate))) continue;
            if (picker.Offer(candidate.Victim, distanceSqr)) chosen = candidate;
        }
        if (!HuntsSoldiers) return chosen;
        ChoirPreyBridge.CollectPrey(_preyBuffer);
        for (int index = 0; index < _preyBuffer.Count; index++)
        {
            EnemyAI soldier = _preyBuffer[index];
            if (!EligibleSoldier(soldier)) continue;
            float distanceSqr = (soldier.transform.position - transform.position).sqrMagnitude;
            ChoirTarget candidate = ChoirTarget.For(soldier);
            if (!picker.Nearer(distanceSqr) || !InSight(SightPoint(candidate))) continue;
            if (picker.Offer(candidate.Victim, distanceSqr)) chosen = candidate;
        }
        // The prey buffer is reused between calls and emptied here, after soldiers are offered.
        _preyBuffer.Clear();
        return chosen;
    }

    private void StopRoamSearch()
    {
        if (_roamSearch.inProgress) StopSearch(_roamSearch);
    }

    /// <summary>
    /// The teleport threshold comes from Motion's settings; without Motion it is infinite and the
    /// warp is not applied.
    /// </summary>
    private void ObserveRootWarp()
    {
        if (_rootWarp.Observe(ToVec3(transform.position), Motion != null
                ? Motion.Settings.TeleportDistance : float.PositiveInfinity) && Motion != null)
            ApplyRootWarp();
    }

    // The host advances the warp revision so clients apply the same discontinuity.
    private void ApplyRootWarp()
    {
        if (Motion != null) Motion.Teleported();
        ResetEffects("warp");
        if (IsServer)
        {
            ChoirSnapshot snapshot = _snapshot.Value;
            snapshot.RootWarpRevision++;
            _snapshot.Value = snapshot;
            Dispatch(ChoirEvent.Cancel);
        }
    }

    /// <summary>
    /// Records the current revision so a revision that already existed is not later mistaken for a
    /// new warp.
    /// </summary>
    private void ResetRootWarpTracking()
    {
        _rootWarp = default;
        _rootWarp.ObserveRevision(_snapshot.Value.RootWarpRevision);
    }

    private void OnSnapshotChanged(ChoirSnapshot previous, ChoirSnapshot current)
    {
        if (!_started) return;
        // The host already applied its own warp when it bumped the revision, so only clients react
        // here.
        if (_rootWarp.ObserveRevision(current.RootWarpRevision) && !IsServer)
            ApplyRootWarp();
        // Snapshots that change only the warp revision skip state application. A phase entry
        // counts as live only on a later snapshot whose phase differs, so joining mid-phase does
        // not replay its entry effects.
        if (_firstSnapshot || previous.State.Revision != current.State.Revision)
        {
            if (!IsServer) LogTransition(previous.State, current.State);
            ApplySnapshotLocal(current, !_firstSnapshot &&
                previous.State.Phase != current.State.Phase);
        }
    }

    /// <summary>
    /// A teleported victim, or the player whose corpse is being eaten, breaks the capture: the
    /// corpse is aborted on every peer and the host cancels.
    /// </summary>
    private void OnPlayerTeleported(PlayerControllerB player)
    {
        ChoirState state = _snapshot.Value.State;
        if (player == null || (ChoirVictim.Player(player.playerClientId) != state.Victim &&
                ChoirVictim.Player(player.playerClientId) != state.Corpse)) return;
        AbortDevourCorpse("teleported");
        if (IsServer) Dispatch(ChoirEvent.Cancel);
    }

    /// <summary>
    /// Reacts when the victim, the corpse's player, the pending consumed player, or this peer's own
    /// client disconnects.
    /// </summary>
    private void OnClientDisconnected(ulong clientId)
    {
        ChoirState state = _snapshot.Value.State;
        bool consumedLeft = _consumedPlayer != null && _consumedClient == clientId;
        if (!consumedLeft &&
            !ChoirVictimIdentity.IsVictimClient(state.Victim, clientId) &&
            !ChoirVictimIdentity.IsVictimClient(state.Corpse, clientId) &&
            clientId != NetworkManager.LocalClientId) return;
        ResetEffects("victim-disconnect");
        if (IsServer) Dispatch(ChoirEvent.Cancel);
    }

    public override void CancelSpecialAnimationWithPlayer()
    {
        AbortDevourCorpse("special-animation-cancel");
        if (IsServer && !isEnemyDead) Dispatch(ChoirEvent.Cancel);
    }

    /// <summary>
    /// Phases the reducer marks as ignoring stuns are skipped before the base stun runs. A stun
    /// uses the configured duration, and the voice source is restored after the base call. Stun is
    /// dispatched only if the stun actually took effect.
    /// </summary>
    public override void SetEnemyStunned(
        bool setToStunned, float setToStunTime = 1, PlayerControllerB setStunnedByPlayer = null)
    {
        if (setToStunned && ChoirStateReducer.IgnoresStun(_snapshot.Value.State.Phase))
            return;
        AudioSource voiceBeforeStun = creatureVoice;
        // A missing stun sound must not silence the shared voice source.
        if (enemyType.stunSFX == null) creatureVoice = null;
        base.SetEnemyStunned(setToStunned,
            setToStunned ? Plugin.ModConfig.StunDuration.Value : setToStunTime,
            setStunnedByPlayer);
        creatureVoice = voiceBeforeStun;
        if (IsServer && setToStunned && Stunned)
            Dispatch(ChoirEvent.Stun);
    }

    /// <summary>
    /// The base hit sound is suppressed and sent through CreatureAudioSetup instead, and only while
    /// alive. Hit points are then counted down on the host alone; at zero or below the kill goes
    /// through KillEnemyOnOwnerClient.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, false, hitID);
        if (playHitSFX && !isEnemyDead && creatureSFX != null && enemyType.hitBodySFX != null)
            CreatureAudioSetup.TransmitOneShot(creatureSFX, enemyType.hitBodySFX);
        StartHitOverlay();
        if (!IsServer || isEnemyDead || force <= 0) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    /// <summary>
    /// A repeat call on an already dead creature, without destroy, only refreshes the death
    /// presentation. Otherwise effects and navigation stop before the base kill, the voice is muted
    /// when no death sound exists, and the host records Death.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead && !destroy)
        {
            EnterDeathPresentation(true);
            return;
        }
        ResetEffects("death");
        StopNavigation();
        AudioSource voiceBeforeKill = creatureVoice;
        if (dieSFX == null) creatureVoice = null;
        base.KillEnemy(destroy);
        creatureVoice = voiceBeforeKill;
        if (IsServer) Dispatch(ChoirEvent.Death);
        EnterDeathPresentation(true);
    }

    /// <summary>
    /// Leaves the soldier hold and subscriptions before the base despawn; the corpse mount is kept
    /// because the object may spawn again.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        ResetEffects("despawn");
        EndSoldierCapture("despawn");
        ResetBodyLayers();
        Unsubscribe();
        ResetRootWarpTracking();
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Final teardown, which also destroys the corpse mount and removes this instance from
    /// LiveChoirs.
    /// </summary>
    public override void OnDestroy()
    {
        ResetEffects("destroy");
        EndSoldierCapture("destroy");
        ResetBodyLayers();
        DestroyCorpseMount();
        Unsubscribe();
        LiveChoirs.Remove(this);
        base.OnDestroy();
    }

    private void Unsubscribe()
    {
        _snapshot.OnValueChanged -= OnSnapshotChanged;
        if (_subscribedManager != null)
            _subscribedManager.OnClientDisconnectCallback -= OnClientDisconnected;
        _subscribedManager = null;
        if (_round != null) _round.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);
    }

    /// <summary>
    /// Raised by Commit with the completed victim's player slot and capture token. ScheduleMasked
    /// listens to it.
    /// </summary>
    public event Action<ulong, uint> AfterConsume;

    /// <summary>
    /// A decision that keeps the same revision is ignored completely. Otherwise side effects run in
    /// this order: disarm a masked spawn left behind by the sneeze phases, stop roaming, publish,
    /// log, reconcile the soldier hold, then kill, capture, spawn and AfterConsume.
    /// ReconcileSoldierHold sees the new state before CaptureSoldier can begin a new hold.
    /// </summary>
    private void Commit(
        ChoirSnapshot old, ChoirInput input, ChoirDecision decision, ChoirTarget victim)
    {
        ChoirState oldState = old.State;
        if (decision.State.Revision == oldState.Revision) return;
        ChoirSnapshot next = old;
        next.State = decision.State;
        if (oldState.Phase == ChoirPhase.SneezeWait ||
            oldState.Phase == ChoirPhase.Sneeze)
        {
            // Leaving SneezeWait or Sneeze disarms the pending masked spawn.
            if (next.State.Phase != ChoirPhase.SneezeWait &&
                next.State.Phase != ChoirPhase.Sneeze)
                ClearPendingMasked();
        }
        if (next.State.Phase != ChoirPhase.Roam) StopRoamSearch();
        _snapshot.Value = next;
        if (decision.Miss != ChoirMissReason.None)
            LogStrikeMiss(decision.Miss, oldState, input, next.State.Phase);
        LogTransition(oldState, next.State);
        ReconcileSoldierHold(next.State);
        // Player kills run on the victim's own client through the targeted RPC; soldier kills run
        // here on the host.
        if (decision.KillVictim && victim.Player != null &&
            next.State.Victim.TryGetPlayerSlot(out ulong victimSlot))
        {
            KillVictimClientRpc(
                victimSlot, next.State.Capture,
                VictimRpc.TargetOwner(victim.Player));
        }
        if (decision.KillVictim &&
            next.State.Victim.Kind == ChoirVictimKind.Soldier)
            CaptureSoldier(next.State, victim.Soldier);
        if (decision.SpawnMasked) SpawnConsumedMasked();
        if (decision.AfterConsume &&
            next.State.CompletedVictim.TryGetPlayerSlot(out ulong completedSlot))
            AfterConsume?.Invoke(completedSlot, next.State.CompletedCapture);
    }

    /// <summary>
    /// Debug-only miss line. The reported landing is the 2.5 m strike lunge minus the shortfall the
    /// reducer computes.
    /// </summary>
    private void LogStrikeMiss(
        ChoirMissReason reason, ChoirState strike, ChoirInput input,
        ChoirPhase entered)
    {
        if (Plugin.ModConfig == null || !Plugin.ModConfig.DebugLogs.Value) return;
        float shortfall = ChoirStateReducer.StrikeShortfall(strike, input.Landing);
        Plugin.Log.LogInfo(
            $"[ZENRIRIX Crooked Choir] host time={input.Now:F3} " +
            $"Strike miss reason={ChoirStateReducer.MissLabel(reason)} " +
            $"distance={input.TargetForward:F3} lateral={input.TargetLateral:F3} " +
            $"target={strike.Victim} landing={2.5f - shortfall:F3} " +
            $"shortfall={shortfall:F3} entered={entered}");
    }

    /// <summary>
    /// Called once from Start, so ScheduleMasked is subscribed once per instance.
    /// </summary>
    private void InitializeEffects()
    {
        AfterConsume += ScheduleMasked;
        _pipeBlood = new ChoirPipeBlood(PipeBloodPrefab, VisualRoot, transform);

        // Bundles without authored footsteps fall back to the vanilla spider steps.
        ChoirVanillaAssets.Cache();
        FootstepClips = ChoirAudioClips.SelectFootsteps(
            FootstepClips, BundleFootstepsAuthored,
            ChoirVanillaAssets.SpiderSteps);
    }

    /// <summary>
    /// Called from UpdateAnimationLocal each live frame. An inactive, dead, stopped or Dormant
    /// creature has its effects fully reset; an inactive round only silences the voice. While
    /// chatter plays, the jaw follows the voice output, and afterwards it falls at 12 per second,
    /// so from 1 to 0 in about 0.083 s.
    /// </summary>
    private void UpdateEffects()
    {
        if (!isActiveAndEnabled || !IsSpawned || isEnemyDead || _roundStopped ||
            _snapshot.Value.State.Phase == ChoirPhase.Dormant)
        {
            ResetEffects("inactive");
            return;
        }
        if (!RoundActive)
        {
            StopVoiceLoops();
            return;
        }

        ChoirState state = _snapshot.Value.State;
        double now = Now;
        UpdateVoiceLoops(state, now);
        ScanCues(state, now);

        if (creatureVoice != null && now < _chatterEndsAt)
        {
            creatureVoice.GetOutputData(_voiceSamples, 0);
            _jawWeight = ChoirEffectsTiming.JawAmplitude(
                _voiceSamples, _jawWeight, Time.deltaTime);
        }
        else _jawWeight = Mathf.MoveTowards(_jawWeight, 0f, Time.deltaTime * 12f);
    }

    /// <summary>
    /// Chatter and stalk breaths share the voice source. The next chatter is scheduled one random
    /// gap after the current clip ends, and the next breath likewise after its clip ends. An
    /// ineligible phase stops chatter, and a phase that cannot chatter stops both loops.
    /// </summary>
    private void UpdateVoiceLoops(ChoirState state, double now)
    {
        if (creatureVoice == null || !ChoirEffectsTiming.CanChatter(state.Phase))
        {
            StopVoiceLoops();
            return;
        }
        if (!ChoirEffectsTiming.ChatterEligible(state.Phase, state.StalkRun))
        {
            StopChatter();
        }
        else
        {
            // The first eligible frame only arms the timer, so chatter starts one random gap later
            // instead of at once.
            if (!_chatterEligible)
            {
                _chatterEligible = true;
                _chatterAt = now + ChatterGap();
            }
            if (now >= _chatterAt && ChatterClips != null && ChatterClips.Length > 0)
            {
                // The integer overload of Random.Range excludes its maximum, so every index is
                // valid. A null clip still advances the schedule by one gap.
                AudioClip clip = ChatterClips[Random.Range(0, ChatterClips.Length)];
                double next = now;
                if (clip != null)
                {
                    PlayCue(clip, ChoirCueSource.Voice, state.Phase, 0);
                    next += clip.length;
                    _chatterEndsAt = next;
                }
                // Cadence follows the clip's own end; overlapping one-shots never stack.
                _chatterAt = next + ChatterGap();
            }
        }

        if (ChoirEffectsTiming.BreathEligible(state.Phase, state.StalkRun, ObservedMoving) &&
            now >= _breathNextAt && StalkBreathClips != null && StalkBreathClips.Length > 0)
        {
            // Breaths go through the clips in order, so with 3 clips they play 0, 1, 2, 0 and so
            // on.
            AudioClip clip = StalkBreathClips[_breathIndex++ % StalkBreathClips.Length];
            double next = now;
            if (clip != null)
            {
                PlayCue(clip, ChoirCueSource.Voice, state.Phase, 0);
                next += clip.length;
                _breathEndsAt = next;
            }
            _breathNextAt = next + ChoirEffectsTiming.Delay(
                Plugin.ModConfig.StalkBreathGapMin.Value,
                Plugin.ModConfig.StalkBreathGapMax.Value,
                Random.value);
        }
    }

    private float ChatterGap() => ChoirEffectsTiming.Delay(
        Plugin.ModConfig.ChatterGapMin.Value,
        Plugin.ModConfig.ChatterGapMax.Value,
        Random.value);

    /// <summary>
    /// The voice source is stopped only while chatter's recorded end is still ahead, so a cue that
    /// started after chatter ended is not cut.
    /// </summary>
    private void StopChatter()
    {
        if (creatureVoice != null && Now < _chatterEndsAt) creatureVoice.Stop();
        _chatterEndsAt = 0.0;
        _chatterEligible = false;
        _jawWeight = 0f;
    }

    private void StopVoiceLoops()
    {
        double now = Now;
        if (creatureVoice != null && (now < _chatterEndsAt || now < _breathEndsAt))
            creatureVoice.Stop();
        _chatterEndsAt = 0.0;
        _breathEndsAt = 0.0;
        _chatterEligible = false;
        _jawWeight = 0f;
    }

    // Plays the cue table's entries for the current phase as they fall due; a cue whose
    // moment has already passed is skipped rather than replayed late.
    private void ScanCues(ChoirState state, double now)
    {
        if (!_cueKeyed)
        {
            SeedCues(state, now);
            return;
        }
        // A new phase or a new start time re-keys the scan to that phase's first table entry.
        if (state.Phase != _cuePhase || state.StartedAt != _cueStartedAt)
        {
            // Roam to stalk is the sighting, not a fresh hunt.
            _spotFromRoam = _cuePhase == ChoirPhase.Roam && state.Phase == ChoirPhase.Stalk;
            KeyCues(state);
        }
        ChoirCue[] table = ChoirAudioCues.Table;
        // Consumes the table from _cueNext while entries still belong to the keyed phase and are
        // due. A due cue whose moment is no longer fresh is skipped, and corpse-driven cues are
        // left to OnDevourSnap.
        while (_cueNext < table.Length && table[_cueNext].Phase == _cuePhase &&
               ChoirAudioCues.Due(table[_cueNext], _cueStartedAt, now))
        {
            ChoirCue cue = table[_cueNext++];
            if (!cue.CorpseDriven &&
                ChoirEffectsTiming.AudioCueFresh(
                    now, ChoirAudioCues.CueAt(cue, _cueStartedAt)))
            {
                // A cue whose clip is the enum's default value plays only on the Roam-to-Stalk
                // sighting. Before it plays, any running chatter is stopped, provided that clip is
                // loaded.
                if (cue.Clip != default || _spotFromRoam)
                {
                    if (cue.Clip == default && creatureVoice != null &&
                        CueClips != null && (int)cue.Clip < CueClips.Length &&
                        CueClips[(int)cue.Clip] != null)
                        StopChatter();
                    PlayCue(cue);
                }
            }
        }
    }

    // Silently consume every cue already past its moment.
    private void SeedCues(ChoirState state, double now)
    {
        // _spotFromRoam is cleared so a seeded phase does not count as a sighting.
        KeyCues(state);
        _spotFromRoam = false;
        ChoirCue[] table = ChoirAudioCues.Table;
        while (_cueNext < table.Length &&
               table[_cueNext].Phase == _cuePhase &&
               ChoirAudioCues.Due(table[_cueNext], _cueStartedAt, now))
            _cueNext++;
    }

    private void KeyCues(ChoirState state)
    {
        _cueKeyed = true;
        _cuePhase = state.Phase;
        _cueStartedAt = state.StartedAt;
        _cueNext = ChoirAudioCues.First(state.Phase);
    }

    /// <summary>
    /// Silences everything local. An open devour is marked aborted but kept open, so
    /// UpdateDevourLocal does not reopen the same capture. Cues are reseeded so those already past
    /// stay unplayed, and any pending masked spawn is disarmed.
    /// </summary>
    private void ResetEffects(string reason)
    {
        if (_pipeBlood != null) _pipeBlood.Stop(clear: true);
        AbortDevourCorpse(reason);
        if (_devourCapture != 0) _devourAborted = true;
        StopVoiceLoops();
        _breathNextAt = 0.0;
        _breathIndex = 0;
        SeedCues(_snapshot.Value.State, Now);
        ClearPendingMasked();
    }

    /// <summary>
    /// A clip index outside CueClips gives a null clip, which plays nothing.
    /// </summary>
    private void PlayCue(in ChoirCue cue) =>
        PlayCue(
            CueClips != null && (int)cue.Clip < CueClips.Length
                ? CueClips[(int)cue.Clip] : null,
            cue.Source, cue.Phase, cue.Frame, cue.Volume);

    /// <summary>
    /// Sends the clip through the source named by the cue and logs it unless it is a footstep; a
    /// missing clip or source is skipped.
    /// </summary>
    private void PlayCue(AudioClip clip, ChoirCueSource source,
        ChoirPhase phase, int frame, float volume = 1f)
    {
        AudioSource output = source == ChoirCueSource.Sfx ? creatureSFX
            : source == ChoirCueSource.Voice ? creatureVoice : FootstepSource;
        if (clip == null || output == null) return;
        CreatureAudioSetup.TransmitOneShot(output, clip, volume);
        if (source != ChoirCueSource.Footsteps && Plugin.ModConfig.DebugLogs.Value)
            Plugin.Log.LogInfo(frame > 0
                ? $"[CrookedChoir] Cue {clip.name} on {source} phase {phase} f{frame}"
                : $"[CrookedChoir] Cue {clip.name} on {source} phase {phase} local");
    }

    // Server-only: rolls the configured chance and schedules the delayed masked spawn
    // for a consumed player.
    private void ScheduleMasked(ulong slot, uint capture)
    {
        if (!IsServer || !IsSpawned || !isActiveAndEnabled || isEnemyDead || !RoundActive ||
            _roundStopped || capture == 0 || capture == _scheduledCapture)
            return;
        // The capture is recorded before the roll, so each capture gets one chance even when the
        // roll or the budget then refuses.
        _scheduledCapture = capture;

        PlayerControllerB victim = ChoirVictimIdentity.FromSlot(slot);
        if (victim == null || !victim.isPlayerDead || ChoirVanillaAssets.Masked == null ||
            RoundManager.Instance == null ||
            !ChoirEffectsTiming.RollMasked(Plugin.ModConfig.MaskedSpawnChance.Value, Random.value) ||
            !MaskedBudgetOpen(ChoirVanillaAssets.Masked, RoundManager.Instance)) return;

        _consumedPlayer = victim;
        _consumedClient = victim.actualClientId;
        _consumedSuit = victim.currentSuitID;
        // The random delay rides on PrepareSneeze as the effect delay; the spawn itself happens
        // when a later decision sets SpawnMasked.
        float delay = ChoirEffectsTiming.Delay(
            Plugin.ModConfig.MaskedSpawnDelayMin.Value,
            Plugin.ModConfig.MaskedSpawnDelayMax.Value,
            Random.value);
        Dispatch(ChoirEvent.PrepareSneeze, default, delay);
    }

    /// <summary>
    /// The stored player must still be dead, still belong to the same client, and still be the
    /// snapshot's completed victim.
    /// </summary>
    private bool PendingMaskedValid() =>
        _consumedPlayer != null && _consumedPlayer.isPlayerDead &&
        _consumedPlayer.actualClientId == _consumedClient &&
        ChoirVictimIdentity.FromVictim(_snapshot.Value.State.CompletedVictim) == _consumedPlayer;

    private void ClearPendingMasked() { _consumedPlayer = null; }

    /// <summary>
    /// Logs the numbers whenever the masked type's count or the inside power budget refuses a
    /// spawn.
    /// </summary>
    private static bool MaskedBudgetOpen(EnemyType masked, RoundManager manager)
    {
        if (ChoirEffectsTiming.MaskedFits(masked.numberSpawned, masked.MaxCount,
                manager.currentEnemyPower, manager.currentMaxInsidePower,
                masked.PowerLevel, masked.spawningDisabled)) return true;
        Plugin.Log?.LogInfo(
            $"[CrookedChoir] Masked refused: {masked.numberSpawned}/{masked.MaxCount} spawned, inside power " +
            $"{manager.currentEnemyPower}/{manager.currentMaxInsidePower}, PowerLevel {masked.PowerLevel}, " +
            $"spawningDisabled {masked.spawningDisabled}.");
        return false;
    }

    /// <summary>
    /// Releases the power charged for a masked ally spawned by this creature once it
    /// leaves play.
    /// </summary>
    internal static void SettleChargedMaskedKill(MaskedPlayerEnemy masked)
    {
        // Only masked enemies this class charged are settled, each at most once, and not if their
        // power was already removed elsewhere.
        if (!ChargedMasked.Remove(masked) || masked.mimickingPlayer == null ||
            masked.removedPowerLevel || RoundManager.Instance == null) return;
        RoundManager.Instance.cannotSpawnMoreInsideEnemies = false;
        RoundManager.Instance.currentEnemyPower = Mathf.Max(
            RoundManager.Instance.currentEnemyPower - masked.enemyType.PowerLevel, 0f);
    }

    /// <summary>
    /// Undoes this class's numberSpawned increments and forgets charged masked; their power is not
    /// refunded here.
    /// </summary>
    private static void ReleaseMaskedCharges()
    {
        EnemyType masked = ChoirVanillaAssets.Masked;
        if (masked != null && _maskedCounted > 0)
            masked.numberSpawned = Math.Max(0, masked.numberSpawned - _maskedCounted);
        _maskedCounted = 0;
        ChargedMasked.Clear();
    }

    /// <summary>
    /// Spawns the masked ally about 2 m ahead of the mouth pin. The navmesh hit must lie within 2.5
    /// m, be at least 0.5 m forward along the flat facing, and have a clear line from the pin. The
    /// budget is checked again at spawn time, the spawn is charged to the round's power and count,
    /// then the masked is tracked, warped onto the point and given the consumed player's identity
    /// and suit.
    /// </summary>
    private void SpawnConsumedMasked()
    {
        if (!IsServer || !IsSpawned || !isActiveAndEnabled || isEnemyDead || !RoundActive ||
            _roundStopped ||
            !PendingMaskedValid() || ChoirVanillaAssets.Masked == null ||
            RoundManager.Instance == null) return;
        CacheMouthBindings();
        if (_victimAnchorPin == null)
        {
            Plugin.Log?.LogWarning("[CrookedChoir] Sneeze skipped: evaluated mouth pin is missing.");
            return;
        }
        Vector3 victim = _victimAnchorPin.position;
        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        if (!NavMesh.SamplePosition(victim + forward * 2f, out NavMeshHit hit,
                2.5f, NavMesh.AllAreas)
            || Vector3.Dot(hit.position - victim, forward) < 0.5f ||
            Physics.Linecast(victim, hit.position + Vector3.up * LandingProbeRadius,
                _round.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
        {
            Plugin.Log?.LogInfo("[CrookedChoir] Sneeze skipped: no clear outward navmesh landing.");
            return;
        }
        EnemyType masked = ChoirVanillaAssets.Masked;
        RoundManager manager = RoundManager.Instance;
        if (!MaskedBudgetOpen(masked, manager)) return;
        NetworkObjectReference reference = manager.SpawnEnemyGameObject(
            hit.position, Quaternion.LookRotation(forward).eulerAngles.y, -1, masked);
        if (!reference.TryGet(out NetworkObject spawned) || spawned == null) return;
        manager.currentEnemyPower += masked.PowerLevel;
        manager.currentEnemyPowerNoDeaths += masked.PowerLevel;
        masked.numberSpawned++;
        _maskedCounted++;
        // Power and counts are charged before this component check, so a spawn without the
        // component is counted but not tracked for settlement.
        if (!spawned.TryGetComponent(out MaskedPlayerEnemy child)) return;
        // Destroyed entries are pruned before the new one is added.
        for (int index = ChargedMasked.Count - 1; index >= 0; index--)
            if (ChargedMasked[index] == null) ChargedMasked.RemoveAt(index);
        ChargedMasked.Add(child);
        NavMeshAgent childAgent = spawned.GetComponentInChildren<NavMeshAgent>();
        if (childAgent != null && childAgent.enabled) childAgent.Warp(hit.position);
        child.serverPosition = hit.position;
        ChoirMaskedIdentity.Publish(child, _consumedPlayer, _consumedSuit,
            !_consumedPlayer.isInsideFactory);
    }

    /// <summary>
    /// Rebinds only when the animator reference changes; the mouth pin is found again under the new
    /// animator.
    /// </summary>
    private void CacheMouthBindings()
    {
        if (_mouthAnimator == VisualAnimator) return;
        _mouthAnimator = VisualAnimator;
        _victimAnchorPin = null;
        _bodyLayers.Bind(VisualAnimator);
        if (VisualAnimator == null) return;
        _victimAnchorPin = ChoirVictimPin.Find(VisualAnimator.transform);
    }

    /// <summary>
    /// The mouth layer's weight follows the chatter-driven jaw. While it is above zero, the
    /// jaw-open state is held at a fixed normalized time, so the weight alone sets how open the
    /// mouth looks.
    /// </summary>
    private void UpdateMouthAnimation(ChoirState state)
    {
        CacheMouthBindings();
        int layer = _bodyLayers.MouthLayer;
        if (VisualAnimator == null || layer < 0) return;

        float weight = ChoirMouthTiming.ChatterWeight(state.Phase, _jawWeight);
        VisualAnimator.SetLayerWeight(layer, weight);
        if (weight > 0f) VisualAnimator.Play(ChoirBodyLayers.JawOpenState, layer, 15f / 39f);
    }

    private bool TryGetVictimFrame(out Vector3 position, out Quaternion rotation)
    {
        CacheMouthBindings();
        return ChoirVictimPin.TryRead(_victimAnchorPin, out position, out rotation);
    }

    private bool ObservedMoving => _gait.Moving;

    /// <summary>
    /// Hashes every ChoirClip name in the enum's value order. ClipStates is indexed by
    /// (int)ChoirClip, which lines up while the enum's values run from 0 without gaps.
    /// </summary>
    private static int[] ClipStateHashes()
    {
        string[] names = Enum.GetNames(typeof(ChoirClip));
        int[] hashes = new int[names.Length];
        for (int index = 0; index < names.Length; index++)
            hashes[index] = Animator.StringToHash(names[index]);
        return hashes;
    }

    private static readonly int[] ClipStates = ClipStateHashes();
    private static readonly int StrikeState = ClipStates[(int)ChoirClip.Strike];

    private static bool IsGaitState(int state) =>
        state == ClipStates[(int)ChoirClip.Idle] ||
        state == ClipStates[(int)ChoirClip.WalkBase] ||
        state == ClipStates[(int)ChoirClip.Run];

    /// <summary>
    /// Host-side agent setup each frame. Only Roam and Stalk move, and only when the round is live,
    /// the creature is alive and it is not stunned. Speed is the smaller of the configured speed
    /// and the motion envelope's forward speed. A running stalk turns the body itself instead of
    /// letting the agent rotate.
    /// </summary>
    private void UpdateNavigation()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;

        ChoirState state = _snapshot.Value.State;
        bool observed = RoundActive && !isEnemyDead && !Stunned &&
            (state.Phase == ChoirPhase.Roam || state.Phase == ChoirPhase.Stalk);
        bool running = observed && state.Phase == ChoirPhase.Stalk && state.StalkRun;
        agent.isStopped = !observed;
        agent.updateRotation = observed && !running;
        agent.angularSpeed = 90f;
        agent.speed = running
            ? Mathf.Min(Plugin.ModConfig.StalkRunSpeed.Value,
                Motion != null ? Motion.Settings.RunEnvelope.ForwardSpeed
                    : MovementEnvelope.Run.ForwardSpeed)
            : Mathf.Min(Plugin.ModConfig.WalkSpeed.Value,
                Motion != null ? Motion.Settings.WalkEnvelope.ForwardSpeed
                    : MovementEnvelope.Walk.ForwardSpeed);
        agent.acceleration = _navigationAcceleration;
        if (running) TurnTowardTarget(state.Victim);
    }

    // Smooth heading toward the victim while running, at 180 degrees per second.
    private void TurnTowardTarget(ChoirVictim victim)
    {
        // The turn step is capped at 180 degrees per second, so at 60 fps each frame turns at most
        // 3 degrees.
        if (!TryGetVictimPosition(victim, out Vector3 position)) return;
        Vec3 heading = ChoirKinematics.TurnDirection(
            ToVec3(transform.forward), ToVec3(position - transform.position),
            180f * Time.deltaTime);
        transform.rotation = Quaternion.LookRotation(new Vector3(heading.X, 0f, heading.Z));
    }

    /// <summary>
    /// In wall-miss phases the host moves the agent along the cached retreat vector. RetreatStep
    /// returns only the increment since _retreatApplied. The movement is reported to the warp
    /// detector so it is not taken for a teleport.
    /// </summary>
    private void UpdateWallRetreat()
    {
        ChoirState state = _snapshot.Value.State;
        if (!ChoirStateReducer.WallMiss(state.Phase) || !RoundActive || isEnemyDead || agent == null ||
            !agent.enabled || !agent.isOnNavMesh) return;
        Vector3 travel = RetreatVector(state);
        float step = ChoirKinematics.RetreatStep(
            state.Phase, Now - state.StartedAt, ref _retreatApplied);
        if (step <= 0f) return;
        Vector3 before = transform.position;
        agent.Move(travel * step);
        _rootWarp.AcceptMovement(ToVec3(before), ToVec3(transform.position));
    }

    // Cached per shift revision so every sample of the retreat derives the same vector.
    private Vector3 RetreatVector(ChoirState state)
    {
        // The vector runs from the shift point to RetreatEnd. A new shift revision recomputes it
        // and restarts the applied fraction at zero.
        if (_retreatKnown && _retreatShift == state.ShiftRevision) return _retreatVector;
        Vector3 shift = new Vector3(state.ShiftX, state.ShiftY, state.ShiftZ);
        _retreatVector = RetreatEnd(shift, state.StrikeYaw) - shift;
        _retreatShift = state.ShiftRevision;
        _retreatKnown = true;
        _retreatApplied = 0f;
        return _retreatVector;
    }

    private void HoldStrikeYaw(ChoirState state)
    {
        if (ChoirStateReducer.HoldsStrikeYaw(state.Phase))
            transform.rotation = Quaternion.Euler(0f, state.StrikeYaw, 0f);
    }

    /// <summary>
    /// Applies each shift revision once. On the first snapshot it applies only in phases that rest
    /// on the shift. In a wall miss, the part of the retreat already elapsed is added, so a late
    /// joiner lands where the host is. The host warps its agent and logs a failed warp; other peers
    /// set the transform.
    /// </summary>
    private void ApplyShiftLocal(ChoirState state, bool first)
    {
        if (state.ShiftRevision == _appliedShiftRevision) return;
        _appliedShiftRevision = state.ShiftRevision;
        if (first && !ChoirStateReducer.RestsOnShift(state.Phase)) return;
        Vector3 before = transform.position;
        Vector3 shifted = new Vector3(state.ShiftX, state.ShiftY, state.ShiftZ);
        if (ChoirStateReducer.WallMiss(state.Phase))
        {
            Vector3 travel = RetreatVector(state);
            _retreatApplied = ChoirKinematics.RunWallRetreatFraction(state.Phase, Now - state.StartedAt);
            shifted += travel * _retreatApplied;
        }
        if (IsServer && agent != null && agent.enabled && agent.isOnNavMesh)
        {
            if (!agent.Warp(shifted))
                Plugin.Log.LogWarning($"[CrookedChoir] Root shift Warp to {shifted} failed; the host stays put.");
        }
        else transform.position = shifted;
        // Clients restart vanilla smoothing from the shifted position.
        if (!IsServer)
        {
            serverPosition = transform.position;
            VanillaInterpolationVelocity(this) = Vector3.zero;
        }
        HoldStrikeYaw(state);
        // The jump is reported to the warp detector and the gait latch is reset, so neither reads
        // the shift as real motion.
        _rootWarp.AcceptMovement(ToVec3(before), ToVec3(transform.position));
        _gait.Reset();
        if (GaitLogging && AdmitGaitEvent())
        {
            Vector3 now = transform.position;
            LogGaitEvent(FormattableString.Invariant(
                $"shift revision={state.ShiftRevision} from=({before.x:F2},{before.y:F2},{before.z:F2}) to=({now.x:F2},{now.y:F2},{now.z:F2})"));
        }
    }

    /// <summary>
    /// Host-only: ends the roam search and destination movement and zeroes the agent's velocity.
    /// </summary>
    private void StopNavigation()
    {
        if (!IsServer) return;
        StopRoamSearch();
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
        }
    }

    private void BeginStrikeCrossfade(ChoirState state)
    {
        // Only snapshots arriving within the blend window start the fade, offset by their age. For
        // example, one 0.05 s late fades in from 0.05 s into Strike, and UpdateAnimationLocal
        // leaves the animator alone until age reaches about 0.133 s.
        float age = (float)Math.Max(0, Now - state.StartedAt);
        if (VisualAnimator == null || age >= StrikeCrossfadeSeconds) return;
        // A short entry blend so walk/run foot slide cannot hitch at the strike handoff.
        VisualAnimator.speed = 1f;
        VisualAnimator.CrossFadeInFixedTime(
            StrikeState, StrikeCrossfadeSeconds, 0, age);
        _strikeCrossfadeAt = state.StartedAt;
        _animationState = StrikeState;
    }

    private void SampleObservedMotion() =>
        _gait.Sample(UnityEngine.Time.frameCount, ToVec3(transform.position),
            UnityEngine.Time.deltaTime);

    /// <summary>
    /// The clip is chosen by the reducer from phase, observed motion and the run flag. Frozen clips
    /// are posed at the reducer's ClipTime with speed 0 and sampled at once. Moving clips switch
    /// through ChangeGait only when the state changes. The strike blend window is left untouched
    /// apart from the mouth.
    /// </summary>
    private void UpdateAnimationLocal()
    {
        UpdateEffects();
        if (VisualAnimator == null) return;
        ChoirState state = _snapshot.Value.State;
        if (state.Phase == ChoirPhase.Dead || isEnemyDead)
        {
            EnterDeathPresentation(true);
            return;
        }

        float age = (float)Math.Max(0, Now - state.StartedAt);
        // The observed gait latch, not the agent, decides whether the walk or idle clip is used,
        // so clients choose from the same root motion they see.
        int nextState = ClipStates[(int)ChoirStateReducer.Clip(
            state.Phase, ObservedMoving, state.StalkRun, out bool frozen)];
        float time = ChoirStateReducer.ClipTime(state.Phase, age, state.Duration);
        if (state.Phase == ChoirPhase.Strike && _strikeCrossfadeAt == state.StartedAt &&
            age < StrikeCrossfadeSeconds)
        {
            VisualAnimator.speed = 1f;
            _animationState = nextState;
            UpdateMouthAnimation(state);
            return;
        }
        VisualAnimator.speed = frozen ? 0f : 1f;
        if (frozen) VisualAnimator.Play(nextState, 0, time);
        else if (_animationState != nextState)
        {
            ChangeGait(nextState, state);
        }
        _animationState = nextState;
        UpdateMouthAnimation(state);
        // A frozen pose is sampled synchronously this frame.
        if (frozen) VisualAnimator.Update(0f);
    }

    private void ChangeGait(int animation, ChoirState state)
    {
        // Between gait clips the switch is a 0.2 s crossfade; coming from any other clip it snaps
        // to frame 0.
        bool crossfade = IsGaitState(_animationState);
        if (crossfade) VisualAnimator.CrossFadeInFixedTime(
            animation, GaitCrossfadeSeconds, 0, 0f);
        else VisualAnimator.Play(animation, 0, 0f);
        if (GaitLogging && AdmitGaitEvent())
            LogGaitEvent(FormattableString.Invariant(
                $"clip from={ClipName(_animationState)} to={ClipName(animation)} mode={(crossfade ? "crossfade" : "snap")} speed={_gait.Speed:F2} moving={Flag(_gait.Moving)} phase={state.Phase} run={Flag(state.StalkRun)}"));
    }

    // Footsteps are detected after the pose has been evaluated for this frame:
    // a leg group that was airborne and lands with contact plays one step.
    private void LateUpdate()
    {
        if (GaitLogging) PollGaitLog();
        else _gaitLogSeeded = false;
        if (_pipeBlood != null) _pipeBlood.Tick();
        // While Motion is missing, capture-posed, cadence-held or dead, or the round is inactive,
        // tracking is cleared. The first sample afterwards then only records a baseline.
        if (Motion == null || _footPhases == null || isEnemyDead ||
            Motion.CaptureBlend > 0f || Motion.CadenceHeld || !RoundActive)
        {
            _footSampled = false;
            _pendingTouchdownGroups = 0;
            _airborneGroups = 0;
            return;
        }
        int airborne = 0;
        int steps = 0;
        for (int i = 0; i < _footPhases.Length; i++)
        {
            if (!Motion.TryGetFootState(i, out ChoirFootState state)) continue;
            int group = Motion.GetLegGroup(i);
            if (group < 0) continue;
            // Each leg contributes its group's bit; a leg with a negative group is ignored.
            int bit = 1 << group;
            if (state.Phase == FootPhase.Swing) airborne |= bit;
            // A reset generation change discards the transition instead of counting a step.
            if (_footSampled && state.ResetGeneration == _footResets[i] &&
                _footPhases[i] == FootPhase.Swing && state.Phase == FootPhase.Stance && state.HasContact)
                steps |= bit;
            _footPhases[i] = state.Phase;
            _footResets[i] = state.ResetGeneration;
        }
        if (_footSampled)
        {
            // A group becomes pending when it turns airborne after being grounded. A step plays
            // only when one of its legs lands with contact while pending, then the pending bit
            // clears. For example, group 0 swings in one frame and lands four frames later: one
            // step plays, not one per leg.
            _pendingTouchdownGroups |= airborne & ~_airborneGroups;
            int toPlay = steps & _pendingTouchdownGroups;
            // Only groups 0 and 1 produce sound.
            if ((toPlay & 1) != 0) PlayFootstep();
            if ((toPlay & 2) != 0) PlayFootstep();
            _pendingTouchdownGroups &= ~toPlay;
        }
        _airborneGroups = airborne;
        _footSampled = true;
    }

    private void PlayFootstep()
    {
        // Footstep clips are played in order, wrapping around the array.
        if (FootstepClips == null || FootstepClips.Length == 0) return;
        PlayCue(FootstepClips[_footstepIndex++ % FootstepClips.Length],
            ChoirCueSource.Footsteps, _snapshot.Value.State.Phase, 0);
    }

    private string GaitRole => !IsServer ? "client" : "host";

    private int _gaitLogFrame = -1;
    /// <summary>
    /// Reads the config at most once per frame and caches the result for later calls in that frame.
    /// </summary>
    private bool GaitLogging
    {
        get
        {
            int frame = Time.frameCount;
            if (frame != _gaitLogFrame)
            {
                _gaitLogFrame = frame;
                _gaitLog = Plugin.ModConfig != null && Plugin.ModConfig.LogGait.Value;
            }
            return _gaitLog;
        }
    }

    // Rate-limits gait events; suppressed ones are counted and reported with the next periodic line.
    private bool AdmitGaitEvent()
    {
        double now = Now;
        // A new window starts after 0.5 s, or whenever server time jumps backwards. For example,
        // the ninth event within one window is counted as suppressed instead of logged.
        if (now - _gaitWindowAt >= GaitLogInterval || now < _gaitWindowAt)
        {
            _gaitWindowAt = now;
            _gaitWindowEvents = 0;
        }
        if (_gaitWindowEvents >= GaitEventBudget)
        {
            _gaitSuppressed++;
            return false;
        }
        _gaitWindowEvents++;
        return true;
    }

    private void LogGaitEvent(string details)
    {
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"[CrookedChoir][GaitEvent] t={Now:F2} role={GaitRole} event={details}"));
    }

    /// <summary>
    /// The first poll after logging is enabled only records a baseline. Later polls log long
    /// frames, revision and warp changes, and motion metric counters as they change. A periodic
    /// line with the suppressed count is written every 0.5 s while moving, or as soon as server
    /// time falls behind the last one.
    /// </summary>
    private void PollGaitLog()
    {
        ChoirSnapshot snapshot = _snapshot.Value;
        ChoirState state = snapshot.State;
        ChoirMotionMetrics metrics = Motion != null ? Motion.Metrics : default;

        if (!_gaitLogSeeded)
        {
            // Baseline only: nothing is logged for state that existed when enabled.
            _gaitLogSeeded = true;
            _gaitSeenRevision = state.Revision;
            _gaitSeenWarp = snapshot.RootWarpRevision;
            _gaitSeenResets = metrics.ResetGeneration;
            _gaitSeenPlannerResets = metrics.PlannerGlobalResetCount;
            _gaitSeenFallbacks = metrics.SupportFallbackCount;
            _gaitSuppressed = 0;
            return;
        }

        float dt = Time.deltaTime;
        if (dt > LongFrameSeconds && AdmitGaitEvent())
            LogGaitEvent(FormattableString.Invariant(
                $"long-frame dt={dt * 1000f:F1}"));
        if (state.Revision != _gaitSeenRevision)
        {
            _gaitSeenRevision = state.Revision;
            if (AdmitGaitEvent())
                LogGaitEvent(FormattableString.Invariant(
                    $"revision rev={state.Revision} phase={state.Phase} run={Flag(state.StalkRun)}"));
        }
        if (snapshot.RootWarpRevision != _gaitSeenWarp)
        {
            _gaitSeenWarp = snapshot.RootWarpRevision;
            if (AdmitGaitEvent())
                LogGaitEvent(FormattableString.Invariant(
                    $"warp revision={snapshot.RootWarpRevision}"));
        }
        if (metrics.ResetGeneration != _gaitSeenResets)
        {
            _gaitSeenResets = metrics.ResetGeneration;
            if (AdmitGaitEvent())
                LogGaitEvent(FormattableString.Invariant(
                    $"reseed reason={metrics.LastResetReason} generation={metrics.ResetGeneration}"));
        }
        if (metrics.PlannerGlobalResetCount != _gaitSeenPlannerResets)
        {
            _gaitSeenPlannerResets = metrics.PlannerGlobalResetCount;
            if (AdmitGaitEvent())
                LogGaitEvent(FormattableString.Invariant(
                    $"planner-reset count={metrics.PlannerGlobalResetCount}"));
        }
        if (metrics.SupportFallbackCount != _gaitSeenFallbacks)
        {
            _gaitSeenFallbacks = metrics.SupportFallbackCount;
            if (AdmitGaitEvent())
                LogGaitEvent(FormattableString.Invariant(
                    $"support-fallback count={metrics.SupportFallbackCount}"));
        }

        double now = Now;
        if (!_gait.Moving || now - _gaitPeriodicAt < GaitLogInterval && now >= _gaitPeriodicAt)
            return;
        _gaitPeriodicAt = now;
        Vector3 position = transform.position;
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "[CrookedChoir][Gait] t={0:F2} role={1} phase={2} run={3} clip={4} speed={5:F2} moving={6} dt={7:F1} pos=({8:F2},{9:F2},{10:F2}) yaw={11:F1} rev={12} resets={13} plannerResets={14} replants={15} supportFallbacks={16} suppressed={17}",
            now, GaitRole, state.Phase, Flag(state.StalkRun), ClipName(_animationState),
            _gait.Speed, Flag(_gait.Moving), dt * 1000f, position.x, position.y, position.z,
            transform.eulerAngles.y, state.Revision, metrics.ResetGeneration,
            metrics.PlannerGlobalResetCount, metrics.TotalReplants,
            metrics.SupportFallbackCount, _gaitSuppressed));
        _gaitSuppressed = 0;
    }

    private static int Flag(bool value) => value ? 1 : 0;

    /// <summary>
    /// Reverse lookup from an animator state hash to the clip name; unknown hashes read as none.
    /// </summary>
    private static string ClipName(int state)
    {
        for (int index = 0; index < ClipStates.Length; index++)
            if (ClipStates[index] == state) return ((ChoirClip)index).ToString();
        return "none";
    }

    private readonly List<EnemyAI> _preyBuffer = new List<EnemyAI>();

    /// <summary>
    /// Soldiers are hunted only when the prey bridge is bound and the config option is on.
    /// </summary>
    private static bool HuntsSoldiers =>
        ChoirPreyBridge.IsBound && Plugin.ModConfig.HuntBlacksiteSoldiers.Value;

    /// <summary>
    /// Player victims resolve through their slot and soldiers through their network id; an
    /// unresolved victim gives a non-present target.
    /// </summary>
    private ChoirTarget ResolveTarget(ChoirVictim victim)
    {
        if (victim.Kind != ChoirVictimKind.Soldier)
            return ChoirTarget.For(ChoirVictimIdentity.FromVictim(victim));
        return ChoirTarget.For(ResolveSoldier(victim));
    }

    // One-slot memo keyed by the soldier's network object id.
    private EnemyAI ResolveSoldier(ChoirVictim victim)
    {
        if (!victim.TryGetSoldierId(out ulong id)) return null;
        // The cached soldier is reused only for the same id and only while it is still spawned;
        // otherwise it is looked up again among spawned network objects.
        if (_soldierCache != null && _soldierCacheId == id && _soldierCache.IsSpawned)
            return _soldierCache;
        _soldierCache = null;
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || manager.SpawnManager == null ||
            !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned) ||
            spawned == null) return null;
        EnemyAI soldier = spawned.GetComponent<EnemyAI>();
        if (soldier == null) return null;
        _soldierCacheId = id;
        _soldierCache = soldier;
        return soldier;
    }

    private bool TryGetVictimPosition(ChoirVictim victim, out Vector3 position)
    {
        ChoirTarget target = ResolveTarget(victim);
        position = target.Present ? target.Root.position : default;
        return target.Present;
    }

    /// <summary>
    /// Renders one snapshot locally. The first application is marked here, which controls shift and
    /// devour seeding. A Dead phase runs the base kill locally if this peer has not yet, with the
    /// voice muted unless the death was entered live, and then returns. Other phases update voice,
    /// strike blend, animation and devour from the new state.
    /// </summary>
    private void ApplySnapshotLocal(ChoirSnapshot snapshot, bool livePhaseEntry)
    {
        ChoirState state = snapshot.State;
        bool first = _firstSnapshot;
        _firstSnapshot = false;
        currentBehaviourStateIndex = (int)state.Phase;
        ApplyShiftLocal(state, first);
        if (Motion != null && Motion.HasValidBindings)
        {
            Motion.ApplyGaitProfile(state.Phase == ChoirPhase.Stalk && state.StalkRun
                ? Motion.Settings.RunProfile : Motion.Settings.WalkProfile);
            // Authored-pose phases blend Motion fully to the captured pose; a death in progress
            // keeps control of the blend.
            if (state.Phase != ChoirPhase.Dead && !_bodyLayers.DeathEntered)
                Motion.CaptureBlend = ChoirStateReducer.UsesAuthoredPose(state.Phase) ? 1f : 0f;
        }
        // Only Roam and Stalk navigate, so every other phase halts the agent on the server.
        if (IsServer && state.Phase != ChoirPhase.Roam && state.Phase != ChoirPhase.Stalk)
            StopNavigation();
        if (state.Phase == ChoirPhase.Dead)
        {
            ResetEffects("death");
            if (!isEnemyDead)
            {
                AudioSource voiceBeforeKill = creatureVoice;
                if (dieSFX == null || !livePhaseEntry) creatureVoice = null;
                base.KillEnemy(false);
                creatureVoice = voiceBeforeKill;
            }
            EnterDeathPresentation(livePhaseEntry);
            return;
        }
        if (!ChoirEffectsTiming.CanChatter(state.Phase)) StopVoiceLoops();
        if (state.Phase == ChoirPhase.Dormant) ResetEffects("stop");
        if (livePhaseEntry && state.Phase == ChoirPhase.Strike) BeginStrikeCrossfade(state);
        UpdateAnimationLocal();
        UpdateDevourLocal(first);
    }

    /// <summary>
    /// Begins the bridge capture, then kills. A refused kill releases the hold at once. The status
    /// is stored and handed to the reducer on the next TickAuthority, when DispatchSoldierStatus
    /// finds it due.
    /// </summary>
    private void CaptureSoldier(ChoirState state, EnemyAI soldier)
    {
        bool held = soldier != null && ChoirPreyBridge.TryBeginCapture(this, soldier);
        if (held)
        {
            _heldSoldier = soldier;
            _soldierHold = new ChoirSoldierHold(state.Victim, state.Capture);
        }
        bool killed = held && ChoirPreyBridge.Kill(this, soldier);
        LogCapture(killed ? "killed" : held ? "kill-refused" : "capture-refused",
            state.Victim, state.Capture);
        if (held && !killed) ReleaseSoldierHold("kill-refused");
        _soldierStatus = new ChoirSoldierStatus(state.Victim, state.Capture,
            killed ? ChoirCaptureStatus.Consumed : ChoirCaptureStatus.Released);
    }

    /// <summary>
    /// Runs after every commit. Consume finishes the held soldier and drops the hold, releasing the
    /// soldier if the bridge refuses. Release lets the soldier go when the state leaves the devour.
    /// </summary>
    private void ReconcileSoldierHold(ChoirState state)
    {
        switch (_soldierHold.Reconcile(state))
        {
            case ChoirHoldAction.Consume:
                ChoirSoldierHold hold = _soldierHold;
                EnemyAI soldier = _heldSoldier;
                bool consumed = soldier != null && ChoirPreyBridge.Consume(this, soldier);
                LogCapture(consumed ? "consumed" : "consume-refused", hold.Victim, hold.Capture);
                if (consumed)
                {
                    ClearSoldierHold();
                    return;
                }
                ReleaseSoldierHold("consume-failed");
                return;
            case ChoirHoldAction.Release:
                ReleaseSoldierHold("left-devour");
                return;
        }
    }

    private void DispatchSoldierStatus()
    {
        ChoirSoldierStatus status = _soldierStatus;
        // The status is cleared before dispatch so it is sent at most once, and it is dropped if
        // it no longer matches the snapshot.
        if (!status.Pending) return;
        _soldierStatus = default;
        if (status.Due(_snapshot.Value.State))
            Dispatch(status.Status == ChoirCaptureStatus.Consumed
                ? ChoirEvent.Consumed : ChoirEvent.Released);
    }

    private void EndSoldierCapture(string reason)
    {
        _soldierStatus = default;
        ReleaseSoldierHold(reason);
    }

    private void ReleaseSoldierHold(string reason)
    {
        // Without an active hold nothing happens. The hold is cleared whether or not the bridge
        // accepts the release.
        if (!_soldierHold.Active) return;
        ChoirSoldierHold hold = _soldierHold;
        EnemyAI soldier = _heldSoldier;
        bool released = soldier != null && ChoirPreyBridge.Release(this, soldier);
        ClearSoldierHold();
        if (Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value)
            LogCapture((released ? "released reason=" : "release-refused reason=") + reason,
                hold.Victim, hold.Capture);
    }

    private void ClearSoldierHold()
    {
        _soldierHold = default;
        _heldSoldier = null;
    }
}
