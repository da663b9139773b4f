/*
 * Pins down how NumberText and NumberDisplay handle number settings. They turn typed text into a
 * canonical numeric string, refuse values outside the type's span or the declared range, pick a
 * control from the range, compare values, step them and snap slider positions. They also convert
 * between the stored value and the shown text with its unit, zero word or percent. Most cases
 * build a SettingRow through Fixture.Page with a presentation-table fragment, so step, unit, zero
 * and percent rules come from that fragment. A null expected value means the input is refused, not
 * clamped.
 */
using System.Globalization;
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class NumberTests
{
    /// <summary>
    /// Normalize trims surrounding spaces and rejects a fraction for an integer type. A value
    /// outside the span or outside min/max gives null rather than being clamped. Canonical text
    /// keeps a Decimal's scale ("0.50" stays "0.50") but writes a float exponent out ("1e3" becomes
    /// "1000").
    /// </summary>
    [Theory]
    [InlineData(NumberType.Int32, null, null, " 42 ", "42")]
    [InlineData(NumberType.Int32, null, null, "4.5", null)]
    [InlineData(NumberType.Byte, null, null, "256", null)] // outside the type's own span
    [InlineData(NumberType.SByte, null, null, "-128", "-128")]
    [InlineData(NumberType.Int32, "0", "10", "11", null)]
    [InlineData(NumberType.Single, null, null, "1e3", "1000")]
    [InlineData(NumberType.Single, null, null, "1e39", null)] // not finite as a float
    [InlineData(NumberType.Single, "0", "1", "1.5", null)]
    [InlineData(NumberType.Double, null, null, "0.1", "0.1")]
    [InlineData(NumberType.Decimal, "0", "1", "0.50", "0.50")]
    [InlineData(NumberType.Decimal, "0", "1", "2", null)]
    public void NormalizeGivesTheCanonicalFormWithinTheRange(NumberType type, string min, string max, string text, string expected)
        => Assert.Equal(expected, NumberText.Normalize(type, min, max, text));

    [Fact]
    public void AWholeNumberIsWrittenTheSameInEveryCulture()
    {
        // The current culture is shared state, so it is saved and restored in finally; a failing
        // assertion would otherwise leave the Swedish culture in place for later tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // writes a minus sign of its own
        try
        {
            var page = Fixture.Page(Fixture.Number("N", "-5"));

            Assert.Equal("-7", NumberText.Canonical(NumberType.Int32, "-7"));
            // Staging text equal to the stored value is accepted (true) but leaves no pending
            // change, so staging compares canonical text that does not depend on the culture.
            Assert.True(page.Stage(page.Row("N"), "-5"));
            Assert.False(page.IsStaged(page.Row("N")));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// For Int32, 0..10 (eleven values) gives a stepper and 0..11 (twelve) a slider. A missing
    /// bound, or a range too narrow or too wide for single precision, falls back to a plain number
    /// field.
    /// </summary>
    [Theory]
    [InlineData(NumberType.Int32, null, "10", ControlKind.NumberField)] // an open range
    [InlineData(NumberType.Int32, "0", "10", ControlKind.Stepper)]
    [InlineData(NumberType.Int32, "0", "11", ControlKind.Slider)]
    [InlineData(NumberType.Single, "0", "1", ControlKind.Slider)]
    [InlineData(NumberType.Single, "1e30", "1.000001e30", ControlKind.NumberField)] // too narrow for its magnitude
    [InlineData(NumberType.Double, "-1e300", "1e300", ControlKind.NumberField)] // beyond single precision
    public void TheRangeDecidesTheNumberControl(NumberType type, string min, string max, ControlKind expected)
        => Assert.Equal(expected, NumberText.ControlFor(type, min, max));

    /// <summary>
    /// Both sides are parsed with the given type, so "1.0" and "1" are equal for Single; when
    /// either side fails to parse, the result is null.
    /// </summary>
    [Theory]
    [InlineData(NumberType.Int32, "2", "3", -1)]
    [InlineData(NumberType.Int32, "10", "9", 1)]
    [InlineData(NumberType.Single, "1.0", "1", 0)]
    [InlineData(NumberType.Int32, "x", "1", null)]
    public void CompareReadsBothAsNumbers(NumberType type, string a, string b, int? expected)
        => Assert.Equal(expected, NumberText.Compare(type, a, b));

    /// <summary>
    /// Row builds a one-entry page whose presentation table gives "N" the passed JSON members; the
    /// entry's value is "0" and its bounds are min and max.
    /// </summary>
    private static SettingRow Row(string table, NumberType type, string min = null, string max = null)
        => Fixture.Page("\"N\":{" + table + "}", Fixture.Number("N", "0", type, min, max)).Row("N");

    /// <summary>
    /// Step adds or subtracts the table's step and then holds the result to the range and the
    /// type's span: 10 + 5 = 15 is held at max 12, and stepping back from Int32.MinValue stays
    /// there. With only a unit set, Single 0.3 stepped back lands on 0.2. Unparsable text gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("\"unit\":\"\"", NumberType.Int32, "5", true, "6")]
    [InlineData("\"unit\":\"\"", NumberType.Int32, "-2147483648", false, "-2147483648")] // held to the type's span
    [InlineData("\"step\":5,\"max\":12", NumberType.Int32, "10", true, "12")] // held to the range
    [InlineData("\"unit\":\"\"", NumberType.Single, "0.3", false, "0.2")]
    [InlineData("\"step\":0.25", NumberType.Double, "1", true, "1.25")]
    [InlineData("\"unit\":\"\"", NumberType.Single, "1E+10", true, "1.0000001E+10")] // a step too small moves one float
    [InlineData("\"step\":1e24", NumberType.Single, "1e30", true, "1.000001E+30")] // beyond a decimal: stepped as a double
    [InlineData("\"unit\":\"\"", NumberType.Int32, "x", true, null)]
    public void StepMovesByTheStepWithinTheRange(string table, NumberType type, string value, bool forward, string expected)
        => Assert.Equal(expected, NumberText.Step(Row(table, type), value, forward));

    /// <summary>
    /// Without a declared step, FromSlider snaps to a nice step of about a twentieth of the span,
    /// and positions outside the span are clamped (-3 becomes 0). For 0..100 the step is 5, so 42.3
    /// becomes 40. For 0..40 it is 2, so 5.2 becomes 6. For 0..1 it is 0.05, so 0.33 becomes 0.35.
    /// </summary>
    [Theory]
    [InlineData(NumberType.Int32, "0", "100", 42.3, "40")] // a nice step of a twentieth: 5
    [InlineData(NumberType.Int32, "0", "40", 5.2, "6")] // 2
    [InlineData(NumberType.Int32, "0", "100", -3, "0")]
    [InlineData(NumberType.Int32, "3", "97", 96.9, "97")] // nearer the end than the snap (step 2)
    [InlineData(NumberType.Single, "0", "1", 0.33, "0.35")]
    [InlineData(NumberType.Int32, "0", "10", 4.4, "4")] // a whole number never steps below 1
    public void ASliderPositionSnapsToTheStep(NumberType type, string min, string max, double position, string expected)
        => Assert.Equal(expected, NumberText.FromSlider(Row("\"unit\":\"\"", type, min, max), position));

    [Fact]
    public void ADeclaredSliderStepCountsFromTheLowerEnd()
    {
        // With step 3 from min 1 the grid is 1, 4, 7, …, so 7.4 snaps to 7 and not to 6, the
        // nearest multiple of 3 from zero.
        var row = Row("\"step\":3", NumberType.Int32, "1", "100");

        Assert.Equal("7", NumberText.FromSlider(row, 7.4));
        // SliderPosition puts unparsable text at the lower end and clamps a value above max to the
        // upper end.
        Assert.Equal(1, NumberText.SliderPosition(row, "x"));
        Assert.Equal(100, NumberText.SliderPosition(row, "500"));
    }

    /// <summary>
    /// A word unit gets a space before it and "°C" none. Any zero value, even "0.0", shows the
    /// capitalised zero word. A midpoint rounds up, so 1.005 to two places is 1.01. A percent is
    /// the value's place in the range: 0.5 in 0..2 is 25%.
    /// </summary>
    [Theory]
    [InlineData("\"unit\":\"m\"", "5", "5 m")]
    [InlineData("\"unit\":\"°C\"", "5", "5°C")]
    [InlineData("\"unit\":\"m\",\"zero\":\"off\"", "0.0", "Off")]
    [InlineData("\"precision\":2", "1.005", "1.01")]
    [InlineData("\"precision\":1", "x", "x")]
    [InlineData("\"percent\":true,\"min\":0,\"max\":2", "0.5", "25%")]
    [InlineData("\"percent\":true", "0.5", "0.5")] // no range to read a percent against
    public void ShownGivesTheNumberWithItsUnitZeroOrPercent(string table, string value, string shown)
        => Assert.Equal(shown, NumberDisplay.Shown(Row(table, NumberType.Single), value));

    /// <summary>
    /// Typed trims, drops the unit regardless of case, takes "x" for "×" and reads the zero word
    /// back as 0. A percent goes back into the range, so 25% of 0..2 gives 0.5. Text that does not
    /// parse gives null.
    /// </summary>
    [Theory]
    [InlineData("\"unit\":\"M\"", " 7 m ", "7")]
    [InlineData("\"unit\":\"×\"", "2x", "2")]
    [InlineData("\"unit\":\"×\"", "2×", "2")]
    [InlineData("\"zero\":\"never\"", "NEVER", "0")]
    [InlineData("\"percent\":true,\"min\":0,\"max\":2", "25 %", "0.50")] // staging normalizes it
    [InlineData("\"percent\":true,\"min\":0,\"max\":2", "much", null)]
    public void TypedTakesTheDisplayBackToTheNumber(string table, string typed, string value)
        => Assert.Equal(value, NumberDisplay.Typed(Row(table, NumberType.Single), typed));

    [Theory]
    [InlineData("0", "100", "62", "62%", "33", "33")]
    [InlineData("0", "7", "3", "43%", "50", "4")] // a whole number rounds back
    [InlineData("-9223372036854775808", "9223372036854775807", "0", "50%", "100", "9223372036854775807")]
    [InlineData("5", "5", "5", "5", "100", "5")] // a span with no width shows the plain value
    public void PercentIsExactAcrossTheSpan(string min, string max, string value, string shown, string typed, string back)
    {
        // On Int64 the percent stays exact at the extremes. In 0..7, 3 shows as 43%, and 50% gives
        // 3.5, rounded to 4. In the full Int64 span, 0 is 50% and 100% gives exactly
        // Int64.MaxValue.
        var row = Row("\"percent\":true", NumberType.Int64, min, max);

        Assert.Equal(shown, NumberDisplay.Shown(row, value));
        Assert.Equal(back, NumberDisplay.Typed(row, typed));
    }
}
