/*
 * Binds the shared contextual spawn-weight logic to Simon's weight table and display name, and
 * passes through the configured multiplier, the moon overrides and the warning sink.
 */
using System;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace SimonSays;

internal sealed class SimonSaysSpawnWeights : ContextualSpawnWeights
{
    internal SimonSaysSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        : base(SpawnWeightTable.SimonSays, "Simon Says", multiplier, moonOverrides, logWarning)
    {
    }
}
