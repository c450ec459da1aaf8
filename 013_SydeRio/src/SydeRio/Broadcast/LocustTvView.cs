using System;
using UnityEngine;

namespace SydeRio.Broadcast;

/// The broadcast's TV: a copy of the TV prefab at the given pose, a private screen material, a
/// switch-off interact trigger, and its own sound players. Exactly one of the three screen
/// panels is active at any moment.
internal sealed class LocustTvView : IDisposable
{
    /// The screen panels under the TV prefab, as Prepare checks them.
    private const string ScreenDarkPath = "VisualRoot/LocustTV/Screen1";
    /// <summary>
    /// Internal so other code can find the live panel on a built TV by the same path.
    /// </summary>
    internal const string ScreenLivePath = "VisualRoot/LocustTV/Screen2";
    private const string ScreenBrokenPath = "VisualRoot/LocustTV/Screen3";

    /// <summary>
    /// Cached property id, so the per-frame texture swaps avoid a string lookup.
    /// </summary>
    internal static readonly int UnlitColorMapId = Shader.PropertyToID("_UnlitColorMap");

    /// The screen's centre in the TV's local space; a default until Prepare measures it.
    private static Vector3 s_screenCentre = new Vector3(0.14016f, 0.38080f, 0.38400f);

    /// <summary>
    /// Shown only while the trigger is interactable; the disabled tip is empty.
    /// </summary>
    private const string HoverTip = "Switch off : [E]";

    /// The object layer InteractTrigger collider GameObjects live on (the game's assets use it).
    private const int InteractableObjectLayer = 9;

    /// The hover icon borrowed from the first InteractTrigger in the loaded scenes; null while
    /// none has been found.
    private static Sprite s_hoverIcon;

    /// Whether the missing-icon warning is out, so a scene without a trigger logs once.
    private static bool s_warnedNoIcon;

    private readonly GameObject _root;
    private readonly InteractTrigger _trigger;
    private readonly GameObject _screenDark;
    private readonly GameObject _screenLive;
    private readonly GameObject _screenBroken;
    private readonly Material _screenMaterial;
    private readonly Texture _picture;
    private readonly ScreenAudio _sound;
    private readonly bool _hasIcon;

    /// <summary>
    /// Null before the first Tick, so the first Tick always calls Show and sets the panels.
    /// </summary>
    private ScreenState? _screen;
    private int _staticFrame = -1;

    /// The slot whose burst the speech source is playing, long.MinValue before any.
    private long _speechSlot = long.MinValue;

    private bool _disposed;

    private LocustTvView(TvPose pose, Action switchOff)
    {
        _root = UnityEngine.Object.Instantiate(
            Plugin.LocustTvPrefab,
            pose.Position,
            Quaternion.Euler(0f, pose.Yaw, 0f)
        );
        _root.name = "LocustTV (broadcast)";

        // The interactable object layer and the InteractTrigger tag, so a player's interact
        // ray finds the trigger the way it finds vanilla triggers.
        _root.layer = InteractableObjectLayer;
        _root.tag = "InteractTrigger";

        // Find is not null-checked here; Create relies on Prepare having checked these paths on
        // the prefab.
        _screenDark = _root.transform.Find(ScreenDarkPath).gameObject;
        var live = _root.transform.Find(ScreenLivePath);
        _screenLive = live.gameObject;
        _screenBroken = _root.transform.Find(ScreenBrokenPath).gameObject;

        // The live screen draws from a private copy of its material; the prefab's colour map
        // is kept as the picture to switch back to after the static.
        var lit = live.GetComponent<Renderer>();
        // Read before the material is copied, so the picture is the prefab's texture, never a
        // static frame.
        _picture = lit.sharedMaterial.GetTexture(UnlitColorMapId);
        _screenMaterial = new Material(lit.sharedMaterial);
        lit.sharedMaterial = _screenMaterial;

        _trigger = AddSwitchOffTrigger(_root, switchOff);
        // Decided once at build time; a TV built without an icon stays non-interactable even after
        // an icon becomes available.
        _hasIcon = _trigger.hoverIcon != null;
        _sound = new ScreenAudio(_root.transform, "Tv", s_screenCentre);
        Plugin.Log.LogInfo($"Locust TV built at {pose.Position} yaw {pose.Yaw:0.#}");
    }

