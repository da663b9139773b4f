namespace AskaConfigForge.Core;

// Makes a config string safe to paint as rich text on one line: every '<' is wrapped in
// noparse so it cannot start a tag, and line breaks become spaces.
public static class RichText
{
    public static string Plain(string text) => text.Replace("<", "<noparse><</noparse>").Replace('\r', ' ').Replace('\n', ' ');
}
