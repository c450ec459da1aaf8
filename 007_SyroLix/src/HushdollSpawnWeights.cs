/*
 * Ties the shared contextual spawn-weight logic to the Hushdoll's weight table and name, adding no
 * behaviour of its own.
 */
using System;
using ObnoTec.Shared;

namespace SyroLix
{
    /// <summary>
    /// Contextual spawn weights for the Hushdoll.
    /// </summary>
    internal sealed class HushdollSpawnWeights : ContextualSpawnWeights
    {
        /// <summary>
        /// The three caller-supplied delegates go to the base constructor unchanged.
        /// </summary>
        internal HushdollSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
            : base(SpawnWeightTable.Hushdoll, "Hushdoll", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
