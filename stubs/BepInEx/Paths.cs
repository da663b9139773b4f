// Stand-in for BepInEx's Paths, BepInPlugin and PluginInfo: the BepInEx folder the host names, and the
// facts recorded for each loaded plug-in.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

public static class Paths
{
    public static string BepInExRootPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static System.Version BepInExVersion { get; } = new(6, 0, 0);

    // Points everything at another BepInEx folder: BepInEx.cfg and LogOutput.log are opened afresh there.
    public static void SetRoot(string root)
    {
        BepInExRootPath = Path.GetFullPath(root);
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(PluginPath);
        ConfigFile.ResetCore();
        LogSinks.Reset();
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public System.Version Version { get; } = System.Version.Parse(Version);
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public object Instance { get; internal set; }
    public string Location { get; internal set; }
}
