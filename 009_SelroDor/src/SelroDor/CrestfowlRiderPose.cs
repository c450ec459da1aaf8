using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace SelroDor
{
    /// <summary>
    /// Poses the rider from a playable graph layered over the player's body animator
    /// rather than by turning the animator off. A sit clip and a lean clip are mixed into
    /// one output whose weight fades the pose in. The body rig's constraint weights are
    /// scaled down by the same amount. End restores the recorded bones and rig weights.
    /// </summary>
    internal sealed class CrestfowlRiderPose
    {
        // A high sorting order, so this output is evaluated after the animator's own.
        private const UInt16 SortingOrder = 500;
        private const string GraphName = "CrestfowlRider";
        private const string SpineName = "spine";
        private const string ArmsOnlyName = "ScavengerModelArmsOnly";
        private const string RigTypeName = "UnityEngine.Animations.Rigging.Rig, Unity.Animation.Rigging";

        private const int SitInput = 0;
        private const int LeanInput = 1;

        /// <summary>The rider clips from the mod's bundle, resolved once.</summary>
        private static bool s_clipsResolved;
        private static AnimationClip s_sit;
        private static AnimationClip s_lean;

        /// <summary>Animation Rigging's `Rig.weight`, resolved by reflection once.</summary>
        private static bool s_rigWeightResolved;
        private static PropertyInfo s_rigWeight;

        private Animator _animator;
        private Transform _metarig;

        private PlayableGraph _graph;
        private AnimationMixerPlayable _mixer;
        private AnimationPlayableOutput _output;

        private float _weight;
        private float _lean;

        private Transform[] _bones;
        private Vector3[] _bonePositions;
        private Quaternion[] _boneRotations;
        private Vector3[] _boneScales;

        // The rigs' own weights, captured at Begin and written back at End. Rigs under
        // the arms-only model keep theirs and are not recorded.
        private Component[] _rigs;
        private float[] _rigWeights;
        private Action<float>[] _rigSetters;
        private int _rigCount;

        internal bool Live => _graph.IsValid() && _animator != null;

        /// <summary>Pose the graph: the weight to ride at, and the lean clip's share
        /// of the mix (the sit clip gets the rest).</summary>
        internal void Pose(float weight, float lean)
        {
            if (!Live)
            {
                return;
            }
            // Mixer weights are rewritten only when the lean changes, and the two inputs always
            // sum to 1. For example, lean 0.25 gives sit 0.75 and lean 0.25.
            if (lean != _lean)
            {
                _lean = lean;
                _mixer.SetInputWeight(SitInput, 1f - lean);
                _mixer.SetInputWeight(LeanInput, lean);
            }
            // An unchanged weight returns here, so the rig setters are not called again for the
            // same value.
            if (weight == _weight)
            {
                return;
            }
            _weight = weight;
            _output.SetWeight(weight);

            // The rig constraints fade out as the pose fades in.
            float worldScale = 1f - weight;
            // Each rig gets its recorded weight times (1 - weight). For example, a recorded 0.8 at
            // pose weight 0.25 becomes 0.6. At weight 1 every rig is at 0 until End writes the
            // recorded value back.
            for (int i = 0; i < _rigCount; i++)
            {
                // A rig destroyed while riding compares equal to null through Unity's check and is
                // skipped.
                if (_rigs[i] != null)
                {
                    _rigSetters[i](_rigWeights[i] * worldScale);
                }
            }
        }

        internal bool Begin(PlayerControllerB player)
        {
            // Ending first means a repeated Begin puts back the earlier rest pose and rig weights
            // before recording again. Without it, the posed bones and scaled weights would be
            // recorded as the rest state.
            End();
            if (!ClipsLoaded())
            {
                return false;
            }
            Animator animator = player != null ? player.playerBodyAnimator : null;
            Transform metarig = animator != null ? animator.transform : null;

            // The renderer's bones are the ones the clips and the animator write; only
            // a metarig that carries the spine is posed.
            SkinnedMeshRenderer model = metarig != null && metarig.Find(SpineName) != null
                    ? player.thisPlayerModel : null;
            Transform[] bones = model != null ? model.bones : null;
            // With no spine, model or bones, nothing has been recorded or built. End has already
            // run, so the player is left unposed.
            if (bones == null || bones.Length == 0)
            {
                return false;
            }

            _animator = animator;
            _metarig = metarig;
            // Restore the animator's own bindings before recording the rest pose.
            animator.WriteDefaultValues();
            SaveBones(bones);
            // This needs _metarig, which is assigned above.
            SaveRigWeights();

            _graph = PlayableGraph.Create(GraphName);
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _mixer = AnimationMixerPlayable.Create(_graph, 2);
            Connect(s_sit, SitInput, 1f);
            Connect(s_lean, LeanInput, 0f);
            _output = AnimationPlayableOutput.Create(_graph, GraphName, animator);
            // The output reads the pose of the outputs evaluated before it. A weight below 1
            // therefore blends with the animator's pose.
            _output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);
            _output.SetSortingOrder(SortingOrder);
            _output.SetSourcePlayable(_mixer);
            // The output starts at weight 0 to match _weight below. A first Pose(0, 0) therefore
            // changes nothing and leaves the rigs at their recorded weights.
            _output.SetWeight(0f);
            _graph.Play();
            _weight = 0f;
            // This matches the lean input's weight of 0 set by Connect above.
            _lean = 0f;
            return true;
        }

        private static bool ClipsLoaded()
        {
            // Resolution is tried once per process. A bundle without the clips is not retried, and
            // the warning is logged once.
            if (!s_clipsResolved)
            {
                s_clipsResolved = true;
                AssetBundle bundle = Plugin.ModAssets;
                s_sit = bundle != null ? bundle.LoadAsset<AnimationClip>("Assets/ZENRIRIX/Crestfowl/Animation/crestfowl_rider_sit.anim") : null;
                s_lean = bundle != null ? bundle.LoadAsset<AnimationClip>("Assets/ZENRIRIX/Crestfowl/Animation/crestfowl_rider_lean.anim") : null;
                if (s_sit == null || s_lean == null)
                {
                    Plugin.Log.LogWarning("[Crestfowl] selrodor.bundle has no rider clips ('Assets/ZENRIRIX/Crestfowl/Animation/crestfowl_rider_sit.anim', 'Assets/ZENRIRIX/Crestfowl/Animation/crestfowl_rider_lean.anim'): a rider keeps the pose they mounted in. Only a draft bundle may lack them.");
                }
            }
            return s_sit != null && s_lean != null;
        }

        private void Connect(AnimationClip clip, int input, float weight)
        {
            AnimationClipPlayable playable = AnimationClipPlayable.Create(_graph, clip);
            // The clips are sampled poses: no foot IK.
            playable.SetApplyFootIK(false);
            _graph.Connect(playable, 0, _mixer, input);
            _mixer.SetInputWeight(input, weight);
        }

        private void SaveBones(Transform[] bones)
        {
            int count = bones.Length;
            // The arrays are reused while the bone count stays the same.
            if (_bonePositions == null || _bonePositions.Length != count)
            {
                _bonePositions = new Vector3[count];
                _boneRotations = new Quaternion[count];
                _boneScales = new Vector3[count];
            }
            _bones = bones;
            for (int i = 0; i < count; i++)
            {
                Transform bone = bones[i];
                if (bone == null)
                {
                    continue;
                }
                _bonePositions[i] = bone.localPosition;
                _boneRotations[i] = bone.localRotation;
                _boneScales[i] = bone.localScale;
            }
        }

        /// <summary>Find every rig under the metarig, inactive ones included, and record
        /// its weight and a setter for it. Rigs under the arms-only model are skipped.</summary>
        private void SaveRigWeights()
        {
            _rigCount = 0;
            PropertyInfo weight = ResolveRigWeight();
            MethodInfo setter = weight != null ? weight.GetSetMethod() : null;
            // With no Rig type or setter, _rigCount stays 0, and Pose and End leave the rigs
            // alone.
            if (setter == null)
            {
                return;
            }
            Component[] all = _metarig.GetComponentsInChildren(weight.DeclaringType, true);
            // The arrays only grow, so their length can exceed _rigCount. Only the first _rigCount
            // entries are live.
            if (_rigs == null || _rigs.Length < all.Length)
            {
                _rigs = new Component[all.Length];
                _rigWeights = new float[all.Length];
                _rigSetters = new Action<float>[all.Length];
            }
            for (int i = 0; i < all.Length; i++)
            {
                if (UnderArms(all[i].transform))
                {
                    continue;
                }
                _rigs[_rigCount] = all[i];
                _rigWeights[_rigCount] = (float)weight.GetValue(all[i]);
                // The setter is bound to this rig instance, so Pose sets weights without a
                // reflection call per rig.
                _rigSetters[_rigCount] = (Action<float>)Delegate.CreateDelegate(
                    typeof(Action<float>), all[i], setter);
                _rigCount++;
            }
        }

        /// <summary>Whether `transform` sits under `ScavengerModelArmsOnly`, walking up
        /// to the metarig.</summary>
        private bool UnderArms(Transform transform)
        {
            // The walk starts at the rig's own transform and stops before the metarig, so the
            // metarig's own name is never checked.
            for (Transform parent = transform; parent != null && parent != _metarig; parent = parent.parent)
            {
                if (string.Equals(parent.name, ArmsOnlyName, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Resolve `Rig.weight`, checking once that it is a public float
        /// property on a Component type.</summary>
        private static PropertyInfo ResolveRigWeight()
        {
            if (s_rigWeightResolved)
            {
                return s_rigWeight;
            }
            s_rigWeightResolved = true;
            // Passing false makes a missing Animation Rigging assembly give null rather than
            // throw.
            Type rig = Type.GetType(RigTypeName, false);
            PropertyInfo weight = rig != null
                    ? rig.GetProperty("weight", BindingFlags.Public | BindingFlags.Instance)
                    : null;
            // Rig.weight is kept only when it is a float on a Component type. SaveRigWeights'
            // float cast and GetComponentsInChildren rely on both.
            if (weight != null && weight.PropertyType == typeof(float)
                        && typeof(Component).IsAssignableFrom(rig))
            {
                s_rigWeight = weight;
            }
            else
            {
                Plugin.Log.LogWarning("[Crestfowl] Animation Rigging's Rig.weight not found; the body rig's constraints stay on over the rider's pose.");
            }
            return s_rigWeight;
        }

        /// <summary>Tear down the graph, restore the recorded rest pose and bring the
        /// rigs back to their original weights.</summary>
        internal void End()
        {
            if (_graph.IsValid())
            {
                // The animator's bindings are reset before the graph is destroyed, as Begin did
                // before recording. The recorded bone values are then written over them below.
                if (_animator != null)
                {
                    _animator.WriteDefaultValues();
                }
                _graph.Destroy();
            }
            if (_bones != null)
            {
                for (int i = 0; i < _bones.Length; i++)
                {
                    Transform bone = _bones[i];
                    if (bone == null)
                    {
                        continue;
                    }
                    bone.localPosition = _bonePositions[i];
                    bone.localRotation = _boneRotations[i];
                    bone.localScale = _boneScales[i];
                }
            }
            // Recorded weights are written back unscaled. The references are cleared so the array
            // slots do not keep rigs alive.
            for (int i = 0; i < _rigCount; i++)
            {
                if (_rigs[i] != null)
                {
                    _rigSetters[i](_rigWeights[i]);
                }
                _rigs[i] = null;
                _rigSetters[i] = null;
            }
            _rigCount = 0;
            _bones = null;
            _animator = null;
            _metarig = null;
            // A default graph is invalid, so Live is false until the next Begin.
            _graph = default(PlayableGraph);
        }
    }
}
