/*
 * Tests how entry metadata is read from three sources and merged. ConfigTags reads raw tag
 * objects, and ConfigTagValues reads "config:" strings together with declarations from a
 * PresentationTable. EntryPresentation.Resolve merges them. Bad input is collected as problem text
 * rather than thrown; only a table without schema 1 is refused outright. The cases also fix
 * precedence: the entry's own range, then the table, then the description; a tag over the table
 * for config keys; and the table over object tags for label and visibility.
 */
using System.ComponentModel;
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class TagTests
{
    /// <summary>
    /// Stands in for an attribute object read through its members; Category always throws, to show
    /// that a failing member becomes a problem.
    /// </summary>
    public sealed class Attributes
    {
        public bool? Browsable;
        public bool IsAdvanced;
        public string DispName;
        public long? Order;
        public object ReadOnly;
        public object ShowRangeAsPercent;
        public bool RequiresWorldReload;
        public string Category => throw new InvalidOperationException("broken");
    }

    [Fact]
    public void StringTagsNameStatesAndTheSlowerTimingStands()
    {
        // Restart outranks WorldReload and AppliesImmediately, a null tag is ignored, and
        // Browsable stays true until "Unbrowsable" appears.
        var tags = ConfigTags.Read(["AppliesImmediately", "Advanced", "RequiresRestart", "RequiresWorldReload", "ReadOnly", null]);

        Assert.Equal(EffectTiming.Restart, tags.DeclaredTiming);
        Assert.True(tags.IsAdvanced);
        Assert.True(tags.ReadOnly);
        Assert.True(tags.Browsable);
        Assert.False(ConfigTags.Read(["Unbrowsable"]).Browsable);
    }

    [Fact]
    public void AnObjectTagIsReadByItsMembersAndAWrongOneIsAProblem()
    {
        // The first object turns Browsable off and IsAdvanced on, and the second cannot undo
        // either. The wrongly typed ReadOnly "yes" and ShowRangeAsPercent 1 are problems, while
        // the true values on the other object still count.
        var tags = ConfigTags.Read([
            new Attributes { Browsable = false, IsAdvanced = true, DispName = "Shown", Order = 7, ReadOnly = "yes", ShowRangeAsPercent = true, RequiresWorldReload = true },
            new Attributes { Browsable = true, ReadOnly = true, ShowRangeAsPercent = 1 },
        ]);

        Assert.False(tags.Browsable); // visibility only turns off
        Assert.True(tags.IsAdvanced); // advanced only turns on
        Assert.Equal(("Shown", 7), (tags.DispName, tags.Order.Value));
        Assert.True(tags.ReadOnly);
        Assert.True(tags.ShowRangeAsPercent);
        Assert.Equal(EffectTiming.WorldReload, tags.DeclaredTiming);
        Assert.Null(tags.Category);
        Assert.Equal(4, tags.Problems.Count); // ReadOnly "yes", ShowRangeAsPercent 1, and Category threw twice
        Assert.Contains(tags.Problems, problem => problem.Contains("broken"));
    }

    [Fact]
    public void DotNetAttributesAreReadAsThemselves()
    {
        // Plain System.ComponentModel attributes fill ReadOnly, DispName and Description directly.
        var tags = ConfigTags.Read([new ReadOnlyAttribute(true), new DisplayNameAttribute("Label"), new DescriptionAttribute("Tip")]);

        Assert.Equal((true, "Label", "Tip"), (tags.ReadOnly, tags.DispName, tags.Description));
    }

    /// <summary>
    /// Values reads one tag for an entry in section S, key K, optionally with table declarations
    /// for that key.
    /// </summary>
    private static ConfigTagValues Values(string tag, ValueKind kind = ValueKind.Number, NumberType type = NumberType.Int32, string table = null)
        => ConfigTagValues.Read([tag], kind, type,
            table == null ? [] : PresentationTable.Parse("{\"schema\":1,\"S\":{\"K\":{" + table + "}}}").Of("S", "K"));

    [Fact]
    public void ConfigTagsReadKeysAndQuotedValues()
    {
        // The prefix matches regardless of case, spaces around ";" and "=" are ignored, "01"
        // becomes "1", and a bare key means true. A quoted value may hold ";" and escaped quotes.
        var values = Values("CONFIG: min=01 ; max = 10;advanced; label=\"a; \\\"b\\\"\" ;unit=m");

        Assert.Equal(("1", "10"), (values.Min, values.Max));
        Assert.True(values.Advanced);
        Assert.Equal("a; \"b\"", values.Label);
        Assert.Equal("m", values.Unit);
        Assert.Empty(values.Problems);
    }

    /// <summary>
    /// Each bad tag yields exactly one problem and sets none of Min, Precision or Hidden; min=5
    /// with max=5 fails because min must be below max.
    /// </summary>
    [Theory]
    [InlineData("config:min=5;max=5", "not below max")]
    [InlineData("config:min=1.5", "is not a Int32 value")]
    [InlineData("config:precision=2", "fraction settings only")]
    [InlineData("config:step=0", "a positive whole number")]
    [InlineData("config:order=first", "a whole number")]
    [InlineData("config:zero", "a label such as")]
    [InlineData("config:hidden=maybe", "true or false")]
    [InlineData("config:colour", "string settings only")]
    [InlineData("config:visibleWhen=Key=1", "a condition such as")]
    [InlineData("config:label=\"open", "does not parse")]
    [InlineData("config:=value", "has no key")]
    [InlineData("config:shiny", "Unknown key 'shiny'")]
    public void ABadTagIsAProblemNotAValue(string tag, string problem)
    {
        var values = Values(tag);

        Assert.Contains(problem, Assert.Single(values.Problems));
        Assert.Null(values.Min);
        Assert.Null(values.Precision);
        Assert.Null(values.Hidden);
    }

    [Fact]
    public void NumberKeysApplyToNumbersOnly()
    {
        // On a String entry unit, min and percent are each a problem, while readonly still
        // applies.
        var values = Values("config:unit=m;min=1;percent;readonly", ValueKind.String, NumberType.None);

        Assert.Equal(3, values.Problems.Count);
        Assert.Null(values.Unit);
        Assert.True(values.ReadOnly);
    }

    [Fact]
    public void ATagOverridesTheTableAndTableProblemsSaySo()
    {
        // The tag's max 20 replaces the table's 10, while the table's min 2 stays. Among the
        // table's atonce and worldReload, WorldReload stands. The unreadable hidden "no" is the
        // only problem.
        var values = Values("config:max=20;restart=false", table: "\"max\":10,\"min\":2,\"atonce\":true,\"worldReload\":true,\"hidden\":\"no\"");

        Assert.Equal(("2", "20"), (values.Min, values.Max));
        Assert.Equal(EffectTiming.WorldReload, values.DeclaredTiming);
        Assert.StartsWith("From the presentation table: hidden=no", Assert.Single(values.Problems));
    }

    /// <summary>
    /// An array, an object without schema, schema 2, or schema given as a string all throw
    /// JsonException.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{}")]
    [InlineData("{\"schema\":2}")]
    [InlineData("{\"schema\":\"1\"}")]
    public void ATableWithoutThisSchemaIsRefusedWhole(string json)
        => Assert.ThrowsAny<System.Text.Json.JsonException>(() => PresentationTable.Parse(json));

    [Fact]
    public void ATableDropsWhatItCannotReadAndSaysWhy()
    {
        // A non-object "Bad" at section level and at key level are the two table problems. Keys
        // are lowercased, and texts are stringified ("2", "true"). The last three declarations
        // keep their key but carry a problem.
        var table = PresentationTable.Parse("""
            { "schema": 1, "Bad": 3, "S": { "Bad": [], "K": {
              "Label": "Name", "Order": 2, "Advanced": true, "Range": [1],
              "visibleWhen": { "all": [] }, "enabledWhen": { "not": ["[S]A=1"] } } } }
            """);

        Assert.Equal(2, table.Problems.Count);
        var declared = table.Of("S", "K");
        Assert.Equal(["label", "order", "advanced", "range", "visiblewhen", "enabledwhen"], declared.Select(declaration => declaration.Key));
        Assert.Equal(["Name", "2", "true"], declared.Take(3).Select(declaration => declaration.Text));
        Assert.Equal(3, declared.Count(declaration => declaration.Problem != null));
        Assert.Empty(table.Of("S", "Other"));
    }

    /// <summary>
    /// Presented resolves the entry on its own, with an optional table under section General.
    /// </summary>
    private static EntryPresentation Presented(ConfigEntrySnapshot entry, string table = null) => EntryPresentation.Resolve(entry, [entry],
        table == null ? null : PresentationTable.Parse("{\"schema\":1,\"General\":{\"" + entry.Key + "\":{" + table + "}}}"));

    [Theory]
    [InlineData("0", "10", null, "0", "10")] // the entry's own range wins
    [InlineData(null, "10", "\"min\":2", "2", null)] // then the table's bounds, even one alone
    [InlineData(null, null, null, "1", "5")] // then the description's
    public void TheEntrysRangeWinsThenTheTableThenTheDescription(string ownMin, string ownMax, string table, string min, string max)
    {
        // The description "Range: 1-5" is the last source; a table bound is used alone even when
        // the other bound is missing.
        var entry = Fixture.Number("N", "1", min: ownMin, max: ownMax, description: "Range: 1-5");

        var presented = Presented(entry, table);

        Assert.Equal((min, max), (presented.Min, presented.Max));
    }

    /// <summary>
    /// Int32 1..100 and Single 0..1 default to percent, 0..50 does not, and the table's percent
    /// false turns it off.
    /// </summary>
    [Theory]
    [InlineData(NumberType.Int32, "1", "100", null, true)]
    [InlineData(NumberType.Int32, "0", "50", null, false)]
    [InlineData(NumberType.Single, "0", "1", null, true)]
    [InlineData(NumberType.Single, "0", "1", "\"percent\":false", false)]
    public void TheUsualPercentRangesShowAsPercent(NumberType type, string min, string max, string table, bool percent)
        => Assert.Equal(percent, Presented(Fixture.Number("N", "1", type, min, max), table).Percent);

    [Fact]
    public void TheTableSaysMoreThanTheTags()
    {
        var entry = Fixture.Number("N", "1") with { Tags = [new DisplayNameAttribute("Tagged"), "Advanced"] };

        // The table's label beats the DisplayNameAttribute, and its hidden true turns Browsable
        // off.
        var presented = Presented(entry, "\"label\":\"Table\",\"advanced\":false,\"hidden\":true,\"readOnly\":false");

        Assert.Equal("Table", presented.DisplayName);
        Assert.True(presented.IsAdvanced); // an advanced tag always stands
        Assert.False(presented.Browsable);
    }
}
