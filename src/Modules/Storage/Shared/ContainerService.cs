using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Log = VikingQoL.Core.Log;

namespace VikingQoL.Modules.Storage.Shared;

/// <summary>What one slot wants from a bulk withdraw or a deposit.</summary>
internal struct TakeItem
{
    public Vector2i Pos;
    public string Name;
    public int Quality;
    public int Amount;

    public static TakeItem From(ItemDrop.ItemData item, int amount) =>
        new() { Pos = item.m_gridPos, Name = item.m_shared.m_name, Quality = item.m_quality, Amount = amount };
}

/// <summary>
/// The owner is the one who decides what goes in or out of a shared chest, so two people
/// looking at the same chest can never break it between them.
/// </summary>
[HarmonyPatch]
internal static class ContainerService
{
    private const string RpcRequest = "VikingQoL_ChestOp";
    private const string RpcResult = "VikingQoL_ChestOpResult";
    private const float TimeoutSeconds = 3f;
    private const int MaxNotOwnerRetries = 3;
    private const float RetryDelaySeconds = 0.3f;

    private enum OpType : byte
    {
        Take = 1,
        Put = 2,
        Move = 3,
        StackInto = 4,
        Sort = 5,
        TakeUnlocked = 6,
    }

    private sealed class Pending
    {
        public int Id;
        public Container Container;
        public byte[] Request;
        public Inventory SentItems;
        public Action<OpStatus, Inventory> Done;
        public float SentAt;
        public int Retries;
        public float RetryAt = -1f;
    }

    private static readonly Dictionary<int, Pending> PendingOps = new();
    private static int _nextId = 1;

    /// <summary>A second operation must wait for the first one's answer.</summary>
    internal static bool Busy => PendingOps.Count > 0;

    // --- Registration ---

    [HarmonyPatch(typeof(Container), nameof(Container.Awake)), HarmonyPostfix]
    private static void ContainerAwake(Container __instance)
    {
        var nview = __instance.m_nview;
        // Without a ZDO nothing is registered, and this chest never receives either RPC.
        if (nview == null || nview.GetZDO() == null) return;
        var chest = __instance;
        // Handlers are registered for each chest and capture it, so a result is applied to the
        // chest it was sent from.
        nview.Register<ZPackage>(RpcRequest, (sender, pkg) => OnRequest(chest, sender, pkg));
        nview.Register<ZPackage>(RpcResult, (_, pkg) => OnResult(chest, pkg));
    }

    // --- Operations an outside caller starts ---

    /// <summary>Withdraw these slots; each one gives up at most its Amount.</summary>
    internal static void Take(Container chest, IList<TakeItem> items, Action<OpStatus, Inventory> done, bool respectLocks = true)
    {
        // Execute skips locked slots only for TakeUnlocked, so respecting locks selects
        // TakeUnlocked and ignoring them selects Take.
        var package = Begin(respectLocks ? OpType.TakeUnlocked : OpType.Take);
        package.Write(items.Count);
        foreach (var item in items)
        {
            package.Write(item.Pos.x); package.Write(item.Pos.y);
            package.Write(item.Name);  package.Write(item.Quality);
            package.Write(item.Amount);
        }
        Send(chest, package, null, done);
    }

    /// <summary>
    /// Put this player's inventory in. <paramref name="allowSwap"/> is only on for the
    /// drag you made on purpose: a plain click must not throw its own stack out.
    /// </summary>
    internal static void Put(Container chest, Inventory items, Vector2i? target, bool allowSwap, Action<OpStatus, Inventory> done)
    {
        var package = Begin(OpType.Put);
        package.Write(target.HasValue); package.Write(target?.x ?? -1); package.Write(target?.y ?? -1);
        package.Write(allowSwap);
        package.Write(Pack(items));
        Send(chest, package, items, done);
    }

    /// <summary>Move one whole slot inside the chest, onto whatever is there or as an empty slot.</summary>
    internal static void Move(Container chest, ItemDrop.ItemData item, int amount, Vector2i to, Action<OpStatus, Inventory> done)
    {
        var package = Begin(OpType.Move);
        package.Write(item.m_gridPos.x); package.Write(item.m_gridPos.y);
        package.Write(to.x); package.Write(to.y);
        package.Write(amount);
        package.Write(item.m_shared.m_name);
        package.Write(item.m_quality);
        Send(chest, package, null, done);
    }

    /// <summary>Stack these onto whatever is already in the chest. Nothing new is added.</summary>
    internal static void StackInto(Container chest, Inventory items, Action<OpStatus, Inventory> done)
    {
        var package = Begin(OpType.StackInto);
        package.Write(Pack(items));
        Send(chest, package, items, done);
    }

