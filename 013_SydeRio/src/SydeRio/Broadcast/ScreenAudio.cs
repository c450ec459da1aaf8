using UnityEngine;

namespace SydeRio.Broadcast;

/// One screen's two sources: a looping bed and a speech source that plays a burst and
/// falls silent, both fully spatial at the screen.
internal sealed class ScreenAudio
{
    /// Seeks stay clear of the clip's end, so a slot-start burst never plays silence.
    private const float SeekMargin = 0.05f;

    /// <summary>
    /// Both sources sit at the screen centre under the TV, so they move and are destroyed with it.
    /// </summary>
    private readonly AudioSource _loop;
    private readonly AudioSource _voice;
    private bool _routed;

    internal ScreenAudio(Transform parent, string name, Vector3 localPosition)
    {
        _loop = AddSource(parent, name + "Loop", true, localPosition);
        _voice = AddSource(parent, name + "Voice", false, localPosition);
    }

    /// Configures both sources through the shared creature audio setup, every tick until
    /// both succeed.
    internal void Route()
    {
        // A non-short-circuit & so both sources are configured even when the first call fails.
        if (!_routed)
            _routed =
                ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_loop, true)
                & ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_voice, true);
    }

    /// Silence without stopping, so a muted screen's playback keeps moving.
    internal void Mute(bool muted)
    {
        _loop.mute = muted;
        _voice.mute = muted;
    }

    /// From `now`'s phase position, so every screen on the broadcast clock hears the same
    /// instant of a clip.
    internal void PlayLoop(AudioClip clip, double now)
    {
        _loop.Stop();
        _loop.clip = clip;
        if (clip == null)
            return;
        // Play comes before setting time so the seek applies to the started playback.
        _loop.Play();
        _loop.time = Seek(clip, BroadcastRules.AudioPosition(now, clip.length));
    }

    internal void StopLoop() => _loop.Stop();

    /// A burst from `offset`, skipped when the offset is already past the clip's end.
    internal void Speak(AudioClip clip, double offset)
    {
        // Written as !(offset < length) so a NaN offset is also skipped.
        if (clip == null || !(offset < clip.length))
            return;
        _voice.clip = clip;
        _voice.Play();
        _voice.time = Seek(clip, offset);
    }

    internal void StopVoice() => _voice.Stop();

    /// <summary>
    /// Example: a 3 s clip clamps any position into 0 to 2.95; a clip shorter than 0.05 s always
    /// starts at 0.
    /// </summary>
    internal static float Seek(AudioClip clip, double position) =>
        Mathf.Clamp((float)position, 0f, Mathf.Max(0f, clip.length - SeekMargin));

    /// A fully spatial source with logarithmic rolloff between 2 and 35 units.
    private static AudioSource AddSource(
        Transform parent,
        string name,
        bool loop,
        Vector3 localPosition
    )
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = localPosition;

        var source = node.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 2f;
        source.maxDistance = 35f;
        source.spread = 0f;
        return source;
    }
}
