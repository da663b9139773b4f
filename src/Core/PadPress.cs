namespace AskaConfigForge.Core;

/// <summary>A controller press on a row: the accept button, or a horizontal move.</summary>
public enum PadPress
{
    Submit,
    StepLeft,
    StepRight,
}

/// <summary>What a controller press does to a row.</summary>
public enum PadAction
{
    None,
    StepBack,
    StepForward,
    PreviousComponent,
    NextComponent,
    Type,
}
