using System;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Building;

// A free camera while building: the player freezes and the camera looks
// around on its own. Only while you could build anyway, and only near a
// workbench when the setting requires one.
[HarmonyPatch]
internal static class BuildCamera
{
	/// <summary>
	/// Set only by TryEnter and Exit, and cleared without a message when the local player instance
	/// changes.
	/// </summary>
	internal static bool Active { get; private set; }

	private static Player _player;
	private static Vector3 _pos;
	private static float _yaw, _pitch;
	private static Vector3 _startPlayerPos;
	private static float _nextAreaCheck;

	// The player can't move more than this, beyond noise: anything else moved
	// them, and the camera ends.
	private const float MaxPlayerDrift = 2f;

	// The camera mustn't go below the ground, with a little clearance so it
	// doesn't sit in the terrain.
	private const float GroundClearance = 0.3f;
	private const float AreaCheckSeconds = 1f;

	internal static void Tick()
	{
		var player = Player.m_localPlayer;
		if (player != _player)
		{
			// A new player instance: the mode belonged to the one it was turned on on.
			_player = player;
			Active = false;
		}
		if (player == null) return;

		// Stop checks come before the key, so on a frame where the mode ends the key press is not
		// also read as a toggle back on.
		if (Active && ShouldStop(player, out var message)) { Exit(player, message); return; }

		// Not while chat, inventory or a menu has input, so typing the key's letter doesn't toggle
		// the camera.
		if (BuildingConfig.BuildCameraKey.Value.IsDown()
			&& !UiBlocksInput(player))
		{
			if (Active) Exit(player, null);
			else TryEnter(player);
		}
	}

	private static void TryEnter(Player player)
	{
		var reason = CannotStart(player);
		if (reason != null) { player.Message(MessageHud.MessageType.Center, reason); return; }

		var gameCamera = GameCamera.instance != null ? GameCamera.instance.transform : null;
		if (gameCamera == null) return; // game still loading: the key press is just dropped

		_pos = gameCamera.position;
		_yaw = gameCamera.eulerAngles.y;
		// eulerAngles.x runs 0..360; DeltaAngle maps it to -180..180 (350 becomes -10), then it is
		// clamped to the same ±89 that Look keeps, so the view never flips over the top.
		_pitch = Mathf.Clamp(Mathf.DeltaAngle(0, gameCamera.eulerAngles.x), -89, 89);
		_startPlayerPos = player.transform.position;
		_nextAreaCheck = Time.unscaledTime + AreaCheckSeconds;
		Active = true;
		Log.Debug("Build camera on.");
		player.Message(MessageHud.MessageType.Center,
			$"Build camera: WASD move · Space/Ctrl up/down · {BuildingConfig.BuildCameraKey.Value} exit");
	}

	// What's wrong with starting, or null if nothing. The build camera only
	// makes sense while building: in place mode, standing, not on a ship, not
	// while an enemy is after you, and near a workbench when that's required.
	private static string CannotStart(Player player)
	{
		if (!BuildingConfig.BuildCameraEnabled.Value) return "The build camera is turned off on this server.";
		if (!player.InPlaceMode()) return "Build camera: take out the hammer first.";
		if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return "Build camera: not right now.";
		if (player.IsAttached() || player.IsSitting()) return "Build camera: stand up first.";
		if (player.GetStandingOnShip() != null || player.GetControlledShip() != null || player.IsAttachedToShip())
			return "The build camera doesn't work on a ship.";
		if (player.IsTargeted()) return "Build camera: not while an enemy is after you.";
		if (!WorkbenchOk(player)) return "Build camera needs a workbench nearby.";
		return null;
	}

	// Why to stop: the game took the state away (death, cutscene, sitting,
	// hammer away), the feature was turned off, the player was moved, or they
	// left the workbench area. Checked once a second for the last.
	private static bool ShouldStop(Player player, out string message)
	{
		message = null;
		if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return true;
		if (!BuildingConfig.BuildCameraEnabled.Value) { message = "The build camera is turned off on this server."; return true; }
		if (!player.InPlaceMode() || player.IsAttached() || player.IsSitting()) { message = "Build camera off."; return true; }
		// Measured in 3D from where the player stood on entering, not from the previous frame.
		if (Vector3.Distance(player.transform.position, _startPlayerPos) > MaxPlayerDrift) { message = "Build camera off: you were moved."; return true; }
		// The workbench scan walks every station, so it runs once a second rather than every
		// frame.
		if (Time.unscaledTime >= _nextAreaCheck)
		{
			_nextAreaCheck = Time.unscaledTime + AreaCheckSeconds;
			if (!WorkbenchOk(player)) { message = "Build camera off: no workbench nearby."; return true; }
		}
		return false;
	}

	private static void Exit(Player player, string message)
	{
		Active = false;
		Log.Debug("Build camera off.");
		if (message != null) player.Message(MessageHud.MessageType.Center, message);
	}

	// A workbench of any level within its build range, unless not required.
	private static bool WorkbenchOk(Player player)
	{
		return !BuildingConfig.BuildCameraRequireWorkbench.Value || InStationArea(player.transform.position);
	}

