using System;
using ObnoTec.Shared;

namespace RalraTec;

/// The Boiled One's spawn weights by inside/outside context.
internal sealed class BoiledOneSpawnWeights : ContextualSpawnWeights
{
    /// <summary>
    /// Weights come from the shared BoiledOne table under the display name "The Boiled One".
    /// </summary>
    internal BoiledOneSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        : base(SpawnWeightTable.BoiledOne, "The Boiled One", multiplier, moonOverrides, logWarning)
    {
    }
}
