using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage.Shared
{
    /// <summary>
    /// Shows in the chest's hover text who is using it right now, whether it is left out of crafting and a peek at its contents,
    /// and puts its custom name over the chest's own as a display name.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestHover
    {
        private static bool _failed;

        /// <summary>
        /// Postfix, so whatever was already written into the hover text is kept and only extended.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix]
        private static void Hover(Container __instance, ref string __result)
        {
            try
            {
                string label = ChestLabels.Label(__instance);
                string openBy = ChestViewers.OpenByLine(__instance);
                string peek = PeekBlock(__instance);
                string ignored = ChestCrafting.IsDisabled(__instance) ? "<color=#AAAAAA>Not used for crafting</color>" : null;
                if (label == null && openBy == null && peek == null && ignored == null) return;

                int nl = __result.IndexOf('\n');
                string firstLine = nl < 0 ? __result : __result.Substring(0, nl);
                string rest = nl < 0 ? "" : __result.Substring(nl);

                if (label != null)
                    firstLine = WithLabel(label, ChestLabels.ColorHex(__instance), firstLine, Localization.instance.Localize(__instance.m_name));

                __result = firstLine + (openBy != null ? "\n" + openBy : "") + rest + (ignored != null ? "\n" + ignored : "") + (peek != null ? "\n" + peek : "");
            }
            catch (System.Exception e)
            {
                if (!_failed)
                {
                    // A hover tip is cosmetic: say so once instead of spamming.
                    Log.Warn($"Chest hover text failed: {e.Message}");
                    _failed = true;
                }
            }
        }

        /// <summary>
        /// The label, in its color and at the player's chosen size, then the chest's own name in brackets, followed by whatever
        /// else the first line held.
        /// </summary>
        private static string WithLabel(string label, string colorHex, string nameLine, string chestName)
        {
            string shown = colorHex != null ? $"<color={colorHex}>{label}</color>" : label;

            // The player's chosen size, a percentage of the normal size.
            int size = StorageConfig.ChestLabelSize.Value;
            if (size != 100) shown = $"<size={size}%>{shown}</size>";

            if (!nameLine.StartsWith(chestName, System.StringComparison.Ordinal))
                return $"{shown} ({nameLine})";

            return $"{shown} ({chestName}){nameLine.Substring(chestName.Length)}";
        }

        /// <summary>The peek block, fitted to the player's setting.</summary>
        private static string PeekBlock(Container chest)
        {
            // When the icons work and are chosen, they show the contents and the text block is left out.
            if (StorageConfig.ChestPeekStyle.Value == ChestPeekStyle.Icons && ChestPeekIcons.Working) return null;

            ChestPeekData.Result read = ChestPeekData.Get(chest);
            return read == null ? null : ChestPeekData.TextOf(read);
        }
    }
}
