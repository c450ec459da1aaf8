/*
 * Overlays a looping kick clip on a lifted player's body animator, and keeps a static table of
 * possessed clips loaded from an asset bundle. ResolveFromBundle fills the static KickClip and
 * PossessedClips that TryCreate and PossessedClip read, so it has to run before them. Each
 * instance owns a PlayableGraph in which a two-input layer mixer blends the animator's own
 * controller on input 0 at weight 1 with the clip on input 1, whose weight comes from Tick. Tick
 * advances the clip by hand, copies the Animator's parameters into the graph's controller, and
 * rebuilds the graph when the controller changes. Destroy ends the graph for good.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PriveZa.AI;

internal sealed class PassengerVictimClipLayer
{
    internal const string KickClipName = "victim_carried_kick";
    /// <summary>
    /// Keyed ordinally by the names passed to LoadPossessedClip; only clips that loaded are stored,
    /// so a missing name is simply absent.
    /// </summary>
    private static readonly Dictionary<string, AnimationClip> PossessedClips =
        new(StringComparer.Ordinal);
    /// <summary>
    /// A single cached delegate is handed to the possession scene policy's missing-clip checks.
    /// </summary>
    internal static readonly Func<string, bool> PossessedClipPresent =
        HasPossessedClip;

    private static AnimationClip KickClip;
    /// <summary>
    /// Static, so a graph build failure is logged only once across all instances.
    /// </summary>
    private static bool GraphFailureLogged;

    private readonly Animator _animator;
    private readonly AnimationClip _clip;
    private readonly string _graphName;
    private readonly float _length;

    private PlayableGraph _graph;
    private bool _graphBuilt;
    private bool _failed;
    private RuntimeAnimatorController _controller;
    private AnimatorControllerPlayable _controllerPlayable;
    private AnimationLayerMixerPlayable _layerMixer;
    private AnimationClipPlayable _clipPlayable;
    private float _time;
    private RuntimeAnimatorController _mirroredController;
    private int[] _mirroredHashes;
    private AnimatorControllerParameterType[] _mirroredTypes;

    private PassengerVictimClipLayer(
        Animator animator,
        AnimationClip clip,
        ulong playerClientId)
    {
        _animator = animator;
        _clip = clip;
        _graphName = $"PassengerVictimClip_{playerClientId}";
        // A negative clip length is clamped to 0, and Tick then leaves the clip time unchanged.
        _length = Mathf.Max(0f, clip.length);
    }

    internal static bool KickClipAvailable => KickClip != null;

    internal static AnimationClip PossessedClip(string clipName)
    {
        return clipName != null
            && PossessedClips.TryGetValue(clipName, out AnimationClip clip)
            ? clip
            : null;
    }

    private static bool HasPossessedClip(string clipName)
    {
        return clipName != null && PossessedClips.ContainsKey(clipName);
    }

    internal static void ResolveFromBundle(AssetBundle bundle)
    {
        // Static clip state is cleared first, so a null bundle leaves no kick clip and an empty
        // possessed table.
        KickClip = null;
        PossessedClips.Clear();
        if (bundle != null)
        {
            try
            {
                // Each load has its own try block, so one unreadable clip does not stop the rest
                // from loading.
                KickClip = LoadClip(bundle, KickClipName);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(
                    $"[Passenger] Could not read {KickClipName} from the bundle: {e.Message}");
            }

            // Loads the possessed and first-person clips for PossessedState values 0 through 6;
            // LoadPossessedClip skips any name returned as null.
            for (int state = 0; state < 7; state++)
            {
                PossessedState possessedState = (PossessedState)state;
                LoadPossessedClip(
                    bundle,
                    PassengerPossessionScenePolicy.PossessedClipName(possessedState));
                LoadPossessedClip(
                    bundle,
                    PassengerPossessionScenePolicy.FirstPersonClipName(possessedState));
            }

            LoadPossessedClip(bundle, "victim_break_fp");
        }

        if (KickClip == null)
        {
            Plugin.Log?.LogInfo(
                $"[Passenger] Bundle has no {KickClipName} clip; "
                + "lifted players keep their own pose.");
        }
        else
        {
            Plugin.Log?.LogInfo(
                $"[Passenger] Bundle carries {KickClipName} clip '{KickClip.name}': "
                + $"length {KickClip.length:F2} s, loop flag {KickClip.isLooping}.");
        }

        // A null result means nothing to report; any other text is placed inside the warning.
        string missingPossessedClips =
            PassengerPossessionScenePolicy.MissingPossessedClips(PossessedClipPresent);
        if (missingPossessedClips != null)
        {
            Plugin.Log?.LogWarning(
                "[Passenger] Bundle has no possessed clip set ("
                    + missingPossessedClips
                    + ")");
        }

        string missingPossessedFirstPersonClips =
            PassengerPossessionScenePolicy.MissingFirstPersonClips(PossessedClipPresent);
        if (missingPossessedFirstPersonClips != null)
        {
            Plugin.Log?.LogWarning(
                "[Passenger] Bundle has no possessed first-person clip set ("
                    + missingPossessedFirstPersonClips
                    + ")");
        }

        if (!HasPossessedClip("victim_break_fp"))
        {
            Plugin.Log?.LogInfo(
                "[Passenger] Bundle has no victim_break_fp clip; "
                + "the first-person contort plays victim_contort_fp.");
        }
    }

    /// <summary>
    /// Returns null when no kick clip was loaded, the player or its body animator is missing, or
    /// the graph cannot be built. Callers therefore get either a working layer or none.
    /// </summary>
    internal static PassengerVictimClipLayer TryCreate(PlayerControllerB player)
    {
        if (KickClip == null || player == null)
        {
            return null;
        }

        Animator animator = player.playerBodyAnimator;
        if (animator == null)
        {
            return null;
        }

        var layer = new PassengerVictimClipLayer(animator, KickClip, player.playerClientId);
        if (!layer.TryBuildGraph())
        {
            return null;
        }

        return layer;
    }

    internal void Tick(float weight)
    {
        if (!PrepareUpdate())
        {
            return;
        }

        if (_length > 0f)
        {
            // The clip playable has speed 0, so time is advanced here and wrapped: with a 1.5 s
            // clip at 1.4 s and a 0.2 s frame, the time becomes 0.1.
            _time = Mathf.Repeat(_time + Time.deltaTime, _length);
        }

        _clipPlayable.SetTime(_time);
        // Weight is clamped to 0..1 with NaN read as 0. Because layer 1 is not additive, a weight
        // of 1 replaces the controller's pose with the clip.
        _layerMixer.SetInputWeight(1, float.IsNaN(weight) ? 0f : Mathf.Clamp01(weight));
        MirrorParameters();
    }

    internal void Destroy()
    {
        // Setting _failed stops PrepareUpdate from rebuilding the graph on a later Tick.
        _failed = true;
        DestroyGraph();
    }

    private static void LoadPossessedClip(AssetBundle bundle, string clipName)
    {
        if (clipName == null)
        {
            return;
        }

        try
        {
            AnimationClip clip = LoadClip(bundle, clipName);
            if (clip != null)
            {
                PossessedClips[clipName] = clip;
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning(
                $"[Passenger] Could not read {clipName} from the bundle: " + e.Message);
        }
    }

    private static AnimationClip LoadClip(AssetBundle bundle, string clipName)
    {
        // Tries the name as given, then any asset whose file name without extension matches while
        // ignoring case. For example, Assets/Anim/Victim_Carried_Kick.anim matches
        // victim_carried_kick, and backslashes are turned into slashes first.
        AnimationClip clip = bundle.LoadAsset<AnimationClip>(clipName);
        if (clip != null)
        {
            return clip;
        }

        string[] assetNames = bundle.GetAllAssetNames();
        for (int i = 0; i < assetNames.Length; i++)
        {
            string assetName = assetNames[i];
            if (!string.Equals(
                    System.IO.Path.GetFileNameWithoutExtension(
                        assetName.Replace('\\', '/')),
                    clipName,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            clip = bundle.LoadAsset<AnimationClip>(assetName);
            if (clip != null)
            {
                return clip;
            }
        }

        return null;
    }

    private bool PrepareUpdate()
    {
        if (_failed)
        {
            return false;
        }

        // The graph stays usable only while it is built and the animator still runs the controller
        // it was built from. A swapped controller forces a rebuild.
        if (_animator != null
            && _graphBuilt
            && _animator.runtimeAnimatorController == _controller)
        {
            return true;
        }

        DestroyGraph();
        if (_animator != null && TryBuildGraph())
        {
            return true;
        }

        // A failed rebuild is final, and every later Tick returns early.
        _failed = true;
        return false;
    }

    private bool TryBuildGraph()
    {
        RuntimeAnimatorController controller = _animator.runtimeAnimatorController;
        if (controller == null)
        {
            return false;
        }

        try
        {
            _controller = controller;
            _graph = PlayableGraph.Create(_graphName);
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _controllerPlayable = AnimatorControllerPlayable.Create(_graph, controller);
            _clipPlayable = AnimationClipPlayable.Create(_graph, _clip);
            _clipPlayable.SetApplyFootIK(false);
            // Speed 0 stops the graph from advancing the clip, leaving Tick as the only source of
            // its time. Setting _time here also keeps the clip position across rebuilds.
            _clipPlayable.SetSpeed(0d);
            _clipPlayable.SetTime(_time);
            _layerMixer = AnimationLayerMixerPlayable.Create(_graph, 2);
            _graph.Connect(_controllerPlayable, 0, _layerMixer, 0);
            _graph.Connect(_clipPlayable, 0, _layerMixer, 1);
            _layerMixer.SetInputWeight(0, 1f);
            // The clip layer starts at weight 0, so a fresh graph shows the controller's pose
            // until Tick sets a weight.
            _layerMixer.SetInputWeight(1, 0f);
            _layerMixer.SetLayerAdditive(1, false);
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(
                _graph,
                "PassengerVictimClip",
                _animator);
            output.SetSourcePlayable(_layerMixer);
            _graph.Play();
            _graphBuilt = true;
            return true;
        }
        catch (Exception e)
        {
            if (!GraphFailureLogged)
            {
                GraphFailureLogged = true;
                Plugin.Log?.LogError(
                    $"[Passenger] Victim kick clip graph failed to build; "
                    + $"lifted players keep their own pose: " + e.Message);
            }

            // Tears down any partly built graph so that nothing half-connected is left playing.
            DestroyGraph();
            return false;
        }
    }

    private void MirrorParameters()
    {
        // Parameter hashes are cached per controller and cached again after a rebuild with another
        // controller. _mirroredController starts null, so the first call always caches.
        if (_mirroredController != _controller)
        {
            CacheMirroredParameters();
        }

        // Copies each Animator parameter into the graph's controller playable, which keeps
        // parameter values of its own.
        for (int i = 0; i < _mirroredHashes.Length; i++)
        {
            int hash = _mirroredHashes[i];
            switch (_mirroredTypes[i])
            {
                case AnimatorControllerParameterType.Float:
                    _controllerPlayable.SetFloat(hash, _animator.GetFloat(hash));
                    break;
                case AnimatorControllerParameterType.Int:
                    _controllerPlayable.SetInteger(hash, _animator.GetInteger(hash));
                    break;
                case AnimatorControllerParameterType.Bool:
                    _controllerPlayable.SetBool(hash, _animator.GetBool(hash));
                    break;
                case AnimatorControllerParameterType.Trigger:
                    // A set trigger is reset on the Animator and then fired on the playable, so
                    // each trigger is forwarded once rather than every frame.
                    if (_animator.GetBool(hash))
                    {
                        _animator.ResetTrigger(hash);
                        _controllerPlayable.SetTrigger(hash);
                    }

                    break;
            }
        }
    }

    private void CacheMirroredParameters()
    {
        AnimatorControllerParameter[] parameters = _animator.parameters;
        _mirroredHashes = new int[parameters.Length];
        _mirroredTypes = new AnimatorControllerParameterType[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];
            _mirroredHashes[i] = parameter.nameHash;
            _mirroredTypes[i] = parameter.type;
        }

        _mirroredController = _controller;
    }

    private void DestroyGraph()
    {
        _graphBuilt = false;
        // The IsValid check lets DestroyGraph run repeatedly, or before any graph was built.
        if (_graph.IsValid())
        {
            _graph.Stop();
            _graph.Destroy();
        }
    }
}
