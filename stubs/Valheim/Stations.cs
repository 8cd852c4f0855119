// Plain stand-in for Valheim: the stations (smelter, cooking station, fermenter, turret, shield generator, catapult), switches and producers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// Shared plumbing of the stations: messages, new items, child switches.
internal static class StationUse
{
    internal const string UseKey = "\n[<color=yellow><b>$KEY_Use</b></color>] ";

    internal static void Say(Player player, string msg) => player.Message(MessageHud.MessageType.Center, msg);

    internal static bool Fail(Player player, string msg)
    {
        Say(player, msg);
        return false;
    }

    // The first item in the inventory of one of these kinds.
    internal static ItemDrop.ItemData FindFirst(Inventory inventory, IEnumerable<ItemDrop> kinds)
    {
        foreach (ItemDrop kind in kinds)
        {
            ItemDrop.ItemData item = kind ? inventory.GetItem(kind.m_itemData.m_shared.m_name, -1, false) : null;
            if (item != null) return item;
        }
        return null;
    }

    // One piece of the station's fuel from the player's inventory, sent to the owner as "RPC_AddFuel".
    internal static bool AddFuel(Player player, ZNetView nview, ItemDrop fuelItem, ItemDrop.ItemData item, float fuel, int maxFuel)
    {
        string name = Name(fuelItem);
        if (item != null && item.m_shared.m_name != name) return Fail(player, "$msg_wrongitem");
        if (fuel > maxFuel - 1) return Fail(player, "$msg_itsfull");
        if (!player.GetInventory().HaveItem(name, true)) return Fail(player, "$msg_donthaveany " + name);
        Say(player, "$msg_added " + name);
        player.GetInventory().RemoveItem(name, 1, -1, true);
        nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    // Takes one of the item for the station and tells its owner.
    internal static bool Added(Player player, ItemDrop.ItemData item, ZNetView nview, string rpc, params object[] args)
    {
        Say(player, "$msg_added " + item.m_shared.m_name);
        player.GetInventory().RemoveItem(item, 1);
        nview.InvokeRPC(rpc, args);
        return true;
    }

    internal static bool Can(Player player, bool ok, bool sendErrorMessage, string msg)
    {
        if (!ok && sendErrorMessage) Say(player, msg);
        return ok;
    }

    internal static void AddFuelRpc(ZNetView nview, float fuel, int maxFuel)
    {
        if (nview.IsOwner()) nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, maxFuel));
    }

    internal static string Name(ItemDrop drop) => drop ? drop.m_itemData.m_shared.m_name : "";

    // A fresh item of that prefab, or null when the item table has no such prefab.
    internal static ItemDrop.ItemData MakeItem(string prefabName, int stack)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        return item;
    }

    internal static void Give(Player player, string prefabName, int stack) => Give(player, MakeItem(prefabName, stack));

    // Gives an item to the player; what does not fit is dropped at the player's feet.
    internal static void Give(Player player, ItemDrop.ItemData item)
    {
        if (item == null) return;
        var pile = new Inventory("give", null, 8, 4);
        pile.AddItem(item);
        foreach (ItemDrop.ItemData stack in pile.GetAllItems().ToList()) player.GetInventory().MoveItemToThis(pile, stack);
        foreach (ItemDrop.ItemData rest in pile.GetAllItems().ToList()) player.DropItem(pile, rest, rest.m_stack);
    }

    internal static Switch NewSwitch(Transform parent, string name, Switch.Callback use, Switch.TooltipCallback hover)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var sw = go.AddComponent<Switch>();
        sw.m_onUse = use;
        sw.m_onHover = hover;
        return sw;
    }

    internal static ZNetView View(Component c) => c.GetComponent<ZNetView>() ?? c.gameObject.AddComponent<ZNetView>();

    internal static List<string> ReadList(ZDO zdo, string key)
    {
        string text = zdo.GetString(key, "");
        return text.Length == 0 ? new List<string>() : text.Split(',').ToList();
    }

    internal static void WriteList(ZDO zdo, string key, List<string> list) => zdo.Set(key, string.Join(",", list));
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);

}

