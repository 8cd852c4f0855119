using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingQoL.Modules.Storage.Extras;

namespace VikingQoL.Modules.Storage.Shared;

// What the player's buttons do to a chest. Everything that changes the chest's contents
// goes through the container service, and "the player's inventory is full" is handled in one place.
internal static class ChestActions
{
    private static Player LocalPlayer => Player.m_localPlayer;

    // Moves an item to another slot of the same chest.
    internal static void MoveWithin(Container chest, ItemDrop.ItemData item, int amount, Vector2i to)
    {
        ContainerService.Move(chest, item, amount, to, (status, _) => Report(status));
    }

    // What doesn't fit into the player's inventory goes back into the chest, else on the ground.
    // With a target slot the items go there, or swap with a different item there.
    internal static void TakeToPlayer(Container chest, ItemDrop.ItemData item, int amount, Vector2i? target = null)
    {
        // Read before the request, since the chest's item may be changed or removed by the time
        // the callback runs.
        Vector2i source = item.m_gridPos;
        bool wholeStack = amount >= item.m_stack;
        ContainerService.Take(chest, new[] { TakeItem.From(item, amount) }, (status, taken) =>
        {
            Report(status);
            if (target.HasValue)
            {
                // This runs first; whatever it doesn't place stays in taken and goes through
                // GiveToPlayer below.
                PlaceAtTarget(chest, taken, target.Value, source, wholeStack);
            }
            GiveToPlayer(chest, taken);
        });
    }

    // The target slot is used only for a whole stack when it's empty: a partial amount would leave the rest
    // stuck between two slots.
    internal static void PutFromPlayer(Container chest, ItemDrop.ItemData item, int amount, Vector2i? target = null)
    {
        Player player = LocalPlayer;
        Inventory playerInventory = player.GetInventory();
        // Unequip before the item leaves the inventory.
        player.RemoveEquipAction(item);
        player.UnequipItem(item, false);

        Vector2i source = item.m_gridPos;
        // Clamped so a whole stack is exactly amount == m_stack.
        amount = Mathf.Min(amount, item.m_stack);
        bool wholeStack = amount == item.m_stack;

        Inventory items = ContainerService.NewTemp();
        items.MoveItemToThis(playerInventory, item, amount, source.x, source.y);
        ContainerService.Put(chest, items, target, wholeStack, (status, leftovers) =>
        {
            Report(status);
            ReturnToPlayer(chest, leftovers, source);
        });
    }

    /// <summary>
    /// Drops the taken amount on the ground. full is false, so no inventory-full message is shown.
    /// </summary>
    internal static void TakeAndDrop(Container chest, ItemDrop.ItemData item, int amount)
    {
        ContainerService.Take(chest, new[] { TakeItem.From(item, amount) }, (status, taken) =>
        {
            Report(status);
            DropAll(chest, taken, full: false);
        });
    }

    // "Take all": anything that doesn't fit stays in the chest, so the player doesn't lose items.
    internal static void TakeAll(Container chest)
    {
        Inventory fit = CopyOf(LocalPlayer.GetInventory()); // add to a copy, the real inventory stays unchanged
        List<TakeItem> notTaken = [];
        foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
        {
            if (ChestLocks.IsLocked(chest, item))
            {
                continue;
            }
            // Each add goes into the same copy, so items later in the chest see only the room that
            // earlier ones left.
            ItemDrop.ItemData probe = item.Clone();
            int want = probe.m_stack;
            // When AddItem returns false, probe.m_stack is read as the part that didn't fit. For
            // example, a stack of 50 with 20 left over gives 30 to take.
            int free = fit.AddItem(probe) ? want : want - probe.m_stack;
            if (free > 0)
            {
                notTaken.Add(TakeItem.From(item, free));
            }
        }
        if (notTaken.Count == 0)
        {
            return;
        }
        ContainerService.Take(chest, notTaken, (status, taken) =>
        {
            Report(status);
            GiveToPlayer(chest, taken);
        }, respectLocks: true); // amounts were worked out on a copy, a concurrent add to the chest shouldn't make them wrong
    }

