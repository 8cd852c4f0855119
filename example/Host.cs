// The host's part, shared by the example and the tests: the engine starts, BepInEx loads the plug-in
// from its DLL, then the game starts a world (single player: this process is the server).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VikingQoL.Example;

public static class Host
{
    public static BaseUnityPlugin Plugin { get; private set; }

    // The engine's and the loader's objects, which outlive every world.
    private static HashSet<GameObject> _kept;

    public static void Start(bool dedicated)
    {
        EngineHost.Start(graphics: !dedicated);
        Plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "VikingQoL.dll")).Single();
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        _kept = Roots();
        StartWorld(dedicated);
    }

    // What the game builds when a world loads, after the plug-in's patches are in. With a server
    // connection this process joins that server as a client instead of hosting.
    public static void StartWorld(bool dedicated, ZRpc server = null)
    {
        if (server != null) ZNet.StartClient(server);
        else ZNet.StartServer(dedicated);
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

    // Leaving a world unloads everything in it, back to the start menu.
    public static void StopWorld()
    {
        foreach (GameObject go in Roots().Except(_kept)) UnityEngine.Object.DestroyImmediate(go);
    }

    public static HashSet<GameObject> Roots() =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.parent == null).Select(t => t.gameObject).ToHashSet();

    // One console line, then a frame so its effects show.
    public static void Run(string line)
    {
        Console.instance.TryRunCommand(line);
        EngineHost.Step();
    }
}
