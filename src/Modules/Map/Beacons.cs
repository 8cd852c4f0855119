/*
 * Keeps one map beacon per player uid. The server is the only writer and clients hold a mirror.
 * Place and ClearMine either change the table directly on the server or send a request RPC. The
 * server checks the request, updates the table, bumps Version and broadcasts a snapshot to modded
 * peers, and SendTo gives newly accepted peers the current snapshot. Clients replace their whole
 * table on each snapshot and bump Version, which BeaconsClient compares to decide when to redraw.
 * On the server, Tick runs once per second, drops beacons of uids that are no longer connected,
 * and wipes the table when the feature is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map
{
    // Server-owned table of player beacons. Requests and table updates are only accepted
    // from and sent to peers that answered the VikingQoL version check.
    [HarmonyPatch]
    internal static class Beacons
    {
        private const string RpcSet = "VikingQoL_BeaconSet";
        private const string RpcClear = "VikingQoL_BeaconClear";
        private const string RpcTable = "VikingQoL_Beacons";
        /// <summary>
        /// Written first in every package. RPC_Table drops any package whose first int differs, so
        /// a change to the BuildPackage layout needs a new value here.
        /// </summary>
        private const int Protocol = 1;
        /// <summary>
        /// IsSane compares the absolute X and Z against this. Incoming requests and received
        /// snapshots are checked; the host's own Place is not.
        /// </summary>
        private const float WorldLimit = 25000f;

        internal sealed class Entry
        {
            public string Name;
            public Vector3 Pos;
        }

        /// <summary>
        /// Keyed by player uid, so a player has at most one beacon and placing again replaces it.
        /// Clients overwrite this table from each RPC_Table snapshot.
        /// </summary>
        internal static readonly Dictionary<long, Entry> Table = new Dictionary<long, Entry>();

        private static float _next;

        /// <summary>
        /// Only ever incremented: on each change, on each received snapshot and on disconnect.
        /// Readers compare it with a stored value to detect any change.
        /// </summary>
        internal static int Version { get; private set; }
        internal static bool Active
        {
            // On the server this needs only the config flag. A client also needs VersionCheck to
            // have reported a server version.
            get { return MapConfig.BeaconsEnabled.Value && ZNet.instance != null && (ZNet.instance.IsServer() || VersionCheck.ServerVersion != null); }
        }

        internal static void Init()
        {
            VersionCheck.PeerAccepted += SendTo;
        }

        internal static bool TryGetMine(out Entry entry)
        {
            entry = null;
            return ZNet.instance != null && Table.TryGetValue(ZNet.GetUID(), out entry);
        }

        internal static void Place(Vector3 pos)
        {
            if (ZNet.instance == null)
                return;
            // Only X and Z matter. Clients recompute height from terrain when drawing.
            pos.y = 0f;
            if (ZNet.instance.IsServer())
                ServerSet(ZNet.GetUID(), PlayerColors.PlayerName(), pos);
            else
            {
                ZRpc server = ZNet.instance.GetServerRPC();
                // Without a server connection the request is silently dropped.
                if (server != null)
                    server.Invoke(RpcSet, new object[] { pos });
            }
        }

        internal static void ClearMine()
        {
            if (ZNet.instance == null)
                return;
            if (ZNet.instance.IsServer())
                ServerClear(ZNet.GetUID());
            else
            {
                ZRpc server = ZNet.instance.GetServerRPC();
                if (server != null)
                    server.Invoke(RpcClear);
            }
        }

        private static void ServerSet(long uid, string name, Vector3 pos)
        {
            if (!MapConfig.BeaconsEnabled.Value)
                return;
            // A null name becomes empty, so BuildPackage can always write a string.
            Table[uid] = new Entry { Name = name ?? "", Pos = pos };
            Changed();
        }

        private static void ServerClear(long uid)
        {
            // Clearing a uid that has no beacon changes nothing and broadcasts nothing.
            if (Table.Remove(uid))
                Changed();
        }

        private static void Changed()
        {
            Version++;
            if (ZNet.instance != null && ZNet.instance.IsServer())
                Broadcast();
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Only the server prunes, and at most once per unscaled second.
            if (now < _next || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            _next = now + 1f;
            try
            {
                bool changed = false;
                if (!MapConfig.BeaconsEnabled.Value)
                {
                    // Changed fires only if there was something to wipe, so a disabled feature
                    // does not broadcast every second.
                    changed = Table.Count > 0;
                    Table.Clear();
                }
                else
                {
                    // Looking up by uid instead of scanning the roster keeps the per second cost at N instead of N times N.
                    HashSet<long> present = new HashSet<long>(ZNet.instance.GetPeers().Select(p => p.m_uid));
                    // The peer list does not include the host's own uid, so it is added to keep
                    // the host's beacon.
                    present.Add(ZNet.GetUID());
                    // ToList copies the stale keys first, because removing from a dictionary while
                    // enumerating its keys throws.
                    foreach (long id in Table.Keys.Where(id => !present.Contains(id)).ToList())
                    {
                        Table.Remove(id);
                        changed = true;
                    }
                }

                if (changed)
                    Changed();
            }
            catch (Exception ex)
            {
                // _next is already advanced, so a failing pass is retried a second later, not
                // every frame.
                Log.Warn("Beacons: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPrefix]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            // The server listens for set and clear requests; clients listen for the table.
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<Vector3>(RpcSet, RPC_Set);
                peer.m_rpc.Register(RpcClear, RPC_Clear);
            }
            else
                peer.m_rpc.Register<ZPackage>(RpcTable, RPC_Table);
        }

        private static void RPC_Set(ZRpc rpc, Vector3 pos)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            // Uid and name come from the server's peer record, not from the payload, so a sender
            // can only set or clear its own beacon.
            if (peer == null || !VersionCheck.HasMod(rpc))
                return; // an unversioned or faked sender gets nothing
            if (!IsSane(pos.x) || !IsSane(pos.z))
                return;
            ServerSet(peer.m_uid, peer.m_playerName, new Vector3(pos.x, 0f, pos.z));
        }

        private static void RPC_Clear(ZRpc rpc)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer != null && VersionCheck.HasMod(rpc))
                ServerClear(peer.m_uid);
        }

        private static bool IsSane(float value)
        {
            // Example: 24999.5 passes, and -25000.1 or infinity fails.
            return !float.IsNaN(value) && Mathf.Abs(value) <= WorldLimit;
        }

        private static ZPackage BuildPackage()
        {
            ZPackage pkg = new ZPackage();
            // Layout is protocol, count, then per entry uid (long), name, x and z. RPC_Table reads
            // it back in exactly this order.
            pkg.Write(Protocol);
            pkg.Write(Table.Count);
            foreach (KeyValuePair<long, Entry> item in Table)
            {
                pkg.Write(item.Key);
                pkg.Write(item.Value.Name ?? "");
                pkg.Write(item.Value.Pos.x);
                pkg.Write(item.Value.Pos.z);
            }
            return pkg;
        }

        private static void Broadcast()
        {
            // Serialized once; each receiver gets its own package wrapping the same bytes.
            byte[] bytes = BuildPackage().GetArray();
            // Peers without an RPC or without a passed version check are skipped.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_rpc != null && VersionCheck.HasMod(peer.m_rpc))
                    peer.m_rpc.Invoke(RpcTable, new object[] { new ZPackage(bytes) });
        }

        private static void SendTo(ZRpc rpc)
        {
            // An empty table sends nothing.
            if (Table.Count > 0)
                rpc.Invoke(RpcTable, new object[] { BuildPackage() });
        }

        private static void RPC_Table(ZRpc rpc, ZPackage pkg)
        {
            // On a protocol mismatch the whole package is ignored and the current table stays.
            if (pkg.ReadInt() != Protocol)
                return;
            int count = pkg.ReadInt();
            // Cleared first, so beacons missing from the snapshot disappear.
            Table.Clear();
            for (int i = 0; i < count; i++)
            {
                long uid = pkg.ReadLong();
                string name = pkg.ReadString();
                float x = pkg.ReadSingle();
                float z = pkg.ReadSingle();
                // A bad coordinate skips only that entry. Its four fields were already read, so
                // the following entries stay aligned.
                if (IsSane(x) && IsSane(z))
                    Table[uid] = new Entry { Name = name, Pos = new Vector3(x, 0f, z) };
            }
            // Bumped even if the contents did not change, which makes BeaconsClient resync.
            Version++;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy)), HarmonyPostfix]
        private static void ZNetDestroyed()
        {
            // Leaving the session empties the table. Resetting _next lets the next server's Tick
            // run immediately.
            Table.Clear();
            Version++;
            _next = 0f;
        }
    }
}