    // Moves matching stacks into the chest in one request,
    // each stack moved whole; what doesn't fit comes back everywhere it fits, then on the ground.
    internal static void PlaceStacks(Container chest)
    {
        Player player = LocalPlayer;
        Inventory playerInventory = player.GetInventory();
        Inventory chestInventory = chest.GetInventory();

        Inventory items = ContainerService.NewTemp();
        // ToList because MoveItemToThis changes the player's item list while the loop runs; the
        // same holds for the other loops over GetAllItems.
        foreach (ItemDrop.ItemData item in playerInventory.GetAllItems().ToList())
        {
            if (chestInventory.ContainsItemByName(item.m_shared.m_name)
                && !player.IsItemEquiped(item)
                && !LockedSlots.IsLocked(item))
            {
                items.MoveItemToThis(playerInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
            }
        }

        // Counted before the request so the reply can work out how many moved. For example, 40
        // sent with 15 back gives 25.
        int sent = items.CountItems(null, -1, false);
        if (sent == 0)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_stackall_none");
            return;
        }
        ContainerService.StackInto(chest, items, (status, leftovers) =>
        {
            int moved = sent - leftovers.CountItems(null, -1, false);
            // Leftovers come back even when Report says the chest didn't respond, so nothing stays
            // in the temporary inventory.
            ReturnToPlayer(chest, leftovers, null); // what didn't fit comes back before the report
            if (!Report(status))
            {
                return;
            }
            LocalPlayer?.Message(MessageHud.MessageType.Center,
                moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        });
    }

    // The slot is empty (or holds the same item the taken stack can merge with): the taken items go there.
    // A different item in that slot is swapped when a whole stack was taken: it goes into the chest
    // where the taken stack was, or back to the player, or on the ground. Otherwise nothing is placed here.
    private static void PlaceAtTarget(Container chest, Inventory taken, Vector2i target, Vector2i chestSource, bool wholeStack)
    {
        Player player = LocalPlayer;
        Inventory inventory = player?.GetInventory();
        ItemDrop.ItemData item = taken.GetAllItems().FirstOrDefault();
        if (inventory == null || item == null)
        {
            return;
        }

        ItemDrop.ItemData existing = inventory.GetItemAt(target.x, target.y);
        bool occupied = existing != null
            && (existing.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && existing.m_quality != item.m_quality)
                || existing.m_shared.m_maxStackSize == 1); // items that don't stack are always swapped
        if (!occupied)
        {
            inventory.MoveItemToThis(taken, item, item.m_stack, target.x, target.y);
            return;
        }
        // Partial takes and quest items aren't swapped; the taken items stay in taken for the
        // caller to give to the player.
        if (!wholeStack || existing.m_shared.m_questItem)
        {
            return;
        }

        // The item in the slot is set aside and goes into the chest where the taken stack was.
        player.RemoveEquipAction(existing);
        player.UnequipItem(existing, false);
        Inventory setAside = ContainerService.NewTemp();
        // The slot must be empty before the taken item can go there, so the existing item is moved
        // out first. Its position in the temporary inventory doesn't matter.
        setAside.MoveItemToThis(inventory, existing, existing.m_stack, 0, 0);
        inventory.MoveItemToThis(taken, item, item.m_stack, target.x, target.y);
        ContainerService.Put(chest, setAside, chestSource, false, (status, leftovers) =>
        {
            Report(status);
            ReturnToPlayer(chest, leftovers, target);
        });
    }

    internal static void GiveToPlayer(Container chest, Inventory items)
    {
        Inventory inventory = LocalPlayer?.GetInventory();
        if (inventory != null)
        {
            foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
            {
                inventory.MoveItemToThis(items, item);
            }
        }
        PutBackOrDrop(chest, items);
    }

    // Puts the items into the preferred slot, else where they were, else stacks or anywhere,
    // then on the ground.
    internal static void ReturnToPlayer(Container chest, Inventory items, Vector2i? preferred = null)
    {
        Inventory inventory = LocalPlayer?.GetInventory();
        if (inventory != null)
        {
            foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
            {
                if (!(preferred.HasValue && TryMoveTo(inventory, items, item, preferred.Value))
                    && !TryMoveTo(inventory, items, item, item.m_gridPos))
                {
                    inventory.MoveItemToThis(items, item);
                }
            }
        }
        if (items.NrOfItems() > 0)
        {
            DropAll(chest, items);
        }
    }

    // True when the whole stack got into the slot; a part may have been moved anyway.
    private static bool TryMoveTo(Inventory inventory, Inventory from, ItemDrop.ItemData item, Vector2i pos)
    {
        // Positions can come from the chest or a temporary inventory and may lie outside the
        // player's grid.
        if (pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight())
        {
            return false;
        }
        inventory.MoveItemToThis(from, item, item.m_stack, pos.x, pos.y);
        // A partial move leaves the item in from with a smaller stack, so this is false.
        return !from.ContainsItem(item);
    }

    private static void PutBackOrDrop(Container chest, Inventory items)
    {
        if (items.NrOfItems() == 0)
        {
            return;
        }
        // With no valid chest there is nothing to put back into, so the items go on the ground.
        if (chest == null || !chest.m_nview.IsValid())
        {
            DropAll(chest, items);
            return;
        }
        // Whatever the status, leftovers are dropped so they aren't left in the temporary
        // inventory.
        ContainerService.Put(chest, items, null, false, (status, leftovers) => DropAll(chest, leftovers));
    }

    // Leftovers that didn't fit say the inventory is full; a drop the player asked for says nothing.
    private static void DropAll(Container chest, Inventory items, bool full = true)
    {
        Player player = LocalPlayer;
        if (player == null && chest != null && chest.m_nview.IsValid())
        {
            // Nobody to give them to: they go on the ground by the chest.
            foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
            {
                // One unit above the chest's position.
                ItemDrop.DropItem(item, item.m_stack, chest.transform.position + Vector3.up, Quaternion.identity);
            }
        }
        if (player == null || items.NrOfItems() == 0)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
        {
            player.DropItem(items, item, item.m_stack);
        }
        if (full)
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
        }
    }

    // A copy is made through the inventory's save format.
    private static Inventory CopyOf(Inventory source)
    {
        // The copy has the source's width and height so the packed grid positions load into the
        // same slots.
        Inventory copy = new("VikingQoL", null, source.GetWidth(), source.GetHeight());
        copy.Load(new ZPackage(ContainerService.Pack(source)));
        return copy;
    }

    /// <summary>
    /// True when the chest answered, even with Invalid. False only when it didn't respond, and
    /// callers then skip their follow-up message.
    /// </summary>
    private static bool Report(OpStatus status)
    {
        switch (status)
        {
            case OpStatus.Ok:
                return true;
            case OpStatus.Invalid:
                LocalPlayer?.Message(MessageHud.MessageType.Center, "Something went wrong with the chest; see the log.");
                return true;
            default:
                LocalPlayer?.Message(MessageHud.MessageType.Center, "The chest didn't respond, try again.");
                return false;
        }
    }
}
