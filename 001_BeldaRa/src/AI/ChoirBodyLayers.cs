namespace BeldaRa.AI;

using UnityEngine;

// The Choir's body layers: `Death` lives in the base layer, `Hit` is an
// overlay layer for damage, and `MouthOverlay` opens the jaw.
//
// A live death crossfades the base layer into Death while the mouth and hit
// layers fade out from their current weights over DeathFadeSeconds.
internal sealed class ChoirBodyLayers
{
    /// <summary>
    /// Frame count of the Hit clip; HitSeconds is derived from it, so changing one without the clip
    /// changes the fade timing.
    /// </summary>
    internal const int HitFrames = 15;

    // Length of the Hit clip.
    internal float HitSeconds = ChoirTiming.ClipSeconds(HitFrames);

    internal const float HitFadeInSeconds = 0.1f;
    internal const float HitFadeOutSeconds = 0.08f;

    internal const float DeathFadeSeconds = 0.25f;

    private Animator _animator;
    private bool _hasDeath;

    // The mouth layer's weight when death was entered, faded to zero over the
    // death fade.
    private float _mouthFrom;

    // The hit layer's weight when death was entered, faded the same way.
    private float _hitFrom;

    // CaptureBlend when death was entered, raised to 1 over the death fade.
    private float _captureFrom;

    // Ramps in over HitFadeInSeconds and out over the last HitFadeOutSeconds
    // of the clip; zero outside the clip.
    internal static float HitWeight(float elapsed, float length)
    {
        // Outside the clip, or for a zero length, the layer carries no weight.
        if (elapsed <= 0f || elapsed >= length) return 0f;

        // The weight is the lower of the fade-in and fade-out ramps. For a long clip, elapsed 0.05
        // gives 0.5, 0.1 gives 1, and 0.04 s before the end gives 0.5 again.
        return Mathf.Clamp01(Mathf.Min(elapsed / HitFadeInSeconds, (length - elapsed) / HitFadeOutSeconds));
    }

    private int _mouthLayer = -1;
    private int _hitLayer = -1;
    internal static readonly int DeathState = Animator.StringToHash("Death");
    internal static readonly int HitState = Animator.StringToHash("Hit");
    internal static readonly int JawOpenState = Animator.StringToHash("JawOpen");

    // NaN when no death fade or hit is running.
    private float _deathFadeAt = float.NaN;
    private float _hitAt = float.NaN;

    // Start of an early hit fade-out once the phase no longer allows a hit;
    // NaN otherwise.
    private float _hitOutAt = float.NaN;

    // The time of the last base-layer crossfade; NaN after a Play.
    private float _baseCrossfadeAt = float.NaN;

    internal int MouthLayer { get => _mouthLayer; private set => _mouthLayer = value; }
    internal int HitLayer { get => _hitLayer; private set => _hitLayer = value; }
    internal bool DeathEntered { get; private set; }
    internal bool HitActive => !float.IsNaN(_hitAt);

    // Blend toward the captured pose; 1 outside a death fade.
    internal float CaptureBlend { get; private set; } = 1f;

    // True once death was entered and its fade has finished.
    internal bool CaptureSettled { get { return DeathEntered && float.IsNaN(_deathFadeAt); } }

    // Looks up the mouth and hit layers and the Death state on a new Animator;
    // a null Animator leaves every layer unbound.
    internal void Bind(Animator animator)
    {
        _animator = animator;
        _baseCrossfadeAt = float.NaN;
        // GetLayerIndex returns -1 for a missing layer, and SetWeight skips negative indices, so a
        // controller without these layers still binds.
        MouthLayer = animator != null ? animator.GetLayerIndex("MouthOverlay") : -1;
        HitLayer = animator != null ? animator.GetLayerIndex("Hit") : -1;
        _hasDeath = animator != null && animator.HasState(0, DeathState);
        if (animator != null && !_hasDeath)
        {
            Plugin.Log?.LogWarning("[CrookedChoir] Controller state 'Death' is missing; a dead Choir holds its current base pose.");
        }
    }

