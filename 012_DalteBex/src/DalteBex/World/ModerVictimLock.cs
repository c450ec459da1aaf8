/*
 * Pins a player in a Moder's grip. While holding, each LateUpdate checks that the hold is still
 * valid, re-applies interaction and animation flags, and has ModerVictimPresentation place the
 * body at the AI's victim socket. Flags are changed and input locked only when the held player is
 * the local one, and their prior values are saved so release can put them back. The hold ends when
 * the AI no longer holds the player, the player dies or stops being controlled, the player is
 * teleported, or the component is disabled or destroyed.
 */
using GameNetcodeStuff;
using UnityEngine;
using DalteBex.AI;
using ObnoTec.Shared;

namespace DalteBex.World
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class ModerVictimLock : MonoBehaviour
    {
        private const string InputLockHolder = "DalteBex";

        private PlayerControllerB _player;
        private ModerAI _ai;
        private bool _holding;
        private bool _controlsApplied;
        private bool _inputLocked;
        private bool _savedInSpecialInteractAnimation;
        private bool _savedSnapToServerPosition;
        private bool _savedDisableInteract;
        private bool _savedDisableSyncInAnimation;
        private EnemyAI _savedInAnimationWithEnemy;
        private ModerVictimPresentation _presentation;

        /// <summary>
        /// Reuses a lock already on the player or adds one; a new hold ends any earlier hold first.
        /// </summary>
        internal static void Hold(PlayerControllerB player, ModerAI ai)
        {
            if (player == null || ai == null) return;

            ModerVictimLock holdLock = player.GetComponent<ModerVictimLock>();
            if (holdLock == null) holdLock = player.gameObject.AddComponent<ModerVictimLock>();
            holdLock.Configure(player, ai);
        }

        /// <summary>
        /// Only a hold started by this same AI is ended; a call from another AI is ignored.
        /// </summary>
        internal static void Release(PlayerControllerB player, ModerAI ai)
        {
            if (player == null) return;

            ModerVictimLock holdLock = player.GetComponent<ModerVictimLock>();
            if (holdLock != null && holdLock._holding && holdLock._ai == ai)
                holdLock.ReleaseNow();
        }

        private void Configure(PlayerControllerB player, ModerAI ai)
        {
            if (_holding) ReleaseNow();

            _player = player;
            _ai = ai;
            _holding = true;
            // Enabling triggers OnEnable, which subscribes to teleport events.
            enabled = true;

            // For a player who is not local, the body is only positioned and the controls are left
            // alone.
            if (VictimRpc.IsVictimLocal(player)) ApplyLocalControls();
        }

        private void LateUpdate()
        {
            if (!_holding)
            {
                enabled = false;
                return;
            }

            if (_player == null || _ai == null || !_ai.IsHolding(_player) || _player.isPlayerDead || !_player.isPlayerControlled)
            {
                ReleaseNow();
                return;
            }

            // The flags are written every frame, not once, so any change made to them during the
            // hold is overwritten.
            if (_controlsApplied)
            {
                _player.inSpecialInteractAnimation = true;
                _player.snapToServerPosition = false;
                _player.disableInteract = true;
                _player.disableSyncInAnimation = true;
                _player.inAnimationWithEnemy = _ai;
                if (_inputLocked) PlayerInputLock.Acquire(_player, InputLockHolder);
            }

            if (_presentation == null) _presentation = ModerVictimPresentation.For(_player);
            _presentation.Present(this, _player, _ai.VictimSocket, _ai.VictimYaw);

            // After the presentation moves the transform, the server position is set to match it
            // and fall gravity is reset.
            if (_controlsApplied)
            {
                _player.serverPlayerPosition = transform.localPosition;
                _player.ResetFallGravity();
            }
        }

        /// <summary>
        /// _holding is cleared before enabled is set false, so the OnDisable that follows does not
        /// call ReleaseNow a second time.
        /// </summary>
        private void ReleaseNow()
        {
            if (_presentation != null) _presentation.Release(this);
            RestoreLocalControls();
            _holding = false;
            _ai = null;
            enabled = false;
        }

        private void OnEnable()
        {
            StartOfRound winningRound = StartOfRound.Instance;
            if (winningRound != null && winningRound.playerTeleportedEvent != null)
                winningRound.playerTeleportedEvent.AddListener(OnPlayerTeleported);
        }

        private void OnDisable()
        {
            StartOfRound winningRound = StartOfRound.Instance;
            if (winningRound != null && winningRound.playerTeleportedEvent != null)
                winningRound.playerTeleportedEvent.RemoveListener(OnPlayerTeleported);

            if (_holding) ReleaseNow();
        }

        /// <summary>
        /// Reacts only where controls were applied, that is on the local victim. The AI is captured
        /// before ReleaseNow nulls _ai, then asked to drop the player.
        /// </summary>
        private void OnPlayerTeleported(PlayerControllerB player)
        {
            if (!_holding || !_controlsApplied || player == null || player != _player) return;

            ModerAI rescuingAi = _ai;
            ReleaseNow();
            if (rescuingAi != null) rescuingAi.RequestReleaseHeld(player);
        }

        private void OnDestroy()
        {
            if (_holding) ReleaseNow();
        }

        private void ApplyLocalControls()
        {
            _player.CancelSpecialTriggerAnimations();
            if (_player.performingEmote) _player.StopPerformingEmoteServerRpc();

            _savedInSpecialInteractAnimation = _player.inSpecialInteractAnimation;
            _savedSnapToServerPosition = _player.snapToServerPosition;
            _savedDisableInteract = _player.disableInteract;
            _savedDisableSyncInAnimation = _player.disableSyncInAnimation;
            _savedInAnimationWithEnemy = _player.inAnimationWithEnemy;

            _controlsApplied = true;
            _inputLocked = PlayerInputLock.Acquire(_player, InputLockHolder);
        }

        /// <summary>
        /// Puts the saved values back. inAnimationWithEnemy is restored only while it still points
        /// at this AI, so a value set since then is kept. Input is released only if Acquire
        /// reported success.
        /// </summary>
        private void RestoreLocalControls()
        {
            if (!_controlsApplied || _player == null)
            {
                _controlsApplied = false;
                _inputLocked = false;
                return;
            }

            _player.inSpecialInteractAnimation = _savedInSpecialInteractAnimation;
            _player.snapToServerPosition = _savedSnapToServerPosition;
            _player.disableInteract = _savedDisableInteract;
            _player.disableSyncInAnimation = _savedDisableSyncInAnimation;
            if (_player.inAnimationWithEnemy == _ai) _player.inAnimationWithEnemy = _savedInAnimationWithEnemy;

            if (_inputLocked) PlayerInputLock.Release(_player, InputLockHolder);
            _player.serverPlayerPosition = transform.localPosition;
            _player.ResetFallGravity();
            _controlsApplied = false;
            _inputLocked = false;
        }
    }
}
