/*
 * Covers ModCatalog and the write and reload paths around it. Plugins are grouped into plates by
 * their folder under the plugins root, a config file listed by several plugins appears once, and
 * tag problems are reported once per setting. The private Store fakes IConfigStore. It records
 * each call in Calls and keeps live values apart from a Disk copy that Save takes and Reload
 * copies back. Tests hook Taken, OnSave and OnReload to make a mod adjust a value or a step fail.
 * ConfigWrite and ConfigReload are driven against it, and the recorded call sequence is compared.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class CatalogTests
{
    /// <summary>
    /// DllPath is the given dll joined under /plugins, or null when none is given; the default
    /// version carries a +abc build suffix that plates show as v1.2.0.
    /// </summary>
    private static PluginSnapshot Plugin(string guid, string name, string dll, string version = "1.2.0+abc", params ConfigEntrySnapshot[] entries) => new()
    {
        Guid = guid, Name = name, Version = version, DllPath = dll == null ? null : Path.Combine("/plugins", dll), Entries = entries,
    };

    [Fact]
    public void PluginsInOneFolderShareAPlateNamedAfterTheFolder()
    {
        // The two dlls sit in cool_tools under different casing yet form one plate, named after
        // the folder with the underscore shown as a space; plugins without a dll are plated by
        // their own name.
        var catalog = Fixture.Catalog(
            Plugin("a", "FirstPart", "cool_tools/a.dll"),
            Plugin("b", "SecondPart", "Cool_Tools/sub/b.dll", "2", Fixture.Number("N", "1"), Fixture.Number("H", "1") with { Tags = ["Hidden"] }),
            Plugin("c", "AskaMapMarkers", "MapMarkers.dll"),
            Plugin("d", "!Pinned", null),
            Plugin("e", "_Base", null),
            Plugin(ModCatalog.BepInExGuid, "ignored", null, "1.2.0", Fixture.Number("L", "1")));

        // The ! prefix is dropped and that plate comes first, the BepInEx guid is plated as
        // BepInEx whatever its name, the build suffix is gone from versions, and only the folder
        // plate has a Folder and no version.
        Assert.Equal([("Pinned", "P", "v1.2.0", null), ("_Base", "B", "v1.2.0", null), ("Aska Map Markers", "MM", "v1.2.0", null), ("BepInEx", "B", "v1.2.0", null), ("cool tools", "CT", null, "/plugins/cool_tools")],
            catalog.Plates.Select(plate => (plate.Name, plate.Initials, plate.Version, plate.Folder)));
        Assert.Equal(["a", "b"], catalog.Plates[4].PluginGuids);
        Assert.Equal(1, catalog.Plates[4].SettingCount); // browsable entries only
        Assert.Empty(catalog.Page(3).Sections); // BepInEx's settings are all advanced
        Assert.Single(catalog.Page(3).AdvancedSections);
    }

    [Fact]
    public void ADllOutsideThePluginsFolderOrARepeatedEntryIsRefused()
    {
        // A dll whose path climbs out of the plugins root is refused.
        Assert.Throws<ArgumentException>(() => new ModCatalog("/plugins", [Plugin("a", "A", "../a.dll")]));
        // The same section and key listed twice in one plugin is refused.
        Assert.Throws<ArgumentException>(() => Fixture.Catalog(Fixture.Plugin("a", Fixture.Number("N", "1"), Fixture.Number("N", "2"))));
    }

    [Fact]
    public void AStandardFileListedByTwoModsGoesToItsOwnersAndCopiesAreMerged()
    {
        // All three listings share the id shared: the owner's copy marks N dropped, the helper's
        // copy gives M a handler and adds K, and lent lacks IsStandard and sits in another folder.
        var shared = new ConfigFileSnapshot { Id = "shared", Name = "shared.cfg", IsStandard = true, Entries = [Fixture.Number("N", "1") with { CopiedAndDropped = true }, Fixture.Number("M", "1")] };
        var copy = new ConfigFileSnapshot { Id = "shared", Name = "shared.cfg", IsStandard = true, Entries = [Fixture.Number("N", "1"), Fixture.Number("M", "1") with { HasSettingChangedHandler = true }, Fixture.Number("K", "1")] };
        var lent = new ConfigFileSnapshot { Id = "shared", Name = "shared.cfg", Entries = [Fixture.Number("N", "1")] };
        var catalog = Fixture.Catalog(
            new PluginSnapshot { Guid = "owner", Name = "Owner", Version = "1", DllPath = "/plugins/Owner/o.dll", ConfigFiles = [shared] },
            new PluginSnapshot { Guid = "helper", Name = "Helper", Version = "1", DllPath = "/plugins/Owner/h.dll", ConfigFiles = [copy] },
            new PluginSnapshot { Guid = "other", Name = "Other", Version = "1", DllPath = "/plugins/Other/x.dll", ConfigFiles = [lent] });

        // Owner and helper share the Owner folder plate; Other keeps its own plate, and no config
        // file is listed for it.
        Assert.Equal(["Other", "Owner"], catalog.Plates.Select(plate => plate.Name));
        Assert.Empty(catalog.ConfigFileNames(0));
        var page = catalog.Page(1);
        Assert.Equal(EffectTiming.Unknown, page.Row("N").Timing); // dropped only when every copy drops it
        Assert.Equal(EffectTiming.AtOnce, page.Row("M").Timing); // a handler in either copy
        Assert.NotNull(page.Row("K")); // listed by the second copy alone
        // The three listings yield one config file in the catalog.
        Assert.Single(catalog.ConfigFiles());
    }

    [Fact]
    public void TagProblemsAreLoggedOncePerSetting()
    {
        var warnings = new List<string>();
        var plugin = Fixture.Plugin("mod", Fixture.Number("N", "1") with { Tags = ["config:min=x;max=y"] }, Fixture.Number("Fine", "1"));
        // ProblemLog sends each message to warnings, and the same log serves two catalogs built
        // from one plugin.
        var log = new ProblemLog(warnings.Add);

        new ModCatalog("/plugins", [plugin], log);
        new ModCatalog("/plugins", [plugin], log);

        // Both builds together give one warning naming the plugin and setting and listing both bad
        // tag parts; Fine adds nothing.
        Assert.Equal("The tags on mod 'General.N': min=x is not a Int32 value; it is ignored. max=y is not a Int32 value; it is ignored.", Assert.Single(warnings));
    }

    private sealed class Store(Dictionary<string, string> values) : IConfigStore
    {
        public readonly List<string> Calls = [];
        /// <summary>
        /// Disk is what the last Save captured; presetting it stands for the file changing
        /// underneath, since Reload copies it back over the live values.
        /// </summary>
        public Dictionary<string, string> Disk = new(values);
        /// <summary>
        /// Maps a written value to what the store keeps, so a test can make a write not stick.
        /// </summary>
        public Func<string, string, string> Taken = (key, value) => value;
        public Action OnSave = () => { };
        public Action OnReload = () => { };

        /// <summary>
        /// Reads by key alone and ignores section, so keys must be unique across a test's entries.
        /// </summary>
        public string GetSerializedValue(string section, string key) => values[key];

        public void SetSerializedValue(string section, string key, string value)
        {
            Calls.Add($"set {key}={value}");
            values[key] = Taken(key, value);
        }

        public void Save()
        {
            Calls.Add("save");
            OnSave();
            // Disk is captured after OnSave, so a save that throws leaves Disk at its previous
            // contents.
            Disk = new(values);
        }

        public void Reload()
        {
            Calls.Add("reload");
            OnReload();
            // OnReload runs first, so a test can change Disk or throw before anything is copied;
            // only keys present in Disk are restored.
            foreach (var (key, value) in Disk) values[key] = value;
        }
    }

    /// <summary>
    /// Builds a page with A and B at 1, stages A=2 and B=3, and returns the staged changes.
    /// </summary>
    private static (ModPage Page, List<StagedChange> Changes) Staged(string guid = "mod")
    {
        var page = Fixture.Catalog(Fixture.Plugin(guid, Fixture.Number("A", "1"), Fixture.Number("B", "1"))).Page(0);
        page.Stage(page.Row("A"), "2");
        page.Stage(page.Row("B"), "3");
        return (page, page.StagedChanges.ToList());
    }

    /// <summary>
    /// Discards the message and exception of an error or warning callback.
    /// </summary>
    private static readonly Action<string, Exception> Ignore = (_, _) => { };

    [Fact]
    public void WriteSavesReloadsAndReadsBackWhatTheStoreHolds()
    {
        var (_, changes) = Staged();
        var store = new Store(new() { ["A"] = "1", ["B"] = "1" });
        store.OnReload = () => store.Disk["B"] = "4"; // the mod adjusts a value as it reads

        var written = ConfigWrite.Write("mod", store, changes, Ignore, Ignore);

        // Both sets, a save, a reload for the mod to read them, then a second save; the returned
        // values are read after the reload, so B reports 4 instead of the staged 3.
        Assert.Equal(["set A=2", "set B=3", "save", "reload", "save"], store.Calls);
        Assert.Equal(["2", "4"], written.Select(change => change.Value));
    }

    [Fact]
    public void BepInExIsSavedWithoutAReload()
    {
        var (_, changes) = Staged(ModCatalog.BepInExGuid);
        var store = new Store(new() { ["A"] = "1", ["B"] = "1" });

        // For the BepInEx guid the sequence ends at the first save: no reload and no second save.
        ConfigWrite.Write(ModCatalog.BepInExGuid, store, changes, Ignore, Ignore);

        Assert.Equal(["set A=2", "set B=3", "save"], store.Calls);
    }

    [Fact]
    public void AValueThatDoesNotTakeRestoresWhatWasWritten()
    {
        var (_, changes) = Staged();
        var store = new Store(new() { ["A"] = "2", ["B"] = "1" }); // A already holds its new value
        // Any new value for B is kept as 9, so B's write does not stick.
        store.Taken = (key, value) => key == "B" && value != "1" ? "9" : value;

        Assert.Throws<InvalidOperationException>(() => ConfigWrite.Write("mod", store, changes, Ignore, Ignore));

        // The write throws after setting B back to 1; A is not written again and nothing is saved.
        Assert.Equal(["set A=2", "set B=3", "set B=1"], store.Calls);
    }

    [Fact]
    public void AFailedSaveRestoresAndSavesTheOriginals()
    {
        var (_, changes) = Staged();
        var store = new Store(new() { ["A"] = "1", ["B"] = "1" });
        var errors = new List<string>();
        var saves = 0;
        // Only the first save throws; the one after the originals are put back succeeds.
        store.OnSave = () => { if (saves++ == 0) throw new IOException("disk full"); };

        Assert.Throws<IOException>(() => ConfigWrite.Write("mod", store, changes, (message, _) => errors.Add(message), Ignore));

        // Both settings are set back to 1 and saved, so Disk ends at the originals, and the error
        // callback is never called.
        Assert.Equal(["set A=2", "set B=3", "save", "set A=1", "set B=1", "save"], store.Calls);
        Assert.Equal(new Dictionary<string, string> { ["A"] = "1", ["B"] = "1" }, store.Disk);
        Assert.Empty(errors);
    }

    [Fact]
    public void AFailedReloadKeepsTheSavedValuesAndWarns()
    {
        var (_, changes) = Staged();
        var store = new Store(new() { ["A"] = "1", ["B"] = "1" });
        var warnings = new List<string>();
        store.OnReload = () =>
        {
            // Stands for a reload that read B as 7 before failing.
            store.SetSerializedValue("S", "B", "7"); // read part way
            throw new InvalidOperationException();
        };

        var written = ConfigWrite.Write("mod", store, changes, Ignore, (message, _) => warnings.Add(message));

        // The write still returns without a second save, reports the values the store holds after
        // the partial reload, and sends exactly one warning.
        Assert.Equal(["set A=2", "set B=3", "save", "reload", "set B=7"], store.Calls);
        Assert.Equal(["2", "7"], written.Select(change => change.Value));
        Assert.StartsWith("Reloading mod after it was saved failed", Assert.Single(warnings));
    }

    [Fact]
    public void ReloadReportsTheChangedSettingsOfEveryFileItCouldRead()
    {
        // One plugin's file changed on disk, one's reload throws, one has no store, and the lookup
        // throws for any other id, BepInEx included.
        var catalog = Fixture.Catalog(
            Fixture.Plugin("one", Fixture.Number("A", "1") with { Tags = ["RequiresRestart"] }, Fixture.Number("B", "1")),
            Fixture.Plugin("two", Fixture.Number("C", "1")),
            Fixture.Plugin("gone", Fixture.Number("D", "1")),
            Fixture.Plugin(ModCatalog.BepInExGuid, Fixture.Number("E", "1")));
        // A differs between the live values and Disk, so reloading moves it from 1 to 5; B is the
        // same on both sides.
        var one = new Store(new() { ["A"] = "1", ["B"] = "1" }) { Disk = new() { ["A"] = "5", ["B"] = "1" } };
        var two = new Store(new() { ["C"] = "1" }) { Disk = new() { ["C"] = "2" } };
        two.OnReload = () => throw new InvalidOperationException();
        var warnings = new List<string>();

        var result = ConfigReload.Run(catalog, id => id switch { "one" => one, "two" => two, "gone" => null, _ => throw new InvalidOperationException() },
            (message, _) => warnings.Add(message));

        // two's failing reload is the only failure and gives the only warning; gone, with no
        // store, counts neither as reloaded nor as failed.
        Assert.Equal(1, result.ConfigFilesReloaded);
        Assert.Equal(1, result.ConfigFilesFailed);
        var changed = Assert.Single(result.Changed);
        Assert.Equal(("A", "1", "5"), (changed.Row.Key, changed.OldValue, changed.NewValue));
        // A carries RequiresRestart, so the reload note has one Restart line counting one setting.
        var line = Assert.Single(ReloadNote.For(result).Lines);
        Assert.Equal((ReloadNoteKind.Restart, 1), (line.Kind, line.Count));
        Assert.Single(warnings);
    }
}
