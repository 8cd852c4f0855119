/*
 * Harmony patches let the local player's recipe and build checks, item counts and item removals
 * also draw on nearby containers. Status checks are wrapped in prefix/finalizer pairs that call
 * Enter and Exit, and the Inventory postfixes add chest stock only while that depth counter is
 * above zero. Crafting works differently: the DoCrafting prefix works out what is missing and
 * plans it per container, and Pull moves those items into a temporary pool inventory through
 * ContainerService.Take callbacks. Pull then calls DoCrafting again with _rerun set, so counts and
 * removals read the pool. The DoCrafting finalizer returns any leftovers and replays a panel
 * refresh that was held back. Building is handled by the ConsumeResources prefix, which splits
 * each cost between the inventory and the chests itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingQoL.Core;
using VikingQoL.Modules.Storage.Shared;
using UnityEngine;

namespace VikingQoL.Modules.Storage.Craft;

/// <summary>
/// Crafting, building, cooking and fueling count and draw on nearby chests while a station or
/// the build menu is open. Everything stays in inventory form: the items never leave their
/// chest until the action completes, and the missing amount is what gets moved.
/// </summary>
[HarmonyPatch]
internal static class CraftFromChests
{
    // Context stack: depth > 0 keeps the chest counts routed in, centre/radius are shared.
    static int _depth;
    /// <summary>
    /// Only the outermost Enter writes these, so a nested Enter with another centre still counts
    /// around the first one. For example, Enter(A) followed by Enter(B) leaves depth 2 and the
    /// centre at A.
    /// </summary>
    static Vector3 _center;
    static float _radius;

    /// <summary>
    /// Set at the start of every DoCrafting prefix run and cleared by its finalizer. While it is
    /// set, counts and removals go to _pool and not to the chests. A null _pool then adds nothing,
    /// so vanilla crafting sees the inventory alone.
    /// </summary>
    static bool _poolMode;
    /// <summary>
    /// Temporary inventory filled by Pull. _poolSource is the container that any leftovers go back
    /// to.
    /// </summary>
    static Inventory _pool;
    static Container _poolSource;
    /// <summary>
    /// True while a Pull has takes outstanding. A second craft click in that time is swallowed by
    /// the DoCrafting prefix.
    /// </summary>
    static bool _pulling;
    /// <summary>
    /// True only during the DoCrafting call that Pull makes itself. It lets the prefix pass
    /// straight through in pool mode without planning again.
    /// </summary>
    static bool _rerun;
    /// <summary>
    /// While this is set, IsLocalInventory returns false, so the patched count postfixes leave the
    /// result at the inventory-only figure.
    /// </summary>
    static bool _raw;
    /// <summary>
    /// Between BeginInventoryOnly and EndInventoryOnly, ChestsOn is false even when depth is above
    /// zero.
    /// </summary>
    static bool _inventoryOnly;
    // A crafting panel refresh asked for in pooled mode is deferred until crafting has finished.
    static bool _refreshOwed;

    /// <summary>
    /// A runtime switch that is checked alongside the config value. Active also requires a local
    /// player to exist.
    /// </summary>
    internal static bool PlayerDisabled { get; set; }
    internal static bool Active =>
        StorageConfig.CraftFromChestsEnabled.Value && !PlayerDisabled && Player.m_localPlayer != null;

    /// <summary>Counts that are really results (stack-split room, removal decisions) read the inventory alone.</summary>
    static bool IsLocalInventory(Inventory inventory)
        => !_raw && Player.m_localPlayer != null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory());

    /// <summary>What you are crafting at: the station if open, else yourself.</summary>
    static Vector3 CraftCenter(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        return station != null ? station.transform.position : player.transform.position;
    }

    /// <summary>
    /// When the feature is inactive this returns false and leaves depth unchanged, so the matching
    /// Exit(false) does nothing.
    /// </summary>
    internal static bool Enter(Vector3 center, float radius)
    {
        if (!Active)
        {
            return false;
        }
        if (_depth++ == 0)
        {
            _center = center;
            _radius = radius;
        }
        return true;
    }

    internal static void Exit(bool entered)
    {
        // Exit only decrements for an Enter that succeeded, and never takes depth below zero.
        if (entered && _depth > 0)
        {
            _depth--;
        }
    }

    static bool ChestsOn => _depth > 0 && !_inventoryOnly;

    /// <summary>
    /// Chests are never consulted during pooled crafting, so the stock is not counted or drawn
    /// twice.
    /// </summary>
    static bool InChestContext(Inventory inventory)
        => !_poolMode && ChestsOn && IsLocalInventory(inventory);

    /// <summary>Count like the vanilla method does, but nearby locked chests do not count.</summary>
    internal static bool BeginInventoryOnly(Inventory inventory)
    {
        // Takes effect only inside a chest context on the local inventory. In any other case
        // nothing changes and false is returned.
        if (!_poolMode && _depth > 0 && IsLocalInventory(inventory))
        {
            return _inventoryOnly = true;
        }
        return false;
    }

    internal static void EndInventoryOnly() => _inventoryOnly = false;

    static List<Container> ContextChests()
    {
        return NearbyChests.Find(_center, _radius, true);
    }

    /// <summary>Inventory-only count (no chests, no pool).</summary>
    static int RawCount(Inventory inventory, string name, int quality = -1, bool matchWorldLevel = true)
    {
        // Cleared in finally, so an exception inside CountItems cannot leave later counts stuck in
        // raw mode.
        _raw = true;
        try
        {
            return inventory.CountItems(name, quality, matchWorldLevel);
        }
        finally
        {
            _raw = false;
        }
    }

    /// <summary>
    /// Counts for "which data is shown next to the recipe". Vanilla shows only the inventory
    /// count; this adds the chest count, which is what lets the recipe colour green before you
    /// open the closed chests. Split is fine here: nothing can be built or crafted without
    /// spending the chest stock, and the spend draws from wherever that stock is, so a supplied
    /// recipe can only sit green while it can actually be paid.
    /// </summary>
    internal static bool TryCountForRequirement(Player player, string name, out int inInventory, out int inChests)
    {
        // The inventory figure is filled in even when the method returns false. inChests stays 0
        // in that case.
        inInventory = RawCount(player.GetInventory(), name);
        inChests = 0;
        if (!Active || player != Player.m_localPlayer)
        {
            return false;
        }
        // With the inventory GUI open, this counts within the crafting radius around the station.
        // Otherwise it counts within the building radius around the player.
        bool crafting = InventoryGui.IsVisible();
        Vector3 center = crafting ? CraftCenter(player) : player.transform.position;
        float radius = crafting ? StorageConfig.CraftingRadius.Value : StorageConfig.BuildingRadius.Value;
        inChests = NearbyChests.Count(NearbyChests.Find(center, radius), name);
        return true;
    }

    // --- status checks: have/don't have -------------------------------------------------

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    [HarmonyPrefix]
    static void HaveRecipe(Player __instance, bool discover, out bool __state)
        => __state = !discover && __instance == Player.m_localPlayer
                     && Enter(CraftCenter(__instance), StorageConfig.CraftingRadius.Value);

    /// <summary>
    /// A finalizer runs even when the original method throws, so depth always unwinds. __state
    /// records whether the prefix's Enter succeeded. That prefix skips discover checks.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    [HarmonyFinalizer]
    static void HaveRecipeEnd(bool __state) => Exit(__state);

    /// <summary>
    /// IsKnown checks are left alone. Other modes count chests within the building radius around
    /// the player, not around the station.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    [HarmonyPrefix]
    static void HavePiece(Player __instance, Player.RequirementMode mode, out bool __state)
        => __state = mode != Player.RequirementMode.IsKnown && __instance == Player.m_localPlayer
                     && Enter(__instance.transform.position, StorageConfig.BuildingRadius.Value);

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    [HarmonyFinalizer]
    static void HavePieceEnd(bool __state) => Exit(__state);

    /// <summary>
    /// Wrapping this call lets the GetItem postfix hand back a chest item when the inventory has
    /// none.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
    [HarmonyPrefix]
    static void FirstRequired(Player __instance, out bool __state)
        => __state = __instance == Player.m_localPlayer && Enter(CraftCenter(__instance), StorageConfig.CraftingRadius.Value);

    [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
    [HarmonyFinalizer]
    static void FirstRequiredEnd(bool __state) => Exit(__state);

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyPrefix]
    static void Requirement(Player player, out bool __state)
    {
        // Chooses centre and radius the same way TryCountForRequirement does, based on whether the
        // inventory GUI is visible.
        bool crafting = InventoryGui.IsVisible();
        __state = player == Player.m_localPlayer
                  && (crafting ? Enter(CraftCenter(player), StorageConfig.CraftingRadius.Value)
                               : Enter(player.transform.position, StorageConfig.BuildingRadius.Value));
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyFinalizer]
    static void RequirementEnd(bool __state) => Exit(__state);

    // --- stock reads: what is needed vs what can be drawn ------------------------------

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    static void CountItems(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        // Adds to the vanilla result. For example, 3 in the inventory and 5 in nearby chests gives
        // 8. RawCount calls fail IsLocalInventory and keep the inventory-only figure.
        if (name == null || !IsLocalInventory(__instance))
        {
            return;
        }
        if (_poolMode)
        {
            // In pool mode the pool stands in for the chests. If no pool exists, nothing is added.
            __result += _pool?.CountItems(name, quality, matchWorldLevel) ?? 0;
        }
        else if (ChestsOn)
        {
            __result += NearbyChests.Count(NearbyChests.Find(_center, _radius), name, quality, matchWorldLevel);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
    [HarmonyPostfix]
    static void HaveItem(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
    {
        // Only turns a false result into true. A vanilla true is never overridden.
        if (__result || name == null || !IsLocalInventory(__instance))
        {
            return;
        }
        if (_poolMode)
        {
            __result = _pool != null && _pool.HaveItem(name, matchWorldLevel);
        }
        else if (ChestsOn)
        {
            __result = NearbyChests.Count(NearbyChests.Find(_center, _radius), name, -1, matchWorldLevel) > 0;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItem), typeof(string), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    static void GetItem(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
    {
        if (__result != null || !IsLocalInventory(__instance))
        {
            return;
        }
        if (_poolMode)
        {
            __result = _pool?.GetItem(name, quality, isPrefabName);
        }
        else if (ChestsOn)
        {
            List<Container> chests = ContextChests();
            // The returned item stays in its chest. RemoveItemData sees that the inventory does
            // not contain it and consumes it from the chests instead.
            ItemDrop.ItemData item = NearbyChests.FindItem(chests, name, quality, isPrefabName);
            // Keep the count-only case available: "have it, not to hand" (recipes, status lines).
            if (item != null && NearbyChests.Count(chests, item.m_shared.m_name) > 0)
            {
                __result = item;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
    [HarmonyPostfix]
    static void GetAmmoItem(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData __result)
    {
        // Ammo is looked up in chests only inside a chest context, never in pool mode.
        if (__result != null || !InChestContext(__instance))
        {
            return;
        }
        List<Container> chests = ContextChests();
        __result = NearbyChests.FindAmmoItem(chests, ammoName, matchPrefabName);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItemsByName), typeof(string[]), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    static void CountItemsByName(Inventory __instance, string[] names, int quality, bool matchWorldLevel, ref int __result)
    {
        if (names == null || !InChestContext(__instance))
        {
            return;
        }
        // Each name in the array adds its own chest count, so a name listed twice is counted
        // twice.
        List<Container> chests = ContextChests();
        foreach (string name in names)
        {
            __result += NearbyChests.Count(chests, name, quality, matchWorldLevel);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData), typeof(int))]
    [HarmonyPrefix]
    static bool RemoveItemData(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
    {
        // Vanilla handles items that are actually in the inventory. Only an item held by one of
        // the context chests is consumed from them, by name, capped at that item's stack. For
        // example, asking for 5 from a stack of 3 consumes 3.
        if (item == null || !InChestContext(__instance) || __instance.ContainsItem(item))
        {
            return true;
        }
        List<Container> chests = ContextChests();
        if (NearbyChests.Holding(chests, item) == null)
        {
            return true;
        }
        NearbyChests.Consume(chests, item.m_shared.m_name, Math.Min(amount, item.m_stack));
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem))]
    [HarmonyPrefix]
    static bool RemoveOneItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        => RemoveItemData(__instance, item, 1, ref __result);

    // --- crafting: pool the missing pieces into the inventory, then craft ----------------

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyPrefix]
    static bool DoCrafting(InventoryGui __instance, Player player)
    {
        // The rerun from Pull crafts against the pool already set up, so it must not plan or pull
        // again.
        if (_rerun)
        {
            _poolMode = true;
            return true;
        }
        // Pool mode is set before any early return, so the finalizer cleans up on every path.
        // Clearing _pool ensures a vanilla craft here sees only the inventory.
        _poolMode = true;
        _pool = null;
        if (!Active || __instance.m_craftRecipe == null || player.NoCostCheat()
            || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            return true;
        }
        // Returning false skips this click. The finalizer then finds no pool to return.
        if (_pulling)
        {
            return false;
        }
        List<Container> chests = NearbyChests.Find(CraftCenter(player), StorageConfig.CraftingRadius.Value);
        Dictionary<string, int> missing = Missing(__instance, player, chests);
        // Null means the stock is insufficient even with chests, so vanilla fails with its usual
        // messages. Empty means the inventory already covers the cost.
        if (missing == null || missing.Count == 0)
        {
            return true;
        }
        // Plan first; if anything is not there after all, the game's own check decides as usual.
        Dictionary<Container, List<TakeItem>> plan = new();
        // Plan adds each item's takes into the shared per-container plan. If any item plans short,
        // vanilla runs, and in pool mode that means inventory only.
        foreach (KeyValuePair<string, int> item in missing)
        {
            if (NearbyChests.Plan(chests, item.Key, item.Value, plan) < item.Value)
            {
                return true;
            }
        }
        // Clearing pool mode makes this call's finalizer do nothing. From here on, Pull's callback
        // owns the pool.
        _poolMode = false;
        Pull(__instance, player, plan);
        return false; // pulling continues, then the method is run again with the pool levels
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyFinalizer]
    static void DoCraftingEnd(InventoryGui __instance)
    {
        if (!_poolMode)
        {
            return; // pull aborted: the pool came back already
        }
        _poolMode = false;
        // Pool and source are cleared before leftovers go back, so nothing after this point reads
        // a stale pool.
        Inventory pool = _pool;
        Container source = _poolSource;
        _pool = null;
        _poolSource = null;
        if (pool != null && pool.NrOfItems() > 0)
        {
            NearbyChests.ReturnToChest(source, pool); // anything left over that could not be spent
        }
        // The held-back refresh runs only after pool mode has ended, so the recipe list shows real
        // counts. A failure is logged and not thrown out of the finalizer.
        if (!_refreshOwed)
        {
            return;
        }
        _refreshOwed = false;
        try
        {
            __instance.UpdateCraftingPanel(false);
        } catch (Exception ex) { Log.Warn("Recipe list refresh after crafting failed (" + ex.Message + ")."); }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel), typeof(bool))]
    [HarmonyPrefix]
    static bool UpdateCraftingPanel()
    {
        // Outside pool mode the refresh runs as usual.
        if (!_poolMode)
        {
            return true;
        }
        _refreshOwed = true; // pooled counts are wrong for the list: the real ones refresh when this is over
        return false;
    }

    /// <summary>
    /// Move the planned amounts into the pool inventory. Once every chest has answered,
    /// anything still short is topped up once from the other chests in range, then crafting
    /// runs again with the pool.
    /// </summary>
    static void Pull(InventoryGui gui, Player player, Dictionary<Container, List<TakeItem>> plan,
                     Inventory pool = null, Container firstSource = null, bool retry = true)
    {
        _pulling = true;
        // The recipe and upgrade item are captured here so the last callback can tell whether the
        // selection changed while the takes were pending.
        Recipe recipe = gui.m_craftRecipe;
        ItemDrop.ItemData upgradeItem = gui.m_craftUpgradeItem;
        // A new pool is made on the first round. The top-up round receives the same pool, so both
        // rounds fill one inventory.
        pool ??= ContainerService.NewTemp();
        // Leftovers go back to the first planned container. First() needs the plan to hold at
        // least one container.
        firstSource = firstSource != null ? firstSource : plan.Keys.First();
        // One count per container. Each callback decrements it, and only the last one to return
        // carries on.
        int outstanding = plan.Count;
        foreach (KeyValuePair<Container, List<TakeItem>> batch in plan)
        {
            ContainerService.Take(batch.Key, batch.Value, (status, taken) =>
            {
                // Every item that is delivered goes into the pool, whatever the status.
                foreach (ItemDrop.ItemData item in taken.GetAllItems().ToList())
                {
                    pool.MoveItemToThis(taken, item);
                }
                if (--outstanding > 0)
                {
                    return;
                }
                // If the selection or the player changed, the pull is dropped and everything
                // collected goes back to the first source.
                if (gui.m_craftRecipe != recipe || gui.m_craftUpgradeItem != upgradeItem
                    || Player.m_localPlayer != player)
                {
                    _pulling = false;
                    NearbyChests.ReturnToChest(firstSource, pool);
                    return;
                }
                // Only the first round tops up, and the recursive call passes retry false, so
                // there are at most two rounds. For example, if 10 wood was planned and 7 arrived,
                // 3 is planned from chests that were not in the first plan.
                if (retry)
                {
                    List<Container> others = NearbyChests.Find(CraftCenter(player), StorageConfig.CraftingRadius.Value)
                        .Where(c => !plan.ContainsKey(c)).ToList();
                    Dictionary<Container, List<TakeItem>> rest = new();
                    foreach (IGrouping<string, TakeItem> group in plan.Values.SelectMany(items => items).GroupBy(item => item.Name))
                    {
                        int wanted = group.Sum(item => item.Amount) - pool.CountItems(group.Key, matchWorldLevel: true);
                        if (wanted > 0)
                        {
                            NearbyChests.Plan(others, group.Key, wanted, rest);
                        }
                    }
                    if (rest.Count > 0)
                    {
                        Pull(gui, player, rest, pool, firstSource, false);
                        return;
                    }
                }
                // _rerun makes the prefix let this call through in pool mode. finally clears it
                // even if DoCrafting throws.
                _pulling = false;
                _rerun = true;
                _pool = pool;
                _poolSource = firstSource;
                try { gui.DoCrafting(player); } finally { _rerun = false; }
            }, true);
        }
    }

    /// <summary>
    /// What would be missing to craft once, keyed by item name, with the amount each needs.
    /// Returns null if there is not enough in inventory and nearby chests together.
    /// </summary>
    static Dictionary<string, int> Missing(InventoryGui gui, Player player, List<Container> chests)
    {
        Recipe recipe = gui.m_craftRecipe;
        // A new item is made at quality 1, and an upgrade at its current quality plus one.
        // Multi-craft multiplies every amount.
        int quality = gui.m_craftUpgradeItem == null ? 1 : gui.m_craftUpgradeItem.m_quality + 1;
        int times = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
        CraftingStation station = player.GetCurrentCraftingStation();
        Inventory inventory = player.GetInventory();
        // Keeps only requirements that match the station's upgrader flag. With no station,
        // upgrader resources are dropped.
        List<Piece.Requirement> resources = recipe.m_resources
            .Where(r => r.m_resItem != null && (station == null || station.m_upgrader == r.m_upgraderResource)
                        && (station != null || !r.m_upgraderResource)).ToList();
        Dictionary<string, int> result = new();
        // A single-ingredient recipe pulls nothing if any one resource is already fully in the
        // inventory. Otherwise it pulls the shortfall of the first resource that inventory and
        // chests cover together.
        if (recipe.m_requireOnlyOneIngredient)
        {
            foreach (Piece.Requirement r in resources)
            {
                if (BestCount(inventory, r) >= r.GetAmount(quality) * times)
                {
                    return result; // one is already to hand: nothing to pool
                }
            }
            foreach (Piece.Requirement r in resources)
            {
                int amount = r.GetAmount(quality) * times;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int inInv = RawCount(inventory, name);
                if (inInv + NearbyChests.Count(chests, name) >= amount)
                {
                    // For example, needing 4 with 1 in the inventory and 5 in chests records 3 to
                    // pull.
                    result[name] = amount - inInv;
                    return result;
                }
            }
            return null;
        }
        foreach (Piece.Requirement r in resources)
        {
            int amount = r.GetAmount(quality) * times;
            if (amount <= 0)
            {
                continue;
            }
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            int inInv = BestCount(inventory, r);
            int inChests = NearbyChests.Count(chests, name);
            // Take amount 10, inventory 4, chests 20. InventoryFirst wants 6, the shortfall.
            // Otherwise it wants 10, as much as the chests can give up to the full amount.
            int wanted = StorageConfig.InventoryFirst.Value ? amount - inInv : Math.Min(amount, inChests);
            if (wanted <= 0 && inInv >= amount)
            {
                continue; // the inventory already covers it, there is nothing to move
            }
            // Reached only when something has to move. Any uncovered requirement makes the whole
            // craft fall back to vanilla.
            if (inInv + inChests < amount)
            {
                return null; // not available, leave it to the game's own messages
            }
            // Requirements that share an item name are summed into one entry.
            result[name] = (result.TryGetValue(name, out int current) ? current : 0) + wanted;
        }
        return result;
    }

    /// <summary>Best raw count for a requirement across qualities, counted without this patch's additions.</summary>
    static int BestCount(Inventory inventory, Piece.Requirement req)
    {
        ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
        int best = 0;
        // Takes the largest single-quality count rather than a total. A maxQuality below 1 yields
        // 0.
        for (int q = 1; q <= shared.m_maxQuality; q++)
        {
            best = Math.Max(best, RawCount(inventory, shared.m_name, q));
        }
        return best;
    }

    // --- building and cooking: take what is missing but not in the inventory -------------

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    static void RemoveItem(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
    {
        // amount is passed by ref, so whatever comes from chests or the pool is subtracted and
        // vanilla removes only the rest.
        if (amount <= 0)
        {
            return;
        }
        if (InChestContext(__instance))
        {
            List<Container> chests = ContextChests();
            int have = NearbyChests.Count(chests, name, itemQuality, worldLevelBased);
            if (have <= 0)
            {
                return;
            }
            int inInventory = RawCount(__instance, name, itemQuality, worldLevelBased);
            // Amount 5 with 2 in the inventory: InventoryFirst takes 3 from chests, otherwise 5,
            // and either way no more than the chests hold.
            int fromChests = StorageConfig.InventoryFirst.Value ? Math.Max(0, amount - inInventory) : amount;
            fromChests = Math.Min(fromChests, have);
            if (fromChests > 0)
            {
                NearbyChests.Consume(chests, name, fromChests);
                amount -= fromChests;
            }
        }
        else if (_poolMode && _pool != null && IsLocalInventory(__instance))
        {
            int inPool = _pool.CountItems(name, itemQuality, worldLevelBased);
            if (inPool <= 0)
            {
                return;
            }
            int inInventory = RawCount(__instance, name, itemQuality, worldLevelBased);
            int fromChests = StorageConfig.InventoryFirst.Value ? Math.Max(0, amount - inInventory) : amount;
            fromChests = Math.Min(fromChests, inPool);
            if (fromChests <= 0)
            {
                return;
            }
            _pool.RemoveItem(name, fromChests, itemQuality, worldLevelBased);
            amount -= fromChests;
        }
    }

    /// <summary>Replaces both passes: the inventory is consumed normally, the shortfall comes straight off the nearby chests.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    [HarmonyPrefix]
    static bool ConsumeResources(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        // Runs only for the local player in place mode and outside pool mode. With no chests in
        // range, vanilla consumption runs unchanged.
        if (_poolMode || !Active || __instance != Player.m_localPlayer || !__instance.InPlaceMode())
        {
            return true;
        }
        List<Container> chests = NearbyChests.Find(__instance.transform.position, StorageConfig.BuildingRadius.Value);
        if (chests.Count == 0)
        {
            return true;
        }
        CraftingStation station = __instance.GetCurrentCraftingStation();
        Inventory inventory = __instance.GetInventory();
        foreach (Piece.Requirement req in requirements)
        {
            // Uses the same upgrader filter as Missing, and also skips requirements without a
            // resource item.
            if ((station != null && station.m_upgrader != req.m_upgraderResource) || (station == null && req.m_upgraderResource) || !req.m_resItem)
            {
                continue;
            }
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount <= 0)
            {
                continue;
            }
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int inInventory = RawCount(inventory, name, itemQuality);
            int inChests = NearbyChests.Count(chests, name, itemQuality);
            int fromChests = StorageConfig.InventoryFirst.Value ? Math.Max(0, amount - inInventory) : amount;
            fromChests = Math.Min(fromChests, inChests);
            // The inventory pays whatever the chests do not. Without InventoryFirst and with
            // enough in chests, the inventory is left untouched.
            int fromInventory = amount - fromChests;
            if (fromInventory > 0)
            {
                inventory.RemoveItem(name, fromInventory, itemQuality);
            }
            if (fromChests > 0)
            {
                NearbyChests.Consume(chests, name, fromChests);
            }
        }
        // Returning false means vanilla consumption never runs for this path, so nothing is paid
        // twice.
        return false;
    }
}
