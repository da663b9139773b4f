// Stand-in for BepInEx's IL2CPP plug-in base and chainloader: loads the plug-in DLLs under the plugins
// folder, creates each [BepInPlugin] type with its own log and config file, and calls its Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin]");
        Log = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();

    // The component goes on an object of its own that survives scene loads, so the engine ticks it every frame.
    public T AddComponent<T>() where T : MonoBehaviour
    {
        var holder = new GameObject(typeof(T).Name);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        return holder.AddComponent<T>();
    }
}

public class IL2CPPChainloader
{
    private readonly ManualLogSource _log = new("Chainloader");

    public static IL2CPPChainloader Instance { get; } = new();

    public Dictionary<string, PluginInfo> Plugins { get; } = new();

    // Loads every DLL under the plugins folder (subfolders too) and starts the plug-ins it declares. A DLL
    // already loaded is not loaded twice, so the plug-ins share the host's engine, BepInEx and Harmony.
    public void Execute()
    {
        foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            Type[] types;
            try
            {
                var name = AssemblyName.GetAssemblyName(dll);
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == name.Name)
                    ?? Assembly.LoadFrom(dll);
                types = assembly.GetTypes();
            }
            catch (Exception e)
            {
                _log.LogError($"Skipping {dll}: {e.Message}");
                continue;
            }
            foreach (var type in types.Where(type => type.IsSubclassOf(typeof(BasePlugin)) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin))))
                LoadPlugin(type, dll);
        }
    }

    // Creates the plug-in, records it by GUID and calls its Load; one that fails is logged and dropped.
    public PluginInfo LoadPlugin(Type type, string location)
    {
        var metadata = type.GetCustomAttribute<BepInPlugin>();
        if (Plugins.ContainsKey(metadata.GUID))
        {
            _log.LogWarning($"Skipping {metadata.Name} in {location}: a plug-in with GUID {metadata.GUID} is already loaded");
            return null;
        }
        _log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
        var info = new PluginInfo { Metadata = metadata, Location = location };
        Plugins[metadata.GUID] = info;
        try
        {
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            info.Instance = plugin;
            plugin.Load();
            return info;
        }
        catch (Exception e)
        {
            Plugins.Remove(metadata.GUID);
            _log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
            return null;
        }
    }
}
