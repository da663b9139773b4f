using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core
{
    /// <summary>One row in the UI: a config entry paired with the way to edit it.</summary>
    public sealed class SettingRow
    {
        readonly Dictionary<string, string> _labels = new Dictionary<string, string>();

        internal SettingRow(PluginSnapshot plugin, ConfigFileSnapshot file, ConfigEntrySnapshot entry, EntryPresentation presentation, string savedValue)
        {
            PluginGuid = plugin.Guid;
            ConfigFileId = file.Id;
            ConfigFileName = file.Name;
            Section = entry.Section;
            Key = entry.Key;
            Value = savedValue;
            Description = presentation.Description;
            DefaultValue = entry.DefaultValue;
            DefaultTakes = entry.DefaultTakes;
            AllowedValues = entry.AllowedValues;

            // BepInEx's own settings have their own timing rules.
            (Timing, TimingStep) = plugin.Guid == "<BepInEx>"
                ? TimingInference.OfBepInEx(entry)
                : TimingInference.Infer(entry, presentation);
            Browsable = presentation.Browsable;
            IsAdvanced = presentation.IsAdvanced;
            ReadOnly = presentation.ReadOnly;
            VisibleWhen = presentation.VisibleWhen;
            EnabledWhen = presentation.EnabledWhen;
            // A translated name comes first, then the annotation's own name, then
            // the key. A blank name collapses like a missing one.
            DisplayName = NonBlankShown(Translated(plugin, $"setting.{entry.Section}.{entry.Key}.name"))
                ?? NonBlankShown(presentation.DisplayName)
                ?? ShownName.Of(entry.Key);
            // A blank [Category] is not a category at all: the group falls to
            // the section, same as one that was never written.
            Category = string.IsNullOrWhiteSpace(presentation.Category) ? entry.Section : presentation.Category;
            // The category's translation, when the translations carry one.
            CategoryTranslation = Translated(plugin, "section." + Category);
            Order = presentation.Order;
            TooltipText = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.description") ?? presentation.TooltipText
                ?? presentation.Description;

            // A string "(x, y, z, w)" gets the vector card when value and default
            // keep the shape; a color value without a hex shape gets the color
            // control when value and default keep the vector shape.
            var color = entry.Kind == ValueKind.Color
                && ColorText.ShapeOf(entry.DefaultValue) == null
                && VectorText.HoldsColor(entry.Struct, entry.Value, entry.DefaultValue);
            Struct = color || (entry.Kind == ValueKind.Vector && VectorText.Holds(entry.Struct, entry.Value, entry.DefaultValue))
                ? entry.Struct : null;
            Kind = entry.Kind == ValueKind.Vector && Struct == null ? ValueKind.Other : entry.Kind;
            Flags = entry.Flags ?? Array.Empty<FlagFact>();
            FlagZeroName = entry.FlagZeroName;
            NumberType = entry.NumberType;

            // The annotation's bounds and step.
            RangeMin = presentation.Min;
            RangeMax = presentation.Max;
            Step = presentation.Step;

            if (Kind == ValueKind.Number)
            {
                var unit = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.unit") ?? presentation.Unit;
                Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
                // A translated label (even empty, which then shows the number) ahead
                // of the written one.
                var zero = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.zero");
                ZeroLabel = zero != null ? (string.IsNullOrWhiteSpace(zero) ? null : zero.Trim())
                    : ZeroLabelOf(plugin, presentation.Zero);
                Precision = presentation.Precision;
                ShowsPercent = presentation.Percent && HasRange;
            }

            // The annotation's color tag decides the control before the written
            // shapes do.
            ColorShape = ColorShapeOf(entry, presentation.Color);
            Control = ColorShape != null || color
                ? ControlKind.Color
                : ControlFor(Kind, entry.NumberType, RangeMin, RangeMax);

            if (IsChoice)
            {
                foreach (var value in AllowedValues)
                {
                    // No translation for a value: the value itself stays the label.
                    var label = Translated(plugin, $"setting.{entry.Section}.{entry.Key}.value.{value}");
                    if (label != null)
                        _labels[value] = label;
                }
            }
        }

        /// <summary>How a choice value is shown: its translated label, or the
        /// value itself when it has none.</summary>
        public string Label(string value) => _labels.TryGetValue(value, out var label) ? label : value;

        /// <summary>The text a mod's [ZeroLabel] names, with the well-known words
        /// read in the game's own UI language; other words print as written.</summary>
        static string? ZeroLabelOf(PluginSnapshot plugin, string? written)
        {
            if (string.IsNullOrWhiteSpace(written)) return null;
            return written.Trim().ToLowerInvariant() switch
            {
                "off" => plugin.OffText,
                "unlimited" => plugin.UnlimitedText,
                "gamedefault" => plugin.GameDefaultText,
                _ => written.Trim(),
            };
        }

        static string? Translated(PluginSnapshot plugin, string key) => plugin.Translations?.Text(key, plugin.Language);

        /// <summary>The shown name, or nothing when what is left reads as blank:
        /// a translation is a file someone wrote, and a name of spaces would
        /// put an empty heading above the setting.</summary>
        static string? NonBlankShown(string? name)
        {
            var shown = name == null ? null : ShownName.Of(name);
            return string.IsNullOrWhiteSpace(shown) ? null : shown;
        }

        /// <summary>The swatch shape a setting's color control draws: nothing when
        /// it is not a color at all, else the shape of its default value.</summary>
        static ColorShape? ColorShapeOf(ConfigEntrySnapshot entry, bool colorTag)
        {
            switch (entry.Kind)
            {
                // A tagged string, or one whose default is a hex color, gets the
                // color control; anything else stays text.
                case ValueKind.String when colorTag || ColorText.IsHexColor(entry.DefaultValue):
                    return ColorText.ShapeOf(entry.DefaultValue) ?? ColorText.Free;
                case ValueKind.Color:
                    return ColorText.ShapeOf(entry.DefaultValue);
                default:
                    return null;
            }
        }

        public ColorShape? ColorShape { get; }

        public ValueKind Kind { get; }

        /// <summary>Which widget shows this.</summary>
        public ControlKind Control { get; }

        /// <summary>The named flags of a flags value.</summary>
        public IReadOnlyList<FlagFact> Flags { get; }

        /// <summary>The flags value's zero word; nothing when it has none.</summary>
        public string? FlagZeroName { get; }

        /// <summary>The value's members, or nothing when it has none; what the
        /// vector card draws from.</summary>
        internal StructFact? Struct { get; }

        /// <summary>A string "(x, y, z, w)" shown as a color.</summary>
        internal bool IsColorStruct => Control == ControlKind.Color && Struct != null;

        /// <summary>The labels above a vector card's fields, by the number of
        /// the value's members.</summary>
        public IReadOnlyList<string> ComponentLabels =>
            Control == ControlKind.Vector ? VectorText.Labels(Struct!.Count) : new string[0];

        /// <summary>Whether this widget's text is checked. Lists, keys, numbers,
        /// and single-line text carry no check.</summary>
        internal bool ChecksText =>
            Control == ControlKind.TextForm || Control == ControlKind.Flags
            || Control == ControlKind.Vector || IsColorStruct;

        /// <summary>Whether the control is a fixed list the user picks from.</summary>
        public bool IsChoice => Kind == ValueKind.Bool || Kind == ValueKind.Enum || Kind == ValueKind.AcceptableValues;

        /// <summary>Whether the control is a capture of one key to press.</summary>
        public bool IsKeyCapture => Kind == ValueKind.KeyCode || Kind == ValueKind.KeyboardShortcut;

        /// <summary>Whether the control puts its value through arrows: a list the
        /// user picks from, or a number.
        /// A read-only row draws no arrows; it has no choice to make.</summary>
        public bool HasArrows => !ReadOnly && (IsChoice || Kind == ValueKind.Number);

        public string PluginGuid { get; }

        public string ConfigFileId { get; }

        public string ConfigFileName { get; }

        public string Section { get; }

        public string Key { get; }

        /// <summary>The value the file holds: what is shown where no staged change is over it.</summary>
        public string Value { get; }

        public string? Description { get; }

        /// <summary>The translated name, else the name the mod offers, else the key.</summary>
        public string DisplayName { get; }

        /// <summary>The page the mod sorts it to, or the entry's section.</summary>
        public string Category { get; }

        /// <summary>The category name's translation, when there is one.</summary>
        internal string? CategoryTranslation { get; }

        /// <summary>The mod's sort order for the setting, if any.</summary>
        public int? Order { get; }

        public string? TooltipText { get; }

        /// <summary>Whether the mod ruled this value immutable.</summary>
        public bool ReadOnly { get; }

        /// <summary>The conditions under which the setting shows, and under which
        /// it can be edited; nothing when unconditioned.</summary>
        internal Condition? VisibleWhen { get; }
        internal Condition? EnabledWhen { get; }
        /// <summary>Whether either condition exists.</summary>
        public bool HasCondition => VisibleWhen != null || EnabledWhen != null;

        public string DefaultValue { get; }

        /// <summary>Whether the default parses as its own <see cref="ValueKind"/>.</summary>
        public bool DefaultTakes { get; }

        /// <summary>The choice values a bool, enum, or list setting offers.</summary>
        public IReadOnlyList<string> AllowedValues { get; }

        /// <summary>When an edit takes effect.</summary>
        public EffectTiming Timing { get; }

        public TimingStep TimingStep { get; }

        /// <summary>Whether the mod shows it; false when the mod hid it
        /// ([Browsable(false)]).</summary>
        public bool Browsable { get; }

        /// <summary>Whether the mod asked for the advanced view alone.
        /// Together with <see cref="Browsable"/> this places the setting among the three
        /// scopes: ordinary, advanced, hidden.</summary>
        public bool IsAdvanced { get; }

        /// <summary>The number type of the value.</summary>
        public NumberType NumberType { get; }

        /// <summary>The annotation's lower bound, in <see cref="NumberType"/>'s value space.</summary>
        public string? RangeMin { get; }

        /// <summary>The annotation's upper bound.</summary>
        public string? RangeMax { get; }

        /// <summary>Whether both bounds are there.</summary>
        public bool HasRange => RangeMin != null && RangeMax != null;

        /// <summary>The step the annotation named.</summary>
        public decimal? Step { get; }

        /// <summary>The unit the number is measured in, shown after what it reads.</summary>
        public string? Unit { get; }

        /// <summary>The word shown for zero: the translated one, else the mod's
        /// [ZeroLabel]; null when zero shows the number itself.</summary>
        public string? ZeroLabel { get; }

        /// <summary>The declared precision the number is shown with.</summary>
        public int? Precision { get; }

        /// <summary>Whether percent is asked for and the number has a span to
        /// read it against (<see cref="HasRange"/>).</summary>
        public bool ShowsPercent { get; }

        /// <summary>The span a range draws its slider over.</summary>
        public (double Min, double Max) SliderRange => NumberText.SliderRange(this);

        static ControlKind ControlFor(ValueKind kind, NumberType numberType, string? rangeMin, string? rangeMax)
        {
            switch (kind)
            {
                case ValueKind.Bool:
                case ValueKind.Enum:
                case ValueKind.AcceptableValues:
                    return ControlKind.Choice;
                case ValueKind.KeyCode:
                case ValueKind.KeyboardShortcut:
                    return ControlKind.KeyCapture;
                case ValueKind.Number:
                    return NumberText.ControlFor(numberType, rangeMin, rangeMax);
                case ValueKind.String:
                    return ControlKind.TextField;
                case ValueKind.Flags:
                    return ControlKind.Flags;
                case ValueKind.Vector:
                    return ControlKind.Vector;
                default:
                    // Everything else is edited as text.
                    return ControlKind.TextForm;
            }
        }
    }

    /// <summary>What an apply wrote.</summary>
    public sealed class ApplyResult
    {
        public ApplyResult(IReadOnlyList<StagedChange> changes)
        {
            Changes = changes;
        }

        /// <summary>The changes that were written.</summary>
        public IReadOnlyList<StagedChange> Changes { get; }
    }

    /// <summary>The note shown after a settings write: what was applied, when
    /// the written changes take effect (restart, or reopening a world), what
    /// was refused, and what was not applied.</summary>
    public sealed class ApplyNote
    {
        /// <summary>The note's groups, in reading order.</summary>
        public IReadOnlyList<NoteLine> Lines { get; }

        ApplyNote(bool applied, IReadOnlyList<StagedChange> written,
            bool worldLoaded, IReadOnlyList<StagedChange> refused,
            IReadOnlyList<string> notApplied)
        {
            Applied = applied;
            Refused = refused;
            NotApplied = notApplied;
            var lines = new List<NoteLine>();
            if (applied)
                lines.Add(new NoteLine(NoteLineKind.Applied, Array.Empty<string>()));
            AddGroup(lines, written, EffectTiming.Restart, NoteLineKind.Restart);
            AddGroup(lines, written, EffectTiming.WorldReload,
                worldLoaded ? NoteLineKind.WorldReloadInWorld : NoteLineKind.WorldReloadOnMainMenu);
            AddGroup(lines, written, EffectTiming.Unknown, NoteLineKind.Unknown);
            Lines = lines;
        }

        static void AddGroup(List<NoteLine> lines, IReadOnlyList<StagedChange> written,
            EffectTiming timing, NoteLineKind kind)
        {
            var names = written.Where(change => change.Row.Timing == timing)
                .Select(change => change.Row.DisplayName).ToList();
            if (names.Count > 0) lines.Add(new NoteLine(kind, names));
        }

        public IReadOnlyList<StagedChange> Refused { get; }

        /// <summary>The display names of changes still staged and not refused.</summary>
        public IReadOnlyList<string> NotApplied { get; }

        /// <summary>Whether the note reports a successful apply.</summary>
        public bool Applied { get; }

        public static ApplyNote For(ApplyResult result,
            IReadOnlyList<StagedChange> stillStaged, IReadOnlyList<StagedChange> refused, bool worldLoaded)
        {
            // A refused row is not also listed as not applied.
            var refusedRows = new HashSet<SettingRow>(refused.Select(change => change.Row));
            return new ApplyNote(
                applied: stillStaged.Count == 0 || result.Changes.Count > 0,
                written: result.Changes,
                worldLoaded: worldLoaded,
                refused: refused,
                notApplied: stillStaged.Where(change => !refusedRows.Contains(change.Row))
                    .Select(change => change.Row.DisplayName).ToList());
        }

        /// <summary>How much of the refusals and not-applied names fits in the
        /// lines left after the note's own lines: when all do not fit, the
        /// refusals that do not are moved by name into the not-applied list.</summary>
        public (IReadOnlyList<StagedChange> Refused, IReadOnlyList<string> NotApplied) Fit(int mostLines)
        {
            var room = mostLines - Lines.Count;
            if (Refused.Count + (NotApplied.Count > 0 ? 1 : 0) <= room)
                return (Refused, NotApplied);
            var keepRefused = Math.Max(0, room - 1);
            return (Refused.Take(keepRefused).ToList(),
                Refused.Skip(keepRefused).Select(change => change.Row.DisplayName)
                    .Concat(NotApplied).ToList());
        }

        /// <summary>Whether anything was refused or not applied.</summary>
        public bool IsError => Refused.Count > 0 || NotApplied.Count > 0;
    }

    public sealed class SettledChanges
    {
        internal SettledChanges(IReadOnlyList<StagedChange> ready, IReadOnlyList<StagedChange> refused)
        {
            Ready = ready;
            Refused = refused;
        }

        public IReadOnlyList<StagedChange> Ready { get; }

        public IReadOnlyList<StagedChange> Refused { get; }

        public IReadOnlyList<ConfigFileChanges> ByConfigFile =>
            Ready.GroupBy(change => change.Row.ConfigFileId)
                .Select(file => new ConfigFileChanges(file.Key, file.First().Row.PluginGuid, file.ToList()))
                .ToList();
    }

    public sealed class ConfigFileChanges
    {
        internal ConfigFileChanges(string configFileId, string pluginGuid, IReadOnlyList<StagedChange> changes)
        {
            ConfigFileId = configFileId;
            PluginGuid = pluginGuid;
            Changes = changes;
        }

        public string ConfigFileId { get; }

        public string PluginGuid { get; }

        public IReadOnlyList<StagedChange> Changes { get; }
    }

    /// <summary>What a condition needs before it holds.</summary>
    public sealed class ConditionNeed
    {
        internal ConditionNeed(ConditionNeedKind kind, string? settingName,
            IReadOnlyList<string> values)
        {
            Kind = kind;
            SettingName = settingName;
            Values = values;
        }

        public ConditionNeedKind Kind { get; }

        /// <summary>The name of the setting the condition looks at, if any.</summary>
        public string? SettingName { get; }

        /// <summary>The values that settle the condition.</summary>
        public IReadOnlyList<string> Values { get; }
    }

    /// <summary>A row together with the value staged for it.</summary>
    public sealed class StagedState
    {
        internal StagedState(SettingRow row, string staged)
        {
            Row = row;
            Staged = staged;
        }

        public SettingRow Row { get; }

        /// <summary>The value staged for this setting.</summary>
        public string Staged { get; }
    }

    /// <summary>A row together with what is to be set on it; what the apply operation works on.</summary>
    public sealed class StagedChange
    {
        public StagedChange(SettingRow row, string value)
        {
            Row = row;
            Value = value;
        }

        public SettingRow Row { get; }

        /// <summary>The value as staged.</summary>
        public string Value { get; }
    }

    /// <summary>One line of the resulting note: what happened to a group of settings,
    /// and the display names it happened to.</summary>
    public sealed class NoteLine
    {
        internal NoteLine(NoteLineKind kind, IReadOnlyList<string> names)
        {
            Kind = kind;
            Names = names;
        }

        /// <summary>What happened to them.</summary>
        public NoteLineKind Kind { get; }

        /// <summary>The display names, in the order the settings were written.</summary>
        public IReadOnlyList<string> Names { get; }
    }
}
