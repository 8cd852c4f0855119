/*
 * Drives the settings window the way a player would. The window is opened from the Esc menu, the
 * "vqol settings" console command or the open key, and tabs and rows are clicked through
 * EventSystem. Results are checked in the config entries, the saved config file and the log. Rows
 * are found by path, TabContent/Pages/{tab}/Viewport/Content/{id}, where the id is the one
 * SettingLabels gives each setting, and their parts sit under Control. Popups for key clashes and
 * reset are answered through UnifiedPopup, and Dispose clears them, closes the window and hides
 * the menu so each test starts with neither open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Core;
using VikingQoL.Example;
using VikingQoL.Modules.Building;
using VikingQoL.Modules.Map;
using VikingQoL.Modules.SettingsUI;
using VikingQoL.Modules.Stations;
using VikingQoL.Modules.Storage;
using Xunit;

namespace VikingQoL.Tests;

// The settings window: Esc menu button, tabs and rows, key capture, reset, the Server tab, opening and closing.
public class SettingsTests : GameTest
{
    public override void Dispose()
    {
        UnifiedPopup.Popups.Clear();
        SettingsWindow.Close();
        if (Menu.instance != null) Menu.instance.Hide();
        base.Dispose();
    }

    [Fact]
    public void Esc_menu_gets_a_VikingQoL_button_after_Settings_that_opens_the_window()
    {
        // Escape opens the game's menu, where the mod's entry must come right after the game's
        // Settings.
        PressKey(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        List<Transform> entries = Menu.instance.m_menuEntries.Cast<Transform>().ToList();
        int settings = entries.FindIndex(t => t.name == "Settings");
        Transform button = entries[settings + 1];
        Assert.Equal("VikingQoL", button.name);
        Assert.Equal("VikingQoL", button.GetComponentInChildren<TMP_Text>().text);
        // Menu entries are stacked 40 px apart, so the entry at index i sits at -40·i; with
        // Settings at index 3, the button is at -160.
        Assert.Equal(-40f * (settings + 1), ((RectTransform)button).anchoredPosition.y); // the menu laid it out in its place

        EventSystem.current.Click(button.gameObject);
        Assert.True(SettingsWindow.IsOpen);
        Assert.Same(Window, Menu.instance.m_settingsInstance); // only our window, not the game's settings too
        Assert.Same(Menu.instance.transform, Window.transform.parent);
        // Its look comes from the game's Settings prefab.
        Assert.Equal("woodpanel_settings", Panel.GetComponent<Image>().sprite.name);
        Assert.Equal("AveriaSerifLibre-Bold SDF", Panel.Find("Title").GetComponent<TMP_Text>().font.name);
        Assert.Equal("sfx_gui_button", Panel.Find("Close").GetComponent<ButtonSfx>().m_sfxPrefab.name);
        Assert.DoesNotContain(ManualLogSource.History, l => l.Contains("plain stand-ins"));
    }

    [Fact]
    public void Window_has_a_tab_per_module_with_every_personal_setting_under_its_group_and_label()
    {
        // Tab order is fixed, with General and Server last.
        Open();
        Assert.Equal(new[] { "Storage", "Map", "Stations", "Building", "Base", "General", "Server" },
            Panel.Find("TabButtons").Cast<Transform>().Select(t => t.name));
        int count = 0;
        // Every entry in a "Personal - " section must have a tab, a group, a label and a row.
        foreach (var pair in ModConfig.File.Where(p => p.Key.Section.StartsWith("Personal - ")))
        {
            SettingLabels.Def def = SettingLabels.Get(pair.Key.Section.Substring("Personal - ".Length), pair.Key.Key);
            Assert.NotEqual(int.MaxValue, def.Order); // named in SettingLabels
            ShowTab(def.Tab);
            // Showing a tab leaves only its own page active.
            Assert.Equal(new[] { def.Tab }, Panel.Find("TabContent/Pages").Cast<Transform>().Where(p => p.gameObject.activeSelf).Select(p => p.name));
            Transform row = Row(def.Tab, def.Id);
            Assert.True(row.gameObject.activeInHierarchy);
            Assert.Equal(def.Label, Text(row.Find("Label")));
            // The group header is the last "Header " sibling above the row.
            Transform header = row.parent.Cast<Transform>().Take(row.GetSiblingIndex()).Last(t => t.name.StartsWith("Header "));
            Assert.Equal("Header " + def.Group, header.name);

            // Hovering the row's first control shows the entry's description without its
            // "[Personal] " prefix. MyColor instead gets its own text with its current value.
            EventSystem.current.PointerEnter(row.Find("Control").GetChild(0).gameObject);
            Assert.StartsWith(pair.Value == MapConfig.MyColor ? "Your color on everyone's map. Now: Auto"
                : pair.Value.Description.Description.Substring("[Personal] ".Length), Description);
            count++;
        }
        // The count keeps the loop from passing on an empty or mismatched config.
        Assert.True(count > 40);
        EventSystem.current.PointerExit(Window);
        // Leaving the window brings back the default hint.
        Assert.Equal("Point at a setting to see what it does.", Description);
    }

    [Fact]
    public void Rows_write_the_setting_and_the_file_and_the_watcher_takes_no_hand_edit()
    {
        // Real time and game time both pass, so saves from earlier tests reach the file and any
        // reload they cause is logged before logStart is taken.
        Thread.Sleep(300);
        Seconds(2.5f); // earlier tests' saves are settled
        int logStart = ManualLogSource.History.Count;
        Open();

        ShowTab("Map");
        Click(Row("Map", "Map.ShowClock").Find("Control/Toggle"));
        Assert.False(MapConfig.ShowClock.Value);
        // Colour rows have one button per colour plus Auto. The chosen button turns orange once
        // the row refreshes.
        Click(Row("Map", "Map.MyColor").Find("Control/Teal"));
        Assert.Equal("Teal", MapConfig.MyColor.Value);
        Seconds(0.5f);
        Assert.Equal(UiKit.Orange, Row("Map", "Map.MyColor").Find("Control/Teal").GetComponent<Image>().color);
        Click(Row("Map", "Map.MyColor").Find("Control/Auto"));
        // Auto is stored in lower case.
        Assert.Equal("auto", MapConfig.MyColor.Value);

        ShowTab("Storage");
        Transform sort = Row("Storage", "Options.SortMode");
        // Right from the starting value gives Type, and two steps left go back past the start of
        // the list.
        Click(sort.Find("Control/Stepper/Right"));
        Assert.Equal(SortMode.Type, StorageConfig.CurrentSortMode.Value);
        Click(sort.Find("Control/Stepper/Left"));
        Click(sort.Find("Control/Stepper/Left"));
        Assert.Equal(SortMode.Weight, StorageConfig.CurrentSortMode.Value); // wraps round
        Assert.Equal("Weight", Text(sort.Find("Control/Stepper/Value/Text")));
        Transform recipes = Row("Storage", "Options.RecipeSortMode");
        Click(recipes.Find("Control/Stepper/Left"));
        // Steppers show a label, not the stored name: "Game order" is saved as Original.
        Assert.Equal("Game order", Text(recipes.Find("Control/Stepper/Value/Text")));

        // Surrounding spaces are trimmed before the text is stored.
        Type(Row("Storage", "Options.RestockItems"), " Wood:50 ");
        Assert.Equal("Wood:50", StorageConfig.RestockItems.Value);

        string file = File.ReadAllText(ModConfig.File.ConfigFilePath);
        // Each line is searched for after a newline, so it must start a line of the file.
        foreach (string line in new[] { "ShowClock = false", "MyColor = auto", "SortMode = Weight", "RecipeSortMode = Original", "RestockItems = Wood:50" })
            Assert.Contains("\n" + line, file);
        Thread.Sleep(300);
        Seconds(2.5f);
        // The window's own writes must not count as a hand edit: no reload may be logged after
        // logStart.
        Assert.DoesNotContain(ManualLogSource.History.Skip(logStart), l => l.Contains("Config file reloaded."));
    }

    [Fact]
    public void Wheel_notch_reported_as_120_scrolls_one_step()
    {
        Open();
        ShowTab("Storage");
        Frames(); // laid out
        var content = (RectTransform)Panel.Find("TabContent/Pages/Storage/Viewport/Content");
        // The event goes to a row inside the content, which must pass it on to the scrolling list.
        EventSystem.current.Scroll(content.GetChild(3).gameObject, -120f);
        Assert.Equal(90f, content.anchoredPosition.y, 3); // one step of the list's sensitivity, not 120
    }

    [Fact]
    public void Slider_writes_once_it_has_rested()
    {
        Open();
        ShowTab("Stations");
        Transform row = Row("Stations", "Stations.BulkAddMax");
        var slider = row.Find("Control/Slider").GetComponent<Slider>();
        // BulkAddMax shows a stored 0 as "Max".
        Assert.Equal("Max", Text(row.Find("Control/Value")));
        StationsConfig.BulkAddMax.Value = 10; // a change from elsewhere shows within half a second
        Seconds(0.5f);
        Assert.Equal("10", Text(row.Find("Control/Value")));
        Assert.Equal(10f, slider.value);

        // The moves are 0.2 s apart, so the slider never rests and nothing is written yet: the
        // entry still holds 10.
        slider.value = 7;
        Seconds(0.2f);
        slider.value = 5;
        Seconds(0.2f);
        Assert.Equal(10, StationsConfig.BulkAddMax.Value);
        Seconds(0.5f); // a refresh runs meanwhile and must not undo the move
        // Once the slider has rested, its last position, 5, is written to the entry and to the
        // file.
        Assert.Equal(5, StationsConfig.BulkAddMax.Value);
        Assert.Contains("\nBulkAddMax = 5", File.ReadAllText(ModConfig.File.ConfigFilePath));
        Assert.Equal("5", Text(row.Find("Control/Value")));
        Assert.Equal(5f, slider.value);
    }

    /// <summary>
    /// Each row gives the slider's step count, the index set, the text shown and the value stored.
    /// BulkAddMax index 0 stores 0 and shows Max; the top step of RestockAmmoTarget stores 1000.
    /// </summary>
    [Theory]
    [InlineData("Stations", "Stations.BulkAddMax", 25, 0f, "Max", 0f)]
    [InlineData("Storage", "Chests.ChestLabelSize", 10, 2f, "110%", 110f)]
    [InlineData("Storage", "Options.RestockAmmoTarget", 99, 99f, "1000", 1000f)]
    [InlineData("Building", "Building.BuildCameraSpeed", 28, 28f, "30 m/s", 30f)]
    public void Slider_steps_ranges_and_units_follow_the_labels(string tab, string id, int steps, float index, string shown, float value)
    {
        Open();
        ShowTab(tab);
        Transform row = Row(tab, id);
        var slider = row.Find("Control/Slider").GetComponent<Slider>();
        Assert.Equal(steps, slider.maxValue);
        slider.value = index;
        Seconds(0.5f);
        // The entry is found through its SettingLabels id, the same id that names the row.
        ConfigEntryBase entry = ModConfig.File.Single(p => p.Key.Section.StartsWith("Personal - ")
            && SettingLabels.Get(p.Key.Section.Substring("Personal - ".Length), p.Key.Key).Id == id).Value;
        Assert.Equal(shown, Text(row.Find("Control/Value")));
        // Convert reads int and float entries alike.
        Assert.Equal(value, System.Convert.ToSingle(entry.BoxedValue));
    }

    [Fact]
    public void Restock_list_marks_the_entries_it_does_not_understand()
    {
        Open();
        ShowTab("Storage");
        Transform row = Row("Storage", "Options.RestockItems");
        // "Nonsense" is not understood, and neither is "Stone", which has no amount; Wood:50 is
        // accepted.
        Type(row, "Wood:50, Nonsense:3, Stone");
        Seconds(0.6f);
        // The wait lets the row refresh before its problem marker is read.
        Assert.Equal("<b>!</b>", Text(row.Find("Control/Problem")));
        EventSystem.current.PointerEnter(row.gameObject);
        Assert.Contains("Not understood: Nonsense, Stone.", Description);

        Type(row, "Wood:50");
        Seconds(0.6f);
        // A valid list empties the marker and drops the note from the description.
        Assert.Equal("", Text(row.Find("Control/Problem")));
        Assert.DoesNotContain("Not understood", Description);
    }

    [Fact]
    public void Key_box_binds_the_next_key_combination()
    {
        Open();
        ShowTab("Storage");
        Transform box = Row("Storage", "Hotkeys.SortKey").Find("Control/Key");
        Click(box);
        Assert.Equal("Press a key...", Text(box.Find("Label")));
        // Shift+K is captured as one shortcut. The label puts the modifier first, while the file
        // stores the main key first.
        PressKey(KeyCode.K, KeyCode.LeftShift);
        Assert.Equal(new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift), StorageConfig.SortKey.Value);
        Assert.Equal("Left Shift + K", Text(box.Find("Label")));
        Assert.Contains("\nSortKey = K + LeftShift", File.ReadAllText(ModConfig.File.ConfigFilePath));
        Assert.True(SettingsWindow.IsOpen);
    }

    [Theory]
    [InlineData(KeyCode.Escape, "G")]
    [InlineData(KeyCode.Mouse0, "G")]
    [InlineData(KeyCode.Mouse1, "G")]
    [InlineData(KeyCode.Backspace, "None")]
    [InlineData(KeyCode.Delete, "None")]
    [InlineData(KeyCode.LeftAlt, "LeftAlt")] // a modifier alone binds when let go
    public void Key_capture_cancels_on_Esc_or_a_click_and_clears_on_Backspace(KeyCode pressed, string bound)
    {
        // The test starts from G, so a cancelled capture leaves G in place.
        StorageConfig.SortKey.Value = new KeyboardShortcut(KeyCode.G);
        Open();
        ShowTab("Storage");
        Transform box = Row("Storage", "Hotkeys.SortKey").Find("Control/Key");
        Click(box);
        PressKey(pressed);
        Assert.Equal(bound, StorageConfig.SortKey.Value.ToString());
        Assert.Equal(KeyCapture.Describe(StorageConfig.SortKey.Value), Text(box.Find("Label")));
        Assert.True(SettingsWindow.IsOpen); // Esc only ended the capture
    }

    [Fact]
    public void A_key_in_use_asks_first_and_rows_sharing_it_are_marked()
    {
        // K is given to Sort first, so picking K for Restock clashes with it.
        StorageConfig.SortKey.Value = new KeyboardShortcut(KeyCode.K);
        Open();
        ShowTab("Storage");
        Transform restock = Row("Storage", "Hotkeys.RestockKey");
        Click(restock.Find("Control/Key"));
        // W clashes with the game's Move forward. Answering No leaves Restock unbound.
        PressKey(KeyCode.W);
        var popup = Assert.IsType<YesNoPopup>(UnifiedPopup.Peek());
        Assert.Equal("Hotkey taken by \"Move forward\", are you sure?", popup.text);
        popup.No();
        Assert.Null(UnifiedPopup.Peek());
        Assert.Equal(KeyboardShortcut.Empty, StorageConfig.RestockKey.Value);

        Click(restock.Find("Control/Key"));
        PressKey(KeyCode.K);
        popup = Assert.IsType<YesNoPopup>(UnifiedPopup.Peek());
        Assert.Equal("Hotkey taken by \"Sort (VikingQoL)\", are you sure?", popup.text);
        // Yes binds the key anyway, and both rows now sharing K get a "!" marker.
        popup.Yes();
        Assert.Equal(new KeyboardShortcut(KeyCode.K), StorageConfig.RestockKey.Value);

        Transform sort = Row("Storage", "Hotkeys.SortKey");
        Assert.Equal("<b>!</b>", Text(restock.Find("Control/Shared")));
        Assert.Equal("<b>!</b>", Text(sort.Find("Control/Shared")));
        EventSystem.current.PointerEnter(sort.gameObject);
        // Hovering a marked row names the other setting using the key. Quick stack keeps its own
        // key and gets no marker.
        Assert.Contains("Also used by: Restock (VikingQoL).", Description);
        Assert.Equal("", Text(Row("Storage", "Hotkeys.QuickStackKey").Find("Control/Shared")));
    }

    /// <summary>
    /// Each row gives a key and the names the popup must list, or null when no popup may appear.
    /// Three names are joined with commas and "and".
    /// </summary>
    [Theory]
    [InlineData("Hotkeys.SortKey", KeyCode.Mouse2, "\"Look ping key (VikingQoL)\", \"Remove building piece\" and \"Lock a slot (VikingQoL)\"")]
    [InlineData("Hotkeys.LookPingKey", KeyCode.Mouse2, null)] // the look ping may share the Remove button and the slot lock
    [InlineData("Hotkeys.SortKey", KeyCode.Alpha3, "\"Hotbar 3\"")]
    [InlineData("Hotkeys.SortKey", KeyCode.Tab, "\"Inventory\"")]
    [InlineData("Hotkeys.SortKey", KeyCode.F4, "\"Hold this key and click to lock a slot (VikingQoL)\"")]
    [InlineData("Hotkeys.SortKey", KeyCode.J, null)]
    public void Key_conflicts_name_our_hotkeys_and_the_game_controls(string id, KeyCode key, string taken)
    {
        string tab = id.EndsWith("LookPingKey") ? "Map" : "Storage";
        // Clearing the look ping key first means pressing Mouse2 for it does not clash with
        // itself.
        if (tab == "Map") MapConfig.LookPingKey.Value = KeyboardShortcut.Empty;
        Open();
        ShowTab(tab);
        Click(Row(tab, id).Find("Control/Key"));
        PressKey(key);
        // The cast gives null when no popup is up, and the ?. calls then do nothing.
        var popup = (YesNoPopup)UnifiedPopup.Peek();
        Assert.Equal(taken == null ? null : "Hotkey taken by " + taken + ", are you sure?", popup?.text);
        popup?.Yes();
        var entry = (ConfigEntry<KeyboardShortcut>)ModConfig.File.Single(p => p.Key.Key == id.Substring("Hotkeys.".Length)).Value;
        // Whether or not a question was asked, the key ends up bound.
        Assert.Equal(key, entry.Value.MainKey);
    }

    [Fact]
    public void Reset_asks_then_puts_back_only_the_current_tab()
    {
        // Two Map settings and one Storage setting are changed, so the test can see that resetting
        // the Map tab leaves Storage alone.
        MapConfig.ShowClock.Value = false;
        MapConfig.MyColor.Value = "Red";
        StorageConfig.ShowSortButton.Value = false;
        Open();
        ShowTab("Map");
        Click(Panel.Find("Reset"));
        var popup = Assert.IsType<YesNoPopup>(UnifiedPopup.Peek());
        Assert.Equal("Put every setting on the Map tab back to its default?", popup.text);
        popup.No();
        Assert.False(MapConfig.ShowClock.Value);

        Click(Panel.Find("Reset"));
        ((YesNoPopup)UnifiedPopup.Peek()).Yes();
        // After Yes the Map settings are back at their defaults and saved, and Storage keeps its
        // change.
        Assert.True(MapConfig.ShowClock.Value);
        Assert.Equal("auto", MapConfig.MyColor.Value);
        Assert.False(StorageConfig.ShowSortButton.Value);
        Assert.Contains("\nShowClock = true", File.ReadAllText(ModConfig.File.ConfigFilePath));

        ShowTab("Server");
        // Server values cannot be reset here: the button is disabled and clicking it opens no
        // popup.
        Assert.False(Panel.Find("Reset").GetComponent<Button>().interactable);
        Click(Panel.Find("Reset"));
        Assert.Null(UnifiedPopup.Peek());
    }

    [Fact]
    public void Server_tab_lists_every_server_setting_with_the_value_in_force()
    {
        // LocalEntry is the local value of a synced setting. With no server to override it, it is
        // the value in force.
        StorageConfig.ItemOverrides.LocalEntry.Value = "Wood:100";
        StorageConfig.SharedChestsEnabled.LocalEntry.Value = false;
        Open();
        ShowTab("Server");
        // Every synced entry needs a label and a row on the Server tab.
        foreach (ISyncedEntry synced in ConfigSync.All)
        {
            ConfigDefinition d = synced.LocalEntryBase.Definition;
            SettingLabels.Def def = SettingLabels.GetServer(d.Section.Substring("Server - ".Length), d.Key);
            Assert.NotEqual(int.MaxValue, def.Order);
            Assert.Equal(def.Label, Text(Row("Server", def.Id).Find("Label")));
        }
        Assert.Equal("On", ServerValue("Stacks.Enabled"));
        // Values that are off, empty or follow another setting are greyed with #9A9184. A value
        // that is set, such as Wood:100, is shown plain.
        Assert.Equal("<color=#9A9184>Off</color>", ServerValue("Shared Chests.Enabled"));
        Assert.Equal("5×", ServerValue("Stacks.StackMultiplier"));
        Assert.Equal("<color=#9A9184>Same as stack size</color>", ServerValue("Stacks.MaterialMultiplier"));
        Assert.Equal("Wood:100", ServerValue("Stacks.ItemOverrides"));
        Assert.Equal("<color=#9A9184>None</color>", ServerValue("Stacks.ExcludedItems"));
        // Only the unit of the radius is checked, not its number.
        Assert.EndsWith(" m", ServerValue("Quick Stack.Radius"));
    }

    [Theory]
    [InlineData("single", "Single player: these come from")]
    [InlineData("hosting", "You are hosting: these come from your own config file")]
    [InlineData("no mod", "This server doesn't run VikingQoL")]
    [InlineData("locked", "Set by the server for everyone.")]
    [InlineData("unlocked", "The server lets everyone use their own config file")]
    public void Server_tab_says_where_the_values_come_from(string where, string status)
    {
        // Opening the server makes this process a host that uses its own config file.
        if (where == "hosting") ZNet.instance.m_openServer = true;
        if (where is "no mod" or "locked" or "unlocked")
        {
            // Joined as a client. In the "no mod" row the server sends nothing at all.
            ZRpc server = JoinAsClient();
            if (where != "no mod")
            {
                server.Invoke("VikingQoL_Version", "1.4.0");
                // The config package: format 1, the locked flag, one entry, its key and its value.
                // Only a locked server's 3 replaces the local 5×.
                var pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(where == "locked");
                pkg.Write(1);
                pkg.Write("Stacks.StackMultiplier");
                pkg.Write("3");
                server.Invoke("VikingQoL_Config", pkg);
            }
            Frames(3);
        }
        Open();
        ShowTab("Server");
        Assert.StartsWith(status, Text(Panel.Find("TabContent/Pages/Server/Viewport/Content/Status/Text")));
        Assert.Equal(where == "locked" ? "3×" : "5×", ServerValue("Stacks.StackMultiplier"));
        if (where == "hosting") Host.StopWorld(); // a new single-player world for the next test
    }

    [Fact]
    public void Open_key_opens_menu_and_window_while_playing_and_closes_both_when_pressed_again()
    {
        // F7 while playing brings up the menu and the window, and a second press closes both and
        // frees the menu's settings slot.
        SettingsUIConfig.OpenSettingsKey.Value = new KeyboardShortcut(KeyCode.F7);
        PressKey(KeyCode.F7);
        Assert.True(Menu.IsVisible());
        Assert.True(SettingsWindow.IsOpen);
        PressKey(KeyCode.F7);
        Assert.False(SettingsWindow.IsOpen);
        Assert.False(Menu.IsVisible());
        Assert.Null(Menu.instance.m_settingsInstance);

        PressKey(KeyCode.Escape); // over the menu it opens just the window
        PressKey(KeyCode.F7);
        Assert.True(SettingsWindow.IsOpen);
    }

    /// <summary>
    /// Each row puts the game in a state where F7 must be ignored. "no key" skips binding F7, so F7
    /// is not the open key.
    /// </summary>
    [Theory]
    [InlineData("chat")]
    [InlineData("build menu")]
    [InlineData("radial")]
    [InlineData("no key")]
    [InlineData("game settings")]
    public void Open_key_does_nothing_while_typing_in_the_build_menu_or_over_the_games_settings(string state)
    {
        // The game's own settings are opened from the menu, so the menu is expected to stay
        // visible afterwards.
        if (state == "game settings")
        {
            PressKey(KeyCode.Escape);
            EventSystem.current.Click(Menu.instance.m_settingsButton.gameObject);
        }
        if (state != "no key") SettingsUIConfig.OpenSettingsKey.Value = new KeyboardShortcut(KeyCode.F7);
        if (state == "chat") PressKey(KeyCode.Return);
        if (state == "build menu")
        {
            Hud.instance.m_buildHud.SetActive(true);
            Hud.instance.m_pieceSelectionWindow.SetActive(true);
        }
        if (state == "radial") Hud.instance.m_radialMenu.SetActive(true);
        PressKey(KeyCode.F7);
        Assert.False(SettingsWindow.IsOpen);
        Assert.Equal(state == "game settings", Menu.IsVisible());
        // Undoes what the row set up so later tests do not start inside chat, the build menu or
        // the game's settings.
        Menu.instance.OnSettingsClosed();
        Hud.instance.m_pieceSelectionWindow.SetActive(false);
        Hud.instance.m_radialMenu.SetActive(false);
        if (Chat.instance.HasFocus()) Chat.instance.m_input.DeactivateInputField();
        Chat.instance.m_chatWindow.gameObject.SetActive(false);
    }

    [Fact]
    public void Esc_closes_the_window_but_not_while_typing_in_its_field()
    {
        Open();
        ShowTab("Storage");
        // Clicking the text field gives it focus, so the first Escape only leaves the field.
        Click(Row("Storage", "Options.RestockItems").Find("Control/Text"));
        Frames();
        PressKey(KeyCode.Escape);
        Assert.True(SettingsWindow.IsOpen);
        PressKey(KeyCode.Escape);
        // The second Escape closes the window but leaves the menu up, and a third hides the menu.
        Assert.False(SettingsWindow.IsOpen);
        Assert.True(Menu.IsVisible()); // the menu stays up and has its settings slot back
        Assert.Null(Menu.instance.m_settingsInstance);
        PressKey(KeyCode.Escape);
        Assert.False(Menu.IsVisible());
    }

    [Fact]
    public void Console_command_opens_it_and_the_menu_closing_closes_it_and_gives_the_menu_back()
    {
        // F5 opens the game console, where the command is typed.
        PressKey(KeyCode.F5);
        Assert.True(global::Console.IsVisible());
        Console("vqol settings");
        Assert.True(SettingsWindow.IsOpen);
        Assert.True(Menu.IsVisible());
        // Opening the window hides the console and shows the menu behind it.
        Assert.False(global::Console.IsVisible());

        // Hiding the menu closes the window too and empties the settings slot, so the game's
        // Settings button works again.
        Menu.instance.Hide();
        Assert.False(SettingsWindow.IsOpen);
        Assert.Null(Menu.instance.m_settingsInstance);
        PressKey(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        EventSystem.current.Click(Menu.instance.m_settingsButton.gameObject); // the game's own settings open again
        Assert.Equal("Settings(Clone)", Menu.instance.m_settingsInstance.name);
        Menu.instance.OnSettingsClosed();
    }

    // --- helpers ---

    private static GameObject Window => Menu.instance.transform.Find("VikingQoL_Settings")?.gameObject;
    private static Transform Panel => Window.transform.Find("Panel");
    private static string Description => Text(Panel.Find("TabContent/Description"));
    private static string Text(Transform t) => t.GetComponent<TMP_Text>().text;
    private static void Click(Transform t) => EventSystem.current.Click(t.gameObject);
    /// <summary>
    /// Rows are named by their setting's id inside the tab page's scroll content.
    /// </summary>
    private static Transform Row(string tab, string id) => Panel.Find($"TabContent/Pages/{tab}/Viewport/Content/{id}");
    /// <summary>
    /// On the Server tab the value sits in Control/Value, sometimes wrapped in a colour tag.
    /// </summary>
    private static string ServerValue(string id) => Text(Row("Server", id).Find("Control/Value"));

    private static void Open()
    {
        // The console command opens the window without going through the Esc menu.
        Console("vqol settings");
        Assert.True(SettingsWindow.IsOpen);
    }

    private static void ShowTab(string tab) => Click(Panel.Find("TabButtons/" + tab));

    // Clicks a text row's field, types and presses Enter.
    private static void Type(Transform row, string text)
    {
        var field = row.Find("Control/Text").GetComponent<TMP_InputField>();
        Click(field.transform);
        // The text is set directly, and Enter commits it.
        field.text = text;
        PressKey(KeyCode.Return);
    }
}
