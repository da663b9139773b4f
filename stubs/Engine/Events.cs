// Stand-in for the Unity engine's UnityEvent family: runtime listeners (AddListener/RemoveListener) and persistent
// ones (stored as target + method, so a clone keeps them, its targets remapped into the cloned hierarchy).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    // The proxy delegate classes: each wraps a managed delegate and converts from it implicitly.
    public sealed class UnityAction
    {
        internal readonly Delegate Callback;
        public UnityAction(Action action) { Callback = action; }
        public void Invoke() => ((Action)Callback)?.Invoke();
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
    }

    public sealed class UnityAction<T0>
    {
        internal readonly Delegate Callback;
        public UnityAction(Action<T0> action) { Callback = action; }
        public void Invoke(T0 arg0) => ((Action<T0>)Callback)?.Invoke(arg0);
        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
    }


    /// <summary>
    /// A persistent call holds a target and a method but no fixed argument. Unity's persistent
    /// calls can carry one set in the editor. Here a method with parameters gets the event's own
    /// arguments, and one without gets none.
    /// </summary>
    [Serializable]
    public class PersistentCall
    {
        public object target;
        public MethodInfo method;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        private List<PersistentCall> _persistent = new();
        [NonSerialized] private List<Delegate> _runtime = new();

        public int GetPersistentEventCount() => _persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index].callState = state;

        // Removes the runtime listeners only; persistent ones stay.
        public void RemoveAllListeners() => _runtime.Clear();

        // For prefabs built in code: a listener the event keeps when cloned (its target is remapped into the clone).
        public void AddPersistentListener(UnityAction call) => AddPersistent(call.Callback);

        protected void AddPersistent(Delegate d) =>
            _persistent.Add(new PersistentCall { target = d.Target, method = d.Method });

        protected void AddRuntime(Delegate d) { if (d != null) _runtime.Add(d); }
        protected void RemoveRuntime(Delegate d) { if (d != null) _runtime.Remove(d); }

        protected void InvokeAll(object[] args)
        {
            foreach (var call in _persistent.ToArray())
                if (call.callState != UnityEventCallState.Off)
                    Call(() => call.method.Invoke(call.target, call.method.GetParameters().Length == 0 ? null : args));
            foreach (var d in _runtime.ToArray()) Call(() => d.DynamicInvoke(args));
        }

        private static void Call(Action call)
        {
            try { call(); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Throw(e.InnerException); }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddRuntime(call?.Callback);
        public void AddListener(Action call) => AddRuntime(call);
        public void RemoveListener(UnityAction call) => RemoveRuntime(call?.Callback);
        public void Invoke() => InvokeAll(Array.Empty<object>());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddRuntime(call?.Callback);
        public void AddListener(Action<T0> call) => AddRuntime(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveRuntime(call?.Callback);
        public void AddPersistentListener(UnityAction<T0> call) => AddPersistent(call.Callback);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }
}
