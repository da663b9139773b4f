/*
 * Checks whether a StructFact's Split and Compose delegates turn a value's text into float
 * components and back without loss. The wrappers turn any exception or malformed result into null.
 * Holds accepts 2 to 4 components when both the current and the default text split and recompose
 * to exactly the same string. HoldsColor needs exactly 4 components: both texts must split into
 * whole numbers from 0 to 255 that survive compose-then-split, and the fixed Probes must survive
 * too. Labels, Shown and TryParse supply axis names and invariant-culture number text for single
 * components.
 */
using System.Globalization;

namespace AskaConfigForge.Core;

internal static class VectorText
{
    internal const int MostComponents = 4;

    private static readonly string[] AxisLabels = ["X", "Y", "Z", "W"];

    /// <summary>
    /// Each probe is four whole byte values, and HoldsColor requires every one to come back
    /// identical after Compose then Split; for example, 127 must return as exactly 127.
    /// </summary>
    private static readonly float[][] Probes =
    [
        [1, 1, 1, 255],
        [127, 127, 127, 255],
        [254, 254, 254, 255],
    ];

    internal static IReadOnlyList<string> Labels(int count) => AxisLabels.Take(count).ToList();

    internal static bool Holds(StructFact? fact, string value, string defaultValue)
        => fact is not null
            && fact.Count >= 2
            && fact.Count <= MostComponents
            && fact.Compose is not null
            && fact.Split is not null
            && RoundTrips(fact, value)
            && RoundTrips(fact, defaultValue);

    internal static bool HoldsColor(StructFact? fact, string value, string defaultValue)
        => fact is not null
            && fact.Count == 4
            && fact.Compose is not null
            && fact.Split is not null
            && KeepsBytes(fact, value)
            && KeepsBytes(fact, defaultValue)
            && Probes.All(probe => Keeps(fact, probe));

    private static bool KeepsBytes(StructFact fact, string text)
    {
        IReadOnlyList<float>? parts = Split(fact, text);

        return parts is not null && IsBytes(parts) && Keeps(fact, parts);
    }

    private static bool Keeps(StructFact fact, IReadOnlyList<float> parts)
    {
        string? composed = Compose(fact, parts);
        IReadOnlyList<float>? split = composed is null ? null : Split(fact, composed);

        // SequenceEqual compares floats exactly, so a component that comes back as 126.99999
        // instead of 127 fails.
        return split is not null && split.SequenceEqual(parts);
    }

    internal static IReadOnlyList<float> Bytes(Rgba color)
        => [color.R, color.G, color.B, color.A];

    /// <summary>
    /// IsBytes has already confirmed each part is a whole number from 0 to 255, so the byte casts
    /// cannot wrap.
    /// </summary>
    internal static Rgba? ColorOf(IReadOnlyList<float>? parts)
        => parts is null || !IsBytes(parts)
            ? null
            : new Rgba((byte)parts[0], (byte)parts[1], (byte)parts[2], (byte)parts[3]);

    private static bool IsBytes(IReadOnlyList<float> parts)
        => parts.All(part => part >= 0 && part <= 255 && part == MathF.Floor(part));

    private static bool RoundTrips(StructFact fact, string text)
    {
        IReadOnlyList<float>? parts = Split(fact, text);

        return parts is not null && Compose(fact, parts) == text;
    }

    internal static IReadOnlyList<float>? Split(StructFact fact, string? text)
    {
        try
        {
            IReadOnlyList<float>? parts = text is null ? null : fact.Split(text);

            // A split with the wrong number of components, or with any NaN or infinity, counts as
            // failed.
            return parts is null || parts.Count != fact.Count || !parts.All(float.IsFinite) ? null : parts;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static string? Compose(StructFact fact, IReadOnlyList<float> parts)
    {
        try
        {
            return fact.Compose!(parts);
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static string Shown(float part) => part.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The number is trimmed and parsed with the invariant culture, so " 1.5 " parses while "1,5"
    /// does not; NaN and infinities parse but are refused.
    /// </summary>
    internal static bool TryParse(string? typed, out float part)
        => float.TryParse(typed?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out part) && float.IsFinite(part);
}
