using System;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Pure math behind a jaw driven by a voice clip. An envelope is the
    /// clip's RMS per 1/60s frame, normalised to its own peak. 1.0 is the
    /// loudest moment in the recording, so recordings at different levels
    /// still play their own open/close pattern.
    /// </summary>
    internal static class JawEnvelope
    {
        internal const int FramesPerSecond = 60;

        /// <summary>
        /// RMS per 1/60s frame of an interleaved PCM buffer, peak-normalised.
        /// A partial final frame averages the samples it has. An empty input
        /// gives an empty envelope.
        /// </summary>
        internal static float[] Build(float[] samples, int channels, int frequency)
        {
            if (samples == null || samples.Length == 0 || channels <= 0 || frequency <= 0)
                return Array.Empty<float>();
            // Samples per frame for all channels together. At 44100 Hz in stereo that is 735 * 2 =
            // 1470. Below 60 Hz a frame still holds one sample per channel.
            int perFrame = Math.Max(1, frequency / FramesPerSecond) * channels;
            // Rounds up, so a partial last frame is kept. 3000 samples at 1470 per frame give 3
            // frames.
            int frames = (samples.Length + perFrame - 1) / perFrame;
            var envelope = new float[frames];
            float peak = 0f;
            for (int f = 0; f < frames; f++) {
                int start = f * perFrame;
                int end = Math.Min(samples.Length, start + perFrame);
                double sum = 0d;
                for (int i = start; i < end; i++) sum += samples[i] * samples[i];
                // end > start always holds here, so the division never divides by zero.
                float rms = (float)Math.Sqrt(sum / (end - start));
                envelope[f] = Finite(rms) ? rms : 0f;
                peak = Math.Max(peak, envelope[f]);
            }
            if (peak <= 0f) return envelope; // digital silence stays silent
            for (int f = 0; f < frames; f++) envelope[f] /= peak;
            return envelope;
        }

        internal static bool HasSignal(float[] envelope)
        {
            if (envelope == null) return false;
            for (int i = 0; i < envelope.Length; i++)
                if (envelope[i] > 0f) return true;
            return false;
        }

        /// <summary>
        /// Envelope frame at `seconds` into the clip. Past the end, or for a
        /// negative time, the result is 0.
        /// </summary>
        internal static float Level(float[] envelope, float seconds)
        {
            if (envelope == null || !Finite(seconds) || seconds < 0f) return 0f;
            // The cast truncates, so 0.5 s reads frame 30.
            long frame = (long)(seconds * FramesPerSecond);
            return frame >= envelope.Length ? 0f : envelope[frame];
        }

        /// <summary>
        /// Maps an envelope level to jaw openness in [0,1]. Relative loudness in
        /// dB is mapped linearly over a rangeDb window ending at the peak: 0 at
        /// or below -rangeDb, 1 at the peak. Silence (level 0) is simply closed.
        /// </summary>
        internal static float Openness(float level, float rangeDb)
        {
            if (!Finite(level) || level <= 0f) return 0f;
            float db = 20f * (float)Math.Log10(level);
            // Example with a 40 dB range: level 0.1 is -20 dB, giving (-20 + 40) / 40 = 0.5. A
            // level of 1 gives 1.
            return Math.Clamp((db + rangeDb) / rangeDb, 0f, 1f);
        }

        /// <summary>
        /// One smoothing step toward `target`. It is a first-order approach
        /// whose time constant is `attackSeconds` opening and `releaseSeconds`
        /// closing. Inputs are clamped to [0,1].
        /// </summary>
        internal static float Smooth(
            float current, float target, float deltaSeconds,
            float attackSeconds, float releaseSeconds)
        {
            current = Finite(current) ? Math.Clamp(current, 0f, 1f) : 0f;
            target = Finite(target) ? Math.Clamp(target, 0f, 1f) : 0f;
            if (!Finite(deltaSeconds) || deltaSeconds <= 0f) return current;
            // This assumes positive time constants. The caller must not pass zero for them.
            float tau = target > current ? attackSeconds : releaseSeconds;
            // The 1 - e^(-dt/tau) factor makes the result the same at any frame rate. With dt =
            // tau, the step covers about 63% of the gap.
            return current + (target - current) * (1f - (float)Math.Exp(-deltaSeconds / tau));
        }

        /// <summary>
        /// Fixed-rate jaw slew. Full travel takes riseSeconds opening and
        /// fallSeconds closing. A non-positive time jumps straight to the
        /// target.
        /// </summary>
        internal static float Slew(
            float current, float target, float deltaSeconds,
            float riseSeconds, float fallSeconds)
        {
            current = Finite(current) ? Math.Clamp(current, 0f, 1f) : 0f;
            target = Finite(target) ? Math.Clamp(target, 0f, 1f) : 0f;
            if (!Finite(deltaSeconds) || deltaSeconds <= 0f) return current;
            if (target > current) {
                // At 60 fps with riseSeconds 0.1, each frame moves by 0.167, so a full opening
                // takes 6 frames.
                float rate = riseSeconds > 0f ? deltaSeconds / riseSeconds : 1f;
                return Math.Min(target, current + rate);
            }
            float falling = fallSeconds > 0f ? deltaSeconds / fallSeconds : 1f;
            return Math.Max(target, current - falling);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