public class Windmill : MonoBehaviour
{
    public float m_minWindSpeed = 0.1f;
    public float m_windIntensity = 1f;

    /// <summary>
    /// Power here is the m_windIntensity field itself, or zero when it is below m_minWindSpeed.
    /// Valheim's windmill instead reads the world's wind and its own cover, so a smelter in this
    /// stub bakes at a fixed rate.
    /// </summary>
    public float GetPowerOutput() => m_windIntensity >= m_minWindSpeed ? m_windIntensity : 0f;
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public int m_maxOre = 10;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Windmill m_windmill;
    public bool m_requiresRoof;
    public bool m_haveRoof = true;
    public bool m_blockedSmoke;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public float m_nextRoofCheck;

    public const string Queued = "smelter_queue", Done = "smelter_done", BakeTimer = "smelter_bake";

    public void Awake()
    {
        m_nview = StationUse.View(this);
        if (m_addOreSwitch == null) m_addOreSwitch = StationUse.NewSwitch(transform, "add_ore", OnAddOre, OnHoverAddOre);
        if (m_addWoodSwitch == null) m_addWoodSwitch = StationUse.NewSwitch(transform, "add_fuel", OnAddFuel, OnHoverAddFuel);
        if (m_emptyOreSwitch == null) m_emptyOreSwitch = StationUse.NewSwitch(transform, "empty", OnEmpty, OnHoverEmptyOre);
        if (m_windmill == null) m_windmill = GetComponentInChildren<Windmill>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public int GetQueueSize() => m_nview.IsValid() ? StationUse.ReadList(m_nview.GetZDO(), Queued).Count : 0;
    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public float GetBakeTimer() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(BakeTimer, 0f) : 0f;
    public int GetProcessedCount() => m_nview.IsValid() ? StationUse.ReadList(m_nview.GetZDO(), Done).Count : 0;

    public ItemConversion GetConversion(ItemDrop.ItemData item) =>
        item == null ? null : m_conversion.FirstOrDefault(c => c.m_from && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    // The first item in the inventory this smelter takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => StationUse.FindFirst(inventory, m_conversion.Select(c => c.m_from));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || !m_nview.IsValid()) return false;
        if (item == null)
        {
            item = FindCookableItem(player.GetInventory());
            if (item == null) return StationUse.Fail(player, "$msg_noprocessableitems");
        }
        ItemConversion conversion = GetConversion(item);
        if (conversion == null) return StationUse.Fail(player, "$msg_wontwork");
        if (GetQueueSize() >= m_maxOre) return StationUse.Fail(player, "$msg_itsfull");
        return StationUse.Added(player, item, m_nview, "RPC_AddOre", conversion.m_from.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        return user is Player player && m_nview.IsValid() && m_fuelItem && m_maxFuel > 0
            && StationUse.AddFuel(player, m_nview, m_fuelItem, item, GetFuel(), m_maxFuel);
    }

    // Hands the processed items to the user.
    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || !m_nview.IsValid()) return false;
        List<string> done = StationUse.ReadList(m_nview.GetZDO(), Done);
        if (done.Count == 0) return false;
        // The finished items go straight into the user's inventory, and what does not fit drops at
        // their feet. Valheim's smelter instead spawns them in the world at its output point.
        foreach (var group in done.GroupBy(n => n)) StationUse.Give(player, group.Key, group.Count());
        StationUse.WriteList(m_nview.GetZDO(), Done, new List<string>());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        Inventory inventory = player.GetInventory();
        if (FindCookableItem(inventory) != null || (m_fuelItem && inventory.HaveItem(StationUse.Name(m_fuelItem), true))) return true;
        if (sendErrorMessage) StationUse.Say(player, "$msg_noprocessableitems");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() =>
        Localization.instance.Localize($"{m_name} ({GetQueueSize()}/{m_maxOre}){StationUse.UseKey}$piece_smelter_add");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() =>
        Localization.instance.Localize($"{m_name} ($piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{m_maxFuel}){StationUse.UseKey}$piece_smelter_add {StationUse.Name(m_fuelItem)}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverEmptyOre() =>
        Localization.instance.Localize($"{m_name} ({GetProcessedCount()} $piece_smelter_ready){StationUse.UseKey}$piece_smelter_empty");

    public void RPC_AddOre(long sender, string prefabName)
    {
        if (!m_nview.IsOwner()) return;
        List<string> queue = StationUse.ReadList(m_nview.GetZDO(), Queued);
        queue.Add(prefabName);
        StationUse.WriteList(m_nview.GetZDO(), Queued, queue);
    }

    public void RPC_AddFuel(long sender) => StationUse.AddFuelRpc(m_nview, GetFuel(), m_maxFuel);

    // The owner bakes the first queued item, burning fuel as it goes.
    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_requiresRoof && Time.time >= m_nextRoofCheck)
        {
            m_nextRoofCheck = Time.time + 1f;
            Cover.GetCoverForPoint(transform.position, out _, out m_haveRoof);
        }
        ZDO zdo = m_nview.GetZDO();
        List<string> queue = StationUse.ReadList(zdo, Queued);
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        if (queue.Count == 0 || (m_maxFuel > 0 && GetFuel() <= 0f) || (m_requiresRoof && !m_haveRoof) || m_blockedSmoke || power <= 0.0001f)
            return;

        // Only frame time counts here, and only while the owner has the station loaded. Valheim's
        // smelter stores a start time in its ZDO and also catches up on time that passed while the
        // area was unloaded.
        float dt = Time.deltaTime * power;
        if (m_maxFuel > 0) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt * m_fuelPerProduct / m_secPerProduct));
        float timer = GetBakeTimer() + dt;
        if (timer >= m_secPerProduct)
        {
            timer -= m_secPerProduct;
            string from = queue[0];
            queue.RemoveAt(0);
            StationUse.WriteList(zdo, Queued, queue);
            ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == from);
            if (conversion != null && conversion.m_to)
            {
                List<string> done = StationUse.ReadList(zdo, Done);
                done.Add(conversion.m_to.name);
                StationUse.WriteList(zdo, Done, done);
            }
        }
        zdo.Set(BakeTimer, timer);
    }
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { NotDone, Done, Burnt }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "$piece_cookingstation";
    public ZNetView m_nview;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public string m_noCookableItemsMessage = "$msg_nocookitems";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;

    public void Awake()
    {
        m_nview = StationUse.View(this);
        if (m_slots == null || m_slots.Length == 0)
        {
            m_slots = new Transform[3];
            for (int i = 0; i < m_slots.Length; i++)
            {
                m_slots[i] = new GameObject("slot" + i).transform;
                m_slots[i].SetParent(transform, false);
            }
        }
        if (m_addFoodSwitch == null) m_addFoodSwitch = StationUse.NewSwitch(transform, "add_food", OnAddFoodSwitch, HoverText);
        if (m_addFuelSwitch == null) m_addFuelSwitch = StationUse.NewSwitch(transform, "add_fuel", OnAddFuelSwitch, OnHoverFuelSwitch);
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public static string SlotKey(int slot) => "slot" + slot;
    public static string TimeKey(int slot) => "slot" + slot + "_time";

    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    // A conversion by its raw or cooked prefab name.
    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.FirstOrDefault(c => (c.m_from && c.m_from.name == itemName) || (c.m_to && c.m_to.name == itemName));

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out string ingredient)
    {
        itemName = "";
        cookedTime = 0f;
        status = Status.NotDone;
        ingredient = "";
        if (!m_nview.IsValid() || slot < 0 || slot >= m_slots.Length) return;
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString(SlotKey(slot), "");
        cookedTime = zdo.GetFloat(TimeKey(slot), 0f);
        if (itemName == "") return;
        ItemConversion conversion = GetItemConversion(itemName);
        ingredient = conversion != null && conversion.m_from ? conversion.m_from.name : itemName;
        if (m_overCookedItem && itemName == m_overCookedItem.name) status = Status.Burnt;
        else if (conversion != null && conversion.m_to && conversion.m_to.name == itemName) status = Status.Done;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (item == "") return i;
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => StationUse.FindFirst(inventory, m_conversion.Select(c => c.m_from));

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnInteract(user);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnUseItem(user, item);

    // Takes a finished (or burnt) item off first; otherwise puts the first cookable item on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        if (!(user is Player player) || !m_nview.IsValid()) return false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item == "" || status == Status.NotDone) continue;
            StationUse.Give(player, item, 1);
            m_nview.InvokeRPC("RPC_RemoveDoneItem", i);
            return true;
        }
        ItemDrop.ItemData food = FindCookableItem(player.GetInventory());
        if (food == null) return StationUse.Fail(player, m_noCookableItemsMessage);
        return Cook(player, food);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || item == null || !m_nview.IsValid()) return false;
        return Cook(player, item);
    }

    public bool Cook(Player player, ItemDrop.ItemData item)
    {
        ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conversion == null) return StationUse.Fail(player, "$msg_cantcookthis");
        if (m_useFuel && GetFuel() <= 0f) return StationUse.Fail(player, "$msg_nofuel");
        if (GetFreeSlot() < 0) return StationUse.Fail(player, "$msg_nocookroom");
        return StationUse.Added(player, item, m_nview, "RPC_AddItem", conversion.m_from.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) =>
        item == null ? OnInteract(user) : OnUseItem(user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return user is Player player && m_useFuel && m_fuelItem && m_nview.IsValid()
            && StationUse.AddFuel(player, m_nview, m_fuelItem, item, GetFuel(), m_maxFuel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        return StationUse.Can(player, FindCookableItem(player.GetInventory()) != null, sendErrorMessage, m_noCookableItemsMessage);
    }

    public string GetHoverText() => HoverText();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string HoverText() =>
        Localization.instance.Localize($"{m_name}{StationUse.UseKey}$piece_cstand_cook");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverFuelSwitch() =>
        Localization.instance.Localize($"{m_name} ($piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{m_maxFuel}){StationUse.UseKey}$piece_smelter_add {StationUse.Name(m_fuelItem)}");

    public void RPC_AddItem(long sender, string prefabName)
    {
        if (!m_nview.IsOwner()) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        m_nview.GetZDO().Set(SlotKey(slot), prefabName);
        m_nview.GetZDO().Set(TimeKey(slot), 0f);
    }

    public void RPC_RemoveDoneItem(long sender, int slot)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(SlotKey(slot), "");
        m_nview.GetZDO().Set(TimeKey(slot), 0f);
    }

    public void RPC_AddFuel(long sender) => StationUse.AddFuelRpc(m_nview, GetFuel(), m_maxFuel);

    // The owner cooks every loaded slot: raw turns cooked after the cook time, cooked burns after twice that.
    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = Time.deltaTime;
        if (m_useFuel)
        {
            if (GetFuel() <= 0f) return;
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out _);
            if (item == "" || status == Status.Burnt) continue;
            ItemConversion conversion = GetItemConversion(item);
            if (conversion == null) continue;
            time += dt;
            zdo.Set(TimeKey(i), time);
            if (status == Status.NotDone && time >= conversion.m_cookTime && conversion.m_to)
                zdo.Set(SlotKey(i), conversion.m_to.name);
            else if (status == Status.Done && m_canOvercookItems && m_overCookedItem && time >= conversion.m_cookTime * 2f)
                zdo.Set(SlotKey(i), m_overCookedItem.name);
        }
    }
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public string m_name = "$piece_fermenter";
    public ZNetView m_nview;
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_hasRoof = true;
    public bool m_exposed;
    public float m_nextCoverCheck;

    public const string Content = "fermenter_content", StartTime = "fermenter_start";

    public void Awake()
    {
        m_nview = StationUse.View(this);
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    public string GetContent() => m_nview.IsValid() ? m_nview.GetZDO().GetString(Content, "") : "";

    // Seconds since the content went in (paused while exposed).
    public double GetFermentationTime()
    {
        if (!m_nview.IsValid() || ZNet.instance == null) return 0.0;
        long start = m_nview.GetZDO().GetLong(StartTime, 0L);
        return start == 0L ? 0.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (GetContent() == "") return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public ItemConversion GetConversion(string prefabName) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == prefabName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => StationUse.FindFirst(inventory, m_conversion.Select(c => c.m_from));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text;
        switch (GetStatus())
        {
            case Status.Ready:
                text = $"{m_name} ( $piece_fermenter_ready ){StationUse.UseKey}$piece_fermenter_tap";
                break;
            case Status.Fermenting:
                text = $"{m_name} ( $piece_fermenter_fermenting )";
                break;
            default:
                text = $"{m_name} ( $piece_container_empty ){StationUse.UseKey}$piece_fermenter_add";
                break;
        }
        return Localization.instance.Localize(text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_nview.IsValid()) return false;
        Status status = GetStatus();
        if (status == Status.Ready)
        {
            ItemConversion conversion = GetConversion(GetContent());
            if (conversion != null && conversion.m_to) StationUse.Give(player, conversion.m_to.name, conversion.m_producedItems);
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        if (status != Status.Empty) return false;
        ItemDrop.ItemData item = FindCookableItem(player.GetInventory());
        if (item == null) return StationUse.Fail(player, "$msg_noprocessableitems");
        return AddItem(player, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || item == null || !m_nview.IsValid()) return false;
        return AddItem(player, item);
    }

    public bool AddItem(Player player, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty) return StationUse.Fail(player, "$msg_itsfull");
        ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conversion == null) return StationUse.Fail(player, "$msg_cantaddthis");
        return StationUse.Added(player, item, m_nview, "RPC_AddItem", conversion.m_from.name);
    }

    public void RPC_AddItem(long sender, string prefabName)
    {
        if (!m_nview.IsOwner() || GetContent() != "") return;
        m_nview.GetZDO().Set(Content, prefabName);
        m_nview.GetZDO().Set(StartTime, ZNet.instance.GetTime().Ticks);
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(Content, "");
        m_nview.GetZDO().Set(StartTime, 0L);
    }

    // The owner checks the roof once a second; an exposed barrel does not ferment (its clock stands still).
    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (Time.time >= m_nextCoverCheck)
        {
            m_nextCoverCheck = Time.time + 1f;
            Cover.GetCoverForPoint(transform.position, out float cover, out m_hasRoof);
            m_exposed = cover < 0.7f;
        }
        if (GetStatus() == Status.Fermenting && (!m_hasRoof || m_exposed))
        {
            long start = m_nview.GetZDO().GetLong(StartTime, 0L);
            m_nview.GetZDO().Set(StartTime, start + TimeSpan.FromSeconds(Time.deltaTime).Ticks);
        }
    }
}

