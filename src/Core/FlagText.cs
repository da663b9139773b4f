namespace AskaConfigForge.Core;

/// <summary>One declared bit: its name and its value.</summary>
public sealed record FlagFact(string Name, ulong Value);

/// <summary>
/// How a flags setting's value is read and written as text: the declared names, or the number
/// itself when the value is zero or names a bit the declaration does not have.
/// </summary>
internal static class FlagText
{
    /// <summary>A number, or names separated by commas, whose OR is the value.</summary>
    internal static bool TryParse(IReadOnlyList<FlagFact> flags, string? zeroName, string text, out ulong bits)
    {
        bits = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (ulong.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out bits)) return true;
        foreach (var part in text.Split(',')) // comma is the one separator
        {
            var name = part.Trim();
            var flag = flags.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            if (flag is not null) bits |= flag.Value;
            else if (zeroName is null || !string.Equals(zeroName, name, StringComparison.OrdinalIgnoreCase))
            {
                bits = 0;
                return false;
            }
        }
        return true;
    }

    internal static bool IsOn(FlagFact flag, ulong bits) => (bits & flag.Value) == flag.Value;
    internal static ulong Toggle(FlagFact flag, ulong bits, bool on) => on ? bits | flag.Value : bits & ~flag.Value;

    /// <summary>
    /// The names of the flags that are on, ordered by value, leaving out each one that a larger
    /// flag that is on already covers.
    /// </summary>
    internal static IReadOnlyList<string> Names(IReadOnlyList<FlagFact> flags, ulong bits)
    {
        var on = flags.Where(flag => IsOn(flag, bits)).ToList();
        // A flag covered by a larger one that is on is left to the larger one.
        return on
            .Where(flag => !on.Any(other => other.Value != flag.Value && (other.Value & flag.Value) == flag.Value))
            .OrderBy(flag => flag.Value)
            .Select(flag => flag.Name)
            .ToList();
    }

    /// <summary>
    /// The names joined by the separator; the number when a bit carries no name, and the zero
    /// name or "0" when no flag is on.
    /// </summary>
    internal static string Join(IReadOnlyList<FlagFact> flags, string? zeroName, ulong bits, string separator)
    {
        if (flags.Aggregate(bits, (rest, flag) => rest & ~flag.Value) != 0)
            return bits.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var names = Names(flags, bits);
        return names.Count > 0 ? string.Join(separator, names) : zeroName ?? "0";
    }
}
