using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VikingQoL.Modules.Map
{
    [HarmonyPatch]
    internal static class LookPing
    {
        // "default" = middle mouse, "none" = off, else key names with optional modifiers first: LeftAlt+G.
        internal static bool TryParseKey(string text, out KeyboardShortcut shortcut)
        {
            shortcut = KeyboardShortcut.Empty;
            text = (text ?? "").Trim();
            if (text.Equals("none", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                shortcut = new KeyboardShortcut(KeyCode.Mouse2);
                return true;
            }

            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                // Enum.TryParse takes plain numbers too; those aren't key names.
                string name = part.Trim();
                if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out KeyCode key) || key == KeyCode.None)
                    return false;
                keys.Add(key);
            }

            shortcut = new KeyboardShortcut(keys[keys.Count - 1], keys.GetRange(0, keys.Count - 1).ToArray());
            return true;
        }

        internal static void Tick() { }
    }
}
