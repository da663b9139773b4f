// Stand-in for TextMeshPro's input field. Selecting it (or a press on it) starts an edit; while editing, the
// characters typed this frame (the core's Input.inputString; '\b' or Backspace deletes) change the text, Return
// ends the edit with a submit, the UI cancel ends it (restoring the text it started with when asked to), and
// deselecting ends it. The UI submit starts an edit, or ends the one going on.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, ISubmitHandler, ICancelHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";
        [NonSerialized] private string _original = "";
        [NonSerialized] private int _anchor, _focus, _endedFrame = -1;
        [NonSerialized] public bool m_AllowInput;
        [NonSerialized] public float m_PointerDownClickStartTime = float.NegativeInfinity;
        public float m_DoubleClickDelay = 0.5f;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public SelectionEvent onSelect { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();

        public TMP_FontAsset fontAsset
        {
            get => textComponent == null ? null : textComponent.font;
            set { if (textComponent != null) textComponent.font = value; }
        }

        public float pointSize
        {
            get => textComponent == null ? 0 : textComponent.fontSize;
            set
            {
                if (textComponent != null) textComponent.fontSize = value;
                if (placeholder is TMP_Text p) p.fontSize = value;
            }
        }

        public bool isFocused => m_AllowInput;
        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public int selectionAnchorPosition { get => _anchor; set => _anchor = Clamp(value); }
        public int selectionFocusPosition { get => _focus; set => _focus = Clamp(value); }
        public int selectionStringAnchorPosition { get => _anchor; set => _anchor = Clamp(value); }
        public int selectionStringFocusPosition { get => _focus; set => _focus = Clamp(value); }

        private int Clamp(int position) => Math.Clamp(position, 0, _text.Length);

        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == _text) return;
            _text = value;
            _anchor = Clamp(_anchor);
            _focus = Clamp(_focus);
            ForceLabelUpdate();
            if (notify) onValueChanged.Invoke(value);
        }

        // Shows the text in the text component, and the placeholder only while there is none.
        public void ForceLabelUpdate()
        {
            if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', _text.Length) : _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            ForceLabelUpdate();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        public void ActivateInputField()
        {
            // Editing starts at once here, unlike TextMeshPro, which starts it in the field's next
            // LateUpdate and returns early unless there is a text component with a font.
            if (m_AllowInput || !IsActive() || !IsInteractable()) return;
            m_AllowInput = true;
            _original = _text;
            _anchor = onFocusSelectAll ? 0 : _text.Length;
            _focus = _text.Length;
        }

        // Ends the edit; onEndEdit gets the text.
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            _endedFrame = Time.frameCount;
            if (clearSelection) _anchor = _focus;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(_text);
            base.OnDeselect(eventData);
        }

        // A left press selects the field and edits it, with the caret at the end of the text.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
            ActivateInputField();
            // The caret always goes to the end of the text here, unlike TextMeshPro, which puts it
            // at the point pressed.
            _anchor = _focus = _text.Length;
            m_PointerDownClickStartTime = Time.unscaledTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (m_AllowInput) Submit();
            else if (_endedFrame != Time.frameCount) ActivateInputField();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!m_AllowInput) return;
            if (restoreOriginalTextOnEscape) SetText(_original, true);
            DeactivateInputField();
        }

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!m_AllowInput) return;
            foreach (char c in Input.inputString)
                if (m_AllowInput) Key(c);
            if (m_AllowInput && Input.GetKeyDown(KeyCode.Backspace)) Key('\b');
            if (m_AllowInput && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) Key('\n');
            eventData.Use();
        }

        private void Submit()
        {
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        private void Key(char c)
        {
            if ((c == '\n' || c == '\r') && lineType != LineType.MultiLineNewline)
            {
                Submit();
                return;
            }
            if (readOnly || c != '\b' && c != '\n' && char.IsControl(c) || !Accepts(c)) return;
            int from = Math.Min(_anchor, _focus), to = Math.Max(_anchor, _focus);
            if (c == '\b' && from == to && from > 0) from--;
            string next = _text.Remove(from, to - from);
            if (c != '\b')
            {
                if (characterLimit > 0 && next.Length >= characterLimit) return;
                next = next.Insert(from++, c.ToString());
            }
            SetText(next, true);
            _anchor = _focus = Clamp(from);
        }

        /// <summary>
        /// Only the two number types filter here, and they let '-' in anywhere and any number of
        /// times; Alphanumeric, Name, EmailAddress, Pin and the other types take any character.
        /// TextMeshPro instead checks each of these types and takes '-' only at the start.
        /// </summary>
        private bool Accepts(char c) => contentType switch
        {
            ContentType.IntegerNumber => c == '\b' || char.IsDigit(c) || c == '-',
            ContentType.DecimalNumber => c == '\b' || char.IsDigit(c) || c == '-' || c == '.' || c == ',',
            _ => true
        };
    }
}
