using System;
using ObnoTec.Shared;

namespace PriveZa;

/// <summary>
///     The Passenger's entry in the shared contextual spawn-weight table.
/// </summary>
internal sealed class PoltergeistSpawnWeights : ContextualSpawnWeights
{
    /// <summary>
    /// Binds the delegates to the Passenger table entry; all weighting logic lives in the base.
    /// </summary>
    internal PoltergeistSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        : base(SpawnWeightTable.Passenger, "Passenger", multiplier, moonOverrides, logWarning)
    {
    }
}
