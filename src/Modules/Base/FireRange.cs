using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base;

// FireRange: scales the warmth zone of player-built comfort fires by FireRangePercent.
//
//  - the original heat zone loses its Heat flag, and a scaled copy (a child object named
//    "VikingQoL_Warmth") carries the heat instead.
//  - at 100 %, or for fires that don't qualify, the copy is removed and the original
//    zone gets its heat back.
//  - optionally the warmth reach is shown in the fire's hover text.
//
// Shapes: sphere, capsule and box zones are copied; any other shape is left vanilla.
[HarmonyPatch]
internal static class FireRange
{
    /// <summary>
    /// Only fires that had a heat zone at Awake are kept. Destroyed fires stay here until ApplyAll
    /// drops them.
    /// </summary>
    private static readonly Dictionary<Fireplace, List<Zone>> Fires =
        new Dictionary<Fireplace, List<Zone>>();

    private const string ZoneName = "VikingQoL_Warmth";
    private const string LineColor = "#C0C0C0";
    private static bool _warnedShape;

    internal static void Init()
    {
        // Every tracked fire is re-applied whenever the percentage changes.
        BaseConfig.FireRangePercent.Changed += ApplyAll;
    }

    private sealed class Zone
    {
        public EffectArea Area;
        public EffectArea.Type OriginalType;
        public EffectArea Extra;
    }

