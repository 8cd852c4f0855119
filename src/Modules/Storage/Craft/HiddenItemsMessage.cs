using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingQoL.Core;
using VikingQoL.Modules.Storage.Shared;
using UnityEngine;

namespace VikingQoL.Modules.Storage.Craft;

/// <summary>
/// When an open station is sent an error about something it needs, and the needed items
/// are really sitting in chests whose settings say not to handle them, the message is
/// rewritten to say so.
/// </summary>
[HarmonyPatch]
internal static class HiddenItemsMessage
{
    /// <summary>
    /// Message token prefixes; the trailing space separates the item name.
    /// </summary>
    const string DontHaveAny = "$msg_donthaveany ";
    const string OutOf = "$msg_outof ";

    /// <summary>Rewrites the current station's "missing item" messages for the local player.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    static void Message(Player __instance, ref string msg)
    {
        // Runs only for the current station, the local player and an active feature. High priority
        // puts this ahead of normal-priority prefixes on the message.
        Component station = StationsFromChests.Current;
        if (station == null || msg == null || __instance != Player.m_localPlayer || !CraftFromChests.Active)
        {
            return;
        }
        // Failures are only logged, so the original message still shows.
        try
        {
            HashSet<string> wanted = Wanted(station, msg);
            if (wanted != null && wanted.Count > 0)
            {
                // Null when any of those items is really in reach after all: leave the message alone.
                msg = Explain(station, wanted) ?? msg;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Station message check failed: " + ex.Message);
        }
    }

    /// <summary>Which items would have been accepted if they were where this station can get at them.</summary>
    static HashSet<string> Wanted(Component station, string msg)
    {
        IEnumerable<ItemDrop> items = null;
        // For these two the item name is the trimmed text after the first space. Shield generators
        // instead check their whole fuel list.
        if (msg.StartsWith(DontHaveAny, StringComparison.Ordinal) || msg.StartsWith(OutOf, StringComparison.Ordinal))
        {
            if (station is ShieldGenerator generator)
            {
                items = generator.m_fuelItems;
            }
            else
            {
                return new HashSet<string> { msg.Substring(msg.IndexOf(' ') + 1).Trim() };
            }
        }
        else if (msg == "$msg_noprocessableitems" && station is Smelter smelter)
        {
            items = smelter.m_conversion.Select(c => c.m_from);
        }
        else if (msg == "$msg_noprocessableitems" && station is Fermenter fermenter)
        {
            items = fermenter.m_conversion.Select(c => c.m_from);
        }
        else if (station is CookingStation cooking && msg == cooking.m_noCookableItemsMessage)
        {
            items = cooking.m_conversion.Select(c => c.m_from);
        }
        else if (msg == "$msg_noturretammo" && station is Turret turret)
        {
            items = turret.m_allowedAmmo.Select(a => a.m_ammo);
        }
        // Null for messages this does not recognise; null prefabs are dropped.
        return items == null
            ? null
            : new HashSet<string>(items.Where(i => i != null).Select(i => i.m_itemData.m_shared.m_name));
    }

    static string Explain(Component station, HashSet<string> wanted)
    {
        bool locked = false;
        bool ignored = false;
        // Searched around the station with the station radius.
        foreach (Container chest in NearbyChests.Find(station.transform.position, StorageConfig.StationRadius.Value, false))
        {
            if (chest == null || chest.GetInventory() == null)
            {
                continue;
            }
            bool disabled = ChestCrafting.IsDisabled(chest);
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            {
                // Items below the current world level do not count.
                if (!wanted.Contains(item.m_shared.m_name) || item.m_worldLevel < Game.m_worldLevel)
                {
                    continue;
                }
                if (disabled)
                {
                    ignored = true;
                }
                else if (ChestLocks.IsLocked(chest, item))
                {
                    locked = true;
                }
                else
                {
                    // One usable stack means the items are not hidden, so the message stays.
                    return null; // in reach after all
                }
            }
        }
        // Both reasons together get the combined text; no match at all gives null and leaves the
        // message.
        if (locked && ignored)
        {
            return "Only found in locked chest slots and chests set to Craft: OFF";
        }
        if (locked)
        {
            return "Only found in locked chest slots";
        }
        return ignored ? "Only found in chests set to Craft: OFF" : null;
    }
}
