/*
 * Renders a round's spoken command into one mono clip at Rate samples per second. Two synthesized
 * ticks sit in the leading silence, and each word clip is then resampled, downmixed and written in
 * order with WordGap between words. The method also works out how far into the clip the first and
 * second commands begin, so playback and judging can share one timeline. Results are cached by the
 * packed round and rebuilt only when the cached clip reads as null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SimonSays.AI;

// Builds one continuous clip for a round's spoken command.
internal static class SimonCommandAudio
{
    private const int Rate = 44100;
    // Silence before the first word; the command signal ticks play in it.
    private const float Lead = 0.2f;
    // Pause between consecutive words.
    private const float WordGap = 0.04f;
    // A command signal: two sharp high ticks.
    private const int TickSamples = 5733;
    private const float TickGap = 0.018f;
    private const float TickAttack = 0.001f;
    private const float TickDecay = 75f;
    private const float Tick1 = 11623.894f;
    private const float Tick2 = 20546.016f;
    private const float Tick2Volume = 0.3f;

    /// <summary>
    /// Keyed by round.Pack(). Nothing here removes entries, so one clip is held for each distinct
    /// packed round built.
    /// </summary>
    private static readonly Dictionary<int, Sentence> Cache = new();

    /// <summary>
    /// FirstAt and SecondAt are seconds from the clip's start. SecondAt is positive infinity when
    /// the round has no second command.
    /// </summary>
    internal sealed class Sentence
    {
        internal AudioClip? Clip;
        internal float FirstAt;
        internal float SecondAt;
    }

    // Simon's command as one PCM clip, cached per packed round.
    internal static Sentence Build(SimonRound round)
    {
        var seed = round.Pack();
        if (Cache.TryGetValue(seed, out var cached) && cached.Clip != null)
        {
            return cached;
        }

        var sequence = SimonSaysWords.BuildUtterance(round);

        var gap = WordGap;
        // Total length in seconds, used to size the sample buffer.
        var body = Lead + SimonSaysWords.SequenceLength(sequence, gap);
        // Example: with a 0.5 s 'Simon says' clip the first command starts at 0.2 + 0.5 + 0.04 =
        // 0.74 s. In a trap round it starts right at Lead, 0.2 s.
        var firstCommandAt = Lead + (round.SimonSaid ? Plugin.SimonSaysWordClip!.length + gap : 0f);
        // The second command begins only after the first has been fully
        // spoken.
        var secondCommandAt = round.HasSecond
            ? firstCommandAt + Plugin.ActionClip(round.First).length + gap +
              (round.Connector == RoundConnector.Then ? Plugin.ThenClip!.length : Plugin.AndClip!.length) + gap
            : float.PositiveInfinity;
        var samples = new float[Mathf.CeilToInt(body * Rate)];
        // The loop is bounded by the buffer length in case the body is shorter than the tick span.
        // Words written later assign rather than add, so they overwrite any sample they land on.
        for (var k = 0; k < Mathf.Min(samples.Length, TickSamples); k++)
        {
            var localTime = k / (float)Rate;
            // The second tick starts TickGap after the first, at lower volume, and the two overlap
            // by summation.
            samples[k] = Tick(localTime, 0.22f)
                       + (localTime >= TickGap ? Tick(localTime - TickGap, 0.12f) : 0f);
        }

        var at = Lead;
        foreach (var clip in sequence)
        {
            // Unloaded clips have their data loaded first, since GetData needs the sample data.
            if (clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
            // The PCM is interleaved: channel c of frame f sits at f * channels + c.
            var pcm = new float[clip.samples * clip.channels];
            if (!clip.GetData(pcm, 0))
            {
                throw new InvalidOperationException("Cannot read Simon word PCM: " + clip.name);
            }
            var writeAt = Mathf.RoundToInt(at * Rate);
            // Frames are counted at the output Rate, so a 1 s clip at 22050 Hz still spans 44100
            // output samples. The loop stops at the buffer's end.
            var frames = Mathf.RoundToInt(clip.length * Rate);
            for (var i = 0; i < frames && writeAt + i < samples.Length; i++)
            {
                // Linear resampling. For example, output i = 3 from a 22050 Hz clip maps to source
                // frame 1.5, which blends frames 1 and 2 equally. Upper is clamped to the last
                // frame.
                var sourceFrame = (float)i * clip.frequency / Rate;
                var lower = Mathf.Min((int)sourceFrame, clip.samples - 1);
                var upper = Mathf.Min(lower + 1, clip.samples - 1);
                var sample = 0f;
                for (var c = 0; c < clip.channels; c++)
                {
                    sample += Mathf.Lerp(
                        pcm[lower * clip.channels + c],
                        pcm[upper * clip.channels + c],
                        sourceFrame - lower);
                }
                // Channels are averaged into one mono sample.
                samples[writeAt + i] = sample / clip.channels;
            }
            // The next word starts after this clip's length plus the gap.
            at += clip.length + gap;
        }

        var created = AudioClip.Create("SimonCommand_" + seed, samples.Length, 1, Rate, false);
        created.SetData(samples, 0);
        cached = new Sentence
        {
            Clip = created,
            FirstAt = firstCommandAt,
            SecondAt = secondCommandAt
        };
        Cache[seed] = cached;
        return cached;
    }

    private static float Tick(float t, float volume)
    {
        // A linear ramp over TickAttack seconds followed by exponential decay. At t = 0 the tick
        // is silent; after the ramp the envelope is exp(-TickDecay * t).
        var attack = Mathf.Min(TickAttack, t) / TickAttack;
        var env = attack * Mathf.Exp(-t * TickDecay);
        return volume * env * (Mathf.Sin(Tick1 * t) + Tick2Volume * Mathf.Sin(Tick2 * t));
    }
}
