using System.Linq.Expressions;
using System.Reflection;
using AskaConfigForge.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using SandSailorStudio.Localization;
using UnityEngine;

namespace AskaConfigForge;

/// <summary>
/// Finds the plugins and config files ConfigForge manages, and keeps the config files of the last
/// snapshot by path.
/// </summary>
internal static class ModDiscovery
{
    private const string KeyboardShortcutTypeName = "KeyboardShortcut";

    private const string BepInExName = "BepInEx";

    private const string EnglishLanguage = "english";
    private const string TableResourceSuffix = ".Strings.json";
    private const string PresentationResourceSuffix = ".ConfigForge.json";

    internal static readonly ProblemLog Problems = new ProblemLog(line => Plugin.Log.LogWarning(line));

    // The numeric setting types, and the kind of number each is shown as.
    private static readonly Dictionary<Type, NumberType> NumberTypes = new Dictionary<Type, NumberType>
    {
        [typeof(sbyte)] = NumberType.SByte,
        [typeof(byte)] = NumberType.Byte,
        [typeof(short)] = NumberType.Int16,
        [typeof(ushort)] = NumberType.UInt16,
        [typeof(int)] = NumberType.Int32,
        [typeof(uint)] = NumberType.UInt32,
        [typeof(long)] = NumberType.Int64,
        [typeof(ulong)] = NumberType.UInt64,
        [typeof(float)] = NumberType.Single,
        [typeof(double)] = NumberType.Double,
        [typeof(decimal)] = NumberType.Decimal,
    };

    // Colour types; the kind is only used where the converter writes the default back unchanged.
    private static readonly string[] ColorTypeNames = { "UnityEngine.Color", "UnityEngine.Color32" };

    private static readonly Dictionary<string, TranslationTable> Tables = new Dictionary<string, TranslationTable>();
    private static readonly Dictionary<Assembly, PresentationTable> PresentationTables = new Dictionary<Assembly, PresentationTable>();

    // A plugin whose reached config files could not be read is reported once rather than on every
    // snapshot.
    private static readonly HashSet<string> FileReadsLogged = new HashSet<string>();

    // Every config file the last snapshot named, by full path.
    private static readonly Dictionary<string, (string FullPath, ConfigFile Config)> Files = new Dictionary<string, (string, ConfigFile)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the chainloader again, and returns the plugins with their entries.</summary>
    public static List<PluginSnapshot> Snapshot()
    {
        Files.Clear();
        var language = CurrentLanguage();
        var plugins = IL2CPPChainloader.Instance.Plugins.Values.ToList();

        // The standard files, so reached files list only those no plugin owns as its own.
        var standardFiles = new HashSet<ConfigFile>(plugins.Select(info => (info.Instance as BasePlugin)?.Config)
            .Where(config => config is not null)
            .Append(ConfigFile.CoreConfig), ReferenceEqualityComparer.Instance);

        var result = new List<PluginSnapshot>();

        foreach (var info in plugins)
        {
            result.Add(new PluginSnapshot
            {
                Guid = info.Metadata.GUID,
                Name = info.Metadata.Name,
                Version = info.Metadata.Version.ToString(),
                DllPath = DllPathOf(info),
                ConfigFiles = info.Instance is BasePlugin plugin ? FilesOf(info.Metadata.GUID, plugin, standardFiles) : Array.Empty<ConfigFileSnapshot>(),
                Translations = TranslationsOf(info),
                Presentation = PresentationOf(info),
                Language = language,
                OffText = AskaShared.Game.ModStrings.Get("zero.off"),
                UnlimitedText = AskaShared.Game.ModStrings.Get("zero.unlimited"),
                GameDefaultText = AskaShared.Game.ModStrings.Get("zero.game_default"),
            });
        }

        result.Add(new PluginSnapshot
        {
            Guid = "<BepInEx>",
            Name = BepInExName,
            Version = Paths.BepInExVersion.ToString(),
            DllPath = null,
            ConfigFiles = new ConfigFileSnapshot[] { FileSnapshot(ConfigFile.CoreConfig, facts: null, isStandard: true) },
        });

        return result;
    }

