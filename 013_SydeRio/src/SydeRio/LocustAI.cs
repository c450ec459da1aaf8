/*
 * A networked enemy that begins as a TV placed in the level and later climbs out of it to hunt
 * players. The server alone advances each phase and writes it into four synced snapshots:
 * `_broadcast` for the TV, `_shipDoor` for the departure to the ship's monitors, `_emergence` for
 * the climb-out clip and `_huntSnapshot` for the hunt. Every machine reads those snapshots each
 * frame and presents them through the animator, audio, TV view and monitors. The Unity callbacks
 * fan out to per-feature methods in a fixed order: broadcast, ship door, emergence, then hunt. A
 * catch starts as a client-side touch that asks the server for it; the server checks it, publishes
 * a new catch sequence, and later sends the kill only to the machine that owns the victim.
 */
using System;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using SydeRio.Broadcast;
using SydeRio.Emergence;
using SydeRio.ShipDoor;
using ObnoTec.Shared;

namespace SydeRio
{
    /// <summary>
    /// The base class's behaviour-state index doubles as a `LocustState`. Every
    /// `(LocustState)currentBehaviourStateIndex` cast therefore depends on the enemy type's state
    /// list being in `LocustState` order. Clients only follow a synced state that is below
    /// `enemyBehaviourStates.Length`.
    /// </summary>
    public sealed class LocustAI : EnemyAI
    {
        /// <summary>
        /// Animator bool parameter set from the snapshot's `Crouched` flag; `CrouchedHash` below is
        /// computed from it once.
        /// </summary>
        internal const string AnimCrouched = "Crouched";

        // The catch
        private const string InputLockHolder = "SydeRio";
        /// <summary>
        /// Throttle on the toucher's machine: one `HuntCatchServerRpc` at most every 0.5 s, however
        /// many collision callbacks arrive.
        /// </summary>
        private const float CatchRequestCooldown = 0.5f;
        /// <summary>
        /// Time over which the held victim's yaw and pitch ease toward the head in
        /// `HuntLateUpdate`; 0.1 s into the hold gives a fraction of 0.4.
        /// </summary>
        private const float FacingSeconds = 0.25f;
        /// <summary>
        /// The victim's camera pitch is clamped to ±60°, so a head far above or below does not
        /// twist the view past that.
        /// </summary>
        private const float MaxVictimPitch = 60f;
        /// <summary>
        /// Server-side catch in progress. Non-null means "already catching" for new requests, and
        /// the catch tick runs against this player.
        /// </summary>
        private PlayerControllerB _huntCatchVictim;
        /// <summary>
        /// `Time.time` when the catch was accepted; the kill and the end of the catch are both
        /// timed from it.
        /// </summary>
        private float _huntCatchStartTime;
        /// <summary>
        /// Set once the kill RPC has gone out, so it is sent only once per catch and the end
        /// message can tell a kill from a release.
        /// </summary>
        private bool _huntKillSent;
        /// <summary>
        /// The last refusal text that was logged. A refusal is logged only when its text differs,
        /// so repeated touches for the same reason log once.
        /// </summary>
        private string _huntLastRefusal;
        /// <summary>
        /// Created in `HuntStart` with one slot per player script; it stays null before `Start`,
        /// and every use is null-checked.
        /// </summary>
        private HuntRecatchGuard _huntRecatch;
        /// <summary>
        /// `Time.time` before which this machine sends no further catch request.
        /// </summary>
        private float _huntNextCatchRequestTime;
        /// <summary>
        /// Per-machine presentation hold, separate from the server's `_huntCatchVictim`; on a host
        /// both can name the same player at once.
        /// </summary>
        private PlayerControllerB _huntHeldVictim;
        /// <summary>
        /// True only on the machine where the input lock was actually acquired. Only then does
        /// release undo the lock and the special-interact flag.
        /// </summary>
        private bool _huntLocalHold;
        /// <summary>
        /// The hold's starting time, body yaw and camera pitch, captured so `HuntLateUpdate` can
        /// ease from them toward the head.
        /// </summary>
        private float _huntHoldStartTime;
        private float _huntHoldStartYaw;
        private float _huntHoldStartPitch;

        // The hunt's presentation
        private const float GaitCrossFade = 0.2f;
        /// <summary>
        /// The jumpscare clip cuts in faster than a gait change, at 0.1 s against 0.2 s.
        /// </summary>
        private const float JumpscareCrossFade = 0.1f;
        private const float SpeakCrossFade = 0.1f;
        /// <summary>
        /// Passed to the local player's `HasLineOfSightToPosition` as view width, range and
        /// proximity when testing whether the head is seen.
        /// </summary>
        private const float FearSightWidth = 80f;
        private const int FearSightRange = 25;
        private const float FearProximity = 5f;
        /// <summary>
        /// Fear rate for `IncreaseFearLevelOverTime`. Chase lets fear reach 1, Roam caps it at 0.5.
        /// </summary>
        private const float FearRate = 0.8f;
        private const float RoamFearCap = 0.5f;
        /// <summary>
        /// Animator layer used for spoken lines; when the layer is missing, `_huntSpeakLayer` stays
        /// -1 and lines play without mouth animation.
        /// </summary>
        private const string SpeakLayerName = "Speak";
        /// <summary>
        /// State on the speak layer that ends a line's animation.
        /// </summary>
        private const string SpeakEmptyState = "Empty";
        /// <summary>
        /// False until the first snapshot is applied. That first application is treated as a late
        /// join, so no kill sound or old line is replayed.
        /// </summary>
        private bool _huntHasApplied;
        /// <summary>
        /// True while a hunt state is being presented; it lets a non-hunt state run
        /// `HuntLeavePresentation` only once.
        /// </summary>
        private bool _huntPresenting;
        /// <summary>
        /// This machine's own stun edge tracker for presentation. It is separate from the server's
        /// `_huntServerStunned`, so a host tracks both without interference.
        /// </summary>
        private bool _huntPresentStunned;
        /// <summary>
        /// The gait clip last cross-faded to. Resetting it to `None` makes the next `HuntAnimate`
        /// cross-fade again.
        /// </summary>
        private HuntClip _huntClip;
        /// <summary>
        /// True from the start of a spoken line until `HuntEndSpeak`; it gates both the stop logic
        /// and the speak-layer fade.
        /// </summary>
        private bool _huntSpeaking;

        /// <summary>
        /// Slot of `_huntHeldVictim`, or -1. `HuntCheckHold` compares it with the applied
        /// snapshot's `VictimSlot`.
        /// </summary>
        private int _huntHeldSlot = -1;
        /// <summary>
        /// Counts footsteps from the clip and playback speed; see `HuntAnimate`.
        /// </summary>
        private readonly HuntStepTimer _huntSteps = new HuntStepTimer();
        /// <summary>
        /// The last snapshot applied on this machine; edges are detected by comparing against it.
        /// </summary>
        private HuntSnapshot _huntApplied = HuntSnapshot.Initial;
        /// <summary>
        /// Index of the speak layer, or -1 when the animator has none.
        /// </summary>
        private int _huntSpeakLayer = -1;
        private static readonly int CrouchedHash = Animator.StringToHash(AnimCrouched);
        private static readonly string[] SpeakStates =
        {
            "Speak1", "Speak2", "Speak3", "Speak4", "Speak5", "Speak6", "Speak7",
        };

        /// <summary>
        /// Animator state for the emergence clip, played on layer 0 at a normalized time so a late
        /// joiner starts mid-clip.
        /// </summary>
        private static readonly int TvExitHash = Animator.StringToHash("TvExit");
        /// <summary>
        /// Child path of the model that is pinned in place and has its bones revealed during
        /// emergence.
        /// </summary>
        private const string EmergenceVisualPath = "VisualRoot";

        /// <summary>
        /// Synced broadcast snapshot. With Netcode's default permissions only the server writes it,
        /// and clients react through `OnBroadcastChanged`.
        /// </summary>
        private readonly NetworkVariable<BroadcastSnapshot> _broadcast = new NetworkVariable<BroadcastSnapshot>();

        /// <summary>
        /// Checked at the top of every `Update`.
        /// </summary>
        private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
        /// <summary>
        /// Built only on the server at network spawn, and only when a TV placement starts.
        /// </summary>
        private BroadcastSettings _broadcastSettings;
        private bool _warnedClientManifest;

        /// <summary>
        /// Captured at network spawn. `_bodyCollidersEnabled` keeps each collider's original
        /// enabled state, so showing the body turns back on only colliders that were on to begin
        /// with.
        /// </summary>
        private Renderer[] _bodyRenderers;
        private Collider[] _bodyColliders;
        private bool[] _bodyCollidersEnabled;

        /// <summary>
        /// This machine's TV view, created once the synced phase leaves `Unplaced`.
        /// </summary>
        private LocustTvView _tv;
        /// <summary>
        /// Server-only placement job. It stays null when no TV prefab is loaded, and
        /// `TickBroadcastServer` then removes the Locust.
        /// </summary>
        private TvPlacementJob _placement;
        /// <summary>
        /// The server's authoritative broadcast state; `PublishBroadcast` copies it into
        /// `_broadcast`.
        /// </summary>
        private BroadcastState _broadcastState;
        /// <summary>
        /// Charge value last written to `_broadcast`. It sets the 0.01 threshold for republishing.
        /// </summary>
        private float _publishedCharge;
        /// <summary>
        /// World point on the screen, from `LocustTvView.ScreenPoint` at `WatchPointDepth`, that
        /// players are tested for sight of.
        /// </summary>
        private Vector3 _watchPoint;
        /// <summary>
        /// The TV's forward direction, captured after placement; only players on its front side
        /// count as watching.
        /// </summary>
        private Vector3 _tvForward;
        /// <summary>
        /// The watching test runs every 0.2 s rather than every frame.
        /// </summary>
        private const float WatchIntervalSeconds = 0.2f;
        private const int WatchRangeMeters = 20;
        private const float WatchPointDepth = 0.05f;
        /// <summary>
        /// Largest distance from a player's eye to the screen point at which a switch-off is
        /// accepted.
        /// </summary>
        private const float SwitchOffReachMeters = 6f;
        /// <summary>
        /// The charge is republished only once it has moved by 0.01 or more: 0.500 to 0.509 stays
        /// local, 0.510 is sent. The probe also uses it as the smallest horizontal distance to a
        /// steering target that gives a heading.
        /// </summary>
        private const float ChargePublishStep = 0.01f;
        private float _watchTimer;
        /// <summary>
        /// Latest watching result. The broadcast rules use it, and the ship door uses it as
        /// "someone near the TV".
        /// </summary>
        private bool _watched;

        // The per-machine emergence presentation; the synced emergence variable is the server's to write.
        private readonly NetworkVariable<EmergenceSnapshot> _emergence = new NetworkVariable<EmergenceSnapshot>();
        private bool _warnedClientEmergence;
        /// <summary>
        /// Stand point and stand result from `BeginEmergence`, kept for the end-of-clip log and for
        /// deciding whether the hunt begins.
        /// </summary>
        private Vector3 _emergenceStandPoint;
        private StandResult _emergenceStand;
        /// <summary>
        /// Set on the first rig lookup, so a missing model is looked up and warned about only once.
        /// </summary>
        private bool _emergenceBound;
        private Transform _emergenceVisual;
        private SkinnedMeshRenderer _emergenceBody;
        /// <summary>
        /// The renderer's original bone array, restored at the end. `_emergenceGroup` holds each
        /// bone's reveal group at the same index.
        /// </summary>
        private Transform[] _emergenceBones;
        private int[] _emergenceGroup;
        private Transform[] _emergenceStandIns;
        private Transform[] _emergenceWorking;
        /// <summary>
        /// The model's local pose before the clip, restored when the presentation ends.
        /// </summary>
        private Vector3 _emergenceVisualLocalPosition;
        private Quaternion _emergenceVisualLocalRotation;
        /// <summary>
        /// World pose the model is pinned to. The position moves from `_emergencePinStart` along
        /// the drop as the clip runs.
        /// </summary>
        private Vector3 _emergencePinStart;
        private Vector3 _emergencePinPosition;
        private Quaternion _emergencePinRotation;
        private bool _emergencePresenting;
        /// <summary>
        /// Seconds into the clip on this machine, advanced by `deltaTime`. Clients pull it forward
        /// when they fall behind the server's time.
        /// </summary>
        private float _emergenceClock;
        /// <summary>
        /// Footsteps already sounded, so each step plays once.
        /// </summary>
        private int _emergenceSteps;
        /// <summary>
        /// Last `ShownGroups` value; -1 forces the bone array to be rebuilt on the next frame.
        /// </summary>
        private int _emergenceShown;
        /// <summary>
        /// True while the SFX source is pinned to the stand point; its own local position is saved
        /// so it can be put back.
        /// </summary>
        private bool _emergenceSoundHeld;
        private Vector3 _emergenceSoundLocalPosition;
        private Vector3 _emergenceSoundPoint;

        // The hunt: the body's gait and collision rules scaled to its measured size, the NavMesh agent's
        // own path while Roam and Chase, and the crouch posture's probing.
        private const float ProximityAwarenessPerScale = 4f;
        /// <summary>
        /// Agent tuning applied when the hunt resumes the agent. `HuntTurnToward` turns at the same
        /// angular speed: 600°/s, so 10° per frame at 60 fps.
        /// </summary>
        private const float AgentAcceleration = 35f;
        private const float AgentAngularSpeed = 600f;

