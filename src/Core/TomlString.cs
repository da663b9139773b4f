/*
 * Escapes and unescapes string values with backslash sequences and finds a form that survives a
 * round trip. Serialize replaces each listed control or quote character with its escape and leaves
 * backslashes as they are. Deserialize reverses that, except that text shaped like a Windows drive
 * path is returned untouched. Settled repeats serialize-after-deserialize until the text stops
 * changing, for at most MaxRounds, and returns null if it never settles. For example, typed "a\n"
 * (a, backslash, n) unescapes to a newline and serializes back to "a\n", so it settles at once.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AskaConfigForge.Core;

public static class TomlString
{
    private const int MaxRounds = 8;

    /// <summary>
    /// Matches an optional quote, one word character, a colon and a single backslash, with no later
    /// doubled backslash. "C:\Games\x" matches and stays literal; "C:\\Games" is unescaped.
    /// </summary>
    private static readonly Regex WindowsPath = new("^\"?\\w:\\\\(?!\\\\)(?!.+\\\\\\\\)");

    public static string Serialize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        StringBuilder built = new(value.Length + 2);
        foreach (char one in value)
        {
            built.Append(
                one switch
                {
                    '\0' => "\\0",
                    '\a' => "\\a",
                    '\b' => "\\b",
                    '\t' => "\\t",
                    '\n' => "\\n",
                    '\v' => "\\v",
                    '\f' => "\\f",
                    '\r' => "\\r",
                    '\'' => "\\'",
                    '"' => "\\\"",
                    _ => one.ToString(),
                });
        }

        return built.ToString();
    }

    public static string Deserialize(string text)
        => WindowsPath.IsMatch(text) ? text : Unescape(text);

    public static string? Settled(string typed)
    {
        string text = Serialize(typed);
        for (int round = 0; round < MaxRounds; round++)
        {
            string next = Serialize(Deserialize(text));
            if (next == text)
            {
                return text;
            }

            text = next;
        }

        return null;
    }

    public static bool IsSettled(string? text)
        => text is not null && Serialize(Deserialize(text)) == text;

    private static string Unescape(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        StringBuilder built = new(text.Length);
        int at = 0;
        while (at < text.Length)
        {
            int slash = text.IndexOf('\\', at);
            // A backslash as the last character has nothing after it, so the loop treats the end
            // of the text as the break and copies that backslash as plain text.
            if (slash < 0 || slash == text.Length - 1)
            {
                slash = text.Length;
            }

            built.Append(text, at, slash - at);
            if (slash >= text.Length)
            {
                break;
            }

            char kind = text[slash + 1];
            switch (kind)
            {
                case '0': built.Append('\0'); break;
                case 'a': built.Append('\a'); break;
                case 'b': built.Append('\b'); break;
                case 't': built.Append('\t'); break;
                case 'n': built.Append('\n'); break;
                case 'v': built.Append('\v'); break;
                case 'f': built.Append('\f'); break;
                case 'r': built.Append('\r'); break;
                case '\'': built.Append('\''); break;
                case '"': built.Append('"'); break;
                case '\\': built.Append('\\'); break;
                // An unknown sequence keeps both characters, so "\q" stays "\q".
                default: built.Append('\\').Append(kind); break;
            }

            // Both the backslash and the escaped character are consumed, so "\\n" yields a
            // backslash followed by a plain n.
            at = slash + 2;
        }

        return built.ToString();
    }
}
