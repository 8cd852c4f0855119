/*
 * Builds a settings panel once under the game's menu, then shows and hides it, while a per-frame
 * Tick writes held slider values, handles Escape and the settings key, and refreshes every row
 * from the config twice a second. Build turns the "Personal - " config sections into one tab per
 * label tab, then adds a Server tab built from the synced entries. Every row goes into the shared
 * Rows list, which refresh, reset and hover all walk. All writes pass through Write, which drops
 * any held slider value for that entry and skips values that would not change it. While the window
 * is up, the menu's settings reference points at it; after Close, Tick hands that reference back
 * one frame later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Core;
using Logger = VikingQoL.Core.Log;

namespace VikingQoL.Modules.SettingsUI
{
    /// <summary>
    /// The settings window itself: a centred panel with tabs, switches, sliders and text fields (built with
    /// <see cref="UiKit"/>), opened over the game's menu.
    /// Everything here reads or writes the config file.
    /// </summary>
    internal static class SettingsWindow
    {
        /// <summary>
        /// One tab of the window: the selected marker of its button, its page object and its scroll
        /// view. IsServer marks the Server tab, which ResetTab skips and ShowTab uses to grey out
        /// the reset button.
        /// </summary>
        private sealed class Tab
        {
            public string Name;
            public bool IsServer;
            public GameObject Selected;
            public GameObject Page;
            public ScrollRect Scroll;
        }

        /// <summary>
        /// Tabs in button order; each button passes its position in this list to ShowTab.
        /// </summary>
        private static readonly List<Tab> Tabs = new();
        /// <summary>
        /// Every row on every tab, personal and server, in build order; RefreshRows, ResetTab and
        /// the hover callbacks rely on it.
        /// </summary>
        private static readonly List<SettingRow> Rows = new();

        private const float PanelWidth = 1000f;
        private const float PanelHeight = 726f;
        /// <summary>
        /// Height of each setting row in units of the 1000x726 design, before FitToScreen scales
        /// the panel.
        /// </summary>
        private const float RowHeight = 36f;

        /// <summary>A slider counts as idle after it has been left alone this long; only then does it save.</summary>
        private const float SliderRestSeconds = 0.35f;

        private const string HintText = "Point at a setting to see what it does.";

        /// <summary>
        /// Null before the first Open and after a failed one.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _dim;
        private static RectTransform _panel;
        private static TextMeshProUGUI _description;
        private static TextMeshProUGUI _serverStatus;
        private static Button _resetButton;
        /// <summary>
        /// Kept across Close, so the next Open shows the same tab.
        /// </summary>
        private static int _currentTab;
        /// <summary>
        /// Unscaled time at which Tick next refreshes all rows.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Set by a failed Open and never cleared, so every later Open returns early.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Consumed by the next TickOpening whether or not that call opens anything.
        /// </summary>
        private static bool _openRequested;
        /// <summary>
        /// Row under the pointer, or null; RefreshRows redraws its description after each refresh.
        /// </summary>
        private static SettingRow _hovered;
        /// <summary>
        /// Frame of the last Close while a menu release is waiting, otherwise -1.
        /// </summary>
        private static int _releaseMenuFrame = -1;

        /// <summary>Writes a slider is waiting to save: value and when the slider was last moved.</summary>
        private static readonly Dictionary<ConfigEntryBase, (object Value, float LastChange)> Pending = new();

        /// <summary>
        /// A built but hidden window counts as closed.
        /// </summary>
        internal static bool IsOpen => _root != null && _root.activeSelf;

        internal static void Open()
        {
            Menu menu = Menu.instance;
            // Nothing happens without a menu, before UiKit is ready, or after an earlier failure.
            if (menu == null || !UiKit.Ready || _broken) return;

            try
            {
                // Built on the first open only, and later opens reuse the same objects, so the
                // config entries are read once per build.
                if (_root == null) Build(menu.transform);
                // Moved to the end of the menu's children so it draws over the menu's other
                // children.
                _root.transform.SetAsLastSibling();
                _root.SetActive(true);
                // Runs on every open, so a change of screen size or window scale made while the
                // window was closed is picked up.
                FitToScreen();
                // ShowTab resets the scroll and description first, then RefreshRows fills the
                // controls from the current config.
                ShowTab(_currentTab);
                RefreshRows();
                ShowDescription(null);
                // The menu's settings reference points at the window while it is up; ReleaseMenu() gives it back.
                menu.m_settingsInstance = _root;
                // Cancels a release still queued by an earlier Close, so Tick does not clear the
                // reference that was just set.
                _releaseMenuFrame = -1;
            }
            catch (Exception ex)
            {
                // Any exception while building or showing disables the window for the session and
                // destroys the half-built root.
                _broken = true;
                Logger.Error($"Settings window failed to open; it stays off until the game restarts (the config file still works): {ex}");
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        internal static void Close()
        {
            if (!IsOpen) return;
            // A key capture in progress is cancelled before the window hides.
            if (KeyCapture.IsCapturing) KeyCapture.Cancel();
            UiKit.Deselect();
            // force: true writes every held slider value now, even one moved a moment ago, so a
            // change made just before closing still reaches the config.
            FlushPending(force: true);
            _root.SetActive(false);
            // Give the menu back a frame later, from Tick.
            _releaseMenuFrame = Time.frameCount;
        }

        /// <summary>Puts the menu's own reference back (see Open). Does not close the menu.</summary>
        private static void ReleaseMenu()
        {
            // Cleared first, so Tick does not call this again for the same Close.
            _releaseMenuFrame = -1;
            Menu menu = Menu.instance;
            // Clears the reference only if it still points at this window; if something else took
            // it after Open, that holder is left alone.
            if (menu != null && _root != null && menu.m_settingsInstance == _root) menu.m_settingsInstance = null;
        }

        /// <summary>The game closed the menu while the window was up.</summary>
        internal static void OnMenuHidden()
        {
            // Close queues a release for a later frame; ReleaseMenu then does it at once, because
            // the menu is already gone, and clears the queued one.
            Close();
            ReleaseMenu();
        }

        internal static void Tick()
        {
            // Runs whether or not the window is open, so a release queued by Close happens on the
            // first later frame.
            if (_releaseMenuFrame >= 0 && Time.frameCount > _releaseMenuFrame) ReleaseMenu();
            // While closed, Tick only watches for a request or the key that opens the window.
            if (!IsOpen)
            {
                TickOpening();
                return;
            }

            // Writes only slider values left alone for SliderRestSeconds; a value set at t = 10.0
            // is written on the first Tick at or after t = 10.35.
            FlushPending(force: false);

            // While KeyCapture.Tick returns true, Escape, the settings key and the periodic
            // refresh are all skipped for that frame.
            if (KeyCapture.Tick()) return;

            // The typing frame is recorded on each frame a text field has focus. Keys stay blocked
            // on that frame and the next one: typing on frame 100 blocks frames 100 and 101, so
            // the press that leaves the field does not also close the window.
            if (IsTyping()) _typingFrame = Time.frameCount;
            bool blocked = Time.frameCount - _typingFrame <= 1
                           || UnifiedPopup.IsVisible() || UnifiedPopup.WasVisibleThisFrame();
            // Escape closes only the window; the menu stays up, and its settings reference is
            // released a frame later.
            if (!blocked && ZInput.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // The settings key closes the window and hides the whole menu.
            if (!blocked && SettingsUIConfig.OpenSettingsKey.Value.IsDown())
            {
                Close();
                ReleaseMenu(); // before Hide
                if (Menu.instance != null) Menu.instance.Hide();
                return;
            }

            if (Time.unscaledTime >= _nextRefresh)
            {
                // Unscaled time keeps this half-second refresh running even when the game's time
                // scale is zero.
                _nextRefresh = Time.unscaledTime + 0.5f;
                RefreshRows();
            }
        }

        /// <summary>
        /// Opens the menu and the window when the settings key is pressed or an open was requested.
        /// </summary>
        private static void TickOpening()
        {
            // The request is consumed up front, so one that cannot be served now (no menu or no
            // player) is dropped, not kept.
            bool requested = _openRequested;
            _openRequested = false;
            Menu menu = Menu.instance;
            Player player = Player.m_localPlayer;
            if (menu == null || player == null || (!requested && !SettingsUIConfig.OpenSettingsKey.Value.IsDown())) return;

            // Menu already showing: only put the window back if nothing else holds the menu's settings reference.
            if (menu.m_root.gameObject.activeSelf)
            {
                // Menu already showing: the window returns only if the settings reference is free.
                if (menu.m_settingsInstance == null) Open();
                return;
            }

            // A key press only opens the menu when the player is free to take input and no piece selection or radial menu is up.
            if (!requested && (!player.TakeInput() || Hud.IsPieceSelectionVisible() || Hud.InRadial())) return;

            // The chat window is deactivated before the menu is shown.
            if (Console.IsVisible()) Console.instance.m_chatWindow.gameObject.SetActive(false);
            // The menu is shown first, then the window is opened over it.
            menu.Show();
            Open();
        }

        /// <summary>The menu's settings button was pressed.</summary>
        internal static void RequestOpen() => _openRequested = true;

        // A key typed into a text field must not close the window or the menu.
        private static int _typingFrame = -10;
        /// <summary>
        /// True only when the selected UI object has a TMP input field that has focus; a selected
        /// field without focus does not count.
        /// </summary>
        private static bool IsTyping()
        {
            GameObject go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField field = go != null ? go.GetComponent<TMP_InputField>() : null;
            return field != null && field.isFocused;
        }

        /// <summary>Asks before a setting (or a whole tab) gets reset.</summary>
        internal static void Confirm(string header, string text, Action yes)
        {
            // Each answer pops the popup before anything else. Yes runs its action between the pop
            // and the refresh, and both answers end with a refresh, so the controls show the
            // config as it now stands.
            UnifiedPopup.Push(new YesNoPopup(header, text,
                () => { UnifiedPopup.Pop(); yes(); RefreshRows(); },
                () => { UnifiedPopup.Pop(); RefreshRows(); }));
        }

        // --- writing values ------------------------------------------------

        /// <summary>Writes one config entry from the window and tells the <see cref="ConfigWatcher"/> to ignore the save.</summary>
        internal static void Write(ConfigEntryBase entry, object value)
        {
            // Dropping the held value first means a direct write is not later overwritten by an
            // older slider value.
            Pending.Remove(entry);
            // An equal value is skipped: no save and no ignore request for the watcher.
            // Equals(object, object) compares the boxed values by value.
            if (Equals(entry.BoxedValue, value)) return;
            // Must come before the assignment, because the assignment is what saves the file.
            ConfigWatcher.IgnoreOwnSave();
            entry.BoxedValue = value; // writes the file
        }

        /// <summary>Holds a slider's value until the slider has been left alone for a moment; see <see cref="SliderRestSeconds"/>.</summary>
        internal static void WriteLater(ConfigEntryBase entry, object value)
        {
            // Each move replaces the held value and restarts its timer, so a slider that keeps
            // moving keeps waiting until it stops.
            Pending[entry] = (value, Time.unscaledTime);
        }

        /// <summary>Whether a slider move of this setting has not reached the config file yet (so a refresh must not undo it).</summary>
        internal static bool HasPending(ConfigEntryBase entry) => Pending.ContainsKey(entry);

        private static void FlushPending(bool force)
        {
            if (Pending.Count == 0) return;
            float now = Time.unscaledTime;
            // ToList takes a copy because Write removes entries from Pending during the loop,
            // which would break enumeration of the dictionary itself.
            foreach (KeyValuePair<ConfigEntryBase, (object Value, float LastChange)> pending in Pending.ToList())
                if (force || now - pending.Value.LastChange >= SliderRestSeconds) Write(pending.Key, pending.Value.Value);
        }

        // --- refreshing ----------------------------------------------------

        private static void RefreshRows()
        {
            // Each row refreshes on its own: one row's exception is logged at debug level and the
            // rest still refresh.
            foreach (SettingRow row in Rows)
                try { row.Refresh(); }
                catch (Exception ex) { Logger.Debug($"Settings window: couldn't show {row.Def.Id}: {ex.Message}"); }
            // Null until the Server tab has been built.
            if (_serverStatus != null) _serverStatus.text = ServerStatus();
            if (_hovered != null) ShowDescription(_hovered);
        }

        private static string ServerStatus()
        {
            // Checked in order: no network instance, hosting (single player or not), a server with
            // no known plugin version, then the sync flag.
            if (ZNet.instance == null) return "Not in a world.";
            if (ZNet.instance.IsServer())
                return ZNet.IsSinglePlayer
                    ? "Single player: these come from the \"Server - ...\" sections of your own config file. Change them there."
                    : "You are hosting: these come from your own config file and apply to everyone who joins.";
            if (VersionCheck.ServerVersion == null) return "This server doesn't run VikingQoL, so the values from your own config file are used.";
            return ConfigSync.UsingServerValues
                ? "Set by the server for everyone. Only the server's config file can change them."
                : "The server lets everyone use their own config file, so these are your own values.";
        }

        // --- building ------------------------------------------------------

        private static void Build(Transform parent)
        {
            // Clears the shared lists and references so a build always starts empty.
            Tabs.Clear();
            Rows.Clear();
            Pending.Clear();
            _serverStatus = null;
            _hovered = null;

            RectTransform rootT = UiKit.Stretch(UiKit.Child(parent, "VikingQoL_Settings"));
            _root = rootT.gameObject;
            // Kept inactive while being built; Open activates it.
            _root.SetActive(false);

            _dim = UiKit.Stretch(UiKit.Child(rootT, "Dim"));
            // Full-screen darkening layer behind the panel; FitToScreen gives it its size.
            _dim.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.46f);

            // The panel is a 1000x726 design rescaled to the screen (FitToScreen). Anchored to the screen, not the dim: this runs while the dim still has its zero size.
            _panel = UiKit.Place(UiKit.Child(rootT, "Panel"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelWidth, PanelHeight));
            UiKit.Panel(_panel);

            TextMeshProUGUI title = UiKit.Text(UiKit.TopBand(UiKit.Child(_panel, "Title"), 14, 42), "VikingQoL", UiKit.Font.Title, 32, UiKit.Orange, TextAlignmentOptions.Center);
            title.overflowMode = TextOverflowModes.Overflow;

            RectTransform tabBar = UiKit.TopBand(UiKit.Child(_panel, "TabButtons"), 54, 46, 40);
            HorizontalLayoutGroup tabLayout = tabBar.gameObject.AddComponent<HorizontalLayoutGroup>();
            // The layout sizes the tab buttons to fill the bar between them.
            tabLayout.childControlWidth = tabLayout.childControlHeight = true;
            tabLayout.childForceExpandWidth = tabLayout.childForceExpandHeight = true;

            RectTransform content = UiKit.Stretch(UiKit.Child(_panel, "TabContent"), 40, 40, 96, 80);
            UiKit.Image(content, "panel_interior_bkg_128", UiKit.Hex(0x1A140F, 0.85f));

            UiKit.Separator(UiKit.TopBand(UiKit.Child(_panel, "HeaderLine"), 96, 4, 40));
            // The line sits 62 units above the content's bottom, just over the description box,
            // which spans 8 to 60 (8 + 52).
            RectTransform descLine = UiKit.Child(content, "DescriptionLine");
            descLine.anchorMin = new Vector2(0, 0); descLine.anchorMax = new Vector2(1, 0);
            descLine.pivot = new Vector2(0.5f, 0);
            descLine.anchoredPosition = new Vector2(0, 62);
            descLine.sizeDelta = new Vector2(-20, 4);
            UiKit.Separator(descLine);

            RectTransform desc = UiKit.Child(content, "Description");
            desc.anchorMin = new Vector2(0, 0); desc.anchorMax = new Vector2(1, 0);
            desc.pivot = new Vector2(0.5f, 0);
            desc.anchoredPosition = new Vector2(0, 8);
            desc.sizeDelta = new Vector2(-48, 52);
            _description = UiKit.Text(desc, HintText, UiKit.Font.Label, 15, UiKit.DimText, TextAlignmentOptions.MidlineLeft);
            _description.textWrappingMode = TextWrappingModes.Normal;
            // Auto-sizing between 11 and 15 points lets longer descriptions fit the 52-unit box.
            _description.enableAutoSizing = true;
            _description.fontSizeMin = 11f;
            _description.fontSizeMax = 15f;

            // The 68 units left at the bottom hold the description and its line.
            RectTransform pages = UiKit.Stretch(UiKit.Child(content, "Pages"), 4, 4, 4, 68);

            List<(ConfigEntryBase Entry, SettingLabels.Def Def)> entries = PersonalEntries();
            // Tabs follow the order of SettingLabels.Tabs, leaving out tabs with no entries; tabs
            // named only by entries are added after them in entry order. With map tabs A, B, C and
            // entries on C, A and X, the order is A, C, X.
            List<string> tabOrder = SettingLabels.Tabs.Where(t => entries.Any(e => e.Def.Tab == t)).ToList();
            foreach (var e in entries) if (!tabOrder.Contains(e.Def.Tab)) tabOrder.Add(e.Def.Tab); // tabs from outside the map still get a place
            for (int i = 0; i < tabOrder.Count; i++)
            {
                // Each iteration gets its own copy of the index, so each button's lambda opens its
                // own tab.
                int index = i;
                Tab tab = new() { Name = tabOrder[i] };
                UiKit.TabButton(UiKit.Child(tabBar, tab.Name), tab.Name, () => ShowTab(index), out tab.Selected);

                RectTransform area = UiKit.Stretch(UiKit.Child(pages, tab.Name));
                RectTransform list = UiKit.ScrollList(area, out WheelScrollRect scroll);
                tab.Page = area.gameObject;
                tab.Scroll = scroll;
                // Only this tab's entries go in, already sorted by PersonalEntries.
                FillPage(list, entries.Where(e => e.Def.Tab == tab.Name).ToList());
                Tabs.Add(tab);
            }
            // The Server tab is always added last, after the personal tabs, even if no entries are
            // synced.
            AddServerTab(tabBar, pages);

            UiKit.Text(UiKit.Place(UiKit.Child(_panel, "Version"), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(-44, -34), new Vector2(200, 24)), "Version " + Plugin.Version, UiKit.Font.Label, 14, UiKit.DimText, TextAlignmentOptions.MidlineRight);

            // Reset and Close sit 200 units left and right of the bottom centre.
            _resetButton = UiKit.Button(UiKit.Place(UiKit.Child(_panel, "Reset"), new Vector2(0.5f, 0), new Vector2(0.5f, 0.5f), new Vector2(-200, 44), new Vector2(180, 46)), "Reset this tab", 16, ResetTab);
            UiKit.Button(UiKit.Place(UiKit.Child(_panel, "Close"), new Vector2(0.5f, 0), new Vector2(0.5f, 0.5f), new Vector2(200, 44), new Vector2(180, 46)), "Close", 16, Close);

            Logger.Info($"Settings window built: {Rows.Count} settings on {Tabs.Count} tabs.");
        }

        /// <summary>Every personal setting the window can show, ordered by its place and label.</summary>
        private static List<(ConfigEntryBase Entry, SettingLabels.Def Def)> PersonalEntries()
        {
            List<(ConfigEntryBase Entry, SettingLabels.Def Def)> entries = new();
            foreach (var pair in ModConfig.File)
            {
                string section = pair.Key.Section;
                // Only "Personal - " sections whose entries SettingRow supports are shown; labels
                // are looked up with the prefix removed.
                if (!section.StartsWith("Personal - ", StringComparison.Ordinal) || !SettingRow.IsSupported(pair.Value)) continue;
                entries.Add((pair.Value, SettingLabels.Get(section.Substring("Personal - ".Length), pair.Key.Key)));
            }
            // Sorted by Order, then by label for equal Order.
            return entries.OrderBy(e => e.Def.Order).ThenBy(e => e.Def.Label).ToList();
        }

        private static void FillPage(RectTransform list, List<(ConfigEntryBase Entry, SettingLabels.Def Def)> entries)
        {
            // Groups keep the order of their first entry, and each group gets one header with all
            // its rows, even if the sort placed other groups between its entries.
            foreach (string group in entries.Select(e => e.Def.Group).Distinct())
            {
                AddHeader(list, group);
                foreach (var e in entries.Where(e => e.Def.Group == group))
                    AddRow(list, e.Def, area => SettingRow.Create(e.Entry, e.Def, area));
            }
        }

        private static void AddServerTab(RectTransform tabBar, RectTransform pages)
        {
            // Taken before the Add, so it equals this tab's position in Tabs.
            int index = Tabs.Count;
            Tab tab = new() { Name = "Server", IsServer = true };
            UiKit.TabButton(UiKit.Child(tabBar, tab.Name), tab.Name, () => ShowTab(index), out tab.Selected);

            RectTransform area = UiKit.Stretch(UiKit.Child(pages, tab.Name));
            RectTransform list = UiKit.ScrollList(area, out WheelScrollRect scroll);
            tab.Page = area.gameObject;
            tab.Scroll = scroll;

            // Status line first: this is the tab that explains who the values are for.
            RectTransform statusRow = UiKit.Child(list, "Status");
            var statusRowLayout = statusRow.gameObject.AddComponent<LayoutElement>();
            statusRowLayout.minHeight = statusRowLayout.preferredHeight = 44;
            _serverStatus = UiKit.Text(UiKit.Stretch(UiKit.Child(statusRow, "Text"), 12, 12, 4, 4), "", UiKit.Font.Label, 15, UiKit.Orange, TextAlignmentOptions.MidlineLeft);
            _serverStatus.textWrappingMode = TextWrappingModes.Normal;

            // Labels come from SettingLabels.GetServer, with the "Server - " prefix removed from
            // the section.
            var entries = ConfigSync.All
                .Select(e => (Synced: e, Def: SettingLabels.GetServer(SectionOf(e.LocalEntryBase.Definition.Section), e.LocalEntryBase.Definition.Key)))
                .ToList();
            foreach (string group in entries.Select(e => e.Def.Group).Distinct())
            {
                AddHeader(list, group);
                // Rows are sorted by Order only within a group; groups keep the order of their
                // first entry in ConfigSync.All.
                foreach (var e in entries.Where(e => e.Def.Group == group).OrderBy(e => e.Def.Order))
                    AddRow(list, e.Def, rowArea => new ServerRow(e.Synced, e.Def, rowArea));
            }

            Tabs.Add(tab);
        }

        /// <summary>
        /// Sections without the prefix are returned unchanged.
        /// </summary>
        private static string SectionOf(string section)
            => section.StartsWith("Server - ", StringComparison.Ordinal) ? section.Substring("Server - ".Length) : section;

        private static void ResetTab()
        {
            Tab tab = Tabs[_currentTab];
            if (tab.IsServer) return; // the server values are not changed from here
            Confirm("Reset settings", $"Put every setting on the {tab.Name} tab back to its default?", () =>
            {
                if (KeyCapture.IsCapturing) KeyCapture.Cancel();
                // Only rows whose tab matches and that are not ServerRow are reset. Write skips
                // values already at their default, and Confirm refreshes the rows afterwards.
                foreach (SettingRow row in Rows.Where(r => r.Def.Tab == tab.Name && r is not ServerRow))
                    Write(row.Entry, row.Entry.DefaultValue);
            });
        }

        private static void AddHeader(RectTransform list, string text)
        {
            RectTransform rowT = UiKit.Child(list, "Header " + text);
            var le = rowT.gameObject.AddComponent<LayoutElement>();
            // Header rows are 46 units high, with the label above a 3-unit line along the bottom.
            le.minHeight = le.preferredHeight = 46;
            UiKit.Text(UiKit.Stretch(UiKit.Child(rowT, "Label"), 8, 8, 10, 6), text, UiKit.Font.Title, 20, UiKit.Orange, TextAlignmentOptions.BottomLeft);
            RectTransform line = UiKit.Child(rowT, "Line");
            line.anchorMin = new Vector2(0, 0); line.anchorMax = new Vector2(1, 0);
            line.pivot = new Vector2(0.5f, 0);
            line.anchoredPosition = Vector2.zero;
            line.sizeDelta = new Vector2(0, 3);
            UiKit.Separator(line).color = new Color(1, 1, 1, 0.6f);
        }

        private static void AddRow(RectTransform list, SettingLabels.Def def, Func<RectTransform, SettingRow> create)
        {
            RectTransform rowT = UiKit.Child(list, def.Id);
            var le = rowT.gameObject.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = RowHeight;
            var highlight = rowT.gameObject.AddComponent<Image>();
            highlight.color = Color.clear; // the hover tint, see the hover callbacks below

            // The label stops 350 units short of the right edge. The 330-unit control sits 12
            // units in from the right (12 + 330 = 342), which leaves an 8-unit gap.
            UiKit.Text(UiKit.Stretch(UiKit.Child(rowT, "Label"), 12, 350, 0, 0), def.Label, UiKit.Font.Label, 16, UiKit.DescriptionText, TextAlignmentOptions.MidlineLeft);

            RectTransform control = UiKit.Child(rowT, "Control");
            control.anchorMin = new Vector2(1, 0); control.anchorMax = new Vector2(1, 1);
            control.pivot = new Vector2(1, 0.5f);
            control.anchoredPosition = new Vector2(-12, 0);
            control.sizeDelta = new Vector2(330, 0);

            // create builds the row's control inside this area; adding it to Rows lets refresh and
            // reset reach it.
            SettingRow row = create(control);
            Rows.Add(row);

            HoverCallback hover = rowT.gameObject.AddComponent<HoverCallback>();
            // Entering a row tints it and shows its description; leaving clears both.
            hover.Enter = () => { highlight.color = new Color(1f, 0.85f, 0.6f, 0.07f); ShowDescription(row); };
            hover.Exit = () => { highlight.color = Color.clear; ShowDescription(null); };
        }

        // --- tabs and description --------------------------------------------

        private static void ShowTab(int index)
        {
            // Does nothing before Build has added any tab.
            if (Tabs.Count == 0) return;
            // Out-of-range indexes are clamped; index 9 with 5 tabs shows tab 4.
            _currentTab = Mathf.Clamp(index, 0, Tabs.Count - 1);
            for (int i = 0; i < Tabs.Count; i++)
            {
                bool here = i == _currentTab;
                Tabs[i].Page.SetActive(here);
                Tabs[i].Selected.SetActive(here);
            }
            // Every time a tab is shown, including on reopen, its list scrolls back to the top.
            Tabs[_currentTab].Scroll.verticalNormalizedPosition = 1f;
            if (_resetButton != null)
            {
                bool reset = !Tabs[_currentTab].IsServer;
                _resetButton.interactable = reset;
                // The button text is greyed along with the button, since the Server tab cannot be
                // reset.
                _resetButton.GetComponentInChildren<TextMeshProUGUI>().color = reset ? UiKit.ButtonText : UiKit.DimText;
            }
            ShowDescription(null);
        }

        private static void ShowDescription(SettingRow row)
        {
            _hovered = row;
            // _hovered is set even before the description text exists.
            if (_description == null) return;
            _description.text = row != null ? row.Description : HintText;
            _description.color = row != null ? UiKit.DescriptionText : UiKit.DimText;
        }

        // --- scaling ---------------------------------------------------------

        private static void FitToScreen()
        {
            Canvas canvas = _root.GetComponentInParent<Canvas>();
            if (canvas == null) return;

            var screen = (RectTransform)canvas.rootCanvas.transform;
            Rect rect = screen.rect;
            Vector3 center = screen.TransformPoint(rect.center);
            // Ratio of the canvas's world scale to the root's, used to express the canvas size in
            // the root's local units. With a canvas at scale 1 and a root at 0.5, the dim gets
            // twice the rect size in local units, which is the screen size in world space.
            Vector3 screenScale = new(screen.lossyScale.x / _root.transform.lossyScale.x, screen.lossyScale.y / _root.transform.lossyScale.y, 1f);

            // Same footprint as the screen, anchored dead centre both places.
            _dim.anchorMin = _dim.anchorMax = new Vector2(0.5f, 0.5f);
            _dim.sizeDelta = new Vector2(rect.width * screenScale.x, rect.height * screenScale.y);
            _dim.position = center;
            _panel.position = center;

            // A user scale beyond what fits the screen is cut to what fits (a 20 px margin each side).
            float scale = Mathf.Min(UiKit.WindowScale, (rect.width - 40f) / PanelWidth, (rect.height - 40f) / PanelHeight);
            // A scale of zero or less, from a tiny canvas or a zero WindowScale, leaves the
            // panel's previous scale.
            if (scale > 0) _panel.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
