using UnityEngine;

namespace BeldaRa.AI;

// The soldier path: one claim per held corpse. Two reports can arrive about one capture, so a
// capture this instance has already closed is ignored rather than re-seated, and only a new
// capture id starts over.
//
// Whoever seats the corpse frees it, on release, abort, a lost pose or a dropped soldier.
//
// A seat begun far from the victim and early in the eat blends in over a fixed time rather than
// snapping.
internal sealed class ChoirSoldierCorpse
{
    private const float AttachThreshold = 0.5f;
    /// <summary>
    /// Eight frames at 30 fps: 8/30 ≈ 0.2667 s.
    /// </summary>
    private const float AttachSeconds = 0.26666668f;

    private uint _capture;
    private bool _closed;
    private bool _posing;
    private EnemyAI _soldier;
    private float _fromElapsed;
    private bool _lerp;
    private Vector3 _fromPosition;
    private Quaternion _fromRotation = Quaternion.identity;

    // Set only once the first pose has succeeded.
    internal bool Posing => _posing;

    // The distance between where the soldier stood and the seat when the attach began.
    internal float AttachDistance { get; private set; }

    // Still flowing into the seat.
    internal bool Lerping => _lerp;

    // Every report carries the capture it belongs to. A report about a closed capture does
    // nothing, so a late tick cannot reopen it and seat a soldier whose eat already released.
    internal ChoirCorpseStep Drive(EnemyAI captor, uint capture, EnemyAI soldier, bool frameValid,
        Vector3 victimPosition, Quaternion victimRotation, float devourElapsed)
    {
        // A new capture id wipes the previous claim, including a closed one, so each capture
        // starts unclaimed.
        Begin(capture);
        if (_closed) return ChoirCorpseStep.None;

        if (_posing)
        {
            if (soldier == null || soldier != _soldier) return Stop(ChoirCorpseStep.Dropped);
            // A tick without a valid frame keeps the seat without posing. Only a failed pose on a
            // valid frame counts as lost.
            return frameValid && !Pose(captor, soldier, victimPosition, victimRotation, devourElapsed)
                ? Stop(ChoirCorpseStep.Lost)
                : ChoirCorpseStep.None;
        }

        // Nothing is recorded yet, so the next tick with a valid frame and soldier retries the
        // attach from scratch.
        if (!frameValid || soldier == null) return ChoirCorpseStep.None;

        var t = soldier.transform;
        _fromPosition = t.position;
        _fromRotation = t.rotation;
        _fromElapsed = devourElapsed;
        AttachDistance = (victimPosition - _fromPosition).magnitude;

        // Only a distant seat begun early enough blends in; otherwise it snaps.
        _lerp = AttachDistance > AttachThreshold
            && devourElapsed < AttachSeconds;
        // On a failed first pose nothing is claimed. The blend flag is cleared and the from-values
        // are overwritten on the next try.
        if (!Pose(captor, soldier, victimPosition, victimRotation, devourElapsed))
        {
            _lerp = false;
            return ChoirCorpseStep.None;
        }

        _soldier = soldier;
        _posing = true;
        return ChoirCorpseStep.Attached;
    }

    internal ChoirCorpseStep Finish(uint capture)
    {
        Begin(capture);
        if (_closed) return ChoirCorpseStep.None;
        _closed = true;
        // The capture is closed even when nothing was seated, so a later Drive for the same id
        // cannot seat anything.
        return _posing ? Stop(ChoirCorpseStep.Released) : ChoirCorpseStep.None;
    }

    internal ChoirCorpseStep Abort()
    {
        // Nothing held is recorded the same as a close, so a later phase report about the same
        // unseated capture cannot claim it and seat a soldier nothing will ever release.
        if (!_posing)
        {
            // With no capture begun (id 0) there is nothing to close, so a later first capture is
            // not blocked.
            _closed = _capture != 0;
            return ChoirCorpseStep.None;
        }
        return Stop(ChoirCorpseStep.Released);
    }

    private void Begin(uint capture)
    {
        if (capture == _capture) return;
        _capture = capture;
        _closed = false;
        _posing = false;
        _soldier = null;
        _lerp = false;
        AttachDistance = 0f;
    }

    private ChoirCorpseStep Stop(ChoirCorpseStep step)
    {
        _posing = false;
        _soldier = null;
        _lerp = false;
        _closed = true;
        return step;
    }

    private bool Pose(EnemyAI captor, EnemyAI soldier, Vector3 victimPosition,
        Quaternion victimRotation, float elapsed)
    {
        var position = victimPosition;
        var rotation = victimRotation;
        // Past the attach window the blend ends for good. Devour time only grows, so it cannot
        // restart.
        if (_lerp && elapsed >= AttachSeconds) _lerp = false;
        if (_lerp)
        {
            var weight = ChoirCorpse.BlendWeight(elapsed, _fromElapsed);
            position = Vector3.Lerp(_fromPosition, position, weight);
            rotation = Quaternion.Slerp(_fromRotation, rotation, weight);
        }
        return ChoirPreyBridge.PoseHeld(captor, soldier, position, rotation);
    }
}
