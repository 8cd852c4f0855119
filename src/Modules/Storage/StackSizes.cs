/*
 * Raises the maximum stack size of item prefabs from the settings and keeps items already in play
 * in step. Apply runs as a late postfix on ObjectDB.Awake and CopyOtherDB. After that, a settings
 * change only sets a dirty flag, and Tick, called each frame from the plugin's Update, clears it
 * and reapplies with a live refresh. Each prefab's original max is stored on first sight, so every
 * apply multiplies that original and not an already enlarged value. The applied max is also stored
 * by shared item name, so RefreshLiveItems can copy it onto dropped piles, the local player's
 * inventory and loaded containers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage
{
    /// <summary>
    /// Bigger item stacks.
    /// </summary>
    [HarmonyPatch]
    internal static class StackSizes
    {
        /// <summary>
        /// Upper bound for every computed max: Compute clamps both overrides and multiplied values
        /// to it.
        /// </summary>
        internal const int SaveFormatLimit = 65535;

        // Prefab name -> vanilla max, remembered the first time the prefab is seen.
        private static readonly Dictionary<string, int> VanillaByPrefab = new Dictionary<string, int>(StringComparer.Ordinal);
        // Shared name -> applied max, used to resync live items.
        private static readonly Dictionary<string, int> MaxBySharedName = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Set by the settings handlers and cleared only by Tick once ObjectDB exists, so a change
        /// made before the database exists stays pending.
        /// </summary>
        private static bool _dirty;

        // A settings change only marks the sizes dirty; the next Tick applies them.
        internal static void Init()
        {
            // One delegate is shared by all eight settings, so several changes in the same frame
            // still lead to a single reapply.
            Action mark = () => _dirty = true;
            StorageConfig.StacksEnabled.Changed += mark;
            StorageConfig.StackMultiplier.Changed += mark;
            StorageConfig.MaterialMultiplier.Changed += mark;
            StorageConfig.ConsumableMultiplier.Changed += mark;
            StorageConfig.AmmoMultiplier.Changed += mark;
            StorageConfig.TrophyMultiplier.Changed += mark;
            StorageConfig.ItemOverrides.Changed += mark;
            StorageConfig.ExcludedItems.Changed += mark;
        }

        internal static void Tick()
        {
            // While ObjectDB.instance is null the flag stays set, so the change is applied on the
            // first tick after the database exists.
            if (!_dirty || ObjectDB.instance == null)
                return;
            _dirty = false;
            // Only this path refreshes live items; the ObjectDB patches apply with refresh off.
            Apply(ObjectDB.instance, refreshLiveItems: true);
        }

        // Priority.Last so other mods' postfixes on ObjectDB.Awake have run before this.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ObjectDBAwake(ObjectDB __instance) => Apply(__instance, refreshLiveItems: false);

        // Same ordering as the Awake patch above.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ObjectDBCopy(ObjectDB __instance) => Apply(__instance, refreshLiveItems: false);

        // Writes the computed max into each prefab's shared item data, and optionally resyncs
        // items already in the world and in inventories.
        internal static void Apply(ObjectDB db, bool refreshLiveItems)
        {
            if (db.m_items.Count == 0)
                return; // too early, a later Awake/CopyOtherDB re-runs this

            // Parsed once per Apply. Override and exclusion lookups ignore case, while the two
            // caches use ordinal keys.
            var overrides = ParseOverrides(StorageConfig.ItemOverrides.Value);
            var excluded = ParseNames(StorageConfig.ExcludedItems.Value);

            int changed = 0;
            foreach (var item in db.m_items)
            {
                // Skips entries that are destroyed Unity objects or that have no ItemDrop.
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;

                var shared = drop.m_itemData.m_shared;
                // The first sighting stores the current max as vanilla and later applies reuse it.
                // Example: vanilla 50 with multiplier 2 gives 100, and a second apply gives 100
                // again, not 200.
                if (!VanillaByPrefab.TryGetValue(item.name, out int vanilla))
                    VanillaByPrefab[item.name] = vanilla = shared.m_maxStackSize;
                int max = Compute(item.name, shared.m_itemType, vanilla, overrides, excluded);

                shared.m_maxStackSize = max;
                // Keyed by shared name, not prefab name; if two prefabs share a name, the last one
                // in db.m_items wins.
                MaxBySharedName[shared.m_name] = max;
                // Counts only enlarged items, so an override below vanilla is written but not
                // counted.
                if (max > vanilla) changed++;
            }

            if (refreshLiveItems)
                RefreshLiveItems();

            Log.Info(StorageConfig.StacksEnabled.Value
                ? $"Stack sizes applied: {changed} items enlarged (multiplier {StorageConfig.StackMultiplier.Value}x)."
                : "Stack sizes: feature disabled, vanilla sizes in use.");
        }

        /// <summary>
        /// Overrides first, then the category multiplier, then StackMultiplier as a fallback,
        /// capped at the save format. Items that don't stack stay at 1.
        /// </summary>
        internal static int Compute(string prefabName, ItemDrop.ItemData.ItemType type, int vanilla,
            Dictionary<string, int> overrides, HashSet<string> excluded)
        {
            // A max of 1 or less returns before any setting is read, so not even an override makes
            // such an item stack.
            if (vanilla <= 1)
                return vanilla;
            if (!StorageConfig.StacksEnabled.Value || excluded.Contains(prefabName))
                return vanilla;
            // An override beats every multiplier and is clamped to 1..SaveFormatLimit; Wood:1000
            // gives 1000 whatever the vanilla size.
            if (overrides.TryGetValue(prefabName, out int fixedValue))
                return Mathf.Clamp(fixedValue, 1, SaveFormatLimit);

            // A category value of zero or less falls back to StackMultiplier. Example: a Material
            // with vanilla 50, MaterialMultiplier 0 and StackMultiplier 3 gives 150.
            int multiplier = CategoryMultiplier(type);
            if (multiplier <= 0)
                multiplier = StorageConfig.StackMultiplier.Value;
            // Multiplying as long keeps large products from overflowing int before the cap:
            // vanilla 100 times 1000 is 100000, which is capped to 65535.
            return (int)Math.Min((long)vanilla * multiplier, SaveFormatLimit);
        }

        private static int CategoryMultiplier(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Material: return StorageConfig.MaterialMultiplier.Value;
                case ItemDrop.ItemData.ItemType.Consumable: return StorageConfig.ConsumableMultiplier.Value;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return StorageConfig.AmmoMultiplier.Value;
                case ItemDrop.ItemData.ItemType.Trophy: return StorageConfig.TrophyMultiplier.Value;
                // Returning 0 sends Compute to the StackMultiplier fallback.
                default: return 0; // Tool/Object/etc, no category
            }
        }

        private static void RefreshLiveItems()
        {
            // Dropped piles in the world.
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop) Refresh(drop.m_itemData);
            }

            if (Player.m_localPlayer)
                RefreshInventory(Player.m_localPlayer.GetInventory());

            // Covers only Container objects loaded in the scene; FindObjectsSortMode.None skips
            // sorting.
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                RefreshInventory(container.GetInventory());

            // Hotkey bar draws off its own cache, so reset it to force a redraw.
            foreach (var bar in UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None))
            {
                foreach (var element in bar.m_elements)
                    element.m_stackText = -1;
            }
        }

        private static void RefreshInventory(Inventory inventory)
        {
            if (inventory == null)
                return;
            foreach (var item in inventory.GetAllItems())
                Refresh(item);
        }

        /// <summary>Resync an item's shared max from the applied value for its shared name.</summary>
        private static void Refresh(ItemDrop.ItemData item)
        {
            // Items whose shared name never went through Apply keep their current max.
            if (item?.m_shared != null && MaxBySharedName.TryGetValue(item.m_shared.m_name, out int max))
                item.m_shared.m_maxStackSize = max;
        }

        // For logging only.
        internal static bool TryDescribe(string prefabName, out string description)
        {
            description = null;
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;

            int current = drop.m_itemData.m_shared.m_maxStackSize;
            // A prefab not yet seen by Apply reports its current max as vanilla too.
            int vanilla = VanillaByPrefab.TryGetValue(prefab.name, out var v) ? v : current;
            description = $"{prefab.name}: max stack {current} (vanilla {vanilla}, type {drop.m_itemData.m_shared.m_itemType})";
            return true;
        }

        private static Dictionary<string, int> ParseOverrides(string text)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Split(text))
            {
                // "Wood:1000" splits into two parts and is kept. "Wood:10:5", a non-number, or an
                // amount of zero or less is warned about and skipped. A later duplicate name
                // replaces an earlier one.
                var parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0)
                    result[parts[0].Trim()] = amount;
                else
                    Log.Warn($"Stacks.ItemOverrides: ignoring '{pair}' (expected Name:Amount, e.g. Wood:1000).");
            }
            return result;
        }

        private static HashSet<string> ParseNames(string text)
            => new HashSet<string>(Split(text), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Yields trimmed, non-empty comma-separated parts: "a, ,b" gives a and b, and null or
        /// whitespace gives nothing.
        /// </summary>
        private static IEnumerable<string> Split(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;
            foreach (var part in text.Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0)
                    yield return name;
            }
        }
    }
}
