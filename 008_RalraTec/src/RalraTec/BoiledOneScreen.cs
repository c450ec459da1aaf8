/*
 * Drives the sounds, overlays, smear and colour loss a haunt puts on the local player, reading the
 * haunt component beside it. Each Update checks that this client's player is the live target while
 * haunting or killing, and otherwise releases everything. When active, it ticks the shared slow,
 * then advances the overlay, smear and colour loss from their start times. Play handles exhaustion
 * events: it sets fear, builds the audio sources on first use and starts the dim, flash or whisper
 * smear, which Update then runs out. Release tears down every object created here and drops this
 * component's hold on the slow.
 */
using System;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using ObnoTec.Shared;

namespace RalraTec;

/// The Boiled One's screen effects on its local target.
///
/// The colour loss is a global post-processing volume that sits above the HUD's own
/// filter volumes and is weighted by the Boiled One's distance.
///
/// The horn dim and the scare flash are drawn on the canvas of the HUD's player_screen
/// image. The whisper smear is a copy of that screen laid just above it.
internal sealed class BoiledOneScreen : MonoBehaviour
{
    /// <summary>
    /// The colour-loss host, volume, profile and overrides are kept so DestroyColourLoss can free
    /// each of them; a null _colourLossVolume means nothing is built yet.
    /// </summary>
    private GameObject? _colourLossHost;
    private Volume? _colourLossVolume;
    private VolumeProfile? _colourLossProfile;
    private ColorAdjustments? _colourAdjustments;
    private ChannelMixer? _channelMixer;
    private LiftGammaGain? _liftGammaGain;
    /// <summary>
    /// Set when building the volume threw, so UpdateColourLoss stops retrying; only Release clears
    /// it, which lets the next haunt try again.
    /// </summary>
    private bool _colourLossFailed;

    /// <summary>
    /// Assigned in Awake from the same object; IsActive checks it for null before anything else
    /// uses it.
    /// </summary>
    private IBoiledOneHaunt _haunt = null!;

    /// <summary>
    /// Three separate sources let the horn, a whisper and a scream overlap; PlayLine stops only the
    /// source it is given.
    /// </summary>
    private GameObject? _audioHost;
    private AudioSource? _hornSource;
    private AudioSource? _voiceSource;
    private AudioSource? _screamSource;

    /// <summary>
    /// The dim and the flash run from their start times, and _flashSet picks one of the three frame
    /// sets. _shownFrame is the frame last applied, so the texture is swapped only when the frame
    /// index changes.
    /// </summary>
    private GameObject? _overlayRoot;
    private Image? _dimImage;
    private RawImage? _scareImage;
    private bool _dimRunning;
    private float _dimStart;
    private bool _flashRunning;
    private float _flashStart;
    private int _flashSet;
    /// <summary>
    /// -1 means no frame has been applied yet, so frame 0 counts as a change.
    /// </summary>
    private int _shownFrame = -1;
    /// <summary>
    /// False when the current frame's texture or the scare image is missing; the scare layer then
    /// stays hidden while the flash keeps its timing.
    /// </summary>
    private bool _frameShown;

    /// <summary>
    /// The live player screen the smear samples, captured in StartSmear.
    /// </summary>
    private RawImage? _smearScreen;
    private GameObject? _smearObject;
    private RawImage? _smearImage;
    /// <summary>
    /// The accumulation holds the smeared picture that _smearImage shows; the scratch receives each
    /// new live frame, made opaque, before it is blended in.
    /// </summary>
    private RenderTexture? _smearAccumulation;
    private RenderTexture? _smearScratch;
    private Material? _smearOpaqueMaterial;
    private Material? _smearBlendMaterial;
    private bool _smearRunning;
    private float _smearStart;
    /// <summary>
    /// Time of the next blend into the accumulation, pushed 0.027 s ahead after each blend.
    /// </summary>
    private float _nextSmearBlend;

