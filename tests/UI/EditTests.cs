using System.Text.RegularExpressions;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AskaConfigForge.Tests.UI;

// A mod's page, editing its values, Apply and Reset Mod. Values may stand where an earlier test applied
// them, so each test reads what the page shows first; a test that applies puts the mod back to its defaults.
[Collection("BepInEx")]
public sealed class EditTests
{
    private const string Main = "sample.camptweaks.cfg", Crafting = "sample.camptweaks.crafting.cfg";
    private static readonly string[] Weathers = ["Calm", "Windy", "Stormy"], Seasons = ["Spring", "Summer", "Autumn", "Winter"];

    private static TMP_Text Label(string target) => Host.Target(target).GetComponent<TMP_Text>();
    private static string Shown(string target) => Label(target).text;

    // Staged values show in the colour of the section titles.
    private static bool Staged(string target) => Label(target).color == Label("General").color;

    private static string Next(string[] values, string value) => values[(Array.IndexOf(values, value) + 1) % values.Length];

    private static void Open() => Game.Play("open settings", "click Camp Tweaks");

    // The mod's page: file and section headers, each setting with the control its kind takes, and the
    // advanced group behind its toggle.
    [Fact]
    public void ModPageShowsEachSettingWithItsControl()
    {
        Game.Start();
        var screen = Game.Play("open settings", "click Camp Tweaks", "screen").Replace("\r", "");
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", screen);
        Assert.Matches(new Regex($"\"{Main}\"(?s:.*)TitleText \"General\"(?s:.*)TitleText \"Keys\"(?s:.*)\"{Crafting}\"(?s:.*)TitleText \"Recipes\""), screen);
        Assert.Matches(@"NameLabel ""Villagers[^\n]*\n *Amount ""\d""\n *Increase", screen);
        Assert.Matches(@"NameLabel ""DayLength[^\n]*\n *Slider = [\d.]+\n *Field \[[\d.]+ h\]", screen);
        Assert.Matches(@"NameLabel ""Greeting[^\n]*\n *Field \[", screen);
        Assert.Matches(@"DropDown\(Clone\)\n *NameLabel ""Chores", screen);
        Assert.Matches(@"RebindKey\(Clone\)\n *Action Name ""Rally", screen);
        Assert.Matches(@"NameLabel ""FlagColor[^\n]*\n *Swatch\n *Field \[[0-9A-F]{8}\]", screen);
        Assert.Matches(@"NameLabel ""BannerOffset[^\n]*\n *LabelX ""X""\n *Field \[[-\d.]+\]\n[^\n]*\n *LabelY", screen);
        Assert.Contains("\"Show advanced settings (1)\"", screen);
        Assert.DoesNotContain("TickRate", screen);

        var advanced = Game.Play("click Show advanced settings (1)", "screen");
        Assert.Contains("\"Hide advanced settings (1)\"", advanced);
        Assert.Contains("NameLabel \"TickRate", advanced);
    }

    // The tooltip tells the description, when a change takes effect and what another setting must be; the page
    // search keeps the matching rows and says when none match.
    [Fact]
    public void ModPageTooltipsAndSearch()
    {
        Game.Start();
        Open();
        Assert.Contains("\"Hours in a day.\nTakes effect when the world is loaded again.\"", Game.Play("hover DayLength", "screen").Replace("\r", ""));

        if (Shown("Enabled/Amount") == "true") Game.Play("click Enabled/Increase");
        var locked = Game.Play("hover Villagers", "screen").Replace("\r", "");
        Assert.Contains("\"How many villagers join.\nTurn on Enabled to change this.\nTakes effect after a restart.\"", locked);
        Assert.Matches(@"NameLabel ""Villagers[^\n]*\n *Amount ""\d""\n(?! *Increase)", locked);

        var banner = Game.Play("click SearchField", "type banner", "screen");
        Assert.Contains("NameLabel \"BannerOffset", banner);
        Assert.DoesNotContain("Villagers", banner);
        Assert.Contains("NoSettingsMatch \"No setting matches the search.\"", Game.Play("type zzz", "screen"));
    }

    // Arrows and pips stage a value in the name colour; nothing is written before Apply.
    [Fact]
    public void ArrowsStageWithoutWriting()
    {
        Game.Start();
        var file = Game.Config(Main);
        Open();
        var weather = Next(Weathers, Shown("Weather/Amount"));
        var season = Next(Seasons, Shown("Season/Amount"));
        Game.Play("click Weather/Increase", "click Season/Increase");
        Assert.True(Host.Target("ButtonApply").GetComponent<Button>().interactable);
        Assert.Equal(weather, Shown("Weather/Amount"));
        Assert.True(Staged("Weather/Amount"));
        var pips = Host.Target("Season/PositionsHolder").GetComponentsInChildren<Image>(true);
        Assert.Equal(Seasons.Length, pips.Length);
        Assert.Equal(Array.IndexOf(Seasons, season), Array.FindIndex(pips, pip => pip.color == Label("General").color));
        Assert.Equal(file, Game.Config(Main));

        // Stepping back to the saved value is no change any more.
        Game.Play("click Weather/Decrease");
        Assert.False(Staged("Weather/Amount"));
    }

