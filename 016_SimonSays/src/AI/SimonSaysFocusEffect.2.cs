/*
 * Builds a darkening focus effect for one local player targeted by Simon: it darkens ambient and
 * reflection lighting, dims scene lights, ducks and low-pass filters other audio, raises Simon's
 * own sources and makes his voice non-spatial, and adds a translucent black screen overlay plus a
 * spotlight on the player. The static _active holds at most one instance, and Begin ends any
 * previous one before creating a fresh GameObject that carries the component. Every change records
 * the prior value, and ReleaseEffects undoes them exactly once, restoring most values only if they
 * still equal what this effect set. Update ends the effect once the target is no longer the living
 * local player; otherwise it reasserts darkness every frame, retries filters every second and
 * rescans the scene every ten seconds.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace SimonSays.AI
{
    internal sealed class SimonSaysFocusEffect : MonoBehaviour
    {
        /// <summary>
        /// Other sources keep 8% of their volume; for example, 0.5 becomes 0.04.
        /// </summary>
        private const float OtherAudioVolumeMultiplier = 0.08f;
        private const float OtherAudioLowPassCutoff = 430f;
        /// <summary>
        /// Simon's sources are raised to at least this max distance; a larger existing value is
        /// kept.
        /// </summary>
        private const float SimonAudioMaxDistance = 42f;
        /// <summary>
        /// Set as the voice's occlusion low-pass override so occlusion barely filters it; restore
        /// also uses this value to recognise its own override.
        /// </summary>
        private const float SimonVoiceCutoff = 10000f;
        /// <summary>
        /// Scene lights keep 3.5% of their intensity.
        /// </summary>
        private const float SceneLightMultiplier = 0.035f;
        private const float ScreenDarknessAlpha = 0.45f;
        /// <summary>
        /// Update counts this and the rescan interval down in unscaled time, so both keep running
        /// whatever the time scale is.
        /// </summary>
        private const float ReapplyInterval = 1f;
        private const float SceneRescanInterval = 10f;
        /// <summary>
        /// The single live effect, through which Begin, EndFor, ApplySpotlightPresentation and
        /// EndActive all route.
        /// </summary>
        private static SimonSaysFocusEffect? _active;

        private SimonSaysAI? _owner;
        private Transform? _simonRoot;
        private PlayerControllerB? _player;
        private SpotlightController? _targetSpotlight;
        private RenderSettingsState _renderState;
        private float _reapplyTimer;
        private float _rescanTimer;
        private GameObject? _darknessOverlayRoot;
        /// <summary>
        /// Makes ReleaseEffects run once, whether it is reached through EndInternal or through
        /// OnDestroy.
        /// </summary>
        private bool _released;

        /// <summary>
        /// Records what was changed on one ducked source so that restore can put it back.
        /// </summary>
        private sealed class DampedSource
        {
            public float Volume;
            /// <summary>
            /// The volume we left the source at. If it reads anything else at restore time,
            /// something else owns the source now and we must not stomp it.
            /// </summary>
            public float Ducked;
            /// <summary>True if the source had an OccludeAudio, so no low-pass filter is attached.</summary>
            public bool Occluded;
            public AudioLowPassFilter? LowPass;
            /// <summary>True if the filter was added by us rather than borrowed from the source.</summary>
            public bool AddedLowPass;
            /// <summary>
            /// The enabled flag, cutoff and resonance of a borrowed filter before it was retuned;
            /// these are not filled when the filter was added by this effect.
            /// </summary>
            public bool LowPassEnabled;
            public float Cutoff;
            public float Resonance;
        }

        /// <summary>
        /// Ambient and reflection settings saved before darkening; Captured makes both the capture
        /// and the restore happen only once.
        /// </summary>
        private struct RenderSettingsState
        {
            public bool Captured;
            public UnityEngine.Rendering.AmbientMode AmbientMode;
            public Color AmbientLight;
            public float AmbientIntensity;
            public float ReflectionIntensity;
        }

        /// <summary>
        /// Each table is keyed by the changed object; restore walks these tables, skips destroyed
        /// keys and then clears them.
        /// </summary>
        private readonly Dictionary<AudioSource, DampedSource> _dampenedSources = new Dictionary<AudioSource, DampedSource>();
        private readonly Dictionary<AudioSource, SimonSourceState> _boostedSimonSources = new Dictionary<AudioSource, SimonSourceState>();
        private readonly Dictionary<Light, DimmedLight> _dimmedLights = new Dictionary<Light, DimmedLight>();


        /// <summary>
        /// A null owner or player returns without touching any current effect. Otherwise the
        /// previous effect is ended first so that captured states never stack. If setup throws, the
        /// error is logged and the half-built object is destroyed, and its OnDestroy then undoes
        /// whatever was already applied while _active stays null.
        /// </summary>
        public static void Begin(SimonSaysAI owner, PlayerControllerB player, float spotlightLumens, float volumetricDimmer)
        {
            if ((UnityEngine.Object)owner == (UnityEngine.Object)null || (UnityEngine.Object)player == (UnityEngine.Object)null) return;
            EndActive();

            GameObject? go = null;
            try
            {
                go = new GameObject("SimonSays_LocalFocusEffect");
                var fx = go.AddComponent<SimonSaysFocusEffect>();
                fx.BeginInternal(owner, player, spotlightLumens, volumetricDimmer);
                _active = fx;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"SimonSaysFocusEffect.Begin: {ex}");
                if ((UnityEngine.Object)go != (UnityEngine.Object)null) UnityEngine.Object.Destroy((UnityEngine.Object)go);
            }
        }

        /// <summary>
        /// Ends the active effect only if it belongs to this owner, so one Simon cannot cancel
        /// another Simon's effect; a null owner ends whatever is active.
        /// </summary>
        public static void EndFor(SimonSaysAI owner)
        {
            if ((UnityEngine.Object)_active == (UnityEngine.Object)null) return;
            if ((UnityEngine.Object)owner == (UnityEngine.Object)null || (UnityEngine.Object)_active._owner == (UnityEngine.Object)owner)
                EndActive();
        }

        /// <summary>
        /// Does nothing unless the active effect belongs to this owner and still has a spotlight.
        /// </summary>
        internal static void ApplySpotlightPresentation(SimonSaysAI owner, Color color, float intensityScale)
        {
            if ((UnityEngine.Object)_active == (UnityEngine.Object)null || (UnityEngine.Object)_active._owner != (UnityEngine.Object)owner
                || (UnityEngine.Object)_active._targetSpotlight == (UnityEngine.Object)null) return;
            _active._targetSpotlight.SetColor(color);
            _active._targetSpotlight.SetIntensityScale(intensityScale);
        }

        /// <summary>
        /// _active is cleared before teardown, so OnDestroy finds nothing to clear and any nested
        /// call returns at once.
        /// </summary>
        public static void EndActive()
        {
            if ((UnityEngine.Object)_active == (UnityEngine.Object)null) return;
            var fx = _active;
            _active = null;
            fx.EndInternal();
        }

        /// <summary>
        /// Render settings are captured before ApplyRenderDarkness overwrites them. The first scan
        /// runs before the spotlight spawns, and later rescans skip its lights through
        /// IsFocusLight. Both timers start full, so the first filter retry comes after one second
        /// and the first rescan after ten.
        /// </summary>
        private void BeginInternal(SimonSaysAI owner, PlayerControllerB player, float spotlightLumens, float volumetricDimmer)
        {
            _owner = owner;
            _simonRoot = owner.transform;
            _player = player;
            CaptureRenderSettings();
            ApplyRenderDarkness();
            ScanScene();
            EnsureDarknessOverlay();
            _targetSpotlight = SpotlightController.SpawnForTarget(player.transform, spotlightLumens, volumetricDimmer);
            PlaySpotlightStartSfx();
            _reapplyTimer = ReapplyInterval;
            _rescanTimer = SceneRescanInterval;
        }

        private void Update()
        {
            if (!IsStillValid())
            {
                EndActive();
                return;
            }

            // Darkness is written every frame, so other code that resets the ambient settings is
            // overridden while the effect runs.
            ApplyRenderDarkness();
            float dt = Time.unscaledDeltaTime;

            // A rescan retries filters on tracked sources too, so it resets the reapply timer and
            // skips this frame's reapply pass.
            _rescanTimer -= dt;
            if (_rescanTimer <= 0f)
            {
                _rescanTimer = SceneRescanInterval;
                _reapplyTimer = ReapplyInterval;
                ScanScene();
                return;
            }

            _reapplyTimer -= dt;
            if (_reapplyTimer <= 0f)
            {
                _reapplyTimer = ReapplyInterval;
                ReapplyTracked();
            }
        }

        /// <summary>
        /// Requires the owner, Simon's root and the target to exist, and the local player to be
        /// that target, matched by actualClientId, and still alive; on any other client the effect
        /// ends on its first Update.
        /// </summary>
        private bool IsStillValid()
        {
            if ((UnityEngine.Object)_owner == (UnityEngine.Object)null || (UnityEngine.Object)_simonRoot == (UnityEngine.Object)null
                || (UnityEngine.Object)_player == (UnityEngine.Object)null) return false;

            PlayerControllerB local = (UnityEngine.Object)StartOfRound.Instance != (UnityEngine.Object)null
                ? StartOfRound.Instance.localPlayerController : null;
            return (UnityEngine.Object)local != (UnityEngine.Object)null
                && local.actualClientId == _player.actualClientId
                && !local.isPlayerDead;
        }

        /// <summary>
        /// Only the first capture counts, so a repeated call cannot record values that are already
        /// darkened as the originals.
        /// </summary>
        private void CaptureRenderSettings()
        {
            if (_renderState.Captured) return;
            _renderState = new RenderSettingsState
            {
                Captured = true,
                AmbientMode = RenderSettings.ambientMode,
                AmbientLight = RenderSettings.ambientLight,
                AmbientIntensity = RenderSettings.ambientIntensity,
                ReflectionIntensity = RenderSettings.reflectionIntensity
            };
        }

        /// <summary>
        /// Flat, near-black ambient with almost no reflections; this writes global settings
        /// directly and relies on CaptureRenderSettings having run first.
        /// </summary>
        private static void ApplyRenderDarkness()
        {
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.0015f, 0.0015f, 0.002f, 1f);
            RenderSettings.ambientIntensity = 0.005f;
            RenderSettings.reflectionIntensity = 0.01f;
        }

        /// <summary>
        /// Unlike lights and audio, these settings are restored without checking for later changes;
        /// clearing Captured turns a second call into a no-op.
        /// </summary>
        private void RestoreRenderSettings()
        {
            if (!_renderState.Captured) return;
            RenderSettings.ambientMode = _renderState.AmbientMode;
            RenderSettings.ambientLight = _renderState.AmbientLight;
            RenderSettings.ambientIntensity = _renderState.AmbientIntensity;
            RenderSettings.reflectionIntensity = _renderState.ReflectionIntensity;
            _renderState.Captured = false;
        }

        private void ScanScene()
        {
            // Dim every light we haven't seen before, except a light inside a spotlight prefab.
            var lights = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                var light = lights[i];
                // A light already in the table is skipped, so each light is dimmed from its
                // original intensity only once.
                if ((UnityEngine.Object)light == (UnityEngine.Object)null || _dimmedLights.ContainsKey(light)) continue;
                if (IsFocusLight(light)) continue;
                _dimmedLights[light] = Dim(light);
            }

            // An already ducked source only gets another filter attempt, a source under Simon is
            // boosted, and any other source is ducked and tracked. Sources created later are
            // picked up by the next rescan.
            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            for (int i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                if ((UnityEngine.Object)source == (UnityEngine.Object)null) continue;
                if (_dampenedSources.TryGetValue(source, out var existing))
                    TryAttachLowPass(source, existing);
                else if (IsSimonSource(source))
                    BoostSimonSource(source);
                else
                    _dampenedSources[source] = Damp(source);
            }
        }

        /// <summary>
        /// A source that was silent at scan time has no filter yet; this retries once it starts
        /// playing.
        /// </summary>
        private void ReapplyTracked()
        {
            foreach (var kv in _dampenedSources)
            {
                if ((UnityEngine.Object)kv.Key != (UnityEngine.Object)null)
                    TryAttachLowPass(kv.Key, kv.Value);
            }
        }

        private struct DimmedLight
        {
            public float Original;
            public float Dimmed;
        }

        /// <summary>
        /// Both values are kept so that restore can tell whether anything changed the intensity
        /// since; for example, 2.0 becomes 0.07.
        /// </summary>
        private static DimmedLight Dim(Light light)
        {
            var st = new DimmedLight { Original = light.intensity, Dimmed = light.intensity * SceneLightMultiplier };
            light.intensity = st.Dimmed;
            return st;
        }

        private static bool IsFocusLight(Light light)
        {
            return (UnityEngine.Object)light != (UnityEngine.Object)null
                && (UnityEngine.Object)((UnityEngine.Component)light).GetComponentInParent<SpotlightController>() != (UnityEngine.Object)null;
        }

        /// <summary>
        /// A light is restored only if it still holds the dimmed value; a light changed by other
        /// code keeps its new value.
        /// </summary>
        private void RestoreSceneLights()
        {
            foreach (var kvp in _dimmedLights)
            {
                var light = kvp.Key;
                if ((UnityEngine.Object)light != (UnityEngine.Object)null
                    && Mathf.Approximately(light.intensity, kvp.Value.Dimmed))
                    light.intensity = kvp.Value.Original;
            }
            _dimmedLights.Clear();
        }
        /// <summary>
        /// Plays a non-spatial one-shot under Simon's root and destroys it 0.25 s after the clip
        /// ends. A missing clip plays nothing, and any exception is logged instead of failing
        /// Begin.
        /// </summary>
        private void PlaySpotlightStartSfx()
        {
            if ((UnityEngine.Object)Plugin.SpotlightStartClip == (UnityEngine.Object)null) return;
            try
            {
                var go = new GameObject("SimonSays_LocalSpotlightStartSfx");
                if ((UnityEngine.Object)_simonRoot != (UnityEngine.Object)null)
                    go.transform.SetParent(_simonRoot, false);
                var src = go.AddComponent<AudioSource>();
                src.clip = Plugin.SpotlightStartClip;
                src.volume = 1f;
                src.spatialBlend = 0f;
                src.loop = false;
                src.Play();
                UnityEngine.Object.Destroy(go, Plugin.SpotlightStartClip.length + 0.25f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"SimonSaysFocusEffect.PlaySpotlightStartSfx: {ex}");
            }
        }

        /// <summary>
        /// Any AudioSource under Simon's transform, including one on the root itself, counts as
        /// Simon's.
        /// </summary>
        private bool IsSimonSource(AudioSource source)
        {
            return (UnityEngine.Object)source != (UnityEngine.Object)null
                && (UnityEngine.Object)_simonRoot != (UnityEngine.Object)null
                && ((UnityEngine.Component)source).transform.IsChildOf(_simonRoot);
        }

        /// <summary>
        /// The volume is ducked even when no filter can be attached yet.
        /// </summary>
        private static DampedSource Damp(AudioSource source)
        {
            var st = new DampedSource { Volume = source.volume, Ducked = source.volume * OtherAudioVolumeMultiplier };
            source.volume = st.Ducked;
            TryAttachLowPass(source, st);
            return st;
        }

        /// <summary>
        /// Returns early if a filter is already held or the source uses OccludeAudio, and waits
        /// while the source is not playing.
        /// </summary>
        private static void TryAttachLowPass(AudioSource source, DampedSource state)
        {
            if ((UnityEngine.Object)state.LowPass != (UnityEngine.Object)null || state.Occluded) return;
            if (!source.isPlaying) return;
            AttachLowPass(source, state);
        }

        /// <summary>
        /// A source with OccludeAudio is flagged and left without a filter. Otherwise an existing
        /// filter is borrowed with its settings saved, or a new one is added and marked for later
        /// removal. Either way the filter ends up enabled at 430 Hz with resonance 1.8.
        /// </summary>
        private static void AttachLowPass(AudioSource source, DampedSource state)
        {
            if ((UnityEngine.Object)((UnityEngine.Component)source).GetComponent<OccludeAudio>() != (UnityEngine.Object)null)
            {
                state.Occluded = true;
                return;
            }

            var existing = ((UnityEngine.Component)source).GetComponent<AudioLowPassFilter>();
            if ((UnityEngine.Object)existing == (UnityEngine.Object)null)
            {
                existing = ((UnityEngine.Component)source).gameObject.AddComponent<AudioLowPassFilter>();
                state.AddedLowPass = true;
            }
            else
            {
                state.LowPassEnabled = ((UnityEngine.Behaviour)existing).enabled;
                state.Cutoff = existing.cutoffFrequency;
                state.Resonance = existing.lowpassResonanceQ;
            }
            state.LowPass = existing;
            ((UnityEngine.Behaviour)existing).enabled = true;
            existing.cutoffFrequency = OtherAudioLowPassCutoff;
            existing.lowpassResonanceQ = 1.8f;
        }

        private struct SimonSourceState
        {
            public float Volume;
            public float MaxDistance;
            public float BoostedMaxDistance;
            public bool Voice;
            public float SpatialBlend;
            public OccludeAudio? Occlusion;
            public float LowPassOverride;
        }

        /// <summary>
        /// Each source is boosted once, to volume 1 and the boosted max distance; for example, a
        /// max distance of 25 becomes 42 while 60 stays 60. Keeping the boosted value lets restore
        /// check that the source is unchanged.
        /// </summary>
        private void BoostSimonSource(AudioSource source)
        {
            if (_boostedSimonSources.ContainsKey(source)) return;

            var state = new SimonSourceState
            {
                Volume = source.volume,
                MaxDistance = source.maxDistance,
                BoostedMaxDistance = Mathf.Max(source.maxDistance, SimonAudioMaxDistance)
            };

            source.volume = 1f;
            source.maxDistance = state.BoostedMaxDistance;
            // Only the owner's VoiceSource is made non-spatial and given the occlusion override.
            if ((UnityEngine.Object)_owner != (UnityEngine.Object)null && (UnityEngine.Object)source == (UnityEngine.Object)_owner.VoiceSource)
                FlattenVoice(source, ref state);
            _boostedSimonSources[source] = state;
        }

        /// <summary>
        /// If OccludeAudio is already overriding, it is left alone and no Occlusion is stored, so
        /// restore will not touch it.
        /// </summary>
        private static void FlattenVoice(AudioSource source, ref SimonSourceState state)
        {
            state.Voice = true;
            state.SpatialBlend = source.spatialBlend;
            source.spatialBlend = 0f;

            var occlusion = ((UnityEngine.Component)source).GetComponent<OccludeAudio>();
            if ((UnityEngine.Object)occlusion == (UnityEngine.Object)null || occlusion.overridingLowPass) return;
            state.Occlusion = occlusion;
            state.LowPassOverride = occlusion.lowPassOverride;
            occlusion.overridingLowPass = true;
            occlusion.lowPassOverride = SimonVoiceCutoff;
        }

        /// <summary>
        /// Each value goes back only if it still equals what this effect set, compared with
        /// Mathf.Approximately, so later changes by other code survive. A filter is removed or
        /// reset even when the volume check fails.
        /// </summary>
        private void RestoreAllAudio()
        {
            foreach (var kvp in _dampenedSources)
            {
                var source = kvp.Key;
                if ((UnityEngine.Object)source == (UnityEngine.Object)null) continue;

                var state = kvp.Value;
                if (Mathf.Approximately(source.volume, state.Ducked))
                    source.volume = state.Volume;
                if ((UnityEngine.Object)state.LowPass == (UnityEngine.Object)null) continue;

                if (state.AddedLowPass)
                    UnityEngine.Object.Destroy((UnityEngine.Object)state.LowPass);
                else
                {
                    ((UnityEngine.Behaviour)state.LowPass).enabled = state.LowPassEnabled;
                    state.LowPass.cutoffFrequency = state.Cutoff;
                    state.LowPass.lowpassResonanceQ = state.Resonance;
                }
            }
            _dampenedSources.Clear();

            foreach (var kvp in _boostedSimonSources)
            {
                var source = kvp.Key;
                if ((UnityEngine.Object)source == (UnityEngine.Object)null) continue;

                var state = kvp.Value;
                if (Mathf.Approximately(source.volume, 1f))
                    source.volume = state.Volume;
                if (Mathf.Approximately(source.maxDistance, state.BoostedMaxDistance))
                    source.maxDistance = state.MaxDistance;
                if (state.Voice && Mathf.Approximately(source.spatialBlend, 0f))
                    source.spatialBlend = state.SpatialBlend;

                var occlusion = state.Occlusion;
                // The override is undone only while it still shows this effect's cutoff value.
                if ((UnityEngine.Object)occlusion != (UnityEngine.Object)null
                    && occlusion.overridingLowPass
                    && Mathf.Approximately(occlusion.lowPassOverride, SimonVoiceCutoff))
                {
                    occlusion.overridingLowPass = false;
                    occlusion.lowPassOverride = state.LowPassOverride;
                }
            }
            _boostedSimonSources.Clear();
        }

        /// <summary>
        /// Effects are released before the host object is destroyed; the later OnDestroy call to
        /// ReleaseEffects does nothing because _released is set.
        /// </summary>
        private void EndInternal()
        {
            ReleaseEffects();
            if ((UnityEngine.Object)this != (UnityEngine.Object)null && (UnityEngine.Object)base.gameObject != (UnityEngine.Object)null)
                UnityEngine.Object.Destroy((UnityEngine.Object)base.gameObject);
        }

        /// <summary>
        /// Audio, lights and render settings are restored before the spotlight and the overlay are
        /// removed.
        /// </summary>
        private void ReleaseEffects()
        {
            if (_released) return;
            _released = true;
            RestoreAllAudio();
            RestoreSceneLights();
            RestoreRenderSettings();
            if ((UnityEngine.Object)_targetSpotlight != (UnityEngine.Object)null) _targetSpotlight.Despawn();
            if ((UnityEngine.Object)_darknessOverlayRoot != (UnityEngine.Object)null)
                UnityEngine.Object.Destroy((UnityEngine.Object)_darknessOverlayRoot);
        }

        /// <summary>
        /// Prefers the HUD's player-screen canvas, placed as the last sibling so it draws over the
        /// rest. Failing that, it builds its own screen-space overlay canvas at sorting order 650.
        /// The image stretches over its parent and ignores raycasts, so clicks pass through it.
        /// </summary>
        private void EnsureDarknessOverlay()
        {
            if ((UnityEngine.Object)_darknessOverlayRoot != (UnityEngine.Object)null) return;
            Canvas? parent = null;
            if ((UnityEngine.Object)HUDManager.Instance != (UnityEngine.Object)null
                && (UnityEngine.Object)HUDManager.Instance.playerScreenTexture != (UnityEngine.Object)null)
                parent = HUDManager.Instance.playerScreenTexture.canvas;

            _darknessOverlayRoot = new GameObject("SimonSays_FocusDarknessOverlay");
            if ((UnityEngine.Object)parent != (UnityEngine.Object)null)
            {
                _darknessOverlayRoot.transform.SetParent(parent.transform, false);
                _darknessOverlayRoot.transform.SetAsLastSibling();
            }
            else
            {
                // No Player HUD on screen -> an overlay of our own, on top of it.
                var canvas = _darknessOverlayRoot.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 650;
                var scaler = _darknessOverlayRoot.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
            }

            // A Canvas brings its own RectTransform; under the HUD the object has none yet, so one
            // is added before it is anchored.
            var rect = _darknessOverlayRoot.GetComponent<RectTransform>();
            if ((UnityEngine.Object)rect == (UnityEngine.Object)null) rect = _darknessOverlayRoot.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;

            var image = _darknessOverlayRoot.AddComponent<Image>();
            image.raycastTarget = false;
            image.color = new Color(0f, 0f, 0f, ScreenDarknessAlpha);
        }


        /// <summary>
        /// Covers destruction by any other route, so changes are still undone, and clears _active
        /// only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseEffects();
            if ((UnityEngine.Object)_active == (UnityEngine.Object)this) _active = null;
        }
    }
}
