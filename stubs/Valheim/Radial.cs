// Plain stand-in for Valheim: the radial item menu (Valheim.UI) and the platform user id (Splatform).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valheim.UI
{
    // One entry of a radial menu: an item and what choosing it does.
    public class RadialMenuElement
    {
        public string Name;
        public System.Func<bool> m_onSelect;
    }

    public class RadialBase : MonoBehaviour
    {
        public bool IsHoverMenu;
        public GameObject HoverObject;
        public List<RadialMenuElement> m_elements = new List<RadialMenuElement>();

        public void ConstructRadial(List<RadialMenuElement> elements) => m_elements = elements;

        // Choosing an entry, as a click on it does.
        public bool Select(int index) => index >= 0 && index < m_elements.Count && (m_elements[index].m_onSelect?.Invoke() ?? false);
    }

    // The items a station's radial menu offers: those in m_customItemList that the player carries.
    public class ItemGroupConfig
    {
        public List<RadialMenuElement> m_storedList;
        public List<string> m_customItemList = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRadialConfig(RadialBase radial)
        {
            if (m_storedList != null)
            {
                radial.ConstructRadial(m_storedList);
                return;
            }
            Player player = Player.m_localPlayer;
            var elements = new List<RadialMenuElement>();
            if (player != null)
            {
                Inventory inventory = player.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder())
                    if (m_customItemList.Contains(item.m_shared.m_name)) AddElement(elements, item, radial, player, inventory);
            }
            radial.ConstructRadial(elements);
        }

        // An entry that uses the item on the object the menu was opened on.
        public void AddElement(List<RadialMenuElement> elements, ItemDrop.ItemData item, RadialBase radial, Player player, Inventory inventory)
        {
            elements.Add(new RadialMenuElement
            {
                Name = item.m_shared.m_name,
                m_onSelect = () =>
                {
                    Interactable target = radial.HoverObject ? radial.HoverObject.GetComponentInParent<Interactable>() : null;
                    return target != null && target.UseItem(player, item);
                },
            });
        }
    }
}

namespace Splatform
{
    // A player's id on a platform.
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public override string ToString() => m_platform + "_" + m_userID;
    }
}
