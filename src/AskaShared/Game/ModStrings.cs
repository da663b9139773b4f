/*
 * Looks up mod text by key in a JSON table embedded in the assembly as "<assembly
 * name>.Strings.json", shaped key, then language, then text. Each call picks the entry for the
 * game's current system language. Init must run first, or Lookup throws. The table loads lazily on
 * the first lookup, and after a failed load _loadFailed stops further attempts and every key
 * returns itself. A key with no english text shows the key. A language with no text falls back to
 * english, warned about once per key and language.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using SandSailorStudio.Localization;

namespace AskaShared.Game;

/// <summary>
/// The display language this game is showing right now, read at the moment text appears.
/// </summary>
public static class ModStrings
{
    // the only text guaranteed to be complete, and what an unknown language reads as
    private const string FallbackLanguage = "english";

    private static readonly Regex Placeholder = new(@"\{\d+\}");
    private static readonly HashSet<string> _warned = new();

    private static ManualLogSource? _log;
    private static string? _prefix;
    private static Dictionary<string, Dictionary<string, string>>? _table;
    private static bool _loadFailed;

    /// <summary>Call once from the mod's Load, before anything calls Get.</summary>
    public static void Init(ManualLogSource log, string logPrefix)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _prefix = logPrefix ?? throw new ArgumentNullException(nameof(logPrefix));
    }

    public static string Get(string key) => Lookup(key);

    public static string Get(string key, params object[] args)
    {
        string format = Lookup(key);
        if (args is null || args.Length == 0)
        {
            return format;
        }

        try
        {
            // string.Format throws FormatException when the text is malformed or names an index
            // past args, e.g. "{2}" given two arguments; the unformatted text is returned with a
            // warning instead.
            return string.Format(format, args);
        }
        catch (FormatException ex)
        {
            _log!.LogWarning($"{_prefix} '{key}' has a bad placeholder: {ex.Message}");
            return format;
        }
    }

    private static string Lookup(string key)
    {
        if (_log is null)
        {
            throw new InvalidOperationException("ModStrings.Get was called before ModStrings.Init.");
        }

        Dictionary<string, Dictionary<string, string>>? table = Table();
        if (table is null)
        {
            return key;
        }

        // a missing key is a bug in this mod, not a content problem, so it reads as the key below
        if (!table.TryGetValue(key, out Dictionary<string, string>? byLanguage)
            || !byLanguage.TryGetValue(FallbackLanguage, out string? english) || string.IsNullOrEmpty(english))
        {
            WarnOnce(key, $"'{key}' has no english text; showing the key");
            return key;
        }

        // The language is read on every call rather than cached, so a change of language in the
        // game applies from the next lookup.
        string language = CurrentLanguage();
        if (byLanguage.TryGetValue(language, out string? text) && !string.IsNullOrEmpty(text))
        {
            return text;
        }

        WarnOnce(key + "/" + language, $"'{key}' has no {language} text; showing english");
        return english;
    }

    private static string CurrentLanguage()
    {
        LocalizationManager? loc = LocalizationManager.Instance;
        // With no LocalizationManager instance the lookup uses english; otherwise the enum
        // member's name is the table's language key.
        return loc == null ? FallbackLanguage : Name(loc.SystemLanguage);
    }

    private static string Name(Language language) => language switch
    {
        // the US variant reads the same text as english
        Language.englishUS => FallbackLanguage,
        _ => language.ToString(),
    };

    private static void WarnOnce(string id, string message)
    {
        // HashSet.Add returns false for an id already seen, so each id warns once. Ids are the
        // bare key for a missing english entry and "key/language" for a missing translation.
        if (_warned.Add(id))
        {
            _log!.LogWarning($"{_prefix} {message}");
        }
    }

    private static Dictionary<string, Dictionary<string, string>>? Table()
    {
        if (_table is not null || _loadFailed)
        {
            return _table;
        }

        Assembly assembly = Assembly.GetExecutingAssembly();
        string resource = assembly.GetName().Name + ".Strings.json";

        try
        {
            using Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
            {
                throw new InvalidOperationException($"the embedded resource '{resource}' is missing");
            }

            using StreamReader reader = new(stream);
            // Deserializing the JSON literal null yields null. _table then stays null and
            // _loadFailed stays false, so the next lookup reads the resource again.
            _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            _log!.LogError($"{_prefix} the string table could not be read, every string shows its key: {ex}");
        }

        return _table;
    }
}
