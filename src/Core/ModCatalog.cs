using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConfigEntry = AskaConfigForge.Core.ConfigEntrySnapshot;

namespace AskaConfigForge.Core;

public sealed class ModCatalog
{
    public IReadOnlyList<Plate> Plates { get; }

    public const string BepInExGuid = "<BepInEx>";

    private const string BepInExName = "BepInEx";
    private const string ModNameKey = "mod.name";
    private readonly IReadOnlyList<Mod> _mods;

    private readonly Dictionary<(string ConfigFile, string Section, string Key), string> _applied = new();
    private readonly Dictionary<ConfigEntry, EntryPresentation> _presentations =
        new(ReferenceEqualityComparer.Instance);

    // One mod's settings. A row shows the value last saved in this session, or else the file's.
    public ModPage Page(int plateIndex)
    {
        Mod mod = _mods[plateIndex];
        IEnumerable<SettingRow> rows = mod.Files.SelectMany(listed =>
            listed.File.Entries.Select(entry => new SettingRow(listed.Plugin, listed.File, entry,
                PresentationOf(listed.Plugin, entry, listed.File), SavedValue(listed.File.Id, entry))));
        return new ModPage(Plates[plateIndex].Name, rows, mod.IsBepInEx, Remember);
    }

    public IReadOnlyList<string> ConfigFileNames(int plateIndex)
        => _mods[plateIndex].Files.Select(listed => listed.File.Name).ToList();

    // Every settings file the catalog gives a row, each once: StandardOwners chose one mod's
    // copy for a name two mods both write.
    internal IEnumerable<CatalogFile> ConfigFiles() => _mods
        .SelectMany(mod => mod.Files)
        .GroupBy(listed => listed.File.Id)
        .Select(file => file.First())
        .Select(listed => new CatalogFile(listed.Plugin.Guid, listed.File,
            listed.File.Entries
                .Select(entry => new SettingRow(listed.Plugin, listed.File, entry,
                    PresentationOf(listed.Plugin, entry, listed.File), entry.Value))
                .ToList()));

    private string SavedValue(string configFile, ConfigEntry entry)
        => _applied.TryGetValue((configFile, entry.Section, entry.Key), out string? shown)
            ? shown
            : entry.Value;

