/*
 * Exercises chest sharing end to end: who may open a chest, who is viewing it, moves in a chest
 * another peer owns, names and colours, the craft switch, hover peeks and the search boxes. A
 * chest owned by another peer is faked with a ZRpc pair. Peer adds this process's end to ZNet and
 * registers a handler on the far end. That handler records every routed call in _heard and, once
 * RemoteChest has set _owner, hands it to Play. Play answers open requests and chest ops from
 * _held, the owner's separate copy of the contents. _peers are disconnected in Dispose, and Heard
 * reads back what was recorded.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using VikingQoL.Core;
using VikingQoL.Example;
using VikingQoL.Modules.Storage;
using Xunit;

namespace VikingQoL.Tests;

// A chest owned by another peer is played by hand on the other end of a ZRpc pair.
public class ChestTests : GameTest
{
    /// <summary>
    /// Every chest, and the ward in the ward test, stands at this point, so the ward covers the
    /// chest.
    /// </summary>
    private static readonly Vector3 At = new(2f, 0f, 0f);
    /// <summary>
    /// Every peer Peer adds is kept here so Dispose can disconnect it after each test.
    /// </summary>
    private readonly List<ZNetPeer> _peers = new();
    /// <summary>
    /// Routed calls the fake peer received, in arrival order; Heard filters it by method, and the
    /// Count, Last and Single assertions depend on that order.
    /// </summary>
    private readonly List<ZRoutedRpc.RoutedRPCData> _heard = new();

    /// <summary>
    /// Peers are disconnected before the base teardown; the null checks cover tests that leave no
    /// ZNet running.
    /// </summary>
    public override void Dispose()
    {
        foreach (ZNetPeer peer in _peers) ZNet.instance?.Disconnect(peer);
        if (ZNet.instance != null) ZNet.instance.m_openServer = false;
        base.Dispose();
    }

    // Another player joins: the test holds the other end of the pair and hears what is routed to it.
    private ZRpc Peer()
    {
        // Two connected ends: "mine" goes to ZNet as a peer, and "theirs" stays with the test to
        // play the other player.
        ZRpc.CreatePair(out ZRpc mine, out ZRpc theirs);
        // Uid 2 is also the owner set in RemoteChest and the sender used by Reply and Send.
        var peer = new ZNetPeer(mine, 2, "Astrid");
        _peers.Add(peer);
        ZNet.instance.AddPeer(peer);
        // Anything this process routes to peer 2 arrives here as a packed RoutedRPC.
        theirs.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
        {
            var data = ZRoutedRpc.RoutedRPCData.Unpack(pkg);
            _heard.Add(data);
            // Until RemoteChest sets _owner, calls are only recorded. This lets the rule tests,
            // where this process owns the chest, watch replies without the fake peer answering
            // anything.
            if (_owner != null) Play(rpc, data);
        });
        return theirs;
    }

    // ---- the owner of a chest, played by hand on the mod's wire format

    private Container _owner;      // the chest the peer owns
    private ZRpc _them;            // the peer's end of the pair
    private Inventory _held;       // its contents, as the owner sees them
    private bool _silent;          // the owner stops answering chest ops
    /// <summary>
    /// Play post-decrements this on every chest op, so a value of 2 answers the first two ops with
    /// "not the owner" and the third normally.
    /// </summary>
    private int _notOwnerAnswers;  // answers "not the owner" this many times first

    /// <summary>
    /// Builds the chest locally, hands its ZDO to peer 2 and copies its contents into _held. Only
    /// then does it set _owner and open the chest, so the open request is already answered by Play.
    /// </summary>
    private Container RemoteChest(params (string, int)[] contents)
    {
        _them = Peer();
        Container chest = Chest(At, true, contents);
        chest.m_nview.GetZDO().SetOwner(2);
        _held = new Inventory("held", null, 5, 2);
        // _held is loaded from packed bytes, so it is a separate inventory. The tests compare it
        // with the chest's own inventory to show that the local copy follows the owner's answers.
        _held.Load(new ZPackage(Pack(chest.GetInventory())));
        _owner = chest;
        Open(chest);
        return chest;
    }

    /// <summary>
    /// Plays the owner's side. A silent owner drops everything. An open request is granted. A chest
    /// op's parameters wrap one package: a leading int, then the op itself. The answer echoes that
    /// int, then a status byte (1 for not the owner, 0 otherwise), then the items going to the
    /// asking player, then the owner's whole inventory after the change.
    /// </summary>
    private void Play(ZRpc rpc, ZRoutedRpc.RoutedRPCData data)
    {
        if (_silent) return;
        if (data.m_methodName == "RPC_RequestOpen") Reply(rpc, "RPC_OpenResponse", true);
        if (data.m_methodName != "VikingQoL_ChestOp") return;
        var args = new ZPackage(data.m_parameters).ReadPackage();
        var answer = new ZPackage();
        answer.Write(args.ReadInt());
        // The comparison uses the value before the decrement: with 2 it is true, true, then false
        // for 0 > 0.
        bool notOwner = _notOwnerAnswers-- > 0;
        answer.Write((byte)(notOwner ? 1 : 0)); // OpStatus
        // Decide runs only on a normal answer and before _held is packed, so the fourth field
        // already shows the change. A "not the owner" answer leaves _held untouched, so the
        // repeated op applies exactly once.
        answer.Write(notOwner ? new byte[0] : Pack(Decide(args.ReadPackage())));
        answer.Write(notOwner ? new byte[0] : Pack(_held));
        Reply(rpc, "VikingQoL_ChestOpResult", answer);
    }

    /// <summary>
    /// Packs a routed call from peer 2 to uid 1 about the owned chest's ZDO and sends it back
    /// through the peer's end.
    /// </summary>
    private void Reply(ZRpc rpc, string method, params object[] args) =>
        rpc.Invoke("RoutedRPC", ZRoutedRpc.Pack(2, 1, _owner.m_nview.GetZDO().m_uid, method, args));

    // The owner's decision on its own copy; what comes back goes to the asking player.
    private Inventory Decide(ZPackage req)
    {
        var back = new Inventory("back", null, 16, 64);
        switch (req.ReadByte())
        {
            // Name and quality are read only to move past them. Taken items land at (i, 0), so
            // each taken slot gets its own cell in "back".
            case 1: case 6: // take: per slot x, y, name, quality, amount
                for (int i = 0, n = req.ReadInt(); i < n; i++)
                {
                    var item = _held.GetItemAt(req.ReadInt(), req.ReadInt());
                    req.ReadString(); req.ReadInt();
                    back.MoveItemToThis(_held, item, req.ReadInt(), i, 0);
                }
                break;
            // The swap flag is read and ignored. Each put item goes to the target cell if one is
            // given and accepts it; otherwise it goes anywhere in the chest. Whatever still cannot
            // be placed stays in "back" and returns to the player.
            case 2: // put: has target, x, y, swap, items
                bool target = req.ReadBool();
                int x = req.ReadInt(), y = req.ReadInt();
                req.ReadBool();
                back.Load(new ZPackage(req.ReadByteArray()));
                foreach (var item in back.GetAllItems().ToList())
                    if (!target || !_held.MoveItemToThis(back, item, item.m_stack, x, y)) _held.MoveItemToThis(back, item);
                break;
            case 3: // move: from, to, amount
                var source = _held.GetItemAt(req.ReadInt(), req.ReadInt());
                int tx = req.ReadInt(), ty = req.ReadInt();
                _held.MoveItemToThis(_held, source, req.ReadInt(), tx, ty);
                break;
            // Only items whose name the chest already holds move in. With Wood 5 given and Wood 30
            // in the chest, the chest ends with Wood 35, while Resin and Flint stay in "back" and
            // go back to the player.
            case 4: // place stacks onto what the chest holds
                back.Load(new ZPackage(req.ReadByteArray()));
                foreach (var item in back.GetAllItems().ToList())
                    if (_held.ContainsItemByName(item.m_shared.m_name)) _held.MoveItemToThis(back, item);
                break;
        }
        return back;
    }

    /// <summary>
    /// Lists items row by row, then by column, as "prefab stack x,y", so comparisons do not depend
    /// on the inventory's internal order. An empty inventory gives "".
    /// </summary>
    private static string Summary(Inventory inventory) => string.Join(", ", inventory.GetAllItems()
        .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_dropPrefab.name} {i.m_stack} {i.m_gridPos.x},{i.m_gridPos.y}"));

    /// <summary>
    /// Finds the mod's button under the container panel by name. It returns null when the button is
    /// missing or inactive, which lets tests assert that a button is hidden.
    /// </summary>
    private static GameObject ChestButton(string name)
    {
        Transform button = InventoryGui.instance.m_container.transform.Find("VikingQoL_" + name);
        return button != null && button.gameObject.activeInHierarchy ? button.gameObject : null;
    }

    private static void Tap(GameObject target, bool right = false) =>
        EventSystem.current.Click(target, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);

    /// <summary>
    /// One frame after the click lets the UI react before the caller reads it.
    /// </summary>
    private static void Press(string button, bool right = false)
    {
        Tap(ChestButton(button), right);
        Frames();
    }

    private static string Label(GameObject button) => button.GetComponentInChildren<TMP_Text>().text;

    /// <summary>
    /// Fills the rename dialog and confirms with Return, then opens the chest again before the
    /// caller checks it.
    /// </summary>
    private static void Rename(Container chest, string name)
    {
        Press("ChestRename");
        Assert.True(TextInput.IsVisible());
        TextInput.instance.m_inputField.text = name;
        PressKey(KeyCode.Return);
        Open(chest);
    }

    /// <summary>
    /// Palette entries are pairs whose second item is the colour; the result is its hex string as
    /// the hover markup uses it.
    /// </summary>
    private static string Hex(int palette) => Palette.ToHex(Palette.Entries[palette].Item2);

    private static void Click(InventoryGrid grid, int x, int y, bool right = false) => Tap(grid.GetElement(x, y).gameObject, right);

    // What the peer sends to this process about a chest.
    private static void Send(ZRpc peer, Container chest, string method, params object[] args)
    {
        peer.Invoke("RoutedRPC", ZRoutedRpc.Pack(2, ZNet.GetUID(), chest.m_nview.GetZDO().m_uid, method, args));
        Frames(2);
    }

    /// <summary>
    /// Each match gets a fresh ZPackage, so every call reads from the start. It is evaluated
    /// lazily, so it sees whatever has been recorded by the time it is enumerated.
    /// </summary>
    private IEnumerable<ZPackage> Heard(string method) =>
        _heard.Where(d => d.m_methodName == method).Select(d => new ZPackage(d.m_parameters));

    /// <summary>
    /// Hovers the chest and presses E, then waits two frames for the window.
    /// </summary>
    private static void Open(Container chest)
    {
        Me.m_hovering = chest.gameObject;
        PressKey(KeyCode.E);
        Frames(2);
    }

    /// <summary>
    /// "world" is the only kind made with false as the second argument to Chest. Ship and cart
    /// chests are parented under an object carrying Ship or Vagon, and "grave" adds a TombStone.
    /// Any other kind is a plain chest.
    /// </summary>
    private static Container Kind(string kind)
    {
        Container chest = Chest(At, kind != "world");
        if (kind == "ship") chest.transform.SetParent(new GameObject("Karve").AddComponent<Ship>().transform);
        if (kind == "cart") chest.transform.SetParent(new GameObject("Cart").AddComponent<Vagon>().transform);
        if (kind == "grave") chest.gameObject.AddComponent<TombStone>();
        return chest;
    }

    /// <summary>
    /// Sets a config entry to false by section and key. It goes through BoxedValue because the
    /// entry's type is not known here.
    /// </summary>
    private static void Off(string section, string key) =>
        ModConfig.File[new BepInEx.Configuration.ConfigDefinition(section, key)].BoxedValue = false;

    // ---- 1. chest rules

    // A second player asks to open a chest its owner (this process) has open: shared chests let them in.
    [Theory]
    [InlineData("built", null, true)]
    [InlineData("built", "Enabled", false)]
    [InlineData("world", null, true)]
    [InlineData("world", "ShareWorldChests", false)]
    [InlineData("ship", null, true)]
    [InlineData("ship", "ShareShipCargo", false)]
    [InlineData("cart", null, true)]
    [InlineData("cart", "ShareCartCargo", false)]
    [InlineData("grave", null, false)]
    public void Second_player_joins_an_open_chest_only_when_the_rules_share_it(string kind, string off, bool granted)
    {
        // The switch is turned off before the chest exists, so the chest is created under the
        // changed rule.
        if (off != null) Off("Server - Shared Chests", off);
        Container chest = Kind(kind);
        Open(chest);
        Assert.Same(chest, InventoryGui.instance.m_currentContainer);

        ZRpc peer = Peer();
        Send(peer, chest, "RPC_RequestOpen", 555L);

        // Exactly one answer is heard, and its bool is the grant; ownership stays with this
        // process either way.
        Assert.Equal(granted, Heard("RPC_OpenResponse").Single().ReadBool());
        Assert.True(chest.IsOwner());
    }

    [Theory]
    [InlineData("lock", true)]
    [InlineData("lock", false)]
    [InlineData("ward", true)]
    [InlineData("ward", false)]
    public void Personal_lock_and_ward_stop_opening_only_when_their_setting_is_off(string what, bool ignore)
    {
        // The lock case makes the chest private and created by another player id; the ward case
        // puts another player's guard stone on the same spot. When "ignore" is true, the matching
        // Ignore setting is left on.
        Container chest = Chest(At);
        if (what == "lock")
        {
            if (!ignore) Off("Server - Shared Chests", "IgnorePersonalChestLock");
            chest.m_privacy = Container.PrivacySetting.Private;
            chest.GetComponent<Piece>().SetCreator(999L);
        }
        else
        {
            if (!ignore) Off("Server - Shared Chests", "IgnoreWardOnChests");
            chest.m_checkGuardStone = true;
            var ward = new GameObject("guard_stone");
            ward.transform.position = At;
            ward.AddComponent<PrivateArea>().m_ownerID = 999L;
        }

        Open(chest);

        Assert.Equal(ignore, InventoryGui.instance.m_currentContainer == chest);
        if (!ignore) Assert.Contains(what == "lock" ? "$msg_cantopen" : "$msg_privatezone", Messages);
        // Opening, or failing to open, leaves the chest's guard-stone flag as the test set it.
        Assert.True(chest.m_checkGuardStone == (what == "ward"));
    }

    // ---- 2. several viewers

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_owner_lets_a_second_viewer_in_and_lists_them_until_they_close_or_go_quiet(bool closes)
    {
        // Peer 2 asks to open, then announces itself as a viewer. The hover lists both players
        // until the peer closes the chest or stays silent for 8 seconds.
        Container chest = Chest(At, true, ("Wood", 10));
        Open(chest);
        ZRpc peer = Peer();

        Send(peer, chest, "RPC_RequestOpen", 555L);
        Send(peer, chest, "VikingQoL_ChestViewer", true, "Astrid");

        Assert.True(Heard("RPC_OpenResponse").Single().ReadBool());
        Assert.True(chest.IsOwner());
        Assert.Contains("Open by: Viking, Astrid</color>", Hover(chest));
        if (closes) Send(peer, chest, "VikingQoL_ChestViewer", false, "Astrid");
        else Seconds(8);
        Assert.Contains("Open by: Viking</color>", Hover(chest));
    }

    [Fact]
    public void Looking_into_a_chest_another_player_owns_tells_the_owner_until_it_closes()
    {
        // Over 2.5 seconds, two viewer messages with "true" and the local player's name are heard,
        // so the announcement repeats while the window stays open. Tab closes the window, and the
        // last message then says "false".
        RemoteChest();
        Seconds(2.5f);
        Assert.Equal(2, Heard("VikingQoL_ChestViewer").Count(p => p.ReadBool() && p.ReadString() == "Viking"));

        PressKey(KeyCode.Tab);
        Frames(2);

        Assert.False(Heard("VikingQoL_ChestViewer").Last().ReadBool());
    }

    [Fact]
    public void An_open_the_owner_never_answers_is_asked_again_then_given_up()
    {
        // Nothing answers the open, so three requests within 4 seconds show two retries before the
        // message appears and no window opens.
        _silent = true;
        RemoteChest();
        Seconds(4f);

        Assert.Equal(3, Heard("RPC_RequestOpen").Count());
        Assert.Contains("The chest didn't respond, try again.", Messages);
        Assert.Null(InventoryGui.instance.m_currentContainer);
    }

    [Theory]
    [InlineData("ship", 1L)]
    [InlineData("cart", 1L)]
    [InlineData("built", 2L)]
    public void A_ship_or_cart_stays_with_its_user_when_another_player_opens_it(string kind, long owner)
    {
        // Ship and cart chests stay with owner 1 after another peer's open; a built chest goes to
        // peer 2.
        Container chest = Kind(kind);
        ZRpc peer = Peer();

        Send(peer, chest, "RPC_RequestOpen", 555L);

        Assert.True(Heard("RPC_OpenResponse").Single().ReadBool());
        Assert.Equal(owner, chest.m_nview.GetZDO().GetOwner());
    }

    // ---- 3. working in a chest another player owns

    [Theory]
    [InlineData("click", "Resin 5 0,0, Flint 3 1,0, Wood 30 3,2", "Stone 10 1,0")]
    [InlineData("drag onto", "Resin 5 0,0, Wood 30 1,0", "Flint 3 0,0, Stone 10 1,0")]
    [InlineData("right-click", "Resin 5 0,0, Flint 3 1,0, Wood 30 2,0", "Stone 10 1,0")]
    [InlineData("ctrl-click", "Resin 5 0,0, Flint 3 1,0, Wood 30 2,0", "Stone 10 1,0")]
    [InlineData("put", "Flint 3 1,0", "Wood 30 0,0, Stone 10 1,0, Resin 5 4,1")]
    [InlineData("move within", "Resin 5 0,0, Flint 3 1,0", "Stone 10 1,0, Wood 30 3,1")]
    [InlineData("drop outside", "Resin 5 0,0, Flint 3 1,0", "Stone 10 1,0")]
    [InlineData("take all", "Resin 5 0,0, Flint 3 1,0, Wood 30 2,0, Stone 10 3,0", "")]
    [InlineData("place stacks", "Resin 5 0,0, Flint 3 1,0", "Wood 35 0,0, Stone 10 1,0")]
    public void Every_move_in_a_chest_you_do_not_own_is_decided_by_its_owner(string move, string player, string chest)
    {
        // The player starts with Resin at 0,0 and Flint at 1,0. For "click", Wood 30 is picked
        // from chest 0,0 and placed at player 3,2, which leaves the chest with "Stone 10 1,0". For
        // "drag onto", Wood dropped on the Flint swaps them, so Flint ends at chest 0,0.
        Give("Resin", 5);
        Give("Flint", 3);
        if (move == "place stacks") Give("Wood", 5);
        Container box = RemoteChest(("Wood", 30), ("Stone", 10));
        InventoryGui gui = InventoryGui.instance;

        switch (move)
        {
            case "click": Click(gui.m_containerGrid, 0, 0); Click(gui.m_playerGrid, 3, 2); break;
            case "drag onto": Click(gui.m_containerGrid, 0, 0); Click(gui.m_playerGrid, 1, 0); break;
            case "right-click": Click(gui.m_containerGrid, 0, 0, right: true); break;
            case "ctrl-click": Input.Press(KeyCode.LeftControl); Click(gui.m_containerGrid, 0, 0); Input.Release(KeyCode.LeftControl); break;
            case "put": Click(gui.m_playerGrid, 0, 0); Click(gui.m_containerGrid, 4, 1); break;
            case "move within": Click(gui.m_containerGrid, 0, 0); Click(gui.m_containerGrid, 3, 1); break;
            case "drop outside": Click(gui.m_containerGrid, 0, 0); gui.OnDropOutside(); break;
            case "take all": gui.m_takeAllButton.onClick.Invoke(); break;
            case "place stacks": gui.m_stackAllButton.onClick.Invoke(); break;
        }
        // Six frames give each request and answer time to cross the pair. The owner's copy and the
        // local chest must then agree.
        Frames(6);

        Assert.Equal(player, Summary(Me.GetInventory()));
        Assert.Equal(chest, Summary(_held));
        Assert.Equal(chest, Summary(box.GetInventory()));
        if (move == "drop outside")
            Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_stack == 30 && d.name.StartsWith("Wood"));
        Assert.DoesNotContain(Messages, m => m.Contains("$inventory_full")); // every move here fits
    }

    // Items on their way in or out are settled by the owner's answer, however late it comes.
    [Theory]
    [InlineData("put", "", "Wood 30 0,0, Resin 5 4,1")]
    [InlineData("take", "Resin 5 0,0, Wood 30 1,0", "")]
    public void An_answer_after_three_seconds_still_settles_the_move(string move, string player, string chest)
    {
        Give("Resin", 5);
        Container box = RemoteChest(("Wood", 30));
        // The owner turns silent only after the open was answered, so only the move goes
        // unanswered. After 3.5 seconds the test replays the last recorded op through Play, and
        // the late answer still settles both inventories.
        _silent = true;

        if (move == "put") { Click(InventoryGui.instance.m_playerGrid, 0, 0); Click(InventoryGui.instance.m_containerGrid, 4, 1); }
        else Click(InventoryGui.instance.m_containerGrid, 0, 0, right: true);
        Seconds(3.5f);
        _silent = false;
        Play(_them, _heard.Last(d => d.m_methodName == "VikingQoL_ChestOp"));
        Frames(4);

        Assert.Equal(player, Summary(Me.GetInventory()));
        Assert.Equal(chest, Summary(box.GetInventory()));
    }

    [Fact]
    public void A_move_the_owner_never_answers_is_given_up_after_three_seconds()
    {
        // Picking Wood up and setting it at 3,1 inside the chest is a move the owner never
        // answers.
        RemoteChest(("Wood", 30));
        _silent = true;

        Click(InventoryGui.instance.m_containerGrid, 0, 0);
        Click(InventoryGui.instance.m_containerGrid, 3, 1);
        Seconds(3.5f);

        Assert.Contains("The chest didn't respond, try again.", Messages);
    }

    [Fact]
    public void An_answer_from_a_peer_that_no_longer_owns_the_chest_is_asked_again()
    {
        Container box = RemoteChest(("Wood", 30));
        // The first two answers say "not the owner", so the op is sent three times within 1.5
        // seconds. The third answer applies the take once.
        _notOwnerAnswers = 2;

        Click(InventoryGui.instance.m_containerGrid, 0, 0, right: true);
        Seconds(1.5f);

        Assert.Equal(3, Heard("VikingQoL_ChestOp").Count());
        Assert.Equal("Wood 30 0,0", Summary(Me.GetInventory()));
        Assert.Equal("", Summary(box.GetInventory()));
    }

    [Fact]
    public void Take_all_leaves_in_the_chest_what_does_not_fit()
    {
        // Thirty-one stacks of Stone fill the player's inventory so that not everything can be
        // taken. Wood 30 comes out, and Resin 10 stays at 1,0 in both the owner's copy and the
        // local chest.
        for (int i = 0; i < 31; i++) Give("Stone", 250);
        Container box = RemoteChest(("Wood", 30), ("Resin", 10));

        InventoryGui.instance.m_takeAllButton.onClick.Invoke();
        Frames(6);

        Assert.Equal(30, Me.GetInventory().CountItems("$item_wood"));
        Assert.Equal("Resin 10 1,0", Summary(_held));
        Assert.Equal("Resin 10 1,0", Summary(box.GetInventory()));
    }

    // ---- 4. names and colours

    [Fact]
    public void Rename_and_colour_a_chest_from_its_window()
    {
        Container chest = Chest(At);
        Open(chest);

        // Markup characters are dropped: "Ore <copper> and tin" is stored as "Ore copper and tin",
        // and the dialog reopens with that text.
        Rename(chest, "Ore <copper> and tin");
        Press("ChestRename");
        Assert.Equal("Ore copper and tin", TextInput.instance.m_inputField.text);
        TextInput.instance.OnCancel();
        Open(chest);
        // A left click sets palette entry 0 on the hover and the window title. Right clicks step
        // back: entry 0 goes to None, and None goes to entry 11, White.
        Press("ChestColor");

        Assert.StartsWith($"<size=120%><color={Hex(0)}>Ore copper and tin</color></size> (", Hover(chest));
        Assert.Equal("Ore copper and tin", InventoryGui.instance.m_containerName.text);
        Assert.Equal(Hex(0), "#" + ColorUtility.ToHtmlStringRGB(InventoryGui.instance.m_containerName.color));
        Press("ChestColor", right: true);
        Assert.Equal("Color: None", Label(ChestButton("ChestColor")));
        Press("ChestColor", right: true);
        Assert.Equal($"Color: <color={Hex(11)}>White</color>", Label(ChestButton("ChestColor")));

        // An empty name removes the label and hides the colour button. It stores an empty colour,
        // not the "?" default for a missing key.
        Rename(chest, "");
        Assert.DoesNotContain("Ore", Hover(chest));
        Assert.Null(ChestButton("ChestColor"));
        Assert.Equal("", chest.m_nview.GetZDO().GetString("vqol_label_color", "?"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_player_who_does_not_own_the_chest_asks_its_owner_for_the_name(bool confirms)
    {
        Container chest = RemoteChest();

        // The name sent to the owner is already stripped to "Shared loot".
        Rename(chest, "Shared <loot>");
        Assert.Equal("Shared loot", Heard("VikingQoL_SetLabel").First().ReadString());
        if (confirms)
        {
            // The owner stores it and sends the (empty) chest's data to this player.
            var theirs = new ZDO(chest.m_nview.GetZDO().m_uid, At) { m_owner = 2 };
            theirs.Set("vqol_label", "Shared loot");
            var data = new ZPackage();
            data.Write(theirs.m_uid);
            theirs.Serialize(data);
            _peers[0].m_rpc.m_other.Invoke("ZDOData", data);
        }
        Seconds(5f);

        Assert.Equal(confirms, Hover(chest).Contains("Shared loot"));
        Assert.Equal(!confirms, Messages.Contains("The chest didn't respond, try again."));
    }

    // A player who does not own the chest asks this process, its owner: only built chests take names and switches.
    [Theory]
    [InlineData("built", true)]
    [InlineData("world", false)]
    public void The_owner_stores_a_peers_name_colour_and_craft_switch_on_built_chests_only(string kind, bool stored)
    {
        Container chest = Kind(kind);
        ZRpc peer = Peer();

        // On a built chest the label is stripped and cut to 32 characters, "Loot from the swamp
        // crypts, most". "teal" is shown as palette entry 5, and the craft switch adds the grey
        // note. A world chest takes none of them.
        Send(peer, chest, "VikingQoL_SetLabel", "<Loot> from the swamp crypts, mostly iron");
        Send(peer, chest, "VikingQoL_SetLabelColor", "teal");
        Send(peer, chest, "VikingQoL_SetChestCrafting", true, Me.GetPlayerID());

        string hover = Hover(chest);
        Assert.Equal(stored, hover.Contains($"<color={Hex(5)}>Loot from the swamp crypts, most</color>"));
        Assert.Equal(stored, hover.Contains("Not used for crafting"));
    }

    // ---- 5. Craft: OFF

    [Fact]
    public void The_craft_button_keeps_a_chest_out_of_crafting_for_everyone_and_back()
    {
        // The chest's Wood is what makes the club craftable. Turning Craft off stores "1" under
        // vqol_nocraft, adds the grey hover note and makes the club uncraftable; turning it on
        // again removes the note.
        Container chest = Chest(At, true, ("Wood", 10));
        Open(chest);
        Assert.True(CanCraft("$item_club"));

        Press("ChestCraft");

        Assert.Equal("Craft: OFF", Label(ChestButton("ChestCraft")));
        Assert.Equal("1", chest.m_nview.GetZDO().GetString("vqol_nocraft", ""));
        Assert.EndsWith("\n<color=#AAAAAA>Not used for crafting</color>", Hover(chest));
        Assert.False(CanCraft("$item_club"));
        Press("ChestCraft");
        Assert.Equal("Craft: ON", Label(ChestButton("ChestCraft")));
        Assert.DoesNotContain("Not used for crafting", Hover(chest));
    }

    /// <summary>
    /// Waits 1.2 seconds of game time, rebuilds the crafting panel, then reads the one listed
    /// recipe whose item has the given name.
    /// </summary>
    private static bool CanCraft(string item)
    {
        Seconds(1.2f);
        InventoryGui.instance.UpdateCraftingPanel(false);
        return InventoryGui.instance.m_availableRecipes.Single(p => p.Recipe.m_item.m_itemData.m_shared.m_name == item).CanCraft;
    }

    // ---- 6. peek

    [Fact]
    public void Hovering_a_chest_lists_its_biggest_totals_in_grey_with_the_rest_counted()
    {
        // Totals are summed across stacks: two Wood 30 stacks show as x60. The two biggest totals
        // are listed, and Stone and Flint are counted as "+2 more".
        StorageConfig.ChestPeekStyle.Value = ChestPeekStyle.Text;
        StorageConfig.ChestPeekItems.Value = 2;
        Container chest = Chest(At, true, ("Stone", 5), ("Wood", 30), ("Wood", 30), ("Resin", 12), ("Flint", 1));

        string text = Hover(chest);

        Assert.EndsWith("<color=#B0B0B0>Wood x60\nResin x12\n+2 more</color>", text);
    }

    [Fact]
    public void With_icons_the_totals_show_as_pictures_under_the_hover_text_instead_of_the_list()
    {
        // With the style left unchanged, the totals appear as an icon row instead of text. Wood 30
        // and Resin 12 are shown, Stone counts as "+1 more", and the row hides two frames after
        // the hover ends.
        StorageConfig.ChestPeekItems.Value = 2;
        Container chest = Chest(At, true, ("Stone", 5), ("Wood", 30), ("Resin", 12));

        string text = Hover(chest);
        Frames();

        Assert.DoesNotContain("x30", text);
        Transform row = Hud.instance.m_hoverName.transform.parent.Find("VikingQoL_PeekIcons");
        Assert.True(row.gameObject.activeInHierarchy);
        var shown = row.GetComponentsInChildren<UnityEngine.UI.Image>().Select(i => i.sprite.name + " " + i.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal(new[] { "Wood 30", "Resin 12" }, shown);
        Assert.Equal("+1 more", row.Find("More").GetComponent<TMP_Text>().text);
        Me.m_hovering = null;
        Frames(2);
        Assert.False(row.gameObject.activeInHierarchy);
    }

    [Theory]
    [InlineData("ship", null)]
    [InlineData("cart", null)]
    [InlineData("grave", null)]
    [InlineData("built", "ChestPeekEnabled")]
    [InlineData("built", "ShowChestPeek")]
    public void Vehicles_graves_and_switched_off_peeks_show_nothing(string kind, string off)
    {
        StorageConfig.ChestPeekStyle.Value = ChestPeekStyle.Text;
        // ChestPeekEnabled is in the server section and ShowChestPeek in the personal one.
        if (off != null) Off(off == "ShowChestPeek" ? "Personal - Chests" : "Server - Chests", off);
        Container chest = Kind(kind);
        chest.GetInventory().AddItem(ObjectDB.instance.CreateItem("Wood", 30));

        Assert.DoesNotContain("x30", Hover(chest));
    }

    // ---- 7. search boxes

    private static TMP_InputField SearchBox(Transform under, string name) =>
        under.GetComponentsInChildren<TMP_InputField>().Single(f => f.name == name);

    /// <summary>
    /// One digit per grid cell: "1" when the cell has no CanvasGroup or is at full alpha, "0" when
    /// it is dimmed.
    /// </summary>
    private static string Dimmed(InventoryGrid grid) => string.Join(" ", grid.m_elements
        .Select(e => e.GetComponent<CanvasGroup>()).Select(g => g == null || g.alpha >= 1f ? "1" : "0"));

    [Fact]
    public void The_chest_search_dims_what_does_not_match_until_cleared_or_another_chest_opens()
    {
        Container chest = Chest(At, true, ("Wood", 30), ("FineWood", 10), ("Stone", 5));
        Open(chest);
        InventoryGrid grid = InventoryGui.instance.m_containerGrid;
        var box = SearchBox(InventoryGui.instance.m_container, "VikingQoL_ChestSearch");

        // Matching ignores case, and plain Wood stays dimmed, so "fine WOOD" lights only the
        // FineWood cell. Empty cells count as not matching.
        box.text = "fine WOOD";
        Frames();
        Assert.Equal("0 1 0 0 0 0 0 0 0 0", Dimmed(grid));
        box.text = "";
        Frames();
        Assert.Equal("1 1 1 1 1 1 1 1 1 1", Dimmed(grid));

        // A term left in the box is cleared when another chest opens, and every cell is lit again.
        box.text = "stone";
        Frames();
        PressKey(KeyCode.Tab);
        Open(Chest(At, true, ("Wood", 1)));
        Assert.Equal("", box.text);
        Assert.Equal("1 1 1 1 1 1 1 1 1 1", Dimmed(grid));
    }

    [Theory]
    [InlineData("wood", "$item_arrow_wood,$item_club,$item_hammer,$item_torch")]
    [InlineData("RES in", "$item_torch")]
    [InlineData("bronze", "")]
    public void The_recipe_search_keeps_name_matches_then_ingredient_matches(string term, string recipes)
    {
        // A workbench from the Hammer's pieces is placed and used as the crafting station, and Tab
        // opens crafting.
        var bench = Object.Instantiate(Item("Hammer")
            .m_itemData.m_shared.m_buildPieces.m_pieces.First(p => p.name == "piece_workbench"), At, Quaternion.identity);
        Me.SetCraftingStation(bench.GetComponent<CraftingStation>());
        PressKey(KeyCode.Tab);
        var box = SearchBox(InventoryGui.instance.m_crafting, "VikingQoL_RecipeSearch");

        box.text = term;
        Frames();

        // The expected lists give name matches first, such as the wood arrow for "wood", then
        // recipes matched by ingredient. An empty result shows the "No recipes match" line.
        Assert.Equal(recipes, string.Join(",", InventoryGui.instance.m_availableRecipes.Select(p => p.Recipe.m_item.m_itemData.m_shared.m_name)));
        var none = InventoryGui.instance.m_recipeListRoot.GetComponentsInChildren<TMP_Text>().Where(t => t.text == "No recipes match");
        Assert.Equal(recipes == "", none.Any());
    }

    // A new world brings a new HUD and inventory screen.
    [Fact]
    public void Search_boxes_and_peek_icons_are_there_again_in_the_next_world()
    {
        Open(Chest(At));
        Host.StopWorld();
        Host.StartWorld(false);
        Container chest = Chest(At, true, ("Wood", 30));

        Hover(chest);
        Frames();
        Assert.True(Hud.instance.m_hoverName.transform.parent.Find("VikingQoL_PeekIcons").gameObject.activeInHierarchy);
        Open(chest);
        Assert.True(SearchBox(InventoryGui.instance.m_container, "VikingQoL_ChestSearch").gameObject.activeInHierarchy);
        Host.StopWorld(); // the next test starts a world of its own
    }

    /// <summary>
    /// Tapping the box gives it focus, so Tab does not close the inventory. Clicking a grid cell
    /// takes the focus away, and Tab then closes it.
    /// </summary>
    [Fact]
    public void While_a_search_box_has_focus_game_keys_read_nothing()
    {
        Open(Chest(At));
        var box = SearchBox(InventoryGui.instance.m_container, "VikingQoL_ChestSearch");

        Tap(box.gameObject);
        PressKey(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());

        Click(InventoryGui.instance.m_containerGrid, 4, 1);
        Frames();
        PressKey(KeyCode.Tab);
        Assert.False(InventoryGui.IsVisible());
    }
}
