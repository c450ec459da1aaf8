using System;

namespace ObnoTec.Shared
{
    /// <summary>Pure jaw-envelope math, kept Unity-free.</summary>
    internal static class JawEnvelope
    {
        /// <summary>Envelope frames per second.</summary>
        internal const int FramesPerSecond = 60;

        /// <summary>
        /// Reduces interleaved samples to peak-normalized RMS values, one per frame. Each frame
        /// covers <c>frequency / FramesPerSecond</c> sample frames across all channels. A silent
        /// clip yields an all-zero envelope rather than dividing by zero.
        /// </summary>
        internal static float[] Build(float[] samples, int channels, int frequency)
        {
            if (samples == null || samples.Length == 0 || channels <= 0 || frequency <= 0)
            {
                return Array.Empty<float>();
            }

            // Samples per envelope frame across channels, e.g. 44100 Hz stereo gives 735 × 2 =
            // 1470 samples; the floor of 1 keeps rates under 60 Hz usable.
            int perFrame = Math.Max(1, frequency / FramesPerSecond) * channels;
            // Ceiling division so a trailing partial frame is kept: 1500 samples at 1470 per frame
            // give 2 frames.
            int frameCount = (samples.Length + perFrame - 1) / perFrame;
            var envelope = new float[frameCount];
            float peak = 0f;

            for (int frame = 0; frame < frameCount; frame++)
            {
                int start = frame * perFrame;
                int end = Math.Min(samples.Length, start + perFrame);
                double sum = 0d;
                for (int i = start; i < end; i++)
                {
                    // Squares are summed in double so long frames do not lose precision.
                    sum += (double)samples[i] * samples[i];
                }

                // Divides by the real sample count so the short final frame is not underweighted.
                float rms = (float)Math.Sqrt(sum / (end - start));
                envelope[frame] = Finite(rms) ? rms : 0f;
                peak = Math.Max(peak, envelope[frame]);
            }

            // A silent clip keeps its all-zero envelope.
            if (peak <= 0f)
            {
                return envelope;
            }

            for (int frame = 0; frame < frameCount; frame++)
            {
                envelope[frame] /= peak;
            }

            return envelope;
        }

        /// <summary>Whether any frame carries audio.</summary>
        internal static bool HasSignal(float[] envelope)
        {
            if (envelope == null)
            {
                return false;
            }

            for (int i = 0; i < envelope.Length; i++)
            {
                if (envelope[i] > 0f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Peak-normalized level at the given playback position; 0 outside the clip's playback.
        /// </summary>
        internal static float Level(float[] envelope, float seconds)
        {
            if (envelope == null || !Finite(seconds) || seconds < 0f)
            {
                return 0f;
            }

            // Truncates to the frame in progress: 0.51 s at 60 frames per second reads frame 30.
            long frame = (long)(seconds * FramesPerSecond);
            return frame >= envelope.Length ? 0f : envelope[frame];
        }

        /// <summary>
        /// Maps a peak-normalized level onto a jaw-openness target in <c>[0, 1]</c>: a level
        /// <paramref name="rangeDb"/> decibels below peak or quieter closes the mouth, and the
        /// peak opens it fully.
        /// </summary>
        internal static float Openness(float level, float rangeDb)
        {
            if (!Finite(level) || level <= 0f)
            {
                return 0f;
            }

            float db = 20f * (float)Math.Log10(level);
            // With rangeDb 40, a level of 0.1 is -20 dB and gives (−20 + 40) / 40 = 0.5. A rangeDb
            // of zero or below yields no usable range.
            return Math.Clamp((db + rangeDb) / rangeDb, 0f, 1f);
        }

        /// <summary>
        /// Frame-rate-independent exponential smoothing of <paramref name="current"/> toward
        /// <paramref name="target"/>: <paramref name="attackSeconds"/> governs opening and
        /// <paramref name="releaseSeconds"/> governs closing.
        /// </summary>
        internal static float Smooth(float current, float target, float deltaSeconds,
            float attackSeconds, float releaseSeconds)
        {
            current = Finite(current) ? Math.Clamp(current, 0f, 1f) : 0f;
            target = Finite(target) ? Math.Clamp(target, 0f, 1f) : 0f;
            if (!Finite(deltaSeconds) || deltaSeconds <= 0f)
            {
                return current;
            }

            // Opening uses the attack constant and closing the release constant, so a mouth can
            // snap open and ease shut.
            float timeConstant = target > current ? attackSeconds : releaseSeconds;
            // The 1 − exp(−dt/τ) step gives the same curve at any frame rate; e.g. dt equal to τ
            // covers about 63% of the gap.
            return current + (target - current) * (1f - (float)Math.Exp(-deltaSeconds / timeConstant));
        }

        /// <summary>
        /// Moves <paramref name="current"/> toward <paramref name="target"/> at a fixed rate per
        /// second, <paramref name="riseSeconds"/> for a full rise and <paramref name="fallSeconds"/>
        /// for a full fall, without overshooting.
        /// </summary>
        internal static float Slew(float current, float target, float deltaSeconds,
            float riseSeconds, float fallSeconds)
        {
            current = Finite(current) ? Math.Clamp(current, 0f, 1f) : 0f;
            target = Finite(target) ? Math.Clamp(target, 0f, 1f) : 0f;
            if (!Finite(deltaSeconds) || deltaSeconds <= 0f)
            {
                return current;
            }

            if (target > current)
            {
                // A non-positive duration means an instant jump to the target.
                float rise = riseSeconds > 0f ? deltaSeconds / riseSeconds : 1f;
                return Math.Min(target, current + rise);
            }

            float fall = fallSeconds > 0f ? deltaSeconds / fallSeconds : 1f;
            return Math.Max(target, current - fall);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