public class Turret : MonoBehaviour, Hoverable, Interactable
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public string m_name = "$piece_turret";
    public ZNetView m_nview;
    public int m_maxAmmo = 40;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    public const string Ammo = "turret_ammo", AmmoName = "turret_ammotype";

    public void Awake()
    {
        m_nview = StationUse.View(this);
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(Ammo, 0) : 0;
    public string GetAmmoType() => m_nview.IsValid() ? m_nview.GetZDO().GetString(AmmoName, "") : "";

    public AmmoType GetAllowed(ItemDrop.ItemData item) =>
        item == null ? null : m_allowedAmmo.FirstOrDefault(a => a.m_ammo && a.m_ammo.m_itemData.m_shared.m_name == item.m_shared.m_name);

    // The ammo the user carries that this turret takes (the loaded kind first).
    public ItemDrop.ItemData FindAmmo(Inventory inventory)
    {
        string loaded = GetAmmoType();
        return StationUse.FindFirst(inventory, m_allowedAmmo.Select(a => a.m_ammo).OrderBy(a => a && a.name == loaded ? 0 : 1));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || !m_nview.IsValid()) return false;
        ItemDrop.ItemData item = FindAmmo(player.GetInventory());
        if (item == null) return StationUse.Fail(player, "$msg_noturretammo");
        return UseItem(character, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || item == null || !m_nview.IsValid()) return false;
        AmmoType ammo = GetAllowed(item);
        if (ammo == null) return StationUse.Fail(player, "$msg_wontwork");
        if (GetAmmo() > 0 && GetAmmoType() != ammo.m_ammo.name) return StationUse.Fail(player, "$msg_turretotherammo");
        if (GetAmmo() >= m_maxAmmo) return StationUse.Fail(player, "$msg_itsfull");
        return StationUse.Added(player, item, m_nview, "RPC_AddAmmo", ammo.m_ammo.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        return StationUse.Can(player, FindAmmo(player.GetInventory()) != null, sendErrorMessage, "$msg_noturretammo");
    }

    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name} ( {GetAmmo()}/{m_maxAmmo} ){StationUse.UseKey}$piece_turret_addammo");

    public void RPC_AddAmmo(long sender, string prefabName)
    {
        if (!m_nview.IsOwner() || GetAmmo() >= m_maxAmmo) return;
        m_nview.GetZDO().Set(AmmoName, prefabName);
        m_nview.GetZDO().Set(Ammo, GetAmmo() + 1);
    }
}

