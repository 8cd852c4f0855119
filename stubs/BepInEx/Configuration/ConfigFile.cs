// Plain stand-in for BepInEx: the .cfg file, its bound entries and the values read from disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private static readonly ManualLogSource Log = new("BepInEx");

    private readonly List<ConfigEntryBase> _entries = new();   // in bind order
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new();
    // Every "Key = value" of the last file read, in file order; unbound ones are written back as they were.
    private Dictionary<ConfigDefinition, string> _fromFile = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    // Write the file whenever a value is set or an entry is bound.
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntryBase this[ConfigDefinition key] => _byDefinition[key];

    // Unbinds the entry; its line leaves the file on the next save.
    public bool Remove(ConfigDefinition key)
    {
        if (!_byDefinition.Remove(key, out var entry)) return false;
        _entries.Remove(entry);
        _fromFile.Remove(key);
        return true;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    // Returns the entry, creating it with the file's value (when readable) or the default.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"{definition}: settings of type {typeof(T).Name} are not supported");
        if (_byDefinition.TryGetValue(definition, out var existing))
            return existing as ConfigEntry<T>
                ?? throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}");
        var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
        if (_fromFile.TryGetValue(definition, out string text)) Read(entry, text);
        _entries.Add(entry);
        _byDefinition.Add(definition, entry);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Reads the file again; bound entries take its values and announce the ones that changed.
    public void Reload()
    {
        _fromFile = Parse(File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>());
        var changed = _entries.Where(e => _fromFile.TryGetValue(e.Definition, out string text) && Read(e, text)).ToList();
        foreach (var entry in changed) entry.Announce(); // after all are set, so handlers see the whole file
    }

    // Writes every section in name order: bound entries with their comments, then kept unbound lines.
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        var unbound = _fromFile.Where(p => !_byDefinition.ContainsKey(p.Key)).ToList();
        if (_entries.Count == 0 && unbound.Count == 0 && !File.Exists(ConfigFilePath))
            return; // nothing to write: no empty file before anything is bound

        var text = new StringBuilder();
        var sections = _entries.Select(e => e.Definition.Section).Concat(unbound.Select(p => p.Key.Section))
            .Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.Append('[').Append(section).Append("]\n\n");
            foreach (var entry in _entries.Where(e => e.Definition.Section == section))
            {
                foreach (string line in entry.Description.Description.Split('\n'))
                    if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                if (entry.Description.AcceptableValues != null)
                    text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            foreach (var pair in unbound.Where(p => p.Key.Section == section))
                text.Append(pair.Key.Key).Append(" = ").Append(pair.Value).Append("\n\n");
        }
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        => _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // Sets the entry from file text without saving or events; a bad value is logged and left alone.
    private bool Read(ConfigEntryBase entry, string text)
    {
        try
        {
            return entry.Set(TomlTypeConverter.ConvertToValue(text, entry.SettingType), announce: false);
        }
        catch (Exception ex)
        {
            Log.LogWarning($"{Path.GetFileName(ConfigFilePath)}: can't read {entry.Definition} = '{text}' ({ex.Message}), keeping {entry.GetSerializedValue()}");
            return false;
        }
    }

    private static Dictionary<ConfigDefinition, string> Parse(IEnumerable<string> lines)
    {
        var values = new Dictionary<ConfigDefinition, string>();
        string section = "";
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line.EndsWith(']'))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            try
            {
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            catch (ArgumentException) { } // not a key we could ever bind
        }
        return values;
    }
}
