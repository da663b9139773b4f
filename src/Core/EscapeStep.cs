namespace AskaConfigForge.Core;

/// <summary>
/// What one Escape leaves behind on the mod settings tab, innermost layer first (see
/// <see cref="EscapeLayers.Decide"/>): an open picker is cancelled; an edit (a box being typed in, or a
/// key being captured) ends alone, keeping the page and its staged values; a search with text is cleared,
/// and typing into an empty search ends; an idle mod page returns to the plate list; and only the plate
/// list, or a tab no longer shown, hands Escape to the game, whose own handling closes the menu.
/// </summary>
public enum EscapeStep
{
    /// <summary>Not returned by <see cref="EscapeLayers.Decide"/>.</summary>
    Pass,
    /// <summary>Not returned by <see cref="EscapeLayers.Decide"/>.</summary>
    CancelModal,
    /// <summary>A picker is open, so Escape cancels it.</summary>
    CancelPicker,
    /// <summary>An idle mod page: Escape returns to the plate list, asking first when changes are staged.</summary>
    ReturnToList,
    /// <summary>Something is being typed: a key capture, a box, or an empty search; Escape ends only that.</summary>
    EndEdit,
    /// <summary>The search holds text; Escape clears it.</summary>
    ClearSearch,
    /// <summary>Nothing of ours is left to close: Escape goes to the game, which closes the menu.</summary>
    LeaveToGame,
}
