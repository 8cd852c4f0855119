/*
 * Adds a `vqol` command to the in-game console once the game sets up its terminal. Each call
 * prints the mod version, this client's connection state and any conflicting mods, then picks a
 * subcommand from the second word. The subcommands show or change settings through their config
 * entries or other modules and print the outcome with Terminal.AddString. Any unknown or missing
 * subcommand prints the help list.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Modules.Map;
using VikingQoL.Modules.SettingsUI;
using VikingQoL.Modules.Storage;

namespace VikingQoL.Core;

// `vqol` in the in-game console: what is active here, as this client sees it.
[HarmonyPatch]
internal static class ConsoleCommands
{
    /// <summary>
    /// Postfix, so it runs after the game's own InitTerminal has finished.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal)), HarmonyPostfix]
    private static void Register()
    {
        new Terminal.ConsoleCommand("vqol", "VikingQoL info. 'vqol config' lists active settings.",
            args =>
            {
                Terminal t = args.Context;
                // args[0] is "vqol" itself. With no second word, sub is "", which falls through to
                // the help branch. Lowercasing means "CONFIG" also matches.
                string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";

                // These header lines print before every subcommand, help included.
                t.AddString($"VikingQoL {Plugin.Version}");
                t.AddString(ConnectionLine());
                foreach (string name in ConflictCheck.Found)
                {
                    t.AddString("  WARNING: " + name + " is installed and conflicts with VikingQoL. Remove it.");
                }

                if (sub == "config")
                {
                    // Sorted by Id so the list comes out in the same order each time. Each line
                    // shows the value in effect and whether it came from the server or local
                    // config.
                    foreach (ISyncedEntry entry in ConfigSync.All.OrderBy(e => e.Id))
                    {
                        t.AddString($"  {entry.Id} = {entry.EffectiveValueAsString()}  ({(entry.IsFromServer ? "server" : "local")})");
                    }
                    return;
                }
                else if (sub == "stack")
                {
                    // "vqol stack Wood Coins" gives asked = {Wood, Coins}. With no item names, a
                    // fixed sample list is used.
                    string[] asked = args.Length > 2
                        ? args.Args.Skip(2).ToArray()
                        : new[] { "Wood", "Stone", "Coins", "ArrowWood", "Resin", "SwordIron" };

                    foreach (string prefab in asked)
                    {
                        string line;
                        t.AddString(StackSizes.TryDescribe(prefab, out line)
                            ? "  " + line
                            : "  " + prefab + ": no such item (use the prefab name, e.g. Wood)");
                    }
                }
                else if (sub == "color" || sub == "colour")
                {
                    // The color value is not lowercased here. An empty string makes ColorCommand
                    // show the current color instead of changing it.
                    ColorCommand(t, args.Length > 2 ? args[2] : "");
                }
                else if (sub == "pingkey")
                {
                    PingKeyCommand(t, args.Length > 2 ? args[2] : "");
                }
                else if (sub == "beacon")
                {
                    // Lowercased so "Clear" matches "clear". An empty action shows the current
                    // beacon.
                    BeaconCommand(t, args.Length > 2 ? args[2].ToLowerInvariant() : "");
                }
                else if (sub == "fires")
                {
                    DescribeFires(t);
                }
                else if (sub == "settings")
                {
                    OpenSettingsWindow();
                    t.AddString("  Opening the settings window (also: Esc, then VikingQoL).");
                }
                else
                {
                    t.AddString("  'vqol config' lists all server-locked settings.");
                    t.AddString("  'vqol stack [items]' shows max stack sizes, e.g. 'vqol stack Wood Coins'.");
                    t.AddString("  'vqol color <name|#hex|auto>' sets your map color.");
                    t.AddString("  'vqol beacon clear' removes your beacon.");
                    t.AddString("  'vqol pingkey <key>' sets the look ping key, e.g. 'vqol pingkey G'.");
                    t.AddString("  'vqol settings' opens the settings window.");
                    t.AddString("  'vqol fires' lists the fires near you and how far their warmth reaches.");
                }
            });
    }

    // Kept out of line so the types they touch are only loaded when the command runs.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void OpenSettingsWindow() => SettingsWindow.RequestOpen();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void DescribeFires(Terminal t)
    {
        // Asks FireRange for the fires within 40 m of the player.
        foreach (string line in Modules.Base.FireRange.Describe(40f))
        {
            t.AddString("  " + line);
        }
    }

    private static void PingKeyCommand(Terminal t, string value)
    {
        if (value.Length == 0)
        {
            // A main key of KeyCode.None means the ping is off, so it prints as "none" rather than
            // the shortcut's own text.
            string current = MapConfig.LookPingKey.Value.MainKey == UnityEngine.KeyCode.None
                ? "none" : MapConfig.LookPingKey.Value.ToString();
            t.AddString($"  Your look ping key: {current}.");
            t.AddString("  Use 'vqol pingkey <key>', e.g. G, V, F7, Mouse3 (a side button), LeftAlt+G. 'default' = middle mouse, 'none' = off.");
            return;
        }

        if (!LookPing.TryParseKey(value, out BepInEx.Configuration.KeyboardShortcut shortcut))
        {
            t.AddString($"  '{value}' isn't a key. Examples: G, V, F7, Mouse3, Mouse4, LeftAlt+G, default, none.");
            return;
        }

        // Assigning Value updates the config entry, and that is what changes the key.
        MapConfig.LookPingKey.Value = shortcut;
        t.AddString(shortcut.MainKey == UnityEngine.KeyCode.None
            ? "  The look ping is now off." : $"  Your look ping key is now {shortcut}.");
    }

    private static void BeaconCommand(Terminal t, string action)
    {
        if (!Beacons.Active)
        {
            t.AddString("  Beacons are off here: middle-click on the map is the normal ping.");
            return;
        }

        if (action == "clear")
        {
            // Checked before ClearMine so the reply says whether a beacon existed.
            bool had = Beacons.TryGetMine(out _);
            Beacons.ClearMine();
            t.AddString(had ? "  Your beacon is removed." : "  You have no beacon.");
            return;
        }

        // Only x and z are shown, rounded to whole metres. Height is left out.
        t.AddString(Beacons.TryGetMine(out Beacons.Entry mine)
            ? $"  Your beacon is at {Mathf.RoundToInt(mine.Pos.x)}, {Mathf.RoundToInt(mine.Pos.z)}."
            : "  You have no beacon. Middle-click on the map to put one down.");
        t.AddString("  'vqol beacon clear' removes your beacon.");
    }

    private static void ColorCommand(Terminal t, string value)
    {
        if (value.Length == 0)
        {
            t.AddString($"  Your map color: {MapConfig.MyColor.Value}.");
            t.AddString($"  Use 'vqol color <name|#hex|auto>'. Names: {PlayerColors.NameList}.");
            return;
        }

        // Accepts either the auto keyword or a color that TryParse can read. Anything else is
        // rejected and the setting stays as it was.
        if (!PlayerColors.IsAuto(value) && !PlayerColors.TryParse(value, out _))
        {
            t.AddString($"  '{value}' isn't a color. Use auto, #RRGGBB or one of: {PlayerColors.NameList}.");
            return;
        }

        // Any form of auto is stored as "auto". Other values are trimmed, so " #FF0000 " is stored
        // as "#FF0000".
        MapConfig.MyColor.Value = PlayerColors.IsAuto(value) ? "auto" : value.Trim();
        t.AddString($"  Your map color is now {MapConfig.MyColor.Value}.");
    }

    private static string ConnectionLine()
    {
        // The checks run in order: offline, host, server without the mod, then the sync state.
        if (ZNet.instance == null)
        {
            return "  Not connected: using your own settings.";
        }

        if (ZNet.instance.IsServer())
        {
            return "  You are the host: your settings apply to everyone.";
        }

        if (VersionCheck.ServerVersion == null)
        {
            return "  Server doesn't run VikingQoL: using your own settings.";
        }

        // UsingServerValues is set only after a locked package from the server has been applied.
        // If it is false, the server did not lock its settings, so this client keeps its own
        // values.
        return ConfigSync.UsingServerValues
            ? $"  Server VikingQoL {VersionCheck.ServerVersion}: server settings active."
            : $"  Server VikingQoL {VersionCheck.ServerVersion}: server lets you use your own settings.";
    }
}
