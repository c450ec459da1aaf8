using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Resolves a moon's configured weight override from its Dawn key, config
    /// name and numberless planet name. Without an override the authored weight
    /// stays.
    /// </summary>
    internal static class DawnMoonWeightOverrides
    {
        /// <summary>
        /// A null override set or moon returns the authored weight unchanged. A missing TypedKey
        /// passes null for both key forms.
        /// </summary>
        internal static int Resolve(
            this MoonWeightOverrides overrides, DawnMoonInfo moon, int authoredWeight)
            => overrides == null || moon == null ? authoredWeight
                : overrides.Resolve(moon.TypedKey?.ToString(), moon.TypedKey?.Key,
                    moon.GetConfigName(), moon.GetNumberlessPlanetName(), authoredWeight);
    }
}
