using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace AskaConfigForge
{
    // Exactly one settings text box edits at a time (one Escape walks back exactly one edit), and a
    // click with a box in edit mode is swallowed to close it.
    internal static class TextEntry
    {
        private static TMP_InputField _field;
        private static string _startText;
        private static Action<string> _commit;

        public static bool IsBlockingInput => _field != null || Time.frameCount == _endedFrame;
        public static bool IsEditingAny => _field != null;
        public static bool IsEditing(TMP_InputField field) => _field != null && field != null && _field.Pointer == field.Pointer;

        public static void Begin(TMP_InputField field, Action<string> commit)
        {
            if (IsEditing(field)) return;
            Abandon();
            _field = field;
            _startText = field.text;
            _commit = commit;
        }

        public static void Finish(TMP_InputField field, string text)
        {
            if (!IsEditing(field)) return;
            var commit = _commit;
            var startText = _startText;
            End();
            Deselect(field); // releases the held box too (see Cancel)
            if (text != startText) commit(text);
        }

        public static void Cancel()
        {
            if (_field == null) return;
            var field = _field;
            var startText = _startText;
            End();
            field.SetTextWithoutNotify(startText);
            field.DeactivateInputField(false);
            Deselect(field); // or Return reopens the same box
        }

        public static void Abandon()
        {
            if (_field != null) End();
        }

        private static void End()
        {
            _field = null;
            _startText = null;
            _commit = null;
            _endedFrame = Time.frameCount;
        }

        // Released for good once the game takes selection for itself (hovering a different control): the
        // box then stays out of Escape and Return, which a text box holds while "selected" even when it
        // isn't. currentSelectedGameObject alone reports "no change" when reselecting the same control and
        // would leave the box holding Escape and Return forever.
        private static void Deselect(TMP_InputField field)
        {
            var eventSystem = EventSystem.current;
            if (eventSystem != null && !eventSystem.alreadySelecting && eventSystem.currentSelectedGameObject != null && eventSystem.currentSelectedGameObject.Pointer == field.gameObject.Pointer) eventSystem.SetSelectedGameObject(null);
        }

        private static int _endedFrame = -1;
    }
}
