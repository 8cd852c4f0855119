/*
 * Checks that crafting, building and stations draw items from nearby chests, by acting as a player
 * does: items are given, chests placed with GameTest.Chest, a workbench used with E and opened
 * with Tab, then recipe rows and buttons are clicked. Each check then reads player and chest
 * inventories, GUI texts and the last HUD message. Recipes, requirement boxes and sort rows are
 * read from InventoryGui.instance, so Workbench must run before Recipe, Craft or Rows. Settings,
 * global keys and the hammer's piece selection are shared across tests and are put back in
 * Dispose.
 */
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Modules.Storage;
using VikingQoL.Modules.Storage.Craft;
using Xunit;

namespace VikingQoL.Tests;

// Craft from chests: crafting, building and stations draw on nearby chests; have/need counts; recipe order.
public class CraftTests : GameTest
{
    /// <summary>
    /// Inventory.CountItems matches on the item's shared m_name rather than the prefab name, so
    /// Count goes through Name first.
    /// </summary>
    private static string Name(string prefab) => Item(prefab).m_itemData.m_shared.m_name;
    private static int Count(Inventory inventory, string prefab) => inventory.CountItems(Name(prefab), -1, false);
    private static int Mine(string prefab) => Count(Me.GetInventory(), prefab);
    private static InventoryGui Gui => InventoryGui.instance;

    // The chest scan is cached for a second: let the last test's scan run out.
    public CraftTests() => Seconds(1.1f);

    /// <summary>
    /// These states outlive the test's objects: the static personal switch, the global keys the
    /// free crafting and building cases set, and the selection on the Hammer prefab's piece table.
    /// The base Dispose only resets config entries and removes the test's objects.
    /// </summary>
    public override void Dispose()
    {
        CraftFromChests.PlayerDisabled = false;
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
        // m_buildPieces belongs to the prefab's shared data, so the fire_pit chosen in the
        // build-menu test would otherwise stay selected.
        Item("Hammer").m_itemData.m_shared.m_buildPieces.m_selectedPiece = 0;
        base.Dispose();
    }

    /// <summary>
    /// Reads the text of a requirement box's res_amount child, such as "1.2k/8" or just "8".
    /// </summary>
    private static string Amount(GameObject box) => box.transform.Find("res_amount").GetComponent<TMP_Text>().text;

    /// <summary>
    /// Looks the prefab up in the hammer's piece table by name; First throws if no such piece
    /// exists.
    /// </summary>
    private static GameObject Piece(string prefab) =>
        Item("Hammer").m_itemData.m_shared.m_buildPieces.m_pieces.First(p => p.name == prefab);

    // A workbench the player walks up to and uses (E), then the inventory opens (Tab).
    private static CraftingStation Workbench(Vector3 pos)
    {
        // The real workbench prefab is instantiated so that it carries its CraftingStation.
        // Hovering and E use it, hovering is cleared so later frames do not keep targeting it, and
        // Tab opens the inventory with that station's recipes.
        GameObject bench = Object.Instantiate(Piece("piece_workbench"), pos, Quaternion.identity);
        Me.m_hovering = bench;
        PressKey(KeyCode.E);
        Me.m_hovering = null;
        PressKey(KeyCode.Tab);
        return bench.GetComponent<CraftingStation>();
    }

    /// <summary>
    /// Only rows the open crafting GUI lists can be found, matched by the prefab of the item made.
    /// </summary>
    private static InventoryGui.RecipeDataPair Recipe(string prefab) =>
        Gui.m_availableRecipes.First(p => p.Recipe.m_item.name == prefab);

    // Click the recipe row, then the craft button.
    private static void Craft(string prefab)
    {
        // The row click selects the recipe and the button crafts it; one frame lets the craft
        // finish.
        EventSystem.current.Click(Recipe(prefab).InterfaceElement);
        EventSystem.current.Click(Gui.m_craftButton.gameObject);
        Frames();
    }

    // ---------------------------------------------------------------- crafting

