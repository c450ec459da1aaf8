using System.Collections.Generic;

namespace PriveZa.AI.Voice;

/// <summary>A complete Chain A voice effect chain.</summary>
internal sealed class PossessedVoiceChain
{
    // The largest latency configured below is the 1024-point pitch stage.
    internal const int PitchFftSize = 1024;

    private readonly VoiceChain _chain;

    internal PossessedVoiceChain(PossessedVoiceSettings settings)
    {
        Pitch = new PitchFormantShift(PitchFftSize)
        {
            PitchSemitones = settings.PitchSemitones,
            FormantSemitones = settings.PitchSemitones * .5f,
            Enabled = settings.Pitch
        };
        Octave = new OctaveDouble { Enabled = settings.Octave };
        Whisper = new WhisperLayer { Enabled = settings.Whisper };
        Ring = new RingMod { Enabled = settings.Ring };
        Reverb = new CryptReverb(false) { Enabled = settings.Reverb };
        Freeze = new SpectralFreeze { Enabled = settings.Freeze };
        Drive = new DriveBitcrush { Enabled = settings.Drive };

        // Processing order; it matches StageNames.
        IDspStage[] stages = [Pitch, Octave, Whisper, Ring, Reverb, Freeze, Drive];
        Stages = stages;
        _chain = new VoiceChain("A", stages);
        // Budget is in milliseconds of processing per 20 ms of audio; zero or less forces Chain B
        // after measurement.
        BudgetMsPer20ms = settings.MonoBudgetMsPer20ms;
    }

    internal PitchFormantShift Pitch { get; }
    internal OctaveDouble Octave { get; }
    internal WhisperLayer Whisper { get; }
    internal RingMod Ring { get; }
    internal CryptReverb Reverb { get; }
    internal SpectralFreeze Freeze { get; }
    internal DriveBitcrush Drive { get; }
    internal IReadOnlyList<IDspStage> Stages { get; }
    internal float BudgetMsPer20ms { get; }
    internal bool IsChainB { get; private set; }

    /// <summary>
    /// Ordering is the per-stage break-down: pitch, octave, whisper, ring modulation,
    /// reverb, freeze and drive/bit-crush.
    /// </summary>
    internal static readonly string[] StageNames =
        ["pitch", "octave", "whisper", "ring", "reverb", "freeze", "drive"];

    internal void Reset(int sampleRate) => _chain.Reset(sampleRate);
    internal void Process(float[] buffer, int offset, int count) => _chain.Process(buffer, offset, count);

    /// <summary>
    /// Downgrade once by removing the extra stages.  The chain deliberately remains the same
    /// object and keeps its FFT plans; nothing is allocated.
    /// </summary>
    internal void FallBackToChainB()
    {
        Whisper.Enabled = false;
        Ring.Enabled = false;
        Reverb.Enabled = false;
        Freeze.Enabled = false;
        IsChainB = true;
    }
}
