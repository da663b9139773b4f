namespace AskaConfigForge.Core;

using System;
using System.Collections.Generic;

// Logs a key's declaration problems (EntryPresentation.Problems) once per key, however
// often the page is built.
public sealed class ProblemLog
{
    private readonly Action<string> _logWarning;
    private readonly HashSet<string> _logged = new();

    public ProblemLog(Action<string> logWarning) => _logWarning = logWarning;

    internal void Report(string pluginGuid, ConfigEntrySnapshot entry, EntryPresentation presentation)
    {
        string label = $"{pluginGuid} '{entry.Section}.{entry.Key}'";
        if (presentation.Problems.Count > 0 && _logged.Add(label))
            _logWarning($"The tags on {label}: {string.Join(" ", presentation.Problems)}");
    }
}
