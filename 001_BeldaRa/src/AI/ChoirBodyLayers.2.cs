using UnityEngine;

namespace BeldaRa.AI
{
    /// <summary>
    /// Two additive layers over the base layer. MouthOverlay carries the
    /// JawOpen pose and Hit carries a short flinch that fades in over
    /// HitFadeInSeconds and out over HitFadeOutSeconds. Entering death
    /// crossfades the base layer into the Death state and fades both overlays
    /// out over DeathFadeSeconds, while CaptureBlend runs back to 1. Without
    /// an animator every call does nothing.
    /// </summary>
    internal sealed class ChoirBodyLayers
    {
        /// <summary>
        /// -1 means the layer was not found; SetWeight skips any negative index, so a missing layer
        /// is never weighted.
        /// </summary>
        internal int MouthLayer { get; private set; } = -1;
        internal int HitLayer { get; private set; } = -1;

        /// <summary>
        /// Length of the Hit layer's envelope, HitFrames long by default.
        /// </summary>
        internal float HitSeconds = ChoirTiming.ClipSeconds(HitFrames);

        /// <summary>
        /// 1 while alive; set to the capture value on death and blended back
        /// to 1 over DeathFadeSeconds.
        /// </summary>
        internal float CaptureBlend { get; private set; } = 1.0f;

        internal static readonly int DeathState = Animator.StringToHash("Death");
        internal static readonly int HitState = Animator.StringToHash("Hit");
        internal static readonly int JawOpenState = Animator.StringToHash("JawOpen");

        /// <summary>
        /// Mouth-layer and Hit-layer weight fade after death starts.
        /// </summary>
        internal const float DeathFadeSeconds = 0.25f;
        internal const float HitFadeInSeconds = 0.1f;
        internal const float HitFadeOutSeconds = 0.08f;
        /// <summary>
        /// Frames in the Hit clip.
        /// </summary>
        internal const int HitFrames = 15;

        private Animator _animator;
        private bool _hasDeath;
        /// <summary>
        /// NaN marks "not running" for each timer; HitActive and CaptureSettled read these through
        /// float.IsNaN.
        /// </summary>
        private float _deathFadeAt = float.NaN;
        private float _hitAt = float.NaN;
        private float _hitOutAt = float.NaN;
        private float _mouthFrom;
        private float _hitFrom;
        private float _captureFrom;
        private float _hitOutFrom;

        /// <summary>Death has been entered.</summary>
        internal bool DeathEntered { get; private set; }

        /// <summary>A hit is currently playing on the Hit layer.</summary>
        internal bool HitActive => !float.IsNaN(_hitAt);

        /// <summary>Death was entered and its fade has finished.</summary>
        internal bool CaptureSettled => DeathEntered && float.IsNaN(_deathFadeAt);

        /// <summary>
        /// The hit envelope at elapsed seconds into a hit of the given length:
        /// zero outside it, otherwise the smaller of the fade-in and fade-out ramps.
        /// </summary>
        internal static float HitWeight(float elapsed, float length)
        {
            // Zero at or before the start and at or after the end. With length L, elapsed 0.05
            // gives 0.5 on the fade-in ramp and L - 0.04 gives 0.5 on the fade-out ramp.
            if (elapsed > 0f && !(elapsed >= length))
            {
                return Mathf.Clamp01(Mathf.Min(elapsed / HitFadeInSeconds, (length - elapsed) / HitFadeOutSeconds));
            }
            return 0f;
        }

        /// <summary>Hits play only in Idle and Stalk.</summary>
        internal static bool AllowsHit(ChoirPhase phase)
        {
            return phase == ChoirPhase.Idle || phase == ChoirPhase.Stalk;
        }

        /// <summary>
        /// Resolves the layer indices and the Death state from the animator.
        /// Missing layers stay at -1 and are never weighted.
        /// </summary>
        internal void Bind(Animator animator)
        {
            _animator = animator;
            MouthLayer = animator != null ? animator.GetLayerIndex("MouthOverlay") : -1;
            HitLayer = animator != null ? animator.GetLayerIndex("Hit") : -1;
            _hasDeath = animator != null && animator.HasState(0, DeathState);
            if (animator != null && !_hasDeath)
            {
                Plugin.Log?.LogWarning("[CrookedChoir] Controller state 'Death' is missing; a dead Choir holds its current base pose.");
            }
        }

