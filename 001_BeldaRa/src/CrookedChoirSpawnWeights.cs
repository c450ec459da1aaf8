/*
 * Ties the shared contextual spawn weighting to the Crooked Choir table and name, passing the
 * caller's multiplier, moon override and warning callbacks through.
 */
using System;
using ObnoTec.Shared;

namespace BeldaRa
{
    internal sealed class CrookedChoirSpawnWeights : ContextualSpawnWeights
    {
        internal CrookedChoirSpawnWeights(Func<float> multiplier, Func<string> moonOverrides,
            Action<string> logWarning) : base(
                SpawnWeightTable.CrookedChoir, "Crooked Choir", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
