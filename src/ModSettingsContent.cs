/*
 * Builds a mod-settings tab inside the game's settings menu by cloning the menu's own pages, rows,
 * buttons, color picker and tooltip into hidden templates. The tab's scroll area then holds either
 * a grid of mod plates or one mod's setting rows. Build runs once, Enter opens the tab, and
 * ShowList and ShowPage switch views through SetView and ClearContent. Tick runs every frame for
 * focus, keyboard navigation, the search shortcut, tooltips and deferred button disabling. Every
 * edit is staged on the shared ModPage and ends in RefreshPage; only ApplyPage and the reload
 * plate touch config files. Focus moves are queued in fields and carried out by TickFocus on the
 * next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AskaConfigForge.Core;
using AskaShared.Game;
using AskaShared.UI;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Game;
using SandSailorStudio.UI;
using SandSailorStudio.WorldGen;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace AskaConfigForge;

// The Config Forge tab's content and behavior, built as a clone of the settings menu's own pages.
internal sealed partial class ModSettingsContent
{
    /// <summary>
    /// Sentinel held by _view on the plate list; on a page _view holds a plate index, and indices
    /// start at 0, so a lookup of -1 in PlateButtons finds nothing.
    /// </summary>
    private const int ListView = -1;

    // Choice lists up to this many values show a pip per value.
    private const int MaxPips = 10;

    /// <summary>
    /// CanvasGroup alpha that SetUsable gives the Apply and Reset buttons while they cannot be
    /// used.
    /// </summary>
    private const float DisabledAlpha = 0.5f;
    /// <summary>
    /// Cap handed to ApplyNote.Fit: the changes it returns get an invalid-value line each, and the
    /// remaining names are joined into one apply-failed line.
    /// </summary>
    private const int MostNoteLines = 6;

    /// <summary>
    /// Height of the row that holds the advanced toggle; the button inside it is
    /// AdvancedButtonHeight tall.
    /// </summary>
    private const float AdvancedButtonRowHeight = 56f;
    private const float AdvancedButtonHeight = 36f;
    /// <summary>
    /// Added on both sides of the advanced button's text and kept on both sides of the content:
    /// with text 300 wide in content 900 wide, the button is min(340, 860) = 340.
    /// </summary>
    private const float AdvancedButtonPadding = 20f;
    private const float WarningNotePadding = 16f;
    private const float WarningNoteSideMargin = 40f;
    private const float ButtonGap = 10f;

    /// <summary>
    /// Also the height of a color row's text field and the side of its square swatch.
    /// </summary>
    private const float KeycapHeight = 28f;
    /// <summary>
    /// Added to each side of a keycap's label width, so a label 20 wide gives a keycap 36 wide.
    /// </summary>
    private const float KeycapPadding = 8f;
    private const float KeycapGap = 6f;
    /// <summary>
    /// LayoutElement minimum, so a one-character keycap is never narrower than it is tall.
    /// </summary>
    private const float KeycapMinWidth = 28f;
    private const float SliderValueWidth = 64f;

    /// <summary>
    /// Height given to every text field placed by PlaceCell, PlaceField and PlaceOver, and to the
    /// search field.
    /// </summary>
    private const float FieldHeight = 28f;
    private const float FieldTextInset = 6f;

    private const float SwatchGap = 8f;
    /// <summary>
    /// Space between a vector row's cells; the cells share what is left of the arrows' span.
    /// </summary>
    private const float ComponentGap = 10f;
    /// <summary>
    /// Each vector cell begins with a component letter this wide, and its field takes the rest of
    /// the cell.
    /// </summary>
    private const float ComponentLabelWidth = 26f;
    private const float SwatchInset = 2f;
    private const float ResetLabelPadding = 16f;
    private const float SearchFieldWidth = 320f;

    /// <summary>
    /// The plate grid is a fixed three-column grid; FillPlates derives the cell width from the
    /// viewport.
    /// </summary>
    private const int Columns = 3;
    private const float PlateHeight = 104f;
    /// <summary>
    /// Horizontal gap between plates; AddSwatch reuses it as the distance from a row's right edge
    /// to the swatch's center.
    /// </summary>
    private const float PlateGap = 14f;

    // The plate grid keeps this margin inside the viewport on each side.
    private const float ViewportMargin = 20f;

    /// <summary>
    /// The plate name is drawn at 1.25 times the template text size, while the subtitle auto-sizes
    /// between that template size and 0.6 of it.
    /// </summary>
    private const float NameSizeScale = 1.25f;
    private const float SubtitleMinScale = 0.6f;

    /// <summary>
    /// Plate text starts here, clear of the medallion, which sits 12 from the plate's left edge and
    /// is 84 wide, ending at 96.
    /// </summary>
    private const float TextLeft = 104f;
    private const float MedallionSize = 84f;
    /// <summary>
    /// The disc inside a medallion is 0.78 of 84, about 65.5 units across.
    /// </summary>
    private const float DiscFraction = 0.78f;
    private const float UnsupportedMedallionAlpha = 0.6f;

    /// <summary>
    /// Margin passed to ScrollFollow.Offset so a focused row stops this far from the viewport's
    /// edge.
    /// </summary>
    private const float FocusScrollMargin = 24f;
    /// <summary>
    /// Scaled by the row's lossy scale, so the pad-mode tooltip anchor stays at the same visual
    /// indent under any canvas scale.
    /// </summary>
    private const float FocusTooltipIndent = 40f;

    private static readonly Color WarningNoteColor = new Color(1f, 0.78431374f, 0.39215687f);
    private static readonly Color ErrorNoteColor = new Color(1f, 0.41960785f, 0.41960785f);
    private static readonly Color PlainFieldFill = new Color(0f, 0f, 0f, 0.35f);
    private static readonly Color PlateFill = new Color(0.08f, 0.07f, 0.06f, 1f);
    private static readonly Color GlowHidden = new Color(1f, 1f, 1f, 0f);
    private static readonly Color SubtitleColor = new Color(0.62f, 0.69f, 0.66f);
    private static readonly Color DiscColor = new Color(0.16f, 0.24f, 0.24f, 1f);
    private static readonly Color InitialsColor = new Color(0.85f, 0.88f, 0.87f);
    /// <summary>
    /// The Unsupported colors dim plates that cannot open, along with their text, disc and
    /// medallion frame.
    /// </summary>
    private static readonly Color UnsupportedFrameColor = new Color(0.4f, 0.4f, 0.4f);
    private static readonly Color UnsupportedNameColor = new Color(0.54901963f, 0.54901963f, 0.54901963f);
    private static readonly Color UnsupportedSubtitleColor = new Color(0.47058824f, 0.47058824f, 0.47058824f);
    private static readonly Color UnsupportedDiscColor = new Color(0.16862746f, 0.16862746f, 0.16862746f, 1f);

    /// <summary>
    /// The tab's root area: IsActive reads its hierarchy state, and the picker, tooltip, page and
    /// action buttons are built under it.
    /// </summary>
    private RectTransform _area;
    /// <summary>
    /// Sorting order handed to the confirm dialog so it draws above the menu.
    /// </summary>
    private int _aboveSortingOrder;
    private TMP_Text _pageTitle;
    private ScrollRect _scroll;
    /// <summary>
    /// The scroll area's bottom offset captured after the note pushed it; FitScrollArea restores it
    /// before extending the list view.
    /// </summary>
    private Vector2 _scrollBottom;
    /// <summary>
    /// Distance from the scroll area's bottom to the Apply button's bottom, measured once the first
    /// time the list shows and cached.
    /// </summary>
    private float? _listDrop;
    private RectTransform _content;
    private GameObject _headerTemplate;
    /// <summary>
    /// The header title's color, reused as the accent for staged values, focus frames, lit pips,
    /// restart markers and plate names.
    /// </summary>
    private Color _nameColor;

    // The game's own tab handles, for telling the game's tabs from the Config Forge tab.
    private HashSet<string> _ownTabs;

    private GameObject _plateTemplate;
    private GameObject _medallionTemplate;
    private GameObject _rowTemplate;
    private GameObject _keyRowTemplate;
    private GameObject _sliderRowTemplate;
    private Color _sliderValueColor;
    private GameObject _flagsRowTemplate;

    /// <summary>
    /// AttachField tries these in order and nulls an entry whose clone throws, so later rows go
    /// straight to the next template.
    /// </summary>
    private readonly GameObject[] FieldTemplates = new GameObject[2]; // 0: seed field clone; 1: plain field

    /// <summary>
    /// Views in content order; RebuildRow puts a rebuilt view back at its old index, so section
    /// lists and _hoveredRow indices stay aligned.
    /// </summary>
    private readonly List<RowView> Rows = new List<RowView>();
    private readonly List<FlagsBox> _flagBoxes = new List<FlagsBox>();
    /// <summary>
    /// Index into Rows of the row under the tooltip, -1 for none; it is reset whenever rows may
    /// move under the cursor.
    /// </summary>
    private int _hoveredRow = -1;
    /// <summary>
    /// ListView or the index of the plate whose page is shown.
    /// </summary>
    private int _view = ListView;
    private readonly List<object> ContentListeners = new List<object>(); // survive page rebuilds
    private readonly List<object> ViewListeners = new List<object>();    // replaced with the view
    /// <summary>
    /// Tick clears this list once a later frame begins, so listeners of content destroyed this
    /// frame stay referenced until the frame ends.
    /// </summary>
    private readonly List<object> RetiredListeners = new List<object>(); // just replaced, kept for one frame

    // The page's sections, so the filter can show and hide their headers.
    private readonly List<SectionView> Sections = new List<SectionView>();
    /// <summary>
    /// Only plates that can open get a button here; PlateObjects holds every plate's object, both
    /// keyed by index into _catalog.Plates.
    /// </summary>
    private readonly Dictionary<int, Button> PlateButtons = new Dictionary<int, Button>();
    private readonly Dictionary<int, GameObject> PlateObjects = new Dictionary<int, GameObject>();
    /// <summary>
    /// The list search survives visits to pages; the page search is emptied each time a page is
    /// shown.
    /// </summary>
    private string _listSearch = "";
    private string _pageSearch = "";

    // The frame the search field's typing ended: keys of that frame still count as typing.
    private int _searchEndedFrame = -1;

    // The color picker: a clone of the game's color picker page, opened for one color row at a time.
    private RectTransform _picker;
    private ColorPickerController _pickerController;
    private RowView _pickerView;
    /// <summary>
    /// The last color the picker committed, with alpha fixed at 255, so PickerChanged can ignore
    /// reports within rounding of it.
    /// </summary>
    private Rgba _pickerShown;
    /// <summary>
    /// Row state taken by _page.Remember when the picker opened; ClosePicker restores it, while
    /// HidePicker keeps the picked value.
    /// </summary>
    private StagedState _pickerBefore;
    private TMP_Text _pickerHint;

    // Buttons made non-interactable on the next tick.
    private readonly HashSet<Button> _disableOnTick = new HashSet<Button>();
    private TMP_Text _advancedTitle;
    private RectTransform _advancedButton;
    /// <summary>
    /// Static, so after one failure every later page, in any instance, goes straight to the plain
    /// header.
    /// </summary>
    private static bool _advancedHeaderFailed;

    private KitTooltip _tooltip;
    private KitNote _note;
    private GameObject _allModsButton;
    private Button _applyButton;
    private Button _resetButton;
    /// <summary>
    /// Set by AddPageButtons: the reset button's cloned width and the widest it may grow before
    /// reaching the all-mods button's gap.
    /// </summary>
    private float _resetBaseWidth;
    private float _resetMaxWidth;

    private float _valueFontSize;
    private Color _keyTextColor;

    private Color _valueColor;
    private Color _pipColor;
    private GameObject _keycapTemplate;
    private Color _keycapBorderColor;
    private TMP_FontAsset _titleFont;

    private ModCatalog _catalog;
    private ModPage _page;
    /// <summary>
    /// True while the note shows an invalid-value message, so the next accepted commit or a reset
    /// clears it.
    /// </summary>
    private bool _invalidNoteShown;

    /// <summary>
    /// Frame in which views' listeners were last moved to RetiredListeners.
    /// </summary>
    private int _listenersRetiredFrame;

    /// <summary>
    /// The reload plate's button, or null while the page view is shown.
    /// </summary>
    private Button _reloadPlate;

    /// <summary>
    /// The "no match" line of the current view, shown only while a search is active and matches
    /// nothing.
    /// </summary>
    private GameObject _noMatchLine;
    private TMP_InputField _searchField;
    /// <summary>
    /// A selectable laid over the search field that keyboard navigation lands on; the field itself
    /// has navigation turned off.
    /// </summary>
    private Selectable _searchStop;
    private GameObject _searchStopFrame;
    /// <summary>
    /// Set by a submit on the search stop; TickFocus consumes it on the next tick by selecting the
    /// search field.
    /// </summary>
    private bool _typeSearchNext;
    /// <summary>
    /// Control to select once search typing lets go, consumed by TickFocus in pad mode.
    /// </summary>
    private Selectable _searchFocusNext;
    /// <summary>
    /// True when the advanced toggle was clicked while the current page search was active; cleared
    /// when the search empties or a page is shown.
    /// </summary>
    private bool _advancedClickedInSearch;
    private Button _advancedHeaderButton;
    /// <summary>
    /// Set when selectables were built or hidden; TickFocus then asks the menu to refresh its
    /// selectables and selects _focusNext.
    /// </summary>
    private bool _refreshMenu;
    private Selectable _focusNext;
    /// <summary>
    /// Native pointer of the selection last scrolled into view; comparing pointers means a new
    /// managed wrapper for the same object does not count as a change.
    /// </summary>
    private IntPtr _followed;
    /// <summary>
    /// The row stop or search stop selected on the previous focus tick, restored when the selection
    /// is lost.
    /// </summary>
    private Selectable _lastStop;

    /// <summary>
    /// Whether keyboard arrows are driving navigation, updated each tick by KeyNavigation.Next.
    /// </summary>
    private bool _keyNavigation;
    /// <summary>
    /// A row whose field should be selected for typing on the next tick, set by a pad submit.
    /// </summary>
    private RowView _typeNext;
    /// <summary>
    /// Frame of the previous key-navigation tick, compared with _mouseUsedFrame to see whether the
    /// mouse moved since.
    /// </summary>
    private int _keyTickFrame = -1;

    // The last frame with mouse movement or a mouse click.
    private static int _mouseUsedFrame = -1;

    /// <summary>
    /// False before Build, and while the area or any parent is inactive.
    /// </summary>
    internal bool IsActive => _area != null && _area.gameObject.activeInHierarchy;

    // True while the color picker is open.
    internal bool PickerOpen => _pickerView != null;

    // True while a mod page is shown rather than the plate list.
    internal bool OnModPage => _view != ListView;

    // True while the active view's search holds text.
    internal bool SearchHasText => Search.IsActive(OnModPage ? _pageSearch : _listSearch);

    // True while the search field takes the keys, including the frame its typing ended.
    internal bool TypingSearch => _searchField != null && (TextEntry.IsEditing(_searchField) || _searchEndedFrame == Time.frameCount);

    // Empties the search and refilters the view.
    internal void ClearSearch()
    {
        // Typing is cancelled before the text is cleared, so the edit session does not commit the
        // old text afterwards.
        var typing = TextEntry.IsEditing(_searchField);
        if (typing)
        {
            TextEntry.Cancel();
        }

        // The text is set silently and SearchChanged is called directly, so the filter runs
        // exactly once for the empty text.
        _searchField.SetTextWithoutNotify("");
        SearchChanged("");
        // Focus moves to the search stop when the field was being typed in or when the selected
        // object was hidden by the old filter; an empty selection is left as it is.
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (typing || (selected != null && !selected.activeInHierarchy))
        {
            FocusAfterSearch(_searchStop);
        }
    }

    // Ends typing in the search field and keeps its text as it was.
    internal void CancelSearchTyping()
    {
        // The text is read first and written back silently, so whatever cancelling does to the
        // field, the filter keeps what was typed and fires no change.
        var prior = _searchField.text;
        TextEntry.Cancel();
        _searchField.SetTextWithoutNotify(prior);
        FocusAfterSearch(_searchStop);
    }

    // The advanced group shows when the page expanded it, or while a search is active unless the
    // toggle was clicked during that search.
    private bool AdvancedShown => _page.AdvancedExpanded || (Search.IsActive(_pageSearch) && !_advancedClickedInSearch);

    // True while leaving the view would ask about staged changes first.
    internal bool LeaveWouldAsk => LeaveRule.AsksBeforeLeaving(OnModPage, _page?.StagedChanges.Count ?? 0);

    /// <summary>
    /// Handles a back press and returns true when the tab used it: an open picker closes first and
    /// the press stops there; on a page it leaves for the list.
    /// </summary>
    public bool Back()
    {
        if (_pickerView != null)
        {
            ClosePicker();
            return true;
        }

        // On the list view the back press belongs to the mods menu.
        if (_view == ListView)
        {
            return false;
        }

        LeavePageThen(ShowList);
        return true;
    }

    // A page with staged changes asks before leaving, with Apply applying them; a clean page goes.
    internal void LeavePageThen(Action next)
    {
        // Closing the picker first restores the picker row's earlier state, so the staged count
        // checked next does not include an unfinished pick.
        ClosePicker();
        if (!LeaveWouldAsk)
        {
            next();
            return;
        }

        // The tooltip is hidden and the hover forgotten, so neither shows over the dialog.
        _tooltip.Hide();
        _hoveredRow = -1;
        // The first callback applies and then leaves only if nothing is still staged; the second
        // runs next directly, without applying.
        KitConfirmDialog.Ask(
            KitStrings.ApplyChangesMessage,
            _aboveSortingOrder,
            () =>
            {
                ApplyPage();

                // A refused change keeps the page: it leaves only once nothing is staged.
                if (!LeaveWouldAsk)
                {
                    next();
                }
            },
            next,
            Plugin.Log);
    }

    public void Tick()
    {
        // Listeners retired in an earlier frame are no longer needed by anything still on screen.
        if (Time.frameCount > _listenersRetiredFrame)
        {
            RetiredListeners.Clear();
        }

        if (_disableOnTick.Count > 0)
        {
            // The set is copied and emptied before the loop, and destroyed buttons compare equal
            // to null in Unity and are skipped.
            var pending = _disableOnTick.ToArray();
            _disableOnTick.Clear();
            foreach (var button in pending)
            {
                if (button != null)
                {
                    button.interactable = false;
                }
            }
        }

        // Focus, keyboard navigation and queued selections are handled on both the list and a
        // page.
        if (IsActive)
        {
            TickFocus();
        }

        if (IsActive && SearchShortcutPressed())
        {
            StartSearchTyping();
        }

        // Flags boxes, tooltips, key clearing and the picker only exist on a mod page.
        if (!IsActive || _view == ListView)
        {
            return;
        }

        foreach (var flagsBox in _flagBoxes)
        {
            flagsBox.Tick();
        }

        UpdateTooltip();

        // A right click clears a hovered key binding.
        if (Input.GetMouseButtonDown(1) && _hoveredRow >= 0
            && Rows[_hoveredRow].Row.IsKeyCapture && Rows[_hoveredRow].Editable)
        {
            ClearKey(Rows[_hoveredRow]);
        }

        // Enter hides the picker without restoring, so the color picked so far stays staged,
        // unlike the close button or Back.
        if (_pickerView != null)
        {
            // Enter and the number pad's Enter close the picker.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                HidePicker();
            }
        }
    }

    // Stages the "None" key for a key row; a refusal is logged.
    private void ClearKey(RowView view)
    {
        // A row already showing "None" is left alone, so nothing is staged twice.
        if (_page.ValueOf(view.Row) == "None")
        {
            return;
        }

        if (!_page.Stage(view.Row, "None"))
        {
            Plugin.Log.LogWarning($"Clearing '{view.Row.Section}.{view.Row.Key}' was refused: None is not a value this setting accepts.");
        }

        // The page refreshes even after a refusal, redrawing the keycaps that the right click may
        // have disturbed.
        RefreshPage();
    }

    // Opening the tab: the plates over the mods. Nothing writes here.
    public int Enter()
    {
        // A fresh catalog each time the tab opens, so mods and config changes since the last visit
        // show.
        _catalog = new ModCatalog(Paths.PluginPath, ModDiscovery.Snapshot(), ModDiscovery.Problems);
        // Canvases are updated before FillPlates measures the viewport and scrollbar bounds.
        Canvas.ForceUpdateCanvases();
        UiParts.Label(_allModsButton.transform).text = ModStrings.Get("button.all_mods");
        UiParts.Label(_resetButton.transform).text = ModStrings.Get("button.reset_mod");

        // The placeholder is set only when it is a TextMeshPro text, and only when the search
        // field exists.
        var filterPlaceholder = _searchField?.placeholder?.TryCast<TMP_Text>();
        if (filterPlaceholder != null)
        {
            filterPlaceholder.text = ModStrings.Get("search.placeholder");
        }

        // Both are no-ops when the search field could not be built, since the stop is then null
        // too.
        _searchField?.gameObject.SetActive(true);
        _searchStop?.gameObject.SetActive(true);

        ShowList();
        // The caller receives how many mod plates the catalog holds.
        return _catalog.Plates.Count;
    }

    public void Hide()
    {
        // Closing the tab cancels a capture, drops unfinished typing, and closes the picker, flags
        // box and tooltip.
        KeyCapture.Cancel();

        // Nothing saves without Apply, and the tab opens fresh each time.
        TextEntry.Abandon();
        ClosePicker();
        FlagsBox.Close();
        _tooltip.Hide();
    }

    private void ShowList()
    {
        // Read before SetView overwrites _view, so the plate whose page was just left can take the
        // focus.
        var previousPlate = _view;
        SetView(ListView);

        _pageTitle.text = ModStrings.Get("list.title");
        // The header goes in before the grid, so it sits above the plates in the content's
        // vertical order.
        KitHeader.Add(_headerTemplate, _content, ModStrings.Get("header.installed_mods"));
        FillPlates(_catalog.Plates);

        // The list's search text comes back with the list.
        _searchField?.SetTextWithoutNotify(_listSearch);
        // ApplyPlateSearch also scrolls to the top and asks TickFocus to refresh the menu's
        // selectables.
        ApplyPlateSearch();

        // Coming back from a page, that plate takes the focus; otherwise the first shown plate or the search stop.
        Selectable first = PlateButtons.TryGetValue(previousPlate, out var plate) && plate.gameObject.activeSelf
            ? plate
            : FirstShownPlate() ?? _searchStop;
        FocusAfterViewChange(first);
    }

    // The first shown plate in index order, else the reload plate.
    private Selectable FirstShownPlate()
        => PlateButtons.OrderBy(p => p.Key).Select(p => p.Value).FirstOrDefault(b => b.gameObject.activeSelf) ?? Shown(_reloadPlate);

    // The selectable while it is shown, else null.
    private static Selectable Shown(Selectable selectable)
        => selectable != null && selectable.gameObject.activeInHierarchy ? selectable : null;

    // Opening a plate's page: the mod's settings. Nothing writes here.
    private void ShowPage(int plateIndex)
    {
        // SetView must come before _page is assigned because it sets _page to null.
        SetView(plateIndex);
        FitResetButton();
        _page = _catalog.Page(plateIndex);
        _pageTitle.text = _page.Name;
        // The page search starts empty and the advanced toggle's search click is forgotten, so the
        // advanced group shows as the page stored it.
        _pageSearch = "";
        _advancedClickedInSearch = false;

        _searchField?.SetTextWithoutNotify("");

        // AddPageRows builds the objects, RefreshPage fills in values and button states, and the
        // scroll resets to the top after both.
        AddPageRows();
        RefreshPage();
        ScrollToTop();

        FocusAfterViewChange(FirstPageStop());
        Plugin.Log.LogInfo($"Mod page shown: {_page.Name}, {_page.Sections.Count} sections, "
                           + $"{_page.AdvancedCount} advanced settings.");
    }

    // The page's sections in their order, then the advanced group under its own header.
    private void AddPageRows()
    {
        // BepInEx's own config page gets a warning box above its sections.
        if (_page.IsBepInEx)
        {
            AddPageNote(ModStrings.Get("page.bepinex_note"));
        }

        // Built before the sections so it sits at the top; ShowVisibleRows decides whether it
        // shows.
        _noMatchLine = AddCenteredLine("NoSettingsMatch", ModStrings.Get("search.no_settings"));
        foreach (var section in _page.Sections)
        {
            AddSection(section, advanced: false);
        }

        if (_page.HasAdvanced)
        {
            // When the header's button cannot be built, the advanced settings show expanded under a plain header.
            if (_advancedHeaderFailed || !TryAddAdvancedHeader())
            {
                if (!_page.AdvancedExpanded)
                {
                    _page.ToggleAdvanced();
                }

                _advancedTitle = KitHeader.Add(_headerTemplate, _content, AdvancedHeaderText());
            }

            // Advanced rows exist as objects only while shown, which is why ApplyPageSearch
            // rebuilds the page when AdvancedShown changes.
            if (AdvancedShown)
            {
                foreach (var section in _page.AdvancedSections)
                {
                    AddSection(section, advanced: true);
                }
            }
        }

        // Every row is forced, so each new row is set active or inactive by the filter even where
        // its default Shown of true already matches.
        ShowVisibleRows(Search.Page(_page, _pageSearch), new HashSet<RowView>(Rows));
    }

    private void AddSection(PageSection section, bool advanced)
    {
        // A section is identified by its advanced flag, its first row's config file and its name,
        // so each section needs at least one row.
        var view = new SectionView
        {
            Advanced = advanced,
            ConfigFileId = section.Rows[0].ConfigFileId,
            Name = section.Name
        };

        if (section.FileHeader != null)
        {
            // The file header box comes before the section header, so it sits above it in the
            // content.
            view.FileHeader = AddBoxedLine("FileHeader", RichText.Plain(section.FileHeader), KitFieldFrame.RestColor);
        }

        view.Header = ListItem(KitHeader.Add(_headerTemplate, _content, section.Title).transform).gameObject;
        // Each AddRow path ends by adding exactly one view, including the fallbacks of
        // TryAddSliderRow and TryAddFlagsRow, so the last entry is this row's.
        foreach (var row in section.Rows)
        {
            AddRow(row);
            view.Rows.Add(Rows[Rows.Count - 1]);
        }

        Sections.Add(view);
    }

    private static void ShowRow(RowView view, bool shown)
    {
        // The flag is set with the object, so filters and navigation can test Shown without
        // touching the hierarchy.
        view.Shown = shown;
        view.Rect.gameObject.SetActive(shown);
    }

    // A section's header shows while the filter leaves the section in the view.
    private void ShowHeaders(PageSearchResult result)
    {
        // The search result holds page sections rather than views, so each view is matched on
        // advanced flag, the first row's config file and the section name.
        var sections = result.Sections
            .Select(section => (advanced: false, section))
            .Concat(result.AdvancedSections.Select(section => (advanced: true, section)))
            .ToList();
        foreach (var view in Sections)
        {
            view.Header.SetActive(sections.Any(s => s.advanced == view.Advanced
                                                    && s.section.Rows[0].ConfigFileId == view.ConfigFileId
                                                    && s.section.Name == view.Name));
            // A file header shows while any shown section from the same file and group carries a
            // file header, whatever its name.
            view.FileHeader?.SetActive(sections.Any(s => s.advanced == view.Advanced
                                                        && s.section.Rows[0].ConfigFileId == view.ConfigFileId
                                                        && s.section.FileHeader != null));
        }
    }

    // Applies the filter's view to the rows: returns true when any row was shown, hidden or forced.
    private bool ShowVisibleRows(PageSearchResult result, ISet<RowView> force)
    {
        // A forced set counts as a change even when no row's shown state differs, since forced
        // rows are new objects.
        var changed = force.Count > 0;
        foreach (var view in Rows)
        {
            var shown = result.Shows(view.Row);
            var stale = force.Contains(view);
            // Forced rows are set even when unchanged, because a freshly built row starts active
            // regardless of the filter.
            if (stale || view.Shown != shown)
            {
                ShowRow(view, shown);
                changed = true;
            }
        }

        ShowHeaders(result);
        // The "no match" line needs an active search; an empty search hides it even if nothing
        // matched.
        _noMatchLine?.SetActive(Search.IsActive(_pageSearch) && !result.HasMatches);
        return changed;
    }

    // Rows whose editability changed with the staged values are rebuilt in place, then the filter is reapplied.
    private void ApplyVisibility()
    {
        var force = new HashSet<RowView>();
        // Only rows with a condition can change editability, so other rows are never rebuilt here.
        var changed = (from view in Rows where view.Row.HasCondition && _page.IsEditable(view.Row) != view.Editable select view).ToList();
        foreach (var view in changed)
        {
            force.Add(RebuildRow(view));
        }

        // With nothing shown, hidden or rebuilt, the menu keeps its selectables and the hover
        // stays.
        if (!ShowVisibleRows(Search.Page(_page, _pageSearch), force))
        {
            return;
        }

        _refreshMenu = true;

        // A hover's tooltip would follow rows now placed where the cursor is not.
        _hoveredRow = -1;
    }

    // The same row, built again in the editability the page now reports, in its own list position.
    private RowView RebuildRow(RowView old)
    {
        // A picker on the rebuilt row is hidden without restoring, since the row being rebuilt
        // keeps its staged value.
        if (ReferenceEquals(_pickerView, old))
        {
            HidePicker();
        }

        // Typing into the old row's fields is dropped; its objects are about to be destroyed.
        if (old.IsEditing)
        {
            TextEntry.Abandon();
        }

        // Compared by native pointer; when the rebuilt row held the focus, the fresh row's stop
        // takes it.
        var wasActive = _lastStop != null && old.Stop != null && _lastStop.Pointer == old.Stop.Pointer;
        // The old row's content and list positions are captured before it is destroyed.
        var sibling = old.Rect.GetSiblingIndex();
        var index = Rows.IndexOf(old);
        if (old.Flags != null)
        {
            // Its flags box leaves the ticked list, and any open flags box is closed.
            _flagBoxes.Remove(old.Flags);
            FlagsBox.Close();
        }

        // Destroy takes effect at the end of the frame, so the row is deactivated first to leave
        // the layout and navigation at once.
        old.Rect.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(old.Rect.gameObject);
        // AddRow appends to both Rows and the content, so the fresh view is moved into the old
        // one's list index and sibling position.
        AddRow(old.Row);
        var fresh = Rows[Rows.Count - 1];
        Rows.RemoveAt(Rows.Count - 1);
        Rows[index] = fresh;
        fresh.Rect.SetSiblingIndex(sibling);
        // Section views hold the same RowView objects, so their lists are updated too.
        foreach (var view in Sections)
        {
            var position = view.Rows.IndexOf(old);
            if (position >= 0)
            {
                view.Rows[position] = fresh;
            }
        }

        if (wasActive)
        {
            // _lastStop is cleared so TickFocus does not restore focus to the destroyed stop.
            _lastStop = null;
            FocusAfterViewChange(fresh.Stop);
        }

        return fresh;
    }

    // A centered button in its own row that shows or hides the advanced settings; false when it cannot be built.
    private bool TryAddAdvancedHeader()
    {
        GameObject row = null;
        try
        {
            // The header row is a fixed-height layout item holding a centered button, which is
            // sized later by ShowAdvancedHeaderText.
            var header = UiParts.NewRect("AdvancedHeader", _content);
            row = header.gameObject;
            row.AddComponent<LayoutElement>().preferredHeight = AdvancedButtonRowHeight;

            var button = UiParts.NewRect("Button", header);
            button.anchorMin = button.anchorMax = button.pivot = new Vector2(0.5f, 0.5f);
            button.gameObject.AddComponent<Image>().color = PlainFieldFill;
            var frame = KitFieldFrame.Add(button);
            // The title is cloned from the category header so it has its font, then stretched over
            // the button and colored like names.
            var title = UiParts.CloneInto(KitHeader.Title(_headerTemplate).transform, button).GetComponent<TMP_Text>();
            UiParts.StripAll(title.gameObject, "ContentSizeFitter", "LayoutElement");
            UiParts.Stretch(title.rectTransform);
            title.alignment = TextAlignmentOptions.Center;
            title.enableWordWrapping = false;
            title.raycastTarget = false;
            title.color = _nameColor;

            // The text shrinks to at most 60% of its size before it would overflow a button that
            // is capped to the content width.
            title.enableAutoSizing = true;
            title.fontSizeMax = title.fontSize;
            title.fontSizeMin = title.fontSize * 0.6f;

            var click = FocusButton(button.gameObject, frame, _nameColor);
            UiParts.Hook(click, ToggleAdvancedGroup, ViewListeners);
            _advancedHeaderButton = click;
            _advancedTitle = title;
            _advancedButton = button;
            // The fields are set before this call because it reads _advancedTitle and
            // _advancedButton.
            ShowAdvancedHeaderText();
            return true;
        }
        catch (Exception e)
        {
            // A partly built row is removed, and every field that might point into it is cleared
            // before the static failure flag is set.
            if (row != null)
            {
                row.SetActive(false);
                UnityEngine.Object.Destroy(row);
            }

            _advancedTitle = null;
            _advancedButton = null;
            _advancedHeaderButton = null;
            _advancedHeaderFailed = true;
            Plugin.Log.LogError($"The advanced settings header could not be built; advanced settings show "
                                + $"expanded under a plain header: {e}");
            return false;
        }
    }

    private void ShowAdvancedHeaderText()
    {
        var text = AdvancedHeaderText();
        _advancedTitle.text = text;
        // The plain fallback header takes only the text; it has no button to resize.
        if (_advancedButton == null)
        {
            return;
        }

        // The button fits its words at full size, bounded by the content width.
        _advancedTitle.fontSize = _advancedTitle.fontSizeMax;
        // Width is measured at full size: a 300-wide text needs 340, which is used unless the
        // content width minus 40 is smaller.
        var needed = _advancedTitle.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x
                     + AdvancedButtonPadding * 2;
        var width = Mathf.Min(needed, _content.rect.width - AdvancedButtonPadding * 2);
        _advancedButton.sizeDelta = new Vector2(width, AdvancedButtonHeight);
    }

    private string AdvancedHeaderText()
    {
        // The plain header has no toggle, so it shows only the count.
        if (_advancedHeaderFailed)
        {
            return ModStrings.Get("page.advanced_header", _page.AdvancedCount);
        }

        // When hidden, the text also reports how many staged changes are inside the hidden group,
        // if there are any.
        return AdvancedShown
            ? ModStrings.Get("page.advanced_hide", _page.AdvancedCount)
            : _page.HiddenChangeCount <= 0
                ? ModStrings.Get("page.advanced_show", _page.AdvancedCount)
                : ModStrings.Get("page.advanced_show_changed", _page.AdvancedCount, _page.HiddenChangeCount);
    }

    private void ToggleAdvancedGroup()
    {
        // Shown state is taken before the search-click flag changes, because that flag feeds
        // AdvancedShown.
        var wasShown = AdvancedShown;

        // A click during an active search sticks until the search clears or the page is left.
        _advancedClickedInSearch = Search.IsActive(_pageSearch);

        // The stored flag flips only when it agrees with what is shown: without a search,
        // collapsed and hidden, it turns on; with a search showing a collapsed group, only the
        // search-click flag hides it.
        if (_page.AdvancedExpanded == wasShown)
        {
            _page.ToggleAdvanced();
        }

        // The content keeps its scroll position across the rebuild.
        var scroll = _content.anchoredPosition;
        // A rebuild recreates every row, so the advanced group appears or vanishes in content
        // order.
        RebuildPageRows();
        _content.anchoredPosition = scroll;
        // Focus returns to the toggle, which is a new button after the rebuild.
        FocusAfterViewChange(_advancedHeaderButton);
    }

    private void RebuildPageRows()
    {
        // Clearing also retires listeners and resets the hover and focus fields; the layout is
        // then forced so the restored scroll offset applies to the new height.
        ClearContent();
        AddPageRows();
        RefreshPage();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
    }

    private void AddPageNote(string text)
    {
        AddBoxedLine("PageNote", text, WarningNoteColor);
    }

    // A display-only wrapped line in a framed box, padded by a row's height above and below.
    private GameObject AddBoxedLine(string name, string text, Color color)
    {
        // One value row's preferred height pads the box above and below.
        var rowHeight = _rowTemplate.GetComponent<LayoutElement>().preferredHeight;
        var box = UiParts.NewRect(name, _content);

        var boxLayout = box.gameObject.AddComponent<VerticalLayoutGroup>();
        boxLayout.padding = new RectOffset(
            Mathf.RoundToInt(WarningNoteSideMargin),
            Mathf.RoundToInt(WarningNoteSideMargin),
            Mathf.RoundToInt(rowHeight),
            Mathf.RoundToInt(rowHeight));
        // The outer group lays out the framed box; the inner one sizes the box around its padded
        // text.
        FitChildren(boxLayout);

        var body = UiParts.NewRect("Box", box);
        var fill = body.gameObject.AddComponent<Image>();
        fill.color = PlainFieldFill;
        fill.raycastTarget = false;

        var bodyLayout = body.gameObject.AddComponent<VerticalLayoutGroup>();
        var margin = Mathf.RoundToInt(WarningNotePadding);
        bodyLayout.padding = new RectOffset(margin, margin, margin, margin);
        FitChildren(bodyLayout);

        // The frame stays out of the layout and follows the box's own size.
        var frame = KitFieldFrame.Add(body);
        frame.color = color;
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        // The note's label at no less than the row names' size.
        var displayText = UiParts.Child(_rowTemplate.transform, "NameLabel").GetComponent<TMP_Text>();
        // An auto-sized name label is compared by its maximum size; the note is never drawn
        // smaller than row names.
        var minSize = displayText.enableAutoSizing ? displayText.fontSizeMax : displayText.fontSize;
        var label = UnityEngine.Object.Instantiate(_note.Label.gameObject, body, false).GetComponent<TMP_Text>();
        label.name = "Text";
        label.gameObject.SetActive(true);
        label.text = text;
        label.color = color;

        label.enableAutoSizing = false;
        // The larger of the row-name size and the note label's own maximum.
        label.fontSize = Math.Max(minSize, _note.Label.fontSizeMax);
        label.enableWordWrapping = true;
        label.alignment = TextAlignmentOptions.Center;
        label.margin = Vector4.zero;
        label.raycastTarget = false;

        return box.gameObject;
    }

    // Children as wide as the group, at their preferred heights.
    private void FitChildren(VerticalLayoutGroup layout)
    {
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.spacing = 0;
    }

    // Shows every row's current value, staged marks and pips, and the action buttons' state.
    private void RefreshPage()
    {
        // Visibility first, so rows rebuilt for new editability exist before their values are
        // written.
        ApplyVisibility();
        foreach (var view in Rows)
        {
            var value = _page.ValueOf(view.Row);
            ShowValue(view, value, _page.IsStaged(view.Row));
            if (view.Slider != null)
            {
                // Sets the slider without firing its listener, which would stage the value again.
                view.Slider.SetValueWithoutNotify((float)_page.SliderPosition(view.Row));
            }

            if (view.Pips.Length > 0)
            {
                // The lit pip is the value's position among the allowed values; a value not in the
                // list lights none.
                var lit = view.Row.AllowedValues.ToList().IndexOf(value);
                for (var pip = 0; pip < view.Pips.Length; pip++)
                {
                    view.Pips[pip].color = pip == lit ? _nameColor : _pipColor;
                }
            }
        }

        if (_advancedTitle != null)
        {
            ShowAdvancedHeaderText();
        }

        // Apply is usable only with staged changes; Reset only while the page can reset.
        SetUsable(_applyButton, _page.StagedChanges.Count > 0);
        SetUsable(_resetButton, _page.CanResetToDefaults);
        // Navigation is relinked on each refresh because the usable buttons and the last row stop
        // change.
        LinkPageButtons();
    }

    // The action bar's navigation: left and right between the usable buttons, up to the last list stop.
    private void LinkPageButtons()
    {
        var buttons = new (Button button, bool wanted)[]
        {
            (_allModsButton.GetComponent<Button>(), true),
            (_resetButton, _page.CanResetToDefaults),
            (_applyButton, _page.StagedChanges.Count > 0)
        };
        // Only wanted buttons are neighbors, ordered by their on-screen x.
        var shown = buttons.Where(b => b.wanted).Select(b => b.button).OrderBy(b => b.transform.position.x).ToArray();
        var last = LastListStop();
        foreach (var (button, _) in buttons)
        {
            // Every button, usable or not, gets neighbors, so a hidden button between two others
            // is skipped.
            var left = shown.LastOrDefault(b => b.transform.position.x < button.transform.position.x);
            var right = shown.FirstOrDefault(b => b.transform.position.x > button.transform.position.x);
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            // Up from any button goes to the last shown row or the advanced toggle; down goes
            // nowhere.
            navigation.selectOnUp = last;
            navigation.selectOnDown = null;
            navigation.selectOnLeft = left;
            navigation.selectOnRight = right;
            button.navigation = navigation;
        }
    }

    // The last shown stop in the content's own order.
    private Selectable LastListStop()
    {
        // Only shown rows that have a stop count; the advanced toggle joins them.
        var stops = Rows.Where(view => view.Stop != null && view.Shown).Select(view => view.Stop).ToList();
        if (_advancedHeaderButton != null)
        {
            stops.Add(_advancedHeaderButton);
        }

        // Ordered by each control's list item sibling index, so the result is the lowest one on
        // screen.
        return stops.OrderBy(ListIndex).LastOrDefault();
    }

    // A control's position among the content's own children.
    private int ListIndex(Selectable control) => ListItem(control.transform).GetSiblingIndex();

    // A disabled button fades and refuses the press.
    private void SetUsable(Button button, bool usable)
    {
        // The alpha changes at once in both directions.
        button.GetComponent<CanvasGroup>().alpha = usable ? 1.0f : DisabledAlpha;
        if (usable)
        {
            // Removing from the queue keeps a disable queued earlier in the frame from undoing
            // this enable.
            _disableOnTick.Remove(button);
            button.interactable = true;
        }
        else if (button.interactable)
        {
            // A disable waits for the next Tick, and only a button that is still interactable is
            // queued.
            _disableOnTick.Add(button);
        }
    }

    // Nothing reaches a config file until Apply.
    private void StepRow(SettingRow row, bool forward)
    {
        // The ModPage decides the next value; RefreshPage then redraws the row and its dependents.
        _page.Step(row, forward);
        RefreshPage();
    }

    private void SlideRow(SettingRow row, float position)
    {
        _page.StageSlider(row, position);
        RefreshPage();
    }

    // A typed value is staged when accepted; otherwise the invalid-value note shows.
    private void CommitTyped(SettingRow row, string text)
    {
        // The color check runs first and short-circuits, so a refused color form is never staged.
        FinishCommit(row, text, ColorTypeTakes(row, text) && _page.StageTyped(row, text));
    }

    // One component of a vector row; the other components keep their staged values.
    private void CommitComponent(SettingRow row, int index, string text)
    {
        FinishCommit(row, text, _page.StageComponent(row, index, text));
    }

    private void FinishCommit(SettingRow row, string text, bool accepted)
    {
        if (accepted)
        {
            // An accepted commit clears the note only when it was an invalid-value note, keeping
            // any apply note on screen.
            if (_invalidNoteShown)
            {
                ShowNote("", false);
            }

            _invalidNoteShown = false;
        }
        else
        {
            // A refusal replaces whatever the note showed.
            ShowNote(InvalidValueNote(row, text), true);
            _invalidNoteShown = true;
        }

        // The page is redrawn in both cases, so a refused field shows the staged value again.
        RefreshPage();
    }

    private string InvalidValueNote(SettingRow row, string text)
        => ModStrings.Get("note.invalid_value", RichText.Plain(row.DisplayName), RichText.Plain(text ?? ""));

    // A color row's typed text is refused when its config form is one the writer does not take.
    private bool ColorTypeTakes(SettingRow row, string text)
    {
        // Only color settings edited through the color control are checked; every other row
        // passes.
        if (row.Kind != ValueKind.Color || row.Control != ControlKind.Color)
        {
            return true;
        }

        // A text with no recognized color form passes, leaving the decision to StageTyped.
        var codec = _page.ColorTextFor(row, text);
        return codec == null || ConfigWriter.Takes(row, codec);
    }

    // Every row back to its default; a shown invalid-value note goes with the changes.
    private void ResetPage()
    {
        // The picker closes first, restoring its row, before the reset stages defaults.
        ClosePicker();
        // An invalid-value note is cleared only when the reset will actually change something.
        if (_page.CanResetToDefaults && _invalidNoteShown)
        {
            ShowNote("", false);
            _invalidNoteShown = false;
        }

        _page.ResetToDefaults();
        RefreshPage();
    }

    // Settles the staged changes, writes them file by file and shows what they need to take effect.
    private void ApplyPage()
    {
        // The picker is hidden rather than closed, so a color being picked is kept and applied.
        HidePicker();
        if (_page.StagedChanges.Count == 0)
        {
            return;
        }

        // Values are settled to the writer's canonical text, and refused ones are set aside for
        // the note.
        var settled = _page.Settle((row, value) => ConfigWriter.Canonical(row, value));
        var written = new List<StagedChange>();
        // Files are written one by one; changes written before a failing file stay in the list.
        foreach (var file in settled.ByConfigFile)
        {
            try
            {
                written.AddRange(ConfigWriter.Write(file));
            }
            catch (Exception e)
            {
                // A failed file stops the files after it.
                Plugin.Log.LogError($"Applying {file.PluginGuid} {file.ConfigFileId} "
                                    + $"({string.Join(", ", file.Changes.Select(change => change.Row.Key))}) failed: {e}");
                break;
            }
        }

        // Only the changes that were written are marked as applied; the rest stay staged.
        var applied = _page.Apply(written);
        // Whether a world is loaded picks which world-reload wording the note uses.
        var inWorld = GameState<SSSGame.GameState_Play>.IsActive;
        var note = ApplyNote.For(applied, _page.StagedChanges, settled.Refused, inWorld);
        var lines = note.Lines.Select(NoteText).ToList();
        // With a cap of 6, ten refused changes might give six lines and one line naming the rest,
        // as Fit decides.
        var (changes, more) = note.Fit(MostNoteLines);
        foreach (var change in changes)
        {
            lines.Add((InvalidValueNote(change.Row, change.Value), ErrorNoteColor));
        }

        if (more.Count > 0)
        {
            lines.Add((ModStrings.Get("note.apply_failed", RichText.Plain(string.Join(", ", more))),
                       ErrorNoteColor));
        }

        _note.Show(lines);
        // The note counts as an invalid-value note while any change was refused, so a later good
        // commit clears it.
        _invalidNoteShown = note.Refused.Count > 0;
        RefreshPage();

        // The world-reload count in the log adds the in-world and main-menu lines together.
        Plugin.Log.LogInfo($"Applied {applied.Changes.Count} changes to {_page.Name}; "
                           + $"restart: {NamesIn(note, NoteLineKind.Restart)}; "
                           + $"world reload: {NamesIn(note, NoteLineKind.WorldReloadInWorld) + NamesIn(note, NoteLineKind.WorldReloadOnMainMenu)}; "
                           + $"unknown: {NamesIn(note, NoteLineKind.Unknown)}; world loaded: {inWorld}; "
                           + $"refused: {note.Refused.Count}; not applied: {note.NotApplied.Count}.");
    }

    // The names across the note's lines of one kind.
    private static int NamesIn(ApplyNote note, NoteLineKind kind)
        => note.Lines.Where(line => line.Kind == kind).Sum(line => line.Names.Count);

    private (string Text, Color Color) NoteText(NoteLine line)
    {
        // Names are listed when short; NameList.ShowsCount switches longer lists to a count.
        var names = line.Names.Select(RichText.Plain).ToList();
        var listed = string.Join(", ", names);
        var count = line.Names.Count;
        var several = NameList.ShowsCount(count);
        var modName = RichText.Plain(_page.Name);
        return line.Kind switch
        {
            NoteLineKind.Applied => (KitStrings.Applied, _note.RestColor),
            NoteLineKind.Restart => (several ? ModStrings.Get("note.restart_count", count) : ModStrings.Get("note.restart_needed", listed), _nameColor),
            NoteLineKind.WorldReloadInWorld => (KitStrings.WorldReloadNote(names), _nameColor),
            NoteLineKind.WorldReloadOnMainMenu => (several ? ModStrings.Get("note.world_main_menu_count", count) : ModStrings.Get("note.world_main_menu", listed), _nameColor),
            NoteLineKind.Unknown => (several ? ModStrings.Get("note.unknown_count", modName, count) : ModStrings.Get("note.unknown", modName, listed), _note.RestColor),
            _ => throw new ArgumentOutOfRangeException(nameof(line), line.Kind, "No note text for this line kind."),
        };
    }

    // An empty text turns the note off; an error shows in the error color.
    private void ShowNote(string text, bool error)
        => _note.Show(text.Length > 0
            ? new List<(string Text, Color Color)> { (text, error ? ErrorNoteColor : _note.RestColor) }
            : new List<(string Text, Color Color)>());

    private void SetView(int view)
    {
        // _view is set first, because ClearContent and the calls it makes read OnModPage.
        _view = view;
        ClearContent();

        // Queued search focus moves from the old view are dropped.
        _typeSearchNext = false;
        _searchFocusNext = null;
        // The page is cleared only after ClearContent, whose ClosePicker still needs the old page
        // to restore a picker row.
        _page = null;
        ShowNote("", false);
        _invalidNoteShown = false;

        // The action buttons show only on a page.
        var onPage = view != ListView;
        _allModsButton.SetActive(onPage);
        _applyButton.gameObject.SetActive(onPage);
        _resetButton.gameObject.SetActive(onPage);
        // The scroll area's bottom changes with the action bar's visibility.
        FitScrollArea(onPage);
    }

    // On the list the scroll area reaches down over the hidden action bar.
    private void FitScrollArea(bool onPage)
    {
        var scroll = _scroll.GetComponent<RectTransform>();
        // Start from the page layout's offset; the list then extends it.
        scroll.offsetMin = _scrollBottom;
        if (onPage)
        {
            return;
        }

        // Measured once: if the scroll area's bottom sits at y=-300 and Apply's at y=-360 in the
        // same space, the drop is 60.
        var drop = _listDrop ?? (_listDrop = LocalBounds(scroll, scroll.parent).Item1.y
                                             - LocalBounds(_applyButton.GetComponent<RectTransform>(), scroll.parent).Item1.y).Value;
        // A negative drop is treated as zero, so the area never shrinks.
        scroll.offsetMin = _scrollBottom - new Vector2(0, Math.Max(0f, drop));
    }

    // Drops the shown view's content and everything tied to it.
    private void ClearContent()
    {
        KeyCapture.Cancel();
        // Typing in the search field survives a view change; typing in any row field does not.
        if (!TextEntry.IsEditing(_searchField))
        {
            TextEntry.Abandon();
        }

        ClosePicker();
        FlagsBox.Close();
        _flagBoxes.Clear();
        // Children are deactivated before the deferred Destroy, so the layout and navigation
        // forget them this frame.
        for (var i = _content.childCount - 1; i >= 0; i--)
        {
            var child = _content.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }

        // The view's listeners stay referenced until the next frame, since the destroyed objects
        // may still raise events this frame.
        RetiredListeners.AddRange(ViewListeners);
        _listenersRetiredFrame = Time.frameCount;
        ViewListeners.Clear();
        Rows.Clear();
        Sections.Clear();
        PlateButtons.Clear();
        PlateObjects.Clear();
        _reloadPlate = null;
        _noMatchLine = null;
        _advancedHeaderButton = null;

        _lastStop = null;
        // Zero means nothing followed, so the next selection scrolls into view.
        _followed = IntPtr.Zero;
        _advancedTitle = null;
        _advancedButton = null;
        _hoveredRow = -1;
        _tooltip.Hide();
    }

    private void ScrollToTop()
    {
        // The layout is rebuilt first, so the normalized position refers to the final content
        // height.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        _scroll.verticalNormalizedPosition = 1f;
    }

    // Builds the tab's page and templates from the game's settings menu, once.
    public void Build(RectTransform area, SettingsMenu settingsMenu, int aboveSortingOrder)
    {
        // Looked up first, so a missing prefab throws before anything is built.
        var rowPrefab = FindRowPrefab();
        _titleFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f.name == "Njord Regular SDF")
                     ?? throw new InvalidOperationException("The title font 'Njord Regular SDF' was not found.");
        _area = area;
        _aboveSortingOrder = aboveSortingOrder;
        var settings = settingsMenu.transform;

        // Every tab the opener must leave alone: the game's own buttons, the Config Forge tab among them.
        _ownTabs = settingsMenu.MainTabGroup.GetComponentsInChildren<TabButton>(true)
            .Select(button => button.name)
            .Append("ConfigForge_ModSettingsTab")
            .ToHashSet();
        // Templates live under an inactive parent so they never render; each clone is activated
        // where it is used.
        var templates = UiParts.NewRect("Templates", area);
        templates.gameObject.SetActive(false);

        // Order matters: the page creates the note used by boxed lines and the picker, the row
        // template feeds the plain field, and _nameColor must exist before any field template is
        // framed.
        BuildPage(UiParts.Child(settings, "Panel/VideoPage"));
        AddPageButtons(settings);

        BuildRowTemplate(UiParts.Child(settings, "Panel/ControlsPage/LayoutGroup/InvertLookX"), templates);
        BuildKeyRowTemplate(
            UiParts.Child(settings, "Panel/ControlsPage/Keyboard & Gamepad/KBM_Rebinds/ViewPort/KeyboardButtonListContent/RebindKey"),
            UiParts.Child(settings, "Panel/VideoPage/Rect/ViewPort/LayoutGroup/ResolutionPanel DropDown/Dropdown"),
            templates);
        _headerTemplate = KitHeader.Template(WorldSetupParts.CategoryHeader(), templates);
        _nameColor = KitHeader.Title(_headerTemplate).color;
        // Optional templates return null on failure, and rows of that kind fall back to plainer
        // controls.
        _sliderRowTemplate = TryBuild("slider row", templates, () => BuildSliderRowTemplate(
            UiParts.Child(settings, "Panel/ControlsPage/LayoutGroup/Camera sensitivity"), templates));
        _flagsRowTemplate = TryBuild("flags row", templates, () => BuildFlagsRowTemplate(
            UiParts.Child(settings, "Panel/VideoPage/Rect/ViewPort/LayoutGroup/ResolutionPanel DropDown"), templates));

        FieldTemplates[0] = TryBuild("text field", templates, () =>
            BuildFieldTemplate(UiParts.Child(settings, "Panel/SeedPanel/SeedInputField"), templates));
        FieldTemplates[1] = TryBuild("plain text field", templates, () => BuildPlainFieldTemplate(templates));

        // The search field sits beside the page title.
        var header = _pageTitle.transform.parent;
        var childCountBefore = header.childCount;
        try
        {
            _searchField = BuildSearchField(header).GetComponent<TMP_InputField>();
        }
        catch (Exception e)
        {
            for (var i = header.childCount - 1; i >= childCountBefore; i--)
            {
                // DestroyImmediate removes the pieces at once, so later child lookups in the
                // header cannot find them.
                UnityEngine.Object.DestroyImmediate(header.GetChild(i).gameObject);
            }

            // Null search parts make every search path a no-op, so the tab works without search.
            _searchStop = null;
            _searchStopFrame = null;
            Plugin.Log.LogError($"The search field could not be built; the plate list has no search: {e}");
        }

        // A null picker leaves color rows with their text field and a swatch that cannot be
        // clicked.
        _picker = TryBuild("color picker", area, () => BuildPicker(UiParts.Child(settings, "TooltipsGroup/ColorPickerPage")))
                      ?.GetComponent<RectTransform>();

        _tooltip = KitTooltip.Build(UiParts.Child(settings, "TooltipsGroup/TabDetails"), area);
        var deedCard = UiParts.Child(FindDeedSelectorPanel().transform, "Scroll/Viewport/Content/DeedWindowVariant1");
        BuildPlateTemplate(WorldSetupParts.SectionTabButton(), deedCard, templates);
        _medallionTemplate = UiParts.CloneInto(UiParts.Child(rowPrefab.transform, "Horizontal Increase_Decrease Panel/IconFrame"), templates);
        _medallionTemplate.SetActive(false);
    }

    internal static SettingsMenu FindSettingsMenu()
    {
        var instances = Resources.FindObjectsOfTypeAll<SettingsMenu>();
        // An instance outside any valid scene, such as a loaded prefab, is preferred; otherwise
        // the first one found; none at all throws.
        return instances.FirstOrDefault(m => !m.gameObject.scene.IsValid()) ?? instances.FirstOrDefault()
               ?? throw new InvalidOperationException("The game's SettingsMenu was not found.");
    }

    // The game's own world-setup deed selector panel prefab.
    private DeedCustomizationSelectorPanel FindDeedSelectorPanel()
        => Resources.FindObjectsOfTypeAll<DeedCustomizationSelector>().Select(s => s.panelPrefab)
               .FirstOrDefault(p => p != null)
           ?? throw new InvalidOperationException("The world-setup deed selector panel was not found.");

    // A plate: the section tab button's clone, with its own frame and background replaced by a plain fill,
    // and the deed card's highlight and frame.
    private void BuildPlateTemplate(Transform sectionButton, Transform card, Transform parent)
    {
        // Tab behaviours and localization are stripped so the clone neither switches tabs nor
        // overwrites its text.
        _plateTemplate = UiParts.CloneInto(sectionButton, parent);
        _plateTemplate.SetActive(false);
        UiParts.Strip(_plateTemplate, "TabButton", "IconTextPairComponent");
        UiParts.StripAll(_plateTemplate, "LocalizedText");

        // Removed immediately, because a deferred Destroy would still let later child lookups find
        // them.
        UnityEngine.Object.DestroyImmediate(UiParts.Child(_plateTemplate.transform, "Frame").gameObject);
        UnityEngine.Object.DestroyImmediate(UiParts.Child(_plateTemplate.transform, "Background").gameObject);
        var fill = _plateTemplate.GetComponent<Image>();
        if (fill == null)
        {
            throw new InvalidOperationException("SectionButton has no Image for the plate fill.");
        }

        fill.sprite = null;
        fill.color = PlateFill;

        // The card's Highlight becomes the plate's hover and selection target; Frame2 is its
        // border, dimmed on plates that cannot open.
        var highlight = UiParts.CloneInto(UiParts.Child(card, "Highlight"), _plateTemplate.transform);
        highlight.SetActive(true);
        highlight.GetComponent<Image>().raycastTarget = false;
        var frame = UiParts.CloneInto(UiParts.Child(card, "Frame2"), _plateTemplate.transform);
        frame.SetActive(true);
        frame.GetComponent<Image>().raycastTarget = false;
    }

    // The game's own world-setup row prefab.
    private GameObject FindRowPrefab()
        => Resources.FindObjectsOfTypeAll<CustomizationRangeTemplate>().Select(t => t.uiPanelPrefab)
               .FirstOrDefault(p => p != null && p.name == "WorldCustomizationSelectorPanel")
           ?? throw new InvalidOperationException("The world-setup row WorldCustomizationSelectorPanel was not found.");

    // The page: the video page's rect, its title, the note under it, and its scroll area.
    private void BuildPage(Transform videoPage)
    {
        // The page copies the video page's rect so it fills the same space in the menu.
        var page = UiParts.NewRect("Page", _area);
        UiParts.CopyRect(videoPage.GetComponent<RectTransform>(), page);
        _pageTitle = UiParts.CloneInto(UiParts.Child(videoPage, "PageSubTitle"), page).GetComponent<TMP_Text>();
        UiParts.StripAll(_pageTitle.gameObject, "LocalizedText");
        // The note is sized to the page width and pushes the scroll area down below itself.
        _note = KitNote.Under(_pageTitle, page.rect.width);

        // Titles are mod text: markup never renders.
        _pageTitle.richText = false;
        _scroll = KitScrollPage.Build(UiParts.Child(videoPage, "Rect"), page);
        _content = _scroll.content;
        _note.Push(_scroll.GetComponent<RectTransform>());
        // Read after the note's push, so FitScrollArea restores the pushed offset.
        _scrollBottom = _scroll.GetComponent<RectTransform>().offsetMin;
    }

    // The value row: a clone of a controls page row, its arrows and pips hidden until a row uses them.
    private void BuildRowTemplate(Transform source, Transform parent)
    {
        _rowTemplate = UiParts.CloneInto(source, parent);
        _rowTemplate.SetActive(false);
        // The row's own increase and decrease handler is stripped; arrows are hooked per row by
        // ShowArrow.
        UiParts.Strip(_rowTemplate, "IncreaseDecreasePanel");
        UiParts.StripAll(_rowTemplate, "LocalizedText");
        foreach (var name in new[] { "Increase", "Decrease", "PositionsHolder" })
        {
            UiParts.Child(_rowTemplate.transform, name).gameObject.SetActive(false);
        }

        // Values never wrap; long ones end with an ellipsis.
        var value = UiParts.Child(_rowTemplate.transform, "Amount").GetComponent<TMP_Text>();
        value.enableWordWrapping = false;
        value.overflowMode = TextOverflowModes.Ellipsis;
        _valueColor = value.color;
        _valueFontSize = value.fontSize;
        _pipColor = UiParts.Child(_rowTemplate.transform, "PositionsHolder/item").GetComponent<Image>().color;

        // A layout height is added from the source's rect, so the content's layout keeps the
        // controls page's row height.
        _rowTemplate.AddComponent<LayoutElement>().preferredHeight = source.GetComponent<RectTransform>().rect.height;
    }

    // A template built with cleanup: a failure removes the partial pieces and returns null.
    private GameObject TryBuild(string part, Transform parent, Func<GameObject> build)
    {
        // Children added past this count are the partial pieces; with two children before and five
        // after, indices 4, 3 and 2 are destroyed.
        var childCountBefore = parent.childCount;
        try
        {
            return build();
        }
        catch (Exception e)
        {
            for (var i = parent.childCount - 1; i >= childCountBefore; i--)
            {
                UnityEngine.Object.DestroyImmediate(parent.GetChild(i).gameObject);
            }

            Plugin.Log.LogError($"The {part} could not be built; its rows use a simpler control: {e}");
            return null;
        }
    }

    // The slider row: the camera sensitivity row's clone, with a wider value label.
    private GameObject BuildSliderRowTemplate(Transform source, Transform parent)
    {
        var row = UiParts.CloneInto(source, parent);
        row.SetActive(false);
        UiParts.StripAll(row, "LocalizedText", "EventSystemNotifier", "EventSystemNotifierTarget");

        var slider = UiParts.Child(row.transform, "Slider").GetComponent<Slider>()
                     ?? throw new InvalidOperationException("The camera sensitivity row's Slider has no Slider component.");
        // The clone's listeners would drive the game's camera sensitivity, so they are silenced.
        Silence(slider.onValueChanged);

        var label = UiParts.Child(row.transform, "ValueLabel").GetComponent<TMP_Text>();
        label.enableWordWrapping = false;

        // Over-wide values shrink instead of overlapping.
        label.enableAutoSizing = true;
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = label.fontSize * 0.6f;
        _sliderValueColor = label.color;

        // The value label grows to its width and the slider shortens by the same amount.
        var valueRect = label.rectTransform;
        var sliderRect = slider.GetComponent<RectTransform>();
        // With centered pivots, a label 40 wide grows by 24 and moves left 12, keeping its right
        // edge; the slider shrinks by 24 and moves left 12, keeping its left edge.
        var growth = SliderValueWidth - valueRect.sizeDelta.x;
        if (growth > 0)
        {
            valueRect.sizeDelta += new Vector2(growth, 0);
            valueRect.anchoredPosition -= new Vector2(growth / 2, 0);
            sliderRect.sizeDelta -= new Vector2(growth, 0);
            sliderRect.anchoredPosition -= new Vector2(growth / 2, 0);
        }

        row.AddComponent<LayoutElement>().preferredHeight = source.GetComponent<RectTransform>().rect.height;
        return row;
    }

    // The text field: a clone of the seed input field.
    private GameObject BuildFieldTemplate(Transform source, Transform parent)
    {
        var field = UiParts.CloneInto(source, parent);
        field.SetActive(false);
        // Localization is stripped so it cannot overwrite typed text.
        UiParts.StripAll(field, "LocalizedText");
        var input = field.GetComponent<TMP_InputField>() ?? throw new InvalidOperationException("SeedInputField has no TMP_InputField.");
        ConfigureField(input);
        return field;
    }

    // The color picker window, cloned from the game's color picker page: its hex field is replaced by a hint,
    // and its controller reports color changes here.
    private GameObject BuildPicker(Transform source)
    {
        var picker = UiParts.CloneInto(source, _area);
        picker.name = "ColorPicker";
        picker.SetActive(false);
        // The page's tab, highlight, mouse and notifier behaviours are stripped so the clone acts
        // only through the handlers added here.
        UiParts.Strip(picker, "ColorPickerTabPage", "ItemHighlightBehaviour", "MouseSelect",
                      "EventSystemNotifier", "SubSelectableGroup", "SubSelectable");
        UiParts.StripAll(picker, "EventSystemNotifierTarget", "MouseSelect", "ItemHighlightBehaviour", "InputFieldHelper", "LocalizedText");
        // A tab page that survived stripping would still behave as the game's picker page, so the
        // build fails instead.
        if (picker.GetComponents<Component>().Any(c => c != null && c.GetIl2CppType().Name == "ColorPickerTabPage"))
        {
            throw new InvalidOperationException("ColorPickerPage's ColorPickerTabPage could not be removed.");
        }

        // The hex input is hidden; the hint label takes its rect and scale.
        var inputDiv = UiParts.Child(picker.transform, "ColorPickerController/InputFieldDiv");
        inputDiv.gameObject.SetActive(false);
        // The close button restores the row, unlike Enter and Apply, which keep the picked color.
        UiParts.Hook(UiParts.Child(picker.transform, "ButtonClose").GetComponent<Button>(), ClosePicker, ContentListeners);

        var hint = UnityEngine.Object.Instantiate(_note.Label.gameObject, inputDiv.parent, false).GetComponent<TMP_Text>();
        hint.name = "Hint";
        var field = inputDiv.GetComponent<RectTransform>();
        UiParts.CopyRect(field, hint.rectTransform);
        hint.rectTransform.localScale = field.localScale;
        hint.color = _note.RestColor;
        hint.alignment = TextAlignmentOptions.Center;
        hint.margin = Vector4.zero;
        hint.raycastTarget = false;
        hint.text = "";
        var clone = picker.GetComponent<RectTransform>();
        // The right-middle pivot lets PlaceBeside put the picker's right edge next to the color
        // row.
        clone.anchorMax = clone.anchorMin = new Vector2(0.5f, 0.5f);
        clone.pivot = new Vector2(1f, 0.5f);

        var controller = picker.GetComponentInChildren<ColorPickerController>(true)
                         ?? throw new InvalidOperationException("ColorPickerPage has no ColorPickerController.");
        // The converted delegate is kept in ContentListeners for the tab's lifetime, since the
        // controller holds it across page rebuilds.
        Il2CppSystem.Action<Color> changed = (Action<Color>)PickerChanged;
        ContentListeners.Add(changed);
        controller.onColorChange = changed;
        _pickerController = controller;
        _pickerHint = hint;
        return picker;
    }

    // A plain fallback text field: a filled box with the value text's style.
    private GameObject BuildPlainFieldTemplate(Transform parent)
    {
        var field = UiParts.NewRect("PlainField", parent);
        field.gameObject.SetActive(false);
        field.gameObject.AddComponent<Image>().color = PlainFieldFill;

        // The text area is inset 6 on each side and clips overflowing text with a RectMask2D.
        var area = UiParts.NewRect("Text Area", field);
        UiParts.Stretch(area);
        area.offsetMin = new Vector2(FieldTextInset, 0);
        area.offsetMax = new Vector2(-FieldTextInset, 0);
        area.gameObject.AddComponent<RectMask2D>();

        // The text is cloned from the row's value label, so typed values match displayed ones.
        var text = UiParts.CloneInto(UiParts.Child(_rowTemplate.transform, "Amount"), area).GetComponent<TMP_Text>();
        text.name = "Text";
        UiParts.Stretch(text.rectTransform);
        var input = field.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = area;
        input.textComponent = text;
        input.fontAsset = text.font;
        ConfigureField(input);
        return field.gameObject;
    }

    // The shared field settings: a frame, single-line plain text, and no handlers of the clone.
    private void ConfigureField(TMP_InputField field)
    {
        KitFieldFrame.Frame(field, _nameColor);
        field.readOnly = false;
        field.interactable = true;
        field.contentType = TMP_InputField.ContentType.Standard;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // A limit of zero means no length limit in TextMeshPro.
        field.characterLimit = 0;
        field.richText = false;
        // Escape puts back the text the field had before editing.
        field.restoreOriginalTextOnEscape = true;
        field.pointSize = _valueFontSize;
        var placeholder = field.placeholder?.TryCast<TMP_Text>();
        if (placeholder != null)
        {
            placeholder.text = "";
        }

        // Handlers copied with the seed field would act on the game's own seed, so every event is
        // silenced.
        Silence(field.onValueChanged);
        Silence(field.onEndEdit);
        Silence(field.onSubmit);
        Silence(field.onSelect);
        Silence(field.onDeselect);
    }

    // UiParts.HoverButton, with a white selected color so a selected button shows like a hovered one.
    private static Button FocusButton(GameObject go, Graphic target, Color rest)
    {
        var button = UiParts.HoverButton(go, target, rest);
        var colors = button.colors;
        // A white selected color makes keyboard selection look the same as mouse hover.
        colors.selectedColor = Color.white;
        button.colors = colors;
        return button;
    }

    // The flags row: the resolution dropdown row's clone, with no options and no handlers.
    private GameObject BuildFlagsRowTemplate(Transform source, Transform parent)
    {
        var row = UiParts.CloneInto(source, parent);
        row.SetActive(false);
        UiParts.StripAll(row, "LocalizedText");
        var dropdown = row.GetComponent<TMP_Dropdown>()
                       ?? throw new InvalidOperationException("The resolution row has no TMP_Dropdown.");
        Silence(dropdown.onValueChanged);
        // Options are cleared here and added per row by TryAddFlagsRow.
        dropdown.ClearOptions();

        var caption = dropdown.captionText;
        caption.richText = false;
        caption.enableWordWrapping = false;
        caption.overflowMode = TextOverflowModes.Ellipsis;
        (row.GetComponent<LayoutElement>() ?? row.AddComponent<LayoutElement>()).preferredHeight =
            _rowTemplate.GetComponent<LayoutElement>().preferredHeight;
        return row;
    }

    // Turns off every persistent listener of a cloned event and removes the runtime ones.
    private void Silence(UnityEventBase unityEvent)
    {
        // Serialized listeners cannot be removed at runtime, only switched off; RemoveAllListeners
        // takes care of the runtime ones.
        for (var i = 0; i < unityEvent.GetPersistentEventCount(); i++)
        {
            unityEvent.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        unityEvent.RemoveAllListeners();
    }

    // The key row: the rebind row's clone, its key label replaced by a right-aligned stack of keycaps
    // styled from the resolution dropdown's background and highlight.
    private void BuildKeyRowTemplate(Transform source, Transform dropdown, Transform parent)
    {
        _keyRowTemplate = UiParts.CloneInto(source, parent);
        _keyRowTemplate.SetActive(false);
        // The game's rebind behaviour is stripped, so a click starts this tab's capture instead.
        UiParts.Strip(_keyRowTemplate, "RebindAction");
        UiParts.StripAll(_keyRowTemplate, "LocalizedText");

        var rowLayout = _keyRowTemplate.AddComponent<LayoutElement>();
        rowLayout.preferredHeight = source.GetComponent<RectTransform>().rect.height;

        var button = UiParts.Child(_keyRowTemplate.transform, "Button");
        var label = UiParts.Child(button, "Key").GetComponent<TMP_Text>();
        var labelRect = label.rectTransform;
        _keyTextColor = label.color;

        // The keycap stack, anchored at the old label's right edge.
        var keycaps = UiParts.NewRect("Keycaps", button);
        keycaps.pivot = keycaps.anchorMax = keycaps.anchorMin = new Vector2(1.0f, 0.5f);
        // The stack's right edge goes where the old label's right edge was: x 100, width 200,
        // pivot 0.5 gives 100 + 200 × 0.5 = 200.
        keycaps.anchoredPosition = new Vector2(
            labelRect.anchoredPosition.x + labelRect.sizeDelta.x * (1 - labelRect.pivot.x), 0);
        keycaps.sizeDelta = new Vector2(0, KeycapHeight);
        var stack = keycaps.gameObject.AddComponent<HorizontalLayoutGroup>();
        stack.spacing = KeycapGap;
        stack.childAlignment = TextAnchor.MiddleRight;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = false;
        stack.childForceExpandHeight = true;
        // The size fitter matches the stack's width to its keycaps, and with a right pivot it
        // grows leftward.
        keycaps.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The keycap template sits under the templates parent, not in the row, so rows start with
        // an empty stack.
        _keycapTemplate = UiParts.NewRect("Keycap", parent).gameObject;
        _keycapTemplate.SetActive(false);
        UiParts.CloneInto(UiParts.Child(dropdown, "Background"), _keycapTemplate.transform);
        // The dropdown's highlight becomes each keycap's border, and its color is kept as the
        // resting border color.
        _keycapBorderColor = UiParts.CloneInto(UiParts.Child(dropdown, "Highlight"), _keycapTemplate.transform)
            .GetComponent<Image>().color;
        var keycapLabel = UiParts.CloneInto(label.transform, _keycapTemplate.transform).GetComponent<TMP_Text>();
        keycapLabel.name = "Label";
        UiParts.Stretch(keycapLabel.rectTransform);
        keycapLabel.enableAutoSizing = false;
        keycapLabel.fontSize = _valueFontSize;
        keycapLabel.alignment = TextAlignmentOptions.Center;
        keycapLabel.enableWordWrapping = false;
        _keycapTemplate.AddComponent<LayoutElement>().minWidth = KeycapMinWidth;

        // The original key label is hidden; the keycaps show the binding.
        label.gameObject.SetActive(false);
    }

    // One keycap per label; extra keycaps are hidden for reuse.
    private void ShowKeycaps(RowView view, IReadOnlyList<string> labels, Color textColor, Color borderColor)
    {
        var stack = view.Keycaps;
        // Walks as far as the longer of labels and keycaps: two labels on three keycaps hide the
        // third; three labels on one keycap instantiate two.
        for (var i = 0; i < Math.Max(labels.Count, stack.childCount); i++)
        {
            if (i >= labels.Count)
            {
                stack.GetChild(i).gameObject.SetActive(false);
                continue;
            }

            var clone = i < stack.childCount
                ? stack.GetChild(i).gameObject
                : UnityEngine.Object.Instantiate(_keycapTemplate, stack, false);
            clone.SetActive(true);
            var text = UiParts.Child(clone.transform, "Label").GetComponent<TMP_Text>();
            text.text = labels[i];
            text.color = textColor;

            UiParts.Child(clone.transform, "Highlight").GetComponent<Image>().color = borderColor;

            // Sized by its own words.
            clone.GetComponent<LayoutElement>().preferredWidth = text.GetPreferredValues(labels[i], float.PositiveInfinity, float.PositiveInfinity).x + KeycapPadding * 2;
        }
    }

    // A row's value, in the name color while staged.
    private void ShowValue(RowView view, string value, bool staged)
    {
        // A staged value shows in the accent color; otherwise the row's own rest color.
        var color = staged ? _nameColor : view.RestColor;

        // Controls are tried in order: keycaps, then component fields, then a single field, then
        // the plain value text.
        if (view.Keycaps != null)
        {
            ShowKeycaps(view, KeyCaps.Labels(value), color, staged ? _nameColor : _keycapBorderColor);
        }
        else if (view.Fields != null)
        {
            var texts = _page.ComponentTexts(view.Row);
            for (var i = 0; i < view.Fields.Length; i++)
            {
                // A field being typed in keeps its text.
                if (!TextEntry.IsEditing(view.Fields[i]))
                {
                    // A missing component text shows as empty.
                    view.Fields[i].SetTextWithoutNotify(texts?[i] ?? "");
                }

                view.Fields[i].textComponent.color = color;
            }
        }
        else if (view.Field != null)
        {
            if (!TextEntry.IsEditing(view.Field))
            {
                view.Field.SetTextWithoutNotify(_page.ShownText(view.Row));
            }

            view.Field.textComponent.color = color;
        }
        else
        {
            view.Value.text = _page.ShownText(view.Row);
            view.Value.color = color;
        }

        if (view.Swatch != null)
        {
            // No color shows a clear swatch over the checker background.
            view.Swatch.color = _page.ColorOf(view.Row) is { } shown ? (Color)new Color32(shown.R, shown.G, shown.B, shown.A) : Color.clear;
        }
    }

    // The row's control by its kind; a row that is not editable shows its value only.
    private void AddRow(SettingRow row)
    {
        // Editability is checked before the control kind, so a conditioned row that is not
        // editable always shows its value only.
        if (!_page.IsEditable(row))
        {
            AddValueRow(row, false);
        }
        else if (row.Control == ControlKind.KeyCapture)
        {
            AddKeyRow(row);
        }
        else if (row.Control == ControlKind.Color)
        {
            AddColorRow(row);
        }
        else if (row.Control == ControlKind.Vector)
        {
            AddVectorRow(row);
        }
        else if (row.Control == ControlKind.Flags)
        {
            // Without the flags box the row shows its value only.
            if (_flagsRowTemplate == null || !TryAddFlagsRow(row))
            {
                AddValueRow(row, false);
            }
        }
        else if (row.Control != ControlKind.Slider || _sliderRowTemplate == null || !TryAddSliderRow(row))
        {
            // A slider row without its slider falls back to the value row's arrows and typing.
            AddValueRow(row, true);
        }
    }

    // A value row with its name, step arrows, pips for a short choice list, and a text field for typed kinds.
    private void AddValueRow(SettingRow row, bool editable)
    {
        var go = UnityEngine.Object.Instantiate(_rowTemplate, _content, false);
        go.SetActive(true);
        UiParts.Child(go.transform, "NameLabel").GetComponent<TMP_Text>().text = RowName(row);

        var view = new RowView
        {
            Row = row,
            Rect = go.GetComponent<RectTransform>(),
            Value = UiParts.Child(go.transform, "Amount").GetComponent<TMP_Text>(),
            RestColor = _valueColor,
            Pips = new Image[0],
            Editable = editable
        };

        // Values are mod text: markup shows as plain characters.
        if (!editable || row.IsChoice)
        {
            // Editable free text keeps rich text on, so typed markup renders in the row.
            view.Value.richText = false;
        }

        if (editable && row.HasArrows)
        {
            ShowArrow(UiParts.Child(go.transform, "Increase"), () => StepRow(row, true));
            ShowArrow(UiParts.Child(go.transform, "Decrease"), () => StepRow(row, false));
        }

        // Pips appear only for one to ten choices; longer lists rely on the arrows and the value
        // text.
        if (editable && row.IsChoice && row.AllowedValues.Count > 0 && row.AllowedValues.Count <= MaxPips)
        {
            view.Pips = AddPips(UiParts.Child(go.transform, "PositionsHolder"), row.AllowedValues.Count);
        }

        if (editable)
        {
            if (row.Control == ControlKind.NumberField || row.Control == ControlKind.Slider
                || row.Control == ControlKind.TextField || row.Control == ControlKind.TextForm)
            {
                // Text kinds span the arrows' width; numbers take the value column.
                var wide = row.Control == ControlKind.TextField || row.Control == ControlKind.TextForm;
                view.Field = AttachField(go.transform, row, field => PlaceField(field, go.transform, wide), wide ? TextAlignmentOptions.Left : TextAlignmentOptions.Center);
                if (view.Field != null)
                {
                    // The value text hides only when a field was built, so with no template left
                    // the row still shows its value.
                    view.Value.gameObject.SetActive(false);
                }
            }
        }

        MakeStop(view, go);
        Rows.Add(view);
    }

    // A vector row: one labeled field per component, spread over the arrows' span.
    private void AddVectorRow(SettingRow row)
    {
        var go = UnityEngine.Object.Instantiate(_rowTemplate, _content, false);
        go.SetActive(true);
        UiParts.Child(go.transform, "NameLabel").GetComponent<TMP_Text>().text = RowName(row);

        var view = new RowView
        {
            Row = row,
            Rect = go.GetComponent<RectTransform>(),
            Value = UiParts.Child(go.transform, "Amount").GetComponent<TMP_Text>(),
            RestColor = _valueColor,
            Pips = new Image[0],
            Editable = true
        };

        var down = UiParts.Child(go.transform, "Decrease").GetComponent<RectTransform>();
        var up = UiParts.Child(go.transform, "Increase").GetComponent<RectTransform>();
        // Cells share the arrows' span: a span of 280 with three components and a gap of 10 gives
        // cells of 86.67, each a 26-wide letter and a 60.67-wide field.
        var spanLeft = down.anchoredPosition.x - down.sizeDelta.x / 2;
        var spanRight = up.anchoredPosition.x + up.sizeDelta.x / 2;
        var labels = row.ComponentLabels;
        var cell = (spanRight - spanLeft - (labels.Count - 1) * ComponentGap) / labels.Count;
        var parts = new List<GameObject>();
        var fields = new TMP_InputField[labels.Count];
        for (var i = 0; i < labels.Count; i++)
        {
            // A copy of the loop variable, so each commit callback stages its own component.
            var index = i;
            var cellLeft = spanLeft + i * (cell + ComponentGap);
            var letter = UiParts.CloneInto(view.Value.transform, go.transform).GetComponent<TMP_Text>();
            letter.name = "Label" + labels[i];
            letter.text = labels[i];
            letter.alignment = TextAlignmentOptions.Center;
            letter.raycastTarget = false;
            PlaceCell(letter.rectTransform, cellLeft, ComponentLabelWidth);
            parts.Add(letter.gameObject);

            fields[i] = AttachField(go.transform, row, field => PlaceCell(field, cellLeft + ComponentLabelWidth, cell - ComponentLabelWidth), TextAlignmentOptions.Center, text => CommitComponent(row, index, text));
            if (fields[i] == null)
            {
                // A failed field stops the loop; the parts built so far are removed below.
                break;
            }

            parts.Add(fields[i].gameObject);
        }

        if (fields.All(field => field != null))
        {
            view.Fields = fields;
            view.Value.gameObject.SetActive(false);

            // One shared frame marks the focused component.
            view.ComponentFrame = AddComponentFrame(go.transform);
            view.ComponentFrameObject = view.ComponentFrame.gameObject;
            view.FieldRects = fields.Select(field => field.GetComponent<RectTransform>()).ToArray();
        }
        else
        {
            // Without all fields the row shows its value text instead.
            foreach (var part in parts)
            {
                part.SetActive(false);
                UnityEngine.Object.Destroy(part);
            }
        }

        MakeStop(view, go);
        Rows.Add(view);
    }

    private static void PlaceCell(RectTransform rect, float left, float width)
    {
        // Positions are measured from the row's right-middle anchor, and the given left edge plus
        // half the width places the center.
        rect.anchorMax = rect.anchorMin = new Vector2(1.0f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(left + width / 2, 0);
        rect.sizeDelta = new Vector2(width, FieldHeight);
    }

    private RectTransform AddComponentFrame(Transform row)
    {
        var frame = UiParts.NewRect("ComponentFrame", row);
        frame.anchorMax = frame.anchorMin = new Vector2(1.0f, 0.5f);
        frame.pivot = new Vector2(0.5f, 0.5f);
        var painted = KitFieldFrame.Add(frame);
        painted.color = Color.white;
        painted.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // Hidden until ShowComponentFrame places it on the focused component.
        frame.gameObject.SetActive(false);
        return frame;
    }

    // A color row: a text field for the color's text form, with a swatch of the value beside it.
    private void AddColorRow(SettingRow row)
    {
        var go = UnityEngine.Object.Instantiate(_rowTemplate, _content, false);
        go.SetActive(true);
        UiParts.Child(go.transform, "NameLabel").GetComponent<TMP_Text>().text = RowName(row);

        var view = new RowView
        {
            Row = row,
            Rect = go.GetComponent<RectTransform>(),
            Value = UiParts.Child(go.transform, "Amount").GetComponent<TMP_Text>(),
            RestColor = _valueColor,
            Pips = new Image[0],
            Editable = true
        };

        var down = UiParts.Child(go.transform, "Decrease").GetComponent<RectTransform>();
        var up = UiParts.Child(go.transform, "Increase").GetComponent<RectTransform>();
        var leftEdge = down.anchoredPosition.x - down.sizeDelta.x / 2;
        var rightEdge = up.anchoredPosition.x + up.sizeDelta.x / 2;
        // The field stops a swatch width and a gap short of the span's right edge: with a right
        // edge of -20, it ends at -56.
        var fieldRight = rightEdge - KeycapHeight - SwatchGap;
        view.Swatch = AddSwatch(go.transform, rightEdge, view);

        view.Field = AttachField(go.transform, row, field =>
        {
            field.anchorMax = field.anchorMin = new Vector2(1.0f, 0.5f);
            field.pivot = new Vector2(0.5f, 0.5f);
            field.anchoredPosition = new Vector2((leftEdge + fieldRight) / 2, 0);
            field.sizeDelta = new Vector2(fieldRight - leftEdge, KeycapHeight);
        }, TextAlignmentOptions.Left);
        if (view.Field != null)
        {
            view.Value.gameObject.SetActive(false);
        }

        MakeStop(view, go);
        Rows.Add(view);
    }

    // The color swatch over a checker background; with a picker it opens the picker on click.
    private Image AddSwatch(Transform row, float right, RowView view)
    {
        var swatch = UiParts.NewRect("Swatch", row);
        swatch.anchorMax = swatch.anchorMin = new Vector2(1.0f, 0.5f);
        swatch.pivot = new Vector2(0.5f, 0.5f);
        // With a 28-wide swatch, a center 14 in from the right edge puts the swatch's right side
        // on that edge.
        swatch.anchoredPosition = new Vector2(right - PlateGap, 0);
        swatch.sizeDelta = new Vector2(KeycapHeight, KeycapHeight);
        swatch.gameObject.AddComponent<Image>().sprite = MedallionArt.Checker;
        var fillRect = UiParts.NewRect("Color", swatch);
        UiParts.Stretch(fillRect);
        fillRect.offsetMin = new Vector2(SwatchInset, SwatchInset);
        fillRect.offsetMax = new Vector2(-SwatchInset, -SwatchInset);
        var fill = fillRect.gameObject.AddComponent<Image>();
        fill.raycastTarget = false;

        var frame = KitFieldFrame.Add(swatch);
        frame.color = KitFieldFrame.RestColor;

        // Without a picker the swatch shows the color but cannot be clicked.
        if (_picker != null)
        {
            UiParts.Hook(UiParts.HoverButton(swatch.gameObject, frame, KitFieldFrame.RestColor), () => SwatchClicked(view),
                         ViewListeners);
        }

        return fill;
    }

    private void SwatchClicked(RowView view)
    {
        // While a picker is open, any swatch click only clears the selection; it neither closes
        // the picker nor moves it to another row.
        if (_pickerView == null)
        {
            OpenPicker(view);
        }
        else
        {
            DeselectButton();
        }
    }

    // Clears the selection, except while the search field is being typed in.
    private void DeselectButton()
    {
        // Clearing the selection while the search field is being typed in would end that typing.
        if (EventSystem.current != null && !TextEntry.IsEditing(_searchField))
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    // True while keyboard navigation is on or the game is not in mouse mode.
    private bool PadMode
        => _keyNavigation || MenuManager.CurrentInputMode != MenuManager.InputMode.Mouse;

    // Marks a frame with mouse movement or a mouse click.
    internal static void TrackMouse()
    {
        // No mouse means the frame never records mouse use.
        var mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        if (mouse.delta.ReadValue() != Vector2.zero || mouse.leftButton.wasPressedThisFrame
                                                    || mouse.rightButton.wasPressedThisFrame)
        {
            _mouseUsedFrame = Time.frameCount;
        }
    }

    private void TickKeyNavigation(EventSystem events)
    {
        var move = events.currentInputModule?.TryCast<InputSystemUIInputModule>()?.move?.action;
        // A keyboard move is an arrow press this frame whose control comes from a keyboard; mouse
        // use counts if it happened since the previous key tick.
        var input = new KeyNavigationInput
        {
            MouseMode = MenuManager.CurrentInputMode == MenuManager.InputMode.Mouse,
            KeyNavigate = move != null && move.WasPressedThisFrame() && move.activeControl?.device?.TryCast<Keyboard>() != null,
            MouseUsed = _mouseUsedFrame > _keyTickFrame
        };
        _keyTickFrame = Time.frameCount;

        var wasKeyNavigation = _keyNavigation;
        _keyNavigation = KeyNavigation.Next(wasKeyNavigation, input);
        // Only the moment navigation switches on needs work; staying on or switching off does
        // nothing here.
        if (wasKeyNavigation || !_keyNavigation)
        {
            return;
        }

        // Keyboard navigation just started: select a stop in the tab unless one already is.
        var selected = events.currentSelectedGameObject;
        if (selected != null && selected.transform.IsChildOf(_area))
        {
            return;
        }

        // Fallbacks in order: the last stop while shown, the view's first stop, then the search
        // stop.
        var stop = Shown(_lastStop) ?? FirstContentStop() ?? Shown(_searchStop);
        if (stop != null)
        {
            events.SetSelectedGameObject(stop.gameObject);
        }
    }

    private static void SetNavigation(Selectable selectable, Navigation.Mode mode)
    {
        // Navigation is a struct, so it is copied, changed and assigned back.
        var navigation = selectable.navigation;
        navigation.mode = mode;
        selectable.navigation = navigation;
    }

    // The first shown row's stop.
    private Selectable FirstStop()
        => Rows.Where(view => view.Shown).Select(view => view.Stop).FirstOrDefault(stop => stop != null);

    // The page's first stop: its first row, else the advanced header, else the all-mods button.
    private Selectable FirstPageStop()
    {
        // Only rows that are shown and have a stop are considered.
        var stop = FirstStop();
        if (stop == null)
        {
            stop = Shown(_advancedHeaderButton);
            if (stop == null)
            {
                stop = _allModsButton.GetComponent<Button>();
            }
        }

        return stop;
    }

    private Selectable FirstContentStop()
    {
        if (!OnModPage)
        {
            return FirstShownPlate();
        }

        return FirstPageStop();
    }

    // The control to select once the search field lets go of the focus.
    private void FocusAfterSearch(Selectable next)
    {
        _searchFocusNext = next;
    }

    // Vertical moves between the search stop and the content: down off the stop goes to the first content
    // stop, and up off a control with no upper neighbor in the content goes to the stop.
    internal bool PadMoveVertical(Selectable control, bool up)
    {
        // During a key capture the move is consumed, so the capture receives the key.
        if (KeyCapture.IsBlockingInput)
        {
            return true;
        }

        // Without a shown search stop, while any text is being typed or a flags box is open, the
        // menu's own navigation handles the move.
        if (Shown(_searchStop) == null || control == null || EventSystem.current == null || TextEntry.IsEditingAny
            || control.navigation.mode == Navigation.Mode.None || FlagsBox.IsOpen)
        {
            return false;
        }

        // Down from the search stop goes to the first content stop; up is consumed and goes
        // nowhere.
        if (control.Pointer == _searchStop.Pointer)
        {
            var next = up ? null : FirstContentStop();
            if (Shown(next) != null)
            {
                EventSystem.current.SetSelectedGameObject(next.gameObject);
            }

            return true;
        }

        if (!up || !control.transform.IsChildOf(_area))
        {
            return false;
        }

        // A content control with no upper neighbor inside the content goes to the search stop; a
        // control outside the content does so only when it has no upper neighbor at all.
        var above = control.FindSelectableOnUp();
        var inContent = control.transform.IsChildOf(_content);
        if (above != null && (above.transform.IsChildOf(_content) || !inContent))
        {
            return false;
        }

        EventSystem.current.SetSelectedGameObject(_searchStop.gameObject);
        return true;
    }

    private RowView StopView(Selectable control)
        => control == null ? null : Rows.FirstOrDefault(view => view.Stop != null && view.Stop.Pointer == control.Pointer);

    private RowView FocusedRow(GameObject selected)
        => selected == null ? null : Rows.FirstOrDefault(view => view.Stop != null && view.Stop.gameObject.Pointer == selected.Pointer);

    // The rebuilt view's selectables are refreshed and the focus moved on the next tick.
    private void FocusAfterViewChange(Selectable next)
    {
        // Consumed by TickFocus once the rebuilt objects can be selected.
        _refreshMenu = true;
        _focusNext = next;
    }

    // Left and right on a row: steps its value, or moves between a vector row's components.
    internal bool PadMove(Selectable control, bool right)
    {
        // Only row stops step; any other control leaves the move to the menu.
        var view = StopView(control);
        if (view == null)
        {
            return false;
        }

        // PadRow.Act decides from the row and whether it has a field to type into; any row stop
        // consumes the press even when nothing happens.
        var action = PadRow.Act(view.Row, right ? PadPress.StepRight : PadPress.StepLeft, view.TypeTarget != null);
        if (action == PadAction.StepBack || action == PadAction.StepForward)
        {
            StepRow(view.Row, action == PadAction.StepForward);
        }
        else if (action == PadAction.PreviousComponent || action == PadAction.NextComponent)
        {
            if (view.Fields != null)
            {
                // Clamped: moving next on the last of three components keeps it at index 2.
                view.Component = Math.Clamp(view.Component + (action == PadAction.NextComponent ? 1 : -1), 0, view.Fields.Length - 1);
            }
        }

        return true;
    }

    // Submit on a row: steps it forward, or starts typing in its field on the next tick.
    private void PadSubmit(RowView view)
    {
        var action = PadRow.Act(view.Row, PadPress.Submit, view.TypeTarget != null);
        switch (action)
        {
        case PadAction.StepForward:
            StepRow(view.Row, true);
            break;
        case PadAction.Type:
            // The field is selected on the next tick by TickFocus.
            _typeNext = view;
            break;
        }
    }

    // True when the UI input module's submit action was performed this update.
    private static bool SubmitPerformed(EventSystem events)
    {
        var input = events.currentInputModule?.TryCast<InputSystemUIInputModule>();
        var action = input?.submit?.action;
        // Read from the input system's submit action this update, not from a UI event.
        return action != null && action.WasPerformedThisDynamicUpdate();
    }

    private void TickFocus()
    {
        var events = EventSystem.current;
        if (events == null)
        {
            return;
        }

        // Key navigation updates first, so PadMode below reflects this frame.
        TickKeyNavigation(events);
        var padMode = PadMode;
        // The queued typing row is consumed once; it must still be in Rows, as a rebuild may have
        // replaced it.
        var typing = _typeNext;
        _typeNext = null;
        if (padMode && typing != null && Rows.Contains(typing) && typing.TypeTarget != null)
        {
            events.SetSelectedGameObject(typing.TypeTarget.gameObject);
            // Selecting a field ends this tick, leaving the rest for the next frame.
            return;
        }

        var typeSearch = _typeSearchNext;
        _typeSearchNext = false;
        if (padMode && typeSearch && _searchField != null && _searchField.gameObject.activeInHierarchy)
        {
            events.SetSelectedGameObject(_searchField.gameObject);
            return;
        }

        // The menu refreshes its selectables before the queued focus target is selected.
        if (_refreshMenu)
        {
            _refreshMenu = false;
            _area.GetComponentInParent<Menu>()?.RefreshSelectables();
            if (padMode && _focusNext != null && _focusNext.gameObject.activeInHierarchy)
            {
                events.SetSelectedGameObject(_focusNext.gameObject);
            }

            // The target is dropped even when it was not selected, so it cannot fire later.
            _focusNext = null;
        }

        if (padMode && _searchFocusNext != null)
        {
            if (_searchFocusNext.gameObject.activeInHierarchy)
            {
                events.SetSelectedGameObject(_searchFocusNext.gameObject);
            }

            _searchFocusNext = null;
        }

        var selected = events.currentSelectedGameObject;
        if (!padMode)
        {
            // With the mouse, nothing in the tab but a text field stays selected.
            if (selected != null && selected.transform.IsChildOf(_area) && selected.GetComponent<TMP_InputField>() == null)
            {
                // Text fields stay selected so typing continues; anything else in the tab is
                // deselected.
                events.SetSelectedGameObject(null);
            }

            ShowFocusFrame(null, false);
            return;
        }

        var focused = FocusedRow(selected);
        var onSearchStop = IsSearchStop(selected);
        if (focused != null || onSearchStop)
        {
            var stop = focused != null ? focused.Stop : _searchStop;
            // Whether this stop was already the last stop, compared by native pointer.
            var wasActive = _lastStop != null && _lastStop.Pointer == stop.Pointer;
            _lastStop = stop;

            // A submit counts only on a stop that was already selected before this frame.
            if (wasActive && SubmitPerformed(events))
            {
                if (focused != null)
                {
                    PadSubmit(focused);
                }
                else
                {
                    // A submit on the search stop starts typing in the search field on the next
                    // tick.
                    _typeSearchNext = true;
                }
            }
        }
        else if (selected == null && _lastStop != null && _lastStop.gameObject.activeInHierarchy && !TextEntry.IsEditingAny)
        {
            // A lost selection comes back onto the last stop.
            selected = _lastStop.gameObject;
            events.SetSelectedGameObject(selected);
            focused = FocusedRow(selected);
            onSearchStop = IsSearchStop(selected);
        }

        ShowFocusFrame(focused, onSearchStop);
        // The frames update every tick, while the scroll follows only a newly selected object.
        var identity = selected == null ? IntPtr.Zero : selected.Pointer;
        if (identity == _followed)
        {
            return;
        }

        _followed = identity;

        // A newly selected content item scrolls into view.
        if (selected != null && selected.transform.IsChildOf(_content))
        {
            // Only items in the scrolled content are followed; the search stop and action bar stay
            // put.
            FollowFocus(selected.GetComponent<RectTransform>());
        }
    }

    private bool IsSearchStop(GameObject selected)
        => selected != null && _searchStop != null && selected.Pointer == _searchStop.gameObject.Pointer;

    // The focus frame shows on the focused row or the search stop.
    private void ShowFocusFrame(RowView focused, bool onSearchStop)
    {
        // Frames are toggled only when their state differs from the wanted one.
        if (_searchStopFrame != null && _searchStopFrame.activeSelf != onSearchStop)
        {
            _searchStopFrame.SetActive(onSearchStop);
        }

        foreach (var view in Rows)
        {
            var isFocused = ReferenceEquals(view, focused);
            if (view.FocusFrame != null && view.FocusFrame.activeSelf != isFocused)
            {
                view.FocusFrame.SetActive(isFocused);
            }

            if (view.ComponentFrame != null)
            {
                ShowComponentFrame(view, isFocused);
            }
        }
    }

    // A focused vector row frames its current component while none of its fields is being typed in.
    private static void ShowComponentFrame(RowView view, bool focused)
    {
        // -1 hides the frame; the cached FrameAt skips work while the target is unchanged.
        var at = focused && !view.IsEditing ? view.Component : -1;
        if (at == view.FrameAt)
        {
            return;
        }

        view.FrameAt = at;
        if (at >= 0)
        {
            // The frame copies the field's position and size, which share its right-middle
            // anchoring.
            view.ComponentFrame.anchoredPosition = view.FieldRects[at].anchoredPosition;
            view.ComponentFrame.sizeDelta = view.FieldRects[at].sizeDelta;
        }

        view.ComponentFrameObject.SetActive(at >= 0);
    }

    // Scrolls the item into view with a margin, in one step.
    private void FollowFocus(RectTransform item)
    {
        if (item == null)
        {
            return;
        }

        var viewport = _scroll.viewport.rect.height;
        var total = _content.rect.height;
        // Content no taller than the viewport cannot scroll.
        var scrollRange = total - viewport;
        if (scrollRange <= 0)
        {
            return;
        }

        var (bottom, top) = LocalBounds(item, _content);
        var bounds = _content.rect;
        // Offsets are measured down from the content's top: normalized 1 is the top, so with a
        // range of 600 at 0.5 the offset is 300.
        var offset = ScrollFollow.Offset(
            (1 - _scroll.verticalNormalizedPosition) * scrollRange,
            viewport, total, bounds.yMax - top.y, bounds.yMax - bottom.y,
            FocusScrollMargin);

        // Velocity is zeroed so inertia cannot drift past the target; an offset of 450 gives 1 -
        // 450 / 600 = 0.25.
        _scroll.velocity = Vector2.zero;
        _scroll.verticalNormalizedPosition = 1 - offset / scrollRange;
    }

    // Opens the picker beside a color row, remembering the row's state to restore on close.
    private void OpenPicker(RowView view)
    {
        if (_picker == null)
        {
            return;
        }

        try
        {
            // _pickerView stays null during setup, so a color change the controller reports while
            // SelectColor runs is ignored by PickerChanged.
            _pickerView = null;
            _pickerBefore = _page.Remember(view.Row);
            _pickerHint.text = ModStrings.Get("picker.hint");
            _picker.gameObject.SetActive(true);
            PlaceBeside(_picker, view.Swatch.transform.parent.GetComponent<RectTransform>());
            // A row with no color starts the picker at white; alpha is left out because the picker
            // has none.
            var current = _page.ColorOf(view.Row) ?? new Rgba(255, 255, 255, 255);
            _pickerShown = new Rgba(current.R, current.G, current.B, 255);
            _pickerController.SelectColor(new Color32(current.R, current.G, current.B, 255));
            _pickerView = view;

            _tooltip.Hide();
            _hoveredRow = -1;
            DeselectButton();
        }
        catch (Exception e)
        {
            // Any failure while opening removes the picker for good.
            DropPicker(e);
        }
    }

    // Closes the picker and restores the row's state from before it opened.
    private void ClosePicker()
    {
        // Only a picker that was open restores its row; on the list, with no page, nothing is
        // restored.
        var opened = _pickerView != null;
        HidePicker();
        if (!opened || _page == null)
        {
            return;
        }

        _page.Restore(_pickerBefore);
        RefreshPage();
    }

    private void HidePicker()
    {
        // The row keeps whatever the picker staged.
        _pickerView = null;
        if (_picker != null)
        {
            _picker.gameObject.SetActive(false);
        }

        DeselectButton();
    }

    // A picker that failed is destroyed and not used again.
    private void DropPicker(Exception e)
    {
        Plugin.Log.LogError($"The color picker failed and is not used again; color rows keep their hex field and swatch: {e}");
        _pickerView = null;
        if (_picker != null)
        {
            _picker.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_picker.gameObject);
        }

        // With these null, no new swatch hooks the picker, and existing swatch clicks stop at
        // OpenPicker's null check.
        _picker = null;
        _pickerController = null;
    }

    // A picked color is committed as the row's text, keeping the staged alpha.
    private void PickerChanged(Color color)
    {
        // Ignores reports while the picker is closed or being set up.
        if (_pickerView == null || _page == null)
        {
            return;
        }

        try
        {
            var shown = new Rgba(ChannelByte(color.r), ChannelByte(color.g), ChannelByte(color.b), 255);

            // Changes within rounding of the shown color are ignored.
            if (Near(shown, _pickerShown))
            {
                return;
            }

            _pickerShown = shown;

            // Alpha comes from the row's current color, or 255 without one, so picking never
            // changes transparency.
            var alpha = _page.ColorOf(_pickerView.Row)?.A ?? (byte)255;
            // The picked color goes through the same typed-text path as the field, so refusals
            // show the same note.
            CommitTyped(_pickerView.Row, ColorText.Format(new Rgba(shown.R, shown.G, shown.B, alpha), ColorText.Free));
        }
        catch (Exception e)
        {
            DropPicker(e);
        }
    }

    private bool Near(Rgba a, Rgba b)
        => Math.Abs(a.R - b.R) <= 1 && Math.Abs(a.G - b.G) <= 1 && Math.Abs(a.B - b.B) <= 1;

    /// <summary>
    /// Clamped to 0..1 and rounded: 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private byte ChannelByte(float channel) => (byte)Mathf.RoundToInt(Mathf.Clamp01(channel) * 255);

    // Places the rect's pivot just left of the anchor's left edge, kept on screen.
    private void PlaceBeside(RectTransform rect, RectTransform anchor)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        anchor.GetWorldCorners(corners);
        // GetWorldCorners yields bottom-left then top-left first, so this is the middle of the
        // anchor's left edge.
        var middle = (corners[0] + corners[1]) / 2;
        // Eight units further left, scaled, then moved back on screen if it overflows.
        rect.position = middle - new Vector3(8 * rect.lossyScale.x, 0, 0);
        UiParts.KeepOnScreen(rect);
    }

    // A slider row over the setting's range, with a text field over its value label.
    private bool TryAddSliderRow(SettingRow row)
    {
        GameObject go = null;
        try
        {
            go = UnityEngine.Object.Instantiate(_sliderRowTemplate, _content, false);
            go.SetActive(true);
            UiParts.Child(go.transform, "NameLabel").GetComponent<TMP_Text>().text = RowName(row);

            var slider = UiParts.Child(go.transform, "Slider").GetComponent<Slider>();

            var (min, max) = row.SliderRange;
            slider.wholeNumbers = false;
            // The setting's range is a double, clamped to float so the slider never gets
            // infinities.
            slider.minValue = (float)Math.Clamp(min, float.MinValue, float.MaxValue);
            slider.maxValue = (float)Math.Clamp(max, float.MinValue, float.MaxValue);
            // The delegate is kept in ViewListeners while the slider holds it.
            UnityAction<float> changed = (Action<float>)(position => SlideRow(row, position));
            ViewListeners.Add(changed);
            slider.onValueChanged.AddListener(changed);

            var label = UiParts.Child(go.transform, "ValueLabel").GetComponent<TMP_Text>();
            var view = new RowView
            {
                Row = row,
                Rect = go.GetComponent<RectTransform>(),
                Value = label,
                RestColor = _sliderValueColor,
                Pips = new Image[0],
                Slider = slider,
                Editable = true
            };

            view.Field = AttachField(label.transform.parent, row, field => PlaceOver(field, label.rectTransform), TextAlignmentOptions.Center);
            if (view.Field != null)
            {
                label.gameObject.SetActive(false);
            }

            MakeStop(view, go);
            Rows.Add(view);
            return true;
        }
        catch (Exception e)
        {
            if (go != null)
            {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }

            // A failure turns sliders off for every later row, which fall back to arrows and
            // typing.
            _sliderRowTemplate = null;
            Plugin.Log.LogError($"The slider failed on '{row.Section}.{row.Key}'; ranged numbers use "
                                + $"arrows and typing instead: {e}");
            return false;
        }
    }

    // A flags row: the dropdown clone with one option per flag, ticked through a FlagsBox.
    private bool TryAddFlagsRow(SettingRow row)
    {
        GameObject go = null;
        try
        {
            go = UnityEngine.Object.Instantiate(_flagsRowTemplate, _content, false);
            // Options are filled while the row is still inactive, then it is shown.
            UiParts.Child(go.transform, "NameLabel").GetComponent<TMP_Text>().text = RowName(row);
            var dropdown = go.GetComponent<TMP_Dropdown>();
            foreach (var flag in row.Flags)
            {
                dropdown.options.Add(new TMP_Dropdown.OptionData(flag.Name));
            }

            go.SetActive(true);
            var view = new RowView
            {
                Row = row,
                Rect = go.GetComponent<RectTransform>(),
                Value = dropdown.captionText,
                RestColor = dropdown.captionText.color,
                Pips = new Image[0],
                Editable = true
            };
            // The box reads ticks from the page and stages each toggle, then redraws the page.
            var box = new FlagsBox(dropdown, row.Flags.Select(flag => flag.Name).ToList(), () => _page.FlagTicks(row), (index, on) =>
            {
                _page.StageFlag(row, index, on);
                RefreshPage();
            });
            view.Flags = box;
            MakeStop(view, go);
            Rows.Add(view);
            _flagBoxes.Add(box);
            return true;
        }
        catch (Exception e)
        {
            if (go != null)
            {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }

            // A failure turns flags boxes off for every later row, which then show their value
            // only.
            _flagsRowTemplate = null;
            Plugin.Log.LogError($"The flags box failed on '{row.Section}.{row.Key}'; flags rows show their "
                                + $"value only: {e}");
            return false;
        }
    }

    // A text field from the first working template; a template that fails is not used again.
    // Selecting the field begins the edit; submit, end of edit or deselect finishes it.
    private TMP_InputField AttachField(Transform parent, SettingRow setting, Action<RectTransform> place, TextAlignmentOptions alignment, Action<string> commit = null)
    {
        // Vector rows pass their own per-component commit; other rows stage the whole typed text.
        commit ??= text => CommitTyped(setting, text);
        for (var i = 0; i < FieldTemplates.Length; i++)
        {
            if (FieldTemplates[i] == null)
            {
                continue;
            }

            GameObject clone = null;
            try
            {
                clone = UnityEngine.Object.Instantiate(FieldTemplates[i], parent, false);
                clone.name = "Field";
                clone.SetActive(true);
                place(clone.GetComponent<RectTransform>());
                var field = clone.GetComponent<TMP_InputField>();
                field.textComponent.alignment = alignment;

                // Selection opens an edit session that owns the commit; submit, end of edit and
                // deselect each hand the final text to TextEntry.Finish.
                HookText(field.onSelect, _ => TextEntry.Begin(field, commit));
                HookText(field.onSubmit, text => TextEntry.Finish(field, text));
                HookText(field.onEndEdit, text => TextEntry.Finish(field, text));
                HookText(field.onDeselect, text => TextEntry.Finish(field, text));
                return field;
            }
            catch (Exception e)
            {
                if (clone != null)
                {
                    clone.SetActive(false);
                    UnityEngine.Object.Destroy(clone);
                }

                // The failing template is never tried again, and the loop moves on to the next
                // one.
                FieldTemplates[i] = null;
                Plugin.Log.LogError($"Text field template {i} failed on '{setting.Section}.{setting.Key}' "
                                    + $"and is not used again: {e}");
            }
        }

        return null;
    }

    // A value row's field: over the value column, or across the arrows' span when wide.
    private void PlaceField(RectTransform field, Transform row, bool wide)
    {
        var down = UiParts.Child(row, wide ? "Decrease" : "Amount").GetComponent<RectTransform>();
        var up = UiParts.Child(row, wide ? "Increase" : "Amount").GetComponent<RectTransform>();
        // From the left edge of the left control to the right edge of the right one: Decrease
        // centered at -260 and 40 wide, Increase at -40 and 40 wide, gives -280 to -20, centered
        // at -150.
        var left = down.anchoredPosition.x - down.sizeDelta.x / 2;
        var right = up.anchoredPosition.x + up.sizeDelta.x / 2;
        field.anchorMax = field.anchorMin = new Vector2(1.0f, 0.5f);
        field.pivot = new Vector2(0.5f, 0.5f);
        field.anchoredPosition = new Vector2((left + right) / 2, 0);
        field.sizeDelta = new Vector2(right - left, FieldHeight);
    }

    // A slider row's field: over its value label, at the field height.
    private void PlaceOver(RectTransform field, RectTransform label)
    {
        // The field copies the label's rect and keeps its width at the field height.
        UiParts.CopyRect(label, field);
        field.sizeDelta = new Vector2(label.sizeDelta.x, FieldHeight);
    }

    // Listeners are kept referenced for as long as their view stands.
    private void HookText(UnityEvent<string> textEvent, Action<string> action) => HookText(textEvent, action, ViewListeners);

    private static void HookText(UnityEvent<string> textEvent, Action<string> action, List<object> keep)
    {
        // The converted listener is kept in the given list for as long as the event may call it.
        UnityAction<string> listener = action;
        keep.Add(listener);
        textEvent.AddListener(listener);
    }

    // A key row: the binding's keys as keycaps; clicking it starts a key capture.
    private void AddKeyRow(SettingRow row)
    {
        var go = UnityEngine.Object.Instantiate(_keyRowTemplate, _content, false);
        go.SetActive(true);
        UiParts.Child(go.transform, "Button/Action Name").GetComponent<TMP_Text>().text = RowName(row);
        var view = new RowView
        {
            Row = row,
            Rect = go.GetComponent<RectTransform>(),
            RestColor = _keyTextColor,
            Keycaps = UiParts.Child(go.transform, "Button/Keycaps"),
            Pips = new Image[0],
            Editable = true
        };
        // A click on the row starts capture; the hook is retired with the view.
        UiParts.Hook(go.GetComponent<Button>(), () => StartCapture(view), ViewListeners);
        MakeStop(view, go);
        Rows.Add(view);
    }

    // Starts a key capture, unless the click is the one that cancelled a capture.
    private void StartCapture(RowView view)
    {
        // The click that ended a capture would otherwise start a new one.
        if (KeyCapture.IsCancelingClick(view.Row))
        {
            return;
        }

        KeyCapture.Start(
            view.Row,
            view.Row.Kind == ValueKind.KeyboardShortcut,
            (main, held) =>
            {
                if (!_page.StageCapture(view.Row, main, held))
                {
                    Plugin.Log.LogWarning($"Key capture for '{view.Row.Section}.{view.Row.Key}' refused '{main}' "
                                          + $"with [{string.Join(", ", held)}]: not a key name this setting accepts.");
                }

                RefreshPage();
            },
            RefreshPage);
        // Shows an awaiting label until the capture's callbacks redraw the page.
        ShowKeycaps(view, new[] { ModStrings.Get("row.awaiting_key") }, _nameColor, _nameColor);
    }

    // The row's name, with a small marker when a change needs a restart or a world reload.
    private string RowName(SettingRow row)
    {
        var marker = TimingMarker(row.Timing);
        if (marker != null)
        {
            // TextMeshPro tags draw the marker in the accent color at 75% size after two spaces.
            return $"{row.DisplayName}  <color=#{ColorUtility.ToHtmlStringRGB(_nameColor)}><size=75%>{marker}</size></color>";
        }

        return row.DisplayName;
    }

    private static string TimingMarker(EffectTiming timing)
        => timing switch
        {
            EffectTiming.WorldReload => KitStrings.WorldReloadMarker,
            EffectTiming.Restart => ModStrings.Get("row.restart"),
            _ => null
        };

    private void ShowArrow(Transform arrow, Action step)
    {
        arrow.gameObject.SetActive(true);
        UiParts.Hook(arrow.GetComponent<Button>(), step, ViewListeners);
    }

    // One pip per value, spread across the holder.
    private Image[] AddPips(Transform holder, int count)
    {
        holder.gameObject.SetActive(true);
        var layout = holder.GetComponent<HorizontalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        var item = UiParts.Child(holder, "item").gameObject;
        // The holder starts with one item, so count minus one copies are added.
        for (var i = 1; i < count; i++)
        {
            UnityEngine.Object.Instantiate(item, holder, false);
        }

        return holder.GetComponentsInChildren<Image>(true).ToArray();
    }

    // The tooltip follows the hovered row, or the focused row while navigating by keys.
    private void UpdateTooltip()
    {
        var point = (Vector2)Input.mousePosition;
        var hovered = -1;
        // While the mouse is over an open picker, rows under it do not count as hovered.
        var overPicker = _pickerView != null && RectTransformUtility.RectangleContainsScreenPoint(_picker, point, null);
        // In pad mode the tooltip follows the focused row, anchored at its bottom-left plus a
        // scaled indent.
        if (PadMode)
        {
            var focused = FocusedRow(EventSystem.current?.currentSelectedGameObject);
            hovered = focused == null ? -1 : Rows.IndexOf(focused);
            if (focused != null)
            {
                var corners = new Il2CppStructArray<Vector3>(4);
                focused.Rect.GetWorldCorners(corners);
                point = new Vector2(corners[0].x + FocusTooltipIndent * focused.Rect.lossyScale.x, corners[0].y);
            }
        }
        else if (!overPicker && RectTransformUtility.RectangleContainsScreenPoint(_scroll.viewport, point, null))
        {
            for (var i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].Shown && RectTransformUtility.RectangleContainsScreenPoint(Rows[i].Rect, point, null))
                {
                    hovered = i;
                    break;
                }
            }
        }

        // The text is rebuilt only when the hovered row changes; an empty text hides the tooltip.
        if (hovered != _hoveredRow)
        {
            _hoveredRow = hovered;
            var text = hovered >= 0 ? TooltipText(Rows[hovered]) : "";
            if (text.Length > 0)
            {
                _tooltip.Show(text);
            }
            else
            {
                _tooltip.Hide();
            }
        }

        // The tooltip moves every tick it is shown.
        if (_tooltip.IsShown)
        {
            _tooltip.Follow(point);
        }
    }

    private string TooltipText(RowView view)
    {
        var row = view.Row;
        var lines = new List<string>();
        // Lines in order: the setting's own text, what enables it, the key-clearing hint, and the
        // timing line, which is always added.
        if (!string.IsNullOrWhiteSpace(row.TooltipText))
        {
            lines.Add(row.TooltipText);
        }

        var need = _page.EnableNeed(row);
        if (need != null)
        {
            lines.Add(NeedLine(need));
        }

        if (row.IsKeyCapture && view.Editable)
        {
            lines.Add(ModStrings.Get("row.clear_hint"));
        }

        lines.Add(TimingLine(row.Timing));
        return string.Join("\n", lines);
    }

    // What another setting needs to be for this row to become editable.
    private static string NeedLine(ConditionNeed need)
    {
        var name = RichText.Plain(need.SettingName);
        // Values are joined with " / " for the set-to, not-set-to, above and below needs.
        var values = RichText.Plain(string.Join(" / ", need.Values));
        return need.Kind switch
        {
            ConditionNeedKind.TurnOn => ModStrings.Get("row.need_turn_on", name),
            ConditionNeedKind.TurnOff => ModStrings.Get("row.need_turn_off", name),
            ConditionNeedKind.SetTo => ModStrings.Get("row.need_set_to", name, values),
            ConditionNeedKind.NotSetTo => ModStrings.Get("row.need_not_set_to", name, values),
            ConditionNeedKind.Above => ModStrings.Get("row.need_above", name, values),
            ConditionNeedKind.Below => ModStrings.Get("row.need_below", name, values),
            ConditionNeedKind.Change => ModStrings.Get("row.need_change", name),
            _ => throw new ArgumentOutOfRangeException(nameof(need), need.Kind, "No tooltip line for this need."),
        };
    }

    private static string TimingLine(EffectTiming timing)
        => timing switch
        {
            EffectTiming.Restart => ModStrings.Get("row.timing_restart"),
            EffectTiming.WorldReload => KitStrings.WorldReloadLine,
            EffectTiming.AtOnce => KitStrings.AtOnceLine,
            EffectTiming.ProbablyAtOnce => ModStrings.Get("row.timing_probably_at_once"),
            _ => ModStrings.Get("row.timing_unknown")
        };

    // The page's action bar: Apply, All Mods and Reset, cloned from the settings menu's own buttons.
    private void AddPageButtons(Transform settings)
    {
        // Built under the area with ContentListeners, so the buttons and their hooks last for the
        // tab's lifetime; the glyph is hidden.
        _applyButton = KitButton.Build(UiParts.Child(settings, "Panel/ButtonApply"), _area, ApplyPage, ContentListeners);
        UiParts.Child(_applyButton.transform, "Glyph").gameObject.SetActive(false);
        _applyButton.gameObject.AddComponent<CanvasGroup>();

        // All Mods goes through LeavePageThen, so staged changes prompt first.
        _allModsButton = KitButton.Build(UiParts.Child(settings, "Panel/ButtonDiscard"), _area, () => LeavePageThen(ShowList), ContentListeners).gameObject;
        _allModsButton.name = "AllModsButton";
        UiParts.FitOwnLabel(_allModsButton);

        _resetButton = KitButton.Build(UiParts.Child(settings, "Panel/ButtonReset"), _area, ResetPage, ContentListeners);
        var reset = _resetButton.gameObject;
        reset.name = "ResetModButton";
        UiParts.Child(reset.transform, "Glyph").gameObject.SetActive(false);
        UiParts.FitOwnLabel(reset);
        // The reset label is narrowed by 16 on each side inside its button.
        UiParts.Label(reset.transform).rectTransform.sizeDelta -= new Vector2(ResetLabelPadding * 2, 0);
        reset.AddComponent<CanvasGroup>();

        // The reset button may grow toward the all-mods button, keeping a gap, centered where it is.
        var allRect = _allModsButton.GetComponent<RectTransform>();
        var resetRect = reset.GetComponent<RectTransform>();
        _resetBaseWidth = resetRect.sizeDelta.x;
        var allRight = allRect.anchoredPosition.x + allRect.sizeDelta.x / 2;
        // Growing equally from its center, the button stays a gap clear of All Mods: reset at
        // x=300 with All Mods' right edge at 0 gives a limit of 2 × (300 - 0 - 10) = 580.
        _resetMaxWidth = 2 * (resetRect.anchoredPosition.x - allRight - ButtonGap);
    }

    // Widens the reset button to its label, within its bounds; a label still too long wraps.
    private void FitResetButton()
    {
        var rect = _resetButton.GetComponent<RectTransform>();
        var label = UiParts.Label(_resetButton.transform);
        // Chrome is the button width outside the label: a 200 button with a 160 label has 40.
        var chrome = rect.sizeDelta.x - label.rectTransform.rect.width;
        label.fontSize = label.fontSizeMax;
        var needed = label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity).x;
        // A label needing 250 gives 290, bounded by the base width and the limit.
        var width = Mathf.Clamp(needed + chrome, _resetBaseWidth, _resetMaxWidth);
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        // Wraps only when even 60% of the label's width exceeds the room: 1000 needed, 580 wide,
        // 540 of room gives 600 > 540.
        label.enableWordWrapping = needed * 0.6f > width - chrome;
    }

    // The plate grid: the reload plate first, then one plate per mod.
    private void FillPlates(IReadOnlyList<Plate> plates)
    {
        var grid = UiParts.NewRect("Plates", _content);
        var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
        // The layout is forced so the new grid's rect is valid before it is measured.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        var viewport = _scroll.viewport ?? throw new InvalidOperationException("The settings page's ScrollRect has no viewport.");
        var scrollbar = (_scroll.verticalScrollbar ?? throw new InvalidOperationException("The settings page's ScrollRect has no vertical scrollbar.")).GetComponent<RectTransform>();
        var (viewMin, viewMax) = LocalBounds(viewport, grid);
        var left = viewMin.x + ViewportMargin;
        // The right edge stops at the scrollbar when it overlaps the viewport: viewport -500..500
        // and a scrollbar from 470 give -480 to 450, so cells are (930 - 28) / 3 ≈ 300.7 wide.
        var right = Math.Min(viewMax.x, LocalBounds(scrollbar, grid).Min.x) - ViewportMargin;
        // The left padding moves the first column from the grid's own left edge to the viewport
        // margin.
        var padLeft = Mathf.CeilToInt(left - grid.rect.xMin);
        var cellWidth = (right - left - (Columns - 1) * PlateGap) / Columns;
        layout.cellSize = new Vector2(cellWidth, PlateHeight);
        layout.spacing = new Vector2(PlateGap, 12f);
        layout.padding = new RectOffset(padLeft, 0, 6, 16);
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = Columns;
        layout.childAlignment = TextAnchor.UpperLeft;

        AddReloadPlate(grid);
        var link = SettingsPlusLink.Read();
        // Custom tabs are read from the parent SettingsMenu, leaving out the game's own tabs.
        var tabs = CustomTabs.Read((_area.GetComponentInParent<SettingsMenu>() ?? throw new InvalidOperationException("The Config Forge tab's content is not under a SettingsMenu.")).MainTabGroup, _ownTabs);
        for (var i = 0; i < plates.Count; i++)
        {
            AddPlate(plates[i], i, grid, link, tabs);
        }

        // Built after the plates so it sits below the grid; ApplyPlateSearch sets whether it
        // shows.
        _noMatchLine = AddCenteredLine("NoModsMatch", ModStrings.Get("search.no_mods"));
    }

    // A centered plain line, two rows tall.
    private GameObject AddCenteredLine(string name, string text)
    {
        var line = UnityEngine.Object.Instantiate(_note.Label.gameObject, _content, false).GetComponent<TMP_Text>();
        line.name = name;
        line.gameObject.SetActive(true);
        line.color = _note.RestColor;
        line.alignment = TextAlignmentOptions.Center;
        line.richText = false;
        line.raycastTarget = false;
        line.text = text;
        // Two value rows tall.
        line.gameObject.AddComponent<LayoutElement>().preferredHeight = 2 * _rowTemplate.GetComponent<LayoutElement>().preferredHeight;
        return line.gameObject;
    }

    // Shows the plates the list search matches.
    private void ApplyPlateSearch()
    {
        // A search typed while on a page does not touch the plate objects.
        if (_view != ListView || _catalog == null)
        {
            return;
        }

        var result = Search.Plates(_catalog.Plates, _listSearch);
        var shown = new HashSet<int>(result.Indices);
        foreach (var plate in PlateObjects)
        {
            plate.Value.SetActive(shown.Contains(plate.Key));
        }

        // The search result also decides whether the reload plate shows.
        _reloadPlate?.gameObject.SetActive(result.ShowsReloadPlate);
        _noMatchLine?.SetActive(Search.IsActive(_listSearch) && result.Indices.Count == 0);
        ScrollToTop();
        _refreshMenu = true;
    }

    // Shows the rows the page search matches; rebuilds when the advanced group's visibility changes.
    private void ApplyPageSearch()
    {
        ClosePicker();
        if (!Search.IsActive(_pageSearch))
        {
            _advancedClickedInSearch = false;
        }

        // Advanced rows exist only while shown, so a change in AdvancedShown needs a rebuild;
        // otherwise only visibility is reapplied.
        if (_page.HasAdvanced && AdvancedShown != Sections.Any(section => section.Advanced))
        {
            RebuildPageRows();
        }
        else
        {
            ApplyVisibility();
        }

        ScrollToTop();
        _refreshMenu = true;
    }

    // The search field, right-aligned with the scroll area at the title's height, with its navigation stop.
    private GameObject BuildSearchField(Transform parent)
    {
        // The seed-field clone is preferred; the plain field is the fallback, and with neither the
        // build throws and the caller runs without search.
        var go = UnityEngine.Object.Instantiate(FieldTemplates[0] ?? FieldTemplates[1] ?? throw new InvalidOperationException("No text field template was built."), parent, false);
        go.name = "SearchField";
        go.SetActive(false);
        var rect = go.GetComponent<RectTransform>();
        var (titleMin, titleMax) = LocalBounds(_pageTitle.rectTransform, parent);
        var right = LocalBounds(_scroll.GetComponent<RectTransform>(), parent).Max.x;
        // Anchored at the parent's pivot, so the positions from LocalBounds in parent space apply
        // directly; the right edge lines up with the scroll area.
        rect.anchorMin = rect.anchorMax = parent.GetComponent<RectTransform>().pivot;
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(right, (titleMin.y + titleMax.y) / 2 - 7f);
        rect.sizeDelta = new Vector2(SearchFieldWidth, FieldHeight);

        var field = go.GetComponent<TMP_InputField>();
        field.textComponent.alignment = TextAlignmentOptions.Left;
        // The placeholder takes the typed text's font, material and size.
        var placeholder = field.placeholder?.TryCast<TMP_Text>();
        if (placeholder != null)
        {
            placeholder.font = field.textComponent.font;
            placeholder.fontSharedMaterial = field.textComponent.fontSharedMaterial;
            placeholder.fontSize = field.textComponent.fontSize;
            placeholder.fontStyle = FontStyles.Normal;
            placeholder.alignment = TextAlignmentOptions.Left;
        }

        field.restoreOriginalTextOnEscape = false;
        // With navigation off, arrow keys never land on the field; the stop built next takes
        // navigation.
        SetNavigation(field, Navigation.Mode.None);
        BuildSearchStop(parent, rect);

        // The edit commits nothing on its own, because the filter already follows every change
        // through SearchChanged.
        HookText(field.onSelect, text => TextEntry.Begin(field, _ => { }), ContentListeners);
        HookText(field.onSubmit, SubmitSearch, ContentListeners);
        HookText(field.onEndEdit, EndSearchTyping, ContentListeners);
        HookText(field.onDeselect, EndSearchTyping, ContentListeners);
        HookText(field.onValueChanged, SearchChanged, ContentListeners);
        return go;
    }

    private void SearchChanged(string text)
    {
        // The text goes to whichever search the current view owns.
        if (OnModPage)
        {
            _pageSearch = text;
            ApplyPageSearch();
            return;
        }

        _listSearch = text;
        ApplyPlateSearch();
    }

    // A selectable over the search field for key navigation, with its own focus frame.
    private void BuildSearchStop(Transform parent, RectTransform field)
    {
        var stop = UiParts.NewRect("SearchStop", parent);
        // The stop copies the field's rect so it covers it exactly.
        stop.anchorMin = field.anchorMin;
        stop.anchorMax = field.anchorMax;
        stop.pivot = field.pivot;
        stop.anchoredPosition = field.anchoredPosition;
        stop.sizeDelta = field.sizeDelta;
        var selectable = stop.gameObject.AddComponent<Selectable>();
        selectable.transition = Selectable.Transition.None;
        SetNavigation(selectable, Navigation.Mode.Explicit);

        var frame = KitFieldFrame.Add(stop);
        frame.name = "FocusFrame";
        frame.color = _nameColor;
        frame.gameObject.SetActive(false);
        stop.gameObject.SetActive(false);
        _searchStop = selectable;
        _searchStopFrame = frame.gameObject;
    }

    // Submitting the search moves the focus to the first result.
    private void SubmitSearch(string text)
    {
        // Only a submit that ends live typing moves the focus.
        if (!TextEntry.IsEditing(_searchField))
        {
            return;
        }

        EndSearchTyping(text);
        // Focus goes to the first result, or back to the stop when nothing matches.
        var next = OnModPage ? FirstStop() : FirstShownPlate();
        FocusAfterSearch(next ?? _searchStop);
    }

    private void EndSearchTyping(string text)
    {
        if (!TextEntry.IsEditing(_searchField))
        {
            return;
        }

        // Recording the frame keeps TypingSearch true for the rest of the frame, so the key that
        // ended typing is not acted on elsewhere.
        _searchEndedFrame = Time.frameCount;
        TextEntry.Finish(_searchField, text);
    }

    // Ctrl+F while the search field is shown.
    private bool SearchShortcutPressed()
    {
        if (_searchField != null && _searchField.gameObject.activeInHierarchy)
        {
            // Either Control key held while F is pressed this frame.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                return Input.GetKeyDown(KeyCode.F);
            }
        }

        return false;
    }

    private void StartSearchTyping()
    {
        EventSystem.current?.SetSelectedGameObject(_searchField.gameObject);
        // Activating the field starts typing at once, with no second click.
        _searchField.ActivateInputField();
    }

    // The plate that reloads every config file from disk.
    private void AddReloadPlate(Transform grid)
    {
        var go = NewPlate(grid, ModStrings.Get("plate.reload_name"), ModStrings.Get("plate.reload_subtitle"), true, out var name);
        AddMedallion(go.transform, name, MedallionArt.Reload, null, true);
        // The highlight is the hover target and rests fully transparent.
        _reloadPlate = FocusButton(go, UiParts.Child(go.transform, "Highlight").GetComponent<Image>(), GlowHidden);
        UiParts.Hook(_reloadPlate, ReloadConfigFiles, ViewListeners);
    }

    // Reloads every config file, rebuilds the list and notes what the changed settings need.
    private void ReloadConfigFiles()
    {
        // Reloads every file in the catalog and logs each changed setting with its timing.
        var result = ConfigWriter.ReloadAll(_catalog);
        foreach (var change in result.Changed)
        {
            var row = change.Row;
            Plugin.Log.LogInfo($"Reloaded {row.PluginGuid} {row.ConfigFileName} [{row.Section}] {row.Key}: "
                               + $"'{change.OldValue}' to '{change.NewValue}'; takes effect: {row.Timing}.");
        }

        // A new catalog reflects the reloaded values before the list is rebuilt.
        _catalog = new ModCatalog(Paths.PluginPath, ModDiscovery.Snapshot(), ModDiscovery.Problems);
        ShowList();
        // Queued after ShowList, so the reload plate takes the focus instead of ShowList's choice.
        FocusAfterViewChange(_reloadPlate);

        var note = ReloadNote.For(result);
        var lines = new List<(string Text, Color Color)>
        {
            (ModStrings.Get("note.reload_done", note.ConfigFilesReloaded, note.SettingsChanged), _note.RestColor)
        };
        lines.AddRange(note.Lines.Select(ReloadNoteText));
        // The note is shown after ShowList, whose SetView clears it.
        _note.Show(lines);
        Plugin.Log.LogInfo($"Reloaded {note.ConfigFilesReloaded} config files; {note.SettingsChanged} settings changed; "
                           + $"{result.ConfigFilesFailed} config files failed.");
    }

    private (string Text, Color Color) ReloadNoteText(ReloadNoteLine line)
        => line.Kind switch
        {
            ReloadNoteKind.Restart => (ModStrings.Get("note.reload_restart", line.Count), _nameColor),
            ReloadNoteKind.WorldReload => (ModStrings.Get("note.reload_world", line.Count), _nameColor),
            _ => throw new ArgumentOutOfRangeException(nameof(line), line.Kind, "No note text for this line kind."),
        };

    // A mod's plate: opens its page, its settings pane, or its custom tab; a plate that cannot open is dimmed.
    private void AddPlate(Plate plate, int plateIndex, Transform grid, SettingsPlusLink link, CustomTabs tabs)
    {
        // Direct plates open the link's pane when it can open; custom-tab plates switch tabs; page
        // plates open only when the mod has settings.
        var kind = DirectPlateRule.KindOf(plate, link != null, link?.CanOpen ?? false, tabs.ByPlugin);
        var opens = kind is PlateKind.Direct or PlateKind.CustomTab || (kind == PlateKind.Page && plate.HasSettings);
        var go = NewPlate(grid, plate.Name, Subtitle(plate, kind), opens, out var nameLabel);
        // Every plate is tracked for the search, including ones that cannot open.
        PlateObjects[plateIndex] = go;
        AddMedallion(go.transform, nameLabel, MedallionArt.FindIcon(plate.Folder, plate.PluginGuids, !opens), plate.Initials, opens);

        // A plate that cannot open shows no highlight.
        if (!opens)
        {
            UiParts.Child(go.transform, "Highlight").gameObject.SetActive(false);
            UiParts.Child(go.transform, "Frame2").GetComponent<Image>().color = UnsupportedFrameColor;
            // A plate that cannot open gets no button, so it is never a navigation stop.
            return;
        }

        var button = FocusButton(go, UiParts.Child(go.transform, "Highlight").GetComponent<Image>(), GlowHidden);

        // The handler is chosen once by kind; the plate index is captured for ShowPage.
        Action choose = kind switch
        {
            PlateKind.Direct => () => OpenDirect(link),
            PlateKind.CustomTab => () => OpenCustomTab(tabs.Button(DirectPlateRule.CustomTabOf(plate, tabs.ByPlugin))),
            _ => () => ShowPage(plateIndex)
        };
        UiParts.Hook(button, choose, ViewListeners);
        PlateButtons[plateIndex] = button;
    }

    // A plate with its name above and a subtitle below, right of the medallion.
    private GameObject NewPlate(Transform grid, string nameText, string subtitleText, bool opens, out TMP_Text name)
    {
        var go = UnityEngine.Object.Instantiate(_plateTemplate, grid, false);
        go.name = "Plate";
        go.SetActive(true);
        name = UiParts.Child(go.transform, "Text (TMP)").GetComponent<TMP_Text>();
        var nameSize = name.fontSize;

        // The subtitle is cloned before the name is restyled, so it starts from the template's
        // style.
        var subtitle = UnityEngine.Object.Instantiate(name.gameObject, go.transform, false).GetComponent<TMP_Text>();
        // The subtitle fills the plate's lower 40% and the name the space from 42% up, both from
        // TextLeft to 10 short of the right edge.
        PlaceText(subtitle, 0, 0.4f, new Vector2(TextLeft, 8), new Vector2(-ViewportMargin / 2, 0), TextAlignmentOptions.TopLeft);
        subtitle.enableWordWrapping = false;
        subtitle.enableAutoSizing = true;
        subtitle.fontSizeMax = nameSize;
        subtitle.fontSizeMin = nameSize * SubtitleMinScale;
        subtitle.color = opens ? SubtitleColor : UnsupportedSubtitleColor;
        subtitle.text = subtitleText;

        PlaceText(name, 0.42f, 1, new Vector2(TextLeft, 0), new Vector2(-ViewportMargin / 2, -8), TextAlignmentOptions.BottomLeft);
        name.enableWordWrapping = true;
        name.fontSize = nameSize * NameSizeScale;
        name.color = opens ? _nameColor : UnsupportedNameColor;
        name.richText = false;
        name.text = nameText;
        return go;
    }

    // Closes the menu and opens the mod's own settings pane.
    private void OpenDirect(SettingsPlusLink link)
    {
        // The menu closes before the link opens the mod's own pane.
        _area.GetComponentInParent<Menu>().Close();
        link.Open();
    }

    // Switches to the mod's own settings tab.
    private void OpenCustomTab(TabButton tab)
    {
        Plugin.Log.LogInfo($"Custom settings tab '{tab.name}' chosen from its plate.");
        // A synthetic pointer click makes the tab button switch tabs as if clicked.
        tab.OnPointerClick(new PointerEventData(EventSystem.current));
    }

    // The plate's subtitle: the version, with what the plate opens or why it cannot.
    private string Subtitle(Plate plate, PlateKind kind)
    {
        if (kind == PlateKind.Direct)
        {
            // Direct plates show only the version, or nothing without one.
            return plate.Version ?? string.Empty;
        }

        var detail = kind switch
        {
            PlateKind.CustomTab => ModStrings.Get("plate.custom_tab"),
            PlateKind.Blocked => ModStrings.Get(GameState<SSSGame.GameState_Play>.IsActive ? "plate.not_host" : "plate.no_world"),
            _ when plate.HasSettings => ModStrings.Get(plate.SettingCount == 1 ? "plate.setting_count_one" : "plate.setting_count_other", plate.SettingCount),
            _ => ModStrings.Get("plate.unsupported")
        };
        // With a version, the version and the detail are combined.
        return plate.Version != null ? ModStrings.Get("plate.version_and_count", plate.Version, detail) : detail;
    }

    // The medallion: a disc with the mod's icon, or its initials in the title font.
    private void AddMedallion(Transform plate, TMP_Text textSource, Sprite icon, string initials, bool opens)
    {
        var medallion = UnityEngine.Object.Instantiate(_medallionTemplate, plate, false);
        medallion.SetActive(true);
        var medallionRect = medallion.GetComponent<RectTransform>();
        medallionRect.anchorMax = medallionRect.anchorMin = new Vector2(0, 0.5f);
        medallionRect.pivot = new Vector2(0, 0.5f);
        medallionRect.anchoredPosition = new Vector2(12, 0);
        medallionRect.sizeDelta = new Vector2(MedallionSize, MedallionSize);
        // The template's icon mask is hidden; the disc below holds the art.
        UiParts.Child(medallion.transform, "IconMask").gameObject.SetActive(false);
        if (!opens)
        {
            medallion.GetComponent<Image>().color = UnsupportedFrameColor;
            (medallion.GetComponent<CanvasGroup>() ?? medallion.AddComponent<CanvasGroup>()).alpha = UnsupportedMedallionAlpha;
        }

        var disc = UiParts.NewRect("Disc", medallion.transform);
        disc.anchorMax = disc.anchorMin = disc.pivot = new Vector2(0.5f, 0.5f);
        disc.sizeDelta = new Vector2(MedallionSize * DiscFraction, MedallionSize * DiscFraction);
        var discImage = disc.gameObject.AddComponent<Image>();
        discImage.sprite = MedallionArt.Disc;
        discImage.color = opens ? DiscColor : UnsupportedDiscColor;
        // The disc masks its children, so icons and initials are clipped to it.
        disc.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        // An icon replaces the initials.
        if (icon != null)
        {
            var iconRect = UiParts.NewRect("Icon", disc);
            UiParts.Stretch(iconRect);
            iconRect.gameObject.AddComponent<Image>().sprite = icon;
            return;
        }

        var title = UnityEngine.Object.Instantiate(textSource.gameObject, disc, false).GetComponent<TMP_Text>();
        UiParts.Stretch(title.rectTransform);
        title.alignment = TextAlignmentOptions.Center;
        title.enableWordWrapping = false;
        title.enableAutoSizing = false;
        title.font = _titleFont;
        title.fontSharedMaterial = _titleFont.material;
        title.color = opens ? InitialsColor : UnsupportedNameColor;
        // One initial is drawn at 40, more at 32.
        title.fontSize = initials.Length <= 1 ? 40 : 32;
        title.text = initials;
    }

    // A text's bottom and top edges as fractions of its parent plate.
    private void PlaceText(TMP_Text text, float bottom, float top, Vector2 offsetMin, Vector2 offsetMax, TextAlignmentOptions alignment)
    {
        var rect = text.rectTransform;
        // Vertical anchors are fractions of the plate's height; horizontal anchors span its full
        // width.
        rect.anchorMin = new Vector2(0, bottom);
        rect.anchorMax = new Vector2(1, top);
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
        text.alignment = alignment;
    }

    // The rect's extent in the given space, from its world corners.
    private (Vector2 Min, Vector2 Max) LocalBounds(RectTransform rect, Transform space)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corners);
        // All four corners are transformed and min/max taken, so rotation or flipped scale still
        // gives a correct box.
        var min = (Vector2)space.InverseTransformPoint(corners[0]);
        var max = min;
        for (var i = 1; i < 4; i++)
        {
            var p = (Vector2)space.InverseTransformPoint(corners[i]);
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }

        return (min, max);
    }

    /// <summary>
    /// The objects and state of one built setting row.
    /// </summary>
    private sealed class RowView
    {
        public SettingRow Row;
        public RectTransform Rect;
        public TMP_Text Value;
        public Color RestColor;
        public Transform Keycaps;
        public Image[] Pips;
        public Slider Slider;
        public TMP_InputField Field;
        public TMP_InputField[] Fields;
        /// <summary>
        /// Index of a vector row's focused component, clamped by PadMove to the field count.
        /// </summary>
        public int Component;
        public RectTransform ComponentFrame;
        public GameObject ComponentFrameObject;
        public RectTransform[] FieldRects;
        public Image Swatch;
        public FlagsBox Flags;
        public Selectable Stop;
        public GameObject FocusFrame;
        public bool Editable;
        /// <summary>
        /// Component index the frame currently shows, -1 while hidden.
        /// </summary>
        public int FrameAt = -1;
        /// <summary>
        /// True until the filter hides the row.
        /// </summary>
        public bool Shown = true;

        // The field typing goes to: the current component's, or the row's single field.
        public TMP_InputField TypeTarget => Fields == null ? Field : Fields[Component];

        /// <summary>
        /// True when the row's field, or any of its component fields, is being typed in.
        /// </summary>
        public bool IsEditing
        {
            get
            {
                if (Fields == null)
                {
                    return TextEntry.IsEditing(Field);
                }

                for (var i = 0; i < Fields.Length; i++)
                {
                    if (TextEntry.IsEditing(Fields[i]))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    /// <summary>
    /// One built section: its headers and rows, matched against search results by advanced flag,
    /// config file and name.
    /// </summary>
    private sealed class SectionView
    {
        public bool Advanced;
        public string ConfigFileId;
        public string Name;
        public GameObject FileHeader;
        public GameObject Header;
        public readonly List<RowView> Rows = new List<RowView>();
    }
}
