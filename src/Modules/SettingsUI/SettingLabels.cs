/*
 * Maps each config entry, named by a "section.key" id, to how the settings window shows it: its
 * tab, group, label, sort order and slider hints. The static constructor registers the local
 * settings with Tab and Group calls that set a cursor, and each following Add copies that cursor,
 * so the order of calls decides where a row lands. Add and Online number entries by how many their
 * dictionary already holds, which keeps registration order as sort order. Get and GetServer turn a
 * section and key back into a Def. When nothing is registered, the label is built from the key
 * itself, so an unnamed setting still gets a readable row.
 */
using System.Collections.Generic;
using System.Text;

namespace VikingQoL.Modules.SettingsUI
{
    /// <summary>
    /// What a setting is called and which tab it lives on.
    /// </summary>
    internal static class SettingLabels
    {
        internal const string General = "General";
        internal const string Server = "Server";

        /// <summary>
        /// Tab names in the order listed, with General last. Server is not in this list, and server
        /// rows get that tab only from GetServer.
        /// </summary>
        internal static readonly string[] Tabs = { "Storage", "Map", "Stations", "Building", "Base", General };

        /// <summary>
        /// Everything one row needs to draw itself. Add and With fill it for registered settings,
        /// while Get and GetServer build fresh ones for the rest.
        /// </summary>
        internal sealed class Def
        {
            /// <summary>
            /// The "section.key" form that Get and GetServer rebuild for lookups, such as
            /// "Map.ShowClock".
            /// </summary>
            public string Id;
            public string Tab;
            public string Group;
            public string Label;
            /// <summary>
            /// Registration index within its own dictionary. Get's fallback and unnamed server
            /// settings use int.MaxValue, which puts them after every registered one.
            /// </summary>
            public int Order;

            /// <summary>Text shown when the value is 0 (range sliders only).</summary>
            public string ZeroText;

            /// <summary>Enum values (for enum rows only): raw name -> what to show. Unmapped = raw.</summary>
            public Dictionary<string, string> Names;

            /// <summary>Greyed prompt shown while a text box is empty (text rows only).</summary>
            public string Placeholder;
            /// <summary>
            /// Slider step, in the setting's own units. SliderRow treats zero or a negative step as
            /// 1.
            /// </summary>
            public float Step = 1f;
            /// <summary>
            /// NaN means the slider keeps the entry's own lower bound. A number can only narrow
            /// that range, never widen it.
            /// </summary>
            public float UiMin = float.NaN;
            /// <summary>
            /// Same as UiMin, for the upper bound.
            /// </summary>
            public float UiMax = float.NaN;
            /// <summary>
            /// Appended straight after the number, so a unit that needs a gap carries its own
            /// leading space, such as " m" against "%".
            /// </summary>
            public string Unit = "";
        }

        /// <summary>
        /// Sets all five slider fields at once. Any argument left out resets that field to its
        /// default, so a call without zeroText sets ZeroText back to null. Example: With(def, 5,
        /// unit: "%") gives Step 5, no UI bounds and the "%" unit. Names and Placeholder are left
        /// alone.
        /// </summary>
        private static Def With(this Def def, float step = 1f,
            float uiMin = float.NaN, float uiMax = float.NaN, string unit = "", string zeroText = null)
        {
            def.Step = step;
            def.UiMin = uiMin;
            def.UiMax = uiMax;
            def.Unit = unit;
            def.ZeroText = zeroText;
            return def;
        }

        /// <summary>
        /// Registered local settings keyed by id. Adding the same id again replaces the earlier Def
        /// and does not raise Count.
        /// </summary>
        private static readonly Dictionary<string, Def> ById = new Dictionary<string, Def>();
        /// <summary>
        /// Server settings keep only a label, a unit and an order. Their tab and group come from
        /// GetServer, which groups them by config section.
        /// </summary>
        private static readonly Dictionary<string, (string Label, string Unit, int Order)> ServerNames =
            new Dictionary<string, (string, string, int)>();

