// Plain stand-in for Valheim: build pieces and crafting stations (Piece, Requirement, PieceTable, CraftingStation, StationExtension).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Campfire, Hearth, Bed, Bonfire, Carpet, Chair, Banner, Stone, Torch, Brazier, HotTub }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // Level 0/1: the build or first-craft cost; higher levels: the upgrade cost per level.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // A fire gives its comfort only while it burns.
    public int GetComfort()
    {
        // This stub zeroes comfort only for an unlit Fireplace. The game instead checks the
        // piece's comfort object, which gives no comfort while that object is inactive.
        var fire = GetComponent<Fireplace>();
        return fire != null && !fire.IsBurning() ? 0 : m_comfort;
    }

    // Appends the live comfort pieces within radius of point.
    public static void GetAllComfortPiecesInRadius(Vector3 point, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && piece.m_comfort > 0 && piece.gameObject.activeInHierarchy
                && Vector3.Distance(piece.transform.position, point) < radius)
                pieces.Add(piece);
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece; // the piece chosen in the build menu

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class CraftingStation : MonoBehaviour, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel = 4f;
    public bool m_upgrader;

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    // 1 plus the extensions for this station within their reach.
    public int GetLevel()
    {
        int level = 1;
        foreach (var ext in StationExtension.s_allExtensions)
            if (ext != null && ext.m_craftingStation != null && ext.m_craftingStation.m_name == m_name
                && Vector3.Distance(ext.transform.position, transform.position) <= ext.m_maxStationDistance)
                level++;
        return level;
    }

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.GetStationBuildRange());

    // Using a station makes it the player's current one (the crafting panel reads it).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // This stub sets the station for any Player without the game's use-distance, roof and fire
        // checks, and it opens no inventory panel.
        if (hold || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => s_allExtensions.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_allExtensions.Remove(this);
}
