namespace AskaConfigForge.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class PlateSearchResult
{
    internal PlateSearchResult(IReadOnlyList<int> indices, bool showsReloadPlate)
    {
        Indices = indices;
        ShowsReloadPlate = showsReloadPlate;
    }

    // Positions into the plates the caller offered whose names contain the text.
    public IReadOnlyList<int> Indices { get; }

    // Whether the external-change plate is shown at all: it is a notice of a change,
    // not a search result, so it shows only with no text.
    public bool ShowsReloadPlate { get; }
}

public sealed class PageSearchResult
{
    private readonly HashSet<SettingRow> _shown;

    internal PageSearchResult(IReadOnlyList<PageSection> sections, IReadOnlyList<PageSection> advancedSections)
    {
        Sections = sections;
        AdvancedSections = advancedSections;
        _shown = new HashSet<SettingRow>(sections.Concat(advancedSections).SelectMany((PageSection section) => section.Rows));
    }

    public IReadOnlyList<PageSection> Sections { get; }

    // The advanced sections that hold matching rows.
    public IReadOnlyList<PageSection> AdvancedSections { get; }

    // Whether any row matched: the page then says so rather than going silent.
    public bool HasMatches => _shown.Count > 0;

    // Whether the row is in one of the kept sections, advanced sections included.
    public bool Shows(SettingRow row) => _shown.Contains(row);
}

// Filters plates and page sections by a search text.
public static class Search
{
    // Only a non-blank text searches; a page whose text is absent or whitespace is
    // not in search mode.
    public static bool IsActive(string? text) => !string.IsNullOrWhiteSpace(text);

    public static PlateSearchResult Plates(IReadOnlyList<Plate> plates, string text)
    {
        var indices = new List<int>();
        for (int index = 0; index < plates.Count; index++)
            if (Matches(plates[index].Name, text))
                indices.Add(index);

        return new PlateSearchResult(indices, !IsActive(text));
    }

    public static PageSearchResult Page(ModPage page, string text) =>
        new(Kept(page, page.Sections, text), Kept(page, page.AdvancedSections, text));

    // A section keeps its shown rows that match by name or tooltip, or all its shown rows
    // when its title matches; a section with none is dropped whole. File headers are
    // decided as for the whole page.
    private static IReadOnlyList<PageSection> Kept(ModPage page, IReadOnlyList<PageSection> sections, string text)
    {
        var kept = new List<PageSection>();
        foreach (PageSection section in sections)
        {
            bool titleMatches = Matches(section.Title, text);
            var rows = section.Rows.Where((SettingRow row) => page.IsShown(row) && (titleMatches || Matches(row.DisplayName, text) || Matches(row.TooltipText, text))).ToList();
            if (rows.Count > 0)
                kept.Add(new PageSection(section, rows));
        }

        return ModPage.WithFileHeaders(kept, page.ShowsFileHeaders);
    }

    // No text, nothing fails; otherwise a plain, case-insensitive substring match. A
    // `null` shown text holds no text, so it never matches.
    private static bool Matches(string? shown, string text) =>
        !IsActive(text) || shown is not null && shown.IndexOf(text.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0;
}
