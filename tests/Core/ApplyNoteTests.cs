/*
 * Checks how ApplyNote builds a note from a write result, the changes still staged and the refused
 * ones. Written changes are grouped into lines by when they take effect. Refusals are kept out of
 * the not-applied list. Fit trims refusals to a line budget. A last case checks that a page's
 * settled changes are grouped per config file. Pages come from Fixture, and Changes wraps named
 * rows of one page as staged changes with the value "1".
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class ApplyNoteTests
{
    /// <summary>
    /// Five settings, one per timing tag plus a second restart one, so the restart line must
    /// collect two names; Unsure has no tag and ends up on the Unknown line.
    /// </summary>
    private static ModPage Page() => Fixture.Page(
        Fixture.Number("Restart1", "0") with { Tags = ["RequiresRestart"] },
        Fixture.Number("World", "0") with { Tags = ["RequiresWorldReload"] },
        Fixture.Number("Now", "0") with { Tags = ["AppliesImmediately"] },
        Fixture.Number("Unsure", "0"),
        Fixture.Number("Restart2", "0") with { Tags = ["RequiresRestart"] });

    private static List<StagedChange> Changes(ModPage page, params string[] keys)
        => keys.Select(key => new StagedChange(page.Row(key), "1")).ToList();

    [Theory]
    [InlineData(true, NoteLineKind.WorldReloadInWorld)]
    [InlineData(false, NoteLineKind.WorldReloadOnMainMenu)]
    public void TheWrittenChangesAreGroupedByWhenTheyTakeEffect(bool worldLoaded, NoteLineKind worldLine)
    {
        var page = Page();
        // Keys are given out of page order, and the restart line later lists Restart2 before
        // Restart1, so names follow the order of the written list rather than the page.
        var written = Changes(page, "Restart2", "World", "Now", "Unsure", "Restart1");

        var note = ApplyNote.For(new ApplyResult(written), [], [], worldLoaded);

        // The line order is Applied, Restart, world reload, Unknown whatever order the changes
        // came in; which world-reload kind appears depends only on worldLoaded.
        Assert.Equal([NoteLineKind.Applied, NoteLineKind.Restart, worldLine, NoteLineKind.Unknown], note.Lines.Select(line => line.Kind));
        Assert.Equal(["Restart2", "Restart1"], note.Lines[1].Names);
        Assert.False(note.IsError);
    }

    [Fact]
    public void WhatWasRefusedIsNotAlsoListedAsNotApplied()
    {
        var page = Page();
        var refused = Changes(page, "Now");
        var stillStaged = Changes(page, "Now", "Unsure");

        // Nothing was written and Now was refused, so of the two still staged only Unsure is
        // reported as not applied, and the note counts as an error.
        var note = ApplyNote.For(new ApplyResult([]), stillStaged, refused, false);

        Assert.False(note.Applied);
        Assert.Empty(note.Lines);
        Assert.Equal(["Unsure"], note.NotApplied);
        Assert.True(note.IsError);
    }

    [Theory]
    [InlineData(5, 2, 1)] // everything fits
    [InlineData(4, 1, 2)] // one refusal kept, one moved by name into the not-applied list
    [InlineData(3, 0, 3)]
    public void FitMovesTheRefusalsThatDoNotFitIntoTheNotAppliedList(int mostLines, int keptRefused, int notApplied)
    {
        var page = Page();
        var written = Changes(page, "Restart1");
        var refused = Changes(page, "Now", "World");
        var stillStaged = Changes(page, "Now", "World", "Unsure");
        var note = ApplyNote.For(new ApplyResult(written), stillStaged, refused, false); // lines: applied, restart

        // With two note lines, a budget of 5 keeps both refusals; each line less moves one refusal
        // by name into the not-applied list, and Unsure stays last in that list.
        var (fitRefused, fitNotApplied) = note.Fit(mostLines);

        Assert.Equal(keptRefused, fitRefused.Count);
        Assert.Equal(notApplied, fitNotApplied.Count);
        Assert.Equal("Unsure", fitNotApplied[^1]);
    }

    [Fact]
    public void SettledChangesGroupByConfigFile()
    {
        var plugin = new PluginSnapshot
        {
            Guid = "mod", Name = "Mod", Version = "1",
            ConfigFiles =
            [
                new ConfigFileSnapshot { Id = "one", Name = "one.cfg", Entries = [Fixture.Number("A", "1"), Fixture.Number("C", "1")] },
                new ConfigFileSnapshot { Id = "two", Name = "two.cfg", Entries = [Fixture.Number("B", "1")] },
            ],
        };
        var page = Fixture.Catalog(plugin).Page(0);
        // Staging A, B, C interleaves the two files, since A and C are in one.cfg and B in
        // two.cfg.
        foreach (var key in new[] { "A", "B", "C" }) page.Stage(page.Row(key), "2");

        // The converter returns each value unchanged, so every change is ready and only the
        // grouping by file is checked.
        var files = page.Settle((row, value) => value).ByConfigFile;

        Assert.Equal([("one", 2), ("two", 1)], files.Select(file => (file.ConfigFileId, file.Changes.Count)));
        Assert.All(files, file => Assert.Equal("mod", file.PluginGuid));
    }
}
