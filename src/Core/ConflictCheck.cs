/*
 * Hashes each loaded BepInEx plugin GUID and compares it with a fixed hash set, keeping every
 * match in Found and logging an error for each.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace VikingQoL.Core;

// Mods whose features clash with VikingQoL's, kept as FNV-1a hashes of their lowercased plugin GUIDs.
internal static class ConflictCheck
{
    private static readonly HashSet<ulong> Conflicting = new HashSet<ulong>
    {
        1463073639998694867ul,
        11833149275929992756ul,
        13817005024245216613ul
    };

    internal static List<string> Found { get; } = new List<string>();
    internal static void Run()
    {
        // Clearing first means a repeated Run replaces the earlier matches instead of appending
        // duplicates.
        Found.Clear();
        Found.AddRange(Chainloader.PluginInfos.Keys
            .Where(id => Conflicting.Contains(Fingerprint(id))));
        foreach (string id in Found)
        {
            Log.Error(id + " is installed and conflicts with VikingQoL: remove one of them (from the server and every player).");
        }
    }
    private static ulong Fingerprint(string id)
    {
        ulong hash = 14695981039346656037ul;
        string lower = id.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            // Each UTF-16 char is mixed in whole, not byte by byte, so non-ASCII GUIDs hash
            // differently from a byte-wise implementation.
            hash ^= lower[i];
            hash *= 1099511628211ul;
        }

        return hash;
    }
}
