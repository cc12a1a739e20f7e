// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour (UnityEngine.CoreModule): components, activity, lifecycle.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dying;
        internal bool kept; // DontDestroyOnLoad

        /// <summary>
        /// Only the name form is here. Unity also offers a parameterless constructor and one that
        /// takes component types to add at creation.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && !dying && !destroyed && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Propagate();
        }

        // Brings every component below here up to date with the hierarchy's activity (Awake, OnEnable, OnDisable).
        internal void Propagate()
        {
            foreach (var c in components.ToArray()) c.Refresh();
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Propagate();
        }

        internal Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            return c;
        }

        // Awake (and OnEnable) run at once when the object is active in the hierarchy; otherwise when it becomes so.
        // Components a [RequireComponent] names are added first.
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Exists(r.m_Type0.IsInstanceOfType)) AddComponent(r.m_Type0);
            var c = Attach((Component)Activator.CreateInstance(componentType, true));
            c.Refresh();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive, false);
            return found.ToArray();
        }

        // Depth first, this object before its children, skipping inactive objects unless asked.
        bool Collect<T>(List<T> found, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (var c in components)
                if (c is T t && !c.destroyed)
                {
                    found.Add(t);
                    if (first) return true;
                }
            foreach (var child in transform.children)
                if (child.gameObject.Collect(found, includeInactive, first) && first) return true;
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; !(t is null); t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        // Destruction: OnDisable through the whole subtree, then OnDestroy on what ever woke, then gone.
        internal void Kill()
        {
            dying = true;
            Propagate();
            Finish();
            transform.parentT?.children.Remove(transform);
        }

        void Finish()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Finish();
            foreach (var c in components.ToArray())
            {
                if (c.awoken) c.Message(Msg.OnDestroy);
                c.destroyed = true;
            }
            destroyed = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type form is here. Unity's attribute also takes a second and a third type,
        /// in the fields m_Type1 and m_Type2. This stub has neither, so AddComponent can only
        /// honour the first required type.
        /// </summary>
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public class Component : Object
    {
        internal GameObject go;

        // Stand-in plumbing, not Unity API. enabledSelf is the component's own switch (Behaviour.enabled;
        // Collider and Renderer keep their `enabled` here too, and call Refresh() when it changes).
        // live is true while the component takes part in the world: not destroyed, enabled, on an object
        // active in the hierarchy. OnLiveChanged() runs whenever live flips, including on destruction.
        internal bool enabledSelf = true, awoken, live, dying;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal void Refresh()
        {
            if (destroyed) return;
            bool active = !dying && go.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Message(Msg.Awake);
                if (destroyed) return;
                active = !dying && go.activeInHierarchy;
            }
            bool now = active && enabledSelf;
            if (now == live) return;
            live = now;
            OnLiveChanged();
        }

        protected internal virtual void OnLiveChanged() { }

        internal void Message(Msg m)
        {
            if (this is MonoBehaviour b) Messages.Call(b, m);
        }

        internal void Kill()
        {
            dying = true;
            Refresh();
            if (awoken) Message(Msg.OnDestroy);
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => live;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;

        protected internal override void OnLiveChanged() => Message(live ? Msg.OnEnable : Msg.OnDisable);
    }
}
