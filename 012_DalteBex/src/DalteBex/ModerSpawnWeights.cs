using System;
using Dawn;
using ObnoTec.Shared;

namespace DalteBex;

/// <summary>Dynamic Dawn weights for Moder.</summary>
/// <remarks>
/// Reads the live config multiplier every call so the BepInEx spawn-weight knob takes effect without a restart.
/// </remarks>
internal sealed class ModerSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
{
    /// <summary>Baseline spawn weight before moon rules and the config multiplier are applied.</summary>
    private const int DefaultWeight = 20;

    private readonly Func<float> _multiplier;
    private readonly MoonWeightOverrides _moonOverrides;

    internal ModerSpawnWeights(Func<float> multiplier, Func<string?> moonOverrides, Action<string> logWarning)
    {
        _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
        _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, "Moder");
    }

    /// <summary>
    /// Without a context there is no moon, so neither the excluded-moon rule nor the moon overrides
    /// apply here.
    /// </summary>
    public int GetWeight() => SpawnWeightTable.Scale(DefaultWeight, 1f, _multiplier());

    public int GetWeight(SpawnWeightContext context)
    {
        // A null moon skips the exclusion but still goes through the override lookup.
        DawnMoonInfo? moon = context.Moon;
        int weight = DefaultWeight;
        if (moon != null
            && (moon.HasTag(Tags.Company)
                || moon.HasTag(Tags.Unimplemented)
                || Equals(moon.TypedKey, MoonKeys.Test)))
        {
            // Company, unimplemented and test moons start at zero; the overrides and the
            // multiplier are still applied after this.
            weight = 0;
        }

        weight = DawnMoonWeightOverrides.Resolve(_moonOverrides, moon, weight);
        return SpawnWeightTable.Scale(weight, 1f, _multiplier());
    }
}
