/*
 * Appends extra lines to the hover text of tameable creatures and eggs, computed from values
 * stored on each object's networked record and the network time. Both hooks run only when the
 * station-timer gate and the creature switch are on and the game's text isn't empty, and they
 * route any exception to StationTimers.Fail. Creature lines cover taming, hunger, pregnancy and
 * growing up. Egg lines give the hatch countdown, or, for an egg that isn't growing, the warmth or
 * roof it lacks, with that reason cached per egg for a second.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingQoL.Modules.Stations
{
    /// <summary>Hover timers for living things: taming progress, hunger left, when a baby
    /// comes, when it grows up - and why a waiting egg won't hatch.</summary>
    [HarmonyPatch]
    internal static class CreatureTimers
    {
        /// <summary>
        /// Reusable buffer for GetPlayersInRange, cleared before each fill so a new list isn't
        /// built on every hover.
        /// </summary>
        private static readonly List<Player> NearbyPlayers = new List<Player>();
        /// <summary>Eggs are asked every frame they're looked at, so the reason is kept for a second.</summary>
        private static readonly Dictionary<EggGrow, KeyValuePair<float, string>> EggReasons = new Dictionary<EggGrow, KeyValuePair<float, string>>();

        /// <summary>
        /// Needs both the shared station-timer gate and the personal creature switch.
        /// </summary>
        private static bool Wanted => StationTimers.Wanted && StationsConfig.ShowCreatureTimers.Value;

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPostfix]
        private static void TameableHover(Tameable __instance, ref string __result)
        {
            // Empty game text means nothing is shown, so nothing is appended.
            if (!Wanted || string.IsNullOrEmpty(__result)) return;
            try { StationTimers.Append(ref __result, TameableLines(__instance)); }
            catch (Exception e) { StationTimers.Fail("animal", e); }
        }

        /// <summary>Taming, feeding, pregnancy and growth timers, read from the zdo without
        /// changing anything.</summary>
        private static List<string> TameableLines(Tameable t)
        {
            // Without a valid network view, a character and a running ZNet, no lines are produced.
            if (!t.m_nview.IsValid() || t.m_character == null || ZNet.instance == null) return null;

            ZDO zdo = t.m_nview.GetZDO();
            DateTime now = ZNet.instance.GetTime();
            // The last feeding is stored as ticks. The default 0 dates from year 1, so a creature
            // that was never fed counts as hungry.
            double sinceFed = (now - new DateTime(zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds;
            bool hungry = sinceFed > t.m_fedDuration;
            // This goes negative once the creature is hungry, but it is only displayed while it
            // isn't.
            float fedLeft = (float)(t.m_fedDuration - sinceFed);

            List<string> lines = new List<string>(3);
            if (!t.IsTamed())
            {
                // Being alerted takes precedence over hunger, and both replace the taming
                // estimate.
                if (t.m_monsterAI != null && t.m_monsterAI.IsAlerted())
                    lines.Add("Taming paused: frightened");
                else if (hungry)
                    lines.Add("Taming paused: hungry, feed it");
                else
                {
                    // When nothing is stored, the time left defaults to the full taming time.
                    float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, t.m_tamingTime);
                    // The remaining time is divided by the boost speed: 600 s left with one
                    // boosted player and a multiplier of 2 shows about 300 s.
                    lines.Add("Tamed in ~" + StationTimers.Format(left / TamingSpeed(t)));
                    lines.Add("Fed for " + StationTimers.Format(fedLeft) + " more");
                }
            }
            else
            {
                // For a tame creature, a hunger line is always first.
                lines.Add(hungry ? "Hungry: feed it" : "Hungry in " + StationTimers.Format(fedLeft));

                Procreation procreation = t.GetComponent<Procreation>();
                // Pregnancy is read only when Procreation is present, and a stored 0 means not
                // pregnant.
                long pregnant = procreation != null ? zdo.GetLong(ZDOVars.s_pregnant, 0L) : 0L;
                if (pregnant != 0L)
                {
                    // The stored value is the start in ticks, so the time left is the pregnancy
                    // duration minus the time elapsed since then.
                    double left = procreation.m_pregnancyDuration - (now - new DateTime(pregnant)).TotalSeconds;
                    lines.Add(left > 0 ? "Baby in " + StationTimers.Format((float)left) : "Baby any moment");
                }
            }

            // Growing up is checked for tame and untamed creatures alike.
            Growup growup = t.GetComponent<Growup>();
            // With no Growup component, or no stored spawn time, there is no growth line.
            long spawnedAt = growup != null ? zdo.GetLong(ZDOVars.s_spawnTime, 0L) : 0L;
            if (spawnedAt != 0L)
            {
                double left = growup.m_growTime - (now - new DateTime(spawnedAt)).TotalSeconds;
                lines.Add(left > 0 ? "Grows up in " + StationTimers.Format((float)left) : "Grows up any moment");
            }
            return lines;
        }

        /// <summary>The taming speed multiplier: each player in range holding the taming boost
        /// speeds taming up (stacking).</summary>
        private static float TamingSpeed(Tameable t)
        {
            float speed = 1f;
            NearbyPlayers.Clear();
            // Fills the buffer with the players within the taming-boost range of the creature.
            Player.GetPlayersInRange(t.transform.position, t.m_tamingSpeedMultiplierRange, NearbyPlayers);
            foreach (Player player in NearbyPlayers)
                if (player.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost))
                    speed *= t.m_tamingBoostMultiplier;
            return speed;
        }

        // A second line on eggs: their own line says what an egg is and how it hatches; this one
        // says why, right now, it won't.

        [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GetHoverText))]
        [HarmonyPostfix]
        private static void EggHover(EggGrow __instance, ref string __result)
        {
            if (!Wanted || string.IsNullOrEmpty(__result)) return;
            try
            {
                string line = EggLine(__instance);
                // The single reason is wrapped in a one-item list, because Append takes a list of
                // lines.
                if (line != null) StationTimers.Append(ref __result, new List<string> { line });
            }
            catch (Exception e) { StationTimers.Fail("egg", e); }
        }

        private static string EggLine(EggGrow egg)
        {
            // The Unity null check covers a destroyed view. Eggs lying in a stack of more than one
            // get no line.
            if (!egg.m_nview || !egg.m_nview.IsValid() || egg.m_item == null || egg.m_item.m_itemData.m_stack > 1)
                return null;

            // A positive stored grow start means the egg is already hatching.
            float start = egg.m_nview.GetZDO().GetFloat(ZDOVars.s_growStart, 0f);
            if (start > 0f)
            {
                // Hatch time is the start plus the grow time, set against server seconds: start
                // 1000, grow time 1800 and now 2500 leaves 300 s.
                double left = start + egg.m_growTime - ZNet.instance.GetTimeSeconds();
                return left > 0 ? "Hatches in " + StationTimers.Format((float)left) : "Hatching any moment";
            }

            // Not hatching - why, if we can see.
            float now = Time.time;
            // Within one second of the last check, the cached reason is reused, and that includes
            // a cached null.
            if (EggReasons.TryGetValue(egg, out KeyValuePair<float, string> cached) && now - cached.Key < 1f)
                return cached.Value;
            // Beyond 32 entries the whole cache is dropped instead of pruned, so entries for eggs
            // no longer hovered don't accumulate.
            if (EggReasons.Count > 32) EggReasons.Clear();
            string reason = EggReason(egg);
            EggReasons[egg] = new KeyValuePair<float, string>(now, reason);
            return reason;
        }

        /// <summary>What a waiting egg still lacks, or null.</summary>
        private static string EggReason(EggGrow egg)
        {
            List<string> why = new List<string>(2);
            Vector3 position = egg.transform.position;
            // Warmth means a heat effect area within 0.5 units of the egg.
            if (egg.m_requireNearbyFire && EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 0.5f) == null)
                why.Add("warmth");
            if (egg.m_requireUnderRoof)
            {
                Cover.GetCoverForPoint(position, out float cover, out bool underRoof, 0.1f);
                // A roof is missing when the egg isn't under one, or when the cover fraction is
                // below the egg's required value.
                if (!underRoof || cover < egg.m_requireCoverPercentige) why.Add("a roof");
            }
            // Reasons are joined with "and", e.g. "needs warmth and a roof"; when nothing is
            // missing the result is null and no line is added.
            return why.Count > 0 ? "Not hatching: needs " + string.Join(" and ", why) : null;
        }
    }
}
