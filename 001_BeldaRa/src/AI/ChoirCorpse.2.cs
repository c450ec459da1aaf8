/*
 * Ties a dead player's body to a mount transform for one capture, identified by a capture number.
 * Drive is called each frame: it attaches an eligible body once, then places the mount from the
 * victim's pose, blending from the limb's old place when it starts far away. Finish, Abort or a
 * new capture number end the tie by releasing (detach and deactivate), dropping (detach only) or
 * losing (forget without touching) the body, and a capture that has ended never reattaches. When
 * the body does not exist yet at Finish, Settle hides it once it appears.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace BeldaRa.AI
{
    /// <summary>
    /// Outcome of a call. None is returned for ordinary frames and for calls that had nothing to
    /// do.
    /// </summary>
    public enum ChoirCorpseStep
    {
        None,
        Attached,
        Released,
        Dropped,
        Lost,
        Hidden
    }

    internal sealed class ChoirCorpse
    {
        /// <summary>
        /// Index into bodyParts of the limb tied to the mount. Attachable requires at least
        /// LimbIndex + 1 parts.
        /// </summary>
        internal const int LimbIndex = 5;
        /// <summary>
        /// Height added, in the body transform's frame, to the limb's recorded offset.
        /// </summary>
        internal const float RagdollLift = 1.32f;
        /// <summary>
        /// The attach blend runs only when the limb starts more than SnapDistance from its target
        /// and devour elapsed time is below LerpEndSeconds. Otherwise the mount snaps at once.
        /// </summary>
        internal const float SnapDistance = 0.5f;
        internal const float LerpEndSeconds = 0.26666668f;

        private readonly Transform _mount;
        private DeadBodyInfo _body;
        private PlayerControllerB _player;
        private bool _managing;
        /// <summary>
        /// The capture number this state belongs to. It is 0 until the first call, and Abort uses
        /// that to decide whether to close.
        /// </summary>
        private uint _capture;
        /// <summary>
        /// Set once the capture ends or its body is forgotten. Drive and Finish then do nothing
        /// until a new capture number arrives.
        /// </summary>
        private bool _closed;
        private bool _hideOnArrival;
        /// <summary>
        /// The limb's pose in the body transform's frame, recorded at attach. The _from fields hold
        /// its world pose and elapsed time at attach, where the blend starts.
        /// </summary>
        private Vector3 _limbPosition;
        private Quaternion _limbRotation = Quaternion.identity;
        private Vector3 _fromPosition;
        private Quaternion _fromRotation = Quaternion.identity;
        private float _fromElapsed;
        private bool _lerp;

        internal ChoirCorpse(Transform mount)
        {
            _mount = mount;
        }

        internal bool Managing { get { return _managing; } }
        /// <summary>
        /// Returns null unless the body is managed, so callers never see a body this instance has
        /// let go.
        /// </summary>
        internal DeadBodyInfo Body { get { return _managing ? _body : null; } }
        internal Transform Mount { get { return _mount; } }
        internal bool HidesOnArrival { get { return _hideOnArrival; } }
        /// <summary>
        /// Distance from the limb's position at attach time to its rigid target.
        /// Zero until Attached.
        /// </summary>
        internal float AttachDistance { get; private set; }
        /// <summary>True while the attach blend is running.</summary>
        internal bool Lerping { get { return _lerp; } }

        internal static bool Attachable(PlayerControllerB player)
        {
            if (player == null || !player.isPlayerDead) return false;
            DeadBodyInfo body = player.deadBody;
            return body != null && !body.deactivated
                && body.gameObject.activeSelf
                && body.attachedTo == null
                && body.bodyParts != null && body.bodyParts.Length > LimbIndex
                && body.bodyParts[LimbIndex] != null;
        }

        /// <summary>
        /// The blend's progress from the attach time to LerpEndSeconds,
        /// clamped to [0, 1]; 1 when attached at or after LerpEndSeconds.
        /// </summary>
        internal static float BlendWeight(float elapsed, float firstSeen)
        {
            if (firstSeen >= ChoirCorpse.LerpEndSeconds) return 1f;
            // For example, attached at 0.1 s, at 0.2 s the weight is 0.1 / 0.1667 = 0.6. Before
            // the attach time it is held at 0.
            return System.Math.Max(0f, System.Math.Min(1f, (elapsed - firstSeen) / (ChoirCorpse.LerpEndSeconds - firstSeen)));
        }

        /// <summary>
        /// One frame of the capture. frameValid false leaves the pose
        /// untouched and does not attach.
        /// </summary>
        internal ChoirCorpseStep Drive(uint capture, PlayerControllerB player, bool frameValid, Vector3 victimPosition, Quaternion victimRotation, float devourElapsed)
        {
            // A new capture number first releases any body still held from the previous capture.
            Begin(capture);
            if (_closed || _mount == null) return ChoirCorpseStep.None;
            if (_managing)
            {
                // If the body was deactivated or taken by another mount, it is forgotten without
                // detaching. A changed player drops the held body and closes the capture, so the
                // new player's body is not attached in this capture.
                if (!Ours()) return Lose();
                if (player != _player) return Drop();
                if (frameValid) Pose(victimPosition, victimRotation, devourElapsed);
                return ChoirCorpseStep.None;
            }
            if (!frameValid || !Attachable(player)) return ChoirCorpseStep.None;
            Attach(player, victimPosition, victimRotation, devourElapsed);
            return ChoirCorpseStep.Attached;
        }

        /// <summary>Re-asserts exact position matching on a managed body.</summary>
        internal ChoirCorpseStep Snap(uint capture)
        {
            Begin(capture);
            if (!_managing) return ChoirCorpseStep.None;
            if (!Ours()) return Lose();
            _body.matchPositionExactly = true;
            return ChoirCorpseStep.None;
        }

        /// <summary>
        /// Ends the capture once: releases or drops a managed body, or hides
        /// the victim's body if it can be attached.
        /// </summary>
        internal ChoirCorpseStep Finish(uint capture, PlayerControllerB player)
        {
            Begin(capture);
            if (_closed) return ChoirCorpseStep.None;
            if (_managing)
            {
                // A still-owned body is released, which deactivates it, unless the player changed.
                // In that case it is only detached and stays visible.
                if (Ours()) return player != _player ? Drop() : Release();
                return Lose();
            }
            // Closing before the hide means no later Drive in this capture can attach.
            _closed = true;
            if (Attachable(player))
            {
                return Hide(player.deadBody);
            }
            // The body may not exist yet: hide it once, when it arrives.
            _hideOnArrival = player != null && (!player.isPlayerDead || player.deadBody == null);
            return ChoirCorpseStep.None;
        }

        /// <summary>One frame while hiding on arrival is pending.</summary>
        internal ChoirCorpseStep Settle(uint capture, PlayerControllerB player)
        {
            // Settle does not call Begin, so a different capture number is ignored instead of
            // resetting state. The pending flag clears once the body exists, even if it then
            // cannot be hidden.
            if (!_hideOnArrival || capture != _capture) return ChoirCorpseStep.None;
            if (player == null || !player.isPlayerDead || player.deadBody == null) return ChoirCorpseStep.None;
            _hideOnArrival = false;
            return Attachable(player) ? Hide(player.deadBody) : ChoirCorpseStep.None;
        }

        /// <summary>Teardown: releases a managed body and cancels a pending hide.</summary>
        internal ChoirCorpseStep Abort()
        {
            _hideOnArrival = false;
            if (!_managing)
            {
                // With no capture seen yet, nothing is closed.
                _closed = _capture != 0;
                return ChoirCorpseStep.None;
            }
            return Ours() ? Release() : Lose();
        }

        private void Begin(uint capture)
        {
            if (capture == _capture) return;
            // Release deactivates the old body before the fields below are cleared.
            if (_managing && Ours()) Release();
            _capture = capture;
            _closed = false;
            _hideOnArrival = false;
            _managing = false;
            _body = null;
            _player = null;
            _lerp = false;
            AttachDistance = 0.0f;
        }

        private bool Ours()
        {
            // Ownership is judged by the body's own attachedTo, so anything that reattaches the
            // body ends management here.
            return _body != null && !_body.deactivated && _body.attachedTo == _mount;
        }

        private ChoirCorpseStep Lose()
        {
            Forget();
            return ChoirCorpseStep.Lost;
        }

        private ChoirCorpseStep Drop()
        {
            Detach(_body);
            Forget();
            return ChoirCorpseStep.Dropped;
        }

        private ChoirCorpseStep Release()
        {
            // The body is kept in a local because Forget clears _body.
            DeadBodyInfo body = _body;
            Forget();
            Detach(body);
            body.DeactivateBody(false);
            return ChoirCorpseStep.Released;
        }

        private ChoirCorpseStep Hide(DeadBodyInfo body)
        {
            body.DeactivateBody(false);
            return ChoirCorpseStep.Hidden;
        }

        private void Forget()
        {
            _managing = false;
            _body = null;
            _player = null;
            // Forgetting also closes the capture, so no later Drive reattaches.
            _closed = true;
            _lerp = false;
        }

        private static void Detach(DeadBodyInfo body)
        {
            body.attachedTo = null;
            body.attachedLimb = null;
            body.matchPositionExactly = false;
        }

        private void Attach(PlayerControllerB player, Vector3 victimPosition, Quaternion victimRotation, float elapsed)
        {
            DeadBodyInfo body = player.deadBody;
            Transform table = body.transform;
            Transform limb = body.bodyParts[LimbIndex].transform;
            Quaternion tableInverse = Quaternion.Inverse(table.rotation);
            // Example: a limb 0.2 m above the body origin in the body's frame is recorded with
            // local y 1.52 (0.2 + 1.32).
            _limbPosition = new Vector3(0.0f, RagdollLift, 0.0f) + (tableInverse * (limb.position - table.position));
            _limbRotation = tableInverse * limb.rotation;
            _fromPosition = limb.position;
            _fromRotation = limb.rotation;
            _fromElapsed = elapsed;
            Vector3 target;
            Quaternion targetRotation;
            Rigid(victimPosition, victimRotation, out target, out targetRotation);
            AttachDistance = (target - _fromPosition).magnitude;
            // A 0.8 m gap at 0.1 s blends, while a 0.3 m gap, or any gap after LerpEndSeconds,
            // snaps.
            _lerp = AttachDistance > SnapDistance && elapsed < LerpEndSeconds;
            _body = body;
            _player = player;
            _managing = true;
            // The mount is placed before attachedTo points the body at it.
            Pose(victimPosition, victimRotation, elapsed);
            body.attachedLimb = body.bodyParts[LimbIndex];
            body.attachedTo = _mount;
            body.matchPositionExactly = true;
            body.canBeGrabbedBackByPlayers = false;
        }

        private void Rigid(Vector3 victimPosition, Quaternion victimRotation, out Vector3 position, out Quaternion rotation)
        {
            position = victimPosition + (victimRotation * _limbPosition);
            rotation = victimRotation * _limbRotation;
        }

        private void Pose(Vector3 victimPosition, Quaternion victimRotation, float elapsed)
        {
            Vector3 position;
            Quaternion rotation;
            Rigid(victimPosition, victimRotation, out position, out rotation);
            // Once elapsed reaches LerpEndSeconds the blend stays off for the rest of the
            // attachment.
            if (_lerp && elapsed >= LerpEndSeconds) _lerp = false;
            if (_lerp)
            {
                float weight = ChoirCorpse.BlendWeight(elapsed, _fromElapsed);
                position = Vector3.Lerp(_fromPosition, position, weight);
                rotation = Quaternion.Slerp(_fromRotation, rotation, weight);
            }
            _mount.position = position;
            _mount.rotation = rotation;
        }
    }
}
