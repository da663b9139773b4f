using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using AskaShared.Game;

namespace AskaConfigForge;

/// <summary>
/// Each Harmony patch group is installed under its own Harmony id and inside its own try block. A target the game
/// no longer has then costs only that one feature: the group is unpatched again and the log says what is missing.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "ixretro.configforge";
    public const string PluginName = "Config Forge";
    public const string PluginVersion = "1.0.1";

    internal static ManualLogSource Log;

    internal static readonly bool DebugLogging = false;

    public override void Load()
    {
        Log = base.Log;
        ModStrings.Init(Log, "[ConfigForge][strings]");

        // Keeps Escape away from the game while a text field is being edited. Installed first.
        var escapeGuard = new Harmony(PluginGuid);
        try
        {
            escapeGuard.PatchAll(typeof(EscapeGuard));
        }
        catch (Exception ex)
        {
            escapeGuard.UnpatchSelf();
            Log.LogError($"{ex}\nEsc guard not installed; Esc will also reach the game while Config Forge is open.");
        }

        // The game reads its menu hotkeys without asking whether a text field has the focus, so a letter bound to
        // one of its menus would open that menu while it is typed.
        var shortcutGuard = new Harmony("ixretro.configforge.shortcuts");
        try
        {
            shortcutGuard.PatchAll(typeof(ShortcutGuard));
        }
        catch (Exception ex)
        {
            shortcutGuard.UnpatchSelf();
            Log.LogError($"{ex}\nShortcut guard not installed; keys typed into a text field can also open the game's menus.");
        }

        // A double-click in a text field selects the whole field.
        var doubleClick = new Harmony("ixretro.configforge.doubleclick");
        try
        {
            doubleClick.PatchAll(typeof(DoubleClickSelect));
        }
        catch (Exception ex)
        {
            doubleClick.UnpatchSelf();
            Log.LogError($"{ex}\nDouble-click patch not installed; a double-click in a text field selects one word, not the whole text.");
        }

        // Keeps a key bound to the game's UI submit from ending a text edit.
        var submitGuard = new Harmony("ixretro.configforge.submit");
        try
        {
            submitGuard.PatchAll(typeof(SubmitGuard));
        }
        catch (Exception ex)
        {
            submitGuard.UnpatchSelf();
            Log.LogError($"{ex}\nSubmit guard not installed; a key bound to the game's UI submit ends a text edit.");
        }

        // Cancelling an edit with a controller's B does not also leave the page.
        var cancelGuard = new Harmony("ixretro.configforge.cancel");
        try
        {
            cancelGuard.PatchAll(typeof(CancelGuard));
        }
        catch (Exception ex)
        {
            cancelGuard.UnpatchSelf();
            Log.LogError($"{ex}\nCancel guard not installed; a controller's B keeps the typed text and also leaves the page.");
        }

        // The game's UI-action handling acts on a letter key even from a text field's caret: with 'x' bound to close
        // the settings panel, typing x into a text field would close the panel.
        var panelActionGuard = new Harmony("ixretro.configforge.panelaction");
        try
        {
            panelActionGuard.PatchAll(typeof(PanelActionGuard));
        }
        catch (Exception ex)
        {
            panelActionGuard.UnpatchSelf();
            Log.LogError($"{ex}\nPanel action guard not installed; the letter x cannot be typed into a text field.");
        }

        // The built-in settings page gets a tab of Config Forge's own, shown and hidden the way the game handles its
        // own tabs.
        var settingsTab = new Harmony("ixretro.configforge.configforgetab");
        try
        {
            settingsTab.PatchAll(typeof(ConfigForgeTab));
        }
        catch (Exception ex)
        {
            settingsTab.UnpatchSelf();
            Log.LogError($"{ex}\nThe Config Forge tab not installed; the settings page shows only the game's own tabs.");
        }

        // Leaving the Config Forge tab for another tab holds it while the staged changes are checked.
        var leaveHold = new Harmony("ixretro.configforge.leavehold");
        try
        {
            leaveHold.PatchAll(typeof(ConfigForgeLeaveHold));
        }
        catch (Exception ex)
        {
            leaveHold.UnpatchSelf();
            Log.LogError($"{ex}\nLeave hold not installed; leaving the Config Forge tab drops staged changes without asking.");
        }

        // A controller moves between a setting row's value buttons rather than passing over it.
        var pad = new Harmony("ixretro.configforge.pad");
        try
        {
            pad.PatchAll(typeof(PadInput));
        }
        catch (Exception ex)
        {
            pad.UnpatchSelf();
            Log.LogError($"{ex}\nController input not installed; a controller moves between a setting row's parts instead of changing its value.");
        }

        // Back with a controller closes a flags list the way Escape does, instead of acting on the page behind it.
        var flagsBox = new Harmony("ixretro.configforge.flagsbox");
        try
        {
            flagsBox.PatchAll(typeof(FlagsBox));
        }
        catch (Exception ex)
        {
            flagsBox.UnpatchSelf();
            Log.LogError($"{ex}\nFlags box close not watched; a controller's Back after closing a flags list also acts on the page.");
        }

        AddComponent<ConfigForgeTool>();
        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }
}
