using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AskaConfigForge;

// A flag selector on a dropdown whose list rows are ticked from the option rather than selected.
[HarmonyPatch]
internal sealed class FlagsBox {
    private const float BackGraceSeconds = 0.5f;

    private static FlagsBox? _open;
    private static bool _backPending;
    private static float _closedAt = float.NegativeInfinity;

    private readonly TMP_Dropdown _dropdown;
    private readonly IReadOnlyList<string> _names;
    private readonly Func<IReadOnlyList<bool>> _ticks;
    private readonly Action<int, bool> _toggle;
    private readonly Toggle[] _items;
    private readonly List<object> _listeners = new();
    private bool _wasExpanded;
    private int _openedFrame = -1;

    internal FlagsBox(TMP_Dropdown dropdown, IReadOnlyList<string> names, Func<IReadOnlyList<bool>> ticks, Action<int, bool> toggle) {
        _dropdown = dropdown;
        _names = names;
        _ticks = ticks;
        _toggle = toggle;
        _items = new Toggle[names.Count];
    }

    internal static bool IsOpen => _open is not null && _open._dropdown != null;

    internal static bool TakeBack(bool escapeKey) {
        FlagsBox? open = _open;
        if (open is not null && open._dropdown != null && open._dropdown.IsExpanded) {
            open._dropdown.Hide();
            _backPending = false;
            return true;
        }
        if (!escapeKey && _backPending && Time.unscaledTime - _closedAt < BackGraceSeconds) {
            _backPending = false;
            return true;
        }
        return false;
    }

    internal static void Close() {
        FlagsBox? box = _open;
        _open = null;
        _backPending = false;
        if (box is not null && box._dropdown != null && box._dropdown.IsExpanded) {
            box._dropdown.Hide();
        }
    }

    internal void Tick() {
        if (_dropdown == null) {
            if (ReferenceEquals(_open, this)) {
                _open = null;
            }
            return;
        }
        bool expanded = _dropdown.IsExpanded;
        if (expanded != _wasExpanded) {
            _wasExpanded = expanded;
            if (expanded) {
                Opened();
            } else if (ReferenceEquals(_open, this)) {
                _open = null;
            }
        }
        if (expanded && ReferenceEquals(_open, this) && Time.frameCount != _openedFrame) {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
                _dropdown.Hide();
            }
        }
    }

    private void Opened() {
        _open = this;
        _openedFrame = Time.frameCount;
        _backPending = false;

        // The dropdown clones its own template as the list, at the same parent as the template.
        Transform? list = _dropdown.template.parent.Find("Dropdown List");
        if (list == null) {
            return;
        }
        Array.Clear(_items, 0, _items.Length);
        _listeners.Clear();
        IReadOnlyList<bool> ticks = _ticks();
        foreach (Toggle toggle in list.GetComponentsInChildren<Toggle>(false)) {
            int index = IndexOfName(toggle.GetComponentInChildren<TMP_Text>()?.text);
            if (index < 0) {
                continue;
            }
            _items[index] = toggle;
            toggle.onValueChanged.RemoveAllListeners();
            toggle.SetIsOnWithoutNotify(ticks[index]);
            UnityEngine.Events.UnityAction<bool> listener = new Action<bool>(on => Ticked(index, on));
            _listeners.Add(listener);
            toggle.onValueChanged.AddListener(listener);
        }
    }

    private int IndexOfName(string? name) {
        for (int index = 0; index < _names.Count; index++) {
            if (_names[index] == name) {
                return index;
            }
        }
        return -1;
    }

    private void Ticked(int index, bool on) {
        _toggle(index, on);

        // The list stays open, so every tick is set again from the option.
        IReadOnlyList<bool> ticks = _ticks();
        for (int item = 0; item < _items.Length; item++) {
            _items[item]?.SetIsOnWithoutNotify(ticks[item]);
        }
    }
}
