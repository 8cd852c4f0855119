using System;
using System.Collections.Generic;
using HarmonyLib;

namespace VikingQoL.Core;

// The handshake: on connect the client sends its VikingQoL version, the server answers with
// its own. Same version = the peer is accepted (gets the settings and the map state); another
// version is refused. A side without the mod never answers and is simply left alone.
[HarmonyPatch]
internal static class VersionCheck
{
    private const string RpcName = "VikingQoL_Version";

    private static readonly HashSet<ZRpc> Accepted = new HashSet<ZRpc>();
    private static string _mismatch;

    // Client: the server's version; null = not known (yet), or the server has no VikingQoL.
    internal static string ServerVersion { get; private set; }

    // Server: a peer passed the check; modules send it their state.
    internal static event Action<ZRpc> PeerAccepted;

    internal static bool HasMod(ZRpc rpc) => rpc != null && Accepted.Contains(rpc);

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPrefix]
    private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
        {
            peer.m_rpc.Register<string>(RpcName, RPC_ClientVersion);
            return;
        }

        _mismatch = null;
        peer.m_rpc.Register<string>(RpcName, RPC_ServerVersion);
        peer.m_rpc.Register<ZPackage>(ConfigSync.RpcName, ConfigSync.RPC_Config);
        peer.m_rpc.Invoke(RpcName, Plugin.Version);
    }

    // Runs on the server.
    private static void RPC_ClientVersion(ZRpc rpc, string version)
    {
        // Answered either way, so a client with another version can say which one.
        rpc.Invoke(RpcName, Plugin.Version);
        ZNetPeer peer = ZNet.instance.GetPeer(rpc);
        if (version != Plugin.Version)
        {
            Log.Warn($"{peer?.m_playerName ?? "A player"} has VikingQoL {version}, this server {Plugin.Version}: refused.");
            if (peer != null)
            {
                ZNet.instance.Disconnect(peer);
            }

            return;
        }

        if (!Accepted.Add(rpc))
        {
            return;
        }

        Log.Debug($"{peer?.m_playerName ?? "A player"} runs VikingQoL {version}.");
        ConfigSync.SendTo(rpc);
        PeerAccepted?.Invoke(rpc);
    }

    // Runs on the client.
    private static void RPC_ServerVersion(ZRpc rpc, string version)
    {
        if (version == Plugin.Version)
        {
            ServerVersion = version;
            Log.Info($"Server runs VikingQoL {version}.");
            return;
        }

        _mismatch = $"VikingQoL version mismatch (server {version}, you {Plugin.Version})";
        Log.Warn(_mismatch + ": disconnecting.");
        ZNetPeer peer = ZNet.instance.GetPeer(rpc);
        if (peer != null)
        {
            ZNet.instance.Disconnect(peer);
        }
    }

    // Back to the menu: the next world starts clean.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy)), HarmonyPostfix]
    private static void ZNetDestroyed()
    {
        Accepted.Clear();
        ServerVersion = null;
        ConfigSync.ClearServerValues();
    }

    // The UI half: the game's connection-error screen names both versions.
    [HarmonyPatch]
    internal static class ConnectErrorPatch
    {
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError)), HarmonyPostfix]
        private static void ShowMismatch(FejdStartup __instance)
        {
            if (_mismatch != null && __instance.m_connectionFailedError != null)
            {
                __instance.m_connectionFailedError.text = _mismatch;
            }
        }
    }
}
