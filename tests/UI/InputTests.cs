using SandSailorStudio.UI;
using Xunit;

namespace AskaConfigForge.Tests.UI;

[Collection("BepInEx")]
public sealed class InputTests
{
    // While a field is edited, the game's menu hotkeys, page switcher, panel action, a controller's submit
    // and the player menu's key do nothing; the edit goes on and Return ends it with the typed text.
    [Fact]
    public void KeysBoundByTheGameDoNotActWhileAFieldIsEdited()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "click Greeting/Field", "type Hi", "key I", "key M", "key B",
            "key E", "key Q", "key X", "key Tab", "pad submit", "screen");
        Assert.Equal(["SettingsMenu"], Shown.Menus(screen));
        Assert.Contains("ConfigForge_ModSettingsTab (open)", screen);
        Assert.Contains("Hi] (editing) [selected]", Shown.Row(screen, "Greeting"));

        screen = Game.Play("key Return", "screen");
        Assert.EndsWith("Hi", Shown.Value(screen, "Greeting"));
        Assert.DoesNotContain("(editing)", screen);

        // With the edit over, the same keys reach the game again.
        Assert.Equal(["SettingsMenu", "InventoryMenu"], Shown.Menus(Game.Play("key I", "screen")));
    }

    // A key capture holds the page switcher too: E becomes the binding and the tab stays.
    [Fact]
    public void AKeyCaptureHoldsThePageSwitcher()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "click Rally", "key E", "screen");
        Assert.Contains("ConfigForge_ModSettingsTab (open)", screen);
        Assert.Contains("Label \"E\"", Shown.Row(screen, "Rally"));
    }

    // A double click in an edited field selects all of it, so typing replaces the whole text.
    [Fact]
    public void DoubleClickSelectsTheWholeField()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "doubleclick Greeting/Field", "type Hello", "key Return", "screen");
        Assert.Equal("Hello", Shown.Value(screen, "Greeting"));

        // A single click puts the caret at the end.
        screen = Game.Play("click Greeting/Field", "type !", "key Return", "screen");
        Assert.Equal("Hello!", Shown.Value(screen, "Greeting"));
    }

    // With a controller, up and down move between the rows and the search stop, left and right step a row's
    // value or move between a vector's parts, submit starts typing, and the menu input mode holds during the edit.
    [Fact]
    public void AControllerMovesStepsAndTypes()
    {
        Game.Start();
        var screen = Game.Play("pad down", "open settings", "pad right", "pad submit", "screen");
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);
        Assert.Contains("[selected]", Shown.Row(screen, "Enabled"));

        Assert.Contains("SearchStop [selected]", Game.Play("pad up", "screen"));
        Assert.Contains("[selected]", Shown.Row(Game.Play("pad down", "screen"), "Enabled"));

        screen = Game.Play("pad down", "pad down", "pad down", "screen");
        var weather = Shown.Value(screen, "Weather");
        Assert.Contains("[selected]", Shown.Row(screen, "Weather"));
        screen = Game.Play("pad right", "screen");
        Assert.NotEqual(weather, Shown.Value(screen, "Weather"));
        Assert.Contains("[selected]", Shown.Row(screen, "Weather"));
        Assert.Equal(weather, Shown.Value(Game.Play("pad left", "screen"), "Weather"));

        // With a change staged (Reset Mod usable below the list), down goes row by row below the view to
        // BannerOffset; right to its Y part, submit types there.
        Game.Play("pad right");
        Game.Play(Enumerable.Repeat("pad down", 10).ToArray());
        screen = Game.Play("pad right", "pad submit", "screen");
        var row = Shown.Row(screen, "BannerOffset");
        Assert.Matches(@"LabelY ""Y""\s+Field \[[^\]]*\] \(editing\) \[selected\]", row);

        // A mouse move during the edit leaves the controller's mode; after the edit it switches.
        Assert.Equal(MenuManager.InputMode.Gamepad, MenuManager.CurrentInputMode);
        screen = Game.Play("hover Greeting", "type 7", "screen");
        Assert.Equal(MenuManager.InputMode.Gamepad, MenuManager.CurrentInputMode);
        Assert.Contains("Field [7] (editing)", Shown.Row(screen, "BannerOffset"));
        screen = Game.Play("key Return", "screen");
        Assert.Matches(@"LabelY ""Y""\s+Field \[7\]", Shown.Row(screen, "BannerOffset"));
        Game.Play("hover Weather");
        Assert.Equal(MenuManager.InputMode.Mouse, MenuManager.CurrentInputMode);
    }
}
