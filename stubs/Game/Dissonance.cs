// Stand-in for the game's voice chat library (Dissonance): the comms object and the state of
// each speaking player, set by whoever drives the voice.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public VoicePlayerState(string name) { Name = name; }
        public string Name { get; }
        public bool IsSpeaking { get; set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();
        public bool IsMuted { get; set; }
        public string LocalPlayerName { get; set; } = "local";
        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }
}

namespace Dissonance.Audio.Capture
{
    /// <summary>The microphone's sample format.</summary>
    public sealed class WaveFormat
    {
        public WaveFormat(int sampleRate, int channels) { SampleRate = sampleRate; Channels = channels; }
        public int SampleRate { get; }
        public int Channels { get; }
    }

    /// <summary>Takes the recorded microphone samples on their way to the encoder; keeps the last batch it was handed.</summary>
    public class EncoderPipeline
    {
        public float[] LastSamples { get; private set; } = System.Array.Empty<float>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ReceiveMicrophoneData(System.ArraySegment<float> inputSamples, WaveFormat format)
        {
            LastSamples = inputSamples.ToArray();
        }
    }
}
