using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

/// <summary>
/// Creates the config file on disk without saving every bound value separately.
/// Disposing the scope restores BepInEx's configured autosave behaviour and performs
/// one file write for the completed binding pass.
/// </summary>
internal sealed class ConfigPersistence : IDisposable
{
    readonly ConfigFile _config;
    readonly ManualLogSource _log;
    readonly string _creatureName;
    readonly bool _configExisted;
    readonly bool _autosaveWasEnabled;
    bool _disposed;

    ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log;
        // Blank names fall back to "Creature" so log prefixes are never empty.
        _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        // Checked before any Bind writes, so the "Created config" log shows only for a truly new
        // file.
        _configExisted = System.IO.File.Exists(config.ConfigFilePath);
        _autosaveWasEnabled = config.SaveOnConfigSet;
        // Turning autosave off stops each Bind from rewriting the file; Dispose does one save
        // instead.
        config.SaveOnConfigSet = false;
    }

    /// <summary>
    /// Collapses the per-entry autosave performed by Bind during one mod's startup.
    /// The caller must keep the returned object alive until every Bind and binding
    /// postprocess returns; disposal is idempotent and writes even after failures.
    /// </summary>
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
        // Autosave is always turned on here, even if it was off before binding, so changes from
        // config UIs are saved.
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
            // On a failed save the "Created" message is skipped, because the file may not exist.
            return;
        }

        if (!_configExisted)
            _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
    }
}
