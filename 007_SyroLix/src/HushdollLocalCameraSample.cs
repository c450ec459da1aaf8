/*
 * Keeps one static copy of the local player's gameplay camera transform. It is refreshed at most
 * once per frame, by whichever instance updates first, and handed out only to callers asking about
 * the same player. The high execution order makes the sample run after default-order components'
 * Update in that frame.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SyroLix
{
    /// <summary>
    /// Samples the local player's gameplay camera once per frame, late in the
    /// Update order.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    internal sealed class HushdollLocalCameraSample : MonoBehaviour
    {
        /// <summary>
        /// These fields are static, so all instances share one sample; _attemptFrame stops a second
        /// instance from resampling in the same frame.
        /// </summary>
        private static int _attemptFrame = int.MinValue;
        private static PlayerControllerB _player;
        private static int _sampleFrame = int.MinValue;
        private static Vector3 _position;
        private static Quaternion _rotation = Quaternion.identity;
        private static Vector3 _localPosition;

        internal static bool TryGetFresh(PlayerControllerB player, out Vector3 position,
            out Quaternion rotation)
        {
            // The out values are filled even on failure, so only the return value says whether
            // they can be used.
            position = _position;
            rotation = _rotation;
            return SampleIsOf(player)
                && HushdollPerception.LocalCameraSampleFresh(_sampleFrame, Time.frameCount);
        }

        /// <summary>
        /// Succeeds only with a sample taken this frame. Never use a stale value
        /// for a correction.
        /// </summary>
        internal static bool TryGetThisFrameLocalPosition(PlayerControllerB player,
            out Vector3 localPosition)
        {
            localPosition = _localPosition;
            return SampleIsOf(player) && _sampleFrame == Time.frameCount;
        }

        private void Update()
        {
            int frame = Time.frameCount;
            if (_attemptFrame == frame)
                return;
            _attemptFrame = frame;

            var player = CreepyDollAI.StrictLocalPlayer();
            var camera = player != null ? player.gameplayCamera : null;
            if (camera == null)
            {
                Clear();
                return;
            }
            var transform = camera.transform;
            _player = player;
            _sampleFrame = frame;
            _position = transform.position;
            _rotation = transform.rotation;
            _localPosition = transform.localPosition;
        }

        /// <summary>
        /// A destroyed player compares equal to null under Unity's equality, and that case drops
        /// the stored sample.
        /// </summary>
        private static bool SampleIsOf(PlayerControllerB player)
        {
            if (_player == null)
            {
                Clear();
                return false;
            }
            return player != null && player == _player;
        }

        private static void Clear()
        {
            _player = null;
            _sampleFrame = int.MinValue;
        }
    }
}
