/*
 * Schedules and plays the leaves of cue events for one owner. Accept turns an event into timed
 * voices. Tick starts each voice once its start time passes and sets its volume for the listener's
 * distance every call. StopGroup, StopAll and Tick's end check release voices. Accept and
 * StopGroup share per-group watermarks, so an event older than a stop is refused even when it
 * arrives after the stop. Sources are created lazily under the owner, shaped by the template Route
 * sets, and pooled on release instead of destroyed.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace BrataVex;

/// <summary>
/// Plays the cues a robot or body is sent: each leaf starts at the cue's start plus its delay on
/// a source of its own at the owner's transform, with the leaf's gain for the local listener's
/// distance, until its wave ends or its group is stopped.
/// </summary>
internal sealed class Type05AudioPlayer(Transform owner, Type05CueCatalogue catalogue, AudioClip[] clips, int capacity, float maxDistance)
{
    /// <summary>
    /// One leaf of one accepted event; Source stays null until Tick starts it, which is how StopAll
    /// tells started voices from pending ones.
    /// </summary>
    private sealed class Voice
    {
        public ulong EventId;
        public int Cue;
        public Type05CueGroup Group;
        public Type05CueLeafChoice Leaf;
        public double StartAt;
        public double EndAt;
        public AudioSource Source;
    }

    /// <summary>
    /// _voices holds both pending and playing leaves and is what capacity counts; _free holds
    /// stopped sources waiting for reuse.
    /// </summary>
    private readonly List<Voice> _voices = new();
    private readonly List<AudioSource> _free = new();
    /// <summary>
    /// Per group, the lowest event id still allowed; six slots indexed by the group's integer
    /// value.
    /// </summary>
    private readonly ulong[] _stoppedBefore = new ulong[6];
    /// <summary>
    /// Makes event ids strictly increasing: a repeated or older id is refused.
    /// </summary>
    private ulong _lastAccepted;
    private AudioSource _template;

    public bool Routed { get; private set; }
    public bool Idle => _voices.Count == 0;

    /// <summary>Takes the owner's sound sources as the pattern for its own; with none it keeps engine defaults.</summary>
    public void Route(AudioSource sfx, AudioSource voice)
    {
        // The voice source wins over the sfx one, and only sources Take creates after this call
        // copy from it.
        _template = voice != null ? voice : sfx;
        Routed = true;
    }

    public bool Accept(ulong eventId, int cue, double startedAt, float volume, float pitch, Type05CueGroup group, Type05CueLeafChoice[] leaves, int count, out string reason)
    {
        // Checks run in this order and the first failure names the reason. Pending voices count
        // toward capacity, so with capacity 8, six queued and a three-leaf cue, all three are
        // refused rather than some played.
        reason = eventId <= _lastAccepted ? "event already played"
            : eventId < _stoppedBefore[(int)group] ? "group stopped after it"
            : count <= 0 ? "no leaves"
            : _voices.Count + count > capacity ? "no free voices"
            : null;
        if (reason != null) return false;
        _lastAccepted = eventId;
        for (int i = 0; i < count; i++)
        {
            Type05CueLeafChoice leaf = leaves[i];
            leaf.Volume *= volume;
            leaf.Pitch *= pitch;
            double startAt = startedAt + leaf.Delay;
            float pitchRate = Mathf.Max(0.01f, Mathf.Abs(leaf.Pitch));
            // A leaf lasts its file's length divided by its absolute pitch, floored at 0.01: a 2 s
            // file at pitch 0.5 ends 4 s after its start.
            _voices.Add(new Voice { EventId = eventId, Cue = cue, Group = group, Leaf = leaf, StartAt = startAt, EndAt = startAt + catalogue.FileDuration(leaf.File) / pitchRate });
        }
        return true;
    }

    public void StopGroup(ulong eventId, Type05CueGroup group)
    {
        // The watermark only rises, so a late stop with a smaller id cannot reopen the group; only
        // voices from events before the stop are cut.
        if (eventId > _stoppedBefore[(int)group]) _stoppedBefore[(int)group] = eventId;
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            if (_voices[i].Group == group && _voices[i].EventId < eventId) Release(i);
        }
    }

    public void StopAll(out int stopped, out int cancelled)
    {
        stopped = 0;
        cancelled = 0;
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            if (_voices[i].Source != null) stopped++;
            else cancelled++;
            Release(i);
        }
    }

    public void Tick(double now, Vector3 listener)
    {
        if (owner == null) return;
        float distance = Vector3.Distance(owner.position, listener);
        // Walks backwards because Release removes from the list.
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            Voice voice = _voices[i];
            if (now >= voice.EndAt)
            {
                Release(i);
                continue;
            }
            if (now < voice.StartAt) continue;
            if (voice.Source == null)
            {
                voice.Source = Take();
                // A file index past the clips array leaves the source without a clip, yet the
                // voice still runs to its end time.
                voice.Source.clip = voice.Leaf.File < clips.Length ? clips[voice.Leaf.File] : null;
                voice.Source.pitch = voice.Leaf.Pitch;
                voice.Source.Play();
                // Setting time after Play seeks into the clip, so a voice first ticked 0.12 s late
                // starts 0.12 s in and stays in step with its cue.
                voice.Source.time = (float)(now - voice.StartAt);
            }
            // Beyond maxDistance the voice is muted, not released, so it can be heard again when
            // the listener comes back in range.
            voice.Source.volume = distance > maxDistance ? 0f : voice.Leaf.Volume * catalogue.Gain(voice.Cue, voice.Leaf.Path, distance);
        }
    }

    /// <summary>Where the local player hears from: the round's listener, else the local player's camera.</summary>
    public static Vector3 ListenerPosition()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.audioListener != null) return round.audioListener.transform.position;
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) return local.gameplayCamera != null ? local.gameplayCamera.transform.position : local.transform.position;
        return Vector3.zero;
    }

    private AudioSource Take()
    {
        if (_free.Count > 0)
        {
            AudioSource reused = _free[_free.Count - 1];
            _free.RemoveAt(_free.Count - 1);
            return reused;
        }
        // SetParent with false keeps the zero local transform, so the source sits at the owner and
        // follows it; spatialBlend 1 makes it fully 3D.
        var child = new GameObject("Type05Voice");
        child.transform.SetParent(owner, false);
        AudioSource source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.maxDistance = maxDistance;
        if (_template != null)
        {
            source.outputAudioMixerGroup = _template.outputAudioMixerGroup;
            source.minDistance = _template.minDistance;
            source.rolloffMode = _template.rolloffMode;
        }
        return source;
    }

    private void Release(int index)
    {
        AudioSource source = _voices[index].Source;
        _voices.RemoveAt(index);
        if (source == null) return;
        // Sources are stopped and pooled, never destroyed, so the owner's children grow only to
        // the largest number ever playing at once.
        source.Stop();
        _free.Add(source);
    }
}