public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_shieldgenerator";
    public ZNetView m_nview;
    public Switch m_addFuelSwitch;
    public int m_maxFuel = 10;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();

    public void Awake()
    {
        m_nview = StationUse.View(this);
        if (m_addFuelSwitch == null) m_addFuelSwitch = StationUse.NewSwitch(transform, "add_fuel", OnAddFuel, GetHoverText);
        if (m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public ItemDrop.ItemData FindFuel(Inventory inventory) => StationUse.FindFirst(inventory, m_fuelItems);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || !m_nview.IsValid()) return false;
        if (GetFuel() > m_maxFuel - 1) return StationUse.Fail(player, "$msg_itsfull");
        if (item == null)
        {
            item = FindFuel(player.GetInventory());
            if (item == null) return StationUse.Fail(player, "$msg_donthaveany " + StationUse.Name(m_fuelItems.FirstOrDefault()));
        }
        else if (!m_fuelItems.Any(f => f && f.m_itemData.m_shared.m_name == item.m_shared.m_name))
            return StationUse.Fail(player, "$msg_wrongitem");
        return StationUse.Added(player, item, m_nview, "RPC_AddFuel");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnAddFuel(m_addFuelSwitch, user, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnAddFuel(m_addFuelSwitch, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true)
    {
        return StationUse.Can(player, FindFuel(player.GetInventory()) != null, sendErrorMessage, "$msg_donthaveany " + StationUse.Name(m_fuelItems.FirstOrDefault()));
    }

    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name} ( $piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{m_maxFuel} ){StationUse.UseKey}$piece_smelter_add");

    public void RPC_AddFuel(long sender) => StationUse.AddFuelRpc(m_nview, GetFuel(), m_maxFuel);
}

