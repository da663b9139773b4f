namespace AskaConfigForge.Core;

using System.Text.RegularExpressions;

// What a setting's description says plainly about how to show it, each clue by one short
// pattern: a range ("Range: 0-100", "between 1 and 10"), a unit ("in seconds"), a zero word
// to the clause's end ("0 = off", "0 = no drip."), percent, advanced ("advanced setting"),
// and "requires X" naming an on/off setting of the same file. Number clues are read for
// numbers only; the rest for any kind.
internal sealed class DescriptionClues
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string Number = @"(-?\d+(?:\.\d+)?)";

    private static readonly Regex RangeWords = new($@"\b(?:range:?|between|from)\s*{Number}\s*(?:-|to|and)\s*{Number}", Options);
    private static readonly Regex UnitWords = new(@"\bin\s+(seconds|minutes|hours|days|meters|metres|degrees)\b", Options);
    private static readonly Regex ZeroWords = new(@"\b0\s*(?:=|:|means)\s*(\w[^.,;)\]]*?)\s*(?:[.,;)\]]|$)", Options);
    private static readonly Regex PercentWords = new(@"%|\bpercent(?:age)?\b", Options);
    private static readonly Regex AdvancedWords = new(@"\b(?:advanced|expert)\s+(?:settings?|options?|users?)\b", Options);
    private static readonly Regex RequiresWords = new(@"\brequires\s+(?:""([^""]+)""|(\w+))", Options);

    private DescriptionClues()
    {
    }

    internal Condition? EnabledWhen { get; private init; }
    internal bool Advanced { get; private init; }
    internal string? Min { get; private init; }
    internal string? Max { get; private init; }
    internal string? Unit { get; private init; }
    internal string? Zero { get; private init; }
    internal bool Percent { get; private init; }

    // The table gives the other settings' labels, so "requires" may name one as it is shown.
    internal static DescriptionClues Read(ConfigEntrySnapshot entry, IReadOnlyList<ConfigEntrySnapshot> fileEntries,
        PresentationTable table)
    {
        string description = entry.Description ?? "";
        bool number = entry.Kind == ValueKind.Number;
        var (min, max) = number ? RangeOf(entry.NumberType, description) : (null, null);
        return new DescriptionClues
        {
            EnabledWhen = Required(entry, fileEntries, table, description),
            Advanced = AdvancedWords.IsMatch(description),
            Min = min,
            Max = max,
            Unit = number ? Group(UnitWords, description) : null,
            Zero = number ? Group(ZeroWords, description) : null,
            Percent = number && PercentWords.IsMatch(description),
        };
    }

    private static string? Group(Regex words, string description)
    {
        Match match = words.Match(description);
        return match.Success ? match.Groups[1].Value : null;
    }

    // Both ends in the number's own form, or neither when one does not fit the type or they cross.
    private static (string? Min, string? Max) RangeOf(NumberType type, string description)
    {
        Match match = RangeWords.Match(description);
        if (!match.Success) return (null, null);
        string? min = NumberText.Canonical(type, match.Groups[1].Value);
        string? max = NumberText.Canonical(type, match.Groups[2].Value);
        return min is null || max is null || NumberText.BoundsCross(type, min, max) ? (null, null) : (min, max);
    }

    // "Requires X": X is on, where X is another on/off setting of the file by key or shown name.
    private static Condition? Required(ConfigEntrySnapshot own, IReadOnlyList<ConfigEntrySnapshot> fileEntries,
        PresentationTable table, string description)
    {
        Match match = RequiresWords.Match(description);
        if (!match.Success) return null;
        string name = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        ConfigEntrySnapshot? found = fileEntries.FirstOrDefault(other => other.Kind == ValueKind.Bool
            && !(other.Section == own.Section && other.Key == own.Key)
            && new[] { other.Key, ShownName.Of(other.Key), EntryPresentation.TagValuesOf(other, table).Label }
                .Any(shown => string.Equals(shown, name, StringComparison.OrdinalIgnoreCase)));
        if (found is null) return null;
        Condition? condition = Condition.Parse($"[{found.Section}]{found.Key}=true");
        return condition?.Section == found.Section && condition.Key == found.Key ? condition.Bind(found).Bound : null;
    }
}
