/*
 * Wraps config binding so that entries are not written to disk one by one as they are bound. The
 * constructor notes whether the file already existed and whether autosave was on, then turns
 * autosave off; callers bind entries between BeginBinding and Dispose. Dispose acts only once: it
 * turns autosave on whatever its earlier state, warns if that changes it, saves the whole config
 * and logs the creation of a new file.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Holds SaveOnConfigSet disabled while a plugin's config entries are bound, then enables
    /// autosave and writes the complete config once, so changes made later through config UIs
    /// persist.
    /// </summary>
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            // Checked before any entry is bound, so the later "Created" message reflects whether
            // the file existed at the start.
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
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            _config.SaveOnConfigSet = true;
            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning($"[{_creatureName}] Config autosave was disabled before binding. " +
                                 "It has been enabled so changes made through config UIs persist.");
            }

            try
            {
                _config.Save();
            }
            catch (Exception ex)
            {
                _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {ex.Message}");
                // A failed save skips the creation message.
                return;
            }
            if (!_configExisted)
            {
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }
}
