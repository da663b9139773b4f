// Stand-in for the Unity UI event system: UIBehaviour, the event data and handler interfaces, the EventSystem
// (the selection, and its input module's Process each frame), BaseInputModule, and HostUI, the host's pointer
// and key entry points.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.InputSystem;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData : Il2CppSystem.Object
    {
        private readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem) { _eventSystem = eventSystem; }

        public bool used { get; private set; }
        public void Use() => used = true;
        public BaseInputModule currentInputModule => _eventSystem?.currentInputModule;

        public GameObject selectedObject
        {
            get => _eventSystem?.currentSelectedGameObject;
            set => _eventSystem?.SetSelectedGameObject(value, this);
        }
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir;

        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerPress { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    // Sending an event to the handlers on an object; a handler that throws is reported and the others still run.
    internal static class Dispatch
    {
        internal static List<T> On<T>(GameObject go) where T : class
        {
            var list = new List<T>();
            if (go == null || !go.activeInHierarchy) return list;
            foreach (var h in go.GetComponents<T>())
                if (h is not Behaviour b || b.isActiveAndEnabled) list.Add(h);
            return list;
        }

        // The nearest object at or above go with a handler of the kind.
        internal static GameObject Find<T>(GameObject go) where T : class
        {
            for (var t = go == null ? null : go.transform; t != null; t = t.parent)
                if (On<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        internal static void Send<T>(GameObject go, Action<T> call) where T : class
        {
            foreach (var h in On<T>(go))
            {
                try { call(h); }
                catch (Exception e) { HostLoop.OnError?.Invoke(e); }
            }
        }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new();
        [NonSerialized] private GameObject _selected;
        [NonSerialized] private bool _selecting;

        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;

        public GameObject currentSelectedGameObject => _selected;
        public bool alreadySelecting => _selecting;

        public BaseInputModule currentInputModule
        {
            get
            {
                foreach (var m in GetComponents<BaseInputModule>())
                    if (m.isActiveAndEnabled) return m;
                return null;
            }
        }

        protected override void OnEnable() => Systems.Add(this);
        protected override void OnDisable() => Systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        // The old selection gets OnDeselect and the new one OnSelect; selecting the selected object does nothing,
        // and a selection asked for while one is being made is ignored.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selecting || selected == _selected) return;
            _selecting = true;
            try
            {
                Dispatch.Send<IDeselectHandler>(_selected, h => h.OnDeselect(pointer));
                _selected = selected;
                Dispatch.Send<ISelectHandler>(selected, h => h.OnSelect(pointer));
            }
            finally { _selecting = false; }
        }

        private void Update() => currentInputModule?.Process();
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();
    }

    // What the host calls for the pointer and the UI keys. Like HostInput's calls, each takes effect in the next
    // frame: the mouse moves onto the object (the given fraction of its rect, the centre by default) and its button
    // goes down there, and the event system's input module delivers the events in that frame. A click reaches the
    // nearest pointer handlers at or above the object (if it is active and no CanvasGroup above blocks raycasts).
    public static class HostUI
    {
        private static readonly List<(int frame, Action<EventSystem> act)> Pending = new();

        // The object the pointer is over.
        public static GameObject Hovered { get; private set; }

        public static void Click(GameObject go, int button = 0, float x = 0.5f, float y = 0.5f)
        {
            var point = PointOn(go, x, y);
            HostInput.MoveMouse(point);
            HostInput.Click(button);
            Later(es => Press(es, go, button, point));
        }

        public static void RightClick(GameObject go) => Click(go, 1);

        public static void DoubleClick(GameObject go)
        {
            Click(go);
            var point = PointOn(go, 0.5f, 0.5f);
            Later(es => Press(es, go, 0, point));
        }

        public static void Hover(GameObject go)
        {
            if (go != null) HostInput.MoveMouse(PointOn(go, 0.5f, 0.5f));
            Later(es => Enter(es, go));
        }

        // Turns the mouse wheel over the object: a positive amount scrolls up (towards the top of the content).
        public static void Scroll(GameObject go, float amount)
        {
            HostInput.MoveMouse(PointOn(go, 0.5f, 0.5f));
            Later(es => Dispatch.Send<IScrollHandler>(Dispatch.Find<IScrollHandler>(go),
                h => h.OnScroll(new PointerEventData(es) { scrollDelta = new Vector2(0, amount) })));
        }

        // The arrow keys, or a pad's d-pad; Return or a pad's south button; Escape or a pad's east button.
        public static void Move(MoveDirection direction, bool pad = false)
        {
            if (pad) Gamepad.current.TapDpad(direction);
            else HostInput.Press(direction switch { MoveDirection.Left => KeyCode.LeftArrow, MoveDirection.Up => KeyCode.UpArrow, MoveDirection.Right => KeyCode.RightArrow, _ => KeyCode.DownArrow });
        }

        public static void Submit(bool pad = false) => HostInput.Press(pad ? KeyCode.JoystickButton0 : KeyCode.Return);
        public static void Cancel(bool pad = false) => HostInput.Press(pad ? KeyCode.JoystickButton1 : KeyCode.Escape);

        // Typing goes to the field being edited (it reads Input.inputString; '\b' deletes a character).
        public static void Type(string text) => HostInput.Type(text);

        private static void Later(Action<EventSystem> act) => Pending.Add((Time.frameCount + 1, act));

        // Called by the input module each frame: runs what is due.
        internal static void Deliver(EventSystem es)
        {
            var due = Pending.FindAll(p => p.frame <= Time.frameCount);
            Pending.RemoveAll(p => p.frame <= Time.frameCount);
            foreach (var (_, act) in due) act(es);
        }

        private static Vector2 PointOn(GameObject go, float x, float y)
        {
            if (go == null) return HostInput.MousePosition;
            if (go.transform is not RectTransform rt) return go.transform.position;
            var c = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            return new Vector2(c[0].x + (c[2].x - c[0].x) * x, c[0].y + (c[2].y - c[0].y) * y);
        }

        private static void Enter(EventSystem es, GameObject go)
        {
            var e = new PointerEventData(es) { position = HostInput.MousePosition };
            var before = Chain(Hovered);
            var after = Chain(go);
            foreach (var t in before)
                if (!after.Contains(t)) Dispatch.Send<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(e));
            foreach (var t in after)
                if (!before.Contains(t)) Dispatch.Send<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(e));
            Hovered = go;
        }

        private static List<Transform> Chain(GameObject go)
        {
            var list = new List<Transform>();
            for (var t = go == null ? null : go.transform; t != null; t = t.parent) list.Add(t);
            return list;
        }

        private static void Press(EventSystem es, GameObject go, int button, Vector2 point)
        {
            if (go == null || !go.activeInHierarchy || !CanvasGroup.Allows(go, false)) return;
            Enter(es, go);
            if (TMP_Dropdown.CatchOutside(go)) return;
            var e = new PointerEventData(es) { button = (PointerEventData.InputButton)button, position = point };
            var down = Dispatch.Find<IPointerDownHandler>(go);
            var click = Dispatch.Find<IPointerClickHandler>(go);
            if (Dispatch.Find<ISelectHandler>(go) != es.currentSelectedGameObject) es.SetSelectedGameObject(null, e);
            e.pointerPress = down ?? click;
            Dispatch.Send<IPointerDownHandler>(down, h => h.OnPointerDown(e));
            Dispatch.Send<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
            if (click != null && click == e.pointerPress) Dispatch.Send<IPointerClickHandler>(click, h => h.OnPointerClick(e));
        }
    }
}
