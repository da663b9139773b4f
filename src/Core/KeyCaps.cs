namespace AskaConfigForge.Core;

/// <summary>How a displayed shortcut is shown: modifiers first, as separate caps, named for readability.</summary>
public static class KeyCaps
{
    internal static readonly char[] ShortcutSeparators = [' ', '+', ',', ';', '|'];

    /// <summary>
    /// The caps to draw: the main key last, every modifier before it, grouped Ctrl, Alt, Shift whatever the
    /// order they were written in. Empty when there is nothing to draw.
    /// </summary>
    public static IReadOnlyList<string> Labels(string keyText)
    {
        var keys = keyText.Split(ShortcutSeparators, StringSplitOptions.RemoveEmptyEntries);
        return keys.Length == 0 ? []
            : keys.Skip(1).OrderBy(Rank).Append(keys[0]).Select(Label).ToList();
    }

    private static readonly (string Label, string[] Names)[] Modifiers =
        [("Ctrl", ["LeftControl", "RightControl"]), ("Alt", ["LeftAlt", "RightAlt"]),
            ("Shift", ["LeftShift", "RightShift"])];

    private static int Rank(string key)
    {
        var rank = Array.FindIndex(Modifiers, modifier => modifier.Names.Contains(key));
        return rank < 0 ? Modifiers.Length : rank;
    }

    private static string Label(string key)
    {
        var rank = Rank(key);
        // A key that is no known modifier keeps its spelling.
        return rank < Modifiers.Length ? Modifiers[rank].Label : key;
    }
}
