using UnityEngine;

namespace VikingQoL.Modules.Building
{
    internal static class BuildReach
    {
        // Every frame, set the local player's max build distance: the build camera's range while it is on,
        // otherwise the configured reach, never less than the player's own value.
        private static Player _player;
        private static float _vanilla = FallbackVanilla;

        private const float FallbackVanilla = 5f;

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Cleared so that the next local player, after a logout or world change, has its
                // own value read again.
                _player = null;
                return;
            }

            // Remember the player's own value the first time this player is seen.
            if (player != _player)
            {
                _player = player;
                _vanilla = player.m_maxPlaceDistance > 0f ? player.m_maxPlaceDistance : FallbackVanilla;
            }

            // With a player value of 5, the camera gives 25 + 5 = 30 m by default, and without it
            // the reach is max(5, 8) = 8 m.
            var value = BuildCamera.Active
                ? BuildingConfig.BuildCameraRange.Value + _vanilla    // the hammer reaches from the camera, through to the wall
                : BuildingConfig.BuildReachEnabled.Value
                    ? Mathf.Max(_vanilla, BuildingConfig.BuildReach.Value)
                    : _vanilla;

            if (!Mathf.Approximately(player.m_maxPlaceDistance, value))
            {
                player.m_maxPlaceDistance = value;
            }
        }
    }
}
