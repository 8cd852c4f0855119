using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map;

// Portal pins on the map: the server gathers the portals from the ZDO list
// and sends them to players with the mod.
[HarmonyPatch]
internal static class PortalPins
{
	internal const string RpcName = "VikingQoL_Portals";
	private const int Protocol = 1;
	private const float Interval = 10f;

	internal struct Info
	{
		public ZDOID Id;
		public Vector3 Pos;
		public string Tag;
		public bool Linked;
	}

	internal static List<Info> Latest { get; private set; } = [];

	private static float _next;
	private static bool _hasSent;
	private static uint _lastHash;
	private static byte[] _lastBytes;
	private static bool _failed;

	internal static void Init()
	{
		// Server side: gather again soon after the setting changes.
		MapConfig.PortalPinsEnabled.Changed += () => { _next = 0; };

		// Each accepted peer gets the current list straight away; the regular
		// 10 second tick covers changes.
		VersionCheck.PeerAccepted += SendTo;
	}

	// Server side: gathered only every 10 seconds and sent only when the list
	// has changed, so busy bases don't put traffic on the connection.
	internal static void ServerTick()
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

		var now = Time.unscaledTime;
		if (now < _next) return;
		_next = now + Interval;

		try
		{
			// Turned off, an empty list is still sent, so clients clear their portal pins.
			var list = MapConfig.PortalPinsEnabled.Value ? Collect() : [];
			var bytes = Serialize(list);
			var hash = Hash(bytes);
			// _hasSent makes the first gather send even if its hash happens to equal the default
			// _lastHash.
			if (_hasSent && hash == _lastHash) return;

			_hasSent = true;
			_lastHash = hash;
			_lastBytes = bytes;
			// A host that plays reads the list directly; nothing is sent to itself.
			if (!Plugin.IsHeadless) Latest = list;
			Broadcast(bytes);
			Log.Debug($"Portal list: {list.Count} portal(s).");
		}
		catch (Exception e)
		{
			// Warned once; later failures are silent.
			if (!_failed) Log.Warn($"Portal pins: couldn't read the portal list ({e.Message}).");
			_failed = true;
		}
	}

	private static List<Info> Collect()
	{
		var list = new List<Info>();
		foreach (var zdo in ZDOMan.instance.GetPortalList())
			list.Add(new Info
			{
				Id = zdo.m_uid,
				Pos = zdo.GetPosition(),
				Tag = zdo.GetString(ZDOVars.s_tag),
				// Linked when it has a portal connection.
				Linked = !zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()
			});

		// Sorted by id so the same portals always give the same bytes and the same hash, whatever
		// order the ZDO list returns.
		list.Sort((a, b) => a.Id.CompareTo(b.Id));
		return list;
	}

	private static byte[] Serialize(List<Info> list)
	{
		var pkg = new ZPackage();
		pkg.Write(Protocol);
		pkg.Write(list.Count);
		foreach (var info in list)
		{
			pkg.Write(info.Id);
			pkg.Write(info.Pos);
			pkg.Write(info.Tag ?? "");
			pkg.Write(info.Linked);
		}
		return pkg.GetArray();
	}

	private static uint Hash(byte[] bytes)
	{
		// 32-bit FNV-1a with its standard offset basis and prime; the multiply wraps modulo 2^32.
		// It only detects change: a collision would skip one send until the list changes again.
		var h = 2166136261u;
		foreach (var b in bytes)
			h = (h ^ b) * 16777619u;
		return h;
	}

	private static void Broadcast(byte[] bytes)
	{
		foreach (var peer in ZNet.instance.GetPeers())
			if (peer.m_rpc != null && VersionCheck.HasMod(peer.m_rpc))
				peer.m_rpc.Invoke(RpcName, new ZPackage(bytes));
	}

	private static void SendTo(ZRpc rpc)
	{
		// A rejoining peer gets the current list straight away, not at the next
		// 10 second tick.
		if (_lastBytes != null) rpc.Invoke(RpcName, new ZPackage(_lastBytes));
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPrefix]
	private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
	{
		// Only clients receive the list; the server sends it.
		if (!__instance.IsServer())
			peer.m_rpc.Register<ZPackage>(RpcName, RPC_Portals);
	}

	private static void RPC_Portals(ZRpc rpc, ZPackage pkg)
	{
		if (pkg.ReadInt() != Protocol) return;

		var count = pkg.ReadInt();
		var list = new List<Info>(count);
		for (var i = 0; i < count; i++)
			list.Add(new Info
			{
				Id = pkg.ReadZDOID(),
				Pos = pkg.ReadVector3(),
				Tag = pkg.ReadString(),
				Linked = pkg.ReadBool()
			});

		Latest = list;
	}

	// Back to the menu: this instance serves the next world too.
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy)), HarmonyPostfix]
	private static void ZNetDestroyed()
	{
		Latest = [];
		// Cleared so the first gather in the next world is always sent.
		_hasSent = false;
		_lastBytes = null;
		_next = 0;
	}
}

