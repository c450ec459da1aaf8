/*
 * Makes config binding save the file once. BeginBinding records whether the file already exists
 * and whether autosave is on, then turns autosave off so that each Bind in between does not write
 * the file. Dispose turns autosave back on and saves. The object must be created before entries
 * are bound and disposed after them; the recorded flags only decide which log messages Dispose
 * writes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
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
            // A blank name falls back to a generic label, which is used only as the log prefix.
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            // Read before anything saves, so Dispose can tell a file it just created from one that
            // was already there.
            _configExisted = File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;

            config.SaveOnConfigSet = false;
        }

        internal static ConfigPersistence BeginBinding(ConfigFile config, ManualLogSource log, string creatureName)
        {
            return new ConfigPersistence(config, log, creatureName);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set first so a second Dispose returns at once and never saves or logs twice.
            _disposed = true;
            _config.SaveOnConfigSet = true;
            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning($"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");
            }

            try
            {
                _config.Save();
            }
            catch (Exception exception)
            {
                _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {exception.Message}");
                return;
            }

            // Reached only when the save succeeded; a failed save returns above and skips the
            // creation message.
            if (!_configExisted)
            {
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }
}