        /// <summary>
        /// Returns the registered Def itself, so any change a caller makes to it is seen by every
        /// later lookup.
        /// </summary>
        internal static Def Get(string section, string key)
        {
            string id = section + "." + key;
            // Falls through when the id was never added. The fallback Def is built fresh on each
            // call and lands in General / "Other".
            if (ById.TryGetValue(id, out Def def))
                return def;

            // A setting from a module that forgot to name itself. Still shown instead of vanishing.
            return new Def { Id = id, Tab = General, Group = "Other", Label = SplitWords(key), Order = int.MaxValue };
        }

        /// <summary>
        /// Builds a new Def on every call, even for named settings. A server row is grouped by its
        /// raw section name, such as "Quick Stack". Example: ("Quick Stack", "Radius") gets the
        /// label "Quick stack range", the unit " m" and its registration index as Order.
        /// </summary>
        internal static Def GetServer(string section, string key)
        {
            string id = section + "." + key;
            Def def = new Def { Id = id, Tab = Server, Group = section, Label = SplitWords(key), Order = int.MaxValue };
            // Unnamed ids keep the SplitWords label, no unit and int.MaxValue as Order.
            if (ServerNames.TryGetValue(id, out var named))
            {
                def.Label = named.Label;
                def.Unit = named.Unit;
                def.Order = named.Order;
            }
            return def;
        }

