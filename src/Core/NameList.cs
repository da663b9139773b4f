namespace AskaConfigForge.Core;

/// <summary>Whether a note line lists its settings' names or only counts them.</summary>
public static class NameList
{
    /// <summary>The most names one line lists.</summary>
    private const int MostListed = 3;

    /// <summary>True when the names are too many to list on one line.</summary>
    public static bool ShowsCount(int count) => count > MostListed;
}