    // ---- finding warm zones, setting scale ----

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake)), HarmonyPostfix]
    private static void FireplaceAwake(Fireplace __instance)
    {
        // IsChangeable reads the creator from the ZDO, so a fire without one is never tracked.
        if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null)
        {
            return;
        }

        List<Zone> list = new List<Zone>();
        foreach (EffectArea area in __instance.GetComponentsInChildren<EffectArea>(true))
        {
            // Our copy also carries Heat and sits under the fire, so it must not be picked up as
            // an original zone.
            if ((area.m_type & EffectArea.Type.Heat) != 0 && area.name != ZoneName)
            {
                // The type is recorded before any change, so Restore can put back the full set of
                // flags.
                list.Add(new Zone { Area = area, OriginalType = area.m_type });
            }
        }

        if (list.Count == 0)
        {
            return;
        }

        Fires[__instance] = list;
        Apply(__instance, list);
    }

    // Awake runs when the fire is first built, before the game stamps its creator
    // (Piece.SetCreator). The creator is what tells a fire the player built from one set
    // in the world at load: without this, a changed range on one of those quietly did
    // nothing.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator)), HarmonyPostfix]
    private static void SetCreator(Piece __instance)
    {
        Fireplace fire = __instance.GetComponent<Fireplace>();
        if (fire != null && Fires.TryGetValue(fire, out List<Zone> zones))
        {
            Apply(fire, zones);
        }
    }

    // ---- which fires the range applies to ----

    private static bool IsChangeable(Fireplace fire, out string reason)
    {
        Piece piece = fire.GetComponent<Piece>();
        if (piece == null || piece.m_comfortGroup != Piece.ComfortGroup.Fire || piece.m_comfort <= 0)
        {
            reason = "not a comfort fire";
            return false;
        }

        // A zero creator means none was stamped yet. SetCreator re-applies once one is.
        if (!fire.m_nview.IsValid() || fire.m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == 0L)
        {
            reason = "not player-built";
            return false;
        }

        reason = null;
        return true;
    }

    private static void ApplyAll()
    {
        // This iterates over a copy, so entries can be removed inside the loop.
        foreach (KeyValuePair<Fireplace, List<Zone>> fire in Fires.ToList())
        {
            if (fire.Key == null)
            {
                Fires.Remove(fire.Key);
                continue;
            }

            Apply(fire.Key, fire.Value);
        }
    }

    private static void Apply(Fireplace fire, List<Zone> zones)
    {
        int percent = BaseConfig.FireRangePercent.Value;
        // At 100 % every zone is restored, even on fires that qualify.
        bool changed = percent != 100 && IsChangeable(fire, out _);

        foreach (Zone zone in zones)
        {
            if (zone.Area == null)
            {
                continue;
            }

            // Scale only when the range is changed and this fire qualifies.
            if (changed)
            {
                Change(zone, percent / 100f);
            }
            else
            {
                Restore(zone);
            }
        }
    }

    private static void Change(Zone zone, float factor)
    {
        Collider source = zone.Area.GetComponent<Collider>();
        // The copy is made once and reused. Later changes only resize it.
        if (zone.Extra == null)
        {
            zone.Extra = CreateExtra(zone.Area, source);
            // For an unsupported shape the original keeps its heat and the fire stays vanilla.
            if (zone.Extra == null)
            {
                return;
            }
        }

        CopySize(source, zone.Extra.GetComponent<Collider>(), factor);
        // Heat is removed only once a copy exists, so a fire is never left with no warm zone.
        zone.Area.m_type &= ~EffectArea.Type.Heat;
        zone.Area.m_isHeatType = false;
    }

    private static void Restore(Zone zone)
    {
        if (zone.Extra != null)
        {
            UnityEngine.Object.Destroy(zone.Extra.gameObject);
            zone.Extra = null;
        }

        // Heat still being set means Change never ran on this zone, so there is nothing to put
        // back.
        if ((zone.Area.m_type & EffectArea.Type.Heat) != 0)
        {
            return; // never touched
        }

        zone.Area.m_type = zone.OriginalType;
        zone.Area.m_isHeatType = true;

        // If the local player already stands inside the restored zone, count them as
        // inside so its warmth applies at once.
        Player player = Player.m_localPlayer;
        Collider c = zone.Area.m_collider;
        if (player != null
            && c != null && c.enabled
            && zone.Area.gameObject.activeInHierarchy
            && !zone.Area.m_collidedWithCharacter.Contains(player))
        {
            Vector3 p = player.GetCenterPoint();
            // ClosestPoint returns the point itself when it lies inside the collider, so a gap
            // under 1 cm counts as inside.
            if (((c.ClosestPoint(p) - p).sqrMagnitude) < 0.0001f)
            {
                zone.Area.m_collidedWithCharacter.Add(player);
            }
        }
    }

    // A copy of the warmth zone on a child object: same collider type, carrying the heat.
    // It is built inactive and switched on once its components are added.
    private static EffectArea CreateExtra(EffectArea area, Collider source)
    {
        if (!(source is SphereCollider)
            && !(source is CapsuleCollider)
            && !(source is BoxCollider))
        {
            if (!_warnedShape)
            {
                Log.Warn("Fire warmth zone on " + area.name + " has an unexpected shape ("
                    + (source?.GetType().Name ?? "none") + "); left vanilla.");
            }

            // The warning is logged once per session, however many fires have odd shapes.
            _warnedShape = true;
            return null;
        }

        GameObject go = new GameObject(ZoneName);
        // AddComponent on an active object runs Awake at once. Building inactive delays that until
        // type and playerOnly are set.
        go.SetActive(false);
        go.layer = area.gameObject.layer;
        // With worldPositionStays false the child sits at the zone's origin and inherits its
        // scale. That is why CopySize copies local centre and size unchanged.
        go.transform.SetParent(area.transform, false);
        go.AddComponent(source.GetType());
        EffectArea copy = go.AddComponent<EffectArea>();
        copy.m_type = EffectArea.Type.Heat;
        copy.m_playerOnly = area.m_playerOnly;
        go.SetActive(true);
        return copy;
    }

    // Give the copy the same shape as the original, scaled by factor.
    private static void CopySize(Collider source, Collider target, float factor)
    {
        if (source is SphereCollider s && target is SphereCollider ts)
        {
            ts.center = s.center;
            ts.radius = s.radius * factor;
        }
        else if (source is CapsuleCollider cap && target is CapsuleCollider tc)
        {
            tc.center = cap.center;
            tc.direction = cap.direction;
            tc.radius = cap.radius * factor;
            // Height is scaled with the radius so the capsule keeps its proportions.
            tc.height = cap.height * factor;
        }
        else if (source is BoxCollider box && target is BoxCollider tb)
        {
            tb.center = box.center;
            // All three axes are scaled, height included.
            tb.size = box.size * factor;
        }
    }

    // Reach in metres, with the object's world scale applied.
    private static float Radius(Collider collider)
    {
        if (collider == null)
        {
            return 0f;
        }

        // Collider sizes are local. A radius of 5 under a scale of 2 reads as 10 m.
        Vector3 s = collider.transform.lossyScale;
        float horizontal = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
        switch (collider)
        {
            case SphereCollider sphere:
                // A sphere grows with its largest scale axis, vertical included.
                return sphere.radius * Mathf.Max(horizontal, Mathf.Abs(s.y));
            case CapsuleCollider capsule:
                // The capsule's height is ignored; only its horizontal reach counts.
                return capsule.radius * horizontal;
            case BoxCollider box:
                // This is half the wider horizontal side. A 6 x 4 box at scale 1 gives 3 m.
                return Mathf.Max(box.size.x, box.size.z) * 0.5f * horizontal;
            default:
                // Shape fallback
                return collider.bounds.extents.magnitude;
        }
    }

    private static float OriginalWarmth(List<Zone> zones)
    {
        // DefaultIfEmpty keeps Max from throwing when every zone has been destroyed.
        return zones.Where(z => z.Area != null)
                    .Select(z => Radius(z.Area.GetComponent<Collider>()))
                    .DefaultIfEmpty(0f).Max();
    }

    /// <summary>
    /// This returns 0 when no zone carries heat, and the hover text then adds no line.
    /// </summary>
    private static float CurrentWarmth(List<Zone> zones)
    {
        // The scaled copy if there is one, else the original zone while it still carries heat.
        return zones.Where(z => z.Area != null)
                    .Select(z => z.Extra != null ? Radius(z.Extra.GetComponent<Collider>())
                         : (z.Area.m_type & EffectArea.Type.Heat) != 0 ? Radius(z.Area.GetComponent<Collider>())
                         : 0f)
                    .DefaultIfEmpty(0f).Max();
    }

    /// <summary>
    /// 7.46 gives "7.5 m" and 12.6 gives "13 m".
    /// </summary>
    private static string Meters(float m) =>
        m.ToString(m < 10f ? "0.#" : "0", CultureInfo.InvariantCulture) + " m";

    // ---- hover text ----
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText)), HarmonyPostfix]
    private static void FireplaceHover(Fireplace __instance, ref string __result)
    {
        if (!BaseConfig.ShowFireRange.Value || string.IsNullOrEmpty(__result))
        {
            return;
        }

        if (!Fires.TryGetValue(__instance, out List<Zone> zones))
        {
            return;
        }

        float current = CurrentWarmth(zones);
        if (current <= 0f)
        {
            return;
        }

        __result += "\n<color=" + LineColor + ">Warmth: " + Meters(current) + "</color>";
    }

    // ---- `vqol fires` ----

    // Lists the fires near the player and how far their warmth reaches.
    // Runs on the client's main thread, only on demand.
    internal static IEnumerable<string> Describe(float range)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            yield return "Load into a world first.";
            yield break;
        }

        Vector3 me = player.transform.position;
        List<KeyValuePair<Fireplace, List<Zone>>> near = Fires
            .Where(f => f.Key != null && Vector3.Distance(f.Key.transform.position, me) <= range)
            .OrderBy(f => Vector3.Distance(f.Key.transform.position, me))
            .ToList();

        if (near.Count == 0)
        {
            yield return string.Format("No fires within {0:0} m.", range);
            yield break;
        }

        int percent = BaseConfig.FireRangePercent.Value;
        foreach (KeyValuePair<Fireplace, List<Zone>> pair in near)
        {
            // Fires that don't qualify show the reason IsChangeable gave.
            string state = IsChangeable(pair.Key, out string why) ? (
                percent == 100 ? "vanilla: range is 100 %" : string.Format("{0} %", percent))
                : "vanilla: " + why;
            string zone = string.Join(" / ", pair.Value.Select(z => z.OriginalType.ToString()));
            string line = Localization.instance.Localize(pair.Key.m_name)
                + " (" + Utils.GetPrefabName(pair.Key.gameObject) + "), "
                + string.Format("{0:0} m away: warmth {1} ",
                    Vector3.Distance(pair.Key.transform.position, me), Meters(OriginalWarmth(pair.Value)))
                + "-> " + Meters(CurrentWarmth(pair.Value)) + " (" + state + "; zone: " + zone + ")";
            Log.Info("Fire: " + line);
            yield return line;
        }
    }

}
