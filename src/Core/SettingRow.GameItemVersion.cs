/*
 * Builds the read-only view of one mod setting that the settings page draws, resolving everything
 * once in the constructor from the plugin, file and entry snapshots, the pack's presentation and
 * the saved text. Names, tooltips, units, zero words and choice labels each run through a fallback
 * chain that puts the plugin's translations first. The value kind and the control come from the
 * entry's kind, its colour shape and its vector struct. Choice labels and game-item icons are
 * gathered into private maps that Label, ValueIcon, ItemPrefab and ItemChoiceNames read later, and
 * the number display fields are filled only for number settings.
 */
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core;

/// <summary>What the settings page shows for one setting. The page reads THIS, not
/// the config entry: the pack can reword, describe, group, order, and hide a setting,
/// and nothing else may contradict that.</summary>
public sealed class SettingRow
{
    private readonly Dictionary<string, string> _labels = new();
    private readonly Dictionary<string, object> _icons = new();
    private readonly HashSet<string> _itemValues = new();

    internal SettingRow(PluginSnapshot plugin, ConfigFileSnapshot file,
        ConfigEntrySnapshot entry, EntryPresentation presentation, string savedValue)
    {
        var itemKey = presentation.GameItemKey || presentation.GameItemValue;
        // A GameItemKey entry is looked up by its key, and a GameItemValue-only entry looks up
        // nothing here because its items are its choices, matched further down; any other entry is
        // tried as a prefab name.
        var item = presentation.GameItemKey ? GameItems.Find(plugin.GameItems, entry.Key)
            : itemKey ? null : GameItems.FindByPrefab(plugin.GameItems, entry.Key);
        // A plain object name is derived only when no item matched, the entry is not tagged as an
        // item, the plugin has game items at all, and the key carries the game prefix or names a
        // biome prefab; it feeds the display-name chain below.
        var objectName = item == null && !itemKey
            && plugin.GameItems != null
            && (PrefabNames.HasGamePrefix(entry.Key) || plugin.GameItems.IsBiomePrefab(entry.Key))
            ? PrefabNames.Clean(entry.Key) : null;
        // PrefabName stays null unless the key resolved to an item or an object name, so a null
        // PrefabName means the key named no known game object.
        if (item != null || objectName != null) PrefabName = entry.Key;
        if (item != null) ItemIcon = item.Icon;

        PluginGuid = plugin.Guid;
        ConfigFileId = file.Id; ConfigFileName = file.Name;
        Section = entry.Section; Key = entry.Key; Value = savedValue;
        Description = presentation.Description;
        DefaultValue = entry.DefaultValue; DefaultTakes = entry.DefaultTakes;
        AllowedValues = entry.AllowedValues;
        (Timing, TimingStep) = plugin.Guid == "<BepInEx>"
            ? TimingInference.OfBepInEx(entry)
            : TimingInference.Infer(entry, presentation);
        Browsable = presentation.Browsable;
        IsAdvanced = presentation.IsAdvanced;
        ReadOnly = presentation.ReadOnly;
        VisibleWhen = presentation.VisibleWhen;
        EnabledWhen = presentation.EnabledWhen;
        // Each source is tidied by NonBlankShown and skipped when blank, so the first non-empty
        // one wins: translation, game text, item name, the pack's display name, the cleaned object
        // name, and finally the key run through ShownName. For example, a key that matched a game
        // item but has no translation and no game text shows the item's name even when the pack
        // gave a display name.
        DisplayName = NonBlankShown(Translated(plugin, $"setting.{entry.Section}.{entry.Key}.name"))
            ?? NonBlankShown(GameTextOf(plugin, presentation.GameTextKey))
            ?? NonBlankShown(item?.Name)
            ?? NonBlankShown(presentation.DisplayName)
            ?? NonBlankShown(objectName)
            ?? ShownName.Of(entry.Key);
        Category = string.IsNullOrWhiteSpace(presentation.Category)
            ? entry.Section : presentation.Category;
        // The translation is looked up under the chosen category, so a pack category is translated
        // under its own name rather than under the section.
        CategoryTranslation = Translated(plugin, "section." + Category);
        Order = presentation.Order;
        // Only null falls through this chain, unlike the display name: an empty translation or
        // tooltip is kept as it is.
        TooltipText = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.description")
            ?? presentation.TooltipText ?? presentation.Description;

        // mod is true for a Color entry whose default has no colour shape but whose texts fit the
        // entry's struct as a colour, so the colour is edited over the struct's parts.
        var mod = entry.Kind == ValueKind.Color
            && ColorText.ShapeOf(entry.DefaultValue) == null
            && VectorText.HoldsColor(entry.Struct, entry.Value, entry.DefaultValue);
        // The struct is kept only in the mod case or for a Vector whose texts fit it; for every
        // other setting it is null.
        Struct = mod || (entry.Kind == ValueKind.Vector
            && VectorText.Holds(entry.Struct, entry.Value, entry.DefaultValue))
            ? entry.Struct : null;
        // A Vector whose text does not fit its struct is demoted to Other, which ControlFor turns
        // into a text form; so a Vector kind always has a Struct, which ComponentLabels relies on.
        Kind = entry.Kind == ValueKind.Vector && Struct == null ? ValueKind.Other : entry.Kind;
        // Flags is never null, so callers can enumerate it without a check.
        Flags = entry.Flags ?? System.Array.Empty<FlagFact>();
        FlagZeroName = entry.FlagZeroName;
        NumberType = entry.NumberType;
        RangeMin = presentation.Min; RangeMax = presentation.Max;
        Step = presentation.Step;
        // Unit, ZeroLabel, Precision and ShowsPercent are filled only for numbers; every other
        // kind leaves them null or false, and NumberDisplay then shows its text plainly.
        if (Kind == ValueKind.Number)
        {
            // A translated unit replaces the pack's; a blank result leaves no unit, and any other
            // is trimmed.
            var own = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.unit") ?? presentation.Unit;
            Unit = string.IsNullOrWhiteSpace(own) ? null : own.Trim();
            var ownZero = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.zero");
            // A zero translation that exists wins even when blank, and a blank one removes the
            // zero word the pack declared; with no translation the pack's word goes through
            // ZeroLabelOf.
            ZeroLabel = ownZero != null ? (string.IsNullOrWhiteSpace(ownZero) ? null : ownZero.Trim())
                : ZeroLabelOf(plugin, presentation.Zero);
            Precision = presentation.Precision;
            // Percent display needs both ends of the range, since the share is measured between
            // them.
            ShowsPercent = presentation.Percent && HasRange;
        }
        ColorShape = ColorShapeOf(entry, presentation.Color);
        // Any colour shape, or the mod case, gives a colour control whatever the kind; otherwise
        // the kind decides.
        Control = ColorShape != null || mod ? ControlKind.Color
            : ControlFor(Kind, entry.NumberType, RangeMin, RangeMax);

        // A GameItemValue choice that matches an item gets its icon and is remembered as an item
        // value; the label is a translation, else the item's name, else nothing, in which case
        // Label shows the raw value.
        if (IsChoice)
            foreach (var value in AllowedValues)
            {
                var chosen = presentation.GameItemValue ? GameItems.Find(plugin.GameItems, value) : null;
                if (chosen != null)
                {
                    _icons[value] = chosen.Icon; _itemValues.Add(value);
                }
                var label = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.value.{value}")
                    ?? chosen?.Name;
                if (label != null) _labels[value] = label;
            }
    }

