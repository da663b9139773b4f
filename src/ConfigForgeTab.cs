using System;
using System.Linq;
using AskaShared.Game;
using AskaShared.UI;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.UI;
using SSSGame.UI;
using AskaConfigForge.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AskaConfigForge;

/// <summary>
/// One tab on the game's settings page, cut from the same cloth as Input, Video, Audio and Gameplay:
/// a tab button laid on the game's own strip beside them, and one that opens a page of its own.
///
/// Taking the settings menu down while the page holds staged changes asks first through the page's
/// discard dialog; a leave the player approves goes ahead.
/// </summary>
[HarmonyPatch]
internal static class ConfigForgeTab
{
    // The cloned tab button's name, which is how a strip that already carries the tab is recognised.
    internal const string ButtonName = "ConfigForge_ModSettingsTab";

    // The name of the page object the tab opens.
    private const string PageName = "ConfigForge_ModSettingsPage";

    // Set the first time building the tab fails, so every later settings menu keeps only the game's
    // own tabs instead of trying again and filling the log with the same fault.
    private static bool _failed;
    // The template the tab is cloned from is logged once per session.
    private static bool _templateLogged;
    // Once set, later settings menus are left without the tab as well.
    private static bool _toggleFailed;
    // Set where the populated page cannot run, so the tab stays and the page is left empty.
    private static bool _contentFailed;
    // The strip the tab was laid on, the page it opens and the tab itself.
    private static TabGroupControls _strip;
    private static TabPage _page;
    private static TabButton _tab;
    private static ModSettingsContent _content;
    // The cloned tab's selected frame, switched off when the tab is built.
    private static GameObject _frameSelected;
    // Whether the tab is the strip's picked one, with its content shown.
    private static bool _shown;
    // The game's parts hidden while the page is shown, and which of them the page switched off.
    private static GameObject[] _hiddenWhileShown;
    private static bool[] _turnedOff;
    // How long a leave the player approved goes through without asking again.
    private const float LeaveApprovalSeconds = 3f;
    private static float _leaveApprovedUntil = float.NegativeInfinity;

    // Every settings menu gets the tab when it starts, unless building it failed before.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SSSGame.UI.SettingsMenu), "Start")]
    private static void SettingsMenuStarted(SSSGame.UI.SettingsMenu __instance)
    {
        _content = null;
        _shown = false;
        _leaveApprovedUntil = float.NegativeInfinity;
        _strip = null;
        _tab = null;
        if (_failed || _toggleFailed) return;

        GameObject page = null;
        GameObject button = null;
        try
        {
            Add(__instance, ref page, ref button);
            if (page != null && !_contentFailed) BuildContent();
        }
        catch (Exception e)
        {
            _failed = true;
            _page = null;
            _strip = null;
            _tab = null;
            _frameSelected = null;
            _hiddenWhileShown = null;
            if (button != null) Object.DestroyImmediate(button);
            if (page != null) Object.DestroyImmediate(page);
            Plugin.Log.LogError($"The Config Forge tab could not be built; the settings page shows only the game's own tabs: {e}");
        }
    }

    // The strip's own pick shows the tab or leaves it: the game shows and hides the pages, and the page's
    // content and the game's parts follow here.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TabGroup), nameof(TabGroup.TabSelect))]
    private static void TabSelected(TabGroup __instance, TabButton button, bool __runOriginal)
    {
        if (__runOriginal && _strip != null && __instance.Pointer == _strip.Pointer) SetShown(button == _tab);
    }

    // Closing the settings menu leaves the tab the way picking another tab does.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.CloseMenu))]
    private static void MenuClosed(Menu menu, bool __runOriginal)
    {
        if (__runOriginal && menu != null && menu.TryCast<SSSGame.UI.SettingsMenu>() != null) SetShown(false);
    }

    // Picking the tab hides the game's parts and shows the content; leaving it gives them back. A failure
    // gives back each part it can, and later settings menus are left without the tab.
    private static void SetShown(bool shown)
    {
        if (shown == _shown) return;
        _shown = shown;
        try
        {
            if (shown)
            {
                HideForeignParts();
                ShowContent(true);
            }
            else
            {
                ShowContent(false);
                RestoreForeignParts();
            }

            if (_frameSelected != null) _frameSelected.SetActive(shown);
        }
        catch (Exception e)
        {
            RestoreEachBestEffort();
            _toggleFailed = true;
            Plugin.Log.LogError($"The Config Forge tab could not be {(shown ? "shown" : "left")}; later settings menus show only the game's own tabs: {e}");
        }
    }

