using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base
{
    // Scales the range of every station extension (chopping block, stonecutter, anvils, forge cooler, ...).
    [HarmonyPatch]
    internal static class ExtensionRange
    {
        private static readonly Dictionary<StationExtension, float> Original = new Dictionary<StationExtension, float>();

        internal static void Init()
        {
            BaseConfig.ExtensionRangePercent.Changed += ApplyAll;
        }

        // Remember each extension's own range and scale it.
        [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.Awake))]
        [HarmonyPostfix]
        private static void Awake(StationExtension __instance)
        {
            Original[__instance] = __instance.m_maxStationDistance;
            Apply(__instance, __instance.m_maxStationDistance);
        }

        // Forget destroyed extensions.
        [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.OnDestroy))]
        [HarmonyPostfix]
        private static void OnDestroy(StationExtension __instance)
        {
            Original.Remove(__instance);
        }

        // The extension's own range times the configured percent.
        private static void Apply(StationExtension extension, float original)
        {
            extension.m_maxStationDistance = original * BaseConfig.ExtensionRangePercent.Value / 100f;
        }

        // Works on a copy so destroyed extensions can be dropped on the way.
        private static void ApplyAll()
        {
            foreach (var kv in Original.ToList())
            {
                if (kv.Key == null)
                {
                    Original.Remove(kv.Key);
                }
                else
                {
                    Apply(kv.Key, kv.Value);
                }
            }
        }
    }
}
