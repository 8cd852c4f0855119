using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage.Shared
{
    /// <summary>
    /// Lockable individual player chest slots. Which slots are locked lives on the chest itself, like its label, and changes go
    /// through the chest's owner.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestLocks
    {
        private const string Key = "vqol_locks";
        private static readonly int KeyHash = Key.GetStableHashCode();

        private const string RpcSet = "VikingQoL_SetChestLock";

        private const float ConfirmAfter = 1.5f;
        private const int MaxRetries = 2;

        internal static bool Enabled => StorageConfig.LockedChestSlotsEnabled.Value;

        // The chest's stored state, parsed into a lookup again only when the stored text actually changed.
        private sealed class Snapshot
        {
            public string Text;
            public readonly HashSet<Vector2i> Slots = new HashSet<Vector2i>();
        }

        private static readonly ConditionalWeakTable<Container, Snapshot> Snapshots = new ConditionalWeakTable<Container, Snapshot>();

        /// <summary>Bumps whenever some chest's lock state changes.</summary>
        internal static int Revision { get; private set; }

        private sealed class Pending
        {
            public Container Chest;
            public Vector2i Position;
            public bool Locked;
            public long PlayerId;
            public float SentAt;
            public int Retries;
        }

        private static readonly List<Pending> PendingChanges = new List<Pending>();

        // Registered where the chest is realized, as the label's is, so a remote toggle always finds the chest.
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        [HarmonyPostfix]
        private static void ContainerAwake(Container __instance)
        {
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;

            Container chest = __instance;
            chest.m_nview.Register<int, int, bool, long>(RpcSet, (_, x, y, locked, playerId) => Apply(chest, new Vector2i(x, y), locked, playerId));
        }

        /// <summary>The chest's lock state as stored.</summary>
        internal static string State(Container chest) => Enabled && ChestRules.IsPlayerChest(chest) ? Read(chest).Text : "";

        private static Snapshot Read(Container chest)
        {
            string text = chest.m_nview.GetZDO().GetString(KeyHash, "");
            Snapshot snapshot = Snapshots.GetValue(chest, _ => new Snapshot());
            if (snapshot.Text == text) return snapshot;

            snapshot.Text = text;
            Revision++;

            snapshot.Slots.Clear();
            foreach (string part in text.Split(';'))
            {
                string[] xy = part.Split(',');
                if (xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y) && x >= 0 && y >= 0)
                    snapshot.Slots.Add(new Vector2i(x, y));
            }
            return snapshot;
        }

        internal static bool IsLocked(Container chest, Vector2i position) => Enabled && ChestRules.IsPlayerChest(chest) && Read(chest).Slots.Contains(position);

        internal static bool IsLocked(Container chest, ItemDrop.ItemData item) => item != null && IsLocked(chest, item.m_gridPos);

        /// <summary>The state a pending wish would put, or the stored one when nothing is waiting.</summary>
        internal static bool EffectiveLocked(Container chest, Vector2i position) => Enabled
            ? (PendingChanges.FirstOrDefault(p => p.Chest == chest && p.Position == position)?.Locked ?? IsLocked(chest, position))
            : false;

        /// <summary>Modify access, ward-aware like the other player-chest writes.</summary>
        internal static bool CanSet(Container chest) =>
            Enabled
            && ChestRules.IsPlayerChest(chest)
            && Game.instance != null
            && chest.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID())
            && (!chest.m_checkGuardStone || StorageConfig.IgnoreWardOnChests.Value || PrivateArea.CheckAccess(chest.transform.position, flash: false));

        private static bool InBounds(Container chest, Vector2i position) =>
            chest.GetInventory() != null && position.x >= 0 && position.y >= 0 && position.x < chest.GetInventory().GetWidth() && position.y < chest.GetInventory().GetHeight();

        internal static void Toggle(Container chest, Vector2i position)
        {
            if (!CanSet(chest) || !InBounds(chest, position)) return;

            Pending change = new Pending
            {
                Chest = chest,
                Position = position,
                Locked = !EffectiveLocked(chest, position),
                PlayerId = Game.instance.GetPlayerProfile().GetPlayerID(),
                SentAt = Time.unscaledTime
            };

            // One wish per slot: a second toggle of the same slot before the first confirms replaces it instead of flipping back.
            PendingChanges.RemoveAll(p => p.Chest == chest && p.Position == position);
            PendingChanges.Add(change);
            Send(change);
        }

        private static void Apply(Container chest, Vector2i position, bool locked, long playerId)
        {
            // Only an allowed target changes something.
            if (!Enabled || !ChestRules.IsPlayerChest(chest) || !chest.m_nview.IsOwner() || !InBounds(chest, position) || !chest.CheckAccess(playerId)) return;

            HashSet<Vector2i> slots = new HashSet<Vector2i>(Read(chest).Slots);
            if (!(locked ? slots.Add(position) : slots.Remove(position))) return;

            // Sorted, so the same locked set always writes the same text.
            chest.m_nview.GetZDO().Set(Key, string.Join(";", slots.OrderBy(p => p.y).ThenBy(p => p.x).Select(p => $"{p.x},{p.y}")));
        }

        private static void Send(Pending pending)
        {
            ZNetView nview = pending.Chest.m_nview;

            // A chest nobody has a connection for has no owner, and only the owner hears remote writes.
            if (!nview.HasOwner()) nview.ClaimOwnership();

            if (nview.IsOwner()) Apply(pending.Chest, pending.Position, pending.Locked, pending.PlayerId);
            else nview.InvokeRPC(RpcSet, pending.Position.x, pending.Position.y, pending.Locked, pending.PlayerId);
        }

        /// <summary>Re-asks a few times if the chest doesn't confirm, then says so on screen.</summary>
        internal static void Tick()
        {
            if (PendingChanges.Count == 0) return;

            float now = Time.unscaledTime;
            foreach (Pending pending in PendingChanges.ToList())
            {
                if (now - pending.SentAt < ConfirmAfter) continue;

                // Confirmed (by anyone's echo), or the chest or the setting went away.
                if (!Enabled || !ChestRules.IsPlayerChest(pending.Chest) || !InBounds(pending.Chest, pending.Position) || IsLocked(pending.Chest, pending.Position) == pending.Locked)
                {
                    PendingChanges.Remove(pending);
                    continue;
                }

                if (pending.Retries >= MaxRetries)
                {
                    PendingChanges.Remove(pending);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The chest didn't respond, try again.");
                    continue;
                }

                pending.Retries++;
                pending.SentAt = now;
                Log.Debug($"Chest slot lock not confirmed, asking again (try {pending.Retries}).");
                Send(pending);
            }
        }
    }
}
