using System;
using ObnoTec.Shared;

namespace LorleRo;

/// <summary>
/// Contextual moon/interior spawn policy for Snipjack, scaled by the configured multiplier and
/// moon weight overrides.
/// </summary>
internal sealed class SnipjackSpawnWeights : ContextualSpawnWeights
{
    /// <summary>
    /// All spawn policy lives in the base class; this type fixes only the table and the name used
    /// in log messages.
    /// </summary>
    internal SnipjackSpawnWeights(
        Func<float> multiplier,
        Func<string> moonOverrides,
        Action<string> logWarning)
        : base(
            SpawnWeightTable.Snipjack,
            "Snipjack",
            multiplier,
            moonOverrides,
            logWarning)
    {
    }
}
