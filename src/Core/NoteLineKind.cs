namespace AskaConfigForge.Core;

/// <summary>What happened to a group of written settings, one kind per note line.</summary>
public enum NoteLineKind
{
    Applied,
    Restart,
    /// <summary>Takes effect when the world now loaded is loaded again.</summary>
    WorldReloadInWorld,
    /// <summary>Takes effect in the next world loaded from the main menu.</summary>
    WorldReloadOnMainMenu,
    Unknown,
}
