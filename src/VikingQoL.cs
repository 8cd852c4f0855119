/*
 * BepInEx entry point that sets up logging, settings and modules, then applies each feature's
 * Harmony patch class separately and skips client-only ones on a dedicated server. Awake runs in a
 * fixed order: the old settings file is migrated before any binding so the bindings read the moved
 * file, and binding finishes before module Init calls that attach to setting change events. Update
 * drives the per-frame ticks, with client-only ticks behind the same headless check. Start runs
 * the conflict check after Awake, and OnDestroy stops the settings watcher and removes this
 * plugin's patches.
 */
using BepInEx;
using HarmonyLib;
using VikingQoL.Core;

namespace VikingQoL
{
    /// <summary>
    /// Guid also serves as the Harmony instance ID, which scopes UnpatchAll in OnDestroy.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dralavan.vikingqol";
        public const string Name = "VikingQoL";
        public const string Version = "1.4.0";

        /// <summary>
        /// Created part way through Awake, so it can still be null in OnDestroy, hence the
        /// null-conditional there.
        /// </summary>
        private Harmony _harmony;

        internal static Plugin Instance { get; private set; }

        // No render device = dedicated server. Covers -batchmode and build target Server, so no
        // launch flags needed.
        internal static bool IsHeadless
            => UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        private void Awake()
        {
            // Set before anything else so later code in this load can reach the plugin.
            Instance = this;
            Log.Init(Logger);

            // Must come before ModConfig.Init: it reloads Config after moving the file, so the
            // bindings see the migrated values.
            MigrateOldConfig();

            ModConfig.Init(Config);
            Modules.Storage.StorageConfig.Bind(Config);
            Modules.Stations.StationsConfig.Bind(Config);
            Modules.Building.BuildingConfig.Bind(Config);
            Modules.Base.BaseConfig.Bind(Config);
            Modules.Map.MapConfig.Bind(Config);
            Modules.SettingsUI.SettingsUIConfig.Bind(Config);
            ModConfig.FinishBinding();
            ConfigWatcher.Start(Config);

            // StackSizes.Init attaches to Changed events of StorageConfig entries, which exist
            // only after StorageConfig.Bind above.
            Modules.Storage.StackSizes.Init();
            Modules.Map.PortalPins.Init();
            Modules.Map.PlayerColors.Init();
            Modules.Map.Beacons.Init();
            Modules.Base.FireRange.Init();
            Modules.Base.ExtensionRange.Init();

            // Must exist before any Patch call, because Patch uses it.
            _harmony = new Harmony(Guid);
            // A failed patch means that feature is dead, but log it and carry on with the rest.
            Patch(typeof(Core.VersionCheck), "Core.VersionCheck", required: true);
            Patch(typeof(Core.ConsoleCommands), "Core.ConsoleCommands");
            // UI patches are client-only, except the version check's UI half.
            if (!IsHeadless)
                Patch(typeof(Core.VersionCheck.ConnectErrorPatch), "Core.ConnectErrorMessage");
            // This transpiler throws unless it finds exactly one Mathf.Min call in AddItem; Patch
            // catches that and logs it as required.
            Patch(typeof(Modules.Storage.KeepOversizedStacks), "Storage.KeepOversizedStacks", required: true);
            // Applies stack sizes in postfixes on ObjectDB.Awake and CopyOtherDB.
            Patch(typeof(Modules.Storage.StackSizes), "Storage.StackSizes");
            Patch(typeof(Modules.Storage.Shared.ChestRules), "Storage.ChestRules");
            Patch(typeof(Modules.Storage.Shared.ContainerService), "Storage.ContainerService");
            Patch(typeof(Modules.Storage.Shared.ChestViewers), "Storage.ChestViewers");
            Patch(typeof(Modules.Storage.Shared.ChestLabels), "Storage.ChestLabels");
            Patch(typeof(Modules.Storage.Shared.ChestCrafting), "Storage.ChestCrafting");
            Patch(typeof(Modules.Storage.Shared.ChestLocks), "Storage.ChestLocks");
            Patch(typeof(Modules.Map.PortalPins), "Map.PortalPins");
            Patch(typeof(Modules.Map.PlayerColors), "Map.PlayerColors");
            Patch(typeof(Modules.Map.Beacons), "Map.Beacons");

            // A dedicated server skips every patch in this block.
            if (!IsHeadless)
            {
                Patch(typeof(Modules.Storage.Shared.SharedChestUI), "Storage.SharedChestUI");
                Patch(typeof(Modules.Storage.Craft.NearbyChests), "Storage.NearbyChests");
                Patch(typeof(Modules.Storage.Craft.CraftFromChests), "Storage.CraftFromChests");
                Patch(typeof(Modules.Storage.Craft.StationsFromChests), "Storage.StationsFromChests");
                Patch(typeof(Modules.Storage.Craft.StationItemChoice), "Storage.StationItemChoice");
                Patch(typeof(Modules.Storage.Craft.HiddenItemsMessage), "Storage.HiddenItemsMessage");
                Patch(typeof(Modules.Storage.Craft.RecipeListUI), "Storage.RecipeListUI");
                Patch(typeof(Modules.Storage.Extras.SearchBoxes), "Storage.SearchBoxes");
                Patch(typeof(Modules.Storage.Extras.SearchKeyBlock), "Storage.SearchKeyBlock");
                Patch(typeof(Modules.Storage.Craft.StationRadialMenu), "Storage.StationRadialMenu");
                Patch(typeof(Modules.Storage.Extras.WeightAndTooltip), "Storage.WeightAndTooltip");
                Patch(typeof(Modules.Storage.Extras.InventoryButtons), "Storage.InventoryButtons");
                Patch(typeof(Modules.Storage.Extras.LockedSlots), "Storage.LockedSlots");
                Patch(typeof(Modules.Storage.Extras.LockedSlotsUI), "Storage.LockedSlotsUI");
                Patch(typeof(Modules.Storage.Shared.ChestHover), "Storage.ChestHover");
                Patch(typeof(Modules.Storage.Shared.ChestLabelsUI), "Storage.ChestLabelsUI");
                Patch(typeof(Modules.Storage.Shared.ChestPeekIcons), "Storage.ChestPeekIcons");
                Patch(typeof(Modules.Stations.BulkAdd), "Stations.BulkAdd");
                Patch(typeof(Modules.Stations.KilnWoodOnly), "Stations.KilnWoodOnly");
                Patch(typeof(Modules.Stations.StationTimers), "Stations.StationTimers");
                Patch(typeof(Modules.Stations.CreatureTimers), "Stations.CreatureTimers");
                Patch(typeof(Modules.Stations.ProducerTimers), "Stations.ProducerTimers");
                Patch(typeof(Modules.Building.BuildCamera), "Building.BuildCamera");
                Patch(typeof(Modules.Base.ComfortRange), "Base.ComfortRange");
                Patch(typeof(Modules.Base.FireRange), "Base.FireRange");
                Patch(typeof(Modules.Base.ExtensionRange), "Base.ExtensionRange");
                Patch(typeof(Modules.Base.ComfortHover), "Base.ComfortHover");
                Patch(typeof(Modules.Map.MapPinColors), "Map.MapPinColors");
                Patch(typeof(Modules.Map.PlayerColorsMap), "Map.PlayerColorsMap");
                Patch(typeof(Modules.Map.BeaconsClient), "Map.BeaconsClient");
                Patch(typeof(Modules.Map.LookPing), "Map.LookPing");
                Patch(typeof(Modules.SettingsUI.SettingsMenuButton), "SettingsUI.MenuButton");
            }

            // IsHeadless is read again here, so the log shows which set of patches was attempted.
            Log.Info($"VikingQoL {Version} loaded ({(IsHeadless ? "dedicated server" : "client")}).");
        }

