/*
 * Suspends BepInEx config autosave while a caller binds entries, then writes the file once when
 * the scope is disposed. The constructor records whether the file already existed and the prior
 * autosave setting, then turns autosave off. Dispose turns autosave back on, saves, and logs
 * either the failure or, for a new file, its creation. Callers reach it through BeginBinding in a
 * using block, so every Bind falls between the two.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

internal sealed class ConfigPersistence : IDisposable
{
    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private readonly string _creatureName;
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
        // A blank name only affects the log prefix, which becomes "[Creature]".
        _creatureName = string.IsNullOrWhiteSpace(creatureName)
            ? "Creature"
            : creatureName;
        // This is checked before any Bind, so Dispose can tell a newly created file from an
        // existing one.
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
        // Repeated Dispose calls return here, so the file is saved at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Autosave ends up enabled even if it was off before binding; the warning below reports
        // that case.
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
        catch (Exception ex)
        {
            _log?.LogError(
                $"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {ex.Message}");
            // A failed save skips the "Created" message, because no file was written.
            return;
        }

        if (!_configExisted)
        {
            _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
        }
    }
}
