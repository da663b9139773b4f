/*
 * Loads two plug-ins through the BepInEx IL2CPP chainloader under a fresh temporary root for each
 * test, then checks what ModDiscovery.Snapshot reports about their config files and entries. It
 * also checks that staged page values are canonicalised, settled and written back through each
 * ConfigFile, that refused values leave files and entries untouched, and that ReloadAll passes
 * over a deleted file. The constructor sets the Paths root before loading, so every config file
 * lands in the temporary directory. Dispose clears the chainloader's plugin list and moves the
 * root away before deleting that directory. The BepInEx collection keeps these tests from running
 * in parallel, since they share the chainloader instance and the static root.
 */
using AskaConfigForge.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Xunit;

namespace AskaConfigForge.Tests.Config;

public enum Weather { Clear, Rain, Storm }

/// <summary>
/// The zero member is not listed among the flags: the snapshot reports Ground, Water and Sky as
/// flags and names None separately as FlagZeroName.
/// </summary>
[Flags]
public enum Layers { None = 0, Ground = 1, Water = 2, Sky = 4 }

// A second config file the plug-in reaches only through a field of a holder of its own.
public sealed class AlphaExtras
{
    /// <summary>
    /// A file held here is reported as a second, non-standard file of Alpha, after its standard
    /// test.alpha.cfg.
    /// </summary>
    public ConfigFile File;
    public ConfigEntry<int> Depth;
}

[BepInPlugin("test.alpha", "Alpha Mod", "1.2.3")]
public sealed class AlphaPlugin : BasePlugin
{
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<int> Count;
    public ConfigEntry<float> Speed;
    public ConfigEntry<double> Scale;
    public ConfigEntry<string> Mode, Title;
    public ConfigEntry<Weather> Sky;
    public ConfigEntry<Layers> Hits;
    public ConfigEntry<KeyCode> Key;
    public ConfigEntry<KeyboardShortcut> Shortcut;
    public ConfigEntry<Vector3> Offset;
    public ConfigEntry<Color> Tint;
    /// <summary>
    /// Created with the plugin so that Load can fill in its fields.
    /// </summary>
    public AlphaExtras Extras = new();

    public override void Load()
    {
        Enabled = Config.Bind("General", "Enabled", true, "Turns it on.");
        // The empty handler makes HasSettingChangedHandler report true for Enabled; Count, which
        // has none, reports false.
        Enabled.SettingChanged += (_, _) => { };
        // Range 0..10 is reported as "0" and "10" and makes Canonical refuse "50"; the "Advanced"
        // tag comes back as the entry's Tags.
        Count = Config.Bind("General", "Count", 5, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 10), "Advanced"));
        Speed = Config.Bind("General", "Speed", 1.5f, "How fast.");
        // Double bounds are reported as text, so 2.0 appears as "2".
        Scale = Config.Bind("General", "Scale", 1.0, new ConfigDescription("How big.", new AcceptableValueRange<double>(0.5, 2.0)));
        Mode = Config.Bind("General", "Mode", "Easy", new ConfigDescription("Difficulty.", new AcceptableValueList<string>("Easy", "Hard")));
        Title = Config.Bind("Text", "Title", "Hello", "Shown on top.");
        Sky = Config.Bind("Kinds", "Sky", Weather.Rain, "The weather.");
        Hits = Config.Bind("Kinds", "Hits", Layers.Ground | Layers.Sky, "What it hits.");
        Key = Config.Bind("Keys", "Key", KeyCode.F, "Opens it.");
        Shortcut = Config.Bind("Keys", "Shortcut", new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl), "Opens it fast.");
        Offset = Config.Bind("Place", "Offset", new Vector3(1f, 2.5f, -3f), "Where it sits.");
        Tint = Config.Bind("Place", "Tint", new Color(1f, 0f, 0f, 1f), "Its colour.");
        // The returned entry is discarded, which the snapshot reports as CopiedAndDropped; its
        // kind is the thirteenth, Number, in the kinds list.
        Config.Bind("General", "Dropped", 3, "Bound and not kept.");
        // Paths.ConfigPath lies under the test root, so this file is created inside the temporary
        // directory too.
        Extras.File = new ConfigFile(Path.Combine(Paths.ConfigPath, "alpha.extras.cfg"), true);
        Extras.Depth = Extras.File.Bind("Deep", "Depth", 2, "How deep.");
    }
}

[BepInPlugin("test.beta", "Beta Mod", "0.4.0")]
public sealed class BetaPlugin : BasePlugin
{
    public ConfigEntry<bool> Loud;

    public override void Load() => Loud = Config.Bind("Sound", "Loud", false, "Plays it loud.");
}

/// <summary>
/// The tests share the chainloader instance and the Paths root, so running them in parallel would
/// mix plug-ins and folders.
/// </summary>
[CollectionDefinition("BepInEx", DisableParallelization = true)]
public sealed class BepInExCollection;

