/*
 * Declares the Base module's settings: three ranges bound through ModConfig.BindServer and three
 * display toggles bound through ModConfig.BindPersonal, all in the "Base" section. The fields stay
 * null until Bind runs, so Bind has to come before any patch or tick in the module reads them.
 * ComfortRange.Radius reads ComfortRange.Value directly as meters, ExtensionRange multiplies each
 * extension's own distance by ExtensionRangePercent / 100, and the hover and panel code check
 * their toggles each time they run.
 */
using BepInEx.Configuration;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base
{
    internal static class BaseConfig
    {
        // The ranges are server-owned; the display options are personal.
        internal static SyncedEntry<float> ComfortRange;
        /// <summary>
        /// Percent of each fire's own warmth range, limited to 25 to 400; 100 leaves it unchanged.
        /// </summary>
        internal static SyncedEntry<int> FireRangePercent;
        /// <summary>
        /// Percent of each extension's own distance, limited to 50 to 400; at 200 an extension with
        /// 5 m reaches 10 m.
        /// </summary>
        internal static SyncedEntry<int> ExtensionRangePercent;
        internal static ConfigEntry<bool> ShowFireRange;
        internal static ConfigEntry<bool> ShowComfortPanel;
        internal static ConfigEntry<bool> ShowComfortOnHammerHover;

        internal static void Bind(ConfigFile file)
        {
            // Used directly as the comfort search radius in meters, limited to 5 to 40 with a
            // default of 20.
            ComfortRange = ModConfig.BindServer(
                "Base",
                "ComfortRange",
                20f,
                "How far furniture can be from you and still count for comfort, in meters. Vanilla is 10.",
                new AcceptableValueRange<float>(5f, 40f));

            FireRangePercent = ModConfig.BindServer(
                "Base",
                "FireRangePercent",
                100,
                "How far the warmth of player-built fires reaches (campfire, hearth, bonfire, braziers), in % of each fire's own range. "
                + "Warmth is what you need to rest, to sleep in a bed and to hatch eggs. Torches and sconces don't change. 100 = vanilla.",
                new AcceptableValueRange<int>(25, 400));

            ExtensionRangePercent = ModConfig.BindServer(
                "Base",
                "ExtensionRangePercent",
                100,
                "How far station extensions (chopping block, anvils, forge cooler, ...) can be from their station, in % of each extension's own range. "
                + "Works for every station. 100 = vanilla (usually 5 meters).",
                new AcceptableValueRange<int>(50, 400));

            // Personal toggles: each player turns them on or off for themselves, and the ranges
            // above do not depend on them.
            ShowFireRange = ModConfig.BindPersonal(
                "Base",
                "ShowFireRange",
                true,
                "Hovering a fire shows how far its warmth reaches.");

            ShowComfortPanel = ModConfig.BindPersonal(
                "Base",
                "ShowComfortPanel",
                true,
                "While you're resting, a small box at the left edge lists your comfort per furniture group: what you get and the most that group can give.");

            // Checked by ComfortHover on every crosshair update, so a change takes effect at once.
            ShowComfortOnHammerHover = ModConfig.BindPersonal(
                "Base",
                "ShowComfortOnHammerHover",
                true,
                "With the hammer out, pointing at furniture shows whether it adds to your comfort, or what counts instead.");
        }
    }
}
