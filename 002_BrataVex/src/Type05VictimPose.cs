namespace BrataVex;

using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// One body's playable graph over the player rig: the four victim clips mixed onto that
/// body, with the wrist socket placement applied as a shift of the spine.
/// </summary>
sealed class Type05VictimPose
{
    /// <summary>
    /// The output's sorting order.
    /// </summary>
    private const ushort SortingOrder = 500;

    private const string GraphName = "Type05Victim";
    private const string SpineName = "spine";
    private const string ArmsOnlyName = "ScavengerModelArmsOnly";
    /// <summary>
    /// Resolved by name at run time, so a missing Animation Rigging assembly only disables the rig
    /// weighting.
    /// </summary>
    private const string RigTypeName = "UnityEngine.Animations.Rigging.Rig, "
        + "Unity.Animation.Rigging";

    private static bool s_rigWeightResolved;
    private static PropertyInfo s_rigWeight;

    /// <summary>
    /// Slot i holds the clip whose enum value is i + 1.
    /// </summary>
    private readonly AnimationClipPlayable[] _clips = new AnimationClipPlayable[Type05VictimClips.Count];

    private Animator _animator;
    private Transform _metarig;
    private Transform _spine;
    private PlayableGraph _graph;
    private AnimationMixerPlayable _mixer;
    private AnimationPlayableOutput _output;
    private Type05VictimClip _clip = Type05VictimClip.None;
    private Type05VictimClip _from = Type05VictimClip.None;
    private float _blend;

    // The spine's shift, applied after posing and taken back off before the next pose.
    private bool _placed;
    private Vector3 _placedFrom;
    private Vector3 _socketOffset;

    private Transform[] _bones;
    private Vector3[] _bonePositions;
    private Quaternion[] _boneRotations;
    private Vector3[] _boneScales;
    private Component[] _rigs;
    private float[] _rigWeights;
    private Action<float>[] _rigSetters;
    private int _rigCount;

    /// <summary>
    /// The body's head height at rest, measured when the graph is built.
    /// </summary>
    internal float RestHeadHeight { get; private set; }

    /// <summary>
    /// Whether Begin built the graph and it has not ended.
    /// </summary>
    internal bool Live => _graph.IsValid() && _animator != null;