    // Whether the page's content is built and showing.
    internal static bool IsShowing => _content != null && _content.IsActive;

    // The page's own per-frame work, while it is shown.
    internal static void Tick()
    {
        _content?.Tick();
    }

    // A leave the player approved in the discard dialog goes through unasked for a few seconds.
    private static bool LeaveApproved => Time.unscaledTime < _leaveApprovedUntil;

    // Closing the settings menu while the page holds staged changes is held, and the close is done
    // again once the player lets it go.
    internal static bool AllowMenuClose(Menu menu)
    {
        if (LeaveApproved || menu == null || menu.TryCast<SSSGame.UI.SettingsMenu>() == null || !HoldsStagedChanges())
            return true;
        Hold("menu close", () => MenuManager.Instance.CloseMenu(menu));
        return false;
    }

    // Picking another tab on this strip while the page holds staged changes is held the same way, and the
    // pick is done again once the player lets it go.
    internal static bool AllowTabSelect(TabGroup group, TabButton button)
    {
        if (LeaveApproved || _strip == null || group == null || group.Pointer != _strip.Pointer || button == _tab || !HoldsStagedChanges())
            return true;
        Hold("tab switch", () => group.TabSelect(button));
        return false;
    }

    private static bool HoldsStagedChanges()
    {
        return _content != null && _page != null && _page.gameObject.activeInHierarchy && _content.LeaveWouldAsk;
    }

    // Asks through the page's discard dialog; the leave runs once the player approves it, or at once
    // if the dialog cannot open.
    private static void Hold(string what, Action leave)
    {
        if (KitConfirmDialog.IsOpen) return;
        Plugin.Log.LogInfo($"A {what} away from the Config Forge tab is held for its staged changes.");
        try
        {
            _content.LeavePageThen(Leave);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"The discard dialog could not open, so the leave goes ahead: {e}");
            Leave();
        }

