using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Creates a BepInEx config file without emitting a Save for every initial value.
    /// </summary>
    /// <remarks>
    /// BepInEx writes the file immediately when enabled, so a plugin that binds more than
    /// one entry can create an empty or partially written config before its finishing Save.
    /// This helper suppresses autosave only while one plugin is binding. It restores and
    /// performs one final Save through <see cref="Dispose"/>, leaving normal autosave on.
    /// Bindings made after disposal save their change immediately again.
    /// </remarks>
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        /// <summary>
        /// Read before the final Save, so the log can report whether this run created the file.
        /// </summary>
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            _configExisted = System.IO.File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;

            // Autosave stays off until Dispose, so the whole bind writes the file once.
            config.SaveOnConfigSet = false;
        }

        internal static ConfigPersistence BeginBinding(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            return new ConfigPersistence(config, log, creatureName);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            // Autosave is always turned back on, even if it was off before binding.
            _config.SaveOnConfigSet = true;

            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning(
                    $"[{_creatureName}] Config autosave was disabled before binding. " +
                    "It has been enabled so changes made through config UIs persist.");
            }

            try
            {
                _config.Save();
            }
            catch (Exception exception)
            {
                _log?.LogError(
                    $"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': " +
                    exception.Message);
                // After a failed Save, the created-file message is not logged.
                return;
            }

            if (!_configExisted)
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
        }
    }
}
