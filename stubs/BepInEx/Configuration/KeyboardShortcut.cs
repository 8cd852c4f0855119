// Plain stand-in for BepInEx: KeyboardShortcut, a main key plus held modifier keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = default;

    private readonly KeyCode[] _modifiers; // sorted, no duplicates; null for Empty

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = mainKey == KeyCode.None ? null
            : (modifiers ?? Array.Empty<KeyCode>()).Where(m => m != KeyCode.None && m != mainKey).Distinct().OrderBy(m => m).ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

    // The main key went down this frame while every modifier is held.
    public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && ModifiersHeld();
    public bool IsPressed() => MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersHeld();

    private bool ModifiersHeld() => Modifiers.All(UnityInput.Current.GetKey);

    // "G + LeftAlt": main key, then modifiers; "None" when empty.
    public override string ToString() =>
        MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    internal static bool TryParse(string str, out KeyboardShortcut result)
    {
        result = Empty;
        if (string.IsNullOrWhiteSpace(str) || str.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) return true;
        var keys = new List<KeyCode>();
        foreach (string part in str.Split('+'))
        {
            string name = part.Trim();
            if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-'
                || !Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                return false;
            keys.Add(key);
        }
        result = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        return true;
    }

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(MainKey);
        foreach (var m in Modifiers) hash.Add(m);
        return hash.ToHashCode();
    }
}
