/*
 * Tests DescriptionClues, which reads hints from a setting's description: a numeric range, a unit,
 * what zero means, whether the value is a percentage or advanced, and an enabling condition from a
 * Requires phrase. Read passes the entry with its file's other entries and an optional
 * presentation table, since Requires may name a sibling by key or by its table label.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class DescriptionCluesTests
{
    private static DescriptionClues Read(ConfigEntrySnapshot entry, PresentationTable table = null, params ConfigEntrySnapshot[] others)
        => DescriptionClues.Read(entry, [.. others, entry], table);

    [Theory]
    [InlineData("Range: 0-100.", NumberType.Int32, "0", "100")]
    [InlineData("Anything between -5 and 5", NumberType.Int32, "-5", "5")]
    [InlineData("from 0.5 to 2.50", NumberType.Single, "0.5", "2.5")]
    [InlineData("from 0.5 to 2", NumberType.Int32, null, null)] // not whole numbers
    [InlineData("Range: 10-1", NumberType.Int32, null, null)] // crossed
    [InlineData("Between 1 and 300", NumberType.Byte, null, null)] // beyond the type
    public void ARangeIsReadInTheNumbersOwnForm(string description, NumberType type, string min, string max)
    {
        var clues = Read(Fixture.Number("N", "1", type, description: description));

        Assert.Equal((min, max), (clues.Min, clues.Max));
    }

    [Fact]
    public void NumberCluesAreReadForNumbersOnly()
    {
        const string description = "Delay in seconds, 0 = off, as a percentage; range 0 to 1. Advanced setting.";

        var number = Read(Fixture.Number("N", "1", NumberType.Single, description: description));
        var text = Read(Fixture.Text("T", "x") with { Description = description });

        // The same text gives a number every clue, while a text entry keeps only the Advanced
        // flag.
        Assert.Equal(("0", "1", "seconds", "off", true, true), (number.Min, number.Max, number.Unit, number.Zero, number.Percent, number.Advanced));
        Assert.Equal((null, null, null, null, false, true), (text.Min, text.Max, text.Unit, text.Zero, text.Percent, text.Advanced));
    }

    [Theory]
    [InlineData("Drip per hour. 0 = no drip.", "no drip")]
    [InlineData("Stack size (0 = no limit)", "no limit")]
    [InlineData("Stack size, 0 = unlimited", "unlimited")]
    public void AZeroWordRunsToTheEndOfItsClause(string description, string zero)
    {
        Assert.Equal(zero, Read(Fixture.Number("N", "1", NumberType.Int32, description: description)).Zero);
    }

    [Fact]
    public void AnEntryWithoutADescriptionGivesNoClues()
    {
        var clues = Read(Fixture.Number("N", "1"));

        Assert.Equal((null, null, null, null, false, false, null), (clues.Min, clues.Max, clues.Unit, clues.Zero, clues.Percent, clues.Advanced, clues.EnabledWhen));
    }

    [Theory]
    [InlineData("Requires EnableLights.", "EnableLights")]
    [InlineData("requires \"Lights On\" to be set", "EnableLights")] // by the table's label
    [InlineData("Requires Mode.", null)] // not an on/off setting
    [InlineData("Requires Self.", null)] // not itself
    [InlineData("Requires Missing.", null)]
    [InlineData("Requires a restart.", null)]
    public void RequiresNamesAnOnOffSettingOfTheFile(string description, string target)
    {
        // The table labels EnableLights as Lights On, so a quoted label can find it.
        var table = PresentationTable.Parse("{\"schema\":1,\"General\":{\"EnableLights\":{\"label\":\"Lights On\"}}}");
        var self = Fixture.Bool("Self", description: description);

        // The file holds Self, two booleans apart from it, and a text setting; only another
        // boolean of the file can be required.
        var condition = Read(self, table, Fixture.Bool("EnableLights"), Fixture.Text("Mode", "A")).EnabledWhen;

        Assert.Equal(target, condition?.Key);
        // A found target must be true to enable the entry.
        if (condition != null) Assert.Equal(["true"], condition.Values);
    }
}