    // Enters death once. A live death crossfades into Death and fades the
    // mouth and hit layers out from where they stand; otherwise the base layer
    // jumps to the end of Death and both layers are cleared.
    internal bool EnterDeath(bool live, float captureFrom, float time)
    {
        // Only the first call does anything; later calls return false and leave every fade
        // untouched.
        if (DeathEntered)
        {
            return false;
        }

        DeathEntered = true;
        _hitAt = float.NaN;
        _hitOutAt = float.NaN;
        // The timers are cleared before the null check, so with no Animator the death counts as
        // entered and CaptureSettled is true at once.
        _deathFadeAt = float.NaN;
        CaptureBlend = 1f;
        if (_animator == null)
        {
            return true;
        }

        // Enabled here so the death pose plays even when the animator was switched off.
        _animator.enabled = true;

        // Without a Death state the animator freezes on its current pose.
        _animator.speed = _hasDeath ? 1f : 0f;
        if (!live)
        {
            if (_hasDeath)
            {
                // Normalized time 1 lands on Death's last frame with no crossfade, so the stamp is
                // cleared like any other Play.
                _animator.Play(DeathState, 0, 1f);
                _baseCrossfadeAt = float.NaN;
            }

            SetWeight(_mouthLayer, 0f);
            SetWeight(_hitLayer, 0f);
            return true;
        }

        if (_hasDeath)
        {
            CrossFadeBase(DeathState, DeathFadeSeconds, 0f, time);
        }

        _mouthFrom = _mouthLayer >= 0 ? _animator.GetLayerWeight(_mouthLayer) : 0f;
        _hitFrom = _hitLayer >= 0 ? _animator.GetLayerWeight(_hitLayer) : 0f;
        // Clamped so CaptureBlend starts inside [0, 1]. Tick then raises it linearly to 1.
        _captureFrom = Mathf.Clamp01(captureFrom);
        CaptureBlend = _captureFrom;
        _deathFadeAt = time;
        return true;
    }

    /// <summary>
    /// Call this after any direct Play on the base layer, so the next crossfade is not mistaken for
    /// a second one in the same tick.
    /// </summary>
    internal void NotifyBasePlay() => _baseCrossfadeAt = float.NaN;

    // Crossfades the base layer. While a transition is in flight, or a
    // crossfade already ran at this same time, the dominant state is first
    // settled with Play and Update(0). If the layer is still in transition
    // after that, the target state is played outright and false is returned.
    internal bool CrossFadeBase(int stateHash, float duration, float fixedTimeOffset, float time)
    {
        if (_animator == null)
            return false;

        bool inTransition = _animator.IsInTransition(0);
        bool sameTick = !float.IsNaN(_baseCrossfadeAt) && _baseCrossfadeAt == time;
        if (inTransition || sameTick)
        {
            AnimatorStateInfo fromState;
            // Settles on whichever side of the transition dominates: the current state before the
            // halfway point, the next state after it.
            if (!inTransition || _animator.GetAnimatorTransitionInfo(0).normalizedTime < 0.5f)
            {
                fromState = _animator.GetCurrentAnimatorStateInfo(0);
            }
            else
            {
                fromState = _animator.GetNextAnimatorStateInfo(0);
            }
            // Falls back to the short name hash when the full path hash is zero. If both are zero,
            // nothing is settled.
            int prior = fromState.fullPathHash != 0 ? fromState.fullPathHash : fromState.shortNameHash;
            if (prior != 0)
            {
                _animator.Play(prior, 0, fromState.normalizedTime);
                // Apply the Play at once so the stale transition is gone.
                _animator.Update(0f);
            }

            // A transition that survives the settle is replaced by an outright Play of the target.
            // Callers get false and no crossfade stamp.
            if (_animator.IsInTransition(0))
            {
                _animator.Play(stateHash, 0, 0f);
                _baseCrossfadeAt = float.NaN;
                return false;
            }
        }

        _animator.CrossFadeInFixedTime(stateHash, duration, 0, fixedTimeOffset);
        _baseCrossfadeAt = time;
        return true;
    }

