/*
 * Covers the small decision rules behind navigation: which layer Escape closes, what a pad press
 * does on a row, whether key navigation stays on, how a plugin plate opens, and when a name list
 * shows a count. Each rule is called directly with flags or small snapshots, and the Row and Plate
 * helpers build only the input these rules read.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class RuleTests
{
    /// <summary>
    /// The order the cases fix: a closed window leaves to the game, and a picker cancels first. An
    /// edit ends before search text is cleared, and search text clears before typing alone ends an
    /// edit. With none of these, a page returns to the list and the list leaves to the game.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, true, true, EscapeStep.LeaveToGame)]
    [InlineData(true, true, true, true, true, true, EscapeStep.CancelPicker)]
    [InlineData(true, false, true, true, true, true, EscapeStep.EndEdit)] // an edit ends alone, even on a page
    [InlineData(true, false, false, false, true, true, EscapeStep.ClearSearch)]
    [InlineData(true, false, false, true, false, true, EscapeStep.EndEdit)] // typing into an empty search
    [InlineData(true, false, false, true, false, false, EscapeStep.ReturnToList)]
    [InlineData(true, false, false, false, false, false, EscapeStep.LeaveToGame)]
    public void EscapeLeavesTheInnermostLayer(bool open, bool picker, bool editing, bool onPage, bool searchText, bool typing, EscapeStep step)
        => Assert.Equal(step, EscapeLayers.Decide(open, picker, editing, onPage, searchText, typing));

    private static SettingRow Row(ValueKind kind, bool readOnly = false)
    {
        // The StructFact gives vector rows two components; Split ignores its text and returns two
        // ones, which is enough for moving between components.
        var entry = new ConfigEntrySnapshot
        {
            Section = "S", Key = "K", Value = "1,1", DefaultValue = "1,1", Kind = kind, AllowedValues = ["1,1"],
            NumberType = kind == ValueKind.Number ? NumberType.Int32 : NumberType.None,
            Tags = readOnly ? ["ReadOnly"] : [],
            Struct = new StructFact { Count = 2, Compose = parts => string.Join(",", parts), Split = text => [1, 1] },
        };
        return Fixture.Page(entry).Row("K");
    }

    /// <summary>
    /// On a vector row the left and right presses move between components, and Submit types only
    /// while the field is shown. On an enum row Submit steps forward and left steps back. A number
    /// row steps with the arrows but ignores Submit, and string and key-code rows take no press.
    /// </summary>
    [Theory]
    [InlineData(ValueKind.Vector, PadPress.StepLeft, false, PadAction.PreviousComponent)]
    [InlineData(ValueKind.Vector, PadPress.StepRight, false, PadAction.NextComponent)]
    [InlineData(ValueKind.Vector, PadPress.Submit, true, PadAction.Type)]
    [InlineData(ValueKind.Enum, PadPress.Submit, false, PadAction.StepForward)]
    [InlineData(ValueKind.Enum, PadPress.StepLeft, false, PadAction.StepBack)]
    [InlineData(ValueKind.Number, PadPress.StepRight, true, PadAction.StepForward)]
    [InlineData(ValueKind.Number, PadPress.Submit, false, PadAction.None)]
    [InlineData(ValueKind.String, PadPress.StepRight, true, PadAction.None)] // no arrows
    [InlineData(ValueKind.KeyCode, PadPress.Submit, true, PadAction.None)]
    public void APadPressActsOnTheRow(ValueKind kind, PadPress press, bool fieldShown, PadAction action)
        => Assert.Equal(action, PadRow.Act(Row(kind), press, fieldShown));

    [Fact]
    public void AReadOnlyRowTakesNoPress() => Assert.Equal(PadAction.None, PadRow.Act(Row(ValueKind.Enum, readOnly: true), PadPress.Submit, true));

    /// <summary>
    /// Mouse use turns key navigation off even with a key press, and a key press turns it on. With
    /// neither, the result follows MouseMode.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, false)] // the pointer wins
    [InlineData(false, true, false, false, true)]
    [InlineData(true, false, false, true, true)] // stays in mouse mode
    [InlineData(true, false, false, false, false)]
    public void KeyNavigationFollowsTheLatestInput(bool active, bool keyNavigate, bool mouseUsed, bool mouseMode, bool next)
        => Assert.Equal(next, KeyNavigation.Next(active, new KeyNavigationInput { KeyNavigate = keyNavigate, MouseUsed = mouseUsed, MouseMode = mouseMode }));

    /// <summary>
    /// Maps plugin guids to custom tab names for the plate rules; "plain" and "first" have no tab.
    /// </summary>
    private static readonly Dictionary<string, string> Tabs = new() { ["tabbed"] = "Tab A", ["other"] = "Tab B" };

    private static Plate Plate(params string[] guids) => new("Name", "N", 0, "v1", guids, null);

    /// <summary>
    /// Each plate also lists "first", so the guid that decides the kind need not come first. The
    /// linked guid opens Direct when it can open, is Blocked when it cannot, and is a Page without
    /// the link. A mapped guid gives CustomTab, and any other gives Page.
    /// </summary>
    [Theory]
    [InlineData("ixretro.settingsplus", true, true, PlateKind.Direct)]
    [InlineData("ixretro.settingsplus", true, false, PlateKind.Blocked)]
    [InlineData("ixretro.settingsplus", false, true, PlateKind.Page)] // without the link it is a regular plate
    [InlineData("tabbed", true, true, PlateKind.CustomTab)]
    [InlineData("plain", true, true, PlateKind.Page)]
    public void APlateOpensWhatItsPluginsCall(string guid, bool hasLink, bool canOpen, PlateKind kind)
        => Assert.Equal(kind, DirectPlateRule.KindOf(Plate("first", guid), hasLink, canOpen, Tabs));

    [Fact]
    public void ACustomTabIsTheFirstMappedPluginsTab()
    {
        // Guids are scanned in order and the first one with a tab wins: "other" comes before
        // "tabbed", so the tab is Tab B. With no mapped guid the result is null.
        Assert.Equal("Tab B", DirectPlateRule.CustomTabOf(Plate("plain", "other", "tabbed"), Tabs));
        Assert.Null(DirectPlateRule.CustomTabOf(Plate("plain"), Tabs));
    }

    /// <summary>
    /// The count appears only from four names up.
    /// </summary>
    [Theory]
    [InlineData(1, false)]
    [InlineData(3, false)]
    [InlineData(4, true)]
    public void ANoteLineCountsItsNamesWhenTheyAreMany(int count, bool showsCount)
        => Assert.Equal(showsCount, NameList.ShowsCount(count));
}
