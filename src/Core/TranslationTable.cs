/*
 * Holds a parsed table of key, then language, then text, and answers lookups with an english
 * fallback. Parse throws JsonException when the JSON is the literal null. Text returns null for an
 * unknown key or a key whose value is null. A request for englishUS is looked up as english. A
 * missing or empty entry in the requested language falls back to english, which may itself be
 * absent and give null.
 */
using System.Text.Json;

namespace AskaConfigForge.Core;

public sealed class TranslationTable
{
    private const string English = "english";
    private const string EnglishUS = "englishUS";

    private readonly Dictionary<string, Dictionary<string, string>> _rows;

    private TranslationTable(Dictionary<string, Dictionary<string, string>> rows) => _rows = rows;

    public static TranslationTable Parse(string json)
        => new(JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)
            ?? throw new JsonException("The table is null."));

    public string? Text(string key, string language)
    {
        if (!_rows.TryGetValue(key, out Dictionary<string, string>? byLanguage) || byLanguage is null)
        {
            return null;
        }

        string asked = language == EnglishUS ? English : language;

        return TextIn(byLanguage, asked) ?? TextIn(byLanguage, English);
    }

    private static string? TextIn(Dictionary<string, string> byLanguage, string language)
        => byLanguage.TryGetValue(language, out string? text) && !string.IsNullOrEmpty(text) ? text : null;
}
