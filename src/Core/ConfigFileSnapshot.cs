namespace AskaConfigForge.Core;

/// <summary>A config file belonging to a plugin: its identity, its rendered
/// name, and the entries in the file's order.</summary>
public sealed class ConfigFileSnapshot
{
    /// <summary>The file's identity.</summary>
    public string Id { get; init; }

    public string Name { get; init; }

    /// <summary>Whether this is the plugin's standard config file.</summary>
    public bool IsStandard { get; init; }

    public IReadOnlyList<ConfigEntrySnapshot> Entries { get; init; }
}
