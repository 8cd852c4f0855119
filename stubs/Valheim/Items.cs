// Plain stand-in for Valheim: items and crafting data (ItemDrop, ItemData, SharedData, ObjectDB with its small item table, Recipe).
//
// Host API: ObjectDB.instance.CreateItem("Wood", 10) gives a new item (shared data of the prefab, m_dropPrefab set);
// ItemDrop.DropItem(item, amount, pos, rot) puts a pile in the world. The prefabs live under an inactive
// "ObjectDB prefabs" object, so Object.Instantiate(prefab) makes a live copy (Awake runs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// ObjectDB.Build turns s_itemTable into inactive ItemDrop prefabs and s_pieceTable into Piece
/// prefabs. It registers each station by its token, so later pieces and the five recipes can name
/// it, and an unknown item or station name throws. UpdateRegisters indexes the prefabs by the
/// stable hash of their names for GetItemPrefab, CreateItem and ItemDrop.Awake. Awake links a live
/// copy to its prefab's SharedData only once ObjectDB.instance has built those registers.
/// CreateItem and DropItem work on clones, so stack and custom data stay per item while SharedData
/// is common. Unlike the game's items, these carry no physics or network object.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    // A live copy shares the prefab's SharedData, as the game's items do.
    public void Awake()
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null && prefab != gameObject)
        {
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_itemData.m_dropPrefab = prefab;
        }
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go;
        if (item.m_dropPrefab != null)
        {
            go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        }
        else
        {
            go = new GameObject(item.m_shared.m_name);
            go.transform.position = position;
            go.AddComponent<ItemDrop>();
        }
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_worldLevel;
        public bool m_pickedUp;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t != ItemType.Material && t != ItemType.Consumable && t != ItemType.Trophy && t != ItemType.Misc
                   && t != ItemType.AmmoNonEquipable && t != ItemType.None;
        }

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0
            ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        /// <summary>
        /// Builds only the name, description, stack, quality, world level, weight and crafter
        /// lines. The game's tooltip also lists an item's damage, armor, durability and other
        /// stats, which this stub leaves out.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showHeader = true)
        {
            var shared = item.m_shared;
            var sb = new StringBuilder();
            if (showHeader) sb.Append(shared.m_name);
            if (!string.IsNullOrEmpty(shared.m_description)) sb.Append('\n').Append(shared.m_description);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (shared.m_maxStackSize > 1) sb.Append($"\n$item_stack: {stack}/{shared.m_maxStackSize}");
            if (shared.m_maxQuality > 1) sb.Append($"\n$item_quality: {qualityLevel}");
            if (worldLevel > 0) sb.Append($"\n$item_worldlevel: {worldLevel}");
            sb.Append($"\n$item_weight: {shared.m_weight * stack:0.0}");
            if (!crafting && item.m_crafterID != 0) sb.Append($"\n$item_crafter: {item.m_crafterName}");
            return Localization.instance.Localize(sb.ToString());
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public string m_ammoType = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public PieceTable m_buildPieces;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable,
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public bool m_requireOnlyOneIngredient;

}

public class ObjectDB : MonoBehaviour
{
    public sealed class ItemDef
    {
        public string Prefab, Token, English, AmmoType = "";
        public ItemDrop.ItemData.ItemType Type;
        public int MaxStack, MaxQuality = 1;
        public float Weight;
    }

    public sealed class PieceDef
    {
        public string Prefab, Token, English, Station;
        public bool IsStation;
        public Piece.ComfortGroup Group;
        public int Comfort;
        public (string item, int amount)[] Cost;
    }

    public static ItemDef I(string prefab, string token, string english, ItemDrop.ItemData.ItemType type, int maxStack, float weight, string ammo = "", int quality = 1) =>
        new ItemDef { Prefab = prefab, Token = token, English = english, Type = type, MaxStack = maxStack, Weight = weight, AmmoType = ammo, MaxQuality = quality };