    // Typing, the slider and a vector's fields stage what they take; a typed value the setting does not take
    // shows a note and keeps the value, and a value it takes clears the note.
    [Fact]
    public void TypedValuesStageOrShowANote()
    {
        Game.Start();
        Open();
        var carry = Shown("CarryLimit/Field/Text");
        var refused = Game.Play("doubleclick CarryLimit/Field", "type lots", "key Return", "screen");
        Assert.Contains("CarryLimit: \"lots\" is not a value this setting takes.", refused);
        Assert.Equal(carry, Shown("CarryLimit/Field/Text"));

        var typed = (int.Parse(carry) + 7).ToString();
        Assert.DoesNotContain("is not a value", Game.Play("doubleclick CarryLimit/Field", $"type {typed}", "key Return", "screen"));
        Assert.Equal(typed, Shown("CarryLimit/Field/Text"));
        Assert.True(Staged("CarryLimit/Field/Text"));

        var slid = Game.Play("slide DayLength/Slider 20", "screen");
        Assert.Contains("Field [20 h]", slid);
        Game.Play("doubleclick DayLength/Field", "type 7", "key Return");
        Assert.Equal(7f, Host.Target("DayLength/Slider").GetComponent<Slider>().value);

        TMP_InputField[] Vector() => Host.Target("BannerOffset").transform.parent.GetComponentsInChildren<TMP_InputField>();
        var y = Vector()[1].text;
        Assert.Contains("BannerOffset: \"up\" is not a value", Game.Play("doubleclick BannerOffset/Field", "type up", "key Return", "screen"));
        Game.Play("doubleclick BannerOffset/Field", "type 3.5", "key Return");
        Assert.Equal(["3.5", y], Vector()[..2].Select(field => field.text));
        Assert.Equal(Label("General").color, Vector()[0].textComponent.color);
    }

    // A colour typed into the field shows on the swatch; the picker stages as it moves, Return keeps its colour
    // and Escape puts back the one from before it opened; Apply with the picker open writes the picked colour.
    [Fact]
    public void ColourFieldAndPicker()
    {
        Game.Start();
        Open();
        Game.Play("doubleclick FlagColor/Field", "type 00FF00FF", "key Return");
        Assert.Equal("00FF00FF", Shown("FlagColor/Field/Text"));
        Assert.Equal(new Color(0, 1, 0, 1), Host.Target("FlagColor/Swatch/Color").GetComponent<Image>().color);
        Assert.Contains("FlagColor: \"green\" is not a value", Game.Play("doubleclick FlagColor/Field", "type green", "key Return", "screen"));

        Game.Play("click FlagColor/Swatch", "slide Red 0.2");
        Assert.Equal("33FF00FF", Shown("FlagColor/Field/Text"));
        Game.Play("key Return");
        Assert.Equal("33FF00FF", Shown("FlagColor/Field/Text"));
        Assert.DoesNotContain("Hint", Game.Play("screen"));

        Game.Play("click FlagColor/Swatch", "slide Blue 1");
        Assert.Equal("33FFFFFF", Shown("FlagColor/Field/Text"));
        Game.Play("key Escape");
        Assert.Equal("33FF00FF", Shown("FlagColor/Field/Text"));
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", Game.Play("screen"));

        Game.Play("click FlagColor/Swatch", "slide Blue 1", "click Apply");
        Assert.Contains("FlagColor = 33FFFFFF", Game.Config(Main));
    }

    // The flags list ticks a flag into the value; a key row captures the next key (with a held modifier for a
    // shortcut), Escape cancels a capture and a right click clears the key.
    [Fact]
    public void FlagsListAndKeyCapture()
    {
        Game.Start();
        Open();
        var chores = Shown("Chores/Label");
        var cook = chores.Contains("Cook");
        Assert.Contains("Item 2: Cook " + (cook ? "[x]" : "[ ]"), Game.Play("click Chores", "screen"));
        Game.Play("click Cook", "key Escape");
        Assert.Equal(!cook, Shown("Chores/Label").Contains("Cook"));
        Assert.True(Staged("Chores/Label"));

        var rally = Shown("Rally/Label") == "U" ? "Y" : "U";
        Assert.Contains("\"Press a key...\"", Game.Play("click Rally", "screen"));
        Game.Play($"key {rally}");
        Assert.Equal(rally, Shown("Rally/Label"));
        Assert.True(Staged("Rally/Label"));

        var camp = Game.Play("click Camp", "key LeftShift+K", "screen").Replace("\r", "");
        Assert.Matches(@"Action Name ""Camp[^\n]*\n *Label ""Shift""\n *Label ""K""", camp);

        var cancelled = Game.Play("click Camp", "key Escape", "screen").Replace("\r", "");
        Assert.Matches(@"Action Name ""Camp[^\n]*\n *Label ""Shift""\n *Label ""K""", cancelled);
        Assert.Contains("PageSubTitle \"Camp Tweaks\"", cancelled);

        Game.Play("rightclick Rally");
        Assert.Equal("None", Shown("Rally/Label"));
    }

