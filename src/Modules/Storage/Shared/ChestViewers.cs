using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Log = VikingQoL.Core.Log;

namespace VikingQoL.Modules.Storage.Shared;

/// <summary>
/// Shared chests: any number of players can open the same chest at once.
/// </summary>
[HarmonyPatch]
internal static partial class ChestViewers
{
    private const string RpcViewer = "VikingQoL_ChestViewer";
    private const string ZdoViewersKey = "vqol_viewers";      // names of remote viewers
    private const string ZdoViewersTimeKey = "vqol_viewers_t"; // server time of that list
    private const float PingInterval = 2f;                     // viewer presence ping
    private const float ViewerExpiry = 6f;                     // a ping expires after 6s
    private const float HeartbeatInterval = 5f;                // "open by" refresh
    private const float NamesExpiry = 15f;                     // "open by" shown when recent enough

    private sealed class Viewer
    {
        public string Name;
        public float LastSeen;
    }

    private static readonly Dictionary<Container, Dictionary<long, Viewer>> Remote = new();
    private static readonly HashSet<Container> Occupied = new();
    private static float _nextPrune;
    private static float _nextHeartbeat;

    [HarmonyPatch(typeof(Container), nameof(Container.Awake)), HarmonyPostfix]
    private static void ContainerAwake(Container __instance)
    {
        var nview = __instance.m_nview;
        if (nview == null || nview.GetZDO() == null) return;
        var chest = __instance;
        nview.Register<bool, string>(RpcViewer, (sender, open, name) => OnViewer(chest, sender, open, name));
    }

    // Who actually joined the chest is decided on the owner, not on the client.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen)), HarmonyPrefix]
    private static bool RequestOpen(Container __instance, long uid, long playerID)
    {
        if (!ChestRules.IsShared(__instance) || !__instance.m_nview.IsOwner()) return true;

        // Never hand a cart away while someone is still driving it — see ChestRules.
        var occupied = (__instance.IsInUse() && uid != ZNet.GetUID()) || HasOtherViewers(__instance, uid);
        var vehicle = uid != ZNet.GetUID() && ChestRules.IsVehicle(__instance);
        if (!occupied && !vehicle) return true;

        if (!__instance.CheckAccess(playerID))
        {
            __instance.m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return false;
        }

        Log.Debug($"Shared open: {uid} joins {__instance.name} (owner keeps it).");
        // Inventory changes go to the owner's ZDO first; give this player a fresh copy
        // so they never open a chest that is empty on their side.
        ZDOMan.instance.ForceSendZDO(uid, __instance.m_nview.GetZDO().m_uid);
        __instance.m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
        return false;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact)), HarmonyPostfix]
    private static void Interact(Container __instance, bool hold, bool __result)
    {
        if (hold || !__result) return;
        if ((!ChestRules.IsPlayerChest(__instance) && !ChestRules.IsShared(__instance))
            || !__instance.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID())) return;

        // The open can be lost right here (someone else won the ownership race, or the owner
        // wasn't loaded at that moment), and then nothing retries and the player is stuck
        // with "in use". TickPendingOpen asks again while the chest is still closed.
        _pendingOpen = __instance;
        _pendingOpenAt = Time.unscaledTime;
        _pendingOpenTries = 0;
    }

    // An open that arrived (or was properly refused) no longer needs the retry watchdog.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse)), HarmonyPrefix]
    private static void OpenResponse(Container __instance)
    {
        if (_pendingOpen == __instance) _pendingOpen = null;
    }

    private static void OnViewer(Container chest, long sender, bool open, string name)
    {
        if (!chest.IsOwner()) return; // the viewer list lives on the owner
        if (!Remote.TryGetValue(chest, out var set))
            Remote[chest] = set = new Dictionary<long, Viewer>();
        if (open) set[sender] = new Viewer { Name = name, LastSeen = Time.unscaledTime };
        else set.Remove(sender);
        Publish(chest);
    }

    private static bool HasOtherViewers(Container chest, long uid)
    {
        Prune(chest);
        return Remote.TryGetValue(chest, out var set) && set.Keys.Any(k => k != uid);
    }

    private static bool HasRemoteViewers(Container chest) =>
        Remote.TryGetValue(chest, out var set) && set.Count > 0;

    private static void Prune(Container chest)
    {
        if (!Remote.TryGetValue(chest, out var set)) return;
        var now = Time.unscaledTime;
        foreach (var key in set.Where(v => now - v.Value.LastSeen > ViewerExpiry).Select(v => v.Key).ToList())
            set.Remove(key);
    }

    /// <summary>
    /// Owner only: publish who has this chest open (local + remote) into ZDO, where
    /// the hover text can read it from any client.
    /// </summary>
    private static void Publish(Container chest)
    {
        if (chest == null || !chest.m_nview.IsValid() || !chest.IsOwner()) return;
        var names = new List<string>();
        if (chest.IsInUse() && Player.m_localPlayer)
            names.Add(Player.m_localPlayer.GetPlayerName());
        if (Remote.TryGetValue(chest, out var set))
            names.AddRange(set.Values.Select(v => v.Name));
        var zdo = chest.m_nview.GetZDO();
        var joined = string.Join(", ", names.Distinct());
        if (zdo.GetString(ZdoViewersKey, "") != joined)
            zdo.Set(ZdoViewersKey, joined);
        // The timestamp lets readers age the list, so a chest is not
        // read as busy long after it has been closed.
        if (joined.Length > 0)
            zdo.Set(ZdoViewersTimeKey, (float)ZNet.instance.GetTimeSeconds());

        if (joined.Length > 0) Occupied.Add(chest); else Occupied.Remove(chest);
        chest.UpdateUseVisual();
    }

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse)), HarmonyPrefix]
    private static void SetInUsePrefix(Container __instance, out bool __state) =>
        __state = __instance.m_inUse;

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse)), HarmonyPostfix]
    private static void SetInUse(Container __instance, bool __state)
    {
        if (__instance.m_inUse != __state && ChestRules.IsShared(__instance))
            Publish(__instance);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.UpdateUseVisual)), HarmonyPostfix]
    private static void UpdateUseVisual(Container __instance)
    {
        // The owner decides "in use" from its own users only; keep it true while
        // remote viewers are listed so the hover prompt and the lid stay open.
        if (!__instance.m_nview.IsValid() || !__instance.IsOwner()) return;
        if (!HasRemoteViewers(__instance)) return;
        __instance.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1, false);
        if (__instance.m_open) __instance.m_open.SetActive(true);
        if (__instance.m_closed) __instance.m_closed.SetActive(false);
    }

    /// <summary>Hover line with who has this chest open, or null.</summary>
    internal static string OpenByLine(Container chest)
    {
        if (!StorageConfig.ShowViewersInHoverText.Value || !ChestRules.IsShared(chest)) return null;
        var zdo = chest.m_nview.GetZDO();
        var names = zdo.GetString(ZdoViewersKey, "");
        var age = (float)ZNet.instance.GetTimeSeconds() - zdo.GetFloat(ZdoViewersTimeKey, 0f);
        if (string.IsNullOrEmpty(names) || age >= NamesExpiry) return null;
        return $"<color=#B0B0B0>Open by: {names}</color>";
    }
}
