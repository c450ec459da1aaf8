/*
 * Runs a possessed player's body animation through a Unity PlayableGraph whose layer mixer drives
 * the player's body animator. The mixer stacks the animator's current controller for the legs, a
 * torso-masked mixer of possessed clips, and, for the local player only, a shoulder-masked mixer
 * for the first-person arms. Attach builds the graph once per victim. Each LateUpdate mirrors the
 * animator's parameters onto the controller playable, steers its base layer toward the wanted leg
 * state, ticks a PossessedStateMachine against the poltergeist's possession clock, and writes
 * per-state blend weights and clip times. Static entry points find the component on the victim and
 * forward locomotion flags, swing requests and camera-look scaling, backed by a static list of
 * live poses. The pose tears itself down when the possession lock stops holding, the victim dies,
 * the graph becomes invalid or a controller swap cannot be rebound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PriveZa.AI
{
    /// Client-local body choreography for the possessed victim: layer 0 is
    /// still the vanilla locomotion mixer, while a playable output owns the
    /// weighted torso/head/arm layers above it.
    public sealed class PoltergeistPossessedPose : MonoBehaviour
    {
        // -----------------------------------------------------------------
        // Interface
        // -----------------------------------------------------------------

        internal static void ApplyLocomotion(
            PlayerControllerB victim,
            bool walking,
            bool sprinting,
            bool sideways,
            bool crouching,
            float torsoRate,
            float legRate)
        {
            // Only stores the flags and rates; nothing takes effect until the next LateUpdate
            // reads them. A victim with no pose component is a silent no-op.
            var pose = victim.GetComponent<PoltergeistPossessedPose>();
            if (pose == null) return;
            pose._walking = walking;
            pose._sprinting = sprinting;
            pose._sideways = sideways;
            pose._crouching = crouching;
            pose._torsoRate = torsoRate;
            pose._legRate = legRate;
        }

        internal static void Attach(PlayerControllerB victim)
        {
            // A second Attach on the same victim does nothing. Because the component stays on the
            // victim even when Configure fails, a failed pose is never retried by a later Attach
            // while that component exists.
            if (victim == null || victim.GetComponent<PoltergeistPossessedPose>() != null) return;

            // Configure runs right after AddComponent, so every field is set before the first
            // LateUpdate of this component.
            var pose = victim.gameObject.AddComponent<PoltergeistPossessedPose>();
            pose.Configure(victim);
        }

        internal static void Detach(PlayerControllerB victim)
        {
            if (victim == null) return;
            // TearDown destroys the component, and its OnDestroy then calls ReleaseResources a
            // second time, so release has to be repeatable.
            var pose = victim.GetComponent<PoltergeistPossessedPose>();
            if (pose != null) pose.TearDown();
        }

        internal static void Swing(PlayerControllerB victim, bool leftHand)
        {
            if (victim == null) return;
            var pose = victim.GetComponent<PoltergeistPossessedPose>();
            // Ignored when the victim has no pose. RequestSwing itself also returns early without
            // a valid graph or a possession clock.
            if (pose != null) pose.RequestSwing(leftHand);
        }

        /// <summary>
        /// Counts only poses whose Configure finished, because registration is Configure's last
        /// step and ReleaseResources removes the entry again.
        /// </summary>
        internal static bool AnyActive => ActivePoses.Count > 0;

        /// Scales the vanilla camera look constraints of the given player by
        /// the possessed pose's current head-look factor.
        internal static void ScaleVanillaLook(PlayerControllerB player)
        {
            // Linear scan; only the first pose found for this player is scaled, and null entries
            // are skipped.
            for (int i = 0; i < ActivePoses.Count; i++)
            {
                PoltergeistPossessedPose pose = ActivePoses[i];
                if (pose == null || pose._victim != player) continue;
                pose.ScaleCameraLook();
                return;
            }
        }

        // -----------------------------------------------------------------
        // Attachment
        // -----------------------------------------------------------------

        private static readonly List<PoltergeistPossessedPose> ActivePoses = new List<PoltergeistPossessedPose>();

        private PlayerControllerB _victim;
        private Animator _animator;
        private RuntimeAnimatorController _controller;
        private AvatarMask _torsoMask;
        private AvatarMask _firstPersonMask;
        private PlayableGraph _graph;
        private AnimationLayerMixerPlayable _layerMixer;
        private AnimatorControllerPlayable _controllerPlayable;
        private AnimationMixerPlayable _bodyMixer;
        private AnimationMixerPlayable _firstPersonMixer;
        /// <summary>
        /// One slot per PossessedState value 0 to 6. ResolveBodySlots, TryBuildGraph and
        /// ApplyTimeline all cast the slot index to PossessedState, so slot i is body mixer input
        /// i.
        /// </summary>
        private readonly ClipSlot[] _body = new ClipSlot[7];
        /// <summary>
        /// Parallel to FirstPersonStates: slot i plays FirstPersonStates[i] and feeds first-person
        /// mixer input i.
        /// </summary>
        private readonly ClipSlot[] _firstPerson = new ClipSlot[FirstPersonStates.Length];
        private bool _firstPersonLayerBuilt;
        private bool _controllerSwapLogged;
        /// <summary>
        /// A second, frozen instance of the controller that sits in the first body slot without a
        /// clip. The weight of every clipless state is routed to it.
        /// </summary>
        private AnimatorControllerPlayable _holdPlayable;
        /// <summary>
        /// Index of that hold input in the body mixer, or -1 when every body slot has a clip.
        /// </summary>
        private int _holdInput = -1;
        /// <summary>
        /// Set by Fail. A failed pose does nothing each frame except check whether the possession
        /// still holds.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// True once ApplyFirstPersonIkMute has written constraint weights. It gates both further
        /// writes at zero layer weight and the restore on release.
        /// </summary>
        private bool _ikMuted;

        /// <summary>
        /// Input indices of _layerMixer, not layers of the animator controller. FirstPersonLayer
        /// exists only when a first-person mask was built.
        /// </summary>
        private const int ControllerLayer = 0;
        private const int PossessedLayer = 1;
        private const int FirstPersonLayer = 2;
        /// <summary>
        /// Layer index inside the animator controller; the legs are driven on this layer.
        /// </summary>
        private const int ControllerBaseLayer = 0;
        /// <summary>
        /// DriveLegs issues at most four crossfades in a burst without reaching the target state,
        /// then waits half a second before starting another burst.
        /// </summary>
        private const int LegDriveMaxIssues = 4;
        private const float LegDriveRetrySeconds = 0.5f;
        /// <summary>
        /// Tried in this order; the first bone found anywhere under the animator becomes the torso
        /// mask root.
        /// </summary>
        private const string TorsoRootBone = "spine.001";
        private const string TorsoRootFallbackBone = "spine.002";
        private const string TorsoRootLastFallbackBone = "spine.003";
        private const string FirstPersonArmsRoot = "ScavengerModelArmsOnly";
        private const string FirstPersonChestPath = "metarig/spine.003";
        private const string FirstPersonLeftShoulder = "shoulder.L";
        private const string FirstPersonRightShoulder = "shoulder.R";
        /// <summary>
        /// Bone names starting with any of these, ignoring case, are left out of the torso mask so
        /// the legs keep the controller's locomotion.
        /// </summary>
        private static readonly string[] LegBonePrefixes = { "thigh", "shin", "foot", "toe", "heel" };
        /// <summary>
        /// The order here fixes the first-person slot and mixer input indices, and it must stay
        /// aligned with _firstPerson.
        /// </summary>
        private static readonly PossessedState[] FirstPersonStates =
        {
            PossessedState.Contort,
            PossessedState.Idle,
            PossessedState.SwingLeft,
            PossessedState.SwingRight,
        };

        /// <summary>
        /// Resolved once, when the type is initialized. A field that does not exist leaves null in
        /// the array, and TryBindWeight then reports it as unbound.
        /// </summary>
        private static readonly FieldInfo[] FirstPersonArmIkFields =
        {
            typeof(PlayerControllerB).GetField("leftArmRigSecondaryLocal", BindingFlags.Public | BindingFlags.Instance),
            typeof(PlayerControllerB).GetField("rightArmRigSecondaryLocal", BindingFlags.Public | BindingFlags.Instance),
        };
        /// <summary>
        /// Per arm constraint: getter and setter delegates bound to its weight property, both null
        /// when it could not be bound.
        /// </summary>
        private readonly Func<float>[] _ikGet = new Func<float>[2];
        private readonly Action<float>[] _ikSet = new Action<float>[2];
        /// <summary>
        /// _ikBase holds the weight before scaling. _ikWritten holds the value read back after our
        /// own write, and a difference from it means something else wrote the weight since.
        /// </summary>
        private readonly float[] _ikBase = new float[2];
        private readonly float[] _ikWritten = new float[2];
        private static bool s_firstPersonIkMissingLogged;
        /// <summary>
        /// Same binding scheme as the arm fields, used to scale the vanilla head look while the
        /// possessed clips hold the head.
        /// </summary>
        private static readonly FieldInfo[] CameraLookRigFields =
        {
            typeof(PlayerControllerB).GetField("cameraLookRig1", BindingFlags.Public | BindingFlags.Instance),
            typeof(PlayerControllerB).GetField("cameraLookRig2", BindingFlags.Public | BindingFlags.Instance),
        };
        private readonly Func<float>[] _lookGet = new Func<float>[2];
        private readonly Action<float>[] _lookSet = new Action<float>[2];
        /// <summary>
        /// Fraction of the head's aim slerp that is applied to the chest. With aim 1 the head turns
        /// fully onto the aim rotation and the thorax turns 0.45 of the way.
        /// </summary>
        private const float VanillaChestLookWeight = 0.45f;
        /// <summary>
        /// Static, so the warning is logged once for the whole process, not once per pose.
        /// </summary>
        private static bool s_cameraLookUnboundLogged;
        private PoltergeistAI _poltergeist;
        /// <summary>
        /// Cached so that ticking the machine every frame does not create a new delegate from the
        /// method group.
        /// </summary>
        private Action<PossessedState, double> _onStateEnter;
        /// <summary>
        /// Follows poltergeist.IsServer each frame, so only the server instance logs timeline
        /// lines.
        /// </summary>
        private bool _logsTimeline;
        private bool _begun;
        /// <summary>
        /// Game time when the timeline began; ApplyTimeline fades the possessed layer in from this
        /// moment.
        /// </summary>
        private float _begunAt;
        /// <summary>
        /// Possession-clock time of the last bone-snap check. Each snap is tested only in the
        /// window since this time.
        /// </summary>
        private double _previousElapsed;
        private readonly PossessedStateMachine _machine = new PossessedStateMachine();
        private bool _walking;
        private bool _sprinting;
        private bool _sideways;
        private bool _crouching;
        private float _torsoRate = 1f;
        private float _legRate = 1f;
        /// <summary>
        /// Nullable so the first DriveLegs call always counts as a new target.
        /// PrepareControllerLayer resets it to null to force a fresh drive after the controller is
        /// rebuilt.
        /// </summary>
        private LegState? _legTarget;
        /// <summary>
        /// Crossfades issued in the current burst toward _legTarget. It resets whenever the target
        /// changes or a retry burst starts.
        /// </summary>
        private int _legIssues;
        private bool _legConfirmed;
        private bool _legMissing;
        private float _legRetryAt;
        private bool _legMissingLogged;
        /// <summary>
        /// A state entry is logged one frame late, because reading the controller on the entry
        /// frame disturbs the blend (see FlushStateLine).
        /// </summary>
        private bool _stateLinePending;
        private PossessedState _pendingState;
        private double _pendingInstant;

        private static readonly int WalkingHash = Animator.StringToHash("Walking");
        private static readonly int SprintingHash = Animator.StringToHash("Sprinting");
        private static readonly int SidewaysHash = Animator.StringToHash("Sideways");
        private static readonly int AnimationSpeedHash = Animator.StringToHash("animationSpeed");
        /// <summary>
        /// Indexed by (int)LegState. DriveLegs reads a target's hash from it, and Layer0StateName
        /// maps a hash back to its index.
        /// </summary>
        private static readonly int[] BaseLayerStateHashes = HashBaseLayerStates();

        private void Configure(PlayerControllerB victim)
        {
            // Each step depends on the one before it: the animator and its controller must exist,
            // the torso mask needs the rig, the body slots and the first-person mask must be ready
            // before TryBuildGraph reads them, and registration comes last. A failure at any step
            // calls Fail and leaves the component attached but inert.
            _victim = victim;
            _animator = victim.playerBodyAnimator;
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                Fail();
                return;
            }

            _controller = _animator.runtimeAnimatorController;
            _torsoMask = BuildTorsoMask(_animator);
            if (_torsoMask == null)
            {
                Fail();
                return;
            }

            ResolveBodySlots();
            // The first-person arms layer is prepared only for the machine's own local player,
            // whose first-person rig is what is seen.
            if (GameNetworkManager.Instance != null &&
                victim == GameNetworkManager.Instance.localPlayerController)
                PrepareFirstPersonLayer();

            if (!TryBuildGraph())
            {
                Fail();
                return;
            }

            _onStateEnter = OnStateEnter;
            // Binding happens after the graph build, so a pose whose build failed never touches
            // the camera look rigs.
            ResolveCameraLook();
            ActivePoses.Add(this);
        }

        private void Fail()
        {
            // Releases whatever was built so far; the component itself stays and LateUpdate
            // returns early for it from then on.
            ReleaseResources();
            _failed = true;
        }

        private void LateUpdate()
        {
            // The lock check comes before the _failed check, so even a failed pose removes itself
            // once the possession ends or the victim dies.
            PoltergeistPossessionLock lockComponent = _victim != null
                ? _victim.GetComponent<PoltergeistPossessionLock>()
                : null;
            if (lockComponent == null || !lockComponent.Holds || _victim.isPlayerDead)
            {
                TearDown();
                return;
            }
            if (_failed) return;
            if (_animator == null || !_graph.IsValid())
            {
                TearDown();
                return;
            }

            // Flushes the line deferred from the previous frame's state entry before anything else
            // reads the controller this frame.
            if (_stateLinePending)
                FlushStateLine();

            RuntimeAnimatorController currentController = _animator.runtimeAnimatorController;
            // A different controller on the animator means a swap happened under the pose. If it
            // cannot be rebound, the whole pose is removed instead of running on a stale
            // controller.
            if (currentController != null && currentController != _controller &&
                !ReplaceControllerLayer(currentController))
            {
                TearDown();
                return;
            }

            // The order matters: the mirror first copies every animator parameter, then the pose's
            // own locomotion flags and leg rate overwrite four of them, so the possession's values
            // win.
            MirrorParameters();
            _controllerPlayable.SetBool(WalkingHash, _walking);
            _controllerPlayable.SetBool(SprintingHash, _sprinting);
            _controllerPlayable.SetBool(SidewaysHash, _sideways);
            _controllerPlayable.SetFloat(AnimationSpeedHash, _legRate);
            // Re-zeroed every frame, not only when the graph is built.
            ZeroUpperLayers();
            DriveLegs();

            // Cached for ScaleCameraLook, which is called from outside this component's update.
            PoltergeistAI poltergeist = lockComponent.Poltergeist;
            _poltergeist = poltergeist;
            double elapsed = 0;
            // Without a clock the machine is not ticked and no snaps play. A timeline that has
            // already begun keeps being applied with its last weights.
            bool hasClock = poltergeist != null && poltergeist.TryGetPossessionElapsed(out elapsed);
            if (hasClock)
            {
                _logsTimeline = poltergeist.IsServer;
                // Starts the machine on the first frame that has a clock, unless a swing request
                // already started it.
                if (!_begun)
                    BeginTimeline(elapsed);

                _machine.Tick(
                    elapsed,
                    _walking,
                    _sprinting,
                    _torsoRate,
                    _onStateEnter);
                // Runs after Tick, so snaps fire against the clock value this frame has just
                // consumed.
                PlayDueBoneSnaps(poltergeist, elapsed);
            }

            if (_begun)
                ApplyTimeline();
            // Runs even without a clock; AimWeight is given hasClock and decides the weight.
            ApplyHeadAim(poltergeist, hasClock, elapsed);
        }

        private void BeginTimeline(double elapsed)
        {
            // Starting at the current elapsed time, and seeding _previousElapsed with it, keeps
            // bone snaps scheduled before this moment from firing late.
            _machine.Begin(elapsed, _walking, _sprinting);
            _begun = true;
            _begunAt = Time.time;
            _previousElapsed = elapsed;
            // Begin gets no callback, so the initial state's entry is raised by hand here to log
            // it like any later state.
            OnStateEnter(_machine.Current, elapsed);
        }

        private void RequestSwing(bool leftHand)
        {
            // A swing can arrive before the first LateUpdate that has a clock; in that case it
            // begins the timeline itself so the request is not lost.
            PoltergeistPossessionLock lockComponent = _victim != null
                ? _victim.GetComponent<PoltergeistPossessionLock>()
                : null;
            PoltergeistAI poltergeist = lockComponent != null ? lockComponent.Poltergeist : null;
            if (poltergeist == null ||
                !_graph.IsValid() ||
                !poltergeist.TryGetPossessionElapsed(out double elapsed))
            {
                return;
            }

            _logsTimeline = poltergeist.IsServer;
            if (!_begun)
                BeginTimeline(elapsed);

            SwingRequestResult result = _machine.RequestSwing(leftHand, elapsed);
            // Dropped requests and any non-server instance produce no log line.
            if (result == SwingRequestResult.Dropped || !_logsTimeline)
                return;

            Plugin.Log?.LogInfo(FormattableString.Invariant(
                $"[Passenger] possession swing {(result == SwingRequestResult.Queued ? "queued" : "dropped")} {(leftHand ? "L" : "R")} (queued={_machine.QueuedSwings}) t={elapsed:F2}"));
        }

        private void OnStateEnter(PossessedState state, double instant)
        {
            if (!_logsTimeline) return;
            // If a second entry happens before the deferred line was flushed, the older line is
            // written now, so no entry is lost.
            if (_stateLinePending) FlushStateLine();
            _pendingState = state;
            _pendingInstant = instant;
            _stateLinePending = true;
        }

        /// Read-backs stay off entry frames: an IsInTransition read between
        /// the enter and the blend's first SetTime churns the blend itself.
        private void FlushStateLine()
        {
            // Cleared before the read-back, so a failing read cannot leave the line pending for a
            // retry on every later call.
            _stateLinePending = false;
            if (!_controllerPlayable.IsValid()) return;

            Plugin.Log?.LogInfo(PassengerPossessionScenePolicy.FormatStateLine(
                _pendingState,
                _pendingInstant,
                Layer0StateName(Layer0StateHash()),
                _controllerPlayable.GetBool(WalkingHash),
                _controllerPlayable.GetBool(SprintingHash)));
        }

        private void DriveLegs()
        {
            // Picks the wanted base-layer state from the current flags, then keeps crossfading
            // toward it until the controller reports it. For example, after a switch to sprinting,
            // each frame re-issues a 0.1 s crossfade until Layer0StateHash matches. After four
            // issues it waits 0.5 s before trying again.
            LegState target = PassengerPossessionScenePolicy.SelectLegState(
                _walking, _sprinting, _sideways, _crouching);
            if (_legTarget != target)
            {
                _legTarget = target;
                _legIssues = 0;
                _legConfirmed = false;
                _legMissing = false;
            }
            // Once the target is reached or known to be missing, nothing is written until the
            // target changes.
            if (_legConfirmed || _legMissing) return;
            // A zero state hash is taken to mean no base-layer state is available yet, so nothing
            // is issued this frame.
            if (_controllerPlayable.GetCurrentAnimatorStateInfo(ControllerBaseLayer)
                    .fullPathHash == 0) return;

            int stateHash = BaseLayerStateHashes[(int)target];
            // A controller without the target state is flagged for this target only; the warning
            // is logged once per pose.
            if (!_controllerPlayable.HasState(ControllerBaseLayer, stateHash))
            {
                _legMissing = true;
                LogMissingLegState(target);
                return;
            }
            // During a transition, Layer0StateHash reports the destination state, so a crossfade
            // already heading to the target counts as reached.
            if (Layer0StateHash() == stateHash)
            {
                _legConfirmed = true;
                return;
            }
            // The burst is exhausted: wait until the retry time, then start a new burst with a
            // fresh counter.
            if (_legIssues >= LegDriveMaxIssues)
            {
                if (Time.time < _legRetryAt) return;
                _legIssues = 0;
            }
            _controllerPlayable.CrossFadeInFixedTime(
                stateHash, 0.1f, ControllerBaseLayer);
            // Issuing the fourth crossfade sets the retry time that the check above waits for.
            if (++_legIssues >= LegDriveMaxIssues)
                _legRetryAt = Time.time + LegDriveRetrySeconds;
        }

        private void LogMissingLegState(LegState target)
        {
            if (_legMissingLogged) return;
            _legMissingLogged = true;
            Plugin.Log?.LogWarning(
                "[Passenger] possession legs: controller '" + _controller.name +
                "' has no state " + PassengerPossessionScenePolicy.BaseLayerStatePath((int)target));
        }

        private int Layer0StateHash()
        {
            // Reports the destination of a running transition instead of the state being left.
            return _controllerPlayable.IsInTransition(ControllerBaseLayer)
                ? _controllerPlayable.GetNextAnimatorStateInfo(ControllerBaseLayer).fullPathHash
                : _controllerPlayable.GetCurrentAnimatorStateInfo(ControllerBaseLayer).fullPathHash;
        }

        private static string Layer0StateName(int fullPathHash)
        {
            // Unknown hashes fall through to an eight-digit hex string; for example, a hash of 255
            // is printed as "0x000000FF".
            for (int i = 0; i < BaseLayerStateHashes.Length; i++)
                if (BaseLayerStateHashes[i] == fullPathHash)
                    return PassengerPossessionScenePolicy.BaseLayerStateName(i);
            return "0x" + fullPathHash.ToString("X8", CultureInfo.InvariantCulture);
        }

        private static int[] HashBaseLayerStates()
        {
            // Runs during static initialization; the hash for entry i belongs to the base-layer
            // state path with index i.
            int count = PassengerPossessionScenePolicy.BaseLayerStateCount;
            int[] hashes = new int[count];
            for (int i = 0; i < count; i++)
                hashes[i] = Animator.StringToHash(PassengerPossessionScenePolicy.BaseLayerStatePath(i));
            return hashes;
        }

        private void PlayDueBoneSnaps(PoltergeistAI poltergeist, double elapsed)
        {
            // A clock that did not move forward fires nothing and keeps the old window start.
            if (elapsed <= _previousElapsed) return;
            PassengerCueAudio audio = poltergeist.CueAudio;
            for (int i = 0; i < 3; i++)
            {
                if (audio == null) break;
                // Each of the three cues is tested against the window from the last check to now,
                // so a cue falling in it plays once even when frames are uneven.
                if (!PassengerPossessionScenePolicy.BoneSnapDue(i, _previousElapsed, elapsed)) continue;
                // Without an upper spine bone, the sound comes from 1.3 units above the player's
                // root.
                Vector3 origin = _victim.upperSpine != null
                    ? _victim.upperSpine.position
                    : _victim.transform.position + Vector3.up * 1.3f;
                audio.PlayBoneSnap(i, origin);
            }
            // Moves forward even when there is no cue audio, so cues missed for that reason are
            // not played later.
            _previousElapsed = elapsed;
        }

        private void ApplyTimeline()
        {
            // Ramps the possessed layer in over 0.1 s of game time after the timeline begins; 0.05
            // s after the start, for example, the layer weight is 0.5.
            float releaseFade = Mathf.Clamp01((Time.time - _begunAt) / 0.1f);
            _layerMixer.SetInputWeight(PossessedLayer, releaseFade);

            float holdWeight = 0f;
            for (int state = 0; state < _body.Length; state++)
            {
                // Body mixer inputs take the machine's weights as they are. Each clip's time is
                // set from the state's own seconds, mapped through its timing and SampleTime.
                float weight = _machine.Weight((PossessedState)state);
                if (_body[state].Clip == null)
                {
                    // Clipless states give their weight to the hold input; for example, weights
                    // 0.4 and 0.2 on two clipless states give the hold input 0.6.
                    holdWeight += weight;
                    _bodyMixer.SetInputWeight(state, 0f);
                    continue;
                }
                _bodyMixer.SetInputWeight(state, weight);
                _body[state].Playable.SetTime(_body[state].SampleTime(
                    PassengerPossessionScenePolicy.ClipSeconds(_body[state].Timing, _machine.StateSeconds((PossessedState)state))));
            }
            // Written after the loop, so it covers every clipless slot, including those with
            // nothing connected.
            if (_holdInput >= 0) _bodyMixer.SetInputWeight(_holdInput, holdWeight);

            if (!_firstPersonLayerBuilt) return;
            // The first-person weights are normalized inside the mixer, while their clamped sum
            // sets the layer weight. For example, Idle 0.3 and SwingLeft 0.3 give inputs of 0.5
            // each and a layer weight of 0.6 times releaseFade. States with no first-person clip
            // lower the layer weight instead of being scaled up.
            float firstPersonSum = 0f;
            for (int i = 0; i < _firstPerson.Length; i++)
            {
                if (_firstPerson[i].Clip == null) continue;
                firstPersonSum += _machine.Weight(FirstPersonStates[i]);
            }
            float firstPersonLayerWeight = Mathf.Clamp01(firstPersonSum) * releaseFade;
            for (int i = 0; i < _firstPerson.Length; i++)
            {
                if (_firstPerson[i].Clip == null) continue;
                PossessedState state = FirstPersonStates[i];
                _firstPersonMixer.SetInputWeight(
                    i,
                    firstPersonSum > 0f ? _machine.Weight(state) / firstPersonSum : 0f);
                _firstPerson[i].Playable.SetTime(_firstPerson[i].SampleTime(
                    PassengerPossessionScenePolicy.ClipSeconds(_firstPerson[i].Timing, _machine.StateSeconds(state))));
            }
            _layerMixer.SetInputWeight(FirstPersonLayer, firstPersonLayerWeight);
            // Scales the arm IK constraints by the same layer weight this frame, so the IK backs
            // off as the clips take over.
            ApplyFirstPersonIkMute(firstPersonLayerWeight);
        }

        private void ResolveBodySlots()
        {
            // found counts only clips named exactly for their state. TryResolveClipSlot can
            // substitute another clip and ask for its last frame to be held, so the logged count
            // may be lower than the number of bound slots.
            Func<string, bool> present = PassengerVictimClipLayer.PossessedClipPresent;
            int found = 0;
            bool heldPose = false;
            for (int slot = 0; slot < _body.Length; slot++)
            {
                PossessedState state = (PossessedState)slot;
                if (present(PassengerPossessionScenePolicy.PossessedClipName(state))) found++;
                if (PassengerPossessionScenePolicy.TryResolveClipSlot(
                        state, present, out string usedClip, out bool holdLastFrame))
                {
                    _body[slot].Bind(PassengerVictimClipLayer.PossessedClip(usedClip),
                        PassengerPossessionScenePolicy.ClipTiming(usedClip),
                        LoopsByContract(usedClip),
                        holdLastFrame);
                    continue;
                }
                // An unresolved slot gets no clip; in the graph its weight goes to the frozen hold
                // input instead.
                _body[slot].Bind(null, PossessedClipTiming.Scene, loops: false, holdLastFrame: false);
                heldPose = true;
            }

            Plugin.Log?.LogInfo(heldPose
                ? FormattableString.Invariant($"[Passenger] possession clip set {found}/{_body.Length}, static upper-body hold")
                : FormattableString.Invariant($"[Passenger] possession clip set {found}/{_body.Length}"));
        }

        private static bool LoopsByContract(string clipName)
        {
            // Looping is decided by clip name here. The clip asset's own isLooping flag only moves
            // the End guard in ClipSlot.Bind.
            return clipName == "possessed_idle"
                || clipName == "possessed_walk"
                || clipName == "possessed_run"
                || clipName == "possessed_idle_fp";
        }

        private void PrepareFirstPersonLayer()
        {
            // Every slot is bound even if the arms rig turns out to be missing. Without a mask no
            // first-person layer is built, and ApplyTimeline never reads these slots.
            bool any = false;
            for (int i = 0; i < _firstPerson.Length; i++)
            {
                string usedClip = PassengerPossessionScenePolicy.FirstPersonSlotClipName(
                    FirstPersonStates[i], PassengerVictimClipLayer.PossessedClipPresent);
                _firstPerson[i].Bind(
                    PassengerVictimClipLayer.PossessedClip(usedClip),
                    PassengerPossessionScenePolicy.ClipTiming(usedClip),
                    LoopsByContract(usedClip),
                    holdLastFrame: false);
                any |= _firstPerson[i].Clip != null;
            }
            // With no first-person clip at all, no mask and no IK binding are made, so the vanilla
            // arms stay.
            if (!any) return;

            Transform root = _animator.transform;
            // A direct child is tried first; otherwise the first match of a depth-first search of
            // the whole hierarchy is used.
            Transform armsRoot = root.Find(FirstPersonArmsRoot) ?? FindDeep(root, FirstPersonArmsRoot);
            Transform chest = armsRoot != null ? armsRoot.Find(FirstPersonChestPath) : null;
            Transform leftShoulder = chest != null ? chest.Find(FirstPersonLeftShoulder) : null;
            Transform rightShoulder = chest != null ? chest.Find(FirstPersonRightShoulder) : null;
            // One shoulder is enough; the mask then covers only that arm.
            if (leftShoulder == null && rightShoulder == null)
            {
                Plugin.Log?.LogWarning(
                    "[Passenger] No first-person arms rig (ScavengerModelArmsOnly/metarig/spine.003) " +
                    "under the body animator; the possessed victim keeps vanilla first-person arms.");
                return;
            }
            // The mask paths are relative to the body animator's root, as the layer mixer needs,
            // and not to the arms root.
            _firstPersonMask = BuildFirstPersonMask(root, leftShoulder, rightShoulder);
            ResolveFirstPersonIk();
        }

        /// Resolved once per pose; a constraint that cannot be bound is
        /// simply skipped every frame.
        private void ResolveFirstPersonIk()
        {
            // Each constraint is bound on its own, so an exception on one still lets the other
            // bind.
            bool any = false;
            for (int i = 0; i < FirstPersonArmIkFields.Length; i++)
            {
                _ikGet[i] = null;
                _ikSet[i] = null;
                try
                {
                    if (TryBindWeight(FirstPersonArmIkFields[i], _victim, out Func<float> get, out Action<float> set))
                    {
                        _ikGet[i] = get;
                        _ikSet[i] = set;
                        any = true;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning(
                        "[Passenger] First-person arm IK constraint " + i + " could not be bound: " + ex.Message);
                }
            }
            // Static flag: the warning appears once for the process, even if later poses also find
            // no constraint.
            if (!any && !s_firstPersonIkMissingLogged)
            {
                s_firstPersonIkMissingLogged = true;
                Plugin.Log?.LogWarning(
                    "[Passenger] No first-person arm IK constraints found on the player; " +
                    "the possessed first-person clips play under vanilla's arm IK.");
            }
        }

        private static bool TryBindWeight(FieldInfo field, PlayerControllerB player, out Func<float> get, out Action<float> set)
        {
            get = null;
            set = null;
            // Reads the field from this player and looks for a public, readable and writable float
            // weight on the constraint's runtime type. Any mismatch returns false without
            // throwing.
            Component constraint = field != null ? field.GetValue(player) as Component : null;
            if (constraint == null) return false;
            PropertyInfo weight = constraint.GetType().GetProperty("weight", BindingFlags.Public | BindingFlags.Instance);
            if (weight == null || weight.PropertyType != typeof(float) || !weight.CanRead || !weight.CanWrite)
                return false;
            // The delegates are bound to this constraint instance, so per-frame reads and writes
            // avoid reflection. CreateDelegate can still throw, and both callers catch that.
            get = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), constraint, weight.GetGetMethod());
            set = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), constraint, weight.GetSetMethod());
            return true;
        }

        /// Scale each constraint by the remaining first-person weight; the
        /// base value is re-read whenever something else wrote it. Frames
        /// where the layer weight is zero write nothing once unmuted.
        private void ApplyFirstPersonIkMute(float firstPersonWeight)
        {
            // Until the first nonzero weight, nothing is written. Example: with base 1 and weight
            // 0.6, 0.4 is written and read back. If another writer later sets 0.8, that becomes
            // the new base and 0.8 × 0.4 = 0.32 is written. Once muted, weight 0 writes the base
            // back each frame.
            if (!_ikMuted && firstPersonWeight <= 0f) return;
            for (int i = 0; i < _ikSet.Length; i++)
            {
                if (_ikSet[i] == null) continue;
                float current = _ikGet[i]();
                if (!_ikMuted || current != _ikWritten[i]) _ikBase[i] = current;
                _ikSet[i](_ikBase[i] * (1f - firstPersonWeight));
                // The value is read back rather than the computed one being stored, so the next
                // comparison matches exactly what the property holds.
                _ikWritten[i] = _ikGet[i]();
            }
            _ikMuted = true;
        }

        /// Instance (or victim) destroyed: put back only what was written.
        private void RestoreFirstPersonIk()
        {
            // Cleared first, so the second ReleaseResources call (TearDown followed by OnDestroy)
            // restores nothing again.
            if (!_ikMuted) return;
            _ikMuted = false;
            for (int i = 0; i < _ikSet.Length; i++)
            {
                if (_ikSet[i] == null) continue;
                try
                {
                    // Restores only a weight that still holds our last write; one changed by
                    // something else since is left as it is.
                    if (_ikGet[i]() == _ikWritten[i]) _ikSet[i](_ikBase[i]);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning(
                        "[Passenger] First-person arm IK constraint " + i + " could not be restored: " + ex.Message);
                }
            }
        }

        /// Binds the weights of the vanilla camera look rigs once per pose.
        private void ResolveCameraLook()
        {
            // Only the first failure reason is kept for the single warning; each rig that failed
            // stays unbound and is skipped when scaling.
            string skip = null;
            for (int i = 0; i < CameraLookRigFields.Length; i++)
            {
                _lookGet[i] = null;
                _lookSet[i] = null;
                try
                {
                    if (TryBindWeight(CameraLookRigFields[i], _victim, out Func<float> get, out Action<float> set))
                    {
                        _lookGet[i] = get;
                        _lookSet[i] = set;
                    }
                    else
                        skip = skip ?? "cameraLookRig" + (i + 1) + " has no constraint with a float weight";
                }
                catch (Exception ex)
                {
                    skip = skip ?? "cameraLookRig" + (i + 1) + ": " + ex.Message;
                }
            }
            if (skip != null && !s_cameraLookUnboundLogged)
            {
                s_cameraLookUnboundLogged = true;
                Plugin.Log?.LogWarning(
                    "[Passenger] Camera look constraint not bound (" + skip + "); vanilla's head look " +
                    "stays over the possessed clips' head-down.");
            }
        }

        private void ScaleCameraLook()
        {
            double elapsed = 0d;
            // Without a poltergeist or a clock, ConstraintScale gets false and an elapsed time of
            // 0.
            float scale = PassengerPossessionSceneHeadLook.ConstraintScale(
                _poltergeist != null && _poltergeist.TryGetPossessionElapsed(out elapsed), elapsed);
            // A scale of 1 or more writes nothing. Otherwise each bound rig's current weight is
            // multiplied, for example 1 × 0.25 = 0.25.
            if (scale >= 1f) return;
            for (int i = 0; i < _lookSet.Length; i++)
            {
                if (_lookSet[i] == null) continue;
                _lookSet[i](_lookGet[i]() * scale);
            }
        }

        private void ApplyHeadAim(PoltergeistAI poltergeist, bool hasClock, double elapsed)
        {
            // A zero or negative aim weight leaves the head and chest exactly as animated.
            float aim = PassengerPossessionSceneHeadLook.AimWeight(hasClock, elapsed);
            if (aim <= 0f) return;
            Transform thorax = _victim.upperSpine;
            Transform head = _victim.playerGlobalHead;
            Camera gameplayCamera = _victim.gameplayCamera;
            if (thorax == null || head == null || gameplayCamera == null) return;

            Transform cameraTransform = gameplayCamera.transform;
            // Defaults to the camera's rotation. A PuppetLookPoint at the zero vector counts as no
            // target.
            Quaternion aimRotation = cameraTransform.rotation;
            Vector3 aimTarget = poltergeist.PuppetLookPoint;
            if (aimTarget != Vector3.zero)
            {
                Transform body = _victim.thisPlayerBody != null ? _victim.thisPlayerBody : _victim.transform;
                Vector3 localDir = aimTarget - cameraTransform.position;
                // The yaw and pitch come from the body's yaw and the direction from the camera to
                // the target. If TryAimAngles fails, the camera rotation stays.
                if (PassengerPossessionSceneHeadLook.TryAimAngles(
                        body.eulerAngles.y, localDir.x, localDir.y, localDir.z, out float yaw, out float pitch))
                    aimRotation = Quaternion.Euler(pitch, yaw, 0f);
            }

            // Bone rotations set in LateUpdate replace this frame's animated pose for these bones.
            // With aim 0.5 the head turns half way and the thorax 22.5 % of the way.
            thorax.rotation = Quaternion.Slerp(thorax.rotation, aimRotation, aim * VanillaChestLookWeight);
            head.rotation = Quaternion.Slerp(head.rotation, aimRotation, aim);
        }

        private bool TryBuildGraph()
        {
            try
            {
                // The graph name carries the client id, so each victim's graph can be told apart.
                _graph = PlayableGraph.Create($"PoltergeistPossessedPose_{_victim.playerClientId}");
                // GameTime mode advances the graph with scaled game time; the clips still move
                // only through explicit SetTime calls.
                _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                _controllerPlayable = AnimatorControllerPlayable.Create(_graph, _controller);
                _bodyMixer = AnimationMixerPlayable.Create(_graph, _body.Length);
                _holdInput = -1;
                // A slot with a clip gets a still clip playable. Only the first clipless slot gets
                // the frozen hold controller, and any later clipless slots stay unconnected at
                // weight 0.
                for (int i = 0; i < _body.Length; i++)
                {
                    if (_body[i].Clip != null)
                    {
                        _body[i].Playable = CreateStillClip(_body[i].Clip);
                        _graph.Connect(_body[i].Playable, 0, _bodyMixer, i);
                    }
                    else if (_holdInput < 0)
                    {
                        _holdPlayable = CreateHold(_controller);
                        _graph.Connect(_holdPlayable, 0, _bodyMixer, i);
                        _holdInput = i;
                    }
                    _bodyMixer.SetInputWeight(i, 0f);
                }

                bool hasFirstPerson = _firstPersonMask != null;
                // Three inputs when a first-person mask exists, otherwise two, so FirstPersonLayer
                // is only a valid input when hasFirstPerson is true.
                _layerMixer = AnimationLayerMixerPlayable.Create(
                    _graph, hasFirstPerson ? FirstPersonLayer + 1 : PossessedLayer + 1);
                _graph.Connect(_controllerPlayable, 0, _layerMixer, ControllerLayer);
                _graph.Connect(_bodyMixer, 0, _layerMixer, PossessedLayer);
                _layerMixer.SetInputWeight(ControllerLayer, 1f);
                PrepareControllerLayer();

                // The possessed layer starts at weight 0 and overrides rather than adds. It only
                // affects transforms active in the torso mask until ApplyTimeline fades it in.
                _layerMixer.SetInputWeight(PossessedLayer, 0f);
                _layerMixer.SetLayerAdditive((uint)PossessedLayer, false);
                _layerMixer.SetLayerMaskFromAvatarMask((uint)PossessedLayer, _torsoMask);

                if (hasFirstPerson)
                {
                    _firstPersonMixer = AnimationMixerPlayable.Create(_graph, _firstPerson.Length);
                    for (int i = 0; i < _firstPerson.Length; i++)
                    {
                        if (_firstPerson[i].Clip != null)
                        {
                            _firstPerson[i].Playable = CreateStillClip(_firstPerson[i].Clip);
                            _graph.Connect(_firstPerson[i].Playable, 0, _firstPersonMixer, i);
                        }
                        _firstPersonMixer.SetInputWeight(i, 0f);
                    }
                    _graph.Connect(_firstPersonMixer, 0, _layerMixer, FirstPersonLayer);
                    _layerMixer.SetInputWeight(FirstPersonLayer, 0f);
                    _layerMixer.SetLayerAdditive((uint)FirstPersonLayer, false);
                    _layerMixer.SetLayerMaskFromAvatarMask((uint)FirstPersonLayer, _firstPersonMask);
                    _firstPersonLayerBuilt = true;
                }

                // The output sends the layer mixer's result to the body animator.
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(
                    _graph,
                    "PoltergeistPossessedPose",
                    _animator);
                output.SetSourcePlayable(_layerMixer);

                _graph.Play();
                LogControllerLayer();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during the build discards the partial graph, and Configure then
                // calls Fail.
                Plugin.Log?.LogError(
                    "[Passenger] Possessed pose graph failed to build; the victim keeps the vanilla body: " +
                    ex.Message);
                DestroyGraph();
                return false;
            }
        }

        private AnimationClipPlayable CreateStillClip(AnimationClip clip)
        {
            // Foot IK is turned off, so the possessed clips do not pull the feet away from the
            // controller's locomotion.
            var playable = AnimationClipPlayable.Create(_graph, clip);
            playable.SetApplyFootIK(false);
            // advanced programmatically every frame: zero independent speed.
            playable.SetSpeed(0);
            playable.SetTime(0);
            return playable;
        }

        private AnimatorControllerPlayable CreateHold(RuntimeAnimatorController controller)
        {
            // Its only use is as the body-mixer input that takes the weight of states without
            // clips.
            AnimatorControllerPlayable playable = AnimatorControllerPlayable.Create(_graph, controller);
            playable.SetSpeed(0); // frozen: no gesture, no state decision, ever
            return playable;
        }

        /// Every upper controller layer zeroed (the possessed clips replace
        /// those upper bodies per weight); the base layer is kept for the
        /// legs and driven by state.
        private void PrepareControllerLayer()
        {
            ZeroUpperLayers();
            // Forces DriveLegs to treat the next frame as a new target, with fresh counters, on
            // the current controller.
            _legTarget = null;
        }

        private void ZeroUpperLayers()
        {
            // Starts at 1 so the base layer keeps the legs; a layer already at 0 is not written
            // again.
            int count = _controllerPlayable.GetLayerCount();
            for (int layer = 1; layer < count; layer++)
            {
                if (_controllerPlayable.GetLayerWeight(layer) != 0f)
                    _controllerPlayable.SetLayerWeight(layer, 0f);
            }
        }

        private void LogControllerLayer()
        {
            Plugin.Log?.LogInfo(
                "[Passenger] possession legs: controller='" + _controller.name +
                "' layers=" + _controllerPlayable.GetLayerCount() +
                " " + "(upper layers zeroed, Base Layer driven by state)");
        }

        /// The body controller can be replaced underneath the pose (a
        /// mid-possession suit swap assigns a new runtime controller to the
        /// same animator); the graph's controller and hold inputs are rebuilt
        /// in place for the new controller.
        private bool ReplaceControllerLayer(RuntimeAnimatorController controller)
        {
            try
            {
                // Only the controller input and the hold input are swapped; the body and
                // first-person mixers and their clips stay connected.
                _graph.Disconnect(_layerMixer, ControllerLayer);
                if (_controllerPlayable.IsValid())
                    _graph.DestroyPlayable(_controllerPlayable);
                // Changing _controller also makes MirrorParameters rebuild its parameter cache on
                // its next call.
                _controller = controller;
                _controllerPlayable = AnimatorControllerPlayable.Create(_graph, controller);
                _graph.Connect(_controllerPlayable, 0, _layerMixer, ControllerLayer);
                _layerMixer.SetInputWeight(ControllerLayer, 1f);
                PrepareControllerLayer();
                LogControllerLayer();
                if (_holdInput >= 0)
                {
                    // The hold input's current weight is carried over, so the blend does not jump
                    // on the frame of the swap.
                    float holdWeight = _bodyMixer.GetInputWeight(_holdInput);
                    _graph.Disconnect(_bodyMixer, _holdInput);
                    if (_holdPlayable.IsValid())
                        _graph.DestroyPlayable(_holdPlayable);
                    _holdPlayable = CreateHold(controller);
                    _graph.Connect(_holdPlayable, 0, _bodyMixer, _holdInput);
                    _bodyMixer.SetInputWeight(_holdInput, holdWeight);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    "[Passenger] Possessed pose could not rebind the swapped body controller: " + ex.Message);
                return false;
            }
            // Logged once per pose, however many swaps follow.
            if (!_controllerSwapLogged)
            {
                _controllerSwapLogged = true;
                Plugin.Log?.LogInfo(
                    "[Passenger] " + _victim.playerUsername + "'s body controller changed mid-possession " +
                    "('" + controller.name + "'); the possessed pose rebound its base layer in place.");
            }
            return true;
        }

        /// Every animator parameter is copied onto the controller playable;
        /// the hashes and types are cached per controller.
        private RuntimeAnimatorController _mirroredController;
        private int[] _mirroredHashes;
        private AnimatorControllerParameterType[] _mirroredTypes;

        private void MirrorParameters()
        {
            // The cache is rebuilt whenever _controller differs from the one it was built for, as
            // after a controller swap.
            if (_mirroredController != _controller) CacheMirroredParameters();
            for (int i = 0; i < _mirroredHashes.Length; i++)
            {
                int hash = _mirroredHashes[i];
                switch (_mirroredTypes[i])
                {
                    case AnimatorControllerParameterType.Bool:
                        _controllerPlayable.SetBool(hash, _animator.GetBool(hash));
                        break;
                    case AnimatorControllerParameterType.Float:
                        _controllerPlayable.SetFloat(hash, _animator.GetFloat(hash));
                        break;
                    case AnimatorControllerParameterType.Int:
                        _controllerPlayable.SetInteger(hash, _animator.GetInteger(hash));
                        break;
                    // A trigger set on the animator is consumed there and fired once on the
                    // controller playable, so it reaches the playable exactly once instead of
                    // staying set.
                    case AnimatorControllerParameterType.Trigger:
                        if (_animator.GetBool(hash))
                        {
                            _animator.ResetTrigger(hash);
                            _controllerPlayable.SetTrigger(hash);
                        }
                        break;
                }
            }
        }

        private void CacheMirroredParameters()
        {
            // Read from the animator's current runtime controller, and kept until _controller
            // changes.
            AnimatorControllerParameter[] parameters = _animator.parameters;
            _mirroredHashes = new int[parameters.Length];
            _mirroredTypes = new AnimatorControllerParameterType[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                _mirroredHashes[i] = parameters[i].nameHash;
                _mirroredTypes[i] = parameters[i].type;
            }
            _mirroredController = _controller;
        }

        private static AvatarMask BuildTorsoMask(Animator animator)
        {
            Transform root = animator.transform;
            // Searches the whole hierarchy under the animator for each name in turn, so the first
            // fallback is used only when no bone has the preferred name.
            Transform torsoRoot = FindDeep(root, TorsoRootBone) ??
                                  FindDeep(root, TorsoRootFallbackBone) ??
                                  FindDeep(root, TorsoRootLastFallbackBone);
            if (torsoRoot == null)
            {
                Plugin.Log?.LogWarning(
                    "[Passenger] Possessed pose: no 'spine.001' under the body animator; the possessed " +
                    "body keeps the vanilla pose.");
                return null;
            }

            // Includes inactive transforms, so every transform has a path entry. Only transforms
            // under the torso root that have no leg-named bone on the way up to it are active; for
            // example, a thigh.L under spine.001 and all its children are left out.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            AvatarMask mask = new AvatarMask { name = "Poltergeist_Possessed_Torso" };
            mask.transformCount = transforms.Length;
            for (int i = 0; i < transforms.Length; i++)
            {
                mask.SetTransformPath(i, RelativePath(root, transforms[i]));
                mask.SetTransformActive(i, IsDescendantOrSelf(transforms[i], torsoRoot) &&
                                           !InLegBranch(transforms[i], torsoRoot));
            }
            return mask;
        }

        /// The first-person bodies (ScavengerModelArmsOnly): both
        /// shoulders and everything under them. Arms and hands live
        /// entirely under the shoulders, so the body's fingers and sleeves
        /// animate with them; the rest of the first-person body holds.
        private static AvatarMask BuildFirstPersonMask(
            Transform root, Transform leftShoulder, Transform rightShoulder)
        {
            // Same path scheme as the torso mask, with transforms active only under either
            // shoulder, including the shoulder itself.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            AvatarMask mask = new AvatarMask { name = "Poltergeist_Possessed_FirstPersonArms" };
            mask.transformCount = transforms.Length;
            for (int i = 0; i < transforms.Length; i++)
            {
                mask.SetTransformPath(i, RelativePath(root, transforms[i]));
                mask.SetTransformActive(i,
                    (leftShoulder != null && IsDescendantOrSelf(transforms[i], leftShoulder)) ||
                    (rightShoulder != null && IsDescendantOrSelf(transforms[i], rightShoulder)));
            }
            return mask;
        }

        private static bool InLegBranch(Transform candidate, Transform torso)
        {
            // Walks from the candidate up to and including the torso root. The caller checks this
            // only for transforms under the torso, so the walk always stops there; "Foot.R" would
            // match the "foot" prefix, for example.
            for (Transform cursor = candidate; cursor != null; cursor = cursor.parent)
            {
                for (int i = 0; i < LegBonePrefixes.Length; i++)
                {
                    if (cursor.name.StartsWith(LegBonePrefixes[i], StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                if (cursor == torso) break;
            }
            return false;
        }

        private static bool IsDescendantOrSelf(Transform candidate, Transform ancestor)
        {
            // Counts the ancestor itself as a match; it walks up to the scene root when the
            // ancestor is not found.
            for (Transform cursor = candidate; cursor != null; cursor = cursor.parent)
            {
                if (cursor == ancestor) return true;
            }
            return false;
        }

        private static string RelativePath(Transform root, Transform target)
        {
            // Builds names from the target up to, but not including, the root; for example,
            // root/metarig/spine.001 gives "metarig/spine.001", matching how the mask paths are
            // read.
            if (target == root) return string.Empty; // SetTransformPath root path is Unity's empty string, never ".".
            string path = target.name;
            for (Transform cursor = target.parent; cursor != null && cursor != root; cursor = cursor.parent)
                path = cursor.name + "/" + path;
            return path;
        }

        private void DestroyGraph()
        {
            // The flag is reset even when the graph is already invalid, so ApplyTimeline cannot
            // touch a first-person mixer from a destroyed graph.
            _firstPersonLayerBuilt = false;
            if (!_graph.IsValid()) return;
            _graph.Stop();
            _graph.Destroy();
        }

        private void ReleaseResources()
        {
            try
            {
                // Flushing first keeps a state entry from the last frame in the log before the
                // controller playable goes away.
                if (_stateLinePending) FlushStateLine();
            }
            catch (Exception ex)
            {
                // victim mid-destroy: the weights and controller may already be gone.
                Plugin.Log?.LogWarning(
                    "[Passenger] Possessed pose state line could not be read back at release: " + ex.Message);
            }
            // Can run more than once: the list removal, the IK restore, the graph destroy and the
            // mask destroys each check or clear their own state.
            ActivePoses.Remove(this);
            RestoreFirstPersonIk();
            DestroyGraph();
            if (_torsoMask != null)
            {
                UnityEngine.Object.Destroy(_torsoMask);
                _torsoMask = null;
            }
            if (_firstPersonMask != null)
            {
                UnityEngine.Object.Destroy(_firstPersonMask);
                _firstPersonMask = null;
            }
        }

        private void TearDown()
        {
            // Destroying the component triggers OnDestroy, which runs ReleaseResources again and
            // finds nothing left to release.
            ReleaseResources();
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            // Also covers the victim or the component being destroyed by something else, without
            // going through TearDown.
            ReleaseResources();
        }

        private static Transform FindDeep(Transform root, string childName)
        {
            // Depth-first and pre-order: the root is checked first, then each child subtree in
            // turn, and the first exact-name match is returned.
            if (root == null) return null;
            if (string.Equals(root.name, childName, StringComparison.Ordinal)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeep(root.GetChild(i), childName);
                if (found != null) return found;
            }
            return null;
        }

        // Keeps a looping clip's last sample time just short of its end.
        private const double LoopingAssetEndGuard = 0.0001;

        /// <summary>
        /// One clip binding for a state, with how the state's seconds are mapped to the clip time
        /// sampled from it.
        /// </summary>
        private struct ClipSlot
        {
            internal AnimationClip Clip;
            internal AnimationClipPlayable Playable;
            internal PossessedClipTiming Timing;
            internal bool Loops;
            internal bool HoldLastFrame;
            internal double Length;
            internal double End;

            internal void Bind(AnimationClip clip, PossessedClipTiming timing, bool loops, bool holdLastFrame)
            {
                Clip = clip;
                Timing = timing;
                Loops = loops;
                HoldLastFrame = holdLastFrame;
                // Length is never negative. End sits LoopingAssetEndGuard before the end only for
                // clips whose asset is marked looping; a 2 s looping clip gets an End of 1.9999.
                Length = clip != null ? Math.Max(0d, (double)clip.length) : 0d;
                End = clip != null && clip.isLooping ? Math.Max(0d, Length - LoopingAssetEndGuard) : Length;
            }

            internal double SampleTime(double seconds)
            {
                // A held slot always samples End, whatever the state's seconds.
                if (HoldLastFrame) return End;
                if (Length <= 0d) return 0d;
                // Wraps by the full Length, also for negative input; with a 2 s clip, 5.5 gives
                // 1.5 and -0.5 gives 1.5.
                if (Loops)
                {
                    double wrapped = seconds % Length;
                    return wrapped < 0d ? wrapped + Length : wrapped;
                }
                // A non-looping slot clamps to the range from 0 to End; with a 2 s clip that is
                // not marked looping, 3 gives 2 and -1 gives 0.
                return seconds <= 0d ? 0d : Math.Min(seconds, End);
            }
        }
    }
}