        // The head-to-toe clearance probe
        private const float ProbeInterval = 0.1f;
        /// <summary>
        /// The probe sphere is 0.75 of the body radius, unless the headroom band is thinner.
        /// </summary>
        private const float ProbeRadiusScale = 0.75f;
        /// <summary>
        /// Sample spacing in probe radii, also used as the NavMesh search distance in metres around
        /// an emergence stand point.
        /// </summary>
        private const float ProbeSpacingRadii = 1.5f;
        /// <summary>
        /// Upper bound on probe samples per run, whatever the lookahead.
        /// </summary>
        private const int MaxProbeSamples = 12;
        /// <summary>
        /// The probe's climb or drop per unit of horizontal distance is clamped to ±1.
        /// </summary>
        private const float MaxProbeSlope = 1f;
        private const int MiscLevelGeometryLayer = 24;
        /// <summary>
        /// Layers removed from the probe's mask after the level geometry layer is added.
        /// </summary>
        private const int ProbeIgnoredLayers = (1 << 3) | (1 << 19) | (1 << 20);
        /// <summary>
        /// Size of every probe buffer. A query that fills its buffer is treated as blocked.
        /// </summary>
        private const int ProbeHitCapacity = 16;
        // At most this many state transitions are followed per frame.
        private const int MaxStateEdgesPerFrame = 3;
        /// <summary>
        /// False until both audio sources have been spatialised; `HuntUpdate` keeps retrying until
        /// then.
        /// </summary>
        private bool _huntAudioReady;
        // The server's own running mirror of the synced snapshot
        private LocustState _huntServerState;
        /// <summary>
        /// Server-side stun edge tracker, reset whenever the hunt is entered.
        /// </summary>
        private bool _huntServerStunned;
        /// <summary>
        /// Whether the body is counted as moving. It is updated with hysteresis in
        /// `HuntGait.UpdateMoving` and published for the gait choice.
        /// </summary>
        private bool _huntMoving;
        /// <summary>
        /// Synced hunt snapshot. The server writes it through `HuntPublish`, and every machine
        /// applies it in `HuntApplyLatest`.
        /// </summary>
        private readonly NetworkVariable<HuntSnapshot> _huntSnapshot = new NetworkVariable<HuntSnapshot>(HuntSnapshot.Initial);
        private readonly HuntBrain _huntBrain = new HuntBrain();
        private readonly HuntPosture _huntPosture = new HuntPosture();
        /// <summary>
        /// The speech schedule has its own random source; `UnityEngine.Random` is used only for
        /// footstep choice.
        /// </summary>
        private readonly HuntSpeech _huntSpeech = new HuntSpeech(new System.Random());
        private readonly AISearchRoutine _huntSearch = new AISearchRoutine();
        /// <summary>
        /// Time gathered toward the next probe run.
        /// </summary>
        private float _huntProbeElapsed;
        /// <summary>
        /// The last low-space hit, kept only for the crouch log: sample index and count, floor
        /// point, kind, collider and span.
        /// </summary>
        private int _huntLowSample;
        private int _huntLowSamples;
        private Vector3 _huntLowFloor;
        private string _huntLowKind;
        private Collider _huntLowCollider;
        private float _huntLowBottom;
        private float _huntLowTop;
        /// <summary>
        /// Cached head transform; see `HuntTryHeadPoint`.
        /// </summary>
        private Transform _huntHead;
        private bool _huntHeadSearched;
        private bool _huntHeadWarned;
        /// <summary>
        /// Scale 1 until `HuntStart` measures the capsule.
        /// </summary>
        private HuntBody _huntBody = new HuntBody(1f);
        /// <summary>
        /// Sighting buffer, grown to the player count. Only the first N entries from
        /// `HuntCollectSightings` are valid.
        /// </summary>
        private HuntSighting[] _huntSightings = Array.Empty<HuntSighting>();
        /// <summary>
        /// The server's working copy of the hunt snapshot. It is edited in place and only sent when
        /// it differs from the synced value.
        /// </summary>
        private HuntSnapshot _huntServerSnapshot = HuntSnapshot.Initial;
        /// <summary>
        /// Preallocated buffers for the non-allocating physics queries. The span arrays share
        /// indices: bottoms, tops and colliders at index i describe one hit.
        /// </summary>
        private readonly Collider[] _huntProbeColliders = new Collider[ProbeHitCapacity];
        private readonly RaycastHit[] _huntProbeHits = new RaycastHit[ProbeHitCapacity];
        private readonly float[] _huntProbeBottoms = new float[ProbeHitCapacity];
        private readonly float[] _huntProbeTops = new float[ProbeHitCapacity];
        private readonly Collider[] _huntProbeSpanColliders = new Collider[ProbeHitCapacity];

        // The ship door
        private static LocustAI s_shipDoorHolder;
        /// <summary>
        /// Synced ship-door snapshot, written only by the server.
        /// </summary>
        private readonly NetworkVariable<ShipDoorSnapshot> _shipDoor = new NetworkVariable<ShipDoorSnapshot>();
        private ShipDoorSettings _shipDoorSettings;
        /// <summary>
        /// Passed by reference to `ShipDoorRules.Tick`, which advances it.
        /// </summary>
        private ShipDoorClock _shipDoorClock;
        /// <summary>
        /// Set when the way out is refused. From then on this Locust never evaluates the ship door
        /// again.
        /// </summary>
        private bool _shipDoorFailed;
        private bool _shipDoorLoggedGi;
        private ShipMonitorView _shipMonitors;
        /// <summary>
        /// Set after a refused `TryCreate`, so this machine tries to create the monitors only once.
        /// </summary>
        private bool _shipMonitorsRefused;
        /// <summary>
        /// The outside switch is applied once per Locust, on the first frame that counts as
        /// outside.
        /// </summary>
        private bool _shipDoorOutsideApplied;

        // The catch request, validated on the server
        [ServerRpc(RequireOwnership = false)]
        private void HuntCatchServerRpc(int slot, ServerRpcParams rpcParams = default)
        {
            // The slot comes from the requesting client, so it is resolved here. A null player is
            // turned away by the first refusal check.
            PlayerControllerB victim = VictimRpc.FromSlot(slot);
            string refusal =
                HuntCatchRefusal(slot, victim, rpcParams.Receive.SenderClientId);
            if (refusal != null)
            {
                // Refusals are logged only when the reason changes, so a player brushing the body
                // many times logs once.
                if (refusal != _huntLastRefusal)
                {
                    _huntLastRefusal = refusal;
                    Plugin.Log.LogInfo($"[Locust] catch refused slot {slot}: {refusal}");
                }
                return;
            }
            // Cleared so the next refusal logs even if it repeats the one before this catch.
            _huntLastRefusal = null;
            _huntCatchVictim = victim;
            _huntCatchStartTime = Time.time;
            _huntKillSent = false;
            // The roam search and any chase movement stop before the agent is held.
            StopSearch(currentSearch, false);
            movingTowardsTargetPlayer = false;
            // The catch owns the body: the agent is held still for its duration
            EnemyStun.HoldAgent(this);
            _huntMoving = false;
            // Both sides of the link are marked. `HuntUnmark` later clears each mark only if this
            // Locust still owns it.
            victim.inAnimationWithEnemy = this;
            inSpecialAnimationWithPlayer = victim;
            // `CatchSeq` is a byte, so it wraps from 255 to 0. It still differs from the previous
            // value, which is all clients test for a new catch.
            _huntServerSnapshot.CatchSeq++;
            _huntServerSnapshot.VictimSlot = (short)slot;
            _huntServerSnapshot.State = (byte)LocustState.Catch;
            _huntServerSnapshot.Moving = false;
            // The state switch leads `HuntServerFollowState` to enter Catch on the next tick;
            // `HuntServerEnter` finds `_huntCatchVictim` set and stays.
            SwitchToBehaviourState((int)LocustState.Catch);
            // After the switch, so the switch's own publish already carries this catch
            HuntPublish();
            Plugin.Log.LogInfo($"[Locust] catch accepted slot {slot}");
        }

        // One catch at a time, the victim present, alive, targetable, within the reach box and in line
        // of sight.
        private string HuntCatchRefusal(int slot, PlayerControllerB victim, ulong senderClientId)
        {
            // Reasons are checked in order: identity, then sender, then the gameplay rules, then
            // line of sight. Only the first failure is reported.
            if (victim == null)
                return "no such player";
            // A client may request a catch only for the player it controls.
            if (!VictimRpc.SenderOwnsSlot(senderClientId, victim))
                return "the sender does not control that player";
            LocustState state = (LocustState)currentBehaviourStateIndex;
            bool stunned = EnemyStun.IsStunned(this);
            bool busy = _huntCatchVictim != null;
            bool victimIsAlive = victim.isPlayerControlled && !victim.isPlayerDead;
            // The re-catch guard blocks a slot for a while after its player was let go alive. The
            // client id lets the guard tell a new player in the same slot apart.
            bool jailed =
                _huntRecatch != null && _huntRecatch.Blocks(slot, Time.time, victim.actualClientId);
            bool targetable = PlayerIsTargetable(victim, false, false, true);
            // The offset is split into a vertical gap and a horizontal distance. An offset of (3,
            // 1.5, 4) gives 1.5 vertical and 5 horizontal.
            Vector3 apart = victim.transform.position - transform.position;
            float verticalGap = Mathf.Abs(apart.y);
            apart.y = 0f;
            float horizontalDistance = apart.magnitude;
            // `CanBegin` is the single decision. The chain below only picks the first failing
            // reason for the log, and anything not matched earlier falls to the vertical-gap text.
            if (!HuntCatchRules.CanBegin(
                    state, stunned, busy, victimIsAlive, jailed, targetable, horizontalDistance,
                    verticalGap, in _huntBody))
            {
                if (state != LocustState.Roam && state != LocustState.Chase)
                    return "not roaming or chasing";
                if (stunned)
                    return "stunned";
                if (busy)
                    return "already catching";
                if (!victimIsAlive)
                    return "player not alive";
                if (jailed)
                    return "just released";
                if (!targetable)
                    return "player not targetable";
                if (horizontalDistance > _huntBody.CatchReach)
                    return "out of reach";
                return "too far above or below";
            }
            // The sight line starts half the crouch height above the root. A crouch height of 1.2
            // puts it 0.6 above.
            Vector3 killerHead = transform.position + Vector3.up * (_huntBody.CrouchHeight * 0.5f);
            // The victim's upper spine is the target, or the camera when the spine is missing.
            Vector3 victimHead = victim.upperSpine != null
                                     ? victim.upperSpine.position
                                     : victim.gameplayCamera.transform.position;
            // Any collider or room geometry between the two points refuses the catch. Triggers are
            // ignored.
            if (Physics.Linecast(killerHead, victimHead, StartOfRound.Instance.collidersAndRoomMask,
                    QueryTriggerInteraction.Ignore))
                return "no line of sight";
            return null;
        }

        /// <summary>
        /// Runs each server frame in Catch. It ends the catch on loss or stun, turns toward the
        /// victim, sends the kill once at the jumpscare time, and finishes 0.3 s later.
        /// </summary>
        private void HuntServerCatchTick(bool stunned)
        {
            // The agent's own rotation would overturn the kill-facing
            EnemyStun.HoldAgent(this);
            PlayerControllerB victim = _huntCatchVictim;
            // The victim reference was lost, so the catch is ended and the state returns to Roam.
            if (victim == null)
            {
                HuntEndCatch("aborted (player gone)", true);
                return;
            }
            // A stun ends the catch at once. The log tells whether the kill had already gone out.
            if (stunned)
            {
                HuntEndCatch(_huntKillSent ? "ended (stunned after the kill)" : "aborted (stunned), player " + "released alive", true);
                return;
            }
            // `VictimLeft` covers a player who is no longer controlled.
            if (HuntCatchRules.VictimLeft(victim.isPlayerControlled, victim.isPlayerDead))
            {
                HuntEndCatch("aborted (player disconnected)", true);
                return;
            }
            float elapsed = Time.time - _huntCatchStartTime;
            if (!_huntKillSent)
            {
                // Before the kill, a victim who died some other way, or whose
                // `inAnimationWithEnemy` now points elsewhere, ends the catch.
                string refusal =
                    victim.isPlayerDead ? "aborted (player died first)"
                    : victim.inAnimationWithEnemy != this ? "aborted (hold cancelled), player released alive"
                    : null;
                if (refusal != null)
                {
                    HuntEndCatch(refusal, true);
                    return;
                }
                HuntTurnToward(victim.transform.position);
                // At `JumpscareSeconds` the kill is sent once. The catch then keeps running until
                // the end threshold below.
                if (elapsed >= HuntCatchRules.JumpscareSeconds)
                {
                    _huntKillSent = true;
                    Plugin.Log.LogInfo($"[Locust] catch kill sent slot " + $"{_huntServerSnapshot.VictimSlot}");
                    // The kill RPC is addressed only to the victim's owner through `TargetOwner`.
                    // The slot travels as a ulong, taken from the published snapshot.
                    HuntKillClientRpc((ulong)_huntServerSnapshot.VictimSlot,
                        ObnoTec.Shared.VictimRpc.TargetOwner(victim));
                }
                return;
            }
            // The catch finishes 0.3 s after the jumpscare time, leaving a short gap after the
            // kill before Roam.
            if (elapsed >= HuntCatchRules.JumpscareSeconds + 0.3f)
                HuntEndCatch("finished", true);
        }

        /// <summary>
        /// The one end path for a server catch. It logs the outcome, clears the victim and the
        /// published slot, arms the re-catch guard for a living victim, optionally returns to Roam,
        /// and publishes.
        /// </summary>
        private void HuntEndCatch(string outcome, bool switchToRoam)
        {
            PlayerControllerB victim = _huntCatchVictim;
            // The slot is read before it is reset to -1, for the log and the guard.
            int slot = _huntServerSnapshot.VictimSlot;
            Plugin.Log.LogInfo($"[Locust] catch {outcome} slot {slot}");
            _huntCatchVictim = null;
            _huntKillSent = false;
            _huntServerSnapshot.VictimSlot = -1;
            if (victim != null)
            {
                // Marks are cleared before any state switch, so the released player is no longer
                // tied to this Locust.
                HuntUnmark(victim);
                // No re-catch for a while after the victim is let go alive
                if (_huntRecatch != null && victim.isPlayerControlled && !victim.isPlayerDead)
                {
                    _huntRecatch.Release(slot, Time.time, victim.actualClientId);
                    // The logged duration is a fixed text; the real blocking time is whatever the
                    // guard applies.
                    Plugin.Log.LogInfo($"[Locust] slot {slot} let go alive: no re-catch for " + $"{2f:0.0} s");
                }
            }
            // Only a Locust still in Catch goes back to Roam. When called from `HuntServerEnter`,
            // `switchToRoam` is false because the state is already changing.
            if (switchToRoam && currentBehaviourStateIndex == (int)LocustState.Catch)
            {
                SwitchToBehaviourState((int)LocustState.Roam);
                _huntServerSnapshot.State = (byte)LocustState.Roam;
            }
            // Publishes the cleared slot and, where it changed, the Roam state.
            HuntPublish();
        }

        // A slot whose player is gone or has changed is cleared from the re-catch guard.
        private void HuntServerRefreshRecatch()
        {
            HuntRecatchGuard guard = _huntRecatch;
            if (guard == null)
                return;
            var now = Time.time;
            for (var s = 0; s < guard.Slots; s++)
            {
                // Only slots the guard still blocks are checked.
                if (!guard.Pending(s, now))
                    continue;
                PlayerControllerB player = VictimRpc.FromSlot(s);
                // A slot with no player script left is cleared outright.
                if (player == null)
                {
                    guard.Clear(s);
                    continue;
                }
                // The guard is given the slot's current alive state and client id, and decides
                // itself whether it is still the same player.
                guard.Refresh(s, player.isPlayerControlled && !player.isPlayerDead, player.actualClientId);
            }
        }

