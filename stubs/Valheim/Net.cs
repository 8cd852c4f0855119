// Plain stand-in for Valheim: networking (ZPackage, ZRpc, ZNet, ZNetPeer, ZRoutedRpc, ZNetView, FejdStartup).
//
// Host API
//   ZNet.StartServer(bool dedicated, long uid = 1)      this process is the server (single player, or dedicated)
//   ZNet.StartClient(ZRpc serverRpc, long uid = 2, long serverUid = 1)
//                                                       this process is a client; serverRpc is its end of the pair
//   ZRpc.CreatePair(out a, out b)                      an in-memory connection; give one end to a ZNetPeer,
//                                                       keep the other to play that peer by hand
//   ZNet.instance.AddPeer(new ZNetPeer(rpc, uid, name)) runs OnNewConnection(peer); RemovePeer/Disconnect drop it
//   ZRpc.PumpAll()                                     delivers queued messages; it runs once a frame on
//                                                       EngineHost.BeforeUpdate, a test may also call it
//   Destroy ZNet.instance.gameObject                   ends the world (ZNet.OnDestroy; its ZDOs become invalid)
//   A client whose server peer is Disconnect()ed shows FejdStartup.instance's connection error (if one exists).
//
// Wire formats (what a test writes or reads on its end of a pair)
//   ZRpc.Invoke(name, args...): the args are written in order into one ZPackage (int, uint, bool, string,
//     byte, byte[] as int length + bytes, long, float, double, ZDOID as long user + uint id, Vector3 as 3 floats,
//     Quaternion as 4 floats x y z w, ZPackage as byte[], enums as int). The other end runs the handler
//     registered under name, reading the args back in the same order. Names nobody registered are ignored.
//   "RoutedRPC" (ZPackage p), p = long sender, long target (0 = everybody), ZDOID zdo (None = global handler),
//     string method, ZPackage args. ZRoutedRpc.Pack(...) builds one. Object RPCs (ZNetView.InvokeRPC) whose target
//     is another peer go out as this message; one that arrives is delivered to the ZNetView whose ZDO has that id,
//     whose handler gets (sender, args...). A server forwards messages meant for another peer.
//   "ZDOData" (ZPackage p), p = ZDOID id, then ZDO.Serialize (see World.cs). ZDOMan.ForceSendZDO sends one; a
//     received one is applied to the local ZDO with that id (created when unknown).
//   Routed calls to this process itself (target = own uid, or everybody) are delivered on the next pump too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(byte[] array)
    {
        array ??= Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte ReadByte() => m_reader.ReadByte();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();

    // RPC arguments: each by its runtime type.
    public void WriteObject(object value)
    {
        switch (value)
        {
            case null: Write(""); break; // a null string argument
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte v: Write(v); break;
            case byte[] v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            default: throw new ArgumentException("ZPackage can't write an argument of type " + value.GetType());
        }
    }

    public object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type.IsEnum) return Enum.ToObject(type, ReadInt());
        throw new ArgumentException("ZPackage can't read an argument of type " + type);
    }

    public T Read<T>() => (T)ReadObject(typeof(T));

    public static ZPackage FromArgs(object[] args)
    {
        var pkg = new ZPackage();
        foreach (var arg in args ?? Array.Empty<object>()) pkg.WriteObject(arg);
        return pkg;
    }
}

// One end of an in-memory connection.
public class ZRpc
{
    public static readonly List<ZRpc> s_open = new List<ZRpc>();
    public static bool s_hooked;

    public ZRpc m_other;
    public bool m_closed;
    public readonly Queue<KeyValuePair<string, byte[]>> m_inbox = new Queue<KeyValuePair<string, byte[]>>();
    public readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public static void CreatePair(out ZRpc a, out ZRpc b)
    {
        a = new ZRpc();
        b = new ZRpc();
        a.m_other = b;
        b.m_other = a;
        s_open.Add(a);
        s_open.Add(b);
        EnsurePumped();
    }

    public static void EnsurePumped()
    {
        if (s_hooked) return;
        s_hooked = true;
        EngineHost.BeforeUpdate += PumpAll;
    }

    public bool IsConnected() => !m_closed && m_other != null && !m_other.m_closed;

