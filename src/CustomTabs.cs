using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AskaConfigForge.Core;
using HarmonyLib;

namespace AskaConfigForge;

/// <summary>
/// The custom-tab arrangement: one TabButton per strip tab by name, and which tabs belong to the
/// plugins that patch the settings page. Read from the live objects. When anything cannot be
/// read, no tab is assigned to any plugin, so every mod keeps its regular plate.
/// </summary>
internal sealed class CustomTabs
{
    private readonly Dictionary<string, SandSailorStudio.UI.TabButton> _buttons;

    private CustomTabs(IReadOnlyDictionary<string, string> byPlugin, Dictionary<string, SandSailorStudio.UI.TabButton> buttons)
    {
        ByPlugin = byPlugin;
        _buttons = buttons;
    }

    public IReadOnlyDictionary<string, string> ByPlugin { get; }

    public SandSailorStudio.UI.TabButton Button(string tabName) => _buttons[tabName];

    /// <summary>
    /// Collects the strip's buttons by name, then matches the plugins that patch the settings
    /// page's Start against the tab names their assemblies mention. A failure is logged once and
    /// leaves no tab assigned.
    /// </summary>
    public static CustomTabs Read(SandSailorStudio.UI.TabGroup strip, IReadOnlyCollection<string> ownTabs)
    {
        Dictionary<string, SandSailorStudio.UI.TabButton> buttons = [];
        try
        {
            List<string> names = [];
            if (strip.buttons is not null)
            {
                foreach (SandSailorStudio.UI.TabButton button in strip.buttons)
                {
                    if (buttons.TryAdd(button.name, button))
                    {
                        names.Add(button.name);
                    }
                }
            }
            var patchers = Patchers();
            Dictionary<string, byte[]> bytes = [];
            var byPlugin = CustomTabRule.Match(patchers, names, ownTabs, (dll, tab) => Holds(dll, tab, bytes));
            foreach (TabPatcher patcher in patchers)
            {
                LogOnce(patcher, byPlugin);
            }
            return new CustomTabs(byPlugin, buttons);
        }
        catch (Exception e)
        {
            if (Logged.Add("failed"))
            {
                Plugin.Log.LogWarning($"The custom settings tabs could not be read, so every mod keeps its regular plate: {e}");
            }
            return new CustomTabs(new Dictionary<string, string>(), buttons);
        }
    }

    /// <summary>
    /// Every patch applied to the settings page's Start that is a method of a loaded plugin's
    /// own assembly, once per assembly, with the plugins that assembly holds.
    /// </summary>
    private static List<TabPatcher> Patchers()
    {
        System.Reflection.MethodBase start = Harmony.GetAllPatchedMethods().FirstOrDefault(
            static method => method.DeclaringType == typeof(SSSGame.UI.SettingsMenu) && method.Name == "Start");
        var patches = start is null ? null : Harmony.GetPatchInfo(start);
        if (patches is null)
        {
            return [];
        }
        System.Reflection.Assembly own = typeof(CustomTabs).Assembly;
        var pluginsOf = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.Values
            .Where(static info => info.Instance is not null && !string.IsNullOrEmpty(info.Location))
            .ToLookup(static info => info.Instance.GetType().Assembly);
        return Enumerable.Select(patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers)
                .Concat(patches.Finalizers).Concat(patches.ILManipulators)
                .Select(static patch => patch.PatchMethod?.DeclaringType?.Assembly)
                .Where(assembly => assembly is not null && assembly != own).Distinct().ToList()
                .Where(pluginsOf.Contains),
            assembly => new TabPatcher(
                pluginsOf[assembly].First().Location,
                pluginsOf[assembly].Select(static info => info.Metadata.GUID).ToList()))
            .ToList();
    }

    /// <summary>
    /// Whether a dll mentions the tab's name, remembered per dll and tab; each dll's bytes are
    /// read once per Read.
    /// </summary>
    private static readonly Dictionary<(string Dll, string Tab), bool> Held = new();

    private static bool Holds(string dll, string tab, Dictionary<string, byte[]> bytes)
    {
        if (Held.TryGetValue((dll, tab), out bool held))
        {
            return held;
        }
        if (!bytes.TryGetValue(dll, out byte[] raw))
        {
            bytes[dll] = raw = File.ReadAllBytes(dll);
        }
        return Held[(dll, tab)] = DllText.Holds(raw, tab);
    }

    private static readonly HashSet<string> Logged = [];

    private static void LogOnce(TabPatcher patcher, IReadOnlyDictionary<string, string> byPlugin)
    {
        string who = string.Join(", ", patcher.PluginGuids);
        string line = byPlugin.TryGetValue(patcher.PluginGuids[0], out string tab)
            ? $"Custom settings tab '{tab}' belongs to {who}."
            : $"{who} patches the settings page, and no tab on the strip is its own.";
        if (Logged.Add(line))
        {
            Plugin.Log.LogInfo(line);
        }
    }
}
