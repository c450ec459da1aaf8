/*
 * Holds a ConfigFile's autosave off from BeginBinding until Dispose, so binding many entries does
 * not write the file once per entry, and then writes it with a single Save. The constructor
 * records whether the file already existed and whether autosave was on, then switches autosave
 * off. Dispose uses both records to choose its log lines, so the binding calls belong between the
 * two.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Suspends BepInEx autosave while one creature binds its config entries.
    /// At the end of that scope it writes the complete file once. Autosave is
    /// enabled again afterwards.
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
            // Checked before any binding writes the file, so Dispose can tell a newly created file
            // from one that was already there.
            _configExisted = File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
        }

        internal static ConfigPersistence BeginBinding(
            ConfigFile config, ManualLogSource log, string creatureName)
        {
            return new ConfigPersistence(config, log, creatureName);
        }

        public void Dispose()
        {
            // A second Dispose returns here, so the save and the log lines happen at most once.
            if (_disposed) return;
            _disposed = true;
            // Autosave is switched on whatever its earlier state was, so later changes write
            // through. The warning below only reports the case where it had been off.
            _config.SaveOnConfigSet = true;
            if (!_autosaveWasEnabled) {
                _log?.LogWarning(
                    "[" + _creatureName + "] Config autosave was disabled before binding. " +
                    "It has been enabled so changes made through config UIs persist.");
            }

            try {
                _config.Save();
            } catch (Exception ex) {
                _log?.LogError(
                    "[" + _creatureName + "] Could not save config '" + _config.ConfigFilePath + "': " + ex.Message);
                // After a failed save the 'Created' message is skipped, because the file may still
                // not exist.
                return;
            }

            // Logged only when the file was absent at construction and the save succeeded.
            if (!_configExisted) {
                _log?.LogInfo("[" + _creatureName + "] Created config '" + _config.ConfigFilePath + "'.");
            }
        }
    }
}
