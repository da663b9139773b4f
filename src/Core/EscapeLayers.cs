namespace AskaConfigForge.Core;

/// <summary>
/// What Escape undoes when a player uses the mod settings page, in order. There is one Escape, and
/// it works the way the rest of the page is said to: held values are the page's working draft, known
/// settings are values nobody has touched, and the option the draft was taken from is the saved value,
/// so backing out always reaches a place someone chose rather than a transient state.
///
/// The layers run levelheaded-first. The modal confirms a one-off action and keeps every draft, the
/// binding picker only opens from the panel beneath it, the editors hold a keystroke only while their
/// panel is the one being looked at, and the search is owned by the page's own canvas. The order is
/// the order the menu stacks in, which is what the player reads as "this layer first".
///
/// The last three layers are the ones that used to quit the whole page. A key panel is a picked value,
/// so Escape abandons the pick and returns to the list rather than quitting; on the list, a typed
/// search clears an empty search and ends the typing, and only a search already empty lets Escape
/// leave the tab, whose own key-down callback closes the menu behind it.
/// </summary>
internal enum EscapeStep
{
    /// <summary>Nothing of ours is open, so Escape belongs to the game.</summary>
    Pass,
    /// <summary>The Yes/No confirm is open above everything else.</summary>
    CancelModal,
    /// <summary>The binding picker is open with nothing held, so Escape cancels it.</summary>
    CancelPicker,
    /// <summary>A key panel is open; Escape returns to the control list with its held staging.</summary>
    ReturnToList,
    /// <summary>Something is being typed: a binding press, or a box.</summary>
    EndEdit,
    /// <summary>The search still has typing to give back; Escape clears it.</summary>
    ClearSearch,
    /// <summary>Nothing held here: Escape leaves the tab to the page's own close handling.</summary>
    LeaveTab,
}

/// <summary>
/// The decision, read off the state and held out of Unity so it can be checked without one. <c>TabShown</c>
/// is false when this tab is no longer on the page: a player can leave for another tab while a picker
/// or an edit is still open, and that stale state must not quietly own the menu's next Escape.
/// </summary>
internal static class EscapeLayers
{
    public static EscapeStep Decide(
        bool modOpen, bool pickerOpen, bool editing,
        bool onModPage, bool searchHasText, bool typingSearch)
    {
        if (!modOpen) return EscapeStep.Pass;
        if (pickerOpen) return EscapeStep.CancelPicker;
        if (onModPage && editing) return EscapeStep.ReturnToList;
        if (editing) return EscapeStep.EndEdit;
        if (typingSearch) return EscapeStep.ClearSearch;
        if (searchHasText) return EscapeStep.ClearSearch;
        return EscapeStep.LeaveTab;
    }
}
