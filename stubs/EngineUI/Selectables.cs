// Stand-in for the Unity UI selectables: ColorBlock, Navigation, Selectable (interactable, selection, navigation by
// explicit links or by position), Button, Toggle and Slider.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private static readonly List<Selectable> Enabled = new();
        private bool _interactable = true;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// The colours, transition and target graphic are only stored and nothing here reads them,
        /// unlike Unity's Selectable, which tints or swaps the target graphic as it is hovered,
        /// pressed, selected or disabled.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        // Turning it off while it is selected gives up the selection.
        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value) return;
                _interactable = value;
                var es = EventSystem.current;
                if (!value && es != null && !es.alreadySelecting && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
            }
        }

        // Interactable itself, and under no CanvasGroup that forbids it.
        public virtual bool IsInteractable() => _interactable && CanvasGroup.Allows(gameObject, true);

        protected override void OnEnable() => Enabled.Add(this);
        protected override void OnDisable() => Enabled.Remove(this);

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// The direction is a fixed world axis, unlike Unity, which rotates it by the transform's
        /// rotation before searching.
        /// </summary>
        public Selectable FindSelectableOnLeft() => Next(navigation.selectOnLeft, Navigation.Mode.Horizontal, new Vector2(-1, 0));
        public Selectable FindSelectableOnRight() => Next(navigation.selectOnRight, Navigation.Mode.Horizontal, new Vector2(1, 0));
        public Selectable FindSelectableOnUp() => Next(navigation.selectOnUp, Navigation.Mode.Vertical, new Vector2(0, 1));
        public Selectable FindSelectableOnDown() => Next(navigation.selectOnDown, Navigation.Mode.Vertical, new Vector2(0, -1));

        private Selectable Next(Selectable linked, Navigation.Mode axis, Vector2 direction)
        {
            var mode = navigation.mode;
            if (mode == Navigation.Mode.Explicit) return linked;
            return (mode & axis) != 0 ? FindSelectable(direction) : null;
        }

        // The enabled, interactable, navigable selectable whose centre lies most nearly straight ahead and close,
        // measured from the point on this one's edge that the move leaves by.
        public Selectable FindSelectable(Vector3 direction)
        {
            var (low, high) = Corners(this);
            var from = (low + high + Vector2.Scale(high - low, direction)) / 2f;
            Selectable best = null;
            float bestScore = 0;
            foreach (var s in Enabled)
            {
                if (s == this || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                var (sLow, sHigh) = Corners(s);
                var d = (sLow + sHigh) / 2f - from;
                float ahead = d.x * direction.x + d.y * direction.y;
                if (ahead <= 0) continue;
                float score = ahead / (d.x * d.x + d.y * d.y);
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        // The lower left and upper right corners in world space.
        private static (Vector2 Low, Vector2 High) Corners(Selectable s)
        {
            if (s.transform is not RectTransform rt) return (s.transform.position, s.transform.position);
            var c = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            return (c[0], c[2]);
        }

        // Follows the navigation to the next selectable in the move's direction and selects it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMove(AxisEventData eventData)
        {
            var next = eventData.moveDir switch
            {
                MoveDirection.Left => FindSelectableOnLeft(),
                MoveDirection.Right => FindSelectableOnRight(),
                MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Down => FindSelectableOnDown(),
                _ => null
            };
            if (next != null && next.IsActive()) eventData.selectedObject = next.gameObject;
        }

        // A left press selects it, unless it is out of navigation.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None) EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
        }

        /// <summary>
        /// These handlers do nothing, unlike Unity, where they track hover, press and selection and
        /// run the transition to the matching state.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        private Graphic _graphic;

        public ToggleEvent onValueChanged { get; set; } = new();

        // The check mark: enabled while the toggle is on.
        public Graphic graphic { get => _graphic; set { _graphic = value; Show(); } }
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }

        private void Show()
        {
            // The check mark is shown or hidden by enabling the graphic, unlike Unity's Toggle,
            // which keeps it enabled and cross-fades its alpha to 1 or 0.
            if (_graphic != null) _graphic.enabled = _isOn;
        }

        private void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        private float _min, _max = 1f, _value;
        private bool _wholeNumbers;

        private RectTransform _fillRect;

        public SliderEvent onValueChanged { get; set; } = new();

        // The fill spans the value's share of its parent, from the left.
        public RectTransform fillRect { get => _fillRect; set { _fillRect = value; UpdateVisuals(); } }
        /// <summary>
        /// Changing a bound or wholeNumbers reclamps the value without raising onValueChanged,
        /// unlike Unity, whose setters pass the reclamped value through a notifying Set.
        /// </summary>
        public float minValue { get => _min; set { _min = value; Set(_value, false); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, false); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, false); } }
        public float value { get => _value; set => Set(value, true); }

        public float normalizedValue
        {
            get => _max == _min ? 0 : (_value - _min) / (_max - _min);
            set => this.value = _min + (_max - _min) * value;
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        // Clamped between the bounds and rounded when whole numbers are asked for.
        private void Set(float input, bool notify)
        {
            input = Mathf.Clamp(input, Math.Min(_min, _max), Math.Max(_min, _max));
            if (_wholeNumbers) input = MathF.Round(input);
            if (_value == input) return;
            _value = input;
            UpdateVisuals();
            if (notify) onValueChanged.Invoke(input);
        }

        private void UpdateVisuals()
        {
            if (_fillRect == null) return;
            Vector2 min = _fillRect.anchorMin, max = _fillRect.anchorMax;
            min.x = 0;
            max.x = normalizedValue;
            _fillRect.anchorMin = min;
            _fillRect.anchorMax = max;
        }

        // A press sets the value under the pointer, along the slider's rect.
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            // The value is set once from the raw screen position against the world corners, unlike
            // Unity, which converts the point through the press camera into local space and keeps
            // following a drag; no drag is handled here.
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() || transform is not RectTransform rt) return;
            var c = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            normalizedValue = Mathf.Clamp01((eventData.position.x - c[0].x) / (c[2].x - c[0].x));
        }

        // A move along the slider steps its value when there is nothing to move to on that side.
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData.moveDir is not (MoveDirection.Left or MoveDirection.Right))
            {
                base.OnMove(eventData);
                return;
            }

            // With automatic navigation a neighbour found by position takes the move here, unlike
            // Unity's Slider, which gives no horizontal neighbour in that mode and so always
            // steps. Only Left and Right step, where Unity also steps vertical sliders on Up and
            // Down.
            var neighbour = eventData.moveDir == MoveDirection.Left ? FindSelectableOnLeft() : FindSelectableOnRight();
            if (neighbour != null)
            {
                base.OnMove(eventData);
                return;
            }

            float step = _wholeNumbers ? 1 : (_max - _min) * 0.1f;
            value = _value + (eventData.moveDir == MoveDirection.Right ? step : -step);
        }
    }
}