	// The world key that removes the workbench requirement, or within a
	// crafting station's build range, measured flat.
	private static bool InStationArea(Vector3 point)
	{
		if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;
		foreach (var station in CraftingStation.m_allStations)
		{
			if (station == null) continue;
			var center = station.transform.position;
			// point is a copy, so overwriting y only flattens the test: height difference to the
			// station is ignored.
			point.y = center.y;
			if (Vector3.Distance(center, point) < station.GetStationBuildRange()) return true;
		}
		return false;
	}

	// Chat, inventory, map, the piece menus, radials: anything open that
	// shouldn't also get the next frame's mouse look.
	private static bool UiBlocksInput(Player player)
	{
		return !player.TakeInput() || Hud.IsPieceSelectionVisible() || Hud.InRadial();
	}

	// After the game's camera update: look and move our camera, keep it in
	// range, and put the game's camera there.
	[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera)), HarmonyPostfix]
	private static void UpdateCamera(GameCamera __instance, float dt)
	{
		var player = Player.m_localPlayer;
		if (!Active || player == null) return;

		if (!UiBlocksInput(player))
		{
			Look();
			// Frame time capped at 0.1 s, so a hitch of 0.5 s moves the camera as far as 0.1 s
			// would, not five times that.
			Move(Mathf.Min(dt, 0.1f));
		}
		// Runs even when UI blocks input, so a lowered range setting pulls the camera in at once.
		Clamp(player);

		var t = __instance.transform;
		t.position = _pos;
		t.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
		// Keep the near clip plane at its minimum.
		if (__instance.m_camera.nearClipPlane != __instance.m_nearClipPlaneMin)
			__instance.m_camera.nearClipPlane = __instance.m_nearClipPlaneMin;
	}

	private static void Look()
	{
		// No mouse: nothing to read.
		if (!ZInput.IsMouseActive()) return;

		var delta = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive() ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens);
		if (PlayerController.m_invertMouse) delta.y = -delta.y;
		_yaw += delta.x;
		_pitch = Mathf.Clamp(_pitch - delta.y, -89, 89);
	}

	private static void Move(float dt)
	{
		var keys = Vector3.zero;
		if (ZInput.GetButton("Forward")) keys.z += 1;
		if (ZInput.GetButton("Backward")) keys.z -= 1;
		if (ZInput.GetButton("Left")) keys.x -= 1;
		if (ZInput.GetButton("Right")) keys.x += 1;

		// Only yaw turns the WASD keys, so forward stays level whatever the pitch; height changes
		// come only from Jump and Crouch.
		var dir = Quaternion.Euler(0, _yaw, 0) * keys;
		if (ZInput.GetButton("Jump")) dir.y += 1; // Space
		if (ZInput.GetButton("Crouch")) dir.y -= 1; // LeftControl

		// Only above length 1: forward+right+up (length about 1.73) moves at the set speed, while
		// a single key is left as it is.
		if (dir.sqrMagnitude > 1) dir.Normalize();
		_pos += dir * (BuildingConfig.BuildCameraSpeed.Value * dt);
	}

	private static void Clamp(Player player)
	{
		var target = player.m_eye.position;
		var offset = _pos - target;
		var range = BuildingConfig.BuildCameraRange.Value;
		// Kept inside a sphere round the eye: with range 20 and the camera 30 away, it is pulled
		// back to 20 along the same direction.
		if (offset.sqrMagnitude > range * range) _pos = target + offset.normalized * range;

		// No ground found: the camera keeps its height, only the sphere above
		// still applies.
		if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(_pos, out var ground))
		{
			// Applied after the sphere, so the ground wins when both limits disagree.
			_pos.y = Mathf.Max(_pos.y, ground + GroundClearance);
		}
	}

	// The player is frozen while the camera is on: no movement input.
	[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate)), HarmonyPrefix]
	private static bool FreezeControls(PlayerController __instance)
	{
		// Only the local player's controller is stopped; any other passes through to the game.
		if (!Active || __instance.m_character != Player.m_localPlayer) return true;

		// The input delay timer keeps running while the controller is skipped.
		PlayerController.takeInputDelay = Mathf.Max(0, PlayerController.takeInputDelay - Time.deltaTime);
		// Zeroed controls so the character doesn't keep running on the last input while the game's
		// update is skipped.
		__instance.m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
		// false skips the game's FixedUpdate.
		return false;
	}

	[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.LateUpdate)), HarmonyPrefix]
	private static bool FreezeLook(PlayerController __instance)
	{
		if (!Active || __instance.m_character != Player.m_localPlayer) return true;

		// Zero look, so the character doesn't turn with the mouse that now steers the camera.
		__instance.m_character.SetMouseLook(Vector2.zero);
		return false;
	}

	[HarmonyPatch(typeof(Player), nameof(Player.Interact)), HarmonyPrefix]
	private static bool NoInteract(Player __instance) => !Active || __instance != Player.m_localPlayer;

	// Being hit ends the build camera.
	[HarmonyPatch(typeof(Player), nameof(Player.OnDamaged)), HarmonyPostfix]
	private static void Damaged(Player __instance)
	{
		if (Active && __instance == Player.m_localPlayer)
			Exit(__instance, "Build camera off: you were hit.");
	}
}
