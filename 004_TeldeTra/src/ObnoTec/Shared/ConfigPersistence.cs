/*
 * Suspends BepInEx's save-on-set while setting entries are bound, then saves once when the scope
 * is disposed. BeginBinding records whether the config file already existed and whether autosave
 * was on, then turns autosave off. Dispose turns autosave back on in every case and calls Save. It
 * warns if autosave had been off, and reports a newly created file only after a successful save.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

/// <summary>
/// Keeps BepInEx's normal autosave behavior from committing every value while setting
/// entries are being bound. Disposing saves once after binding.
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
        // Checked before anything is saved, so Dispose can tell whether its own Save created the
        // file.
        _configExisted = System.IO.File.Exists(config.ConfigFilePath);
        _autosaveWasEnabled = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
    }

    internal static ConfigPersistence BeginBinding(
        ConfigFile config,
        ManualLogSource log,
        string creatureName)
        => new(config, log, creatureName);

    public void Dispose()
    {
        // A second Dispose does nothing, so the save and the log lines happen at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Autosave is switched on even if the caller had it off beforehand; the warning below
        // reports that change.
        _config.SaveOnConfigSet = true;
        if (!_autosaveWasEnabled)
        {
            _log?.LogWarning($"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");
        }

        try
        {
            _config.Save();
        }
        catch (Exception ex)
        {
            _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {ex.Message}");
            // When the save fails, the creation message is skipped, because the file may not
            // exist.
            return;
        }

        if (!_configExisted)
        {
            _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
        }
    }
}
