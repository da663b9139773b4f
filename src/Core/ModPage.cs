using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core;

// A page shows one mod's rows grouped into categories.
public sealed class ModPage
{
	private const string ShortcutJoin = " + ";
	private const string NoKey = "None";

	private readonly Action<IReadOnlyList<StagedChange>> _onApplied;

	internal ModPage(string name, IEnumerable<SettingRow> rows, bool isBepInEx,
		Action<IReadOnlyList<StagedChange>> onApplied)
	{
		Name = name;
		IsBepInEx = isBepInEx;
		List<SettingRow> all = rows.ToList();
		_byIdentity = all.ToDictionary(
			row => (row.ConfigFileId, row.Section, row.Key),
			row => row);
		// conditions may name a row the view does not render, so the lookup covers every row
		List<SettingRow> browsable = all.Where(row => row.Browsable).ToList();
		ShowsFileHeaders = browsable.Select(row => row.ConfigFileId).Distinct().Count() > 1;
		// a mod is often split across several files; each one keeps its own categories
		Sections = InSections(browsable.Where(row => !IsAdvancedRow(row)), ShowsFileHeaders);
		AdvancedSections = InSections(browsable.Where(IsAdvancedRow), ShowsFileHeaders);
		_onApplied = onApplied;
	}

	internal bool ShowsFileHeaders { get; }

	public string Name { get; }
	public bool IsBepInEx { get; }

	public IReadOnlyList<PageSection> Sections { get; }
	public IReadOnlyList<PageSection> AdvancedSections { get; }

	private IEnumerable<SettingRow> AdvancedRows => AdvancedSections.SelectMany(section => section.Rows);

	public int AdvancedCount => AdvancedRows.Count();
	public bool HasAdvanced => AdvancedCount > 0;
	public bool AdvancedExpanded { get; private set; }

	public void ToggleAdvanced() => AdvancedExpanded = !AdvancedExpanded;

	// changes made here that collapsing the section is about to hide, so the view can say so
	public int HiddenChangeCount => AdvancedExpanded
		? 0
		: AdvancedRows.Count(_staged.ContainsKey);

	private IEnumerable<SettingRow> Rows => Sections.SelectMany(section => section.Rows).Concat(AdvancedRows);

	private bool IsAdvancedRow(SettingRow row) => IsBepInEx || row.IsAdvanced;

	private static IReadOnlyList<PageSection> InSections(IEnumerable<SettingRow> rows, bool showFileHeaders) =>
		WithFileHeaders(rows.GroupBy(row => row.ConfigFileId).SelectMany(file =>
			file.GroupBy(row => row.Category).Select(section => new PageSection(section.Key,
				section.OrderByDescending(row => row.Order ?? 0).ToList(), null))), showFileHeaders);

	// the first section of each file carries the file's name when the page spans several files
	internal static IReadOnlyList<PageSection> WithFileHeaders(IEnumerable<PageSection> sections,
		bool showFileHeaders)
	{
		HashSet<string> headed = new();
		return sections.Select(section => new PageSection(section, section.Rows,
			showFileHeaders && headed.Add(section.Rows[0].ConfigFileId) ? section.Rows[0].ConfigFileName : null)).ToList();
	}

	private readonly Dictionary<SettingRow, string> _staged = new();

	// what each row holds in the plugin right now, recorded when the page applies its
	// values so that a change undone is not staged again.
	private readonly Dictionary<SettingRow, string> _applied = new();

	// the page owns the settled values; the panel asks here instead of keeping its own copy
	public string ValueOf(SettingRow row) => _staged.TryGetValue(row, out string staged) ? staged : SavedValue(row);

	public bool IsShown(SettingRow row) => row.Browsable && Holds(row, row.VisibleWhen);
	public bool IsEditable(SettingRow row) => !row.ReadOnly && Holds(row, row.EnabledWhen);

	private bool Holds(SettingRow row, Condition condition) => condition == null || condition.Holds(comparison => Compares(row, comparison));

	// every comparison names another row in the same file
	private bool Compares(SettingRow row, Condition comparison)
	{
		SettingRow target = TargetOf(row, comparison);
		return comparison.Holds(target, ValueOf(target));
	}

	private SettingRow TargetOf(SettingRow row, Condition comparison) => _byIdentity[(row.ConfigFileId, comparison.Section, comparison.Key)];

	// filled once over every row the page holds, so a comparison looks its target up in
	// O(1) instead of scanning the page for every condition of every row
	private readonly Dictionary<(string ConfigFileId, string Section, string Key), SettingRow> _byIdentity;

