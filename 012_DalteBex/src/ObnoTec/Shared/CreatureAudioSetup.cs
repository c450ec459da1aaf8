using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Routes a creature's clips through the game's diegetic mixer and adds the game's
    /// occlusion to its sources.
    /// </summary>
    internal static class CreatureAudioSetup
    {
        // The diegetic mixer's group that creature sources are routed to.
        private const string DiegeticGroupName = "Master";

        /// <summary>
        /// Cached after the first successful match and shared by all sources.
        /// </summary>
        private static AudioMixerGroup _diegeticGroup;

        /// <summary>
        /// Routes <paramref name="source"/> through the diegetic mixer, turns off its doppler
        /// effect and optionally adds the game's occlusion with reverb.
        /// </summary>
        /// <param name="source">The creature's audible source.</param>
        /// <param name="occlude">
        /// Whether to add the occlusion component when the source has none.
        /// </param>
        /// <returns>
        /// True once the routing is in place, or once there is no group or no source to
        /// route; false when the group lookup failed this time, so the caller can retry.
        /// </returns>
        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true)
        {
            if (source == null)
                return true;

            // The mixer is not ready yet; false tells the caller to try again later.
            if (!TryResolveDiegeticGroup(out AudioMixerGroup diegetic))
                return false;

            // A null group means the mixer has no matching group; a retry would not find one.
            // The source keeps whatever routing it had.
            if (diegetic != null)
                source.outputAudioMixerGroup = diegetic;

            // Doppler is always off, whether or not a group was found.
            source.dopplerLevel = 0f;

            // An existing occlusion component is left as it is.
            if (occlude && source.GetComponent<OccludeAudio>() == null)
            {
                OccludeAudio occlusion = source.gameObject.AddComponent<OccludeAudio>();
                occlusion.useReverb = true;
                occlusion.overridingLowPass = false;
            }

            return true;
        }

        /// <summary>
        /// Plays <paramref name="clip"/> one-shot and transmits it to any walkie-talkie in range.
        /// </summary>
        /// <param name="source">The creature's audible source.</param>
        /// <param name="clip">The clip to play. <c>null</c> is a no-op.</param>
        /// <param name="volume">Linear volume scale, as <see cref="AudioSource.PlayOneShot"/>.</param>
        internal static void TransmitOneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            if (source == null || clip == null)
                return;

            source.PlayOneShot(clip, volume);
            // Also sent to walkie-talkies, so players hear it over the radio.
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

            SoundManager sounds = SoundManager.Instance;
            if (sounds == null || sounds.diageticMixer == null)
                return false;

            AudioMixerGroup[] matches = sounds.diageticMixer.FindMatchingGroups(DiegeticGroupName);
            if (matches != null && matches.Length > 0)
                _diegeticGroup = matches[0];

            group = _diegeticGroup;
            return true;
        }
    }
}