        // "ShowPortalPins" -> "Show portal pins"
        private static string SplitWords(string key)
        {
            // The extra capacity of 8 leaves room for the spaces that get inserted.
            var sb = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // A space and a lower-case letter go in only where an upper-case letter follows a
                // non-upper one, so runs of capitals stay joined. Example: "KilnWoodOnly" becomes
                // "Kiln wood only", but "UIScale" stays "UIScale". The first character is never
                // changed.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1]))
                    sb.Append(' ').Append(char.ToLowerInvariant(c));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Convert.ToString gives an enum value's member name, which is then looked up in Names. A
        /// def without Names, or a value not in it, shows the raw name. Example: "Text" on
        /// ChestPeekStyle shows "Text list".
        /// </summary>
        internal static string EnumName(Def def, object value)
        {
            string name = System.Convert.ToString(value);
            return def.Names != null && def.Names.TryGetValue(name, out string shown) ? shown : name;
        }

        // ----- registration: subsequent calls assign tab and group -----

        private static string curTab;
        /// <summary>
        /// Together with curTab, this is the cursor that Add reads. It means something only while
        /// the static constructor runs.
        /// </summary>
        private static string curGroup;

        private static void Tab(string name) { curTab = name; }
        private static void Group(string name) { curGroup = name; }

        /// <summary>
        /// Copies the current tab and group, so a Tab or Group call must come before the Adds it
        /// covers. Order is the dictionary size before insertion, so the first Add gets 0.
        /// </summary>
        private static Def Add(string id, string label)
        {
            Def d = new Def { Id = id, Tab = curTab, Group = curGroup, Label = label, Order = ById.Count };
            ById[id] = d;
            return d;
        }

        /// <summary>
        /// Order is the number of server names already registered, giving them the order they are
        /// called in.
        /// </summary>
        internal static void Online(string id, string label, string unit = "")
        {
            ServerNames[id] = (label, unit, ServerNames.Count);
        }

        /// <summary>
        /// Runs once, before the class is first used. Within each tab and group, the order of the
        /// calls below is the Order each Def receives.
        /// </summary>
        static SettingLabels()
        {
            Tab("Storage");
            Group("Chests");
            Add("Chests.ShowChestPeek", "Show what's inside when hovering a chest");
            // Only "Text" is renamed. Every other value of this enum shows its raw member name.
            Add("Chests.ChestPeekStyle", "Chest contents style").Names =
                new Dictionary<string, string> { { "Text", "Text list" } };
            Add("Chests.ChestPeekItems", "Items shown on hover");
            // Step 5, with the entry's own range and a "%" unit.
            With(Add("Chests.ChestLabelSize", "Chest name size"), 5, unit: "%");
            Group("Crafting");
            Add("Options.ShowHaveCount", "Have / need counts when crafting");
            Add("Options.ShowHaveCountBuilding", "Have / need counts when building");
            Add("Options.ShowChestCountTooltip", "Tooltips show how many are in nearby chests");
            Add("Options.RecipeSortMode", "Recipe list order").Names =
                new Dictionary<string, string> { { "Original", "Game order" } };
            Group("Inventory buttons");
            Add("Buttons.ShowSortButton", "Sort button");
            Add("Buttons.ShowQuickStackButton", "Quick-stack button");
            Add("Buttons.ShowRestockButton", "Restock button");
            Add("Buttons.ShowCraftToggleButton", "Craft-from-chests on/off button");
            Add("Buttons.ShowRecipeSortButton", "Sort button in crafting windows");
            Add("Buttons.ShowChestSearch", "Search box beside chests");
            Add("Buttons.ShowRecipeSearch", "Search box in crafting windows");
            Add("Options.SortMode", "Sort order");
            Group("Restock");
            Add("Options.RestockEquippedAmmo", "Top up equipped arrows and bolts");
            // Step 10, with the range cut to 10..1000. The result is the intersection with the
            // entry's own range, so a narrower entry range still wins.
            With(Add("Options.RestockAmmoTarget", "Arrows / bolts to keep"), 10, 10, 1000);
            // Shown only while the text box is empty, as a hint to the "Name:amount" format.
            Add("Options.RestockItems", "Items to restock").Placeholder =
                "e.g. MeadHealthMinor:10, CookedMeat:20";
            Group("Locked slots");
            Add("Hotkeys.LockSlotMiddleClick", "Middle-click locks a slot");
            Add("Hotkeys.LockSlotHoldKey", "Hold this key and click to lock a slot");
            Group("Hotkeys");
            Add("Hotkeys.QuickStackKey", "Quick-stack");
            Add("Hotkeys.RestockKey", "Restock");
            Add("Hotkeys.ToggleCraftFromChestsKey", "Craft from chests on/off");
            Add("Hotkeys.SortKey", "Sort");

            Tab("Map");
            Group("Creature dots on the minimap");
            Add("Map.ShowEnemyMarkers", "Monsters (red)");
            Add("Map.ShowAnimalMarkers", "Animals (yellow)");
            Add("Map.ShowTamedMarkers", "Tamed creatures (green)");
            With(Add("Map.EnemyMarkerRange", "Range"), 5, unit: " m");
            Add("Map.EnemyMarkersOnLargeMap", "Also on the big map");
            Group("Portals");
            Add("Map.ShowPortalPins", "Show portal pins");
            Add("Map.PortalPinsOnlyExplored", "Only in areas you have explored");
            Group("Players");
            Add("Map.ShowPlayerColors", "Show player colors");
            Add("Map.MyColor", "My color");
            Group("Clock");
            Add("Map.ShowClock", "Show the clock under the minimap");
            Add("Map.Clock24Hour", "24-hour clock");
            Add("Map.ShowNightCountdown", "Show time until night / day");
            Group("Beacons and pings");
            Add("Map.ShowBeacons", "Show beacon beams");
            Add("Hotkeys.LookPingKey", "Look ping key");

            Tab("Stations");
            Group("Shift+E");
            // Zero shows as "Max" instead of "0". Because With resets the other fields, the step
            // is 1 and no unit is shown.
            With(Add("Stations.BulkAddMax", "Most items per Shift+E"), zeroText: "Max");
            Group("Hover timers");
            Add("Stations.ShowHoverTimers", "Show timers");
            Add("Stations.ShowCreatureTimers", "Show animal and egg timers");

            Tab("Building");
            Group("Build camera");
            Add("Building.BuildCameraKey", "Build camera key");
            // Only a unit is given, so the step is 1 and the range is the entry's own.
            With(Add("Building.BuildCameraSpeed", "Build camera speed"), unit: " m/s");

            Tab("Base");
            Group("Comfort");
            Add("Base.ShowComfortPanel", "Comfort panel while resting");
            Add("Base.ShowComfortOnHammerHover", "Hammer shows if furniture adds comfort");
            Group("Fires");
            Add("Base.ShowFireRange", "Hovering a fire shows its warmth range");

            // General is used as both the tab and the group name.
            Tab(General);
            Group(General);
            Add("General.OpenSettingsKey", "Open this window");
            Add("General.DebugLogging", "Extra details in the log (for bug reports)");

            // ----- the synced settings, shown in their own tab -----
            Online("Stacks.Enabled", "Bigger stacks");
            // "×" has no leading space, so 2 shows as "2×".
            Online("Stacks.StackMultiplier", "Stack size", "×");
            Online("Stacks.MaterialMultiplier", "Stack size: materials", "×");
            Online("Stacks.ConsumableMultiplier", "Stack size: food, potions, meads", "×");
            Online("Stacks.AmmoMultiplier", "Stack size: arrows, bolts", "×");
            Online("Stacks.TrophyMultiplier", "Stack size: trophies", "×");
            Online("Stacks.ItemOverrides", "Stack sizes for single items");
            Online("Stacks.ExcludedItems", "Items with normal stacks");
            Online("Shared Chests.Enabled", "Shared chests");
            Online("Shared Chests.ShareWorldChests", "Dungeon and world chests are shared too");
            Online("Shared Chests.ShareShipCargo", "Ship cargo is shared too");
            Online("Shared Chests.ShareCartCargo", "Cart cargo is shared too");
            Online("Shared Chests.ShowViewersInHoverText", "Hover shows who has a chest open");
            Online("Shared Chests.IgnorePersonalChestLock", "Everyone can open personal chests");
            Online("Shared Chests.IgnoreWardOnChests", "Wards don't lock chests");
            Online("Craft From Chests.Enabled", "Craft from chests");
            Online("Craft From Chests.CraftingRadius", "Range around crafting stations", " m");
            Online("Craft From Chests.BuildingRadius", "Range when building", " m");
            Online("Craft From Chests.StationRadius", "Range around smelters, fires, ...", " m");
            Online("Craft From Chests.InventoryFirst", "Use your inventory first");
            Online("Quick Stack.Enabled", "Quick stack");
            Online("Quick Stack.Radius", "Quick stack range", " m");
            Online("Quick Stack.LockedSlotsEnabled", "Locked slots");
            Online("Quick Stack.LockedChestSlotsEnabled", "Shared chest slot locks");
            Online("Sort.Enabled", "Sort buttons");
            Online("Restock.Enabled", "Restock");
            Online("Restock.Radius", "Restock range", " m");
            Online("Difficulty.WeightMultiplier", "Item weight", "×");
            Online("Chests.ChestPeekEnabled", "Chest contents on hover");
            Online("Chests.ChestLabelsEnabled", "Chest names and colors");
            Online("Stations.BulkAddEnabled", "Shift+E fills stations");
            Online("Stations.HoverTimersEnabled", "Hover timers");
            Online("Stations.KilnWoodOnly", "Kiln takes only plain wood");
            Online("Building.BuildReachEnabled", "Longer build reach");
            Online("Building.BuildReach", "Build reach", " m");
            Online("Building.BuildCameraEnabled", "Build camera");
            Online("Building.BuildCameraRange", "Build camera range", " m");
            Online("Building.BuildCameraRequireWorkbench", "Build camera needs a workbench");
            Online("Base.ComfortRange", "Comfort range", " m");
            Online("Base.FireRangePercent", "Fire warmth range", "%");
            Online("Base.ExtensionRangePercent", "Station extension range", "%");
            Online("Map.AllowEnemyMarkers", "Creature dots allowed");
            Online("Map.EnemyMarkerMaxRange", "Creature dots: longest range", " m");
            Online("Map.PortalPinsEnabled", "Portal pins");
            Online("Map.PlayerColorsEnabled", "Player colors");
            Online("Map.ClockEnabled", "Clock");
            Online("Map.BeaconsEnabled", "Beacons");
            Online("Map.LookPingEnabled", "Look pings");
            Online("Map.LookPingDuration", "Look ping lasts", " s");
        }
    }
}