        // Last: the other plugins have applied by now.
        private void Start() => ConflictCheck.Run();

        // Move an old cfg (version-stamped name) to the fixed name, if only one is there.
        private void MigrateOldConfig()
        {
            var target = Config.ConfigFilePath;
            // If the current file already exists, nothing is moved, even if old-named files are
            // present.
            if (System.IO.File.Exists(target))
                return;
            try
            {
                // Finds files in the BepInEx settings folder whose names end in .vikingqol.cfg.
                var candidates = System.IO.Directory.GetFiles(BepInEx.Paths.ConfigPath, "*.vikingqol.cfg");
                if (candidates.Length != 1) return; // zero = fresh install, several = not ours to guess
                System.IO.File.Move(candidates[0], target);
                // Without this reload Config would keep its empty state and miss the moved file's
                // values.
                Config.Reload();
                Log.Info($"Settings moved from {System.IO.Path.GetFileName(candidates[0])} to "
                         + $"{System.IO.Path.GetFileName(target)}.");
            }
            catch (System.Exception ex)
            {
                // Catches any IO error from listing, moving or reloading; loading goes on and
                // binding falls back to defaults.
                Log.Warn($"Couldn't move the old settings file, using default settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Ticks above the headless check run on both client and server; StackSizes.Tick applies
        /// any pending stack size change.
        /// </summary>
        private void Update()
        {
            ConfigWatcher.Tick();
            Modules.Storage.StackSizes.Tick();
            Modules.Map.PortalPins.ServerTick();
            Modules.Map.PlayerColors.Tick();
            Modules.Map.Beacons.Tick();
            // Only the UI, building and map-display ticks sit behind this check.
            if (!IsHeadless)
            {
                Modules.Storage.Shared.ContainerService.Tick();
                Modules.Storage.Shared.ChestViewers.Tick();
                Modules.Storage.Extras.StorageExtras.TickHotkeys();
                Modules.Building.BuildCamera.Tick();
                Modules.Building.BuildReach.Tick();
                Modules.Map.EnemyMarkers.Tick();
                Modules.Map.Clock.Tick();
                Modules.Map.PortalPinsClient.Tick();
                Modules.Map.BeaconsClient.Tick();
                Modules.Map.LookPing.Tick();
                Modules.Storage.Shared.ChestLabels.Tick();
                Modules.Storage.Shared.ChestCrafting.Tick();
                Modules.Storage.Shared.ChestLocks.Tick();
                Modules.Storage.Shared.ChestPeekIcons.Tick();
                Modules.Base.ComfortPanel.Tick();
                Modules.SettingsUI.SettingsWindow.Tick();
            }
        }

        /// <summary>
        /// Stops the watcher first, then removes only the patches owned by this plugin's Harmony
        /// ID.
        /// </summary>
        private void OnDestroy()
        {
            ConfigWatcher.Stop();
            _harmony?.UnpatchAll(Guid);
        }

        /// <summary>Patch one class, logging instead of crashing if its target's gone.</summary>
        private void Patch(System.Type patchClass, string feature, bool required = false)
        {
            try
            {
                // The class processor reads the class's HarmonyPatch attributes, or its
                // TargetMethod for KeepOversizedStacks, and applies every patch in it; an
                // exception from any one of them lands in the catch.
                _harmony.CreateClassProcessor(patchClass).Patch();
                Log.Debug($"Patched {feature}");
            }
            catch (System.Exception ex)
            {
                // Logs the whole exception, not just its message, and then carries on with the
                // next class.
                Log.Error($"Failed to patch {feature}{(required ? " (required!)" : ", feature disabled")}: {ex}");
            }
        }
    }
}
