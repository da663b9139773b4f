/*
 * Tests Condition, a comparison on one setting written as [Section]Key, an operator and values,
 * and its use as visibleWhen in presentation tables. Parse only reads the text. Bind checks it
 * against the target entry and either rewrites the values in that entry's own form or returns an
 * error. Table conditions are judged on the target's current staged value and can be combined with
 * all, any and not. One that cannot bind is logged and leaves the row shown.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class ConditionTests
{
    [Theory]
    [InlineData(" [Main] Mode != A | B ", "Main", "Mode", "NotEqual", "A,B")]
    [InlineData("[Main]Level>5", "Main", "Level", "Above", "5")]
    [InlineData("[Main]Level<-1", "Main", "Level", "Below", "-1")]
    [InlineData("[Main]On=", "Main", "On", "Equal", "")]
    public void ParseReadsSectionKeyOperatorAndValues(string text, string section, string key, string op, string values)
    {
        var condition = Condition.Parse(text);

        Assert.Equal((section, key, op, values), (condition.Section, condition.Key, condition.Operator.ToString(), string.Join(",", condition.Values)));
    }

    [Theory]
    [InlineData("Main]Key=1")]
    [InlineData("[Main Key=1")]
    [InlineData("[]Key=1")]
    [InlineData("[Main]=1")]
    [InlineData("[Main]Key")]
    [InlineData("[Main]Key!1")]
    public void ParseRefusesWhatIsNoCondition(string text) => Assert.Null(Condition.Parse(text));

    /// <summary>
    /// Level is an integer in 0..10 and Mode a choice of Fast or Slow, the two targets Bind is
    /// checked against.
    /// </summary>
    private static readonly ConfigEntrySnapshot Level = Fixture.Number("Level", "1", min: "0", max: "10");
    private static readonly ConfigEntrySnapshot Mode = Fixture.Choice("Mode", "Fast", "Fast", "Slow");

    [Theory]
    [InlineData("[General]Mode=fast|SLOW", "Fast,Slow")] // the key's own spelling
    [InlineData("[General]Level=05", "5")]
    [InlineData("[General]Level<3", "3")]
    public void BindWritesTheValuesInTheTargetsForm(string text, string bound)
    {
        var target = text.Contains("Mode") ? Mode : Level;

        // Bind gives either a condition or an error; here 05 becomes 5 and fast becomes Fast.
        var (condition, error) = Condition.Parse(text).Bind(target);

        Assert.Null(error);
        Assert.Equal(bound, string.Join(",", condition.Values));
    }

    [Theory]
    [InlineData("[General]Mode>1")] // ordered comparison of a non-number
    [InlineData("[General]Level>1|2")] // ordered comparison takes one value
    [InlineData("[General]Level=11")] // outside the key's range
    [InlineData("[General]Mode=Medium")]
    public void BindRefusesValuesTheTargetCannotTake(string text)
    {
        var target = text.Contains("Mode") ? Mode : Level;

        var (condition, error) = Condition.Parse(text).Bind(target);

        Assert.Null(condition);
        Assert.NotNull(error);
    }

    [Theory]
    [InlineData("\"[General]Level>1\"", true)]
    [InlineData("\"[General]Name=say \\\"hi\\\"\"", true)] // a string by its unquoted text
    [InlineData("{\"all\":[\"[General]Level>1\",\"[General]On=true\"]}", false)]
    [InlineData("{\"any\":[\"[General]Level>5\",\"[General]On!=true\"]}", true)]
    [InlineData("{\"not\":{\"any\":[\"[General]Level<1\",\"[General]On=true\"]}}", true)]
    public void VisibleWhenHoldsOnTheTargetsCurrentValue(string condition, bool shown)
    {
        // With Level 3 and On false, Level>1 holds, all fails on On, any passes on On!=true, and
        // not(any(Level<1, On=true)) holds.
        var page = Fixture.Page("\"Row\":{\"visibleWhen\":" + condition + "}",
            Fixture.Number("Level", "3"), Fixture.Bool("On"), Fixture.Text("Name", "say \\\"hi\\\""), Fixture.Number("Row", "0"));

        Assert.Equal(shown, page.IsShown(page.Row("Row")));
    }

    [Fact]
    public void ANumberConditionComparesByValue()
    {
        // Scale is saved as 0.50 and the condition says .5, which match as numbers; staging 0.25
        // hides the row, so the staged value is compared.
        var page = Fixture.Page("\"Row\":{\"visibleWhen\":\"[General]Scale=.5\"}",
            Fixture.Number("Scale", "0.50", NumberType.Single), Fixture.Number("Row", "0"));

        Assert.True(page.IsShown(page.Row("Row")));
        page.Stage(page.Row("Scale"), "0.25");
        Assert.False(page.IsShown(page.Row("Row")));
    }

    [Theory]
    [InlineData("\"[General]Row=1\"", "cannot name its own setting")]
    [InlineData("\"[General]Missing=1\"", "has no setting [General]Missing")]
    [InlineData("\"[General]Level=x\"", "cannot take 'x'")]
    public void AConditionThatDoesNotBindIsReportedAndIgnored(string condition, string problem)
    {
        var warnings = new List<string>();
        // The table is parsed apart and handed to the plugin so that binding happens inside a
        // catalog given a warning log.
        var table = PresentationTable.Parse("{\"schema\":1,\"General\":{\"Row\":{\"visibleWhen\":" + condition + "}}}");
        var plugin = new PluginSnapshot
        {
            Guid = "mod", Name = "Mod", Version = "1", Presentation = table,
            Entries = [Fixture.Number("Level", "1"), Fixture.Number("Row", "0")],
        };

        var page = new ModCatalog("/plugins", [plugin], new ProblemLog(warnings.Add)).Page(0);

        Assert.Contains(problem, Assert.Single(warnings));
        // Each faulty condition gives one warning and is dropped, so Row stays shown.
        Assert.True(page.IsShown(page.Row("Row")));
    }
}
