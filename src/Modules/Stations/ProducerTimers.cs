/*
 * Appends a countdown line to beehive and sap collector hover text, computed from the stored
 * level, product progress and last-update time on the networked record. Both hooks need
 * StationTimers.Wanted and non-empty game text, and they pass exceptions to StationTimers.Fail.
 * The beehive line appears only where the player has area access; it reports "Full" or a blocking
 * reason, each cached for a second, before any timer. The sap line is skipped while the collector
 * is full or its root can't be drained.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingQoL.Modules.Stations
{
    /// <summary>Hover timers for the beehive and the resin tapper - the two producers that wait
    /// for their own clock without burning fuel or ingredients.</summary>
    [HarmonyPatch]
    internal static class ProducerTimers
    {
        // Hovering doesn't mutate, so one answer per beehive per second is enough.
        private static readonly Dictionary<Beehive, KeyValuePair<float, string>> HiveProblems = new Dictionary<Beehive, KeyValuePair<float, string>>();

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        [HarmonyPostfix]
        private static void BeehiveHover(Beehive __instance, ref string __result)
        {
            if (!StationTimers.Wanted || string.IsNullOrEmpty(__result)) return;
            try
            {
                // Only players with access to the area see the hive's timers.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                // Null means there is nothing to add, so the game text stays as it is.
                string line = HiveLine(__instance);
                if (line != null) StationTimers.Append(ref __result, new List<string> { line });
            }
            catch (Exception e) { StationTimers.Fail("beehive", e); }
        }

        private static string HiveLine(Beehive hive)
        {
            // With an invalid view or no running ZNet, the beehive gets no line.
            if (!hive.m_nview || !hive.m_nview.IsValid() || ZNet.instance == null) return null;
            ZDO zdo = hive.m_nview.GetZDO();
            int level = zdo.GetInt(ZDOVars.s_level, 0);
            // At or above the honey limit nothing more is produced, so "Full" replaces the timer.
            if (level >= hive.m_maxHoney) return "Full";

            // A blocking problem takes precedence over the countdown.
            string blocked = HiveProblem(hive);
            if (blocked != null) return "Not producing: " + blocked;

            float next = TimeToNext(zdo, hive.m_secPerUnit);
            if (next <= 0) return "Next honey any moment";
            string line = "Next honey in " + StationTimers.Format(next);
            // This counts the units after the next one: limit 4, level 1, next in 500 s and 1200 s
            // per unit gives 2 more, so the hive is full in 500 + 2400 = 2900 s.
            int more = hive.m_maxHoney - level - 1;
            if (more > 0) line += " · full in " + StationTimers.Format(next + more * hive.m_secPerUnit);
            return line;
        }

        private static string HiveProblem(Beehive hive)
        {
            float now = Time.time;
            // Within a second, the cached problem, including a cached null, is reused.
            if (HiveProblems.TryGetValue(hive, out KeyValuePair<float, string> cached) && now - cached.Key < 1f)
                return cached.Value;
            // Beyond 32 hives the cache is cleared whole.
            if (HiveProblems.Count > 32) HiveProblems.Clear();

            // The biome is checked before free space, and only the first problem found is
            // reported.
            string reason = !hive.CheckBiome() ? "wrong area" : !hive.HaveFreeSpace() ? "needs free space around it" : null;
            HiveProblems[hive] = new KeyValuePair<float, string>(now, reason);
            return reason;
        }

        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetHoverText))]
        [HarmonyPostfix]
        private static void SapHover(SapCollector __instance, ref string __result)
        {
            if (!StationTimers.Wanted || string.IsNullOrEmpty(__result)) return;
            try
            {
                var collector = __instance;
                // There is no line without a view, a record, ZNet or a root that can currently be
                // drained.
                if (collector.m_nview == null || collector.m_nview.GetZDO() == null || ZNet.instance == null || collector.m_root == null || !collector.m_root.CanDrain(1f)) return;
                ZDO zdo = collector.m_nview.GetZDO();
                if (zdo.GetInt(ZDOVars.s_level, 0) >= collector.m_maxLevel) return; // full, nothing more to wait for

                // With no remaining time it shows "any moment" instead of a countdown.
                float next = TimeToNext(zdo, collector.m_secPerUnit);
                string line = next <= 0 ? "Next sap any moment" : "Next sap in " + StationTimers.Format(next);
                StationTimers.Append(ref __result, new List<string> { line });
            }
            catch (Exception e) { StationTimers.Fail("sap", e); }
        }

        /// <summary>The time left to the next unit: the stored progress plus the time passed
        /// since it was last updated.</summary>
        private static float TimeToNext(ZDO zdo, float secondsPerUnit)
        {
            DateTime now = ZNet.instance.GetTime();
            // A missing last-update time defaults to now, which gives zero elapsed seconds.
            double asleep = (now - new DateTime(zdo.GetLong(ZDOVars.s_lastTime, now.Ticks))).TotalSeconds;
            // Negative elapsed time is clamped to 0: stored progress 100 plus 50 s elapsed is 150,
            // so 300 s per unit leaves 150 s.
            float progress = zdo.GetFloat(ZDOVars.s_product, 0f) + (float)Math.Max(0.0, asleep);
            return secondsPerUnit - progress;
        }
    }
}
