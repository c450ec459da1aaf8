/*
 * Conditions mono float PCM in place. A settings struct clamps pitch and per-20 ms budget values,
 * and a radix-2 FFT provides the forward and inverse transforms. Three IDspStage effects shape the
 * audio: ring modulation, a spectral freeze that replays one captured spectrum in short bursts,
 * and band-passed noise that follows the input level. A chain runs the stages in order over the
 * same buffer range. Reset must run with the sample rate before Process, because Reset derives the
 * steps, coefficients and clamped mix values that Process reads. A change to Mix or FrequencyHz
 * takes effect only at the next Reset, while Enabled is read on every Process call.
 */
using System;

namespace PriveZa.AI.Voice
{
    // Allocation-free mono voice conditioning for existing PCM. No Unity, FMOD, game, or
    // Netcode dependencies; managed runtime path must not allocate memory/PCM/arrays for buffers.
    internal readonly struct PossessedVoiceSettings
    {
        internal const float DefaultPitchSemitones = -6f;
        internal const float MinPitchSemitones = -8f;
        internal const float MaxPitchSemitones = -3f;

        internal const float DefaultMonoBudgetMsPer20ms = 4f;
        internal const float MinMonoBudgetMsPer20ms = 0f;
        internal const float MaxMonoBudgetMsPer20ms = 1000f;

        internal PossessedVoiceSettings(bool pitch, bool octave, bool whisper, bool ring, bool reverb, bool freeze, bool drive, float pitchSemitones, float monoBudgetMsPer20ms)
        {
            Pitch = pitch; Octave = octave; Whisper = whisper; Ring = ring; Reverb = reverb; Freeze = freeze; Drive = drive;
            // Non-finite input falls back to the default, and finite values are clamped, so +2
            // becomes -3 and -12 becomes -8.
            PitchSemitones = float.IsFinite(pitchSemitones) ? Math.Clamp(pitchSemitones, MinPitchSemitones, MaxPitchSemitones) : DefaultPitchSemitones;
            // Values are clamped to 0–1000, so 5000 becomes 1000 and NaN becomes 4.
            MonoBudgetMsPer20ms = float.IsFinite(monoBudgetMsPer20ms) ? Math.Clamp(monoBudgetMsPer20ms, MinMonoBudgetMsPer20ms, MaxMonoBudgetMsPer20ms) : DefaultMonoBudgetMsPer20ms;
        }

        internal bool Pitch { get; }
        internal bool Octave { get; }
        internal bool Whisper { get; }
        internal bool Ring { get; }
        internal bool Reverb { get; }
        internal bool Freeze { get; }
        internal bool Drive { get; }
        internal float PitchSemitones { get; }
        internal float MonoBudgetMsPer20ms { get; }
        /// <summary>
        /// Enables all seven effects at the default pitch and budget.
        /// </summary>
        internal static PossessedVoiceSettings Default => new(true, true, true, true, true, true, true, DefaultPitchSemitones, DefaultMonoBudgetMsPer20ms);
    }

    /// <summary>
    /// In-place complex FFT of one fixed power-of-two size, driven by a precomputed bit-reversal
    /// table and half-size cosine and sine tables. The real and imag arrays must each hold at least
    /// size elements.
    /// </summary>
    internal sealed class Radix2Fft
    {
        private readonly int size;
        private readonly int[] reversed;
        private readonly double[] cosine;
        private readonly double[] sine;

