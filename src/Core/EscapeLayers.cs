namespace AskaConfigForge.Core;

/// <summary>Which layer one Escape press leaves behind.</summary>
public static class EscapeLayers
{
    /// <summary>The layers innermost first, so one press leaves the topmost one.</summary>
    public static EscapeStep Decide(bool settingsOpen, bool pickerOpen, bool editingSetting,
        bool onModPage, bool searchHasText, bool typingSearch)
    {
        if (!settingsOpen) return EscapeStep.LeaveToGame;
        if (pickerOpen) return EscapeStep.CancelPicker;
        if (editingSetting) return EscapeStep.EndEdit;
        if (searchHasText) return EscapeStep.ClearSearch;
        if (typingSearch) return EscapeStep.EndEdit;
        return onModPage ? EscapeStep.ReturnToList : EscapeStep.LeaveToGame;
    }
}
