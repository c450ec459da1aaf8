/*
 * Places a held player's body at a socket every frame, blending in from its starting pose over 0.2
 * seconds. An owner must call Present each frame; if calls stop or the owner is destroyed,
 * LateUpdate ends the presentation. Ending it only clears state and does not move the player back.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace DalteBex.World
{
    [DisallowMultipleComponent]
    public sealed class ModerVictimPresentation : MonoBehaviour
    {
        private const float BlendSeconds = 0.2f;
        private const float FallbackHipsHeight = 0.9f;

        private PlayerControllerB _player;
        private MonoBehaviour _owner;
        private bool _active;
        private int _lastPresentFrame;
        private Vector3 _hipsOffset;
        private float _blendStartTime;
        private Vector3 _blendFromPosition;
        private Quaternion _blendFromRotation;

        internal static ModerVictimPresentation For(PlayerControllerB player)
        {
            ModerVictimPresentation presentation = player.GetComponent<ModerVictimPresentation>();
            return presentation != null ? presentation : player.gameObject.AddComponent<ModerVictimPresentation>();
        }

        internal void Present(MonoBehaviour owner, PlayerControllerB player, Transform socket, float yaw)
        {
            if (owner == null || player == null || socket == null) return;
            // A different owner or player restarts the blend from the current pose.
            if (_active && (player != _player || owner != _owner)) Restore();
            if (!_active) Begin(owner, player);

            _lastPresentFrame = Time.frameCount;
            Transform transform = _player.transform;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            // The stored hips offset is rotated by yaw and subtracted, so the hips rather than the
            // root land on the socket; with the fallback offset (0, 0.9, 0) the root sits 0.9
            // below the socket. The blend is SmoothStep of elapsed time over 0.2: 0.5 at 0.1 s,
            // and 1 from 0.2 s on.
            Vector3 target = socket.position - rotation * _hipsOffset;
            float blend = Mathf.SmoothStep(0f, 1f, (Time.time - _blendStartTime) / BlendSeconds);
            transform.SetPositionAndRotation(Vector3.Lerp(_blendFromPosition, target, blend), Quaternion.Slerp(_blendFromRotation, rotation, blend));
        }

        internal void Release(MonoBehaviour owner)
        {
            if (_active && owner == _owner) Restore();
        }

        private void LateUpdate()
        {
            if (!_active) return;
            // Ends once two frames pass with no Present call; a last call at frame 10 ends it at
            // frame 12.
            if (_owner == null || Time.frameCount - _lastPresentFrame > 1) Restore();
        }

        private void OnDisable()
        {
            Restore();
        }

        private void Begin(MonoBehaviour owner, PlayerControllerB player)
        {
            _player = player;
            _owner = owner;
            _active = true;

            Transform transform = player.transform;
            Transform hips = player.lowerSpine;
            // The hips offset is kept in the player's local space; without a lowerSpine it falls
            // back to 0.9 straight up.
            _hipsOffset = hips != null ? Quaternion.Inverse(transform.rotation) * (hips.position - transform.position) : Vector3.up * FallbackHipsHeight;
            _blendFromPosition = transform.position;
            _blendFromRotation = transform.rotation;
            _blendStartTime = Time.time;
        }

        private void Restore()
        {
            _active = false;
            _owner = null;
        }
    }
}
