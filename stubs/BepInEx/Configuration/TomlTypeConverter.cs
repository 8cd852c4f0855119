// Plain stand-in for BepInEx: converts setting values to and from their text in the .cfg file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only these types convert in this stub; BepInEx also ships converters for other numeric types
    /// and for Unity's Color and vector types, and lets more be added through AddConverter.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type == typeof(int)
        || type == typeof(float) || type == typeof(double) || type == typeof(KeyboardShortcut) || type.IsEnum;

    public static string ConvertToString(object value, Type type)
    {
        if (type == typeof(string)) return Escape((string)value ?? "");
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        if (type == typeof(float)) return ((float)value).ToString("R", Inv);
        if (type == typeof(double)) return ((double)value).ToString("R", Inv);
        if (type == typeof(int)) return ((int)value).ToString(Inv);
        if (type.IsEnum || type == typeof(KeyboardShortcut)) return value.ToString();
        throw new ArgumentException($"No text form for {type.Name}");
    }

    // Reads text written by ConvertToString (or by hand); throws when it can't.
    public static object ConvertToValue(string value, Type type)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (type == typeof(string)) return Unescape(value);
        string text = value.Trim();
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, Inv);
        if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, Inv);
        if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, Inv);
        if (type == typeof(KeyboardShortcut))
            return KeyboardShortcut.TryParse(text, out var shortcut) ? shortcut : throw new FormatException($"'{text}' is not a key combination");
        if (type.IsEnum)
        {
            object parsed = Enum.Parse(type, text, ignoreCase: true);
            // Unlike BepInEx, which keeps whatever Enum.Parse gives, this stub refuses a number
            // that names no member of a non-flags enum.
            if (!type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, parsed))
                throw new FormatException($"'{text}' is not a {type.Name}");
            return parsed;
        }
        throw new ArgumentException($"No text form for {type.Name}");
    }

    // Backslash escapes keep a string on one line.
    private static string Escape(string s)
    {
        return s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
            char next = s[++i];
            sb.Append(next switch { '\\' => "\\", 'n' => "\n", 'r' => "\r", 't' => "\t", _ => "\\" + next }); // unknown: keep as typed
        }
        return sb.ToString();
    }
}