    internal static void Sort(Container chest, SortMode mode, Action<OpStatus, Inventory> done)
    {
        var package = Begin(OpType.Sort);
        package.Write((int)mode);
        Send(chest, package, null, done);
    }

    private static ZPackage Begin(OpType type)
    {
        var package = new ZPackage();
        package.Write((byte)type);
        return package;
    }

    private static void Send(Container chest, ZPackage body, Inventory sentItems, Action<OpStatus, Inventory> done)
    {
        var request = body.GetArray();

        // The owner doesn't go through the wire: doing it locally keeps the
        // chest's contents authoritative and the request resolution uniform.
        if (chest.IsOwner())
        {
            // The owner gets its callback before Send returns and never adds to PendingOps, so
            // Busy stays false.
            var local = Execute(chest, new ZPackage(request), out var status);
            Finish(done, status, local);
            return;
        }

        var pending = new Pending
        {
            Id = _nextId++,
            Container = chest,
            Request = request,
            SentItems = sentItems,
            Done = done,
        };
        PendingOps[pending.Id] = pending;
        Transmit(pending);
    }

    private static void Transmit(Pending pending)
    {
        // The timeout counts from the latest send, so a retried request gets the full three
        // seconds again.
        pending.SentAt = Time.unscaledTime;
        pending.RetryAt = -1f;

        var request = new ZPackage();
        request.Write(pending.Id);
        request.Write(pending.Request);
        pending.Container.m_nview.InvokeRPC(RpcRequest, request);
        Log.Debug($"Chest op {pending.Id} sent to owner {pending.Container.m_nview.GetZDO().GetOwner()}.");
    }

    private static void OnResult(Container chest, ZPackage pkg)
    {
        var id = pkg.ReadInt();
        var status = (OpStatus)pkg.ReadByte();
        var result = pkg.ReadByteArray();
        var snapshot = pkg.ReadByteArray();
        // Every field is read before the lookup. An id that is no longer pending, because it
        // already timed out or its chest went, is dropped along with its snapshot.
        if (!PendingOps.TryGetValue(id, out var pending)) return;

        // The owner may have changed between the request and its answer; ask again,
        // a few times, before giving up on what the player set out to do.
        if (status == OpStatus.NotOwner && pending.Retries < MaxNotOwnerRetries)
        {
            pending.Retries++;
            pending.RetryAt = Time.unscaledTime + RetryDelaySeconds;
            return;
        }

        PendingOps.Remove(id);

        // An answer from the owner carries the chest as the owner sees it; apply it so this
        // copy matches. A NotOwner answer carries none, and its items go back to the caller
        // as they were sent.
        if (snapshot.Length > 0 && !chest.IsOwner()) ApplySnapshot(chest, snapshot);

        // For Take, Move and Sort, SentItems is null, so Finish hands back an empty inventory.
        var items = status == OpStatus.NotOwner ? pending.SentItems : Unpack(result);
        Finish(pending.Done, status, items);
    }

    /// <summary>
    /// Replace this chest's copy from the snapshot the owner sent, keeping any drag
    /// the player has in progress.
    /// </summary>
    private static void ApplySnapshot(Container chest, byte[] snapshot)
    {
        var drag = SharedChestUI.CaptureDrag(chest);
        // This keeps the load from being handled as a change made on this copy.
        chest.m_loading = true;
        try
        {
            chest.GetInventory().Load(new ZPackage(snapshot));
            chest.UpdateRows();
        }
        finally { chest.m_loading = false; }
        SharedChestUI.RestoreDrag(chest, drag);
    }

    /// <summary>
    /// Driven by SharedChest's frame loop, so a lost answer to a move or sort doesn't hang forever.
    /// Items on their way in or out wait for the owner's answer however late, or for the chest to go.
    /// </summary>
    internal static void Tick()
    {
        if (PendingOps.Count == 0) return;
        var now = Time.unscaledTime;
        // A copy is needed because Finish callbacks and removals can change PendingOps during the
        // loop.
        foreach (var pending in PendingOps.Values.ToList())
        {
            if (pending.Container == null || !pending.Container.m_nview.IsValid())
            {
                PendingOps.Remove(pending.Id);
                Finish(pending.Done, OpStatus.Gone, pending.SentItems);
                continue;
            }
            // RetryAt >= 0 means a resend is waiting, and no timeout applies until it goes out.
            // Transmit clears it.
            if (pending.RetryAt >= 0f)
            {
                if (now >= pending.RetryAt) Transmit(pending);
                continue;
            }
            // Request[0] is the OpType byte that Begin wrote first. Only Move and Sort time out:
            // they carry no items, so giving up on them cannot lose a stack that is still on its
            // way.
            if (now - pending.SentAt > TimeoutSeconds && (OpType)pending.Request[0] is OpType.Move or OpType.Sort)
            {
                PendingOps.Remove(pending.Id);
                Log.Warn($"Chest op {pending.Id} timed out.");
                Finish(pending.Done, OpStatus.Timeout, pending.SentItems);
            }
        }
    }

