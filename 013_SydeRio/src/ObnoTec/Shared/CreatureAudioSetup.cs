using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Shared setup for creature audio sources. A source is routed to the
    /// diegetic mixer's Master group, Doppler is turned off, and occlusion is
    /// added. One-shots can be passed on through the game's walkie-talkie
    /// transmission.
    /// </summary>
    internal static class CreatureAudioSetup
    {
        private const string DiegeticGroupName = "Master";
        private static UnityEngine.Audio.AudioMixerGroup _diegeticGroup;

        /// <summary>
        /// Routes a source to the diegetic Master group, turns Doppler off and,
        /// when asked, adds occlusion. Returns false while the diegetic mixer is
        /// not yet available, so the caller can retry.
        /// </summary>
        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true)
        {
            // A null source counts as done, so the caller does not retry forever.
            if (source == null) return true;
            if (!TryResolveDiegeticGroup(out UnityEngine.Audio.AudioMixerGroup group)) return false;
            // If the mixer has no Master group, the result is still true with a null group, and
            // the source keeps its current output.
            if (group != null) source.outputAudioMixerGroup = group;
            // The listener's own speed must not pitch these sounds.
            source.dopplerLevel = 0f;
            // Occlusion is added only once per GameObject, so repeated setup calls don't stack
            // components.
            if (occlude && source.GetComponent<OccludeAudio>() == null) {
                var occlusion = source.gameObject.AddComponent<OccludeAudio>();
                occlusion.useReverb = true;
                occlusion.overridingLowPass = false;
            }
            return true;
        }

        /// <summary>
        /// Plays a clip once on the source and passes it on to the game's
        /// walkie-talkie transmission.
        /// </summary>
        internal static void TransmitOneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            if (source == null || clip == null) return;
            source.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        private static bool TryResolveDiegeticGroup(out UnityEngine.Audio.AudioMixerGroup group)
        {
            // Only a found group is cached. If no group was found, later calls look up the mixer
            // again.
            if (_diegeticGroup != null) {
                group = _diegeticGroup;
                return true;
            }
            group = null;

            SoundManager soundManager = SoundManager.Instance;
            AudioMixer mixer = soundManager == null ? null : soundManager.diageticMixer;
            // While SoundManager or its mixer is missing, the result is false so the caller
            // retries later.
            if (mixer == null) return false;

            UnityEngine.Audio.AudioMixerGroup[] groups = mixer.FindMatchingGroups(DiegeticGroupName);
            if (groups != null && groups.Length > 0) _diegeticGroup = groups[0];
            group = _diegeticGroup;
            return true;
        }
    }
}