public class Catapult : MonoBehaviour
{
    public ZNetView m_nview;
    public List<ItemDrop> m_ammoItems = new List<ItemDrop>();

    public const string Loaded = "catapult_loaded";

    public void Awake() => m_nview = StationUse.View(this);

    public string GetLoaded() => m_nview.IsValid() ? m_nview.GetZDO().GetString(Loaded, "") : "";

    // Loads one piece of ammo (the given item, or the first the user carries).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnLoadPointUse(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player player) || !m_nview.IsValid()) return false;
        if (GetLoaded() != "") return StationUse.Fail(player, "$msg_itsfull");
        item ??= StationUse.FindFirst(player.GetInventory(), m_ammoItems);
        ItemDrop kind = item == null ? null : m_ammoItems.FirstOrDefault(a => a && a.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (kind == null) return StationUse.Fail(player, "$msg_donthaveany " + StationUse.Name(m_ammoItems.FirstOrDefault()));
        StationUse.Say(player, "$msg_added " + item.m_shared.m_name);
        player.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(Loaded, kind.name);
        return true;
    }
}

// Beehive and sap collector: one unit per m_secPerUnit of stored progress plus time since the last update.
internal static class Producer
{
    internal static float SecondsSinceLastUpdate(ZDO zdo)
    {
        DateTime now = ZNet.instance.GetTime();
        DateTime last = new DateTime(zdo.GetLong(ZDOVars.s_lastTime, now.Ticks));
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        return (float)Math.Max(0.0, (now - last).TotalSeconds);
    }

