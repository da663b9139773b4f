/*
 * Carries staged changes from the settings page through Apply and back into the status note.
 * SettledChanges splits staged values into ready and refused, and groups the ready ones per config
 * file for the commit. After the commit, ApplyNote.For combines the written changes, what is still
 * staged and what was refused into note lines grouped by when the changes take effect, and Fit
 * trims the refused and not-applied lists to the space the page has.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core;

/// <summary>The changes an Apply acted on.</summary>
public sealed class ApplyResult
{
    public ApplyResult(IReadOnlyList<StagedChange> changes) => Changes = changes;

    public IReadOnlyList<StagedChange> Changes { get; }
}

/// <summary>What Apply has left to say about itself, as the lines the settings page
/// shows once nothing awaits the player's decision.</summary>
public sealed class ApplyNote
{
    private ApplyNote(bool applied, IReadOnlyList<StagedChange> written,
        bool worldLoaded, IReadOnlyList<StagedChange> refused,
        IReadOnlyList<string> notApplied)
    {
        Applied = applied; Refused = refused; NotApplied = notApplied;
        var lines = new List<NoteLine>();
        // The Applied line comes first, then one line per timing in a fixed order of restart,
        // world reload or start world, and unknown; changes with any other timing are written but
        // named on no line.
        if (applied) lines.Add(new NoteLine(NoteLineKind.Applied, Array.Empty<string>()));
        AddGroup(lines, written, EffectTiming.Restart, NoteLineKind.Restart);
        // The same world-reload changes read as reloading when a world is open and as starting one
        // when none is.
        AddGroup(lines, written, EffectTiming.WorldReload,
            worldLoaded ? NoteLineKind.WorldReload : NoteLineKind.StartWorld);
        AddGroup(lines, written, EffectTiming.Unknown, NoteLineKind.Unknown);
        Lines = lines;
    }

    private static void AddGroup(List<NoteLine> lines,
        IReadOnlyList<StagedChange> written, EffectTiming timing, NoteLineKind kind)
    {
        // Names keep the order of the written changes, and a timing with no changes adds no line.
        var names = written.Where(change => change.Row.Timing == timing)
            .Select(change => change.Row.DisplayName).ToList();
        if (names.Count > 0) lines.Add(new NoteLine(kind, names));
    }

    public IReadOnlyList<NoteLine> Lines { get; }

    /// <summary>
    /// The note once <paramref name="result"/>'s changes have been committed. What is
    /// still staged afterward and was not refused is listed as not applied.
    /// </summary>
    /// <param name="worldLoaded">
    /// Whether the world was loaded when the changes were committed, and so whether a
    /// world-reload line means reloading the world rather than starting one.
    /// </param>
    public static ApplyNote For(ApplyResult result, IReadOnlyList<StagedChange> stillStaged,
        IReadOnlyList<StagedChange> refused, bool worldLoaded)
    {
        // Rows are matched by reference, since SettingRow does not override equality; a
        // still-staged change whose row was refused is left out of the not-applied names.
        var refusedRows = new HashSet<SettingRow>(refused.Select(change => change.Row));
        // Applied is true when at least one change was written or when nothing remains staged, so
        // an Apply that leaves nothing over still reports as applied.
        return new ApplyNote(
            stillStaged.Count == 0 || result.Changes.Count > 0,
            result.Changes, worldLoaded, refused,
            stillStaged.Where(change => !refusedRows.Contains(change.Row))
                .Select(change => change.Row.DisplayName).ToList());
    }

    public bool Applied { get; }

    /// <summary>What could not be applied.</summary>
    public IReadOnlyList<StagedChange> Refused { get; }

    /// <summary>The names of the settings still staged that were not applied.</summary>
    public IReadOnlyList<string> NotApplied { get; }

    /// <summary>The refused changes and the names not applied, shortened so that they
    /// and the note's lines together fit in <paramref name="mostLines"/>. Refused
    /// changes that do not fit are folded into the names.</summary>
    public (IReadOnlyList<StagedChange> Refused, IReadOnlyList<string> NotApplied)
        Fit(int mostLines)
    {
        // rooms is what remains after the note's own lines, and all not-applied names share one
        // line.
        var rooms = mostLines - Lines.Count;
        if (Refused.Count + (NotApplied.Count > 0 ? 1 : 0) <= rooms)
            return (Refused, NotApplied);
        // One line is held back for the folded names, the remaining rooms go to refused changes in
        // order, and the rest are named on that line. For example, with mostLines 6 and 2 note
        // lines, rooms is 4; 5 refused changes and no names do not fit, so 3 refused stay and 2
        // join the names. When rooms is zero or less, every refused change is folded.
        var keep = Math.Max(0, rooms - 1);
        return (Refused.Take(keep).ToList(),
            Refused.Skip(keep).Select(change => change.Row.DisplayName)
                .Concat(NotApplied).ToList());
    }

    /// <summary>True when the note warrants the red status colour rather than the
    /// plain one: something was refused or could not be applied at all.</summary>
    public bool IsError => Refused.Count > 0 || NotApplied.Count > 0;
}

/// <summary>The staged changes split into those ready to commit and those refused.</summary>
public sealed class SettledChanges
{
    internal SettledChanges(IReadOnlyList<StagedChange> ready,
        IReadOnlyList<StagedChange> refused)
        => (Ready, Refused) = (ready, refused);

    public IReadOnlyList<StagedChange> Ready { get; }
    public IReadOnlyList<StagedChange> Refused { get; }

    /// <summary>The ready changes per config file, in the order the settings were
    /// staged, as the commit and its verification work per file rather than per
    /// setting.</summary>
    public IReadOnlyList<ConfigFileChanges> ByConfigFile =>
        Ready.GroupBy(change => change.Row.ConfigFileId)
            .Select(file => new ConfigFileChanges(
                file.Key, file.First().Row.PluginGuid, file.ToList())).ToList();
}

/// <summary>
/// Built by SettledChanges.ByConfigFile with the file's changes in staging order and the plugin
/// guid taken from its first change.
/// </summary>
public sealed class ConfigFileChanges
{
    internal ConfigFileChanges(string configFileId, string pluginGuid,
        IReadOnlyList<StagedChange> changes)
        => (ConfigFileId, PluginGuid, Changes) = (configFileId, pluginGuid, changes);

    public string ConfigFileId { get; }
    public string PluginGuid { get; }
    public IReadOnlyList<StagedChange> Changes { get; }
}

public sealed class ConditionNeed
{
    internal ConditionNeed(ConditionNeedKind kind, string settingName,
        IReadOnlyList<string> values)
        => (Kind, SettingName, Values) = (kind, settingName, values);

    public ConditionNeedKind Kind { get; }
    public string SettingName { get; }
    public IReadOnlyList<string> Values { get; }
}

public sealed class StagedState
{
    internal StagedState(SettingRow row, string staged) => (Row, Staged) = (row, staged);

    public SettingRow Row { get; }
    public string Staged { get; }
}

public sealed class StagedChange
{
    public StagedChange(SettingRow row, string value) => (Row, Value) = (row, value);

    public SettingRow Row { get; }
    public string Value { get; }
}

/// <summary>What Apply's note says about one group of settings: that changes were
/// saved, or that these settings take a restart, a world reloaded or a new world,
/// or that it is not known when they take effect.</summary>
public sealed class NoteLine
{
    internal NoteLine(NoteLineKind kind, IReadOnlyList<string> names)
    {
        Kind = kind; Names = names;
    }

    public NoteLineKind Kind { get; }
    public IReadOnlyList<string> Names { get; }
}
