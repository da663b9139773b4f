namespace AskaConfigForge.Core;

/// <summary>Where a mod folder can keep an image of itself, and in what order those are looked at.</summary>
public static class FolderArt
{
    private static readonly string[] FileNames = ["mod.png", "icon.png"];

    /// <summary>The first that loads, mod.png before icon.png.</summary>
    public static T? First<T>(string? folder, Func<string, T?> load) where T : class
    {
        if (folder is null) return null;
        foreach (var fileName in FileNames)
            if (load(Path.Combine(folder, fileName)) is { } image) return image;
        return null;
    }
}
