/*
 * Covers the plugin's core behaviour: writing the config file, starting a dedicated server, moving
 * an older settings file, reloading hand edits, console commands, the conflict check, and the
 * version and settings handshake. Out-of-process cases run example.dll through dotnet, with a
 * fresh config folder and scripted standard input. Peers are played with ZRpc pairs: Connect
 * registers the far end to capture the settings package, and JoinAsClient has this process join a
 * server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using VikingQoL.Core;
using VikingQoL.Example;
using VikingQoL.Modules.Map;
using Xunit;

namespace VikingQoL.Tests;

// The core jobs: load, old settings file, live reload, console, conflict check, server settings.
public class CoreTests : GameTest
{
    [Fact]
    public void Load_writes_every_setting_and_patches_everything()
    {
        string file = ModConfig.File.ConfigFilePath;
        Assert.Equal("dralavan.vikingqol.cfg", Path.GetFileName(file));
        string text = File.ReadAllText(file);
        foreach (var pair in ModConfig.File)
        {
            // Each entry's section starts with "Server - " or "Personal - " and appears in the
            // file under its own header.
            Assert.Matches(@"^(Server|Personal) - ", pair.Key.Section);
            Assert.Contains("[" + pair.Key.Section + "]", text);
            Assert.Contains("\n" + pair.Key.Key + " = ", text);
        }
        Assert.Contains(ManualLogSource.History, l => l.EndsWith("VikingQoL 1.4.0 loaded (client)."));
        Assert.DoesNotContain(ManualLogSource.History, l => l.Contains("Failed to patch"));
    }

    [Fact]
    public void Dedicated_server_starts_from_the_example()
    {
        string output = RunExample(NewConfigDir(), "--server", "vqol");
        Assert.Contains("VikingQoL 1.4.0 loaded (dedicated server).", output);
        Assert.Contains("You are the host", output);
        Assert.DoesNotContain("Failed to patch", output);
    }

    [Fact]
    public void An_old_settings_file_is_moved_only_when_it_is_the_only_one()
    {
        string dir = NewConfigDir();
        // A single older file is adopted: multiplier 7 makes Wood's stack of 50 into 350, and only
        // the new file remains. With two older files neither is used, the default multiplier 5
        // gives 250, and both stay.
        File.WriteAllText(Path.Combine(dir, "someone.1.3.vikingqol.cfg"), "[Server - Stacks]\nStackMultiplier = 7\n");
        string output = RunExample(dir, null, "vqol stack Wood");
        Assert.Contains("Wood: max stack 350", output);
        Assert.Equal(new[] { "dralavan.vikingqol.cfg" }, Directory.GetFiles(dir).Select(Path.GetFileName));

        dir = NewConfigDir();
        File.WriteAllText(Path.Combine(dir, "a.vikingqol.cfg"), "[Server - Stacks]\nStackMultiplier = 7\n");
        File.WriteAllText(Path.Combine(dir, "b.vikingqol.cfg"), "[Server - Stacks]\nStackMultiplier = 2\n");
        output = RunExample(dir, null, "vqol stack Wood");
        Assert.Contains("Wood: max stack 250", output);
        Assert.True(File.Exists(Path.Combine(dir, "a.vikingqol.cfg")) && File.Exists(Path.Combine(dir, "b.vikingqol.cfg")));
    }

    [Fact]
    public void A_hand_edit_of_the_file_is_reloaded_while_playing()
    {
        Seconds(2.5f); // past the mod's own saves
        string path = ModConfig.File.ConfigFilePath;
        // Changing the multiplier from 5 to 3 should make Wood's stack 150 once the file is picked
        // up.
        File.WriteAllText(path, File.ReadAllText(path).Replace("StackMultiplier = 5", "StackMultiplier = 3"));
        WaitFor(() => Console("vqol stack Wood").Contains("  Wood: max stack 150 (vanilla 50, type Material)"));
        Assert.Contains(LogLines, l => l.Contains("Config file reloaded."));
    }

    [Fact]
    public void Console_reports_and_changes_settings()
    {
        List<string> status = Console("vqol");
        Assert.Equal("VikingQoL 1.4.0", status[0]);
        Assert.Equal("  You are the host: your settings apply to everyone.", status[1]);
        Assert.Contains(status, l => l.Contains("'vqol config'"));

        // The first two lines are headers; after them there is one line per synced entry.
        List<string> config = Console("vqol config").Skip(2).ToList();
        Assert.Equal(ConfigSync.All.Count, config.Count);
        Assert.Contains("  Stacks.StackMultiplier = 5  (local)", config);

        List<string> stacks = Console("vqol stack Wood Coins NoSuchItem");
        Assert.Contains("  Wood: max stack 250 (vanilla 50, type Material)", stacks);
        Assert.Contains(stacks, l => l.StartsWith("  Coins: max stack "));
        Assert.Contains("  NoSuchItem: no such item (use the prefab name, e.g. Wood)", stacks);
    }

    [Theory]
    [InlineData("AUTO", "auto")]
    [InlineData("nonsense", null)]
    public void Console_color_sets_my_map_color(string typed, string stored)
    {
        // "AUTO" is stored lowercased; an unknown colour leaves "blue" and prints an error.
        MapConfig.MyColor.Value = "blue";
        List<string> lines = Console("vqol color " + typed);
        Assert.Equal(stored ?? "blue", MapConfig.MyColor.Value);
        Assert.Contains(lines, l => l.Contains(stored == null ? "isn't a color" : "Your map color is now " + stored));
    }

    [Theory]
    [InlineData("LeftAlt+G", "G + LeftAlt")]
    [InlineData("default", "Mouse2")]
    [InlineData("none", "None")]
    [InlineData("xyz", null)]
    [InlineData("5", null)]
    public void Console_pingkey_sets_the_look_ping_key(string typed, string bound)
    {
        // The shortcut prints its main key first, so "LeftAlt+G" reads back as "G + LeftAlt".
        // "default" gives Mouse2, "none" turns it off, and the rejected inputs leave F7.
        MapConfig.LookPingKey.Value = new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.F7);
        List<string> lines = Console("vqol pingkey " + typed);
        Assert.Equal(bound ?? "F7", MapConfig.LookPingKey.Value.ToString());
        Assert.Contains(lines, l => l.Contains(bound == null ? "isn't a key" : bound == "None" ? "now off" : "is now " + bound));
    }

    [Fact]
    public void Conflict_check_finds_a_listed_plugin_and_vqol_names_it()
    {
        Assert.Empty(ConflictCheck.Found); // the stand-in's own plug-ins don't conflict
        const string guid = "com.maxsch.valheim.MultiUserChest"; // on the mod's list
        // A plugin entry is added under a guid on the mod's list. The finally block removes it and
        // runs the check again, so later tests see no conflict.
        Chainloader.PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, "MultiUserChest", "1.0"));
        try
        {
            ConflictCheck.Run(); // what the plug-in's Start runs once the loader has listed every plug-in
            Assert.Contains(LogLines, l => l.Contains(guid + " is installed and conflicts with VikingQoL"));
            Assert.Contains("  WARNING: " + guid + " is installed and conflicts with VikingQoL. Remove it.", Console("vqol"));
        }
        finally
        {
            Chainloader.PluginInfos.Remove(guid);
            ConflictCheck.Run();
        }
    }

    [Fact]
    public void Server_accepts_a_peer_with_the_same_version_and_sends_it_the_settings()
    {
        var accepted = new List<ZRpc>();
        Action<ZRpc> onAccepted = accepted.Add;
        VersionCheck.PeerAccepted += onAccepted;
        try
        {
            (ZRpc modded, ZPackage[] moddedGot) = Connect(10, "Modded");
            (ZRpc plain, ZPackage[] plainGot) = Connect(11, "Plain");
            (ZRpc older, ZPackage[] olderGot) = Connect(12, "Older");
            string olderHeard = null;
            older.Register<string>("VikingQoL_Version", (_, v) => olderHeard = v);
            modded.Invoke("VikingQoL_Version", "1.4.0");
            older.Invoke("VikingQoL_Version", "1.3.0");
            Frames(3);

            // The settings package starts with an int 1, then the locked flag, then one count per
            // synced entry.
            ZPackage settings = moddedGot[0];
            Assert.NotNull(settings);
            Assert.Equal(1, settings.ReadInt());
            Assert.True(settings.ReadBool());
            Assert.Equal(ConfigSync.All.Count, settings.ReadInt());
            // Only the modded peer raises PeerAccepted or is marked as having the mod. The older
            // peer is dropped but still hears the server's version first.
            Assert.Equal(new[] { PeerRpc(10) }, accepted);
            Assert.True(VersionCheck.HasMod(PeerRpc(10)));
            Assert.False(VersionCheck.HasMod(PeerRpc(11)));
            Assert.Null(plainGot[0]);
            Assert.Null(olderGot[0]);
            Assert.Null(ZNet.instance.GetPeer(12L)); // refused
            Assert.Equal("1.4.0", olderHeard); // after the server's answer, sent before it closed
        }
        finally
        {
            VersionCheck.PeerAccepted -= onAccepted;
        }
    }

    [Theory]
    [InlineData(true, "150", "server")]
    [InlineData(false, "250", "local")]
    public void Client_takes_the_server_values_only_when_the_server_locks_them(bool locked, string wood, string source)
    {
        ZRpc server = JoinAsClient();
        server.Invoke("VikingQoL_Version", "1.4.0");
        // The package has the same layout the server sends: an int 1, the locked flag, a count of
        // 1, then one id and value pair.
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(locked);
        pkg.Write(1);
        pkg.Write("Stacks.StackMultiplier");
        pkg.Write("3");
        server.Invoke("VikingQoL_Config", pkg);
        Frames(3);

        Assert.Equal("1.4.0", VersionCheck.ServerVersion);
        // When locked, the server's 3 applies, so Wood's stack is 150. Otherwise the local 5
        // stays, giving 250.
        Assert.Contains($"  Stacks.StackMultiplier = {(locked ? 3 : 5)}  ({source})", Console("vqol config"));
        Assert.Contains($"  Wood: max stack {wood} (vanilla 50, type Material)", Console("vqol stack Wood"));

        // Leaving the world clears the server version and brings the effective value back to 5.
        Host.StopWorld(); // leaving the world: back to your own values
        Assert.Null(VersionCheck.ServerVersion);
        Assert.Equal("5", ConfigSync.All.Single(e => e.Id == "Stacks.StackMultiplier").EffectiveValueAsString());
    }

    [Fact]
    public void Client_refused_for_another_version_sees_both_versions()
    {
        ZRpc server = JoinAsClient();
        // A different server version leaves no server peer, and the error shows both versions.
        server.Invoke("VikingQoL_Version", "1.3.0");
        Frames(3);
        Assert.Null(VersionCheck.ServerVersion);
        Assert.Null(ZNet.instance.GetServerPeer());
        Assert.Contains("server 1.3.0, you 1.4.0", FejdStartup.instance.m_connectionFailedError.text);
    }

    // A peer connects to this server; its end of the connection is played here.
    private static (ZRpc, ZPackage[]) Connect(long uid, string name)
    {
        // got[0] stays null unless the server sends that peer a settings package.
        ZRpc.CreatePair(out ZRpc ours, out ZRpc theirs);
        var got = new ZPackage[1];
        theirs.Register<ZPackage>("VikingQoL_Config", (_, pkg) => got[0] = pkg);
        ZNet.instance.AddPeer(new ZNetPeer(ours, uid, name));
        return (theirs, got);
    }

    private static ZRpc PeerRpc(long uid) => ZNet.instance.GetPeer(uid).m_rpc;

    private static void WaitFor(Func<bool> done)
    {
        // Polls for up to 10 seconds of real time, sleeping 20 ms and running a frame each time,
        // then asserts once more so a timeout fails the test.
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 10;)
        {
            Thread.Sleep(20);
            Frames();
        }
        Assert.True(done());
    }

    private static string NewConfigDir() => Directory.CreateTempSubdirectory("vqol-example-").FullName;

    // The example program with its own config folder, fed lines on standard input.
    private static string RunExample(string configDir, string flag, params string[] lines)
    {
        // A null flag interpolates as empty text, so the program starts with no argument.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" {flag}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Points the program's config at the fresh folder so it does not share the tests' file.
        start.Environment["BEPINEX_CONFIG_PATH"] = configDir;
        using Process process = Process.Start(start);
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        // Closing standard input lets the program reach the end of its input after the scripted
        // lines; the test fails if it has not exited within 60 seconds.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return output;
    }
}
