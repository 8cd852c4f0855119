// Plain stand-in for BepInEx: the plug-in attribute, base class, plug-in info and paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

// Marks a plug-in class: its GUID, display name and version.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

// A loaded (or, in tests, pretended) plug-in, as Bootstrap.Chainloader.PluginInfos holds it.
public class PluginInfo
{
    public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance = null)
    {
        Instance = instance;
    }

    public BaseUnityPlugin Instance { get; set; }
}

// Base class of every plug-in: a component with its own log source and config file.
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
    }

    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

public static class Paths
{
    private static string _configPath;

    // Folder of the .cfg files: set here, else $BEPINEX_CONFIG_PATH, else ./BepInEx/config.
    public static string ConfigPath
    {
        get
        {
            if (!string.IsNullOrEmpty(_configPath)) return _configPath;
            string fromEnv = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH");
            return !string.IsNullOrEmpty(fromEnv)
                ? Path.GetFullPath(fromEnv)
                : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        }
        set => _configPath = value;
    }
}
