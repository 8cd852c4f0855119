// Plain stand-in for BepInEx: the Chainloader that finds plug-ins and puts them on GameObjects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = new("BepInEx");

    // Loaded plug-ins by GUID. Tests may add entries of their own.
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    // Loads the plug-in assembly at dllPath; see LoadPlugins(Assembly).
    public static List<BaseUnityPlugin> LoadPlugins(string dllPath) => LoadPlugins(Assembly.LoadFrom(dllPath));

    // Puts every [BepInPlugin] class on a new GameObject (the engine then calls Awake, and Start/Update
    // on its frames). A plug-in that fails to load is logged and skipped, as one bad mod must not stop the rest.
    public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
    {
        var loaded = new List<BaseUnityPlugin>();
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) continue;
            if (PluginInfos.ContainsKey(meta.GUID))
            {
                Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: {meta.GUID} is already loaded");
                continue;
            }

            var info = new PluginInfo(meta);
            PluginInfos[meta.GUID] = info;
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                loaded.Add(info.Instance);
            }
            catch (Exception ex)
            {
                PluginInfos.Remove(meta.GUID);
                Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex)}");
            }
        }
        return loaded;
    }
}
