// Stand-in for BepInEx's ConfigFile: a .cfg file of sections and "key = value" lines, whose bound entries
// take the values the file holds; keys nobody bound are kept as orphans and written back on save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private static ConfigFile _core;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private readonly BepInPlugin _owner;
    private bool _reloading;

    // BepInEx's own file, BepInEx.cfg, holding the settings the stand-in itself honours.
    public static ConfigFile CoreConfig
    {
        get
        {
            if (_core == null)
            {
                _core = new ConfigFile(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), true);
                LogSinks.BindCore(_core);
            }
            return _core;
        }
    }

    internal static void ResetCore() => _core = null;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath))
            Reload();
        else if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public ICollection<ConfigDefinition> Keys => _entries.Keys;
    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

    // Values read from the file for keys no entry is bound to.
    private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var bound))
            return bound as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound as {bound.SettingType.Name}");
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"{typeof(T).Name} cannot be written to a config file");
        var description = configDescription ?? new ConfigDescription("");
        if (description.AcceptableValues != null && description.AcceptableValues.ValueType != typeof(T))
            throw new ArgumentException($"{definition}'s acceptable values are not of {typeof(T).Name}");

        var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
        _entries[definition] = entry;
        if (OrphanedEntries.Remove(definition, out var text))
        {
            _reloading = true;
            try { entry.SetSerializedValue(text); }
            finally { _reloading = false; }
        }
        if (SaveOnConfigSet)
            Save();
        return entry;
    }

    // Reads the file again: bound entries take its values, the other keys become the orphans.
    public void Reload()
    {
        var read = new List<(ConfigDefinition Definition, string Value)>();
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1].Trim();
            else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                read.Add((new ConfigDefinition(section, line[..at].Trim()), line[(at + 1)..].Trim()));
        }

        // Once the file is read, BepInEx raises its ConfigReloaded event; this stub raises no
        // event after a reload.
        OrphanedEntries.Clear();
        _reloading = true;
        try
        {
            foreach (var (definition, value) in read)
            {
                if (_entries.TryGetValue(definition, out var entry))
                    entry.SetSerializedValue(value);
                else
                    OrphanedEntries[definition] = value;
            }
        }
        finally { _reloading = false; }
    }

    // Writes every entry under its section, with its description, type, default and acceptable values.
    public void Save()
    {
        var lines = new List<string>();
        if (_owner != null)
            lines.AddRange([$"## Written for {_owner.Name} {_owner.Version} ({_owner.GUID})", ""]);

        var items = _entries.Values.Select(entry => (entry.Definition, entry, Value: entry.GetSerializedValue()))
            .Concat(OrphanedEntries.Select(orphan => (orphan.Key, (ConfigEntryBase)null, orphan.Value)));
        // Sections come out in the order they are first met, with bound entries ahead of orphans;
        // BepInEx sorts the sections by name when it saves.
        foreach (var group in items.GroupBy(item => item.Item1.Section))
        {
            lines.AddRange([$"[{group.Key}]", ""]);
            foreach (var (definition, entry, value) in group)
            {
                if (entry != null)
                    lines.AddRange(Comments(entry));
                lines.AddRange([$"{definition.Key} = {value}", ""]);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllLines(ConfigFilePath, lines);
    }

    private static IEnumerable<string> Comments(ConfigEntryBase entry)
    {
        // Blank lines in a description are dropped here, while BepInEx writes every line of a
        // multi-line description, each with its ## prefix.
        foreach (var line in entry.Description.Description.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            yield return "## " + line.TrimEnd('\r');
        yield return "# Setting type: " + entry.SettingType.Name;
        yield return "# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
        if (entry.Description.AcceptableValues != null)
            yield return "# " + entry.Description.AcceptableValues.ToDescriptionString();
        else if (entry.SettingType.IsEnum && entry.SettingType != typeof(KeyCode))
            yield return "# Allowed values: " + string.Join(", ", Enum.GetNames(entry.SettingType))
                + (entry.SettingType.IsDefined(typeof(FlagsAttribute), false) ? " (several may be joined with \", \")" : "");
    }

    // Called by an entry whose value changed.
    internal void OnSettingChanged()
    {
        // This only saves; BepInEx also raises the file's own SettingChanged event at this point,
        // and this stub declares no such event.
        if (SaveOnConfigSet && !_reloading)
            Save();
    }
}
