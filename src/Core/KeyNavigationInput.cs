namespace AskaConfigForge.Core;

/// <summary>One frame's input, as <see cref="KeyNavigation"/> reads it.</summary>
public struct KeyNavigationInput
{
    /// <summary>The menus take mouse input.</summary>
    public bool MouseMode { get; set; }

    /// <summary>A keyboard move was pressed this frame.</summary>
    public bool KeyNavigate { get; set; }

    /// <summary>The mouse moved or clicked since the last frame.</summary>
    public bool MouseUsed { get; set; }
}
