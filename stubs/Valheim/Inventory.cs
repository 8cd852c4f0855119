// Plain stand-in for Valheim: Inventory, a width x height grid of stacks.
//
// Stacks merge by shared name, quality and world level up to m_shared.m_maxStackSize. Every change calls
// Changed(), which runs m_onChanged. Save/Load: int version 1, int count, then per item: string prefab name,
// int stack, float durability, int x, int y, bool equipped, int quality, int variant, long crafterID,
// string crafterName, int n + n x (string key, string value), int worldLevel, bool pickedUp.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name and background are dropped here; the game's Inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public IEnumerable<ItemDrop.ItemData> GetAllItemsInGridOrder() =>
        m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    public ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData like) =>
        m_inventory.Find(i => i != like && CanStack(i, like) && i.m_stack < i.m_shared.m_maxStackSize);

    // Fills matching stacks first, then puts the rest (this item) in an empty slot. If that fails,
    // returns false and item.m_stack is what was left over.
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool all = Put(item);
        Changed();
        return all;
    }

    public bool Put(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
        {
            for (var free = FindFreeStackItem(item); free != null && item.m_stack > 0; free = FindFreeStackItem(item))
            {
                int n = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
                free.m_stack += n;
                item.m_stack -= n;
            }
        }
        if (item.m_stack <= 0) return true;
        var slot = FindEmptySlot();
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return true;
    }

    // The item as the game loads it: a copy of the prefab's item data, the stack clamped to the max.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool findFreeSlot, bool callChanged)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        if (prefab == null)
        {
            System.Console.WriteLine($"[Warning:Inventory] No item prefab with hash {prefabHash}: item skipped.");
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_customData = customData != null ? new Dictionary<string, string>(customData) : new Dictionary<string, string>();
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        if (!InBounds(pos.x, pos.y) || GetItemAt(pos.x, pos.y) != null)
        {
            if (!findFreeSlot) return null;
            pos = FindEmptySlot();
            if (pos.x < 0) return null;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        if (callChanged) Changed();
        return item;
    }

    // The whole stack: onto matching stacks, then into an empty slot; the rest stays in fromInventory.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item)) return false;
        var pos = item.m_gridPos;
        fromInventory.m_inventory.Remove(item);
        bool all = Put(item);
        if (!all)
        {
            item.m_gridPos = pos;
            fromInventory.m_inventory.Add(item);
        }
        Changed();
        if (fromInventory != this) fromInventory.Changed();
        return all;
    }

    // Up to amount into slot (x, y): an empty slot, or merged into the same item there.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || !InBounds(x, y)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        var target = GetItemAt(x, y);
        if (target == item) return true;
        if (target != null)
        {
            if (!CanStack(target, item) || target.m_shared.m_maxStackSize <= 1) return false;
            int n = Math.Min(target.m_shared.m_maxStackSize - target.m_stack, amount);
            if (n <= 0) return false;
            target.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        else if (amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            var part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            item.m_stack -= amount;
            m_inventory.Add(part);
        }
        Changed();
        if (fromInventory != this) fromInventory.Changed();
        return true;
    }

    public static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        (name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
        && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItemsByName(string[] names, int quality, bool matchWorldLevel) =>
        m_inventory.Where(i => names.Contains(i.m_shared.m_name) && Matches(i, null, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Exists(i => Matches(i, name, -1, matchWorldLevel));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
        {
            bool named = isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name;
            if (named && Matches(item, null, quality, true)) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var item in GetAllItemsInGridOrder())
        {
            var t = item.m_shared.m_itemType;
            if (t != ItemDrop.ItemData.ItemType.Ammo && t != ItemDrop.ItemData.ItemType.AmmoNonEquipable
                && t != ItemDrop.ItemData.ItemType.Consumable) continue;
            if (item.m_shared.m_ammoType != ammoName) continue;
            if (matchPrefabName != null && (item.m_dropPrefab == null || item.m_dropPrefab.name != matchPrefabName)) continue;
            return item;
        }
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes amount across the matching stacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// Sums the weights on every call, whereas the game's inventory caches the total and refreshes
    /// it when Changed runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        // Always writes version 1, and Load reads the version without checking it, so only this
        // stub's own layout round-trips. The game's inventory writes its current version and reads
        // older layouts by version.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt(); // version
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) customData[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            if (prefab.Length > 0)
                AddItem(prefab.GetStableHashCode(), stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp, true, false);
        }
        Changed();
    }
}
