/*
 * Checks how a setting's row works out when a change takes effect. Each test builds an entry
 * through Fixture, puts it on a page and reads the row's Timing. The first theory also checks the
 * TimingStep that decided it: a declared tag first, then the description's wording, then a change
 * handler, then the value's type.
 */
using AskaConfigForge.Core;
using Xunit;

namespace AskaConfigForge.Tests.Core;

public class TimingTests
{
    [Theory]
    [InlineData("AppliesImmediately", "Takes a restart.", false, EffectTiming.AtOnce, TimingStep.Declared)]
    [InlineData(null, "Applied on the next\nlaunch.", true, EffectTiming.Restart, TimingStep.Description)]
    [InlineData(null, "Used when you reload the world.", true, EffectTiming.WorldReload, TimingStep.Description)]
    [InlineData(null, "Restarted world loads.", true, EffectTiming.AtOnce, TimingStep.Handler)] // whole words only
    [InlineData(null, null, false, EffectTiming.ProbablyAtOnce, TimingStep.Type)]
    public void TheFirstStepThatKnowsDecides(string tag, string description, bool handler, EffectTiming timing, TimingStep step)
    {
        // The entry is a Single number. The with-expression adds only the optional tag and the
        // handler flag, so each case changes just the inputs the steps read.
        var entry = Fixture.Number("N", "1", NumberType.Single, description: description) with
        {
            Tags = tag == null ? [] : [tag], HasSettingChangedHandler = handler,
        };

        var row = Fixture.Page(entry).Row("N");

        // Comparing one tuple shows both the timing and the step when a case fails.
        Assert.Equal((timing, step), (row.Timing, row.TimingStep));
    }

    [Theory]
    [InlineData(ValueKind.Enum, NumberType.None, false, EffectTiming.ProbablyAtOnce)]
    [InlineData(ValueKind.Number, NumberType.Int32, false, EffectTiming.Unknown)]
    [InlineData(ValueKind.String, NumberType.None, true, EffectTiming.Restart)] // copied at startup
    public void WithoutWordsOrAHandlerTheTypeDecides(ValueKind kind, NumberType type, bool copied, EffectTiming timing)
    {
        // With no tag, no description and no handler, only the type fields differ. An Enum gives
        // ProbablyAtOnce and an Int32 number gives Unknown. A String marked CopiedAndDropped gives
        // Restart.
        var entry = new ConfigEntrySnapshot
        {
            Section = "S", Key = "K", Value = "1", DefaultValue = "1", AllowedValues = ["1"],
            Kind = ValueKind.AcceptableValues, TypeKind = kind, NumberType = type, CopiedAndDropped = copied,
        };

        Assert.Equal(timing, Fixture.Page(entry).Row("K").Timing);
    }

    [Theory]
    [InlineData("Logging.Console", "LogLevels", EffectTiming.ProbablyAtOnce)]
    [InlineData("Logging.Disk", "LogLevels", EffectTiming.Restart)]
    public void BepInExHasItsOwnTimings(string section, string key, EffectTiming timing)
    {
        var entry = Fixture.Text(key, "x") with { Section = section, HasSettingChangedHandler = true };
        // The entry sits under ModCatalog.BepInExGuid, so its section decides the timing even with
        // a handler set: Logging.Console gives ProbablyAtOnce and Logging.Disk gives Restart.
        var page = Fixture.Catalog(Fixture.Plugin(ModCatalog.BepInExGuid, entry)).Page(0);

        Assert.Equal(timing, page.Row(key).Timing);
    }
}
