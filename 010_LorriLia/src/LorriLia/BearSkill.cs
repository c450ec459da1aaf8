/*
 * Runs the Bear's freeze-and-teleport behaviour on the host, tick by tick. Each HostTick asks
 * BearRules whether the target currently freezes it, using the target's flashlight and gaze facts
 * and the distance from the target's camera to the toy's body centre. Staying frozen until
 * _deadline passes triggers TryTeleport, which drops the target, ends alerts, restores speed and
 * moves the toy. Every unfrozen tick pushes _deadline forward again. SetPhase mirrors the phase
 * into the synced skill state, and the gait overrides hold the toy still on the idle clip while
 * frozen.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorriLia
{
    /// The Bear's skill: it freezes while its target shines a flashlight at it and looks at it,
    /// and while frozen it teleports to a point 66.7 metres from its target after a delay
    /// that depends on the difficulty.
    /// The core logic is in BearRules.
    internal sealed class BearSkill : ToyZombieSkill
    {
        private const string NoTeleportPointWarning = "[Toy Zombie] The Bear found no point 66.7 m from its target to teleport to; it stays frozen and tries again.";

        /// <summary>
        /// Either None or Frozen; it is changed through SetPhase so that the synced skill byte
        /// stays equal to it.
        /// </summary>
        private BearState _phase;
        /// <summary>
        /// Time at which a continuous freeze ends in a teleport; it is reset to now plus the delay
        /// on every tick the Bear is not frozen.
        /// </summary>
        private float _deadline;
        /// <summary>
        /// End of the one-second window after a teleport; it is passed to BearRules.IsFrozen and
        /// keeps MayCatch false until it passes.
        /// </summary>
        private float _blockUntil;
        /// <summary>
        /// Agent speed captured on entering Frozen, so that Unfreeze can give it back.
        /// </summary>
        private float _speedBeforeFreeze;

        public override void Reset()
        {
            _phase = BearState.None;
            _blockUntil = 0f;
            _speedBeforeFreeze = 0;
            // Only the server arms the deadline, because only HostTick reads it.
            _deadline = Toy.IsServer ? Time.time + TeleportDelay() : 0f;
        }

        public override bool HostTick(float dt)
        {
            float now = Time.time;
            PlayerControllerB target = Toy.Target;
            // The && short-circuits, so the target's facts and camera are read only for a chase
            // state and a target that HostMayTarget accepts.
            var freezer = IsChaseState(Toy.State) && Toy.HostMayTarget(target);
            var frozen = freezer && BearRules.IsFrozen(
                Plugin.ModConfig.BearSkillEnabled.Value,
                now < _blockUntil,
                Toy.FactsFor(target).FlashlightOn,
                Toy.FactsFor(target).LookingAtToy,
                Vector3.Distance(target.gameplayCamera.transform.position, ToyCentre()));
            // Any lapse restarts the countdown. With a 5 s delay, a freeze broken at 4.9 s needs
            // another full 5 s of freezing before it teleports.
            if (!frozen)
            {
                if (_phase == BearState.Frozen) Unfreeze();
                _deadline = now + TeleportDelay();
                return false;
            }
            // Freeze runs only on the transition into Frozen; calling it again would save the
            // already-zeroed speed.
            if (_phase != BearState.Frozen) Freeze();
            // Returns true only on the tick a teleport actually happens.
            return BearRules.TeleportDue(true, now, _deadline) && TryTeleport(target);
        }

        /// <summary>
        /// A newly gained target gets the full delay before it can teleport the Bear.
        /// </summary>
        public override void OnTargetGained(PlayerControllerB player) => _deadline = Time.time + TeleportDelay();

        /// <summary>
        /// Blocks catching for the same one-second window after a teleport that blocks freezing.
        /// </summary>
        public override bool MayCatch(PlayerControllerB victim) => Time.time >= _blockUntil;
        public override bool OwnsMovement() => BearRules.OwnsMovement(_phase);

        public override void OnDied()
        {
            // On death the Frozen phase is dropped without restoring the saved speed.
            if (_phase == BearState.Frozen) SetPhase(BearState.None);
            _blockUntil = 0f;
        }

        public override void OnClipEvent(string name)
        {
            // Only footstep clip events matter, and only for a living, player-controlled local
            // player within the range BearRules.FootstepShakes accepts.
            if (name != "Footstep") return;
            var networkManager = GameNetworkManager.Instance;
            var local = networkManager != null ? networkManager.localPlayerController : null;
            if (!Counts(local)) return;
            if (!BearRules.FootstepShakes(Vector3.Distance(local.transform.position, Toy.transform.position))) return;
            ToyZombieLocalEffects.ScreenShake(ToyShake.Big);
        }

        /// <summary>
        /// While frozen these overrides keep any proposed gait at zero speed on the idle clip.
        /// </summary>
        public override float GaitSpeed(ToyGait gait, float proposed) => _phase == BearState.Frozen ? 0f : proposed;
        public override string GaitClip(ToyGait gait, string proposed) => _phase == BearState.Frozen ? "idle" : proposed;

        private void Freeze()
        {
            // Falls back to 0 when the toy has no agent.
            _speedBeforeFreeze = Toy.agent != null ? Toy.agent.speed : 0f;
            Toy.HostSetMoveSpeed(0f);
            Toy.HostPlayClip("idle", 1f, 0.1f);
            SetPhase(BearState.Frozen);
        }

        private void Unfreeze()
        {
            // Speed is restored only in a chase state, so it is never set for other states.
            if (IsChaseState(Toy.State))
                Toy.HostSetMoveSpeed(_speedBeforeFreeze);
            SetPhase(BearState.None);
        }

        private bool TryTeleport(PlayerControllerB target)
        {
            // The deadline has already passed, so a failed search is simply retried on the next
            // frozen tick.
            if (!HideSpots.TryFindPointNear(target, 66.675f, out Vector3 destination))
            {
                Plugin.WarningOnce("bear-teleport-point", NoTeleportPointWarning);
                return false; // stays Frozen while no point has been found
            }
            // The block starts before anything else so that the next tick cannot freeze the Bear
            // again at its new spot.
            _blockUntil = Time.time + 1f;
            // The fade goes to the targetable player closest to the Bear's old position, whoever
            // the target was.
            PlayerControllerB fadeTarget = ClosestTargetablePlayer();
            if (fadeTarget != null) Toy.HostScreenFade(fadeTarget, 0f, 0.1f, 0.3f);
            Toy.HostSetTarget(null, "teleported away");
            Toy.HostClearMarks();
            EndAlerts();
            // Unfreeze runs before the teleport so the Bear arrives with its pre-freeze speed and
            // the None phase.
            Unfreeze();
            Toy.HostTeleport(destination, Toy.transform.eulerAngles.y);
            return true;
        }

        private void EndAlerts()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
                if (players[i] != null) Toy.HostEndAlert(players[i]);
        }

        /// <summary>
        /// Compares squared distances to skip square roots; returns null when no player passes
        /// HostMayTarget.
        /// </summary>
        private PlayerControllerB ClosestTargetablePlayer()
        {
            Vector3 position = Toy.transform.position;
            PlayerControllerB best = null;
            float bestDistance = float.PositiveInfinity;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB candidate = players[i];
                if (!Toy.HostMayTarget(candidate)) continue;
                float distance = (candidate.transform.position - position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private float TeleportDelay() => BearRules.TeleportDelaySeconds(Plugin.ModConfig.BearDifficulty.Value);

        private void SetPhase(BearState phase)
        {
            _phase = phase;
            // Sends the phase to the other peers as a byte skill state.
            Toy.HostSetSkillState((byte)phase);
        }

        /// <summary>
        /// World-space centre of the body bounds, or the toy's root position when there are no
        /// visual bounds.
        /// </summary>
        private Vector3 ToyCentre()
        {
            var visual = Toy.Visual;
            var body = visual != null ? visual.BodyBounds : null;
            return body != null ? body.transform.TransformPoint(body.center) : Toy.transform.position;
        }

        private static bool IsChaseState(ToyState state) =>
            state == ToyState.Roaming || state == ToyState.Investigating || state == ToyState.Chasing;

        private static bool Counts(PlayerControllerB player) =>
            player != null && player.isPlayerControlled && !player.isPlayerDead;
    }
}
