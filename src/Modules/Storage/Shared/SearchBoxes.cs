using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VikingQoL.Core;
using VikingQoL.Modules.SettingsUI;
using VikingQoL.Modules.Storage.Craft;

namespace VikingQoL.Modules.Storage.Extras;

// Optional search boxes for the inventory panel: one filters the open chest by item name, the other
// filters the crafting list by the recipe's item name or ingredient names (click it to type).
// Non-matching chest slots are dimmed and non-matching recipes are removed. Closing the panel
// removes keyboard focus, and while a box has focus no ZInput is read anywhere (Typing), so hotkeys
// and gamepad buttons stay quiet.
// Config: StorageConfig.ShowChestSearch, StorageConfig.ShowRecipeSearch.
[HarmonyPatch]
internal static class SearchBoxes
{
    // Item names already normalized (no spaces, lowercase), keyed by localization key.
    private static readonly Dictionary<string, string> Names = new();
    private const float Dim = 0.25f;

    private static TMP_InputField? _chestBox;
    private static TMP_InputField? _recipeBox;
    private static TMP_Text? _noMatches;
    private static Container? _chestFor;   // the chest the current term was typed for
    private static string _chestTerm = "";
    private static string _recipeTerm = "";
    private static bool _built;
    private static bool _failed;
    private static bool _dimmed;
    private static int _typingUntilFrame = -1;

    internal static bool Typing => (_chestBox != null && _chestBox.isFocused) || (_recipeBox != null && _recipeBox.isFocused) || Time.frameCount <= _typingUntilFrame;

    private static string Normalize(string text) => (text ?? "").Replace(" ", "").ToLowerInvariant();

    private static string Shown(string? nameKey)
    {
        if (nameKey == null) return "";
        if (!Names.TryGetValue(nameKey, out var shown))
            Names[nameKey] = shown = Normalize(Localization.instance.Localize(nameKey));
        return shown;
    }

    // One-time construction. False if that fails (boxes quietly skipped).
    private static bool Build(InventoryGui gui)
    {
        if (_built && _chestBox != null) return true; // a new world's inventory screen builds them again
        if (_failed || Menu.instance == null || !UiKit.Init(Menu.instance.m_settingsPrefab)) return false;
        _built = true;
        try
        {
            _chestBox = NewBox(gui.m_container, "VikingQoL_ChestSearch", "Search chest", text => _chestTerm = Normalize(text));
            _recipeBox = NewBox(gui.m_tabUpgrade.transform.parent, "VikingQoL_RecipeSearch", "Search recipes", text =>
            {
                _recipeTerm = Normalize(text);
                if (Player.m_localPlayer != null && InventoryGui.IsVisible()) gui.UpdateCraftingPanel(false);
            });

            // Recipe list empty-state message, anchored over the rows (the layout knows nothing about it).
            var message = UiKit.Child(gui.m_recipeListRoot, "VikingQoL_NoMatches");
            _noMatches = UiKit.Text(UiKit.TopBand(message, 10f, 30f, 10f), "No recipes match", UiKit.Font.Label, 18f, UiKit.DimText, TextAlignmentOptions.Center);
            _noMatches.gameObject.SetActive(false);
            return true;
        }
        catch (Exception ex)
        {
            _failed = true;
            _recipeBox = null;
            _chestBox = null;
            Log.Error($"Search boxes unavailable: {ex}");
            return false;
        }
    }

    // A themed input plus the shared wiring.
    private static TMP_InputField NewBox(Transform parent, string name, string placeholder, Action<string> onChange)
    {
        var input = UiKit.InputField(UiKit.Child(parent, name), placeholder, 40, _ => { });
        input.pointSize = 18f;
        input.textComponent.fontSize = 18f;
        if (input.placeholder is TMP_Text placeholderLabel) placeholderLabel.fontSize = 16f;
        input.onValueChanged.AddListener(text => onChange(text));
        input.onEndEdit.AddListener(_ => _typingUntilFrame = Time.frameCount + 1);
        input.gameObject.SetActive(false);
        return input;
    }

    // Empties a box without firing its change listener.
    private static void Clear(TMP_InputField? box)
    {
        if (box != null && box.text.Length > 0) box.SetTextWithoutNotify("");
    }

    // The chest search box while a container is open and the option is on, otherwise null.
    // The term is cleared when the open container changes or the box is hidden.
    internal static RectTransform? ChestBox(InventoryGui gui)
    {
        var want = StorageConfig.ShowChestSearch.Value && gui.m_currentContainer != null && Build(gui);
        if (gui.m_currentContainer != _chestFor)
        {
            _chestFor = gui.m_currentContainer;
            Clear(_chestBox);
            _chestTerm = "";
        }
        if (_chestBox == null) return null;
        if (_chestBox.gameObject.activeSelf != want) _chestBox.gameObject.SetActive(want);
        if (!want)
        {
            Clear(_chestBox);
            _chestTerm = "";
        }
        return want ? (RectTransform)_chestBox.transform : null;
    }