    public const ItemDrop.ItemData.ItemType Mat = ItemDrop.ItemData.ItemType.Material, Food = ItemDrop.ItemData.ItemType.Consumable,
        Ammo = ItemDrop.ItemData.ItemType.Ammo, Trophy = ItemDrop.ItemData.ItemType.Trophy;

    public static readonly ItemDef[] s_itemTable =
    {
        I("Wood", "$item_wood", "Wood", Mat, 50, 2f),
        I("FineWood", "$item_finewood", "Fine wood", Mat, 50, 2f),
        I("RoundLog", "$item_roundlog", "Core wood", Mat, 50, 2f),
        I("Stone", "$item_stone", "Stone", Mat, 50, 2f),
        I("Flint", "$item_flint", "Flint", Mat, 50, 1f),
        I("Resin", "$item_resin", "Resin", Mat, 50, 0.3f),
        I("Coal", "$item_coal", "Coal", Mat, 50, 2f),
        I("CopperOre", "$item_copperore", "Copper ore", Mat, 30, 10f),
        I("TinOre", "$item_tinore", "Tin ore", Mat, 30, 10f),
        I("Copper", "$item_copper", "Copper", Mat, 30, 12f),
        I("Tin", "$item_tin", "Tin", Mat, 30, 12f),
        I("Bronze", "$item_bronze", "Bronze", Mat, 30, 12f),
        I("Coins", "$item_coins", "Coins", Mat, 999, 0.1f),
        I("LeatherScraps", "$item_leatherscraps", "Leather scraps", Mat, 50, 0.5f),
        I("DeerHide", "$item_deerhide", "Deer hide", Mat, 50, 1f),
        I("Feathers", "$item_feathers", "Feathers", Mat, 50, 0.1f),
        I("ArrowWood", "$item_arrow_wood", "Wood arrow", Ammo, 100, 0.1f, "$ammo_arrows"),
        I("ArrowFlint", "$item_arrow_flint", "Flinthead arrow", Ammo, 100, 0.1f, "$ammo_arrows"),
        I("Raspberry", "$item_raspberries", "Raspberries", Food, 50, 0.1f),
        I("Honey", "$item_honey", "Honey", Food, 50, 0.2f),
        I("RawMeat", "$item_boar_meat", "Boar meat", Food, 20, 1f),
        I("CookedMeat", "$item_boar_meat_cooked", "Cooked boar meat", Food, 20, 1f),
        I("TrophyBoar", "$item_trophy_boar", "Boar trophy", Trophy, 20, 2f),
        I("TrophyDeer", "$item_trophy_deer", "Deer trophy", Trophy, 20, 2f),
        I("Hammer", "$item_hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f),
        I("Club", "$item_club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, "", 4),
        I("Torch", "$item_torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1, 1f),
    };

    // The hammer's build pieces, cheapest station first (later ones may need it).
    public static readonly PieceDef[] s_pieceTable =
    {
        new PieceDef { Prefab = "piece_workbench", Token = "$piece_workbench", English = "Workbench", IsStation = true, Cost = new[] { ("Wood", 10) } },
        new PieceDef { Prefab = "forge", Token = "$piece_forge", English = "Forge", IsStation = true, Station = "$piece_workbench", Cost = new[] { ("Stone", 4), ("Coal", 4), ("Wood", 10), ("Copper", 6) } },
        new PieceDef { Prefab = "fire_pit", Token = "$piece_firepit", English = "Campfire", Group = Piece.ComfortGroup.Fire, Comfort = 1, Cost = new[] { ("Stone", 5), ("Wood", 2) } },
        new PieceDef { Prefab = "bed", Token = "$piece_bed", English = "Bed", Group = Piece.ComfortGroup.Bed, Comfort = 1, Station = "$piece_workbench", Cost = new[] { ("Wood", 8) } },
        new PieceDef { Prefab = "piece_chair", Token = "$piece_chair", English = "Stool", Group = Piece.ComfortGroup.Chair, Comfort = 1, Station = "$piece_workbench", Cost = new[] { ("Wood", 4) } },
        new PieceDef { Prefab = "rug_deer", Token = "$piece_rug_deer", English = "Deer rug", Group = Piece.ComfortGroup.Carpet, Comfort = 1, Station = "$piece_workbench", Cost = new[] { ("DeerHide", 4) } },
        new PieceDef { Prefab = "woodwall", Token = "$piece_woodwall", English = "Wood wall", Station = "$piece_workbench", Cost = new[] { ("Wood", 2) } },
        new PieceDef { Prefab = "portal_wood", Token = "$piece_portal", English = "Portal", Station = "$piece_workbench", Cost = new[] { ("FineWood", 20), ("Resin", 10) } },
    };

    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_items.Count == 0) Build();
        UpdateRegisters();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) && go != null ? go : null;

    public ItemDrop.ItemData CreateItem(string prefabName, int stack = 1)
    {
        var prefab = GetItemPrefab(prefabName);
        if (prefab == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_worldLevel = Game.m_worldLevel;
        return item;
    }

    // The item table, the hammer's pieces and a few recipes, as inactive prefabs.
    public void Build()
    {
        var holder = new GameObject("ObjectDB prefabs");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);

        var drops = new Dictionary<string, ItemDrop>();
        foreach (var def in s_itemTable)
        {
            var go = new GameObject(def.Prefab);
            go.transform.SetParent(holder.transform, false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData = new ItemDrop.ItemData
            {
                m_dropPrefab = go,
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = def.Token, m_description = def.Token + "_description", m_itemType = def.Type,
                    m_maxStackSize = def.MaxStack, m_maxQuality = def.MaxQuality, m_weight = def.Weight, m_ammoType = def.AmmoType,
                    m_icons = new[] { new Sprite { name = def.Prefab } },
                },
            };
            drops[def.Prefab] = drop;
            m_items.Add(go);
        }

        Piece.Requirement[] Cost(params (string item, int amount)[] cost) =>
            cost.Select(c => new Piece.Requirement { m_resItem = drops[c.item], m_amount = c.amount, m_amountPerLevel = Math.Max(1, c.amount / 2) }).ToArray();

        var stations = new Dictionary<string, CraftingStation>();
        var pieces = new PieceTable();
        foreach (var def in s_pieceTable)
        {
            var go = new GameObject(def.Prefab);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = def.Token;
            piece.m_comfort = def.Comfort;
            piece.m_comfortGroup = def.Group;
            piece.m_resources = Cost(def.Cost);
            if (def.Station != null) piece.m_craftingStation = stations[def.Station];
            if (def.Group == Piece.ComfortGroup.Fire) go.AddComponent<Fireplace>();
            if (def.IsStation)
            {
                var station = go.AddComponent<CraftingStation>();
                station.m_name = def.Token;
                stations[def.Token] = station;
            }
            pieces.m_pieces.Add(go);
        }
        drops["Hammer"].m_itemData.m_shared.m_buildPieces = pieces;

        Recipe R(string item, int amount, string station, params (string, int)[] cost) => new Recipe
        {
            m_item = drops[item], m_amount = amount,
            m_craftingStation = station != null ? stations[station] : null, m_resources = Cost(cost),
        };
        m_recipes.Add(R("Hammer", 1, null, ("Wood", 3), ("Stone", 2)));
        m_recipes.Add(R("Torch", 1, null, ("Wood", 1), ("Resin", 1)));
        m_recipes.Add(R("Club", 1, null, ("Wood", 6)));
        m_recipes.Add(R("ArrowWood", 20, "$piece_workbench", ("Wood", 8), ("Feathers", 2)));
        m_recipes.Add(R("Bronze", 1, "$piece_forge", ("Copper", 2), ("Tin", 1)));
    }
}