    [Fact]
    public void Crafting_takes_the_missing_wood_from_the_nearest_chest()
    {
        // The arrow recipe needs 8 wood and 2 feathers, so the player is 5 wood short.
        Give("Wood", 3);
        Give("Feathers", 2);
        // Both within 20 m of the bench, but more than 20 m from the player.
        Container far = Chest(new Vector3(21.5f, 0, 0), true, ("Wood", 10));
        Container near = Chest(new Vector3(20.5f, 0, 0), true, ("Wood", 10));
        Workbench(new Vector3(2, 0, 0));

        Assert.True(Recipe("ArrowWood").CanCraft);
        Craft("ArrowWood");

        // One craft gives 20 arrows: 3 carried wood plus 5 from the near chest make the 8, so near
        // drops 10 to 5 and far keeps 10.
        Assert.Equal(20, Mine("ArrowWood"));
        Assert.Equal(0, Mine("Wood"));
        Assert.Equal(0, Mine("Feathers"));
        Assert.Equal(5, Count(near.GetInventory(), "Wood"));
        Assert.Equal(10, Count(far.GetInventory(), "Wood"));
    }

    [Theory]
    [InlineData(true, 0, 5)]
    [InlineData(false, 3, 2)]
    public void Inventory_first_decides_where_the_wood_comes_from(bool inventoryFirst, int woodLeft, int chestLeft)
    {
        // With inventory first, the 3 carried wood go first and the chest gives 5 (leaving 0 and
        // 5). Otherwise the chest gives all 8, so the player keeps 3 and the chest keeps 2.
        Set(StorageConfig.InventoryFirst, inventoryFirst);
        Give("Wood", 3);
        Give("Feathers", 2);
        Container chest = Chest(new Vector3(3, 0, 0), true, ("Wood", 10));
        Workbench(new Vector3(2, 0, 0));

        Craft("ArrowWood");

        Assert.Equal(20, Mine("ArrowWood"));
        Assert.Equal(woodLeft, Mine("Wood"));
        Assert.Equal(chestLeft, Count(chest.GetInventory(), "Wood"));
    }

    // Chests that must never count: each leaves the recipe short, and the game's own message answers.
    [Theory]
    [InlineData("craft off")]
    [InlineData("locked slot")]
    [InlineData("someone's private chest")]
    [InlineData("in someone's ward")]
    [InlineData("world chest")]
    [InlineData("too far")]
    public void Chests_that_do_not_count_leave_the_recipe_short(string which)
    {
        Give("Wood", 3);
        Give("Feathers", 2);
        // The "too far" chest at x 23 is 21 m from the bench at x 2, past the 20 m the first test
        // relies on. The world chest is made with built false, so no creator is set on it.
        Container chest = Chest(new Vector3(which == "too far" ? 23 : 3, 0, 0), which != "world chest", ("Wood", 10));
        switch (which)
        {
            case "craft off": Modules.Storage.Shared.ChestCrafting.Toggle(chest); break;
            // Slot (0,0) is where the single wood stack lands in the empty chest, so locking it
            // hides all the wood.
            case "locked slot": Modules.Storage.Shared.ChestLocks.Toggle(chest, new Vector2i(0, 0)); break;
            case "someone's private chest":
                Set(StorageConfig.IgnorePersonalChestLock, false);
                chest.m_privacy = Container.PrivacySetting.Private;
                // 777 is not the local player's ID, so with the personal-lock override off the
                // chest belongs to someone else.
                chest.GetComponent<Piece>().SetCreator(777);
                break;
            case "in someone's ward":
                Set(StorageConfig.IgnoreWardOnChests, false);
                chest.m_checkGuardStone = true;
                // A new GameObject sits at the origin, so this ward owned by 777 covers the chest
                // at x 3.
                new GameObject("ward").AddComponent<PrivateArea>().m_ownerID = 777;
                break;
        }
        Frames();
        Workbench(new Vector3(2, 0, 0));

        Assert.False(Recipe("ArrowWood").CanCraft);
        EventSystem.current.Click(Recipe("ArrowWood").InterfaceElement);
        // OnCraftPressed is called directly, since the recipe cannot be crafted; the game's own
        // check then posts $msg_missingrequirement, and nothing is taken from the 3 carried or the
        // 10 in the chest.
        Gui.OnCraftPressed();

        Assert.Equal(0, Mine("ArrowWood"));
        Assert.Equal(3, Mine("Wood"));
        Assert.Equal(10, Count(chest.GetInventory(), "Wood"));
        Assert.Equal("$msg_missingrequirement", Messages.Last());
    }