    // ---- chest tab: dim the slots that don't match ---------------------------------------------

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    [HarmonyPostfix]
    private static void ChestGridUpdate(InventoryGrid __instance)
    {
        var gui = InventoryGui.instance;
        if (_failed || gui == null || __instance != gui.m_containerGrid) return;
        var filtering = _chestTerm.Length > 0;
        if (!filtering && !_dimmed) return;
        try
        {
            var inventory = __instance.GetInventory();
            foreach (var element in __instance.m_elements)
            {
                var alpha = 1f;
                if (filtering)
                {
                    var item = inventory?.GetItemAt(element.Position.x, element.Position.y);
                    if (item == null || !Shown(item.m_shared.m_name).Contains(_chestTerm)) alpha = Dim;
                }
                var group = element.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    if (alpha >= 1f) continue;            // clean slots from the start need no component
                    group = element.gameObject.AddComponent<CanvasGroup>();
                }
                group.alpha = alpha;
            }
            _dimmed = filtering;
        }
        catch (Exception ex)
        {
            _failed = true;
            Log.Warn($"Chest search dimming unavailable: {ex}");
        }
    }

    // ---- crafting panel: remove the recipes that don't match -----------------------------------

    // Returns whether the list is being filtered.
    internal static bool FilterRecipes(InventoryGui gui)
    {
        var filtering = _recipeTerm.Length > 0 && _recipeBox != null && _recipeBox.gameObject.activeInHierarchy;
        var available = gui.m_availableRecipes;
        if (filtering)
            // Destroy first, then remove from the list.
            foreach (var pair in available.Where(p => !RecipeNameMatches(p) && !IngredientMatches(p)).ToList())
            {
                UnityEngine.Object.Destroy(pair.InterfaceElement);
                available.Remove(pair);
            }

        if (_noMatches != null && _noMatches.gameObject.activeSelf != (filtering && available.Count == 0))
            _noMatches.gameObject.SetActive(filtering && available.Count == 0);
        return filtering;
    }

    // Whether the name of the item the recipe makes contains the term.
    internal static bool RecipeNameMatches(InventoryGui.RecipeDataPair pair) =>
        pair.Recipe != null && pair.Recipe.m_item != null && Shown(pair.Recipe.m_item.m_itemData.m_shared.m_name).Contains(_recipeTerm);

    private static bool IngredientMatches(InventoryGui.RecipeDataPair pair) =>
        pair.Recipe != null && pair.Recipe.m_resources != null
        && pair.Recipe.m_resources.Any(r => r.m_resItem != null && Shown(r.m_resItem.m_itemData.m_shared.m_name).Contains(_recipeTerm));

    // The box sits to the right of the vanilla title (right of the sort button when that is open).
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    [HarmonyPostfix]
    private static void Update(InventoryGui __instance)
    {
        if (_failed || !InventoryGui.IsVisible() || !Build(__instance) || _recipeBox == null) return;
        try
        {
            var want = StorageConfig.ShowRecipeSearch.Value;
            if (_recipeBox.gameObject.activeSelf != want)
            {
                _recipeBox.gameObject.SetActive(want);
                if (!want && _recipeTerm.Length > 0)
                {
                    Clear(_recipeBox);
                    _recipeTerm = "";
                    __instance.UpdateCraftingPanel(false);
                }
            }
            if (!want) return;

            var title = (RectTransform)__instance.m_tabUpgrade.transform;
            var sort = RecipeListUI.SortButton;
            var right = sort != null && sort.gameObject.activeSelf
                ? InventoryButtons.WorldRect((RectTransform)sort.transform)
                : InventoryButtons.WorldRect(title);
            var titleRect = InventoryButtons.WorldRect(title);
            var scale = title.parent.lossyScale.y;
            var width = 220f * scale;
            InventoryButtons.Place((RectTransform)_recipeBox.transform, title.parent,
                right.xMax + 8f * scale + width / 2f, titleRect.center.y, width, titleRect.height);
        }
        catch (Exception ex)
        {
            _failed = true;
            Log.Error($"Recipe search box: {ex}");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPostfix]
    private static void Hide()
    {
        Clear(_chestBox);
        Clear(_recipeBox);
        _chestTerm = _recipeTerm = "";
        _chestFor = null;
        if (_noMatches != null && _noMatches.gameObject.activeSelf) _noMatches.gameObject.SetActive(false);
        var typing = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        if (typing != null && (
            (_chestBox != null && typing == _chestBox.gameObject) ||
            (_recipeBox != null && typing == _recipeBox.gameObject))) UiKit.Deselect();
    }
}
