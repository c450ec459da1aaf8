using Parts.Tests;

namespace ZenmeVex.Tests
{
    /// <summary>
    /// Loads the part once through the loader stand-in, as the start does, from a config folder
    /// that holds a user's config in the old layout, so the load itself migrates it.
    /// </summary>
    public sealed class DreadweaverSession : PartSession
    {
        public const string LegacyConfig =
            "[00 - General]\nEnabled = true\n\n" +
            "[Spawning]\nSpawnWeight = 24\nMoonWeightOverrides = Vow:0\n\n" +
            "[Stats]\nHealth = 5\nModelScale = 2\n\n" +
            "[Attack]\nAttackDamage = 30\n\n" +
            "[Debug]\nDebugLogs = true\n";

        public DreadweaverSession() : base(typeof(Plugin), "zenririx.lethalcompany.dreadweaver.cfg", LegacyConfig) { }
    }
}
