using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Stations
{
    /// <summary>
    /// Adds "how long until it's done" lines to the hover text of the stations — smelters and kilns,
    /// fermenter, cooking stations and ovens, plus the fire fuel line — all read from the
    /// game's own simulation fields. A Harmony Postfix on each AFTER returns, so the game's
    /// formatting is untouched; when the setting is off, or anything goes wrong, the text the game
    /// produced is left exactly as it was. Client-side and read-only: nothing is written back.
    /// </summary>
    [HarmonyPatch]
    internal static class StationTimers
    {
        // Light grey (matches Storage's): easy to read over the dark background, and it can't be
        // confused with an item name.
        private const string Color = "#C0C0C0";

        /// <summary>
        /// Both settings must be on for any line to be added.
        /// </summary>
        internal static bool Wanted =>
            StationsConfig.HoverTimersEnabled.Value && StationsConfig.ShowHoverTimers.Value;

        // ---------------------------------------------------------------- smelter

        // Every Smelter shows its hover text through these, so the charcoal kiln and the other
        // smelter-type pieces are covered as well.
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
        [HarmonyPostfix]
        private static void SmelterOre(Smelter __instance, ref string __result) => AddSmelterLines(__instance, ref __result);

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
        [HarmonyPostfix]
        private static void SmelterFuel(Smelter __instance, ref string __result) => AddSmelterLines(__instance, ref __result);

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverEmptyOre))]
        [HarmonyPostfix]
        private static void SmelterEmpty(Smelter __instance, ref string __result) => AddSmelterLines(__instance, ref __result);

        private static void AddSmelterLines(Smelter smelter, ref string result)
        {
            if (!Wanted) return;
            try { Append(ref result, SmelterLines(smelter)); }
            catch (Exception e) { Fail("smelter", e); }
        }

        private static List<string> SmelterLines(Smelter s)
        {
            // Returning null leaves the game's text unchanged. The product-time check also keeps
            // the per-fuel division below off zero.
            if (!s.m_nview.IsValid() || s.m_secPerProduct <= 0f) return null;
            int queued = s.GetQueueSize();
            if (queued <= 0) return null; // nothing loaded — nothing to time

            // Windmill smelters cook at the windmill's wind-driven output; plain ones at 1x.
            bool windmill = s.m_windmill != null;
            float power = windmill ? s.m_windmill.GetPowerOutput() : 1f;
            float fuel = s.GetFuel();

            // Why it's stopped — first reason wins.
            string stop = null;
            // Smelters with m_maxFuel of 0 take no fuel, so an empty fuel value never pauses them.
            if (s.m_maxFuel != 0 && fuel <= 0f) stop = "no fuel";
            else if (s.m_requiresRoof && !s.m_haveRoof) stop = "needs roof";
            else if (s.m_blockedSmoke) stop = "smoke blocked";
            else if (power <= 0.0001f) stop = "no wind";
            if (stop != null) return new List<string> { "Paused: " + stop };

            // Wind power changes from moment to moment, so windmill estimates are marked as
            // approximate.
            string approx = windmill ? "~" : "";
            float baked = s.GetBakeTimer();
            // Time left on the item in progress, scaled by power. Example: 30 s per product, 10 s
            // already baked, power 0.5 gives (30 − 10) / 0.5 = 40 s. The max keeps an overrun bake
            // timer from going negative.
            float firstIn = Mathf.Max(0f, s.m_secPerProduct - baked) / power;
            // Each remaining queued item takes a full product time. Example: with 3 queued, 40 + 2
            // × 30 / 0.5 = 160 s.
            float allDoneIn = firstIn + (queued - 1) * s.m_secPerProduct / power;
            string main = "Next in " + approx + Format(firstIn);
            if (queued > 1) main += " · all done in " + approx + Format(allDoneIn);
            var lines = new List<string> { main };

            if (s.m_maxFuel > 0 && s.m_fuelPerProduct > 0)
            {
                // One piece of fuel covers secPerProduct/fuelPerProduct seconds.
                float secPerFuel = s.m_secPerProduct / s.m_fuelPerProduct;
                float fuelLasts = fuel * secPerFuel / power;
                string fuelLine = "Fuel lasts " + approx + Format(fuelLasts);
                float shortfall = allDoneIn - fuelLasts;
                if (shortfall > 0.5f) // ~half a second of slack — wind changes make exact maths moot
                {
                    // Fuel pieces that would cover the shortfall. Example: 30 s per product at 2
                    // fuel per product gives 15 s per piece, so a 40 s shortfall at power 1 needs
                    // ceil(2.67) = 3. The −0.01 stops float error on an exact multiple from adding
                    // an extra piece. The floor of 1 still holds once the shortfall is past 0.5 s.
                    int need = Mathf.Max(1, Mathf.CeilToInt(shortfall * power / secPerFuel - 0.01f));
                    fuelLine += string.Format(" (need {0} more {1})", need,
                        Localization.instance.Localize(s.m_fuelItem.m_itemData.m_shared.m_name));
                }
                lines.Add(fuelLine);
            }
            return lines;
        }

        // ---------------------------------------------------------------- fermenter

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        [HarmonyPostfix]
        private static void FermenterHover(Fermenter __instance, ref string __result)
        {
            if (!Wanted) return;
            try
            {
                if (!__instance.m_nview.IsValid() || __instance.GetStatus() != Fermenter.Status.Fermenting) return;
                // No timer is shown on a fermenter inside a ward the player can't access.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                string line = !__instance.m_hasRoof || __instance.m_exposed
                    ? "Not fermenting: needs a roof"
                    : "Ready in " + Format((float)(__instance.m_fermentationDuration - __instance.GetFermentationTime()));
                Append(ref __result, new List<string> { line });
            }
            catch (Exception e) { Fail("fermenter", e); }
        }

        // ---------------------------------------------------------------- cooking station

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.HoverText))]
        [HarmonyPostfix]
        private static void CookingHover(CookingStation __instance, ref string __result)
        {
            if (!Wanted) return;
            try { Append(ref __result, CookingLines(__instance)); }
            catch (Exception e) { Fail("cooking", e); }
        }

        private static List<string> CookingLines(CookingStation station)
        {
            // DisplayName looks items up in ObjectDB, so no lines are built without it.
            if (!station.m_nview.IsValid() || ObjectDB.instance == null) return null;
            List<string> lines = null;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                // GetSlot is the game's own read: the prefab name, the seconds it has cooked, and the
                // item's status (cooking/done/burnt).
                station.GetSlot(i, out string item, out float cookedTime, out CookingStation.Status status, out _);
                // An empty prefab name marks an empty slot.
                if (item == "") continue;

                string what;
                if (status == CookingStation.Status.Burnt) what = "burnt";
                else
                {
                    var conversion = station.GetItemConversion(item);
                    if (conversion == null) continue; // not something this station cooks
                    if (status == CookingStation.Status.NotDone)
                        what = "ready in " + Format(conversion.m_cookTime - cookedTime);
                    else if (station.m_canOvercookItems)
                        what = "done, burns in " + Format(conversion.m_cookTime * 2f - cookedTime);
                    else
                        what = "done";
                }
                (lines ??= new List<string>()).Add(DisplayName(item) + ": " + what);
            }
            return lines; // null when nothing's on the grill, or it isn't loaded
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnHoverFuelSwitch))]
        [HarmonyPostfix]
        private static void CookingFuel(CookingStation __instance, ref string __result)
        {
            if (!Wanted) return;
            try
            {
                if (!__instance.m_useFuel || !__instance.m_nview.IsValid()) return;
                float fuel = __instance.GetFuel();
                if (fuel > 0f) Append(ref __result, new List<string> { "Fuel lasts " + Format(fuel * __instance.m_secPerFuel) });
            }
            catch (Exception e) { Fail("cooking fuel", e); }
        }

        // ---------------------------------------------------------------- campfire/firepit

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        [HarmonyPostfix]
        private static void FireplaceHover(Fireplace __instance, ref string __result)
        {
            // When the game produced no hover text there is nothing to extend, so none is added.
            if (!Wanted || string.IsNullOrEmpty(__result)) return;
            if (__instance.m_infiniteFuel || __instance.m_secPerFuel <= 0f) return; // permanent / otherwise-useless fires
            try
            {
                if (!__instance.m_nview.IsValid() || !__instance.IsBurning()) return;
                float fuel = __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                if (fuel > 0f) Append(ref __result, new List<string> { "Burns for " + Format(fuel * __instance.m_secPerFuel) });
            }
            catch (Exception e) { Fail("fireplace", e); }
        }

        // ---------------------------------------------------------------- plumbing

        internal static void Append(ref string text, List<string> lines)
        {
            if (lines == null) return;
            // Each line goes on its own new line under the game's text.
            foreach (var line in lines) text += "\n<color=" + Color + ">" + line + "</color>"; // game's line style
        }

        /// <summary>"6:12" under an hour, "1:06:12" beyond — rounded up to the second.</summary>
        internal static string Format(float seconds)
        {
            // Rounds up so a timer never shows 0:00 while time remains, and clamps negatives to
            // zero. Example: 372.2 s becomes 373, shown as "6:13"; 3972 s shows as "1:06:12".
            int total = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            int h = total / 3600, m = total % 3600 / 60, s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        }

        private static string DisplayName(string prefabName)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = go ? go.GetComponent<ItemDrop>() : null;
            // Falls back to the raw prefab name when no ItemDrop is found.
            return drop ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefabName;
        }

        /// <summary>
        /// Keyed by the site label, so each patch logs at most once.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        internal static void Fail(string where, Exception e)
        {
            // Once per site per session — the postfix runs on every hover.
            if (Failed.Add(where)) Log.Warn($"Hover timers ({where}) failed: {e.Message}");
        }
    }
}
