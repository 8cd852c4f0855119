using HarmonyLib;
using System.Linq;

namespace VikingQoL.Modules.Stations
{
    /// <summary>Makes E and Shift+E on a charcoal kiln add only plain Wood, never fine wood or
    /// core wood.
    ///
    /// On by default; it changes vanilla E-key behaviour - Wood itself stays allowed, and you can
    /// always add fine wood or core wood on purpose from the radial menu, or just drag it into
    /// the slot.</summary>
    [HarmonyPatch]
    internal static class KilnWoodOnly
    {
        private const string Wood = "Wood";

        /// <summary>On a station that converts plain Wood among other items, picks only Wood.</summary>
        /// <returns>false when the pick was made here instead of by the game.</returns>
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.FindCookableItem))]
        [HarmonyPrefix]
        private static bool FindCookableItem(Smelter __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            if (!StationsConfig.KilnWoodOnly.Value) return true;
            Smelter.ItemConversion wood = __instance.m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.name == Wood);
            if (wood == null || __instance.m_conversion.Count(c => c.m_from != null) < 2) return true;
            __result = inventory.GetItem(wood.m_from.m_itemData.m_shared.m_name, -1, false);
            return false;
        }
    }
}
