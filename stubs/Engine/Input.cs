// Stand-in for the Unity engine's legacy Input class, reading the per-frame state the host sets through HostInput.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key) => HostInput.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => HostInput.Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => HostInput.Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => HostInput.MousePosition;
        public static string inputString => HostInput.Typed;
    }

    // The input the host gives. Calls made between frames take effect in the next frame (HostLoop.RunFrame):
    // Press = down in the next frame and up in the one after.
    // Mouse buttons are KeyCode.Mouse0..Mouse6. Everybody reading input sees the same state within a frame.
    public static class HostInput
    {
        public static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
        private static readonly List<KeyCode> Pending = new();
        private static readonly List<KeyCode> Tapped = new();
        private static string _pendingText = "";
        private static Vector2 _pendingDelta;

        public static Vector3 MousePosition { get; set; }
        // The mouse movement in this frame.
        public static Vector2 MouseDelta { get; private set; }
        // The characters typed in this frame.
        public static string Typed { get; private set; } = "";

        public static void Press(params KeyCode[] keys) => Pending.AddRange(keys);
        public static void Click(int button = 0) => Press(KeyCode.Mouse0 + button);
        public static void Type(string text) => _pendingText += text;

        public static void MoveMouse(Vector2 to)
        {
            _pendingDelta += to - (Vector2)MousePosition;
            MousePosition = new Vector3(to.x, to.y, 0);
        }

        internal static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();
            foreach (var k in Tapped)
                if (Held.Remove(k)) Up.Add(k);
            Tapped.Clear();
            foreach (var k in Pending)
            {
                if (Held.Add(k)) Down.Add(k);
                Tapped.Add(k);
            }
            Pending.Clear();
            Typed = _pendingText;
            _pendingText = "";
            MouseDelta = _pendingDelta;
            _pendingDelta = Vector2.zero;
        }
    }
}
