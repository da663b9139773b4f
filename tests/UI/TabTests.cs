using Xunit;

namespace AskaConfigForge.Tests.UI;

[Collection("BepInEx")]
public sealed class TabTests
{
    // Job 1: BepInEx loads the plug-in: every patch group installed, the tool ticking, the line logged.
    [Fact]
    public void LoadInstallsThePatchesAndLogs()
    {
        Game.Start();
        Assert.Contains("[Info:Config Forge] Config Forge v1.0.1 loaded.", Game.LoadLog);
        Assert.DoesNotContain("not installed", Game.LoadLog);
    }

    // Job 2: the tab stands first on the strip and the strip opens on it.
    [Fact]
    public void SettingsMenuOpensOnTheTab()
    {
        Game.Start();
        var screen = Game.Play("open settings", "screen");
        Assert.Matches(@"ConfigForge_ModSettingsTab \(open\)\s+GameplayTab\n", screen.Replace("\r", ""));
    }
}
