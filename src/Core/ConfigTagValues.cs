/*
 * Reads one setting's display tags into checked values for the window. A presentation table's
 * declarations are applied first, then each string tag starting with "config:" is split by Pairs
 * and ValueAt into key and value pairs. Each pair goes through Apply, which checks it against the
 * setting's ValueKind and NumberType and records any rejection in the shared problem list. A final
 * check drops a crossed min and max. DeclaredTiming later folds the three timing flags into one
 * EffectTiming through ConfigTags.Slower.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AskaConfigForge.Core
{
    /// <summary>
    /// One setting's display tags read into values the window can act on, from a presentation
    /// table's declarations and from string tags that begin with "config:". A bad word or an
    /// impossible number in one is read as not set with the reason kept in <see cref="Problems"/>,
    /// which is never thrown because a throw unwinds the window's drawing loop and leaves it blank.
    /// </summary>
    internal sealed class ConfigTagValues
    {
        /// <summary>
        /// Matched without regard to case and cut off before the rest of the tag is split into
        /// pairs.
        /// </summary>
        private const string Prefix = "config:";
        // Put in front of every problem a presentation table's declaration raised.
        private const string TableProblem = "From the presentation table: ";

        private const string VisibleWhenKey = "visiblewhen";
        private const string EnabledWhenKey = "enabledwhen";
        private const int MostDecimals = 15;

        // Each stays unset until a tag sets it; a later tag overrides an earlier one.
        private string _label, _description;
        private int? _order;
        /// <summary>
        /// These are nullable so that a flag left unset stays distinct from one set to false.
        /// </summary>
        private bool? _advanced, _hidden, _readOnly, _restart, _worldReload, _atOnce;
        private decimal? _step;
        private string _min, _max;
        private bool? _color;
        private string _unit, _zero, _category;
        private int? _precision;
        private bool? _percent;
        private readonly List<Condition> _visibleWhen = new List<Condition>();
        private readonly List<Condition> _enabledWhen = new List<Condition>();
        private readonly List<string> _problems = new List<string>();

        private ConfigTagValues()
        {
        }

        internal string Label => _label;
        internal string Description => _description;
        internal int? Order => _order;
        internal bool? Advanced => _advanced;
        internal bool? Hidden => _hidden;
        internal bool? ReadOnly => _readOnly;
        internal decimal? Step => _step;
        internal string Min => _min;
        internal string Max => _max;
        internal bool? Color => _color;
        internal string Unit => _unit;
        internal string Zero => _zero;
        internal string Category => _category;
        internal int? Precision => _precision;
        internal bool? Percent => _percent;
        internal IReadOnlyList<Condition> VisibleWhen => _visibleWhen;
        internal IReadOnlyList<Condition> EnabledWhen => _enabledWhen;
        internal IReadOnlyList<string> Problems => _problems;

        /// <summary>
        /// Restart outranks a reload and a reload outranks at once: when a setting declares more
        /// than one, the slower promise stands.
        /// </summary>
        internal EffectTiming? DeclaredTiming
        {
            get
            {
                // Each timing flag that is true is folded in through Slower, which keeps the
                // greater of the two enum values, so the result does not depend on the order of
                // these checks.
                EffectTiming? timing = null;
                if (_restart == true) timing = ConfigTags.Slower(timing, EffectTiming.Restart);
                if (_worldReload == true)
                    timing = ConfigTags.Slower(timing, EffectTiming.WorldReload);
                if (_atOnce == true) timing = ConfigTags.Slower(timing, EffectTiming.AtOnce);
                return timing;
            }
        }

        /// <summary>
        /// Reads the table's declarations first and the setting's own "config:" tags after them,
        /// so a tag overrides the table. A min that is not below the max drops both.
        /// </summary>
        internal static ConfigTagValues Read(IEnumerable<object> tags, ValueKind kind,
                                             NumberType numberType,
                                             IReadOnlyList<TableDeclaration> table)
        {
            var values = new ConfigTagValues();
            foreach (var declaration in table)
            {
                // This marks where this declaration's problems begin, so only those get the table
                // prefix and earlier ones are not prefixed twice.
                var firstProblem = values._problems.Count;
                // A declaration carries a ready problem, a parsed condition, or a key and text for
                // Apply, taken in that order.
                if (declaration.Problem != null) values._problems.Add(declaration.Problem);
                else if (declaration.Condition != null)
                    values.ConditionsOf(declaration.Key).Add(declaration.Condition);
                else values.Apply(declaration.Key, declaration.Text, kind, numberType);
                for (var i = firstProblem; i < values._problems.Count; i++)
                    values._problems[i] = TableProblem + values._problems[i];
            }
            foreach (var tag in tags)
            {
                // Tags that are not strings, and strings without the prefix, are skipped here.
                if (tag is string text && text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Pairs writes its own parse problems into the same list as it yields, so they
                    // sit in order among Apply's problems.
                    foreach (var (key, value) in Pairs(text.Substring(Prefix.Length), values._problems))
                        values.Apply(key, value, kind, numberType);
                }
            }
            // Min and max are compared only after every source is read, so a table min can be
            // checked against a tag max.
            if (NumberText.BoundsCross(numberType, values._min, values._max))
            {
                values._problems.Add($"min={values._min} is not below max={values._max}; both are ignored.");
                values._min = null;
                values._max = null;
            }
            return values;
        }

        private void Apply(string key, string value, ValueKind kind, NumberType numberType)
        {
            // Keys from Pairs arrive lower-cased, and matching here is exact, so "Label" would
            // only match after Pairs lowers it.
            switch (key)
            {
                case "label":
                    _label = value;
                    return;
                case "description":
                    _description = value;
                    return;
                case "category":
                    _category = value;
                    return;
                case "order":
                    // AllowLeadingSign accepts "-2" but rejects "1,000" and "+ 2".
                    if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                                     out var order))
                        _order = order;
                    else Bad(key, value, "a whole number");
                    return;
                case "advanced":
                    // On a bad value FlagOf returns null, so the ?? keeps whatever an earlier tag
                    // set.
                    _advanced = FlagOf(key, value) ?? _advanced;
                    return;
                case "hidden":
                    _hidden = FlagOf(key, value) ?? _hidden;
                    return;
                case "readonly":
                    _readOnly = FlagOf(key, value) ?? _readOnly;
                    return;
                case "restart":
                    _restart = FlagOf(key, value) ?? _restart;
                    return;
                case "worldreload":
                    _worldReload = FlagOf(key, value) ?? _worldReload;
                    return;
                case "atonce":
                    _atOnce = FlagOf(key, value) ?? _atOnce;
                    return;
                case "color":
                case "colour":
                    // Color is accepted for String and Color settings and refused for every other
                    // kind.
                    if (kind != ValueKind.String && kind != ValueKind.Color)
                    {
                        _problems.Add(key + " applies to string settings only; it is ignored.");
                        return;
                    }
                    _color = FlagOf(key, value) ?? _color;
                    return;
                case VisibleWhenKey:
                case EnabledWhenKey:
                    AddCondition(ConditionsOf(key), key, value);
                    return;
                case "percent":
                case "unit":
                case "zero":
                case "precision":
                    if (kind != ValueKind.Number)
                    {
                        _problems.Add(key + " applies to number settings only; it is ignored.");
                        return;
                    }
                    if (key == "unit")
                    {
                        _unit = value;
                        return;
                    }
                    if (key == "zero")
                    {
                        // A bare "zero" arrives as "true" from Pairs, so it is refused; zero needs
                        // a label of its own.
                        if (value == "true")
                            Bad(key, value, "a label such as off, unlimited, gamedefault or a text");
                        else _zero = value;
                        return;
                    }
                    if (key == "percent")
                    {
                        _percent = FlagOf(key, value) ?? _percent;
                        return;
                    }
                    // The remaining key here is precision, which whole-number types refuse.
                    if (NumberText.IsWhole(numberType))
                    {
                        _problems.Add("precision applies to fraction settings only; it is ignored.");
                        return;
                    }
                    // NumberStyles.None refuses a sign, so "-1" fails, and the bound keeps the
                    // value at 0 to 15. For example "16" is refused and "2" is kept.
                    if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
                                     out var precision) && precision <= MostDecimals)
                        _precision = precision;
                    else Bad(key, value, $"a whole number from 0 to {MostDecimals}");
                    return;
                case "step":
                case "min":
                case "max":
                    if (kind != ValueKind.Number)
                    {
                        _problems.Add(key + " applies to number settings only; it is ignored.");
                        return;
                    }
                    if (key == "step")
                    {
                        _step = StepOf(value, numberType) ?? _step;
                        return;
                    }
                    // A value that does not fit the number type comes back null; the canonical
                    // text is what BoundsCross later compares.
                    var canonical = NumberText.Canonical(numberType, value);
                    if (canonical == null)
                    {
                        Bad(key, value, $"a {numberType} value");
                        return;
                    }
                    if (key == "min") _min = canonical;
                    else _max = canonical;
                    return;
                default:
                    _problems.Add("Unknown key '" + key + "'; it is ignored.");
                    return;
            }
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" counts, while "yes" or "1" is refused.
        /// </summary>
        private bool? FlagOf(string key, string value)
        {
            if (bool.TryParse(value, out var flag)) return flag;
            Bad(key, value, "true or false");
            return null;
        }

        private List<Condition> ConditionsOf(string key)
        {
            // Any key other than visiblewhen lands in the enabledWhen list.
            return key == VisibleWhenKey ? _visibleWhen : _enabledWhen;
        }

        private void AddCondition(List<Condition> conditions, string key, string value)
        {
            var condition = Condition.Parse(value);
            if (condition == null)
            {
                Bad(key, value, "a condition such as [Section]Key=value");
                return;
            }
            conditions.Add(condition);
        }

        private decimal? StepOf(string value, NumberType type)
        {
            var whole = NumberText.IsWhole(type);
            // NumberStyles.Float accepts an exponent, so "1e1" gives 10, which a whole type also
            // accepts. "0.5" on a whole type and "0" on any type are refused.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var step)
                && step > decimal.Zero && (!whole || step == Math.Floor(step)))
                return step;
            Bad("step", value, whole ? "a positive whole number" : "a positive number");
            return null;
        }

        private void Bad(string key, string value, string expected)
        {
            // For example "order=x" reads "order=x is not a whole number; it is ignored."
            _problems.Add($"{key}={value} is not {expected}; it is ignored.");
        }

        // Splits "key=value;key;key=\"quoted; text\"" into lower-case keys and their values; a key
        // without a value stands for true.
        private static IEnumerable<(string Key, string Value)> Pairs(string body, List<string> problems)
        {
            var at = 0;
            // The loop runs while at is at most the length, so an empty body or a trailing ';'
            // makes one more pass with an empty key. Trace "hidden;label=Speed": the first pass
            // ends at 6 with key hidden, and the second takes Speed and leaves at at 19, past the
            // length of 18.
            while (at <= body.Length)
            {
                var end = IndexOfAny(body, at, '=', ';');
                var key = body.Substring(at, end - at).Trim().ToLowerInvariant();
                // A key without '=' keeps this value, so "hidden" alone means hidden=true.
                var value = "true";
                at = end;
                var parsed = true;
                if (at < body.Length && body[at] == '=')
                {
                    (value, at, parsed) = ValueAt(body, at + 1);
                }
                // This steps over the ';' that ended the pair, or past the end to stop the loop.
                at++;
                if (!parsed)
                {
                    problems.Add("The value of '" + key + "' does not parse; it is ignored.");
                }
                else if (key.Length == 0)
                {
                    // An empty segment, as in ";;", is silent, but "=x" is reported because it
                    // carries a value with no key.
                    if (value != "true")
                        problems.Add("A value '" + value + "' has no key; it is ignored.");
                }
                else
                {
                    yield return (key, value);
                }
            }
        }

        // A value runs to the next ';' unless it is quoted, where \" and \\ escape and only
        // blanks may follow the closing quote.
        private static (string Value, int End, bool Parsed) ValueAt(string body, int start)
        {
            // Leading blanks are skipped only to look for an opening quote. An unquoted value is
            // cut from start and trimmed as a whole.
            var at = start;
            while (at < body.Length && char.IsWhiteSpace(body[at])) at++;
            if (at == body.Length || body[at] != '"')
            {
                var end = IndexOfAny(body, start, ';');
                return (body.Substring(start, end - start).Trim(), end, true);
            }
            var text = new StringBuilder();
            // The loop stops at the first unescaped quote or at the end. A backslash before
            // anything other than a quote or a backslash is kept as text.
            for (at++; at < body.Length && body[at] != '"'; at++)
            {
                if (body[at] == '\\' && at + 1 < body.Length &&
                    (body[at + 1] == '"' || body[at + 1] == '\\'))
                    at++;
                text.Append(body[at]);
            }
            // If the quote never closed, at equals the length, and Math.Min keeps the search start
            // inside the string.
            var close = IndexOfAny(body, Math.Min(at + 1, body.Length), ';');
            // An unclosed quote, or text after the closing quote such as label="a" b, makes the
            // value unparsed.
            var parsed = at < body.Length && body.Substring(at + 1, close - at - 1).Trim().Length == 0;
            return (text.ToString(), close, parsed);
        }

        private static int IndexOfAny(string body, int start, params char[] marks)
        {
            var found = body.IndexOfAny(marks, start);
            // A missing mark reads as the end of the string, so callers take the rest of the body.
            return found >= 0 ? found : body.Length;
        }

        // The condition keys as read, and the spelling they are written in.
        internal static readonly IReadOnlyDictionary<string, string> ConditionKeys =
            new Dictionary<string, string>
            {
                ["visiblewhen"] = "visibleWhen",
                ["enabledwhen"] = "enabledWhen",
            };
    }
}