	// what turns a disabled control back on: the row to change and the values that would
	// satisfy the rule. null when the control is not locked by its rule.
	public ConditionNeed EnableNeed(SettingRow row)
	{
		Condition enabled = row.EnabledWhen;
		if (enabled == null || row.ReadOnly || Holds(row, enabled))
			return null;
		// the comparison the player can act on answers first; when there is none the hint
		// only names the row to change
		Condition reachable = enabled.Need(comparison => Compares(row, comparison));
		if (reachable == null)
			return new ConditionNeed(ConditionNeedKind.Change, TargetOf(row, enabled.Comparisons.First()).DisplayName, Array.Empty<string>());
		SettingRow target = TargetOf(row, reachable);
		return new ConditionNeed(NeedKind(target, reachable), target.DisplayName,
			reachable.Values.Select(value => ConditionValueShown(target, value)).ToList());
	}

	// a number is quoted the way its setting shows it, anything else by its label
	private static string ConditionValueShown(SettingRow target, string value) =>
		target.Kind == ValueKind.Number ? NumberDisplay.Shown(target, value) : target.Label(value);

	// on and off only when the value is a flag compared with a single value: "Enabled = true"
	// and "Enabled != false" are both "turn it on".
	private static ConditionNeedKind NeedKind(SettingRow target, Condition condition) =>
		target.Kind == ValueKind.Bool && condition.Values.Count == 1 &&
		condition.Operator is ConditionOperator.Equal or ConditionOperator.NotEqual
			? (condition.Values[0] == "true") == (condition.Operator == ConditionOperator.Equal)
				? ConditionNeedKind.TurnOn
				: ConditionNeedKind.TurnOff
			: condition.Operator switch
			{
				ConditionOperator.Equal => ConditionNeedKind.SetTo,
				ConditionOperator.NotEqual => ConditionNeedKind.NotSetTo,
				ConditionOperator.Above => ConditionNeedKind.Above,
				_ => ConditionNeedKind.Below,
			};

	public ApplyResult Apply()
	{
		return Apply(StagedChanges);
	}

	public ApplyResult Apply(IReadOnlyList<StagedChange> written)
	{
		List<SettingRow> rows = Rows.ToList();
		written = written.OrderBy(change => rows.IndexOf(change.Row)).ToList();
		foreach (StagedChange change in written)
		{
			_applied[change.Row] = change.Value;
			_staged.Remove(change.Row);
		}
		_onApplied(written);
		return new ApplyResult(written);
	}

	// the values converted into the wording the mod reads when it checks its own text.
	// A value the converter cannot handle is kept apart as unsettled.
	public SettledChanges Settle(Func<SettingRow, string, string> canonical)
	{
		List<StagedChange> settled = new();
		List<StagedChange> unsettled = new();
		foreach (StagedChange change in StagedChanges)
		{
			if (!change.Row.ChecksText)
			{
				settled.Add(change);
				continue;
			}
			string settledValue = CanonicalOrNull(canonical, change);
			if (settledValue == null)
				unsettled.Add(change);
			else
				settled.Add(new StagedChange(change.Row, settledValue));
		}
		return new SettledChanges(settled, unsettled);
	}

