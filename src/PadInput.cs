using System.Collections.Generic;
using System;
using SSSGame.UI;
using SandSailorStudio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace AskaConfigForge
{
/// <summary>
/// A controller's moves on the Config Forge tab are offered to the tab first: left and right step between a row's
/// parts, up and down between rows. A move the tab does not take goes to the game's own handling. While a text field
/// is being edited, the game's switches of the menu input mode are held back.
/// </summary>
[HarmonyPatch]
internal static class PadInput
{
    private static MenuManager.InputMode? _heldMode;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Selectable), nameof(Selectable.OnMove))]
    private static bool Move(Selectable __instance, AxisEventData eventData)
    {
        try
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                case MoveDirection.Right: return !ConfigForgeTab.PadMove(__instance, eventData.moveDir == MoveDirection.Right);
                case MoveDirection.Up: return !ConfigForgeTab.PadMoveVertical(__instance, true);
                case MoveDirection.Down: return !ConfigForgeTab.PadMoveVertical(__instance, false);
                default: return true;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"A controller's move on the Config Forge tab failed: {ex}");
            return true;
        }
    }

    /// <summary>
    /// Refuses a change of the menu input mode while a text field is being edited, and remembers the mode asked for.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.CurrentInputMode), MethodType.Setter)]
    private static bool SetInputMode(MenuManager.InputMode value)
    {
        if (!TextEntry.IsEditingAny)
        {
            return true;
        }

        _heldMode = value;
        return false;
    }

    /// <summary>Runs with the plugin's own update: once no text field is being edited, the held input mode is set
    /// again if the menu manager's current mode differs from it.</summary>
    internal static void Tick()
    {
        if (!_heldMode.HasValue || TextEntry.IsEditingAny)
        {
            return;
        }

        var mode = _heldMode.GetValueOrDefault();
        _heldMode = null;
        try
        {
            if (MenuManager.CurrentInputMode != mode)
            {
                MenuManager.CurrentInputMode = mode;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"The input mode held during a text edit could not be set: {ex}");
        }
    }
}

/// <summary>
/// The panel's own action keys -- 'x' by default, which closes the panel -- answer even when a text field holds the
/// caret, so a letter typed into a word would close the panel. While a field is being edited, the action performed
/// this frame is cleared before the input module processes it.
/// </summary>
[HarmonyPatch(typeof(CustomInputModule), nameof(CustomInputModule.Process))]
internal static class PanelActionGuard
{
    private static void Prefix(CustomInputModule __instance)
    {
        if (!TextEntry.IsEditingAny || !__instance._customActionPerformedThisFrame)
        {
            return;
        }

        __instance._customActionPerformedThisFrame = false;
    }
}
}