        internal Radix2Fft(int size)
        {
            // n & (n - 1) clears the lowest set bit, so it is zero only for powers of two: 1024 &
            // 1023 is 0, while 1000 & 999 is not.
            if (size < 2 || (size & (size - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(size));
            this.size = size;
            reversed = new int[size];
            cosine = new double[size / 2];
            sine = new double[size / 2];

            // Build bit-reversed indices
            int j = 0;
            // j counts in reversed bit order by adding one at the top bit and carrying downward.
            // For size 8, i = 1, 2, 3 gives j = 4, 2, 6; reversed[0] stays 0.
            for (int i = 1; i < size; i++)
            {
                int bit = size >> 1;
                while ((j & bit) != 0)
                {
                    j ^= bit;
                    bit >>= 1;
                }

                j ^= bit;
                reversed[i] = j;
            }

            // Precompute sine/cosine of the roots of unity
            for (int i = 0; i < size / 2; i++)
            {
                // Only half the roots are stored because the butterfly index (i * step, with i <
                // half) never reaches size / 2.
                cosine[i] = Math.Cos(2 * Math.PI * i / size);
                sine[i] = Math.Sin(2 * Math.PI * i / size);
            }
        }

        internal void Transform(double[] real, double[] imag, bool inverse)
        {
            // Bit-reversal permutation
            for (int i = 0; i < size; i++)
            {
                int alternative = reversed[i];
                // Each pair swaps only when the partner index is larger, so the pair is swapped
                // once rather than twice, which would undo it.
                if (alternative <= i) continue;
                (real[i], real[alternative]) = (real[alternative], real[i]);
                (imag[i], imag[alternative]) = (imag[alternative], imag[i]);
            }

            // FFT
            for (int length = 2; length <= size; length <<= 1)
            {
                int half = length >> 1;
                // step maps this stage's k-th root onto the shared table. For size 1024 and length
                // 8, step is 128, so table index k * 128 equals angle 2πk/8.
                int step = size / length;
                for (int start = 0; start < size; start += length)
                    for (int i = 0, twiddle = 0; i < half; i++, twiddle += step)
                    {
                       double twiddleCosine = cosine[twiddle];
                        // The forward transform uses e^(-iθ) and the inverse uses e^(+iθ), which
                        // is why only the sine sign flips.
                        double twiddleSine = inverse ? sine[twiddle] : -sine[twiddle];
                        int lower = start + i, upper = lower + half;
                        // Complex product of the upper element and the twiddle; the butterfly then
                        // writes lower minus and lower plus this product.
                        double productReal = real[upper] * twiddleCosine - imag[upper] * twiddleSine;
                        double productImaginary = real[upper] * twiddleSine + imag[upper] * twiddleCosine;
                        real[upper] = real[lower] - productReal;
                        imag[upper] = imag[lower] - productImaginary;
                        real[lower] += productReal;
                        imag[lower] += productImaginary;
                    }
            }

            // Only the inverse scales by 1/size, so a forward transform followed by an inverse
            // returns the original values.
            if (!inverse) return;
            double scale = 1.0 / size;
            for (int i = 0; i < size; i++)
            {
                real[i] *= scale;
                imag[i] *= scale;
            }
        }
    }

    internal sealed class RingMod : IDspStage
    {
        public bool Enabled { get; set; } = true;
        public float FrequencyHz { get; set; } = 28f;
        public float Mix { get; set; } = .18f;
        public string Name => "ring";
        public int LatencySamples => 0;

        private double phase, step;
        private float mix;

        public void Reset(int sampleRate)
        {
            DspMath.Rate(sampleRate);
            // The frequency is clamped to 18–40 Hz and converted to radians per sample. At 28 Hz
            // and 48000 Hz the step is about 0.003665.
            step = 2 * Math.PI * DspMath.Clamp(FrequencyHz, 18f, 40f) / sampleRate;
            mix = DspMath.Clamp(Mix, 0f, 1f);
            phase = 0;
        }

        public void Process(float[] buffer, int offset, int count)
        {
            DspMath.Validate(buffer, offset, count);
            if (!Enabled) return;
            for (int i = offset; i < offset + count; i++)
            {
                // The gain is 1 - mix + mix·sin(phase). With mix 0.18 it swings between 0.64 and
                // 1.0, so the signal is never inverted or silenced.
                buffer[i] = DspMath.Clean(DspMath.Clean(buffer[i]) * (1f - mix + mix * (float)Math.Sin(phase)));
                phase += step;
                // Wrapping keeps the phase within one cycle, so the sine argument stays small
                // during long runs.
                if (phase >= 2 * Math.PI) phase -= 2 * Math.PI;
            }
        }
    }

    /// <summary>
    /// The dry path is delayed by TransformSize samples through a circular input buffer. Every
    /// HopSize samples a frame may capture a Hann-windowed spectrum, then repeatedly
    /// inverse-transforms and overlap-adds it. During a burst, the output crossfades from the
    /// delayed dry signal toward that resynthesis with 10 ms fades.
    /// </summary>
    internal sealed class SpectralFreeze : IDspStage
    {
        public const int TransformSize = 1024;
        public const int HopSize = 256;
        public bool Enabled { get; set; } = true;
        public float Mix { get; set; } = .7f;
        public string Name => "freeze";
        public int LatencySamples => TransformSize;
        public int BurstsCaptured { get; private set; }

        private readonly Radix2Fft fft = new(TransformSize);
        private readonly float[] input = new float[TransformSize];
        private readonly double[] window = new double[TransformSize], overlap = new double[TransformSize], real = new double[TransformSize], imag = new double[TransformSize];
        private readonly double[] frozenReal = new double[TransformSize], frozenImag = new double[TransformSize];
        private int position, untilFrame, sampleRate, fadeSamples;
        private long time, nextCapture, burstStart, burstEnd;
        private uint random;
        private float mix;

        public void Reset(int sampleRate)
        {
            this.sampleRate = DspMath.Rate(sampleRate);
            // The fade is 10 ms, which is 480 samples at 48000 Hz. Max(1) keeps the fade-ramp
            // divisor nonzero.
            fadeSamples = Math.Max(1, (int)Math.Round(sampleRate * .010));
            mix = DspMath.Clamp(Mix, 0f, 1f);
            // The random state restarts from the same value at every Reset.
            random = 0x741F986Du;
            time = 0;
            // -1 means no burst: time < -1 never holds, so amount stays 0, and RenderFrame returns
            // early while burstEnd is negative.
            burstStart = burstEnd = -1;
            // Runs after sampleRate is assigned, so the first gap uses the new rate.
            nextCapture = NextGap();
            position = BurstsCaptured = 0;
            untilFrame = HopSize;
            Array.Clear(input, 0, input.Length);
            Array.Clear(overlap, 0, overlap.Length);
            Array.Clear(frozenReal, 0, frozenReal.Length);
            Array.Clear(frozenImag, 0, frozenImag.Length);
            for (int i = 0; i < TransformSize; i++) window[i] = .5 - .5 * Math.Cos(2 * Math.PI * i / TransformSize);
        }

        public void Process(float[] buffer, int offset, int count)
        {
            DspMath.Validate(buffer, offset, count);
            if (!Enabled) return;
            for (int i = offset; i < offset + count; i++)
            {
                // Read before overwriting, this slot holds the sample written TransformSize writes
                // ago, which produces the LatencySamples delay. Right after Reset it holds cleared
                // zeros.
                float dry = input[position];
                input[position] = DspMath.Clean(buffer[i]);
                // The slot is zeroed once read so later frames accumulate into it from zero.
                double old = overlap[position];
                overlap[position] = 0;
                // amount ramps from 0 to 1 over fadeSamples at both burst edges. With 480 fade
                // samples, 240 samples after burstStart gives 0.5, and mid-burst gives 1.
                double amount = time >= burstStart && time < burstEnd ? Math.Min(1, Math.Min((double)(time - burstStart) / fadeSamples, (double)(burstEnd - time) / fadeSamples)) : 0;
                // With mix 0.7 and amount 1, the output is 0.3 dry plus 0.7 resynthesis.
                buffer[i] = DspMath.Clean((float)(dry + (old - dry) * amount * mix));
                // The mask wraps because TransformSize is a power of two: (1023 + 1) & 1023 is 0.
                position = (position + 1) & (TransformSize - 1);
                time++;
                if (--untilFrame == 0) { RenderFrame(); untilFrame = HopSize; }
            }
        }

        /// <summary>
        /// At 48000 Hz, a noise value of 0 gives 48000 × 2.75 = 132000 samples between captures.
        /// </summary>
        private int NextGap() => (int)(sampleRate * (1.5 + 1.25 * (DspMath.Noise(ref random) + 1f)));

        private void RenderFrame()
        {
            // Capture the latest Hann-windowed input block as the frozen spectrum; it is
            // reused without copies or allocations while the burst is active.
            if (time >= nextCapture)
            {
                for (int i = 0; i < TransformSize; i++)
                {
                    // position, already advanced, points at the oldest sample, so i = 0 is oldest
                    // and i = 1023 newest, matching the window to chronological order.
                    frozenReal[i] = input[(position + i) & (TransformSize - 1)] * window[i];
                    frozenImag[i] = 0;
                }
                fft.Transform(frozenReal, frozenImag, false);
                // Offset by TransformSize so the freeze begins when the delayed dry signal reaches
                // the first sample after the captured block.
                burstStart = time + TransformSize;
                // At 48000 Hz, a noise value of 0 gives a burst of 48000 × 0.15 = 7200 samples.
                burstEnd = burstStart + (int)(sampleRate * (.10 + .05 * (DspMath.Noise(ref random) + 1f)));
                nextCapture = time + NextGap();
                BurstsCaptured++;
            }

            // Frames render from capture through burstEnd, including the TransformSize samples
            // before burstStart, where amount is still 0.
            if (burstEnd < 0 || time > burstEnd) return;
            // Transform works in place, so it runs on copies to keep the frozen spectrum intact
            // for the next hop.
            Array.Copy(frozenReal, real, TransformSize);
            Array.Copy(frozenImag, imag, TransformSize);
            // The imaginary part is ignored because the captured block was real; real now holds
            // one windowed grain.
            fft.Transform(real, imag, true);

            // 75% Hann/WOLA has a constant overlap sum of 1.5; compensating by /1.5 gives unity.
            for (int i = 0; i < TransformSize; i++) overlap[(position + i) & (TransformSize - 1)] += DspMath.Clean(real[i] * window[i] / 1.5);
        }
    }

    /// <summary>
    /// Runs the stages in array order on the same range, so each stage sees the previous stage's
    /// output. When the chain is disabled, no stage runs.
    /// </summary>
    internal sealed class VoiceChain : IDspStage
    {
        private readonly IDspStage[] stages;
        public bool Enabled { get; set; } = true;
        public string Name { get; }
        public int LatencySamples { get; private set; }

        public VoiceChain(string name, params IDspStage[] stages)
        {
            Name = name;
            this.stages = stages;
        }

        // Latency is the sum of the fixed latencies of the enabled stages.
        public void Reset(int sampleRate)
        {
            // Latency is rebuilt from zero on every Reset, reading Enabled at that moment. A stage
            // toggled later is not counted until the next Reset. For example, freeze (1024) plus
            // ring (0) plus whisper (0) gives 1024.
            LatencySamples = 0;
            foreach (IDspStage stage in stages)
            {
                stage.Reset(sampleRate);
                if (stage.Enabled) LatencySamples += stage.LatencySamples;
            }
        }

        public void Process(float[] buffer, int offset, int count)
        {
            DspMath.Validate(buffer, offset, count);
            if (!Enabled) return;
            foreach (IDspStage stage in stages) stage.Process(buffer, offset, count);
        }
    }

    /// <summary>
    /// Adds band-passed noise scaled by a fast-attack, slow-release follower of the input level.
    /// </summary>
    internal sealed class WhisperLayer : IDspStage
    {
        private readonly BandPass band = new();
        public bool Enabled { get; set; } = true;
        public float Mix { get; set; } = .20f;
        public string Name => "whisper";
        public int LatencySamples => 0;

        private float envelope, attack, release, mix;
        private uint random;

        public void Reset(int sampleRate)
        {
            DspMath.Rate(sampleRate);
            band.Reset(sampleRate, 2000, 6000);
            // These are one-pole coefficients 1 - exp(-1/(rate·τ)). At 48000 Hz, 5 ms gives about
            // 0.00416 and 60 ms about 0.000347.
            attack = (float)(1 - Math.Exp(-1 / (sampleRate * .005)));
            release = (float)(1 - Math.Exp(-1 / (sampleRate * .060)));
            mix = DspMath.Clamp(Mix, 0f, 1f);
            envelope = 0;
            random = 0xA41C932Du;
        }

        public void Process(float[] buffer, int offset, int count)
        {
            DspMath.Validate(buffer, offset, count);
            if (!Enabled) return;
            for (int i = offset; i < offset + count; i++)
            {
                float dry = DspMath.Clean(buffer[i]);
                float level = Math.Abs(dry);
                // The attack coefficient applies while the level rises and the release coefficient
                // while it falls.
                envelope = DspMath.Clean(envelope + (level - envelope) * (level > envelope ? attack : release));
                float shaped = band.Tick(DspMath.Noise(ref random));
                // The noise is proportional to the envelope, so it fades out with silence. With
                // mix 0.2 and envelope 0.5, the noise is scaled by 0.1.
                buffer[i] = DspMath.Clean(dry + shaped * envelope * mix);
            }
        }
    }
}