    /// <summary>
    /// Returns the stored label or the value's own text, so every choice always has something to
    /// show.
    /// </summary>
    public string Label(string value) => _labels.TryGetValue(value, out var label) ? label : value;

    /// <summary>Every label a player might type for a game item: its prefab name and
    /// its display name. The player thinks in display names, and the saved text is
    /// the prefab name, so both must reach the search.</summary>
    internal IEnumerable<string> ItemChoiceNames =>
        _itemValues.SelectMany(value => new[] { value, Label(value) });

    /// <summary>The prefab a choice stands for, when it is a game item and not a plain choice.</summary>
    public string ItemPrefab(string value) => _itemValues.Contains(value) ? value : null;

    /// <summary>The game's own sprite for a choice that is a game item, when it is one.</summary>
    public object ValueIcon(string value) => _icons.TryGetValue(value, out var icon) ? icon : null;

    /// <summary>What the value reads as when it is the game's own default: a word the
    /// file does not hold, so the player is never shown the sentinel itself.</summary>
    private static string ZeroLabelOf(PluginSnapshot plugin, string written) =>
        string.IsNullOrWhiteSpace(written) ? null : written.Trim().ToLowerInvariant() switch
        {
            "off" => plugin.OffText,
            "unlimited" => plugin.UnlimitedText,
            "gamedefault" => plugin.GameDefaultText,
            _ => written.Trim(),
        };

