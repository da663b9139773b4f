using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace AskaConfigForge;

internal sealed class EntryFacts {
    private const string SettingChangedField = "SettingChanged";
    private const BindingFlags AllFields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
    private const BindingFlags InstanceField = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private const string HandlerFact = "the SettingChanged handlers of its entries";
    private const string HeldFact = "the fields that hold its entries and config files";
    private static readonly HashSet<string> Logged = new();

    private readonly HashSet<object>? _held;
    private readonly string _pluginGuid;

    private EntryFacts(string pluginGuid, HashSet<object>? held, IReadOnlyList<ConfigFile> configFiles) {
        _pluginGuid = pluginGuid;
        _held = held;
        ConfigFiles = configFiles;
    }

    internal IReadOnlyList<ConfigFile> ConfigFiles { get; }

    internal static EntryFacts Read(string pluginGuid, object instance) {
        HashSet<object>? held = null;
        var configFiles = new List<ConfigFile>();
        try {
            var scan = new HeldScan(instance.GetType().Assembly);
            held = scan.EntriesHeldBy(instance);
            configFiles = scan.ConfigFiles;
        } catch (Exception exception) {
            LogOnce(pluginGuid, HeldFact, Describe(exception));
        }
        return new EntryFacts(pluginGuid, held, configFiles);
    }

    internal bool HasSettingChangedHandler(ConfigEntryBase entry) {
        try {
            FieldInfo? field = entry.GetType().GetField(SettingChangedField, InstanceField);
            if (field is null) {
                LogOnce(_pluginGuid, HandlerFact, entry.GetType().FullName + " has no SettingChanged field");
                return false;
            }
            var handlers = field.GetValue(entry) as Delegate;
            return handlers is not null && handlers.GetInvocationList().Length > 0;
        } catch (Exception exception) {
            LogOnce(_pluginGuid, HandlerFact, Describe(exception));
            return false;
        }
    }

    // True when the plugin's fields were read and none of them holds this entry.
    internal bool CopiedAndDropped(ConfigEntryBase entry) {
        return _held is not null && !_held.Contains(entry);
    }

    private static void LogOnce(string pluginGuid, string fact, string reason) {
        var key = pluginGuid + "|" + fact;
        if (!Logged.Add(key)) {
            return;
        }
        Plugin.Log.LogWarning($"{pluginGuid}: could not read {fact} by reflection, so Config Forge ignores that fact: {reason}");
    }

    // The first loader exception of a type load failure, otherwise the innermost exception.
    private static string Describe(Exception e) {
        var typeLoad = e as ReflectionTypeLoadException;
        if (typeLoad is not null) {
            return typeLoad.LoaderExceptions.FirstOrDefault(inner => inner is not null)?.Message
                ?? e.Message;
        }
        while (e.InnerException is not null) {
            e = e.InnerException;
        }
        return e.Message;
    }

    // The entries and config files reachable from a plugin instance and from the static fields of
    // its assembly, followed through the assembly's own types up to a fixed depth.
    private sealed class HeldScan {
        private const int MaxDepth = 3;

        private readonly Assembly _assembly;
        private readonly HashSet<object> _held = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<ConfigFile> _configFileSet = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<Type> _holders;
        private readonly HashSet<object> _visited = new(ReferenceEqualityComparer.Instance);

        internal List<ConfigFile> ConfigFiles { get; } = new();
        private readonly List<Type> _types;

        internal HeldScan(Assembly assembly) {
            _assembly = assembly;
            _types = assembly.GetTypes().Where(type => !type.ContainsGenericParameters).ToList();
            _holders = new HashSet<Type>();
            bool found;
            do {
                found = false;
                foreach (Type type in _types.Where(type => !_holders.Contains(type) && type.GetFields(AllFields).Any(field => CanHold(field.FieldType))).ToList()) {
                    found |= _holders.Add(type);
                }
            } while (found);
        }

        internal HashSet<object> EntriesHeldBy(object instance) {
            Expand(instance, 0);
            foreach (Type type in _types) {
                foreach (FieldInfo field in type.GetFields(AllFields).Where(field => field.IsStatic)) {
                    Follow(field, null, 0);
                }
            }
            return _held;
        }

        // The assembly's own instance fields of one object.
        private void Expand(object owner, int depth) {
            for (Type? type = owner.GetType(); type is not null && type.Assembly == _assembly; type = type.BaseType) {
                foreach (FieldInfo field in type.GetFields(AllFields).Where(field => !field.IsStatic)) {
                    Follow(field, owner, depth);
                }
            }
        }

        private void Follow(FieldInfo field, object? owner, int depth) {
            if (CanHold(field.FieldType)) {
                Collect(field.GetValue(owner), depth);
            }
        }

        private void Collect(object? value, int depth) {
            switch (value) {
                case null or string:
                    return;
                case ConfigEntryBase entry:
                    _held.Add(entry);
                    AddConfigFile(entry.ConfigFile);
                    return;
                case ConfigFile file:
                    AddConfigFile(file);
                    return;
                case IDictionary dictionary:
                    if (depth < MaxDepth) {
                        foreach (DictionaryEntry pair in dictionary) {
                            Collect(pair.Key, depth + 1);
                            Collect(pair.Value, depth + 1);
                        }
                        return;
                    }
                    break;
                case IEnumerable enumerable:
                    if (depth < MaxDepth) {
                        foreach (object element in enumerable) {
                            Collect(element, depth + 1);
                        }
                        return;
                    }
                    break;
            }
            if (depth < MaxDepth && IsHolder(value.GetType()) && _visited.Add(value)) {
                Expand(value, depth + 1);
            }
        }

        private void AddConfigFile(ConfigFile? file) {
            if (file is not null && _configFileSet.Add(file)) {
                ConfigFiles.Add(file);
            }
        }

        // Whether a field of this type could hold a config entry. Delegates and lazy fields are
        // never followed.
        private bool CanHold(Type type) {
            if (typeof(Delegate).IsAssignableFrom(type)
                || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Lazy<>))) {
                return false;
            }
            if (typeof(ConfigEntryBase).IsAssignableFrom(type) || typeof(ConfigFile).IsAssignableFrom(type) || IsHolder(type)) {
                return true;
            }
            if (type.IsArray) {
                return CanHold(type.GetElementType()!);
            }
            return type.IsGenericType && type.GetGenericArguments().Any(CanHold);
        }

        // Whether the type or one of its base types in the scanned assembly is a holder.
        private bool IsHolder(Type type) {
            for (Type? t = type; t is not null && t.Assembly == _assembly; t = t.BaseType) {
                if (_holders.Contains(t)) {
                    return true;
                }
            }
            return false;
        }
    }
}
