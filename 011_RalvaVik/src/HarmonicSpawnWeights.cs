using System;
using ObnoTec.Shared;

namespace RalvaVik;

/// <summary>
/// Contextual spawn weight table for Harmonic. Pure logic lives in the shared
/// base, which is unit tested directly.
/// </summary>
internal sealed class HarmonicSpawnWeights : ContextualSpawnWeights
{
    /// <summary>
    /// The values are passed as delegates, so the base reads them whenever it invokes them, not
    /// once here.
    /// </summary>
    internal HarmonicSpawnWeights(
        Func<float> multiplier,
        Func<string> moonOverrides,
        Action<string> logWarning)
        : base(
            SpawnWeightTable.Harmonic,
            "Harmonic",
            multiplier,
            moonOverrides,
            logWarning)
    {
    }
}
