using System;
using ObnoTec.Shared;

namespace EyeMonster
{
    /// <summary>
    /// Applies Eye Monster's contextual spawn policy. Authored moon and interior-type values are
    /// defaults; the user scales them with a multiplier and can override moon weights.
    /// </summary>
    internal sealed class EyeMonsterSpawnWeights : ContextualSpawnWeights
    {
        /// <summary>
        /// The multiplier and overrides are passed as delegates, so the base can read config values
        /// live rather than a snapshot taken at construction.
        /// </summary>
        internal EyeMonsterSpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(
                SpawnWeightTable.EyeMonster,
                "Eye Monster",
                multiplier,
                moonOverrides,
                logWarning)
        {
        }
    }
}
