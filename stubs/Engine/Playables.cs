// Stand-in for the engine's playable graphs (UnityEngine.Playables and the animation playables of
// UnityEngine.Animations): a graph keeps its nodes, weights and outputs and poses nothing.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Imitates Unity's playable graph API without evaluating anything. A graph only tracks playing
    /// and destroyed flags. Each playable wraps a PlayableNode holding input links, weights, time
    /// and speed, and an output records its target and source playable, so no pose is ever
    /// produced.
    /// </summary>
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        private sealed class Data { public string Name; public DirectorUpdateMode Mode; public bool Playing; public bool Destroyed; }
        private Data m_Data;
        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new Data { Name = name } };
        public bool IsValid() => m_Data != null && !m_Data.Destroyed;
        public bool IsPlaying() => IsValid() && m_Data.Playing;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) m_Data.Mode = value; }
        public void Play() { if (IsValid()) m_Data.Playing = true; }
        public void Stop() { if (IsValid()) m_Data.Playing = false; }
        public void Destroy() { if (m_Data != null) m_Data.Destroyed = true; }
        /// <summary>
        /// Ignores sourceOutputPort and only puts the source node into the destination's input
        /// slot, whereas Unity also binds the source's output port.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
            => IsValid() && destination.Node.Connect(destinationInputPort, source.Node);
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable { if (IsValid()) input.Node.Connect(inputPort, null); }
        /// <summary>
        /// Only flags the node as destroyed, and it stays linked in any input that holds it,
        /// whereas Unity removes the playable from the graph.
        /// </summary>
        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable { if (playable.Node != null) playable.Node.Destroyed = true; }
    }

    public interface IPlayable { PlayableNode Node { get; } }

    /// <summary>The shared state of one playable: its inputs, their weights and its time.</summary>
    public sealed class PlayableNode
    {
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public readonly List<float> Weights = new List<float>();
        public double Time, Speed = 1d;
        public bool Destroyed;
        public PlayableNode(int inputs) { for (int i = 0; i < inputs; i++) { Inputs.Add(null); Weights.Add(0f); } }
        public bool Connect(int port, PlayableNode source) { if (port < 0 || port >= Inputs.Count) return false; Inputs[port] = source; return true; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        public AnimationClip Clip { get; private set; }
        public bool ApplyFootIK { get; private set; }
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { Node = new PlayableNode(0), Clip = clip, ApplyFootIK = true };
        public void SetApplyFootIK(bool value) => ApplyFootIK = value;
        public void SetSpeed(double value) => Node.Speed = value;
        public void SetTime(double value) => Node.Time = value;
        public double GetTime() => Node.Time;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { Node = new PlayableNode(inputCount) };
        public void SetInputWeight(int inputIndex, float weight) => Node.Weights[inputIndex] = weight;
        public float GetInputWeight(int inputIndex) => Node.Weights[inputIndex];
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        public PlayableNode Node { get; private set; }
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable { Node = new PlayableNode(inputCount) };
        public void SetInputWeight(int inputIndex, float weight) => Node.Weights[inputIndex] = weight;
        public float GetInputWeight(int inputIndex) => Node.Weights[inputIndex];
        /// <summary>
        /// Both layer calls are empty here, so additive layers and avatar masks have no effect,
        /// while Unity applies both when blending.
        /// </summary>
        public void SetLayerAdditive(uint layerIndex, bool value) { }
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { }
    }

    /// <summary>A controller playable: keeps its parameters, layer weights and the state it was sent to.</summary>
    public struct AnimatorControllerPlayable : IPlayable
    {
        public void SetSpeed(double value) => Node.Speed = value;
        private sealed class Data { public RuntimeAnimatorController Controller; public readonly Dictionary<int, object> Params = new Dictionary<int, object>(); public readonly Dictionary<int, float> Weights = new Dictionary<int, float>(); public int State; }
        private Data m_Data;
        public PlayableNode Node { get; private set; }
        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller) => new AnimatorControllerPlayable { Node = new PlayableNode(0), m_Data = new Data { Controller = controller } };
        public bool IsValid() => m_Data != null && !Node.Destroyed;
        public void SetBool(int id, bool value) => m_Data.Params[id] = value;
        public bool GetBool(int id) => m_Data.Params.TryGetValue(id, out object v) && v is bool b && b;
        public void SetFloat(int id, float value) => m_Data.Params[id] = value;
        public void SetInteger(int id, int value) => m_Data.Params[id] = value;
        public void SetTrigger(int id) => m_Data.Params[id] = true;
        /// <summary>
        /// These are fixed values whatever the controller holds: one layer, every state exists and
        /// no transition is running. Unity reports the controller's real layers, states and
        /// transitions.
        /// </summary>
        public int GetLayerCount() => 1;
        public float GetLayerWeight(int layer) => m_Data.Weights.TryGetValue(layer, out float w) ? w : layer == 0 ? 1f : 0f;
        public void SetLayerWeight(int layer, float weight) => m_Data.Weights[layer] = weight;
        public bool HasState(int layer, int stateId) => true;
        public bool IsInTransition(int layer) => false;
        public void CrossFadeInFixedTime(int stateNameHash, float transitionDuration, int layer = -1) => m_Data.State = stateNameHash;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { m_Hash = m_Data.State, m_Length = 1f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
    }

    public struct AnimationPlayableOutput
    {
        private sealed class Data { public Animator Target; public AnimationStreamSource Source; public ushort Order; public PlayableNode Playable; public float Weight = 1f; }
        private Data m_Data;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { m_Data = new Data { Target = target } };
        public Animator GetTarget() => m_Data.Target;
        public void SetAnimationStreamSource(AnimationStreamSource value) => m_Data.Source = value;
        public void SetSortingOrder(ushort value) => m_Data.Order = value;
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => m_Data.Playable = value.Node;
        public void SetWeight(float value) => m_Data.Weight = value;
        public float GetWeight() => m_Data.Weight;
    }
}

namespace UnityEngine.Experimental.Animations
{
    /// <summary>Where the engine keeps the output's stream-source and sorting-order calls; the stand-in's output has them as its own methods.</summary>
    public static class AnimationPlayableOutputExtensions { }
}
