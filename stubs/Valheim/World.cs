// Plain stand-in for Valheim: world state (ZDO, ZDOID, ZDOMan, Game, PlayerProfile, ZoneSystem, WorldGenerator, EnvMan, Utils, Localization, Vector2i).
//
// Host API: after ZNet.StartServer/StartClient (Net.cs), Game.Start(playerName) makes the world objects
// (Game, ZoneSystem, EnvMan, ObjectDB unless one exists, WorldGenerator); game.SpawnPlayer(pos) makes the
// local player (Characters.cs). Destroying Game.instance.gameObject ends them.
// Game.instance.SavePlayerProfile(true) keeps the local character (Player.Save) in the profile; the next
// SpawnPlayer loads it back (leaving and joining again).
//
// ZDO.Serialize (the "ZDOData" body after the id): long owner, int prefab, Vector3 position,
//   int count, then per value int hash, byte type (0 int, 1 float, 2 long, 3 string, 4 Vector3, 5 byte[], 6 ZDOID),
//   the value; int count, then per connection int type, ZDOID target.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 chars: the same for every run and every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This is not the game's string hash, so a hash made here will not match a key hash
            // saved by the game. A null string hashes as the empty string here, where the game's
            // hash throws on null.
            uint hash = 2166136261;
            foreach (char c in str ?? "") hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public readonly long m_userID;
    public readonly uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0 && m_id == 0;
    public int CompareTo(ZDOID other) => m_userID != other.m_userID ? m_userID.CompareTo(other.m_userID) : m_id.CompareTo(other.m_id);
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(m_userID, m_id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{m_userID}:{m_id}";
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
}

// An object's networked state: values by the hash of their key.
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public bool m_valid = true;
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0 && m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0;
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    public void SetValue(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out var old) && Same(old, value)) return;
        m_values[hash] = value;
        DataRevision++;
    }

    public static bool Same(object a, object b) =>
        a is byte[] x && b is byte[] y ? x.SequenceEqual(y) : Equals(a, b);

    public T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value, bool okForNotOwner = false) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, string value) => SetValue(hash, value ?? "");
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0); // stored as an int, as the game does
    public void Set(int hash, byte[] value) => SetValue(hash, value);

    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is int i ? i != 0 : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public float GetFloat(string key, float defaultValue) => GetFloat(key.GetStableHashCode(), defaultValue);
    public long GetLong(string key, long defaultValue) => GetLong(key.GetStableHashCode(), defaultValue);
    public string GetString(string key, string defaultValue) => GetString(key.GetStableHashCode(), defaultValue);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        DataRevision++;
    }

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int v: pkg.Write((byte)0); pkg.Write(v); break;
                case float v: pkg.Write((byte)1); pkg.Write(v); break;
                case long v: pkg.Write((byte)2); pkg.Write(v); break;
                case string v: pkg.Write((byte)3); pkg.Write(v); break;
                case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break;
                case byte[] v: pkg.Write((byte)5); pkg.Write(v); break;
                case ZDOID v: pkg.Write((byte)6); pkg.Write(v); break;
            }
        }
        pkg.Write(m_connections.Count);
        foreach (var kv in m_connections)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value);
        }
    }

    // Takes over the sender's copy.
    public void Deserialize(ZPackage pkg)
    {
        SetOwner(pkg.ReadLong());
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int hash = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: m_values[hash] = pkg.ReadInt(); break;
                case 1: m_values[hash] = pkg.ReadSingle(); break;
                case 2: m_values[hash] = pkg.ReadLong(); break;
                case 3: m_values[hash] = pkg.ReadString(); break;
                case 4: m_values[hash] = pkg.ReadVector3(); break;
                case 5: m_values[hash] = pkg.ReadByteArray(); break;
                case 6: m_values[hash] = pkg.ReadZDOID(); break;
            }
        }
        m_connections.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_connections[(ZDOExtraData.ConnectionType)pkg.ReadInt()] = pkg.ReadZDOID();
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static readonly string[] s_portalPrefabs = { "portal_wood", "portal_stone", "portal" };

    public long m_sessionID;
    public uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }


    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position) { m_owner = m_sessionID, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    public List<ZDO> GetPortalList()
    {
        var hashes = s_portalPrefabs.Select(p => p.GetStableHashCode()).ToHashSet();
        return m_objectsByID.Values.Where(z => hashes.Contains(z.m_prefab)).ToList();
    }

    // Sends the ZDO as it is now to one peer ("ZDOData").
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        var peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerID) : null;
        var zdo = GetZDO(id);
        if (peer?.m_rpc == null || zdo == null) return;
        var pkg = new ZPackage();
        pkg.Write(id);
        zdo.Serialize(pkg);
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var id = pkg.ReadZDOID();
        var zdo = GetZDO(id);
        if (zdo == null) m_objectsByID[id] = zdo = new ZDO(id, Vector3.zero);
        zdo.Deserialize(pkg);
    }
}

