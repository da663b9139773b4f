/*
 * Checks Search over the plate catalog and over one page. Plate search trims the query and matches
 * names regardless of case, returns indices into the catalog, and offers the reload plate only for
 * a blank query. Page search matches row names, tooltips and section titles, keeps advanced
 * sections apart, and skips rows whose visibility condition hides them.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class SearchTests
{
    [Theory]
    [InlineData("", new[] { "Big Map", "Map Markers", "Tool Belt" }, true)]
    [InlineData("  ", new[] { "Big Map", "Map Markers", "Tool Belt" }, true)]
    [InlineData("MAP", new[] { "Big Map", "Map Markers" }, false)]
    [InlineData(" tool ", new[] { "Tool Belt" }, false)]
    [InlineData("zzz", new string[0], false)]
    public void PlatesMatchTheirNameIgnoringCase(string text, string[] names, bool reloadPlate)
    {
        // The plugins are given in a different order from the expected names, so the asserted
        // order comes from the catalog and not from the arguments.
        var plates = Fixture.Catalog(Fixture.Plugin("MapMarkers"), Fixture.Plugin("ToolBelt"), Fixture.Plugin("BigMap")).Plates;

        var result = Search.Plates(plates, text);

        Assert.Equal(names, result.Indices.Select(index => plates[index].Name));
        Assert.Equal(reloadPlate, result.ShowsReloadPlate);
    }

    /// <summary>
    /// "Hidden" shows only when [General]On is true, "Tip" carries a description, and "Deep" sits
    /// in an advanced section titled Lanterns.
    /// </summary>
    private static ModPage Page() => Fixture.Page(
        "\"Hidden\":{\"visibleWhen\":\"[General]On=true\"},\"Tip\":{\"description\":\"Sets the lantern glow\"}",
        Fixture.Bool("On"), Fixture.Number("Lantern", "1"), Fixture.Number("Hidden", "1"), Fixture.Number("Tip", "1"),
        Fixture.Number("Deep", "1") with { Section = "Lanterns", Tags = ["Advanced"] });

    [Theory]
    [InlineData("lantern", new[] { "Lantern", "Tip" }, new[] { "Deep" })] // the advanced section's title matches
    [InlineData("GLOW", new[] { "Tip" }, new string[0])] // by the tooltip
    [InlineData("hidden", new string[0], new string[0])] // a row its condition hides is not found
    public void APageKeepsTheMatchingShownRows(string text, string[] keys, string[] advanced)
    {
        // "lantern" finds Lantern by name and Tip by its description; Deep is found through its
        // section title and lands in AdvancedSections.
        var result = Search.Page(Page(), text);

        Assert.Equal(keys, result.Sections.SelectMany(section => section.Rows).Select(row => row.Key));
        Assert.Equal(advanced, result.AdvancedSections.SelectMany(section => section.Rows).Select(row => row.Key));
        Assert.Equal(keys.Length + advanced.Length > 0, result.HasMatches);
    }

    [Fact]
    public void ASectionTitleMatchKeepsAllItsShownRows()
    {
        var page = Page();

        // "gener" matches the General title, which keeps every shown row of that section; Hidden
        // stays out because its condition hides it.
        var result = Search.Page(page, "gener");

        Assert.Equal(["On", "Lantern", "Tip"], result.Sections.Single().Rows.Select(row => row.Key));
        Assert.True(result.Shows(page.Row("Tip")));
        Assert.False(result.Shows(page.Row("Deep")));
    }
}
