using System;
using BepInEx.Configuration;

namespace VikingQoL.Core;

// A server-locked setting as ConfigSync sees it: the local value and, while a server
// sends one, the server's value, both as plain strings on the wire.
internal interface ISyncedEntry
{
    string Id { get; }
    ConfigEntryBase LocalEntryBase { get; }
    bool IsFromServer { get; }
    string LocalValueAsString();
    string EffectiveValueAsString();
    void ApplyServerValue(string serialized);
    void ClearServerValue();
}

internal sealed class SyncedEntry<T> : ISyncedEntry
{
    private T _serverValue;

    internal SyncedEntry(string id, ConfigEntry<T> local)
    {
        Id = id;
        LocalEntry = local;
        // A local change only matters while the server's value isn't in force.
        local.SettingChanged += (_, _) =>
        {
            if (!IsFromServer)
            {
                Changed?.Invoke();
            }
        };
    }

    public string Id { get; }
    internal ConfigEntry<T> LocalEntry { get; }
    public ConfigEntryBase LocalEntryBase => LocalEntry;
    public bool IsFromServer { get; private set; }

    // The value in force: the server's while it sends one, else the local one.
    internal T Value => IsFromServer ? _serverValue : LocalEntry.Value;

    // Raised whenever the value in force changes.
    internal event Action Changed;

    public string LocalValueAsString() => TomlTypeConverter.ConvertToString(LocalEntry.Value, typeof(T));
    public string EffectiveValueAsString() => TomlTypeConverter.ConvertToString(Value, typeof(T));

    public void ApplyServerValue(string serialized)
    {
        T value;
        try
        {
            value = (T)TomlTypeConverter.ConvertToValue(serialized, typeof(T));
        }
        catch (Exception e)
        {
            Log.Warn($"Server sent a bad value for {Id} ('{serialized}'), keeping yours: {e.Message}");
            ClearServerValue();
            return;
        }

        AcceptableValueBase acceptable = LocalEntry.Description?.AcceptableValues;
        if (acceptable != null)
        {
            value = (T)acceptable.Clamp(value);
        }

        T before = Value;
        _serverValue = value;
        IsFromServer = true;
        if (!Equals(before, value))
        {
            Changed?.Invoke();
        }
    }

    public void ClearServerValue()
    {
        if (!IsFromServer)
        {
            return;
        }

        T before = _serverValue;
        IsFromServer = false;
        _serverValue = default;
        if (!Equals(before, LocalEntry.Value))
        {
            Changed?.Invoke();
        }
    }
}
