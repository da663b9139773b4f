namespace AskaConfigForge.Core;

/// <summary>
/// Whether keyboard navigation is active on a frame: using the pointer ends it, a keyboard move
/// starts it, and otherwise it stays as it was while the mouse mode holds.
/// </summary>
public static class KeyNavigation
{
    public static bool Next(bool active, KeyNavigationInput input)
    {
        if (input.MouseUsed) return false; // the pointer is the more recent intent
        if (input.KeyNavigate) return true; // a move the keyboard asked for
        return active && input.MouseMode; // otherwise it stays while in mouse mode
    }
}
