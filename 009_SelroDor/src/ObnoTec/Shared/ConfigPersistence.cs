/*
 * Batches config writes during binding. Creating the object records whether the file already
 * existed and whether autosave was on, then turns autosave off so that binding entries does not
 * write the file again and again. Dispose turns autosave on, saves the whole config once, and logs
 * the outcome. A caller must dispose it after the last binding call for the file to be written at
 * all.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Disables BepInEx's per-binding writes only for the duration of the binding pass, then
    /// enables autosave and writes the complete config in one pass.
    /// </summary>
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        /// <summary>
        /// Captured before autosave is switched off, so Dispose can warn when autosave had already
        /// been off.
        /// </summary>
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            // Checked before any binding or save runs, so Dispose can tell a newly created file
            // from an existing one.
            _configExisted = File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;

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
            // Repeated calls do nothing, so autosave is turned on and the file is saved at most
            // once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Always set to true, not to the recorded value, so later changes made through config
            // UIs are written.
            _config.SaveOnConfigSet = true;
            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning(
                        $"[{_creatureName}] Config autosave was disabled before binding. "
                        + "It has been enabled so changes made through config UIs persist.");
            }

            try
            {
                _config.Save();
            }
            catch (Exception exception)
            {
                _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {exception.Message}");
                // The "Created" message is skipped because the file may not have been written.
                return;
            }

            if (!_configExisted)
            {
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }
}
