/*
 * Harmony postfixes on InventoryGui add extra buttons to the inventory screen and keep them
 * current. The Awake postfix copies the game's Take All button through Create once per button.
 * Each copy starts hidden, and the static fields hold it. The Update postfix runs every frame
 * while the inventory is visible and relies on those fields, so Awake must run first. It shows or
 * hides each button from config and chest state, places the player buttons once, and rebuilds the
 * chest button column each frame. It also refreshes labels and tooltips, and setting _sort to null
 * in either postfix stops all later updates.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Core;
using VikingQoL.Modules.Storage.Craft;
using VikingQoL.Modules.Storage.Shared;

namespace VikingQoL.Modules.Storage.Extras;

/// <summary>
/// Buttons on the inventory screen: sort, quick stack, restock and the craft-from-chests toggle
/// for the player, and sort, craft, rename and color for an open chest. Each is a copy of the
/// game's Take All button.
/// </summary>
[HarmonyPatch]
internal static class InventoryButtons
{
    /// <summary>
    /// Sizes in canvas units; LayOut and LayOutChest multiply them by the parent's lossyScale to
    /// get world units.
    /// </summary>
    private const float ButtonHeight = 30f;
    private const float Gap = 6f;

    private static Button _sort;
    private static Button _quickStack;
    private static Button _restock;
    private static Button _craftToggle;
    private static Button _chestSort;
    private static Button _chestCraft;
    private static Button _chestRename;
    private static Button _chestColor;
    private static Button[] _chestButtons;
    /// <summary>
    /// _loggedChest, _loggedLayout and _nextLayoutLog only throttle the chest layout log;
    /// _nextCraftCheck is the unscaled time of the next crafting availability poll.
    /// </summary>
    private static Container _loggedChest;
    private static string _loggedLayout;
    private static float _nextLayoutLog;
    private static float _nextCraftCheck;

    /// <summary>
    /// The player's buttons are placed on the first visible frame, not in InventoryGui.Awake.
    /// </summary>
    private static bool _laidOut;

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake)), HarmonyPostfix]
    private static void Awake(InventoryGui __instance)
    {
        try
        {
            // A new InventoryGui gets new buttons, so the layout flag and log state are reset and
            // its player buttons are placed again on its first visible frame.
            _laidOut = false;
            _loggedChest = null;
            _loggedLayout = null;
            _nextCraftCheck = 0;
            // Includes inactive children; if no tooltip with a prefab is found this is null and
            // each copy keeps whatever prefab it already carries.
            GameObject tooltipPrefab = __instance.GetComponentsInChildren<UITooltip>(true)
                .FirstOrDefault(t => t.m_tooltipPrefab != null)?.m_tooltipPrefab;
            // The column holding the equipment box.
            Transform column = __instance.m_armor.transform.parent.parent;

            // Placed under the equipment column, but positioned later by LayOut, not here.
            _sort = Create(__instance, column, "VikingQoL_Sort", "Sort", tooltipPrefab, StorageExtras.SortPlayer);
            _quickStack = Create(__instance, column, "VikingQoL_QuickStack", "Quick stack", tooltipPrefab, StorageExtras.QuickStack);
            _restock = Create(__instance, column, "VikingQoL_Restock", "Restock", tooltipPrefab, StorageExtras.Restock);
            _craftToggle = Create(__instance, column, "VikingQoL_CraftToggle", "Craft: ON", tooltipPrefab, StorageExtras.ToggleCraftFromChests);

            // The chest's buttons, placed beside the open chest panel.
            _chestSort = Create(__instance, __instance.m_container, "VikingQoL_ChestSort", "Sort", tooltipPrefab,
                () => StorageExtras.SortChest(InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null));
            // Each chest action reads InventoryGui.instance when clicked, so it acts on whichever
            // container is open then, or gets null when there is no GUI.
            _chestCraft = Create(__instance, __instance.m_container, "VikingQoL_ChestCraft", "Craft: ON", tooltipPrefab,
                () => ChestCrafting.Toggle(InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null));
            _chestRename = Create(__instance, __instance.m_container, "VikingQoL_ChestRename", "Rename", tooltipPrefab,
                () => ChestLabelReceiver.Begin(InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null));
            _chestColor = Create(__instance, __instance.m_container, "VikingQoL_ChestColor", "Color: None", tooltipPrefab,
                () => ChestLabels.CycleColor(InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null, 1));
            // This order is the chest column's top-to-bottom order and the bit order of the logged
            // "buttons" mask.
            _chestButtons = new[] { _chestSort, _chestCraft, _chestRename, _chestColor };

            // Right-click cycles the sort mode, and steps the color back.
            AddRightClick(_sort, StorageExtras.CycleSortMode);
            // A separate handler is needed because a Unity Button reacts only to the left mouse
            // button.
            AddRightClick(_chestSort, StorageExtras.CycleSortMode);
            AddRightClick(_chestColor, () => ChestLabels.CycleColor(InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null, -1));
            SetTooltip(_quickStack, "Put your items into nearby chests that already have them (hotbar and equipped items stay).");
            SetTooltip(_restock, "Top up equipped ammo and your RestockItems list from nearby chests.");

            SetTooltip(_chestRename, "Give this chest a name. Everyone sees it in the hover text and as this window's title.");
            SetTooltip(_chestColor, "Color of this chest's name, for everyone.\nLeft-click: next color. Right-click: previous color.");
        }
        catch (System.Exception e)
        {
            // If this throws before _sort is assigned, _sort stays null and Update returns at once
            // every frame.
            Log.Error($"Inventory buttons unavailable: {e}");
        }
    }

    /// <summary>
    /// A button for the inventory panel, copied from the game's Take All button with its own
    /// label, click action and tooltip.
    /// </summary>
    internal static Button Create(InventoryGui gui, Transform parent, string name, string label,
        GameObject tooltipPrefab, System.Action onClick)
    {
        // The copy brings the Take All button's look, sounds and tooltip under the given parent.
        GameObject go = Object.Instantiate(gui.m_takeAllButton.gameObject, parent);
        go.name = name;

        // The copied gamepad hint and localisation would override this button's own label.
        foreach (var component in go.GetComponentsInChildren<Component>(true))
            if (component != null && (component.GetType().Name == "UIGamePad" || component is Localize))
                Object.Destroy(component);
        // A fresh event drops the listeners copied from Take All, so clicking no longer takes
        // items.
        Button button = go.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        // Errors are logged with the button's name instead of escaping into the UI event system.
        button.onClick.AddListener(() =>
        {
            try
            {
                onClick();
            }
            catch (System.Exception e)
            {
                Log.Error($"{name} failed: {e}");
            }
        });

        // The copied sounds already ran their setup; cycle them so they set up on this copy.
        foreach (ButtonSfx sfx in go.GetComponentsInChildren<ButtonSfx>(true))
        {
            // Disabling then enabling runs the component's OnDisable and OnEnable again on this
            // copy.
            sfx.enabled = false;
            sfx.enabled = true;
        }

        TMP_Text text = go.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
            // Auto sizing between 10 and 18 lets longer labels fit, and rich text lets
            // ColorLabel's color tags render.
            text.enableAutoSizing = true;
            text.richText = true;
            text.fontSizeMin = 10;
            text.fontSizeMax = 18;
        }

        UITooltip tooltip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
        if (tooltip.m_tooltipPrefab == null)
            tooltip.m_tooltipPrefab = tooltipPrefab;
        // Left empty until SetTooltip or Update supplies the text.
        tooltip.m_topic = "VikingQoL";
        tooltip.m_text = "";

        // Active only while its feature is enabled and the screen is open; Update decides.
        go.SetActive(false);
        return button;
    }

    /// <summary>
    /// Attached by AddRightClick; left and middle clicks are ignored here and go to the Button as
    /// usual.
    /// </summary>
    private sealed class RightClickHandler : MonoBehaviour, IPointerClickHandler
    {
        public System.Action OnRightClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right)
                return;

            try
            {
                OnRightClick?.Invoke();
            }
            catch (System.Exception e)
            {
                Log.Error($"Right-click failed: {e}");
            }
        }
    }

    internal static void AddRightClick(Button button, System.Action action)
    {
        // Each call adds another handler, so calling it twice on one button runs both actions.
        RightClickHandler handler = button.gameObject.AddComponent<RightClickHandler>();
        handler.OnRightClick = action;
    }

    internal static void SetTooltip(Button button, string text)
    {
        // The Unity bool check also treats a destroyed button as absent.
        var tooltip = button ? button.GetComponent<UITooltip>() : null;
        if (tooltip) tooltip.m_text = text;
    }

    /// <summary>Set only on change - setting text is not free, and Update runs every frame.</summary>
    internal static void SetLabel(Button button, string label)
    {
        TMP_Text text = button ? button.GetComponentInChildren<TMP_Text>(true) : null;
        if (text && text.text != label)
            text.text = label;
    }

    /// <summary>
    /// Worked example at canvas scale 1, with the equipment box spanning y 400 to 600: Sort is
    /// centered at 600+6+15=621, Quick stack at 400-6-15=379, Restock one row lower at
    /// 400-12-45=343.
    /// </summary>
    private static void LayOut(InventoryGui gui)
    {
        // Sort above the equipment box, quick stack and restock below it, the craft toggle below
        // the weight section.
        RectTransform armor = (RectTransform)gui.m_armor.transform.parent; // the equipment box
        RectTransform weight = (RectTransform)gui.m_weight.transform.parent; // the weight section
        Rect box = WorldRect(armor);
        Rect weightRow = WorldRect(weight);
        Transform column = armor.parent;
        // The column's vertical scale converts both height and gap, so the buttons scale with the
        // canvas.
        float canvasScale = column.lossyScale.y;
        float extentY = ButtonHeight * canvasScale;
        float gapY = Gap * canvasScale;
        float width = box.width; // the buttons take the equipment box's width

        Place(_sort, column, box.center.x, box.yMax + gapY + extentY / 2, width, extentY);
        Place(_quickStack, column, box.center.x, box.yMin - gapY - extentY / 2, width, extentY);
        Place(_restock, column, box.center.x, box.yMin - 2 * gapY - 1.5f * extentY, width, extentY);
        Place(_craftToggle, column, weightRow.center.x, weightRow.yMin - gapY - extentY / 2, weightRow.width, extentY);

        // The gap between the boxes is divided by the canvas scale to report it in canvas units.
        Log.Info($"Inventory buttons placed. armor box {Describe(armor)}, weight box {Describe(weight)}, " +
                 $"space between them {(box.yMin - weightRow.yMax) / canvasScale:F0}px, column '{column.name}'.");
    }

    private static void LayOutChest(InventoryGui gui)
    {
        // All rects are in world space, so panels under different parents can be compared
        // directly.
        Rect panelRect = WorldRect(gui.m_container);
        Rect buttonRect = WorldRect((RectTransform)gui.m_stackAllButton.transform); // the panel's own button, borrowed for size
        // The root canvas rect serves as the screen bounds for the left/right choice.
        Rect screen = WorldRect((RectTransform)gui.m_container.GetComponentInParent<Canvas>().rootCanvas.transform);
        float gapX = Gap * Mathf.Abs(gui.m_container.lossyScale.x);
        float gapY = Gap * Mathf.Abs(gui.m_container.lossyScale.y);

        // A column beside the chest panel: on its right, or on its left when the right side has
        // no room on screen.
        bool left = panelRect.xMax + gapX + buttonRect.width > screen.xMax;
        float columnX = left
            ? panelRect.xMin - gapX - buttonRect.width / 2
            : panelRect.xMax + gapX + buttonRect.width / 2;

        // Only active buttons take a row, so a hidden button leaves no hole; shown gets bit i per
        // placed button, e.g. Sort and Rename give 1|4 = 5.
        int row = 0;
        int shown = 0;
        for (int i = 0; i < _chestButtons.Length; i++)
        {
            Button button = _chestButtons[i];
            if (!button.gameObject.activeSelf)
                continue;

            shown |= 1 << i;
            // Place divides only by the parent's lossyScale, so its size math needs the button's
            // own scale to be one.
            button.transform.localScale = Vector3.one;
            // Row 0 is level with the panel's own stack button; each further row is one button
            // height plus a gap lower.
            Place(button, gui.m_container, columnX, buttonRect.center.y - row * (buttonRect.height + gapY),
                buttonRect.width, buttonRect.height);
            row++;
        }

        // The chest search box goes at the foot of the column.
        RectTransform search = SearchBoxes.ChestBox(gui);
        // The search box takes the row after the last shown button and sets bit 4 in the mask.
        if (search != null)
        {
            shown |= 1 << _chestButtons.Length;
            Place(search, gui.m_container, columnX, buttonRect.center.y - row * (buttonRect.height + gapY),
                buttonRect.width, buttonRect.height);
        }

        // The text is logged and also serves as the change detector for the throttle below.
        string layout = $"screen {Screen.width}x{Screen.height}, canvas {screen}, chest {panelRect}, " +
                        $"Place stacks {buttonRect}, side {(left ? "left" : "right")}, buttons {shown}, " +
                        $"column center x {columnX:F0}, top y {buttonRect.center.y:F0}, size {buttonRect.width:F0}x{buttonRect.height:F0}, gap {gapY:F0}";
        // Logged once per chest, and again at most once a second while the layout changes.
        if (_loggedChest != gui.m_currentContainer || (_loggedLayout != layout && Time.unscaledTime >= _nextLayoutLog))
        {
            _loggedChest = gui.m_currentContainer;
            _loggedLayout = layout;
            // Unscaled time keeps the one-second throttle running while game time is paused or
            // slowed.
            _nextLayoutLog = Time.unscaledTime + 1f;
            Log.Info($"Chest button column: {layout}.");
        }
    }

    internal static void Place(Button button, Transform parent, float worldX, float worldY,
        float worldWidth, float worldHeight)
    {
        // A UI button's transform is a RectTransform, which the other overload needs.
        Place((RectTransform)button.transform, parent, worldX, worldY, worldWidth, worldHeight);
    }

    /// <summary>The same for a bare rect, e.g. Search Boxes' chest search box.</summary>
    internal static void Place(RectTransform rect, Transform parent, float worldX, float worldY,
        float worldWidth, float worldHeight)
    {
        // Local values are dropped on reparenting, since the size and position are set below
        // anyway.
        rect.SetParent(parent, false);
        // Centered anchors and pivot make position the rect's center and sizeDelta its full size.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        Vector3 scale = parent.lossyScale;
        // World size is converted to local size: a world width of 200 under a parent scale of 0.5
        // gives a sizeDelta of 400.
        rect.sizeDelta = new Vector2(worldWidth / scale.x, worldHeight / scale.y);
        // Only x and y move; the current depth is kept.
        rect.position = new Vector3(worldX, worldY, rect.position.z);
    }

    internal static Rect WorldRect(RectTransform rect)
    {
        Vector3[] c = new Vector3[4]; // bottom-left, top-left, top-right, bottom-right
        rect.GetWorldCorners(c);
        // Corners 0 and 2 give the min and max, which matches the rect while it is not rotated.
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    private static string Describe(RectTransform rect) => $"'{rect.name}' pos {rect.anchoredPosition} size {rect.rect.size}";

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update)), HarmonyPostfix]
    private static void Update(InventoryGui __instance)
    {
        // null also marks a build that threw, so it can't retry every frame with the same failure.
        if (!_sort || !InventoryGui.IsVisible())
        {
            // Clearing it makes the next chest opening log its layout again.
            _loggedChest = null;
            return;
        }

        try
        {
            // The player buttons are placed only once per Awake, so later screen changes do not
            // move them until a new InventoryGui is created.
            if (!_laidOut)
            {
                _laidOut = true;
                LayOut(__instance);
            }

            // The same setting gates the player's and the chest's Sort buttons.
            bool showSort = StorageConfig.SortEnabled.Value && StorageConfig.ShowSortButton.Value;
            SetActive(_sort, showSort);
            SetActive(_quickStack, StorageConfig.QuickStackEnabled.Value && StorageConfig.ShowQuickStackButton.Value);
            SetActive(_restock, StorageConfig.RestockEnabled.Value && StorageConfig.ShowRestockButton.Value);
            SetActive(_craftToggle, StorageConfig.CraftFromChestsEnabled.Value && StorageConfig.ShowCraftToggleButton.Value);
            SetActive(_chestSort, showSort && __instance.m_container.gameObject.activeInHierarchy);
            // Chest buttons show only while the chest panel is active in the hierarchy.
            SetActive(_chestCraft, __instance.m_container.gameObject.activeInHierarchy && ChestCrafting.CanSet(__instance.m_currentContainer));
            bool chestDisabled = ChestCrafting.EffectiveDisabled(__instance.m_currentContainer);
            SetLabel(_chestCraft, chestDisabled ? "Craft: OFF" : "Craft: ON");
            SetTooltip(_chestCraft, chestDisabled
                ? "Crafting nearby cannot use this chest. Click to allow crafting, building and stations to use it (for everyone)."
                : "Crafting nearby can use this chest. Click to keep its items out of crafting, building and stations (for everyone).");
            SetActive(_chestRename, __instance.m_container.gameObject.activeInHierarchy && ChestLabels.CanRename(__instance.m_currentContainer));
            // Color appears only once the chest has a label, so an unnamed chest offers just
            // Rename.
            bool chestNamed = __instance.m_container.gameObject.activeInHierarchy
                && ChestLabels.CanRename(__instance.m_currentContainer) && ChestLabels.Label(__instance.m_currentContainer) != null;
            SetActive(_chestColor, chestNamed);
            if (chestNamed)
                SetLabel(_chestColor, ColorLabel(ChestLabels.EffectiveColorName(__instance.m_currentContainer)));
            // The column is rebuilt every frame because the set of visible chest buttons can
            // change at any time.
            if (__instance.m_container.gameObject.activeInHierarchy)
                LayOutChest(__instance);
            else
                _loggedChest = null;

            // Refresh the crafting panel when nearby chest availability changes, checked four
            // times a second.
            if (Time.unscaledTime >= _nextCraftCheck)
            {
                // Polled at most every 0.25 s, so the crafting panel refreshes only when
                // NearbyChests reports a change.
                _nextCraftCheck = Time.unscaledTime + 0.25f;
                if (NearbyChests.AvailabilityChanged())
                    __instance.UpdateCraftingPanel(false);
            }

            // Labels are set every frame, but SetLabel writes the text only when it differs.
            SortMode mode = StorageConfig.CurrentSortMode.Value;
            SetLabel(_quickStack, "Quick stack");
            SetLabel(_restock, "Restock");
            SetLabel(_sort, $"Sort: {mode}");
            SetLabel(_chestSort, $"Sort: {mode}");

            // Example: with a mode named Name, the tooltip reads "sort by name", followed by
            // InventorySorter.Next's mode in lower case.
            string sortTip = $"Left-click: sort by {mode.ToString().ToLowerInvariant()}.\n" +
                $"Right-click: change to sort by {InventorySorter.Next(mode).ToString().ToLowerInvariant()}.";
            SetTooltip(_sort, $"{sortTip} Your hotbar row stays as it is.");
            SetTooltip(_chestSort, sortTip);

            SetLabel(_craftToggle, CraftFromChests.PlayerDisabled ? "Craft: OFF" : "Craft: ON");
            SetTooltip(_craftToggle, CraftFromChests.PlayerDisabled
                ? "Crafting, building and stations use only your inventory. Click to use nearby chests too."
                : "Crafting, building and stations also use nearby chests. Click to use only your inventory.");
        }
        catch (System.Exception e)
        {
            Log.Error($"Inventory buttons: {e.Message}");
            // A null _sort makes Update return early from now on, so a failing step is not retried
            // every frame.
            _sort = null;
        }
    }

    /// <summary>A shared color rendered in its own name; "None" when uncolored.</summary>
    private static string ColorLabel(string colorName)
    {
        // A null name or one Palette does not know gives "Color: None"; otherwise the name is
        // wrapped in a color tag with Palette.ToHex's value.
        return colorName != null && Palette.TryGet(colorName, out _, out Color color)
            ? $"Color: <color={Palette.ToHex(color)}>{colorName}</color>"
            : "Color: None";
    }

    internal static void SetActive(Button button, bool active)
    {
        // Comparing activeSelf first avoids calling SetActive every frame when nothing changed.
        if (button != null && button.gameObject.activeSelf != active)
            button.gameObject.SetActive(active);
    }
}
