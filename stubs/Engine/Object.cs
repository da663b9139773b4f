// Stand-in for the Unity engine's Object base: names, lifetime (Destroy at frame end, DestroyImmediate),
// the fake-null comparison of destroyed objects, Instantiate, and the loaded-object lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Live = new();
        private static readonly List<Object> PendingDestroy = new();

        [NonSerialized] internal bool destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }


        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        // There is one scene here and nothing unloads it, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Here destroying only sets the flag that makes the object compare equal to null; in Unity
        /// the native object is released.
        /// </summary>
        internal virtual void DestroyNow() => destroyed = true;

        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyImmediate(o);
            }
            Live.RemoveAll(o => o.destroyed);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, parent, worldPositionStays);
        }


        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !o.destroyed && o.InActiveScene()).ToArray();

        internal virtual bool InActiveScene() => true;
    }


    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Here a Scene carries only a validity flag; Unity's Scene is a handle that also gives the
    /// name, path, build index and root objects.
    /// </summary>
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid) { _valid = valid; }

        public bool IsValid() => _valid;
    }
}
