using System;

namespace AskaConfigForge.Core;

/// <summary>
/// Text drawn by TextMeshPro with rich text on reads <c>&lt;tag&gt;</c> markup anywhere in the string.
/// </summary>
public static class RichText
{
    /// <summary>
    /// Makes text safe to show as it was read: a '&lt;' is shown literally (<c>&lt;noparse&gt;</c>) and line breaks
    /// become spaces.
    /// </summary>
    public static string Plain(string text) =>
        text.Replace("<", "<noparse><</noparse>").Replace('\r', ' ').Replace('\n', ' ');
}