    /// Whether the TV prefab has the screen panels, mesh, renderer and material Create reads,
    /// logging a warning when it does not; on success it measures the screen's centre.
    internal static bool Prepare(GameObject prefab)
    {
        var dark = prefab.transform.Find(ScreenDarkPath);
        var live = prefab.transform.Find(ScreenLivePath);
        var broken = prefab.transform.Find(ScreenBrokenPath);

        var mesh = live != null ? live.GetComponent<MeshFilter>() : null;
        var render = live != null ? live.GetComponent<Renderer>() : null;
        if (
            dark == null
            || broken == null
            || mesh == null
            || mesh.sharedMesh == null
            || render == null
            || render.sharedMaterial == null
        )
        {
            Plugin.Log.LogWarning(
                "LocustTV prefab lacks VisualRoot/LocustTV/Screen1, VisualRoot/LocustTV/Screen3, "
                    + "or a mesh, renderer and material on VisualRoot/LocustTV/Screen2; every TV "
                    + "Locust that spawns is removed again."
            );
            return false;
        }

        // The screen's centre in the TV's local space.
        s_screenCentre = prefab.transform.InverseTransformPoint(
            live.TransformPoint(mesh.sharedMesh.bounds.center)
        );
        return true;
    }

    internal static LocustTvView Create(TvPose pose, Action switchOff) =>
        Plugin.LocustTvPrefab != null ? new LocustTvView(pose, switchOff) : null;

    /// The point `depthInFront` along the TV's forward axis in front of the screen's centre,
    /// in world space for `pose`.
    internal static Vector3 ScreenPoint(TvPose pose, float depthInFront) =>
        pose.Position + Quaternion.Euler(0f, pose.Yaw, 0f)
            * (s_screenCentre + Vector3.forward * depthInFront);

    /// Shows the screen, audio and interactability `snapshot` holds at `now`, and does
    /// nothing once disposed, so a caller's final tick at teardown is harmless.
    internal void Tick(in BroadcastSnapshot snapshot, double now)
    {
        if (_disposed || _root == null)
            return;

        // Called every tick because routing may fail until the shared creature audio setup is
        // ready.
        _sound.Route();

        BroadcastPhase phase = snapshot.CurrentPhase;
        // Without a hover icon the prompt never shows, however the rules judge phase, count
        // and manifestation.
        _trigger.interactable =
            _hasIcon
            && BroadcastRules.ShowsPrompt(
                phase,
                snapshot.SwitchOffs,
                snapshot.SwitchOffLimit,
                snapshot.Manifested
            );

        var screen = BroadcastRules.Screen(phase, snapshot.PhaseStart, now);
        // Panels and loops change only on a screen change; a steady screen just steps its frame or
        // speech.
        if (screen != _screen)
            Show(screen, now);

        if (screen == ScreenState.Static)
        {
            ShowStaticFrame(BroadcastRules.StaticFrame(snapshot.PhaseStart, now));
            // Static has no speech, so the rest of the tick is skipped.
            return;
        }

        if (screen == ScreenState.Picture)
            Speak(now);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Unity's null check covers a root already destroyed along with its scene.
        if (_root != null)
            UnityEngine.Object.Destroy(_root);
        // The copied material is not owned by the destroyed hierarchy, so it is destroyed here or
        // it leaks.
        if (_screenMaterial != null)
            UnityEngine.Object.Destroy(_screenMaterial);
        Plugin.Log.LogInfo("Locust TV removed");
    }