    // Closes both ends; what was sent before still arrives at the other end, as a socket sends it before closing.
    public void Close()
    {
        m_closed = true;
        m_inbox.Clear();
        s_open.Remove(this);
        if (m_other != null) m_other.m_closed = true;
    }

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, pkg) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, pkg.Read<T>());

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        m_other.m_inbox.Enqueue(new KeyValuePair<string, byte[]>(method, ZPackage.FromArgs(parameters).GetArray()));
    }

    // Runs the handlers for what arrived before this pump; answers sent meanwhile wait for the next one.
    public static void PumpAll()
    {
        foreach (var rpc in s_open.ToArray())
        {
            for (int n = rpc.m_inbox.Count; n > 0 && rpc.m_inbox.Count > 0; n--)
            {
                var message = rpc.m_inbox.Dequeue();
                rpc.Deliver(message.Key, message.Value);
            }
            if (rpc.m_closed) s_open.Remove(rpc); // the other end closed and what it sent before has arrived
        }
        ZRoutedRpc.instance?.PumpLocal();
    }

    public void Deliver(string method, byte[] data)
    {
        if (!m_functions.TryGetValue(method, out var handler)) return; // a peer without that handler
        try { handler(this, new ZPackage(data)); }
        catch (Exception e) { System.Console.WriteLine($"[Error  :ZRpc] {method}: {e}"); }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_server;

    public ZNetPeer(ZRpc rpc = null, long uid = 0, string playerName = "")
    {
        m_rpc = rpc;
        m_uid = uid;
        m_playerName = playerName;
    }

}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    public static long s_uid;
    public static ConnectionStatus m_connectionStatus;

    public bool m_isServer = true;
    public bool m_openServer;
    public long m_uid = 1;
    public double m_netTime = 900.0; // seconds; the world starts half a day in (EnvMan.m_dayLengthSec 1800)
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static ZNet StartServer(bool dedicated, long uid = 1)
    {
        var go = new GameObject("ZNet");
        go.SetActive(false);
        var net = go.AddComponent<ZNet>();
        net.m_isServer = true;
        net.m_openServer = dedicated;
        net.m_uid = uid;
        go.SetActive(true);
        return net;
    }

    public static ZNet StartClient(ZRpc serverRpc, long uid = 2, long serverUid = 1)
    {
        var go = new GameObject("ZNet");
        go.SetActive(false);
        var net = go.AddComponent<ZNet>();
        net.m_isServer = false;
        net.m_uid = uid;
        go.SetActive(true);
        net.AddPeer(new ZNetPeer(serverRpc, serverUid, "Server") { m_server = true });
        return net;
    }

    public void Awake()
    {
        instance = this;
        s_uid = m_uid;
        m_connectionStatus = m_isServer ? ConnectionStatus.None : ConnectionStatus.Connected;
        new ZDOMan(m_uid);
        new ZRoutedRpc(m_isServer, m_uid);
        ZRpc.EnsurePumped();
    }

    public void Update() => m_netTime += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance != this) return;
        foreach (var peer in m_peers.ToArray()) peer.m_rpc?.Close();
        m_peers.Clear();
        foreach (var zdo in ZDOMan.instance?.m_objectsByID.Values.ToArray() ?? Array.Empty<ZDO>()) zdo.m_valid = false; // the world's objects are gone
        ZNetView.s_views.Clear();
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        if (m_isServer) m_openServer = true; // others can join: no longer single player
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance?.RPC_RoutedRPC(rpc, pkg));
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => ZDOMan.instance?.RPC_ZDOData(rpc, pkg));
    }

    public void AddPeer(ZNetPeer peer) => OnNewConnection(peer);

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    // A client that loses the server shows the connection error.
    public void Disconnect(ZNetPeer peer)
    {
        RemovePeer(peer);
        peer.m_rpc?.Close();
        if (!peer.m_server) return;
        m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        if (FejdStartup.instance != null) FejdStartup.instance.ShowConnectError(m_connectionStatus);
    }

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    public bool IsServer() => m_isServer;
    public static bool IsSinglePlayer => instance != null && instance.m_isServer && !instance.m_openServer;
    public static long GetUID() => s_uid;

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double seconds) => m_netTime = seconds;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    // The local player and the peers, as the map shows them.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var local = Player.m_localPlayer;
        if (local != null)
            list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.GetZDOID(), m_position = local.transform.position });
        foreach (var peer in m_peers)
            if (!peer.m_server || !peer.m_characterID.IsNone())
                list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
        return list;
    }
}

// Routes object and global RPCs: to this process, or over the peers' ZRpc pairs.
public class ZRoutedRpc
{
    public const long Everybody = 0;

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public string m_methodName;
        public byte[] m_parameters;

