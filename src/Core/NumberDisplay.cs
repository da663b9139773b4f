using System;
using System.Globalization;

namespace AskaConfigForge.Core
{
    /// <summary>Turning a saved number into what the value's number control
    /// shows it as (its unit, its zero, its percent) and turning what the user
    /// typed back into the number the file holds.</summary>
    static partial class NumberDisplay
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>The percent hint's glyph.</summary>
        const string PercentSign = "%";

        /// <summary>The text the control shows for a saved value.</summary>
        internal static string Shown(SettingRow row, string value)
        {
            if (row.ZeroLabel != null && IsZero(value))
                return row.ZeroLabel;
            if (row.ShowsPercent)
            {
                var percent = PercentOf(row, value);
                if (percent != null) return percent + PercentSign;
            }
            // A declared precision rounds the number; without one, or when it
            // does not read, the value is shown as written.
            var number = row.Precision is int decimals
                ? Rounded(value, decimals) ?? value : value;
            if (row.Unit == null) return number;
            return number + (char.IsLetter(row.Unit[0]) ? " " : "") + row.Unit;
        }

        /// <summary>What the typed text means in the file: the number without
        /// its zero word, percent, or unit; nothing when there is no text.</summary>
        internal static string? Typed(SettingRow row, string typed)
        {
            var text = typed?.Trim();
            if (text == null) return null;
            // The mod's own word for zero and "0" both mean zero.
            if (row.ZeroLabel != null
                && (string.Equals(text, row.ZeroLabel, StringComparison.OrdinalIgnoreCase) || IsZero(text)))
                return "0";
            if (row.ShowsPercent)
                return FromPercent(row, WithoutSuffix(text, PercentSign));
            return row.Unit == null ? text
                : row.Unit == "×"
                    ? WithoutSuffix(WithoutSuffix(text, row.Unit), "x")
                    : WithoutSuffix(text, row.Unit);
        }

        /// <summary>Whether the number is zero, in whatever form it is written.</summary>
        static bool IsZero(string value) =>
            double.TryParse(value, NumberStyles.Float, Invariant, out var number) && number == 0;

        /// <summary>The text without its unit (matched ignoring case).</summary>
        static string WithoutSuffix(string text, string suffix) =>
            text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? text.Substring(0, text.Length - suffix.Length).TrimEnd()
                : text;

    }
}
