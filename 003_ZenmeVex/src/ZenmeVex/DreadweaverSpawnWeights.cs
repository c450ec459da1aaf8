/*
 * Binds the Dreadweaver spawn table and name to the shared contextual weighting logic.
 */
using System;
using ObnoTec.Shared;

namespace ZenmeVex;

internal sealed class DreadweaverSpawnWeights : ContextualSpawnWeights
{
    internal DreadweaverSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        : base(SpawnWeightTable.Dreadweaver, "Dreadweaver", multiplier, moonOverrides, logWarning)
    {
    }
}