        void Leave()
        {
            _leaveApprovedUntil = Time.unscaledTime + LeaveApprovalSeconds;
            leave();
        }
    }

    // The tab's share of Escape: true when a layer here was undone, so the press has been spoken for.
    internal static bool Escape()
    {
        if (!TakeBack()) return false;
        EscapeOwner.OwnEscapePress();
        return true;
    }

    // The undoing on its own, with no token and nothing to own it. True when a layer was undone, so
    // the menu stays open.
    internal static bool TakeBack()
    {
        if (FlagsBox.TakeBack(Input.GetKeyDown(KeyCode.Escape))) return true;
        if (_content == null || !_content.IsActive) return false;
        // Input blocked with no edit or capture behind it sits above the picker, so the picker is not
        // cancelled under it.
        bool modal = (TextEntry.IsBlockingInput || KeyCapture.IsBlockingInput) && !TextEntry.IsEditingAny && !KeyCapture.IsCapturing;
        // The search is a layer of its own: while it is being typed into, its box does not count as an edit.
        bool typingSearch = _content.TypingSearch;
        bool clickLayer = (TextEntry.IsBlockingInput && !typingSearch) || KeyCapture.IsBlockingInput;
        switch (EscapeLayers.Decide(true, _content.PickerOpen && !modal,
            clickLayer, _content.OnModPage, _content.SearchHasText, typingSearch))
        {
            case EscapeStep.CancelPicker:
            case EscapeStep.ReturnToList:
                // Both walk back one step: out of the picker, or from a key panel to the list.
                _content.Back();
                break;
            case EscapeStep.ClearSearch:
                _content.ClearSearch();
                break;
            case EscapeStep.EndEdit:
                if (KeyCapture.IsCapturing) KeyCapture.Cancel();
                else if (typingSearch) _content.CancelSearchTyping();
                else TextEntry.Cancel();
                break;
            default:
                return false;
        }

        return true;
    }

    // Gamepad moves on the page: true when the content took the move, false leaves it to the game.
    internal static bool PadMove(Selectable control, bool right)
    {
        return IsShowing && _content.PadMove(control, right);
    }

    internal static bool PadMoveVertical(Selectable control, bool up)
    {
        return IsShowing && _content.PadMoveVertical(control, up);
    }

    // A failure anywhere in the populated page empties the page, and the failure is logged.
    private static void DropContent(string what, Exception e)
    {
        _contentFailed = true;
        _content = null;
        RectTransform rt = _page.GetComponent<RectTransform>();
        for (int i = rt.childCount - 1; i >= 0; i--) Object.DestroyImmediate(rt.GetChild(i).gameObject);
        Plugin.Log.LogError($"The Config Forge tab's content could not be {what}; the tab page stays empty: {e}");
    }

    // The page's content, built once from the settings menu's own parts; a failure leaves the page empty.
    private static void BuildContent()
    {
        try
        {
            SSSGame.UI.SettingsMenu settingsMenu = ModSettingsContent.FindSettingsMenu();
            var content = new ModSettingsContent();
            content.Build(_page.GetComponent<RectTransform>(), settingsMenu, settingsMenu.GetComponentInParent<Canvas>().sortingOrder);
            _content = content;
        }
        catch (Exception e)
        {
            DropContent("built", e);
        }
    }

    private static void ShowContent(bool value)
    {
        if (_content == null) return;
        if (!value)
        {
            try
            {
                _content.Hide();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"The Config Forge tab's content could not be hidden cleanly: {e.Message}");
            }

            return;
        }

        try
        {
            Plugin.Log.LogInfo($"The Config Forge tab shown: {_content.Enter()} plates.");
        }
        catch (Exception e)
        {
            DropContent("shown", e);
        }
    }

    // Builds the page and the tab on the strip the menu mounted. The page and the cloned button are
    // handed back as they are made, so a failure part way can destroy them.
    private static void Add(SSSGame.UI.SettingsMenu menu, ref GameObject page, ref GameObject button)
    {
        TabGroupControls strip = menu.MainTabGroup
            ?? throw new InvalidOperationException("SettingsMenu.MainTabGroup, the tab strip, is not set.");

        // The strip's own tabs, found by the component itself rather than by name.
        TabButton[] gameTabs = strip.GetComponentsInChildren<TabButton>(true)
            .Where(b => b.group != null && b.group.Pointer == strip.Pointer).ToArray();
        // A strip that already carries the tab keeps it.
        TabButton? already = gameTabs.FirstOrDefault(b => b.name == ButtonName);
        if (already != null)
        {
            _strip = strip;
            _tab = already;
            return;
        }

        // The template is the gameplay tab, or else the first tab by order bound to a settings page.
        bool settingsPageTab(TabButton b) => b.page != null && b.page.TryCast<SettingsTabPage>() != null;
        TabButton[] tabs = gameTabs.Where(settingsPageTab).OrderBy(b => b.order).ToArray();
        TabButton template = tabs.FirstOrDefault(b => b.page.TryCast<GameplaySettingsTabPage>() != null)
            ?? tabs.FirstOrDefault()
            ?? throw new InvalidOperationException(
                $"The tab strip '{strip.name}' holds no tab bound to a SettingsTabPage to clone.");
        if (!_templateLogged)
        {
            _templateLogged = true;
            Plugin.Log.LogInfo($"The Config Forge tab is cloned from '{template.name}' (page '{template.page.name}').");
        }

        // The template page's own buttons and the seed panel, hidden while the mod page is shown.
        TabPage templatePage = template.page;
        SettingsTabPage templateSettingsPage = templatePage.TryCast<SettingsTabPage>()!;
        GameObject[] hiddenWhileShown = new[]
        {
            SharedButton(templateSettingsPage.applyButton, nameof(templateSettingsPage.applyButton)),
            SharedButton(templateSettingsPage.discardButton, nameof(templateSettingsPage.discardButton)),
            SharedButton(templateSettingsPage.resetButton, nameof(templateSettingsPage.resetButton)),
            menu.seedPanel?.gameObject,
        }.Where(o => o != null).ToArray()!;
        Sprite glyph = MedallionArt.ModsTabGlyph;
        string details = ModStrings.Get("tab.mod_settings");

        // The page rests shut beside the template page, stretched over the same area, until the tab is clicked.
        page = new GameObject(PageName);
        page.SetActive(false);
        RectTransform pageRect = page.AddComponent<RectTransform>();
        Transform templateTransform = templatePage.transform;
        pageRect.SetParent(templateTransform.parent, false);
        pageRect.SetSiblingIndex(templateTransform.GetSiblingIndex() + 1);
        UiParts.Stretch(pageRect);
        TabPage tabPage = page.AddComponent<TabPage>();
        tabPage.AutoPosition = false;

        // The tab is cloned from the template and laid first on the strip.
        button = Object.Instantiate(template.gameObject, template.transform.parent, false);
        button.name = ButtonName;
        button.transform.SetSiblingIndex(gameTabs.Min(b => b.transform.GetSiblingIndex()));
        TabButton tab = button.GetComponents<TabButton>()
            .FirstOrDefault(b => b.group != null && b.group.Pointer == strip.Pointer)
            ?? throw new InvalidOperationException("The cloned tab has no TabButton on the strip.");

        // The tab opens the new page and is ordered ahead of every other tab on the strip.
        tab.page = tabPage;
        int lowestOrder = gameTabs.Min(b => b.order);
        if (strip.buttons != null)
        {
            foreach (TabButton? b in strip.buttons)
            {
                if (b != null) lowestOrder = Math.Min(lowestOrder, b.order);
            }
        }

        tab.order = lowestOrder - 1;
        tab.selected = false;

        // The tooltip shows only the text written here.
        TabButtonTooltip tooltip = button.GetComponent<TabButtonTooltip>()
            ?? throw new InvalidOperationException($"The cloned tab has no {nameof(TabButtonTooltip)}.");
        tooltip.selected = false;
        tooltip.OverrideDetails = details;

        foreach (string child in new[] { "Icon", "Icon/Icon_Selected", "Icon_Shadow" })
        {
            Image image = UiParts.Child(button.transform, child).GetComponent<Image>()
                ?? throw new InvalidOperationException($"The cloned tab's '{child}' has no {nameof(Image)}.");
            image.sprite = glyph;
            image.preserveAspect = true;
        }

        // The cloned tab may come up with its selected frame on; a tab that is not picked must not show it.
        GameObject selectedFrame = UiParts.Child(button.transform, "Frame_Selected").gameObject;
        selectedFrame.SetActive(false);
        _page = tabPage;
        _strip = strip;
        _tab = tab;
        _frameSelected = selectedFrame;
        _hiddenWhileShown = hiddenWhileShown;
        _turnedOff = null;

        strip.openAtIndex = tab.order;
        Plugin.Log.LogInfo("The Config Forge tab added to the settings page.");
    }

    private static GameObject SharedButton(UnityEngine.UI.Button? button, string field)
    {
        return button?.gameObject
               ?? throw new InvalidOperationException($"SettingsTabPage.{field} is not set.");
    }

    // The game's own parts that would otherwise sit across the mod settings page's top edge: the
    // apply/discard/reset buttons and the seed panel. They are switched off while the page is the one
    // on screen and switched back the moment it closes, so the pages they belong to find them as
    // they left them.
    private static void HideForeignParts()
    {
        if (_turnedOff != null || _hiddenWhileShown == null) return;
        _turnedOff = new bool[_hiddenWhileShown.Length];
        for (var i = 0; i < _hiddenWhileShown.Length; i++) TurnOffIfActive(i);
    }

    // Switches the game's parts off again after anything switched them back on while they are held hidden.
    internal static void HoldForeignPartsHidden()
    {
        if (_turnedOff == null || _hiddenWhileShown == null) return;
        for (var i = 0; i < _hiddenWhileShown.Length; i++) TurnOffIfActive(i);
    }

    // One part switched off if on, and marked as switched off by the page. True if something was
    // turned off.
    private static bool TurnOffIfActive(int i)
    {
        GameObject part = _hiddenWhileShown![i];
        if (part == null || !part.activeSelf) return false;
        _turnedOff![i] = true;
        part.SetActive(false);
        return true;
    }

    // The page closed: the other tabs want their own parts back. _turnedOff is what limits the
    // restoring to parts the page switched off: a part already off on first sight is not switched on
    // at the close.
    private static void RestoreForeignParts()
    {
        if (_turnedOff == null || _hiddenWhileShown == null) return;
        for (var i = 0; i < _hiddenWhileShown.Length; i++) RestorePart(i);
        _turnedOff = null;
    }

    // One part's switch-on: only a part the page switched off, and only one not already back on.
    private static void RestorePart(int i)
    {
        GameObject? part = _hiddenWhileShown[i];
        if (_turnedOff![i] && part != null && !part.activeSelf) part.SetActive(true);
    }

    // As RestoreForeignParts, but one part's failure does not stop the others; each failure is logged.
    private static void RestoreEachBestEffort()
    {
        if (_turnedOff == null || _hiddenWhileShown == null) return;
        for (var i = 0; i < _hiddenWhileShown.Length; i++)
        {
            try
            {
                RestorePart(i);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"A part hidden on the Config Forge tab could not be restored: {e.Message}");
            }
        }

        _turnedOff = null;
    }
}
