using System.Text.RegularExpressions;
using BepInEx;
using Example;
using SandSailorStudio.UI;
using SSSGame.UI;
using UnityEngine;
using Xunit;

namespace AskaConfigForge.Tests.UI;

// The tab's page, the plate list and the list search.
[Collection("BepInEx")]
public sealed class PageTests
{
    private static readonly string[] GameParts = ["ButtonDiscard", "ButtonReset", "ButtonApply", "SeedInputField"];

    private static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

    private static GameObject GamePart(string path) =>
        UnityEngine.Object.FindObjectsOfType<SettingsMenu>().Single().transform.Find("Panel/" + path).gameObject;

    // The page shows with the game's buttons and seed panel hidden; they come back on another tab, and
    // picking the tab again shows the one page built for this menu.
    [Fact]
    public void PageHidesTheGamePartsUntilAnotherTabIsPicked()
    {
        Game.Start();
        var page = Game.Play("open settings", "screen");
        Assert.Contains("\"Installed Mods\"", page);
        Assert.All(GameParts, part => Assert.DoesNotContain(part, page));

        var gameplay = Game.Play("click GameplayTab", "screen");
        Assert.DoesNotContain("Installed Mods", gameplay);
        Assert.All(GameParts, part => Assert.Contains(part, gameplay));

        var again = Game.Play("click ConfigForge_ModSettingsTab", "screen");
        Assert.Equal(1, Count(again, "\"Reload Config Files\""));
        Assert.All(GameParts, part => Assert.DoesNotContain(part, again));
    }

    // The game switching a hidden part back on while the page shows has it off again; a part the game had off
    // before the page showed stays off when another tab is picked.
    [Fact]
    public void PageHoldsOnlyThePartsItHid()
    {
        Game.Start();
        Game.Play("open settings");
        GamePart("ButtonApply").SetActive(true);
        Assert.DoesNotContain("ButtonApply", Game.Play("frames 1", "screen"));

        Game.Play("click GameplayTab");
        GamePart("SeedPanel").SetActive(false);
        var video = Game.Play("click ConfigForge_ModSettingsTab", "click VideoTab", "screen");
        Assert.Contains("ButtonApply", video);
        Assert.DoesNotContain("SeedInputField", video);
    }

    // The reload plate first, then one plate per mod by name with BepInEx's among them, each with its version
    // and setting count or why it cannot open, and its initials on the medallion.
    [Fact]
    public void ListShowsAPlatePerMod()
    {
        Game.Start();
        var screen = Game.Play("open settings", "screen").Replace("\r", "");
        Assert.Matches(new Regex("""
            "Reload Config Files"
            .*"Read every config file again from disk"
            (?s:.*)"BepInEx"
            .*"v6\.0\.0 · \d+ settings"
            (?s:.*)"Camp Tweaks"
            .*"v2\.3\.0 · \d+ settings"
            .*"CT"
            (?s:.*)"Config Forge"
            .*"v1\.0\.1 · No settings to show"
            (?s:.*)"Settings Plus"
            .*"v1\.2\.0 · Opens in a loaded world"
            (?s:.*)"Tabbed Mod"
            .*"v0\.9\.1 · Opens its own tab"
            .*"TM"
            """.Replace("\r", "")), screen);
    }

    // A mod folder's mod.png takes the initials' place (greyed where the plate cannot open); a file that is no PNG
    // is refused with a warning and the initials stay.
    [Fact]
    public void FolderArtTakesTheMedallion()
    {
        Game.Start();
        var folder = Path.Combine(Paths.PluginPath, "ConfigForge");
        var art = Path.Combine(folder, "mod.png");
        var notPng = Path.Combine(Path.Combine(Paths.PluginPath, "SettingsPlus"), "icon.png");
        try
        {
            File.WriteAllBytes(art, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
            File.WriteAllText(notPng, "not an image");
            var log = Game.Play("open settings");
            var plate = Host.Target("Config Forge").transform.parent;
            Assert.Contains(plate.GetComponentsInChildren<Transform>(), t => t.name == "Icon");
            Assert.DoesNotContain("\"CF\"", Game.Play("screen"));
            Assert.Contains($"The medallion art '{notPng}' is not used: it is not a PNG.", log);
            Assert.Contains("\"SP\"", Game.Play("screen"));
        }
        finally
        {
            File.Delete(art);
            File.Delete(notPng);
        }
    }

    // Plates filter as typed (the reload plate only shows with no search), a line says when none match,
    // Escape clears the search and ends the typing, and the next Escape leaves to the game, closing the menu.
    [Fact]
    public void SearchFiltersThePlates()
    {
        Game.Start();
        var camp = Game.Play("open settings", "click SearchField", "type camp", "screen");
        Assert.Contains("\"Camp Tweaks\"", camp);
        Assert.DoesNotContain("\"Tabbed Mod\"", camp);
        Assert.DoesNotContain("Reload Config Files", camp);
        Assert.DoesNotContain("No mod matches", camp);

        var none = Game.Play("type zzz", "screen");
        Assert.Contains("NoModsMatch \"No mod matches the search.\"", none);
        Assert.DoesNotContain("\"Camp Tweaks\"", none);

        var cleared = Game.Play("key Escape", "screen");
        Assert.Contains("SearchField []\n", cleared.Replace("\r", ""));
        Assert.Contains("\"Tabbed Mod\"", cleared);
        Assert.Contains("\"Reload Config Files\"", cleared);
        Assert.DoesNotContain("No mod matches", cleared);

        Game.Play("key Escape");
        Assert.Null(MenuManager.Instance.Top);
    }

    // Ctrl+F starts typing in the search; Escape on an empty search ends the typing alone; the list's search comes
    // back with the list after a mod's page.
    [Fact]
    public void SearchTypingAndItsReturn()
    {
        Game.Start();
        Assert.Contains("SearchField [] (editing)", Game.Play("open settings", "key LeftControl+F", "screen"));
        var ended = Game.Play("key Escape", "screen");
        Assert.Contains("\"Installed Mods\"", ended);
        Assert.DoesNotContain("(editing)", ended);

        var back = Game.Play("key LeftControl+F", "type camp", "key Return", "click Camp Tweaks", "click All Mods", "screen");
        Assert.Contains("SearchField [camp]", back);
        Assert.Contains("\"Camp Tweaks\"", back);
        Assert.DoesNotContain("\"Tabbed Mod\"", back);
    }
}
