namespace AskaConfigForge.Core;

/// <summary>
/// Resolves how a setting is presented from its tags, the presentation table and the clues in
/// its description, so every view reads one result.
/// </summary>
internal sealed class EntryPresentation
{
    private EntryPresentation(ConfigEntrySnapshot entry, EntryTags tags, ConfigTagValues config,
        DescriptionClues clues, IReadOnlyList<ConfigEntrySnapshot> fileEntries)
    {
        var problems = new List<string>();
        VisibleWhen = Bound("visibleWhen", entry, config.VisibleWhen, fileEntries, problems);
        EnabledWhen = config.EnabledWhen.Count > 0
            ? Bound("enabledWhen", entry, config.EnabledWhen, fileEntries, problems)
            : clues.EnabledWhen;
        Browsable = IsBrowsable(tags, config);
        IsAdvanced = tags.IsAdvanced || (config.Advanced ?? clues.Advanced);
        ReadOnly = IsReadOnly(tags, config);
        DisplayName = config.Label ?? tags.DispName;
        Order = config.Order ?? tags.Order;
        TooltipText = config.Description ?? tags.Description;
        Category = config.Category ?? tags.Category;
        DeclaredTiming = config.DeclaredTiming is { } timing
            ? ConfigTags.Slower(tags.DeclaredTiming, timing)
            : tags.DeclaredTiming;
        Description = entry.Description;
        Step = config.Step;
        // The entry's own range wins, then bounds from the table, then the description's clues.
        bool infrastructure = entry.RangeMin is not null && entry.RangeMax is not null;
        bool declared = config.Min is not null || config.Max is not null;
        Min = infrastructure ? entry.RangeMin : declared ? config.Min : clues.Min;
        Max = infrastructure ? entry.RangeMax : declared ? config.Max : clues.Max;
        Color = config.Color ?? false;
        Unit = config.Unit ?? clues.Unit;
        Zero = config.Zero ?? clues.Zero;
        Precision = config.Precision;
        Percent = config.Percent ?? tags.ShowRangeAsPercent ?? (ManagerPercent(entry)
            || (clues.Percent && IsZeroToOne(entry.NumberType, Min, Max)));
        Problems = [.. tags.Problems, .. config.Problems, .. problems];
    }

    /// <summary>Browsable by the tags and not hidden by the table.</summary>
    internal static bool IsBrowsable(EntryTags tags, ConfigTagValues config)
        => tags.Browsable && config.Hidden != true;

    /// <summary>The table's read-only, falling back to the tags'.</summary>
    internal static bool IsReadOnly(EntryTags tags, ConfigTagValues config)
        => config.ReadOnly ?? tags.ReadOnly;

    internal static EntryPresentation Resolve(ConfigEntrySnapshot entry,
        IReadOnlyList<ConfigEntrySnapshot> fileEntries, PresentationTable table)
        => new(entry, ConfigTags.Read(entry.Tags ?? []), TagValuesOf(entry, table),
            DescriptionClues.Read(entry, fileEntries, table), fileEntries);

    /// <summary>The table's merged records, folded against the native declaration.</summary>
    internal static ConfigTagValues TagValuesOf(ConfigEntrySnapshot entry, PresentationTable table)
        => ConfigTagValues.Read(entry.Tags ?? [], entry.Kind, entry.NumberType,
            table?.Of(entry.Section, entry.Key) ?? []);

    /// <summary>The usual percent ranges: 0-100 or 1-100 for whole numbers, 0-1 for decimals.</summary>
    private static bool ManagerPercent(ConfigEntrySnapshot entry)
        => entry.RangeMin is not null && entry.RangeMax is not null &&
            (entry.NumberType == NumberType.Int32
                ? (Is(entry, entry.RangeMin, "0") || Is(entry, entry.RangeMin, "1")) && Is(entry, entry.RangeMax, "100")
                : entry.NumberType == NumberType.Single && Is(entry, entry.RangeMin, "0") && Is(entry, entry.RangeMax, "1"));

    private static bool Is(ConfigEntrySnapshot entry, string? end, string number)
        => NumberText.Compare(entry.NumberType, end!, number) == 0;

    private static bool IsZeroToOne(NumberType type, string? min, string? max)
        => min is not null && max is not null &&
            NumberText.Compare(type, min, "0") == 0 && NumberText.Compare(type, max, "1") == 0;

    /// <summary>The last condition that binds; each one that does not is reported.</summary>
    private static Condition? Bound(string key, ConfigEntrySnapshot own, IReadOnlyList<Condition> conditions,
        IReadOnlyList<ConfigEntrySnapshot> fileEntries, List<string> problems)
    {
        Condition? bound = null;
        foreach (var condition in conditions)
        {
            var (boundCondition, refused) = condition.Bind(comparison => BindComparison(own, comparison, fileEntries));
            if (boundCondition is null) problems.Add($"{key}: {refused}; it is ignored.");
            else bound = boundCondition;
        }
        return bound;
    }

    private static (Condition? Condition, string Refused) BindComparison(ConfigEntrySnapshot own,
        Condition comparison, IReadOnlyList<ConfigEntrySnapshot> fileEntries)
    {
        var found = fileEntries.FirstOrDefault(entry =>
            entry.Section == comparison.Section && entry.Key == comparison.Key);
        if (found is null) return (null, "this config file has no setting [" + comparison.Section + "]" + comparison.Key);
        if (found.Section == own.Section && found.Key == own.Key)
            return (null, "a condition cannot name its own setting");
        return comparison.Bind(found);
    }

    /// <summary>When the setting is shown.</summary>
    internal Condition? VisibleWhen { get; }
    /// <summary>When the setting is enabled.</summary>
    internal Condition? EnabledWhen { get; }
    /// <summary>True to offer the setting at all.</summary>
    internal bool Browsable { get; }
    /// <summary>Kept under Advanced.</summary>
    internal bool IsAdvanced { get; }
    /// <summary>True when the setting is not to be edited.</summary>
    internal bool ReadOnly { get; }
    /// <summary>The table's label, else the tags' display name.</summary>
    internal string DisplayName { get; }
    /// <summary>The table's order, else the tags'.</summary>
    internal int? Order { get; }
    /// <summary>The table's description, else the tags'.</summary>
    internal string? TooltipText { get; }
    /// <summary>The table's category, else the tags'.</summary>
    internal string? Category { get; }
    /// <summary>The slower of the tags' and the table's declared timings.</summary>
    internal EffectTiming? DeclaredTiming { get; }
    /// <summary>The entry's own description.</summary>
    internal string? Description { get; }
    internal decimal? Step { get; }
    internal string? Min { get; }
    internal string? Max { get; }
    internal bool Color { get; }
    internal string? Unit { get; }
    internal string? Zero { get; }
    internal int? Precision { get; }
    internal bool Percent { get; }
    /// <summary>What to say about what is wrong.</summary>
    internal IReadOnlyList<string> Problems { get; }
}
