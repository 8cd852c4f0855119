using System;
using UnityEngine;

namespace VikingQoL.Core;

// The named colours for chest names and player markers. They all have to read well on the
// map (auto colours pick from all of them), and at most 12 fit the settings row.
internal static class Palette
{
    internal static readonly (string, Color)[] Entries =
    {
        ("Red", new Color(0.92f, 0.26f, 0.21f)),
        ("Orange", new Color(1f, 0.6f, 0.15f)),
        ("Yellow", new Color(1f, 0.88f, 0.25f)),
        ("Lime", new Color(0.65f, 0.9f, 0.25f)),
        ("Green", new Color(0.25f, 0.75f, 0.35f)),
        ("Teal", new Color(0.15f, 0.7f, 0.65f)),
        ("Cyan", new Color(0.35f, 0.85f, 1f)),
        ("Blue", new Color(0.3f, 0.5f, 1f)),
        ("Purple", new Color(0.65f, 0.4f, 0.95f)),
        ("Pink", new Color(1f, 0.5f, 0.75f)),
        ("Brown", new Color(0.7f, 0.5f, 0.3f)),
        ("White", new Color(0.95f, 0.95f, 0.95f)),
    };

    internal static string NameList => string.Join(", ", Array.ConvertAll(Entries, e => e.Item1.ToLowerInvariant()));

    // By name, any case; gives back the palette's own spelling.
    internal static bool TryGet(string text, out string name, out Color color)
    {
        text = text?.Trim();
        foreach ((string entryName, Color entryColor) in Entries)
        {
            if (!string.IsNullOrEmpty(text) && string.Equals(entryName, text, StringComparison.OrdinalIgnoreCase))
            {
                name = entryName;
                color = entryColor;
                return true;
            }
        }

        name = null;
        color = Color.white;
        return false;
    }

    internal static string ToHex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);
}
