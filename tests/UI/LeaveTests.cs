using System.Text.RegularExpressions;
using BepInEx;
using Xunit;

namespace AskaConfigForge.Tests.UI;

// Reading what the host's screen shows: a setting row's lines, its value, and a value in a config file.
internal static class Shown
{
    public const string Crafting = "sample.camptweaks.crafting.cfg";

    // The row whose name label starts with the name: its object line and the lines under it; null when not shown.
    public static string Row(string screen, string name)
    {
        var lines = screen.Replace("\r", "").Split('\n');
        var at = Array.FindIndex(lines, l => Regex.IsMatch(l, $"^ *(NameLabel|Action Name) \"{Regex.Escape(name)}\\b"));
        if (at < 0) return null;
        var row = at - 1;
        var end = row + 1;
        while (end < lines.Length && Indent(lines[end]) > Indent(lines[row])) end++;
        return string.Join("\n", lines[row..end]);
    }

    // The row's value: its shown amount, else its first field's text.
    public static string Value(string screen, string name) =>
        Regex.Match(Row(screen, name) ?? "", "(?:Amount \"([^\"]*)\"|Field \\[([^\\]]*)\\])") is { Success: true } m
            ? m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value
            : null;

    public static string Setting(string file, string key) => Regex.Match(Game.Config(file), $"(?m)^{key} = (.*)$").Groups[1].Value.TrimEnd('\r');

    public static string ConfigPath(string file) => Path.Combine(Paths.ConfigPath, file);

    // The menus open, top-level names of the screen.
    public static string[] Menus(string screen) => Regex.Matches(screen, "(?m)^([A-Za-z]+)\\r?$").Select(m => m.Groups[1].Value).ToArray();

    private static int Indent(string line) => line.Length - line.TrimStart().Length;
}

[Collection("BepInEx")]
public sealed class LeaveTests
{
    private const string Ask = "Some changes are not applied yet. Apply them before leaving?";

    // Opens Camp Tweaks and stages one step of ExtraYield (0..5); returns the saved value and the staged one.
    private static (string Saved, string Staged) StageExtraYield()
    {
        var saved = Shown.Setting(Shown.Crafting, "ExtraYield");
        var screen = Game.Play("open settings", "click Camp Tweaks", $"click ExtraYield/{(saved == "5" ? "Decrease" : "Increase")}", "screen");
        var staged = Shown.Value(screen, "ExtraYield");
        Assert.NotEqual(saved, staged);
        return (saved, staged);
    }

    // The click that takes the staged ExtraYield back to the saved one.
    private static string StepBack(string saved, string staged) =>
        $"click ExtraYield/{(int.Parse(staged) > int.Parse(saved) ? "Decrease" : "Increase")}";

    // All Mods with a staged change asks Apply or Discard; Discard drops the change and the page goes to the list.
    [Fact]
    public void AllModsAsksAndDiscardGoesOnToTheList()
    {
        Game.Start();
        var (saved, _) = StageExtraYield();
        var screen = Game.Play("click All Mods", "screen");
        Assert.Contains(Ask, screen);
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);

