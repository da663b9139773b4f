/*
 * Lets a player record one key binding at a time from Unity's legacy Input API. Start arms a
 * capture with the owner's callbacks, and Tick, polled once per frame, ends it through Finish or
 * Cancel. Both paths run End before calling the callback. IsBlockingInput stays true through the
 * frame a capture ended, so input read later in that frame still sees it blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AskaConfigForge.Core;
using UnityEngine;

namespace AskaConfigForge;

// Waits for one key, on its own or held with modifiers, to become a binding. Escape cancels,
// right-click clears, and a left click cancels and is remembered for the owner that started it.
internal static class KeyCapture {
    public static bool IsBlockingInput => _active || Time.frameCount == _endedFrame;

    public static void Start(object owner, bool shortcut, Action<string, IReadOnlyList<string>> captured, Action canceled) {
        // Ends any running capture first, so the previous owner's cancel callback fires before its
        // state is overwritten.
        Cancel();
        Click.Forget();
        _active = true;
        _owner = owner;
        _shortcut = shortcut;
        // Tick ignores this frame, so the press that opened the capture is not recorded as the
        // binding.
        _startedFrame = Time.frameCount;
        _loneModifier = null;
        _captured = captured;
        _canceled = canceled;
    }

    public static bool IsCancelingClick(object owner) => Click.IsFrom(owner);

    public static void TrackClick() => Click.Track(Time.frameCount, IsMouseButtonHeld);

    public static bool IsCapturing => _active;

    public static void Cancel() {
        if (_active) {
            // The callback is copied before End clears it and runs after, so it may start a new
            // capture safely.
            Action canceled = _canceled!;
            End();
            canceled();
        }
    }

    public static void Tick() {
        if (!_active || Time.frameCount == _startedFrame) {
            return;
        }
        if (Input.GetMouseButtonDown(1)) {
            // Finishing with KeyCode.None and no modifiers reports a cleared binding as "None".
            Finish(KeyCode.None, Enumerable.Empty<KeyCode>());
            return;
        }
        // A button is not a binding. The click ends the capture where it lands, through the same
        // cancel as a cancel action.
        if (Input.GetMouseButtonDown(0)) {
            Click.Canceled(_owner, 0);
            TrackClick();
            Cancel();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape)) {
            Cancel();
            return;
        }
        // In shortcut mode a modifier press is only remembered. Holding LeftShift and then
        // pressing F gives ("F", ["LeftShift"]).
        foreach (KeyCode key in _scanned) {
            if (!Input.GetKeyDown(key)) {
                continue;
            }
            if (_shortcut && _modifiers.Contains(key)) {
                _loneModifier = key;
                continue;
            }
            Finish(key, _modifiers.Where(Input.GetKey));
            return;
        }
        // A modifier released with no other key pressed becomes the main key alone: ("LeftShift",
        // []).
        if (_loneModifier is { } held && Input.GetKeyUp(held)) {
            Finish(held, Enumerable.Empty<KeyCode>());
        }
    }

    private static void Finish(KeyCode main, IEnumerable<KeyCode> held) {
        Action<string, IReadOnlyList<string>> captured = _captured!;
        IReadOnlyList<string> modifiers = held.Select(key => key.ToString()).ToList();
        End();
        captured(main.ToString(), modifiers);
    }

    private static void End() {
        _active = false;
        _owner = null;
        _endedFrame = Time.frameCount;
        _captured = null;
        _canceled = null;
    }

    private static readonly KeyCode[] _modifiers = {
        KeyCode.LeftShift, KeyCode.RightShift,
        KeyCode.LeftControl, KeyCode.RightControl,
        KeyCode.LeftAlt, KeyCode.RightAlt,
    };

    /// <summary>
    /// Escape and the left and right mouse buttons are left out because Tick handles them before
    /// this scan. Joystick codes are dropped by name.
    /// </summary>
    private static readonly KeyCode[] _scanned = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
        .Distinct()
        .Where(key => key != KeyCode.None && key != KeyCode.Mouse0 && key != KeyCode.Mouse1
            && key != KeyCode.Escape)
        .Where(key => !key.ToString().StartsWith("Joystick", StringComparison.Ordinal))
        .ToArray();

    private static bool _active;
    private static object? _owner;
    private static bool _shortcut;
    private static int  _startedFrame;
    /// <summary>
    /// Starts at -1 so IsBlockingInput is false before any capture has ended.
    /// </summary>
    private static int  _endedFrame = -1;
    private static KeyCode? _loneModifier;

    private static Action<string, IReadOnlyList<string>>? _captured;
    private static Action? _canceled;

    private static readonly Func<int, bool> IsMouseButtonHeld = Input.GetMouseButton;
    private static readonly CancelingClick Click = new();
}