    // Starts the hit layer at weight zero, unless the Choir is dead, a hit is
    // already running, or the phase does not allow one.
    internal bool TryStartHit(ChoirPhase phase, bool alive, float time)
    {
        if (!alive || DeathEntered || !AllowsHit(phase) || _animator == null
            || _hitLayer < 0 || HitActive)
        {
            return false;
        }

        // The clip restarts at its first frame with weight zero. Tick then raises the weight
        // through HitWeight.
        _animator.Play(HitState, _hitLayer, 0f);
        _animator.SetLayerWeight(_hitLayer, 0f);
        _hitAt = time;
        _hitOutAt = float.NaN;
        return true;
    }

    internal static bool AllowsHit(ChoirPhase phase)
    {
        return phase == ChoirPhase.Stalk || phase == ChoirPhase.Roam;
    }

    // Drives the death fade if one is running, otherwise the hit layer's
    // weight, fading a hit out early once the phase no longer allows it.
    internal void Tick(ChoirPhase phase, float time)
    {
        if (_animator == null)
        {
            return;
        }

        if (!float.IsNaN(_deathFadeAt))
        {
            // Example: 0.125 s into the fade gives progress 0.5. The mouth weight is then half its
            // starting value, and a captureFrom of 0.4 has risen to 0.7.
            float progress = Mathf.Clamp01((time - _deathFadeAt) / DeathFadeSeconds);
            float mouth = _mouthFrom * (1f - progress);
            SetWeight(_mouthLayer, mouth);

            // Hold the jaw pose while the mouth layer still has weight.
            if (mouth > 0f)
            {
                // Replayed every tick at a fixed normalized time, so the jaw holds one pose
                // instead of advancing.
                _animator.Play(JawOpenState, _mouthLayer, 0.3846154f);
            }

            SetWeight(_hitLayer, _hitFrom * (1f - progress));
            CaptureBlend = _captureFrom + (1f - _captureFrom) * progress;
            if (progress >= 1f)
            {
                // Clearing the start time ends the fade and makes CaptureSettled true.
                _deathFadeAt = float.NaN;
            }

            // While a death fade runs, the hit layer is driven only by the fade.
            return;
        }

        if (!HitActive)
        {
            return;
        }

        float elapsed = time - _hitAt;
        float weight = HitWeight(elapsed, HitSeconds);
        // The early fade-out starts only once and records the weight at that moment.
        if (float.IsNaN(_hitOutAt) && !AllowsHit(phase))
        {
            _hitOutAt = time;
            _hitOutFrom = weight;
        }

        bool fading = false;
        if (!float.IsNaN(_hitOutAt))
        {
            float outProgress = time - _hitOutAt;
            float outWeight = Mathf.Clamp01(1f - outProgress / HitFadeOutSeconds);
            // Min keeps the early fade from lifting the weight above the clip curve. From weight
            // 1, the weight after 0.04 s is 0.5.
            weight = Mathf.Min(weight, _hitOutFrom * outWeight);
            fading = outWeight <= 0f;
        }

        SetWeight(_hitLayer, weight);
        if (fading || elapsed >= HitSeconds)
        {
            _hitAt = float.NaN;
            _hitOutAt = float.NaN;
        }
    }

    internal void Reset()
    {
        SetWeight(_mouthLayer, 0f);
        SetWeight(_hitLayer, 0f);
        _hitAt = float.NaN;
        _hitOutAt = float.NaN;
        _deathFadeAt = float.NaN;
        _baseCrossfadeAt = float.NaN;
        // DeathEntered stays set, so a later EnterDeath still returns false.
        if (DeathEntered)
        {
            CaptureBlend = 1f;
        }
    }

    // The hit weight when the early fade-out began.
    private float _hitOutFrom;

    private void SetWeight(int layer, float weight)
    {
        if (_animator != null && layer >= 0)
            _animator.SetLayerWeight(layer, weight);
    }
}