	private static string CanonicalOrNull(Func<SettingRow, string, string> canonical, StagedChange change)
	{
		try
		{
			return canonical(change.Row, change.Value);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public IReadOnlyList<StagedChange> StagedChanges =>
		Rows.Where(_staged.ContainsKey).Select(row => new StagedChange(row, _staged[row])).ToList();

	private string SavedValue(SettingRow row) => _applied.TryGetValue(row, out string applied) ? applied : row.Value;

	public void Step(SettingRow row, bool forward)
	{
		if (row.Kind == ValueKind.Number)
		{
			string next = NumberText.Step(row, ValueOf(row), forward);
			if (next != null)
				Stage(row, next);
			return;
		}
		if (!row.IsChoice)
			return;
		IReadOnlyList<string> choices = row.AllowedValues;
		if (choices.Count == 0)
			return;
		// a value that is not among the choices steps to the choice that direction takes
		// first, rather than to a fixed one
		int current = choices.ToList().IndexOf(ValueOf(row));
		int nextIndex = current < 0 ? (forward ? 0 : choices.Count - 1) : (current + (forward ? 1 : choices.Count - 1)) % choices.Count;
		Stage(row, choices[nextIndex]);
	}

	// what a pressed key becomes as this row's value: for a KeyboardShortcut row the
	// main key joined onto whichever modifiers are held, otherwise the key itself.
	public bool StageCapture(SettingRow row, string mainKey, IEnumerable<string> heldModifiers)
	{
		if (!row.IsKeyCapture)
			return false;
		string value = row.Kind == ValueKind.KeyCode ? mainKey : string.Join(ShortcutJoin, new[] { mainKey }.Concat(heldModifiers));
		return Stage(row, value);
	}

	// what a typed shortcut is worth: its main key first, then the other keys once each in
	// the order of the allowed list; null when any key is not allowed.
	internal static string ShortcutText(IReadOnlyList<string> allowed, string value)
	{
		string[] keys = value.Split(KeyCaps.ShortcutSeparators, StringSplitOptions.RemoveEmptyEntries);
		if (keys.Length == 0 || keys.Any(key => !allowed.Contains(key)))
			return null;
		string main = keys[0];
		if (main == NoKey)
			return NoKey;
		List<string> order = allowed.ToList();
		IEnumerable<string> rest = keys.Skip(1).Distinct().Where(key => key != main).OrderBy(order.IndexOf);
		return string.Join(ShortcutJoin, new[] { main }.Concat(rest));
	}

	// Reset to defaults only matters while something differs from what the rows ship with.
	public bool CanResetToDefaults => Rows.Any(row => IsResettable(row) && !SameValue(row, ValueOf(row), row.DefaultValue));

	public void ResetToDefaults()
	{
		foreach (SettingRow row in Rows.Where(IsResettable))
			Put(row, row.DefaultValue);
	}

	private static bool IsResettable(SettingRow row) =>
		(!row.ChecksText || row.DefaultTakes) && Accepted(row, row.DefaultValue) != null;

	public bool IsStaged(SettingRow row) => _staged.ContainsKey(row);

	// a failed apply undoes only what it wrote
	public StagedState Remember(SettingRow row) =>
		new(row, _staged.TryGetValue(row, out string staged) ? staged : null);

	public void Restore(StagedState state)
	{
		if (state.Staged == null)
			_staged.Remove(state.Row);
		else
			_staged[state.Row] = state.Staged;
	}

	// false when the row is locked or does not accept the value
	public bool Stage(SettingRow row, string value) => IsEditable(row) && Put(row, value);

	private bool Put(SettingRow row, string value)
	{
		value = Accepted(row, value);
		if (value == null)
			return false;
		// flag values can be written differently and still mean the same, so they are
		// compared with SameValue rather than ==
		if (SameValue(row, value, SavedValue(row)))
		{
			_staged.Remove(row);
			return true;
		}
		_staged[row] = value;
		return true;
	}

	public bool StageTyped(SettingRow row, string typed)
	{
		// what the player types into a colour field is parsed as a colour and written in the row's shape
		if (row.Control == ControlKind.Color)
			return Stage(row, ColorTextFor(row, typed));
		if (row.Control == ControlKind.TextForm)
			return Stage(row, typed);
		if (row.Control is ControlKind.Flags or ControlKind.Vector)
			return false;
		return row.Kind switch
		{
			ValueKind.Number => typed?.Trim() == ShownText(row) ? IsEditable(row) : Stage(row, NumberDisplay.Typed(row, typed)),
			ValueKind.String => Stage(row, TomlString.Settled(typed?.Trim())),
			_ => false,
		};
	}

	public string ColorTextFor(SettingRow row, string typed) => ColorTextOf(row, typed);

	// what a typed colour would read as set: a colour struct is composed back through its
	// structure, any other colour is formatted in the row's colour shape; null when the text
	// is no colour
	private static string ColorTextOf(SettingRow row, string typed)
	{
		if (row.IsColorStruct)
		{
			if (!ColorText.TryParse(typed, out Rgba typedColor))
				return null;
			return VectorText.Compose(row.Struct, VectorText.Bytes(typedColor));
		}
		if (row.ColorShape == null || !ColorText.TryParse(typed, out Rgba color))
			return null;
		return ColorText.Format(color, row.ColorShape);
	}

	// the colour this row would be set to: read through its structure when it is a colour
	// struct, through its colour shape anywhere else; null when it is neither
	public Rgba? ColorOf(SettingRow row)
	{
		if (row.IsColorStruct)
			return VectorText.ColorOf(VectorText.Split(row.Struct, ValueOf(row)));
		return row.ColorShape != null && ColorText.TryParse(ValueOf(row), out Rgba color) ? color : null;
	}

	// the text the row's field shows: a colour struct as its colour code, a string value
	// as its contents without quotes, flags as their names.
	public string ShownText(SettingRow row) => row.IsColorStruct
		? ColorOf(row) is Rgba color ? ColorText.Format(color, ColorText.Free) : ValueOf(row)
		: Shown(row, ValueOf(row));

	private static string Shown(SettingRow row, string value) => row.Kind switch
	{
		ValueKind.Flags => FlagText.TryParse(row.Flags, row.FlagZeroName, value, out ulong bits) ? FlagText.Join(row.Flags, row.FlagZeroName, bits, ", ") : value,
		ValueKind.String => TomlString.Deserialize(value),
		ValueKind.Number => NumberDisplay.Shown(row, value),
		_ => row.Label(value),
	};

	// whether each of the row's flags is switched on in the value
	public IReadOnlyList<bool> FlagTicks(SettingRow row)
	{
		FlagText.TryParse(row.Flags, row.FlagZeroName, ValueOf(row), out ulong bits);
		return row.Flags.Select(flag => FlagText.IsOn(flag, bits)).ToList();
	}

	// switches one flag on or off and stages the flag names joined.
	public bool StageFlag(SettingRow row, int index, bool on)
	{
		if (row.Control != ControlKind.Flags || index < 0 || index >= row.Flags.Count)
			return false;
		FlagText.TryParse(row.Flags, row.FlagZeroName, ValueOf(row), out ulong bits);
		bits = FlagText.Toggle(row.Flags[index], bits, on);
		return Stage(row, FlagText.Join(row.Flags, row.FlagZeroName, bits, ","));
	}

	// the vector's components as text, one by one; null when the row is no vector or its
	// value cannot be read
	public IReadOnlyList<string> ComponentTexts(SettingRow row)
	{
		IReadOnlyList<float> parts = row.Control == ControlKind.Vector ? VectorText.Split(row.Struct, ValueOf(row)) : null;
		return parts?.Select(VectorText.Shown).ToList();
	}

	// stages the row's structure back together with one of its components replaced by
	// the number the player typed; false when the text is not one
	public bool StageComponent(SettingRow row, int index, string typed)
	{
		if (row.Control != ControlKind.Vector || index < 0 || index >= row.Struct.Count || !VectorText.TryParse(typed, out float value))
			return false;
		IReadOnlyList<float> parts = VectorText.Split(row.Struct, ValueOf(row));
		if (parts == null)
			return false;
		float[] replaced = parts.ToArray();
		replaced[index] = value;
		string composed = VectorText.Compose(row.Struct, replaced);
		return composed != null && Stage(row, composed);
	}

	private static bool SameValue(SettingRow row, string a, string b) =>
		row.Control == ControlKind.Flags
			? a == b || FlagText.TryParse(row.Flags, row.FlagZeroName, a, out ulong first) && FlagText.TryParse(row.Flags, row.FlagZeroName, b, out ulong second) && first == second
			: a == b;

	public bool StageSlider(SettingRow row, double position)
	{
		if (row.Kind != ValueKind.Number || !row.HasRange)
			return false;
		string value = NumberText.FromSlider(row, position);
		return value != null && Stage(row, value);
	}

	public double SliderPosition(SettingRow row) => NumberText.SliderPosition(row, ValueOf(row));

	// whether the value is a colour struct whose components, split and composed back through
	// the structure, come out as they came in.
	private static bool ColorStructKeeps(SettingRow row, string value)
	{
		IReadOnlyList<float> parts = VectorText.Split(row.Struct, value);
		return VectorText.ColorOf(parts).HasValue && VectorText.Compose(row.Struct, parts) == value;
	}

	private static string Accepted(SettingRow row, string value)
	{
		if (row.ReadOnly)
			return null;
		if (row.Control == ControlKind.Color)
		{
			// a colour takes its default, a value already in its own shape, or a colour
			// struct that survives being composed again
			return value == null || (value != row.DefaultValue && ColorTextOf(row, value) != value
				&& (!row.IsColorStruct || !ColorStructKeeps(row, value))) ? null : value;
		}
		// a mod that checks its own text is given the value as the player typed it
		if (row.ChecksText)
			return value?.Trim();
		return row.Kind switch
		{
			ValueKind.KeyboardShortcut => ShortcutText(row.AllowedValues, value),
			ValueKind.Number => NumberText.Normalize(row, value),
			ValueKind.String => TomlString.IsSettled(value) ? value : null,
			_ => row.AllowedValues.Contains(value) ? value : null,
		};
	}
}
