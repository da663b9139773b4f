// Stand-in for the game's menu framework (SandSailorStudio.UI): menus opened from their prefabs and closed
// through one manager, the menu input mode, and tab strips whose buttons show their pages.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SandSailorStudio.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SandSailorStudio.UI
{
    public class Menu : MonoBehaviour
    {
        internal bool open;
        internal int openedFrame;

        public bool IsActive => open && gameObject.activeInHierarchy;

        public void Close() => MenuManager.Instance.CloseMenu(this);

        // What a menu does with the parameters it was opened with.
        protected internal virtual void Open(object parameters) { }

        // In pad mode, a menu holding none of the selection selects its first interactable selectable.
        public void RefreshSelectables()
        {
            var events = EventSystem.current;
            if (events == null || MenuManager.CurrentInputMode == MenuManager.InputMode.Mouse) return;
            var selected = events.currentSelectedGameObject;
            if (selected != null && selected.activeInHierarchy && selected.transform.IsChildOf(transform)) return;
            var first = GetComponentsInChildren<Selectable>().FirstOrDefault(s => s.interactable);
            if (first != null) events.SetSelectedGameObject(first.gameObject);
        }
    }

    public class MenuManager : MonoBehaviour
    {
        public enum InputMode { Mouse, Gamepad }

        private static InputMode _inputMode;

        public static MenuManager Instance { get; internal set; }

        // Set by the game's input when the player switches between the mouse and a pad.
        public static InputMode CurrentInputMode
        {
            get => _inputMode;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _inputMode = value;
                // Taking up the pad, the player finds something selected in the menu on top.
                Instance?.Top?.RefreshSelectables();
            }
        }

        public List<Menu> prefabs = new();
        private readonly List<Menu> _open = new();
        private int _closedTopFrame = -1;

        // The menu on top, the one Back and the panel action close.
        public Menu Top => _open.LastOrDefault(m => m != null);

        public T GetPrefab<T>() where T : Menu => prefabs.Select(p => p.TryCast<T>()).FirstOrDefault(p => p != null);

        public Menu OpenMenuPrefab(Menu prefab, object parameters = null)
        {
            var menu = Instantiate(prefab);
            menu.name = prefab.name;
            menu.open = true;
            menu.openedFrame = Time.frameCount;
            _open.Add(menu);
            menu.Open(parameters);
            menu.RefreshSelectables();
            return menu;
        }

        internal Menu Open(string name) => OpenMenuPrefab(prefabs.First(p => p.name == name));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseMenu(Menu menu)
        {
            if (menu == null || !_open.Remove(menu)) return;
            menu.open = false;
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null && selected.transform.IsChildOf(menu.transform)) EventSystem.current.SetSelectedGameObject(null);
            menu.gameObject.SetActive(false);
            Destroy(menu.gameObject);
            if (Top != null) Top.RefreshSelectables();
        }

        // Back, pause and the panel action: the top menu closes, unless it opened in this very frame; one press
        // that reaches several of them closes one menu.
        internal void CloseTop()
        {
            var top = Top;
            if (top == null || top.openedFrame == Time.frameCount || _closedTopFrame == Time.frameCount) return;
            _closedTopFrame = Time.frameCount;
            CloseMenu(top);
        }

        // A hotkey's menu: opened, or closed when it is the one on top.
        internal void Toggle(string name)
        {
            if (Top != null && Top.name == name) CloseMenu(Top);
            else Open(name);
        }
    }

    public class TabGroup : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<TabButton> buttons = new();

        // The buttons below the strip bound to it, by order (a tab laid on at run time included).
        internal void Refresh()
        {
            buttons.Clear();
            buttons.AddRange(GetComponentsInChildren<TabButton>(true).Where(b => b.group == this).OrderBy(b => b.order));
        }

        // Shows the button's page and hides the others.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TabSelect(TabButton button)
        {
            Refresh();
            foreach (var b in buttons)
                if (b != button) b.Show(false);
            button.Show(true);
        }
    }

    public class TabButton : MonoBehaviour, IPointerClickHandler
    {
        public TabGroup group;
        public TabPage page;
        public int order;
        public bool selected;
        public GameObject frameSelected, iconSelected;

        public void OnPointerClick(PointerEventData eventData) => group.TabSelect(this);

        internal void Show(bool on)
        {
            selected = on;
            foreach (var tooltip in GetComponents<TabButtonTooltip>()) tooltip.selected = on;
            if (frameSelected != null) frameSelected.SetActive(on);
            if (iconSelected != null) iconSelected.SetActive(on);
            if (page != null) page.gameObject.SetActive(on);
        }
    }

    // A tab's page; the stand-in's pages are placed by their prefab, so AutoPosition is only carried.
    public class TabPage : MonoBehaviour
    {
        public bool AutoPosition = true;
    }

    // Shows the tab's details in the menu's TabDetails while the pointer is over the tab.
    public class TabButtonTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool selected;
        public string OverrideDetails;
        public string detailsKey;
        public TMP_Text details;

        public void OnPointerEnter(PointerEventData eventData)
        {
            details.text = string.IsNullOrEmpty(OverrideDetails) ? LocalizationManager.Localize(detailsKey) : OverrideDetails;
            details.transform.parent.gameObject.SetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData) => details.transform.parent.gameObject.SetActive(false);
    }
}
