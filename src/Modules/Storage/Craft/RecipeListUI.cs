/*
 * Patches the game's inventory screen in three places. The requirement patch rewrites each cost's
 * amount text as have/need, with have counted from the inventory plus nearby chests by
 * CraftFromChests, and adds a tooltip that splits the two. The recipe list patch reorders
 * m_availableRecipes in place and moves each row to match. Awake creates the sort button, Update
 * places it once and refreshes its label only when the mode changes, and Cycle changes the
 * configured mode and asks the game to rebuild the panel, which runs the list patch again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;
using VikingQoL.Modules.Storage.Extras;
using VikingQoL.Modules.Storage.Shared;

namespace VikingQoL.Modules.Storage.Craft
{
    /// <summary>need/have counts per recipe requirement (chests included when
    /// crafting from chests is on). Any failure falls back to vanilla counts, once.
    /// Also owns the recipe sort control: a cycle button beside the crafting tabs,
    /// applied each time the game rebuilds the recipe list.</summary>
    [HarmonyPatch]
    internal static class RecipeListUI
    {
        /// <summary>
        /// Set by the first exception in SetupRequirement and never cleared in this file, so from
        /// then on the game's own amount text stays.
        /// </summary>
        private static bool _haveFailed;

        // ---- counts -----------------------------------------------------------

        /// <summary>Every TMP we fitted, so each is set up only once.</summary>
        private static readonly HashSet<TMP_Text> AutoSized = new HashSet<TMP_Text>();

        /// <summary>The recipe sort button, once created.</summary>
        internal static Button SortButton => _sortButton;

        /// <summary>Fit the count to the box, since it must never wrap or overlap
        /// the next requirement.</summary>
        private static void FitToBox(TMP_Text text)
        {
            // Pruning destroyed texts only once the set passes 64 entries keeps this check cheap
            // while still bounding growth as rows are rebuilt.
            if (AutoSized.Contains(text)) return;
            if (AutoSized.Count > 64)
                AutoSized.RemoveWhere(t => t == null);
            // The current size becomes the maximum and 55% of it the minimum, e.g. size 18 may
            // shrink to 9.9 before the text would overflow.
            var size = text.fontSize;
            text.fontSizeMax = size;
            text.fontSizeMin = size * 0.55f;
            text.enableAutoSizing = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            AutoSized.Add(text);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement)), HarmonyPostfix]
        private static void SetupRequirement(Transform elementRoot, Piece.Requirement req,
            Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            // A false result means the game did not fill this element, so there is nothing to
            // overwrite.
            if (_haveFailed || !__result)
                return;
            if (req.m_resItem == null || player == null || player != Player.m_localPlayer)
                return; // only the local player's list
            // Crafting and building costs have separate switches.
            if (!(craft ? StorageConfig.ShowHaveCount.Value : StorageConfig.ShowHaveCountBuilding.Value))
                return;
            // no counts when the world settings make these costs free
            if (ZoneSystem.instance.GetGlobalKey(craft ? GlobalKeys.NoCraftCost : GlobalKeys.NoBuildCost))
                return;
            try
            {
                // e.g. an amount of 3 at this quality with a multiplier of 5 gives need 15.
                var need = req.GetAmount(quality) * craftMultiplier;
                if (need <= 0)
                    return;
                var name = req.m_resItem.m_itemData.m_shared.m_name;
                // Inventory and chest totals come back separately so the tooltip can show both;
                // the bool tells whether chests were counted at all.
                var chestsCounted = CraftFromChests.TryCountForRequirement(player, name, out var inv, out var chests);
                // A row without this child throws here, which lands in the catch and turns counts
                // off.
                var text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
                FitToBox(text);
                // e.g. 4 in the inventory and 20 in chests with need 15 shows the shortened 24
                // over 15.
                text.text = $"{Numbers.Short(inv + chests)}/{need}";
                if (chestsCounted)
                {
                    var tip = elementRoot.GetComponent<UITooltip>();
                    // The chest part is left out when the chests hold none.
                    if (tip != null)
                        tip.m_text = $"{Localization.instance.Localize(name)} · inventory {inv}" +
                                     (chests > 0 ? $" · chests {chests}" : "");
                }
            }
            catch (Exception e)
            {
                _haveFailed = true;
                Log.Warn($"Need/have counts unavailable: {e}");
            }
        }

        // ---- sort -------------------------------------------------------------

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList)), HarmonyPostfix]
        private static void UpdateRecipeList(InventoryGui __instance)
        {
            var mode = StorageConfig.RecipeSortMode.Value;
            var recipes = __instance.m_availableRecipes;
            if (Player.m_localPlayer == null)
                return; // no local player, nothing to sort
            // When this returns true, matching recipes are moved to the top even in Original mode.
            var filtering = SearchBoxes.FilterRecipes(__instance);
            if ((mode == RecipeSortMode.Original && !filtering)
                || (recipes.Count < 2 && !filtering))
                return; // the vanilla list is already built; nothing to move

            // A constant key keeps the game's order, since LINQ ordering is stable, and gives
            // ThenBy a chain to extend.
            var ordered = filtering
                ? recipes.OrderBy(p => SearchBoxes.RecipeNameMatches(p) ? 0 : 1)
                : recipes.OrderBy(p => 0);
            if (mode == RecipeSortMode.Original)
            {
                // Original is the game's own order after the filter above moved the matches up.
                Reposition(__instance, ordered.ToList());
                return;
            }

            // Descending on a bool puts craftable recipes before the rest.
            ordered = ordered.ThenByDescending(p => p.CanCraft);
            switch (mode)
            {
                case RecipeSortMode.Type:
                    // Item types sort by their enum number, and ties by localized name.
                    ordered = ordered.ThenBy(p => (int)p.Recipe.m_item.m_itemData.m_shared.m_itemType)
                        .ThenBy(DisplayName, StringComparer.CurrentCulture);
                    break;
                case RecipeSortMode.Weight:
                    ordered = ordered.ThenBy(p => p.Recipe.m_item.m_itemData.m_shared.m_weight)
                        .ThenBy(DisplayName, StringComparer.CurrentCulture);
                    break;
                default: // Name
                    ordered = ordered.ThenBy(DisplayName, StringComparer.CurrentCulture);
                    break;
            }
            // The last tie-break puts the higher quality first; a pair with no item data counts as
            // quality 0.
            Reposition(__instance, ordered.ThenByDescending(p => p.ItemData?.m_quality ?? 0).ToList());
        }

        /// <summary>
        /// The sorted list is fully built by ToList before the call, so clearing the live list
        /// cannot empty the lazy query it came from.
        /// </summary>
        private static void Reposition(InventoryGui gui, List<InventoryGui.RecipeDataPair> sorted)
        {
            var list = gui.m_availableRecipes;
            list.Clear();                       // refill in place: the game iterates this same list
            list.AddRange(sorted);

            // Rows stack downward one spacing apart, e.g. the fourth row (index 3) sits at y = -3
            // × m_recipeListSpace.
            for (var i = 0; i < list.Count; i++)
                list[i].InterfaceElement.transform.GetComponent<RectTransform>()
                    .anchoredPosition = new Vector2(0f, i * -gui.m_recipeListSpace);
            // The content is never shorter than the base size, so a short list still fills the
            // view.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(gui.m_recipeListBaseSize, list.Count * gui.m_recipeListSpace));
        }

        private static string DisplayName(InventoryGui.RecipeDataPair pair) =>
            Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name);

        // ---- controls ---------------------------------------------------------

        private static Button _sortButton;
        private static bool _laidOut;
        private static RecipeSortMode? _shownMode;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake)), HarmonyPostfix]
        private static void Awake(InventoryGui __instance)
        {
            try
            {
                // Reset so a newly created screen is laid out and labelled again.
                _laidOut = false; _shownMode = null;
                var tooltipPrefab = __instance.GetComponentsInChildren<UITooltip>(true)
                    .FirstOrDefault(t => t.m_tooltipPrefab != null)?.m_tooltipPrefab;

                // The button joins the tab group's parent, so LayOut can place it relative to the
                // upgrade tab.
                _sortButton = InventoryButtons.Create(__instance, __instance.m_tabUpgrade.transform.parent, "VikingQoL_RecipeSort",
                    "Sort: Name", tooltipPrefab, () => Cycle(1));
                InventoryButtons.AddRightClick(_sortButton, () => Cycle(-1));
            }
            catch (Exception e) { Log.Error($"Recipe sort button unavailable: {e}"); }
        }

        private static void Cycle(int direction)
        {
            var count = Enum.GetValues(typeof(RecipeSortMode)).Length;
            // Adding count before the modulo keeps the sum non-negative, so stepping back from the
            // first mode wraps to the last.
            var next = ((int)StorageConfig.RecipeSortMode.Value + direction + count) % count;
            StorageConfig.RecipeSortMode.Value = (RecipeSortMode)next;

            var gui = InventoryGui.instance;
            if (gui != null && Player.m_localPlayer != null)
            {
                // Rebuilding the panel runs the UpdateRecipeList postfix, which applies the new
                // mode at once.
                gui.UpdateCraftingPanel(false);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update)), HarmonyPostfix]
        private static void Update(InventoryGui __instance)
        {
            if (_sortButton == null || !InventoryGui.IsVisible()) return;
            try
            {
                // Placement happens on the first visible frame, not in Awake.
                if (!_laidOut) { _laidOut = true; LayOut(__instance); }
                InventoryButtons.SetActive(_sortButton, StorageConfig.ShowRecipeSortButton.Value);

                var mode = StorageConfig.RecipeSortMode.Value;
                // Label and tooltip are only rewritten when the mode differs from the one last
                // shown.
                if (_shownMode == mode) return;
                _shownMode = mode;
                // The mode a left-click would reach, wrapped the same way as in Cycle.
                var next = (RecipeSortMode)(((int)mode + 1) % Enum.GetValues(typeof(RecipeSortMode)).Length);
                InventoryButtons.SetLabel(_sortButton, $"Sort: {mode}");
                InventoryButtons.SetTooltip(_sortButton, "Sorts the recipe list; recipes you can make always come first.\n" +
                    $"Left-click: sort by {next.ToString().ToLowerInvariant()}. Right-click: go back one.\n" +
                    $"{RecipeSortMode.Original} is the game's own order.");
            }
            catch (Exception e)
            {
                Log.Error("Recipe sort button: " + e.Message);
                // Dropping the reference makes every later Update return at its first check.
                _sortButton = null;
            }
        }

        /// <summary>Places the sort button just right of the crafting tab group, at the tab's height.</summary>
        private static void LayOut(InventoryGui gui)
        {
            var tab = (RectTransform)gui.m_tabUpgrade.transform;
            var parent = tab.parent;
            var tabRect = InventoryButtons.WorldRect(tab);
            // Sizes are scaled by the parent's world scale to match the world-space tab rect, e.g.
            // a scale of 0.5 gives width 75 and gap 4.
            var s = parent.lossyScale.y;
            var width = 150f * s;
            var gap = 8f * s;
            // The centre sits a gap plus half a width past the tabs' right edge, so the button's
            // left edge starts one gap to the right.
            InventoryButtons.Place(_sortButton, parent, tabRect.xMax + gap + (width / 2f),
                tabRect.center.y, width, tabRect.height);
            Log.Info($"Recipe sort button placed right of the '{tab.name}' tab " +
                     $"(tab size {tab.rect.size}, parent '{parent.name}').");
        }
    }
}
