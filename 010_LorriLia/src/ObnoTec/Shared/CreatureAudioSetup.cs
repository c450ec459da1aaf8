/*
 * Routes creature AudioSources through the Master group of SoundManager's diegetic mixer, looked
 * up once and cached, and plays one-shots that are also handed to
 * WalkieTalkie.TransmitOneShotAudio.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared
{
    internal static class CreatureAudioSetup
    {
        private const string DiegeticGroupName = "Master";
        private static AudioMixerGroup _diegeticGroup;

        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true)
        {
            // A null source counts as done; false is kept for a SoundManager or mixer that is not
            // ready yet, so the caller can try again later.
            if (source == null)
                return true;

            if (!TryResolveDiegeticGroup(out var group))
                return false;

            if (group != null)
                source.outputAudioMixerGroup = group;

            source.dopplerLevel = 0f;

            // Skipped when an OccludeAudio is already present, so repeat calls don't stack
            // occluders.
            if (occlude && source.GetComponent<OccludeAudio>() == null)
            {
                var occluder = source.gameObject.AddComponent<OccludeAudio>();
                occluder.useReverb = true;
                occluder.overridingLowPass = false;
            }

            return true;
        }

        internal static void TransmitOneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            if (source == null || clip == null)
                return;

            source.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        private static bool TryResolveDiegeticGroup(out AudioMixerGroup group)
        {
            if (_diegeticGroup != null)
            {
                group = _diegeticGroup;
                return true;
            }

            group = null;
            var soundManager = SoundManager.Instance;

            if (soundManager == null || soundManager.diageticMixer == null)
                return false;

            var groups = soundManager.diageticMixer.FindMatchingGroups(DiegeticGroupName);
            // With no matching group, nothing is cached but true is still returned: the source
            // keeps its own output group and the next call searches again.
            if (groups != null && groups.Length > 0)
                _diegeticGroup = groups[0];

            group = _diegeticGroup;
            return true;
        }
    }
}
