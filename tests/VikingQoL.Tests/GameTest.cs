// The tests' one boot and the few moves every test makes: the example's host starts the engine, loads
// the plug-in from its DLL and starts a world once; each test then builds what it needs and acts as a
// player does. Settings go back to their defaults and the test's objects are removed after each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;
using VikingQoL.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingQoL.Tests;

/// <summary>
/// One per test class instance. The host boots once per process, and the assembly attribute keeps
/// tests from running in parallel, so the static flag and the shared world are never touched by two
/// tests at once.
/// </summary>
public abstract class GameTest : IDisposable
{
    private static bool _booted;
    private readonly HashSet<GameObject> _before;
    private readonly int _logStart;

    protected GameTest()
    {
        if (!_booted)
        {
            _booted = true;
            // Config files go to a temp folder named after this process, so two test runs never
            // share or overwrite each other's settings.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "vqol-tests-" + Environment.ProcessId);
            Host.Start(false);
        }

        // Settings are reset before the root snapshot is taken, so objects that a settings change
        // creates count as already there.
        ResetSettings();
        Me.GetInventory().RemoveAll();
        Me.transform.position = Vector3.zero;
        Me.m_hovering = null;
        MessageHud.History.Clear();
        // From here on, LogLines shows only what this test logged.
        _logStart = ManualLogSource.History.Count;
        // Every root that exists now survives Dispose; only roots added after this point are
        // destroyed.
        _before = Host.Roots();
    }

    public virtual void Dispose()
    {
        if (InventoryGui.instance != null) InventoryGui.instance.Hide();
        // A test that left the world (or joined another as a client) gets a new single-player world.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !Me)
        {
            Host.StopWorld();
            Host.StartWorld(false);
        }
        else foreach (GameObject go in Host.Roots().Except(_before)) UnityEngine.Object.DestroyImmediate(go);

        // Settings are reset again after teardown, so a restarted world and the next test's
        // constructor both start from defaults.
        ResetSettings();
        // Lets objects removed with Object.Destroy, and any settings-change work, finish before
        // the next test begins.
        Frames(2);
    }

    private static void ResetSettings()
    {
        // Server values are cleared first, so each entry resets its own local value. The static
        // Equals compares boxed values by content, so an unchanged value type is not rewritten.
        ConfigSync.ClearServerValues();
        foreach (var pair in ModConfig.File)
            if (!Equals(pair.Value.BoxedValue, pair.Value.DefaultValue))
                pair.Value.BoxedValue = pair.Value.DefaultValue;
    }

    protected static Player Me => Player.m_localPlayer;

    protected static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) EngineHost.Step();
    }

    protected static void Seconds(float seconds) => EngineHost.Run(seconds);

    // A key pressed for one frame, with modifiers held around it.
    protected static void PressKey(KeyCode key, params KeyCode[] held)
    {
        // Modifiers go down before the key and come up after it, so the frame that sees the key
        // also sees them held. The second frame makes the release visible before anything else is
        // pressed.
        foreach (KeyCode modifier in held) Input.Press(modifier);
        Input.Press(key);
        Frames();
        Input.Release(key);
        foreach (KeyCode modifier in held) Input.Release(modifier);
        Frames();
    }

    // Runs a console line; returns what it printed.
    protected static List<string> Console(string line)
    {
        // Only lines added after this count are returned, so older output never leaks into a
        // test's result.
        int start = global::Console.instance.m_chatBuffer.Count;
        Host.Run(line);
        return global::Console.instance.m_chatBuffer.Skip(start).ToList();
    }

    protected IEnumerable<string> LogLines => ManualLogSource.History.Skip(_logStart);
    protected static List<string> Messages => MessageHud.History;

    protected static ItemDrop.ItemData Give(string prefab, int amount)
    {
        ItemDrop.ItemData item = ObjectDB.instance.CreateItem(prefab, amount);
        Me.GetInventory().AddItem(item);
        return item;
    }

    protected static ItemDrop Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();

    private protected static void Set<T>(SyncedEntry<T> entry, T value) => entry.LocalEntry.Value = value;

    // A world object built inactive, set up, then woken the way the game spawns it.
    protected static T Build<T>(string name, Vector3 pos, Action<T> setup = null) where T : Component
    {
        // Inactive until setup has run, so the component's Awake sees the finished setup, as for a
        // spawned object. The frame afterwards lets Start run.
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        Frames();
        return c;
    }

    // An inventory as the mod's chest messages carry it.
    protected static byte[] Pack(Inventory inventory)
    {
        var pkg = new ZPackage();
        inventory.Save(pkg);
        return pkg.GetArray();
    }

    /// <summary>
    /// Searches inactive children too. First throws when no button has that name.
    /// </summary>
    protected static Button Button(string name) => InventoryGui.instance.GetComponentsInChildren<Button>(true).First(b => b.name == name);
    protected static string Label(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;

    // What the HUD shows while the crosshair is on target.
    protected static string Hover(Component target)
    {
        // The HUD reads the hovered object on its next frame, so the text is taken one frame after
        // setting it.
        Me.m_hovering = target.gameObject;
        Frames();
        return Hud.instance.m_hoverName.text;
    }

    // Leaves the single-player world and joins a server played here; returns the server's end.
    protected static ZRpc JoinAsClient()
    {
        Host.StopWorld();
        // The handler is registered before the world starts, so the announcement made while
        // joining is caught. Exactly one announcement is expected.
        ZRpc.CreatePair(out ZRpc client, out ZRpc server);
        var sent = new List<string>();
        server.Register<string>("VikingQoL_Version", (_, v) => sent.Add(v));
        Host.StartWorld(false, client);
        Frames(2);
        Assert.Equal(new[] { "1.4.0" }, sent); // the client announces its version
        return server;
    }

    // A wooden chest at pos: a piece the local player built, or one the world put there.
    protected static Container Chest(Vector3 pos, bool built = true, params (string, int)[] contents)
    {
        var go = new GameObject("piece_chest_wood");
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_chest_wood";
        Container chest = go.AddComponent<Container>();
        go.SetActive(true);
        // With built false the chest has no creator, as for one the world placed.
        if (built) go.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
        foreach ((string prefab, int amount) in contents)
            chest.GetInventory().AddItem(ObjectDB.instance.CreateItem(prefab, amount));
        return chest;
    }
}
