using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AskaConfigForge.Core;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace AskaConfigForge;

/// <summary>
/// The one seam between the core and BepInEx 6. Everything BepInEx-shaped lives here. Every
/// write (a Set here, the Save in Write) runs with SaveOnConfigSet off, so a change is made in
/// memory only until the core saves the file itself. The previous SaveOnConfigSet is always
/// restored afterwards.
/// </summary>
internal static class ConfigWriter
{
    public static IReadOnlyList<StagedChange> Write(ConfigFileChanges file)
    {
        ConfigFile config = ModDiscovery.FileOf(file.ConfigFileId);
        bool saving = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            return ConfigWrite.Write(
                file.PluginGuid,
                new Store(config),
                file.Changes,
                (failure, e) => Plugin.Log.LogError($"{failure}: {e}"),
                (failure, e) => Plugin.Log.LogWarning($"{failure}: {e}"));
        }
        finally
        {
            config.SaveOnConfigSet = saving;
        }
    }

    public static ReloadResult ReloadAll(ModCatalog catalog)
    {
        List<ConfigFile> files = [.. ModDiscovery.ConfigFiles()];
        List<bool> saving = [.. files.Select(static file => file.SaveOnConfigSet)];
        foreach (ConfigFile file in files)
        {
            file.SaveOnConfigSet = false;
        }
        try
        {
            return ConfigReload.Run(catalog, StoreOnDisk, (failure, e) =>
                Plugin.Log.LogWarning($"{failure}: {e}"));
        }
        finally
        {
            for (int i = 0; i < files.Count; i++)
            {
                files[i].SaveOnConfigSet = saving[i];
            }
        }
    }

    private static IConfigStore StoreOnDisk(string configFileId)
    {
        ConfigFile config = ModDiscovery.FileOf(configFileId);
        return File.Exists(config.ConfigFilePath) ? new Store(config) : null;
    }

    /// <summary>
    /// Whether the row's own converter keeps a value's text.
    /// </summary>
    public static bool Takes(SettingRow row, string text) => ModDiscovery.ConverterKeeps(EntryOf(row).SettingType, text);

    /// <summary>
    /// The text in the converter's own round-trip form when the entry would take it, null when it
    /// would refuse.
    /// </summary>
    public static string Canonical(SettingRow row, string text)
    {
        try
        {
            ConfigEntryBase entry = EntryOf(row);
            string canonical = ModDiscovery.RoundTrip(entry.SettingType, text, out _);
            // A form that does not survive a second round trip, or a value the entry's limits
            // refuse, is refused here too.
            return ModDiscovery.RoundTrip(entry.SettingType, canonical, out object parsed) == canonical
                && ModDiscovery.Allows(entry, parsed)
                ? canonical : null;
        }
        catch (Exception e)
        {
            if (RefusalsLogged.Add($"{row.ConfigFileId}/{row.Section}/{row.Key}"))
            {
                Plugin.Log.LogWarning($"{row.PluginGuid} '{row.Section}.{row.Key}' refused \"{text}\": {e.Message}");
            }
            return null;
        }
    }

    private static ConfigEntryBase EntryOf(SettingRow row) =>
        ModDiscovery.FileOf(row.ConfigFileId)[new ConfigDefinition(row.Section, row.Key)];

    private static readonly HashSet<string> RefusalsLogged = new();

    /// <summary>
    /// A configuration file as the core sees it: serialized values read and written by section
    /// and key, saved, and reloaded from disk.
    /// </summary>
    private sealed class Store : IConfigStore
    {
        private readonly ConfigFile _config;

        public Store(ConfigFile config) => _config = config;

        public string GetSerializedValue(string section, string key) => Entry(section, key).GetSerializedValue();

        public void SetSerializedValue(string section, string key, string value) => Entry(section, key).SetSerializedValue(value);

        public void Save() => _config.Save();

        private static readonly PropertyInfo OrphanedEntriesProperty =
            typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Reloads the file from disk. The file's orphaned entries are copied first and put back
        /// when the reload fails, and the failure is still passed on to the caller. A ConfigFile
        /// with no OrphanedEntries refuses before the read and touches nothing.
        /// </summary>
        public void Reload()
        {
            if (OrphanedEntriesProperty?.GetValue(_config)
                is not Dictionary<ConfigDefinition, string> orphaned)
            {
                throw new InvalidOperationException(
                    "BepInEx's ConfigFile has no OrphanedEntries to keep if the reload fails, so it was not reloaded");
            }
            Dictionary<ConfigDefinition, string> kept = new(orphaned);
            try
            {
                _config.Reload();
            }
            catch
            {
                orphaned.Clear();
                foreach (KeyValuePair<ConfigDefinition, string> entry in kept)
                {
                    orphaned[entry.Key] = entry.Value;
                }
                throw;
            }
        }

        private ConfigEntryBase Entry(string section, string key) => _config[new ConfigDefinition(section, key)];
    }
}
