/*
 * Binds the shared contextual spawn-weight logic to the Passenger table and name; the multiplier,
 * moon overrides and warning logger arrive as delegates.
 */
using System;
using ObnoTec.Shared;

namespace PriveZa
{
    sealed class PoltergeistSpawnWeights : ContextualSpawnWeights
    {
        internal PoltergeistSpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(
                SpawnWeightTable.Passenger,
                "Passenger",
                multiplier,
                moonOverrides,
                logWarning)
        {
        }
    }
}
