using System;
using ObnoTec.Shared;

namespace TeldeTra
{
    // Contextual weights for the Beetle Bull, on the shared ContextualSpawnWeights shape.
    internal sealed class BeetleBullSpawnWeights : ContextualSpawnWeights
    {
        /// <summary>
        /// Adds no behaviour of its own; it only binds the Beetle Bull table and display name to
        /// the base class.
        /// </summary>
        internal BeetleBullSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
            : base(SpawnWeightTable.BeetleBull, "Beetle Bull", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