    // Returns the units made.
    internal static int Produce(ZDO zdo, float secPerUnit, int maxLevel, bool working)
    {
        float passed = SecondsSinceLastUpdate(zdo);
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        if (!working || level >= maxLevel) return 0;
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + passed;
        int made = Math.Min((int)(product / secPerUnit), maxLevel - level);
        if (made > 0)
        {
            product -= made * secPerUnit;
            zdo.Set(ZDOVars.s_level, level + made);
        }
        zdo.Set(ZDOVars.s_product, level + made >= maxLevel ? 0f : product);
        return made;
    }
}

public class Beehive : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_beehive";
    public ZNetView m_nview;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public float m_maxCover = 0.25f;
    public bool m_inAllowedBiome = true;
    public float m_nextUpdate;

    public void Awake() => m_nview = StationUse.View(this);

    // The world stand-in has no biome map: the hive knows whether it stands where bees live.
    public bool CheckBiome() => m_inAllowedBiome;

    public bool HaveFreeSpace()
    {
        Cover.GetCoverForPoint(transform.position, out float cover, out _);
        return cover <= m_maxCover;
    }

    public int GetHoneyLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null || Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        Producer.Produce(m_nview.GetZDO(), m_secPerUnit, m_maxHoney, CheckBiome() && HaveFreeSpace());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        int level = GetHoneyLevel();
        return Localization.instance.Localize(level == 0
            ? $"{m_name} ( $piece_container_empty )"
            : $"{m_name} ( {level}/{m_maxHoney} ){StationUse.UseKey}$piece_beehive_extract");
    }

}

public class SapCollector : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_sapcollector";
    public ZNetView m_nview;
    public ResourceRoot m_root;
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public float m_nextUpdate;

    public void Awake() => m_nview = StationUse.View(this);

    public int GetLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    public void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null || Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        int made = Producer.Produce(m_nview.GetZDO(), m_secPerUnit, m_maxLevel, m_root != null && m_root.CanDrain(1f));
        if (made > 0) m_root.Drain(made);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize($"{m_name} ( {GetLevel()}/{m_maxLevel} ){StationUse.UseKey}$piece_sapcollector_extract");

}

// The root a sap collector drains.
public class ResourceRoot : MonoBehaviour
{
    public float m_level = 100f;

    public bool CanDrain(float amount) => m_level > amount;

    public void Drain(float amount) => m_level = Mathf.Max(0f, m_level - amount);
}