    /// One panel on, the audio it plays, from `now` on the screen's timeline.
    private void Show(ScreenState screen, double now)
    {
        _screen = screen;
        _screenDark.SetActive(screen == ScreenState.Dark);
        _screenLive.SetActive(screen == ScreenState.Static || screen == ScreenState.Picture);
        _screenBroken.SetActive(screen == ScreenState.Broken);

        // A new screen starts a fresh run of static frames and speech slots.
        _staticFrame = -1;
        // Resetting the slot makes the first picture tick speak at once, joining the current slot
        // part way in.
        _speechSlot = long.MinValue;
        _sound.StopVoice();

        if (screen == ScreenState.Static)
        {
            _sound.PlayLoop(StaticNoise.Hiss, now);
            return;
        }

        // The picture and its idle loop, on the broadcast clock from now.
        if (screen == ScreenState.Picture)
        {
            // The picture texture is put back because the static frames overwrote the material's
            // colour map.
            _screenMaterial.SetTexture(UnlitColorMapId, _picture);
            _sound.PlayLoop(Plugin.TvIdleLoop, now);
            return;
        }

        _sound.StopLoop();
    }

    private void ShowStaticFrame(int frame)
    {
        // Skips SetTexture when the frame is unchanged, which is most ticks at 12 frames a second.
        if (frame == _staticFrame)
            return;
        _staticFrame = frame;
        _screenMaterial.SetTexture(UnlitColorMapId, StaticNoise.Frames[frame]);
    }

    /// The burst `now` falls in, when this screen's slot is not the one already playing.
    private void Speak(double now)
    {
        long slot = BroadcastRules.SpeechSlot(now);
        // One burst per slot; within the same 15 s slot later ticks do nothing.
        if (slot == _speechSlot)
            return;
        _speechSlot = slot;

        var pool = Plugin.TvSpeech;
        int clip = pool != null ? BroadcastRules.SpeechClip(slot, pool.Length) : -1;
        // An empty or missing pool gives a null burst, which Speak ignores.
        var burst = clip >= 0 ? pool[clip] : null;
        _sound.Speak(burst, BroadcastRules.SpeechOffset(now));
    }

    /// One InteractTrigger: BroadcastRules is the only arbiter of when it opens, so it never
    /// times itself out or caps its own uses.
    private static InteractTrigger AddSwitchOffTrigger(GameObject root, Action switchOff)
    {
        var icon = HoverIcon();
        var trigger = root.AddComponent<InteractTrigger>();
        trigger.hoverIcon = icon;
        trigger.hoverTip = HoverTip;
        trigger.disabledHoverTip = string.Empty;
        trigger.interactable = false;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        // A one second cooldown stops a held or repeated press from sending several switch-offs at
        // once.
        trigger.interactCooldown = true;
        trigger.cooldownTime = 1f;
        trigger.disableTriggerMesh = false;
        // Every event is created here because AddComponent leaves them null and the trigger
        // invokes them.
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.onInteract.AddListener(_ => switchOff());
        return trigger;
    }

    /// The interact-icon sprite, borrowed once from the triggers in the loaded scenes and
    /// reused for every TV this session. Null while no scene carries one, in which case the
    /// TV is built without a usable trigger.
    private static Sprite HoverIcon()
    {
        if (s_hoverIcon != null)
            return s_hoverIcon;

        // Searches all loaded scenes each call until one is found, so this scan repeats while none
        // exists.
        var triggers = UnityEngine.Object.FindObjectsOfType<InteractTrigger>();
        for (int i = 0; i < triggers.Length && s_hoverIcon == null; i++)
            s_hoverIcon = triggers[i].hoverIcon;

        if (s_hoverIcon == null && !s_warnedNoIcon)
        {
            s_warnedNoIcon = true;
            Plugin.Log.LogWarning(
                "Locust TV: no interact icon in the loaded scenes; the TV cannot be switched off."
            );
        }
        return s_hoverIcon;
    }
}
