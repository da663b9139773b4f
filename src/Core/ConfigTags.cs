using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace AskaConfigForge.Core
{
    /// <summary>
    /// Reads the display tags a setting carries. Plain string tags name a state by themselves.
    /// .NET's ReadOnly, DisplayName and Description attributes are read as they are. Any other
    /// tag object is read for its members by name.
    /// </summary>
    public static class ConfigTags
    {
        public static EntryTags Read(IEnumerable<object> tags)
        {
            bool visible = true, advanced = false, readOnly = false;
            string label = null, description = null, category = null;
            int? order = null;
            bool? percent = null;
            EffectTiming? effect = null;
            var problems = new List<string>();
            // Visibility only ever turns off and advanced only ever turns on, so a later tag
            // cannot undo what an earlier one set for either.
            foreach (var tag in tags)
            {
                if (tag == null) continue;
                if (!(tag is string))
                {
                    effect = TimingMembers(tag, effect, problems);
                    visible &= Flag(tag, BrowsableName, problems) != false;
                    advanced |= Flag(tag, IsAdvancedName, problems) == true;
                    percent = Flag(tag, ShowRangeAsPercentName, problems) ?? percent;
                }
                if (tag is string text)
                {
                    readOnly |= text == ReadOnlyName;
                    visible &= text != "Hidden" && text != "Unbrowsable";
                    advanced |= text == "Advanced";
                    var named = TimingNamed(text);
                    if (named.HasValue) effect = Slower(effect, named.Value);
                }
                else if (tag is ReadOnlyAttribute readOnlyTag) readOnly = readOnlyTag.IsReadOnly;
                else if (tag is DisplayNameAttribute labelTag) label = labelTag.DisplayName ?? "";
                else if (tag is DescriptionAttribute tip) description = tip.Description ?? "";
                else
                {
                    var readOnlyMember = MemberOf(tag, ReadOnlyName, problems);
                    if (readOnlyMember != null && readOnlyMember is bool flag) readOnly = flag;
                    else if (readOnlyMember != null) problems.Add(Wrong(ReadOnlyName, readOnlyMember, "true or false"));
                    label = Text(tag, DispNameName, problems) ?? label;
                    description = Text(tag, DescriptionName, problems) ?? description;
                    category = Text(tag, CategoryName, problems) ?? category;
                    var setOrder = MemberOf(tag, OrderName, problems);
                    if (setOrder != null)
                    {
                        var number = WholeNumber(setOrder);
                        if (number.HasValue) order = number;
                        else problems.Add(Wrong(OrderName, setOrder, "a whole number"));
                    }
                }
            }
            return new EntryTags(visible, advanced, readOnly, label, order, description, category,
                                 percent, effect, problems);
        }

        // One wrong flag is read as absence rather than thrown, because whatever it breaks
        // must not take a window's render loop down with it.
        private static bool? Flag(object tag, string name, List<string> problems)
        {
            var value = MemberOf(tag, name, problems);
            if (value == null) return null;
            if (value is bool flag) return flag;
            problems.Add(Wrong(name, value, "true or false"));
            return null;
        }

        private static EffectTiming? TimingMembers(object tag, EffectTiming? declaredTiming,
                                                   List<string> problems)
        {
            foreach (var flag in TimingNames)
            {
                var value = MemberOf(tag, flag.Key, problems);
                if (value is bool held && held) declaredTiming = Slower(declaredTiming, flag.Value);
                else if (value != null && !(value is bool)) problems.Add(Wrong(flag.Key, value, "true or false"));
            }
            return declaredTiming;
        }

        // A string tag that names a timing, such as "RequiresRestart".
        private static EffectTiming? TimingNamed(string text)
        {
            return TimingNames.TryGetValue(text, out var timing) ? timing : null;
        }

        // The slowest effect a member is showing stands for it: a tooltip that promises a restart
        // while the control applies at once is the harm the check exists to prevent.
        internal static EffectTiming Slower(EffectTiming? declared, EffectTiming timing)
        {
            return declared.HasValue && declared.Value > timing ? declared.Value : timing;
        }

        // A tag's own text, or null when it carries none; a wrongly typed one is reported and
        // counts as not set.
        private static string Text(object tag, string name, List<string> problems)
        {
            var value = MemberOf(tag, name, problems);
            if (value == null) return null;
            if (value is string text) return text;
            problems.Add(Wrong(name, value, "text"));
            return null;
        }

        // A public field or property of that name. A member that throws cannot take the window's
        // render loop with it, so a read that faults counts as not set and is reported.
        private static object MemberOf(object tag, string name, List<string> problems)
        {
            var type = tag.GetType();
            try
            {
                return type.GetField(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(tag)
                    ?? type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(tag);
            }
            catch (Exception fault)
            {
                var cause = fault is TargetInvocationException && fault.InnerException != null
                    ? fault.InnerException : fault;
                problems.Add($"Reading the tag's {name} threw: {cause.Message} " +
                             "It counts as not set.");
                return null;
            }
        }

        private static int? WholeNumber(object value)
        {
            switch (value)
            {
                case int number: return number;
                case sbyte _: case byte _: case short _: case ushort _:
                    return Convert.ToInt32(value);
                case uint number when number <= int.MaxValue: return (int)number;
                case long number when number >= int.MinValue && number <= int.MaxValue:
                    return (int)number;
                case ulong number when number <= int.MaxValue: return (int)number;
                default: return null;
            }
        }

        private static string Wrong(string name, object value, string expected)
        {
            return $"The tag's {name} is a {value.GetType().Name}, "
                 + $"not {expected}; it counts as not set.";
        }

        private const string BrowsableName = "Browsable";
        private const string IsAdvancedName = "IsAdvanced";
        private const string ReadOnlyName = "ReadOnly";
        private const string DispNameName = "DispName";
        private const string OrderName = "Order";
        private const string DescriptionName = "Description";
        private const string ShowRangeAsPercentName = "ShowRangeAsPercent";
        private const string CategoryName = "Category";
        private static readonly Dictionary<string, EffectTiming> TimingNames =
            new Dictionary<string, EffectTiming>(StringComparer.Ordinal)
            {
                ["RequiresRestart"] = EffectTiming.Restart,
                ["RequiresWorldReload"] = EffectTiming.WorldReload,
                ["AppliesImmediately"] = EffectTiming.AtOnce,
            };


    }
}