    // The plugin's standard file, then the files it reaches that are no plugin's standard file.
    private static IReadOnlyList<ConfigFileSnapshot> FilesOf(string pluginGuid, BasePlugin plugin, HashSet<ConfigFile> standardFiles)
    {
        var facts = EntryFacts.Read(pluginGuid, plugin);
        var files = new List<ConfigFileSnapshot> { FileSnapshot(plugin.Config, facts, isStandard: true) };

        try
        {
            // Materialised inside the try, so a reached file that cannot be read falls into the
            // catch below rather than out of here.
            var reached = facts.ConfigFiles.Where(config => !standardFiles.Contains(config)).Select(config => FileSnapshot(config, facts, isStandard: false)).ToList();
            files.AddRange(reached);
        }
        catch (Exception ex)
        {
            if (FileReadsLogged.Add(pluginGuid))
            {
                Plugin.Log.LogWarning($"{pluginGuid}: a config file it reaches could not be read, so only its standard file is listed: {ex}");
            }
        }

        return files;
    }

    /// <summary>Every config file this snapshot names.</summary>
    public static IEnumerable<ConfigFile> ConfigFiles() => Files.Values.Select(known => known.Config);

    /// <summary>The config file a snapshot gave a page the path of.</summary>
    public static ConfigFile FileOf(string configFileId)
    {
        if (!Files.TryGetValue(configFileId, out var known))
        {
            throw new InvalidOperationException($"The config file '{configFileId}' is not in the last snapshot.");
        }

        return known.Config;
    }

    private static ConfigFileSnapshot FileSnapshot(ConfigFile config, EntryFacts? facts, bool isStandard)
    {
        var path = Path.GetFullPath(config.ConfigFilePath);
        if (!Files.TryGetValue(path, out var known))
        {
            known = (path, config);
            Files[path] = known;
        }

        return new ConfigFileSnapshot
        {
            Id = known.FullPath,
            Name = Path.GetFileName(known.FullPath),
            IsStandard = isStandard,
            Entries = Entries(known.Config, facts),
        };
    }

    /// <summary>
    /// The game's current language, or English while its localisation manager is not there.
    /// </summary>
    private static string CurrentLanguage()
    {
        var manager = LocalizationManager.Instance;
        return manager == null ? EnglishLanguage : manager.SystemLanguage.ToString();
    }

    private static TranslationTable? TranslationsOf(PluginInfo info)
    {
        if (!Tables.TryGetValue(info.Metadata.GUID, out var table))
        {
            table = ReadTable(info);
            Tables[info.Metadata.GUID] = table;
        }

        return table;
    }

    // The table travels with the plugin's assembly, named after it, and is absent where the plugin
    // carries none. A malformed one costs only its own names, reported when it is first read.
    private static TranslationTable? ReadTable(PluginInfo info) => info.Instance == null ? null : ReadEmbedded(
        info.Instance.GetType().Assembly,
        TableResourceSuffix,
        (_, text) => TranslationTable.Parse(text),
        resourceName => $"{info.Metadata.GUID}'s translation table '{resourceName}' could not be read, so its settings show as it wrote them");

    // How the plugin wants its settings shown. Cached per assembly, because the resource is named
    // after the assembly.
    private static PresentationTable? PresentationOf(PluginInfo info)
    {
        if (info.Instance == null)
        {
            return null;
        }

        var assembly = info.Instance.GetType().Assembly;
        if (!PresentationTables.TryGetValue(assembly, out var table))
        {
            table = ReadPresentation(assembly);
            PresentationTables[assembly] = table;
        }

        return table;
    }

    private static PresentationTable? ReadPresentation(Assembly assembly) => ReadEmbedded(
        assembly,
        PresentationResourceSuffix,
        (resourceName, text) =>
        {
            var table = PresentationTable.Parse(text);
            if (table.Problems.Count > 0)
            {
                Plugin.Log.LogWarning($"The presentation table '{resourceName}' drops these entries: {string.Join(" ", table.Problems)}");
            }
            return table;
        },
        resourceName => $"The presentation table '{resourceName}' could not be read, so it is ignored");

