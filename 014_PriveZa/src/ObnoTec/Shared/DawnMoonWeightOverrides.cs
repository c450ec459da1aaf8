using Dawn;

namespace ObnoTec.Shared
{
    // Adapts Dawn moon info to the name-based moon weight overrides.
    internal static class DawnMoonWeightOverrides
    {
        internal static int Resolve(this MoonWeightOverrides overrides, DawnMoonInfo moon, int authoredWeight)
        {
            // Missing overrides or moon leaves the authored weight unchanged.
            if (overrides == null || moon == null) return authoredWeight;
            // The key is passed in several name forms so an override can match whichever name a
            // player wrote.
            return overrides.Resolve(moon.TypedKey?.ToString(), moon.TypedKey?.Key, moon.GetConfigName(),
                moon.GetNumberlessPlanetName(), authoredWeight);
        }
    }
}
