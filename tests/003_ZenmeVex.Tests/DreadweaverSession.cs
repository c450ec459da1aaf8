using System;
using System.IO;
using BepInEx.Logging;
using Host;
using Parts.Tests;

namespace ZenmeVex.Tests
{
    /// <summary>
    /// Loads the part once through the loader stand-in, as the start does, from a config folder
    /// that holds a user's config in the old layout, so the load itself migrates it.
    /// </summary>
    public sealed class DreadweaverSession
    {
        public const string LegacyConfig =
            "[00 - General]\nEnabled = true\n\n" +
            "[Spawning]\nSpawnWeight = 24\nMoonWeightOverrides = Vow:0\n\n" +
            "[Stats]\nHealth = 5\nModelScale = 2\n\n" +
            "[Attack]\nAttackDamage = 30\n\n" +
            "[Debug]\nDebugLogs = true\n";

        public DreadweaverSession()
        {
            ConfigDir = Path.Combine(Path.GetTempPath(), "parts-tests", "ZenmeVex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDir);
            ConfigPath = Path.Combine(ConfigDir, "zenririx.lethalcompany.dreadweaver.cfg");
            File.WriteAllText(ConfigPath, LegacyConfig);
            Logger.Listeners.Add(Log);
            Session = GameSession.Load(new[] { typeof(Plugin).Assembly.Location }, ConfigDir);
        }

        public GameSession Session { get; }
        public string ConfigDir { get; }
        public string ConfigPath { get; }
        public LogCapture Log { get; } = new LogCapture();

        /// <summary>Runs frames until the condition holds or the time is up; true if it held.</summary>
        public bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds; t += GameSession.FrameSeconds)
            {
                if (condition()) return true;
                Session.Run(GameSession.FrameSeconds);
            }
            return condition();
        }
    }
}
