/*
 * Builds a synthetic crypt-like impulse response and convolves the voice with it, adding the
 * result to the dry signal at a level set by Mix. Reset must run before Process, because it
 * validates the rate, builds the impulse and sizes every buffer for one of two paths. The direct
 * path sums the whole impulse against a sample history on every sample. The streaming path
 * collects 256-sample blocks and keeps a ring of input-block spectra. Each full block is
 * multiplied against the matching kernel partitions and overlap-added into the next block's
 * output, so both dry and wet come out one block late.
 */
using System;

namespace PriveZa.AI.Voice;

/// <summary>
/// Deterministic synthetic crypt reverb.
/// The streaming path is a uniformly partitioned convolution: a bounded amount of work
/// appears on each fixed 256-sample block boundary, trading latency for predictable CPU time.
/// </summary>
internal sealed class CryptReverb : IDspStage
{
    /// <summary>
    /// Block length of the streaming path and its latency. The FFT is twice this size, so one block
    /// convolved with one 256-tap partition (511 samples) fits without wrap-around.
    /// </summary>
    public const int PartitionSize = 256;

    /// <summary>
    /// Copy of Mix clamped to 0..1 at Reset, so a later change to Mix takes effect only on the next
    /// Reset.
    /// </summary>
    private float mix;
    private float[] impulse = Array.Empty<float>();
    /// <summary>
    /// Ring of past dry samples for the direct path, one slot per impulse tap.
    /// </summary>
    private float[]? history;
    /// <summary>
    /// Streaming input block; before a slot is overwritten it still holds the dry sample from one
    /// block earlier, which is what gets replayed.
    /// </summary>
    private float[]? block;
    private double[]? real;
    private double[]? imag;
    private double[]? sumReal;
    private double[]? sumImag;
    private double[]? output;
    /// <summary>
    /// Second half of the previous inverse transform, added to the first half of the next one
    /// (overlap-add).
    /// </summary>
    private double[]? carry;
    private double[][]? kernelReal;
    private double[][]? kernelImag;
    /// <summary>
    /// Ring of the last `partitions` input-block spectra, each 257 bins; `head` marks the newest.
    /// </summary>
    private double[][]? historyReal;
    private double[][]? historyImag;
    private Radix2Fft? fft;
    /// <summary>
    /// Index inside the current block on the streaming path, or ring index into `history` on the
    /// direct path.
    /// </summary>
    private int position;
    private int head;
    private int partitions;

    public string Name => "reverb";
    public int LatencySamples => DirectForm ? 0 : PartitionSize;
    /// <summary>Reference direct convolution for diagnostics; readable but not real time.</summary>
    public bool DirectForm { get; }
    public int ImpulseSamples => impulse.Length;
    public bool Enabled { get; set; } = true;
    public float Mix { get; set; } = 0.18f;

    public CryptReverb(bool directForm = false) => DirectForm = directForm;

    /// <summary>
    /// At 48 kHz the impulse is round(0.32 × 48000) = 15360 taps. Rates outside 16000..192000 throw
    /// before anything is allocated.
    /// </summary>
    public void Reset(int sampleRate)
    {
        DspMath.Rate(sampleRate);
        impulse = MakeImpulse(sampleRate);
        mix = DspMath.Clamp(Mix, 0f, 1f);
        position = head = 0;

        if (DirectForm)
        {
            history = new float[impulse.Length];
            return;
        }

        const int size = PartitionSize * 2;
        const int bins = PartitionSize + 1;
        // Ceiling division. At 44100 Hz there are 14112 taps, 55.125 blocks, so 56 partitions,
        // with the last one zero-padded.
        partitions = (impulse.Length + PartitionSize - 1) / PartitionSize;
        fft = new Radix2Fft(size);
        block = new float[PartitionSize];
        output = new double[PartitionSize];
        carry = new double[PartitionSize];
        real = new double[size];
        imag = new double[size];
        sumReal = new double[size];
        sumImag = new double[size];
        kernelReal = new double[partitions][];
        kernelImag = new double[partitions][];
        historyReal = new double[partitions][];
        historyImag = new double[partitions][];

        // Each kernel partition is 256 taps zero-padded to 512 and transformed. Only bins 0..256
        // are kept, because the other half of a real signal's spectrum is their mirror.
        for (var part = 0; part < partitions; part++)
        {
            var r = real!; var i = imag!;
            Array.Clear(r, 0, r.Length); Array.Clear(i, 0, i.Length);
            for (var j = 0; j < PartitionSize && part * PartitionSize + j < impulse.Length; j++)
                r[j] = impulse[part * PartitionSize + j];
            fft!.Transform(r, i, false);
            kernelReal[part] = new double[bins]; kernelImag[part] = new double[bins];
            // History spectra start at zero, so the first blocks convolve against silence rather
            // than stale data.
            historyReal[part] = new double[bins]; historyImag[part] = new double[bins];
            Array.Copy(r, kernelReal[part], bins);
            Array.Copy(i, kernelImag[part], bins);
        }
    }

