using HarmonyLib;
using UnityEngine;

namespace VikingQoL.Modules.Storage.Shared
{
    /// <summary>
    /// The game's own single-line text popup as a renaming prompt: Enter confirms the new name.
    /// </summary>
    internal sealed class ChestLabelReceiver : TextReceiver
    {
        private readonly Container _chest;

        private ChestLabelReceiver(Container chest) { _chest = chest; }

        // The popup shows the current label up front, and renaming an unnamed chest starts from empty.
        public string GetText() => ChestLabels.Label(_chest) ?? "";

        /// <summary>
        /// Raw text goes through here; Set sanitizes it, so the popup's length cap is not relied on
        /// for stripping or trimming.
        /// </summary>
        public void SetText(string text) => ChestLabels.Set(_chest, text);

        internal static void Begin(Container chest)
        {
            // This is the only access check on the rename path: Set and the owner's Apply check
            // the setting and chest kind, not the player's access.
            if (chest == null || TextInput.instance == null || !ChestLabels.CanRename(chest)) return;

            InventoryGui.instance.Hide();
            TextInput.instance.RequestText(new ChestLabelReceiver(chest), "Chest name", ChestLabels.MaxLength);
        }
    }

    /// <summary>
    /// Puts the name, in its color, on the open chest's title while the inventory is open. UpdateContainer writes that title
    /// every frame, so it is rewritten afterward on that same frame.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestLabelsUI
    {
        private static Color? _defaultColor;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        [HarmonyPostfix]
        private static void UpdateContainer(InventoryGui __instance)
        {
            Container chest = __instance.m_currentContainer;
            // The postfix runs whether or not the chest panel is shown; nothing is touched while
            // it is hidden.
            if (chest == null || !__instance.m_container.gameObject.activeSelf) return;

            TMPro.TMP_Text title = __instance.m_containerName;
            _defaultColor ??= title.color;

            string label = ChestLabels.Label(chest);
            if (label != null && title.text != label) title.text = label;

            // Written every frame like the text is: the default color whenever the chest has no label or no stored color, so
            // there is nothing to restore when leaving the chest.
            Color color = _defaultColor.Value;
            string hex = label != null ? ChestLabels.ColorHex(chest) : null;
            if (hex != null) ColorUtility.TryParseHtmlString(hex, out color);
            if (title.color != color) title.color = color;
        }
    }
}