        /// <summary>
        /// Enters death once. When live, crossfades into Death and starts the
        /// overlay fade; otherwise jumps to the end of Death and clears both
        /// overlay weights at once. Returns false if death was already entered.
        /// </summary>
        internal bool EnterDeath(bool live, float captureFrom, float time)
        {
            // Death latches: later calls do nothing until a new instance, because Reset leaves
            // DeathEntered set.
            if (DeathEntered) return false;
            DeathEntered = true;
            _hitAt = float.NaN;
            _hitOutAt = float.NaN;
            _deathFadeAt = float.NaN;
            // Without an animator no fade is started, so CaptureSettled is true at once and
            // CaptureBlend stays 1.
            CaptureBlend = 1f;
            if (_animator == null) return true;
            _animator.enabled = true;
            // Speed 0 freezes the base layer on its current pose when the controller has no Death
            // state.
            _animator.speed = _hasDeath ? 1f : 0f;
            // Not live: no fade runs and _deathFadeAt stays NaN, so the capture counts as settled
            // immediately.
            if (!live)
            {
                if (_hasDeath) _animator.Play(DeathState, 0, 1f);
                SetWeight(MouthLayer, 0f);
                SetWeight(HitLayer, 0f);
                return true;
            }
            if (_hasDeath) _animator.CrossFadeInFixedTime(DeathState, DeathFadeSeconds, 0, 0f);
            // The current weights become the fade's start values, so the overlays fade from where
            // they are instead of popping.
            _mouthFrom = MouthLayer >= 0 ? _animator.GetLayerWeight(MouthLayer) : 0f;
            _hitFrom = HitLayer >= 0 ? _animator.GetLayerWeight(HitLayer) : 0f;
            _captureFrom = Mathf.Clamp01(captureFrom);
            CaptureBlend = _captureFrom;
            _deathFadeAt = time;
            return true;
        }

        /// <summary>
        /// Starts a hit when alive, not dead, in a phase that allows hits and
        /// with no hit already playing. The layer starts at zero weight.
        /// </summary>
        internal bool TryStartHit(ChoirPhase phase, bool alive, float time)
        {
            if (!alive || DeathEntered || !AllowsHit(phase)
                || _animator == null || HitLayer < 0 || HitActive) return false;
            _animator.Play(HitState, HitLayer, 0f);
            // Starting at zero weight lets the envelope ramp in from the first Tick.
            _animator.SetLayerWeight(HitLayer, 0f);
            _hitAt = time;
            _hitOutAt = float.NaN;
            return true;
        }

        /// <summary>
        /// One frame: runs the death fade if it is active, otherwise the hit
        /// envelope. Leaving a phase that allows hits fades the hit out early.
        /// </summary>
        internal void Tick(ChoirPhase phase, float time)
        {
            if (_animator == null) return;
            if (!float.IsNaN(_deathFadeAt))
            {
                // For example, 0.125 s after death starts, fade is 0.5, so the mouth sits at half
                // its starting weight and CaptureBlend is halfway to 1.
                float fade = Mathf.Clamp01((time - _deathFadeAt) / DeathFadeSeconds);
                float mouth = _mouthFrom * (1f - fade);
                SetWeight(MouthLayer, mouth);
                // Hold the jaw overlay on a fixed frame while it fades out.
                if (mouth > 0f) _animator.Play(JawOpenState, MouthLayer, 0.3846154f);
                SetWeight(HitLayer, _hitFrom * (1f - fade));
                CaptureBlend = _captureFrom + ((1f - _captureFrom) * fade);
                // Clearing the timer ends the fade and makes CaptureSettled true.
                if (fade >= 1f) _deathFadeAt = float.NaN;
                // While the death fade runs, the hit envelope is not evaluated.
                return;
            }
            if (!HitActive) return;
            float elapsed = time - _hitAt;
            float weight = HitWeight(elapsed, HitSeconds);
            // The early fade-out starts once, from the weight at the moment the phase stopped
            // allowing hits.
            if (float.IsNaN(_hitOutAt) && !AllowsHit(phase))
            {
                _hitOutAt = time;
                _hitOutFrom = weight;
            }
            bool done = false;
            if (!float.IsNaN(_hitOutAt))
            {
                float outWeight = Mathf.Clamp01(1f - ((time - _hitOutAt) / HitFadeOutSeconds));
                // The minimum lets the natural fade-out win when it is lower than the early one.
                weight = Mathf.Min(weight, _hitOutFrom * outWeight);
                done = outWeight <= 0f;
            }
            SetWeight(HitLayer, weight);
            // Reaching HitSeconds ends the hit even if an early fade-out is still running.
            if (done || elapsed >= HitSeconds)
            {
                _hitAt = float.NaN;
                _hitOutAt = float.NaN;
            }
        }

        /// <summary>Stop: layers back to zero weight, no fade or hit pending.</summary>
        internal void Reset()
        {
            SetWeight(MouthLayer, 0f);
            SetWeight(HitLayer, 0f);
            _hitAt = float.NaN;
            _hitOutAt = float.NaN;
            _deathFadeAt = float.NaN;
            // Only a dead creature has its blend reset; DeathEntered itself stays set.
            if (DeathEntered) CaptureBlend = 1f;
        }

        private void SetWeight(int layer, float weight)
        {
            if (_animator != null && layer >= 0) _animator.SetLayerWeight(layer, weight);
        }
    }
}
