// Plain stand-in for Valheim: Container, a chest whose inventory lives in its ZDO.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest_wood";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public GameObject m_open;
    public GameObject m_closed;

    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // Unlike Valheim, where the chest only looks up its ZNetView and returns early without a
        // ZDO, this stub adds a ZNetView component when the object has none and creates empty
        // "open" and "closed" child objects when they are unset, so a bare chest object can wake
        // without a prefab.
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        if (m_open == null)
        {
            m_open = new GameObject("open");
            m_open.transform.SetParent(transform, false);
        }
        if (m_closed == null)
        {
            m_closed = new GameObject("closed");
            m_closed.transform.SetParent(transform, false);
        }
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview.GetZDO() == null) return;

        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        Load();
        UpdateUseVisual();
    }

    public void Update()
    {
        CheckForChanges();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview.IsOwner();

    public bool IsInUse()
    {
        if (!m_nview.IsValid()) return false;
        return m_nview.IsOwner() ? m_inUse : m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    // Private chests open only for the player who built them.
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private || !m_nview.IsValid()) return true;
        long creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        return creator == 0L || creator == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string text = m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    // Asks the chest's owner to open it; the answer (RPC_OpenResponse) opens the panel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        if (!CheckAccess(playerID))
        {
            (character as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // On the owner: grant the open when nobody uses the chest, and hand the ZDO to the opener.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = (!IsInUse() || uid == ZNet.GetUID()) && CheckAccess(playerID);
        if (granted && uid != ZNet.GetUID())
        {
            m_nview.GetZDO().SetOwner(uid);
            ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        }
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted)
        {
            if (InventoryGui.instance) InventoryGui.instance.Show(this);
        }
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        UpdateUseVisual();
    }

    // The owner publishes its use in s_inUse; everybody shows the lid from it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUseVisual()
    {
        if (!m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetInt(ZDOVars.s_inUse, 0) != (m_inUse ? 1 : 0))
        {
            bool current = zdo.DataRevision == m_lastRevision;
            zdo.Set(ZDOVars.s_inUse, m_inUse ? 1 : 0, false);
            if (current) m_lastRevision = zdo.DataRevision;
        }
        bool open = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        if (m_open) m_open.SetActive(open);
        if (m_closed) m_closed.SetActive(!open);
    }

    public void CheckForChanges()
    {
        if (!m_nview.IsValid()) return;
        if (Load()) UpdateUseVisual();
    }

    // Reloads the inventory from the ZDO when its data changed since the last load or save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        if (data == null) return true;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        UpdateRows();
        return true;
    }

    public void Save()
    {
        ZDO zdo = m_nview.GetZDO();
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    public void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }

    // Redraws the open panel after the inventory was replaced.
    public void UpdateRows()
    {
        var gui = InventoryGui.instance;
        if (gui != null && gui.m_currentContainer == this)
            gui.m_containerGrid.UpdateInventory(m_inventory, null, gui.m_dragItem);
    }

    // Place stacks: the player's stacks of items the chest already holds go into it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory from = player.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
        {
            if (player.IsItemEquiped(item) || !m_inventory.ContainsItemByName(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            m_inventory.MoveItemToThis(from, item);
            moved += from.ContainsItem(item) ? before - item.m_stack : before;
        }
        player.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
    }
}

// What a chest can belong to besides a building piece: a ship's or a cart's cargo, a grave.
public class Ship : MonoBehaviour { }
/// <summary>
/// Vagon and TombStone have empty bodies here, unlike Valheim's, which carry the cart and grave
/// behaviour; in this stub they only mark what a chest's object or its parents are.
/// </summary>
public class Vagon : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
