/*
 * Drives blood effects for six pipe bones during a devour. The constructor finds each named pipe
 * in the visual hierarchy, instantiates the optional cone prefab under parent, matches its child
 * emitters by the same names, caches each cone's base emission rate, then stops everything. Timing
 * lives in ChoirDevourBlood, which is given this object as its sink; the public methods forward to
 * it, and the sink members start and pulse creature streams and burst or stop cones.
 */
using UnityEngine;

namespace BeldaRa.AI;

// Owns the six pipe streams and burst cones and assigns every release to the creature key.
internal sealed class ChoirPipeBlood : IChoirDevourBloodSink
{
    private const float ConeBurstRateScale = 2f;
    private readonly Transform[] _bones = new Transform[6];
    private readonly ParticleSystem[] _cones = new ParticleSystem[6];
    private readonly float[] _coneRates = new float[6];
    private readonly ChoirBloodFxBridge.WoundPose[] _poses = new ChoirBloodFxBridge.WoundPose[6];
    private readonly ChoirDevourBlood _policy;
    private Transform _sourceRoot;
    private int _creatureKey;

    /// <summary>
    /// Places the emitter at the pipe tip, 0.34 along the bone's local up so it scales with the
    /// bone, and aims it along the bone's world up.
    /// </summary>
    internal static void BindEmitter(Transform bone, Transform emitter)
    {
        var direction = bone.TransformVector(Vector3.up).normalized;
        emitter.SetPositionAndRotation(bone.TransformPoint(new Vector3(0f, 0.34f, 0f)), Quaternion.LookRotation(direction));
    }
    private static readonly Vector3 PipeTip = new(0f, 0.34f, 0f);
    private static readonly string[] PipeNames = {"Pipe_01", "Pipe_02", "Pipe_03", "Pipe_04", "Pipe_05", "Pipe_06"};
    private static readonly string[] StreamLabels = {"CrookedChoir Pipe_01", "CrookedChoir Pipe_02", "CrookedChoir Pipe_03",
        "CrookedChoir Pipe_04", "CrookedChoir Pipe_05", "CrookedChoir Pipe_06"};

    internal ChoirPipeBlood(GameObject prefab, Transform visual, Transform parent)
    {
        _policy = new ChoirDevourBlood(this);
        if (visual == null) return;
        var root = prefab != null ? Object.Instantiate(prefab, parent).transform : null;
        var bones = visual.GetComponentsInChildren<Transform>(true);
        for (var index = 0; index < 6; index++)
        {
            var name = PipeNames[index];
            for (var i = 0; i < bones.Length; i++)
                if (bones[i].name == name)
                {
                    _bones[index] = bones[i];
                    break;
                }
            // The pose is read through a delegate on every use, so streams follow the animated
            // bone; a missing bone yields a pose that reports false.
            _poses[index] = new ChoirBloodFxBridge.WoundPose(new PipePose(_bones[index]).Read);
            var emitter = root != null ? root.Find(name) : null;
            _cones[index] = emitter != null ? emitter.GetComponent<ParticleSystem>() : null;
            if (_cones[index] != null) _coneRates[index] = _cones[index].emission.rateOverTimeMultiplier;
            // Warns when a bone is missing, or when a prefab was given but lacks the matching
            // cone.
            if (_bones[index] == null || root != null && _cones[index] == null)
                Plugin.Log?.LogWarning("[CrookedChoir] Missing blood binding " + name + ".");
        }
        Stop(true);
    }

    internal void BeginDevour(int creatureKey, Transform sourceRoot)
    {
        // Only one devour at a time; a begin while the policy is open is ignored, keeping the
        // first creature key and source root.
        if (_policy.Open) return;
        _creatureKey = creatureKey;
        _sourceRoot = sourceRoot;
        _policy.Begin(creatureKey);
    }

    internal void Pulse(int snap) => _policy.Pulse(snap, Time.time);
    internal void Tick()
    {
        // Bursting cones are re-anchored to their animated bones before the policy advances.
        for (var i = 0; i < 6; i++)
            if (_policy.ConeBursting(i) && _bones[i] != null && _cones[i] != null) BindEmitter(_bones[i], _cones[i].transform);
        _policy.Tick(Time.time);
    }
    internal void End(string reason) => _policy.End(reason);
    internal void Stop(bool clear) => _policy.Stop(clear);

    /// <summary>
    /// A pipe with no bone cannot start a stream.
    /// </summary>
    bool IChoirDevourBloodSink.BeginStream(int pipe, int key) =>
        _bones[pipe] != null && ChoirBloodFxBridge.BeginCreatureStream(key, _sourceRoot, _poses[pipe], 1f, StreamLabels[pipe]);
    bool IChoirDevourBloodSink.PulseStream(int key, float intensity) =>
        ChoirBloodFxBridge.PulseCreatureStream(key, intensity);
    void IChoirDevourBloodSink.EndStream(int key, string reason) => ChoirBloodFxBridge.EndCreatureStream(key, reason);

    void IChoirDevourBloodSink.BurstCone(int pipe, float intensity)
    {
        var bone = _bones[pipe];
        if (bone == null) return;
        var cone = _cones[pipe];
        if (cone != null)
        {
            BindEmitter(bone, cone.transform);
            var emission = cone.emission;
            // Burst rate is the cached base times 2 times intensity: a base of 40 at intensity 0.5
            // gives 40.
            emission.rateOverTimeMultiplier = _coneRates[pipe] * ConeBurstRateScale * intensity;
            if (!cone.isEmitting) cone.Play(false);
        }
        // The length of the transformed up vector is the bone's world scale along it; it serves as
        // the bleed distance, and a zero length skips the bleed.
        var heading = bone.TransformVector(Vector3.up);
        var distance = heading.magnitude;
        if (distance > 0f)
            ChoirBloodFxBridge.PlayCreatureBleed(_creatureKey, bone.TransformPoint(PipeTip), heading / distance, distance);
    }

    void IChoirDevourBloodSink.StopCone(int pipe, bool clear)
    {
        var cone = _cones[pipe];
        if (cone != null) cone.Stop(false, clear ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
    }

    private sealed class PipePose
    {
        private readonly Transform _bone;
        internal PipePose(Transform bone) => _bone = bone;
        /// <summary>
        /// Gives the pipe tip and a unit direction; fails when the bone is gone or its scale
        /// collapses to zero.
        /// </summary>
        internal bool Read(out Vector3 origin, out Vector3 direction)
        {
            origin = default;
            direction = default;
            if (_bone == null) return false;
            var heading = _bone.TransformVector(Vector3.up);
            var distance = heading.magnitude;
            if (distance <= 0f) return false;
            origin = _bone.TransformPoint(PipeTip);
            direction = heading / distance;
            return true;
        }
    }
}
