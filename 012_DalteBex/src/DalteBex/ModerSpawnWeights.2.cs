/*
 * Supplies the Moder's spawn weight to Dawn. It starts from a default of 20, applies any per-moon
 * override, and scales the result by the configured multiplier. Company, Unimplemented and test
 * moons start from 0. The multiplier delegate is read on each call, so config changes apply
 * without rebuilding this object.
 */
using System;
using Dawn;
using ObnoTec.Shared;

namespace DalteBex
{
    internal sealed class ModerSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
    {
        private const int DefaultWeight = 20;

        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides _moonOverrides;

        internal ModerSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning)
        {
            _multiplier = multiplier ?? throw new ArgumentNullException("multiplier");
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, "Moder");
        }

        public int GetWeight()
        {
            // Without a moon context, the base weight of 20 is scaled by the current multiplier.
            return SpawnWeightTable.Scale(DefaultWeight, 1f, _multiplier());
        }

        public int GetWeight(SpawnWeightContext context)
        {
            DawnMoonInfo moon = context.Moon;
            int defaultWeight = DefaultWeight;
            if (moon != null &&
                (moon.HasTag(Tags.Company) || moon.HasTag(Tags.Unimplemented) ||
                 (moon.TypedKey != null && moon.TypedKey.Equals(MoonKeys.Test))))
            {
                // For these moons, 0 is passed to the override resolution in place of 20.
                defaultWeight = 0;
            }
            int weight = DawnMoonWeightOverrides.Resolve(_moonOverrides, moon, defaultWeight);
            return SpawnWeightTable.Scale(weight, 1f, _multiplier());
        }
    }
}
