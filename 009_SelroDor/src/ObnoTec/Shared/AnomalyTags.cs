using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Dawn tags this mod's creatures define, as prebuilt keys in the mod's namespace.
    /// </summary>
    internal static class AnomalyTags
    {
        /// <summary>
        /// Every tag key is built with this namespace, so changing it changes all of them.
        /// </summary>
        internal const string Namespace = "zenririx_monsters";

        /// <summary>Marks a creature as immune to alarms.</summary>
        internal static readonly NamespacedKey AlarmImmune = NamespacedKey.From(Namespace, "alarm_immune");
    }
}
