/*
 * Pairs the Type05 weight table with the "Type-05" label on the shared contextual base.
 */
using System;
using ObnoTec.Shared;

namespace BrataVex
{
    internal sealed class Type05SpawnWeights : ContextualSpawnWeights
    {
        /// <summary>
        /// The three delegates go unchanged to the base constructor.
        /// </summary>
        internal Type05SpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(SpawnWeightTable.Type05, "Type-05", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
