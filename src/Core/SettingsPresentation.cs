/*
 * Holds the immutable results of plate and page searches. PageSearchResult gathers every row of
 * both section lists into a set, so Shows and HasMatches answer without rescanning the sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core;

/// <summary>
/// A plate search's outcome: the plates' indices, and whether a reload plate is showing.
/// </summary>
public sealed class PlateSearchResult
{
    internal PlateSearchResult(IReadOnlyList<int> indices, bool showsReloadPlate)
    {
        Indices = indices;
        ShowsReloadPlate = showsReloadPlate;
    }

    public IReadOnlyList<int> Indices { get; }

    public bool ShowsReloadPlate { get; }
}

/// <summary>
/// A page search's outcome: the matching sections of both regions, and which rows they show.
/// </summary>
public sealed class PageSearchResult
{
    private readonly HashSet<SettingRow> _shown;

    internal PageSearchResult(IReadOnlyList<PageSection> sections, IReadOnlyList<PageSection> advancedSections)
    {
        Sections = sections;
        AdvancedSections = advancedSections;
        // Built once here. A row listed in both regions counts once, and sections that hold no
        // rows add nothing, so HasMatches is false when every section is empty.
        _shown = new HashSet<SettingRow>(sections.Concat(advancedSections).SelectMany(section => section.Rows));
    }

    public IReadOnlyList<PageSection> Sections { get; }

    public IReadOnlyList<PageSection> AdvancedSections { get; }

    public bool HasMatches => _shown.Count > 0;

    /// <summary>Whether a row is shown in either region.</summary>
    public bool Shows(SettingRow row) => _shown.Contains(row);
}
