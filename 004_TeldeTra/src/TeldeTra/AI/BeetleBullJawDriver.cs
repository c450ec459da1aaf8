/*
 * Opens the bull's jaw bone on top of its animated pose while the bull vocalises. Play starts
 * either a timed curve of a given length or, for a clip with a readable amplitude envelope, a
 * curve that follows that envelope. Each LateUpdate first undoes last frame's jaw rotation if
 * nothing else has changed the bone. It then takes this frame's angle from BeetleBullJawCurve and
 * multiplies it onto the jaw's current local rotation. A cue ends as soon as the Moo state is
 * current or being entered.
 */
using UnityEngine;
using ObnoTec.Shared;

namespace TeldeTra.AI;

public sealed class BeetleBullJawDriver : MonoBehaviour
{
    private static readonly int MooState = Animator.StringToHash("Moo");

    internal const string JawBoneName = "Jaw";

    private Animator _animator;
    private Transform _jaw;

    private bool _active;
    private JawCue _cue;
    /// <summary>
    /// Time.time when Play was called; elapsed time is measured from here.
    /// </summary>
    private float _startTime;
    private float _duration;
    /// <summary>
    /// Null selects the timed curve; a non-null value selects envelope mode.
    /// </summary>
    private float[] _envelope;
    private float _openness;

    /// <summary>
    /// Together with _baseLocal and _writtenLocal, lets LateUpdate and OnDisable undo exactly the
    /// rotation written on the previous frame.
    /// </summary>
    private bool _applied;
    private Quaternion _baseLocal;
    private Quaternion _writtenLocal;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
        // Searches depth-first from the root, and the first bone named Jaw wins. Without one, the
        // component disables itself and both Play overloads return early.
        _jaw = FindRecursive(transform.root, JawBoneName);
        if (_jaw == null)
        {
            Plugin.Log?.LogWarning(
                "[BeetleBullJawDriver] no 'Jaw' bone under '" + transform.root.name +
                "'; the jaw stays still while the bull vocalises.");
            enabled = false;
        }
    }

    public void Play(JawCue cue, float seconds)
    {
        if (_jaw == null || seconds <= 0f)
        {
            return;
        }

        if (cue == JawCue.Chatter)
        {
            // Rounded down to whole 0.125 s flaps, where ChatterAngle is 0, so the jaw ends
            // closed.
            seconds = BeetleBullJawCurve.ChatterSeconds(seconds);
        }

        // A new Play replaces any cue in progress, and clearing the envelope forces timed mode.
        _envelope = null;
        _cue = cue;
        _startTime = Time.time;
        _duration = seconds;
        _active = true;
    }

    public void Play(JawCue cue, AudioClip clip)
    {
        if (_jaw == null || clip == null || clip.length <= 0f)
        {
            return;
        }

        float[] envelope = JawEnvelopeClips.Get(clip, out bool compressed);
        // Silent or unreadable envelopes fall back to the timed curve over the clip's length; only
        // compressed clips log why.
        if (!JawEnvelope.HasSignal(envelope))
        {
            if (compressed)
            {
                Plugin.Log?.LogInfo(
                    $"[BeetleBullJawDriver] jaw follows the timed curve for {clip.name}: " +
                    $"no readable samples ({clip.loadType}).");
            }

            Play(cue, clip.length);
            return;
        }

        _envelope = envelope;
        // Openness restarts from closed, so the slew rises from 0.
        _openness = 0f;
        _cue = cue;
        _startTime = Time.time;
        _duration = clip.length;
        _active = true;
    }

    private void LateUpdate()
    {
        if (_jaw == null)
        {
            return;
        }

        // Restores the base only if the bone still holds exactly what was written. If the Animator
        // posed it again this frame, that new pose is kept as the base. Without this step, the
        // offset would stack up every frame on a bone that nothing else resets.
        if (_applied && SameRotation(_jaw.localRotation, _writtenLocal))
        {
            _jaw.localRotation = _baseLocal;
        }

        _applied = false;

        if (!_active)
        {
            return;
        }

        if (InMooState())
        {
            _active = false;
            return;
        }

        float elapsed = Time.time - _startTime;
        float jawRotationDegrees;
        if (_envelope != null)
        {
            _openness = BeetleBullJawCurve.EnvelopeOpenness(
                _openness, _envelope, elapsed, Time.deltaTime, _cue);
            // In envelope mode, the cue outlasts the clip until the slew has fully closed the jaw.
            if (elapsed >= _duration && _openness <= 0f)
            {
                _active = false;
                return;
            }

            jawRotationDegrees = BeetleBullJawCurve.EnvelopeAngle(_cue, _openness);
        }
        else
        {
            if (elapsed >= _duration)
            {
                _active = false;
                return;
            }

            jawRotationDegrees = _cue == JawCue.Call
                ? BeetleBullJawCurve.CallAngle(elapsed, _duration)
                : BeetleBullJawCurve.ChatterAngle(elapsed);
        }

        // Near-zero angles write nothing and leave _applied false, so the next frame has nothing
        // to restore.
        if (jawRotationDegrees <= 0.01f)
        {
            return;
        }

        // Captured after the restore above, so the offset always sits on this frame's animated or
        // restored pose.
        _baseLocal = _jaw.localRotation;
        _jaw.localRotation = _baseLocal * Quaternion.Euler(-jawRotationDegrees, 0f, 0f);
        _writtenLocal = _jaw.localRotation;
        _applied = true;
    }

    private void OnDisable()
    {
        // Puts the base pose back if the bone still holds our rotation, and drops any cue, so
        // re-enabling starts idle.
        if (_jaw != null && _applied && SameRotation(_jaw.localRotation, _writtenLocal))
        {
            _jaw.localRotation = _baseLocal;
        }

        _applied = false;
        _active = false;
        _baseLocal = Quaternion.identity;
        _writtenLocal = Quaternion.identity;
    }

    private bool InMooState()
    {
        if (_animator == null || !_animator.isActiveAndEnabled || _animator.runtimeAnimatorController == null)
        {
            return false;
        }

        if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == MooState)
        {
            return true;
        }

        return _animator.IsInTransition(0) &&
               _animator.GetNextAnimatorStateInfo(0).shortNameHash == MooState;
    }

    private static bool SameRotation(Quaternion a, Quaternion b)
    {
        // Compares components exactly, so any other write, however small, counts as a change and
        // the pose is left alone.
        return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
    }

    private static Transform FindRecursive(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name)
            {
                return child;
            }

            Transform found = FindRecursive(child, name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
