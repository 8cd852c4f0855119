/*
 * Runs the storage hotkeys through TickHotkeys, which does nothing while a search box, chat,
 * console, text input, menu or split dialog has input. The sort key goes to the open chest when
 * the inventory is shown, and to the player otherwise. Quick-stack and restock collect nearby
 * chests, build temporary inventories or per-chest take plans, and pass them to ContainerService.
 * Its callbacks finish the work later and report with a centre-screen message. A separate Harmony
 * class scales the local player's total weight and adds nearby-chest counts and LockedSlots' line
 * to item tooltips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;
using VikingQoL.Modules.Storage.Craft;
using VikingQoL.Modules.Storage.Shared;

namespace VikingQoL.Modules.Storage.Extras;

    // Inventory hotkeys: sort the player or the open chest, quick-stack into nearby chests that
    // already hold an item, restock from nearby chests, and toggle crafting from chests.
    internal static class StorageExtras
    {
        /// <summary>
        /// Set the first time a hotkey throws. Nothing in this file clears it, so TickHotkeys stays
        /// inert from then on.
        /// </summary>
        private static bool _hotkeysBroken;

    // ---- inventory extras ----------------------------------------------------------------------

    private static Player? LocalPlayer => Player.m_localPlayer;
    private static void Message(string text) => LocalPlayer?.Message(MessageHud.MessageType.Center, text, 0, null);

    internal static void SortPlayer()
    {
        if (!StorageConfig.SortEnabled.Value || LocalPlayer == null) return;
        InventorySorter.Sort(LocalPlayer!.GetInventory(), StorageConfig.CurrentSortMode.Value, 1, LockedSlots.IsLocked);
    }

    // Owned chests sort their own inventory; foreign shared chests use the authoritative sort RPC.
    internal static void SortChest(Container? chest)
    {
        // A chest whose network view is invalid is ignored, whichever branch would have handled
        // it.
        if (!StorageConfig.SortEnabled.Value || chest == null || !chest.m_nview.IsValid()) return;
        var mode = StorageConfig.CurrentSortMode.Value;
        if (chest.IsOwner())
        {
            InventorySorter.Sort(chest.GetInventory(), mode, 0, p => ChestLocks.IsLocked(chest, p));
            return;
        }
        // A chest the player doesn't own is sorted only when ChestRules marks it shared and
        // ContainerService is idle. In every other case the key does nothing and shows no message.
        if (ChestRules.IsShared(chest) && !ContainerService.Busy)
            ContainerService.Sort(chest, mode, (status, _) =>
            {
                // Only a failed status is reported. A successful sort stays silent.
                if (status != OpStatus.Ok) Message("The chest didn't respond, try again.");
            });
    }

    internal static void CycleSortMode() => StorageConfig.CurrentSortMode.Value = InventorySorter.Next(StorageConfig.CurrentSortMode.Value);

    internal static void ToggleCraftFromChests()
    {
        CraftFromChests.PlayerDisabled = !CraftFromChests.PlayerDisabled;
        Message(CraftFromChests.PlayerDisabled ? "Crafting from chests: OFF" : "Crafting from chests: ON");
    }

    // ---- quick-stack ---------------------------------------------------------------------------

    internal static void QuickStack()
    {
        var player = LocalPlayer;
        if (!StorageConfig.QuickStackEnabled.Value || player == null) return;
        var chests = NearbyChests.Find(player!.transform.position, StorageConfig.QuickStackRadius.Value)
            .Where(c => c != null).ToList();
        var playerInventory = player!.GetInventory();
        var candidates = ContainerService.NewTemp();
        foreach (var item in playerInventory.GetAllItems().ToList())
        {
            // Items in the top row (y == 0), which is the hotbar, are never quick-stacked.
            if (item.m_gridPos.y == 0) continue;
            if (player!.IsItemEquiped(item) || item.m_shared.m_questItem || LockedSlots.IsLocked(item)) continue;
            // An item becomes a candidate only if some nearby chest already holds an item of the
            // same name. It is moved into the temporary inventory at its own grid coordinates, so
            // leftovers can later aim for the same cell.
            if (chests.Any(c => c.GetInventory().ContainsItemByName(item.m_shared.m_name)))
                candidates.MoveItemToThis(playerInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
        }
        // This is a total of stack sizes, not of item entries. For example, three stacks of 50
        // give 150, which also becomes the baseline for the final "moved" count.
        var wanted = candidates.CountItems(null, -1, false);
        if (wanted == 0) { Message("Nothing to quick-stack nearby."); return; }

        QuickStackInto(chests, 0, candidates, wanted, 0);
    }

    // Offer the candidates to one chest at a time; each chest only gets the items it already holds,
    // and what it can't take goes on to the next. Whatever is left at the end returns to the player.
    private static void QuickStackInto(List<Container> chests, int index, Inventory items, int total, int chestsUsed)
    {
        // The recursion ends when every candidate is placed or every chest has been tried. For
        // example, with total 150 and 30 units left, the message reports 120 moved and the 30 go
        // back to the player.
        if (items.NrOfItems() == 0 || index >= chests.Count)
        {
            var moved = total - items.CountItems(null, -1, false);
            ChestActions.ReturnToPlayer(null, items);
            Message(moved > 0
                ? $"Quick-stacked {moved} item(s) into {chestsUsed} chest(s)."
                : "Nearby chests are full.");
            return;
        }
        var chest = chests[index];
        var matching = ContainerService.NewTemp();
        // A null or invalid chest collects no matches, so it is skipped without sending anything.
        if (chest != null && chest.m_nview.IsValid())
            foreach (var item in items.GetAllItems().ToList())
                if (chest.GetInventory().ContainsItemByName(item.m_shared.m_name))
                    matching.MoveItemToThis(items, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
        if (matching.NrOfItems() == 0)
        {
            QuickStackInto(chests, index + 1, items, total, chestsUsed);
            return;
        }
        var sent = matching.CountItems(null, -1, false);          // the whole group goes, not a sample
        ContainerService.StackInto(chest, matching, (status, leftovers) =>
        {
            // A chest counts as used when it took at least one unit. If it sent 100 and all 100
            // came back, it is not counted. Only the leftovers decide this; the status is not
            // read.
            var used = leftovers.CountItems(null, -1, false) < sent;
            foreach (var item in leftovers.GetAllItems().ToList())  // back where they were
            {
                items.MoveItemToThis(leftovers, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
                // If the original cell is taken, put the item anywhere free rather than losing it
                // with the temporary inventory.
                if (leftovers.ContainsItem(item)) items.MoveItemToThis(leftovers, item);
            }
            // The next chest is started from inside this callback. Chests are therefore handled
            // strictly one after another, and each sees only what the earlier ones couldn't take.
            QuickStackInto(chests, index + 1, items, total, chestsUsed + (used ? 1 : 0));
        });
    }

    // ---- restock -------------------------------------------------------------------------------

    internal static void Restock()
    {
        var player = LocalPlayer;
        if (!StorageConfig.RestockEnabled.Value || player == null) return;
        // Keys are item shared names, matching what ParseRestockList returns and what CountItems
        // and NearbyChests.Plan are given.
        var wanted = new Dictionary<string, int>();
        if (StorageConfig.RestockEquippedAmmo.Value && player!.GetAmmoItem() is { } ammo)
            wanted[ammo.m_shared.m_name] = StorageConfig.RestockAmmoTarget.Value;
        foreach (var kv in ParseRestockList(StorageConfig.RestockItems.Value))
            wanted[kv.Key] = kv.Value;                              // list entries win a clash
        if (wanted.Count == 0) { Message("Nothing to restock: equip ammo, or add items to your restock list (Esc, then VikingQoL)."); return; }

        var chests = NearbyChests.Find(player!.transform.position, StorageConfig.RestockRadius.Value);
        var playerInventory = player!.GetInventory();
        var plan = new Dictionary<Container, List<TakeItem>>();
        foreach (var kv in wanted)
        {
            // Only the shortfall is planned. With a target of 100 and 40 held, 60 are planned; at
            // or above the target nothing is.
            var missing = kv.Value - playerInventory.CountItems(kv.Key, -1, false);
            if (missing > 0) NearbyChests.Plan(chests, kv.Key, missing, plan);
        }
        if (plan.Count == 0) { Message("Nothing to restock nearby."); return; }

        // Each Take callback adds its units and counts down. The summary appears with the callback
        // that brings the count to zero. The status is not checked, so a failed take adds whatever
        // the taken inventory holds.
        var outstanding = plan.Count;
        var received = 0;
        foreach (var pair in plan)
        {
            var chest = pair.Key;
            ContainerService.Take(chest, pair.Value, (status, taken) =>
            {
                received += taken.CountItems(null, -1, false);
                ChestActions.GiveToPlayer(chest, taken);
                if (--outstanding == 0) Message(received > 0 ? $"Restocked {received} item(s)." : "Nothing to restock nearby.");
            }, true);
        }
    }

    // ---- config parsing ------------------------------------------------------------------------

        // "Name:Amount, Name:Amount" -> localized item name -> target amount. Unknown or malformed
        // entries are returned in problems when given, otherwise logged.
        internal static Dictionary<string, int> ParseRestockList(string? text, List<string>? problems = null)
    {
        var result = new Dictionary<string, int>();
        // With no ObjectDB loaded, names can't be resolved, so the list yields nothing rather than
        // partial results.
        if (string.IsNullOrWhiteSpace(text) || ObjectDB.instance == null) return result;
        foreach (var raw in text.Split(','))
        {
            // Entries need exactly one colon and a positive amount. "Wood:50" passes, while
            // "Wood", "Wood:0" and "Wood:5:1" are rejected. Blank entries, such as those after a
            // trailing comma, are skipped without a report.
            var parts = raw.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out var amount) || amount <= 0)
            { if (raw.Trim().Length > 0) { if (problems != null) problems.Add(raw.Trim()); else Log.Warn($"RestockItems: ignoring '{raw.Trim()}' (expected Name:Amount)."); } continue; }
            // The left side is looked up as a prefab name. The result is then keyed by that item's
            // shared name, so it compares directly with inventory counts.
            var prefab = ObjectDB.instance.GetItemPrefab(parts[0].Trim());
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) { if (problems != null) problems.Add(parts[0].Trim()); else Log.Warn($"RestockItems: unknown item '{parts[0].Trim()}'."); continue; }
            // If two entries resolve to the same item, the later amount overwrites the earlier
            // one.
            result[item.m_itemData.m_shared.m_name] = amount;
        }
        return result;
    }

    // ---- hotkeys -------------------------------------------------------------------------------

    // Called every frame.
    internal static void TickHotkeys()
    {
        if (_hotkeysBroken || LocalPlayer == null || IsTyping()) return;
        try
        {
            if (StorageConfig.QuickStackKey.Value.IsDown()) QuickStack();
            if (StorageConfig.RestockKey.Value.IsDown()) Restock();
            if (StorageConfig.ToggleCraftFromChestsKey.Value.IsDown()) ToggleCraftFromChests();
            // The chest is sorted only while a container is open and the inventory panel is
            // visible. Otherwise the same key sorts the player.
            if (StorageConfig.SortKey.Value.IsDown())
            {
                var open = InventoryGui.instance ? InventoryGui.instance!.m_currentContainer : null;
                if (open != null && InventoryGui.IsVisible()) SortChest(open);
                else SortPlayer();
            }
        }
        catch (Exception ex)
        {
            _hotkeysBroken = true;                                  // don't spam once per frame
            // Only the exception message is logged, once, because the flag above stops every later
            // frame.
            Log.Error($"Hotkeys disabled: {ex.Message}");
        }
    }

    private static bool IsTyping() => SearchBoxes.Typing
        || (Chat.instance != null && Chat.instance.HasFocus())
        || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
        || (InventoryGui.instance != null && InventoryGui.instance.m_splitDialog.IsActive);
    }

    // ---- weight multiplier + tooltip line ------------------------------------------------------

    [HarmonyPatch]
    internal static class WeightAndTooltip
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
        [HarmonyPostfix]
        private static void TotalWeight(Inventory __instance, ref float __result)
        {
            var mult = StorageConfig.WeightMultiplier.Value;
            // A multiplier of 1 returns at once. Otherwise only the local player's own inventory
            // is scaled; chests and other inventories keep their real weight.
            if (Mathf.Approximately(mult, 1f)) return;
            if (Player.m_localPlayer == null || __instance != Player.m_localPlayer!.GetInventory()) return;
            __result *= mult;
        }

        /// <summary>
        /// The explicit parameter types pick the one GetTooltip overload with this signature.
        /// Harmony binds "item" by name to its first parameter.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || item?.m_shared == null) return;
            if (StorageConfig.ShowChestCountTooltip.Value)
            {
                // The count reuses the crafting radius. It searches for nearby chests every time
                // this tooltip is built.
                var count = NearbyChests.Count(NearbyChests.Find(player!.transform.position, StorageConfig.CraftingRadius.Value), item.m_shared.m_name);
                if (count > 0) __result += $"\n<color=#8FD6FF>In nearby chests: {count}</color>";
            }
            // This line is appended whether or not the chest-count option is on.
            __result += LockedSlots.TooltipLine(item);
        }
    }
