using System.Collections.Generic;
using UnityEngine;

namespace VikingQoL.Modules.Map
{
    // Creatures near the player as dots on the map: monsters red, animals yellow, tamed green.
    // Each dot is an unsaved game pin in our colour, so the map itself places and draws it.
    internal static class EnemyMarkers
    {
        private const float TickSeconds = 0.25f;
        // The other players' icon: a creature reads as a marker, not as a pin someone put down.
        private const Minimap.PinType DotType = Minimap.PinType.Player;

        private static readonly Color Monster = new Color(1f, 0.25f, 0.2f);
        private static readonly Color Animal = new Color(1f, 0.85f, 0.2f);
        private static readonly Color Tamed = new Color(0.3f, 0.9f, 0.3f);

        private static readonly Dictionary<Character, Minimap.PinData> Dots = new Dictionary<Character, Minimap.PinData>();

        private static Minimap _map;
        private static float _next;

        // The map is gone: the dots belonged to it.
        private static void Forget()
        {
            // Pins are not removed here; they belonged to the map that is gone.
            Dots.Clear();
            _map = null;
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _next)
                return;
            // At most four updates a second, so dots trail moving creatures by up to 0.25 s.
            _next = now + TickSeconds;

            Minimap map = Minimap.instance;
            if (map == null)
            {
                Forget();
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            if (map != _map)
            {
                Forget();
                _map = map;
            }

            // The minimap is hidden while the big map is open, so there they show only when asked.
            var wanted = new Dictionary<Character, Color>();
            if (MapConfig.AllowEnemyMarkers.Value && (map.m_mode != Minimap.MapMode.Large || MapConfig.EnemyMarkersOnLargeMap.Value))
            {
                // The chosen range never exceeds the configured maximum.
                float range = Mathf.Min(MapConfig.EnemyMarkerRange.Value, MapConfig.EnemyMarkerMaxRange.Value);
                // Distance is horizontal, so creatures far above or below still count.
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && !c.IsPlayer() && !c.IsDead() && TryGetColor(c, out Color color)
                        && Utils.DistanceXZ(c.transform.position, player.transform.position) <= range)
                        wanted[c] = color;
            }

            // This removes dots for creatures that died, left range, were filtered off or no
            // longer exist.
            foreach (Character c in new List<Character>(Dots.Keys))
                if (!wanted.ContainsKey(c))
                {
                    map.RemovePin(Dots[c]);
                    Dots.Remove(c);
                }

            foreach (KeyValuePair<Character, Color> item in wanted)
            {
                Vector3 pos = item.Key.transform.position;
                if (!Dots.TryGetValue(item.Key, out Minimap.PinData pin))
                    Dots[item.Key] = pin = map.AddPin(pos, DotType, "", false, false);
                else if (pin.m_pos != pos)
                {
                    pin.m_pos = pos;
                    map.m_pinUpdateRequired = true;
                }
                if (MapPinColors.Set(pin, item.Value))
                    map.m_pinUpdateRequired = true;
            }
        }

        private static bool TryGetColor(Character c, out Color color)
        {
            // Tamed is checked first, so a tamed animal shows green, not yellow.
            if (c.IsTamed())
            {
                color = Tamed;
                return MapConfig.ShowTamedMarkers.Value;
            }
            // Every other faction counts as a monster.
            if (c.GetFaction() == Character.Faction.AnimalsVeg)
            {
                color = Animal;
                return MapConfig.ShowAnimalMarkers.Value;
            }
            color = Monster;
            return MapConfig.ShowEnemyMarkers.Value;
        }
    }
}
