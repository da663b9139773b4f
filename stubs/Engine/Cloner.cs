// Stand-in for the Unity engine's Instantiate: a deep copy of a hierarchy and every component, done by reflection
// over all instance fields (except [NonSerialized] ones, which keep the values the constructor gives).
// References to objects inside the copied hierarchy point at their copies; references outside stay.
// Plain classes ([Serializable], or declared in the stand-in assemblies), structs, lists, dictionaries
// and arrays are copied too, so references nested in them are remapped as well.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

#pragma warning disable SYSLIB0050 // [NonSerialized] and [Serializable] mark what a clone copies, as in the engine

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly HashSet<string> StandInAssemblies = new() { "Engine", "EngineUI", "Game" };
        private static readonly HashSet<System.Type> Shared = new()
        {
            typeof(Il2CppSystem.Type), typeof(Il2CppSystem.Action<>), typeof(UnityAction), typeof(UnityAction<>)
        };
        private static readonly Dictionary<System.Type, FieldInfo[]> FieldCache = new();
        private static readonly Dictionary<System.Type, bool> DeepStruct = new();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            CreateObjects(go, map);
            foreach (var pair in map.ToArray()) CopyFields(pair.Key, pair.Value, map);

            var clone = (GameObject)map[go];
            clone.name = go.name + "(Clone)";
            var t = clone.transform;
            t._parent = null;
            if (parent != null) { t._parent = parent; parent.children.Add(t); }
            if (parent == null || worldPositionStays) t.position = go.transform.position;
            Behaviour.Refresh(clone);
            return (Object)map[original];
        }

        private static void CreateObjects(GameObject go, Dictionary<object, object> map)
        {
            map[go] = new GameObject(true);
            foreach (var c in go.components) map[c] = Activator.CreateInstance(c.GetType(), true);
            foreach (var child in go.transform.children) CreateObjects(child.gameObject, map);
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every field that Fields returns is copied, private ones included. Unity's
            // Instantiate copies only serialized fields (public or [SerializeField]) and leaves
            // all others at the values the new object's initializers give.
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map));
        }

        private static FieldInfo[] Fields(System.Type type)
        {
            if (FieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.Attributes & FieldAttributes.NotSerialized) == 0));
            return FieldCache[type] = list.ToArray();
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            // One map serves the whole clone, so a plain object or collection reached through two
            // fields stays shared in the copy. Unity's serializer gives each such field its own
            // copy of a plain [Serializable] object.
            if (map.TryGetValue(value, out var mapped)) return mapped;
            var type = value.GetType();
            if (value is Object || value is string || type.IsPrimitive || type.IsEnum || value is Delegate || value is MemberInfo) return value;
            if (Shared.Contains(type) || type.IsGenericType && Shared.Contains(type.GetGenericTypeDefinition())) return value;

            if (type.IsValueType)
            {
                if (!NeedsDeepCopy(type)) return value;
                var boxed = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, boxed, map);
                return boxed;
            }
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                var element = type.GetElementType();
                if (!element.IsValueType || NeedsDeepCopy(element))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && IsCollection(type, typeof(List<>)))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) copy.Add(Copy(item, map));
                return copy;
            }
            // Dictionaries are copied here. Unity's serializer does not serialize Dictionary
            // fields, so there a clone keeps whatever its constructor puts in them.
            if (value is IDictionary dict && IsCollection(type, typeof(Dictionary<,>)))
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in dict) copy.Add(Copy(e.Key, map), Copy(e.Value, map));
                return copy;
            }
            if ((type.Attributes & TypeAttributes.Serializable) != 0 || StandInAssemblies.Contains(type.Assembly.GetName().Name))
            {
                var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        private static bool IsCollection(System.Type type, System.Type definition)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == definition) return true;
            return false;
        }

        // Whether a struct holds references somewhere (then it is copied field by field, else as it is).
        private static bool NeedsDeepCopy(System.Type type)
        {
            if (type.IsPrimitive || type.IsEnum) return false;
            if (DeepStruct.TryGetValue(type, out var deep)) return deep;
            DeepStruct[type] = false;
            deep = Fields(type).Any(f => !f.FieldType.IsValueType || NeedsDeepCopy(f.FieldType));
            return DeepStruct[type] = deep;
        }
    }
}
