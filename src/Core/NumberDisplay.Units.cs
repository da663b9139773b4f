using System.Globalization;

namespace AskaConfigForge.Core
{
    static partial class NumberDisplay
    {
        /// <summary>The number rounded to that many places; null when the value
        /// does not read at all.</summary>
        static string? Rounded(string value, int decimals)
        {
            var counted = "F" + decimals.ToString(Invariant);
            // Decimal first: reprinting a double's round trip form would show
            // "12.300000000000001" for the "12.3" the value was written as.
            if (decimal.TryParse(value, NumberStyles.Float, Invariant, out var exact))
                return decimal.Round(exact, decimals, System.MidpointRounding.AwayFromZero).ToString(counted, Invariant);
            // Numbers too wide for decimal.
            return double.TryParse(value, NumberStyles.Float, Invariant, out var wide)
                && double.IsFinite(wide) ? wide.ToString(counted, Invariant) : null;
        }
    }
}
