using System;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace AskaConfigForge
{

/// <summary>
/// The optional link to Settings Plus, found at runtime by its plugin id and reached through reflection. Only two
/// public statics are used: <c>AskaSettingsPlus.SettingsPanel.IsHostOrSingleplayer()</c>, which says whether its
/// panel may be opened, and <c>AskaSettingsPlus.SettingsPanel.Open()</c>. Each is checked by name and return type,
/// so a renamed member leaves the link unavailable instead of throwing. No Settings Plus object is held here.
/// </summary>
internal sealed class SettingsPlusLink
{
    private const string TypeName = "AskaSettingsPlus.SettingsPanel";
    private const string CanOpenMember = "IsHostOrSingleplayer";
    private const string OpenMember = "Open";

    private static bool _missingLogged;

    private readonly MethodInfo _open;

    private SettingsPlusLink(MethodInfo open, bool canOpen)
    {
        _open = open;
        CanOpen = canOpen;
    }

    /// <summary>Whether Settings Plus allows its panel to be opened in this session.</summary>
    internal bool CanOpen { get; }

    internal static SettingsPlusLink Read()
    {
        if (!IL2CPPChainloader.Instance.Plugins.TryGetValue("ixretro.settingsplus", out var plugin))
        {
            return null;
        }

        var type = plugin.Instance?.GetType().Assembly.GetType(TypeName);
        var canOpen = StaticMethod(type, CanOpenMember, typeof(bool));
        var open = StaticMethod(type, OpenMember, typeof(void));
        if (canOpen == null || open == null)
        {
            if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log.LogWarning($"Settings Plus is installed without {TypeName}.{CanOpenMember}() and {TypeName}.{OpenMember}(), so its plate is a regular plate.");
            }

            return null;
        }

        try
        {
            return new SettingsPlusLink(open, (bool)canOpen.Invoke(null, null));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Settings Plus's {TypeName}.{CanOpenMember} threw, so its plate is a regular plate this time: {ex}");
            return null;
        }
    }

    internal void Open()
    {
        try
        {
            _open.Invoke(null, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Settings Plus's {TypeName}.{OpenMember} threw, so its screen did not open: {ex}");
        }
    }

    private static MethodInfo StaticMethod(Type type, string name, Type returnType)
    {
        var method = type?.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        return method != null && method.ReturnType == returnType ? method : null;
    }
}
}