    private static T? ReadEmbedded<T>(Assembly assembly, string suffix, Func<string, string, T> parse, Func<string, string> unreadable) where T : class
    {
        // Named after the assembly itself, not the plugin guid.
        var resourceName = assembly.GetName().Name + suffix;
        try
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            using var reader = new StreamReader(stream);
            return parse(resourceName, reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{unreadable(resourceName)}: {ex.Message}");
            return null;
        }
    }

    private static List<ConfigEntrySnapshot> Entries(ConfigFile config, EntryFacts? facts) =>
        config.Keys.Select(definition => ToSnapshot(definition, config[definition], facts)).ToList();

    private static ConfigEntrySnapshot ToSnapshot(ConfigDefinition definition, ConfigEntryBase entry, EntryFacts? facts)
    {
        var typeKind = TypeKindOf(entry);

        // An AcceptableValueList is offered as its choices, whatever the setting's type.
        var kind = IsAcceptableValueList(entry.Description.AcceptableValues) ? ValueKind.AcceptableValues : typeKind;
        var numberType = typeKind == ValueKind.Number ? NumberTypes[entry.SettingType] : NumberType.None;
        var (rangeMin, rangeMax) = kind == ValueKind.Number ? Range(entry) : (null, null);
        var defaultText = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);

        return new ConfigEntrySnapshot
        {
            Section = definition.Section,
            Key = definition.Key,
            Value = entry.GetSerializedValue(),
            Description = entry.Description.Description,
            Tags = entry.Description.Tags.ToArray(),
            Kind = kind,
            TypeKind = typeKind,
            DefaultValue = defaultText,
            DefaultTakes = DefaultTakes(entry, defaultText),
            AllowedValues = AllowedValues(entry, kind),
            HasSettingChangedHandler = facts?.HasSettingChangedHandler(entry) ?? false,
            CopiedAndDropped = facts?.CopiedAndDropped(entry) ?? false,
            NumberType = numberType,
            RangeMin = rangeMin,
            RangeMax = rangeMax,
            Flags = typeKind == ValueKind.Flags ? FlagsOf(entry.SettingType) : null,
            FlagZeroName = typeKind == ValueKind.Flags ? Enum.GetName(entry.SettingType, Enum.ToObject(entry.SettingType, 0)) : null,
            Struct = typeKind == ValueKind.Vector ? StructAccess.For(entry.SettingType) : typeKind == ValueKind.Color ? StructAccess.ForColor(entry.SettingType) : null,
        };
    }

    /// <summary>
    /// The non-zero members of a flags enum, one per distinct value, ordered by value.
    /// </summary>
    private static IReadOnlyList<FlagFact> FlagsOf(Type type)
    {
        var members = Enum.GetValues(type).Cast<object>()
            .Select(value => (Name: Enum.GetName(type, value), Bits: BitsOf(value, type)))
            .Where(flag => flag.Bits != 0)
            .ToList();

        // Aliases share their bits; the first name of each value is kept.
        return members.GroupBy(flag => flag.Bits)
            .OrderBy(group => group.Key).Select(group => new FlagFact(group.First().Name, group.Key)).ToList();
    }

    private static ulong BitsOf(object value, Type type) => Enum.GetUnderlyingType(type) == typeof(ulong)
        ? Convert.ToUInt64(value)
        : (ulong)Convert.ToInt64(value);

    // Whether BepInEx's converter reads the text and writes it back unchanged.
    internal static bool ConverterKeeps(Type type, string text)
    {
        try
        {
            return RoundTrip(type, text, out _) == text;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // The value the converter reads from the text, and the text it writes that value back as.
    internal static string? RoundTrip(Type type, string text, out object? value)
    {
        value = TomlTypeConverter.ConvertToValue(text, type);
        return TomlTypeConverter.ConvertToString(value, type);
    }

    // Whether the entry's acceptable values take the value; an entry without any takes all.
    internal static bool Allows(ConfigEntryBase entry, object? value)
    {
        var acceptable = entry.Description.AcceptableValues;
        return acceptable is null || acceptable.IsValid(value);
    }

    // Whether the default survives the converter's round trip and is one the entry accepts.
    private static bool DefaultTakes(ConfigEntryBase entry, string defaultText)
    {
        try
        {
            return RoundTrip(entry.SettingType, defaultText, out var value) == defaultText && Allows(entry, value);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // The bounds of an AcceptableValueRange, written as the setting's own type writes them.
    private static (string? Min, string? Max) Range(ConfigEntryBase entry)
    {
        var acceptable = entry.Description.AcceptableValues;
        if (acceptable is not null
            && acceptable.GetType().IsGenericType
            && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
        {
            var rangeType = acceptable.GetType();
            var min = rangeType.GetProperty(nameof(AcceptableValueRange<int>.MinValue));
            var max = rangeType.GetProperty(nameof(AcceptableValueRange<int>.MaxValue));
            return (
                TomlTypeConverter.ConvertToString(min!.GetValue(acceptable), entry.SettingType),
                TomlTypeConverter.ConvertToString(max!.GetValue(acceptable), entry.SettingType));
        }

        return (null, null);
    }

    private static ValueKind TypeKindOf(ConfigEntryBase entry)
    {
        if (entry.SettingType == typeof(bool))
        {
            return ValueKind.Bool;
        }
        if (entry.SettingType == typeof(KeyCode))
        {
            return ValueKind.KeyCode;
        }
        if (entry.SettingType.Name == KeyboardShortcutTypeName)
        {
            return ValueKind.KeyboardShortcut;
        }
        if (entry.SettingType.IsEnum)
        {
            return entry.SettingType.IsDefined(typeof(FlagsAttribute), inherit: false) ? ValueKind.Flags : ValueKind.Enum;
        }
        if (NumberTypes.ContainsKey(entry.SettingType))
        {
            return ValueKind.Number;
        }
        if (entry.SettingType == typeof(string))
        {
            return ValueKind.String;
        }
        if (StructAccess.Is(entry.SettingType))
        {
            return ValueKind.Vector;
        }

        // A colour only where the converter writes its default back unchanged.
        if (ColorTypeNames.Contains(entry.SettingType.FullName)
            && ConverterKeeps(entry.SettingType, TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)))
        {
            return ValueKind.Color;
        }

        return ValueKind.Other;
    }

    // Whether the acceptable values are BepInEx's AcceptableValueList<T>.
    private static bool IsAcceptableValueList(AcceptableValueBase? acceptable) =>
        acceptable is not null
        && acceptable.GetType().IsGenericType
        && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueList<>);

    private static IReadOnlyList<string>? AllowedValues(ConfigEntryBase entry, ValueKind kind)
    {
        // Key codes and shortcuts offer every KeyCode name.
        if (kind == ValueKind.KeyCode || kind == ValueKind.KeyboardShortcut)
        {
            return Enum.GetNames(typeof(KeyCode));
        }

        return (kind switch
        {
            ValueKind.AcceptableValues => ((Array)entry.Description.AcceptableValues!
                    .GetType().GetProperty(nameof(AcceptableValueList<int>.AcceptableValues))!
                    .GetValue(entry.Description.AcceptableValues)!).Cast<object>(),
            ValueKind.Bool => new object[] { false, true },
            ValueKind.Enum => Enum.GetValues(entry.SettingType).Cast<object>(),
            _ => Enumerable.Empty<object>(),
        })
            .Select(value => TomlTypeConverter.ConvertToString(value, entry.SettingType)).Distinct().ToList();
    }

    private static string? DllPathOf(PluginInfo info)
    {
        var location = info.Location;
        if (string.IsNullOrEmpty(location))
        {
            return null;
        }

        // Only a dll beneath the plugin directory is named.
        var relative = Path.GetRelativePath(Paths.PluginPath, location);
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? null : location;
    }
}