// Two plug-ins loaded by the chainloader from a BepInEx folder in a temporary directory, for each test.
[Collection("BepInEx")]
public sealed class ConfigFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("configforge-").FullName;
    private readonly AlphaPlugin _alpha;
    private readonly BetaPlugin _beta;

    public ConfigFileTests()
    {
        // Must come before LoadPlugin, or the plug-ins' config files would resolve outside the
        // temporary root.
        Paths.SetRoot(_root);
        // ??= keeps a single log source across test instances.
        Plugin.Log ??= new ManualLogSource("Config Forge");
        AskaShared.Game.ModStrings.Init(Plugin.Log, "[test]");
        // Without this, plug-ins from an earlier test would appear in the snapshot beside Alpha
        // and Beta.
        IL2CPPChainloader.Instance.Plugins.Clear();
        _alpha = (AlphaPlugin)IL2CPPChainloader.Instance.LoadPlugin(typeof(AlphaPlugin), Dll("Alpha")).Instance;
        _beta = (BetaPlugin)IL2CPPChainloader.Instance.LoadPlugin(typeof(BetaPlugin), Dll("Beta")).Instance;
    }

    public void Dispose()
    {
        IL2CPPChainloader.Instance.Plugins.Clear();
        // Leaves the static root pointing at a neutral path instead of the directory about to be
        // deleted.
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "configforge-idle"));
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The plug-in DLL path; the snapshot hands it back as DllPath.
    /// </summary>
    private static string Dll(string mod) => Path.Combine(Paths.PluginPath, mod, mod + ".dll");

    private static ModCatalog Catalog() => new(Paths.PluginPath, ModDiscovery.Snapshot(), ModDiscovery.Problems);

    private static (ModPage Page, Func<string, SettingRow> Row) Page(ModCatalog catalog, string name)
    {
        var page = catalog.Page(catalog.Plates.ToList().FindIndex(plate => plate.Name == name));
        // Rows from both regular and advanced sections are searched, and Single throws if a key is
        // missing or repeated. Depth, from the extras file, is found on Alpha's page.
        var rows = page.Sections.Concat(page.AdvancedSections).SelectMany(section => section.Rows).ToList();
        return (page, key => rows.Single(row => row.Key == key));
    }

    // Every plug-in with its standard and reached files, each entry's facts, and BepInEx's own plate.
    [Fact]
    public void SnapshotListsEveryPluginFileAndEntry()
    {
        var snapshot = ModDiscovery.Snapshot();

        // The two plug-ins come first in load order, with BepInEx's own plate last.
        Assert.Equal(["Alpha Mod", "Beta Mod", "BepInEx"], snapshot.Select(plugin => plugin.Name));
        var alpha = snapshot[0];
        Assert.Equal(("1.2.3", Dll("Alpha")), (alpha.Version, alpha.DllPath));
        Assert.Equal([("test.alpha.cfg", true), ("alpha.extras.cfg", false)], alpha.ConfigFiles.Select(file => (file.Name, file.IsStandard)));
        Assert.Equal("Depth", alpha.ConfigFiles[1].Entries.Single().Key);

        var entries = alpha.ConfigFiles[0].Entries.ToDictionary(entry => entry.Key);
        // Kinds follow binding order: Mode has an acceptable-value list and is AcceptableValues,
        // while Title is a plain String.
        Assert.Equal(
            [
                ValueKind.Bool, ValueKind.Number, ValueKind.Number, ValueKind.Number, ValueKind.AcceptableValues, ValueKind.String, ValueKind.Enum,
                ValueKind.Flags, ValueKind.KeyCode, ValueKind.KeyboardShortcut, ValueKind.Vector, ValueKind.Color, ValueKind.Number,
            ],
            entries.Values.Select(entry => entry.Kind));
        Assert.Equal((NumberType.Int32, "0", "10"), (entries["Count"].NumberType, entries["Count"].RangeMin, entries["Count"].RangeMax));
        Assert.Equal((NumberType.Single, null, null), (entries["Speed"].NumberType, entries["Speed"].RangeMin, entries["Speed"].RangeMax));
        Assert.Equal(("0.5", "2"), (entries["Scale"].RangeMin, entries["Scale"].RangeMax));
        Assert.Equal(["Easy", "Hard"], entries["Mode"].AllowedValues);
        Assert.Equal(["Clear", "Rain", "Storm"], entries["Sky"].AllowedValues);
        Assert.Contains("LeftControl", entries["Shortcut"].AllowedValues);
        Assert.Equal([("Ground", 1UL), ("Water", 2UL), ("Sky", 4UL)], entries["Hits"].Flags.Select(flag => (flag.Name, flag.Value)));
        Assert.Equal("None", entries["Hits"].FlagZeroName);
        Assert.Equal([1f, 2.5f, -3f], entries["Offset"].Struct.Split(entries["Offset"].Value));
        // The colour's components come back in the 0..255 scale, so red 1 becomes 255.
        Assert.Equal([255f, 0f, 0f, 255f], entries["Tint"].Struct.Split(entries["Tint"].Value));
        Assert.Equal(new object[] { "Advanced" }, entries["Count"].Tags);
        Assert.Equal("How many.", entries["Count"].Description);

        // EntryFacts: a SettingChanged handler, and an entry the plug-in bound but keeps in no field.
        Assert.Equal([true, false], new[] { "Enabled", "Count" }.Select(key => entries[key].HasSettingChangedHandler));
        Assert.Equal([true, false], new[] { "Dropped", "Count" }.Select(key => entries[key].CopiedAndDropped));

        var bepInEx = snapshot[2].ConfigFiles.Single();
        // BepInEx's own plate has a single file and no DLL path.
        Assert.Equal(("BepInEx.cfg", null), (bepInEx.Name, snapshot[2].DllPath));
        Assert.Equal(ValueKind.Flags, bepInEx.Entries.Single(entry => entry.Section == "Logging.Console" && entry.Key == "LogLevels").Kind);
    }

    // Staged values are written through each ConfigFile to disk, SaveOnConfigSet as it was.
    [Fact]
    public void WriteSavesStagedValuesToTheFiles()
    {
        // The test turns saving on set off to show that Write still saves; the last assertion
        // checks that the flag is left false.
        _alpha.Config.SaveOnConfigSet = false;
        var (page, row) = Page(Catalog(), "Alpha Mod");
        Assert.True(page.Stage(row("Count"), "7"));
        Assert.True(page.Stage(row("Shortcut"), "A + LeftShift"));
        Assert.True(page.Stage(row("Tint"), "00FF0080"));
        Assert.True(page.Stage(row("Depth"), "4"));

        // Settle canonicalises each staged text and groups the changes by file: Alpha's main file
        // and its extras file.
        var settled = page.Settle(ConfigWriter.Canonical);
        var written = settled.ByConfigFile.SelectMany(ConfigWriter.Write).ToList();

        // One written change for each of the four staged values.
        Assert.Equal(4, written.Count);
        Assert.Equal((7, new KeyboardShortcut(KeyCode.A, KeyCode.LeftShift), 4), (_alpha.Count.Value, _alpha.Shortcut.Value, _alpha.Extras.Depth.Value));
        var text = File.ReadAllText(_alpha.Config.ConfigFilePath);
        Assert.Contains("Count = 7", text);
        Assert.Contains("Shortcut = A + LeftShift", text);
        Assert.Contains("Tint = 00FF0080", text);
        Assert.Contains("Depth = 4", File.ReadAllText(_alpha.Extras.File.ConfigFilePath));
        Assert.Equal((false, true), (_alpha.Config.SaveOnConfigSet, _alpha.Extras.File.SaveOnConfigSet));
    }

    // A value the converter or the range refuses is not settled, and writing one leaves the file and the entry as they were.
    [Fact]
    public void RefusedValuesAreNotWritten()
    {
        var (_, row) = Page(Catalog(), "Alpha Mod");
        var before = File.ReadAllText(_alpha.Config.ConfigFilePath);

        // "abc" fails conversion and "50" falls outside 0..10, so both yield null; "8" comes back
        // as "8".
        Assert.Equal([null, null, "8"], new[] { "abc", "50", "8" }.Select(text => ConfigWriter.Canonical(row("Count"), text)));
        // Building the changes by hand skips Settle, so Write receives unconverted text and must
        // refuse it.
        var refused = new ConfigFileChanges(row("Count").ConfigFileId, "test.alpha", [new StagedChange(row("Count"), "abc")]);
        Assert.Throws<InvalidOperationException>(() => ConfigWriter.Write(refused));

        // The default of 5 and the file text are unchanged after the throw.
        Assert.Equal(5, _alpha.Count.Value);
        Assert.Equal(before, File.ReadAllText(_alpha.Config.ConfigFilePath));
    }

    // A file gone from disk is passed over on reload; the others still reload, and its entries keep their values.
    [Fact]
    public void ReloadPassesOverAMissingFile()
    {
        var catalog = Catalog();
        // The file is deleted after the catalog is built, so the catalog still lists Beta's file.
        File.Delete(_beta.Config.ConfigFilePath);
        Edit(_alpha.Extras.File.ConfigFilePath, "Depth = 2", "Depth = 6");

        var result = ConfigWriter.ReloadAll(catalog);

        // Alpha's two files reload; the missing file is counted neither as reloaded nor as failed.
        Assert.Equal((2, 0), (result.ConfigFilesReloaded, result.ConfigFilesFailed));
        // Only the edited entry is reported, with its old and new text.
        Assert.Equal([("Depth", "2", "6")], result.Changed.Select(change => (change.Row.Key, change.OldValue, change.NewValue)));
        // With no file to read, Loud keeps its default of false.
        Assert.False(_beta.Loud.Value);
    }

    /// <summary>
    /// A plain text replacement; if the text is not found, the file is rewritten unchanged.
    /// </summary>
    private static void Edit(string path, string from, string to) =>
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
}
