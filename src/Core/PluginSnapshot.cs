namespace AskaConfigForge.Core;

/// <summary>
/// The config of one plugin as the registries saw it. Everything rendering the
/// plugin shows comes from here, so the registries can keep their locks while
/// the pad navigates.
/// </summary>
public sealed class PluginSnapshot
{
    IReadOnlyList<ConfigFileSnapshot>? _configFiles;

    IReadOnlyList<ConfigEntrySnapshot>? _standardEntries;

    public string Guid { get; init; }

    public string Name { get; init; }

    public string Version { get; init; }

    public string? DllPath { get; init; }

    /// <summary>Every config file of this plugin. When only standard entries
    /// were given, a single standard file named <c>Guid.cfg</c> holding them
    /// is made on first read.</summary>
    public IReadOnlyList<ConfigFileSnapshot> ConfigFiles
    {
        get => _configFiles ?? (_standardEntries is { } entries
            ? _configFiles = new ConfigFileSnapshot[] { new() { Id = Guid, Name = $"{Guid}.cfg", IsStandard = true, Entries = entries } }
            : throw new InvalidOperationException(
                $"The snapshot of '{Guid}' has neither config files nor standard entries."));
        init => _configFiles = _standardEntries == null
            ? value
            : throw BothSet();
    }

    /// <summary>
    /// The entries of the standard config file, given instead of
    /// <see cref="ConfigFiles"/>.
    /// </summary>
    public IReadOnlyList<ConfigEntrySnapshot> Entries
    {
        init => _standardEntries = _configFiles == null
            ? value
            : throw BothSet();
    }

    static InvalidOperationException BothSet()
    {
        return new("A plugin snapshot takes its config files or its standard entries, not both.");
    }

    /// <summary>The plugin's translation keys.</summary>
    public TranslationTable Translations { get; init; }

    /// <summary>The plugin's presentation declarations.</summary>
    public PresentationTable Presentation { get; init; }

    public string Language { get; init; }

    /// <summary>The rendering of <c>false</c> for this session.</summary>
    public string OffText { get; init; }

    /// <summary>The rendering of a text with no length cap.</summary>
    public string UnlimitedText { get; init; }

    /// <summary>The rendering of a value equal to its default.</summary>
    public string GameDefaultText { get; init; }
}
