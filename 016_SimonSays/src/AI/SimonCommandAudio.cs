using System;
using System.Collections.Generic;
using UnityEngine;

namespace SimonSays.AI
{
    /// <summary>
    /// Renders one command sentence as one clip: a short double chime at the
    /// start, then the spoken words joined by a small gap, recording where
    /// the named actions begin within the clip.
    /// </summary>
    internal static class SimonCommandAudio
    {
        private const int Rate = 44100;

        /// <summary>
        /// Entries are keyed by Pack(). An entry whose clip Unity has destroyed compares equal to
        /// null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Sentence> Cache = new Dictionary<int, Sentence>();

        internal sealed class Sentence
        {
            internal AudioClip Clip;

            /// <summary>Seconds into the clip at which the first action is spoken.</summary>
            internal float FirstAt;
            internal float SecondAt;       // infinity when absent
        }

        internal static Sentence Build(SimonRound round)
        {
            int key = round.Pack();
            if (Cache.TryGetValue(key, out Sentence cached) && cached.Clip != null)
            {
                return cached;
            }

            List<AudioClip> words = SimonSaysWords.BuildUtterance(round);
            const float wordGap = 0.04f;                    // gap between word clips
            const float opening = 0.2f;                     // silence before Simon begins

            float total = opening + SimonSaysWords.SequenceLength(words, wordGap);
            // These offsets presume the words run prefix, first action, connector, second action,
            // each followed by the same 0.04 s gap. Example: with a 0.6 s prefix, FirstAt is 0.84.
            float firstAt = opening + (round.SimonSaid
                                          ? Plugin.SimonSaysWordClip.length + wordGap
                                          : 0f);
            // Continuing the example: a 0.5 s action and a 0.3 s "then" give
            // 0.84+0.5+0.04+0.3+0.04 = 1.72.
            float secondAt = round.HasSecond
                                 ? firstAt + Plugin.ActionClip(round.First).length + wordGap
                                    + (round.Connector == RoundConnector.Then
                                           ? Plugin.ThenClip.length
                                           : Plugin.AndClip.length) + wordGap
                                 : float.PositiveInfinity;

            float[] samples = new float[Mathf.CeilToInt(total * Rate)];

            // Double chime: a decaying 1.85 kHz tone with a 3.27 kHz partial
            // and a 1 ms attack; starts exactly at t=0.
            for (int n = 0; n < Mathf.Min(samples.Length, Rate * 130 / 1000); n++)
            {
                float time = n / (float)Rate;
                samples[n] = Tick(time, 0.22f) + (time >= 0.018f ? Tick(time - 0.018f, 0.12f) : 0f);
            }

            float at = opening;
            foreach (AudioClip word in words)
            {
                if (word.loadState == AudioDataLoadState.Unloaded)
                {
                    word.LoadAudioData();
                }

                float[] data = new float[word.samples * word.channels];
                if (!word.GetData(data, 0))
                {
                    // A failed read aborts the build, and nothing is cached for this key.
                    throw new InvalidOperationException("Cannot read Simon word PCM: " + word.name);
                }

                int offset = Mathf.RoundToInt(at * Rate);
                // The word length is converted at the output rate. Example: for a 22050 Hz word,
                // the source index advances by 0.5 per output sample.
                int count = Mathf.RoundToInt(word.length * Rate);
                for (int n = 0; n < count && offset + n < samples.Length; n++)
                {
                    // Linear-resample the word to 44.1 kHz mono.
                    float sourceIndex = n * (float)word.frequency / Rate;
                    int i = Mathf.Min((int)sourceIndex, word.samples - 1);
                    // Both neighbours clamp to the last sample so the tail never reads past the
                    // data.
                    int j = Mathf.Min(i + 1, word.samples - 1);
                    float s = 0f;
                    for (int ch = 0; ch < word.channels; ch++)
                    {
                        s += Mathf.Lerp(data[(i * word.channels) + ch],
                                         data[(j * word.channels) + ch],
                                         sourceIndex - i);
                    }
                    samples[offset + n] = s / word.channels;
                }

                at += word.length + wordGap;
            }

            var clip = AudioClip.Create("SimonCommand_" + key, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);

            var sentence = new Sentence { Clip = clip, FirstAt = firstAt, SecondAt = secondAt };
            Cache[key] = sentence;
            return sentence;
        }

        private static float Tick(float t, float volume)
        {
            float attack = Mathf.Min(1f, t / 0.001f);
            return volume * attack * Mathf.Exp(-t * 75f)
                 * (Mathf.Sin(2f * Mathf.PI * 1850f * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * 3270f * t));
        }
    }

    /// <summary>
    /// Judges rising action edges against one round. Only actions that have
    /// been activated count. In a trap round any edge of a requested action
    /// is a violation; in a genuine round the first action, and the second
    /// when present (after the first when ordered), must be performed.
    /// </summary>
    internal sealed class SimonCommandJudge
    {
        private int _previous;
        private int _eligible;
        private int _first;
        private int _second;
        private bool _hasSecond;
        private bool _ordered;
        private bool _simonSaid;
        private bool _firstDone;
        private bool _secondDone;

        public bool FirstDone => _firstDone;
        public bool Complete { get; private set; }
        public bool Violated { get; private set; }

        public void Begin(int first, int second, bool hasSecond, bool ordered, bool simonSaid, int held)
        {
            // Action indices are bit positions, and the shift count is taken mod 32, so only 0 to
            // 31 are distinct.
            _first = 1 << first;
            _second = 1 << second;
            _hasSecond = hasSecond;
            _ordered = ordered;
            _simonSaid = simonSaid;
            // Seeding with the bits already held means an action held when the round begins is not
            // a rising edge.
            _previous = held;
            _eligible = 0;
            Complete = Violated = _secondDone = _firstDone = false;
        }

        /// <summary>Marks an action as named so its edges are judged from now on.</summary>
        public void Activate(int action)
        {
            _eligible |= 1 << action;
        }

        /// <summary>Judge one frame of held action bits.</summary>
        public void Observe(int held)
        {
            // _previous updates even after a verdict, so edges stay relative to the last frame.
            int rising = held & ~_previous & _eligible;
            _previous = held;

            // Complete and Violated latch until the next Begin.
            if (Complete || Violated)
            {
                return;
            }

            if (!_simonSaid)
            {
                // In a trap round, any named requested action violates, whatever the order.
                Violated = (rising & (_first | (_hasSecond ? _second : 0))) != 0;
                return;
            }

            if ((rising & _first) != 0)
            {
                _firstDone = true;
            }

            // When the round is ordered, a second-action edge before the first is ignored rather
            // than counted, and it must be repeated afterwards.
            if (_hasSecond && (rising & _second) != 0 && (!_ordered || _firstDone))
            {
                _secondDone = true;
            }

            Complete = _firstDone && (!_hasSecond || _secondDone);
        }
    }
}
