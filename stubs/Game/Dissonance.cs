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
