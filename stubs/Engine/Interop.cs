// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime and the Il2CppSystem proxy types):
// every engine and game object derives from one interop object base with a stable native pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Each object's Pointer here is a number from a shared counter that starts at 0x10000 and
    /// steps by 16 per object, not the address of a native object as in Il2CppInterop.
    /// </summary>
    public abstract class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;
        [NonSerialized] private readonly IntPtr _pointer = new(Interlocked.Add(ref _lastPointer, 16));

        public IntPtr Pointer => _pointer;

        /// <summary>
        /// TryCast is a plain managed "as" that gives back the same object or null; Il2CppInterop
        /// checks the native class and wraps the same pointer in a T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : IEnumerable<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size) { _items = new T[size]; }
        public Il2CppStructArray(T[] items) { _items = items; }

        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }

        /// <summary>
        /// This conversion wraps the caller's array without copying, so writes through the indexer
        /// change that array; Il2CppInterop copies it into native memory.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        public static implicit operator T[](Il2CppStructArray<T> array) => array?._items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => Il2CppSystem.Type.Of(type);
    }

    public static class DelegateSupport
    {
        // The proxy delegate types (Il2CppSystem.Action<T>, UnityAction...) each take the managed delegate in a constructor.
        public static T ConvertDelegate<T>(Delegate d) where T : class =>
            d == null ? null : (T)Activator.CreateInstance(typeof(T), d);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.Of(GetType());
    }

    public sealed class Type : Object
    {
        private static readonly System.Collections.Generic.Dictionary<System.Type, Type> Known = new();

        private Type(System.Type type) { SystemType = type; }

        public System.Type SystemType { get; }
        public string Name => SystemType.Name;
        public string FullName => SystemType.FullName;

        internal static Type Of(System.Type type)
        {
            if (type == null) return null;
            lock (Known)
            {
                if (!Known.TryGetValue(type, out var t)) Known[type] = t = new Type(type);
                return t;
            }
        }

        public override string ToString() => FullName;
    }

    public sealed class Action<T> : Object
    {
        private readonly System.Action<T> _action;

        public Action(System.Action<T> action) { _action = action; }

        public void Invoke(T arg) => _action?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Here the list derives from the managed List&lt;T&gt;; the interop list is a separate proxy
    /// type over a native list.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }

}
