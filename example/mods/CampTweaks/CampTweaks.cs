/*
 * Binds a spread of value kinds (bool, int, float, decimal, string, enum, flags enum, key,
 * shortcut, colour, vector) into the plugin's own config file, some with a range, a value list or
 * a tag, then binds five more into a second file held in a field.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace CampTweaks;

/// <summary>
/// Values combine bitwise, so the default Chop | Haul is 3.
/// </summary>
[Flags]
public enum Chores { None = 0, Chop = 1, Haul = 2, Cook = 4 }

public enum Weather { Calm, Windy, Stormy }

// A sample mod with a setting of every kind, a presentation table (ConfigForge.json: order, conditions, percent,
// units, timing, a name, a category, a range, a zero word, read-only and hidden) and translations, and a second
// config file held in a field.
[BepInPlugin("sample.camptweaks", "Camp Tweaks", "2.3.0")]
public class CampTweaksPlugin : BasePlugin
{
    private ConfigFile _crafting;
    private ConfigEntry<int> _startWood;
    /// <summary>
    /// Holds StartWood as read at load, so later edits to the entry leave it unchanged.
    /// </summary>
    private int _woodAtStart;

    public override void Load()
    {
        Config.Bind("General", "Enabled", true, "Turns the tweaks on.");
        Config.Bind("General", "Villagers", 4, new ConfigDescription("How many villagers join.", new AcceptableValueRange<int>(1, 8)));
        Config.Bind("General", "DayLength", 12.5f, new ConfigDescription("Hours in a day.", new AcceptableValueRange<float>(6f, 24f)));
        Config.Bind("General", "Weather", Weather.Calm, "The weather at dawn.");
        Config.Bind("General", "Chores", Chores.Chop | Chores.Haul, "The chores villagers take up.");
        Config.Bind("General", "Greeting", "Welcome home", "Shown when a villager arrives.");
        // The value list limits Season to these four strings, and the default is one of them.
        Config.Bind("General", "Season", "Summer", new ConfigDescription("The starting season.", new AcceptableValueList<string>("Spring", "Summer", "Autumn", "Winter")));
        Config.Bind("General", "StormChance", 0.25f, new ConfigDescription("The chance of a storm.", new AcceptableValueRange<float>(0f, 1f)));
        // DescriptionClues reads "0 = unlimited" as a zero word, but "kg" is not among the units
        // it knows.
        Config.Bind("General", "CarryLimit", 30, "How much a villager carries, in kg. 0 = unlimited.");
        Config.Bind("General", "TaxRate", 0.05m, "The share of the harvest the chief keeps.");
        Config.Bind("Keys", "Rally", KeyCode.R, "Calls the villagers together.");
        Config.Bind("Keys", "Camp", new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl), "Makes camp.");
        Config.Bind("Look", "FlagColor", new Color(0.8f, 0.1f, 0.1f, 1f), "The colour of the camp's flag.");
        Config.Bind("Look", "BannerOffset", new Vector3(0f, 2.5f, 0f), "Where the banner hangs.");
        Config.Bind("Look", "ShowBanner", true, "Shows the banner.");
        Config.Bind("Look", "BannerText", "Camp", "The banner's text.");
        // No acceptable values; "Advanced" is passed as a tag, and the description says a restart
        // is needed.
        Config.Bind("Advanced", "TickRate", 20, new ConfigDescription("Updates a second. Takes effect after a restart.", null, "Advanced"));
        _startWood = Config.Bind("Advanced", "StartWood", 10, "Wood in the first stockpile.");
        _woodAtStart = _startWood.Value;

        // saveOnInit is true, so the second file is written at once, next to the main config and
        // named after the plugin's GUID.
        _crafting = new ConfigFile(Path.Combine(Paths.ConfigPath, "sample.camptweaks.crafting.cfg"), true);
        _crafting.Bind("Recipes", "FastCrafting", false, "Crafts in half the time. Applies on world load.");
        _crafting.Bind("Recipes", "ExtraYield", 1, new ConfigDescription("Extra items a craft yields.", new AcceptableValueRange<int>(0, 5)));
        _crafting.Bind("Recipes", "CraftTime", 0f, "Seconds a craft waits.");
        _crafting.Bind("Recipes", "Workbenches", 2, "Workbenches in the camp.");
        _crafting.Bind("Recipes", "RecipeBook", "Basics", "The recipe book last opened.");
    }
}
