/*
 * Declares and binds the building module's settings: five server-synced entries (reach and build
 * camera limits) and two personal ones (camera key and speed). The static fields stay null until
 * Bind runs, so it must run before anything reads them, such as BuildReach.Tick.
 */
using BepInEx.Configuration;
using VikingQoL.Core;

namespace VikingQoL.Modules.Building
{
    internal static class BuildingConfig
    {
        // Reach and build camera limits are server-owned; the camera key and speed are personal.
        internal static SyncedEntry<bool> BuildReachEnabled;
        internal static SyncedEntry<float> BuildReach;
        internal static SyncedEntry<bool> BuildCameraEnabled;
        internal static SyncedEntry<float> BuildCameraRange;
        internal static SyncedEntry<bool> BuildCameraRequireWorkbench;
        internal static ConfigEntry<KeyboardShortcut> BuildCameraKey;
        internal static ConfigEntry<float> BuildCameraSpeed;

        internal static void Bind(ConfigFile file)
        {
            BuildReachEnabled = ModConfig.BindServer(
                "Building",
                "BuildReachEnabled",
                true,
                "Place, remove, repair and copy pieces from further away (hammer, hoe, cultivator).");

            // Clamped to 5–20 m. BuildReach.Tick also takes the larger of this and the player's
            // own distance, so with a player value of 5 the default 8 gives 8 m.
            BuildReach = ModConfig.BindServer(
                "Building",
                "BuildReach",
                8f,
                "How far away you can build, in meters. Vanilla is 5.",
                new AcceptableValueRange<float>(5f, 20f));

            BuildCameraEnabled = ModConfig.BindServer(
                "Building",
                "BuildCameraEnabled",
                true,
                "Press the build camera key with the hammer out to float the camera around your character and build from there.");

            // While the build camera is active, BuildReach.Tick adds the player's own distance to
            // this, so the default 25 with a player value of 5 gives 30 m of reach.
            BuildCameraRange = ModConfig.BindServer(
                "Building",
                "BuildCameraRange",
                25f,
                "How far the build camera can go from your character, in meters.",
                new AcceptableValueRange<float>(10f, 40f));

            BuildCameraRequireWorkbench = ModConfig.BindServer(
                "Building",
                "BuildCameraRequireWorkbench",
                true,
                "The build camera only works while your character stands inside a crafting station's build area (workbench, forge, ...).");

            // Personal entry, so each player keeps their own key; the default is B.
            BuildCameraKey = ModConfig.BindPersonal(
                "Building",
                "BuildCameraKey",
                new KeyboardShortcut(UnityEngine.KeyCode.B),
                "Turns the build camera on and off. Empty = no key.");

            BuildCameraSpeed = ModConfig.BindPersonal(
                "Building",
                "BuildCameraSpeed",
                8f,
                "How fast the build camera moves, in meters per second.",
                new AcceptableValueRange<float>(2f, 30f));
        }
    }
}
