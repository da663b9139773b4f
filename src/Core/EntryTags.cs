using System.Collections.Generic;

namespace AskaConfigForge.Core
{
    // What the tags in a setting's description declare about it.
    public sealed class EntryTags
    {
        internal EntryTags(bool browsable, bool isAdvanced, bool readOnly, string dispName, int? order, string description, string category, bool? showRangeAsPercent, EffectTiming? declaredTiming, IReadOnlyList<string> problems)
        {
            Browsable = browsable;
            IsAdvanced = isAdvanced;
            ReadOnly = readOnly;
            DispName = dispName;
            Order = order;
            Description = description;
            Category = category;
            ShowRangeAsPercent = showRangeAsPercent;
            DeclaredTiming = declaredTiming;
            Problems = problems;
        }

        // Whether the value range is shown as a percentage; null when no tag says so.
        public bool? ShowRangeAsPercent { get; }

        // When a change takes effect, if a tag declares it.
        public EffectTiming? DeclaredTiming { get; }
        public bool Browsable { get; }
        public bool IsAdvanced { get; }
        public bool ReadOnly { get; }
        public string DispName { get; }
        public int? Order { get; }
        public string Description { get; }
        public string Category { get; }

        // What could not be used among the tags.
        public IReadOnlyList<string> Problems { get; }

    }
}
