// Stand-in for the new input system: the keyboard, mouse and pad devices and their controls, reading the per-frame
// state the host gives through the core's HostInput (a pad's south and east buttons are KeyCode.JoystickButton0
// and JoystickButton1; its d-pad is pressed through HostUI.Move), input actions bound to controls, and the UI
// input module that turns the actions into UI events each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl : Il2CppSystem.Object
    {
        internal InputControl(InputDevice device, string name)
        {
            this.device = device ?? (InputDevice)this;
            this.name = name;
        }

        public string name { get; }
        public InputDevice device { get; }
        /// <summary>
        /// A control's text here is its device name and control name, such as "Keyboard/Return",
        /// unlike the input system, which gives its layout and full path.
        /// </summary>
        public override string ToString() => device == this ? name : $"{device.name}/{name}";
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(null, name) { }

        public abstract bool wasUpdatedThisFrame { get; }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard _current;
        private readonly Dictionary<KeyCode, KeyControl> _keys = new();

        private Keyboard() : base("Keyboard") { }

        public static Keyboard current => _current ??= new Keyboard();

        public KeyControl this[KeyCode key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl(this, key);
        public KeyControl spaceKey => this[KeyCode.Space];
        public KeyControl enterKey => this[KeyCode.Return];
        public KeyControl escapeKey => this[KeyCode.Escape];

        public override bool wasUpdatedThisFrame => HostInput.Typed.Length > 0
            || HostInput.Down.Any(k => k < KeyCode.Mouse0) || HostInput.Up.Any(k => k < KeyCode.Mouse0);
    }

    public class Mouse : InputDevice
    {
        private static Mouse _current;

        private Mouse() : base("Mouse")
        {
            leftButton = new ButtonControl(this, "leftButton", KeyCode.Mouse0);
            rightButton = new ButtonControl(this, "rightButton", KeyCode.Mouse1);
            delta = new Vector2Control(this, "delta", () => HostInput.MouseDelta);
            position = new Vector2Control(this, "position", () => HostInput.MousePosition);
        }

        public static Mouse current => _current ??= new Mouse();

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public Vector2Control delta { get; }
        public Vector2Control position { get; }

        public override bool wasUpdatedThisFrame => delta.ReadValue() != Vector2.zero
            || leftButton.wasPressedThisFrame || leftButton.wasReleasedThisFrame || rightButton.wasPressedThisFrame || rightButton.wasReleasedThisFrame;
    }

    public class Gamepad : InputDevice
    {
        private static Gamepad _current;
        private MoveDirection _dpadDirection = MoveDirection.None;
        private int _dpadFrame = -10;

        private Gamepad() : base("Gamepad")
        {
            buttonSouth = new ButtonControl(this, "buttonSouth", KeyCode.JoystickButton0);
            buttonEast = new ButtonControl(this, "buttonEast", KeyCode.JoystickButton1);
            dpad = new DpadControl(this);
        }

        /// <summary>
        /// A pad is always present here, so HostUI.Move can tap its d-pad. The input system's
        /// Gamepad.current is null while no pad is connected, and the same holds for
        /// Keyboard.current and Mouse.current.
        /// </summary>
        public static Gamepad current => _current ??= new Gamepad();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public DpadControl dpad { get; }

        public override bool wasUpdatedThisFrame => buttonSouth.wasPressedThisFrame || buttonEast.wasPressedThisFrame
            || dpad.up.wasPressedThisFrame || dpad.down.wasPressedThisFrame || dpad.left.wasPressedThisFrame || dpad.right.wasPressedThisFrame;

        // The d-pad goes down in that direction in the next frame, and up in the one after.
        internal void TapDpad(MoveDirection direction)
        {
            _dpadDirection = direction;
            _dpadFrame = Time.frameCount + 1;
        }

        // 0 while the direction is not tapped, 1 in the frame it goes down, 2 in the frame it comes up.
        internal int DpadState(MoveDirection direction) =>
            direction != _dpadDirection ? 0 : Time.frameCount == _dpadFrame ? 1 : Time.frameCount == _dpadFrame + 1 ? 2 : 0;
    }

    public class InputAction : Il2CppSystem.Object
    {
        internal readonly ButtonControl[] Controls;
        private readonly ButtonControl[] _onRelease;

        // An action performed when one of its controls is pressed (or, for those given as onRelease, released).
        public InputAction(string name, ButtonControl[] controls, ButtonControl[] onRelease = null)
        {
            this.name = name;
            Controls = controls;
            _onRelease = onRelease ?? Array.Empty<ButtonControl>();
        }

        public string name { get; }

        // The control that acted in this frame, else one held, else null.
        public InputControl activeControl
        {
            get
            {
                foreach (var c in Controls) if (c.wasPressedThisFrame) return c;
                foreach (var c in _onRelease) if (c.wasReleasedThisFrame) return c;
                foreach (var c in Controls) if (c.isPressed) return c;
                return null;
            }
        }

        public bool WasPressedThisFrame() => Array.Exists(Controls, c => c.wasPressedThisFrame);
        public bool WasPerformedThisFrame() => WasPressedThisFrame() || Array.Exists(_onRelease, c => c.wasReleasedThisFrame);
        public bool WasPerformedThisDynamicUpdate() => WasPerformedThisFrame();
    }

    public class InputActionReference : Object
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action) => new() { action = action, name = action?.name };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private readonly KeyCode _key;

        internal ButtonControl(InputDevice device, string name, KeyCode key) : base(device, name) { _key = key; }

        public virtual bool isPressed => Input.GetKey(_key);
        public virtual bool wasPressedThisFrame => Input.GetKeyDown(_key);
        public virtual bool wasReleasedThisFrame => Input.GetKeyUp(_key);
    }

    public class KeyControl : ButtonControl
    {
        /// <summary>
        /// A key's name here is its KeyCode name, such as "Return", unlike the input system, whose
        /// key controls have names such as "enter" and "leftArrow".
        /// </summary>
        internal KeyControl(Keyboard keyboard, KeyCode key) : base(keyboard, key.ToString(), key) { }
    }

    public class Vector2Control : InputControl
    {
        private readonly Func<Vector2> _read;

        internal Vector2Control(InputDevice device, string name, Func<Vector2> read) : base(device, name) { _read = read; }

        public virtual Vector2 ReadValue() => _read();
    }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(Gamepad pad) : base(pad, "dpad", null)
        {
            left = new DpadButton(pad, MoveDirection.Left);
            up = new DpadButton(pad, MoveDirection.Up);
            right = new DpadButton(pad, MoveDirection.Right);
            down = new DpadButton(pad, MoveDirection.Down);
        }

        public ButtonControl left { get; }
        public ButtonControl up { get; }
        public ButtonControl right { get; }
        public ButtonControl down { get; }

        public override Vector2 ReadValue() => new((right.isPressed ? 1 : 0) - (left.isPressed ? 1 : 0), (up.isPressed ? 1 : 0) - (down.isPressed ? 1 : 0));

        private sealed class DpadButton : ButtonControl
        {
            private readonly MoveDirection _direction;

            internal DpadButton(Gamepad pad, MoveDirection direction) : base(pad, direction.ToString().ToLowerInvariant(), KeyCode.None) { _direction = direction; }

            private int State => ((Gamepad)device).DpadState(_direction);
            public override bool isPressed => State == 1;
            public override bool wasPressedThisFrame => State == 1;
            public override bool wasReleasedThisFrame => State == 2;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Each frame: the host's pending pointer events, then the selected object's OnUpdateSelected (the field being
    // edited takes its typing there), then a move (arrows or d-pad) to its OnMove, a submit (Return, keypad Enter,
    // pad south; Space on its release) to its OnSubmit, and a cancel (Escape, pad east) to its OnCancel.
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionReference move = InputActionReference.Create(new InputAction("Move", new[]
        {
            Keyboard.current[KeyCode.LeftArrow], Keyboard.current[KeyCode.UpArrow], Keyboard.current[KeyCode.RightArrow], Keyboard.current[KeyCode.DownArrow],
            Gamepad.current.dpad.left, Gamepad.current.dpad.up, Gamepad.current.dpad.right, Gamepad.current.dpad.down
        }));

        public InputActionReference submit = InputActionReference.Create(new InputAction("Submit",
            new ButtonControl[] { Keyboard.current.enterKey, Keyboard.current[KeyCode.KeypadEnter], Gamepad.current.buttonSouth },
            new ButtonControl[] { Keyboard.current.spaceKey }));

        public InputActionReference cancel = InputActionReference.Create(new InputAction("Cancel",
            new ButtonControl[] { Keyboard.current.escapeKey, Gamepad.current.buttonEast }));

        public override void Process()
        {
            var es = eventSystem;
            if (es == null) return;
            HostUI.Deliver(es);
            // The event's used flag is not read here, so a move, submit or cancel still goes to
            // the selection in the same frame when OnUpdateSelected used it, as an input field
            // being edited does. The input system's UI module then sends none of them.
            Dispatch.Send<IUpdateSelectedHandler>(es.currentSelectedGameObject, h => h.OnUpdateSelected(new BaseEventData(es)));

            var moveAction = move?.action;
            // A move goes out only in the frame a key or d-pad direction goes down, unlike the
            // input system's UI module, which repeats it while the direction is held.
            if (moveAction != null && moveAction.WasPressedThisFrame())
            {
                var direction = (MoveDirection)(Array.IndexOf(moveAction.Controls, moveAction.activeControl) % 4);
                var e = new AxisEventData(es) { moveDir = direction };
                Dispatch.Send<IMoveHandler>(es.currentSelectedGameObject, h => h.OnMove(e));
            }

            if (submit?.action?.WasPerformedThisFrame() == true)
                Dispatch.Send<ISubmitHandler>(es.currentSelectedGameObject, h => h.OnSubmit(new BaseEventData(es)));
            if (cancel?.action?.WasPerformedThisFrame() == true)
                Dispatch.Send<ICancelHandler>(es.currentSelectedGameObject, h => h.OnCancel(new BaseEventData(es)));
        }
    }
}
