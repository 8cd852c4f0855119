using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;
using VikingQoL.Modules.Storage.Shared;

namespace VikingQoL.Modules.Storage.Craft
{
    /// <summary>Chests within r metres of a point. The scan is cached just long enough to be
    /// free across a burst of craft checks; inventory changes invalidate the totals.</summary>
    [HarmonyPatch]
    internal static class NearbyChests
    {
        private const float CacheSeconds = 1f;

        /// <summary>Every Container seen since its Awake; destroyed ones are pruned on the next scan.</summary>
        private static readonly HashSet<Container> Known = new HashSet<Container>();
        /// <summary>Each chest's craft switch the last time we looked, so a change can drop the
        /// cached counts and the next lookup tells the truth.</summary>
        private static readonly Dictionary<Container, bool> CraftSwitches = new Dictionary<Container, bool>();

        /// <summary>Last seen lock snapshot per chest.</summary>
        private static readonly Dictionary<Container, string> LockStates = new Dictionary<Container, string>();

        [HarmonyPatch(typeof(Container), nameof(Container.Awake)), HarmonyPostfix]
        private static void ContainerAwake(Container __instance)
        {
            Known.Add(__instance);
            // Recording the state at Awake gives AvailabilityChanged a previous value to compare
            // against. A chest without one is never reported as changed on its first pass.
            CraftSwitches[__instance] = ChestCrafting.IsDisabled(__instance);
            LockStates[__instance] = ChestLocks.State(__instance);
        }

        /// <summary>One pass of the switch watch, for callers that consult availability outside crafting.</summary>
        internal static bool AvailabilityChanged()
        {
            var changed = false;
            foreach (var c in Known)
            {
                // Destroyed chests stay in Known until the next Find prunes them.
                if (c == null) continue;
                var disabled = ChestCrafting.IsDisabled(c);
                if (CraftSwitches.TryGetValue(c, out var was) && was != disabled) changed = true;
                CraftSwitches[c] = disabled;

                var state = ChestLocks.State(c);
                if (LockStates.TryGetValue(c, out var wasState) && wasState != state) changed = true;
                LockStates[c] = state;
            }
            // Forces Count to recompute on its next call.
            if (changed) _countFrame = -1;
            return changed;
        }

        /// <summary>
        /// Candidates are the chests that passed the range, access and ward checks, sorted by
        /// distance. Chests is that list after the live checks and the craft switch.
        /// </summary>
        private sealed class CacheEntry
        {
            public Vector3 Center;
            public float Radius;
            public bool RespectCraftSwitch;
            public float At;
            public readonly List<Container> Candidates = new List<Container>();
            public readonly List<Container> Chests = new List<Container>();
        }

        private static readonly List<CacheEntry> Cache = new List<CacheEntry>();

        /// <summary>Any inventory change invalidates the cached counts.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed)), HarmonyPostfix]
        private static void InventoryChanged() => _countFrame = -1;

