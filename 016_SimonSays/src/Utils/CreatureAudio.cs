using UnityEngine;

namespace SimonSays.Utils
{
    /// <summary>
    /// Shared helper for looping 3D creature audio on a locally owned
    /// AudioSource.
    /// </summary>
    public static class CreatureAudio
    {
        /// <summary>
        /// Start playing <paramref name="clip"/> on the source with looping
        /// enabled. A source already looping the same clip is left alone.
        /// </summary>
        public static void StartLoop(AudioSource source, AudioClip clip)
        {
            if (source == null || clip == null)
            {
                return;
            }

            // Restarting the same clip would jump audibly back to its start, so a matching source
            // that is already playing is left untouched.
            if (source.isPlaying && source.clip == clip)
            {
                return; // already looping this exact clip — leave it alone
            }

            source.loop = true;
            source.clip = clip;
            source.Play();
        }

        public static void StopLoop(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            // A source that has already stopped keeps whatever clip it had.
            if (!source.isPlaying)
            {
                return;
            }

            source.Stop();
            source.clip = null;
        }
    }
}
