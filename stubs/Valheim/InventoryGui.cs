// Plain stand-in for Valheim: the inventory screen (player and chest grids, dragging, crafting panel) and InventoryGrid.
//
// Host API
//   new GameObject("InventoryGui").AddComponent<InventoryGui>()   builds the screen; Tab (ZInput "Inventory") or Show(container) opens it
//   a chest opens through Container.Interact(player, false, false) → RPC_RequestOpen on the owner → RPC_OpenResponse → Show(chest)
//   clicks: EventSystem.current.Click(grid.GetElement(x, y).gameObject[, Right]) (Left Shift = split, Left Ctrl = move),
//   or call OnSelectedItem/OnRightClickItem/OnDropOutside/OnTakeAll/OnStackAll; m_takeAllButton/m_stackAllButton/m_craftButton
//   are Buttons (onClick.Invoke()); a recipe row is selected with OnSelectedRecipe(pair.InterfaceElement), crafted with OnCraftPressed()
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the whole screen in code at Awake, then refreshes it each frame from the local player.
/// Each frame it redraws the player grid, and also the chest grid while this player owns the open
/// chest. Both grids pass slot clicks back through m_onSelected and m_onRightClick. A carried item
/// lives in m_dragItem, m_dragInventory and m_dragAmount until a drop, a swap or Hide clears all
/// three through SetupDragItem. The crafting panel lists ObjectDB recipes that need no station or
/// the station the player stands at. Crafting spends the ingredients and hands over the item in the
/// same call.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public Recipe Recipe;
        public GameObject InterfaceElement;
        public bool CanCraft;
        public ItemDrop.ItemData ItemData;

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = itemData;
            InterfaceElement = element;
            CanCraft = canCraft;
        }
    }

    // The amount dialog for splitting a stack.
    public class SplitDialog : MonoBehaviour
    {
        public bool IsActive => gameObject.activeInHierarchy;
    }

    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public GameObject m_tooltipPrefab;

    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_armor;
    public TMP_Text m_weight;

    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Container m_currentContainer;

    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize = 300f;
    public GameObject m_recipeElementPrefab;
    public GameObject[] m_recipeRequirementList;
    public TMP_Text m_recipeName;
    public Button m_craftButton;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    public GameObject m_dragItemPrefab;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public SplitDialog m_splitDialog;
    public EffectList m_moveItemEffects = new EffectList();
    public int m_hiddenFrame = -1;

    public bool IsSplitDropping { get; set; }

    // Builds the whole screen: the player column, the chest panel, the crafting panel and the templates.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        RectTransform canvas = GuiBuild.Canvas("InventoryCanvas", transform);
        var templates = GuiBuild.Rect("Templates", canvas).gameObject;
        templates.SetActive(false);
        m_tooltipPrefab = GuiBuild.Rect("InventoryTooltip", templates.transform).gameObject;
        m_tooltipPrefab.AddComponent<Image>();
        GuiBuild.Text("Text", m_tooltipPrefab.transform, "");

        m_inventoryRoot = GuiBuild.Rect("Inventory", canvas);
        m_inventoryRoot.sizeDelta = new Vector2(1600f, 900f);

        // The player's column: grid, equipment box and weight.
        m_player = Panel("Player", m_inventoryRoot, new Vector2(-300f, -150f), new Vector2(700f, 400f));
        m_playerGrid = GuiBuild.Rect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        var armorBox = Panel("Armor", m_player, new Vector2(280f, 80f), new Vector2(100f, 100f));
        m_armor = GuiBuild.Text("ac_text", armorBox, "0");
        var weightBox = Panel("Weight", m_player, new Vector2(280f, -80f), new Vector2(100f, 60f));
        m_weight = GuiBuild.Text("weight_text", weightBox, "0");

        // The chest panel.
        m_container = Panel("Container", m_inventoryRoot, new Vector2(-300f, 250f), new Vector2(700f, 340f));
        m_containerName = GuiBuild.Text("container_name", m_container, "");
        m_containerGrid = GuiBuild.Rect("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        m_containerWeight = GuiBuild.Text("container_weight", m_container, "");
        m_takeAllButton = GuiBuild.Button("TakeAll", m_container, "$inventory_takeall", m_tooltipPrefab);
        ((RectTransform)m_takeAllButton.transform).anchoredPosition = new Vector2(-100f, -150f);
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton = GuiBuild.Button("StackAll", m_container, "$inventory_stackall", m_tooltipPrefab);
        ((RectTransform)m_stackAllButton.transform).anchoredPosition = new Vector2(100f, -150f);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_container.gameObject.SetActive(false);

        // The crafting panel: tabs, recipe list, requirements and the craft button.
        m_crafting = Panel("Crafting", m_inventoryRoot, new Vector2(450f, 0f), new Vector2(500f, 800f));
        var tabs = Panel("Tabs", m_crafting, new Vector2(0f, 370f), new Vector2(500f, 40f));
        m_tabCraft = GuiBuild.Button("TabCraft", tabs, "$inventory_craftbutton", m_tooltipPrefab);
        ((RectTransform)m_tabCraft.transform).anchoredPosition = new Vector2(-170f, 0f);
        // Neither tab button gets a click listener in this stub, so the Upgrade tab does nothing.
        // In Valheim it switches the list to the player's upgradable items.
        m_tabUpgrade = GuiBuild.Button("TabUpgrade", tabs, "$inventory_upgradebutton", m_tooltipPrefab);
        ((RectTransform)m_tabUpgrade.transform).anchoredPosition = new Vector2(0f, 0f);
        m_recipeListRoot = Panel("RecipeList", m_crafting, new Vector2(-120f, 50f), new Vector2(240f, m_recipeListBaseSize));
        m_recipeListRoot.pivot = new Vector2(0.5f, 1f);
        m_recipeElementPrefab = GuiBuild.Rect("RecipeElement", templates.transform).gameObject;
        ((RectTransform)m_recipeElementPrefab.transform).sizeDelta = new Vector2(240f, m_recipeListSpace);
        m_recipeElementPrefab.AddComponent<Image>();
        m_recipeElementPrefab.AddComponent<Button>();
        GuiBuild.Rect("icon", m_recipeElementPrefab.transform).gameObject.AddComponent<Image>();
        GuiBuild.Text("name", m_recipeElementPrefab.transform, "");
        m_recipeName = GuiBuild.Text("recipe_name", m_crafting, "");
        ((RectTransform)m_recipeName.transform).anchoredPosition = new Vector2(120f, 300f);
        var requirements = Panel("Requirements", m_crafting, new Vector2(120f, -200f), new Vector2(240f, 80f));
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            RectTransform req = Panel("req" + i, requirements, new Vector2(-90f + i * 60f, 0f), new Vector2(56f, 72f));
            req.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = m_tooltipPrefab;
            GuiBuild.Rect("res_icon", req).gameObject.AddComponent<Image>();
            GuiBuild.Text("res_name", req, "");
            GuiBuild.Text("res_amount", req, "");
            req.gameObject.SetActive(false);
            m_recipeRequirementList[i] = req.gameObject;
        }
        m_craftButton = GuiBuild.Button("CraftButton", m_crafting, "$inventory_craftbutton", m_tooltipPrefab);
        ((RectTransform)m_craftButton.transform).anchoredPosition = new Vector2(120f, -300f);
        m_craftButton.onClick.AddListener(OnCraftPressed);

        m_dragItemPrefab = GuiBuild.Rect("DragItem", templates.transform).gameObject;
        m_dragItemPrefab.AddComponent<Image>();
        GuiBuild.Text("amount", m_dragItemPrefab.transform, "");
        m_splitDialog = GuiBuild.Rect("SplitDialog", canvas).gameObject.AddComponent<SplitDialog>();
        m_splitDialog.gameObject.SetActive(false);

        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
        {
            grid.m_onSelected = OnSelectedItem;
            grid.m_onRightClick = OnRightClickItem;
        }
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public static RectTransform Panel(string name, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform rt = GuiBuild.Rect(name, parent);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        rt.gameObject.AddComponent<Image>();
        return rt;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeInHierarchy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            if (IsVisible()) Hide();
            return;
        }
        if (!IsVisible())
        {
            if (ZInput.GetButtonDown("Inventory") && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
                && !Minimap.IsOpen() && (Chat.instance == null || !Chat.instance.HasFocus()))
                Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        // Only the weight is written each frame here; the armor text keeps its initial 0. In
        // Valheim the armor box shows the player's body armor value.
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()).ToString();
        UpdateItemDrag();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        if (Player.m_localPlayer) UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_inventoryRoot.gameObject.activeSelf) return;
        m_inventoryRoot.gameObject.SetActive(false);
        m_hiddenFrame = Time.frameCount;
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitDialog.gameObject.SetActive(false);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    // The chest panel shows while this player owns the open chest; its title is written every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && m_currentContainer.IsOwner())
        {
            m_currentContainer.SetInUse(true);
            m_container.gameObject.SetActive(true);
            Inventory inventory = m_currentContainer.GetInventory();
            m_containerGrid.UpdateInventory(inventory, null, m_dragItem);
            m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
            m_containerWeight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
        }
        else
        {
            if (!ReferenceEquals(m_currentContainer, null) && m_currentContainer == null) m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            if (m_dragInventory != null && m_dragInventory != player.GetInventory()) SetupDragItem(null, null, 1);
        }
    }

    public void UpdateItemDrag()
    {
        if (!m_dragGo) return;
        m_dragGo.transform.position = Input.mousePosition;
        m_dragGo.GetComponentInChildren<TMP_Text>(true).text = m_dragAmount > 1 ? m_dragAmount.ToString() : "";
    }

    // Picks up, drops, swaps or moves items, as a click on a grid slot does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        if (m_dragGo)
        {
            if (!m_dragInventory.ContainsItem(m_dragItem))
            {
                SetupDragItem(null, null, 1);
                return;
            }
            if (m_dragItem.m_shared.m_questItem && m_dragInventory != grid.GetInventory()) return;
            if (player.IsItemEquiped(m_dragItem)) player.UnequipItem(m_dragItem, true);
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            {
                SetupDragItem(null, null, 1);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
            }
            return;
        }
        if (item == null) return;
        Inventory from = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                Inventory to = MoveTarget(from, player);
                if (to == null || item.m_shared.m_questItem) return;
                if (player.IsItemEquiped(item)) player.UnequipItem(item, true);
                to.MoveItemToThis(from, item);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
                break;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(from, item, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                // Left Shift drags half the stack straight away in this stub, rounded down by
                // integer division, so a stack of 15 carries 7. Valheim opens the split dialog to
                // let the player choose the amount instead.
                if (item.m_stack > 1) SetupDragItem(item, from, item.m_stack / 2);
                break;
            default:
                SetupDragItem(item, from, item.m_stack);
                break;
        }
    }

    // The other side of the screen: the open chest from the player's grid, the player from the chest's.
    public Inventory MoveTarget(Inventory from, Player player)
    {
        if (m_currentContainer == null || !m_container.gameObject.activeSelf) return null;
        Inventory chest = m_currentContainer.GetInventory();
        return from == chest ? player.GetInventory() : chest;
    }

    // Right-click moves the whole stack to the other side of the screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || m_dragGo) return;
        Inventory from = grid.GetInventory();
        Inventory to = MoveTarget(from, player);
        if (to == null || item.m_shared.m_questItem) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item, true);
        to.MoveItemToThis(from, item);
    }

    // Letting go of a carried item outside the panels drops it on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (!m_dragGo || player == null) return;
        if (m_dragInventory.ContainsItem(m_dragItem)) player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
        IsSplitDropping = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting() || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Inventory chest = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in chest.GetAllItems().ToList())
            player.GetInventory().MoveItemToThis(chest, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting() || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo)
        {
            Destroy(m_dragGo);
        }
        m_dragGo = null;
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 0;
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, m_inventoryRoot.parent);
        m_dragGo.SetActive(true);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        UpdateItemDrag();
    }

    // ---- crafting ----

    // Rebuilds the recipe list from the known recipes and shows the selected one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView1 = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The recipes made by hand, plus those of the station the player stands at.
        CraftingStation station = player.GetCurrentCraftingStation();
        var recipes = new List<Recipe>();
        // Every recipe with an item is listed here, whether or not the player has learned it.
        // Valheim lists only recipes the player knows.
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_item && (recipe.m_craftingStation == null
                        || (station != null && station.m_name == recipe.m_craftingStation.m_name)))
                    recipes.Add(recipe);
        Recipe selected = m_selectedRecipe?.Recipe;
        UpdateRecipeList(recipes);
        int index = m_availableRecipes.FindIndex(p => p.Recipe == selected);
        SetRecipe(index >= 0 ? index : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        foreach (Recipe recipe in recipes)
            AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        int amount = Math.Max(1, recipe.m_amount);
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (amount > 1 ? " x" + amount : "");
        name.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    public void OnSelectedRecipe(GameObject button) => SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == button));

    public void SetRecipe(int index)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
        UpdateRecipe(Player.m_localPlayer);
    }

    // Shows the selected recipe's name and ingredients.
    public void UpdateRecipe(Player player)
    {
        int shown = 0;
        if (m_selectedRecipe != null && player != null)
        {
            Recipe recipe = m_selectedRecipe.Recipe;
            m_recipeName.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
            int times = m_multiCrafting ? m_multiCraftAmount : 1;
            foreach (Piece.Requirement req in recipe.m_resources ?? new Piece.Requirement[0])
            {
                if (shown >= m_recipeRequirementList.Length || !Counts(player, req)) continue;
                if (SetupRequirement(m_recipeRequirementList[shown].transform, req, player, true, quality, times)) shown++;
            }
            m_craftButton.interactable = m_selectedRecipe.CanCraft;
        }
        else m_recipeName.text = "";
        for (int i = shown; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i].SetActive(false);
    }

    // Which ingredients apply here: upgrade ingredients only at an upgrade station.
    public static bool Counts(Player player, Piece.Requirement req)
    {
        if (!req.m_resItem) return false;
        CraftingStation station = player.GetCurrentCraftingStation();
        return station == null ? !req.m_upgraderResource : station.m_upgrader == req.m_upgraderResource;
    }

    // One ingredient box: icon, name, amount (red when the player has too few) and tooltip.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        TMP_Text name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        UITooltip tip = elementRoot.GetComponent<UITooltip>();
        int need = req.m_resItem ? req.GetAmount(quality) * craftMultiplier : 0;
        if (need <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string item = req.m_resItem.m_itemData.m_shared.m_name;
        name.text = Localization.instance.Localize(item);
        if (tip != null) tip.m_text = Localization.instance.Localize(item);
        int have = player.GetInventory().CountItems(item, -1, true);
        amount.text = need.ToString();
        amount.color = have < need ? Color.red : Color.white;
        return true;
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        // This stub crafts instantly on press. Valheim starts a timed craft and calls DoCrafting
        // only when the craft time has run out.
        DoCrafting(player);
    }

    // Spends the ingredients and gives the crafted item (or raises the quality of the upgraded one).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null) return;
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int times = m_multiCrafting ? Math.Max(1, m_multiCraftAmount) : 1;
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, times))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        bool free = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        if (!free && m_craftRecipe.m_requireOnlyOneIngredient)
        {
            // Only the first ingredient there is enough of is spent.
            ItemDrop.ItemData first = player.GetFirstRequiredItem(inventory, m_craftRecipe, quality, out int amount, times);
            if (first != null) inventory.RemoveItem(first.m_shared.m_name, amount, -1, true);
        }
        else if (!free)
            foreach (Piece.Requirement req in m_craftRecipe.m_resources ?? new Piece.Requirement[0])
                if (Counts(player, req))
                    inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality) * times, -1, true);
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            inventory.Changed();
        }
        else
        {
            ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
            made.m_stack = Math.Max(1, m_craftRecipe.m_amount) * times;
            made.m_quality = 1;
            made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            StationUse.Give(player, made);
        }
        UpdateCraftingPanel(false);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    // One slot; a click on it selects (left) or right-clicks the item there.
    public class Element : MonoBehaviour, IPointerClickHandler
    {
        public Vector2i Position;
        public InventoryGrid m_grid;
        public Image m_icon;
        public TMP_Text m_amount;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) m_grid.OnLeftClick(this);
            else if (eventData.button == PointerEventData.InputButton.Right) m_grid.OnRightClick(this);
        }
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public int m_width;
    public int m_height;
    public List<Element> m_elements = new List<Element>();

    public void Awake()
    {
        m_elementPrefab = GuiBuild.Rect("ElementPrefab", transform).gameObject;
        ((RectTransform)m_elementPrefab.transform).sizeDelta = new Vector2(64f, 64f);
        m_elementPrefab.AddComponent<Image>();
        GuiBuild.Rect("icon", m_elementPrefab.transform).gameObject.AddComponent<Image>();
        GuiBuild.Text("amount", m_elementPrefab.transform, "");
        m_elementPrefab.SetActive(false);
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // Draws every slot: icon and stack size of the item there (the carried item is left out).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        if (m_inventory.GetWidth() != m_width || m_inventory.GetHeight() != m_height) Rebuild(m_inventory.GetWidth(), m_inventory.GetHeight());
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.enabled = item != null && item != dragItem;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    public void Rebuild(int width, int height)
    {
        foreach (Element element in m_elements) Destroy(element.gameObject);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform);
                go.name = $"slot {x},{y}";
                go.SetActive(true);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                Element element = go.AddComponent<Element>();
                element.Position = new Vector2i(x, y);
                element.m_grid = this;
                element.m_icon = go.transform.Find("icon").GetComponent<Image>();
                element.m_amount = go.transform.Find("amount").GetComponent<TMP_Text>();
                m_elements.Add(element);
            }
    }

    public Element GetElement(int x, int y) => m_elements.FirstOrDefault(e => e.Position.x == x && e.Position.y == y);

    public void OnLeftClick(Element element)
    {
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory?.GetItemAt(element.Position.x, element.Position.y), element.Position, mod);
    }

    public void OnRightClick(Element element) =>
        m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(element.Position.x, element.Position.y), element.Position);

    // Puts a carried item into a slot: into an empty slot, onto the same item, or swapped with a different whole stack.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        bool different = target != null && (target.m_shared.m_name != item.m_shared.m_name
            || (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality) || target.m_shared.m_maxStackSize == 1);
        if (different)
        {
            if (amount != item.m_stack) return false;
            Vector2i back = item.m_gridPos;
            var aside = new Inventory("swap", null, 1, 1);
            aside.MoveItemToThis(m_inventory, target, target.m_stack, 0, 0);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            ItemDrop.ItemData swapped = aside.GetItemAt(0, 0);
            if (swapped != null) fromInventory.MoveItemToThis(aside, swapped, swapped.m_stack, back.x, back.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
