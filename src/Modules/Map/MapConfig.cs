/*
 * Declares the map module's settings and binds them into the one config file through ModConfig.
 * Server entries are SyncedEntry values whose Value is the server's while it sends one, else this
 * machine's. Personal entries are plain ConfigEntry values that stay local. EnemyMarkers and
 * LookPing act only when the server's switch and the player's own setting both allow it. Bind
 * reads ModConfig.File, so it runs after ModConfig.Init, and FinishBinding's single save writes
 * every entry bound here.
 */
using BepInEx.Configuration;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map
{
    /// <summary>Settings for the map: creature dots, portal pins, player colours, clock, beacons and pings.</summary>
    internal static class MapConfig
    {
        // What a server allows is server-owned; what each player wants to see is personal.
        internal static SyncedEntry<bool> AllowEnemyMarkers;
        /// <summary>
        /// Upper bound for the dot range: EnemyMarkers.Tick uses the smaller of this and the
        /// player's EnemyMarkerRange, so with 150 wanted and 100 allowed, dots reach 100 m.
        /// </summary>
        internal static SyncedEntry<int> EnemyMarkerMaxRange;
        internal static SyncedEntry<bool> PortalPinsEnabled;
        internal static SyncedEntry<bool> PlayerColorsEnabled;
        internal static SyncedEntry<bool> ClockEnabled;
        internal static SyncedEntry<bool> BeaconsEnabled;
        internal static SyncedEntry<bool> LookPingEnabled;
        internal static SyncedEntry<float> LookPingDuration;

        /// <summary>
        /// Read by EnemyMarkers.TryGetColor, which checks tamed first, then the AnimalsVeg faction,
        /// and treats every other creature as a monster, so a tamed animal follows
        /// ShowTamedMarkers.
        /// </summary>
        internal static ConfigEntry<bool> ShowEnemyMarkers;
        internal static ConfigEntry<bool> ShowAnimalMarkers;
        internal static ConfigEntry<bool> ShowTamedMarkers;
        internal static ConfigEntry<int> EnemyMarkerRange;
        /// <summary>
        /// Off: while the large map is open no dots are wanted, so the next tick removes the
        /// existing ones.
        /// </summary>
        internal static ConfigEntry<bool> EnemyMarkersOnLargeMap;
        internal static ConfigEntry<bool> ShowPortalPins;
        internal static ConfigEntry<bool> PortalPinsOnlyExplored;
        internal static ConfigEntry<bool> ShowPlayerColors;
        internal static ConfigEntry<string> MyColor;
        internal static ConfigEntry<bool> ShowClock;
        internal static ConfigEntry<bool> Clock24Hour;
        internal static ConfigEntry<bool> ShowNightCountdown;
        internal static ConfigEntry<bool> ShowBeacons;
        /// <summary>
        /// LookPing.Tick checks this key with IsDown, together with LookPingEnabled, a player that
        /// takes input and not being in build mode.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> LookPingKey;

        internal static void Bind(ConfigFile file)
        {
            // The same range object serves both entries, so personal and server values alike are
            // clamped to 10–200 m.
            var range = new AcceptableValueRange<int>(10, 200);

            // Each server entry goes in section "Server - Map" and is synced under the id
            // "Map.<key>", for example Map.AllowEnemyMarkers.
            AllowEnemyMarkers = ModConfig.BindServer("Map", "AllowEnemyMarkers", true,
                "Players may show creatures near them as dots on the minimap.");
            EnemyMarkerMaxRange = ModConfig.BindServer("Map", "EnemyMarkerMaxRange", 100,
                "The farthest a creature can be from a player and still show as a dot, in meters.", range);
            PortalPinsEnabled = ModConfig.BindServer("Map", "PortalPinsEnabled", true,
                "Every portal shows on the map as a pin named by its tag.");
            PlayerColorsEnabled = ModConfig.BindServer("Map", "PlayerColorsEnabled", true,
                "Each player's map marker has that player's own color.");
            ClockEnabled = ModConfig.BindServer("Map", "ClockEnabled", true,
                "A clock with the day and the time under the minimap.");
            BeaconsEnabled = ModConfig.BindServer("Map", "BeaconsEnabled", true,
                "Middle-click on the map puts down your beacon, which everyone sees as a beam, instead of a ping.");
            LookPingEnabled = ModConfig.BindServer("Map", "LookPingEnabled", true,
                "The look ping key pings the spot under your crosshair for everyone, like a ping on the map.");
            // ApplyServerValue clamps a server value outside 2–60, so 120 from the server applies
            // as 60 seconds.
            LookPingDuration = ModConfig.BindServer("Map", "LookPingDuration", 8f,
                "How long a look ping stays on the map, in seconds.", new AcceptableValueRange<float>(2f, 60f));

            ShowEnemyMarkers = ModConfig.BindPersonal("Map", "ShowEnemyMarkers", true, "Monsters near you show as red dots on the minimap.");
            ShowAnimalMarkers = ModConfig.BindPersonal("Map", "ShowAnimalMarkers", true, "Animals near you show as yellow dots on the minimap.");
            ShowTamedMarkers = ModConfig.BindPersonal("Map", "ShowTamedMarkers", true, "Tamed creatures near you show as green dots on the minimap.");
            EnemyMarkerRange = ModConfig.BindPersonal("Map", "EnemyMarkerRange", 50,
                "How far from you creatures show as dots, in meters. The server's EnemyMarkerMaxRange is the most.", range);
            EnemyMarkersOnLargeMap = ModConfig.BindPersonal("Map", "EnemyMarkersOnLargeMap", false, "Creature dots show on the big map too.");
            ShowPortalPins = ModConfig.BindPersonal("Map", "ShowPortalPins", true, "Show portal pins on the map.");
            PortalPinsOnlyExplored = ModConfig.BindPersonal("Map", "PortalPinsOnlyExplored", true,
                "Portal pins show only in areas you have explored.");
            ShowPlayerColors = ModConfig.BindPersonal("Map", "ShowPlayerColors", true, "Show each player's marker in their color.");
            MyColor = ModConfig.BindPersonal("Map", "MyColor", "auto",
                "Your color on the map: a palette name, #RRGGBB, or auto (picked from your name).");
            ShowClock = ModConfig.BindPersonal("Map", "ShowClock", true, "Show the clock under the minimap.");
            Clock24Hour = ModConfig.BindPersonal("Map", "Clock24Hour", false, "24-hour clock. Off = 12-hour with AM/PM.");
            ShowNightCountdown = ModConfig.BindPersonal("Map", "ShowNightCountdown", true, "Show the time until night / day beside the clock.");
            ShowBeacons = ModConfig.BindPersonal("Map", "ShowBeacons", true, "Show beacons as beams with their owner's name and distance.");
            // The Hotkeys section becomes "Personal - Hotkeys", so the key stays on this machine.
            LookPingKey = ModConfig.BindPersonal("Hotkeys", "LookPingKey", new KeyboardShortcut(KeyCode.Mouse2),
                "Pings the spot under your crosshair. Default: middle mouse. Empty = off.");
        }
    }
}
