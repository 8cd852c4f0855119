/*
 * Holds the station settings, all assigned in Bind under the "Stations" section. The switches
 * bound through BindServer are SyncedEntry values, while the per-player options bound through
 * BindPersonal are ConfigEntry values. The fields stay null until Bind runs, so Bind must come
 * before any patch reads them.
 */
using BepInEx.Configuration;
using VikingQoL.Core;

namespace VikingQoL.Modules.Stations
{
    /// <summary>Settings for station conveniences.</summary>
    internal static class StationsConfig
    {
        /// <summary>
        /// Read by BulkAdd's Wanted gate, so the bulk add is off for every station when it is
        /// false.
        /// </summary>
        internal static SyncedEntry<bool> BulkAddEnabled;
        /// <summary>
        /// Limited to 0-25. Run caps the steps only when the value is positive, so 0 means as many
        /// as fit.
        /// </summary>
        internal static ConfigEntry<int> BulkAddMax;
        internal static SyncedEntry<bool> HoverTimersEnabled;
        internal static ConfigEntry<bool> ShowHoverTimers;
        /// <summary>
        /// Read together with StationTimers.Wanted by CreatureTimers only, so the other hover
        /// timers aren't affected.
        /// </summary>
        internal static ConfigEntry<bool> ShowCreatureTimers;
        /// <summary>
        /// Read by the kiln item-choice prefix, which returns to the game's own choice when it is
        /// false.
        /// </summary>
        internal static SyncedEntry<bool> KilnWoodOnly;

        internal static void Bind(ConfigFile file)
        {
            BulkAddEnabled = ModConfig.BindServer("Stations", "BulkAddEnabled", true,
                "Shift+E on a station's add button adds as many items as fit.");
            // The range rejects values outside 0 to 25, and the default 0 puts no cap on a bulk
            // add.
            BulkAddMax = ModConfig.BindPersonal("Stations", "BulkAddMax", 0,
                "The most items one Shift+E press adds (1-25). 0 (Max) = as many as fit.",
                new AcceptableValueRange<int>(0, 25));
            HoverTimersEnabled = ModConfig.BindServer("Stations", "HoverTimersEnabled", true,
                "Hovering a smelter, fermenter, cooking station, fire, animal, egg, beehive or sap collector shows how long it will run or take.");
            ShowHoverTimers = ModConfig.BindPersonal("Stations", "ShowHoverTimers", true,
                "Show how long things take when you hover a smelter, fire, oven, fermenter, animal, egg, beehive or sap collector.");
            ShowCreatureTimers = ModConfig.BindPersonal("Stations", "ShowCreatureTimers", true,
                "Show the timers for animals (taming, hunger, babies, growing up) and eggs. Turn off to hide only these.");
            KilnWoodOnly = ModConfig.BindServer("Stations", "KilnWoodOnly", true,
                "E and Shift+E on a charcoal kiln add only plain wood, never fine wood or core wood. You can still add those on purpose from the station's item menu or your hotbar.");
        }
    }
}