    /// <summary>
    /// Builds the graph over the player's rig: its joints and rig weights saved first, and
    /// one clip playable per victim clip connected at zero weight, the output off.
    /// </summary>
    /// <returns>
    /// Whether the graph was built; false when the player has no model or body rig.
    /// </returns>
    internal bool Begin(PlayerControllerB player)
    {
        var animator = player != null ? player.playerBodyAnimator : null;
        var metarig = animator != null ? animator.transform : null;
        var spine = metarig != null ? metarig.Find(SpineName) : null;
        var model = spine != null ? player.thisPlayerModel : null;
        var bones = model != null ? model.bones : null;
        if (bones == null || bones.Length == 0)
        {
            return false;
        }
        RestHeadHeight = Type05VictimHold.HeadHeight(player);
        _animator = animator;
        _metarig = metarig;
        _spine = spine;

        // Written before the bones are saved, so End restores the rest pose rather than a pose
        // left mid-animation.
        animator.WriteDefaultValues();
        SaveBones(bones);
        SaveRigWeights();

        _graph = PlayableGraph.Create(GraphName);
        // Clips play at speed 0 and are set by time each frame, so the graph's clock only drives
        // evaluation.
        _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        _mixer = AnimationMixerPlayable.Create(_graph, _clips.Length);
        for (var slot = 0; slot < _clips.Length; slot++)
        {
            var playable = AnimationClipPlayable.Create(_graph, Type05VictimClips.Get(
                (Type05VictimClip)(slot + 1)));
            playable.SetApplyFootIK(false);
            playable.SetSpeed(0d);
            _graph.Connect(playable, 0, _mixer, slot);
            _mixer.SetInputWeight(slot, 0f);
            _clips[slot] = playable;
        }

        _output = AnimationPlayableOutput.Create(_graph, GraphName, animator);
        // Layers over the player's own animator output, so at weight 0 the body shows its normal
        // pose.
        _output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);
        _output.SetSortingOrder(SortingOrder);
        _output.SetSourcePlayable(_mixer);
        _output.SetWeight(0f);
        _graph.Play();
        _clip = Type05VictimClip.None;
        _from = Type05VictimClip.None;
        _socketOffset = Vector3.zero;
        return true;
    }

    /// <summary>
    /// Applies one play: its clip at its time, blended from the previous clip after a
    /// launch, and the body's own rig weights scaled down under it.
    /// </summary>
    internal void Pose(in Type05VictimPlay play)
    {
        // Undone first so shifts never accumulate across frames; Place or PlaceKept reapplies it
        // after this pose.
        if (_placed)
        {
            // Take the last shift back off the spine before posing again.
            _placed = false;
            if (_spine != null)
            {
                _spine.localPosition = _placedFrom;
            }
        }

        if (!_graph.IsValid() || play.Clip == Type05VictimClip.None)
        {
            return;
        }

        var currentSlot = (int)play.Clip - 1;
        var fromSlot = (int)play.From - 1;
        // With no From clip the current clip takes the full mixer weight, whatever Blend holds.
        var blend = fromSlot >= 0 ? play.Blend : 1f;
        // Mixer weights are only rewritten when the clip, the From clip or the blend changes.
        if (play.Clip != _clip || play.From != _from || blend != _blend)
        {
            for (var slot = 0; slot < _clips.Length; slot++)
            {
                _mixer.SetInputWeight(slot,
                    slot == currentSlot ? blend
                    : slot == fromSlot ? 1f - blend
                    : 0f);
            }
            _clip = play.Clip;
            _from = play.From;
            _blend = blend;
        }

        _clips[currentSlot].SetTime(play.Time);
        if (fromSlot >= 0)
        {
            _clips[fromSlot].SetTime(play.FromTime);
        }

        _output.SetWeight(play.Weight);
        // The body's own rig constraints fade out as the victim clip fades in, and return at
        // weight 0.
        var robot = 1f - play.Weight;
        for (var i = 0; i < _rigCount; i++)
        {
            if (_rigs[i] != null)
            {
                _rigSetters[i](_rigWeights[i] * robot);
            }
        }
    }

    /// <summary>
    /// Shifts the spine by the weighted displacement taking the rig's root to the socket,
    /// position only.
    /// </summary>
    internal void Place(Vector3 socket, float weight)
    {
        if (!_graph.IsValid() || _spine == null || _metarig == null)
        {
            return;
        }

        // Measured in world space from the rig root, then applied to the spine so the whole body
        // moves with it.
        _socketOffset = socket - _metarig.position;
        Shift(weight);
    }

    /// <summary>
    /// Shifts the spine by the last socket displacement, weighted.
    /// </summary>
    internal void PlaceKept(float weight)
    {
        if (!_graph.IsValid() || _spine == null || _metarig == null)
        {
            return;
        }

        Shift(weight);
    }

    private void Shift(float weight)
    {
        _placedFrom = _spine.localPosition;
        _placed = true;
        _spine.position += _socketOffset * weight;
    }

    /// <summary>
    /// Tears the graph down and restores everything it took: default values written back,
    /// the joints put back as saved, and the rig weights restored.
    /// </summary>
    internal void End()
    {
        if (_graph.IsValid())
        {
            if (_animator != null)
            {
                _animator.WriteDefaultValues();
            }
            // Default values are written back while the graph still exists, before the bones are
            // restored from the saved values.
            _graph.Destroy();
        }

        if (_bones != null)
        {
            for (var i = 0; i < _bones.Length; i++)
            {
                var bone = _bones[i];
                if (bone == null)
                {
                    continue;
                }
                bone.localPosition = _bonePositions[i];
                bone.localRotation = _boneRotations[i];
                bone.localScale = _boneScales[i];
            }
        }

        for (var i = 0; i < _rigCount; i++)
        {
            if (_rigs[i] != null)
            {
                _rigSetters[i](_rigWeights[i]);
            }
            _rigs[i] = null;
            _rigSetters[i] = null;
        }
        _rigCount = 0;

        _placed = false;
        _bones = null;
        _animator = null;
        _metarig = null;
        _spine = null;
        _graph = default;
        _clip = Type05VictimClip.None;
        _from = Type05VictimClip.None;
    }

    /// <summary>
    /// Records the body's joints before anything is written, the buffers reused while the
    /// bone count stays the same.
    /// </summary>
    private void SaveBones(Transform[] bones)
    {
        var count = bones.Length;
        // Buffers are reallocated only when the bone count changes.
        if (_bonePositions == null || _bonePositions.Length != count)
        {
            _bonePositions = new Vector3[count];
            _boneRotations = new Quaternion[count];
            _boneScales = new Vector3[count];
        }
        _bones = bones;
        for (var i = 0; i < count; i++)
        {
            var bone = bones[i];
            if (bone == null)
            {
                continue;
            }
            _bonePositions[i] = bone.localPosition;
            _boneRotations[i] = bone.localRotation;
            _boneScales[i] = bone.localScale;
        }
    }

    /// <summary>
    /// Saves the weight of every Animation Rigging Rig under the rig, through reflection,
    /// with a setter for each. Rigs under the arms-only model are left alone.
    /// </summary>
    private void SaveRigWeights()
    {
        _rigCount = 0;
        var weight = ResolveRigWeight();
        var setter = weight != null ? weight.GetSetMethod() : null;
        if (setter == null)
        {
            return;
        }

        var components = _metarig.GetComponentsInChildren(weight.DeclaringType, true);
        // Arrays only grow; the rig count bounds the used part.
        if (_rigs == null || _rigs.Length < components.Length)
        {
            _rigs = new Component[components.Length];
            _rigWeights = new float[components.Length];
            _rigSetters = new Action<float>[components.Length];
        }
        for (var i = 0; i < components.Length; i++)
        {
            // Arm rigs under the arms-only model keep their own weights and are never scaled or
            // restored.
            if (UnderArms(components[i].transform))
            {
                continue;
            }
            _rigs[_rigCount] = components[i];
            _rigWeights[_rigCount] = (float)weight.GetValue(components[i]);
            _rigSetters[_rigCount] = (Action<float>)setter.CreateDelegate(typeof(Action<float>), components[i]);
            _rigCount++;
        }
    }

    private bool UnderArms(Transform transform)
    {
        for (var current = transform; current != null && current != _metarig; current = current.parent)
        {
            if (string.Equals(current.name, ArmsOnlyName, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The Animation Rigging Rig's weight property, resolved once and checked to be a
    /// float on a component type.
    /// </summary>
    private static PropertyInfo ResolveRigWeight()
    {
        if (s_rigWeightResolved)
        {
            return s_rigWeight;
        }
        // Marked resolved before the lookup, so a missing type is logged once and not looked up
        // again.
        s_rigWeightResolved = true;

        var type = Type.GetType(RigTypeName);
        var weight = type?.GetProperty("weight", BindingFlags.Instance | BindingFlags.Public);
        if (weight != null && weight.PropertyType == typeof(float)
            && typeof(Component).IsAssignableFrom(type))
        {
            s_rigWeight = weight;
        }
        else
        {
            Plugin.Log.LogWarning("[Type05] Animation Rigging's Rig.weight not found; the body "
                + "rig's constraints stay on over the victim clips.");
        }
        return s_rigWeight;
    }
}
