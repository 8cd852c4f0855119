// The host's part, shared by the example and the tests: the engine starts, BepInEx loads the plug-in
// from its DLL, then the game starts a world (single player: this process is the server).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VikingQoL.Example;

public static class Host
{
    public static BaseUnityPlugin Plugin { get; private set; }

    public static void Start(bool dedicated)
    {
        EngineHost.Start(graphics: !dedicated);
        Plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "VikingQoL.dll")).Single();
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        StartWorld(dedicated);
    }

    // What the game builds when a world loads, after the plug-in's patches are in.
    public static void StartWorld(bool dedicated)
    {
        ZNet.StartServer(dedicated);
        Game game = Game.Start();
        new GameObject("Console").AddComponent<Console>();
        if (!dedicated)
        {
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("Menu").AddComponent<Menu>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("TextInput").AddComponent<TextInput>();
            game.SpawnPlayer(Vector3.zero);
        }

        EngineHost.Step();
    }

    // One console line, then a frame so its effects show.
    public static void Run(string line)
    {
        Console.instance.TryRunCommand(line);
        EngineHost.Step();
    }
}
