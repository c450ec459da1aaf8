namespace BeldaRa.AI;

using GameNetcodeStuff;
using UnityEngine;

// A victim's dead body carried on a mount transform: body part 5 of the
// DeadBodyInfo is attached to the mount, which is posed rigidly against the
// victim's frame every update. Local-only: the attachment is never networked.
internal sealed class ChoirCorpse
{
    /// <summary>
    /// bodyParts index of the attached limb. Attachable checks that the array is long enough.
    /// </summary>
    internal const int LimbIndex = 5;

    // The limb's pose is captured against the body's frame at attach time,
    // lifted by this much, and re-applied every frame.
    internal const float RagdollLift = 1.32f;

    // Above this attach distance the mount blends in from the limb's pose
    // instead of snapping.
    internal const float SnapDistance = 0.5f;

    // The end of the blend-in; past it the pose snaps every frame.
    internal const float LerpEndSeconds = 0.26666668f;

    private readonly Transform _mount;

    private DeadBodyInfo _body;
    private PlayerControllerB _player;
    private bool _managing;
    private uint _capture;
    private bool _closed;
    private bool _hideOnArrival;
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

    internal bool Lerping => _lerp;

    // The distance between the limb and its rigid target at attach time.
    internal float AttachDistance { get; private set; }

    // A dead player whose body is active, unattached, and has the limb.
    internal static bool Attachable(PlayerControllerB player)
    {
        if (player == null || !player.isPlayerDead)
        {
            return false;
        }

        DeadBodyInfo body = player.deadBody;
        return body != null && !body.deactivated && body.gameObject.activeSelf
            && body.attachedTo == null
            && body.bodyParts != null && body.bodyParts.Length > LimbIndex
            && body.bodyParts[LimbIndex] != null;
    }

    // Blend weight in [0, 1] from firstSeen to LerpEndSeconds.
    internal static float BlendWeight(float elapsed, float firstSeen)
    {
        // A blend starting at or past the end returns 1, which also avoids a zero or negative
        // divisor. Example: firstSeen 0.1 and elapsed about 0.183 give 0.5.
        if (firstSeen >= LerpEndSeconds)
        {
            return 1f;
        }

        return System.Math.Max(0f, System.Math.Min(1f, (elapsed - firstSeen) / (LerpEndSeconds - firstSeen)));
    }

    internal ChoirCorpseStep Drive(uint capture, PlayerControllerB player, bool frameValid,
        Vector3 victimPosition, Quaternion victimRotation, float devourElapsed)
    {
        // Begin must run first, so a new capture id resets the state before anything is checked.
        Begin(capture);
        if (_closed || _mount == null)
        {
            return ChoirCorpseStep.None;
        }

        if (_managing)
        {
            // Every managed path checks Ours first. A body detached or deactivated elsewhere is
            // forgotten, not touched.
            if (!Ours())
            {
                // The body was detached or deactivated elsewhere.
                return Lose();
            }

            if (player != _player)
            {
                // The capture moved to another player: let this body go.
                return Drop();
            }

            if (frameValid)
            {
                Pose(victimPosition, victimRotation, devourElapsed);
            }

            return ChoirCorpseStep.None;
        }

        // No valid frame means no victim transform either: never guess the torso.
        if (!frameValid || !Attachable(player))
        {
            return ChoirCorpseStep.None;
        }

        Attach(player, victimPosition, victimRotation, devourElapsed);
        return ChoirCorpseStep.Attached;
    }

    internal ChoirCorpseStep Snap(uint capture)
    {
        Begin(capture);
        if (!_managing)
        {
            return ChoirCorpseStep.None;
        }

        if (!Ours())
        {
            return Lose();
        }

        // Re-asserted on every snap so the body keeps matching the mount exactly.
        _body.matchPositionExactly = true;
        return ChoirCorpseStep.None;
    }

    internal ChoirCorpseStep Finish(uint capture, PlayerControllerB player)
    {
        Begin(capture);
        if (_closed)
        {
            return ChoirCorpseStep.None;
        }

        if (_managing)
        {
            // Same player: the body is detached and deactivated. Another player: it is detached
            // and left active. No longer attached here: it is only forgotten.
            return Ours()
                ? (player != _player ? Drop() : Release())
                : Lose();
        }

        // Closing first means Drive does nothing more for this capture id.
        _closed = true;
        if (Attachable(player))
        {
            return Hide(player.deadBody);
        }

        // The body does not exist yet: hide it once it appears.
        _hideOnArrival = player != null && (!player.isPlayerDead || player.deadBody == null);
        return ChoirCorpseStep.None;
    }

