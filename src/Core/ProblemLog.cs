/*
 * Deduplicates warnings through one set of subject strings shared by all three report methods, and
 * passes only first occurrences to the injected logger. Item warnings carry an "item " prefix, and
 * the per-prefab overload adds the prefab name, so each prefab of an entry warns once and never
 * clashes with tag-problem subjects.
 */
using System;
using System.Collections.Generic;

namespace AskaConfigForge.Core;

/// <summary>
/// Writes warnings about config entries, each subject once.
/// </summary>
public sealed class ProblemLog
{
    private readonly Action<string> _logWarning;
    /// <summary>
    /// Nothing ever removes from this set, so a subject warns at most once for the life of the
    /// instance.
    /// </summary>
    private readonly HashSet<string> _logged = new();

    public ProblemLog(Action<string> logWarning)
    {
        _logWarning = logWarning;
    }

    /// <summary>
    /// Called for an entry that no game item matches.
    /// </summary>
    internal void ReportNoItem(string pluginGuid, ConfigEntrySnapshot entry)
    {
        var subject = $"{pluginGuid} '{entry.Section}.{entry.Key}'";
        if (!_logged.Add("item " + subject)) { return; }

        _logWarning($"No game item names the prefab '{entry.Key}' of {subject}, " +
                    "so the row shows the raw name.");
    }

    /// <summary>
    /// Called for a prefab name of an entry that no game item matches.
    /// </summary>
    internal void ReportNoItem(string pluginGuid, ConfigEntrySnapshot entry, string prefabName)
    {
        var subject = $"{pluginGuid} '{entry.Section}.{entry.Key}'";

        if (!_logged.Add("item " + subject + " " + prefabName)) { return; }

        _logWarning($"No game item names the prefab '{prefabName}' of {subject}, " +
                    "so the choice shows the raw name.");
    }

    /// <summary>
    /// Logs the problems of an entry's tags, once per subject.
    /// </summary>
    internal void Report(string pluginGuid, ConfigEntrySnapshot entry, EntryPresentation presentation)
    {
        var subject = $"{pluginGuid} '{entry.Section}.{entry.Key}'";

        // Count is checked first so that a problem-free call does not claim the subject, and a
        // later call with problems still logs.
        if (presentation.Problems.Count > 0 && _logged.Add(subject))
        {
            _logWarning($"The tags on {subject}: {string.Join(" ", presentation.Problems)}");
        }
    }
}
