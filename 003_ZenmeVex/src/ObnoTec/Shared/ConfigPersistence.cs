/*
 * Suspends BepInEx config autosave while a creature's entries are bound, then writes the file
 * once. BeginBinding records whether the file already existed and the prior SaveOnConfigSet value
 * before switching autosave off. The caller binds its entries and then disposes the returned
 * object, which turns autosave back on, saves and logs the outcome.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared {
    internal sealed class ConfigPersistence : IDisposable {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName) {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            _configExisted = System.IO.File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;

            // While SaveOnConfigSet is true, each bind or value set saves the whole file, so
            // autosave stays off until Dispose.
            config.SaveOnConfigSet = false;
        }

        internal static ConfigPersistence BeginBinding(
            ConfigFile config,
            ManualLogSource log,
            string creatureName) {
            return new ConfigPersistence(config, log, creatureName);
        }

        /// <summary>
        /// Runs only once; later calls return at the flag.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }

            _disposed = true;
            // Autosave ends up on whatever its earlier state was; only the logging differs.
            _config.SaveOnConfigSet = true;

            if (!_autosaveWasEnabled) {
                _log?.LogWarning($"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");
            }

            try {
                _config.Save();
            }
            catch (Exception ex) {
                _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {ex.Message}");
                // After a failed save the creation message is skipped, since the file may not
                // exist.
                return;
            }

            if (!_configExisted) {
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }
}