    /// <summary>
    /// Null when the plugin has no translations, which lets every caller chain its fallbacks with
    /// ??.
    /// </summary>
    private static string Translated(PluginSnapshot plugin, string key) =>
        plugin.Translations?.Text(key, plugin.Language);

    /// <summary>The sentence the game itself shows for this setting, when it has one
    /// the viewer was handed; the key comes back unchanged only when there is none,
    /// and that is never shown as the sentence.</summary>
    private static string GameTextOf(PluginSnapshot plugin, string key) =>
        string.IsNullOrWhiteSpace(key) || plugin.GameText == null ? null
        : plugin.GameText(key) is var text && text != key ? text : null;

    /// <summary>
    /// Null for a null name or one that ShownName tidies to blank; otherwise the tidied text, so
    /// every name source ends up in the same tidied form.
    /// </summary>
    private static string NonBlankShown(string name) =>
        name != null && ShownName.Of(name) is { } tidy && !string.IsNullOrWhiteSpace(tidy) ? tidy : null;

    /// <summary>
    /// A String is a colour when tagged so or when its default is hex, taking the default's shape
    /// or Free when that has none; a Color takes only its default's shape, which may be null. For
    /// example, a Color whose default has no shape and whose text fits no struct gets null here, no
    /// colour control, and falls through ControlFor to a text form.
    /// </summary>
    private static ColorShape ColorShapeOf(ConfigEntrySnapshot entry, bool colorTag) => entry.Kind switch
    {
        ValueKind.String when colorTag || ColorText.IsHexColor(entry.DefaultValue) =>
            ColorText.ShapeOf(entry.DefaultValue) ?? ColorText.Free,
        ValueKind.Color => ColorText.ShapeOf(entry.DefaultValue),
        _ => null,
    };

    /// <summary>What a writer has decided this setting shows as, when they had words
    /// for it; null where a setting reads as its own text.</summary>
    public ColorShape ColorShape { get; }

    public ValueKind Kind { get; }
    public ControlKind Control { get; }

    /// <summary>The named flags a Flags setting combines, by bit.</summary>
    public IReadOnlyList<FlagFact> Flags { get; }

    /// <summary>The name of the combination that holds no flags, declared by the pack.</summary>
    public string FlagZeroName { get; }

    /// <summary>What a Vector setting holds; the page edits its parts, never this text.</summary>
    internal StructFact Struct { get; }

    /// <summary>
    /// Struct is set on a colour control only in the mod case, so this marks a colour held as
    /// struct parts.
    /// </summary>
    internal bool IsColorStruct => Control == ControlKind.Color && Struct != null;
    /// <summary>
    /// A Vector control implies a non-null Struct, because a Vector without one was demoted to
    /// Other in the constructor.
    /// </summary>
    public IReadOnlyList<string> ComponentLabels =>
        Control == ControlKind.Vector ? VectorText.Labels(Struct.Count) : System.Array.Empty<string>();

    /// <summary>True when this setting's value is text the player writes, and so checks
    /// as they type rather than when they press Apply.</summary>
    internal bool ChecksText => Control == ControlKind.TextForm || Control == ControlKind.Flags
        || Control == ControlKind.Vector || IsColorStruct;

