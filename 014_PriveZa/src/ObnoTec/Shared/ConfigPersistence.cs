using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Makes configuration files work for ordinary players, most of whom never open
    /// the BepInEx ConfigurationManager UI. Defer autosave for the binding pass, then
    /// explicitly save once to create the file when missing or persist the reconciled values.
    /// </summary>
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        /// <param name="config">The mod's BepInEx config file for its own GUID.</param>
        /// <param name="log">The mod's one shared log source instance.</param>
        /// <param name="creatureName">Shown in every diagnostic from this mod.</param>
        private ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName)
        {
            // Config is required; log may be null and every log call is null-conditional.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            // Checked before any binding can write the file, so Dispose can report creation
            // accurately.
            _configExisted = File.Exists(config.ConfigFilePath);
            // The prior setting is recorded only to warn about it; Dispose always turns autosave
            // on.
            _autosaveWasEnabled = config.SaveOnConfigSet;

            // Completing the scope gives the binding pass one explicit save point.
            config.SaveOnConfigSet = false;
        }

        internal static ConfigPersistence BeginBinding(ConfigFile config, ManualLogSource log, string creatureName) =>
            new(config, log, creatureName);

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so the config is saved at most once.
            if (_disposed) return;
            _disposed = true;

            _config.SaveOnConfigSet = true;
            if (!_autosaveWasEnabled)
                _log?.LogWarning($"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");

            try
            {
                _config.Save();
            }
            catch (Exception ex)
            {
                _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {ex.Message}");
                // After a failed save the creation message is skipped, since the file may still
                // not exist.
                return;
            }

            if (!_configExisted)
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
        }
    }
}
