/*
 * Checks how a SettingRow takes its texts and control from a plugin snapshot. That covers
 * translation lookup with an English fallback, the dropped sort marker, zero words in the game's
 * language, and the control and flags each value kind gets. Translated builds a German plugin
 * whose OffText, UnlimitedText and GameDefaultText supply the zero words.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class SettingRowTests
{
    private static PluginSnapshot Translated(string json, params ConfigEntrySnapshot[] entries) => new()
    {
        Guid = "mod", Name = "Mod", Version = "1", Entries = entries, Language = "german",
        Translations = TranslationTable.Parse(json), OffText = "Aus", UnlimitedText = "Unbegrenzt", GameDefaultText = "Spiel",
    };

    [Fact]
    public void ATranslationNamesTheRowItsCategoryAndItsChoices()
    {
        // Keys follow setting.<section>.<key>.name, .value.<choice> and .description, plus
        // section.<name> and mod.name. The value B has only an English text, and !Other has a
        // blank German name and a blank DisplayNameAttribute.
        var plugin = Translated("""
            {
              "setting.General.Mode.name": { "german": "Modus" },
              "setting.General.Mode.value.B": { "english": "Bee" },
              "setting.General.Mode.description": { "german": "  " },
              "setting.General.!Other.name": { "german": "  " },
              "section.General": { "german": "Allgemein" },
              "mod.name": { "german": "Der Mod" }
            }
            """, Fixture.Choice("Mode", "A", "A", "B"), Fixture.Number("!Other", "1") with { Description = "plain", Tags = [new System.ComponentModel.DisplayNameAttribute(" ")] });
        var catalog = Fixture.Catalog(plugin);
        var page = catalog.Page(0);
        var mode = page.Row("Mode");

        Assert.Equal("Der Mod", catalog.Plates[0].Name);
        Assert.Equal("Modus", mode.DisplayName);
        Assert.Equal("Bee", mode.Label("B")); // English stands in for a missing language
        Assert.Equal("A", mode.Label("A"));
        // A blank translated description is kept as it is, while a blank name falls back.
        Assert.Equal("  ", mode.TooltipText);
        Assert.Equal("Allgemein", page.Sections[0].Title);
        Assert.Equal("Other", page.Row("!Other").DisplayName); // no sort marker, and no blank name
        Assert.Equal("plain", page.Row("!Other").TooltipText);
    }

    /// <summary>
    /// The known zero words match regardless of case and become the plugin's own texts; any other
    /// word is trimmed and kept.
    /// </summary>
    [Theory]
    [InlineData("OFF", "Aus")]
    [InlineData("unlimited", "Unbegrenzt")]
    [InlineData("GameDefault", "Spiel")]
    [InlineData(" never ", "never")]
    public void AZeroWordIsReadInTheGamesLanguage(string zero, string shown)
    {
        var plugin = Translated("{}", Fixture.Number("N", "0") with { Tags = ["config:zero=" + zero] });

        Assert.Equal(shown, Fixture.Catalog(plugin).Page(0).Row("N").ZeroLabel);
    }

    [Fact]
    public void ATranslatedZeroWinsEvenWhenBlank()
    {
        // A translated zero that is blank removes the zero label even though the tag sets one; the
        // translated unit " s " is trimmed to "s".
        var plugin = Translated("{\"setting.General.N.zero\":{\"german\":\" \"},\"setting.General.N.unit\":{\"german\":\" s \"}}",
            Fixture.Number("N", "0") with { Tags = ["config:zero=off"] });
        var row = Fixture.Catalog(plugin).Page(0).Row("N");

        Assert.Null(row.ZeroLabel);
        Assert.Equal("s", row.Unit);
    }

    /// <summary>
    /// Bool and AcceptableValues rows are choices with arrows, a shortcut is captured, and Flags
    /// get their own control. Other kinds, and a vector without a StructFact, are edited as a text
    /// form.
    /// </summary>
    [Theory]
    [InlineData(ValueKind.Bool, ControlKind.Choice, true, false, true)]
    [InlineData(ValueKind.AcceptableValues, ControlKind.Choice, true, false, true)]
    [InlineData(ValueKind.KeyboardShortcut, ControlKind.KeyCapture, false, true, false)]
    [InlineData(ValueKind.String, ControlKind.TextField, false, false, false)]
    [InlineData(ValueKind.Flags, ControlKind.Flags, false, false, false)]
    [InlineData(ValueKind.Other, ControlKind.TextForm, false, false, false)]
    [InlineData(ValueKind.Vector, ControlKind.TextForm, false, false, false)] // no struct: edited as text
    public void TheKindDecidesTheControl(ValueKind kind, ControlKind control, bool choice, bool capture, bool arrows)
    {
        var entry = new ConfigEntrySnapshot { Section = "S", Key = "K", Value = "v", DefaultValue = "v", Kind = kind, AllowedValues = ["v"] };
        var row = Fixture.Page(entry).Row("K");

        Assert.Equal((control, choice, capture, arrows), (row.Control, row.IsChoice, row.IsKeyCapture, row.HasArrows));
    }

    /// <summary>
    /// A String default that starts with "#" and a Color kind both get the colour control; the
    /// config:color tag gives it in every case here.
    /// </summary>
    [Theory]
    [InlineData("#12ab34", ValueKind.String, ControlKind.Color)]
    [InlineData("12ab34", ValueKind.String, ControlKind.TextField)] // no "#": plain text unless tagged
    [InlineData("12AB34FF", ValueKind.Color, ControlKind.Color)]
    public void AHexDefaultGetsTheColourControl(string defaultValue, ValueKind kind, ControlKind control)
    {
        var entry = Fixture.Text("Tint", defaultValue, defaultValue) with { Kind = kind };

        Assert.Equal(control, Fixture.Page(entry).Row("Tint").Control);
        Assert.Equal(ControlKind.Color, Fixture.Page(entry with { Tags = ["config:color"] }).Row("Tint").Control);
    }

    [Fact]
    public void AReadOnlyRowHasNoArrowsAndTakesNothing()
    {
        var page = Fixture.Page(Fixture.Choice("Mode", "A", "A", "B") with { Tags = ["ReadOnly"] });
        var row = page.Row("Mode");

        Assert.False(row.HasArrows);
        // A read-only row refuses staging, and Step leaves its value at "A".
        Assert.False(page.Stage(row, "B"));
        page.Step(row, true);
        Assert.Equal("A", page.ValueOf(row));
    }
}
