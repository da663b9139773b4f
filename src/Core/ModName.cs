using System;
using System.Linq;
using System.Text;

namespace AskaConfigForge.Core;

// One mod, one plate: the folder it sits in, or the name its DLL carries, made readable.
internal static class ModName
{
    private static readonly char[] Separators = { ' ', '_', '-', '.' };

    public static string FromFolderOrDll(string folderOrDll)
    {
        string stem = folderOrDll.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? folderOrDll[..^".dll".Length]
            : folderOrDll;
        return SplitAtCapitals(string.Join(" ", stem.Split(Separators, StringSplitOptions.RemoveEmptyEntries)));
    }

    public static string Initials(string name)
    {
        // A leading "Aska" is the game's name, not the mod's, so it gives no initial.
        string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string initials = string.Concat((words.Length > 1 && words[0].Equals("Aska", StringComparison.OrdinalIgnoreCase)
                ? words[1..]
                : words).Select(word => word.FirstOrDefault(IsAsciiLetterOrDigit))
            .Where(letter => letter != default)
            .Take(2)
            .Select(char.ToUpperInvariant));
        return initials.Length > 0 ? initials : "?";
    }

    private static bool IsAsciiLetterOrDigit(char c) => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');

    // A capital starts a new word when a letter comes before it and a lowercase letter after it.
    public static string SplitAtCapitals(string name)
    {
        var words = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            bool follows = i > 0 && char.IsLetter(name[i - 1]);
            bool titleWord = i + 1 < name.Length && char.IsLower(name[i + 1]);
            if (char.IsUpper(c) && follows && titleWord)
                words.Append(' ');
            words.Append(c);
        }

        return words.ToString();
    }
}
