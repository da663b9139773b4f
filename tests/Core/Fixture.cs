/*
 * Each entry builder fills what Core reads for one kind in section General, with default false,
 * the first choice, 0 or a given text. Plugin names a plugin after its guid and gives it fixed
 * display texts. Rows are looked up by key across shown and advanced sections, so keys must be
 * unique on a page.
 */
using AskaConfigForge.Core;

namespace AskaConfigForge.Tests.Core;

// Builds config entries, a one-plugin catalog and its page, the way discovery hands them to Core.
internal static class Fixture
{
    internal const string Section = "General";

    internal static ConfigEntrySnapshot Bool(string key, string value = "false", string description = null) => new()
    {
        Section = Section, Key = key, Value = value, DefaultValue = "false", Description = description,
        Kind = ValueKind.Bool, AllowedValues = ["false", "true"],
    };

    internal static ConfigEntrySnapshot Choice(string key, string value, params string[] allowed) => new()
    {
        Section = Section, Key = key, Value = value, DefaultValue = allowed[0], Kind = ValueKind.Enum, AllowedValues = allowed,
    };

    /// <summary>
    /// A range is set only through min and max; numbers have no allowed values.
    /// </summary>
    internal static ConfigEntrySnapshot Number(string key, string value, NumberType type = NumberType.Int32,
        string min = null, string max = null, string description = null) => new()
    {
        Section = Section, Key = key, Value = value, DefaultValue = "0", Description = description,
        Kind = ValueKind.Number, NumberType = type, RangeMin = min, RangeMax = max, AllowedValues = [],
    };

    internal static ConfigEntrySnapshot Text(string key, string value, string defaultValue = "") => new()
    {
        Section = Section, Key = key, Value = value, DefaultValue = defaultValue, Kind = ValueKind.String, AllowedValues = [],
    };

    internal static PluginSnapshot Plugin(string guid, params ConfigEntrySnapshot[] entries) => new()
    {
        Guid = guid, Name = guid, Version = "1.0", Entries = entries,
        OffText = "Off", UnlimitedText = "Unlimited", GameDefaultText = "Game default",
    };

    internal static ModCatalog Catalog(params PluginSnapshot[] plugins) => new("/plugins", plugins);

    internal static ModPage Page(params ConfigEntrySnapshot[] entries) => Catalog(Plugin("mod", entries)).Page(0);

    // A page whose settings are presented by a table: { "General": { key: { tag: value } } }.
    internal static ModPage Page(string tableSettings, params ConfigEntrySnapshot[] entries)
    {
        // Every field of Plugin is copied into a new snapshot that also carries the table, wrapped
        // in schema 1 and the General section.
        var plugin = Plugin("mod", entries);
        var presented = new PluginSnapshot
        {
            Guid = plugin.Guid, Name = plugin.Name, Version = plugin.Version, Entries = entries,
            OffText = plugin.OffText, UnlimitedText = plugin.UnlimitedText, GameDefaultText = plugin.GameDefaultText,
            Presentation = PresentationTable.Parse("{\"schema\":1,\"General\":{" + tableSettings + "}}"),
        };
        return Catalog(presented).Page(0);
    }

    /// <summary>
    /// Advanced rows are included; rows tagged Hidden appear in neither list.
    /// </summary>
    internal static IEnumerable<SettingRow> Rows(this ModPage page)
        => page.Sections.Concat(page.AdvancedSections).SelectMany(section => section.Rows);

    /// <summary>
    /// Single throws when the key is missing or present twice.
    /// </summary>
    internal static SettingRow Row(this ModPage page, string key) => page.Rows().Single(row => row.Key == key);
}
