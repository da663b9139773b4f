// Stand-in for the game's assets and start-up: the settings menu, confirm dialog and other menu prefabs, the
// world-setup prefabs and their templates, the title font, and the one entry the host calls to set the game up.
using SandSailorStudio.Game;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using SandSailorStudio.WorldGen;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SSSGame
{
    public static class GameSetup
    {
        internal static readonly string[] SimpleMenus =
            { "PauseMenu", "PlayerMenu", "MapMenu", "TutorialMenu", "JournalMenu", "IssuesMenu", "DeedsMenu", "BuildMenu", "InventoryMenu" };

        // The game as it stands on its main menu: its language, assets, menu manager, input and event system.
        public static void Start(Language language = Language.english)
        {
            var localization = new GameObject("LocalizationManager").AddComponent<LocalizationManager>();
            localization.SystemLanguage = language;
            LocalizationManager.Instance = localization;
            GameState<GameState_Play>.IsActive = false;

            // A font asset carrying only a name: this stub's text measuring never reads the font,
            // so titles set in it measure exactly like text in any other font, unlike TextMeshPro,
            // whose widths come from the font's glyph metrics.
            Prefabs.TitleFont = new TMP_FontAsset { name = "Njord Regular SDF" };
            Prefabs.WorldSetup();
            var menus = new GameObject("MenuManager").AddComponent<MenuManager>();
            MenuManager.Instance = menus;
            menus.prefabs.Add(Prefabs.SettingsMenu());
            menus.prefabs.Add(Prefabs.ConfirmMenu());
            foreach (var name in SimpleMenus) menus.prefabs.Add(Prefabs.SimpleMenu(name));

            var input = new GameObject("InputBindings").AddComponent<InputBindings>();
            input.shortcuts = new GameObject("MenuShortcutsManager").AddComponent<MenuShortcutsManager>();
            input.mainMenu = new GameObject("MainMenu").AddComponent<MainMenu>();
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            input.module = events.AddComponent<CustomInputModule>();
        }

        public static SettingsMenu OpenSettings()
            => (SettingsMenu)MenuManager.Instance.OpenMenuPrefab(MenuManager.Instance.GetPrefab<SettingsMenu>());

        // A world loads: the play state is on, and the local player's character stands in it.
        public static Character EnterWorld()
        {
            GameState<GameState_Play>.IsActive = true;
            var player = new GameObject("Player").AddComponent<Character>();
            player.isPlayer = true;
            player.localAuthorityMask = 1;
            return player;
        }

        public static void LeaveWorld()
        {
            GameState<GameState_Play>.IsActive = false;
            foreach (var character in Object.FindObjectsOfType<Character>()) Object.Destroy(character.gameObject);
        }
    }

    internal static class Prefabs
    {
        private static readonly Color Navy = new(0.08f, 0.11f, 0.15f, 0.96f), Light = new(0.86f, 0.85f, 0.8f),
            Gold = new(0.93f, 0.78f, 0.45f), Dim = new(0.25f, 0.28f, 0.31f);

        internal static TMP_FontAsset TitleFont;

        internal static SettingsMenu SettingsMenu()
        {
            var root = MenuRoot("SettingsMenu");
            Add<Canvas>(root).sortingOrder = 10;
            var menu = Add<SettingsMenu>(root);
            var panel = At("Panel", root, 0.5f, 0.5f, 0, 0, 1400, 900);
            Img(panel, Navy);
            var tabs = At("Tabs", panel, 0.5f, 1, 0, -50, 420, 80);
            menu.MainTabGroup = Add<TabGroupControls>(tabs);
            var tabLayout = Add<HorizontalLayoutGroup>(tabs);
            tabLayout.spacing = 10;
            tabLayout.childAlignment = TextAnchor.MiddleCenter;
            tabLayout.childControlWidth = tabLayout.childControlHeight = false;
            tabLayout.childForceExpandWidth = tabLayout.childForceExpandHeight = false;

            // One row of shared buttons at the panel's foot, centred on their anchoredPosition.x.
            var discard = Btn("ButtonDiscard", panel, 0.5f, 0, -300, 50, 220, 56, "common.discard");
            var reset = Btn("ButtonReset", panel, 0.5f, 0, 0, 50, 220, 56, "common.reset");
            Img(At("Glyph", reset.transform, 0, 0.5f, 26, 0, 28, 28), Light);
            var apply = Btn("ButtonApply", panel, 0.5f, 0, 300, 50, 220, 56, "common.apply");
            Img(At("Glyph", apply.transform, 0, 0.5f, 26, 0, 28, 28), Light);

            var seed = At("SeedPanel", panel, 1, 1, -220, -50, 380, 60);
            menu.seedPanel = seed.gameObject;
            SeedField(Fill("SeedInputField", seed));

            var tooltips = Fill("TooltipsGroup", root);
            ColorPicker(tooltips);
            var details = At("TabDetails", tooltips, 0.5f, 1, 0, -200, 520, 90);
            Img(details, Navy);
            var detailsText = Text(Fill("Text", details, 16, 8, 16, 8), "", 22);
            details.gameObject.SetActive(false);

            string[] names = { "Gameplay", "Video", "Audio", "Controls" };
            for (var i = 0; i < names.Length; i++)
            {
                var page = Fill(names[i] + "Page", panel, 40, 120, 40, 110);
                var tabPage = i == 0 ? Add<GameplaySettingsTabPage>(page) : Add<SettingsTabPage>(page);
                tabPage.applyButton = apply;
                tabPage.discardButton = discard;
                tabPage.resetButton = reset;
                var title = Text(Node("PageSubTitle", page, new(0, 1), new(0, 1), new(0, 1), Vector2.zero, new(600, 44)),
                    null, 34, TextAlignmentOptions.Left, "settings." + names[i].ToLowerInvariant());
                title.font = TitleFont;
                if (names[i] == "Video") VideoRows(page);
                if (names[i] == "Controls") ControlsRows(page);
                Tab(tabs, menu.MainTabGroup, tabPage, i, names[i], detailsText);
            }

            return menu;
        }

        // A tab button: its icon, the icon and frame it shows while selected, and its tooltip.
        private static void Tab(RectTransform strip, TabGroupControls group, TabPage page, int order, string name, TMP_Text details)
        {
            var rt = At(name + "Tab", strip, 0.5f, 0.5f, 0, 0, 90, 80);
            Img(rt, Dim);
            var tab = Add<TabButton>(rt);
            tab.group = group;
            tab.page = page;
            tab.order = order;
            var tooltip = Add<TabButtonTooltip>(rt);
            tooltip.detailsKey = "settings." + name.ToLowerInvariant();
            tooltip.details = details;
            Img(At("Icon_Shadow", rt, 0.5f, 0.5f, 2, -2, 48, 48), new Color(0, 0, 0, 0.5f));
            var icon = At("Icon", rt, 0.5f, 0.5f, 0, 0, 48, 48);
            Img(icon, Light);
            var iconSelected = At("Icon_Selected", icon, 0.5f, 0.5f, 0, 0, 48, 48);
            Img(iconSelected, Gold);
            var frame = Fill("Frame_Selected", rt);
            Img(frame, Gold);
            tab.iconSelected = iconSelected.gameObject;
            tab.frameSelected = frame.gameObject;
            tab.Show(false);
            group.buttons.Add(tab);
        }

        private static void VideoRows(RectTransform page)
        {
            var row = Row("ResolutionPanel DropDown", ScrollView("Rect", page, 90, "ViewPort", "LayoutGroup"), 0, 60);
            var dropdown = Add<TMP_Dropdown>(row);
            Label(row, "settings.resolution");
            var box = At("Dropdown", row, 1, 0.5f, -170, 0, 300, 44);
            dropdown.targetGraphic = Img(Fill("Background", box), Dim);
            Img(Fill("Highlight", box), Gold);
            dropdown.captionText = Text(Fill("Label", box, 12, 0, 12, 0), "", 24);

            // The list's template: one item row, cloned per option when the list opens.
            var template = Node("Template", box, new(0, 0), new(1, 0), new(0.5f, 1), new(0, -2), new(0, 180));
            Img(template, Navy);
            var item = Row("Item", Fill("Content", Fill("Viewport", template)), 0, 40);
            Add<Toggle>(item).targetGraphic = Img(Fill("Item Background", item), Dim);
            Img(At("Item Checkmark", item, 0, 0.5f, 20, 0, 20, 20), Gold);
            Text(Fill("Item Label", item, 40, 0, 8, 0), "", 22);
            dropdown.template = template;
            template.gameObject.SetActive(false);
            foreach (var size in new[] { "1920 x 1080", "1600 x 900", "1280 x 720" })
                dropdown.options.Add(new TMP_Dropdown.OptionData(size));
            dropdown.RefreshShownValue();
        }

        private static void ControlsRows(RectTransform page)
        {
            var group = Node("LayoutGroup", page, new(0, 1), new(1, 1), new(0.5f, 1), new(0, -90), new(0, 128));
            Stack(group);

            // A row of stepped values: the value and its arrows anchored at the row's right-middle, pips below.
            var invert = Row("InvertLookX", group, 0, 60);
            Add<IncreaseDecreasePanel>(invert);
            Label(invert, "settings.invert_look_x");
            Text(At("Amount", invert, 1, 0.5f, -150, 0, 160, 40), "Off", 26, TextAlignmentOptions.Center);
            Btn("Increase", invert, 1, 0.5f, -40, 0, 40, 40, null, ">");
            Btn("Decrease", invert, 1, 0.5f, -260, 0, 40, 40, null, "<");
            var pips = At("PositionsHolder", invert, 1, 0.5f, -150, -24, 160, 6);
            Add<HorizontalLayoutGroup>(pips).spacing = 4;
            Img(At("item", pips, 0, 0.5f, 20, 0, 40, 6), Dim);

            var camera = Row("Camera sensitivity", group, 68, 60);
            Add<EventSystemNotifier>(camera);
            Label(camera, "settings.camera_sensitivity");
            var slider = Slide("Slider", camera, 1, 0.5f, -190, 0, 260, 20);
            Add<EventSystemNotifierTarget>(slider);
            slider.value = 0.5f;
            Text(At("ValueLabel", camera, 1, 0.5f, -30, 0, 60, 40), "50", 26, TextAlignmentOptions.Center);

            var list = ScrollView("KBM_Rebinds", Fill("Keyboard & Gamepad", page, 0, 0, 0, 250), 0, "ViewPort", "KeyboardButtonListContent");
            var key = Row("RebindKey", list, 0, 50);
            Add<Button>(key).targetGraphic = Img(key, Dim);
            Add<RebindAction>(key);
            var inner = Fill("Button", key);
            Label(inner, "controls.jump").name = "Action Name";
            Text(At("Key", inner, 1, 0.5f, -110, 0, 200, 40), "Space", 24, TextAlignmentOptions.Center);
        }

        private static void SeedField(RectTransform rt)
        {
            var field = Add<TMP_InputField>(rt);
            field.targetGraphic = Img(rt, Dim);
            var area = Fill("Text Area", rt, 10, 6, 10, 6);
            Add<RectMask2D>(area);
            field.textViewport = area;
            var placeholder = Text(Fill("Placeholder", area), null, 24, TextAlignmentOptions.Left, "settings.seed");
            placeholder.color = Dim;
            field.placeholder = placeholder;
            field.textComponent = Text(Fill("Text", area), "", 24);
            Add<InputFieldHelper>(rt);
        }

        // The colour picker page: red, green and blue sliders, a preview, the hex field's div and a close button.
        private static void ColorPicker(Transform tooltips)
        {
            var page = At("ColorPickerPage", tooltips, 0.5f, 0.5f, 0, 0, 420, 380);
            Img(page, Navy);
            foreach (var type in new[] { typeof(ColorPickerTabPage), typeof(ItemHighlightBehaviour), typeof(MouseSelect),
                         typeof(EventSystemNotifier), typeof(SubSelectableGroup), typeof(SubSelectable) })
                page.gameObject.AddComponent(type);
            var area = Fill("ColorPickerController", page, 20, 20, 20, 60);
            var controller = Add<ColorPickerController>(area);
            controller.red = ColorSlider("Red", area, 0, controller);
            controller.green = ColorSlider("Green", area, 50, controller);
            controller.blue = ColorSlider("Blue", area, 100, controller);
            controller.preview = Img(At("Preview", area, 0.5f, 1, 0, -190, 120, 50), Color.white);
            var input = At("InputFieldDiv", area, 0.5f, 0, 0, 30, 240, 44);
            Img(input, Dim);
            Add<InputFieldHelper>(input);
            Text(Fill("Text", input, 8, 0, 8, 0), "#FFFFFF", 24, TextAlignmentOptions.Center);
            Btn("ButtonClose", page, 1, 1, -30, -30, 40, 40, null, "X");
            page.gameObject.SetActive(false);
        }

        private static Slider ColorSlider(string name, RectTransform parent, float y, ColorPickerController controller)
        {
            var slider = Slide(name, parent, 0.5f, 1, 0, -20 - y, 300, 24);
            Add<EventSystemNotifierTarget>(slider);
            Add<MouseSelect>(slider);
            slider.value = 1;
            slider.onValueChanged.AddPersistentListener(new UnityAction<float>(controller.SliderChanged));
            return slider;
        }

        internal static ConfirmActionMenu ConfirmMenu()
        {
            var root = MenuRoot("ConfirmActionMenu");
            Add<Canvas>(root).sortingOrder = 20;
            var menu = Add<ConfirmActionMenu>(root);
            var panel = At("Panel", root, 0.5f, 0.5f, 0, 0, 700, 340);
            Img(panel, Navy);
            menu.title = Text(Row("Title", panel, 20, 50), "", 32, TextAlignmentOptions.Center);
            menu.title.font = TitleFont;
            menu.message = Text(Fill("Message", panel, 30, 110, 30, 80), "", 26, TextAlignmentOptions.Center);
            var confirm = Btn("ButtonConfirm", panel, 0.5f, 0, -160, 55, 240, 56, null, "");
            var cancel = Btn("ButtonCancel", panel, 0.5f, 0, 160, 55, 240, 56, null, "");
            menu.confirmLabel = confirm.GetComponentInChildren<TMP_Text>(true);
            menu.cancelLabel = cancel.GetComponentInChildren<TMP_Text>(true);
            confirm.onClick.AddPersistentListener(new UnityAction(menu.Confirm));
            cancel.onClick.AddPersistentListener(new UnityAction(menu.Cancel));
            return menu;
        }

        // A menu the stand-in shows by its name only (pause, inventory, map...).
        internal static Menu SimpleMenu(string name)
        {
            var root = MenuRoot(name);
            Add<Canvas>(root).sortingOrder = 15;
            Img(At("Panel", root, 0.5f, 0.5f, 0, 0, 800, 500), Navy);
            Text(At("Title", root, 0.5f, 0.5f, 0, 0, 800, 80), name, 40, TextAlignmentOptions.Center);
            return Add<Menu>(root);
        }

        // The world-setup prefabs: the range row (held by a CustomizationRangeTemplate), the deed panel (held by a
        // DeedCustomizationSelector), and the world-setup menu with its section tab button and category header.
        internal static void WorldSetup()
        {
            var row = Asset("WorldCustomizationSelectorPanel", 800, 70);
            Label(row, "worldsetup.terrain");
            var frame = At("IconFrame", At("Horizontal Increase_Decrease Panel", row, 1, 0.5f, -200, 0, 360, 60), 0, 0.5f, 30, 0, 56, 56);
            Img(frame, Gold);
            Add<CanvasGroup>(frame);
            var mask = Fill("IconMask", frame, 4, 4, 4, 4);
            Img(mask, Color.white);
            Add<Mask>(mask);
            Img(Fill("Icon", mask), Light);
            new CustomizationRangeTemplate { name = "WorldSize", uiPanelPrefab = row.gameObject };

            var deeds = Asset("DeedCustomizationSelectorPanel", 900, 600);
            var panel = Add<DeedCustomizationSelectorPanel>(deeds);
            var card = At("DeedWindowVariant1", Fill("Content", Fill("Viewport", Fill("Scroll", deeds))), 0, 1, 140, -70, 260, 120);
            Img(card, Dim);
            Img(Fill("Highlight", card), new Color(1f, 0.85f, 0.5f, 0.35f));
            Img(Fill("Frame2", card), Gold);
            Text(Fill("Text (TMP)", card, 12, 8, 12, 8), "Deed", 24);
            new DeedCustomizationSelector { name = "Deeds", panelPrefab = panel };

            var setup = Asset("WorldSetupMenu", 1920, 1080);
            var sections = Row("Sections", setup, 40, 64);
            var section = At("SectionTabButton", sections, 0, 0.5f, 130, 0, 240, 64);
            Img(section, Dim);
            Add<TabButton>(section).group = Add<TabGroup>(sections);
            Add<IconTextPairComponent>(section);
            Img(Fill("Frame", section), Gold);
            Img(Fill("Background", section, 2, 2, 2, 2), Navy);
            Text(Fill("Text (TMP)", section, 12, 6, 12, 6), null, 26, TextAlignmentOptions.Left, "worldsetup.world");
            var header = Row("CategoryHeader", Fill("Content", setup, 0, 0, 0, 120), 0, 50);
            Add<IconTextPairComponent>(header);
            var title = Text(Fill("TitleText", Fill("TitleDiv", header)), null, 30, TextAlignmentOptions.Left, "worldsetup.terrain");
            title.color = Gold;
            title.font = TitleFont;
            Add<ContentSizeFitter>(title);
            Add<LayoutElement>(title);
        }

        // A prefab asset root (not in the scene) of the given size.
        private static RectTransform Asset(string name, float width, float height)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            GameObject.MarkAsPrefab(rt.gameObject);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        // A menu prefab: a root the size of the 1920x1080 screen, placed so world space is screen pixels.
        private static RectTransform MenuRoot(string name)
        {
            var rt = Asset(name, 1920, 1080);
            rt.localPosition = new Vector3(960, 540, 0);
            return rt;
        }

        private static RectTransform Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        // Anchored at one point (ax, ay) of the parent, centred at (x, y) from it.
        private static RectTransform At(string name, Transform parent, float ax, float ay, float x, float y, float width, float height)
            => Node(name, parent, new(ax, ay), new(ax, ay), new(0.5f, 0.5f), new(x, y), new(width, height));

        // Stretched over the parent, inset by left, bottom, right and top.
        private static RectTransform Fill(string name, Transform parent, float left = 0, float bottom = 0, float right = 0, float top = 0)
            => Node(name, parent, Vector2.zero, Vector2.one, new(0.5f, 0.5f), new((left - right) / 2, (bottom - top) / 2), new(-left - right, -bottom - top));

        // A full-width row, its top edge y below the parent's top.
        private static RectTransform Row(string name, Transform parent, float y, float height)
        {
            var rt = Node(name, parent, new(0, 1), new(1, 1), new(0.5f, 1), new(0, -y), new(0, height));
            Add<LayoutElement>(rt).preferredHeight = height;
            return rt;
        }

        // Rows stacked top down at their preferred heights, across the full width.
        private static void Stack(RectTransform rt)
        {
            var layout = Add<VerticalLayoutGroup>(rt);
            layout.spacing = 8;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
        }

        // A scroll view below the page title: viewport/content holds the rows, with a vertical scrollbar at the right.
        private static RectTransform ScrollView(string name, Transform parent, float top, string viewport, string content)
        {
            var rt = Fill(name, parent, 0, 0, 0, top);
            var scroll = Add<ScrollRect>(rt);
            var view = Fill(viewport, rt, 0, 0, 28, 0);
            Add<RectMask2D>(view);
            var list = Node(content, view, new(0, 1), new(1, 1), new(0.5f, 1), Vector2.zero, Vector2.zero);
            Stack(list);
            Add<ContentSizeFitter>(list).verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var bar = Node("Scrollbar", rt, new(1, 0), new(1, 1), new(1, 0.5f), Vector2.zero, new(20, 0));
            var scrollbar = Add<Scrollbar>(bar);
            scrollbar.targetGraphic = Img(bar, Dim);
            scroll.content = list;
            scroll.viewport = view;
            scroll.verticalScrollbar = scrollbar;
            scroll.horizontal = false;
            scroll.vertical = true;
            return list;
        }

        private static Slider Slide(string name, Transform parent, float ax, float ay, float x, float y, float width, float height)
        {
            var rt = At(name, parent, ax, ay, x, y, width, height);
            var slider = Add<Slider>(rt);
            Img(Fill("Background", rt), Dim);
            slider.targetGraphic = Img(At("Handle", rt, 0.5f, 0.5f, 0, 0, 16, height + 8), Light);
            slider.minValue = 0;
            slider.maxValue = 1;
            return slider;
        }

        private static Button Btn(string name, Transform parent, float ax, float ay, float x, float y, float width, float height, string key, string text = null)
        {
            var rt = At(name, parent, ax, ay, x, y, width, height);
            var button = Add<Button>(rt);
            button.targetGraphic = Img(rt, Dim);
            var label = Text(Fill("Text", rt, 8, 0, 8, 0), text, 24, TextAlignmentOptions.Center, key);
            // These auto-size bounds are stored but not applied by this stub's measuring, so the
            // label's preferred size is always taken at the 24 that Text set, however long the
            // text, where TextMeshPro would shrink it toward 14 to fit the button.
            label.enableAutoSizing = true;
            label.fontSizeMin = 14;
            label.fontSizeMax = 24;
            return button;
        }

        // A row's name, at its left.
        private static TMP_Text Label(RectTransform row, string key)
        {
            var label = Text(Node("NameLabel", row, new(0, 0.5f), new(0, 0.5f), new(0, 0.5f), new(10, 0), new(500, 40)), null, 28, TextAlignmentOptions.Left, key);
            label.enableAutoSizing = true;
            label.fontSizeMin = 18;
            label.fontSizeMax = 28;
            return label;
        }

        private static TMP_Text Text(RectTransform rt, string text, float size, TextAlignmentOptions alignment = TextAlignmentOptions.Left, string key = null)
        {
            var label = Add<TextMeshProUGUI>(rt);
            label.text = key == null ? text : LocalizationManager.Localize(key);
            label.fontSize = size;
            label.color = Light;
            label.alignment = alignment;
            if (key != null) Add<LocalizedText>(rt).key = key;
            return label;
        }

        private static Image Img(RectTransform rt, Color color)
        {
            var image = Add<Image>(rt);
            image.color = color;
            return image;
        }

        private static T Add<T>(Component c) where T : Component => c.gameObject.AddComponent<T>();
    }
}
