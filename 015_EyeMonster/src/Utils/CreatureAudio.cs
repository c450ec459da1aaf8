/*
 * Plays one non-looping clip at a time on an AudioSource, optionally refusing to cut off current
 * playback, and can stop the source and clear its clip.
 */
using UnityEngine;

namespace EyeMonster.Utils;

public static class CreatureAudio
{
    public static bool PlayExclusive(AudioSource source, AudioClip clip, bool interrupt)
    {
        if (source == null || clip == null) return false;
        // A false result tells the caller the clip was skipped.
        if (source.isPlaying && !interrupt) return false;
        source.Stop();
        source.loop = false;
        source.clip = clip;
        source.Play();
        return true;
    }

    public static void Stop(AudioSource source)
    {
        if (source == null) return;
        source.Stop();
        source.loop = false;
        source.clip = null;
    }
}
