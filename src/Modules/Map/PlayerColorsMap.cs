using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map;

// Players on the map in their chosen colour. The pin is recoloured whenever
// Minimap updates the player pins, and our own marker uses the same colour
// as the bars.
[HarmonyPatch]
internal static class PlayerColorsMap
{
	/// <summary>
	/// The pins tinted on the previous call, checked and then rebuilt each time.
	/// </summary>
	private readonly static List<Minimap.PinData> Tinted = [];

	private static Color _ownApplied = Color.white;
	private static Image _small, _large;
	private static bool _matchLogged;
	private static float _nextOwn;

	internal static void Forget()
	{
		Tinted.Clear();
		_small = _large = null;
		_ownApplied = Color.white;
	}

	// Everyone on the server's player list, with their chosen colour if they
	// have one.
	[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePlayerPins)), HarmonyPostfix]
	private static void UpdatePlayerPins(Minimap __instance)
	{
		var pins = __instance.m_playerPins;
		var players = __instance.m_tempPlayerInfo;
		var refresh = false;

		// First the pins we tinted last time: any that has gone, or the system has
		// turned off, is put back in the shared colour so the next player who
		// takes the same pin doesn't get stuck with these colours.
		foreach (var pin in Tinted)
			if (!pins.Contains(pin) || !PlayerColors.Active)
				refresh |= MapPinColors.Remove(pin);
		Tinted.Clear();
		if (refresh) __instance.m_pinUpdateRequired = true;

		if (!PlayerColors.Active) return;

		// Pins and players are paired by index, stopping at the shorter list.
		for (var i = 0; i < pins.Count && i < players.Count; i++)
		{
			// Looked up by character owner id, with the name as fallback in TryGet.
			var id = players[i].m_characterID.UserID;
			if (!PlayerColors.TryGet(id, players[i].m_name, out var color))
			{
				// No colour for this one: put the pin back in the shared colour,
				// as we found it.
				if (MapPinColors.Remove(pins[i])) __instance.m_pinUpdateRequired = true;
				continue;
			}

			if (MapPinColors.Set(pins[i], color)) __instance.m_pinUpdateRequired = true;
			Tinted.Add(pins[i]);

			// Logged once per run: Forget doesn't reset this.
			if (!_matchLogged)
			{
				_matchLogged = true;
				Log.Info($"Player colors: {players[i].m_name} (character owner id {id}) has a color.");
			}
		}
	}

	// Our own marker, in our colour, checked a few times a second.
	[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePlayerMarker)), HarmonyPostfix]
	private static void UpdatePlayerMarker(Minimap __instance)
	{
		if (Time.unscaledTime < _nextOwn) return;
		// Checked every 0.25 s.
		_nextOwn = Time.unscaledTime + 0.25f;

		// Find the small and large marker images once.
		if (_small == null)
			_small = __instance.m_smallMarker ? __instance.m_smallMarker.GetComponentInChildren<Image>(true) : null;
		if (_large == null)
			_large = __instance.m_largeMarker ? __instance.m_largeMarker.GetComponentInChildren<Image>(true) : null;

		// White when the system is off, which restores the marker.
		var own = PlayerColors.Active ? PlayerColors.Mine() : Color.white;
		// Images are only written when the colour changes; Forget resets this so new images get
		// coloured.
		if (own == _ownApplied) return;
		_ownApplied = own;

		if (_small != null) _small.color = own;
		if (_large != null) _large.color = own;
	}
}
