using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AskaConfigForge;

/// <summary>
/// While a field of ours is taking text, a double click selects all of it. Everywhere else TMP
/// keeps its default caret placement.
/// </summary>
[HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.OnPointerDown))]
internal static class DoubleClickSelect
{
    private static void Prefix(TMP_InputField __instance, out bool __state)
    {
        // Whether this pointer-down completes a double click, read from the previous down's
        // state, which this down has not yet refreshed.
        __state = __instance.m_AllowInput
            && __instance.m_PointerDownClickStartTime + __instance.m_DoubleClickDelay > Time.unscaledTime;
    }

    private static void Postfix(TMP_InputField __instance, bool __state)
    {
        if (!__state || !TextEntry.IsEditing(__instance))
        {
            return;
        }
        int end = __instance.text.Length;
        __instance.selectionAnchorPosition = 0;
        __instance.selectionFocusPosition = end;
        __instance.selectionStringAnchorPosition = 0;
        __instance.selectionStringFocusPosition = end;
        __instance.ForceLabelUpdate();
    }
}