    /// Weighs the colour loss by the Boiled One's distance, creating the volume the
    /// first time it is needed. A failed creation is not retried until Release.
    private void UpdateColourLoss(PlayerControllerB local)
    {
        // Weight stays 0 when colour loss is off in config or the haunt is not present, which
        // fades an existing volume out without destroying it.
        float weight = 0f;
        if (Plugin.ModConfig.ColourLoss.Value && _haunt.IsPresent)
        {
            float distance = Vector3.Distance(local.transform.position, transform.position);
            // Example: at 8.5725 m, halfway between the near 5.715 m and the far 11.43 m, the
            // weight is (11.43 - 8.5725) / 5.715 = 0.5.
            weight = BoiledOneScreenCurves.ColourLossStrength(distance);
        }

        // The volume is built only once some weight is needed, and never after a failure. When
        // there is no HUD, CreateColourLoss returns without building, so it is tried again next
        // frame.
        if (weight > 0f && _colourLossVolume == null && !_colourLossFailed)
        {
            CreateColourLoss();
        }

        if (_colourLossVolume != null)
        {
            _colourLossVolume.weight = weight;
        }
    }

    /// Builds the global volume that fades colour out as the Boiled One nears. It
    /// starts at weight 0, and is torn down again when it cannot be built.
    private void CreateColourLoss()
    {
        HUDManager? hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }

        try
        {
            _colourLossHost = new GameObject("BoiledOneColourLoss");
            // Volumes affect only cameras whose volume layer mask includes their layer, so the
            // host takes the layer of the HUD's insanity filter, falling back to layer 0 without
            // one.
            _colourLossHost.layer = hud.insanityScreenFilter != null ? hud.insanityScreenFilter.gameObject.layer : 0;

            _colourLossVolume = _colourLossHost.AddComponent<Volume>();
            _colourLossVolume.isGlobal = true;
            // One above the highest HUD filter priority, so these overrides win wherever a HUD
            // filter sets the same parameter.
            _colourLossVolume.priority = HighestHudVolumePriority(hud) + 1f;
            _colourLossVolume.weight = 0f;

            _colourLossProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _colourLossVolume.sharedProfile = _colourLossProfile;

            // The false argument adds the component without overriding all of its parameters; only
            // those given Override below take effect.
            _colourAdjustments = _colourLossProfile.Add<ColorAdjustments>(false);
            // Post exposure is measured in stops, so log2(0.85), about -0.23, scales brightness by
            // 0.85.
            _colourAdjustments.postExposure.Override(Mathf.Log(0.85f, 2f));

            _channelMixer = _colourLossProfile.Add<ChannelMixer>(false);
            // Every output channel gets the same mix of the three inputs, so red, green and blue
            // come out equal and the picture turns grey at full weight.
            _channelMixer.redOutRedIn.Override(27.2f);
            _channelMixer.redOutGreenIn.Override(67.4f);
            _channelMixer.redOutBlueIn.Override(5.4f);
            _channelMixer.greenOutRedIn.Override(27.2f);
            _channelMixer.greenOutGreenIn.Override(67.4f);
            _channelMixer.greenOutBlueIn.Override(5.4f);
            _channelMixer.blueOutRedIn.Override(27.2f);
            _channelMixer.blueOutGreenIn.Override(67.4f);
            _channelMixer.blueOutBlueIn.Override(5.4f);

            _liftGammaGain = _colourLossProfile.Add<LiftGammaGain>(false);
            // Red gain at 1.2, with green and blue at 1, tints the grey picture toward red.
            _liftGammaGain.gain.Override(new Vector4(1.2f, 1f, 1f, 0f));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Boiled One colour loss volume could not be created; no colour loss this haunt: " + e.Message);
            // Tears down whatever part was built, so a partly made volume never stays in the
            // scene.
            DestroyColourLoss();
            _colourLossFailed = true;
        }
    }

    /// The highest priority among the HUD's own filter volumes, so that the colour
    /// loss can be placed above all of them.
    private static float HighestHudVolumePriority(HUDManager hud)
    {
        // Starting at 0 keeps the result from going below 0, so the colour loss priority is at
        // least 1; Higher skips HUD volumes that are null.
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

    private static float Higher(float priority, Volume? volume)
    {
        return volume != null && volume.priority > priority ? volume.priority : priority;
    }

    private void DestroyColourLoss()
    {
        if (_colourLossHost != null)
        {
            // Destroying the host also removes the Volume on it. The override components and the
            // profile are assets not owned by the host, so each is destroyed on its own.
            Destroy(_colourLossHost);
        }
        if (_colourAdjustments != null)
        {
            Destroy(_colourAdjustments);
        }
        if (_channelMixer != null)
        {
            Destroy(_channelMixer);
        }
        if (_liftGammaGain != null)
        {
            Destroy(_liftGammaGain);
        }
        if (_colourLossProfile != null)
        {
            Destroy(_colourLossProfile);
        }
        // Nulling every field lets Release run repeatedly, and lets UpdateColourLoss build afresh
        // next time.
        _colourLossHost = null;
        _colourLossVolume = null;
        _colourLossProfile = null;
        _colourAdjustments = null;
        _channelMixer = null;
        _liftGammaGain = null;
    }

    private void Awake()
    {
        _haunt = GetComponent<IBoiledOneHaunt>();
    }

    private void Update()
    {
        // When this client is not the target, is dead, or the phase is neither haunting nor
        // killing, everything is released each frame; Release does nothing when nothing is built.
        if (!IsActive(out PlayerControllerB? local))
        {
            Release();
            return;
        }

        BoiledOneScreenAssets.EnsureLoaded();
        // In the killing phase the effects stay active, but the whisper voice and the flash are
        // cut.
        if (_haunt.Phase != BoiledOnePhase.Haunting)
        {
            StopWhisperAndFlash();
        }

        // Ticking the slow here expires holds whose end time has passed, even on frames with no
        // new hold.
        BoiledOneScreenSlow.Tick(Time.time);
        // The overlay, smear and colour loss each take their timing from Time.time, so they
        // advance independently of one another.
        UpdateOverlay();
        UpdateSmear();
        UpdateColourLoss(local);
    }

    private void OnDisable()
    {
        // Disabling or destroying the component must undo the effects, above all the shared slow,
        // which would otherwise keep the player slowed.
        Release();
    }

    private void OnDestroy()
    {
        Release();
    }

    /// Plays the exhaustion events on the local target, unless the haunt is past
    /// haunting or the target is in the ship.
    public void Play(BoiledOneExhaustionEvents events)
    {
        // The in-ship check uses both the haunt's flag and the local controller's flag; if any
        // condition fails, all events are skipped, fear included.
        if (!IsActive(out PlayerControllerB? local) || _haunt.Phase != BoiledOnePhase.Haunting || _haunt.TargetInShip || local.isInHangarShipRoom)
        {
            return;
        }

        // Fear comes from the event mix and is applied only when it is positive and enabled in
        // config.
        float fear = BoiledOneExhaustionRules.FearLevel(events);
        if (fear > 0f && Plugin.ModConfig.FearEnabled.Value)
        {
            local.JumpToFearLevel(fear, true);
        }

        BoiledOneScreenAssets.EnsureLoaded();
        // From here on the audio sources exist, which is what the null-forgiving uses below rely
        // on.
        EnsureAudio();

        if ((events & BoiledOneExhaustionEvents.HornAndDim) != 0)
        {
            if (BoiledOneScreenAssets.Horn != null)
            {
                // PlayOneShot lets repeated horns overlap on one source.
                _hornSource!.PlayOneShot(BoiledOneScreenAssets.Horn!, 1f);
            }
            StartDim();
        }
        if ((events & BoiledOneExhaustionEvents.Whisper) != 0)
        {
            PlayLine(_voiceSource!, BoiledOneScreenAssets.WhisperLines, 0.8f);
            StartSmear();
            // A five-second hold. A second whisper from this component extends its hold to the
            // later end time rather than adding another holder.
            BoiledOneScreenSlow.Hold(this, local, Time.time + 5f);
        }
        if ((events & BoiledOneExhaustionEvents.ScareFlash) != 0)
        {
            // Integer Range excludes the upper bound, so frame set 0, 1 or 2 is chosen.
            StartFlash(UnityEngine.Random.Range(0, 3));
            PlayLine(_screamSource!, BoiledOneScreenAssets.Screams, 0.8f);
        }
    }

    private bool IsActive(out PlayerControllerB? local)
    {
        local = null;
        if (_haunt == null || !_haunt.IsLocalTarget)
        {
            return false;
        }
        switch (_haunt.Phase)
        {
            case BoiledOnePhase.Haunting:
            case BoiledOnePhase.Killing:
                GameNetworkManager? manager = GameNetworkManager.Instance;
                local = manager != null ? manager.localPlayerController : null;
                // Active only when the local player controller exists, is alive and is controlled.
                return local != null && !local.isPlayerDead && local.isPlayerControlled;
            default:
                return false;
        }
    }

    /// Once the haunt is past haunting, the whisper and the flash are cut short.
    private void StopWhisperAndFlash()
    {
        if (_voiceSource != null && _voiceSource.isPlaying)
        {
            _voiceSource.Stop();
        }
        // Ending the flash also stops the scream source.
        EndFlash();
    }

    /// Anything still on the player outlives its scope unless this runs: the slow in
    /// particular holds the speed until it is dropped.
    private void Release()
    {
        // Drop restores the player's speed and sprint meter when this was the last holder.
        BoiledOneScreenSlow.Drop(this);
        EndSmear();
        DestroyOverlay();
        DestroyAudio();
        DestroyColourLoss();
        // Clearing the failure flag lets a later haunt try building the colour loss again.
        _colourLossFailed = false;
    }

    private void EnsureAudio()
    {
        // Built once and kept until DestroyAudio, so repeated Play calls reuse the same three
        // sources.
        if (_audioHost != null)
        {
            return;
        }
        _audioHost = new GameObject("BoiledOneScreenAudio");
        _hornSource = AddSource(_audioHost);
        _voiceSource = AddSource(_audioHost);
        _screamSource = AddSource(_audioHost);
    }

    /// 2D and untouched by reverb zones.
    private static AudioSource AddSource(GameObject host)
    {
        AudioSource source = host.AddComponent<AudioSource>();
        CreatureAudioSetup.ConfigureSpatial(source, occlude: false);
        // A spatial blend of 0, set after ConfigureSpatial, makes the source fully 2D whatever
        // that setup chose.
        source.spatialBlend = 0f;
        source.playOnAwake = false;
        source.bypassReverbZones = true;
        return source;
    }

    private static void PlayLine(AudioSource source, AudioClip?[] clips, float volume)
    {
        // Stopping first cuts any line still playing on this source, so a new whisper or scream
        // replaces the previous one.
        source.Stop();
        // Integer Range excludes the maximum, so any slot of the array can be picked; an empty
        // slot leaves the source silent.
        AudioClip? clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (clip == null)
        {
            return;
        }
        source.clip = clip;
        source.volume = volume;
        source.Play();
    }

    private void DestroyAudio()
    {
        if (_audioHost != null)
        {
            Destroy(_audioHost);
        }
        _audioHost = null;
        _hornSource = null;
        _voiceSource = null;
        _screamSource = null;
    }

    private void StartDim()
    {
        // Restarting the dim while it runs only resets its start time.
        _dimRunning = true;
        _dimStart = Time.time;
        EnsureOverlay();
    }

    private void StartFlash(int set)
    {
        _flashRunning = true;
        _flashStart = Time.time;
        _flashSet = set;
        // Resetting the shown frame forces frame 0 of the new set to be applied on the next
        // UpdateOverlay.
        _shownFrame = -1;
        _frameShown = false;
        EnsureOverlay();
    }

    private void EndFlash()
    {
        if (!_flashRunning)
        {
            return;
        }
        _flashRunning = false;
        _shownFrame = -1;
        _frameShown = false;
        if (_screamSource != null)
        {
            _screamSource.Stop();
        }
    }

    /// Advances the dim and the flash, shows only the layers that have something to
    /// draw, and turns the overlay on only while one of them does.
    private void UpdateOverlay()
    {
        if (_dimRunning)
        {
            // Example: at age 0.25 s the dim alpha is 200/255 × 0.5 ≈ 0.39; at 0.5 s the dim ends
            // and its layer is hidden below.
            float age = Time.time - _dimStart;
            if (age >= 0.5f)
            {
                _dimRunning = false;
            }
            else if (_dimImage != null)
            {
                _dimImage.color = new Color(0f, 0f, 0f, BoiledOneScreenCurves.DimAlpha(age));
            }
        }

        if (_flashRunning)
        {
            // Each frame lasts 0.05 s, so the 20 frames run for one second. At 0.37 s frame 7 is
            // shown; from 1 s on the index is -1 and the flash ends.
            int frame = BoiledOneScreenCurves.ScareFrameAt(Time.time - _flashStart);
            if (frame < 0)
            {
                EndFlash();
            }
            else if (frame != _shownFrame)
            {
                _shownFrame = frame;
                Texture2D? texture = BoiledOneScreenAssets.ScareFrames[_flashSet, frame];
                _frameShown = texture != null && _scareImage != null;
                if (_frameShown)
                {
                    _scareImage!.texture = texture;
                }
            }
        }

        // The timers above advance even when the overlay could not be built, so the dim and flash
        // still expire without one.
        if (_overlayRoot == null)
        {
            return;
        }

        Show(_dimImage, _dimRunning);
        Show(_scareImage, _flashRunning && _frameShown);

        bool needed = _dimRunning || (_flashRunning && _frameShown);
        // Nothing changes when the root's active state already matches.
        if (_overlayRoot.activeSelf == needed)
        {
            return;
        }

        // Brought to the front so it draws over the rest of the canvas.
        _overlayRoot.SetActive(needed);
        if (needed)
        {
            _overlayRoot.transform.SetAsLastSibling();
        }
    }

    private static void Show(Graphic? graphic, bool show)
    {
        if (graphic != null && graphic.gameObject.activeSelf != show)
        {
            graphic.gameObject.SetActive(show);
        }
    }

    private void EnsureOverlay()
    {
        if (_overlayRoot != null)
        {
            return;
        }

        // The overlay goes on the canvas that holds the HUD's player screen. Without a HUD or
        // canvas nothing is built, and the dim and flash run without drawing.
        HUDManager? hud = HUDManager.Instance;
        RawImage? playerScreen = hud != null ? hud.playerScreenTexture : null;
        Canvas? canvas = playerScreen != null ? playerScreen.canvas : null;
        if (canvas == null)
        {
            return;
        }

        try
        {
            _overlayRoot = new GameObject("BoiledOneScreen", typeof(RectTransform));
            RectTransform rect = (RectTransform)_overlayRoot.transform;
            rect.SetParent(canvas.transform, false);
            Stretch(rect);
            // The last sibling draws after, and so above, the other children of that canvas.
            rect.SetAsLastSibling();

            _dimImage = AddLayer<Image>(rect, "Dim");
            _dimImage.color = Color.clear;

            _scareImage = AddLayer<RawImage>(rect, "ScareFlash");
            // Trims a sliver off the right edge of the frames.
            _scareImage.uvRect = new Rect(0f, 0f, 0.9987805f, 1f);

            // Everything starts hidden; UpdateOverlay turns on the root and its layers only while
            // there is something to draw.
            _dimImage.gameObject.SetActive(false);
            _scareImage.gameObject.SetActive(false);
            _overlayRoot.SetActive(false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Boiled One screen overlay could not be created; no dim or scare flash this time: " + e.Message);
            // Removes the partly built root, which also ends any running dim and flash.
            DestroyOverlay();
        }
    }

    private static T AddLayer<T>(RectTransform parent, string name) where T : Graphic
    {
        GameObject obj = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)obj.transform;
        rect.SetParent(parent, false);
        Stretch(rect);
        T graphic = obj.AddComponent<T>();
        // The layers are not raycast targets, so the full-screen layers never block clicks on the
        // canvas.
        graphic.raycastTarget = false;
        return graphic;
    }

    private static void Stretch(RectTransform rect)
    {
        // Anchors at the parent's corners with zero offsets make the rect fill its parent exactly.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    private void DestroyOverlay()
    {
        // The dim and flash stop along with their images, so no timer outlives the overlay.
        _dimRunning = false;
        EndFlash();
        if (_overlayRoot != null)
        {
            Destroy(_overlayRoot);
        }
        _overlayRoot = null;
        _dimImage = null;
        _scareImage = null;
    }

    /// Lays a copy of the screen just above the live one. The copy keeps taking in a
    /// faint share of the live picture and fades in and out along the smear curve.
    private void StartSmear()
    {
        // A new whisper restarts the curve. If the accumulation is already built, the existing
        // smear keeps its picture and is simply set running again.
        _smearStart = Time.time;
        if (_smearAccumulation != null)
        {
            _smearRunning = true;
            return;
        }

        HUDManager? hud = HUDManager.Instance;
        RawImage? screen = hud != null ? hud.playerScreenTexture : null;
        RenderTexture? live = screen != null ? screen.texture as RenderTexture : null;
        // Without a render texture on the player screen, or a parent to sit in, no smear is made
        // for this whisper.
        if (live == null || screen!.rectTransform.parent == null)
        {
            return;
        }

        try
        {
            RenderTextureDescriptor descriptor = live.descriptor;
            // Same size and format as the live screen but without depth or multisampling, giving
            // plain colour targets for Blit.
            descriptor.depthBufferBits = 0;
            descriptor.msaaSamples = 1;
            descriptor.bindMS = false;

            _smearAccumulation = new RenderTexture(descriptor) { name = "BoiledOneSmear" };
            _smearAccumulation.Create();
            _smearScratch = new RenderTexture(descriptor) { name = "BoiledOneSmearScratch" };
            _smearScratch.Create();

            // Both materials are built here from UI/Default rather than shipped in the bundle.
            Shader? shader = Shader.Find("UI/Default");
            if (shader == null)
            {
                throw new InvalidOperationException("the UI/Default shader was not found");
            }
            _smearOpaqueMaterial = new Material(shader) { color = Color.white };
            // Unity's ColorWriteMask bits are red 8, green 4, blue 2 and alpha 1. The opaque
            // material writes alpha only (mask 1) and adds 1 to the sampled alpha, which sets
            // alpha to full. The blend material writes red, green and blue only (mask 14) at 0.04
            // alpha, so each blend moves the accumulation 4% toward the new frame.
            _smearOpaqueMaterial.SetVector("_TextureSampleAdd", new Vector4(0f, 0f, 0f, 1f));
            _smearOpaqueMaterial.SetFloat("_ColorMask", 1f);
            _smearBlendMaterial = new Material(shader) { color = new Color(1f, 1f, 1f, 0.04f) };
            _smearBlendMaterial.SetVector("_TextureSampleAdd", Vector4.zero);
            _smearBlendMaterial.SetFloat("_ColorMask", 14f);

            // The accumulation starts as an opaque copy of the current screen, so the smear opens
            // on the present picture.
            CopyOpaque(live, _smearAccumulation);

            _smearObject = new GameObject("BoiledOneSmear", typeof(RectTransform));
            RectTransform rect = (RectTransform)_smearObject.transform;
            // Just above the real screen in the same parent, with the same layout.
            RectTransform screenRect = screen.rectTransform;
            rect.SetParent(screenRect.parent, false);
            // The next sibling index draws right after the live screen, over it but under later
            // siblings.
            rect.SetSiblingIndex(screenRect.GetSiblingIndex() + 1);
            rect.anchorMin = screenRect.anchorMin;
            rect.anchorMax = screenRect.anchorMax;
            rect.pivot = screenRect.pivot;
            rect.offsetMin = screenRect.offsetMin;
            rect.offsetMax = screenRect.offsetMax;
            rect.localRotation = screenRect.localRotation;
            rect.localScale = screenRect.localScale;

            _smearImage = _smearObject.AddComponent<RawImage>();
            _smearImage.raycastTarget = false;
            _smearImage.texture = _smearAccumulation;
            // The same UV rect crops the copy exactly as the live screen is cropped.
            _smearImage.uvRect = screen.uvRect;
            // Starts invisible; UpdateSmear sets its alpha from the curve.
            _smearImage.color = new Color(1f, 1f, 1f, 0f);

            _smearScreen = screen;
            _nextSmearBlend = Time.time + 0.027f;
            _smearRunning = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Boiled One whisper smear could not be created; no smear this whisper: " + e.Message);
            // EndSmear frees whatever was built before the failure.
            EndSmear();
        }
    }

    /// Every 27 ms the live screen is blended faintly into the accumulation, and the
    /// smear's alpha follows the smear curve until it has faded out.
    private void UpdateSmear()
    {
        if (!_smearRunning)
        {
            return;
        }

        float age = Time.time - _smearStart;
        float amount = BoiledOneScreenCurves.SmearAmount(age);
        // At age 0 the curve is also 0, so the age check keeps the smear from ending on the frame
        // it starts. It ends once the second ramp is over, at about 8.33 s, or if the image or
        // screen reference has gone.
        if ((amount <= 0f && age > 0f) || _smearImage == null || _smearScreen == null)
        {
            EndSmear();
            return;
        }

        // Blending on a 27 ms clock caps blends at about 37 a second, so at higher frame rates the
        // trail fades at the same speed. After 25 blends, about 0.68 s, an old picture keeps
        // 0.96^25 ≈ 36% of its weight.
        if (Time.time >= _nextSmearBlend)
        {
            _nextSmearBlend = Time.time + 0.027f;
            Texture? screen = _smearScreen!.texture;
            if (screen != null)
            {
                // The scratch is made opaque first, so the blend factor is exactly 0.04 and is not
                // scaled by the screen's own alpha.
                CopyOpaque(screen, _smearScratch!);
                Graphics.Blit(_smearScratch!, _smearAccumulation!, _smearBlendMaterial!);
            }
        }

        // Example: at 2.08 s, half of the 4.17 s ramp, the amount is 0.5 and the smear alpha is
        // 0.5 × 0.6 = 0.3; the peak alpha of 0.6 comes at about 4.17 s.
        _smearImage!.color = new Color(1f, 1f, 1f, amount * BoiledOneScreenCurves.SmearMaximumAlpha);
    }

    /// Copies the picture, then writes its alpha at full through the opaque material.
    private void CopyOpaque(Texture source, RenderTexture target)
    {
        // The first Blit copies colour and alpha; the second, through the alpha-only material,
        // overwrites alpha with 1.
        Graphics.Blit(source, target);
        Graphics.Blit(source, target, _smearOpaqueMaterial!);
    }

    private void EndSmear()
    {
        // Also cleans up after a failed StartSmear, so each field is checked before it is
        // destroyed.
        _smearRunning = false;
        if (_smearObject != null)
        {
            Destroy(_smearObject);
        }
        if (_smearOpaqueMaterial != null)
        {
            Destroy(_smearOpaqueMaterial);
        }
        if (_smearBlendMaterial != null)
        {
            Destroy(_smearBlendMaterial);
        }
        DestroyTexture(_smearAccumulation);
        DestroyTexture(_smearScratch);

        _smearScreen = null;
        _smearObject = null;
        _smearImage = null;
        _smearOpaqueMaterial = null;
        _smearBlendMaterial = null;
        _smearAccumulation = null;
        _smearScratch = null;
    }

    private static void DestroyTexture(RenderTexture? texture)
    {
        if (texture == null)
        {
            return;
        }
        // Release frees the texture's GPU memory before the object itself is destroyed.
        texture.Release();
        Destroy(texture);
    }
}
