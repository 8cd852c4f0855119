// Plain stand-in for BepInEx: config entries, their definition, description and acceptable values.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

// One setting of a ConfigFile.
public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description ?? ConfigDescription.Empty;
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }

    public object BoxedValue
    {
        get => Get();
        set => Set(value, announce: true);
    }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    protected abstract object Get();
    protected abstract void Store(object value);
    protected abstract void RaiseSettingChanged();

    // Clamps and stores the value; returns whether it changed. With announce: saves and raises the events.
    internal bool Set(object value, bool announce)
    {
        if (value == null ? SettingType.IsValueType : !SettingType.IsInstanceOfType(value))
            throw new ArgumentException($"{Definition}: a {SettingType.Name} setting can't hold {value?.GetType().Name ?? "null"}");
        var acceptable = Description.AcceptableValues;
        if (acceptable != null && !acceptable.IsValid(value)) value = acceptable.Clamp(value);
        if (Equals(Get(), value)) return false;
        Store(value);
        if (announce)
        {
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            Announce();
        }
        return true;
    }

    internal void Announce()
    {
        // Only the entry's own SettingChanged fires; BepInEx also raises ConfigFile.SettingChanged
        // for each change, and this stub's ConfigFile has no such event.
        RaiseSettingChanged();
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        Set(defaultValue, announce: false);
    }

    // Raised after the value changed (set in code or read from the file).
    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set => Set(value, announce: true);
    }

    protected override object Get() => _value;
    protected override void Store(object value) => _value = (T)value;
    protected override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
}

// Section and key of a setting; equal when both are.
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        // Both must survive a line-based file.
        if (section == null || section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0 || section.Trim() != section)
            throw new ArgumentException($"Bad config section '{section}'");
        // These checks let through characters that BepInEx refuses in section and key names, such
        // as tab, quotes and backslash, and a section here may hold '='.
        if (string.IsNullOrEmpty(key) || key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0 || key.Trim() != key || key[0] == '#' || key[0] == '[')
            throw new ArgumentException($"Bad config key '{key}'");
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public static ConfigDescription Empty { get; } = new ConfigDescription("");

    /// <summary>
    /// The tags are dropped, unlike BepInEx, whose ConfigDescription keeps them in a Tags property.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

// Limits what a setting may hold.
public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (Comparer<T>.Default.Compare(minValue, maxValue) > 0)
            throw new ArgumentException($"minValue {minValue} is above maxValue {maxValue}");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        var v = (T)value;
        if (Comparer<T>.Default.Compare(v, MinValue) < 0) return MinValue;
        if (Comparer<T>.Default.Compare(v, MaxValue) > 0) return MaxValue;
        return v;
    }

    public override bool IsValid(object value) => value is T v && Equals(Clamp(v), v);

    public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
}
