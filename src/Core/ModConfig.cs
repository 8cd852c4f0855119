using BepInEx.Configuration;

namespace VikingQoL.Core;

// The one config file. Server settings live in "Server - <section>" and are synced from the
// server; personal ones in "Personal - <section>" and never leave this machine.
internal static class ModConfig
{
    internal static ConfigFile File { get; private set; }
    internal static ConfigEntry<bool> DebugLogging;
    internal static ConfigEntry<bool> LockConfigFromServer;

    internal static void Init(ConfigFile config)
    {
        File = config;
        // One save at the end of binding instead of one per entry.
        File.SaveOnConfigSet = false;
        DebugLogging = BindPersonal("General", "DebugLogging", false, "Extra details in the log (for bug reports).");
        // Sent on its own with the settings (ConfigSync), so not a synced entry itself.
        LockConfigFromServer = File.Bind("Server - General", "LockConfigFromServer", true,
            "[Server-locked] On: the server's values apply to every player. Off: every player uses their own file.");
    }

    internal static SyncedEntry<T> BindServer<T>(string section, string key, T defaultValue, string description,
        AcceptableValueBase acceptableValues = null)
    {
        ConfigEntry<T> local = File.Bind("Server - " + section, key, defaultValue,
            new ConfigDescription("[Server-locked] " + description, acceptableValues));
        SyncedEntry<T> entry = new SyncedEntry<T>(section + "." + key, local);
        ConfigSync.Register(entry);
        return entry;
    }

    internal static ConfigEntry<T> BindPersonal<T>(string section, string key, T defaultValue, string description,
        AcceptableValueBase acceptableValues = null)
    {
        return File.Bind("Personal - " + section, key, defaultValue,
            new ConfigDescription("[Personal] " + description, acceptableValues));
    }

    // The settings window and the console write single values from here on.
    internal static void FinishBinding()
    {
        File.Save();
        File.SaveOnConfigSet = true;
    }
}
