using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map;

// Colours player markers per player. The server gathers colours from players
// running the mod and sends the whole set to them; without the mod there's no colour.
[HarmonyPatch]
internal static class PlayerColors
{
	private const string RpcColor = "VikingQoL_Color";
	private const string RpcColors = "VikingQoL_Colors";
	/// <summary>
	/// Written first in every packet; a receiver ignores packets with any other number.
	/// </summary>
	private const int Protocol = 1;

	internal sealed class Entry
	{
		public string Name;
		public Color Color;
	}

	private readonly static Dictionary<long, Entry> Table = new();
	private static string _lastSent;
	private static bool _badColorLogged;
	private static float _next;

	internal static bool Active => MapConfig.PlayerColorsEnabled.Value && MapConfig.ShowPlayerColors.Value;
	internal static string NameList => Core.Palette.NameList;

	internal static void Init()
	{
		// Re-announce our colour to peers that connect while we're in a world.
		VersionCheck.PeerAccepted += SendTo;
	}

	// Colour #RRGGBB, or a name from the palette.
	internal static bool TryParse(string text, out Color color)
	{
		color = Color.white;
		text = text?.Trim() ?? "";
		if (Palette.TryGet(text, out _, out color))
			return true;

		// The # is optional, and exactly six hex digits are required, so #RGB or #RRGGBBAA forms
		// are turned down before TryParseHtmlString sees them.
		var hex = text.TrimStart('#');
		return hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out color);
	}

	internal static bool IsAuto(string text) => String.Equals(text?.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

	// One of the palette's "auto" colours, chosen from the hash.
	internal static Color AutoColor(string playerName)
		=> Palette.Entries[((playerName ?? "").GetStableHashCode() & Int32.MaxValue) % Palette.Entries.Length].Item2;

	internal static string PlayerName()
	{
		var profile = Game.instance != null ? Game.instance.GetPlayerProfile()?.GetName() : null;
		// The profile name first; the character's name only when that is empty.
		return String.IsNullOrEmpty(profile) && Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : profile ?? "";
	}

	// The colour this player really uses: a valid configured colour, or the
	// "auto" colour from the player's name. An unusable setting falls back here
	// as well, once logged, so the bars and the map marker never disagree.
	internal static Color Mine()
	{
		var setting = MapConfig.MyColor.Value;
		if (!IsAuto(setting))
		{
			if (TryParse(setting, out var colour))
				return colour;
			if (!_badColorLogged) Log.Warn($"MyColor '{setting}' isn't a color name or #RRGGBB: using auto.");
			_badColorLogged = true;
		}
		else
			_badColorLogged = false;

		return AutoColor(PlayerName());
	}

	private static string ToHex(Color color) => Core.Palette.ToHex(color);

	// A player's colour by id, or else by name.
	internal static bool TryGet(long uid, string name, out Color color)
	{
		if (Table.TryGetValue(uid, out var entry)) { color = entry.Color; return true; }
		// Fallback by name when the id is unknown; with duplicate names the first found wins.
		foreach (var e in Table.Values)
			if (e.Name == name) { color = e.Color; return true; }
		color = Color.white;
		return false;
	}

	internal static void Tick()
	{
		var now = Time.unscaledTime;
		if (now < _next || ZNet.instance == null) return;
		_next = now + 1f;

		try
		{
			if (ZNet.instance.IsServer()) ServerTick();
			else ClientTick();
		}
		catch (Exception e) { Log.Warn($"Player colors: {e.Message}"); }
	}

	// Send our colour once VersionCheck has confirmed the server mod, then again
	// if it changes (the player edits the config).
	private static void ClientTick()
	{
		if (VersionCheck.ServerVersion == null || !Player.m_localPlayer) return;

		var hex = ToHex(Mine());
		// Sends only on change; _lastSent is cleared on a new connection and on ZNet teardown to
		// force a resend.
		if (hex == _lastSent) return;

		ZNet.instance.GetServerRPC()?.Invoke(RpcColor, hex);
		_lastSent = hex;
	}

	// Keep our own colour current in the table, and drop anyone who has gone.
	private static void ServerTick()
	{
		var changed = false;
		// A headless server has no colour of its own; a host playing on it isn't a peer, so its
		// colour goes into the table here.
		if (!Plugin.IsHeadless && Player.m_localPlayer)
		{
			var mine = Mine();
			var uid = ZNet.GetUID();
			if (!Table.TryGetValue(uid, out var entry) || entry.Color != mine || entry.Name != PlayerName())
			{
				Table[uid] = new Entry { Name = PlayerName(), Color = mine };
				changed = true;
			}
		}

		// Our own id counts as present, so the host's entry is never dropped.
		var present = new HashSet<long>(ZNet.instance.GetPeers().Select(p => p.m_uid)) { ZNet.GetUID() };
		// Copied to a list first, since entries are removed while going through them.
		foreach (var uid in Table.Keys.Where(id => !present.Contains(id)).ToList())
		{
			Table.Remove(uid);
			changed = true;
		}

		if (changed) Broadcast();
	}

	// The server hears a colour from each peer with the mod, keyed by who they are.
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPrefix]
	private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
	{
		if (__instance.IsServer())
		{
			peer.m_rpc.Register<string>(RpcColor, RPC_Color);
			return;
		}

		// A new server gets a fresh colour call from us.
		_lastSent = null;
		peer.m_rpc.Register<ZPackage>(RpcColors, RPC_Colors);
	}

	private static void RPC_Color(ZRpc rpc, string hex)
	{
		var peer = ZNet.instance.GetPeer(rpc);
		// Colours from peers without the mod, or that don't parse, are dropped; entries are keyed
		// by the peer's id.
		if (peer == null || !VersionCheck.HasMod(rpc) || !TryParse(hex, out var color)) return;

		Table[peer.m_uid] = new Entry { Name = peer.m_playerName, Color = color };
		Log.Debug($"Color {hex} from {peer.m_playerName}: peer id {peer.m_uid}, character owner id {peer.m_characterID.UserID}.");
		Broadcast();
	}

	private static ZPackage BuildPackage()
	{
		var pkg = new ZPackage();
		pkg.Write(Protocol);
		pkg.Write(Table.Count);
		foreach (var (uid, entry) in Table)
		{
			pkg.Write(uid);
			pkg.Write(entry.Name ?? "");
			pkg.Write(ToHex(entry.Color));
		}
		return pkg;
	}

	private static void Broadcast()
	{
		// Serialised once; each peer gets its own package over the same bytes.
		var bytes = BuildPackage().GetArray();
		foreach (var peer in ZNet.instance.GetPeers())
			if (peer.m_rpc != null && VersionCheck.HasMod(peer.m_rpc))
				peer.m_rpc.Invoke(RpcColors, new ZPackage(bytes));
	}

	private static void SendTo(ZRpc rpc)
	{
		// Nothing is sent while the table is empty.
		if (Table.Count > 0) rpc.Invoke(RpcColors, BuildPackage());
	}

	private static void RPC_Colors(ZRpc rpc, ZPackage pkg)
	{
		if (pkg.ReadInt() != Protocol) return;

		var count = pkg.ReadInt();
		// Each packet carries the whole set, so the table is replaced: anyone the server dropped
		// disappears here too. Entries whose colour doesn't parse are skipped.
		Table.Clear();
		for (var i = 0; i < count; i++)
		{
			var uid = pkg.ReadLong();
			var name = pkg.ReadString();
			if (TryParse(pkg.ReadString(), out var color))
				Table[uid] = new Entry { Name = name, Color = color };
		}
	}

	// The session's over: this instance serves the next world too.
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy)), HarmonyPostfix]
	private static void ZNetDestroyed()
	{
		Table.Clear();
		_lastSent = null;
		_next = 0;
	}
}
