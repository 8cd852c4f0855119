using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingQoL.Modules.Storage.Shared;

// What a hovered chest holds: totals per item, biggest first. Carts, ships and graves stay vanilla.
internal static class ChestPeekData
{
    internal sealed class Result
    {
        internal readonly List<(string Name, Sprite Icon, int Total)> Items = new();
        internal int More; // kinds left out
    }

    // Hover runs every frame: the last chest's result is reused for a moment.
    private const float CacheSeconds = 0.5f;
    private static Container _chest;
    private static float _until;
    private static Result _cached;

    internal static Result Get(Container chest)
    {
        if (!StorageConfig.ChestPeekEnabled.Value || !StorageConfig.ShowChestPeek.Value) return null;
        if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()
            || ChestRules.IsVehicle(chest) || ChestRules.IsGrave(chest)) return null;
        if (chest == _chest && Time.unscaledTime < _until) return _cached;

        var totals = chest.GetInventory().GetAllItems()
            .GroupBy(item => item.m_shared.m_name)
            .Select(g => (Name: g.Key, Icon: g.First().GetIcon(), Total: g.Sum(item => item.m_stack)))
            .OrderByDescending(t => t.Total).ThenBy(t => t.Name)
            .ToList();
        int shown = StorageConfig.ChestPeekItems.Value;
        Result result = null;
        if (totals.Count > 0)
        {
            result = new Result { More = Mathf.Max(0, totals.Count - shown) };
            result.Items.AddRange(totals.Take(shown));
        }

        _chest = chest;
        _until = Time.unscaledTime + CacheSeconds;
        _cached = result;
        return result;
    }

    // The grey text list under the hover text.
    internal static string TextOf(Result result)
    {
        var lines = result.Items.Select(i => $"{Localization.instance.Localize(i.Name)} x{i.Total}").ToList();
        if (result.More > 0) lines.Add($"+{result.More} more");
        return $"<color=#B0B0B0>{string.Join("\n", lines)}</color>";
    }
}
