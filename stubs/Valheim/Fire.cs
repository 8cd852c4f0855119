// Plain stand-in for Valheim: Fireplace, EffectArea (warmth zones), EffectList, Cover and PrivateArea (wards).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_firepit";
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public float m_heatRadius = 3f;

    // Builds the heat zone child when the fire has none, and starts a new fire with its start fuel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        if (GetComponentsInChildren<EffectArea>(true).Length == 0)
        {
            var heat = new GameObject("heat");
            heat.SetActive(false);
            heat.transform.SetParent(transform, false);
            var sphere = heat.AddComponent<SphereCollider>();
            sphere.radius = m_heatRadius;
            sphere.isTrigger = true;
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            heat.SetActive(true);
        }
        if (m_nview.GetZDO() == null) return;
        if (m_fuelItem == null && ObjectDB.instance != null)
        {
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            if (wood) m_fuelItem = wood.GetComponent<ItemDrop>();
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        float fuel = GetFuel();
        // Burns fuel by frame time, and only while the owner's Update runs. The game's fireplace
        // instead burns by the world time elapsed since a time stored on the object, so a fire
        // left unloaded still drains there. Example: a 0.03 s frame with m_secPerFuel 3 takes 0.01
        // fuel.
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview.IsValid() || m_infiniteFuel) return "";
        string fuel = m_fuelItem ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(
            $"{m_name} ( $piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{(int)m_maxFuel} )" +
            $"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use {fuel}");
    }

    // Adds one piece of fuel from the user's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel || m_fuelItem == null || !m_nview.IsValid()) return false;
        Player player = user as Player;
        if (player == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!player.GetInventory().HaveItem(fuel, true))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel);
            return false;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_fireadding " + fuel);
        player.GetInventory().RemoveItem(fuel, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        if (m_fuelItem == null || player == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (player.GetInventory().HaveItem(fuel, true)) return true;
        if (sendErrorMessage) player.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
        return false;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128,
    }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public bool m_isHeatType;
    public bool m_playerOnly;
    public Collider m_collider;
    public List<Character> m_collidedWithCharacter = new List<Character>();

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        m_isHeatType = (m_type & Type.Heat) != 0;
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    public void OnDestroy() => s_allAreas.Remove(this);

    // Keeps the list of characters standing in the area (what triggers report in the game).
    public void Update()
    {
        if (m_collider == null) return;
        m_collidedWithCharacter.RemoveAll(c => c == null || !Contains(c));
        foreach (Character c in Character.s_characters)
            if (c && (!m_playerOnly || c is Player) && !m_collidedWithCharacter.Contains(c) && Contains(c)) m_collidedWithCharacter.Add(c);
    }

    public bool Contains(Character c)
    {
        Vector3 p = c.transform.position;
        return m_collider.enabled && (m_collider.ClosestPoint(p) - p).sqrMagnitude < 0.0001f;
    }

    // The first live area of that type whose collider reaches within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || (area.m_type & type) == 0 || !area.gameObject.activeInHierarchy) continue;
            Collider c = area.m_collider;
            if (c == null || !c.enabled) continue;
            if ((c.ClosestPoint(p) - p).magnitude <= radius + 0.0001f) return area;
        }
        return null;
    }
}

// Effects to spawn at a point: the prefabs are copied there.
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// Here scale and variant are ignored, so every prefab spawns at its own scale. The game's
    /// effect list applies the scale and skips entries whose variant does not match.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (!prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Cover from the sky: rays cast from the point over the upper hemisphere, counted against the solid colliders around.
public static class Cover
{
    public static Vector3[] _rays;

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        _rays ??= MakeRays();
        Vector3 start = startPos + Vector3.up * offset;
        var solids = new List<Collider>();
        foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            if (c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && c.GetComponent<EffectArea>() == null && c.GetComponentInParent<Character>() == null)
                solids.Add(c);

        int hits = 0;
        foreach (Vector3 dir in _rays)
            if (Hits(solids, start, dir)) hits++;
        coverPercentage = (float)hits / _rays.Length;
        underRoof = Hits(solids, start, Vector3.up);
    }

    // A ray hits a collider when it enters the collider's bounds within 30 m (a ray starting inside one leaves it).
    public static bool Hits(List<Collider> solids, Vector3 start, Vector3 dir)
    {
        // Tests each ray against the axis-aligned bounds of the collider, with a slab test on x, y
        // and z, rather than casting physics rays as the game does. A slanted roof or an
        // open-sided shelter therefore covers as its whole box.
        foreach (Collider c in solids)
        {
            Bounds b = c.bounds;
            float enter = 0f, exit = 30f;
            bool miss = false;
            for (int axis = 0; axis < 3 && !miss; axis++)
            {
                float o = axis == 0 ? start.x : axis == 1 ? start.y : start.z;
                float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                if (Mathf.Abs(d) < 1e-6f)
                {
                    miss = o < lo || o > hi;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                enter = Mathf.Max(enter, t1);
                exit = Mathf.Min(exit, t2);
                miss = enter > exit;
            }
            if (!miss && enter > 0.01f) return true;
        }
        return false;
    }

    public static Vector3[] MakeRays()
    {
        var rays = new List<Vector3>();
        for (int ring = 0; ring < 3; ring++)
        {
            float pitch = (20f + ring * 30f) * Mathf.Deg2Rad;
            for (int i = 0; i < 8; i++)
            {
                float yaw = i * Mathf.PI / 4f;
                rays.Add(new Vector3(Mathf.Cos(pitch) * Mathf.Cos(yaw), Mathf.Sin(pitch), Mathf.Cos(pitch) * Mathf.Sin(yaw)));
            }
        }
        rays.Add(Vector3.up);
        return rays.ToArray();
    }
}

// A ward: inside its radius only its owner and the permitted players have access.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_ownerID;
    public List<long> m_permittedPlayers = new List<long>();

    public void Awake()
    {
        if (!m_allAreas.Contains(this)) m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;

    public bool IsInside(Vector3 point, float radius) =>
        Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool HaveLocalAccess()
    {
        long id = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        return id == m_ownerID || m_permittedPlayers.Contains(id);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.gameObject.activeInHierarchy || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (!area.HaveLocalAccess())
            {
                if (flash && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
        }
        return true;
    }
}