        /// <summary>Valid containers within range, craft-switch respected, nearest first.</summary>
        internal static List<Container> Find(Vector3 center, float radius, bool respectCraftSwitch = true)
        {
            var now = Time.time;
            foreach (var e in Cache)
            {
                // A hit needs a centre within 1 m (squared distance under 1), the same radius and
                // switch flag, and an entry younger than CacheSeconds. Filter still runs on a hit,
                // so destroyed chests and changed craft switches drop out within the window.
                if (now - e.At < CacheSeconds && Mathf.Approximately(e.Radius, radius)
                    && e.RespectCraftSwitch == respectCraftSwitch
                    && (e.Center - center).sqrMagnitude < 1f)
                    return Filter(e);
            }

            // Reuse an expired entry rather than growing the list.
            var entry = Cache.FirstOrDefault(e => now - e.At >= CacheSeconds);
            // Expired entries are recycled, so the list grows only with the number of distinct
            // lookups made inside one cache window.
            if (entry == null)
            {
                entry = new CacheEntry();
                Cache.Add(entry);
            }
            entry.Center = center; entry.Radius = radius;
            entry.RespectCraftSwitch = respectCraftSwitch; entry.At = now;
            entry.Chests.Clear();
            entry.Candidates.Clear();
            // The counts are keyed by list identity, and this entry's Chests list is refilled in
            // place, so a stale total could be served for the same key; resetting the frame forces
            // Count to rebuild.
            _countFrame = -1;

            // Prune destroyed chests first.
            Known.RemoveWhere(c =>
            {
                if (c != null) return false;
                CraftSwitches.Remove(c);
                LockStates.Remove(c);
                return true;
            });
            // With no Game instance, access is checked against player id 0.
            var playerId = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            foreach (var c in Known)
            {
                if (c.m_nview == null || !c.m_nview.IsValid() || c.GetInventory() == null) continue;
                if (!ChestRules.IsPlayerChest(c)) continue;
                // A chest exactly at the radius is still included.
                if (Vector3.Distance(c.transform.position, center) > radius) continue;
                if (!c.CheckAccess(playerId)) continue;
                // The ward check applies only to chests that ask for it, and it is skipped
                // entirely when the config says to ignore wards.
                if (c.m_checkGuardStone && !StorageConfig.IgnoreWardOnChests.Value
                    && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                entry.Candidates.Add(c);
            }
            // Nearest first, so Plan and the Find helpers draw from the closest chests first.
            entry.Candidates.Sort((a, b) =>
                Vector3.Distance(a.transform.position, center).CompareTo(Vector3.Distance(b.transform.position, center)));
            return Filter(entry);
        }

        private static List<Container> Filter(CacheEntry entry)
        {
            var count = 0;
            foreach (var c in entry.Candidates)
            {
                // Candidates can be destroyed or lose their network view while the entry is
                // cached.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (entry.RespectCraftSwitch && ChestCrafting.IsDisabled(c)) continue;
                // Chests is edited in place rather than replaced, so a caller holding the returned
                // list sees the update and its CountCache key stays the same list. Every change in
                // contents drops the cached counts.
                if (count >= entry.Chests.Count)
                {
                    entry.Chests.Add(c);
                    _countFrame = -1;
                }
                else if (entry.Chests[count] != c)
                {
                    entry.Chests[count] = c;
                    _countFrame = -1;
                }
                count++;
            }
            if (count < entry.Chests.Count)
            {
                entry.Chests.RemoveRange(count, entry.Chests.Count - count);
                _countFrame = -1;
            }

            return entry.Chests;
        }

        private static int _countFrame = -1;
        private static int _countLocksRevision = -1;
        private static bool _countLocksEnabled;
        private static readonly Dictionary<(List<Container>, string, int, bool), int> CountCache =
            new Dictionary<(List<Container>, string, int, bool), int>();

        /// <summary>Stacks of a name across the chests. name == null counts everything.
        /// With matchWorldLevel, items below the current world level are left out.</summary>
        internal static int Count(List<Container> chests, string name, int quality = -1, bool matchWorldLevel = true)
        {
            // Returns before touching the cache, so an empty list never adds a key.
            if (chests.Count == 0) return 0;
            // Every pass, even a cache hit: a chest locked this frame must not still count.
            foreach (var c in chests) ChestLocks.State(c);

            // Totals live only within one frame, and only while the lock revision and the locks
            // switch are unchanged.
            if (_countFrame != Time.frameCount || _countLocksRevision != ChestLocks.Revision
                || _countLocksEnabled != ChestLocks.Enabled)
            {
                _countFrame = Time.frameCount;
                _countLocksRevision = ChestLocks.Revision;
                _countLocksEnabled = ChestLocks.Enabled;
                CountCache.Clear();
            }
            // The key holds the list by reference, so two lists with the same chests are counted
            // separately.
            var key = (chests, name, quality, matchWorldLevel);
            if (CountCache.TryGetValue(key, out var hit)) return hit;
            var total = 0;
            foreach (var c in chests)
            {
                if (c == null || c.GetInventory() == null) continue;
                var sum = 0;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    if (ChestLocks.IsLocked(c, it)) continue;
                    if (name != null && it.m_shared.m_name != name) continue;
                    if (quality >= 0 && it.m_quality != quality) continue;
                    if (matchWorldLevel && it.m_worldLevel < Game.m_worldLevel) continue;
                    sum += it.m_stack;
                }
                // Stacks already reserved for a pending take do not count.
                if (Reserved.TryGetValue((c, name), out var held)) sum = Math.Max(0, sum - held);
                total += sum;
            }
            CountCache[key] = total;
            return total;
        }

