namespace AskaConfigForge.Core;

// A name that starts with '!' sorts first; the marker is not part of the name the user reads.
internal static class ShownName
{
    internal static string Of(string name) => name.TrimStart('!');

    internal static bool SortsFirst(string name) => name.StartsWith('!');
}
