using SandSailorStudio.Localization;
using Xunit;

namespace AskaConfigForge.Tests.UI;

[Collection("BepInEx")]
public sealed class ModsTests
{
    // The plate of a mod with its own settings tab opens that tab.
    [Fact]
    public void AModsOwnTabOpensFromItsPlate()
    {
        Game.Start();
        var screen = Game.Play("open settings", "screen");
        Assert.Contains("\"v0.9.1 · Opens its own tab\"", screen);

        screen = Game.Play("click Tabbed Mod", "screen");
        Assert.Contains("TabbedModTab (open)", screen);
        Assert.Contains("PageSubTitle \"Tabbed Mod's own settings\"", screen);
        Assert.DoesNotContain("PageSubTitle \"Mod Settings\"", screen);
    }

    // The Settings Plus plate says why it cannot open on the main menu; in a world it closes the menu and opens its panel.
    [Fact]
    public void SettingsPlusOpensItsPanelInAWorld()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Settings Plus", "screen");
        Assert.Contains("\"v1.2.0 · Opens in a loaded world\"", screen);
        Assert.Equal(["SettingsMenu"], Shown.Menus(screen));
        Assert.DoesNotContain("panel opened", screen);

        Game.Start();
        screen = Game.Play("enter world", "open settings", "screen");
        Assert.DoesNotContain("Opens in a loaded world", screen);
        screen = Game.Play("click Settings Plus", "screen");
        Assert.Contains("[Info:Settings Plus] Settings Plus panel opened.", screen);
        Assert.Empty(Shown.Menus(screen));
    }

    // What Camp Tweaks' presentation table declares: a name, a category, order, a range with a unit and a
    // zero word, read-only, hidden (and not counted), percent and a unit.
    [Fact]
    public void ThePresentationTableShowsAsDeclared()
    {
        Game.Start();
        Assert.Contains("\"v2.3.0 · 22 settings\"", Game.Play("open settings", "screen"));
        var screen = Game.Play("click Camp Tweaks", "screen");
        Assert.Null(Shown.Row(screen, "CraftTime"));
        Assert.Null(Shown.Row(screen, "RecipeBook"));
        Assert.InRange(screen.IndexOf("TitleText \"Workshop\""), 0, screen.IndexOf("NameLabel \"Craft Time"));
        Assert.InRange(screen.IndexOf("NameLabel \"ExtraYield"), 0, screen.IndexOf("NameLabel \"FastCrafting"));

        var workbenches = Shown.Row(screen, "Workbenches");
        Assert.Contains("Amount", workbenches);
        Assert.DoesNotContain("Increase", workbenches);
        Assert.DoesNotContain("Field", workbenches);

        Assert.EndsWith("%", Shown.Value(screen, "StormChance"));
        Assert.EndsWith(" h", Shown.Value(screen, "DayLength"));

        Assert.Equal("4 s", Shown.Value(Game.Play("slide Craft Time/Slider 4", "screen"), "Craft Time"));
        Assert.Equal("10 s", Shown.Value(Game.Play("slide Craft Time/Slider 25", "screen"), "Craft Time"));
        Assert.Equal("Off", Shown.Value(Game.Play("slide Craft Time/Slider 0", "screen"), "Craft Time"));
    }

    // Conditions follow the staged values: Villagers is editable only while Enabled is on, BannerText shown only
    // while ShowBanner is on.
    [Fact]
    public void ConditionsFollowTheStagedValues()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "screen");
        for (var i = 0; i < 2; i++)
        {
            Assert.Equal(Shown.Value(screen, "Enabled") == "true", Shown.Row(screen, "Villagers").Contains("Increase"));
            Assert.Equal(Shown.Value(screen, "ShowBanner") == "true", Shown.Row(screen, "BannerText") != null);
            screen = Game.Play("click Enabled/Increase", "click ShowBanner/Increase", "screen");
        }
    }

    // A mod's tags and descriptions: an advanced tag keeps a setting behind the advanced toggle, the words of a
    // description give its timing and zero word, and a setting the plug-in holds in a field has no known timing.
    [Fact]
    public void TagsAndDescriptionsShow()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "screen");
        Assert.Null(Shown.Row(screen, "TickRate"));
        Assert.Contains("world reload", Shown.Row(screen, "FastCrafting"));
        Assert.Matches("NameLabel \"StartWood\"\r?\n", Shown.Row(screen, "StartWood"));

        screen = Game.Play("click Show advanced settings (1)", "screen");
        Assert.Contains("restart", Shown.Row(screen, "TickRate"));

        Game.Play(["click CarryLimit/Field", .. Enumerable.Repeat("key Backspace", 12)]);
        screen = Game.Play("type 0", "key Return", "screen");
        Assert.Equal("Unlimited", Shown.Value(screen, "CarryLimit"));
    }

    // A mod's translations follow the game's language, English where one is missing.
    [Fact]
    public void TranslationsFollowTheGameLanguage()
    {
        Game.Start();
        try
        {
            LocalizationManager.Instance.SystemLanguage = Language.german;
            var screen = Game.Play("open settings", "click Camp Tweaks", "screen");
            Assert.NotNull(Shown.Row(screen, "Dorfbewohner"));
            Assert.Contains("TitleText \"Aussehen\"", screen);
            Assert.Contains("TitleText \"Keys\"", screen);

            // Weather's three values round once: only Stormy has a German word.
            var steps = 0;
            for (; steps < 3 && Shown.Value(screen, "Weather") != "Stürmisch"; steps++)
                screen = Game.Play("click Weather/Increase", "screen");
            Assert.Equal("Stürmisch", Shown.Value(screen, "Weather"));
            Assert.Equal("Calm", Shown.Value(Game.Play("click Weather/Increase", "screen"), "Weather"));
            Game.Play(Enumerable.Repeat("click Weather/Increase", 2 - steps).ToArray());

            // The game's language changed back: the tab shown again reads it.
            LocalizationManager.Instance.SystemLanguage = Language.english;
            screen = Game.Play("click GameplayTab", "click ConfigForge_ModSettingsTab", "click Camp Tweaks", "screen");
            Assert.NotNull(Shown.Row(screen, "Villagers"));
            Assert.Contains("TitleText \"Looks\"", screen);
        }
        finally
        {
            LocalizationManager.Instance.SystemLanguage = Language.english;
        }
    }

    // The plug-in's own texts are looked up in the game's language: German from its table, English where the table
    // has none; the US variant reads the English texts as its own.
    [Fact]
    public void OwnTextsFollowTheGameLanguage()
    {
        Game.Start();
        try
        {
            LocalizationManager.Instance.SystemLanguage = Language.german;
            var screen = Game.Play("open settings", "click Camp Tweaks", "screen");
            Assert.Contains("Text \"Mod zurücksetzen\"", screen);
            Assert.Contains("TitleText \"Erweiterte Einstellungen anzeigen (1)\"", screen);
            screen = Game.Play("click Alle Mods", "screen");
            Assert.Contains("PageSubTitle \"Mod-Einstellungen\"", screen);
            Assert.Contains("TitleText \"Installierte Mods\"", screen);
            Assert.DoesNotContain("has no german text", screen);

            LocalizationManager.Instance.SystemLanguage = Language.french;
            screen = Game.Play("key Escape", "open settings", "screen");
            Assert.Contains("PageSubTitle \"Mod Settings\"", screen);
            Assert.Contains("'list.title' has no french text; showing english", screen);

            LocalizationManager.Instance.SystemLanguage = Language.englishUS;
            screen = Game.Play("key Escape", "open settings", "screen");
            Assert.Contains("PageSubTitle \"Mod Settings\"", screen);
            Assert.DoesNotContain("has no englishUS text", screen);
        }
        finally
        {
            LocalizationManager.Instance.SystemLanguage = Language.english;
        }
    }
}