    public ModCatalog(string pluginsFolder, IEnumerable<PluginSnapshot> plugins, ProblemLog? problems = null)
    {
        List<PluginSnapshot> all = plugins.ToList();
        foreach (PluginSnapshot plugin in all)
        {
            RefuseRepeatedEntries(plugin);
            foreach (ConfigFileSnapshot file in plugin.ConfigFiles)
                foreach (ConfigEntry entry in file.Entries)
                    problems?.Report(plugin.Guid, entry, PresentationOf(plugin, entry, file));
        }

        // Each standard file id, to the plugins that list it.
        ILookup<string, string> standardOwners = all
            .SelectMany(plugin => plugin.ConfigFiles
                .Where(file => file.IsStandard)
                .Select(file => (File: file.Id, Plugin: plugin.Guid)))
            .ToLookup(owner => owner.File, owner => owner.Plugin);

        _mods = all
            .GroupBy(plugin => ModKey(pluginsFolder, plugin), StringComparer.OrdinalIgnoreCase)
            .Select(mod => new Mod
            {
                Key = mod.Key,
                Plugins = mod.ToList(),
                Files = FilesOf(mod.ToList(), standardOwners),
                IsBepInEx = mod.Any(p => p.Guid == BepInExGuid),
                Folder = ModFolder(pluginsFolder, mod.First()),
            })
            // Names that sort first come before the rest of the list.
            .OrderBy(mod => !ShownName.SortsFirst(Name(mod)))
            .ThenBy(Name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        Plates = _mods.Select(ToPlate).ToList();
    }

    // One mod's settings files, each once. IsStandard alone makes two files share an id
    // when two mods tag the same name; StandardOwners picks the mod whose copy belongs.
    private static IReadOnlyList<ModFile> FilesOf(
        IReadOnlyList<PluginSnapshot> plugins,
        ILookup<string, string> standardOwners)
        => plugins
            .SelectMany(plugin => plugin.ConfigFiles
                .Where(file => !standardOwners.Contains(file.Id)
                    || standardOwners[file.Id].Contains(plugin.Guid))
                .Select(file => new ModFile { Plugin = plugin, File = file }))
            .GroupBy(listed => listed.File.Id)
            .Select(file => new ModFile
            {
                Plugin = file.First().Plugin,
                File = Merged(file.First().File, file.Select(listed => listed.File).ToList()),
            })
            .ToList();

    // One file two mods corroborate: every entry once, CopiedAndDropped only when every copy
    // is, HasSettingChangedHandler when any acts on it.
    private static ConfigFileSnapshot Merged(ConfigFileSnapshot first, IReadOnlyList<ConfigFileSnapshot> all)
    {
        if (all.Count == 1) return first;
        List<ConfigEntry> entries = all.SelectMany(file => file.Entries)
            .DistinctBy(entry => (entry.Section, entry.Key)).Select(entry =>
        {
            List<ConfigEntry> copies = all.SelectMany(file => file.Entries)
                .Where(other => other.Section == entry.Section && other.Key == entry.Key).ToList();
            return entry with
            {
                CopiedAndDropped = copies.All(other => other.CopiedAndDropped),
                HasSettingChangedHandler = copies.Any(other => other.HasSettingChangedHandler),
            };
        }).ToList();
        return new ConfigFileSnapshot
        {
            Id = first.Id,
            Name = first.Name,
            IsStandard = first.IsStandard,
            Entries = entries,
        };
    }

    private Plate ToPlate(Mod mod)
    {
        // Only a plate that is one mod's own version names it: a folder of several mods
        // has no one number among them.
        string? version = mod.Plugins.Count == 1
            ? "v" + VersionText.WithoutBuildMetadata(mod.Plugins[0].Version)
            : null;
        return new Plate(
            ShownName.Of(Name(mod)),
            ModName.Initials(ShownName.Of(UntranslatedName(mod))),
            SettingCount(mod),
            version,
            Guids(mod),
            mod.Folder);
    }

    private static string Name(Mod mod)
        => mod.Plugins
               .Select(plugin => plugin.Translations?.Text(ModNameKey, plugin.Language))
               .FirstOrDefault(name => name is not null)
            ?? UntranslatedName(mod);

    private static string UntranslatedName(Mod mod) => mod.IsBepInEx
        ? BepInExName
        // A single plugin names the mod; several plugins in one folder take the folder's name.
        : mod.Plugins.Count == 1
            ? ModName.SplitAtCapitals(mod.Plugins[0].Name)
            : ModName.FromFolderOrDll(mod.Key);

    // Only browsable entries count.
    private int SettingCount(Mod mod) =>
        mod.Files.Sum(listed => listed.File.Entries
            .Count(entry => PresentationOf(listed.Plugin, entry, listed.File).Browsable));

    private static IReadOnlyList<string> Guids(Mod mod)
        => mod.Plugins.Select(p => p.Guid).ToList();

    // The presentation is fixed per entry, so it is resolved once and reused.
    private EntryPresentation PresentationOf(PluginSnapshot plugin, ConfigEntry entry, ConfigFileSnapshot file)
    {
        if (!_presentations.TryGetValue(entry, out EntryPresentation? presentation))
        {
            presentation = EntryPresentation.Resolve(entry, file.Entries, plugin.Presentation);
            _presentations[entry] = presentation;
        }

        return presentation;
    }

    private void Remember(IEnumerable<StagedChange> written)
    {
        foreach (StagedChange change in written)
            _applied[(change.Row.ConfigFileId, change.Row.Section, change.Row.Key)] = change.Value;
    }

    // One mod, one plate.
    private sealed class Mod
    {
        public string Key = null!;
        public IReadOnlyList<PluginSnapshot> Plugins = null!;
        public IReadOnlyList<ModFile> Files = null!;
        public bool IsBepInEx;
        public string? Folder;
    }

    private sealed class ModFile
    {
        public PluginSnapshot Plugin = null!;
        public ConfigFileSnapshot File = null!;
    }

    // The first path part under the plugins folder, or the GUID in angle brackets when there is no DLL.
    private static string ModKey(string pluginsFolder, PluginSnapshot plugin)
        => plugin.DllPath is not null
            ? ModFolderOrDll(pluginsFolder, plugin.DllPath)
            : $"<{plugin.Guid}>";

    private static string ModFolderOrDll(string pluginsFolder, string dllPath)
        => RelativeParts(pluginsFolder, dllPath)[0];

    // A DLL at the plugins folder's root has no folder of its own.
    private static string? ModFolder(string pluginsFolder, PluginSnapshot plugin)
    {
        if (plugin.DllPath is null) return null;
        string[] parts = RelativeParts(pluginsFolder, plugin.DllPath);
        return parts.Length == 1 ? null : Path.Combine(pluginsFolder, parts[0]);
    }

    private static string[] RelativeParts(string pluginsFolder, string dllPath)
    {
        string relative = Path.GetRelativePath(pluginsFolder, dllPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new ArgumentException($"Plugin DLL '{dllPath}' is not inside the plugins folder '{pluginsFolder}'.", nameof(dllPath));
        return relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    // Rejects a snapshot that lists the same setting twice in one file.
    private static void RefuseRepeatedEntries(PluginSnapshot plugin)
    {
        foreach (ConfigFileSnapshot file in plugin.ConfigFiles)
        {
            var seen = new HashSet<(string Section, string Key)>();
            foreach (ConfigEntry entry in file.Entries)
                if (!seen.Add((entry.Section, entry.Key)))
                    throw new ArgumentException(
                        $"The snapshot of '{plugin.Guid}' lists '{entry.Section}.{entry.Key}' twice in '{file.Name}'.",
                        nameof(plugin));
        }
    }
}

internal sealed class CatalogFile
{
    internal CatalogFile(
        string pluginGuid,
        ConfigFileSnapshot file,
        IReadOnlyList<SettingRow> rows)
    {
        PluginGuid = pluginGuid;
        Id = file.Id;
        Name = file.Name;
        Rows = rows;
    }

    public string PluginGuid { get; }
    public string Id { get; }
    public string Name { get; }
    public IReadOnlyList<SettingRow> Rows { get; }
}
