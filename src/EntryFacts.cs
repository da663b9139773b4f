/*
 * Reads, by reflection, two facts about another plugin's config entries: whether an entry's
 * SettingChanged event has subscribers, and which entries and config files the plugin's fields
 * reach. Read builds one HeldScan over the plugin's assembly. The scan first finds every type
 * there that can hold an entry or a file, then walks the plugin instance's fields and every static
 * field of the assembly, following collections and holder objects a few levels deep. The entries
 * found answer CopiedAndDropped, and the files found become ConfigFiles. Any failure leaves the
 * fact unknown instead of guessed, and is logged once per plugin and fact.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace AskaConfigForge
{
    /// <summary>
    /// Looks at another plugin's code instead of asking it.
    /// <para>
    /// Two things a plugin never reports, and which Config Forge needs: which subscribers
    /// its entries have, and which entries and config files its fields hold. Both are fields,
    /// so both are read by reflection.
    /// </para>
    /// </summary>
    internal sealed class EntryFacts
    {
        /// <summary>
        /// An event declared as a field keeps its subscribers in a delegate field of the same name,
        /// so this name reaches the subscribers directly.
        /// </summary>
        private const string SettingChangedField = "SettingChanged";

        // The flat view would return inherited fields again on every level; walking the
        // hierarchy with DeclaredOnly reads each field on the one level that declares it.
        private const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private const BindingFlags InstanceField = BindingFlags.Instance
            | BindingFlags.Public | BindingFlags.NonPublic;

        // What a plugin is not held to say. Not knowing withholds the conclusion, and says
        // why in the log, once.
        private const string HandlerFact = "the SettingChanged handlers of its entries";
        private const string HeldFact = "the fields that hold its entries and config files";

        // One line per plugin and fact, not one per entry or scan.
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Used only to name the plugin in warnings and as half of the once-only log key.
        /// </summary>
        private readonly string _pluginGuid;

        // The entries the plugin's fields hold, or null when they could not be read:
        // CopiedAndDropped then decides nothing.
        private readonly HashSet<object> _held;

        // The config files reached by the same walk that found the held entries, including
        // the files of the entries it found.
        internal IReadOnlyList<ConfigFile> ConfigFiles { get; }

        /// <summary>
        /// Only Read creates an instance, so held is null exactly when the scan threw.
        /// </summary>
        private EntryFacts(string pluginGuid, HashSet<object> held, IReadOnlyList<ConfigFile> configFiles)
        {
            _pluginGuid = pluginGuid;
            _held = held;
            ConfigFiles = configFiles;
        }

        /// <summary>
        /// Looks at a plugin's fields once, for all of its entries.
        /// </summary>
        internal static EntryFacts Read(string pluginGuid, object instance)
        {
            // Stays null unless the whole scan succeeds, and a null set makes CopiedAndDropped
            // answer false for every entry.
            HashSet<object> held = null;
            // Starts empty, so a failed scan still gives a non-null, empty ConfigFiles.
            List<ConfigFile> configFiles = new List<ConfigFile>();

            try
            {
                // The scan is bound to the assembly that declares the plugin's type: only its
                // types, fields and holders are looked at. GetTypes throws
                // ReflectionTypeLoadException when a type fails to load, and the catch turns that
                // into one log line.
                HeldScan scan = new HeldScan(instance.GetType().Assembly);

                held = scan.EntriesHeldBy(instance);
                // Assigned only after the walk returns, so a walk that throws partway leaves the
                // empty list rather than a partial one.
                configFiles = scan.ConfigFiles;
            }
            catch (Exception ex)
            {
                LogOnce(pluginGuid, HeldFact, Describe(ex));
            }

            return new EntryFacts(pluginGuid, held, configFiles);
        }

        /// <summary>
        /// Created afresh for each Read: the holder set is computed once in the constructor, and
        /// the held entries, visited objects and config files accumulate over the single walk.
        /// </summary>
        private sealed class HeldScan
        {
            /// <summary>
            /// Depth counts steps through collections and holder objects. Trace: a holder in a
            /// plugin field is expanded at 1, its list's elements are collected at 2, a holder
            /// among them is expanded at 3, and an entry in its fields is still recorded at 3; a
            /// collection or holder met at depth 3 is not opened.
            /// </summary>
            private const int MaxDepth = 3;

            private readonly Assembly _assembly;
            private readonly List<Type> _types;

            // The types of the assembly that can hold an entry or a config file, directly or
            // through another holder.
            private readonly HashSet<Type> _holders;

            // Compared by reference: an entry's own Equals is not asked.
            private readonly HashSet<object> _held = new HashSet<object>(ReferenceEqualityComparer.Instance);

            // Reaching the same config file twice would list it twice.
            private readonly HashSet<ConfigFile> _configFileSet =
                new HashSet<ConfigFile>(ReferenceEqualityComparer.Instance);

            internal List<ConfigFile> ConfigFiles { get; } = new List<ConfigFile>();

            internal HeldScan(Assembly assembly)
            {
                _assembly = assembly;
                // Open generic types are left out, since the static fields of such a type cannot
                // be read.
                _types = assembly.GetTypes().Where(type => !type.ContainsGenericParameters).ToList();

                // A type with a field of a holder's type is a holder too, so the set grows
                // until a pass adds nothing.
                _holders = new HashSet<Type>();
                bool grew;

                // Example: if A has a ConfigEntry<int> field, B an A field and C a List<B> field,
                // pass one adds A, pass two B, pass three C, and pass four adds nothing and ends
                // the loop. Each pass tests types against the set as it stood before that pass,
                // because ToList runs the whole filter before any Add.
                do
                {
                    grew = false;

                    foreach (Type type in _types.Where(type => !_holders.Contains(type)
                        && type.GetFields(AllFields).Any(field => CanHold(field.FieldType))).ToList())
                    {
                        grew |= _holders.Add(type);
                    }
                }
                while (grew);
            }

            internal HashSet<object> EntriesHeldBy(object instance)
            {
                // The instance is expanded whatever its type, even when it is not itself a holder.
                Expand(instance, 0);

                // Static fields belong to no instance, so every one in the assembly is read as well.
                foreach (Type type in _types)
                {
                    foreach (FieldInfo field in type.GetFields(AllFields)
                        .Where(field => field.IsStatic))
                    {
                        // A null owner is how GetValue reads a static field; static fields start
                        // at depth 0, like the instance's own fields.
                        Follow(field, null, 0);
                    }
                }

                return _held;
            }

            private void Expand(object owner, int depth)
            {
                // Stops at the first base class from another assembly, so fields declared there
                // are never read.
                for (Type type = owner.GetType(); type != null && type.Assembly == _assembly;
                    type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(AllFields)
                        .Where(field => !field.IsStatic))
                    {
                        Follow(field, owner, depth);
                    }
                }
            }

            private void Follow(FieldInfo field, object owner, int depth)
            {
                // Only the declared field type is judged, so a field typed as object or as a
                // non-generic interface is passed over whatever it holds.
                if (!CanHold(field.FieldType))
                {
                    return;
                }

                Collect(field.GetValue(owner), depth);
            }

            private void Collect(object value, int depth)
            {
                // Case order matters: strings are enumerable and are dropped first, and a config
                // file is recorded before the collection cases, so it is never enumerated and the
                // entries it merely contains do not count as held.
                switch (value)
                {
                    case null:
                    case string:
                        return;
                    // Recording the entry's own file is how files reached only through their
                    // entries get listed.
                    case ConfigEntryBase entry:
                        _held.Add(entry);
                        AddConfigFile(entry.ConfigFile);
                        return;
                    case ConfigFile file:
                        AddConfigFile(file);
                        return;
                    // A dictionary's keys may be entries as well as its values.
                    case IDictionary dictionary when depth < MaxDepth:
                        foreach (DictionaryEntry pair in dictionary)
                        {
                            Collect(pair.Key, depth + 1);
                            Collect(pair.Value, depth + 1);
                        }
                        return;
                    case IEnumerable enumerable when depth < MaxDepth:
                        foreach (object element in enumerable)
                        {
                            Collect(element, depth + 1);
                        }
                        return;
                }

                // Only a holder of this assembly is expanded, and each only once.
                if (depth >= MaxDepth || !IsHolder(value.GetType()) || !_visited.Add(value))
                {
                    return;
                }

                Expand(value, depth + 1);
            }

            /// <summary>
            /// Holder objects already expanded, by reference, so an object shared by several
            /// fields, or part of a cycle, is walked once.
            /// </summary>
            private readonly HashSet<object> _visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

            /// <summary>
            /// ConfigFiles keeps first-found order, and the set only keeps a file from being listed
            /// twice.
            /// </summary>
            private void AddConfigFile(ConfigFile file)
            {
                if (file != null && _configFileSet.Add(file))
                {
                    ConfigFiles.Add(file);
                }
            }

            // A type can hold an entry or a config file when it is one, is a holder, or is an
            // array or generic type over such a type.
            private bool CanHold(Type type)
            {
                // Delegates and lazy values are not followed.
                if (typeof(Delegate).IsAssignableFrom(type)
                    || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Lazy<>))
                {
                    return false;
                }

                if (typeof(ConfigEntryBase).IsAssignableFrom(type)
                    || typeof(ConfigFile).IsAssignableFrom(type)
                    || IsHolder(type))
                {
                    return true;
                }

                // An array of arrays recurses down to its innermost element type.
                if (type.IsArray)
                {
                    return CanHold(type.GetElementType());
                }

                // Example: Dictionary<string, List<ConfigEntry<bool>>> can hold through its second
                // argument, which can hold through its own argument.
                return type.IsGenericType && type.GetGenericArguments().Any(CanHold);
            }

            // A type is a holder when it or a base of it in this assembly is among the holders.
            private bool IsHolder(Type type)
            {
                // A derived type with no matching fields of its own was never put in the set, but
                // it counts here because a base in the set is met on the way up.
                for (Type current = type; current != null && current.Assembly == _assembly;
                    current = current.BaseType)
                {
                    if (_holders.Contains(current))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Whether the entry's SettingChanged event has any subscriber. When the field cannot
        /// be found or read, the reason is logged once and the answer is false.
        /// </summary>
        internal bool HasSettingChangedHandler(ConfigEntryBase entry)
        {
            try
            {
                // The search is on the entry's runtime type, such as ConfigEntry<int>, and its
                // flags have neither Static nor DeclaredOnly.
                FieldInfo field = entry.GetType().GetField(SettingChangedField, InstanceField);

                // A missing field means the fact cannot be read, not that there are no handlers,
                // which is why it is logged before answering false.
                if (field == null)
                {
                    LogOnce(_pluginGuid, HandlerFact, entry.GetType().FullName + " has no SettingChanged field");
                    return false;
                }

                // The field is null when nothing is subscribed, which fails the pattern and gives
                // false.
                return field.GetValue(entry) is Delegate handlers && handlers.GetInvocationList().Length > 0;
            }
            catch (Exception ex)
            {
                LogOnce(_pluginGuid, HandlerFact, Describe(ex));
                return false;
            }
        }

        /// <summary>True when the plugin's fields were read and none of them holds the entry.
        /// False whenever the owner's fields could not be read.</summary>
        internal bool CopiedAndDropped(ConfigEntryBase entry)
        {
            // Example: an entry the plugin bound but keeps in no field it walks answers true; with
            // _held null, every entry answers false.
            return _held != null && !_held.Contains(entry);
        }

        private static void LogOnce(string pluginGuid, string fact, string reason)
        {
            // The key joins plugin and fact, so each plugin gets at most one warning per fact for
            // the life of the process, across all instances.
            if (!Logged.Add(pluginGuid + "|" + fact))
            {
                return;
            }

            Plugin.Log.LogWarning($"{pluginGuid}: could not read {fact} by reflection, so Config Forge ignores that fact: {reason}");
        }

        private static string Describe(Exception ex)
        {
            if (ex is ReflectionTypeLoadException loadException)
            {
                // A type-load failure carries its causes in LoaderExceptions, which may hold
                // nulls; the first non-null message is used, else the outer one.
                return loadException.LoaderExceptions.FirstOrDefault(inner => inner != null)?.Message ?? ex.Message;
            }

            // Other exceptions are unwrapped to the innermost, since wrappers such as
            // TargetInvocationException carry the cause inside.
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex.Message;
        }
    }
}