    /// <summary>A null items list is passed on as an empty inventory.</summary>
    private static void Finish(Action<OpStatus, Inventory> done, OpStatus status, Inventory items)
    {
        // A failing callback is logged rather than thrown, so Tick and the RPC handlers keep
        // running.
        try { done?.Invoke(status, items ?? NewTemp()); }
        catch (Exception ex) { Log.Error($"Chest op callback failed: {ex}"); }
    }

    // --- Owner side ---

    private static void OnRequest(Container chest, long sender, ZPackage pkg)
    {
        var id = pkg.ReadInt();
        var request = pkg.ReadByteArray();

        var result = new ZPackage();
        result.Write(id);

        // A chest that is not shared answers NotOwner too, so the sender retries it like an
        // ownership change.
        if (!chest.IsOwner() || !ChestRules.IsShared(chest))
        {
            result.Write((byte)OpStatus.NotOwner);
            result.Write(Array.Empty<byte>());     // items: none coming back
            result.Write(Array.Empty<byte>());     // snapshot: this copy is outdated, nothing to show
        }
        else
        {
            var items = Execute(chest, new ZPackage(request), out var status);
            result.Write((byte)status);
            // Move, Sort and rejected requests return null items. That becomes an empty array,
            // which Unpack turns into an empty inventory.
            result.Write(items != null ? Pack(items) : Array.Empty<byte>());
            // The snapshot is packed after Execute, so it already shows this operation's effect.
            result.Write(Pack(chest.GetInventory()));
        }
        chest.m_nview.InvokeRPC(sender, RpcResult, result);
    }