    /// <summary>True when the value is picked from a known list, on or off, or one of
    /// a fixed set: switched with the arrows rather than typed, and "Reset" returns
    /// the built-in choice.</summary>
    public bool IsChoice => Kind == ValueKind.Bool || Kind == ValueKind.Enum
        || Kind == ValueKind.AcceptableValues;

    /// <summary>True when the setting takes a key, captured by pressing it.</summary>
    public bool IsKeyCapture => Kind == ValueKind.KeyCode
        || Kind == ValueKind.KeyboardShortcut;

    /// <summary>True when the control has previous and next steps to show: a choice,
    /// or a number, and not a read-only one, whose steps are missing on purpose.</summary>
    public bool HasArrows => !ReadOnly && (IsChoice || Kind == ValueKind.Number);

    public string PluginGuid { get; }
    public string ConfigFileId { get; }
    public string ConfigFileName { get; }
    public string Section { get; }
    public string Key { get; }
    public string Value { get; }
    public string Description { get; }
    public string DisplayName { get; }
    public string PrefabName { get; }

    /// <summary>The game's own sprite for the item this setting names, when it names one.</summary>
    public object ItemIcon { get; }

    public string Category { get; }

    /// <summary>The translation of the category's own name.</summary>
    internal string CategoryTranslation { get; }
    public int? Order { get; }
    public string TooltipText { get; }
    public bool ReadOnly { get; }

    /// <summary>The gate objects, not the clauses: what the page evaluates and what
    /// a search over a trait reads off.</summary>
    internal Condition VisibleWhen { get; }
    internal Condition EnabledWhen { get; }
    public bool HasCondition => VisibleWhen != null || EnabledWhen != null;

    public string DefaultValue { get; }

    /// <summary>False when the declared default was unreadable and its text is the
    /// setting's own; the viewer shows no default rather than state one.</summary>
    public bool DefaultTakes { get; }
    public IReadOnlyList<string> AllowedValues { get; }
    public EffectTiming Timing { get; }
    public TimingStep TimingStep { get; }
    public bool Browsable { get; }
    public bool IsAdvanced { get; }
    public NumberType NumberType { get; }
    public string RangeMin { get; }
    public string RangeMax { get; }
    /// <summary>
    /// Both ends must be present; one end alone gives no range and so no percent display.
    /// </summary>
    public bool HasRange => RangeMin != null && RangeMax != null;
    public decimal? Step { get; }

    /// <summary>The unit a shown value carries; the saved file is untouched.</summary>
    public string Unit { get; }

    /// <summary>What this setting reads as at zero, when a writer named it. Null where
    /// the value is shown as it is written.</summary>
    public string ZeroLabel { get; }

    /// <summary>Decimal places the page rounds a value to; the file keeps its own.</summary>
    public int? Precision { get; }

    /// <summary>A scale the writer declared to be a percentage of its range.</summary>
    public bool ShowsPercent { get; }

    /// <summary>The minimum and maximum a number's slider spans.</summary>
    public (double Minimum, double Maximum) SliderRange => NumberText.SliderRange(this);

    /// <summary>
    /// Numbers defer to NumberText with their type and range; Other, and a Color that got no colour
    /// control, fall to a text form.
    /// </summary>
    private static ControlKind ControlFor(ValueKind kind, NumberType numberType,
        string rangeMin, string rangeMax) => kind switch
        {
            ValueKind.Bool => ControlKind.Choice,
            ValueKind.Enum => ControlKind.Choice,
            ValueKind.AcceptableValues => ControlKind.Choice,
            ValueKind.KeyCode => ControlKind.KeyCapture,
            ValueKind.KeyboardShortcut => ControlKind.KeyCapture,
            ValueKind.Number => NumberText.ControlFor(numberType, rangeMin, rangeMax),
            ValueKind.String => ControlKind.TextField,
            ValueKind.Flags => ControlKind.Flags,
            ValueKind.Vector => ControlKind.Vector,
            _ => ControlKind.TextForm,
        };
}
