/*
 * Plays named sounds through one child audio source of the toy's creatureSFX, created on the first
 * sound that can play and reused afterwards. Each call cuts off whatever that source was playing,
 * so only one sound plays at a time. The same clip and volume go to
 * WalkieTalkie.TransmitOneShotAudio.
 */
using UnityEngine;

namespace LorriLia
{
    internal sealed class SkillsAVoice
    {
        private readonly ToyZombieAI _toy;
        private readonly string _name;
        private AudioSource _source;

        internal SkillsAVoice(ToyZombieAI toy, string name)
        {
            _toy = toy;
            _name = name;
        }

        internal void Play(string sound)
        {
            float attenuation;
            float pitch;
            AudioClip clip = ToyZombieSounds.Pick(sound, out attenuation, out pitch);
            // A missing clip or a missing creatureSFX skips the sound quietly. The source's level
            // comes from ToySoundScripts.LevelOf on the first sound that creates it, and later
            // sounds keep that level.
            if (clip == null || !EnsureSource(sound))
            {
                return;
            }
            _source.Stop();
            _source.pitch = pitch;
            _source.PlayOneShot(clip, attenuation);
            WalkieTalkie.TransmitOneShotAudio(_source, clip, attenuation);
        }

        internal void Stop()
        {
            if (_source != null)
            {
                _source.Stop();
            }
        }

        private bool EnsureSource(string sound)
        {
            if (_source != null)
            {
                return true;
            }
            AudioSource host = _toy.creatureSFX;
            if (host == null)
            {
                return false;
            }
            _source = _toy.CreateChildSource(_name, host, ToySoundScripts.LevelOf(sound), ToySourceKind.SkillVoice);
            return true;
        }
    }
}