        /// <summary>The first unlocked item in the chests matching a prefab name or a display name.</summary>
        internal static ItemDrop.ItemData FindItem(List<Container> chests, string name, int quality, bool isPrefabName)
        {
            foreach (var c in chests)
            {
                if (c == null || c.GetInventory() == null) continue;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    if (ChestLocks.IsLocked(c, it)) continue;
                    var matches = isPrefabName
                        ? it.m_dropPrefab != null && it.m_dropPrefab.name == name
                        : it.m_shared.m_name == name;
                    if (!matches) continue;
                    if (quality >= 0 && it.m_quality != quality) continue;
                    if (it.m_worldLevel < Game.m_worldLevel) continue;
                    return it;
                }
            }
            return null;
        }

        /// <summary>Ammo of the given type from the chests, optionally pinned to a prefab name.
        /// Within a chest, by grid position so the player gets the top left ammo first.</summary>
        internal static ItemDrop.ItemData FindAmmoItem(List<Container> chests, string ammoName,
            string matchPrefabName)
        {
            foreach (var c in chests)
            {
                if (c == null || c.GetInventory() == null) continue;
                foreach (var it in c.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y)
                    .ThenBy(i => i.m_gridPos.x))
                {
                    var t = it.m_shared.m_itemType;
                    if (t != ItemDrop.ItemData.ItemType.Ammo
                        && t != ItemDrop.ItemData.ItemType.AmmoNonEquipable
                        && t != ItemDrop.ItemData.ItemType.Consumable) continue;
                    if (it.m_shared.m_ammoType != ammoName) continue;
                    if (matchPrefabName != null && (it.m_dropPrefab == null
                        || it.m_dropPrefab.name != matchPrefabName)) continue;
                    if (ChestLocks.IsLocked(c, it)) continue;
                    // This is the display name across all the chests, net of reservations, so ammo
                    // whose stacks are all reserved is passed over.
                    if (Count(chests, it.m_shared.m_name, -1, true) <= 0) continue;
                    return it;
                }
            }
            return null;
        }

        /// <summary>Plan a withdrawal: fills chests toward `amount` in nearness order, world-level-matched.</summary>
        internal static int Plan(List<Container> chests, string name, int amount,
            Dictionary<Container, List<TakeItem>> plan)
        {
            var needed = amount;
            foreach (var c in chests)
            {
                if (needed <= 0) break;
                if (c == null || c.GetInventory() == null) continue;
                // Already reserved for a pending take: plan around it rather than on top of it.
                var held = Reserved.TryGetValue((c, name), out var pending) ? pending : 0;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    if (needed <= 0) break;
                    if (ChestLocks.IsLocked(c, it)) continue;
                    if (it.m_shared.m_name != name) continue;
                    if (it.m_worldLevel < Game.m_worldLevel) continue;
                    var available = it.m_stack;
                    // Reserved stacks are skipped in item order. With 5 held and stacks of 3 and
                    // 4, the first is fully earmarked, 2 stay held, and 2 of the second are
                    // available.
                    if (held > 0)
                    {
                        var earmarked = Math.Min(held, available);
                        held -= earmarked;
                        available -= earmarked;
                    }
                    if (available <= 0) continue;
                    var take = Math.Min(available, needed);
                    if (!plan.TryGetValue(c, out var lst)) plan[c] = lst = new List<TakeItem>();
                    lst.Add(TakeItem.From(it, take));
                    needed -= take;
                }
            }
            // This is the amount planned, which can be less than the amount asked for. Entries are
            // appended to whatever `plan` already holds.
            return amount - needed;
        }

        /// <summary>Amounts per chest and item reserved for takes that have not landed yet.</summary>
        private static readonly Dictionary<(Container, string), int> Reserved = new Dictionary<(Container, string), int>();

        internal static void Consume(List<Container> chests, string name, int amount)
        {
            var plan = new Dictionary<Container, List<TakeItem>>();
            Plan(chests, name, amount, plan);
            foreach (var pair in plan)
            {
                var chest = pair.Key;
                // The expected amount is kept explicit so the ledger still reverses on all outcomes.
                int expected = pair.Value.Sum(t => t.Amount);
                // The amount is reserved before the asynchronous take, so Count and Plan leave it
                // out while the take is in flight. The callback releases exactly the same amount.
                Reserve(chest, name, expected);
                ContainerService.Take(chest, pair.Value, (status, taken) =>
                {
                    Reserve(chest, name, -expected);
                    // A shortfall stays a debug detail, since Take can come up short when a player races us.
                    var got = taken.CountItems(name, -1, false);
                    if (got < expected)
                        Log.Debug($"Took {got}/{expected} {name} from a chest (status {status}).");
                }, true);
            }
        }

        /// <summary>The chest whose inventory still holds this item, unlocked.</summary>
        internal static Container Holding(List<Container> chests, ItemDrop.ItemData item)
        {
            return chests.FirstOrDefault(c =>
                c != null && c.GetInventory() != null && c.GetInventory().ContainsItem(item)
                && !ChestLocks.IsLocked(c, item));
        }

        internal static void Reserve(Container chest, string name, int delta)
        {
            var key = (chest, name);
            Reserved.TryGetValue(key, out var n);
            n += delta;
            // Only positive amounts are kept. A release that takes an entry to zero or below
            // removes it, so the ledger never holds a negative.
            if (n > 0) Reserved[key] = n; else Reserved.Remove(key);
            // Reservations change what Count reports, so cached totals are dropped.
            _countFrame = -1;
        }

        /// <summary>A refund goes back into its source chest, then the player, then the ground,
        /// so nothing is lost.</summary>
        internal static void ReturnToChest(Container chest, Inventory items)
        {
            if (items.NrOfItems() == 0) return;
            // A chest that is gone or has lost its network view cannot take items back, so the
            // refund goes straight to the player or the ground.
            if (chest == null || !chest.m_nview.IsValid())
            {
                GiveToPlayerOrDrop(items);
                return;
            }
            // Whatever Put could not place goes to the player, and the chest is passed along as
            // the drop point.
            ContainerService.Put(chest, items, null, false, (status, leftovers) => GiveToPlayerOrDrop(leftovers, chest));
        }

        private static void GiveToPlayerOrDrop(Inventory items, Container chest = null)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Nobody to give them to: they go on the ground by the chest, if it is still there.
                if (chest != null && chest.m_nview.IsValid())
                    foreach (var it in items.GetAllItems().ToList())
                        ItemDrop.DropItem(it, it.m_stack, chest.transform.position + Vector3.up, Quaternion.identity);
                return;
            }

            // ToList snapshots, since moving items out of `items` changes its list.
            var all = items.GetAllItems().ToList();
            foreach (var it in all) player.GetInventory().MoveItemToThis(items, it);
            // Whatever did not fit into the player's inventory is dropped.
            foreach (var it in items.GetAllItems().ToList()) player.DropItem(items, it, it.m_stack);
        }
    }
}
