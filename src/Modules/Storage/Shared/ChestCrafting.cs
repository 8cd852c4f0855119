using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage.Shared
{
    /// <summary>
    /// Lets players who may modify a chest stop it from feeding its items to crafting and building. Stored on the chest like
    /// labels; this hooks nothing in crafting itself.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestCrafting
    {
        private const string Key = "vqol_nocraft";
        private static readonly int KeyHash = Key.GetStableHashCode();

        private const string RpcSet = "VikingQoL_SetChestCrafting";

        private const float ConfirmAfter = 1.5f;
        private const int MaxRetries = 2;
        private static readonly List<Pending> PendingChanges = new List<Pending>();

        private sealed class Pending
        {
            public Container Chest;
            public bool Disabled;
            public long PlayerId;
            public float SentAt;
            public int Retries;
        }

        // Registered where the chest is realized, so a remote toggle always finds it.
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        [HarmonyPostfix]
        private static void ContainerAwake(Container __instance)
        {
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;

            Container chest = __instance;
            chest.m_nview.Register<bool, long>(RpcSet, (_, disabled, playerId) => Apply(chest, disabled, playerId));
        }

        internal static bool IsDisabled(Container chest) => ChestRules.IsPlayerChest(chest) && chest.m_nview.GetZDO().GetString(KeyHash, "") == "1";

        // The wish currently being waited on wins over the last confirmed state, so a second toggle flips from it.
        internal static bool EffectiveDisabled(Container chest) => PendingChanges.FirstOrDefault(p => p.Chest == chest)?.Disabled ?? IsDisabled(chest);

        // A player who cannot touch the chest can neither see this nor do it.
        internal static bool CanSet(Container chest) =>
            StorageConfig.CraftFromChestsEnabled.Value
            && ChestRules.IsPlayerChest(chest)
            && Game.instance != null
            && chest.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID())
            && (!chest.m_checkGuardStone || StorageConfig.IgnoreWardOnChests.Value || PrivateArea.CheckAccess(chest.transform.position, flash: false));

        internal static void Toggle(Container chest)
        {
            if (!CanSet(chest)) return;

            Pending change = new Pending
            {
                Chest = chest,
                Disabled = !EffectiveDisabled(chest),
                PlayerId = Game.instance.GetPlayerProfile().GetPlayerID(),
                SentAt = Time.unscaledTime
            };

            // One wish per chest: a second toggle before the first confirms replaces it instead of always flipping back.
            PendingChanges.RemoveAll(p => p.Chest == chest);
            PendingChanges.Add(change);
            Send(change);
        }

        private static void Apply(Container chest, bool disabled, long playerId)
        {
            if (!ChestRules.IsPlayerChest(chest) || !chest.m_nview.IsOwner() || !StorageConfig.CraftFromChestsEnabled.Value || !chest.CheckAccess(playerId)) return;

            string value = disabled ? "1" : "";
            if (chest.m_nview.GetZDO().GetString(KeyHash, "") != value) chest.m_nview.GetZDO().Set(Key, value);
        }

        private static void Send(Pending pending)
        {
            ZNetView nview = pending.Chest.m_nview;

            // A chest nobody has a connection for has no owner, and only the owner hears remote writes.
            if (!nview.HasOwner()) nview.ClaimOwnership();

            if (nview.IsOwner()) Apply(pending.Chest, pending.Disabled, pending.PlayerId);
            else nview.InvokeRPC(RpcSet, pending.Disabled, pending.PlayerId);
        }

        /// <summary>Re-asks a few times if the chest doesn't confirm, then says so on screen.</summary>
        internal static void Tick()
        {
            if (PendingChanges.Count == 0) return;

            float now = Time.unscaledTime;
            foreach (Pending pending in PendingChanges.ToList())
            {
                if (now - pending.SentAt < ConfirmAfter) continue;

                // It arrived after all (already its state), or the chest or the setting went away.
                if (!ChestRules.IsPlayerChest(pending.Chest) || IsDisabled(pending.Chest) == pending.Disabled || !StorageConfig.CraftFromChestsEnabled.Value)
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
                Log.Debug($"Chest crafting switch not confirmed, asking again (try {pending.Retries}).");
                Send(pending);
            }
        }
    }
}
