/*
 * Binds the shared contextual spawn weighting to Harmonic's table and name, passing the delegates
 * through unchanged.
 */
using System;
using ObnoTec.Shared;

namespace RalvaVik;

internal sealed class HarmonicSpawnWeights : ContextualSpawnWeights
{
    internal HarmonicSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        : base(SpawnWeightTable.Harmonic, "Harmonic", multiplier, moonOverrides, logWarning)
    {
    }
}