public class PlayerProfile
{
    public string m_playerName;
    public long m_playerID;

    public PlayerProfile(string playerName, long playerID = 0)
    {
        m_playerName = playerName;
        // With no ID given, the ID is derived from the name's hash, so the same name always gets
        // the same ID. The game gives a new profile a generated unique ID instead.
        m_playerID = playerID != 0 ? playerID : 100000L + (playerName.GetStableHashCode() & 0x7fffffff);
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    // The character between sessions: what Player.Save wrote when the player left.
    public byte[] m_playerData;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile("Viking");

    public static Game Start(string playerName = "Viking")
    {
        var go = new GameObject("_GameMain");
        go.SetActive(false);
        var game = go.AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(playerName);
        go.AddComponent<ZoneSystem>();
        go.AddComponent<EnvMan>();
        if (ObjectDB.instance == null) go.AddComponent<ObjectDB>();
        new WorldGenerator();
        go.SetActive(true);
        return game;
    }

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        WorldGenerator.instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Leaving the world saves the character into the profile.
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        // The character is only kept in memory in this stub, and setLogoutPoint is ignored. The
        // game's SavePlayerProfile writes the profile to storage and sets the logout point when
        // asked.
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
    }

    // The local player at pos, with its controller and the camera; it becomes Player.m_localPlayer.
    public Player SpawnPlayer(Vector3 pos)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        player.m_playerName = m_playerProfile.GetName();
        player.m_playerID = m_playerProfile.GetPlayerID();
        go.SetActive(true);
        m_playerProfile.LoadPlayerData(player);
        player.SetLocalPlayer();
        if (GameCamera.instance == null) new GameObject("GameCamera").AddComponent<GameCamera>();
        return player;
    }
}

public enum GlobalKeys { NoCraftCost, NoBuildCost, NoWorkbench, PlayerDamage, Fire }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -5f;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return WorldGenerator.instance != null;
    }
}

// A flat world: the ground is at m_groundHeight everywhere.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_groundHeight;

    public WorldGenerator() => instance = this;

    public float GetHeight(float x, float z) => m_groundHeight;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public int GetDay() => (int)(Now() / m_dayLengthSec);
}

public static class Utils
{
    // "Wood(Clone)" and "Wood (1)" are both "Wood".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.m_camera : null;

    // A pinhole projection with a 60 degree vertical view, in pixels; z is the depth in front of the camera.
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point)
    {
        Transform t = camera.transform;
        Vector3 d = point - t.position;
        Vector3 forward = t.forward, right = t.right, up = Vector3.Cross(forward, right);
        float z = Vector3.Dot(d, forward);
        // The view angle is fixed here and the camera's own field of view is never read. The game
        // projects through Unity's camera projection, which follows that camera's field of view.
        float scale = z > 0.0001f ? Screen.height / 2f * 1.7320508f / z : 0f;
        return new Vector3(Screen.width / 2f + Vector3.Dot(d, right) * scale, Screen.height / 2f + Vector3.Dot(d, up) * scale, z);
    }
}

// Translates "$token"s found in a text; unknown tokens stay as they are.
public class Localization
{
    public static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    public static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public Localization()
    {
        foreach (var item in ObjectDB.s_itemTable) m_words[item.Token.Substring(1)] = item.English;
        foreach (var piece in ObjectDB.s_pieceTable) m_words[piece.Token.Substring(1)] = piece.English;
        m_words["ammo_arrows"] = "Arrows";
        m_words["inventory_full"] = "Inventory full";
        m_words["msg_added"] = "Added";
        m_words["msg_stackall"] = "Stacked";
        m_words["msg_stackall_none"] = "Nothing to stack";
        m_words["msg_donthaveany"] = "You don't have any";
        m_words["msg_outof"] = "Out of";
        // The controls page's labels (Settings prefab).
        foreach (var (key, word) in new[] { ("move_forward", "Move forward"), ("move_back", "Move back"), ("move_left", "Move left"),
            ("move_right", "Move right"), ("jump", "Jump"), ("crouch", "Crouch"), ("use", "Use"), ("inventory", "Inventory"), ("map", "Map") })
            m_words["settings_" + key] = word;
    }


    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }
}
