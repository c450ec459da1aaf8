/*
 * Runs a local focus presentation for one SimonSaysAI and its target player, with at most one
 * instance active at a time through the static _active. Begin ends any running effect before
 * building a new one. That build spawns spotlights on the player and on Simon. When darkness is
 * enabled, it also adds a global HDRP volume that darkens the screen and dims the other lit scene
 * lights. It ducks and low-passes every other audio source and boosts sources under Simon's
 * transform. Update keeps checking that the local player is still the living target, fades the
 * darkness in, rescans the scene every ten seconds and retries low-pass filters every second.
 * Ending through EndFor, EndActive or destruction runs ReleaseEffects once, which restores audio
 * and lights only where they still hold the values this effect wrote, then removes the volume and
 * the spotlights.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using ObnoTec.Shared;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SimonSays.AI
{
    internal sealed class SimonSaysFocusEffect : MonoBehaviour
    {
        /// <summary>
        /// Ducked sources keep 8 % of their volume; a source at 0.5 drops to 0.04.
        /// </summary>
        private const float OtherAudioVolumeMultiplier = 0.08f;
        private const float OtherAudioLowPassCutoff = 430f;
        /// <summary>
        /// A floor, not a cap: BoostSimonSource keeps a larger existing maxDistance.
        /// </summary>
        private const float SimonAudioMaxDistance = 42f;
        private const float SimonVoiceCutoff = 10000f;
        /// <summary>
        /// Low-pass filters are retried once a second and the whole scene is rescanned every ten
        /// seconds; a rescan also resets the retry countdown.
        /// </summary>
        private const float ReapplyInterval = 1f;
        private const float SceneRescanInterval = 10f;

        /// <summary>
        /// The single running effect; the static helpers act on it only when the owner passed in
        /// matches.
        /// </summary>
        private static SimonSaysFocusEffect _active;

        /// <summary>
        /// Maps each damped source to the values captured before it was changed, so release can put
        /// them back; a source is added at most once per effect.
        /// </summary>
        private readonly Dictionary<AudioSource,
            SimonSaysFocusEffect.DampedSource> _dampenedSources =
            new Dictionary<AudioSource,
                SimonSaysFocusEffect.DampedSource>();

        private readonly Dictionary<AudioSource,
            SimonSaysFocusEffect.SimonSourceState> _boostedSimonSources =
            new Dictionary<AudioSource,
                SimonSaysFocusEffect.SimonSourceState>();

        /// <summary>
        /// Scene lights this effect dimmed, with their values before and after dimming; this is
        /// filled only when darkness is enabled.
        /// </summary>
        private readonly Dictionary<Light,
            SimonSaysFocusEffect.DimmedLight> _dimmedLights =
            new Dictionary<Light,
                SimonSaysFocusEffect.DimmedLight>();

        private SimonSaysAI _owner;
        private Transform _simonRoot;
        private PlayerControllerB _player;
        private SpotlightController _targetSpotlight;
        private SpotlightController _simonSpotlight;
        private float _reapplyTimer;
        private float _rescanTimer;
        private float _fadeElapsed;
        private bool _inBlackout;
        private bool _darknessEnabled;
        /// <summary>
        /// Set by the first ReleaseEffects call, so EndInternal, OnDestroy and Begin's failure path
        /// restore only once between them.
        /// </summary>
        private bool _released;
        private GameObject _darknessHost;
        private Volume _darknessVolume;
        private VolumeProfile _darknessProfile;
        private ColorAdjustments _colorAdjustments;
        private Vignette _vignette;

        /// <summary>
        /// Any running effect is torn down first, whatever its owner, so a new Begin always
        /// replaces it. _active is assigned only after BeginInternal succeeds, so it stays null on
        /// failure.
        /// </summary>
        public static void Begin(
            SimonSaysAI owner,
            PlayerControllerB player,
            float spotlightLumens,
            float volumetricDimmer)
        {
            if (owner == null
                || player == null) return;

            EndActive();
            GameObject host = null;
            SimonSaysFocusEffect effect = null;
            try
            {
                // The host is a fresh GameObject with no parent, so the effect outlives nothing by
                // itself; IsStillValid decides when it ends.
                host = new GameObject("SimonSays_LocalFocusEffect");
                effect = host.AddComponent<SimonSaysFocusEffect>();
                effect.BeginInternal(
                    owner,
                    player,
                    spotlightLumens,
                    volumetricDimmer);
                _active = effect;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"SimonSaysFocusEffect.Begin: {ex}");
                // The Destroy below triggers OnDestroy, which calls ReleaseEffects again; the
                // _released guard makes that second call a no-op.
                effect?.ReleaseEffects();
                if (host != null) UnityEngine.Object.Destroy(host);
            }
        }

        /// <summary>
        /// A null owner ends whatever effect is active; otherwise only the effect started for this
        /// owner is ended.
        /// </summary>
        public static void EndFor(SimonSaysAI owner)
        {
            if (_active == null) return;
            if (owner == null
                || _active._owner == owner)
                EndActive();
        }

        /// <summary>
        /// Recolours and rescales both spotlights. A scale of 0 or below switches the darkness to
        /// its blackout exposure and vignette, and any positive scale switches it back to the
        /// normal look.
        /// </summary>
        internal static void ApplySpotlightPresentation(
            SimonSaysAI owner,
            Color color,
            float intensityScale)
        {
            if (_active == null
                || _active._owner != owner) return;
            if (_active._targetSpotlight != null)
            {
                _active._targetSpotlight.SetColor(color);
                _active._targetSpotlight.SetIntensityScale(intensityScale);
            }
            if (_active._simonSpotlight != null)
            {
                _active._simonSpotlight.SetColor(color);
                _active._simonSpotlight.SetIntensityScale(intensityScale);
            }
            _active.SetBlackout(intensityScale <= 0f);
        }

        internal static void PulseSpotlights(
            SimonSaysAI owner,
            Color color,
            float durationSeconds)
        {
            if (_active == null
                || _active._owner != owner) return;
            // Either spotlight may have failed to spawn, hence the null-conditional calls.
            _active._targetSpotlight?.PulseColor(color, durationSeconds);
            _active._simonSpotlight?.PulseColor(color, durationSeconds);
        }

        /// <summary>
        /// _active is cleared before EndInternal, so the OnDestroy of the same object, or a nested
        /// EndActive, finds nothing left to end.
        /// </summary>
        public static void EndActive()
        {
            if (_active == null) return;
            SimonSaysFocusEffect effect = _active;
            _active = null;
            effect.EndInternal();
        }

        private void BeginInternal(
            SimonSaysAI owner,
            PlayerControllerB player,
            float spotlightLumens,
            float volumetricDimmer)
        {
            _owner = owner;
            _simonRoot = owner.transform;
            _player = player;
            _fadeElapsed = 0f;
            _inBlackout = false;

            // Zero or negative lumens turn darkness off. No volume is built, scene lights are left
            // untouched, and both spotlights spawn at 0 lumens.
            _darknessEnabled = spotlightLumens > 0f;
            if (_darknessEnabled)
                CreateDarknessVolume();

            // Scanning runs before the spotlights exist; on later rescans IsFocusLight keeps their
            // lights from being dimmed.
            ScanScene();

            // Spotlights get 3.2 times the configured lumens; 500 becomes 1600.
            float targetLumens = _darknessEnabled
                ? spotlightLumens * 3.2f
                : 0f;
            _targetSpotlight = SpotlightController.SpawnForTarget(
                player.transform,
                targetLumens,
                volumetricDimmer);

            _simonSpotlight = SpotlightController.SpawnForSimon(
                owner.transform,
                targetLumens,
                volumetricDimmer);
            _simonSpotlight?.SetColor(SpotlightController.SimonStageColor);

            PlaySpotlightStartSfx();

            // Both timers start full, so the first retry comes after one second and the first
            // rescan after ten.
            _reapplyTimer = ReapplyInterval;
            _rescanTimer = SceneRescanInterval;
        }

        private void Update()
        {
            // Validity is checked every frame, so the effect ends as soon as the owner, its
            // transform or the player is gone, or the local player changes or dies.
            if (!IsStillValid())
            {
                EndActive();
                return;
            }

            // Unscaled time keeps the fade and the timers independent of the game's time scale.
            float dt = Time.unscaledDeltaTime;

            if (_darknessVolume != null)
            {
                // Blackout is fully opaque; plain spotlights fade in over
                // a quarter second.
                if (_inBlackout)
                {
                    _darknessVolume.weight = 1f;
                }
                else if (_fadeElapsed < 0.25f)
                {
                    // _fadeElapsed advances only outside blackout; e.g. 0.1 s in, the weight is
                    // 0.4, and from 0.25 s on it stays at 1.
                    _fadeElapsed += dt;
                    _darknessVolume.weight = Mathf.Clamp01(
                        _fadeElapsed / 0.25f);
                }
                else
                {
                    _darknessVolume.weight = 1f;
                }
            }

            _rescanTimer -= dt;
            // A rescan already retries filters on tracked sources, so this frame skips the
            // separate retry and resets its timer.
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
        /// Blackout deepens post exposure from -1.95 to -4.8 and the vignette from 0.58 to 0.9;
        /// leaving it restores the starting values of CreateDarknessVolume. Without a volume only
        /// the flag changes.
        /// </summary>
        private void SetBlackout(bool blackout)
        {
            _inBlackout = blackout;
            if (_colorAdjustments != null)
                _colorAdjustments.postExposure.Override(blackout
                    ? -4.8f
                    : -1.95f);
            if (_vignette != null)
            {
                _vignette.intensity.Override(blackout
                    ? 0.9f
                    : 0.58f);
            }
        }

        private bool IsStillValid()
        {
            // Client ids are compared rather than object references, so the effect lasts only
            // while the local player is the tracked target and alive.
            if (_owner == null
                || _simonRoot == null
                || _player == null) return false;
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = round != null
                ? round.localPlayerController
                : null;
            return local != null
                && local.actualClientId == _player.actualClientId
                && !local.isPlayerDead;
        }

        private void CreateDarknessVolume()
        {
            HUDManager hud = HUDManager.Instance;
            try
            {
                _darknessHost = new GameObject("SimonSays_FocusDarknessVolume");
                // Uses the layer of the HUD's insanity filter, or layer 0 when there is none.
                _darknessHost.layer = hud != null && hud.insanityScreenFilter != null
                    ? hud.insanityScreenFilter.gameObject.layer
                    : 0;

                _darknessVolume = _darknessHost.AddComponent<Volume>();
                _darknessVolume.isGlobal = true;
                // Two above the highest HUD volume priority, so this volume outranks the HUD's own
                // filters.
                _darknessVolume.priority =
                    (hud != null ? HighestHudVolumePriority(hud) : 0f) + 2f;
                // Weight starts at 0 and Update fades it in over a quarter second.
                _darknessVolume.weight = 0f;

                // This profile and its components belong to the effect; DestroyDarknessVolume
                // destroys all of them.
                _darknessProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _darknessVolume.sharedProfile = _darknessProfile;

                _colorAdjustments = _darknessProfile.Add<ColorAdjustments>(false);
                _colorAdjustments.postExposure.Override(-1.95f);
                _colorAdjustments.contrast.Override(28f);
                _colorAdjustments.saturation.Override(-12f);

                _vignette = _darknessProfile.Add<Vignette>(false);
                _vignette.mode.Override(VignetteMode.Procedural);
                _vignette.color.Override(Color.black);
                _vignette.intensity.Override(0.58f);
                _vignette.smoothness.Override(0.45f);
                _vignette.rounded.Override(false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "[SimonSays] Focus HDRP darkness volume could not be created: "
                    + ex.Message);
                // Any partial volume is torn down. _darknessEnabled stays true, so scene lights
                // are still dimmed even though the screen darkening is missing.
                DestroyDarknessVolume();
            }
        }

        private static float HighestHudVolumePriority(HUDManager hud)
        {
            // Takes the highest priority among the HUD's volumes and ignores null ones; if every
            // volume is missing or below 0, the result is 0.
            float priority = 0f;
            priority = Higher(priority, hud.playerGraphicsVolume);
            priority = Higher(priority, hud.drunknessFilter);
            priority = Higher(priority, hud.poisonFilter);
            priority = Higher(priority, hud.insanityScreenFilter);
            priority = Higher(priority, hud.flashbangScreenFilter);
            priority = Higher(priority, hud.CadaverBloomFilter);
            priority = Higher(priority, hud.underwaterScreenFilter);
            return priority;
        }

        private static float Higher(float priority, Volume volume)
        {
            return volume != null && volume.priority > priority
                ? volume.priority
                : priority;
        }

        /// <summary>
        /// Handles a partly built volume: each piece is null-checked and every field is cleared at
        /// the end, so a second call does nothing.
        /// </summary>
        private void DestroyDarknessVolume()
        {
            if (_darknessVolume != null)
            {
                _darknessVolume.weight = 0f;
                _darknessVolume.enabled = false;
                _darknessVolume.sharedProfile = null;
            }
            if (_darknessHost != null)
            {
                _darknessHost.SetActive(false);
                UnityEngine.Object.Destroy(_darknessHost);
            }
            if (_colorAdjustments != null)
                UnityEngine.Object.Destroy(_colorAdjustments);
            if (_vignette != null)
                UnityEngine.Object.Destroy(_vignette);
            if (_darknessProfile != null)
                UnityEngine.Object.Destroy(_darknessProfile);
            _darknessHost = null;
            _darknessVolume = null;
            _darknessProfile = null;
            _colorAdjustments = null;
            _vignette = null;
        }

        private void ScanScene()
        {
            // With darkness on, every lit scene light is dimmed. Lights found
            // by later rescans get the same treatment; focus teardown restores
            // the original intensity for each one.
            // Without darkness the scene lights are left alone.
            if (_darknessEnabled)
            {
                Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();

                for (int i = 0; i < lights.Length;
                    i++)
                {
                    Light other = lights[i];
                    // Skipping lights already tracked keeps a rescan from dimming a light twice
                    // and compounding the 1.5 % factor.
                    if (other == null
                        || _dimmedLights.ContainsKey(other)
                        || IsFocusLight(other)) continue;
                    DimmedLight state;
                    if (TryDim(other, out state))
                        _dimmedLights[other] = state;
                }
            }

            // Every source goes through each scan. Tracked ones only get another low-pass attempt,
            // sources under Simon's transform are boosted, and any other new source is ducked.
            AudioSource[] sources =
                UnityEngine.Object.FindObjectsOfType<AudioSource>();

            for (int i = 0; i < sources.Length;
                i++)
            {
                AudioSource other = sources[i];
                if (other == null) continue;

                DampedSource existing;
                if (_dampenedSources.TryGetValue(other, out existing))
                {
                    // Already ours; make sure the low-pass is present.
                    TryAttachLowPass(other, existing);
                    continue;
                }

                if (IsSimonSource(other))
                {
                    BoostSimonSource(other);
                    continue;
                }

                _dampenedSources[other] = Damp(other);
            }
        }

        private void ReapplyTracked()
        {
            foreach (KeyValuePair<AudioSource,
                SimonSaysFocusEffect.DampedSource> pair in
                _dampenedSources)
            {
                if (pair.Key == null) continue;
                TryAttachLowPass(pair.Key, pair.Value);
            }
        }

        private struct DimmedLight
        {
            /// <summary>
            /// HdLight stays null for lights dimmed through Light.intensity alone, and
            /// RestoreSceneLights chooses its restore path from that.
            /// </summary>
            public HDAdditionalLightData HdLight;
            public LightUnit Unit;
            public float OriginalHd;
            public float DimmedHd;
            public float OriginalLight;
            public float DimmedLightIntensity;
        }

        /// <summary>
        /// Dims a lit light, through its HDRP light data when present, and
        /// records what is needed to restore it.
        /// </summary>
        private static bool TryDim(Light light, out DimmedLight state)
        {
            state = default(DimmedLight);
            try
            {
                float originalLight = light.intensity;
                // Unlit lights are not recorded, so restore never touches them.
                if (originalLight <= 0f) return false;

                HDAdditionalLightData hd =
                    light.GetComponent<HDAdditionalLightData>();
                if (hd != null)
                {
                    float originalHd = hd.intensity;
                    LightUnit unit = hd.lightUnit;
                    // Dims to 1.5 %, e.g. 600 becomes 9 in the light's own unit. Light.intensity
                    // is read back afterwards so that restore can check both values.
                    float dimmed = originalHd * 0.015f;
                    hd.SetIntensity(dimmed, unit);
                    state = new DimmedLight
                    {
                        HdLight = hd,
                        Unit = unit,
                        OriginalHd = originalHd,
                        DimmedHd = dimmed,
                        OriginalLight = originalLight,
                        DimmedLightIntensity = light.intensity
                    };
                }
                else
                {
                    float dimmed = originalLight * 0.015f;
                    light.intensity = dimmed;
                    state = new DimmedLight
                    {
                        OriginalLight = originalLight,
                        DimmedLightIntensity = dimmed
                    };
                }
                return true;
            }
            catch
            {
                // A light that refuses to be changed is skipped.
                return false;
            }
        }

        /// <summary>
        /// Excludes any light under a SpotlightController from dimming, which covers both
        /// spotlights this effect spawns.
        /// </summary>
        private static bool IsFocusLight(Light light)
        {
            return light != null
                && light.GetComponentInParent<SpotlightController>() != null;
        }

        private void RestoreSceneLights()
        {
            foreach (KeyValuePair<Light,
                SimonSaysFocusEffect.DimmedLight> pair in _dimmedLights)
            {
                Light light = pair.Key;
                DimmedLight state = pair.Value;
                if (light == null) continue;
                try
                {
                    if (state.HdLight != null)
                    {
                        // Only undo what we did. If something else moved the
                        // intensity in the meantime, that change wins.
                        if (Mathf.Approximately(
                                state.HdLight.intensity, state.DimmedHd)
                            && Mathf.Approximately(
                                light.intensity, state.DimmedLightIntensity))
                        {
                            state.HdLight.SetIntensity(
                                state.OriginalHd, state.Unit);
                        }
                    }
                    else if (Mathf.Approximately(
                        light.intensity, state.DimmedLightIntensity))
                    {
                        light.intensity = state.OriginalLight;
                    }
                }
                catch
                {
                    // Nothing left to restore.
                }
            }
            // Entries skipped because they were destroyed or changed elsewhere are dropped without
            // being restored.
            _dimmedLights.Clear();
        }

        /// <summary>
        /// Plays a one-shot cue at full volume, parented to Simon, and destroys it a quarter second
        /// after the clip length; nothing happens when no clip is loaded.
        /// </summary>
        private void PlaySpotlightStartSfx()
        {
            if (Plugin.SpotlightStartClip == null) return;
            try
            {
                GameObject host = new GameObject(
                    "SimonSays_LocalSpotlightStartSfx");
                if (_simonRoot != null) host.transform.SetParent(_simonRoot, false);
                AudioSource source = host.AddComponent<AudioSource>();
                source.clip = Plugin.SpotlightStartClip;
                source.volume = 1f;
                source.spatialBlend = 0f;
                source.loop = false;
                CreatureAudioSetup.ConfigureSpatial(source, false);
                source.Play();
                UnityEngine.Object.Destroy(host,
                    Plugin.SpotlightStartClip.length + 0.25f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"SimonSaysFocusEffect.PlaySpotlightStartSfx: {ex}");
            }
        }

        private bool IsSimonSource(AudioSource source)
        {
            // Transform.IsChildOf is also true for Simon's own transform, so sources on the root
            // count as well.
            return source != null
                && _simonRoot != null
                && source.transform.IsChildOf(_simonRoot);
        }

        /// <summary>
        /// A class rather than a struct, so TryAttachLowPass writes the filter into the
        /// dictionary's entry in place.
        /// </summary>
        private sealed class DampedSource
        {
            public float Volume;
            public float Ducked;
            public bool Occluded;
            public AudioLowPassFilter LowPass;
            public bool AddedLowPass;
            public bool LowPassEnabled;
            public float Cutoff;
            public float Resonance;
        }

        private static DampedSource Damp(AudioSource source)
        {
            DampedSource state = new DampedSource();
            state.Volume = source.volume;
            // Volume holds the original level and Ducked the written one, which is what restore
            // compares against.
            state.Ducked = source.volume * OtherAudioVolumeMultiplier;
            source.volume = state.Ducked;
            TryAttachLowPass(source, state);
            return state;
        }

        private static void TryAttachLowPass(
            AudioSource source,
            SimonSaysFocusEffect.DampedSource state)
        {
            // Stops once a filter is recorded or the source has occlusion handling. Sources that
            // are not playing are retried on the next retry or rescan.
            if (state.LowPass != null || state.Occluded) return;
            if (!source.isPlaying) return;

            AttachLowPass(source, state);
        }

        private static void AttachLowPass(
            AudioSource source,
            SimonSaysFocusEffect.DampedSource state)
        {
            // Sources with their own occlusion handling keep their filter.
            OccludeAudio occlusion = source.GetComponent<OccludeAudio>();
            if (occlusion != null)
            {
                state.Occluded = true;
                return;
            }

            // An existing filter has its enabled flag, cutoff and resonance saved for restore; an
            // added one is flagged so restore destroys it. Either way it is forced on at 430 Hz
            // with a resonance of 1.8.
            AudioLowPassFilter filter = source.GetComponent<AudioLowPassFilter>();
            if (filter == null)
            {
                filter = source.gameObject.AddComponent<AudioLowPassFilter>();
                state.AddedLowPass = true;
            }
            else
            {
                state.LowPassEnabled = filter.enabled;
                state.Cutoff = filter.cutoffFrequency;
                state.Resonance = filter.lowpassResonanceQ;
            }

            state.LowPass = filter;
            filter.enabled = true;
            filter.cutoffFrequency = OtherAudioLowPassCutoff;
            filter.lowpassResonanceQ = 1.8f;
        }

        private void BoostSimonSource(AudioSource source)
        {
            // Each source is boosted once, so a rescan cannot overwrite the saved originals with
            // the already boosted values.
            if (_boostedSimonSources.ContainsKey(source)) return;

            SimonSourceState state = new SimonSourceState();
            state.Volume = source.volume;
            state.MaxDistance = source.maxDistance;
            // e.g. a maxDistance of 30 becomes 42, and 60 stays 60.
            state.BoostedMaxDistance = Mathf.Max(
                source.maxDistance,
                SimonAudioMaxDistance);
            source.volume = 1f;
            source.maxDistance = state.BoostedMaxDistance;

            // Only the owner's VoiceSource gets the 2D blend and the occlusion override.
            if (_owner != null && source == _owner.VoiceSource)
                FlattenVoice(source, ref state);

            _boostedSimonSources[source] = state;
        }

        /// <summary>
        /// A struct, so BoostSimonSource passes it by ref into FlattenVoice and stores the filled
        /// copy afterwards.
        /// </summary>
        private struct SimonSourceState
        {
            public float Volume;
            public float MaxDistance;
            public float BoostedMaxDistance;
            public bool Voice;
            public float SpatialBlend;
            public OccludeAudio Occlusion;
            public float LowPassOverride;
        }

        // Voice only: a 2D blend and an open low-pass override keep Simon's
        // voice clear regardless of distance and walls.
        private static void FlattenVoice(
            AudioSource source,
            ref SimonSourceState state)
        {
            state.Voice = true;
            state.SpatialBlend = source.spatialBlend;
            source.spatialBlend = 0f;

            OccludeAudio occlusion = source.GetComponent<OccludeAudio>();
            // An occlusion component already overriding its low-pass is left alone, and Occlusion
            // stays null, so restore won't touch it.
            if (occlusion == null || occlusion.overridingLowPass) return;
            state.Occlusion = occlusion;
            state.LowPassOverride = occlusion.lowPassOverride;
            occlusion.overridingLowPass = true;
            occlusion.lowPassOverride = SimonVoiceCutoff;
        }

        /// <summary>
        /// Each written value is undone only while it still matches what this effect set; e.g. a
        /// ducked source that other code later set to 0.3 stays at 0.3.
        /// </summary>
        private void RestoreAllAudio()
        {
            foreach (KeyValuePair<AudioSource,
                SimonSaysFocusEffect.DampedSource> pair in
                _dampenedSources)
            {
                AudioSource source = pair.Key;
                if (source == null) continue;
                DampedSource state = pair.Value;

                // Only undo our own writes if nothing moved the value since.
                if (Mathf.Approximately(source.volume, state.Ducked))
                    source.volume = state.Volume;

                if (state.LowPass == null) continue;
                // Added filters are destroyed, and reused ones get their saved settings back.
                if (state.AddedLowPass)
                {
                    UnityEngine.Object.Destroy(state.LowPass);
                }
                else
                {
                    state.LowPass.enabled = state.LowPassEnabled;
                    state.LowPass.cutoffFrequency = state.Cutoff;
                    state.LowPass.lowpassResonanceQ = state.Resonance;
                }
            }
            _dampenedSources.Clear();

            foreach (KeyValuePair<AudioSource,
                SimonSaysFocusEffect.SimonSourceState> pair in
                _boostedSimonSources)
            {
                AudioSource source = pair.Key;
                if (source == null) continue;
                SimonSourceState state = pair.Value;

                // Compared against 1 and the boosted distance, so values changed since by other
                // code are kept.
                if (Mathf.Approximately(source.volume, 1f))
                    source.volume = state.Volume;
                if (Mathf.Approximately(source.maxDistance,
                    state.BoostedMaxDistance))
                    source.maxDistance = state.MaxDistance;

                if (state.Voice && Mathf.Approximately(source.spatialBlend, 0f))
                    source.spatialBlend = state.SpatialBlend;
                if (state.Occlusion != null
                    && state.Occlusion.overridingLowPass
                    && Mathf.Approximately(state.Occlusion.lowPassOverride,
                        SimonVoiceCutoff))
                {
                    state.Occlusion.overridingLowPass = false;
                    state.Occlusion.lowPassOverride = state.LowPassOverride;
                }
            }
            _boostedSimonSources.Clear();
        }

        private void EndInternal()
        {
            // Restore before the effect object is destroyed.
            ReleaseEffects();

            // Unity's overloaded null check lets a component that is already destroyed skip the
            // second Destroy.
            if (this != null && gameObject != null)
                Destroy(gameObject);
        }

        /// <summary>
        /// Restores audio, then lights, then removes the volume, then despawns the spotlights; once
        /// _released is set, any later call does nothing.
        /// </summary>
        private void ReleaseEffects()
        {
            if (_released) return;
            _released = true;

            RestoreAllAudio();
            RestoreSceneLights();
            DestroyDarknessVolume();

            if (_targetSpotlight != null)
            {
                _targetSpotlight.Despawn();
                _targetSpotlight = null;
            }
            if (_simonSpotlight != null)
            {
                _simonSpotlight.Despawn();
                _simonSpotlight = null;
            }
        }

        private void OnDestroy()
        {
            ReleaseEffects();
            // Clears _active only if it still points here, so destroying an old effect leaves a
            // newer one running.
            if (_active == this) _active = null;
        }
    }
}
