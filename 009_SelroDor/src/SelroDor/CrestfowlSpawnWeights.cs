using System;
using ObnoTec.Shared;

namespace SelroDor;

/// <summary>
/// The spawn-weight config for the Crestfowl, built on the shared ContextualSpawnWeights.
/// </summary>
internal sealed class CrestfowlSpawnWeights : ContextualSpawnWeights
{
    /// <summary>
    /// Hands the Crestfowl's table and name to the shared base; the three delegates pass through
    /// unchanged.
    /// </summary>
    internal CrestfowlSpawnWeights(
        Func<float> multiplier,
        Func<string> moonOverrides,
        Action<string> logWarning)
        : base(SpawnWeightTable.Crestfowl, "Crestfowl", multiplier, moonOverrides, logWarning)
    {
    }
}
