/*
 * Keeps one lazily created object that plays one-shot kill sounds through a 2D audio source and
 * fades a full-screen black image out over time. FadeFromBlack and Play both go through
 * GetOrCreate, so whichever runs first builds the object; the overlay is only built on the first
 * alpha write. Clips are loaded by name from the mod's asset bundle and cached. Update advances
 * the fade each frame and destroys the object once the fade is done and the source has stopped;
 * Clear tears it down at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalraTec;

/// Client-only presentation that is its own object: the victim's screen fading up from black and
/// the kill's sound cues.
internal sealed class BoiledOneVictimEffects : MonoBehaviour
{
    private const string AudioPathPrefix = "Assets/ZENRIRIX/BoiledOne/Audio/";
    private const string AudioPathSuffix = ".wav";

    private static BoiledOneVictimEffects _instance;
    private static readonly Dictionary<string, AudioClip> Clips = new();

    private AudioSource _source;
    private GameObject _overlayRoot;
    private Image _overlay;
    private bool _fading;
    private float _fadeSeconds;

    internal static void FadeFromBlack()
    {
        var effects = GetOrCreate();
        // Resetting the elapsed time lets a second call restart the fade from its first alpha,
        // which is applied now rather than on the next Update.
        effects._fadeSeconds = 0f;
        effects._fading = true;
        effects.SetOverlayAlpha(BoiledOneKillTimeline.FadeAlpha(0f));
    }

    internal static void Play(string clipName)
    {
        AudioClip clip = LoadClip(clipName);
        if (clip != null)
        {
            GetOrCreate()._source.PlayOneShot(clip);
        }
    }

    internal static void Clear()
    {
        BoiledOneVictimEffects effects = _instance;
        // Clearing _instance first means a call right after Clear builds a new object, and this
        // object's later OnDestroy will not null that new instance.
        _instance = null;
        if (effects == null)
        {
            return;
        }

        if (effects._source != null)
        {
            effects._source.Stop();
        }
        effects._fading = false;
        // Destroy is deferred to the end of the frame, so Update is switched off here to keep it
        // from running in between.
        effects.enabled = false;
        effects.DestroyOverlay();
        Destroy(effects.gameObject);
    }

    private static BoiledOneVictimEffects GetOrCreate()
    {
        if (_instance != null)
        {
            return _instance;
        }

        var root = new GameObject("BoiledOneVictimEffects");
        var source = root.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // A spatial blend of 0 plays the cues as 2D sound, at the same volume wherever the
        // listener is.
        source.spatialBlend = 0f;
        source.volume = 1f;
        HUDManager hud = HUDManager.Instance;
        if (hud != null && hud.UIAudio != null)
        {
            // Through the game's UI mixer, so the cut respects the UI sound settings.
            source.outputAudioMixerGroup = hud.UIAudio.outputAudioMixerGroup;
        }

        _instance = root.AddComponent<BoiledOneVictimEffects>();
        _instance._source = source;
        return _instance;
    }

    private static AudioClip LoadClip(string clipName)
    {
        if (Clips.TryGetValue(clipName, out AudioClip cached))
        {
            return cached;
        }

        string assetPath = AudioPathPrefix + clipName + AudioPathSuffix;
        AudioClip clip = Plugin.ModAssets != null
            ? Plugin.ModAssets.LoadAsset<AudioClip>(assetPath)
            : null;
        if (clip == null)
        {
            Plugin.Log.LogWarning("[ZENRIRIX Boiled One] ralratec.bundle has no " + assetPath +
                "; the kill plays without it.");
        }

        // Stored even when null, so a missing clip is looked up and warned about only once.
        Clips[clipName] = clip;
        return clip;
    }

    private void Update()
    {
        if (_fading)
        {
            _fadeSeconds += Time.deltaTime;
            float alpha = BoiledOneKillTimeline.FadeAlpha(_fadeSeconds);
            SetOverlayAlpha(alpha);
            // The fade ends when FadeAlpha reaches 0 and only restarts through FadeFromBlack.
            _fading = alpha > 0f;
        }

        if (!_fading)
        {
            // The cut is a one-shot: gone once its sound ends and the image has faded out.
            if (_source == null || !_source.isPlaying)
            {
                // OnDestroy then clears _instance, so the next cue builds a fresh object.
                Destroy(gameObject);
            }
        }
    }

    private void SetOverlayAlpha(float alpha)
    {
        if (_overlay == null)
        {
            CreateOverlay();
        }

        _overlay.color = new Color(0f, 0f, 0f, alpha);
    }

    private void CreateOverlay()
    {
        Canvas hudCanvas = null;
        HUDManager hud = HUDManager.Instance;
        if (hud != null && hud.playerScreenTexture != null)
        {
            hudCanvas = hud.playerScreenTexture.canvas;
        }

        // Any earlier overlay is removed so each effects object has at most one.
        DestroyOverlay();
        _overlayRoot = new GameObject("BoiledOneVictimOverlay");
        if (hudCanvas != null)
        {
            // Drawn on top of the HUD canvas that shows the player's screen.
            _overlayRoot.transform.SetParent(hudCanvas.transform, false);
            _overlayRoot.transform.SetAsLastSibling();
        }
        else
        {
            // No HUD canvas: the effect owns a screen-space canvas instead.
            Canvas canvas = _overlayRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 650;
            CanvasScaler scaler = _overlayRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
        }

        // A plain GameObject starts with an ordinary Transform, so a RectTransform is added when
        // missing; 0..1 anchors with zero offsets stretch it over the whole parent.
        RectTransform rect = _overlayRoot.GetComponent<RectTransform>();
        if (rect == null)
        {
            rect = _overlayRoot.AddComponent<RectTransform>();
        }

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;

        _overlay = _overlayRoot.AddComponent<Image>();
        // Not a raycast target, so the overlay never blocks clicks on the UI under it.
        _overlay.raycastTarget = false;
    }

    private void DestroyOverlay()
    {
        if (_overlayRoot != null)
        {
            Destroy(_overlayRoot);
        }

        _overlayRoot = null;
        _overlay = null;
    }

    private void OnDestroy()
    {
        // The overlay may sit under the HUD canvas rather than this object, so it has to be
        // destroyed explicitly.
        DestroyOverlay();
        if (_instance == this)
        {
            _instance = null;
        }
    }
}
