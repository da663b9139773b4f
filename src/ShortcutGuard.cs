using HarmonyLib;
using UnityEngine;
using SSSGame.UI;

namespace AskaConfigForge
{
/// <summary>
/// The game's menu hotkeys are read without asking whether a text field has the focus, so a letter bound to one of
/// its menus would open that menu while it is typed. Each hotkey handler gets a prefix of its own that refuses the
/// press while Config Forge's text input is blocking.
/// </summary>
[HarmonyPatch(typeof(MenuShortcutsManager))]
internal static class ShortcutGuard
{
    [HarmonyPrefix]
    [HarmonyPatch("EnterPlayerMenu_started")]
    private static bool EnterPlayerMenuStarted()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterPlayerMenu_canceled")]
    private static bool EnterPlayerMenuCanceled()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterMap_performed")]
    private static bool EnterMapPerformed()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterTutorial_performed")]
    private static bool EnterTutorialPerformed()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterJournal_performed")]
    private static bool EnterJournalPerformed()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterIssues_performed")]
    private static bool EnterIssuesPerformed()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterDeeds_performed")]
    private static bool EnterDeedsPerformed()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("EnterBuild_performed")]
    private static bool EnterBuildPerformed()
    {
        return ShortcutReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch("Inventory_performed")]
    private static bool InventoryPerformed()
    {
        return ShortcutReachesGame();
    }

    /// <summary>
    /// Refuses the page switcher's key while a text field is being edited or a key is being captured.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TabGroupControls), nameof(TabGroupControls.PageNavigation_Performed))]
    private static bool PageNavigationPerformed()
    {
        return ShortcutReachesGame() && !KeyCapture.IsBlockingInput;
    }

    private static bool ShortcutReachesGame() => !TextEntry.IsBlockingInput;
}
}