        // The body turns itself toward the victim at the agent's angular speed.
        private void HuntTurnToward(Vector3 point)
        {
            Vector3 direction = point - transform.position;
            // A target within 0.01 m horizontally (squared 0.0001) gives no usable heading, so the
            // body keeps its yaw.
            if (direction.x * direction.x + direction.z * direction.z < 0.0001f)
                return;
            Vector3 euler = transform.eulerAngles;
            // `Atan2(x, z)` gives the yaw with +z at 0° and +x at 90°, matching Unity's Y
            // rotation.
            float toward = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            // The turn is limited per frame by the agent's angular speed, and `MoveTowardsAngle`
            // takes the shorter way round.
            float y = Mathf.MoveTowardsAngle(euler.y, toward, AgentAngularSpeed * Time.deltaTime);
            transform.eulerAngles = new Vector3(euler.x, y, euler.z);
        }

        // Sent to the victim's owner; only the machine holding the victim kills it.
        [ClientRpc]
        private void HuntKillClientRpc(ulong slot, ClientRpcParams clientRpcParams = default)
        {
            // Apply the synced catch first, in case this machine has not yet seen it.
            HuntApplyLatest();
            // The victim is resolved locally from the slot. A missing or already dead player ends
            // the RPC quietly.
            PlayerControllerB killed = VictimRpc.LocalVictimFromSlot(slot);
            if (killed == null || killed.isPlayerDead)
                return;
            // The kill runs only where `HuntPresentHold` seized this same player. A machine that
            // never held it skips the kill and logs that.
            if (killed != _huntHeldVictim)
            {
                Plugin.Log.LogInfo($"[Locust] catch kill skipped slot {slot}: not held here");
                return;
            }
            // The hold is released before the kill, so the input lock and the special-interact
            // flag are not left set on a dead player.
            HuntReleaseHold();
            // Killed with zero velocity and `CauseOfDeath.Unknown`, with the fourth and fifth
            // arguments left at 0 and default.
            killed.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default);
            Plugin.Log.LogInfo($"[Locust] catch killed slot {slot}");
        }

