namespace AskaConfigForge.Core;

/// <summary>
/// A group of settings shown together, with its display details and the
/// plugins it covers.
/// </summary>
public sealed class Plate
{
    internal Plate(string name, string initials, int settingCount, string version, IReadOnlyList<string> pluginGuids, string folder)
    {
        Name = name;
        Initials = initials;
        SettingCount = settingCount;
        Version = version;
        PluginGuids = pluginGuids;
        Folder = folder;
    }

    /// <summary>Display name.</summary>
    public string Name { get; }

    /// <summary>Short initials shown for the group.</summary>
    public string Initials { get; }

    /// <summary>How many settings the group shows.</summary>
    public int SettingCount { get; }

    /// <summary>Whether the group shows any settings.</summary>
    public bool HasSettings => SettingCount > 0;

    /// <summary>Version text.</summary>
    public string Version { get; }

    /// <summary>The plugins the group covers.</summary>
    public IReadOnlyList<string> PluginGuids { get; }

    /// <summary>The group's folder.</summary>
    public string Folder { get; }
}
