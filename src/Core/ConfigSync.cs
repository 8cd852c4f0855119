using System.Collections.Generic;
using HarmonyLib;

namespace VikingQoL.Core;

// How config values travel (in a modded server env):
//  - one RPC, sent by the server to each peer that runs VikingQoL:
//      - the protocol version
//      - the server's LockConfigFromServer value
//      - every setting as an id and its value as a plain string
//  - LockConfigFromServer value decides who wins: on = server values apply, off =
//    local settings win for everything.
internal static class ConfigSync
{
    internal const string RpcName = "VikingQoL_Config";
    private const int Protocol = 1;

    private static readonly List<ISyncedEntry> Entries = new List<ISyncedEntry>();

    internal static IReadOnlyList<ISyncedEntry> All => Entries;
    internal static bool UsingServerValues { get; private set; }

    internal static void Register(ISyncedEntry entry) => Entries.Add(entry);
    private static ZPackage BuildPackage()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(Protocol);
        pkg.Write(ModConfig.LockConfigFromServer.Value);
        pkg.Write(Entries.Count);
        foreach (ISyncedEntry entry in Entries)
        {
            pkg.Write(entry.Id);
            pkg.Write(entry.LocalValueAsString());
        }

        return pkg;
    }
    internal static void SendTo(ZRpc rpc) => rpc.Invoke(RpcName, BuildPackage());
    // Push a fresh package to every connected VikingQoL player.
    internal static void Broadcast()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        int count = 0;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_rpc != null && VersionCheck.HasMod(peer.m_rpc))
            {
                SendTo(peer.m_rpc);
                count++;
            }
        }

        if (count > 0)
        {
            Log.Info($"Sent updated settings to {count} player(s).");
        }
    }

    // Runs on the client
    internal static void RPC_Config(ZRpc rpc, ZPackage pkg)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            return; // the host already has its own values
        }

        int protocol = pkg.ReadInt();
        if (protocol != Protocol)
        {
            Log.Warn($"Server sent settings in an unknown format ({protocol}); using your own settings.");
            return;
        }

        bool locked = pkg.ReadBool();
        int count = pkg.ReadInt();
        Dictionary<string, string> received = new Dictionary<string, string>(count);
        for (int i = 0; i < count; i++)
        {
            string id = pkg.ReadString();
            received[id] = pkg.ReadString();
        }

        if (!locked)
        {
            ClearServerValues();
            Log.Warn("Server has LockConfigFromServer = false: using your own settings.");
            return;
        }

        int applied = 0;
        foreach (ISyncedEntry entry in Entries)
        {
            if (received.TryGetValue(entry.Id, out string serialized))
            {
                entry.ApplyServerValue(serialized);
                applied++;
            }
            else
            {
                // The server doesn't have this setting (different version): keep ours.
                entry.ClearServerValue();
            }
        }

        UsingServerValues = true;
        Log.Info($"Applied {applied} server setting(s).");
    }

    internal static void ClearServerValues()
    {
        foreach (ISyncedEntry entry in Entries)
        {
            entry.ClearServerValue();
        }

        if (UsingServerValues)
        {
            Log.Info("Disconnected: back to your own settings.");
        }

        UsingServerValues = false;
    }
}
