using HarmonyLib;
using TMPro;
using UnityEngine.EventSystems;

namespace AskaConfigForge;

/// <summary>
/// While a box is being edited through TextEntry, the input field's own cancel is consumed and skipped.
/// </summary>
[HarmonyPatch(typeof(TMP_InputField), "OnCancel")]
internal static class CancelGuard
{
    private static bool Prefix(TMP_InputField __instance, BaseEventData eventData)
    {
        if (!TextEntry.IsEditing(__instance)) return true;
        eventData?.Use();
        return false;
    }
}