// Client side: keeps pins synced to Latest, filtered by the three config options.
internal static class PortalPinsClient
{
	private const float TickSeconds = 1f;

	/// <summary>
	/// Our pins by portal id, with the label each was made with.
	/// </summary>
	private readonly static Dictionary<ZDOID, Entry> Pins = [];

	private sealed class Entry
	{
		public Minimap.PinData Pin;
		public string Name;
	}

	private static Minimap _map;
	private static Minimap.PinType? _type;
	private static float _next;

	// The session's over: the entries' pins belong to the destroyed instance.
	internal static void Forget()
	{
		Pins.Clear();
		_map = null;
		_type = null;
	}

	internal static void Tick()
	{
		var now = Time.unscaledTime;
		if (now < _next) return;
		_next = now + TickSeconds;

		var map = Minimap.instance;
		// Menu, loading: no map (RPCs can still arrive).
		if (map == null)
		{
			Forget();
			return;
		}

		// Before the character is loaded: leave _map alone, so the next real
		// tick can tell the map was recreated.
		if (Player.m_localPlayer == null) return;

		// A new instance on the next load: every pin still here belongs to the
		// destroyed one and isn't in Pins any more.
		if (map != _map)
		{
			Forget();
			_map = map;
		}

		var type = PortalType(map);
		var showing = MapConfig.PortalPinsEnabled.Value
			&& MapConfig.ShowPortalPins.Value
			&& map.m_visibleIconTypes[(int)type];
		if (!showing)
		{
			RemoveAll(map);
			return;
		}

		var onlyExplored = MapConfig.PortalPinsOnlyExplored.Value;
		var wanted = new Dictionary<ZDOID, (Vector3 pos, string name)>();
		foreach (var info in PortalPins.Latest)
			if (!onlyExplored || map.IsExplored(info.Pos))
				wanted[info.Id] = (info.Pos, NameOf(info));

		foreach (var id in Pins.Keys.ToList())
			if (!wanted.TryGetValue(id, out var want) || want.name != Pins[id].Name)
			{
				map.RemovePin(Pins[id].Pin);
				Pins.Remove(id);
			}

		foreach (var (id, want) in wanted)
			if (!Pins.ContainsKey(id))
				Pins[id] = new Entry { Pin = map.AddPin(want.pos, type, want.name, save: false, isChecked: false), Name = want.name };
	}

	private static string NameOf(PortalPins.Info portal)
		=> (string.IsNullOrEmpty(portal.Tag) ? "(no name)" : portal.Tag) + (portal.Linked ? "" : " (unlinked)");

	private static void RemoveAll(Minimap map)
	{
		foreach (var entry in Pins.Values)
			map.RemovePin(entry.Pin);
		Pins.Clear();
	}

	// The map's icon type whose sprite is named like a portal, else Icon4.
	// Chosen once, and logged with all the map's icons.
	private static Minimap.PinType PortalType(Minimap map)
	{
		// Chosen once per map instance; Forget clears it.
		if (_type.HasValue) return _type.Value;

		var listed = new List<string>();
		Minimap.PinType? hit = null;
		foreach (var sprite in map.m_icons)
		{
			var sprName = sprite.m_icon != null ? sprite.m_icon.name : "none";
			listed.Add($"{sprite.m_name}={sprName}");
			// The first icon whose sprite name contains portal wins.
			if (!hit.HasValue && sprName.IndexOf("portal", StringComparison.OrdinalIgnoreCase) >= 0)
				hit = sprite.m_name;
		}

		_type = hit ?? Minimap.PinType.Icon4;
		Log.Info($"Portal pin icon: {_type} ({(hit.HasValue ? "found by sprite name" : "default, no sprite named portal")}). Map icons: {String.Join(", ", listed)}");
		return _type.Value;
	}
}
