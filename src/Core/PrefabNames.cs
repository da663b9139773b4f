/*
 * Turns a prefab name into readable words. It removes one known prefix, then splits the rest at
 * underscores, whitespace, lower-to-upper case changes and digit boundaries, capitalising each
 * word. It pulls off a trailing Collider, a trailing number and a leading Rock, drops a leading
 * Wood, and moves the first size word to the front. The pulled-off parts are then appended in the
 * order Rock, number, Collider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AskaConfigForge.Core;

/// <summary>
/// Turns a game prefab name into a readable one — "Ash_Sapling_Small" for "Small Ash Sapling".
/// </summary>
public static class PrefabNames
{
    private static readonly string[] Prefixes = ["Harvest_", "Item_"];
    private static readonly string[] Sizes = ["Small", "Medium", "Large", "Big"];

    public static bool HasGamePrefix(string key)
        => key != null && Prefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Example: "Item_Rock_Large_2" loses "Item_", splits to Rock, Large, 2, then sheds the number
    /// and Rock, leaving Large at index 0 so it stays put. Appending Rock and 2 gives "Large Rock
    /// 2".
    /// </summary>
    public static string Clean(string key)
    {
        // Null, empty or whitespace input gives null, and so does a key that is only a prefix or
        // separators, such as "Item_", because it yields no words.
        if (string.IsNullOrWhiteSpace(key)) { return null; }

        var rest = key;
        var prefix = Prefixes.FirstOrDefault(p => rest.StartsWith(p, StringComparison.Ordinal));
        if (prefix != null) { rest = rest[prefix.Length..]; }

        var words = Words(rest);
        if (words.Count == 0) { return null; }

        // Every strip below needs more than one word, so a name made only of "Collider", only
        // digits, only "Wood" or only "Rock" comes back as itself.
        var collider = words.Count > 1 && words[^1] == "Collider";
        if (collider) { words.RemoveAt(words.Count - 1); }

        var number = words.Count > 1 && words[^1].All(char.IsDigit) ? words[^1] : null;
        if (number != null) { words.RemoveAt(words.Count - 1); }

        if (words.Count > 1 && words[0] == "Wood") { words.RemoveAt(0); }

        var rock = words.Count > 1 && words[0] == "Rock";
        if (rock) { words.RemoveAt(0); }

        var sizeIndex = words.FindIndex(word => Sizes.Contains(word));
        // A result above zero is required: a size word already in front stays, and -1 (no size
        // word) changes nothing.
        if (sizeIndex > 0)
        {
            var sizeWord = words[sizeIndex];
            words.RemoveAt(sizeIndex);
            words.Insert(0, sizeWord);
        }

        if (rock) { words.Add("Rock"); }
        if (number != null) { words.Add(number); }
        if (collider) { words.Add("Collider"); }

        return string.Join(" ", words);
    }

    private static List<string> Words(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();

        for (var i = 0; i < text.Length; i++)
        {
            var letter = text[i];

            if (letter == '_' || char.IsWhiteSpace(letter))
            {
                Flush(words, current);
                continue;
            }

            if (current.Length > 0)
            {
                var previous = current[^1];

                // A capital after a lower-case letter, or a switch between digits and other characters, starts a new word.
                if ((char.IsLower(previous) && char.IsUpper(letter)) || (char.IsDigit(previous) != char.IsDigit(letter)))
                {
                    Flush(words, current);
                }
            }

            current.Append(letter);
        }

        // The last word has no separator after it, so it is flushed here.
        Flush(words, current);
        return words;
    }

    private static void Flush(List<string> words, StringBuilder current)
    {
        if (current.Length == 0) { return; }

        var word = current.ToString();
        // Only the first character is upper-cased; the rest keeps its case, so "ash" becomes "Ash"
        // and "aBC" becomes "ABC".
        words.Add(char.ToUpperInvariant(word[0]) + word[1..]);
        current.Clear();
    }
}
