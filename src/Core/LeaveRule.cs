namespace AskaConfigForge.Core;

/// <summary>When closing away from an editable page must first ask about the pending edits.</summary>
public static class LeaveRule
{
    /// <summary>Only an editable page holds pending edits worth asking about.</summary>
    public static bool AsksBeforeLeaving(bool onModPage, int stagedChanges) => onModPage && stagedChanges > 0;
}
