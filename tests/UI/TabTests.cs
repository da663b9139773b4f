using Example;
using HarmonyLib;
using UnityEngine.UI;
using Xunit;

namespace AskaConfigForge.Tests.UI;

[Collection("BepInEx")]
public sealed class TabTests
{
    // BepInEx loads the plug-in: every patch group installed, the tool ticking, the line logged.
    [Fact]
    public void LoadInstallsThePatchesAndLogs()
    {
        Game.Start();
        Assert.Contains("[Info:Config Forge] Config Forge v1.0.1 loaded.", Game.LoadLog);
        Assert.DoesNotContain("not installed", Game.LoadLog);
        var owners = Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners).ToHashSet();
        Assert.Superset(new[] { "ixretro.configforge", "ixretro.configforge.shortcuts", "ixretro.configforge.doubleclick",
            "ixretro.configforge.submit", "ixretro.configforge.cancel", "ixretro.configforge.panelaction",
            "ixretro.configforge.configforgetab", "ixretro.configforge.leavehold", "ixretro.configforge.pad",
            "ixretro.configforge.flagsbox" }.ToHashSet(), owners);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ConfigForgeTool>());
    }

    // The tab stands first on the strip with its own glyph and tooltip, and the strip opens on it.
    [Fact]
    public void SettingsMenuOpensOnTheTab()
    {
        Game.Start();
        var screen = Game.Play("open settings", "hover ConfigForge_ModSettingsTab", "screen");
        Assert.Matches(@"ConfigForge_ModSettingsTab \(open\)\s+GameplayTab\n", screen.Replace("\r", ""));
        Assert.Contains("Text \"Mod Settings: the installed mods and their settings\"", screen);
        var glyph = Host.Target("ConfigForge_ModSettingsTab/Icon").GetComponent<Image>().sprite;
        Assert.NotNull(glyph);
        Assert.NotSame(Host.Target("GameplayTab/Icon").GetComponent<Image>().sprite, glyph);
    }
}
