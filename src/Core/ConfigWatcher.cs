using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingQoL.Core;

// Re-reads the config file when it changes by hand.
//
// A save can raise several file events, so events are only flagged on the watcher's
// thread and handled here, on Unity's main thread, once the file has been quiet for
// SettleSeconds. After the reload the new values are sent to connected players.
internal static class ConfigWatcher
{
    private const float SettleSeconds = 1f;

    private static FileSystemWatcher _watcher;
    private static ConfigFile _config;

    private static volatile bool _pending;
    private static float _changedAt;
    private static float _ignoreUntil;

    internal static void Start(ConfigFile config)
    {
        _config = config;
        try
        {
            string path = config.ConfigFilePath;
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                IncludeSubdirectories = false
            };
            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception e)
        {
            Log.Warn("Live config reload unavailable (restart to apply edits): " + e.Message);
        }
    }

    // Called before the mod saves the file itself, so that save is not taken for a
    // hand edit.
    internal static void IgnoreOwnSave()
    {
        _ignoreUntil = Time.unscaledTime + 2f;
    }

    // Runs on the watcher's thread: only flags the change.
    private static void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        _pending = true;
    }

    // Called every frame on the main thread.
    internal static void Tick()
    {
        if (!_pending)
        {
            return;
        }

        if (Time.unscaledTime < _ignoreUntil)
        {
            _pending = false; // our own save
            _changedAt = 0f;
            return;
        }

        if (_changedAt <= 0f)
        {
            _changedAt = Time.unscaledTime;
            return;
        }

        if (Time.unscaledTime - _changedAt < SettleSeconds)
        {
            return;
        }

        _pending = false;
        _changedAt = 0f;
        try
        {
            if (!File.Exists(_config.ConfigFilePath))
            {
                return;
            }

            _config.Reload();
            Log.Info("Config file reloaded.");
            ConfigSync.Broadcast();
        }
        catch (Exception e)
        {
            Log.Error("Failed to reload config: " + e.Message);
        }
    }

    internal static void Stop()
    {
        if (_watcher == null)
        {
            return;
        }

        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
    }
}