        // The seized body: driven from presentation, so a late joiner or a re-sent edge holds the body
        // too, and a new catch replaces the old one.
        private void HuntPresentHold(int slot)
        {
            // Any previous hold is released first, so a new catch replaces the old one.
            HuntReleaseHold();
            PlayerControllerB player = VictimRpc.FromSlot(slot);
            // A missing or dead player leaves nothing held.
            if (player == null || player.isPlayerDead)
                return;
            _huntHeldVictim = player;
            _huntHeldSlot = slot;
            player.inAnimationWithEnemy = this;
            inSpecialAnimationWithPlayer = player;
            // Only the victim's own machine turns the view and holds the input
            if (!VictimRpc.IsVictimLocal(player))
                return;
            // The local player is looked up apart from `IsVictimLocal`; only when it is the victim
            // are its trigger animations cancelled and its fear set to the maximum.
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && player == local)
            {
                local.CancelSpecialTriggerAnimations();
                local.JumpToFearLevel(1f, true);
            }
            // When something else holds the player's input, the catch still plays, but the view is
            // not turned and `_huntLocalHold` stays false.
            if (!PlayerInputLock.Acquire(player, InputLockHolder))
            {
                Plugin.Log.LogInfo(
                    $"[Locust] slot {slot} is held by something else; the catch plays without turning the view");
                return;
            }
            // Start values for the easing in `HuntLateUpdate`: yaw from the body, pitch from the
            // camera's local X rotation.
            _huntLocalHold = true;
            player.inSpecialInteractAnimation = true;
            _huntHoldStartTime = Time.time;
            _huntHoldStartYaw = player.transform.eulerAngles.y;
            _huntHoldStartPitch = player.gameplayCamera.transform.localEulerAngles.x;
        }

        // Every frame: a body that is no longer in this catch, dead or taken by something else ends the hold.
        private void HuntCheckHold()
        {
            PlayerControllerB player = _huntHeldVictim;
            if (player == null)
                return;
            // The hold stands only while the applied state is Catch for the same slot and the
            // victim is alive and still marked by this Locust.
            bool holding = _huntApplied.State == (byte)LocustState.Catch
                           && _huntApplied.VictimSlot == _huntHeldSlot && !player.isPlayerDead
                           && player.inAnimationWithEnemy == this;
            if (!holding)
            {
                HuntReleaseHold();
            }
        }

        // Every release path: the input unlock settles what the hold armed on this machine.
        private void HuntReleaseHold()
        {
            // The fields are cleared first, so a re-entrant check in the same frame sees no hold.
            PlayerControllerB player = _huntHeldVictim;
            _huntHeldVictim = null;
            _huntHeldSlot = -1;
            // `ReferenceEquals` skips only a real null. A player object already destroyed by Unity
            // still has its lock and marks cleared.
            if (ReferenceEquals(player, null))
                return;
            // Only the machine that took the lock releases it and clears
            // `inSpecialInteractAnimation`.
            if (_huntLocalHold)
            {
                _huntLocalHold = false;
                PlayerInputLock.Release(player, InputLockHolder);
                player.inSpecialInteractAnimation = false;
            }
            HuntUnmark(player);
        }

        // Both marks, each only while this body still owns it
        private void HuntUnmark(PlayerControllerB player)
        {
            // Each mark is cleared only if it still points at this Locust or this player, so a
            // mark set by another enemy stays.
            if (player.inAnimationWithEnemy == this)
                player.inAnimationWithEnemy = null;
            if (inSpecialAnimationWithPlayer == player)
                inSpecialAnimationWithPlayer = null;
        }

        /// <summary>
        /// Used on despawn and destroy. It drops both the presentation hold and the server catch
        /// without publishing or switching state, and empties the re-catch guard.
        /// </summary>
        private void HuntDropCatch()
        {
            HuntReleaseHold();
            PlayerControllerB victim = _huntCatchVictim;
            _huntCatchVictim = null;
            if (!ReferenceEquals(victim, null))
                HuntUnmark(victim);
            // The guard may be null before `HuntStart` has run.
            _huntRecatch?.ClearAll();
        }

        // Every frame, both sides: applies the synced snapshot to the animator and the audio.
        private void HuntPresent()
        {
            // The latest snapshot is applied before the hold check, so the check sees this frame's
            // catch state.
            HuntApplyLatest();
            HuntCheckHold();
            LocustState state = (LocustState)_huntApplied.State;
            // The hunt presents only while the state is a hunt state
            if (!LocustStates.IsHunt(state))
            {
                if (_huntPresenting)
                {
                    HuntLeavePresentation();
                }
                return;
            }
            _huntPresenting = true;
            var stunned = EnemyStun.IsStunned(this);
            // A stun cuts off a line in progress
            if (EnemyStun.TrackStun(this, ref _huntPresentStunned) == StunEdge.Started)
            {
                HuntStopSpeech();
            }
            // Animation, voice and fear run in that order; the voice step can end a line the
            // animation step just saw as still playing.
            HuntAnimate(state, stunned);
            HuntVoice(state);
            HuntFear(state);
        }

        // The snapshot is applied only when it differs from the last one applied.
        private void HuntApplyLatest()
        {
            HuntSnapshot snapshot = _huntSnapshot.Value;
            // The snapshot struct is compared by `Equals`, so an unchanged value does nothing. The
            // very first one is always applied.
            if (_huntHasApplied && snapshot.Equals(_huntApplied))
                return;
            HuntApply(snapshot);
        }

        // Edges are detected against the last applied snapshot: a new catch sequence presents the catch,
        // a new speech sequence plays the line.
        private void HuntApply(in HuntSnapshot snapshot)
        {
            // `first` is true only for the first snapshot on this machine, such as a late joiner's
            // first frame.
            bool first = !_huntHasApplied;
            HuntSnapshot previous = _huntApplied;
            _huntApplied = snapshot;
            _huntHasApplied = true;
            // Clients follow the synced state locally. The server already owns the state, and an
            // index past `enemyBehaviourStates` is not followed.
            if (!IsServer && snapshot.State != currentBehaviourStateIndex && snapshot.State < enemyBehaviourStates.Length)
            {
                SwitchToBehaviourStateOnLocalClient(snapshot.State);
            }
            LocustState state = (LocustState)snapshot.State;
            // A catch is presented on the first snapshot or when `CatchSeq` changed. Returning
            // here ignores any speech edge in the same snapshot.
            if (state == LocustState.Catch && snapshot.VictimSlot >= 0
                && (first || snapshot.CatchSeq != previous.CatchSeq))
            {
                HuntPresentCatch(snapshot.VictimSlot, first);
                return;
            }
            // A speech edge plays only after the first snapshot, so a late joiner does not replay
            // an old line, and only in Roam or Chase.
            if (!first && snapshot.SpeechSeq != previous.SpeechSeq
                && (state == LocustState.Roam || state == LocustState.Chase))
            {
                HuntPresentSpeech(snapshot.SpeechLine);
            }
        }

        /// <summary>
        /// Resetting the clip to `None` makes `HuntAnimate` cross-fade to the catch's clip; voice
        /// and speak layer are silenced first.
        /// </summary>
        private void HuntPresentCatch(int slot, bool first)
        {
            _huntClip = HuntClip.None;
            if (creatureVoice != null)
            {
                creatureVoice.Stop();
            }
            HuntEndSpeak();
            // A late joiner does not hear a catch that is already under way
            if (!first)
            {
                // The kill sound plays only for a catch seen as it starts.
                CreatureAudioSetup.TransmitOneShot(creatureSFX, HuntAudio.Kill, 1f);
            }
            HuntPresentHold(slot);
        }

        private void HuntPresentSpeech(byte line)
        {
            if (line < 1 || line > SpeakStates.Length)
            {
                return;
            }
            AudioClip clip = HuntAudio.Speech[line - 1];
            // A missing clip skips the audio, but the mouth animation and `_huntSpeaking` still go
            // ahead; `HuntVoice` ends it the next frame once the voice is not playing.
            if (clip != null && creatureVoice != null)
            {
                creatureVoice.Stop();
                creatureVoice.clip = clip;
                creatureVoice.loop = false;
                creatureVoice.Play();
            }
            if (_huntSpeakLayer >= 0)
            {
                // Cross-faded on the speak layer only, so the gait on layer 0 goes on underneath.
                creatureAnimator.CrossFadeInFixedTime(SpeakStates[line - 1], SpeakCrossFade, _huntSpeakLayer, 0f);
            }
            _huntSpeaking = true;
            Plugin.Log.LogInfo($"[Locust] speaks line {line} (locust_speech{line})");
        }

        private void HuntStopSpeech()
        {
            // Only a line in progress is stopped, and the voice is cut only if it is not the idle
            // loop.
            if (!_huntSpeaking)
            {
                return;
            }
            AudioSource voice = creatureVoice;
            if (voice != null && voice.clip != HuntAudio.IdleLoop)
            {
                voice.Stop();
            }
            HuntEndSpeak();
        }

        /// <summary>
        /// Ends the speaking flag and fades the speak layer back to its empty state; it does
        /// nothing when no line is running.
        /// </summary>
        private void HuntEndSpeak()
        {
            if (!_huntSpeaking)
            {
                return;
            }
            _huntSpeaking = false;
            if (_huntSpeakLayer >= 0 && creatureAnimator != null)
            {
                creatureAnimator.CrossFadeInFixedTime(SpeakEmptyState, SpeakCrossFade, _huntSpeakLayer, 0f);
            }
        }

        private void HuntAnimate(LocustState state, bool stunned)
        {
            Animator animator = creatureAnimator;
            if (animator == null)
            {
                return;
            }
            // The `Crouched` bool tracks the synced posture every frame, whatever clip is chosen.
            animator.SetBool(CrouchedHash, _huntApplied.Crouched);
            // The clip is chosen from the state, posture, movement and this machine's stun view,
            // and cross-faded only when it changes.
            HuntClip clip = HuntGait.Choose(state, _huntApplied.Crouched, _huntApplied.Moving, stunned);
            if (clip != _huntClip)
            {
                _huntClip = clip;
                animator.CrossFadeInFixedTime(HuntGait.StateName(clip),
                    clip == HuntClip.Jumpscare ? JumpscareCrossFade : GaitCrossFade, 0, 0f);
            }
            // `MoveSpeedCm` is centimetres per second: 350 gives 3.5 m/s, which sets playback
            // speed for the chosen clip at this body scale.
            float speed = HuntGait.PlaybackSpeed(clip, _huntApplied.MoveSpeedCm / 100f, in _huntBody);
            // `Animator.speed` scales every layer, including the speak layer.
            animator.speed = speed;
            // One random footstep plays on a frame when the timer reports at least one step,
            // however many it counts.
            if (_huntSteps.Advance(clip, Time.deltaTime, speed) > 0 && creatureSFX != null)
            {
                AudioClip step = HuntAudio.Steps[UnityEngine.Random.Range(0, HuntAudio.Steps.Length)];
                if (step != null)
                {
                    creatureSFX.PlayOneShot(step);
                }
            }
        }

        // The idle loop plays whenever nothing else does; the catch silences the voice.
        private void HuntVoice(LocustState state)
        {
            AudioSource voice = creatureVoice;
            // A line counts as over once the voice is gone, stopped, or back on the idle loop.
            if (_huntSpeaking && (voice == null || !voice.isPlaying || voice.clip == HuntAudio.IdleLoop))
            {
                HuntEndSpeak();
            }
            if (voice == null)
            {
                return;
            }
            // In Catch the voice is stopped every frame and the idle loop does not restart.
            if (state == LocustState.Catch)
            {
                if (voice.isPlaying)
                {
                    voice.Stop();
                }
                return;
            }
            // Nothing playing and an idle clip present: the idle loop starts, looping.
            if (voice.isPlaying || HuntAudio.IdleLoop == null)
            {
                return;
            }
            voice.clip = HuntAudio.IdleLoop;
            voice.loop = true;
            voice.Play();
        }

        // The local player's fear rises while the head is in sight, capped lower while roaming.
        private void HuntFear(LocustState state)
        {
            // No sight-based fear during the catch. The held victim's fear was already set to the
            // maximum when the hold began.
            if (state == LocustState.Catch)
            {
                return;
            }
            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB local = network != null ? network.localPlayerController : null;
            // Fear rises only for a living local player whose line of sight reaches the head bone.
            // Without a head bone it never rises.
            if (local == null || local.isPlayerDead || !HuntTryHeadPoint(out Vector3 head)
                || !local.HasLineOfSightToPosition(head, FearSightWidth, FearSightRange, FearProximity, -1))
            {
                return;
            }
            if (state == LocustState.Chase)
            {
                local.IncreaseFearLevelOverTime(FearRate, 1f);
                return;
            }
            local.IncreaseFearLevelOverTime(FearRate, RoamFearCap);
        }

        /// <summary>
        /// Runs once when the state leaves the hunt. It resets clip, steps and speed, returns to
        /// the state's own animation and then an idle pose, silences the voice, and drops any hold.
        /// </summary>
        private void HuntLeavePresentation()
        {
            _huntPresenting = false;
            _huntPresentStunned = false;
            _huntClip = HuntClip.None;
            _huntSteps.Reset();
            if (creatureAnimator != null)
            {
                // Speed goes back to 1, since `HuntAnimate` changed it for the gait.
                creatureAnimator.speed = 1f;
                PlayAnimationOfCurrentState();
                // The Crouched behaviour state gets the crouch idle pose, and every other state
                // gets the standing idle.
                HuntClip clip = currentBehaviourStateIndex == (int)LocustState.Crouched ? HuntClip.CrouchIdle : HuntClip.Idle;
                creatureAnimator.CrossFadeInFixedTime(HuntGait.StateName(clip), GaitCrossFade, 0, 0f);
            }
            if (creatureVoice != null)
            {
                creatureVoice.Stop();
            }
            HuntEndSpeak();
            HuntReleaseHold();
        }

        // The broadcast's clock: the network's server time, or local time without a network.
        private double BroadcastNow
        {
            get
            {
                // With a network, server and clients time the broadcast on the same `ServerTime`,
                // so the start times in the snapshots line up across machines.
                return NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble;
            }
        }

        /// <summary>
        /// Reads the synced phase, so it answers the same on any machine.
        /// </summary>
        internal bool BroadcastUnplaced => _broadcast.Value.CurrentPhase == BroadcastPhase.Unplaced;

        /// <summary>
        /// Server-only. It rewrites just the `Manifested` flag, and clients show or hide the body
        /// through `OnBroadcastChanged`.
        /// </summary>
        internal void SetManifested(bool shown)
        {
            if (!IsServer)
            {
                // A client call is ignored, with one warning per Locust.
                if (!_warnedClientManifest)
                {
                    _warnedClientManifest = true;
                    Plugin.Log.LogWarning("Locust: SetManifested is server only; ignored on this client.");
                }
                return;
            }
            // The snapshot is a value copy: it is read, edited and written back as a whole so the
            // variable sees the change.
            BroadcastSnapshot snapshot = _broadcast.Value;
            snapshot.Manifested = shown;
            _broadcast.Value = snapshot;
        }

        // Returns false when the Locust removed itself.
        private bool TickBroadcastServer(double now)
        {
            // Until the TV is placed, only the placement job runs. The charge does not advance.
            if (_broadcastState.Phase == BroadcastPhase.Unplaced)
            {
                if (_placement == null)
                {
                    RemoveUnplaced("no usable TV prefab Assets/ZENRIRIX/Locust/Prefabs/LocustTV.prefab, removing the Locust");
                    return false;
                }
                // Placed moves on to the broadcast, GaveUp removes the Locust, and any other
                // status waits for the next frame.
                TvPlacementStatus status = _placement.Tick(now);
                if (status == TvPlacementStatus.Placed)
                {
                    PlaceTv(now);
                }
                else if (status == TvPlacementStatus.GaveUp)
                {
                    RemoveUnplaced("no valid room, removing the Locust: " + _placement.Summary);
                    return false;
                }
                return true;
            }
            // The watching test runs only in On and Off, every `WatchIntervalSeconds`. It runs at
            // once after placement because `_watchTimer` starts at 0.
            if (_broadcastState.Phase == BroadcastPhase.On || _broadcastState.Phase == BroadcastPhase.Off)
            {
                _watchTimer -= Time.deltaTime;
                if (_watchTimer <= 0f)
                {
                    _watchTimer = WatchIntervalSeconds;
                    _watched = AnyPlayerWatching();
                }
            }
            // The rules advance phase and charge from time, frame delta, watching and settings.
            BroadcastState next = BroadcastRules.Advance(_broadcastState, now, Time.deltaTime, _watched, _broadcastSettings);
            if (next.Phase != _broadcastState.Phase)
            {
                LogPhaseChange(in _broadcastState, in next, null);
            }
            // Ready hands over to the emergence. Any other phase may instead be turned into a
            // departure by the ship-door decision.
            if (next.Phase == BroadcastPhase.Ready)
            {
                next = BroadcastHandOver(in next, now);
            }
            else
            {
                next = ShipDoorDecide(in next, now);
            }
            // The change is measured against the phase before this frame, so a handover or
            // departure also counts.
            bool changed = next.Phase != _broadcastState.Phase;
            _broadcastState = next;
            // Entering On resets the timer, so the next frame tests for watchers at once.
            if (changed && next.Phase == BroadcastPhase.On)
            {
                _watchTimer = 0f;
            }
            // A phase change always publishes; otherwise only a charge drift of at least 0.01.
            if (changed || Mathf.Abs(next.Charge - _publishedCharge) >= ChargePublishStep)
            {
                PublishBroadcast();
            }
            return true;
        }

        // A full charge: the Locust climbs out of the TV and the broadcast breaks.
        private BroadcastState BroadcastHandOver(in BroadcastState ready, double now)
        {
            TvPose pose = _broadcast.Value.Pose;
            // The climb starts at the TV pose with no drop and no required stand, and the
            // broadcast breaks whatever `BeginEmergence` returns.
            BeginEmergence(pose.Position, pose.Yaw, Vector3.zero, false);
            BroadcastState broken = BroadcastRules.Break(ready, now);
            LogPhaseChange(in ready, in broken, null);
            return broken;
        }

        private void PlaceTv(double now)
        {
            TvPose pose = _placement.Pose;
            // With no usable agent, or a failed warp, the root is placed directly.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.Warp(pose.Position))
            {
                transform.position = pose.Position;
            }
            transform.rotation = Quaternion.Euler(0f, pose.Yaw, 0f);
            // The position and rotation are pushed to clients before the TV pose is published.
            SyncPositionToClients();
            _watchPoint = LocustTvView.ScreenPoint(pose, WatchPointDepth);
            // Read after the rotation above is set, so it is the TV's facing.
            _tvForward = transform.forward;
            _watchTimer = 0f;
            BroadcastState begun = BroadcastRules.Begin(now, _broadcastSettings);
            Plugin.Log.LogInfo("Locust TV placed: " + _placement.Summary);
            LogPhaseChange(in _broadcastState, in begun, null);
            _broadcastState = begun;
            // Pose and broadcast state go out in one write, then the published charge is recorded
            // so the threshold starts from it.
            BroadcastSnapshot snapshot = _broadcast.Value;
            snapshot.TvPosition = pose.Position;
            snapshot.TvYaw = pose.Yaw;
            _broadcast.Value = snapshot.With(in _broadcastState);
            _publishedCharge = _broadcastState.Charge;
            // The server applies the manifest state itself here.
            ApplyManifested(_broadcast.Value.Manifested);
        }

        // The spawn count is filled up so the level does not spawn another Locust in its place.
        private void RemoveUnplaced(string reason)
        {
            Plugin.Log.LogWarning("Locust TV: " + reason);
            // The spawn count is raised to at least `MaxCount`; with 0 spawned and a max of 1 it
            // becomes 1.
            enemyType.numberSpawned = Mathf.Max(enemyType.numberSpawned, enemyType.MaxCount);
            // Despawns and destroys the network object; callers return false so this frame does
            // nothing more.
            NetworkObject.Despawn(true);
        }

        // Someone alive in front of the screen, with the screen in sight and range.
        private bool AnyPlayerWatching()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return false;
            }
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                // Only controlled, living players with an eye transform are tested.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.playerEye == null)
                    continue;
                // A positive dot product puts the eye on the screen's front side. Sight uses width
                // 45 and range `WatchRangeMeters`, and the proximity argument is -1.
                if (Vector3.Dot(_tvForward, player.playerEye.position - _watchPoint) > 0f
                    && player.HasLineOfSightToPosition(_watchPoint, 45f, WatchRangeMeters, -1f, -1))
                {
                    return true;
                }
            }
            return false;
        }

        private void PublishBroadcast()
        {
            // `With` merges the current broadcast state into the snapshot; pose and manifest flag
            // are kept from the synced value.
            _broadcast.Value = _broadcast.Value.With(in _broadcastState);
            _publishedCharge = _broadcastState.Charge;
        }

        private void LogPhaseChange(in BroadcastState from, in BroadcastState to, string byPlayer)
        {
            // `byPlayer` is non-null only for a switch-off, which names the player.
            Plugin.Log.LogInfo($"Locust broadcast: {from.Phase} -> {to.Phase} (switch-offs {to.SwitchOffs}/{to.SwitchOffLimit}, "
                               + $"dark {to.OffSeconds:0.#}s, charge {to.Charge:0.00})"
                               + (byPlayer != null ? " by " + byPlayer : string.Empty));
        }

        private void OnBroadcastChanged(BroadcastSnapshot previous, BroadcastSnapshot current)
        {
            // Only a change in `Manifested` touches renderers and colliders; every change also
            // makes sure the TV exists.
            if (previous.Manifested != current.Manifested)
            {
                ApplyManifested(current.Manifested);
            }
            EnsureTv(in current);
        }

        private void EnsureTv(in BroadcastSnapshot snapshot)
        {
            // The view is created once per machine, the first time the phase is past `Unplaced`;
            // its switch-off callback asks the server.
            if (_tv == null && snapshot.CurrentPhase != BroadcastPhase.Unplaced)
            {
                _tv = LocustTvView.Create(snapshot.Pose, RequestSwitchOff);
            }
        }

        // Hidden: no renderers, no colliders, no agent movement and no sound.
        private void ApplyManifested(bool shown)
        {
            // Before the body arrays are captured at network spawn there is nothing to apply.
            if (_bodyRenderers == null)
            {
                return;
            }
            for (var i = 0; i < _bodyRenderers.Length; i++)
            {
                if (_bodyRenderers[i] != null)
                {
                    // `forceRenderingOff` hides the mesh without touching each renderer's own
                    // `enabled` flag.
                    _bodyRenderers[i].forceRenderingOff = !shown;
                }
            }
            for (var i = 0; i < _bodyColliders.Length; i++)
            {
                if (_bodyColliders[i] != null)
                {
                    // A collider comes back only if it was enabled at spawn.
                    _bodyColliders[i].enabled = shown && _bodyCollidersEnabled[i];
                }
            }
            // Only the server stops or restarts the agent, and only when it is on the NavMesh.
            if (IsServer && agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = !shown;
            }
            if (!shown)
            {
                if (creatureSFX != null)
                {
                    creatureSFX.Stop();
                }
                if (creatureVoice != null)
                {
                    creatureVoice.Stop();
                }
            }
        }

        private void RequestSwitchOff()
        {
            // Called from the TV view; before the Locust is spawned the request is dropped.
            if (IsSpawned)
            {
                BroadcastSwitchOffServerRpc();
            }
        }

        /// <summary>
        /// Any client may call it (`RequireOwnership = false`); the server checks the sender's
        /// player itself.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void BroadcastSwitchOffServerRpc(ServerRpcParams rpcParams = default)
        {
            ulong clientId = rpcParams.Receive.SenderClientId;
            PlayerControllerB player = SenderPlayer(clientId);
            BroadcastSnapshot snapshot = _broadcast.Value;
            // Refusal checks in order: a player for the client, the player alive, the body still
            // hidden, the rules allowing a switch-off, then reach.
            string refusal =
                player == null ? "no player for this client"
                : !player.isPlayerControlled || player.isPlayerDead || player.playerEye == null ? "player not alive"
                : snapshot.Manifested ? "the Locust is out"
                : !BroadcastRules.CanSwitchOff(in _broadcastState)
                    ? $"phase {_broadcastState.Phase}, switch-offs {_broadcastState.SwitchOffs}/{_broadcastState.SwitchOffLimit}"
                : Vector3.Distance(player.playerEye.position, LocustTvView.ScreenPoint(snapshot.Pose, 0f)) > SwitchOffReachMeters
                    ? "out of reach"
                : null;
            if (refusal != null)
            {
                Plugin.Log.LogDebug($"Locust TV switch-off refused for client {clientId}: {refusal}.");
                return;
            }
            // The switch-off is timed on the shared broadcast clock.
            BroadcastState switchedOff = BroadcastRules.SwitchOff(_broadcastState, BroadcastNow, _broadcastSettings);
            LogPhaseChange(in _broadcastState, in switchedOff, player.playerUsername);
            _broadcastState = switchedOff;
            PublishBroadcast();
        }

        private static PlayerControllerB SenderPlayer(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            // Client id maps to a player index through `ClientPlayerList`; an unknown id or an
            // index out of range gives null.
            if (round == null || !round.ClientPlayerList.TryGetValue(clientId, out int index)
                || index < 0 || index >= round.allPlayerScripts.Length)
            {
                return null;
            }
            return round.allPlayerScripts[index];
        }

        private void ReleaseBroadcast()
        {
            // Called from both despawn and destroy. The second call finds both fields null, and
            // removing a handler that is not subscribed does nothing.
            _broadcast.OnValueChanged -= OnBroadcastChanged;
            if (_tv != null)
            {
                _tv.Dispose();
                _tv = null;
            }
            if (_placement != null)
            {
                _placement.Dispose();
                _placement = null;
            }
        }

        private void BroadcastStart()
        {
            // On a client or before spawn `_bodyRenderers` can still be null, and
            // `ApplyManifested` then returns at once.
            ApplyManifested(_broadcast.Value.Manifested);
        }

        // The body's renderers and colliders, the synced-state callback, and on the server the TV
        // placement job, started from the spawn position.
        private void BroadcastNetworkSpawn()
        {
            _bodyRenderers = GetComponentsInChildren<Renderer>(true);
            _bodyColliders = GetComponentsInChildren<Collider>(true);
            // Each collider's original enabled state is kept, so hiding and showing later restores
            // only the colliders that started enabled.
            _bodyCollidersEnabled = new bool[_bodyColliders.Length];
            for (var i = 0; i < _bodyColliders.Length; i++)
                _bodyCollidersEnabled[i] = _bodyColliders[i].enabled;
            _broadcast.OnValueChanged += OnBroadcastChanged;
            if (IsServer)
            {
                BroadcastSnapshot snapshot = _broadcast.Value;
                // Placement starts only for a fresh, unplaced Locust with a loaded TV prefab.
                // Without the prefab, `_placement` stays null and the first tick removes the
                // Locust.
                if (snapshot.CurrentPhase == BroadcastPhase.Unplaced && Plugin.LocustTvPrefab != null)
                {
                    LocustConfig modConfig = Plugin.ModConfig;
                    _broadcastSettings = BroadcastSettings.Create(
                        modConfig.EmergeSeconds.Value,
                        modConfig.WatchedMultiplier.Value,
                        modConfig.SwitchOffSeconds.Value);
                    // The search starts at the spawn position, with the pick taken at spawn time.
                    _placement = new TvPlacementJob(transform.position,
                        LocustPickInterception.TakeSpawningPick());
                }
            }
            // Applied on every machine at spawn, so a late joiner's body and TV match the synced
            // state at once.
            ApplyManifested(_broadcast.Value.Manifested);
            EnsureTv(_broadcast.Value);
        }

        private void BroadcastNetworkDespawn()
        {
            ReleaseBroadcast();
        }

        // The server advances the broadcast while the Locust lives; every machine presents the TV.
        private void BroadcastUpdate()
        {
            var now = BroadcastNow;
            if (IsServer && IsSpawned && !isEnemyDead)
            {
                // False means the Locust removed itself, so this frame's TV tick is skipped.
                if (!TickBroadcastServer(now))
                    return;
            }
            LocustTvView tv = _tv;
            if (tv == null)
                return;
            BroadcastSnapshot snapshot = _broadcast.Value;
            // Every machine, server included, drives its TV view from the synced snapshot and the
            // shared clock.
            tv.Tick(snapshot, now);
        }

        private void BroadcastDestroy()
        {
            ReleaseBroadcast();
        }

        // The ship door, server and clients alike.
        private void ShipDoorNetworkSpawn()
        {
            // Settings are read only on the server; clients follow the door entirely from
            // `_shipDoor`.
            if (!IsServer)
            {
                return;
            }
            LocustConfig config = Plugin.ModConfig;
            _shipDoorSettings = ShipDoorSettings.Create(
                config.ShipDoorEnabled.Value,
                config.NobodyNearTvSeconds.Value,
                config.NobodyInsideSeconds.Value);
        }

        private void ShipDoorUpdate()
        {
            if (!IsSpawned)
            {
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            // Counts as landed only when the rules accept the round's landed, leaving and
            // ship-phase flags.
            bool landed = round != null && ShipDoorRules.Landed(round.shipHasLanded, round.shipIsLeaving, round.inShipPhase);
            double now = BroadcastNow;
            // The server ticks the sequence only while it is in Sequence and no emergence has
            // started.
            if (IsServer && _shipDoor.Value.CurrentStage == ShipDoorStage.Sequence
                         && _emergence.Value.CurrentStage == EmergenceStage.None)
            {
                ShipDoorTickServer(round, landed, now);
            }
            ShipDoorSnapshot snapshot = _shipDoor.Value;
            EmergenceSnapshot emergence = _emergence.Value;
            // The outside switch is applied once, the first frame the door stage and emergence
            // stage count as outside.
            if (!_shipDoorOutsideApplied
                && ShipDoorRules.Outside(snapshot.CurrentStage, emergence.CurrentStage))
            {
                ShipDoorApplyOutside(round, emergence);
            }
            // The monitor stage comes from the door stage, landing, time since the sequence start,
            // and the emergence stage.
            MonitorStage stage = ShipDoorTimeline.Stage(snapshot.CurrentStage, landed, now - snapshot.Start,
                emergence.CurrentStage);
            if (stage == MonitorStage.None)
            {
                ShipDoorReleaseMonitors();
                // The hold is released by the server once the monitors are down.
                if (IsServer && snapshot.CurrentStage != ShipDoorStage.None && s_shipDoorHolder == this)
                {
                    s_shipDoorHolder = null;
                }
                return;
            }
            // Monitors are created on demand, and this machine tries only once.
            if (_shipMonitors == null && !_shipMonitorsRefused)
            {
                // The view's name is built from the network object id.
                _shipMonitors = ShipMonitorView.TryCreate($"SydeRio.ShipDoor.{NetworkObjectId}", out string refusal);
                if (_shipMonitors == null)
                {
                    _shipMonitorsRefused = true;
                    Plugin.Log.LogInfo($"Locust ship monitors: not shown on this machine, {refusal}");
                }
            }
            _shipMonitors?.Tick(stage, snapshot.Start, now);
        }

        private void ShipDoorNetworkDespawn()
        {
            ShipDoorRelease();
        }

        private void ShipDoorDestroy()
        {
            ShipDoorRelease();
        }

        // The emergence presentation: every frame while it lasts; once the clip has run, the server ends it.
        private void EmergenceUpdate()
        {
            if (!IsSpawned)
            {
                return;
            }
            EmergenceSnapshot snapshot = _emergence.Value;
            // While the emergence stage presents, every machine runs the clip. The server alone
            // decides it is finished, by its own clock.
            if (EmergenceRules.Presents(snapshot.CurrentStage))
            {
                EmergencePresent(snapshot);
                if (IsServer && EmergenceTimeline.Finished(_emergenceClock))
                {
                    EmergenceServerFinish();
                }
            }
            else if (_emergencePresenting)
            {
                // The presentation ends when the stage no longer presents. Whether it was cut
                // short comes from the stage.
                EmergenceEndPresentation(EmergenceRules.CutShort(snapshot.CurrentStage));
            }
        }

        // Pins the model after the animator has written its pose.
        private void EmergenceLateUpdate()
        {
            if (!_emergencePresenting)
            {
                return;
            }
            if (_emergenceVisual != null)
            {
                // This overwrites whatever the animator moved the model to this frame, so the clip
                // plays in place at the pinned pose.
                _emergenceVisual.SetPositionAndRotation(_emergencePinPosition, _emergencePinRotation);
            }
            if (_emergenceSoundHeld && creatureSFX != null)
            {
                // The SFX source is held at the stand point every frame while the sound is held.
                creatureSFX.transform.position = _emergenceSoundPoint;
            }
        }

        private void EmergenceNetworkDespawn()
        {
            // Despawn and destroy both cut short; the call does nothing when no clip is running.
            EmergenceEndPresentation(cutShort: true);
        }

        private void EmergenceDestroy()
        {
            EmergenceEndPresentation(cutShort: true);
        }

        private void HuntStart()
        {
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                // The capsule's world height (height × lossy Y scale) is divided by 2.772; a
                // height of 5.544 at scale 1 gives a body scale of 2. Without a capsule the scale
                // stays 1.
                _huntBody = new HuntBody(capsule.height * transform.lossyScale.y / 2.772f);
            }
            if (creatureAnimator != null)
            {
                // -1 when the animator has no speak layer.
                _huntSpeakLayer = creatureAnimator.GetLayerIndex(SpeakLayerName);
            }
            HuntConfigureAudio();
            StartOfRound round = StartOfRound.Instance;
            // One guard slot per player script, or none when no round exists yet.
            _huntRecatch = new HuntRecatchGuard(round != null ? round.allPlayerScripts.Length : 0);
        }

        private void HuntNetworkDespawn()
        {
            HuntDropCatch();
            HuntDropHead();
        }

        private void HuntUpdate()
        {
            // Spatial audio setup is retried every frame until both sources exist.
            if (!_huntAudioReady)
                HuntConfigureAudio();
            if (!IsSpawned)
                return;
            // On a host the server tick runs first, so presentation the same frame sees the
            // freshly published snapshot.
            if (IsServer)
                HuntServerTick();
            HuntPresent();
        }

        // After the animator: the held victim's body and view are turned toward the Locust's head,
        // eased in over the facing time.
        private void HuntLateUpdate()
        {
            // Only the machine that took the input lock turns the victim's body and view.
            if (!_huntLocalHold)
                return;
            PlayerControllerB player = _huntHeldVictim;
            if (player == null || player.isPlayerDead || !HuntTryHeadPoint(out Vector3 eyePoint))
                return;
            // Easing fraction: 0.1 s into a 0.25 s facing gives 0.4; from 0.25 s on it stays 1.
            var fraction =
                Mathf.Clamp01((Time.time - _huntHoldStartTime) / FacingSeconds);
            // The body turns toward the Locust's root horizontally, and stays put when nearly on
            // top of it.
            Vector3 toward = transform.position - player.transform.position;
            if (toward.x * toward.x + toward.z * toward.z > 0.0001f)
            {
                // `LerpAngle` takes the short way from the starting yaw.
                var yaw = Mathf.LerpAngle(_huntHoldStartYaw, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, fraction);
                Vector3 euler = player.transform.eulerAngles;
                player.transform.eulerAngles = new Vector3(euler.x, yaw, euler.z);
            }
            Transform cameraTransform = player.gameplayCamera.transform;
            Vector3 aim = eyePoint - cameraTransform.position;
            // Pitch is the negated elevation angle, since a positive camera X rotation looks down.
            // An aim 1 up over 1 across gives -45°.
            var horizontal = Mathf.Sqrt(aim.x * aim.x + aim.z * aim.z);
            var pitch = Mathf.Clamp(-Mathf.Atan2(aim.y, horizontal) * Mathf.Rad2Deg, -MaxVictimPitch,
                MaxVictimPitch);
            Vector3 localEuler = cameraTransform.localEulerAngles;
            cameraTransform.localEulerAngles = new Vector3(
                Mathf.LerpAngle(_huntHoldStartPitch, pitch, fraction), localEuler.y, localEuler.z);
        }

        // The AI interval: the sightings, the brain's decision, then the search or the chase target.
        private void HuntAIInterval()
        {
            LocustState state = _huntServerState;
            // Only the server decides, and only when its mirror state matches the base state, in
            // Roam or Chase, and not stunned.
            if (!IsServer
                || currentBehaviourStateIndex != (int)state
                || (state != LocustState.Roam && state != LocustState.Chase)
                || EnemyStun.IsStunned(this))
                return;
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return;
            // The sightings are gathered fresh; `trailing` is how many entries of `_huntSightings`
            // are valid.
            int trailing = HuntCollectSightings(round);
            PlayerControllerB chasedNow = VictimRpc.FromSlot(_huntBrain.TargetSlot);
            // The brain is told whether its current target is still targetable.
            bool chaseTargetable =
                chasedNow != null && PlayerIsTargetable(chasedNow, false, false, true);
            LocustState next = _huntBrain.Tick(state, false, _huntSightings, trailing, chaseTargetable,
                AIIntervalTime, Plugin.ModConfig.LoseTargetSeconds.Value);
            // A state change ends the interval; the new state's movement is set up when
            // `HuntServerFollowState` enters it.
            if (next != state)
            {
                SwitchToBehaviourState((int)next);
                return;
            }
            if (state == LocustState.Roam)
            {
                // Roam restarts the search only when none is running.
                if (currentSearch == null || !currentSearch.inProgress)
                    StartSearch(transform.position, _huntSearch);
                return;
            }
            // Chase: follow the brain's target.
            PlayerControllerB chased = VictimRpc.FromSlot(_huntBrain.TargetSlot);
            // Chase leaves movement alone when it already moves toward the same target, and
            // retargets only to a different player.
            if (chased == null || chased == targetPlayer && movingTowardsTargetPlayer)
                return;
            if (chased != targetPlayer)
            {
                Plugin.Log.LogInfo(
                    $"[Locust] chase retargets to slot {_huntBrain.TargetSlot}");
            }
            SetMovingTowardsTargetPlayer(chased);
        }

        // A touch while roaming or chasing asks the server for a catch, at most once per cooldown.
        private void HuntCollideWithPlayer(Collider other)
        {
            // Collision requests are raised only in Roam or Chase, when not stunned, and not
            // within the cooldown.
            LocustState state = (LocustState)currentBehaviourStateIndex;
            if ((state != LocustState.Roam && state != LocustState.Chase)
                || EnemyStun.IsStunned(this)
                || Time.time < _huntNextCatchRequestTime)
                return;
            // The base class's standard checks decide whether the collider belongs to a player who
            // counts.
            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
            if (player == null)
                return;
            // The cooldown is set before the RPC, so even a refused request waits 0.5 s before the
            // next.
            _huntNextCatchRequestTime = Time.time + CatchRequestCooldown;
            // The player's client id is sent as the slot; the server checks that the sender owns
            // it.
            HuntCatchServerRpc((int)player.playerClientId);
        }

        private void HuntDestroy()
        {
            HuntDropCatch();
            HuntDropHead();
        }

        public override void Start()
        {
            base.Start();
            // The body rests until the hunt begins
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            // The agent is stopped only if it is actually on the NavMesh.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
            }
            // The broadcast applies its manifest state before the hunt measures the body and sets
            // up audio.
            BroadcastStart();
            HuntStart();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // The broadcast captures renderers and colliders and may start TV placement; the ship
            // door then reads its settings on the server.
            BroadcastNetworkSpawn();
            ShipDoorNetworkSpawn();
        }

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            // Each feature releases its own views, holds and presentation after the base despawn.
            BroadcastNetworkDespawn();
            ShipDoorNetworkDespawn();
            EmergenceNetworkDespawn();
            HuntNetworkDespawn();
        }

        public override void Update()
        {
            // The ownership guard is checked before the base update each frame.
            _ownership.Ensure(this, Plugin.Log);
            base.Update();
            // The broadcast, ship door, emergence and hunt run in that order each frame. A
            // handover started in the broadcast tick is presented by the emergence update the same
            // frame.
            BroadcastUpdate();
            ShipDoorUpdate();
            EmergenceUpdate();
            HuntUpdate();
        }

        private void LateUpdate()
        {
            // Both run after the animator: the emergence pin first, then the victim's facing.
            EmergenceLateUpdate();
            HuntLateUpdate();
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // The hunt's decision runs after the base interval's own work.
            HuntAIInterval();
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // The base collision handling runs first, then the catch request check.
            HuntCollideWithPlayer(other);
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The overrides below pass their arguments straight to the base class and add nothing.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
        {
            base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        }

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            BroadcastDestroy();
            ShipDoorDestroy();
            EmergenceDestroy();
            HuntDestroy();
        }

        internal bool BeginEmergence(Vector3 position, float yaw, Vector3 drop, bool requireStand)
        {
            // Server-only; a client call warns once and returns false.
            if (!IsServer)
            {
                if (!_warnedClientEmergence)
                {
                    _warnedClientEmergence = true;
                    Plugin.Log.LogWarning("Locust: BeginEmergence is server only; ignored on this client.");
                }
                return false;
            }
            EmergenceSnapshot current = _emergence.Value;
            // Refused when the current stage, spawn state, death or a running hunt forbids a new
            // emergence. The reason is logged and the call returns false.
            if (EmergenceRules.BeginRefusal(current.CurrentStage, IsSpawned, isEnemyDead,
                LocustStates.IsHunt((LocustState)currentBehaviourStateIndex)) is string refusal)
            {
                Plugin.Log.LogWarning($"Locust emergence refused: {refusal}");
                return false;
            }

            // The stand point is where the body ends after the climb and drop, worked out from
            // position, yaw and drop.
            Vector3 stand = EmergenceStandPoint(position, yaw, drop);
            NavMeshHit hit = default;
            // The agent is warped only when a NavMesh point is found within 1.5 m; the
            // short-circuit skips the warp otherwise.
            bool agentPlaced = agent != null && agent.enabled
                                             && SampleEmergenceStand(stand, out hit) && agent.Warp(hit.position);
            // When the agent was not placed, the stand distance is infinite, which `Stand` reads
            // as no NavMesh.
            var standDistance = agentPlaced ? Vector3.Distance(hit.position, stand) : float.PositiveInfinity;
            StandResult stood = EmergenceRules.Stand(agentPlaced, standDistance);
            // A crawl-out at the ship requires a stand; with no NavMesh it is refused before any
            // state is touched.
            if (requireStand && stood == StandResult.NoNavMesh)
            {
                Plugin.Log.LogWarning($"Locust emergence refused: the agent cannot be placed within " +
                                      $"{ProbeSpacingRadii} m of stand point {stand}");
                return false;
            }
            _emergenceStandPoint = stand;
            _emergenceStand = stood;

            // The agent is stopped during the clip, and the root takes the emergence yaw before it
            // is synced.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
            }
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            SyncPositionToClients();

            // A new snapshot every time, so a previous Out value leaves nothing
            // behind.
            _emergence.Value = new EmergenceSnapshot
            {
                Stage = (byte)EmergenceStage.Climbing,
                Start = BroadcastNow,
                Position = position,
                Yaw = yaw,
                Drop = drop,
            };

            Plugin.Log.LogInfo($"Locust emergence: start at {position} yaw {yaw:0.#}" +
                               (drop != Vector3.zero ? $" drop {drop}" : string.Empty) + $"; stand point {stand}: {stood}" +
                               (agentPlaced ? $" {standDistance:0.00} m" : string.Empty));
            // Snapped means the NavMesh point lies some distance from the stand point, and the
            // body steps that far at the end.
            if (stood == StandResult.Snapped)
            {
                Plugin.Log.LogWarning(
                    $"Locust emergence: NavMesh {standDistance:0.00} m from stand point {stand}; the body " + "steps that far at the end");
            }
            else if (stood == StandResult.NoNavMesh)
            {
                Plugin.Log.LogWarning($"Locust emergence: no NavMesh within {ProbeSpacingRadii} m of stand " +
                                      $"point {stand}; the Locust will stand shown and inert");
            }
            return true;
        }

        /// <summary>
        /// `localOffset` defaults to zero. The sound point passes the SFX source's local offset, so
        /// it lands where the source sits on the standing body.
        /// </summary>
        private static Vector3 EmergenceStandPoint(Vector3 position, float yaw, Vector3 drop, Vector3 localOffset = default)
        {
            EmergenceTimeline.PointAtStand(position.x, position.y, position.z, drop.x, drop.y, drop.z, yaw,
                localOffset.x, localOffset.y, localOffset.z, out var x, out var y, out var z);
            return new Vector3(x, y, z);
        }

        // The agent's own area mask and type around the stand point.
        private bool SampleEmergenceStand(Vector3 stand, out NavMeshHit hit)
        {
            hit = default;
            if (agent == null)
            {
                return false;
            }
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // The sample uses the agent's own type and area mask and searches 1.5 m around the
            // stand point.
            return NavMesh.SamplePosition(stand, out hit, ProbeSpacingRadii, filter);
        }

        private void EmergencePresent(EmergenceSnapshot snapshot)
        {
            // Once running, the clip clock advances by the frame time. Clients check it against
            // the server's running time.
            if (_emergencePresenting)
            {
                _emergenceClock += Time.deltaTime;
                if (!IsServer)
                {
                    // A client that has fallen behind jumps its clock, step count and animator
                    // time to the synced elapsed time.
                    var elapsed = BroadcastNow - snapshot.Start;
                    if (EmergenceTimeline.Behind(_emergenceClock, elapsed))
                    {
                        // Fallen behind the server: the clip resumes at the synced running time.
                        _emergenceClock = EmergenceTimeline.ClockAtJoin(elapsed);
                        _emergenceSteps = EmergenceTimeline.StepsPassed(_emergenceClock);
                        if (creatureAnimator != null)
                        {
                            creatureAnimator.Play(TvExitHash, 0, EmergenceTimeline.NormalizedTime(_emergenceClock));
                        }
                    }
                }
            }
            else
            {
                // The first frame sets up the rig, pin, sound and clip at the current running
                // time.
                EmergenceStartPresentation(snapshot);
            }

            // The pin slides along the drop as the clip runs: a drop of (0, -2, 0) at a descent
            // fraction of 0.5 puts it 1 below the start.
            _emergencePinPosition = _emergencePinStart + snapshot.Drop * EmergenceTimeline.DescentFraction(_emergenceClock);

            // The bone reveal: one group at a time is swapped from its stand-in to the real bone.
            SkinnedMeshRenderer body = _emergenceBody;
            if (body != null)
            {
                // The body is shown during the clip even while the broadcast still marks it
                // hidden; the end restores the synced flag.
                if (body.forceRenderingOff)
                {
                    body.forceRenderingOff = false;
                }
                var shown = EmergenceTimeline.ShownGroups(_emergenceClock);
                // The bone array is rebuilt only when the shown groups change.
                if (shown != _emergenceShown)
                {
                    _emergenceShown = shown;
                    for (var i = 0; i < _emergenceWorking.Length; i++)
                    {
                        Transform substitute = _emergenceStandIns[i];
                        _emergenceWorking[i] = EmergenceTimeline.IsShown(shown, _emergenceGroup[i]) || substitute == null
                            ? _emergenceBones[i] : substitute;
                    }
                    // The renderer is handed the mixed array as a whole.
                    body.bones = _emergenceWorking;
                }
            }

            // One footstep per running-time step.
            var steps = EmergenceTimeline.StepsPassed(_emergenceClock);
            // Several steps passed in one frame each play a footstep, so a long frame loses none.
            while (_emergenceSteps < steps)
            {
                _emergenceSteps++;
                AudioClip step = HuntAudio.Steps[UnityEngine.Random.Range(0, HuntAudio.Steps.Length)];
                if (step != null && creatureSFX != null)
                {
                    creatureSFX.PlayOneShot(step);
                }
            }
        }

        private void EmergenceStartPresentation(EmergenceSnapshot snapshot)
        {
            // The rig is looked up the first time only.
            if (!_emergenceBound)
            {
                EmergenceBindRig();
            }
            // Stand-in bones at zero scale, one per model bone, so a hidden bone's vertices collapse.
            if (_emergenceBody != null)
            {
                var bones = _emergenceBones.Length;
                _emergenceStandIns = new Transform[bones];
                _emergenceWorking = new Transform[bones];
                for (var i = 0; i < bones; i++)
                {
                    Transform bone = _emergenceBones[i];
                    if (bone == null)
                    {
                        continue;
                    }
                    var stand = new GameObject("EmergenceStandIn").transform;
                    stand.SetParent(bone, false);
                    stand.localScale = Vector3.zero;
                    _emergenceStandIns[i] = stand;
                }
            }
            // The pin from the model's own local transform, placed at the emergence pose.
            if (_emergenceVisual != null)
            {
                // The model's local pose is saved for the restore, and the pin is placed from the
                // snapshot's pose, not from the current root.
                _emergenceVisualLocalPosition = _emergenceVisual.localPosition;
                _emergenceVisualLocalRotation = _emergenceVisual.localRotation;
                var turn = Quaternion.Euler(0f, snapshot.Yaw, 0f);
                _emergencePinStart = snapshot.Position + turn * _emergenceVisualLocalPosition;
                _emergencePinRotation = turn * _emergenceVisualLocalRotation;
            }
            // The sound is anchored at the stand point.
            if (EmergenceRules.HoldsSound(IsServer) && creatureSFX != null)
            {
                Transform sound = creatureSFX.transform;
                _emergenceSoundLocalPosition = sound.localPosition;
                _emergenceSoundPoint = EmergenceStandPoint(snapshot.Position, snapshot.Yaw, snapshot.Drop, _emergenceSoundLocalPosition);
                sound.position = _emergenceSoundPoint;
                _emergenceSoundHeld = true;
            }
            // A late joiner joins the clip and its sound at the running time, or without the sound once
            // it has ended.
            _emergenceClock = EmergenceTimeline.ClockAtJoin(BroadcastNow - snapshot.Start);
            AudioClip emerge = HuntAudio.Emerge;
            // The sound starts only if `SoundJoins` allows it at this clock, and is then seeked to
            // match.
            if (emerge != null && creatureSFX != null && EmergenceTimeline.SoundJoins(_emergenceClock, emerge.length))
            {
                creatureSFX.clip = emerge;
                creatureSFX.loop = false;
                creatureSFX.Play();
                // The playback time is set after `Play`, at the point `ScreenAudio.Seek` gives for
                // the clock.
                creatureSFX.time = ScreenAudio.Seek(emerge, _emergenceClock);
            }
            // Steps already passed are counted as sounded, and -1 forces the first bone rebuild.
            _emergenceSteps = EmergenceTimeline.StepsPassed(_emergenceClock);
            _emergenceShown = -1;
            _emergencePresenting = true;
            if (creatureAnimator != null)
            {
                creatureAnimator.speed = 1f;
                // The clip starts at the normalized time for the clock, at normal speed.
                creatureAnimator.Play(TvExitHash, 0, EmergenceTimeline.NormalizedTime(_emergenceClock));
            }
            Plugin.Log.LogInfo($"Locust emergence: playing TvExit from {_emergenceClock:0.00} s");
        }

        private void EmergenceBindRig()
        {
            // Marked bound first, so a missing model is reported once and not looked up again.
            _emergenceBound = true;
            _emergenceVisual = transform.Find(EmergenceVisualPath);
            _emergenceBody = _emergenceVisual != null ? _emergenceVisual.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (_emergenceVisual == null)
            {
                Plugin.Log.LogWarning($"Locust emergence: no {EmergenceVisualPath}; the model is neither " +
                                      $"shown nor pinned during the clip");
            }
            else if (_emergenceBody == null)
            {
                Plugin.Log.LogWarning($"Locust emergence: no SkinnedMeshRenderer under {EmergenceVisualPath}; " +
                                      $"the body stays hidden during the clip");
            }
            if (creatureAnimator == null)
            {
                Plugin.Log.LogWarning("Locust emergence: no Animator; TvExit does not play");
            }
            if (_emergenceBody == null)
            {
                return;
            }
            // Each bone's reveal group comes from its name, and a null bone is grouped by a null
            // name.
            _emergenceBones = _emergenceBody.bones;
            _emergenceGroup = new int[_emergenceBones.Length];
            var found = 0;
            for (var i = 0; i < _emergenceBones.Length; i++)
            {
                Transform bone = _emergenceBones[i];
                var group = EmergenceTimeline.GroupOf(bone != null ? bone.name : null);
                _emergenceGroup[i] = group;
                // `found` collects one bit per group present; any of the eight groups missing is
                // warned about.
                found |= 1 << group;
            }
            for (var group = 0; group < 8; group++)
            {
                if (!EmergenceTimeline.IsShown(found, group))
                {
                    Plugin.Log.LogWarning($"Locust emergence: no skinned bone of reveal group {group} " + $"({EmergenceTimeline.GroupBoneNames(group)})");
                }
            }
        }

        private void EmergenceEndPresentation(bool cutShort)
        {
            if (!_emergencePresenting)
            {
                return;
            }
            // Cleared first, so the second of despawn and destroy finds nothing to do.
            _emergencePresenting = false;

            // The model's own bone array back in the renderer before anything else.
            SkinnedMeshRenderer body = _emergenceBody;
            if (body != null)
            {
                body.bones = _emergenceBones;
            }
            if (_emergenceStandIns != null)
            {
                for (var i = 0; i < _emergenceStandIns.Length; i++)
                {
                    if (_emergenceStandIns[i] != null)
                    {
                        Destroy(_emergenceStandIns[i].gameObject);
                    }
                }
            }
            _emergenceStandIns = null;
            _emergenceWorking = null;
            // The model's local pose is put back, undoing the pin.
            if (_emergenceVisual != null)
            {
                _emergenceVisual.localPosition = _emergenceVisualLocalPosition;
                _emergenceVisual.localRotation = _emergenceVisualLocalRotation;
            }
            if (_emergenceSoundHeld)
            {
                // The SFX source goes back to its saved local position.
                _emergenceSoundHeld = false;
                if (creatureSFX != null)
                {
                    creatureSFX.transform.localPosition = _emergenceSoundLocalPosition;
                }
            }
            if (body != null)
            {
                // The body is shown only if the synced state says it is manifested.
                body.forceRenderingOff = !_broadcast.Value.Manifested;
            }
            // A cut-short clip stops the emergence sound and clears it; the animator is left as it
            // is.
            if (cutShort)
            {
                if (creatureSFX != null)
                {
                    creatureSFX.Stop();
                    creatureSFX.clip = null;
                }
                Plugin.Log.LogInfo($"Locust emergence: cut short at {_emergenceClock:0.00} s, bones restored");
                return;
            }
            // The idle pose replaces the clip's last pose at once; the sound plays to its own end.
            if (creatureAnimator != null)
            {
                // `Update(0f)` applies the idle pose this frame, so the clip's last pose never
                // shows.
                creatureAnimator.Play(HuntGait.StateName(HuntClip.Idle), 0, 0f);
                creatureAnimator.Update(0f);
            }
            Plugin.Log.LogInfo("Locust emergence: bones restored, body at the root");
        }

        // The clip has run: the Locust is shown, and hunts if it stands on the NavMesh.
        private void EmergenceServerFinish()
        {
            EmergenceSnapshot finished = _emergence.Value;
            finished.Stage = (byte)EmergenceStage.Out;
            // Out is published before SetManifested, so clients end the clip and show the body.
            _emergence.Value = finished;
            var onNavMesh = agent != null && agent.enabled && agent.isOnNavMesh;
            Plugin.Log.LogInfo($"Locust emergence: clip done; root {transform.position} is " +
                               $"{Vector3.Distance(transform.position, _emergenceStandPoint):0.00} m from " +
                               $"stand point {_emergenceStandPoint}, stand {_emergenceStand}, " +
                               $"on NavMesh {onNavMesh}");
            // The server ends its own presentation here. Clients end theirs when they see the Out
            // stage.
            EmergenceEndPresentation(cutShort: false);
            // The body is then manifested, so the broadcast side shows renderers and colliders.
            SetManifested(true);
            Plugin.Log.LogInfo("Locust emergence: shown");
            // The hunt begins only when the stand result and the agent's NavMesh state allow it;
            // otherwise the Locust stays shown and idle.
            if (EmergenceRules.HuntsAtEnd(_emergenceStand, onNavMesh))
            {
                Plugin.Log.LogInfo("Locust emergence: hunt begins");
                BeginHunt();
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"Locust emergence: no hunt at {transform.position} (searched " + $"{ProbeSpacingRadii} m round stand point {_emergenceStandPoint}); stand " + $"{_emergenceStand}, on NavMesh {onNavMesh}; it stays shown and inert");
            }
        }

        internal void BeginHunt()
        {
            // Server only; a Locust already hunting is left as it is.
            if (!IsServer)
            {
                return;
            }
            if (LocustStates.IsHunt((LocustState)currentBehaviourStateIndex))
            {
                return;
            }
            // The switch is picked up by `HuntServerFollowState`, which enters Roam and starts the
            // search.
            SwitchToBehaviourState((int)LocustState.Roam);
        }

        // The head bone, looked up once and again whenever it has been destroyed.
        private bool HuntTryHeadPoint(out Vector3 point)
        {
            // A head that Unity destroyed compares equal to null while the reference is not null,
            // which triggers a new search.
            if (!_huntHeadSearched || (_huntHead == null && !ReferenceEquals(_huntHead, null)))
            {
                _huntHeadSearched = true;
                // The first transform named "Head" found depth-first from the root.
                _huntHead = FindHuntChild(transform, "Head");
            }
            if (_huntHead == null)
            {
                // A missing head is warned about once.
                if (!_huntHeadWarned)
                {
                    _huntHeadWarned = true;
                    Plugin.Log.LogWarning("[Locust] Head bone missing: the hunt sees no one, its " + "sight-based fear does not rise and no caught player's view turns");
                }
                point = default;
                return false;
            }
            point = _huntHead.position;
            return true;
        }

        private void HuntDropHead()
        {
            // The next use searches again.
            _huntHead = null;
            _huntHeadSearched = false;
        }

        private static Transform FindHuntChild(Transform parent, string name)
        {
            // Depth-first, checking each transform before its children, so the first match in that
            // order wins.
            if (parent.name == name)
                return parent;
            for (var i = 0; i < parent.childCount; i++)
            {
                Transform found = FindHuntChild(parent.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }

        // Both sources spatialised; retried every frame until both exist.
        private void HuntConfigureAudio()
        {
            // A single `&`, not `&&`, so both sources are configured on every try even if the
            // first fails.
            _huntAudioReady = CreatureAudioSetup.ConfigureSpatial(creatureSFX, true) &
                              CreatureAudioSetup.ConfigureSpatial(creatureVoice, true);
        }

        private void HuntServerTick()
        {
            // The mirror state is caught up first, so this tick runs against the current state.
            HuntServerFollowState();
            LocustState state = _huntServerState;
            if (!LocustStates.IsHunt(state))
            {
                return;
            }
            // Stale re-catch slots are cleared before any catch logic.
            HuntServerRefreshRecatch();
            var stunned = EnemyStun.IsStunned(this);
            StunEdge edge = EnemyStun.TrackStun(this, ref _huntServerStunned);
            // A stun stops movement and holds the agent; its end resumes the state's movement.
            if (edge == StunEdge.Started)
            {
                HuntServerStopMoving();
            }
            if (stunned)
            {
                EnemyStun.HoldAgent(this);
            }
            else if (edge == StunEdge.Ended && state != LocustState.Catch)
            {
                HuntResumeAgent();
                HuntServerStartMoving(state);
            }
            // The catch tick can switch state, and then the rest of this tick is skipped until the
            // next frame enters the new state.
            if (state == LocustState.Catch)
            {
                HuntServerCatchTick(stunned);
                if (currentBehaviourStateIndex != (int)state)
                    return;
            }
            // The probe runs in every hunt state, including stunned and Catch.
            HuntServerProbe(state, Time.deltaTime);
            // A stunned or catching body never writes agent.speed
            var holding = stunned || state == LocustState.Catch;
            float speedTarget =
                HuntTargetSpeed(state);
            if (!holding && agent != null)
            {
                agent.speed = speedTarget;
            }
            // Movement only counts when not held, judged from the agent's horizontal speed.
            _huntMoving = !holding && HuntGait.UpdateMoving(_huntMoving, HuntAgentGroundSpeed(), in _huntBody);
            // A spoken line on the configured schedule, only while not held
            LocustConfig modConfig = Plugin.ModConfig;
            int spoken = _huntSpeech.Tick(Time.timeAsDouble, !holding, modConfig.SpeechIntervalMin.Value, modConfig.SpeechIntervalMax.Value);
            if (spoken > 0)
            {
                // A new line bumps `SpeechSeq`, and clients play it on that edge.
                _huntServerSnapshot.SpeechLine = (byte)spoken;
                _huntServerSnapshot.SpeechSeq++;
            }
            _huntServerSnapshot.State = (byte)state;
            _huntServerSnapshot.Crouched = _huntPosture.Crouched;
            _huntServerSnapshot.Moving = _huntMoving;
            // The target speed goes out in centimetres: 3.456 m/s becomes 346.
            _huntServerSnapshot.MoveSpeedCm = (ushort)Mathf.RoundToInt(speedTarget * 100f);
            // Published only if something changed.
            HuntPublish();
        }

        // One transition per iteration, so the running mirror follows the real state without skipping
        // an edge.
        private void HuntServerFollowState()
        {
            // At most three edges per frame. Entering Chase with no target switches on to Roam,
            // and the loop follows that within the same frame.
            var budget = MaxStateEdgesPerFrame;
            while (budget-- > 0 && currentBehaviourStateIndex != (int)_huntServerState)
            {
                LocustState from = _huntServerState;
                _huntServerState = (LocustState)currentBehaviourStateIndex;
                HuntServerEnter(from, _huntServerState);
            }
        }

        private void HuntServerEnter(LocustState from, LocustState to)
        {
            // The target slot is used only in the log: the chase target, the catch victim, or -1.
            int target =
                to == LocustState.Chase ? _huntBrain.TargetSlot
                : to == LocustState.Catch ? _huntServerSnapshot.VictimSlot
                : -1;
            Plugin.Log.LogInfo($"[Locust] state {from} -> {to} (target {target})");
            // Leaving Catch with a victim ends the catch without switching, since the state is
            // already changing.
            if (_huntCatchVictim != null && to != LocustState.Catch)
            {
                HuntEndCatch(_huntKillSent ? "ended (left the catch after the kill)" : "aborted (left the catch), " + "player released alive", false);
            }
            // Leaving the hunt stops movement and resets the snapshot.
            if (!LocustStates.IsHunt(to))
            {
                if (LocustStates.IsHunt(from))
                {
                    HuntServerStop();
                }
                // The sequences persist, everything else resets
                byte catchSeq = _huntServerSnapshot.CatchSeq;
                byte speechSeq = _huntServerSnapshot.SpeechSeq;
                _huntServerSnapshot = HuntSnapshot.Initial;
                _huntServerSnapshot.State = (byte)to;
                _huntServerSnapshot.CatchSeq = catchSeq;
                _huntServerSnapshot.SpeechSeq = speechSeq;
                HuntPublish();
                return;
            }
            // Entering the hunt: the stun tracking and probe restart, the speech schedule begins.
            if (!LocustStates.IsHunt(from))
            {
                // Entering the hunt resets stun tracking and the probe timer, and schedules the
                // first line.
                _huntServerStunned = false;
                _huntProbeElapsed = 0f;
                LocustConfig modConfig2 = Plugin.ModConfig;
                _huntSpeech.Schedule(Time.timeAsDouble, modConfig2.SpeechIntervalMin.Value, modConfig2.SpeechIntervalMax.Value);
            }
            switch (to)
            {
                // Roam clears the brain and target, releases the agent and starts the search.
                case LocustState.Roam:
                    HuntResumeAgent();
                    _huntBrain.Reset();
                    movingTowardsTargetPlayer = false;
                    targetPlayer = null;
                    HuntServerStartMoving(LocustState.Roam);
                    break;
                // Chase needs the brain's target to exist; otherwise it falls back to Roam.
                case LocustState.Chase:
                    // No living target: back to Roam.
                    if (VictimRpc.FromSlot(_huntBrain.TargetSlot) == null)
                    {
                        Plugin.Log.LogInfo("[Locust] chase has no target; back to Roam");
                        SwitchToBehaviourState((int)LocustState.Roam);
                        break;
                    }
                    HuntResumeAgent();
                    HuntServerStartMoving(LocustState.Chase);
                    break;
                case LocustState.Catch:
                    // No victim to hold: back to Roam.
                    if (_huntCatchVictim == null)
                    {
                        Plugin.Log.LogInfo("[Locust] catch has no victim; back to Roam");
                        SwitchToBehaviourState((int)LocustState.Roam);
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears movement, target and speed, holds the agent, and resets brain, posture and
        /// re-catch guard, so a later hunt starts fresh.
        /// </summary>
        private void HuntServerStop()
        {
            HuntServerStopMoving();
            targetPlayer = null;
            if (agent != null)
            {
                agent.speed = 0f;
            }
            EnemyStun.HoldAgent(this);
            _huntBrain.Reset();
            _huntPosture.Reset();
            _huntRecatch?.ClearAll();
            _huntMoving = false;
            _huntServerStunned = false;
        }

        private void HuntServerStartMoving(LocustState state)
        {
            // A stunned body begins no movement; the end of the stun calls this again
            if (EnemyStun.IsStunned(this))
                return;
            // Roam searches from the current position; Chase moves toward the brain's target only
            // if that player exists.
            if (state == LocustState.Roam)
            {
                moveTowardsDestination = true;
                StartSearch(transform.position, _huntSearch);
                return;
            }
            PlayerControllerB chased = VictimRpc.FromSlot(_huntBrain.TargetSlot);
            if (state != LocustState.Chase || chased == null)
                return;
            moveTowardsDestination = true;
            // Chase stops any search before following its target.
            StopSearch(currentSearch, false);
            SetMovingTowardsTargetPlayer(chased);
        }

        private void HuntServerStopMoving()
        {
            // Stops the search and both kinds of movement, leaving the agent as it is.
            StopSearch(currentSearch, false);
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
        }

        // The hunt's agent tuning; the agent is released only when not stunned.
        private void HuntResumeAgent()
        {
            if (agent == null)
            {
                return;
            }
            // Acceleration and angular speed are set even while stunned; only the release waits.
            agent.acceleration = AgentAcceleration;
            agent.angularSpeed = AgentAngularSpeed;
            if (!EnemyStun.IsStunned(this))
            {
                EnemyStun.ReleaseAgent(this);
            }
        }

        private static float HuntStandingSpeed(LocustState state)
        {
            LocustConfig modConfig = Plugin.ModConfig;
            // Every state other than Chase uses the roam speed.
            return state != LocustState.Chase ? modConfig.RoamSpeed.Value : modConfig.ChaseSpeed.Value;
        }

        // The standing speed of the state, or the crouch speed while crouched.
        private float HuntTargetSpeed(LocustState state)
        {
            if (!_huntPosture.Crouched)
            {
                return HuntStandingSpeed(state);
            }
            // Crouched movement uses the configured crouch speed in both Roam and Chase.
            return Plugin.ModConfig.CrouchSpeed.Value;
        }

        private float HuntAgentGroundSpeed()
        {
            if (agent == null || !agent.enabled)
            {
                return 0f;
            }
            // Only the horizontal speed counts: a velocity of (3, -1, 4) gives 5.
            Vector3 v = agent.velocity;
            return Mathf.Sqrt(v.x * v.x + v.z * v.z);
        }

        // Written only when the snapshot has changed.
        private void HuntPublish()
        {
            // Before spawn, or when nothing changed, nothing is written, so the network sees no
            // redundant updates.
            if (!IsSpawned || _huntSnapshot.Value.Equals(_huntServerSnapshot))
            {
                return;
            }
            _huntSnapshot.Value = _huntServerSnapshot;
        }

        // The crouch probe, at a fixed interval; posture changes are logged with what blocked.
        private void HuntServerProbe(LocustState state, float deltaTime)
        {
            // Time gathers until 0.1 s, and the whole gathered time is passed to the posture.
            _huntProbeElapsed += deltaTime;
            if (_huntProbeElapsed < ProbeInterval)
            {
                return;
            }
            var elapsed = _huntProbeElapsed;
            _huntProbeElapsed = 0f;
            // The posture gets whether low space lies ahead and the time since the last run; a
            // false return means no posture change, so nothing is logged.
            if (!_huntPosture.Update(HuntLowSpaceAhead(state), elapsed))
            {
                return;
            }
            Vector3 p = transform.position;
            // Standing up logs the position and clears the last blocker.
            if (!_huntPosture.Crouched)
            {
                Plugin.Log.LogInfo(
                    FormattableString.Invariant($"[Locust] stand at ({p.x:F2}, {p.y:F2}, {p.z:F2})"));
                _huntLowCollider = null;
                return;
            }
            Collider blocker = _huntLowCollider;
            Transform parent = blocker != null ? blocker.transform.parent : null;
            // The log names the kind of block and, when a collider was found, its name, parent and
            // layer; the span is given in metres above the sample floor.
            string detail =
                blocker == null
                    ? _huntLowKind
                    : $"{_huntLowKind} '{blocker.name}' under '{(parent != null ? parent.name : "(none)")}' layer {blocker.gameObject.layer}";
            Vector3 floor = _huntLowFloor;
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Locust] crouch at ({p.x:F2}, {p.y:F2}, {p.z:F2}) sample {_huntLowSample}/{_huntLowSamples} floor ({floor.x:F2}, {floor.y:F2}, {floor.z:F2}): {detail} span {_huntLowBottom - floor.y:F2}-{_huntLowTop - floor.y:F2} m above floor"));
        }

        private bool HuntLowSpaceAhead(LocustState state)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return false;
            }
            // The band runs from crouch height up to standing clearance. A clearance of 2.0 and a
            // crouch of 1.2 leaves 0.8, and no band means no probe.
            var availability = _huntBody.StandClearance - _huntBody.CrouchHeight;
            if (availability <= 0f)
            {
                return false;
            }
            // The probe sphere fits within the band between crouch height and standing clearance.
            var radius =
                Mathf.Min(_huntBody.BodyRadius * ProbeRadiusScale, 0.5f * availability);
            var sweep = availability - 2f * radius;
            Vector3 head = transform.position;

            // The heading toward the agent's steering target while a path exists, else the body's own
            // forward; the reach is bounded by the remaining distance to that target.
            var heading = Vector3.zero;
            var climbing =
                0f;
            var remaining = float.PositiveInfinity;
            // Steering only counts when the agent is enabled, on the NavMesh and has a path.
            if (agent != null && agent.enabled && agent.isOnNavMesh && agent.hasPath)
            {
                Vector3 toward = agent.steeringTarget - head;
                var ground = Mathf.Sqrt(toward.x * toward.x + toward.z * toward.z);
                remaining = ground;
                // A target at the body's own feet has no heading.
                if (ground > ChargePublishStep)
                {
                    heading = new Vector3(toward.x / ground, 0f, toward.z / ground);
                    // The slope to the steering target is clamped to ±1 and tilts the sample line.
                    climbing = Mathf.Clamp(toward.y / ground, -MaxProbeSlope, MaxProbeSlope);
                }
            }
            if (heading.sqrMagnitude < 0.0001f)
            {
                heading = transform.forward;
                heading.y = 0f;
                heading.Normalize();
            }

            // The reach is the lookahead at the faster of the ground speed and the state's
            // standing speed, cut to the distance left to the steering target.
            var probeRange =
                Mathf.Min(_huntBody.ProbeLookahead(Mathf.Max(HuntAgentGroundSpeed(), HuntStandingSpeed(state))), remaining);
            // Samples sit about 1.5 radii apart, with at least 2 and at most 12. A range of 3 and
            // radius 0.375 gives ceil(5.33) + 1 = 7 samples, 0.5 apart.
            var segments =
                Mathf.Clamp(Mathf.CeilToInt(probeRange / (ProbeSpacingRadii * radius)) + 1, 2, MaxProbeSamples);
            var spacing =
                probeRange / (segments - 1);
            // The probe sees level colliders, room geometry, default and layer 24, minus the
            // ignored layers.
            var mask =
                (round.collidersAndRoomMaskAndDefault | (1 << MiscLevelGeometryLayer))
                & ~ProbeIgnoredLayers;
            var direction =
                new Vector3(heading.x, climbing, heading.z);
            for (var i = 0; i < segments; i++)
            {
                // Each sample floor lies along the tilted heading, and the first blocked sample
                // ends the probe.
                Vector3 floor = head + direction * (spacing * i);
                // The sphere's bottom sits at crouch height, its centre one radius above that.
                if (HuntBandBlocked(floor.y, floor + Vector3.up * (_huntBody.CrouchHeight + radius), radius, sweep, mask))
                {
                    _huntLowSample = i;
                    _huntLowSamples = segments;
                    _huntLowFloor = floor;
                    return true;
                }
            }
            return false;
        }

        // An overlap at the crouch height, then a sweep up through the band.
        private bool HuntBandBlocked(float floor, Vector3 centre, float radius, float sweep, int mask)
        {
            var buffered = 0;
            var found = Physics.OverlapSphereNonAlloc(centre, radius, _huntProbeColliders, mask, QueryTriggerInteraction.Ignore);
            // A full overlap buffer counts as blocked, spanning the sphere's height.
            if (found >= _huntProbeColliders.Length)
            {
                return HuntRecordLow("full overlap buffer", null, centre.y - radius, centre.y + radius);
            }
            // Only the first overlap that is not a player or enemy is kept; its span is the
            // sphere's own vertical extent.
            for (var i = 0; i < found; i++)
            {
                Collider candidate = _huntProbeColliders[i];
                if (!HuntProbeIgnores(candidate))
                {
                    _huntProbeSpanColliders[0] = candidate;
                    _huntProbeBottoms[0] = centre.y - radius;
                    _huntProbeTops[0] = centre.y + radius;
                    buffered = 1;
                    break;
                }
            }
            if (HuntRecordFirstLowSpan("overlap", floor, buffered))
                return true;
            // A band no taller than the sphere has no room to sweep.
            if (sweep <= 0f)
                return false;

            // The sphere sweeps straight up through the band, ignoring triggers.
            var swept =
                Physics.SphereCastNonAlloc(centre, radius, Vector3.up, _huntProbeHits, sweep, mask,
                    QueryTriggerInteraction.Ignore);
            // A full sweep buffer counts as blocked across the whole swept height.
            if (swept >= _huntProbeHits.Length)
            {
                return HuntRecordLow("full sweep buffer", null, centre.y - radius, centre.y + sweep + radius);
            }
            buffered = 0;
            for (var i = 0; i < swept; i++)
            {
                RaycastHit hit = _huntProbeHits[i];
                if (HuntProbeIgnores(hit.collider))
                {
                    continue;
                }
                // A hit at distance 0 overlaps the start, so it gets the sphere's span; any other
                // hit spans its contact height.
                var grounded = hit.distance <= 0f;
                _huntProbeSpanColliders[buffered] = hit.collider;
                _huntProbeBottoms[buffered] = grounded ? centre.y - radius : hit.point.y;
                _huntProbeTops[buffered] = grounded ? centre.y + radius : hit.point.y;
                buffered++;
            }
            return HuntRecordFirstLowSpan("sweep", floor, buffered);
        }

        private bool HuntRecordFirstLowSpan(string kind, float floor, int spans)
        {
            // `FirstLowSpan` picks which recorded span counts as low for this body and floor, or
            // -1 when none does.
            var low = HuntHeadroom.FirstLowSpan(in _huntBody, floor, _huntProbeBottoms, _huntProbeTops, spans);
            return low >= 0 && HuntRecordLow(kind, _huntProbeSpanColliders[low], _huntProbeBottoms[low], _huntProbeTops[low]);
        }

        private bool HuntRecordLow(string kind, Collider collider, float bottom, float top)
        {
            // Always returns true, so callers can return its result as "blocked".
            _huntLowKind = kind;
            _huntLowCollider = collider;
            _huntLowBottom = bottom;
            _huntLowTop = top;
            return true;
        }

        // Players and enemies never count as low ceilings.
        private static bool HuntProbeIgnores(Collider collider)
        {
            return collider.GetComponentInParent<PlayerControllerB>() != null
                   || collider.GetComponentInParent<EnemyAI>() != null;
        }

        // Every targetable player in view of the head and not occluded; returns how many were seen.
        private int HuntCollectSightings(StartOfRound round)
        {
            PlayerControllerB[] everyone = round.allPlayerScripts;
            // The buffer only grows; entries past the returned count are stale.
            if (_huntSightings.Length < everyone.Length)
            {
                _huntSightings = new HuntSighting[everyone.Length];
            }
            // Without a head, nobody is seen.
            if (!HuntTryHeadPoint(out Vector3 eyePoint))
                return 0;
            var everyoneVisible = 0;
            Vector3 towards = transform.forward;
            var proximity =
                ProximityAwarenessPerScale * _huntBody.Scale;
            var mask = round.collidersAndRoomMaskAndDefault;
            for (var i = 0; i < everyone.Length; i++)
            {
                PlayerControllerB player = everyone[i];
                if (player == null || !PlayerIsTargetable(player, false, false, true))
                    continue;
                Vector3 eyes = player.gameplayCamera.transform.position;
                // View is judged from the head, the body's horizontal forward and the scaled
                // proximity; it yields the distance for the sighting.
                if (!HuntSight.InView(eyePoint.x, eyePoint.y, eyePoint.z, towards.x, towards.z, eyes.x, eyes.y,
                        eyes.z, proximity, out float distance))
                    continue;
                // Anything in the mask between the head and the player's camera hides the player.
                if (Physics.Linecast(eyePoint, eyes, mask, QueryTriggerInteraction.Ignore))
                    continue;
                // Each sighting keeps the player's index as its slot.
                _huntSightings[everyoneVisible++] = new HuntSighting(i, distance);
            }
            return everyoneVisible;
        }

        // The ship door decision: with nobody near the TV or nobody inside for long enough, the Locust
        // departs to the ship's monitors, if the way out there exists.
        private BroadcastState ShipDoorDecide(in BroadcastState next, double now)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return next;
            bool generalImprovementsLoaded = ShipMonitorView.GeneralImprovementsLoaded;
            // The other mod's presence is logged once, while On, and only when the door is
            // enabled.
            if (generalImprovementsLoaded && _shipDoorSettings.Enabled && next.Phase == BroadcastPhase.On && !_shipDoorLoggedGi)
            {
                _shipDoorLoggedGi = true;
                Plugin.Log.LogInfo("Locust ship door: off, GeneralImprovements is loaded");
            }
            // The door is judged only in phases the rules evaluate, when enabled and not failed,
            // and never with the other mod loaded.
            if (!(ShipDoorRules.Evaluates(next.Phase) && _shipDoorSettings.Enabled && !_shipDoorFailed) || generalImprovementsLoaded)
            {
                return next;
            }
            // Only living players count.
            var living = 0;
            var livingInside = 0;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (!(player != null && player.isPlayerControlled) || player.isPlayerDead) continue;
                living++;
                if (player.isInsideFactory) livingInside++;
            }
            // The inputs carry the phase, landing, whether the static hold is free or this
            // Locust's, nearness from `_watched`, the living counts and the time.
            ShipDoorInputs inputs = new ShipDoorInputs
            {
                Phase = next.Phase,
                Landed = ShipDoorRules.Landed(round.shipHasLanded, round.shipIsLeaving, round.inShipPhase),
                Available = s_shipDoorHolder == null || s_shipDoorHolder == this,
                Near = _watched, Living = living, LivingInside = livingInside, Now = now
            };
            // `Tick` advances the clock and returns which rule fired, or `None`.
            ShipDoorRule target = ShipDoorRules.Tick(ref _shipDoorClock, in inputs, in _shipDoorSettings);
            if (target == ShipDoorRule.None)
            {
                return next;
            }
            bool screenFound = ShipMonitorView.FindScreen(out MeshRenderer _, out Mesh screenMesh);
            // A way out needs both a crawl-out pose and a NavMesh point near its stand point.
            bool crawlFound = ShipDoorCrawlOutPose(round.elevatorTransform, out _, out _, out _, out Vector3 stand)
                              && SampleEmergenceStand(stand, out _);
            string refusal = ShipDoorRules.WayOutRefusal(screenMesh != null, screenFound, crawlFound);
            // A refused way out turns the door off for this Locust for good.
            if (refusal != null)
            { _shipDoorFailed = true; Plugin.Log.LogWarning("Locust ship door: off for this Locust, " + refusal); return next; }
            // The Locust claims the static hold before departing.
            s_shipDoorHolder = this;
            Plugin.Log.LogInfo($"Locust ship door: {target} for {ShipDoorRules.HeldSeconds(in _shipDoorClock, target, now):0.#} s; switching to the ship's monitors");
            BroadcastState departed = BroadcastRules.Depart(next, now);
            LogPhaseChange(in next, in departed, null);
            // The sequence starts now, and every machine times its monitors from this start.
            _shipDoor.Value = new ShipDoorSnapshot { Stage = (byte)ShipDoorStage.Sequence, Start = now };
            return departed;
        }

        // The sequence ends with a crawl-out at the ship, or, where that cannot stand, with the Locust
        // climbing out of its TV instead.
        private void ShipDoorTickServer(StartOfRound round, bool landed, double now)
        {
            // The ship leaving, or a dead Locust, aborts the sequence.
            if (!landed || isEnemyDead)
            {
                ShipDoorAbort();
                Plugin.Log.LogInfo("Locust ship door: cut short, " + (isEnemyDead ? "dead" : "ship left"));
                return;
            }
            // Nothing happens until the timeline says the crawl-out is due.
            if (!ShipDoorTimeline.CrawlOutDue(now - _shipDoor.Value.Start)) return;
            // A crawl-out needs both the pose and a successful `BeginEmergence` with a required
            // stand.
            if (ShipDoorCrawlOutPose(round.elevatorTransform, out Vector3 startRoot, out float yaw, out Vector3 drop, out Vector3 standPoint) && BeginEmergence(startRoot, yaw, drop, requireStand: true))
            {
                Plugin.Log.LogInfo(string.Format("Locust ship door: crawl-out at {0} yaw {1:0.#} drop {2}", startRoot, yaw, drop));
                return;
            }
            // Otherwise the door aborts, the Locust climbs out of its TV without requiring a
            // stand, and the broadcast breaks and publishes.
            ShipDoorAbort();
            Plugin.Log.LogWarning(string.Format("Locust ship door: no crawl-out at the ship stand point {0}; climbing out of the TV instead", standPoint));
            TvPose refTv = _broadcast.Value.Pose;
            BeginEmergence(refTv.Position, refTv.Yaw, Vector3.zero, requireStand: false);
            BroadcastState broken = BroadcastRules.Break(_broadcastState, now);
            LogPhaseChange(in _broadcastState, in broken, null);
            _broadcastState = broken;
            PublishBroadcast();
        }

        private void ShipDoorAbort()
        {
            ShipDoorSnapshot aborted = _shipDoor.Value;
            aborted.Stage = (byte)ShipDoorStage.Aborted;
            _shipDoor.Value = aborted;
        }

        // The crawl-out pose in ship-local coordinates: the end point, the drop and the facing.
        private static bool ShipDoorCrawlOutPose(Transform ship, out Vector3 startRoot, out float yaw,
            out Vector3 drop, out Vector3 stand)
        {
            // Without the ship's transform there is no pose, and every output is zero.
            if (ship == null)
            {
                startRoot = drop = stand = Vector3.zero;
                yaw = 0f;
                return false;
            }
            // The end point and the drop are fixed offsets in the ship's local space, turned to
            // world space; the yaw is the ship's yaw plus a fixed turn.
            Vector3 endRoot = ship.TransformPoint(new Vector3(8.602f, -0.042f, -7.215f));
            drop = ship.TransformVector(new Vector3(-1.194f, -1.969f, -0.103f));
            yaw = ship.eulerAngles.y + 258.69f;
            // The climb starts one drop above the end, so descending by the drop lands on
            // `endRoot`.
            startRoot = endRoot - drop;
            stand = EmergenceStandPoint(startRoot, yaw, drop);
            return true;
        }

        // Once out at the ship, the Locust counts as outside, and inside the ship when it stands within
        // the ship's room bounds.
        private void ShipDoorApplyOutside(StartOfRound round, in EmergenceSnapshot emergence)
        {
            _shipDoorOutsideApplied = true;
            if (!isOutside)
            {
                SetEnemyOutside(true);
            }
            // While still climbing, the stand point decides whether the body is inside the ship;
            // after that, the root does.
            Vector3 position = emergence.CurrentStage == EmergenceStage.Climbing
                ? EmergenceStandPoint(emergence.Position, emergence.Yaw, emergence.Drop)
                : transform.position;
            Collider deck = round != null ? round.shipInnerRoomBounds : null;
            var inside = isInsidePlayerShip;
            // Inside the ship means the position lies within the inner room's bounds.
            isInsidePlayerShip = deck != null && deck.bounds.Contains(position);
            if (isInsidePlayerShip != inside && round != null)
            {
                // The round is told only when the inside-ship flag changes.
                round.SetPlayerSafeInShip();
            }
            Plugin.Log.LogInfo(string.Format("Locust ship door: outside, in ship {0}", isInsidePlayerShip));
        }

        // Every exit restores the game's monitors at once.
        private void ShipDoorRelease()
        {
            ShipDoorReleaseMonitors();
            // Only the Locust holding the static hold clears it.
            if (s_shipDoorHolder == this)
            {
                s_shipDoorHolder = null;
            }
        }

        private void ShipDoorReleaseMonitors()
        {
            if (_shipMonitors == null)
            {
                return;
            }
            // Disposed and set to null, so a later stage can create the monitors again.
            _shipMonitors.Dispose();
            _shipMonitors = null;
        }
    }
}
