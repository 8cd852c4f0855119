/*
 * Tests for the storage module: stack sizes, sort, quick stack, restock, hotkeys, inventory and
 * chest buttons, locked slots, the carry-weight multiplier and the nearby-chest tooltip count.
 * Most tests place items in exact slots with Put, act through hotkeys, button clicks or routed
 * RPCs, and compare rows with Row or read HUD messages and log lines. Chest searches go through a
 * one-second cache, so tests wait with Settle after building chests. Dispose undoes the shared
 * game state the tests change: chat, console, text popups, the split dialog, the craft toggle, the
 * saved slot locks and connected peers.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Modules.Storage;
using VikingQoL.Modules.Storage.Craft;
using VikingQoL.Modules.Storage.Extras;
using Xunit;

namespace VikingQoL.Tests;

public class StorageTests : GameTest
{
    private const KeyCode Hotkey = KeyCode.K;
    /// <summary>
    /// Fake peers added by Other are kept here so Dispose can disconnect them and the next test
    /// starts with no other players.
    /// </summary>
    private readonly List<ZNetPeer> _peers = new();

    public override void Dispose()
    {
        // The later resets clear static UI and profile state that would otherwise carry over into
        // the next test. base.Dispose runs last, after everything built on the game objects has
        // been undone.
        foreach (ZNetPeer peer in _peers) ZNet.instance?.Disconnect(peer);
        Chat.instance.m_input.DeactivateInputField();   // what the typing tests opened
        Chat.instance.m_chatWindow.gameObject.SetActive(false);
        global::Console.instance.m_chatWindow.gameObject.SetActive(false);
        TextInput.instance.OnCancel();
        Gui.m_splitDialog.gameObject.SetActive(false);
        CraftFromChests.PlayerDisabled = false;
        // Locks are saved under this custom-data key on the player, so removing it stops a lock
        // from one test showing up in another.
        Me?.m_customData.Remove("vqol_locked_slots");
        Game.instance.GetPlayerProfile().m_playerData = null;
        base.Dispose();
    }

    private static Inventory Mine => Me.GetInventory();
    private static InventoryGui Gui => InventoryGui.instance;
    private static int MaxOf(string prefab) => Item(prefab).m_itemData.m_shared.m_maxStackSize;

    // An item put straight into slot (x, y).
    private static ItemDrop.ItemData Put(Inventory inventory, string prefab, int amount, int x, int y)
    {
        // Inventory.AddItem picks the first free slot, so the item is first made in a 1x1 scratch
        // inventory and then moved to exactly (x, y). The return value is whatever then sits in
        // that slot.
        var temp = new Inventory("temp", null, 1, 1);
        temp.AddItem(ObjectDB.instance.CreateItem(prefab, amount));
        inventory.MoveItemToThis(temp, temp.GetItemAt(0, 0), amount, x, y);
        return inventory.GetItemAt(x, y);
    }

    /// <summary>
    /// Renders one row as comma-separated prefab names and stack sizes, with "-" for an empty slot;
    /// for example, "Wood5,-,Stone4".
    /// </summary>
    private static string Row(Inventory inventory, int y) => string.Join(",", Enumerable.Range(0, inventory.GetWidth())
        .Select(x => inventory.GetItemAt(x, y)).Select(i => i == null ? "-" : $"{i.m_dropPrefab.name}{i.m_stack}"));

    // Chests are found through a one-second scan cache: let it see the new ones.
    private static void Settle() => Seconds(1.1f);

    private static void OpenInventory() { PressKey(KeyCode.Tab); Frames(2); }
    /// <summary>
    /// Interacting opens the chest's panel; the three frames let the GUI build it and add the
    /// module's buttons.
    /// </summary>
    private static void Open(Container chest) { chest.Interact(Me, false, false); Frames(3); }

    private static GameObject Slot(InventoryGrid grid, int x, int y) => grid.GetElement(x, y).gameObject;
    private static void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left) { EventSystem.current.Click(go, button); Frames(2); }

    private static void HoldClick(GameObject go)
    {
        // Holding F4 during a left click is the modifier the locked-slot tests use in place of a
        // middle click.
        Input.Press(KeyCode.F4);
        Click(go);
        Input.Release(KeyCode.F4);
        Frames();
    }

    /// <summary>
    /// A slot counts as marked only while its "VikingQoL_Lock" child exists and is active.
    /// </summary>
    private static bool Marked(InventoryGrid grid, int x, int y) => Slot(grid, x, y).transform.Find("VikingQoL_Lock")?.gameObject.activeSelf == true;
    private static string Tooltip(ItemDrop.ItemData item) => ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel);

    private static void PressHotkey(ConfigEntry<KeyboardShortcut> entry)
    {
        // The shortcut is rebound to K first, so each test presses a known key whatever the
        // default binding is.
        entry.Value = new KeyboardShortcut(Hotkey);
        PressKey(Hotkey);
    }

    // ---- stack sizes ----

    [Fact]
    public void Stack_sizes_grow_at_load_and_follow_a_setting_change_everywhere()
    {
        // A material stack here is the vanilla 50 times the default StackMultiplier of 5.
        Assert.Equal(250, MaxOf("Wood"));       // vanilla 50 x StackMultiplier 5
        ItemDrop.ItemData carried = Give("Wood", 10);
        Container chest = Chest(new Vector3(2, 0, 0), true, ("Wood", 10));
        ItemDrop ground = ItemDrop.DropItem(ObjectDB.instance.CreateItem("Wood", 3), 3, Vector3.one, Quaternion.identity);
        // The extra frame lets the hotbar draw 10/250 first, so the later check proves that it
        // redraws.
        Frames(); // the hotbar draws 10/250

        // With a material multiplier of 2, Wood's maximum becomes 100. The asserts below check
        // that the new size reaches the prefab, carried items, chest contents, a dropped item and
        // the hotbar text.
        Set(StorageConfig.MaterialMultiplier, 2);
        Frames();

        Assert.Equal(100, MaxOf("Wood"));
        Assert.Equal(100, carried.m_shared.m_maxStackSize);
        Assert.Equal(100, chest.GetInventory().GetItemAt(0, 0).m_shared.m_maxStackSize);
        Assert.Equal(100, ground.m_itemData.m_shared.m_maxStackSize);
        Assert.Equal("10/100", Hud.instance.GetComponentInChildren<HotkeyBar>().m_elements[0].m_amount);
        // Raspberry is not a material, so it keeps the general multiplier: 50 × 5 = 250.
        Assert.Equal(250, MaxOf("Raspberry"));  // not a material
    }

    [Theory]
    [InlineData("", "", 100, "Coins", 65535)]             // 999 x 100 is capped
    [InlineData("Coins:70000", "", 5, "Coins", 65535)]
    [InlineData("coins:0, Wood", "", 5, "Coins", 4995)]   // malformed: skipped
    [InlineData("Hammer:20", "", 5, "Hammer", 1)]         // doesn't stack
    [InlineData("Stone:500", "Stone", 5, "Stone", 50)]    // excluded wins
    public void Stack_size_rules(string overrides, string excluded, int multiplier, string prefab, int expected)
    {
        // ExcludedItems wins over an override. In the Stone case the 500 override is ignored and
        // the vanilla 50 applies.
        Set(StorageConfig.ItemOverrides, overrides);
        Set(StorageConfig.ExcludedItems, excluded);
        Set(StorageConfig.StackMultiplier, multiplier);
        Frames();

        Assert.Equal(expected, MaxOf(prefab));
        // Only the malformed case has the bare ", Wood" entry, and the rule parser logs that it
        // skips it.
        if (overrides.Contains(", Wood"))
            Assert.Contains(LogLines, l => l.Contains("ignoring 'Wood'"));
    }

    [Fact]
    public void An_oversized_stack_is_kept_when_the_character_loads()
    {
        // 400 is above the 250 maximum. Saving and reloading the profile then shows the loader
        // keeps the oversized stack whole instead of trimming or splitting it.
        Give("Wood", 400);
        Game.instance.SavePlayerProfile(false);
        Mine.RemoveAll();

        Game.instance.GetPlayerProfile().LoadPlayerData(Me);

        Assert.Equal(400, Mine.GetItemAt(0, 0).m_stack);
    }

    // ---- sort ----

    [Fact]
    public void SortKey_sorts_merging_stacks_and_leaves_hotbar_and_locked_slots()
    {
        Put(Mine, "Wood", 5, 0, 0);
        Put(Mine, "Stone", 4, 0, 1);
        Put(Mine, "Coins", 3, 5, 1);
        Put(Mine, "Wood", 20, 3, 2);
        Put(Mine, "Wood", 245, 7, 3);
        // Locking (0,1) keeps Stone4 in place, and locking the empty (2,1) keeps that slot empty.
        LockedSlots.Toggle(new Vector2i(0, 1));
        LockedSlots.Toggle(new Vector2i(2, 1)); // locked and empty

        // Expected result: the hotbar row is untouched and the locked slots stay as they are. The
        // others are refilled in name order from (1,1): Coins3, then Wood 20+245=265 merged into a
        // full 250 and a 15.
        PressHotkey(StorageConfig.SortKey);

        Assert.Equal("Wood5,-,-,-,-,-,-,-", Row(Mine, 0));
        Assert.Equal("Stone4,Coins3,-,Wood250,Wood15,-,-,-", Row(Mine, 1));
        // Every item below row 1 has been pulled up into the freed slots.
        Assert.Equal(0, Mine.GetAllItems().Count(i => i.m_gridPos.y > 1));
    }

    [Theory]
    [InlineData("Name", "Coins2,Raspberry2,Wood2")]
    [InlineData("Type", "Coins2,Wood2,Raspberry2")]
    [InlineData("Weight", "Wood2,Coins2,Raspberry2")]
    public void Sort_modes_order_items(string mode, string expected)
    {
        Put(Mine, "Raspberry", 2, 6, 3);
        Put(Mine, "Wood", 2, 1, 2);
        Put(Mine, "Coins", 2, 4, 1);
        StorageConfig.CurrentSortMode.Value = System.Enum.Parse<SortMode>(mode);

        PressHotkey(StorageConfig.SortKey);

        // Row 1 is the first row below the hotbar, so the sorted items start at (0,1), followed by
        // an empty slot.
        Assert.StartsWith(expected + ",-", Row(Mine, 1));
    }

    [Fact]
    public void Chest_sort_button_sorts_an_owned_chest_around_its_locked_slot()
    {
        Container chest = Chest(new Vector3(2, 0, 0), true);
        Put(chest.GetInventory(), "Wood", 5, 0, 0);
        Put(chest.GetInventory(), "Stone", 5, 4, 1);
        Put(chest.GetInventory(), "Coins", 5, 2, 1);
        Open(chest);
        // The chest's first slot is locked through the UI, so Wood5 must stay at (0,0) while Coins
        // and Stone are sorted after it by name.
        HoldClick(Slot(Gui.m_containerGrid, 0, 0));   // lock the chest's first slot

        Click(Button("VikingQoL_ChestSort").gameObject);

        Assert.Equal("Wood5,Coins5,Stone5,-,-", Row(chest.GetInventory(), 0));
    }

    // Another player (uid 5) whose end of the connection the test plays; what reaches it is kept.
    private ZRpc Other(List<ZRoutedRpc.RoutedRPCData> heard)
    {
        // CreatePair joins two RPC ends: the local game keeps `mine` as peer 5, and the test plays
        // `theirs`. Every routed call sent to that peer is unpacked into `heard`.
        ZRpc.CreatePair(out ZRpc mine, out ZRpc theirs);
        var peer = new ZNetPeer(mine, 5, "Other");
        ZNet.instance.AddPeer(peer);
        _peers.Add(peer);
        theirs.Register<ZPackage>("RoutedRPC", (_, pkg) => heard.Add(ZRoutedRpc.RoutedRPCData.Unpack(pkg)));
        return theirs;
    }

    private static ZPackage Args(List<ZRoutedRpc.RoutedRPCData> heard, string method) =>
        new ZPackage(Assert.Single(heard, r => r.m_methodName == method).m_parameters).ReadPackage();

    private static void Send(ZRpc theirs, Container chest, string method, params object[] args)
    {
        var pkg = new ZPackage();
        foreach (object arg in args) pkg.WriteObject(arg);
        // Sent from uid 5 to the local player's uid and addressed to the chest's ZDO, so the local
        // routed-RPC layer delivers it as a call from the other player; two frames let it be
        // handled.
        theirs.Invoke("RoutedRPC", ZRoutedRpc.Pack(5, ZNet.GetUID(), chest.m_nview.GetZDO().m_uid, method, pkg));
        Frames(2);
    }

    [Fact]
    public void Sort_on_a_shared_chest_another_player_owns_goes_through_the_owner()
    {
        Container chest = Chest(new Vector3(2, 0, 0), true, ("Wood", 5), ("Coins", 5));
        Open(chest);
        var heard = new List<ZRoutedRpc.RoutedRPCData>();
        ZRpc theirs = Other(heard);
        // Handing ZDO ownership to uid 5 makes the local player a non-owner, so the sort button
        // has to send the request to the owner instead of sorting the chest itself.
        chest.m_nview.GetZDO().SetOwner(5);

        Click(Button("VikingQoL_ChestSort").gameObject);

        ZPackage request = Args(heard, "VikingQoL_ChestOp");
        // The request holds a request id, then the operation bytes: a one-byte code (5 for Sort)
        // and the sort mode.
        int id = request.ReadInt();
        var op = new ZPackage(request.ReadByteArray());
        Assert.Equal(5, op.ReadByte());                       // Sort
        Assert.Equal((int)SortMode.Name, op.ReadInt());

        // The owner sorts and answers Ok with the chest as it now is.
        var sorted = new Inventory("sorted", null, 5, 2);
        Put(sorted, "Coins", 5, 0, 0);
        Put(sorted, "Wood", 5, 1, 0);
        var snapshot = new ZPackage();
        sorted.Save(snapshot);
        // The reply repeats the request id and carries status 0 (Ok), an empty byte array and the
        // snapshot. The local chest must then match the snapshot, with no message shown.
        Send(theirs, chest, "VikingQoL_ChestOpResult", id, (byte)0, System.Array.Empty<byte>(), snapshot.GetArray());

        Assert.Equal("Coins5,Wood5,-,-,-", Row(chest.GetInventory(), 0));
        Assert.Empty(Messages);
    }

    [Fact]
    public void A_sort_asked_by_another_player_is_done_by_this_owner_around_locked_slots()
    {
        Container chest = Chest(new Vector3(2, 0, 0), true, ("Stone", 5));
        Put(chest.GetInventory(), "Wood", 5, 3, 1);
        Put(chest.GetInventory(), "Coins", 5, 4, 0);
        Open(chest);
        // The chest's first slot is locked while it is open, then the GUI is closed, so only the
        // remote request can sort the chest.
        HoldClick(Slot(Gui.m_containerGrid, 0, 0));
        Gui.Hide();
        var heard = new List<ZRoutedRpc.RoutedRPCData>();
        ZRpc theirs = Other(heard);
        var op = new ZPackage();
        op.Write((byte)5);
        op.Write((int)SortMode.Name);

        // The other player asks this owner to sort with request id 7. Stone5 stays in the locked
        // first slot and the rest follows by name, Coins then Wood.
        Send(theirs, chest, "VikingQoL_ChestOp", 7, op.GetArray());

        Assert.Equal("Stone5,Coins5,Wood5,-,-", Row(chest.GetInventory(), 0));
        ZPackage answer = Args(heard, "VikingQoL_ChestOpResult");
        Assert.Equal(7, answer.ReadInt());
        Assert.Equal(0, answer.ReadByte());                   // Ok
    }

    // ---- quick stack ----

    [Fact]
    public void QuickStackKey_fills_nearby_chests_that_hold_the_item()
    {
        Container woods = Chest(new Vector3(3, 0, 0), true, ("Wood", 1), ("ArrowWood", 1));
        Container stones = Chest(new Vector3(0, 0, 5), true, ("Stone", 1));
        // This chest, 40 units away, stays out of range, which the later checks show through the
        // Coins9 that remains in the inventory.
        Chest(new Vector3(40, 0, 0), true, ("Coins", 1));
        Settle();
        Put(Mine, "Wood", 5, 0, 0);                  // hotbar
        Put(Mine, "Wood", 20, 1, 1);
        Put(Mine, "Wood", 7, 2, 1);                  // locked
        Put(Mine, "Stone", 10, 3, 1);
        Put(Mine, "Coins", 9, 4, 1);                 // only the far chest has coins
        Put(Mine, "Raspberry", 3, 5, 1);
        Me.EquipItem(Put(Mine, "ArrowWood", 30, 6, 1));
        LockedSlots.Toggle(new Vector2i(2, 1));

        PressHotkey(StorageConfig.QuickStackKey);

        // Only the 20 free Wood and the 10 Stone move, 30 items into 2 chests. The hotbar Wood,
        // the locked Wood, the equipped arrows and the Raspberry with no matching chest all stay.
        Assert.Contains("Quick-stacked 30 item(s) into 2 chest(s).", Messages);
        Assert.Equal(21, woods.GetInventory().CountItems("$item_wood"));
        Assert.Equal(11, stones.GetInventory().CountItems("$item_stone"));
        Assert.Equal("Wood5,-,-,-,-,-,-,-", Row(Mine, 0));
        Assert.Equal("-,-,Wood7,-,Coins9,Raspberry3,ArrowWood30,-", Row(Mine, 1));
    }

    [Fact]
    public void Quick_stack_returns_what_does_not_fit_and_says_when_nothing_goes()
    {
        Container chest = Chest(new Vector3(3, 0, 0), true, ("Wood", 248));
        // Stone fills the other nine slots of the 5x2 chest, so Wood can only go into the existing
        // stack of 248.
        for (int i = 1; i < 10; i++) Put(chest.GetInventory(), "Stone", 1, i % 5, i / 5);
        Settle();
        Put(Mine, "Wood", 10, 4, 2);
        Put(Mine, "Flint", 10, 5, 2);

        PressHotkey(StorageConfig.QuickStackKey);
        // Wood caps at 250, so 2 of the 10 go into the chest and 8 come back; the Flint has no
        // matching chest and is never counted.
        Assert.Contains("Quick-stacked 2 item(s) into 1 chest(s).", Messages);
        Assert.Equal(8, Mine.GetItemAt(4, 2).m_stack);

        PressHotkey(StorageConfig.QuickStackKey);
        // The second press finds matching items but no room, which is reported differently from
        // having nothing to move.
        Assert.Contains("Nearby chests are full.", Messages);
        Assert.Equal(8, Mine.GetItemAt(4, 2).m_stack);

        Mine.RemoveItem(Mine.GetItemAt(4, 2));
        // Once the Wood is gone, only Flint is left, and no nearby chest holds it.
        PressHotkey(StorageConfig.QuickStackKey);
        Assert.Equal("Nothing to quick-stack nearby.", Messages.Last());
    }

    // ---- restock ----

    [Fact]
    public void RestockKey_tops_up_equipped_ammo_and_the_list_from_nearby_chests()
    {
        Chest(new Vector3(3, 0, 0), true, ("ArrowWood", 100), ("ArrowWood", 100), ("Raspberry", 50));
        Settle();
        Me.EquipItem(Give("ArrowWood", 10));
        Give("Raspberry", 5);
        StorageConfig.RestockItems.Value = "Raspberry:15";

        // The arrows go from 10 to 100 and the Raspberry from 5 to the listed 15: 90 + 10 = 100
        // items restocked.
        PressHotkey(StorageConfig.RestockKey);

        Assert.Equal(100, Mine.CountItems("$item_arrow_wood"));
        Assert.Equal(15, Mine.CountItems("$item_raspberries"));
        Assert.Contains("Restocked 100 item(s).", Messages);
    }

    [Theory]
    [InlineData(false, "", "Nothing to restock: equip ammo")]
    [InlineData(true, "", "Nothing to restock nearby.")]
    [InlineData(false, "Wood, Nope:5, Raspberry:x", "Nothing to restock: equip ammo")]
    public void Restock_says_when_nothing_is_wanted_or_found(bool ammo, string list, string message)
    {
        // Without ammo and with nothing usable on the list there is nothing to restock. With ammo
        // but no chest nearby, nothing can be found.
        if (ammo) Me.EquipItem(Give("ArrowWood", 10));
        StorageConfig.RestockItems.Value = list;

        PressHotkey(StorageConfig.RestockKey);

        Assert.StartsWith(message, Messages.Last());
        if (list.Length > 0)
        {
            // Each bad entry is rejected with its own log line: "Wood" has no amount, "Nope" is no
            // known item and "x" is not a number. The list therefore adds nothing, which is why
            // the message is the same as for an empty list.
            foreach (string bad in new[] { "ignoring 'Wood' (expected Name:Amount)", "unknown item 'Nope'", "ignoring 'Raspberry:x'" })
                Assert.Contains(LogLines, l => l.Contains("RestockItems: " + bad));
        }
    }

    // ---- hotkeys ----

    [Fact]
    public void A_held_hotkey_acts_once_per_press()
    {
        StorageConfig.ToggleCraftFromChestsKey.Value = new KeyboardShortcut(Hotkey);
        // Holding the key across five frames must toggle only once, so a single OFF message is
        // expected.
        Input.Press(Hotkey);
        Frames(5);
        Input.Release(Hotkey);
        Frames();
        Assert.Equal(new[] { "Crafting from chests: OFF" }, Messages);

        // A fresh press toggles back to ON and leaves the player flag cleared again.
        PressKey(Hotkey);
        Assert.Equal("Crafting from chests: ON", Messages.Last());
        Assert.False(CraftFromChests.PlayerDisabled);
    }

    [Theory]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("popup")]
    [InlineData("search")]
    [InlineData("split")]
    public void Hotkeys_are_quiet_while_typing(string where)
    {
        // Each case leaves a text field or dialog active: the chat (Return), the console (F5), a
        // text popup, the chest search box or the split dialog.
        switch (where)
        {
            case "chat": PressKey(KeyCode.Return); break;
            case "console": PressKey(KeyCode.F5); break;
            case "popup": TextInput.instance.RequestText(new Sign(), "Name", 10); break;
            case "search":
                Open(Chest(new Vector3(2, 0, 0)));
                Click(SearchBoxes.ChestBox(Gui).gameObject);
                break;
            case "split": Gui.m_splitDialog.gameObject.SetActive(true); break;
        }

        PressHotkey(StorageConfig.ToggleCraftFromChestsKey);

        // While typing, the hotkey must do nothing: no message, and crafting from chests stays on.
        Assert.Empty(Messages);
        Assert.False(CraftFromChests.PlayerDisabled);
    }

    /// <summary>
    /// A do-nothing receiver that the text popup can be opened for.
    /// </summary>
    private sealed class Sign : TextReceiver { public string GetText() => ""; public void SetText(string text) { } }

    // ---- inventory buttons ----

    [Fact]
    public void Inventory_buttons_show_by_setting_and_run_their_actions()
    {
        OpenInventory();
        Button sort = Button("VikingQoL_Sort"), quick = Button("VikingQoL_QuickStack");
        Button restock = Button("VikingQoL_Restock"), craft = Button("VikingQoL_CraftToggle");
        Assert.All(new[] { sort, quick, restock, craft }, b => Assert.True(b.gameObject.activeInHierarchy));
        Assert.Equal(new[] { "Sort: Name", "Quick stack", "Restock", "Craft: ON" }, new[] { sort, quick, restock, craft }.Select(Label));
        Rect box = InventoryButtons.WorldRect((RectTransform)Gui.m_armor.transform.parent);
        // The sort button sits above the armour box and quick stack below it, with restock below
        // quick stack.
        Assert.True(sort.transform.position.y > box.yMax && quick.transform.position.y < box.yMin
            && restock.transform.position.y < quick.transform.position.y);

        Click(quick.gameObject);
        Assert.Equal("Nothing to quick-stack nearby.", Messages.Last());
        Click(restock.gameObject);
        Assert.StartsWith("Nothing to restock: equip ammo", Messages.Last());
        // Hiding the restock button and turning quick stack off takes both buttons out of the
        // panel after a frame.
        StorageConfig.ShowRestockButton.Value = false;
        Set(StorageConfig.QuickStackEnabled, false);
        Frames();
        Assert.False(restock.gameObject.activeSelf);
        Assert.False(quick.gameObject.activeSelf);

        Click(craft.gameObject);
        Assert.Equal("Crafting from chests: OFF", Messages.Last());
        Assert.Equal("Craft: OFF", Label(craft));

        // A right click cycles the mode without sorting: Name → Type, then Weight, then back to
        // Name. The tooltip then names the current mode and the next one.
        Click(sort.gameObject, PointerEventData.InputButton.Right);
        Assert.Equal("Sort: Type", Label(sort));
        Assert.StartsWith("Left-click: sort by type.\nRight-click: change to sort by weight.", sort.GetComponent<UITooltip>().m_text);
        Put(Mine, "Wood", 1, 5, 3);
        // A left click sorts with the current mode, and the Wood at (5,3) moves to the first free
        // slot below the hotbar, (0,1).
        Click(sort.gameObject);
        Assert.Equal("Wood1,-,-,-,-,-,-,-", Row(Mine, 1));
        Click(sort.gameObject, PointerEventData.InputButton.Right);
        Assert.Equal("Sort: Weight", Label(sort));
        Click(sort.gameObject, PointerEventData.InputButton.Right);
        Assert.Equal("Sort: Name", Label(sort));
    }

    [Fact]
    public void Chest_buttons_sit_beside_the_open_chest()
    {
        Open(Chest(new Vector3(2, 0, 0)));

        // Counts only active chest buttons, so any hidden button is left out of the expected list
        // and its order.
        string[] shown = Gui.m_container.GetComponentsInChildren<Button>(true)
            .Where(b => b.name.StartsWith("VikingQoL_Chest") && b.gameObject.activeSelf).Select(b => b.name).ToArray();
        Assert.Equal(new[] { "VikingQoL_ChestSort", "VikingQoL_ChestCraft", "VikingQoL_ChestRename" }, shown);
        Rect panel = InventoryButtons.WorldRect(Gui.m_container);
        // The sort button's world position lies to the right of the chest panel's right edge.
        Assert.True(Button("VikingQoL_ChestSort").transform.position.x > panel.xMax);
    }

    // ---- locked slots ----

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]     // the hold key, for mice without a wheel button
    [InlineData(false, false)]    // feature off on the server: a plain click
    public void A_slot_click_locks_it_without_picking_up(bool middle, bool enabled)
    {
        Set(StorageConfig.LockedSlotsEnabled, enabled);
        ItemDrop.ItemData wood = Put(Mine, "Wood", 5, 2, 1);
        OpenInventory();
        GameObject slot = Slot(Gui.m_playerGrid, 2, 1);

        // Locking works with either a middle click or the hold-key click. When the feature is off,
        // the click acts as a plain click and picks the item up, so m_dragItem is set.
        if (middle) Click(slot, PointerEventData.InputButton.Middle);
        else HoldClick(slot);

        Assert.Equal(enabled, Marked(Gui.m_playerGrid, 2, 1));
        Assert.Equal(enabled, Tooltip(wood).Contains("Locked slot"));
        Assert.Equal(enabled, Gui.m_dragItem == null);

        // Clicking the same way again unlocks a locked slot. When the feature is off the slot was
        // never marked, so either way it ends unmarked.
        if (middle) Click(slot, PointerEventData.InputButton.Middle);
        else HoldClick(slot);
        Assert.False(Marked(Gui.m_playerGrid, 2, 1));
    }

    [Fact]
    public void Locks_stay_with_the_character_after_leaving_and_joining()
    {
        Put(Mine, "Wood", 5, 2, 1);
        OpenInventory();
        Click(Slot(Gui.m_playerGrid, 2, 1), PointerEventData.InputButton.Middle);
        Gui.Hide();
        // The profile is saved and a second player is spawned from it, so the lock must come from
        // the saved data and not from the live player.
        Game.instance.SavePlayerProfile(true);
        Player before = Me;
        before.gameObject.SetActive(false);
        Player again = Game.instance.SpawnPlayer(Vector3.zero);
        try
        {
            Assert.Contains("Locked slot", Tooltip(again.GetInventory().GetItemAt(2, 1)));
        }
        finally
        {
            // The spawned player is destroyed and the original reactivated and made local again,
            // even if the assert fails, so later tests get the usual player.
            Object.DestroyImmediate(again.gameObject);
            before.gameObject.SetActive(true);
            before.SetLocalPlayer();
        }
    }

    [Fact]
    public void Place_stacks_leaves_a_locked_slot()
    {
        Container chest = Chest(new Vector3(2, 0, 0), true, ("Wood", 1));
        Put(Mine, "Wood", 5, 2, 1);
        Put(Mine, "Wood", 6, 3, 1);
        Open(chest);
        Click(Slot(Gui.m_playerGrid, 2, 1), PointerEventData.InputButton.Middle);

        // Place-stacks moves the 6 Wood from the free slot into the chest (1 + 6 = 7) but leaves
        // the 5 in the locked slot.
        Gui.m_stackAllButton.onClick.Invoke();

        Assert.Equal(7, chest.GetInventory().CountItems("$item_wood"));
        Assert.Equal("-,-,Wood5,-,-,-,-,-", Row(Mine, 1));
    }

    [Fact]
    public void A_locked_chest_slot_is_left_by_take_all_and_restock()
    {
        Container chest = Chest(new Vector3(2, 0, 0), true, ("ArrowWood", 50), ("Stone", 3));
        Settle();
        Open(chest);
        HoldClick(Slot(Gui.m_containerGrid, 0, 0));
        Assert.True(Marked(Gui.m_containerGrid, 0, 0));

        // Take-all moves the Stone but leaves the arrows in the locked first slot.
        Gui.m_takeAllButton.onClick.Invoke();
        Frames(2);
        Assert.Equal(3, Mine.CountItems("$item_stone"));
        Assert.Equal("ArrowWood50", Row(chest.GetInventory(), 0).Split(',')[0]);

        Gui.Hide();
        // The only arrows nearby sit in a locked chest slot, so restock finds nothing to take.
        StorageConfig.RestockItems.Value = "ArrowWood:20";
        PressHotkey(StorageConfig.RestockKey);
        Assert.Equal("Nothing to restock nearby.", Messages.Last());
    }

    [Fact]
    public void A_world_chest_slot_cannot_be_locked()
    {
        // The false argument makes a chest that this test treats as a world chest. There the
        // hold-click does not lock but picks the item up like a plain click.
        Container chest = Chest(new Vector3(2, 0, 0), false, ("Stone", 3));
        Open(chest);
        HoldClick(Slot(Gui.m_containerGrid, 0, 0));

        Assert.False(Marked(Gui.m_containerGrid, 0, 0));
        Assert.NotNull(Gui.m_dragItem);   // a plain click: picked up
    }

    // ---- weight and tooltip ----

    [Fact]
    public void Weight_multiplier_applies_to_the_local_player_only()
    {
        Give("Wood", 10);
        Container chest = Chest(new Vector3(2, 0, 0), true, ("Wood", 10));
        Set(StorageConfig.WeightMultiplier, 0.5f);

        // Ten Wood count as 10 for the local player but 20 in the chest, so the 0.5 multiplier
        // only changes the player's own inventory.
        Assert.Equal(10f, Mine.GetTotalWeight());
        Assert.Equal(20f, chest.GetInventory().GetTotalWeight());
    }

    [Fact]
    public void Tooltip_counts_the_item_in_nearby_chests()
    {
        Chest(new Vector3(3, 0, 0), true, ("Wood", 12));
        Chest(new Vector3(0, 0, 8), true, ("Wood", 5));
        Chest(new Vector3(30, 0, 0), true, ("Wood", 100));
        Settle();
        ItemDrop.ItemData wood = Give("Wood", 1);

        // The chests 3 and 8 units away add up to 12 + 5 = 17; the one 30 units away is outside
        // the search range.
        Assert.Contains("In nearby chests: 17", Tooltip(wood));
        StorageConfig.ShowChestCountTooltip.Value = false;
        Assert.DoesNotContain("In nearby chests", Tooltip(wood));
    }
}
