/*
 * Starts and stops looping playback on an audio source and ignores null arguments. StartLoop
 * leaves the same clip untouched if it is already playing, so it does not restart. StopLoop clears
 * the clip only when something was playing.
 */
using UnityEngine;

namespace SimonSays.Utils;

public static class CreatureAudio
{
    public static void StartLoop(AudioSource? source, AudioClip? clip)
    {
        if (source == null || clip == null)
        {
            return;
        }
        if (source.isPlaying && source.clip == clip)
        {
            return;
        }
        source.loop = true;
        source.clip = clip;
        source.Play();
    }

    public static void StopLoop(AudioSource? source)
    {
        if (source == null)
        {
            return;
        }
        if (!source.isPlaying)
        {
            return;
        }
        source.Stop();
        source.clip = null;
    }
}
