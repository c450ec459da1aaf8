/*
 * Phase-vocoder pitch shifter. Tick stores each input sample in a circular buffer and returns the
 * matching overlap-add output. Every hop (size/8 samples) RenderFrame windows the last `size`
 * inputs, transforms them and estimates each bin's true frequency from its phase advance. It then
 * moves bins by the pitch ratio, optionally reshapes their amplitudes with a cepstral envelope so
 * formants follow the formant ratio, resynthesises with running phases and overlap-adds the
 * windowed result. Reset must run before Tick or Process.
 */
using System;

namespace PriveZa.AI.Voice;

/// <summary>Phase-vocoder pitch shift with optional cepstral formant correction.</summary>
internal sealed class PitchFormantShift : IDspStage
{
    private readonly int referenceSize;
    private int size, hop, mask, position, untilFrame, lifter;
    private double pitchRatio, formantRatio;
    private bool correctEnvelope;
    private Radix2Fft? fft;
    private float[] input = Array.Empty<float>();
    private double[] window = Array.Empty<double>();
    private double[] overlap = Array.Empty<double>();
    private double[] real = Array.Empty<double>();
    private double[] imag = Array.Empty<double>();
    private double[] cepReal = Array.Empty<double>();
    private double[] cepImag = Array.Empty<double>();
    private double[] previousPhase = Array.Empty<double>();
    private double[] synthesisPhase = Array.Empty<double>();
    private double[] magnitude = Array.Empty<double>();
    private double[] frequency = Array.Empty<double>();
    private double[] envelope = Array.Empty<double>();
    private double[] mappedMagnitude = Array.Empty<double>();
    private double[] mappedFrequency = Array.Empty<double>();

    public string Name => "pitch";
    public int LatencySamples => size;
    public bool Enabled { get; set; } = true;
    public float PitchSemitones { get; set; } = -6;
    public float FormantSemitones { get; set; } = -3;

