namespace AskaConfigForge.Core;

/// <summary>
/// What a controller press means for a row in the list: a vector row moves
/// between its components, the accept button types into a shown field or
/// steps a choice, and a horizontal press steps a row that has arrows.
/// Read-only and key-capture rows take no presses.
/// </summary>
public static class PadRow
{
    /// <summary>What a press does to a row in the list.</summary>
    public static PadAction Act(SettingRow row, PadPress press, bool fieldShown)
    {
        if (row.ReadOnly || row.IsKeyCapture)
        {
            return PadAction.None;
        }

        if (row.Control == ControlKind.Vector && press != PadPress.Submit)
        {
            return press == PadPress.StepLeft ? PadAction.PreviousComponent : PadAction.NextComponent;
        }

        if (press == PadPress.Submit)
        {
            return fieldShown ? PadAction.Type : row.IsChoice ? PadAction.StepForward : PadAction.None;
        }

        // A horizontal press does what the row's arrows do, and nothing on a
        // row without them.
        return !row.HasArrows
            ? PadAction.None
            : press == PadPress.StepRight ? PadAction.StepForward : PadAction.StepBack;
    }
}
