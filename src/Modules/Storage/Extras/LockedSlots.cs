using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace VikingQoL.Modules.Storage.Extras;

/// <summary>
/// The player's locked inventory slots. They live in the character's own data, so they are saved
/// with the character and come back on the next join.
/// </summary>
[HarmonyPatch]
internal static class LockedSlots
{
    private const string Key = "vqol_locked_slots";

    // The parsed set, parsed again only when the stored text changed (another character, a load).
    private static string _text;
    private static readonly HashSet<Vector2i> Slots = new HashSet<Vector2i>();

    internal static bool Enabled => StorageConfig.LockedSlotsEnabled.Value;

    private static HashSet<Vector2i> Read(Player player)
    {
        string text = player.m_customData.TryGetValue(Key, out string stored) ? stored : "";
        if (text == _text) return Slots;

        _text = text;
        Slots.Clear();
        foreach (string part in text.Split(';'))
        {
            string[] xy = part.Split(',');
            if (xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                Slots.Add(new Vector2i(x, y));
        }
        return Slots;
    }

    internal static bool IsLocked(Vector2i position) =>
        Enabled && Player.m_localPlayer != null && Read(Player.m_localPlayer).Contains(position);

    // Only the local player's own items: tooltips and chest code ask about chest items too.
    internal static bool IsLocked(ItemDrop.ItemData item) =>
        item != null && Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().ContainsItem(item) && IsLocked(item.m_gridPos);

    internal static string TooltipLine(ItemDrop.ItemData item) =>
        IsLocked(item) ? "\n<color=#FFB75E>Locked slot: Quick stack, Place stacks and Sort leave it alone.</color>" : "";

    internal static void Toggle(Vector2i position)
    {
        Player player = Player.m_localPlayer;
        if (!Enabled || player == null) return;

        var slots = new HashSet<Vector2i>(Read(player));
        if (!slots.Remove(position)) slots.Add(position);
        // Sorted, so the same set always writes the same text.
        player.m_customData[Key] = string.Join(";", slots.OrderBy(p => p.y).ThenBy(p => p.x).Select(p => $"{p.x},{p.y}"));
    }

    // The game's own Place stacks (a chest this player owns) doesn't know about locks: the locked
    // stacks are out of the player's list while it runs. Equipped ones stay, the game skips those.
    [HarmonyPatch(typeof(Container), nameof(Container.StackAll)), HarmonyPrefix]
    private static void StackAllPrefix(out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        Player player = Player.m_localPlayer;
        if (player == null) return;

        List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
        __state = items.Where(i => IsLocked(i) && !player.IsItemEquiped(i)).ToList();
        foreach (ItemDrop.ItemData item in __state) items.Remove(item);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.StackAll)), HarmonyPostfix]
    private static void StackAllPostfix(List<ItemDrop.ItemData> __state)
    {
        if (__state == null || __state.Count == 0 || Player.m_localPlayer == null) return;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        inventory.GetAllItems().AddRange(__state);
        inventory.Changed();
    }
}
