// Stand-in for the engine's animation (UnityEngine): curves evaluate for real; the animator
// keeps its parameters and the state it was told to play, and moves no bones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys.OrderBy(k => k.time).ToList(); }
        public AnimationCurve() { }
        public Keyframe[] keys { get => m_Keys.ToArray(); set => m_Keys = value.OrderBy(k => k.time).ToList(); }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key) { m_Keys.Add(key); m_Keys = m_Keys.OrderBy(k => k.time).ToList(); return m_Keys.IndexOf(key); }
        public void MoveKey(int index, Keyframe key) { m_Keys[index] = key; m_Keys = m_Keys.OrderBy(k => k.time).ToList(); }
        public void RemoveKey(int index) => m_Keys.RemoveAt(index);
        /// <summary>
        /// In this stub the tangents are left as they are, unlike Unity, which smooths the key's in
        /// and out tangents using the weight.
        /// </summary>
        public void SmoothTangents(int index, float weight) { }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
        /// <summary>
        /// Both wrap modes are ignored here. Outside the key range this stub always returns the
        /// first or last key's value, unlike Unity, which loops, ping-pongs or clamps according to
        /// preWrapMode and postWrapMode.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[m_Keys.Count - 1].time) return m_Keys[m_Keys.Count - 1].value;
            for (int i = 0; i < m_Keys.Count - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
            }
            return m_Keys[m_Keys.Count - 1].value;
        }
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = string.Empty;
        public float time { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public string stringParameter { get; set; } = string.Empty;
        public Object objectReferenceParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; }
        public bool isFiredByAnimator { get; internal set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
    }

    public sealed class AnimationClip : Motion
    {
        private readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 30f;
        public bool isLooping { get; set; }
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// This is always false in this stub, unlike Unity, which reports true for a clip that has
        /// no curves.
        /// </summary>
        public bool empty => false;
        public AnimationEvent[] events { get => m_Events.ToArray(); set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); } }
        public void AddEvent(AnimationEvent evt) => m_Events.Add(evt);
        private readonly List<(string Path, string Property, AnimationCurve Curve)> m_Curves = new List<(string, string, AnimationCurve)>();
        /// <summary>
        /// Only Transform curves are kept, and SampleAnimation poses only their localPosition
        /// components. Unity keeps and samples curves for any bound type and property.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { if (type == typeof(Transform)) m_Curves.Add((relativePath, propertyName, curve)); }
        /// <summary>Poses the transforms under go from the clip's local-position curves at the given time.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, property, curve) in m_Curves)
            {
                Transform t = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
                if (t == null || !property.StartsWith("localPosition.")) continue;
                Vector3 p = t.localPosition;
                float v = curve.Evaluate(time);
                if (property.EndsWith("x")) p.x = v; else if (property.EndsWith("y")) p.y = v; else p.z = v;
                t.localPosition = p;
            }
        }
    }

    public class Motion : Object { }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> m_Overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; animationClips = controller?.animationClips ?? Array.Empty<AnimationClip>(); }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[AnimationClip original] { get => m_Overrides.TryGetValue(original, out AnimationClip c) ? c : original; set => m_Overrides[original] = value; }
        /// <summary>
        /// This getter returns the original clip of that name even when an override is set, unlike
        /// Unity, which returns the overriding clip if there is one.
        /// </summary>
        public AnimationClip this[string name] { get => animationClips.FirstOrDefault(c => c.name == name); set { AnimationClip o = animationClips.FirstOrDefault(c => c.name == name); if (o != null) m_Overrides[o] = value; } }
        public int overridesCount => animationClips.Length;
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides) { overrides.Clear(); overrides.AddRange(animationClips.Select(c => new KeyValuePair<AnimationClip, AnimationClip>(c, this[c]))); }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) { foreach (var p in overrides) if (p.Key != null) m_Overrides[p.Key] = p.Value; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_Hash;
        internal float m_Time, m_Length;
        public int fullPathHash => m_Hash;
        /// <summary>
        /// The short-name, full-path and name hashes all return the same value in this stub, unlike
        /// Unity, where the full-path hash also covers the layer name.
        /// </summary>
        public int shortNameHash => m_Hash;
        public int nameHash => m_Hash;
        public int tagHash => 0;
        public float normalizedTime => m_Length > 0f ? m_Time / m_Length : 0f;
        public float length => m_Length;
        public float speed => 1f;
        public float speedMultiplier => 1f;
        public bool loop => false;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash || Animator.StringToHash(name.Substring(name.LastIndexOf('.') + 1)) == m_Hash;
        public bool IsTag(string tag) => false;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct AnimatorTransitionInfo { public bool anyState => false; public float normalizedTime => 0f; }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54, LastBone = 55 }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_Params = new Dictionary<int, object>();
        private readonly Dictionary<int, string> m_Names = new Dictionary<int, string>();
        private readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private int m_State;
        private float m_StateStart;
        private string m_StateName;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public bool isHuman => avatar != null;
        public bool isInitialized => true;
        public bool hasBoundPlayables => false;
        /// <summary>
        /// Here this counts the base layer plus every layer above 0 given a weight, unlike Unity,
        /// which returns the number of layers in the controller.
        /// </summary>
        public int layerCount => 1 + m_LayerWeights.Keys.Count(k => k > 0);
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        public Quaternion rootRotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>The name of the state last played or cross-faded to.</summary>
        public string currentStateName => m_StateName;

        public AnimatorControllerParameter[] parameters => m_Params.Select(p => new AnimatorControllerParameter
        {
            name = m_Names.TryGetValue(p.Key, out string n) ? n : p.Key.ToString(),
            type = p.Value is bool ? AnimatorControllerParameterType.Bool : p.Value is int ? AnimatorControllerParameterType.Int : p.Value is float ? AnimatorControllerParameterType.Float : AnimatorControllerParameterType.Trigger,
        }).ToArray();
        public int parameterCount => m_Params.Count;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? string.Empty) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        private int Key(string name) { int h = StringToHash(name); m_Names[h] = name; return h; }
        /// <summary>
        /// In Unity a transition that consumes a trigger resets it. This stub runs no transitions,
        /// so a trigger stays set until ResetTrigger is called.
        /// </summary>
        public void SetTrigger(string name) => m_Params[Key(name)] = Trigger.Set;
        public void SetTrigger(int id) => m_Params[id] = Trigger.Set;
        public void ResetTrigger(string name) => m_Params[Key(name)] = Trigger.Clear;
        public void ResetTrigger(int id) => m_Params[id] = Trigger.Clear;
        /// <summary>True while the trigger is set and not yet reset.</summary>
        public bool IsTriggerSet(string name) => m_Params.TryGetValue(StringToHash(name), out object v) && v is Trigger t && t == Trigger.Set;
        public void SetBool(string name, bool value) => m_Params[Key(name)] = value;
        public void SetBool(int id, bool value) => m_Params[id] = value;
        public bool GetBool(string name) => m_Params.TryGetValue(StringToHash(name), out object v) && v is bool b && b;
        public bool GetBool(int id) => m_Params.TryGetValue(id, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_Params[Key(name)] = value;
        public void SetFloat(int id, float value) => m_Params[id] = value;
        /// <summary>
        /// The damping arguments are ignored and the value is set at once, unlike Unity, which
        /// moves the parameter toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => m_Params.TryGetValue(StringToHash(name), out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => m_Params.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_Params[Key(name)] = value;
        public void SetInteger(int id, int value) => m_Params[id] = value;
        public int GetInteger(string name) => m_Params.TryGetValue(StringToHash(name), out object v) && v is int i ? i : 0;
        public int GetInteger(int id) => m_Params.TryGetValue(id, out object v) && v is int i ? i : 0;
        private enum Trigger { Clear, Set }

        /// <summary>
        /// The layer and normalizedTime are ignored, so the state always starts from its beginning,
        /// unlike Unity, which starts it at normalizedTime.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { m_StateName = stateName.Substring(stateName.LastIndexOf('.') + 1); m_State = StringToHash(m_StateName); m_StateStart = Time.time; }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { m_State = stateNameHash; m_StateName = null; m_StateStart = Time.time; }
        /// <summary>
        /// Here the state switches at once with no blend, and IsInTransition always reports false.
        /// </summary>
        public void CrossFade(string stateName, float duration, int layer = -1, float normalizedTime = 0f) => Play(stateName, layer, normalizedTime);
        public void CrossFade(int hash, float duration, int layer = -1, float normalizedTime = 0f) => Play(hash, layer, normalizedTime);
        public void CrossFadeInFixedTime(string stateName, float duration, int layer = -1, float fixedTime = 0f) => Play(stateName, layer);
        public void CrossFadeInFixedTime(int hash, float duration, int layer = -1, float fixedTime = 0f) => Play(hash, layer);
        public void CrossFadeInFixedTime(int hash, float duration, int layer, float fixedTimeOffset, float normalizedTransitionTime) => Play(hash, layer);
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = 0f) => Play(stateName, layer);
        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = 0f) { Play(stateNameHash, layer); m_StateStart = Time.time - fixedTime; }
        /// <summary>
        /// This is always true in this stub, unlike Unity, which checks the layer for that state.
        /// </summary>
        public bool HasState(int layer, int stateId) => true;
        public void Rebind() { }
        /// <summary>Poses the rig from the current state's clip at the state's time.</summary>
        public void Update(float deltaTime)
        {
            AnimationClip clip = runtimeAnimatorController?.animationClips?.FirstOrDefault(c => c != null && StringToHash(c.name) == m_State);
            clip?.SampleAnimation(gameObject, (Time.time - m_StateStart) * speed);
        }
        public void WriteDefaultValues() { }
        public void StopPlayback() { }
        /// <summary>
        /// After Play with a hash, the state name is null and no clip is found, so length falls
        /// back to 1.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            AnimationClip clip = runtimeAnimatorController?.animationClips?.FirstOrDefault(c => c != null && c.name == m_StateName);
            return new AnimatorStateInfo { m_Hash = m_State, m_Time = (Time.time - m_StateStart) * speed, m_Length = clip != null ? clip.length : 1f };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layer) => default;
        public bool IsInTransition(int layer) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            AnimationClip clip = runtimeAnimatorController?.animationClips?.FirstOrDefault(c => c != null && c.name == m_StateName);
            return clip == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo { clip = clip, weight = 1f } };
        }
        public int GetCurrentAnimatorClipInfoCount(int layer) => GetCurrentAnimatorClipInfo(layer).Length;
        public float GetLayerWeight(int layer) => m_LayerWeights.TryGetValue(layer, out float w) ? w : layer == 0 ? 1f : 0f;
        public void SetLayerWeight(int layer, float weight) => m_LayerWeights[layer] = weight;
        /// <summary>
        /// This is always -1 in this stub, unlike Unity, which returns the index of the named
        /// layer.
        /// </summary>
        public int GetLayerIndex(string layerName) => -1;
        public string GetLayerName(int layer) => layer == 0 ? "Base Layer" : string.Empty;
        /// <summary>
        /// This is always null in this stub, unlike Unity, which returns the bone's transform on a
        /// humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
        public void SetLookAtPosition(Vector3 p) { }
        public void SetLookAtWeight(float w) { }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 p) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float w) { }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion r) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float w) { }
    }

    /// <summary>A script on an animator state; the stand-in animator runs no states, so these are never called.</summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public class Avatar : Object { public bool isHuman => true; public bool isValid => true; }

    public class AvatarMask : Object
    {
        private readonly List<(string path, bool active)> m_Transforms = new List<(string, bool)>();
        public int transformCount { get => m_Transforms.Count; set { while (m_Transforms.Count < value) m_Transforms.Add((string.Empty, false)); if (m_Transforms.Count > value) m_Transforms.RemoveRange(value, m_Transforms.Count - value); } }
        public void SetTransformPath(int index, string path) => m_Transforms[index] = (path, m_Transforms[index].active);
        public void SetTransformActive(int index, bool value) => m_Transforms[index] = (m_Transforms[index].path, value);
    }

    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        private readonly Dictionary<string, AnimationClip> m_Clips = new Dictionary<string, AnimationClip>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public bool isPlaying { get; private set; }
        public WrapMode wrapMode { get; set; }
        public void AddClip(AnimationClip c, string name) => m_Clips[name] = c;
        public AnimationClip GetClip(string name) => m_Clips.TryGetValue(name, out AnimationClip c) ? c : null;
        /// <summary>
        /// This plays nothing and always returns true, unlike Unity, which returns false when there
        /// is no clip to play.
        /// </summary>
        public bool Play() { isPlaying = true; return true; }
        public bool Play(string name) { isPlaying = true; return true; }
        public void Stop() { isPlaying = false; }
        public void CrossFade(string name, float fade = 0.3f) { isPlaying = true; }
        public bool IsPlaying(string name) => isPlaying;
        public System.Collections.IEnumerator GetEnumerator() => m_Clips.Values.GetEnumerator();
    }
}

namespace UnityEngine.Animations
{
    public enum AnimationStreamSource { DefaultValues, PreviousInputs }
}