    public void Process(float[] buffer, int offset, int count)
    {
        DspMath.Validate(buffer, offset, count);
        // When disabled, the buffer passes unchanged and no internal state advances.
        if (!Enabled) return;

        if (DirectForm)
        {
            // Reference path: about 15360 multiply-adds per sample at 48 kHz.
            for (var n = offset; n < offset + count; n++)
            {
                var dry = DspMath.Clean(buffer[n]);
                history![position] = dry;
                double tail = 0;
                // The two loops split the circular index at the wrap point instead of taking a
                // modulo on every tap.
                for (var k = 0; k <= position; k++)
                    tail += (double)impulse[k] * history[position - k];
                for (var k = position + 1; k < impulse.Length; k++)
                    tail += (double)impulse[k] * history[position - k + impulse.Length];
                buffer[n] = DspMath.Clean(dry + mix * (float)tail);
                if (++position == history.Length) position = 0;
            }
            return;
        }

        for (var n = offset; n < offset + count; n++)
        {
            var dry = DspMath.Clean(buffer[n]);
            // Reading block[position] before storing the new sample emits the dry sample from 256
            // samples ago, matching the wet delay. The first 256 outputs are therefore silent.
            buffer[n] = DspMath.Clean(block![position] + mix * (float)output![position]);
            block[position] = dry;
            // A full block is convolved at once; its result becomes `output` for the next 256
            // samples.
            if (++position == PartitionSize)
            {
                ConvolvePartition();
                position = 0;
            }
        }
    }

    /// <summary>
    /// Frequency-domain delay line: transforms the finished block, stores it at `head` over the
    /// oldest spectrum, and multiply-accumulates every history spectrum with its kernel partition.
    /// </summary>
    private void ConvolvePartition()
    {
        const int size = PartitionSize * 2;
        const int bins = PartitionSize + 1;
        var r = real!; var i = imag!; var re = sumReal!; var im = sumImag!;
        Array.Clear(r, 0, r.Length); Array.Clear(i, 0, i.Length);
        for (var n = 0; n < PartitionSize; n++) r[n] = block![n];
        fft!.Transform(r, i, false);
        Array.Copy(r, historyReal![head], bins);
        Array.Copy(i, historyImag![head], bins);

        Array.Clear(re, 0, re.Length); Array.Clear(im, 0, im.Length);
        for (var part = 0; part < partitions; part++)
        {
            // Pairs partition `part` with the block `part` steps older. Example: partitions 60,
            // head 2, part 3 gives (2 + 60 − 3) % 60 = 59.
            var source = (head + partitions - part) % partitions;
            var hr = historyReal[source]; var hi = historyImag[source];
            var kr = kernelReal![part]; var ki = kernelImag![part];
            for (var k = 0; k < bins; k++)
            {
                // Complex multiply of history bin by kernel bin, summed across partitions.
                re[k] += hr[k] * kr[k] - hi[k] * ki[k];
                im[k] += hr[k] * ki[k] + hi[k] * kr[k];
            }
        }
        // Restore Hermitian symmetry explicitly before the inverse transform.
        for (var k = 1; k < PartitionSize; k++) { re[size - k] = re[k]; im[size - k] = -im[k]; }
        // DC and Nyquist bins of a real signal carry no imaginary part; clearing them keeps the
        // inverse transform real.
        im[0] = im[PartitionSize] = 0;
        fft.Transform(re, im, true);
        // The first 256 output samples plus the carried tail become this block's wet output, and
        // the last 256 are saved as the next carry.
        for (var n = 0; n < PartitionSize; n++)
        {
            output![n] = DspMath.Clean(re[n] + carry![n]);
            carry[n] = DspMath.Clean(re[n + PartitionSize]);
        }
        if (++head == partitions) head = 0;
    }

    /// <summary>
    /// The impulse is fully deterministic: a fixed noise seed makes every call at a given rate
    /// return identical taps.
    /// </summary>
    internal static float[] MakeImpulse(int sampleRate)
    {
        var total = (int)Math.Round(sampleRate * 0.32);
        var result = new float[total];
        uint noise = 0xC519C9AF;
        double colour = 0;
        for (var n = 0; n < total; n++)
        {
            var seconds = n / (double)sampleRate;
            // Filter cutoff starts at 6000 Hz and falls toward 300 Hz with a 100 ms time constant,
            // so the tail darkens.
            var cutoff = 300 + 5700 * Math.Exp(-seconds / 0.1);
            // One-pole low-pass coefficient. At 48 kHz and 6000 Hz, a = 1 − e^(−0.785) ≈ 0.54.
            var a = 1 - Math.Exp(-2 * Math.PI * cutoff / sampleRate);
            colour += a * (DspMath.Noise(ref noise) - colour);
            // Envelope rises with a 4 ms time constant and decays with a 65 ms one.
            var decay = Math.Exp(-seconds / 0.065) * (1 - Math.Exp(-seconds / 0.004));
            result[n] = (float)(colour * 0.035 * decay);
        }
        result[0] += 0.08f;
        // Discrete echoes at 19 ms and 43 ms: indices 912 and 2064 at 48 kHz, 304 and 688 at 16
        // kHz, all inside the impulse.
        result[(int)(sampleRate * 0.0190)] += 0.35f;
        result[(int)(sampleRate * 0.0430)] += 0.20f;
        double energy = 0;
        for (var n = 0; n < result.Length; n++) energy += (double)result[n] * result[n];
        // Scales the impulse so its sum of squares is 0.65² ≈ 0.42; the 1e-12 floor prevents
        // division by zero.
        var gain = (float)(0.65 / Math.Sqrt(Math.Max(energy, 1e-12)));
        for (var n = 0; n < result.Length; n++) result[n] *= gain;
        return result;
    }
}
