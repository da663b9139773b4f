using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SandSailorStudio.UI;
using SSSGame.UI;
using TMPro;
using UnityEngine;

namespace TabbedMod;

// A sample mod that adds its own tab to the game's settings menu, cloned from the gameplay tab, with a page of its own.
[BepInPlugin("sample.tabbedmod", "Tabbed Mod", "0.9.1")]
public class TabbedModPlugin : BasePlugin
{
    public override void Load()
    {
        Config.Bind("Tab", "Volume", 5, "How loud the tab is.");
        new Harmony("sample.tabbedmod").CreateClassProcessor(typeof(TabbedModPlugin)).Patch();
    }

    [HarmonyPatch(typeof(SettingsMenu), "Start")]
    [HarmonyPostfix]
    private static void AddTab(SettingsMenu __instance)
    {
        var strip = __instance.MainTabGroup;
        var gameplay = strip.GetComponentsInChildren<TabButton>(true).First(b => b.page is GameplaySettingsTabPage);
        var tab = UnityEngine.Object.Instantiate(gameplay.gameObject, gameplay.transform.parent, false).GetComponent<TabButton>();
        tab.name = "TabbedModTab";
        tab.group = strip;
        tab.order = 90;
        var page = UnityEngine.Object.Instantiate(gameplay.page.gameObject, gameplay.page.transform.parent, false);
        page.name = "TabbedModPage";
        page.SetActive(false);
        tab.page = page.GetComponent<TabPage>();
        // The page's own words, kept from the game's localization of the page it is cloned from.
        foreach (var localized in page.GetComponentsInChildren<SandSailorStudio.Localization.LocalizedText>(true)) UnityEngine.Object.DestroyImmediate(localized);
        foreach (var text in page.GetComponentsInChildren<TMP_Text>(true)) text.text = "Tabbed Mod's own settings";
    }
}
