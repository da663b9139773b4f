using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;

namespace AskaConfigForge
{
/// <summary>
/// While one of Config Forge's text fields is being edited, the game's UI submit ends the edit only on the frame
/// SPACE is released; other keys bound to submit do not end it.
/// </summary>
[HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.OnSubmit))]
internal static class SubmitGuard
{
    private static bool Prefix(TMP_InputField __instance, BaseEventData eventData)
    {
        if (TextEntry.IsEditing(__instance) && Keyboard.current != null && !Keyboard.current.spaceKey.wasReleasedThisFrame)
        {
            return false;
        }

        return true;
    }
}
}
