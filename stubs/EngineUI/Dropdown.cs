// Stand-in for TextMeshPro's dropdown. Show puts a "Dropdown List" beside the template (a clone of it, same
// parent) holding one active Toggle row per option, each cloned from the template's first Toggle (the item) with
// its first text set to the option; picking a row sets the value and hides the list. While the list shows, a
// click anywhere outside it only hides it, and the UI cancel on a row hides it too.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        private static TMP_Dropdown _shown;
        private int _value;
        [NonSerialized] private GameObject _list;

        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public Il2CppSystem.Collections.Generic.List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();

        public bool IsExpanded => _list != null;
        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            input = Math.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (input == _value) return;
            _value = input;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(input);
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = _value < options.Count ? options[_value].text : "";
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Show();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Show();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Show()
        {
            if (IsExpanded || !IsActive() || !IsInteractable() || template == null) return;
            var list = Instantiate(template.gameObject, template.parent, false);
            list.name = "Dropdown List";
            list.SetActive(true);
            var item = list.GetComponentInChildren<Toggle>(true);
            // A template with no Toggle makes Show destroy the clone and return silently here,
            // unlike TextMeshPro, which logs an error that the dropdown template is not valid.
            if (item == null)
            {
                DestroyImmediate(list);
                return;
            }

            _list = list;
            _shown = this;
            var itemRect = (RectTransform)item.transform;
            float step = itemRect.rect.height;
            var rows = new List<Toggle>();
            for (int i = 0; i < options.Count; i++)
            {
                var row = Instantiate(item.gameObject, item.transform.parent, false).GetComponent<Toggle>();
                row.name = $"Item {i}: {options[i].text}";
                row.gameObject.SetActive(true);
                ((RectTransform)row.transform).anchoredPosition = itemRect.anchoredPosition - new Vector2(0, step * i);
                var label = row.GetComponentInChildren<TMP_Text>();
                if (label != null) label.text = options[i].text;
                row.SetIsOnWithoutNotify(i == _value);
                int index = i;
                row.onValueChanged.AddListener(new Action<bool>(_ => Pick(row, index)));
                row.gameObject.AddComponent<DropdownItem>().Dropdown = this;
                rows.Add(row);
            }
            item.gameObject.SetActive(false);
            if (item.transform.parent is RectTransform content && content != list.transform)
                content.sizeDelta = new Vector2(content.sizeDelta.x, step * options.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                var navigation = rows[i].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = i > 0 ? rows[i - 1] : null;
                navigation.selectOnDown = i + 1 < rows.Count ? rows[i + 1] : null;
                rows[i].navigation = navigation;
            }
            if (_value < rows.Count) rows[_value].Select();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Hide()
        {
            if (_list == null) return;
            var list = _list;
            _list = null;
            list.SetActive(false);
            // The list is destroyed at once here, unlike TextMeshPro, which fades it out and
            // destroys it after a short delay, along with the blocker it put behind the list.
            DestroyImmediate(list);
            if (IsActive()) Select();
        }

        private void Pick(Toggle row, int index)
        {
            if (!row.isOn) row.SetIsOnWithoutNotify(true);
            value = index;
            Hide();
        }

        // A click outside the shown list hides it and goes no further.
        internal static bool CatchOutside(GameObject target)
        {
            var shown = _shown;
            if (shown == null || !shown.IsExpanded || target.transform.IsChildOf(shown._list.transform)) return false;
            shown.Hide();
            return true;
        }

        private sealed class DropdownItem : MonoBehaviour, ICancelHandler
        {
            internal TMP_Dropdown Dropdown;

            /// <summary>
            /// Rows here answer only the cancel, unlike TextMeshPro's items, which also take the
            /// selection when the pointer enters them.
            /// </summary>
            public void OnCancel(BaseEventData eventData) => Dropdown?.OnCancel(eventData);
        }
    }
}
