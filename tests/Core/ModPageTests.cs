/*
 * Exercises ModPage, which holds one plugin's rows and the values staged for them before anything
 * is written. Stage and its typed, captured, flag and component forms check the new value against
 * the row and return false when refusing it, and staging the saved value drops the stage. Table
 * conditions lock rows, and EnableNeed says what the target must become to unlock them. Apply,
 * Settle, ResetToDefaults and Remember with Restore move staged values in and out. The last cases
 * cover section layout and row order.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class ModPageTests
{
    [Fact]
    public void StagingTheSavedValueAgainUnstagesIt()
    {
        var page = Fixture.Page(Fixture.Number("Count", "3"));
        var row = page.Row("Count");

        Assert.True(page.Stage(row, "7"));
        Assert.True(page.IsStaged(row));
        Assert.Equal("7", page.ValueOf(row));

        // Staging 3, the saved value, succeeds but leaves nothing staged.
        Assert.True(page.Stage(row, "3"));
        Assert.False(page.IsStaged(row));
        Assert.Empty(page.StagedChanges);
    }

    [Theory]
    [InlineData("Count", "11")] // beyond the entry's range
    [InlineData("Count", "x")]
    [InlineData("Mode", "C")] // not a choice
    [InlineData("Name", "a\"b")] // a string the file cannot hold as written
    public void AValueTheRowDoesNotAcceptIsRefused(string key, string value)
    {
        var page = Fixture.Page(Fixture.Number("Count", "3", min: "0", max: "10"),
            Fixture.Choice("Mode", "A", "A", "B"), Fixture.Text("Name", "n"));
        var row = page.Row(key);

        // A refused value returns false and leaves the row unstaged.
        Assert.False(page.Stage(row, value));
        Assert.False(page.IsStaged(row));
    }

    [Theory]
    [InlineData("B", true, "C")]
    [InlineData("C", true, "A")] // wraps forward
    [InlineData("A", false, "C")] // wraps back
    [InlineData("Z", true, "A")] // a value off the list steps to the first choice forward
    [InlineData("Z", false, "C")] // and to the last one back
    public void StepWalksTheChoices(string value, bool forward, string expected)
    {
        var page = Fixture.Page(Fixture.Choice("Mode", value, "A", "B", "C"));
        var row = page.Row("Mode");

        // Step stages the neighbouring choice, which ValueOf then returns.
        page.Step(row, forward);

        Assert.Equal(expected, page.ValueOf(row));
    }

    [Fact]
    public void ANumberStepsWithinItsRange()
    {
        // Starting at 9 in 0..10, the first step gives 10 and the second stays at 10.
        var page = Fixture.Page(Fixture.Number("Count", "9", min: "0", max: "10"));
        var row = page.Row("Count");

        page.Step(row, true);
        page.Step(row, true);

        Assert.Equal("10", page.ValueOf(row));
    }

    [Fact]
    public void ARowLockedByItsConditionOpensWhenTheStagedTargetMeetsIt()
    {
        // Speed is enabled only while Fast is true, and Fast starts false.
        var page = Fixture.Page("\"Speed\":{\"enabledWhen\":\"[General]Fast=true\"}",
            Fixture.Bool("Fast"), Fixture.Number("Speed", "1"));
        var fast = page.Row("Fast");
        var speed = page.Row("Speed");

        Assert.False(page.IsEditable(speed));
        Assert.False(page.Stage(speed, "2"));
        // While Speed is locked, Stage refuses it, and EnableNeed names Fast and asks for it to be
        // turned on.
        var need = page.EnableNeed(speed);
        Assert.Equal(ConditionNeedKind.TurnOn, need.Kind);
        Assert.Equal("Fast", need.SettingName);

        // Staging Fast is enough to unlock Speed, so the condition reads the staged value, not the
        // saved one.
        Assert.True(page.Stage(fast, "true"));

        Assert.True(page.IsEditable(speed));
        Assert.Null(page.EnableNeed(speed));
        Assert.True(page.Stage(speed, "2"));
    }

    [Theory]
    [InlineData("\"[General]Fast=true\"", ConditionNeedKind.TurnOn)]
    [InlineData("\"[General]Fast!=false\"", ConditionNeedKind.TurnOn)]
    [InlineData("\"[General]Slow=false\"", ConditionNeedKind.TurnOff)]
    [InlineData("\"[General]Mode=B\"", ConditionNeedKind.SetTo)]
    [InlineData("\"[General]Mode!=A\"", ConditionNeedKind.NotSetTo)]
    [InlineData("\"[General]Level>5\"", ConditionNeedKind.Above)]
    [InlineData("\"[General]Level<1\"", ConditionNeedKind.Below)]
    [InlineData("{\"not\":\"[General]Level<5\"}", ConditionNeedKind.Change)] // no inverse of "<" to name
    [InlineData("{\"all\":[\"[General]Slow=true\",\"[General]Mode=B\"]}", ConditionNeedKind.SetTo)] // the failing part
    [InlineData("{\"not\":\"[General]Mode=A\"}", ConditionNeedKind.NotSetTo)]
    public void EnableNeedNamesWhatUnlocksTheRow(string condition, ConditionNeedKind expected)
    {
        // With Fast false, Slow true, Mode A and Level 3, every condition fails, and the expected
        // kind names the change that would meet it; Fast!=false counts as turning Fast on.
        var page = Fixture.Page("\"Speed\":{\"enabledWhen\":" + condition + "}",
            Fixture.Bool("Fast"), Fixture.Bool("Slow", "true"), Fixture.Choice("Mode", "A", "A", "B"),
            Fixture.Number("Level", "3"), Fixture.Number("Speed", "1"));

        Assert.Equal(expected, page.EnableNeed(page.Row("Speed")).Kind);
    }

    [Fact]
    public void EnableNeedQuotesANumberAsItsRowShowsIt()
    {
        // Level has unit m, so the needed 5 is quoted as 5 m.
        var page = Fixture.Page("\"Level\":{\"unit\":\"m\"},\"Speed\":{\"enabledWhen\":\"[General]Level>5\"}",
            Fixture.Number("Level", "3"), Fixture.Number("Speed", "1"));

        Assert.Equal(["5 m"], page.EnableNeed(page.Row("Speed")).Values);
    }

    [Fact]
    public void ApplyClearsTheWrittenChangesAndTheCatalogRemembersThem()
    {
        var catalog = Fixture.Catalog(Fixture.Plugin("mod", Fixture.Number("A", "1"), Fixture.Number("B", "1")));
        var page = catalog.Page(0);
        var a = page.Row("A");
        var b = page.Row("B");
        // B is staged before A, and the list given to Apply is reversed as well.
        page.Stage(b, "5");
        page.Stage(a, "4");

        var result = page.Apply(page.StagedChanges.Reverse().ToList());

        Assert.Equal(["A", "B"], result.Changes.Select(change => change.Row.Key)); // in row order
        Assert.Empty(page.StagedChanges);
        Assert.Equal("4", page.ValueOf(a));
        Assert.True(page.Stage(a, "4"));
        Assert.False(page.IsStaged(a)); // the applied value is the saved one now
        // A fresh page from the same catalog starts from the applied value.
        Assert.Equal("4", catalog.Page(0).Row("A").Value);
    }

    [Fact]
    public void SettleRefusesWhatTheConverterCannotTakeAndPassesUncheckedRows()
    {
        // A row of kind Other is checked only by the converter Settle is given, after its value is
        // trimmed.
        var other = new ConfigEntrySnapshot
        {
            Section = Fixture.Section, Key = "Form", Value = "a", DefaultValue = "a", Kind = ValueKind.Other, AllowedValues = [],
        };
        var page = Fixture.Page(other, Fixture.Number("N", "1"));
        var form = page.Row("Form");
        page.Stage(form, "  b ");
        page.Stage(page.Row("N"), "2");

        // The converter maps b to B! and throws on anything else; ready changes carry the
        // converted value.
        var settled = page.Settle((row, value) => value == "b" ? "B!" : throw new FormatException());
        Assert.Equal([("Form", "B!"), ("N", "2")], settled.Ready.Select(change => (change.Row.Key, change.Value)));

        page.Stage(form, "c");
        // With Form staged as c the converter throws, so Form moves to Refused while N stays
        // ready.
        settled = page.Settle((row, value) => value == "b" ? "B!" : throw new FormatException());
        Assert.Equal("Form", Assert.Single(settled.Refused).Row.Key);
        Assert.Equal("N", Assert.Single(settled.Ready).Row.Key);
    }

    [Fact]
    public void ResetStagesTheDefaultsOfRowsThatCanTakeThem()
    {
        var cannot = new[]
        {
            Fixture.Text("Name", "x", defaultValue: "a\"b"), // a default the file cannot hold
            new ConfigEntrySnapshot { Section = Fixture.Section, Key = "Form", Value = "x", DefaultValue = "y", DefaultTakes = false, Kind = ValueKind.Other },
        };
        var page = Fixture.Page([Fixture.Number("N", "4"), Fixture.Choice("Mode", "B", "A", "B"), .. cannot]);
        // The page can reset because at least one row differs from a default it can take.
        Assert.True(page.CanResetToDefaults);

        page.ResetToDefaults();

        Assert.Equal("0", page.ValueOf(page.Row("N")));
        Assert.Equal("A", page.ValueOf(page.Row("Mode")));
        // Both rows that cannot take their default keep x.
        Assert.Equal(["x", "x"], cannot.Select(entry => page.ValueOf(page.Row(entry.Key))));
        // A page already at its defaults, or one whose rows cannot take theirs, cannot reset.
        Assert.False(Fixture.Page(Fixture.Number("N", "0")).CanResetToDefaults);
        Assert.False(Fixture.Page(cannot).CanResetToDefaults);
    }

    [Fact]
    public void RestoreReturnsARowToWhatWasRemembered()
    {
        var page = Fixture.Page(Fixture.Number("N", "1"));
        var row = page.Row("N");
        // Remember captures a row's state and Restore puts it back, whether that state was
        // unstaged or staged.
        var before = page.Remember(row);
        page.Stage(row, "2");
        var staged = page.Remember(row);

        page.Restore(before);
        Assert.False(page.IsStaged(row));
        page.Restore(staged);
        Assert.Equal("2", page.ValueOf(row));
    }

    [Theory]
    [InlineData(ValueKind.KeyboardShortcut, "F", new[] { "LeftShift", "LeftControl" }, "F + LeftControl + LeftShift")]
    [InlineData(ValueKind.KeyboardShortcut, "F", new[] { "F", "LeftShift", "LeftShift" }, "F + LeftShift")]
    [InlineData(ValueKind.KeyboardShortcut, "None", new[] { "LeftShift" }, "None")]
    [InlineData(ValueKind.KeyCode, "F", new[] { "LeftShift" }, "F")]
    public void ACapturedKeyJoinsTheHeldModifiersInTheAllowedOrder(ValueKind kind, string key, string[] held, string expected)
    {
        var entry = new ConfigEntrySnapshot
        {
            Section = Fixture.Section, Key = "Key", Value = "G", DefaultValue = "G", Kind = kind,
            AllowedValues = ["None", "F", "G", "LeftControl", "LeftShift"],
        };
        var page = Fixture.Page(entry);
        var row = page.Row("Key");

        Assert.True(page.StageCapture(row, key, held));

        Assert.Equal(expected, page.ValueOf(row));
        // Q is not in AllowedValues, so the capture is refused.
        Assert.False(page.StageCapture(row, "Q", []));
    }

    [Fact]
    public void TypedTextIsReadForTheRowsKind()
    {
        var page = Fixture.Page("\"Far\":{\"unit\":\"m\"}", Fixture.Number("Far", "3"), Fixture.Text("Name", "a"),
            Fixture.Text("Tint", "#00ff00", "#00ff00"));

        // The unit after the number is stripped, text is stored escaped and shown unescaped, and a
        // short colour code is expanded into the default's shape.
        Assert.True(page.StageTyped(page.Row("Far"), " 7 m"));
        Assert.Equal("7", page.ValueOf(page.Row("Far")));
        Assert.True(page.StageTyped(page.Row("Name"), "say \"hi\"\n"));
        Assert.Equal("say \\\"hi\\\"", page.ValueOf(page.Row("Name")));
        Assert.Equal("say \"hi\"", page.ShownText(page.Row("Name")));
        Assert.True(page.StageTyped(page.Row("Tint"), "f00"));
        Assert.Equal("#ff0000", page.ValueOf(page.Row("Tint"))); // in the default's shape
        // Text that is no colour code is refused for a row whose default is one.
        Assert.False(page.StageTyped(page.Row("Tint"), "red"));
    }

    [Fact]
    public void FlagsAreToggledByNameAndTheSameBitsAreNoChange()
    {
        var entry = new ConfigEntrySnapshot
        {
            Section = Fixture.Section, Key = "Parts", Value = "A, B", DefaultValue = "None", Kind = ValueKind.Flags,
            AllowedValues = [], Flags = [new FlagFact("A", 1), new FlagFact("B", 2), new FlagFact("C", 4)], FlagZeroName = "None",
        };
        var page = Fixture.Page(entry);
        var row = page.Row("Parts");

        // Ticks follow the Flags list, so A and B are ticked for the saved A, B.
        Assert.Equal([true, true, false], page.FlagTicks(row));
        Assert.True(page.StageFlag(row, 2, true));
        // Staged flags are joined without spaces but shown with them.
        Assert.Equal("A,B,C", page.ValueOf(row));
        Assert.Equal("A, B, C", page.ShownText(row));
        page.StageFlag(row, 2, false);
        Assert.False(page.IsStaged(row)); // "A,B" means the saved "A, B"
        page.StageFlag(row, 0, false);
        page.StageFlag(row, 1, false);
        // Clearing every flag writes FlagZeroName.
        Assert.Equal("None", page.ValueOf(row));
    }

    [Fact]
    public void AVectorComponentIsReplacedAndComposedBack()
    {
        var fact = new StructFact
        {
            Count = 3,
            Compose = parts => "(" + string.Join(", ", parts.Select(VectorText.Shown)) + ")",
            Split = text => text.Trim('(', ')').Split(',').Select(part => float.Parse(part, System.Globalization.CultureInfo.InvariantCulture)).ToList(),
        };
        var entry = new ConfigEntrySnapshot
        {
            Section = Fixture.Section, Key = "At", Value = "(1, 2, 3)", DefaultValue = "(0, 0, 0)", Kind = ValueKind.Vector,
            AllowedValues = [], Struct = fact,
        };
        var page = Fixture.Page(entry);
        var row = page.Row("At");

        Assert.Equal(ControlKind.Vector, row.Control);
        // The text is trimmed, parsed as a number and put into slot 1, and all parts are composed
        // back through the struct.
        Assert.True(page.StageComponent(row, 1, " 2.5"));
        Assert.Equal("(1, 2.5, 3)", page.ValueOf(row));
        Assert.Equal(["1", "2.5", "3"], page.ComponentTexts(row));
        // Index 3 is past the three components and "one" is no number, so both are refused.
        Assert.False(page.StageComponent(row, 3, "1"));
        Assert.False(page.StageComponent(row, 0, "one"));
    }

    [Fact]
    public void SectionsGroupByFileThenCategoryAndAdvancedRowsApart()
    {
        var plugin = new PluginSnapshot
        {
            Guid = "mod", Name = "Mod", Version = "1",
            ConfigFiles =
            [
                new ConfigFileSnapshot { Id = "one", Name = "one.cfg", Entries = [Fixture.Number("A", "1"), Fixture.Number("B", "1") with { Tags = ["Advanced"] }] },
                new ConfigFileSnapshot { Id = "two", Name = "two.cfg", Entries = [Fixture.Number("C", "1"), Fixture.Number("D", "1") with { Section = "Other" }, Fixture.Number("E", "1") with { Tags = ["Hidden"] }] },
            ],
        };
        var page = Fixture.Catalog(plugin).Page(0);

        // General appears in both files, so it is split into one section per file; Other, found in
        // two.cfg alone, has no header.
        Assert.Equal([("General", "one.cfg"), ("General", "two.cfg"), ("Other", null)],
            page.Sections.Select(section => (section.Name, section.FileHeader)));
        // B is tagged Advanced and forms the only advanced section; E is Hidden and is in no
        // section.
        Assert.Equal("B", Assert.Single(Assert.Single(page.AdvancedSections).Rows).Key);
        Assert.DoesNotContain(page.Rows(), row => row.Key == "E");
        Assert.Null(Fixture.Page(Fixture.Number("A", "1")).Sections[0].FileHeader); // one file has no header

        page.Stage(page.Row("B"), "2");
        // A change on an advanced row counts as hidden until advanced rows are shown.
        Assert.Equal(1, page.HiddenChangeCount);
        page.ToggleAdvanced();
        Assert.Equal(0, page.HiddenChangeCount);
    }

    [Fact]
    public void RowsSortByTheirOrderHighestFirst()
    {
        var page = Fixture.Page("\"A\":{\"order\":1},\"C\":{\"order\":5}",
            Fixture.Number("A", "1"), Fixture.Number("B", "1"), Fixture.Number("C", "1"));

        // The higher order comes first, and a row with no order sorts after the rows that have
        // one.
        Assert.Equal(["C", "A", "B"], page.Sections[0].Rows.Select(row => row.Key));
    }
}