    /// <summary>
    /// Decide one request and apply it, on the owner only. Reads the request in the order
    /// the senders above wrote it, never missing a field; a Take leaves what the client does
    /// not get still in the chest.
    /// </summary>
    private static Inventory Execute(Container chestContainer, ZPackage req, out OpStatus status)
    {
        var chest = chestContainer.GetInventory();
        Inventory items = null;
        status = OpStatus.Ok;

        try
        {
            var type = (OpType)req.ReadByte();
            switch (type)
            {
                case OpType.Take:
                case OpType.TakeUnlocked:
                {
                    // Each taken stack gets its own slot in the returned inventory.
                    items = NewTemp();
                    var taken = 0;
                    var count = req.ReadInt();
                    for (var i = 0; i < count; i++)
                    {
                        var x = req.ReadInt(); var y = req.ReadInt();
                        var name = req.ReadString();
                        var quality = req.ReadInt();
                        var asked = req.ReadInt();

                        if (type == OpType.TakeUnlocked && ChestLocks.IsLocked(chestContainer, new Vector2i(x, y)))
                            continue;

                        var item = chest.GetItemAt(x, y);
                        if (item == null || item.m_shared.m_name != name || item.m_quality != quality)
                            continue;   // changed since the client saw it: not what was asked for

                        // Asking for 50 from a stack of 20 takes 20. An ask of zero or less takes
                        // nothing.
                        asked = Math.Min(asked, item.m_stack);
                        if (asked <= 0) continue;

                        // Stacks fill the temp inventory row by row: the 18th taken stack (index
                        // 17) lands at (1,1). There is room for 16 × 64 = 1024 stacks.
                        var slot = SlotPos(taken++);
                        items.MoveItemToThis(chest, item, asked, slot.x, slot.y);
                    }
                    return items;
                }

                case OpType.Put:
                {
                    var hasTarget = req.ReadBool();
                    var tx = req.ReadInt(); var ty = req.ReadInt();
                    var allowSwap = req.ReadBool();
                    items = Unpack(req.ReadByteArray());

                    // Only one drag, so one stack is put where it was dropped. Anything else
                    // this inventory happens to carry goes wherever the chest takes it.
                    Inventory swap = null;
                    var dragged = items.GetAllItems().FirstOrDefault();
                    // An out-of-bounds target is ignored, and the dragged stack goes through the
                    // general loop below like any other.
                    if (hasTarget && dragged != null && InBounds(chest, tx, ty))
                    {
                        var dest = chest.GetItemAt(tx, ty);
                        if (dest == null || !IsDifferent(dest, dragged))
                            chest.MoveItemToThis(items, dragged, dragged.m_stack, tx, ty);
                        else if (allowSwap && !dest.m_shared.m_questItem)
                        {
                            swap = NewTemp();
                            // The occupant is parked in swap at (0,0) first, so the target slot is
                            // empty when the dragged stack arrives.
                            swap.MoveItemToThis(chest, dest, dest.m_stack, 0, 0);
                            chest.MoveItemToThis(items, dragged, dragged.m_stack, tx, ty);
                        }
                    }

                    // A copy is needed because each move removes the item from items.
                    foreach (var item in items.GetAllItems().ToList())
                        chest.MoveItemToThis(items, item);

                    // The swapped-out stack goes back to the player, along with anything
                    // that found no room in the chest.
                    if (swap != null)
                        foreach (var item in swap.GetAllItems().ToList())
                            items.MoveItemToThis(swap, item);
                    return items;
                }

                case OpType.Move:
                {
                    var sx = req.ReadInt(); var sy = req.ReadInt();
                    var tx = req.ReadInt(); var ty = req.ReadInt();
                    var amount = req.ReadInt();
                    var name = req.ReadString();
                    var quality = req.ReadInt();

                    var source = chest.GetItemAt(sx, sy);
                    if (source == null || source.m_shared.m_name != name || source.m_quality != quality
                        || !InBounds(chest, tx, ty))
                        return null;
                    amount = Math.Min(amount, source.m_stack);
                    var destination = chest.GetItemAt(tx, ty);
                    // Dropping a stack onto its own slot does nothing.
                    if (destination == source || amount <= 0) return null;

                    // A whole stack onto a different item swaps, like in any normal inventory
                    if (destination != null && IsDifferent(destination, source)
                        && source.m_stack == amount)
                    {
                        // The source comes out first, so the destination stack can move into the
                        // source's slot. That frees the target slot for the source.
                        chest.RemoveItem(source);
                        chest.MoveItemToThis(chest, destination, destination.m_stack, sx, sy);
                        chest.MoveItemToThis(chest, source, amount, tx, ty);
                    }
                    else chest.MoveItemToThis(chest, source, amount, tx, ty);
                    return null;
                }

                case OpType.StackInto:
                    items = Unpack(req.ReadByteArray());
                    foreach (var item in items.GetAllItems().ToList())
                        if (chest.ContainsItemByName(item.m_shared.m_name))
                            chest.MoveItemToThis(items, item);
                    return items;

                case OpType.Sort:
                    Extras.InventorySorter.Sort(chest, (SortMode)req.ReadInt(), 0, position => ChestLocks.IsLocked(chestContainer, position));
                    return null;

                default:
                    status = OpStatus.Invalid;
                    return null;
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Chest op failed on owner: {ex}");
            status = OpStatus.Invalid;
            // Whatever is still in items at the failure goes back to the caller. Anything already
            // moved stays in the chest.
            return items;
        }
    }

    /// <summary>
    /// Two items of max stack size 1 always count as different, so dropping one onto the other
    /// swaps them. Quality matters only when the item can have more than one quality.
    /// </summary>
    private static bool IsDifferent(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name != b.m_shared.m_name
        || (b.m_shared.m_maxQuality > 1 && a.m_quality != b.m_quality)
        || a.m_shared.m_maxStackSize == 1;

    private static bool InBounds(Inventory inventory, int x, int y) =>
        x >= 0 && y >= 0 && x < inventory.GetWidth() && y < inventory.GetHeight();

    private const int TempWidth = 16;
    private const int TempHeight = 64;
    internal static Inventory NewTemp() =>
        new("VikingQoL", null, TempWidth, TempHeight);

    private static Vector2i SlotPos(int slot) =>
        new(slot % TempWidth, slot / TempWidth);

    internal static byte[] Pack(Inventory inventory)
    {
        var pkg = new ZPackage();
        inventory.Save(pkg);
        return pkg.GetArray();
    }

    internal static Inventory Unpack(byte[] data)
    {
        var inventory = NewTemp();
        // A null or empty array gives an empty inventory, which is what a NotOwner answer or a
        // reply without items produces.
        if (data != null && data.Length > 0)
            inventory.Load(new ZPackage(data));
        return inventory;
    }
}