    private static bool ApplyUsable => Host.Target("ButtonApply").GetComponent<Button>().interactable;

    // Apply writes each file's staged values, notes what applied and what needs a restart or a world
    // reload (named while few; in a loaded world as a reload of it), and nothing stays staged.
    [Fact]
    public void ApplyWritesEachFileAndNotesWhatItNeeds()
    {
        Game.Start();
        Open();
        var weather = Next(Weathers, Shown("Weather/Amount"));
        var fast = Shown("FastCrafting/Amount") == "true" ? "false" : "true";
        var note = Game.Play("click Weather/Increase", "click FastCrafting/Increase", "click Apply", "screen");
        Assert.Contains("Changes applied.", note);
        Assert.Contains("Takes effect after a restart: Weather", note);
        Assert.Contains("Takes effect when a world is loaded: FastCrafting", note);
        Assert.Contains($"Weather = {weather}", Game.Config(Main));
        Assert.Contains($"FastCrafting = {fast}", Game.Config(Crafting));
        Assert.False(Staged("Weather/Amount"));
        Assert.False(ApplyUsable);

        Game.Start();
        Game.Play("enter world");
        Open();
        Assert.Contains("Takes effect when the world is loaded again: FastCrafting", Game.Play("click FastCrafting/Increase", "click Apply", "screen"));
        Game.Play("click Reset Mod", "click Apply");
    }

    // A file that cannot be written is named as not applied and its values stay staged; the other file's are
    // written, and a later Apply writes the rest.
    [Fact]
    public void ApplyNamesWhatAFileDidNotTake()
    {
        Game.Start();
        Open();
        var path = Path.Combine(BepInEx.Paths.ConfigPath, Crafting);
        var kept = File.ReadAllText(path);
        var weather = Next(Weathers, Shown("Weather/Amount"));
        Game.Play("click Weather/Increase", "click FastCrafting/Increase");
        File.Delete(path);
        Directory.CreateDirectory(path);
        try
        {
            var failed = Game.Play("click Apply", "screen");
            Assert.Contains("[Error:Config Forge] Applying sample.camptweaks", failed);
            Assert.Contains("Not applied: FastCrafting", failed);
            Assert.Contains($"Weather = {weather}", Game.Config(Main));
            Assert.True(Staged("FastCrafting/Amount"));
            Assert.False(Staged("Weather/Amount"));
        }
        finally
        {
            Directory.Delete(path);
            File.WriteAllText(path, kept);
        }

        Assert.Contains("Changes applied.", Game.Play("click Apply", "screen"));
        Assert.False(Staged("FastCrafting/Amount"));
        Game.Play("click Reset Mod", "click Apply");
    }

    // Reset Mod stages every setting of the mod, in each of its files, back to its default, and takes a
    // shown invalid-value note with it; with everything at its default it is not usable.
    [Fact]
    public void ResetStagesEveryDefault()
    {
        Game.Start();
        Open();
        if (Shown("Weather/Amount") == "Calm") Game.Play("click Weather/Increase");
        if (Shown("ExtraYield/Amount") == "1") Game.Play("click ExtraYield/Increase");
        Game.Play("click Rally", "key U", "click Apply", "doubleclick CarryLimit/Field", "type lots", "key Return");

        var reset = Game.Play("click Reset Mod", "screen");
        Assert.DoesNotContain("is not a value", reset);
        Assert.Equal(("Calm", "1", "R"), (Shown("Weather/Amount"), Shown("ExtraYield/Amount"), Shown("Rally/Label")));
        Assert.True(Staged("Weather/Amount") && Staged("ExtraYield/Amount") && Staged("Rally/Label"));
        Assert.DoesNotContain("Weather = Calm", Game.Config(Main));
        Assert.True(ApplyUsable);
        Assert.False(Host.Target("ResetModButton").GetComponent<Button>().interactable);

        Game.Play("click Apply");
        Assert.Contains("Weather = Calm", Game.Config(Main));
        Assert.Contains("Rally = R", Game.Config(Main));
        Assert.Contains("ExtraYield = 1", Game.Config(Crafting));
    }
}
