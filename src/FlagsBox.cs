/*
 * Turns a TextMeshPro dropdown into a multi-choice list for a flags entry. The box is given the
 * names, a getter of every name's tick state and a toggle callback. Tick polls the dropdown's
 * expanded state, and when it sees the list open, Opened binds each shown row by its label text to
 * a name index and replaces the row's listeners with one that toggles that name. The static _open
 * marks the one box currently showing, which Close and TakeBack use for the screen's Back
 * handling.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AskaConfigForge
{
    /// <summary>
    /// Keeps a TextMeshPro dropdown open while its entry is a flags list: each click ticks
    /// or clears one name, every row shows the entry's value, and Enter closes the list.
    /// </summary>
    [HarmonyPatch]
    internal sealed class FlagsBox
    {
        private const float BackGraceSeconds = 0.5f;

        /// <summary>
        /// At most one box is open at a time; a box that opens replaces the previous one here.
        /// </summary>
        private static FlagsBox _open;
        private static bool _backPending;

        private readonly TMP_Dropdown _dropdown;
        private readonly IReadOnlyList<string> _names;
        /// <summary>
        /// Must return one value per name, in the order of _names, since Opened and Ticked index it
        /// by name index.
        /// </summary>
        private readonly Func<IReadOnlyList<bool>> _ticks;
        private readonly Action<int, bool> _toggle;
        /// <summary>
        /// Holds a reference to every listener added to a row, and is cleared whenever the rows are
        /// bound again.
        /// </summary>
        private readonly List<object> _listeners = new List<object>();
        /// <summary>
        /// Rows by name index; an entry stays null for a name no shown row matched.
        /// </summary>
        private readonly Toggle[] _items;
        private int _openedFrame = -1;
        /// <summary>
        /// The expanded state seen on the previous Tick, so only a change opens or forgets the box.
        /// </summary>
        private bool _wasExpanded;

        internal FlagsBox(TMP_Dropdown dropdown, IReadOnlyList<string> names,
            Func<IReadOnlyList<bool>> ticks, Action<int, bool> toggle)
        {
            _dropdown = dropdown;
            _names = names;
            _ticks = ticks;
            _toggle = toggle;
            _items = new Toggle[names.Count];
        }

        /// <summary>True while a flags box is open and its dropdown still exists.</summary>
        internal static bool IsOpen => _open != null && _open._dropdown != null;

        /// <summary>Forgets the open box and hides its list if it is still showing.</summary>
        internal static void Close()
        {
            FlagsBox box = _open;
            _open = null;
            _backPending = false;

            // _open is already cleared when Hide runs, so the box is forgotten whatever the
            // dropdown does next.
            if (box != null && box._dropdown != null && box._dropdown.IsExpanded)
            {
                box._dropdown.Hide();
            }
        }

        /// <summary>A Back that reaches the open box's list (a controller's cancel) closes it and is
        /// left pending for a moment, so the screen's handling of that same Back takes it once.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TMP_Dropdown), nameof(TMP_Dropdown.OnCancel))]
        private static void Canceling(TMP_Dropdown __instance)
        {
            if (_open == null || _open._dropdown == null || _open._dropdown.Pointer != __instance.Pointer
                || !__instance.IsExpanded)
            {
                return;
            }

            _backPending = true;
            _closedAt = Time.unscaledTime;
        }

        /// <summary>Lets an open box take a Back: hides it and returns true. False where the
        /// screen should follow the Back itself.</summary>
        internal static bool TakeBack(bool escapeKey)
        {
            FlagsBox box = _open;

            // An expanded list takes any Back, Escape included.
            if (box != null && box._dropdown != null && box._dropdown.IsExpanded)
            {
                box._dropdown.Hide();
                _backPending = false; // Back has been used for the box, not left in hand for the element.
                return true;
            }

            // With the box closed, a pending Back other than Escape shortly after the close is
            // taken once as well.
            return !escapeKey && _backPending && Time.unscaledTime - _closedAt < BackGraceSeconds
                && !(_backPending = false);
        }

        internal void Tick()
        {
            // A destroyed Unity object compares equal to null, so this also covers a dropdown
            // destroyed with its element.
            if (_dropdown == null)
            {
                if (_open == this)
                {
                    _open = null; // an element abandoned with the box open has no list to keep open
                }

                return;
            }

            bool expanded = _dropdown.IsExpanded;

            if (expanded != _wasExpanded)
            {
                _wasExpanded = expanded;

                if (expanded)
                {
                    Opened();
                }
                else if (_open == this)
                {
                    _open = null;
                }
            }

            // Enter is ignored in the frame the list opened, so one press cannot both open and
            // close it; a box that is not the open one never reacts to Enter.
            if (!expanded || _open != this || Time.frameCount == _openedFrame)
            {
                return;
            }

            // Enter closes the box.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                _dropdown.Hide();
            }
        }

        // Hooks the list's rows to the entry as the dropdown opens.
        private void Opened()
        {
            _open = this;
            _openedFrame = Time.frameCount;
            _backPending = false;

            // The shown list is looked up by name beside the template; when it is not found no row
            // is bound.
            Transform list = _dropdown.template.parent.Find("Dropdown List");

            if (list == null)
            {
                return;
            }

            // The rows of the previous opening are gone with its list.
            Array.Clear(_items, 0, _items.Length);
            _listeners.Clear();

            IReadOnlyList<bool> ticks = _ticks();

            foreach (Toggle row in list.GetComponentsInChildren<Toggle>())
            {
                TMP_Text label = row.GetComponentInChildren<TMP_Text>();
                // Rows are matched by exact label text; a row matching no name is left alone, and
                // with duplicate names every such row maps to the first.
                int index = IndexOfName(label?.text);

                if (index < 0)
                {
                    continue;
                }

                _items[index] = row;
                // With its listeners removed, the row's click reaches only Ticked, and
                // SetIsOnWithoutNotify shows the tick without firing it.
                row.onValueChanged.RemoveAllListeners();
                row.SetIsOnWithoutNotify(ticks[index]);

                // index is a fresh local on each pass, so every listener keeps its own name index.
                UnityEngine.Events.UnityAction<bool> tick = new Action<bool>(on => Ticked(index, on));
                _listeners.Add(tick);
                row.onValueChanged.AddListener(tick);
            }
        }

        private int IndexOfName(string name)
        {
            for (int i = 0; i < _names.Count; i++)
            {
                if (_names[i] == name)
                {
                    return i;
                }
            }

            return -1;
        }

        private void Ticked(int index, bool on)
        {
            _toggle(index, on);

            // Ticking one name may change others, so every row shows the entry's value again.
            IReadOnlyList<bool> ticks = _ticks();

            for (int i = 0; i < _items.Length; i++)
            {
                // Rows that were not found are null and skipped.
                _items[i]?.SetIsOnWithoutNotify(ticks[i]);
            }
        }

        private static float _closedAt = float.NegativeInfinity;
    }
}
