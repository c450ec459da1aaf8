// Test helper: loads one part through the loader stand-in as the start does, once per test
// assembly, with its own config folder, and keeps what the plug-ins log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Host;

// The engine stand-in is one process-wide world with one frame loop: tests must not run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Parts.Tests
{
    public sealed class LogCapture : ILogListener
    {
        private readonly List<string> _lines = new List<string>();
        public void LogEvent(object sender, LogEventArgs e) { lock (_lines) _lines.Add(e.ToString()); }
        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
        public bool Contains(string text) => Lines.Any(l => l.Contains(text));
        public void Dispose() { }
    }

    /// <summary>One loaded part for the whole test assembly; each test starts its own round.</summary>
    public abstract class PartSession
    {
        /// <param name="userConfig">A config a user left behind, written to <paramref name="configFile"/> before the load.</param>
        protected PartSession(Type pluginType, string configFile = null, string userConfig = null)
        {
            ConfigDir = Path.Combine(Path.GetTempPath(), "parts-tests", pluginType.Assembly.GetName().Name + "-" + Guid.NewGuid().ToString("N"));
            if (configFile != null)
            {
                Directory.CreateDirectory(ConfigDir);
                ConfigPath = Path.Combine(ConfigDir, configFile);
                File.WriteAllText(ConfigPath, userConfig);
            }
            Logger.Listeners.Add(Log);
            Session = GameSession.Load(new[] { pluginType.Assembly.Location }, ConfigDir);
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
