using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core
{
    // The kinds of condition: a single comparison, or a group of conditions.
    internal enum ConditionKind
    {
        Compare,
        Not,
        All,
        Any,
    }

    // A condition on another setting's value: "[Section]Key=A|B" (is one of these), "[Section]Key!=A|B"
    // (is none of them), and ">" / "<" with one value for numbers. Comparisons combine into all / any /
    // not groups.
    internal sealed class Condition
    {
        private Condition(string section, string key, ConditionOperator op, IReadOnlyList<string> values)
        {
            Kind = ConditionKind.Compare;
            Section = section;
            Key = key;
            Operator = op;
            Values = values;
            Parts = Array.Empty<Condition>();
        }

        private Condition(ConditionKind kind, IReadOnlyList<Condition> parts)
        {
            Kind = kind;
            Parts = parts;
        }

        internal static Condition All(IReadOnlyList<Condition> parts) => new Condition(ConditionKind.All, parts);
        internal static Condition Any(IReadOnlyList<Condition> parts) => new Condition(ConditionKind.Any, parts);
        internal static Condition Not(Condition part) => new Condition(ConditionKind.Not, new[] { part });

        internal ConditionKind Kind { get; }

        // The conditions of a group; empty for a comparison.
        internal IReadOnlyList<Condition> Parts { get; }

        // Every comparison in this condition.
        internal IEnumerable<Condition> Comparisons => Kind == ConditionKind.Compare ? new[] { this } : Parts.SelectMany(part => part.Comparisons);

        // Binds every comparison with the given function; the first error stops it.
        internal (Condition, string Error) Bind(Func<Condition, (Condition Bound, string Error)> bind)
        {
            if (Kind != ConditionKind.Compare)
            {
                var binds = new List<Condition>();
                foreach (var part in Parts)
                {
                    var (bound, error) = part.Bind(bind);
                    if (bound == null) return (null, error);
                    binds.Add(bound);
                }

                return (new Condition(Kind, binds), null);
            }

            return bind(this);
        }

        internal bool Holds(Func<Condition, bool> compares) => Kind switch
        {
            ConditionKind.Compare => compares(this),
            ConditionKind.All => Parts.All(part => part.Holds(compares)),
            ConditionKind.Any => Parts.Any(part => part.Holds(compares)),
            _ => !Parts[0].Holds(compares),
        };

        // A comparison that, once met, moves the condition towards holding; null when none can be named.
        internal Condition Need(Func<Condition, bool> compares) => Kind switch
        {
            ConditionKind.Compare => this,
            ConditionKind.All => Parts.First(part => !part.Holds(compares)).Need(compares),
            ConditionKind.Any => Parts.Select(part => part.Need(compares)).FirstOrDefault(need => need != null),
            _ => Parts[0].NeedToFail(compares),
        };

        // A comparison that, once met, moves the condition towards failing; null when none can be named
        // (only "=" and "!=" have an inverse).
        private Condition NeedToFail(Func<Condition, bool> compares) => Kind switch
        {
            ConditionKind.Compare => Operator switch
            {
                ConditionOperator.Equal => new Condition(Section, Key, ConditionOperator.NotEqual, Values),
                ConditionOperator.NotEqual => new Condition(Section, Key, ConditionOperator.Equal, Values),
                _ => null,
            },
            ConditionKind.Not => Parts[0].Need(compares),
            ConditionKind.All => Parts.Select(part => part.NeedToFail(compares)).FirstOrDefault(need => need != null),
            _ => Parts.First(part => part.Holds(compares)).NeedToFail(compares),
        };

        internal string Section { get; }
        internal string Key { get; }
        internal ConditionOperator Operator { get; }
        internal IReadOnlyList<string> Values { get; }

        private static readonly (string Text, ConditionOperator Op)[] Operators =
        {
            ("!=", ConditionOperator.NotEqual),
            ("=", ConditionOperator.Equal),
            (">", ConditionOperator.Above),
            ("<", ConditionOperator.Below),
        };

        internal static Condition Parse(string text)
        {
            text = text.Trim();
            var close = text.IndexOf(']');
            if (!text.StartsWith("[", StringComparison.Ordinal) || close < 0) return null;

            var section = text.Substring(1, close - 1).Trim();
            var at = text.IndexOfAny(new[] { '!', '=', '>', '<' }, close + 1);
            if (section.Length == 0 || at < 0) return null;

            var key = text.Substring(close + 1, at - close - 1).Trim();
            var found = Operators.FirstOrDefault(op => string.CompareOrdinal(text, at, op.Text, 0, op.Text.Length) == 0);
            if (key.Length == 0 || found.Text == null) return null;

            var values = text.Substring(at + found.Text.Length).Split('|').Select(value => value.Trim()).ToList();
            return new Condition(section, key, found.Op, values);
        }

        // Checks the values against the key they compare with and rewrites them in the form that key
        // stores; ">" and "<" take a single number.
        internal (Condition Bound, string Error) Bind(ConfigEntrySnapshot target)
        {
            var ordered = Operator == ConditionOperator.Above || Operator == ConditionOperator.Below;
            if (ordered && target.Kind != ValueKind.Number)
                return (null, $"'{OperatorText}' compares numbers only, and [{Section}]{Key} is not a number");
            if (ordered && Values.Count > 1) return (null, "'" + OperatorText + "' takes one value");

            var bound = new List<string>();
            foreach (var value in Values)
            {
                var form = OwnForm(target, value);
                if (form == null) return (null, $"[{Section}]{Key} cannot take '{value}'");
                bound.Add(form);
            }

            return (new Condition(Section, Key, Operator, bound), null);
        }

        // Whether the key's stored value meets this comparison.
        internal bool Holds(SettingRow target, string value) => Operator switch
        {
            ConditionOperator.Above => NumberText.Compare(target.NumberType, value, Values[0]) > 0,
            ConditionOperator.Below => NumberText.Compare(target.NumberType, value, Values[0]) < 0,
            _ => (Operator == ConditionOperator.Equal) == Values.Any(wanted => SameValue(target, value, wanted)),
        };

        private string OperatorText => Operators.First(op => op.Op == Operator).Text;

        // One value in the form the key stores it in, or null when the key cannot hold it.
        private static string OwnForm(ConfigEntrySnapshot target, string value) => target.Kind switch
        {
            ValueKind.Number => NumberText.Normalize(target.NumberType, target.RangeMin, target.RangeMax, value),
            ValueKind.Bool or ValueKind.Enum or ValueKind.AcceptableValues or ValueKind.KeyCode => AllowedForm(target, value),

            // Every key of a shortcut has to be one the key allows.
            ValueKind.KeyboardShortcut => value.Split(KeyCaps.ShortcutSeparators, StringSplitOptions.RemoveEmptyEntries).Select(key => AllowedForm(target, key)).ToArray() is var forms && !forms.Contains(null) ? ModPage.ShortcutText(target.AllowedValues, string.Join(" + ", forms)) : null,
            _ => value,
        };

        private static string AllowedForm(ConfigEntrySnapshot target, string value) => target.AllowedValues.FirstOrDefault(allowed => string.Equals(allowed, value, StringComparison.OrdinalIgnoreCase));

        // Numbers compare by value, strings by their unquoted text, everything else by its stored form.
        private static bool SameValue(SettingRow target, string value, string wanted) => target.Kind switch
        {
            ValueKind.Number => NumberText.Compare(target.NumberType, value, wanted) == 0,
            ValueKind.String => TomlString.Deserialize(value) == wanted,
            _ => value == wanted,
        };
    }
}
