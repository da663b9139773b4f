// Stand-in for the game's settings menu and dialogs (SSSGame.UI): the settings menu with its tab strip and
// pages, the confirm dialog, the colour picker, and the game components the plug-in strips from its clones by name.
using System.Linq;
using System.Runtime.CompilerServices;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SSSGame.UI
{
    public class SettingsMenu : Menu
    {
        public TabGroupControls MainTabGroup;
        public GameObject seedPanel;
        private bool _stripOpened;

        // The strip gathers its tabs; the pages rest shut until it opens one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            MainTabGroup.Refresh();
            foreach (var button in MainTabGroup.buttons)
                if (button.page != null) button.page.gameObject.SetActive(false);
        }

        // After Start (and whatever was hooked onto it), the strip opens its tab.
        private void Update()
        {
            if (_stripOpened) return;
            _stripOpened = true;
            MainTabGroup.Open();
        }
    }

    public class TabGroupControls : TabGroup
    {
        // The order of the tab the strip opens on.
        public int openAtIndex;

        internal void Open()
        {
            Refresh();
            var button = buttons.FirstOrDefault(b => b.order == openAtIndex) ?? buttons.FirstOrDefault();
            if (button != null) TabSelect(button);
        }

        // The page switcher's keys: the next (+1) or previous (-1) tab by order, wrapping round.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PageNavigation_Performed(int step)
        {
            Refresh();
            if (buttons.Count == 0) return;
            var at = buttons.FindIndex(b => b.selected);
            TabSelect(buttons[((at + step) % buttons.Count + buttons.Count) % buttons.Count]);
        }
    }

    public class SettingsTabPage : TabPage
    {
        public Button applyButton, discardButton, resetButton;
    }

    public class GameplaySettingsTabPage : SettingsTabPage { }

    public class ConfirmActionMenu : Menu
    {
        public class ConfirmActionMenuParameters
        {
            public string Title, Message, ConfirmMessage, CancelMessage;
            public Il2CppSystem.Action<ConfirmActionMenu> OnConfirm, OnCancel;
            public bool CloseOnConfirm = true;
        }

        public TMP_Text title, message, confirmLabel, cancelLabel;
        private ConfirmActionMenuParameters _parameters;

        // The message as given; the button labels are localization keys.
        protected internal override void Open(object parameters)
        {
            _parameters = (ConfirmActionMenuParameters)parameters;
            title.text = _parameters.Title;
            title.gameObject.SetActive(!string.IsNullOrEmpty(_parameters.Title));
            message.text = _parameters.Message;
            confirmLabel.text = LocalizationManager.Localize(_parameters.ConfirmMessage);
            cancelLabel.text = LocalizationManager.Localize(_parameters.CancelMessage);
        }

        // The buttons' persistent listeners.
        internal void Confirm()
        {
            _parameters.OnConfirm?.Invoke(this);
            if (_parameters.CloseOnConfirm) Close();
        }

        internal void Cancel()
        {
            _parameters.OnCancel?.Invoke(this);
            Close();
        }
    }

    // Red, green and blue sliders (0..1) pick a colour, reported through onColorChange.
    public class ColorPickerController : MonoBehaviour
    {
        public Il2CppSystem.Action<Color> onColorChange;
        public Slider red, green, blue;
        public Image preview;

        public void SelectColor(Color color)
        {
            red.SetValueWithoutNotify(color.r);
            green.SetValueWithoutNotify(color.g);
            blue.SetValueWithoutNotify(color.b);
            preview.color = new Color(color.r, color.g, color.b, 1f);
        }

        // The sliders' persistent listener.
        internal void SliderChanged(float _)
        {
            var color = new Color(red.value, green.value, blue.value, 1f);
            preview.color = color;
            onColorChange?.Invoke(color);
        }
    }

    // Game components the plug-in strips from its clones by class name; their own work is not modelled.
    public class IconTextPairComponent : MonoBehaviour { }
    public class IncreaseDecreasePanel : MonoBehaviour { }
    public class EventSystemNotifier : MonoBehaviour { }
    public class EventSystemNotifierTarget : MonoBehaviour { }
    public class ColorPickerTabPage : MonoBehaviour { }
    public class ItemHighlightBehaviour : MonoBehaviour { }
    public class MouseSelect : MonoBehaviour { }
    public class SubSelectableGroup : MonoBehaviour { }
    public class SubSelectable : MonoBehaviour { }
    public class InputFieldHelper : MonoBehaviour { }
    public class RebindAction : MonoBehaviour { }
}
