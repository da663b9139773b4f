/*
 * Tests ColorText, which reads and writes hex colour codes, and VectorText, which checks whether a
 * struct-valued setting can be edited by component or as a colour. A StructFact describes a struct
 * by its component Count and a Compose and Split pair between text and floats. Fact builds one
 * from a per-component writer, and Exact writes each component in invariant culture. The last case
 * drives a colour struct row through ModPage staging.
 */
using System.Globalization;
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class ColorVectorTests
{
    /// <summary>
    /// Three or four digits are doubled one by one, six digits get alpha FF, eight carry alpha
    /// last, and a leading # and surrounding spaces are allowed.
    /// </summary>
    [Theory]
    [InlineData("#abc", 0xAA, 0xBB, 0xCC, 0xFF)]
    [InlineData(" 1234 ", 0x11, 0x22, 0x33, 0x44)]
    [InlineData("FF000080", 0xFF, 0x00, 0x00, 0x80)]
    [InlineData("#0a0B0c", 0x0A, 0x0B, 0x0C, 0xFF)]
    public void TryParseReadsEveryTypedForm(string text, int r, int g, int b, int a)
    {
        Assert.True(ColorText.TryParse(text, out var color));
        Assert.Equal(new Rgba((byte)r, (byte)g, (byte)b, (byte)a), color);
    }

    [Theory]
    [InlineData("#12345")]
    [InlineData("##123456")]
    [InlineData("#12345g")]
    [InlineData(null)]
    public void TryParseRefusesOtherText(string text) => Assert.False(ColorText.TryParse(text, out _));

    [Theory]
    [InlineData("#a0b0c0", "#ff8000")]
    [InlineData("A0B0C0", "FF8000")]
    [InlineData("#102030", "#FF8000")] // digits only write uppercase
    [InlineData("a0b0c0ff", "ff8000ff")]
    public void FormatWritesInTheShapeItWasGiven(string shapeOf, string expected)
        => Assert.Equal(expected, ColorText.Format(new Rgba(255, 128, 0, 255), ColorText.ShapeOf(shapeOf)));

    [Fact]
    public void ASixDigitShapeCannotHoldAlpha()
    {
        var translucent = new Rgba(1, 2, 3, 4);

        // A six-digit shape gives null rather than lose alpha 4; Free adds alpha digits only when
        // alpha is not 255.
        Assert.Null(ColorText.Format(translucent, ColorText.ShapeOf("#000000")));
        Assert.Equal("#01020304", ColorText.Format(translucent, ColorText.Free));
        Assert.Equal("#010203", ColorText.Format(new Rgba(1, 2, 3, 255), ColorText.Free));
        // Without a # prefix, six digits are not taken as a colour.
        Assert.False(ColorText.IsHexColor("123456"));
    }

    private static StructFact Fact(int count, Func<float, string> write) => new()
    {
        Count = count,
        Compose = parts => string.Join(";", parts.Select(write)),
        Split = text => text.Split(';').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToList(),
    };

    private static readonly StructFact Exact = Fact(4, part => part.ToString(CultureInfo.InvariantCulture));

    [Theory]
    [InlineData("1;2;3;4", "0;0;0;0", true)]
    [InlineData("1;2;3", "0;0;0;0", false)] // the wrong count
    [InlineData("1;2;3;04", "0;0;0;0", false)] // does not compose back as written
    [InlineData("1;2;3;4", "x", false)]
    public void AVectorHoldsWhenValueAndDefaultRoundTrip(string value, string defaultValue, bool holds)
        => Assert.Equal(holds, VectorText.Holds(Exact, value, defaultValue));

    [Fact]
    public void AColourStructKeepsByteComponents()
    {
        Assert.True(VectorText.HoldsColor(Exact, "255;0;10;255", "0;0;0;255"));
        Assert.False(VectorText.HoldsColor(Exact, "0.5;0;0;1", "0;0;0;1")); // fractions are no bytes
        var coarse = new StructFact // keeps 255 and 0, but not every byte
        {
            Count = 4,
            Compose = parts => string.Join(";", parts.Select(part => (part / 255).ToString("0.00", CultureInfo.InvariantCulture))),
            Split = text => text.Split(';').Select(part => float.Parse(part, CultureInfo.InvariantCulture) * 255).ToList(),
        };
        // These two texts do round-trip, yet the struct is refused, so HoldsColor judges more than
        // the given values.
        Assert.False(VectorText.HoldsColor(coarse, "1.00;0.00;0.00;1.00", "0.00;0.00;0.00;1.00"));
        Assert.Equal(new Rgba(255, 0, 10, 255), VectorText.ColorOf([255, 0, 10, 255]));
        // Four whole components in 0..255 make an Rgba; 256 gives null.
        Assert.Null(VectorText.ColorOf([256, 0, 0, 0]));
    }

    [Fact]
    public void AColourStructRowIsEditedAsAColourCode()
    {
        var entry = new ConfigEntrySnapshot
        {
            Section = Fixture.Section, Key = "Tint", Value = "255;0;10;255", DefaultValue = "0;0;0;255",
            Kind = ValueKind.Color, AllowedValues = [], Struct = Exact,
        };
        var page = Fixture.Page(entry);
        var row = page.Row("Tint");

        // A Color entry whose struct holds colours gets the colour control and shows 255;0;10;255
        // as #FF000A, dropping alpha at 255.
        Assert.Equal(ControlKind.Color, row.Control);
        Assert.Equal("#FF000A", page.ShownText(row));
        // A typed code is composed through the struct, so #01020380 stages 1;2;3;128, while a raw
        // value with a fractional component is refused.
        Assert.True(page.StageTyped(row, "#01020380"));
        Assert.Equal("1;2;3;128", page.ValueOf(row));
        Assert.Equal(new Rgba(1, 2, 3, 128), page.ColorOf(row));
        Assert.False(page.Stage(row, "1;2;3;0.5"));
    }
}
