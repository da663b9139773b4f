using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AskaConfigForge.Core
{
    /// <summary>
    /// A patcher assembly and the plugin GUIDs it belongs to.
    /// </summary>
    public sealed class TabPatcher
    {
        public TabPatcher(string dllPath, IReadOnlyList<string> pluginGuids)
        {
            DllPath = dllPath;
            PluginGuids = pluginGuids;
        }

        public string DllPath { get; }
        public IReadOnlyList<string> PluginGuids { get; }
    }

    /// <summary>
    /// Gives each strip tab that is not one of this mod's own to the plugins of the one patcher
    /// whose assembly holds the tab's name. A tab held by no patcher or by several is left
    /// unclaimed, and a plugin keeps the first tab it was given.
    /// </summary>
    public static class CustomTabRule
    {
        public static IReadOnlyDictionary<string, string> Match(
                IReadOnlyList<TabPatcher> patchers, IReadOnlyList<string> stripTabs,
                IReadOnlyCollection<string> ownTabs, Func<string, string, bool> holds)
        {
            var claims = new Dictionary<string, string>();
            foreach (var tab in stripTabs.Where(tab => !ownTabs.Contains(tab)))
            {
                var claimants = patchers.Where(patcher => holds(patcher.DllPath, tab)).ToList();
                if (claimants.Count == 1)
                {
                    foreach (var guid in claimants[0].PluginGuids) claims.TryAdd(guid, tab);
                }
            }
            return claims;
        }
    }

    /// <summary>
    /// Whether an assembly's image holds a metadata string with an exact value. Strings live in
    /// the #US heap as UTF-16 behind a compressed length, followed by one final byte of 0 or 1.
    /// </summary>
    public static class DllText
    {
        public static bool Holds(byte[] dll, string text)
        {
            var raw = Encoding.Unicode.GetBytes(text);
            var length = raw.Length + 1;
            var encoded = length < 128
                ? new byte[] { (byte)length }
                : new byte[] { (byte)(0x80 | (length >> 8)), (byte)(length & 0xFF) };
            var needle = encoded.Concat(raw).ToArray();
            for (var at = 0; at + needle.Length < dll.Length; at++)
            {
                if (dll[at + needle.Length] <= 1 &&
                    dll.AsSpan(at, needle.Length).SequenceEqual(needle)) return true;
            }
            return false;
        }
    }
}
