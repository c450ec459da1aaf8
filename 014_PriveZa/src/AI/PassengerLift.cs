/*
 * Takes over a player's body while a creature holds them in the air, and shows that same lift on
 * every other machine. On the machine that owns the victim, Grab checks the victim's state with
 * PassengerLiftPolicy, drops the held item, takes the controls and then moves the body each
 * LateUpdate from the creature's shared LiftState. Other machines call Present, which only moves
 * the body and plays the clip layer for the same lift id. Each path ends in Release, which puts
 * back the saved flags and renderer state. ReleaseFor and ClearAll end a lift from outside, and a
 * teleport or disable of the component ends it as well.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    /// <summary>
    /// At most one lock sits on a player object. The high execution order makes its LateUpdate run
    /// after most other scripts, so its position write comes last in the frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    internal sealed class PassengerLiftLock : MonoBehaviour
    {
        /// <summary>
        /// Holder name given to PlayerInputLock, so Release removes only this lock's hold.
        /// </summary>
        const string InputLockHolder = "PriveZa.LiftLock";

        PlayerControllerB _player;
        PoltergeistAI _ai;
        int _liftId;
        /// <summary>
        /// True between a Begin call and Release. Every tick and every static entry point checks it
        /// first.
        /// </summary>
        bool _active;
        /// <summary>
        /// True when this machine runs the owner path (controls taken) rather than a cosmetic
        /// presentation.
        /// </summary>
        bool _owner;
        bool _localPlayer;
        /// <summary>
        /// Records whether Acquire succeeded, so the lock is renewed and released only if it was
        /// taken.
        /// </summary>
        bool _inputLocked;
        /// <summary>
        /// The five saved flags hold the victim's values from before ApplyControlFlags, and
        /// RestoreControls writes them back.
        /// </summary>
        bool _savedInSpecialInteractAnimation;
        bool _savedSnapToServerPosition;
        bool _savedDisableInteract;
        bool _savedDisableSyncInAnimation;
        bool _savedFreeRotationInInteractAnimation;
        /// <summary>
        /// World position when the grab was accepted. The body is held there until lifting starts,
        /// and the release log measures height from it.
        /// </summary>
        Vector3 _ownerStand;
        /// <summary>
        /// Time.time at acceptance, used for the 2.5 s timeout on a lift that never starts.
        /// </summary>
        float _acceptedAt;
        PassengerVictimClipLayer _clip;
        /// <summary>
        /// Creation of the clip layer is tried once per lift, even when TryCreate gives null.
        /// </summary>
        bool _clipTried;
        readonly PassengerLiftScene _scene = new PassengerLiftScene();
        bool _sceneTried;
        bool _armsHidden;
        bool _savedArmsEnabled;
        bool _bodyHidden;
        ShadowCastingMode _savedBodyShadows;

        // ---- machine-wide entry points -----------------------------------

        // Takes the controls of the victim on this machine and starts the
        // owner side of the lift, unless the victim cannot be lifted now.
        internal static PassengerLiftOwnerRefusal Grab(PlayerControllerB player,
            PoltergeistAI ai, int liftId)
        {
            // An existing lock counts as ours only while it is active and owning. An inactive
            // leftover is reused further down instead of adding a second component.
            var held = player.GetComponent<PassengerLiftLock>();
            var possession = player.GetComponent<PoltergeistPossessionLock>();
            var facts = new PassengerLiftOwnerFacts
            {
                IsLocalOwner = VictimRpc.IsVictimLocal(player),
                Alive = !player.isPlayerDead,
                Controlled = player.isPlayerControlled,
                InSpecialInteract = player.inSpecialInteractAnimation,
                InAnimationWithEnemy = player.inAnimationWithEnemy != null,
                ClimbingLadder = player.isClimbingLadder,
                InVehicle = player.inVehicleAnimation,
                JetpackActive = player.jetpackControls || player.disablingJetpackControls,
                GrabbingObject = player.isGrabbingObjectAnimation,
                InTerminal = player.inTerminalMenu,
                HeldByOurLock = (held != null && held._active && held._owner)
                    || (possession != null && possession.Holds),
                InputLockAvailable = !PlayerInputLock.IsHeldExternally(player),
            };
            // Any refusal other than None stops the grab before any state is changed, so a refused
            // victim is left untouched.
            var refusal = PassengerLiftPolicy.OwnerAccepts(in facts);
            if (refusal != PassengerLiftOwnerRefusal.None)
            {
                Plugin.Log?.LogInfo($"[Passenger] Lift grab refused on"
                    + $" {player.playerUsername}: {refusal}");
                return refusal;
            }

            if (held == null)
            {
                held = player.gameObject.AddComponent<PassengerLiftLock>();
            }
            held.BeginOwner(player, ai, liftId);
            return PassengerLiftOwnerRefusal.None;
        }

        // Every other machine mirrors the lift onto the same victim so nearby
        // players do not see a body hanging at its stand position. Purely
        // cosmetic: no input taken, no ownership, no messages sent.
        internal static void Present(PlayerControllerB player, PoltergeistAI ai, int liftId)
        {
            var held = player.GetComponent<PassengerLiftLock>();
            // A lock presenting a different lift or creature is restarted. BeginPresentation
            // releases it first.
            if (held != null && held._active)
            {
                // An owned lift, or one already presenting this same lift,
                // is left as it is.
                if (held._owner || (held._ai == ai && held._liftId == liftId))
                {
                    return;
                }
            }
            if (held == null)
            {
                held = player.gameObject.AddComponent<PassengerLiftLock>();
            }
            held.BeginPresentation(player, ai, liftId);
        }

        // The creature let go of us, or died, or permission moved on.
        internal static void ReleaseFor(PoltergeistAI ai, string reason)
        {
            // Returns with nothing done when no round exists.
            var players = AllPlayers();
            if (players == null)
            {
                return;
            }
            for (int i = 0; i < players.Length; i++)
            {
                var player = players[i];
                var held = player != null
                    ? player.GetComponent<PassengerLiftLock>() : null;
                // Only active locks bound to this creature are released. Locks for other creatures
                // stay as they are.
                if (held != null && held._active && held._ai == ai)
                {
                    held.Release(reason);
                }
            }
        }

        /// <summary>
        /// Releases every lock on every player, whatever its state or creature. Release returns
        /// early on inactive ones after clearing the scene.
        /// </summary>
        internal static void ClearAll()
        {
            var players = AllPlayers();
            if (players == null)
            {
                return;
            }
            for (int i = 0; i < players.Length; i++)
            {
                var player = players[i];
                var held = player != null
                    ? player.GetComponent<PassengerLiftLock>() : null;
                if (held != null)
                {
                    held.Release("round reset");
                }
            }
        }

        static PlayerControllerB[] AllPlayers()
        {
            var round = StartOfRound.Instance;
            return round != null ? round.allPlayerScripts : null;
        }

        static bool IsLocalPlayer(PlayerControllerB player)
        {
            return player != null
                && GameNetworkManager.Instance != null
                && player == GameNetworkManager.Instance.localPlayerController;
        }

        // ---- owner simulation --------------------------------------------

        void BeginOwner(PlayerControllerB player, PoltergeistAI ai, int liftId)
        {
            // Releasing first restores the previous owner's saved flags before new ones are saved.
            // Without it, the lifted flags would be saved as the "original" values.
            if (_active)
            {
                Release("superseded");
            }
            _player = player;
            _ai = ai;
            _liftId = liftId;
            _owner = true;
            _localPlayer = IsLocalPlayer(player);

            // The item is dropped before the controls are taken, while the victim's normal state
            // still applies.
            DropCurrentSlot();
            TakeControls();

            if (_localPlayer)
            {
                HideOwnRenderers();
            }

            // The stand is read after the drop and control changes, right before the lock becomes
            // active.
            _ownerStand = player.transform.position;
            _acceptedAt = Time.time;
            _active = true;
            enabled = true;
        }

        /// <summary>
        /// Presentation saves nothing and changes no flags. Only position and clip layer are
        /// driven, and Release skips the restore steps because _owner is false.
        /// </summary>
        void BeginPresentation(PlayerControllerB player, PoltergeistAI ai, int liftId)
        {
            if (_active)
            {
                Release("superseded");
            }
            _player = player;
            _ai = ai;
            _liftId = liftId;
            _owner = false;
            _localPlayer = false;
            _active = true;
            enabled = true;
        }

        void DropCurrentSlot()
        {
            var victim = _player;
            var held = victim.currentlyHeldObjectServer;
            int slot = victim.currentItemSlot;
            // Facts are gathered before the null check but are used only when something is held.
            var facts = CurrentSlotFacts(victim);
            if (held == null)
            {
                Plugin.Log?.LogInfo("[Passenger] Lift grab: nothing held");
                return;
            }
            // The logged name falls back to the GameObject name when the item has no properties.
            string name = held.itemProperties != null
                ? held.itemProperties.itemName : held.name;
            if (!PassengerLiftPolicy.ShouldDiscardCurrentSlot(in facts))
            {
                Plugin.Log?.LogInfo($"[Passenger] Lift grab: kept slot {slot} {name}"
                    + " (not droppable now)");
                return;
            }
            // Vanilla drop; DestroyObject is false so the object itself is
            // never despawned here.
            victim.DiscardHeldObject(false, null, default, true);
            Plugin.Log?.LogInfo($"[Passenger] Lift grab: dropped slot {slot} {name}");
        }

        /// <summary>
        /// Builds the inputs for the discard decision. A slot value of 50 reads ItemOnlySlot, an
        /// in-range value reads ItemSlots, and anything else counts as an empty slot. For example,
        /// slot 3 with 4 slots compares slots[3] with the held object, while slot 4 gives null, so
        /// SlotHoldsHeldObject is false.
        /// </summary>
        internal static PassengerLiftSlotFacts CurrentSlotFacts(PlayerControllerB player)
        {
            var held = player.currentlyHeldObjectServer;
            int slot = player.currentItemSlot;
            var slots = player.ItemSlots;
            int count = slots != null ? slots.Length : 0;
            var inSlot = slot == 50
                ? player.ItemOnlySlot
                : (slot >= 0 && slot < count) ? slots[slot] : null;
            return new PassengerLiftSlotFacts
            {
                CurrentSlot = slot,
                SlotCount = count,
                HoldingObject = player.isHoldingObject,
                HeldObjectPresent = held != null,
                SlotHoldsHeldObject = held != null && inSlot == held,
                HeldObjectSpawned = held != null && held.IsSpawned,
                Grabbing = player.isGrabbingObjectAnimation,
            };
        }

        void TakeControls()
        {
            var victim = _player;
            // The values are saved before ApplyControlFlags overwrites them. Changing this order
            // would make RestoreControls write back the lifted flags.
            _savedInSpecialInteractAnimation = victim.inSpecialInteractAnimation;
            _savedSnapToServerPosition = victim.snapToServerPosition;
            _savedDisableInteract = victim.disableInteract;
            _savedDisableSyncInAnimation = victim.disableSyncInAnimation;
            _savedFreeRotationInInteractAnimation =
                victim.freeRotationInInteractAnimation;

            ApplyControlFlags();
            // Acquire may fail. The result is kept so a failed acquire is not later released.
            _inputLocked = PlayerInputLock.Acquire(victim, InputLockHolder);

            // Nothing the victim was doing outlives the grab, and no leftover
            // gravity resumes when the creature lets go.
            victim.CancelSpecialTriggerAnimations();
            if (victim.performingEmote)
            {
                victim.StopPerformingEmoteServerRpc();
            }
            victim.ResetFallGravity();
        }

        /// <summary>
        /// Called on grab and again on every owner tick, so any other code that clears these flags
        /// during the lift is overwritten the next frame.
        /// </summary>
        void ApplyControlFlags()
        {
            _player.inSpecialInteractAnimation = true;
            _player.disableInteract = true;
            // Owner-only: remote transform sync would fight the local lift.
            _player.disableSyncInAnimation = true;
            _player.snapToServerPosition = false;
            _player.freeRotationInInteractAnimation = true;
        }

        void RestoreControls(PlayerControllerB player)
        {
            player.inSpecialInteractAnimation = _savedInSpecialInteractAnimation;
            player.snapToServerPosition = _savedSnapToServerPosition;
            player.disableInteract = _savedDisableInteract;
            player.disableSyncInAnimation = _savedDisableSyncInAnimation;
            player.freeRotationInInteractAnimation =
                _savedFreeRotationInInteractAnimation;
            // The input lock is released only if it was acquired, and the flag is cleared either
            // way so a second call does nothing.
            if (_inputLocked)
            {
                PlayerInputLock.Release(player, InputLockHolder);
            }
            _inputLocked = false;
        }

        void LateUpdate()
        {
            // An inactive lock turns itself off, so LateUpdate stops running until a Begin call
            // enables it again.
            if (!_active)
            {
                enabled = false;
                return;
            }
            try
            {
                if (_owner)
                {
                    TickOwner();
                }
                else
                {
                    TickPresentation();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the lift through Release, so a failing tick cannot leave the
                // victim with their controls taken.
                Plugin.Log?.LogError($"[Passenger] Lift lock: {ex}");
                Release("error");
            }
        }

        void TickOwner()
        {
            var victim = _player;
            // Checks run from the creature down to the player, and each one ends the lift with its
            // own reason.
            if (victim == null || _ai == null || _ai.isEnemyDead)
            {
                Release("creature gone");
                return;
            }
            if (victim.isPlayerDead)
            {
                Release("died");
                return;
            }
            if (!victim.isPlayerControlled)
            {
                Release("lost control");
                return;
            }

            var net = _ai.LiftState;
            var phase = (PassengerLiftPhase)net.Phase;
            // The reason names the network end reason only when this same lift reached Dropped.
            // Any other forced release is logged as superseded.
            if (PassengerLiftPolicy.OwnerMustRelease(_liftId, net.LiftId, phase))
            {
                Release(net.LiftId == _liftId
                    && phase == PassengerLiftPhase.Dropped
                        ? ((PassengerLiftEndReason)net.EndReason).ToString()
                        : "superseded");
                return;
            }

            bool liftActive = net.LiftId == _liftId
                && phase == PassengerLiftPhase.Lifting;
            float elapsed = 0f;
            Vector3 position;

            if (liftActive)
            {
                // Elapsed time comes from the creature's clock minus the shared start time, not
                // from local Time. The owner and presenters therefore read the same point on the
                // lift curve.
                elapsed = (float)(_ai.LiftClock - net.StartTime);
                if (PassengerLiftPolicy.OwnerShouldSelfRelease(
                    elapsed, net.HoldSeconds))
                {
                    // Owner-side backstop: a stale network state does not
                    // hold the victim past the recorded lift length.
                    Release("self-release");
                    return;
                }
                position = LiftedPosition(net, elapsed);
            }
            else
            {
                // Accepted but not lifting yet: keep them standing, controls
                // held, until the creature commits to a throw or lets go.
                if (Time.time - _acceptedAt > 2.5f)
                {
                    Release("accept unanswered");
                    return;
                }
                position = _ownerStand;
            }

            // The flags, input lock and hidden renderers are renewed every tick, in case other
            // code changed them since the last frame.
            ApplyControlFlags();
            if (_inputLocked)
            {
                PlayerInputLock.Acquire(victim, InputLockHolder);
            }
            if (_localPlayer)
            {
                HideOwnRenderers();
            }

            victim.transform.position = position;
            if (_localPlayer)
            {
                // Only the local victim writes its network position and clears fall gravity. This
                // keeps synced position and stored fall speed in step with the forced position.
                victim.serverPlayerPosition = victim.transform.localPosition;
                victim.ResetFallGravity();
            }

            if (liftActive)
            {
                // The clip layer runs on the owner whether or not it is local. The scene runs only
                // for the local victim.
                TickClip(elapsed);
                if (_localPlayer)
                {
                    TickScene(elapsed, net.HoldSeconds);
                }
            }
        }

        void TickPresentation()
        {
            var victim = _player;
            if (victim == null || _ai == null || _ai.isEnemyDead)
            {
                Release("creature gone");
                return;
            }
            var net = _ai.LiftState;
            // A presenter never takes controls. Any mismatch of lift id, a death, a loss of
            // control or a policy view other than Lifted ends the mirror.
            float elapsed = (float)(_ai.LiftClock - net.StartTime);
            if (net.LiftId != _liftId
                || victim.isPlayerDead
                || !victim.isPlayerControlled
                || PassengerLiftPolicy.ViewFor(
                    (PassengerLiftPhase)net.Phase, elapsed,
                    net.HoldSeconds) != PassengerLiftLocalView.Lifted)
            {
                Release("view ended");
                return;
            }
            victim.transform.position = LiftedPosition(net, elapsed);
            TickClip(elapsed);
        }

        /// <summary>
        /// Builds the body position from shared state alone: the stand position, the policy height
        /// for elapsed and peak, and shake offsets. Owner and presenters use the same computation.
        /// </summary>
        static Vector3 LiftedPosition(PoltergeistAI.PassengerLiftNet state,
            float elapsed)
        {
            PassengerLiftPolicy.ShakeAt(elapsed, state.HoldSeconds, state.LiftId,
                out var sx, out var bob, out var sz);
            return state.StandPosition + new Vector3(sx,
                PassengerLiftPolicy.HeightAt(elapsed, state.Peak) + bob, sz);
        }

        void TickClip(float elapsed)
        {
            if (!_clipTried)
            {
                _clipTried = true;
                _clip = PassengerVictimClipLayer.TryCreate(_player);
            }
            if (_clip != null)
            {
                // Clip progress ramps over 1.4 s and then stays at 1. For example, elapsed 0.7
                // gives 0.5, and elapsed 2.0 clamps to 1.
                _clip.Tick(Mathf.Clamp01(elapsed / 1.4f));
            }
        }

        void TickScene(float elapsed, float holdSeconds)
        {
            // Begin runs once per lift, on the first lifting tick. After that only Tick runs until
            // Release clears _sceneTried.
            if (!_sceneTried)
            {
                _sceneTried = true;
                // Started once the lift is actually on screen.
                _scene.Begin(_player, elapsed, holdSeconds);
            }
            _scene.Tick(elapsed, holdSeconds);
        }

        // Renderer changes are visual state: safe on the local player, never
        // replicated. Other machines see the mirrored body.
        void HideOwnRenderers()
        {
            var arms = _player.thisPlayerModelArms;
            if (arms != null)
            {
                // The original state is saved only on the first hide. The repeated per-tick calls
                // therefore cannot save the already-hidden state.
                if (!_armsHidden)
                {
                    _armsHidden = true;
                    _savedArmsEnabled = arms.enabled;
                }
                if (arms.enabled)
                {
                    arms.enabled = false;
                }
            }
            var body = _player.thisPlayerModel;
            if (body != null)
            {
                if (!_bodyHidden)
                {
                    _bodyHidden = true;
                    _savedBodyShadows = body.shadowCastingMode;
                }
                // The body is switched to shadows only, so the local view no longer shows it but
                // it still casts a shadow.
                if (body.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                {
                    body.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }
        }

        void RestoreOwnRenderers(PlayerControllerB player)
        {
            // The saved values are written back only for a living, controlled local player. The
            // hidden markers are cleared in every case, so a later lift saves fresh values.
            bool usable = !player.isPlayerDead
                && player.isPlayerControlled
                && IsLocalPlayer(player);
            if (_armsHidden && usable && player.thisPlayerModelArms != null)
            {
                player.thisPlayerModelArms.enabled = _savedArmsEnabled;
            }
            if (_bodyHidden && usable && player.thisPlayerModel != null)
            {
                player.thisPlayerModel.shadowCastingMode = _savedBodyShadows;
            }
            _armsHidden = false;
            _bodyHidden = false;
        }

        void Release(string reason)
        {
            // The scene is released before the active check, so calls on an inactive lock (from
            // ClearAll or a second Release) still clean it up.
            _scene.Release();
            _sceneTried = false;

            if (!_active)
            {
                return;
            }
            // _active is cleared early. The OnDisable triggered by enabled = false at the end
            // calls Release again, and that call stops at the check above.
            _active = false;

            var victim = _player;
            bool owner = _owner;
            if (owner && victim != null)
            {
                RestoreControls(victim);
                RestoreOwnRenderers(victim);
            }
            if (_clip != null)
            {
                _clip.Destroy();
                _clip = null;
            }
            _clipTried = false;

            if (owner && victim != null)
            {
                if (_localPlayer)
                {
                    victim.serverPlayerPosition = victim.transform.localPosition;
                    // Vanilla airborne logic resumes here: no stored downward
                    // velocity survives the release.
                    victim.ResetFallGravity();
                }
                // The logged height is the current y minus the stand y, with two decimals. For
                // example, 1.234 m above the stand prints as 1.23 m.
                Plugin.Log?.LogInfo($"[Passenger] Lift release {reason} at"
                    + $" {victim.transform.position.y - _ownerStand.y:F2} m;"
                    + " vanilla gravity resumes");
            }
            else if (Plugin.ModConfig != null && Plugin.ModConfig.DebugLogs.Value)
            {
                Plugin.Log?.LogInfo("[Passenger] Lift presentation ended: " + reason);
            }

            // The owner, local and creature fields are cleared, so ReleaseFor and later ticks no
            // longer match this lock to the creature. _liftId is left as it was.
            _owner = false;
            _localPlayer = false;
            _ai = null;
            enabled = false;
        }

        /// <summary>
        /// The teleport listener lives only while the component is enabled, which matches the span
        /// of an active lift.
        /// </summary>
        void OnEnable()
        {
            var round = StartOfRound.Instance;
            if (round != null && round.playerTeleportedEvent != null)
            {
                round.playerTeleportedEvent.AddListener(OnPlayerTeleported);
            }
        }

        void OnDisable()
        {
            var round = StartOfRound.Instance;
            if (round != null && round.playerTeleportedEvent != null)
            {
                round.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);
            }
            // Disabling the component from outside also ends any lift in progress.
            Release("disabled");
        }

        void OnDestroy()
        {
            Release("destroyed");
        }

        void OnPlayerTeleported(PlayerControllerB player)
        {
            if (!_active || player == null || player != _player)
            {
                return;
            }
            // The round moved this body: the lift is released and, on the
            // owner, the creature is told about it.
            bool owner = _owner;
            var ai = _ai;
            int liftId = _liftId;
            Release("teleported");
            if (owner && ai != null)
            {
                // The creature is told only after the local release, and only from the owner path.
                ai.ReportLiftTeleportedLocal(liftId);
            }
        }
    }

    /// <summary>
    /// Plain data pair of vanish and materialize durations in seconds, stored as given.
    /// </summary>
    internal readonly struct PassengerLiftEntryPlan
    {
        public readonly float VanishSeconds;
        public readonly float MaterializeSeconds;

        public PassengerLiftEntryPlan(float vanishSeconds, float materializeSeconds)
        {
            VanishSeconds = vanishSeconds;
            MaterializeSeconds = materializeSeconds;
        }
    }

    /// <summary>
    /// Plain data: whether the view is at the entry point, a fade value, and whether the entry has
    /// finished.
    /// </summary>
    internal readonly struct PassengerLiftEntryView
    {
        public readonly bool AtEntry;
        public readonly float Fade;
        public readonly bool Done;

        public PassengerLiftEntryView(bool atEntry, float fade, bool done)
        {
            AtEntry = atEntry;
            Fade = fade;
            Done = done;
        }
    }

    /// <summary>
    /// Plain data of the hold offsets and rise amounts, stored exactly as passed.
    /// </summary>
    internal readonly struct PassengerLiftHold
    {
        public readonly float Behind;
        public readonly float Side;
        public readonly float PelvisBelowChest;
        public readonly float ChestRise;
        public readonly float PelvisRise;

        public PassengerLiftHold(float behind, float side, float pelvisBelowChest,
            float chestRise, float pelvisRise)
        {
            Behind = behind;
            Side = side;
            PelvisBelowChest = pelvisBelowChest;
            ChestRise = chestRise;
            PelvisRise = pelvisRise;
        }
    }

    // Reports missing clips a single time until the round is reset.
    internal struct PassengerLiftClipLog
    {
        /// <summary>
        /// Being a mutable struct, this flag persists only when ShouldLog is called on the stored
        /// field itself, not on a copy.
        /// </summary>
        bool _logged;

        internal bool ShouldLog(PassengerLiftClips available)
        {
            // Gives true once, on the first call that finds any clip missing. Calls after that
            // give false until ResetRound.
            if (_logged || PassengerLiftPolicy.MissingClips(available)
                == PassengerLiftClips.None)
            {
                return false;
            }
            _logged = true;
            return true;
        }

        internal void ResetRound()
        {
            _logged = false;
        }
    }
}