        screen = Game.Play("click Discard", "screen");
        Assert.Equal(["SettingsMenu"], Shown.Menus(screen));
        Assert.Contains("PageSubTitle \"Mod Settings\"", screen);
        Assert.Equal(saved, Shown.Setting(Shown.Crafting, "ExtraYield"));
    }

    // Escape asks the same; Apply writes the change and the page goes to the list.
    [Fact]
    public void EscapeAsksAndApplyWritesThenGoesOnToTheList()
    {
        Game.Start();
        var (saved, staged) = StageExtraYield();
        var screen = Game.Play("key Escape", "screen");
        Assert.Contains(Ask, screen);

        screen = Game.Play("click ConfirmActionMenu/Apply", "screen");
        Assert.Equal(["SettingsMenu"], Shown.Menus(screen));
        Assert.Contains("PageSubTitle \"Mod Settings\"", screen);
        Assert.Equal(staged, Shown.Setting(Shown.Crafting, "ExtraYield"));

        // Put back as it was.
        Game.Play("click Camp Tweaks", StepBack(saved, staged), "click Apply");
        Assert.Equal(saved, Shown.Setting(Shown.Crafting, "ExtraYield"));
    }

    // Closing the settings menu (the panel action) is held for the answer; Discard then closes it, nothing written.
    [Fact]
    public void ClosingTheMenuAsksAndDiscardClosesIt()
    {
        Game.Start();
        var (saved, _) = StageExtraYield();
        var screen = Game.Play("key X", "screen");
        Assert.Equal(["SettingsMenu", "ConfirmActionMenu"], Shown.Menus(screen));
        Assert.Contains(Ask, screen);

        Assert.Empty(Shown.Menus(Game.Play("click Discard", "screen")));
        Assert.Equal(saved, Shown.Setting(Shown.Crafting, "ExtraYield"));
    }

    // Picking another tab is held the same way; after Apply the picked tab opens.
    [Fact]
    public void PickingAnotherTabAsksAndApplyOpensIt()
    {
        Game.Start();
        var (saved, staged) = StageExtraYield();
        var screen = Game.Play("click GameplayTab", "screen");
        Assert.Contains(Ask, screen);
        Assert.Contains("ConfigForge_ModSettingsTab (open)", screen);

        screen = Game.Play("click ConfirmActionMenu/Apply", "screen");
        Assert.Contains("GameplayTab (open)", screen);
        Assert.Contains("PageSubTitle \"Gameplay\"", screen);
        Assert.Equal(staged, Shown.Setting(Shown.Crafting, "ExtraYield"));

        Game.Play("click ConfigForge_ModSettingsTab", "click Camp Tweaks", StepBack(saved, staged), "click Apply");
        Assert.Equal(saved, Shown.Setting(Shown.Crafting, "ExtraYield"));
    }

    // A page whose change was stepped back to the saved value holds nothing, so every leave goes at once.
    [Fact]
    public void APageWithNothingStagedLeavesWithoutAsking()
    {
        Game.Start();
        var (saved, staged) = StageExtraYield();
        Game.Play(StepBack(saved, staged));
        var screen = Game.Play("click All Mods", "screen");
        Assert.DoesNotContain("ConfirmActionMenu", screen);
        Assert.Contains("PageSubTitle \"Mod Settings\"", screen);

        Assert.Contains("GameplayTab (open)", Game.Play("click Camp Tweaks", "click GameplayTab", "screen"));
        Assert.Empty(Shown.Menus(Game.Play("click ConfigForge_ModSettingsTab", "click Camp Tweaks", "key X", "screen")));
    }

    // The reload plate reads every config file again; the note counts the files and the changed settings
    // and says what they need, and the pages show the values read.
    [Fact]
    public void ReloadPlateReadsTheFilesAgainAndCounts()
    {
        Game.Start();
        var main = Shown.ConfigPath("sample.camptweaks.cfg");
        var crafting = Shown.ConfigPath(Shown.Crafting);
        var (mainText, craftingText) = (File.ReadAllText(main), File.ReadAllText(crafting));
        var greeting = Shown.Setting("sample.camptweaks.cfg", "Greeting");
        var fast = Shown.Setting(Shown.Crafting, "FastCrafting");
        try
        {
            Game.Play("open settings");
            File.WriteAllText(main, Regex.Replace(mainText, "(?m)^Greeting = .*$", "Greeting = Reloaded from disk"));
            File.WriteAllText(crafting, Regex.Replace(craftingText, "(?m)^FastCrafting = .*$", $"FastCrafting = {(fast == "true" ? "false" : "true")}"));
            var screen = Game.Play("click Reload Config Files", "screen");
            Assert.Contains("Config files reloaded: 4. Settings changed: 2.", screen);
            Assert.Contains("Changed settings that take effect after a restart: 1.", screen);
            Assert.Contains("Changed settings that take effect when the world is loaded again: 1.", screen);
            Assert.Contains($"[General] Greeting: '{greeting}' to 'Reloaded from disk'; takes effect: Restart.", screen);

            screen = Game.Play("click Camp Tweaks", "screen");
            Assert.Equal("Reloaded from disk", Shown.Value(screen, "Greeting"));
            Assert.Equal(fast == "true" ? "false" : "true", Shown.Value(screen, "FastCrafting"));

            // A second reload finds nothing changed and says only the count.
            screen = Game.Play("click All Mods", "click Reload Config Files", "screen");
            Assert.Contains("Note \"<color=#DBD9CC>Config files reloaded: 4. Settings changed: 0.</color>\"", screen);
        }
        finally
        {
            File.WriteAllText(main, mainText);
            File.WriteAllText(crafting, craftingText);
            Game.Start();
            Game.Play("open settings", "click Reload Config Files");
        }
    }

    // In a world with the pause menu open under the settings, each Escape undoes one layer (picker, edit,
    // search, page to list) and never reaches the pause; on the list it closes the settings menu only.
    [Fact]
    public void EscapeUndoesOneLayerAPressAndNeverReachesThePause()
    {
        Game.Start();
        var screen = Game.Play("enter world", "key Escape", "open settings", "click Camp Tweaks", "screen");
        var greeting = Shown.Value(screen, "Greeting");
        Assert.Equal(["PauseMenu", "SettingsMenu"], Shown.Menus(screen));

        screen = Game.Play("click FlagColor/Swatch", "screen");
        Assert.Contains("ButtonClose", screen);
        screen = Game.Play("key Escape", "screen");
        Assert.DoesNotContain("ButtonClose", screen);
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);
        Assert.Equal(["PauseMenu", "SettingsMenu"], Shown.Menus(screen));

        screen = Game.Play("click Greeting/Field", "type abc", "key Escape", "screen");
        Assert.Equal(greeting, Shown.Value(screen, "Greeting"));
        Assert.DoesNotContain("(editing)", screen);
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);

        screen = Game.Play("click SearchField", "type day", "key Return", "screen");
        Assert.Null(Shown.Row(screen, "Greeting"));
        screen = Game.Play("key Escape", "screen");
        Assert.Contains("SearchField []\n", screen.Replace("\r", ""));
        Assert.Equal(greeting, Shown.Value(screen, "Greeting"));
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);

        screen = Game.Play("key Escape", "screen");
        Assert.Contains("PageSubTitle \"Mod Settings\"", screen);
        Assert.Equal(["PauseMenu", "SettingsMenu"], Shown.Menus(screen));

        Assert.Equal(["PauseMenu"], Shown.Menus(Game.Play("key Escape", "screen")));
    }

    // A controller's Back does the same: a Back that closes an open flags list is taken there once, and a Back right
    // after the list closed with Enter goes back one layer.
    [Fact]
    public void BackUndoesOneLayerAndAFlagsListTakesItsBackOnce()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "pad down", "pad down", "pad down", "pad down", "pad submit", "screen");
        Assert.Contains("Item 0: Chop [x] [selected]", screen);

        screen = Game.Play("pad back", "screen");
        Assert.DoesNotContain("Item 0: Chop", screen);
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);

        screen = Game.Play("frames 30", "click Greeting/Field", "type abc", "pad back", "screen");
        Assert.DoesNotContain("(editing)", screen);
        Assert.DoesNotContain("abc", Shown.Value(screen, "Greeting"));
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);

        Assert.Contains("PageSubTitle \"Mod Settings\"", Game.Play("frames 30", "click Chores", "key Return", "pad back", "screen"));
        Assert.Empty(Shown.Menus(Game.Play("frames 30", "pad back", "screen")));
    }
}