        public ZPackage Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodName);
            pkg.Write(m_parameters);
            return pkg;
        }

        public static RoutedRPCData Unpack(ZPackage pkg) => new RoutedRPCData
        {
            m_senderPeerID = pkg.ReadLong(),
            m_targetPeerID = pkg.ReadLong(),
            m_targetZDO = pkg.ReadZDOID(),
            m_methodName = pkg.ReadString(),
            m_parameters = pkg.ReadByteArray(),
        };
    }

    public static ZRoutedRpc instance;
    public bool m_server;
    public long m_id;
    public readonly Queue<RoutedRPCData> m_local = new Queue<RoutedRPCData>();
    public readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server, long id)
    {
        m_server = server;
        m_id = id;
        instance = this;
    }

    // For a test playing a peer: the "RoutedRPC" package as the game writes it.
    public static ZPackage Pack(long sender, long target, ZDOID zdo, string method, params object[] args) =>
        new RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = target, m_targetZDO = zdo, m_methodName = method, m_parameters = ZPackage.FromArgs(args).GetArray() }.Pack();

    // Global handlers (target ZDO None).
    public void Register(string name, Action<long, ZPackage> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Route(new RoutedRPCData
        {
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodName = methodName,
            m_parameters = ZPackage.FromArgs(parameters).GetArray(),
        }, null);
    }

    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var net = ZNet.instance;
        Route(RoutedRPCData.Unpack(pkg), net != null ? net.GetPeer(rpc) : null);
    }

    public void Route(RoutedRPCData data, ZNetPeer from)
    {
        if (data.m_targetPeerID == Everybody || data.m_targetPeerID == m_id) m_local.Enqueue(data);
        if (data.m_targetPeerID == m_id) return;
        var net = ZNet.instance;
        if (net == null) return;
        if (m_server)
        {
            foreach (var peer in net.GetPeers())
                if (peer != from && (data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID))
                    peer.m_rpc?.Invoke("RoutedRPC", data.Pack());
        }
        else if (from == null)
        {
            net.GetServerRPC()?.Invoke("RoutedRPC", data.Pack()); // the server passes it on
        }
    }

    public void PumpLocal()
    {
        for (int n = m_local.Count; n > 0 && m_local.Count > 0; n--)
        {
            var data = m_local.Dequeue();
            try { HandleLocal(data); }
            catch (Exception e) { System.Console.WriteLine($"[Error  :ZRoutedRpc] {data.m_methodName}: {e}"); }
        }
    }

    public void HandleLocal(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodName, out var f)) f(data.m_senderPeerID, new ZPackage(data.m_parameters));
            return;
        }
        var view = ZNetView.Find(data.m_targetZDO);
        if (view != null) view.HandleRoutedRPC(data);
    }
}

// Holds an object's ZDO and its RPCs.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static readonly Dictionary<ZDOID, ZNetView> s_views = new Dictionary<ZDOID, ZNetView>();

    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    // A view made while a world runs gets its own ZDO, owned by this process.
    public void Awake()
    {
        m_functions = new Dictionary<string, Action<long, ZPackage>>();
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_views[m_zdo.m_uid] = this;
    }

    // Owned objects move their ZDO along.
    public void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
    }

    public void OnDestroy()
    {
        if (m_zdo == null) return;
        if (Find(m_zdo.m_uid) == this) s_views.Remove(m_zdo.m_uid);
        if (m_zdo.IsOwner() || !m_zdo.HasOwner()) ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public static ZNetView Find(ZDOID id) => s_views.TryGetValue(id, out var view) && view != null ? view : null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, pkg) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, pkg.Read<T>());
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        m_functions[name] = (sender, pkg) => { var a = pkg.Read<T1>(); var b = pkg.Read<T2>(); f(sender, a, b); };
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) =>
        m_functions[name] = (sender, pkg) => { var a = pkg.Read<T1>(); var b = pkg.Read<T2>(); var c = pkg.Read<T3>(); var d = pkg.Read<T4>(); f(sender, a, b, c, d); };

    // To the owner of the object (everybody when it has none).
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodName, out var f)) f(data.m_senderPeerID, new ZPackage(data.m_parameters));
    }
}

// The start menu's connection-error panel (the rest of the menu is not stood in for).
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    public void Awake()
    {
        instance = this;
        if (m_connectionFailedPanel == null)
        {
            m_connectionFailedPanel = new GameObject("ConnectionFailed");
            m_connectionFailedPanel.transform.SetParent(transform, false);
            m_connectionFailedPanel.SetActive(false);
        }
        if (m_connectionFailedError == null)
        {
            var text = new GameObject("Error");
            text.transform.SetParent(m_connectionFailedPanel.transform, false);
            m_connectionFailedError = text.AddComponent<TextMeshProUGUI>();
        }
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        var status = statusOverride != ZNet.ConnectionStatus.None ? statusOverride : ZNet.GetConnectionStatus();
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = status switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "$error_incompatibleversion",
            ZNet.ConnectionStatus.ErrorConnectFailed => "$error_failedconnect",
            _ => "$error_disconnected",
        };
    }
}
