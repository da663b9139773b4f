// Stand-in for the Unity engine's GameObject, Component, Behaviour and MonoBehaviour: the component lists,
// activity (self and in hierarchy), component lookups, and the enable/disable messages.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        private bool _activeSelf = true;
        [NonSerialized] internal bool isPrefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }


        internal GameObject(bool bare) { }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => new(!transform.root.gameObject.isPrefab);

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        // Marks a tree as a prefab asset: loaded, but not in the scene. Instantiate of it gives a scene object.
        public static void MarkAsPrefab(GameObject go) { go.isPrefab = true; Behaviour.Refresh(go); }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Behaviour.Refresh(this);
        }

        internal override bool InActiveScene() => activeInHierarchy && scene.IsValid();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.SystemType);

        public Component AddComponent(System.Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is RectTransform rt) transform.ReplaceWith(rt);
            else Attach(c);
            Behaviour.Refresh(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components)
                        if (c is T found) return found;
            return default;
        }


        // Depth first, self first; inactive objects (and all below them) are skipped unless asked for.
        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
            foreach (var g in child.gameObject.Descendants(includeInactive))
                yield return g;
        }


        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.parent?.children.Remove(transform);
            foreach (var c in components.ToArray().Reverse()) c.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override bool InActiveScene() => gameObject.InActiveScene();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && !gameObject.destroyed) { gameObject.DestroyNow(); return; }
            destroyed = true;
            if (!gameObject.destroyed) gameObject.components.Remove(this);
            if (this is Behaviour b) b.SetLive(false);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        [NonSerialized] private bool _live;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; SetLive(isActiveAndEnabled); }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy && gameObject.scene.IsValid();

        // Sends OnEnable/OnDisable (and Awake before the first OnEnable) to the behaviours whose state changed.
        internal static void Refresh(GameObject root)
        {
            foreach (var g in root.Descendants(true).ToArray())
            foreach (var b in g.components.OfType<Behaviour>().ToArray())
                b.SetLive(b.isActiveAndEnabled);
        }

        internal void SetLive(bool live)
        {
            // Awake is sent only when the behaviour goes live, which needs it to be enabled. Unity
            // also calls Awake for a disabled script on an active object, so here a MonoBehaviour
            // added disabled gets no Awake until it is enabled.
            if (live && gameObject.activeInHierarchy && this is MonoBehaviour m) m.Wake();
            if (_live == live) return;
            _live = live;
            PlayerLoop.Send(this, live ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool _awake;
        [NonSerialized] internal bool started;

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            PlayerLoop.Send(this, "Awake");
        }
    }
}