    // Coal from 4 wood or 4 fine wood (a recipe that needs one of its ingredients): the chest's fine
    // wood only when the wood is not to hand.
    [Theory]
    [InlineData(0, 1)]
    [InlineData(4, 5)]
    public void A_one_of_recipe_takes_the_first_ingredient_there_is_enough_of(int woodCarried, int fineWoodLeft)
    {
        // Built in code and added to ObjectDB's recipe list; the finally removes it so later tests
        // never see a coal recipe.
        var coal = new Recipe
        {
            m_item = Item("Coal"), m_requireOnlyOneIngredient = true,
            m_resources = new[] { new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 4 }, new Piece.Requirement { m_resItem = Item("FineWood"), m_amount = 4 } },
        };
        ObjectDB.instance.m_recipes.Add(coal);
        try
        {
            if (woodCarried > 0) Give("Wood", woodCarried);
            Container chest = Chest(new Vector3(3, 0, 0), true, ("FineWood", 5));
            Workbench(new Vector3(2, 0, 0));

            Craft("Coal");

            Assert.Equal(1, Mine("Coal"));
            Assert.Equal(0, Mine("Wood") + Mine("FineWood"));
            // With no wood carried, the chest's fine wood pays: 5 − 4 = 1 left. With 4 wood
            // carried, that wood pays and the chest keeps 5. Either way the player ends with no
            // wood or fine wood.
            Assert.Equal(fineWoodLeft, Count(chest.GetInventory(), "FineWood"));
        }
        finally { ObjectDB.instance.m_recipes.Remove(coal); }
    }

    // Chest B belongs to another player's game (uid 5), played here by hand: by the time its answer
    // comes, someone took its feathers. A spare chest farther off makes up for it; without one the
    // game's own message answers and the wood already pulled from chest A goes back.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_chest_that_runs_short_before_the_craft(bool spare)
    {
        Give("Wood", 3);
        Container a = Chest(new Vector3(3, 0, 0), true, ("Wood", 10));
        Container b = Chest(new Vector3(4, 0, 0), true, ("Feathers", 2));
        Container c = Chest(new Vector3(12, 0, 0), true, spare ? new[] { ("Feathers", 2) } : new (string, int)[0]);
        ZRpc.CreatePair(out ZRpc mine, out ZRpc theirs);
        var peer = new ZNetPeer(mine, 5, "Astrid");
        // The peer has uid 5, and chest b's ZDO is given owner 5 below, so operations on b go out
        // as routed RPCs to this hand-played end.
        ZNet.instance.AddPeer(peer);
        try
        {
            b.m_nview.GetZDO().SetOwner(5);
            // The handler answers only VikingQoL_ChestOp. It echoes the first int of the request's
            // inner package, sends status byte 0 and then two empty 5x2 inventories, so b yields
            // no feathers.
            theirs.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
            {
                var data = ZRoutedRpc.RoutedRPCData.Unpack(pkg);
                if (data.m_methodName != "VikingQoL_ChestOp") return;
                var answer = new ZPackage();
                answer.Write(new ZPackage(data.m_parameters).ReadPackage().ReadInt());
                answer.Write((byte)0);                                  // Ok, but nothing left to give
                answer.Write(Pack(new Inventory("taken", null, 5, 2)));
                answer.Write(Pack(new Inventory("chest", null, 5, 2)));
                rpc.Invoke("RoutedRPC", ZRoutedRpc.Pack(5, 1, data.m_targetZDO, "VikingQoL_ChestOpResult", answer));
            });
            Workbench(new Vector3(2, 0, 0));
            Assert.True(Recipe("ArrowWood").CanCraft);

            Craft("ArrowWood");
            // Extra frames let the routed answer come back and be handled before the counts are
            // read.
            Frames(3);

            Assert.Equal(0, Count(b.GetInventory(), "Feathers"));
            if (spare)
            {
                Assert.Equal(20, Mine("ArrowWood"));
                // With the spare, chest c at x 12 gives the 2 feathers and chest a still gives 5
                // wood, so 20 arrows are made.
                Assert.Equal(5, Count(a.GetInventory(), "Wood"));
                Assert.Equal(0, Count(c.GetInventory(), "Feathers"));
                return;
            }
            Assert.Equal(0, Mine("ArrowWood"));
            Assert.Equal("$msg_missingrequirement", Messages.Last());
            // Without the spare, the 8 wood already drawn is returned: 3 back to the player and a
            // back at 10.
            Assert.Equal(3, Mine("Wood"));
            Assert.Equal(10, Count(a.GetInventory(), "Wood"));
        }
        finally
        {
            // The finally runs even when an assert fails, so the fake peer does not stay connected
            // into the next test.
            ZNet.instance.Disconnect(peer);
            ZNet.instance.m_openServer = false;
        }
    }

    // ---------------------------------------------------------------- personal switch

    [Fact]
    public void The_personal_switch_turns_crafting_from_chests_off_and_on()
    {
        // Binding F8 lets PressKey turn the switch back on after the button click turns it off.
        StorageConfig.ToggleCraftFromChestsKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F8);
        Give("Wood", 3);
        Give("Feathers", 2);
        Container chest = Chest(new Vector3(3, 0, 0), true, ("Wood", 10));
        Workbench(new Vector3(2, 0, 0));
        Button toggle = Button("VikingQoL_CraftToggle");

        EventSystem.current.Click(toggle.gameObject);
        Frames();
        Assert.Equal("Crafting from chests: OFF", Messages.Last());
        Assert.Equal("Craft: OFF", Label(toggle));
        EventSystem.current.Click(Recipe("ArrowWood").InterfaceElement);
        // Called directly while the switch is off, so the game's own refusal message is the last
        // one and the chest keeps its 10 wood.
        Gui.OnCraftPressed();
        Assert.Equal("$msg_missingrequirement", Messages.Last());
        Assert.Equal(10, Count(chest.GetInventory(), "Wood"));

        PressKey(KeyCode.F8);
        Assert.Equal("Crafting from chests: ON", Messages.Last());
        Assert.Equal("Craft: ON", Label(toggle));
        Craft("ArrowWood");
        Assert.Equal(20, Mine("ArrowWood"));
        // Once the switch is back on, the same craft takes the 5 missing wood from the chest, 10
        // to 5.
        Assert.Equal(5, Count(chest.GetInventory(), "Wood"));
    }

    // ---------------------------------------------------------------- have/need counts

    // The wood box of the arrow recipe: 3 carried, 1234 in the chest, 8 needed.
    [Theory]
    [InlineData("on", "1.2k/8", "Wood · inventory 3 · chests 1234")]
    [InlineData("setting off", "8", "Wood")]
    [InlineData("free crafting", "8", "Wood")]
    public void The_crafting_panel_shows_have_and_need(string when, string shown, string tooltip)
    {
        // With the count on, have is 3 + 1234 = 1237, shown as "1.2k" against the need of 8, with
        // the tooltip splitting inventory and chests.
        if (when == "setting off") StorageConfig.ShowHaveCount.Value = false;
        if (when == "free crafting") ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        Give("Wood", 3);
        Chest(new Vector3(3, 0, 0), true, ("Wood", 1234));
        Workbench(new Vector3(2, 0, 0));

        EventSystem.current.Click(Recipe("ArrowWood").InterfaceElement);

        Assert.Equal(shown, Amount(Gui.m_recipeRequirementList[0]));
        Assert.Equal(tooltip, Gui.m_recipeRequirementList[0].GetComponent<UITooltip>().m_text);
        // The second box is feathers, none anywhere: "0/2" with counts on, only the need of 2
        // otherwise.
        Assert.Equal(when == "on" ? "0/2" : "2", Amount(Gui.m_recipeRequirementList[1]));
    }

    // The campfire chosen in the build menu: 5 stone (none anywhere) and 2 wood (1 carried, 10 in the chest).
    [Theory]
    [InlineData("on", "0/5", "11/2")]
    [InlineData("setting off", "5", "2")]
    [InlineData("free building", "5", "2")]
    public void The_building_menu_shows_have_and_need(string when, string stone, string wood)
    {
        if (when == "setting off") StorageConfig.ShowHaveCountBuilding.Value = false;
        if (when == "free building") ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        // The campfire needs 5 stone, none anywhere, so "0/5", and 2 wood, with 1 carried and 10
        // in the chest, so "11/2".
        HammerInHand();
        Give("Wood", 1);
        Chest(new Vector3(3, 0, 0), true, ("Wood", 10));
        PieceTable pieces = Me.GetBuildPieces();

        // Selecting by index changes the shared Hammer piece table, which Dispose sets back to 0.
        pieces.m_selectedPiece = pieces.m_pieces.IndexOf(Piece("fire_pit"));
        Frames();

        Assert.Equal(stone, Amount(Hud.instance.m_requirementItems[0]));
        Assert.Equal(wood, Amount(Hud.instance.m_requirementItems[1]));
    }

    // ---------------------------------------------------------------- recipe order

    // The rows top to bottom, as the list shows them.
    private static string[] Rows() => Gui.m_availableRecipes
        .OrderByDescending(p => ((RectTransform)p.InterfaceElement.transform).anchoredPosition.y)
        .Select(p => p.Recipe.m_item.name).ToArray();

    // Only the torch can be made; the rest by the mode (Club: weapon 2, Hammer: tool 2, Wood arrow: ammo 0.1).
    [Theory]
    [InlineData("Original", "Hammer,Torch,Club,ArrowWood")]
    [InlineData("Name", "Torch,Club,Hammer,ArrowWood")]
    [InlineData("Type", "Torch,Club,ArrowWood,Hammer")]
    [InlineData("Weight", "Torch,ArrowWood,Club,Hammer")]
    public void The_recipe_list_follows_the_sort_mode(string mode, string order)
    {
        // One wood and one resin make only the torch craftable; in every mode but Original it
        // comes first.
        StorageConfig.RecipeSortMode.Value = System.Enum.Parse<RecipeSortMode>(mode);
        Give("Wood", 1);
        Give("Resin", 1);
        Workbench(new Vector3(2, 0, 0));

        Assert.Equal(order, string.Join(",", Rows()));
    }

    [Fact]
    public void The_sort_button_cycles_the_mode_and_its_label_follows()
    {
        Give("Wood", 1);
        Give("Resin", 1);
        Workbench(new Vector3(2, 0, 0));
        Button sort = Button("VikingQoL_RecipeSort");
        // Name is the mode the label shows before any click.
        Assert.Equal("Sort: Name", Label(sort));

        EventSystem.current.Click(sort.gameObject);
        Frames();
        Assert.Equal("Sort: Type", Label(sort));
        Assert.Equal("Torch,Club,ArrowWood,Hammer", string.Join(",", Rows()));

        // Three right clicks from Type end on Weight, which both the config entry and the label
        // must show.
        EventSystem.current.Click(sort.gameObject, PointerEventData.InputButton.Right);
        EventSystem.current.Click(sort.gameObject, PointerEventData.InputButton.Right);
        EventSystem.current.Click(sort.gameObject, PointerEventData.InputButton.Right);
        Frames();
        Assert.Equal(RecipeSortMode.Weight, StorageConfig.RecipeSortMode.Value);
        Assert.Equal("Sort: Weight", Label(sort));
    }

    // ---------------------------------------------------------------- building

    private static void HammerInHand()
    {
        // Give returns the added item, so the same hammer is equipped. Place mode is asserted so
        // that a failed equip stops the test here.
        Me.EquipItem(Give("Hammer", 1));
        Assert.True(Me.InPlaceMode());
    }

    // A campfire costs 5 stone and 2 wood; the player has the stone and 1 wood.
    [Theory]
    [InlineData(true, 0, 9)]
    [InlineData(false, 1, 8)]
    public void Building_takes_the_shortfall_off_nearby_chests(bool inventoryFirst, int woodLeft, int chestLeft)
    {
        // The campfire's 2 wood: with inventory first, 1 carried plus 1 from the chest (0 and 9
        // left); otherwise both from the chest (1 and 8 left). The 5 stone are all carried.
        Set(StorageConfig.InventoryFirst, inventoryFirst);
        HammerInHand();
        Give("Stone", 5);
        Give("Wood", 1);
        Container chest = Chest(new Vector3(3, 0, 0), true, ("Wood", 10));
        Frames();

        // PlacePiece is called directly, so the cost is paid without ghost placement or input.
        Assert.True(Me.PlacePiece(Piece("fire_pit"), new Vector3(0, 0, 2), Quaternion.identity));
        Frames();

        Assert.Equal(0, Mine("Stone"));
        Assert.Equal(woodLeft, Mine("Wood"));
        Assert.Equal(chestLeft, Count(chest.GetInventory(), "Wood"));
    }

    // ---------------------------------------------------------------- stations

    private static void Use(Component target)
    {
        // Same hover-and-E as Workbench, but the inventory stays closed and a frame passes
        // afterwards.
        Me.m_hovering = target.gameObject;
        PressKey(KeyCode.E);
        Me.m_hovering = null;
        Frames();
    }

    // The player carries nothing; each station takes one item from the chest near it. One station per
    // way the game looks for it: ore to convert, fuel by name, ammo by item.
    [Theory]
    [InlineData("smelter ore", "CopperOre")]
    [InlineData("smelter fuel", "Coal")]
    [InlineData("turret", "ArrowWood")]
    public void Stations_use_items_from_nearby_chests(string station, string item)
    {
        // Only the distance to the station brings this chest in reach; from the player at the
        // origin it is 22 m.
        Container chest = Chest(new Vector3(22, 0, 0), true, (item, 5));   // 19 m from the station, 22 m from the player
        System.Func<float> added;
        switch (station)
        {
            case "smelter ore":
            case "smelter fuel":
                // Build keeps the object inactive while the fuel item and conversion are set, so
                // both exist when the smelter wakes.
                Smelter smelter = Build<Smelter>("smelter", new Vector3(3, 0, 0), s =>
                {
                    s.m_fuelItem = Item("Coal");
                    s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
                });
                Use(station == "smelter ore" ? smelter.m_addOreSwitch : smelter.m_addWoodSwitch);
                // Each case reads what one use adds: the ore queue size, the fuel level or the
                // turret's ammo.
                added = station == "smelter ore" ? () => smelter.GetQueueSize() : smelter.GetFuel;
                break;
            default:
                Turret turret = Build<Turret>("turret", new Vector3(3, 0, 0), t => t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item("ArrowWood") }));
                Use(turret);
                added = () => turret.GetAmmo();
                break;
        }

        // Fuel is a float, so it is rounded up before being compared with one item.
        Assert.Equal(1, Mathf.CeilToInt(added()));   // one in: queued, fuel, ammo
        Assert.Equal(4, Count(chest.GetInventory(), item));
        Assert.Equal(0, Me.GetInventory().NrOfItems());
    }

    /// <summary>
    /// The smelter converts copper and tin ore and has no fuel item set.
    /// </summary>
    private static Smelter Smelter() => Build<Smelter>("smelter", new Vector3(3, 0, 0), s =>
    {
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("TinOre"), m_to = Item("Tin") });
    });

    /// <summary>
    /// Inside this class Smelter names the helper method, so global:: is needed to reach the game
    /// type's Queued key. The queue is read as a comma-joined list such as "TinOre,CopperOre".
    /// </summary>
    private static string Queue(Smelter smelter) => smelter.m_nview.GetZDO().GetString(global::Smelter.Queued, "");

    [Fact]
    public void A_station_uses_the_players_own_items_first()
    {
        Give("TinOre", 1);
        Container chest = Chest(new Vector3(8, 0, 0), true, ("CopperOre", 5));
        Smelter smelter = Smelter();

        Use(smelter.m_addOreSwitch);
        // The first use takes the carried tin ore and leaves the chest's copper untouched.
        Assert.Equal("TinOre", Queue(smelter));
        Assert.Equal(5, Count(chest.GetInventory(), "CopperOre"));

        Use(smelter.m_addOreSwitch);
        // With no ore carried any more, the second use takes one copper ore from the chest, 5 to
        // 4.
        Assert.Equal("TinOre,CopperOre", Queue(smelter));
        Assert.Equal(4, Count(chest.GetInventory(), "CopperOre"));
    }

    // The station's radial item menu offers the copper ore only a chest holds; picking it takes it from there.
    [Fact]
    public void The_station_item_menu_lists_chest_items()
    {
        Give("TinOre", 1);
        Container chest = Chest(new Vector3(8, 0, 0), true, ("CopperOre", 5));
        Smelter smelter = Smelter();
        // The radial menu is built by hand and hovered over the ore switch, as if opened on that
        // station.
        var menu = new GameObject("radial").AddComponent<Valheim.UI.RadialBase>();
        menu.IsHoverMenu = true;
        menu.HoverObject = smelter.m_addOreSwitch.gameObject;
        var config = new Valheim.UI.ItemGroupConfig();
        config.m_customItemList.AddRange(new[] { Name("CopperOre"), Name("TinOre") });

        config.InitRadialConfig(menu);
        // Tin, which is carried, is listed before copper, which only the chest holds.
        Assert.Equal(new[] { Name("TinOre"), Name("CopperOre") }, menu.m_elements.Select(e => e.Name));

        // Index 1 is the copper ore; picking it queues it from the chest and leaves the player's
        // tin ore carried.
        Assert.True(menu.Select(1));
        Frames();
        Assert.Equal("CopperOre", Queue(smelter));
        Assert.Equal(4, Count(chest.GetInventory(), "CopperOre"));
        Assert.Equal(1, Mine("TinOre"));
    }

    // Nothing to use in reach, but the wanted items sit where crafting may not take them.
    [Theory]
    [InlineData("smelter", "craft off", "Only found in chests set to Craft: OFF")]
    [InlineData("smelter", "locked", "Only found in locked chest slots")]
    [InlineData("smelter", "both", "Only found in locked chest slots and chests set to Craft: OFF")]
    [InlineData("smelter", "nowhere", "$msg_noprocessableitems")]
    [InlineData("fire", "craft off", "Only found in chests set to Craft: OFF")]
    [InlineData("turret", "locked", "Only found in locked chest slots")]
    [InlineData("shield generator", "craft off", "Only found in chests set to Craft: OFF")]
    public void A_station_says_where_the_hidden_items_are(string station, string where, string message)
    {
        // Each station is paired with one item it accepts.
        string item = station == "smelter" ? "CopperOre" : station == "fire" ? "Wood" : station == "turret" ? "ArrowWood" : "Resin";
        if (where != "nowhere")
        {
            Container chest = Chest(new Vector3(8, 0, 0), true, (item, 5));
            // Every case except "locked" turns crafting off on the first chest, so "both" has one
            // craft-off chest plus a second chest with a locked slot at x 6.
            if (where == "locked") Modules.Storage.Shared.ChestLocks.Toggle(chest, new Vector2i(0, 0));
            else Modules.Storage.Shared.ChestCrafting.Toggle(chest);
            if (where == "both")
                Modules.Storage.Shared.ChestLocks.Toggle(Chest(new Vector3(6, 0, 0), true, (item, 5)), new Vector2i(0, 0));
        }
        // The fire gets no starting fuel so that it wants wood, and the shield generator is given
        // resin as its only fuel.
        Component target = station switch
        {
            "smelter" => Smelter().m_addOreSwitch,
            "fire" => Build<Fireplace>("fire", new Vector3(3, 0, 0), f => f.m_startFuel = 0f),
            "turret" => Build<Turret>("turret", new Vector3(3, 0, 0), t => t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item("ArrowWood") })),
            _ => Build<ShieldGenerator>("shield", new Vector3(3, 0, 0), g => g.m_fuelItems.Add(Item("Resin"))),
        };

        Use(target);

        // "nowhere" places no chest, so the game's own message is the last one.
        Assert.Equal(message, Messages.Last());
    }
}
