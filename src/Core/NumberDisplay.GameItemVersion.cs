/*
 * Turns a number setting's saved text into what the page shows, and a player's typed text back
 * into file text, using the row's ZeroLabel, ShowsPercent, Precision and Unit. Showing checks
 * these in that order: a zero label replaces a zero value, a percentage replaces both value and
 * unit, and otherwise the value is rounded and given its unit. Typed undoes the same steps, so a
 * shown value typed back gives file text. Percent conversions first try exact arithmetic in the
 * setting's number type and fall back to doubles over the slider range when that fails to parse or
 * overflows.
 */
using System;

namespace AskaConfigForge.Core;

/// <summary>A number setting in the words of the scale the writer declared: the
/// value with its unit, the zero a whole-file writer agreed stands for the game's
/// own amount, and the percentage of the range a number is shown as. The file
/// holds the plain value throughout, and a typed entry is read back the same way.</summary>
internal static class NumberDisplay
{
    private const string PercentSign = "%";

    /// <summary>How a value at this setting reads where little space is to spare,
    /// as on the tile's fold.</summary>
    internal static string Shown(SettingRow row, string value)
        => Format(row, value, wordUnits: false);

    /// <summary>How a value at this setting reads in a sentence, where a unit that
    /// is a word is shown after the number.</summary>
    internal static string ShownInSentence(SettingRow row, string value)
        => Format(row, value, wordUnits: true);

    private static string Format(SettingRow row, string value, bool wordUnits)
    {
        if (row.ZeroLabel != null && IsZero(value)) return row.ZeroLabel;
        if (row.ShowsPercent && PercentOf(row, value) is { } percent)
            return percent + PercentSign;
        // Rounding is skipped when the text is not a finite number, and the saved text is shown as
        // it is.
        var amount = row.Precision is { } places ? Rounded(value, places) ?? value : value;
        if (row.Unit == null) return amount;
        // A unit with no letter, such as % or ×, sticks to the figure; a word unit such as m shows
        // only in sentences, as 5 m, and is dropped where space is short.
        if (!IsWord(row.Unit)) return amount + row.Unit;
        return wordUnits ? amount + " " + row.Unit : amount;
    }

    private static bool IsWord(string unit)
    {
        foreach (var letter in unit)
            if (char.IsLetter(letter)) return true;
        return false;
    }

    /// <summary>The file's text for a figure the player typed, taken back out of the
    /// words a writer showed it in: a figure over a percentage arrives as its own
    /// share of the range, the zero the player only ever saw written as words is the
    /// sentinel it stood for, and a unit read before being written back is dropped.
    /// Null when there is no text.</summary>
    internal static string Typed(SettingRow row, string typed)
    {
        // Null stays null, and any other text is trimmed first.
        var text = typed?.Trim();
        if (text == null) return null;
        // The zero check comes before the percent one, so with a zero label a typed 0 saves the
        // sentinel 0 rather than the range's minimum, while 0% is not read as zero and goes
        // through the percentage.
        if (row.ZeroLabel != null && (string.Equals(text, row.ZeroLabel, StringComparison.OrdinalIgnoreCase)
            || IsZero(text))) return "0";
        if (row.ShowsPercent) return FromPercent(row, Without(text, PercentSign));
        if (row.Unit == null) return text;
        // For × an ASCII x is stripped too, so 1.5x and 1.5× both give 1.5; whatever text is left
        // is returned as it is.
        return row.Unit == "×"
            ? Without(Without(text, row.Unit), "x")
            : Without(text, row.Unit);
    }

    /// <summary>True when the text reads as the number zero.</summary>
    private static bool IsZero(string value) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float,
            Invariant, out var number) && number == 0;

    /// <summary>The typed text with the suffix dropped when it ends in it, in
    /// whatever case it was typed.</summary>
    private static string Without(string text, string suffix) =>
        text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? text[..^suffix.Length].TrimEnd() : text;

    private static string PercentOf(SettingRow row, string value)
    {
        try
        {
            // The exact path uses the setting's own number type; for example, value 50 on a range
            // of 0 to 200 gives 25.
            if (NumberText.TryParseExact(row.NumberType, value, out var number)
                && NumberText.TryParseExact(row.NumberType, row.RangeMin, out var low)
                && NumberText.TryParseExact(row.NumberType, row.RangeMax, out var high))
            {
                var share = Math.Round(100 * (number - low) / (high - low));
                return share.ToString(Invariant);
            }
        }
        catch (ArithmeticException)
        {
            // The cruder sum below carries this value, or a range with no width.
        }
        // The double path runs over the slider range; a range with no width gives a non-finite
        // share and so null, and Format then shows the plain value.
        if (!NumberText.TryParseNumber(row.NumberType, value, out var figure)) return null;
        var (floor, ceiling) = row.SliderRange;
        var percent = Math.Round(100 * (figure - floor) / (ceiling - floor));
        return double.IsFinite(percent) ? percent.ToString(Invariant) : null;
    }

    private static string FromPercent(SettingRow row, string text)
    {
        var whole = NumberText.IsWhole(row.NumberType);
        try
        {
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Float,
                Invariant, out var share)
                && NumberText.TryParseExact(row.NumberType, row.RangeMin, out var low)
                && NumberText.TryParseExact(row.NumberType, row.RangeMax, out var high))
            {
                // The share is mapped back onto the range, so 25 on 0 to 200 gives 50; whole
                // number types round with Math.Round's default to-even rule, so 2.5 becomes 2.
                var amount = low + share / 100 * (high - low);
                return (whole ? Math.Round(amount) : amount).ToString(Invariant);
            }
        }
        catch (OverflowException)
        {
            // The cruder sum below carries this value.
        }
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
            Invariant, out var percent)) return null;
        var (floor, ceiling) = row.SliderRange;
        var figure = floor + percent / 100 * (ceiling - floor);
        // The R format keeps enough digits for the double to read back unchanged.
        return (whole ? Math.Round(figure) : figure).ToString("R", Invariant);
    }

    /// <summary>The value with the given digits after the point: a decimal rounds
    /// half away from zero, and a value only readable as a double is formatted as
    /// one. Null when the value is not a finite number.</summary>
    private static string Rounded(string value, int decimals)
    {
        var format = "F" + decimals.ToString(Invariant);
        // Decimal keeps exact digits, so 2.345 at two places becomes 2.35; text beyond decimal's
        // range, such as 1e30, is formatted as a double instead.
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Float, Invariant, out var held))
            return Math.Round(held, decimals, MidpointRounding.AwayFromZero)
                .ToString(format, Invariant);
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, Invariant, out var cruder)
            || !double.IsFinite(cruder)) return null;
        return cruder.ToString(format, Invariant);
    }

    /// <summary>
    /// Every parse and format uses the invariant culture, so file text reads the same under any
    /// system locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;
}
