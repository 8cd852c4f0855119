using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VikingQoL.Modules.Storage.Craft
{
    /// <summary>Makes Smelter, CookingStation, Fermenter and Fireplace work from nearby containers.</summary>
    [HarmonyPatch]
    internal static class StationsFromChests
    {
        /// <summary>Each station class and the methods that count its ingredients.</summary>
        private static readonly (Type Type, string[] Methods)[] Targets =
        {
            (typeof(Smelter), new[] { "OnAddOre", "OnAddFuel", "CanUseItems" }),
            (typeof(CookingStation), new[] { "OnAddFuelSwitch", "OnAddFoodSwitch", "OnInteract", "OnUseItem", "CanUseItems" }),
            (typeof(Fermenter), new[] { "Interact", "UseItem" }),
            (typeof(Fireplace), new[] { "Interact", "UseItem", "CanUseItems" }),
            // Dropping ammo in a turret, or feeding a shield generator.
            (typeof(Turret), new[] { "Interact", "UseItem", "CanUseItems" }),
            (typeof(ShieldGenerator), new[] { "OnAddFuel", "Interact", "UseItem", "CanUseItems" }),
            (typeof(Catapult), new[] { "OnLoadPointUse" }),
        };

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, methods) in Targets)
            {
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                    if (methods.Contains(method.Name) && !method.IsAbstract)
                        yield return method;
            }
        }

        /// <summary>The station whose method is running - needed to find the chests near it.</summary>
        internal static UnityEngine.Component Current { get; private set; }

        private static void Prefix(object __instance, out (bool Entered, UnityEngine.Component Previous) __state)
        {
            UnityEngine.Component station = __instance as UnityEngine.Component;
            __state = (station && CraftFromChests.Enter(station.transform.position, StorageConfig.StationRadius.Value), Current);
            Current = station;
        }

        private static void Finalizer((bool Entered, UnityEngine.Component Previous) __state)
        {
            Current = __state.Previous;
            CraftFromChests.Exit(__state.Entered);
        }

        /// <summary>True when the hovered object belongs to one of the stations patched here.</summary>
        internal static bool IsStation(GameObject hoverObject)
        {
            return hoverObject != null && Targets.Any(t => hoverObject.GetComponentInParent(t.Type) != null);
        }
    }

    /// <summary>Looks for the station's item in the player's inventory first, and only counts
    /// the nearby containers when nothing fitting is carried.</summary>
    [HarmonyPatch]
    internal static class StationItemChoice
    {
        /// <summary>Set while the original method runs again with the chests counted.</summary>
        private static bool _again;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(Smelter), typeof(CookingStation), typeof(Fermenter) })
                yield return AccessTools.Method(type, nameof(Smelter.FindCookableItem), new[] { typeof(Inventory) })
                    ?? throw new MissingMethodException(type.Name, nameof(Smelter.FindCookableItem));
        }

        [HarmonyPrefix]
        private static void Prefix(Inventory inventory, out bool __state)
        {
            __state = !_again && CraftFromChests.BeginInventoryOnly(inventory);
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, MethodBase __originalMethod, Inventory inventory, ref ItemDrop.ItemData __result, bool __state)
        {
            if (!__state) return;

            CraftFromChests.EndInventoryOnly();

            // Nothing in the inventory: count the chests this time.
            if (__result != null) return;
            _again = true;
            try { __result = (ItemDrop.ItemData)__originalMethod.Invoke(__instance, new object[] { inventory }); }
            finally { _again = false; }
        }

        [HarmonyFinalizer]
        private static void Finalizer(bool __state) { if (__state) CraftFromChests.EndInventoryOnly(); }
    }

    /// <summary>Builds the radial station menu from the inventory plus the nearby chests, so an
    /// item you don't carry shows up and is pulled from a chest when you pick it.</summary>
    [HarmonyPatch]
    internal static class StationRadialMenu
    {
        [HarmonyPatch(typeof(Valheim.UI.ItemGroupConfig), nameof(Valheim.UI.ItemGroupConfig.InitRadialConfig))]
        [HarmonyPrefix]
        private static bool InitRadialConfig(Valheim.UI.ItemGroupConfig __instance, Valheim.UI.RadialBase radial)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || !CraftFromChests.Active || !radial.IsHoverMenu || __instance.m_storedList != null
                    || __instance.m_customItemList.Count == 0 || __instance.m_customItemList[0] == "type"
                    || !StationsFromChests.IsStation(radial.HoverObject))
                    return true;

                List<Container> chests = NearbyChests.Find(radial.HoverObject.transform.position, StorageConfig.StationRadius.Value, true);
                Inventory inventory = player.GetInventory();

                // The items in the station's list you don't carry but a nearby chest has.
                List<ItemDrop.ItemData> extras = new List<ItemDrop.ItemData>();
                foreach (string name in __instance.m_customItemList)
                    if (!inventory.ContainsItemByName(name) && NearbyChests.Count(chests, name, -1, true) > 0)
                    {
                        ItemDrop.ItemData item = NearbyChests.FindItem(chests, name, -1, false);
                        if (item != null) extras.Add(item);
                    }
                if (extras.Count == 0) return true;

                List<Valheim.UI.RadialMenuElement> elements = new List<Valheim.UI.RadialMenuElement>();
                foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder()
                    .Where(i => __instance.m_customItemList.Contains(i.m_shared.m_name)))
                    __instance.AddElement(elements, item, radial, player, inventory);
                foreach (ItemDrop.ItemData item in extras)
                    __instance.AddElement(elements, item, radial, player, inventory);
                radial.ConstructRadial(elements);
                return false;
            }
            catch (Exception e)
            {
                Core.Log.Warn("Station item menu: falling back to vanilla (" + e.Message + ").");
                return true;
            }
        }
    }
}
