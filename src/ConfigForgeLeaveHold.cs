using HarmonyLib;
using SandSailorStudio.UI;

namespace AskaConfigForge;

/// <summary>
/// Holds taking the settings menu down, and switching tabs, while the mod page holds staged changes.
/// </summary>
[HarmonyPatch]
internal static class ConfigForgeLeaveHold
{
    // Leaving the settings menu is held while the page has staged changes, whether it was taken down
    // with Escape or with the game's own back button: both close through the one menu manager, so it
    // is asked there.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.CloseMenu))]
    private static bool MenuClosing(Menu menu) => ConfigForgeTab.AllowMenuClose(menu);

    // Switching tabs while the page holds staged changes: the strip's pick is asked first.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TabGroup), nameof(TabGroup.TabSelect))]
    private static bool TabSelecting(TabGroup __instance, TabButton button) =>
        ConfigForgeTab.AllowTabSelect(__instance, button);
}
