/*
 * Intercepts the alternate, non-hold interaction on switches, fireplaces and turrets for the local
 * player, and repeats a single add up to the station's free room instead of letting the game add
 * once. Each prefix computes that room through Space, which turns any exception into zero so the
 * game's own handling runs, and then hands a one-item action to Run. While Run loops, _inBulk is
 * set: it stops Wanted from starting a nested bulk add, and it lets the Player.Message prefix
 * swallow the per-item messages, storing added item names in _lastAdded and any other text in
 * _lastMessage. After the loop, one centred summary counts the items per name.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Stations
{
    /// <summary>Lets Shift+E on a station's add button add more than one item at a time, as
    /// many as its fuel or item limit allows. E still adds one.</summary>
    [HarmonyPatch]
    internal static class BulkAdd
    {
        /// <summary>
        /// Matched ordinally at the start of a player message; the text after it is taken as the
        /// added item's name key, which Summary later localizes.
        /// </summary>
        private const string AddedKey = "$msg_added ";

        /// <summary>
        /// True only inside Run's loop. Wanted refuses while it is set, so the Interact calls made
        /// by the fireplace and turret loops fall through to the game's own code.
        /// </summary>
        private static bool _inBulk;
        /// <summary>
        /// The last message seen during a loop that wasn't an add message. It is reset at the start
        /// of each Run and shown only when nothing was added.
        /// </summary>
        private static string _lastMessage;
        /// <summary>
        /// Name key for the current step. It is cleared before each step and filled by the Message
        /// prefix or by the fireplace lambda.
        /// </summary>
        private static string _lastAdded;

        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool SwitchInteract(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Returning true lets the original Interact run. A switch without a use callback has
            // nothing to repeat.
            if (!Wanted(character, hold, alt) || __instance.m_onUse == null) return true;
            int space = Space(() => SwitchSpace(__instance));
            // No room, including a failed computation, leaves the single add to the game.
            if (space <= 0) return true;
            // The use callback is called directly with a null item, once per step; its result
            // decides whether the loop goes on.
            __result = Run(space, () => __instance.m_onUse(__instance, character, null));
            // Returning false skips the original method, and __result says whether anything was
            // added.
            return false;
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool FireplaceInteract(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (!Wanted(user, hold, alt)) return true;
            int space = Space(() => FireplaceSpace(__instance));
            if (space <= 0) return true;
            // Remember the fuel's name for the summary.
            string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            // Each step re-enters Interact with hold false and alt true; the prefix declines
            // because _inBulk is set, so the game adds one fuel. After a successful step the fuel
            // name overrides whatever the Message prefix stored.
            __result = Run(space, () => { bool added = __instance.Interact(user, false, true); if (added) _lastAdded = fuel; return added; });
            return false;
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool TurretInteract(Turret __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!Wanted(character, hold, alt)) return true;
            // Ammo room is the maximum minus the current ammo, and a turret whose maximum is 0 or
            // less reports no room: max 40 with 12 loaded gives 28 steps.
            int space = Space(() => __instance.m_maxAmmo > 0 ? __instance.m_maxAmmo - __instance.GetAmmo() : 0);
            if (space <= 0) return true;
            __result = Run(space, () => __instance.Interact(character, false, true));
            return false;
        }

        /// <summary>One summary per bulk add instead of one message per item.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        [HarmonyPrefix]
        private static bool Message(Player __instance, string msg)
        {
            // Outside a bulk add, or for any other player, the message passes through unchanged.
            if (!_inBulk || __instance != Player.m_localPlayer) return true;
            if (msg != null && msg.StartsWith(AddedKey, StringComparison.Ordinal)) _lastAdded = msg.Substring(AddedKey.Length);
            // Anything else is kept to show when nothing was added.
            else _lastMessage = msg;
            // Every local-player message during a bulk add is suppressed, whichever branch stored
            // it.
            return false;
        }

        // The one gate all hooks share: only the local player's Shift+E, and only when enabled.
        private static bool Wanted(Humanoid user, bool hold, bool alt)
            => alt && !hold && !_inBulk
            && user != null && user == Player.m_localPlayer && StationsConfig.BulkAddEnabled.Value;

        /// <summary>
        /// Repeats addOnce up to space times and stops at the first false. It then shows either
        /// "Added " plus the per-name counts or the last suppressed message, and returns true only
        /// if at least one item went in.
        /// </summary>
        private static bool Run(int space, Func<bool> addOnce)
        {
            int max = StationsConfig.BulkAddMax.Value;
            // A positive BulkAddMax caps the steps and 0 means no cap: space 20 with max 5 runs at
            // most 5 steps.
            if (max > 0) space = Math.Min(space, max);

            List<KeyValuePair<string, int>> added = new List<KeyValuePair<string, int>>();
            int count = 0;
            // _inBulk is set before the first step and cleared in finally, so an exception from
            // addOnce cannot leave messages suppressed.
            _inBulk = true;
            _lastMessage = null;
            try
            {
                for (int i = 0; i < space; i++)
                {
                    // Cleared on each step so a name from an earlier step isn't counted again.
                    _lastAdded = null;
                    if (!addOnce()) break;
                    count++;
                    // A step that reported no name is counted under the literal "items".
                    Count(added, _lastAdded ?? "items");
                }
            }
            finally { _inBulk = false; }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Sent after _inBulk is cleared, so the Message prefix lets this summary through.
                if (count > 0) player.Message(MessageHud.MessageType.Center, "Added " + Summary(added));
                else if (_lastMessage != null) player.Message(MessageHud.MessageType.Center, _lastMessage);
            }
            Log.Debug($"Bulk add: {count} of {space} possible.");
            return count > 0;
        }

        /// <summary>
        /// Tallies names in first-seen order. A new name is appended with 1, and a repeated name
        /// has its entry replaced with the count raised by one.
        /// </summary>
        private static void Count(List<KeyValuePair<string, int>> list, string name)
        {
            int index = list.FindIndex(e => e.Key == name);
            if (index < 0) list.Add(new KeyValuePair<string, int>(name, 1));
            else list[index] = new KeyValuePair<string, int>(name, list[index].Value + 1);
        }

        private static string Summary(List<KeyValuePair<string, int>> list)
        {
            List<string> parts = new List<string>();
            // Each entry becomes "count localized-name", and the entries are joined with commas,
            // e.g. "3 Wood, 1 Resin".
            foreach (KeyValuePair<string, int> e in list) parts.Add($"{e.Value} {Localization.instance.Localize(e.Key)}");
            return string.Join(", ", parts);
        }

        /// <summary>Runs the space computation, treating an error as no space.</summary>
        private static int Space(Func<int> compute)
        {
            // Any exception yields 0, which makes every caller hand the interaction back to the
            // game.
            try { return compute(); }
            catch (Exception e) { Log.Warn("Bulk add: falling back to vanilla (" + e.Message + ")."); return 0; }
        }

        private static int SwitchSpace(Switch sw)
        {
            // The station is found among the switch's parents, checking smelter, then cooking
            // station, then shield generator. A switch under none of them has no room.
            Smelter smelter = sw.GetComponentInParent<Smelter>();
            if (smelter != null)
            {
                // Ore room is the maximum ore minus the items already queued.
                if (sw == smelter.m_addOreSwitch) return smelter.m_maxOre - smelter.GetQueueSize();
                if (sw == smelter.m_addWoodSwitch && smelter.m_maxFuel > 0)
                    return smelter.m_maxFuel - Mathf.CeilToInt(smelter.GetFuel());
                // Any other switch on a smelter gets no room.
                return 0;
            }
            CookingStation cooking = sw.GetComponentInParent<CookingStation>();
            if (cooking != null)
                return sw == cooking.m_addFuelSwitch && cooking.m_maxFuel > 0 ? cooking.m_maxFuel - Mathf.CeilToInt(cooking.GetFuel()) : 0;
            ShieldGenerator shield = sw.GetComponentInParent<ShieldGenerator>();
            if (shield != null)
                return sw == shield.m_addFuelSwitch && shield.m_maxFuel > 0 ? shield.m_maxFuel - Mathf.CeilToInt(shield.GetFuel()) : 0;
            return 0;
        }

        /// <summary>
        /// Returns 0 when the fire can't be refilled by hand, burns forever, has no fuel item or
        /// has an invalid network view.
        /// </summary>
        private static int FireplaceSpace(Fireplace fire)
        {
            // Mirrors Fireplace.Interact up to the final item use.
            if (!fire.m_canRefill || fire.m_infiniteFuel || fire.m_fuelItem == null || !fire.m_nview.IsValid())
                return 0;
            // Fuel comes from the networked record and is 0 when none is stored. For example,
            // maximum 10 and fuel 3.4 gives 10 - 4 = 6 steps.
            float fuel = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Whole sticks: the loop gets as close to full as whole sticks allow.
            return Mathf.CeilToInt(fire.m_maxFuel) - Mathf.CeilToInt(fuel);
        }
    }
}