    public PitchFormantShift(int referenceSize = 2048)
    {
        // Frame reference must be a power of two from 256 to 4096.
        if (referenceSize < 256 || referenceSize > 4096 || (referenceSize & (referenceSize - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(referenceSize));
        this.referenceSize = referenceSize;
    }

    public void Reset(int sampleRate)
    {
        DspMath.Rate(sampleRate);
        size = 256;
        while (size * 2 <= referenceSize * (sampleRate / 48000d)) size *= 2;
        // Eight frames overlap each sample. Hann windows at analysis and synthesis sum to 8 × 3/8
        // = 3 in squared overlap, which is why output is divided by 3.
        hop = size / 8;
        mask = size - 1;
        // Cepstral cutoff of about 1.33 ms: round(63.84) = 64 at 48 kHz, clamped to 8..size/8.
        lifter = Math.Clamp((int)Math.Round(sampleRate * 0.00133), 8, size / 8);
        pitchRatio = Math.Pow(2, DspMath.Clamp(PitchSemitones, -12, 12) / 12d);
        formantRatio = Math.Pow(2, DspMath.Clamp(FormantSemitones, -12, 12) / 12d);
        // When pitch and formant ratios match, formants already move with the bins, so the
        // envelope pass is skipped.
        correctEnvelope = Math.Abs(pitchRatio - formantRatio) > 1e-9;

        fft = new Radix2Fft(size);
        input = new float[size];
        window = new double[size];
        overlap = new double[size];
        real = new double[size];
        imag = new double[size];
        cepReal = new double[size];
        cepImag = new double[size];
        var bins = size / 2 + 1;
        previousPhase = new double[bins];
        synthesisPhase = new double[bins];
        magnitude = new double[bins];
        frequency = new double[bins];
        envelope = new double[bins];
        mappedMagnitude = new double[bins];
        mappedFrequency = new double[bins];
        for (var n = 0; n < size; n++)
            window[n] = 0.5 - 0.5 * Math.Cos(DspMath.TwoPi * n / size);
        position = 0;
        // The first frame is rendered after one hop of input.
        untilFrame = hop;
    }

    public void Process(float[] buffer, int offset, int count)
    {
        DspMath.Validate(buffer, offset, count);
        if (!Enabled) return;
        for (var n = offset; n < offset + count; n++) buffer[n] = Tick(buffer[n]);
    }

    internal float Tick(float value)
    {
        // `position` is the slot of the oldest input and of the output due now, read and cleared
        // before the slot is reused.
        input[position] = DspMath.Clean(value);
        var result = DspMath.Clean((float)overlap[position]);
        overlap[position] = 0;
        position = (position + 1) & mask;
        if (--untilFrame == 0)
        {
            RenderFrame();
            untilFrame = hop;
        }
        return result;
    }

    private void RenderFrame()
    {
        for (var n = 0; n < size; n++)
        {
            // After the increment in Tick, `position` points at the oldest sample, so the frame is
            // read oldest to newest.
            real[n] = input[(position + n) & mask] * window[n];
            imag[n] = 0;
        }
        fft!.Transform(real, imag, false);

        for (var k = 0; k < magnitude.Length; k++)
        {
            magnitude[k] = Math.Sqrt(real[k] * real[k] + imag[k] * imag[k]);
            var phase = Math.Atan2(imag[k], real[k]);
            var expected = DspMath.TwoPi * k / size;
            // The measured phase advance over one hop minus the bin-centre advance, wrapped, gives
            // the offset from the bin centre; adding it yields the frequency in radians per
            // sample.
            var deviation = DspMath.Wrap(phase - previousPhase[k] - expected * hop);
            previousPhase[k] = phase;
            frequency[k] = expected + deviation / hop;
        }

        // The envelope must come from this frame's magnitudes before they are remapped.
        if (correctEnvelope) ExtractEnvelope();

        Array.Clear(mappedMagnitude, 0, mappedMagnitude.Length);
        Array.Clear(mappedFrequency, 0, mappedFrequency.Length);
        for (var k = 0; k < magnitude.Length; k++)
        {
            // Bin k moves to k × ratio and is split linearly between the two nearest bins. For an
            // octave down (0.5), k = 5 lands at 2.5: half to bin 2 and half to bin 3.
            var target = k * pitchRatio;
            var bin = (int)target;
            // Targets only rise with k, so the first one past Nyquist ends the loop.
            if (bin >= magnitude.Length) break;
            var amplitude = magnitude[k];
            if (correctEnvelope)
            {
                var source = Math.Clamp(target / formantRatio, 0d, envelope.Length - 1);
                var low = (int)source;
                var high = Math.Min(low + 1, envelope.Length - 1);
                var shaped = envelope[low] + (envelope[high] - envelope[low]) * (source - low);
                // Divides out the envelope at the source bin and applies the envelope read at
                // target/formantRatio, so the envelope shifts by the formant ratio. The 0.05..8
                // clamp limits the cut or boost.
                amplitude *= Math.Clamp(shaped / Math.Max(envelope[k], 1e-9), 0.05, 8d);
            }
            var fraction = target - bin;
            Accumulate(bin, amplitude * (1 - fraction), frequency[k] * pitchRatio);
            if (bin + 1 < magnitude.Length)
                Accumulate(bin + 1, amplitude * fraction, frequency[k] * pitchRatio);
        }

        Array.Clear(real, 0, real.Length);
        Array.Clear(imag, 0, imag.Length);
        for (var k = 0; k < magnitude.Length; k++)
        {
            // Frequency of an output bin is the amplitude-weighted mean of what landed there;
            // empty bins use their centre frequency.
            var omega = mappedMagnitude[k] > 1e-12
                ? mappedFrequency[k] / mappedMagnitude[k]
                : DspMath.TwoPi * k / size;
            // Running synthesis phase advanced by one hop at that frequency keeps successive
            // frames phase-continuous.
            synthesisPhase[k] = DspMath.Wrap(synthesisPhase[k] + omega * hop);
            real[k] = mappedMagnitude[k] * Math.Cos(synthesisPhase[k]);
            imag[k] = mappedMagnitude[k] * Math.Sin(synthesisPhase[k]);
            // Mirrors bins 1..size/2−1 as complex conjugates so the inverse transform is real.
            if (k > 0 && k < size / 2)
            {
                real[size - k] = real[k];
                imag[size - k] = -imag[k];
            }
        }
        imag[0] = imag[size / 2] = 0;
        fft.Transform(real, imag, true);
        for (var n = 0; n < size; n++)
            overlap[(position + n) & mask] += DspMath.Clean(real[n] * window[n] / 3);
    }

    private void Accumulate(int bin, double amplitude, double omega)
    {
        mappedMagnitude[bin] += amplitude;
        mappedFrequency[bin] += amplitude * omega;
    }

    /// <summary>
    /// Real-cepstrum envelope. The log magnitude is mirrored over the full frame and
    /// inverse-transformed, then a raised-cosine lifter keeps only quefrencies up to `lifter`. The
    /// result is transformed back and exponentiated. The 1e-9 floor avoids log(0), and the ±20
    /// clamp keeps Exp finite.
    /// </summary>
    private void ExtractEnvelope()
    {
        for (var n = 0; n < size; n++)
        {
            var bin = n <= size / 2 ? n : size - n;
            cepReal[n] = Math.Log(Math.Max(magnitude[bin], 1e-9));
            cepImag[n] = 0;
        }
        fft!.Transform(cepReal, cepImag, true);
        for (var n = 0; n < size; n++)
        {
            var quefrency = Math.Min(n, size - n);
            cepReal[n] *= quefrency <= lifter ? 0.5 + 0.5 * Math.Cos(Math.PI * quefrency / lifter) : 0;
            cepImag[n] = 0;
        }
        fft.Transform(cepReal, cepImag, false);
        for (var k = 0; k < envelope.Length; k++)
            envelope[k] = Math.Exp(Math.Clamp(cepReal[k], -20d, 20d));
    }
}
