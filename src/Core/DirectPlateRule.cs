namespace AskaConfigForge.Core;

/// <summary>What choosing a plate does.</summary>
public enum PlateKind
{
    /// <summary>Opens the mod's page here.</summary>
    Page,
    /// <summary>Opens Settings Plus's own screen.</summary>
    Direct,
    /// <summary>Opens the settings tab the mod adds itself.</summary>
    CustomTab,
    /// <summary>Settings Plus's plate while its screen may not be opened.</summary>
    Blocked,
}

/// <summary>
/// Which plates open something other than their page: Settings Plus's plate opens its screen when the
/// link to it exists (and is blocked while the link says it cannot open), and a mod with its own
/// settings tab opens that tab. Without the link, Settings Plus's plate is a regular plate.
/// </summary>
public static class DirectPlateRule
{
    internal const string SettingsPlusGuid = "ixretro.settingsplus";

    public static PlateKind KindOf(Plate plate, bool hasLink, bool canOpen, IReadOnlyDictionary<string, string> byPlugin)
    {
        if (hasLink && plate.PluginGuids.Contains(SettingsPlusGuid))
            return canOpen ? PlateKind.Direct : PlateKind.Blocked;
        return CustomTabOf(plate, byPlugin) != null ? PlateKind.CustomTab : PlateKind.Page;
    }

    /// <summary>The tab of the plate's first plugin that has one; null when none has.</summary>
    public static string CustomTabOf(Plate plate, IReadOnlyDictionary<string, string> byPlugin)
        => plate.PluginGuids.Where(byPlugin.ContainsKey).Select(guid => byPlugin[guid]).FirstOrDefault();
}
