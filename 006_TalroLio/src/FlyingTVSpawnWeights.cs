/*
 * Binds the shared ContextualSpawnWeights to the Warden's table entry and name, passing through
 * callbacks for the current multiplier, moon-override text and warning logging.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace TalroLio
{
    internal sealed class FlyingTVSpawnWeights : ContextualSpawnWeights
    {
        internal FlyingTVSpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(SpawnWeightTable.Warden, "Warden", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