    // Hides a body that appeared after its capture finished.
    internal ChoirCorpseStep Settle(uint capture, PlayerControllerB player)
    {
        // Applies only to the capture id that finished.
        if (!_hideOnArrival || capture != _capture)
        {
            return ChoirCorpseStep.None;
        }

        if (player == null || !player.isPlayerDead || player.deadBody == null)
        {
            return ChoirCorpseStep.None;
        }

        // Cleared before the Attachable check, so hiding on arrival is tried only once.
        _hideOnArrival = false;
        return !Attachable(player)
            ? ChoirCorpseStep.None
            : Hide(player.deadBody);
    }

    // Ends the capture; a managed body is detached and deactivated.
    internal ChoirCorpseStep Abort()
    {
        _hideOnArrival = false;
        if (!_managing)
        {
            // Capture id 0 leaves the corpse open. Any other id closes it until Begin sees a new
            // id.
            _closed = _capture != 0u;
            return ChoirCorpseStep.None;
        }

        return Ours() ? Release() : Lose();
    }

    private void Begin(uint capture)
    {
        // The same id keeps all state. A different id releases a held body and starts fresh.
        if (capture == _capture)
        {
            return;
        }

        // A new capture id while the previous body is still held: let go of it.
        if (_managing && Ours())
        {
            Release();
        }

        _capture = capture;
        _closed = false;
        _hideOnArrival = false;
        _managing = false;
        _body = null;
        _player = null;
        _lerp = false;
        AttachDistance = 0f;
    }

    private bool Ours() => _body != null && !_body.deactivated
        && _body.attachedTo == _mount;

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
        // Kept locally because Forget clears _body.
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
        _closed = true;
        _lerp = false;
    }

    private static void Detach(DeadBodyInfo body)
    {
        body.attachedTo = null;
        body.attachedLimb = null;
        body.matchPositionExactly = false;
    }

    // Captures the limb's pose against the body's frame so every later frame
    // re-derives the same rigid pose from the victim's frame.
    private void Attach(PlayerControllerB player, Vector3 victimPosition, Quaternion victimRotation, float elapsed)
    {
        DeadBodyInfo body = player.deadBody;
        Transform bodyTransform = body.transform;
        Transform limb = body.bodyParts[LimbIndex].transform;
        Quaternion frameInverse = Quaternion.Inverse(bodyTransform.rotation);
        // Example: a limb 1 m above the body origin with no rotation gives (0, 2.32, 0).
        _limbPosition = new Vector3(0f, RagdollLift, 0f)
            + frameInverse * (limb.position - bodyTransform.position);
        _limbRotation = frameInverse * limb.rotation;
        _fromPosition = limb.position;
        _fromRotation = limb.rotation;
        _fromElapsed = elapsed;

        Vector3 targetPosition = victimPosition + victimRotation * _limbPosition;
        AttachDistance = (targetPosition - _fromPosition).magnitude;
        // Blends only when the limb starts far from its target and the window is still open;
        // otherwise it snaps.
        _lerp = AttachDistance > SnapDistance && elapsed < LerpEndSeconds;

        _body = body;
        _player = player;
        _managing = true;

        // Pose the mount first, then attach the limb to it.
        Pose(victimPosition, victimRotation, elapsed);
        body.attachedLimb = body.bodyParts[LimbIndex];
        body.attachedTo = _mount;
        body.matchPositionExactly = true;
        // Players cannot pull the body off while it is carried.
        body.canBeGrabbedBackByPlayers = false;
    }

    private void Rigid(Vector3 victimPosition, Quaternion victimRotation,
        out Vector3 position, out Quaternion rotation)
    {
        position = victimPosition + victimRotation * _limbPosition;
        rotation = victimRotation * _limbRotation;
    }

    private void Pose(Vector3 victimPosition, Quaternion victimRotation, float elapsed)
    {
        Rigid(victimPosition, victimRotation, out Vector3 position, out Quaternion rotation);
        // Once the window has passed, the blend is switched off for good and the rigid pose snaps
        // from then on.
        if (_lerp && elapsed >= LerpEndSeconds)
        {
            // Past the blend's end the rigid pose applies as is.
            _lerp = false;
        }

        if (_lerp)
        {
            float weight = BlendWeight(elapsed, _fromElapsed);
            position = Vector3.Lerp(_fromPosition, position, weight);
            rotation = Quaternion.Slerp(_fromRotation, rotation, weight);
        }

        _mount.position = position;
        _mount.rotation = rotation;
    }
}
