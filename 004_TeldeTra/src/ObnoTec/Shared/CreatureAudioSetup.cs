using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared
{
    /// <summary>Shared audio setup for custom creature voices.</summary>
    internal static class CreatureAudioSetup
    {
        private const string DiegeticGroupName = "Master";
        private static AudioMixerGroup _diegeticGroup;

        /// <summary>
        /// Routes a creature voice into the game's diegetic mixer, disables doppler and optionally
        /// adds occlusion. Returns <c>false</c> while the mixer is unavailable, so callers can
        /// retry later.
        /// </summary>
        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true)
        {
            // A null source reports success so callers stop retrying; there is nothing to
            // configure.
            if (source == null)
            {
                return true;
            }

            if (!TryResolveDiegeticGroup(out AudioMixerGroup resolvedGroup))
            {
                return false;
            }

            // The mixer existed but had no matching group: the source keeps its current output,
            // yet the call still counts as done.
            if (resolvedGroup != null)
            {
                source.outputAudioMixerGroup = resolvedGroup;
            }

            source.dopplerLevel = 0f;

            // The existence check keeps repeated calls from stacking occlusion components on one
            // object.
            if (occlude && source.GetComponent<OccludeAudio>() == null)
            {
                OccludeAudio occlusion = source.gameObject.AddComponent<OccludeAudio>();
                occlusion.useReverb = true;
                occlusion.overridingLowPass = false;
            }

            return true;
        }

        /// <summary>
        /// Plays a creature vocalization and hands it to the game's walkie-talkie relay.
        /// </summary>
        internal static void TransmitOneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            if (source == null || clip == null)
            {
                return;
            }

            source.PlayOneShot(clip, volume);
            // Local playback and the walkie relay are separate; skipping the relay call leaves the
            // sound audible only nearby.
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        private static bool TryResolveDiegeticGroup(out AudioMixerGroup group)
        {
            // Only a found group is cached; a mixer without the group is searched again on every
            // call.
            if (_diegeticGroup != null)
            {
                group = _diegeticGroup;
                return true;
            }

            group = null;
            SoundManager soundManager = SoundManager.Instance;
            if (soundManager == null || soundManager.diageticMixer == null)
            {
                return false;
            }

            AudioMixerGroup[] groups = soundManager.diageticMixer.FindMatchingGroups(DiegeticGroupName);
            if (groups != null && groups.Length > 0)
            {
                // Only the first matching group is used; FindMatchingGroups matches by path prefix
                // and may return several.
                _diegeticGroup = groups[0];
            }

            group = _diegeticGroup;
            return true;
        }
    }
}
