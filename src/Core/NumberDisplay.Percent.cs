using System;
using System.Globalization;

namespace AskaConfigForge.Core
{
    /// <summary>The percent view: 0..100 percent across a declared span.
    /// Display only: the file always keeps the number.</summary>
    static partial class NumberDisplay
    {
        /// <summary>The percent of the span the saved number sits at, rounded to a
        /// whole number (nothing when the value does not read like the type).</summary>
        static string? PercentOf(SettingRow row, string value)
        {
            // At full precision where the value and bounds read exactly, so 62
            // of a span 0 to 100 reads 62, not 61.99999999999999; and through
            // binary floats where the span is too wide for a decimal to hold.
            try
            {
                if (NumberText.TryParseExact(row.NumberType, value, out var number)
                    && NumberText.TryParseExact(row.NumberType, row.RangeMin, out var min)
                    && NumberText.TryParseExact(row.NumberType, row.RangeMax, out var max))
                {
                    var exact = Math.Round(100m * (number - min) / (max - min));
                    return exact.ToString(Invariant);
                }
            }
            catch (ArithmeticException)
            {
                // The difference does not fit a decimal, or the span has no width, so read it
                // through floats.
            }
            if (!NumberText.TryParseNumber(row.NumberType, value, out var asked))
                return null;
            var (low, high) = row.SliderRange;
            // Where the result is not finite the display keeps the number's own form.
            var percent = Math.Round(100 * (asked - low) / (high - low));
            return double.IsFinite(percent) ? percent.ToString(Invariant) : null;
        }

        /// <summary>The number a percentage of the span means, rounded on a
        /// whole-number type; null when the text is not a percentage.</summary>
        static string? FromPercent(SettingRow row, string text)
        {
            var whole = NumberText.IsWhole(row.NumberType);
            // The same full precision as the inverse operation, span arithmetic
            // falling back to floats where a decimal would overflow.
            try
            {
                if (decimal.TryParse(text, NumberStyles.Float, Invariant, out var percent)
                    && NumberText.TryParseExact(row.NumberType, row.RangeMin, out var min)
                    && NumberText.TryParseExact(row.NumberType, row.RangeMax, out var max))
                {
                    var inWay = min + percent / 100m * (max - min);
                    var exact = whole ? Math.Round(inWay) : inWay;
                    return exact.ToString(Invariant);
                }
            }
            catch (OverflowException)
            {
                // The product overflows a decimal; the double arithmetic decides it.
            }
            if (!double.TryParse(text, NumberStyles.Float, Invariant, out var typedPercent))
                return null;
            var (low, high) = row.SliderRange;
            var value = low + typedPercent / 100 * (high - low);
            return (whole ? Math.Round(value) : value).ToString("R", Invariant);
        }
    }
}
