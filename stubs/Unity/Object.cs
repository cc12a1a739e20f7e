// Stand-in for UnityEngine.Object (UnityEngine.CoreModule): identity, fake null, deferred Destroy, Instantiate cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32, HideAndDontSave = 61,
    }

    public class Object
    {
        // Every object not yet destroyed, in creation order (destroyed ones are swept at the end of each frame).
        internal static readonly List<Object> All = new List<Object>();
        static readonly List<(Object obj, float due)> pending = new List<(Object, float)>();
        static int nextId;

        int id;
        string objName = "";
        internal bool destroyed;

        public Object() => Register();

        void Register() { id = ++nextId; destroyed = false; All.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.name : objName;
            set { if (this is Component c && c.gameObject is GameObject go) go.name = value; else objName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        // Fake null: a destroyed object equals null and is false.
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = !x, yn = !y;
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Deferred to the end of the frame, or to the first frame end at least t seconds (scaled time) later.
        public static void Destroy(Object obj, float t)
        {
            if (obj) pending.Add((obj, Time.time + Mathf.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        // There is a single scene that is never unloaded, so every object already survives.
        // Marks the object's root to survive EngineLoop.LoadScene.
        public static void DontDestroyOnLoad(Object target)
        {
            var t = (target as GameObject)?.transform ?? (target as Component)?.transform;
            while (t && t.parent) t = t.parent;
            if (t) t.gameObject.kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in All.ToArray())
                if (o is T t && InScene(o)) found.Add(t);
            return found.ToArray();
        }

        // What FindObjectsOfType sees: live objects, components and GameObjects only when active in the scene.
        static bool InScene(Object o) => !o.destroyed && (o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.gameObject.activeInHierarchy);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);

        static T Clone<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                // Assets (ScriptableObjects, meshes, materials...): a field-for-field copy with a new identity.
                var copy = (T)original.MemberwiseClone();
                copy.Register();
                CopyFields(original, copy, original.GetType(), typeof(object), null);
                copy.objName = original.objName + "(Clone)";
                return copy;
            }
            var srcGo = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, null, map);
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform))
                {
                    var cc = (Component)pair.Value;
                    cc.enabledSelf = sc.enabledSelf;
                    CopyFields(sc, cc, sc.GetType(), typeof(Component), map);
                }
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            t.SetParent(parent, false);
            // Without a parent or a place given, the copy stands where the original stands in the world.
            if (!placed && !parent) (placed, position, rotation) = (true, srcGo.transform.position, srcGo.transform.rotation);
            if (placed) t.SetPositionAndRotation(position, rotation);
            // Built inactive so nothing woke half-copied; now Awake/OnEnable run if it is active in the hierarchy.
            root.SetActive(srcGo.activeSelf);
            return (T)map[original];
        }

        // Copies the hierarchy's GameObjects, transforms and bare components (fields come after, once all exist).
        // Built top-down under a root kept inactive, so nothing in the copy wakes before it is complete.
        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            if (parent is null) go.SetActive(false);
            else
            {
                go.activeSelf = src.activeSelf;
                go.transform.SetParent(parent, false);
            }
            map[src] = go;
            var st = src.transform;
            map[st] = go.transform;
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            foreach (var c in src.components)
                if (!(c is Transform) && !c.destroyed)
                    map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var child in st.children)
                CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        // Copies instance fields declared from `type` up to (not including) `stop`, as Unity's serializer would
        // carry them: values as they are, Object references remapped into the copy, arrays and lists as new
        // collections, UnityEvents fresh (runtime listeners are not copied). [NonSerialized] fields keep the
        // copy's own value. Any other class instance is shared between original and copy.
        static void CopyFields(object src, object dst, Type type, Type stop, Dictionary<Object, Object> map)
        {
            for (; type != null && type != stop; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && type != typeof(Object))
                        f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o:
                    return map != null && map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(na.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(CopyValue(e, map));
                    return nl;
                case Events.UnityEvent _:
                    return Activator.CreateInstance(v.GetType());
                default:
                    return v;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.Kill(); break;
                case Transform _: Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); break;
                case Component c: c.Kill(); break;
                default: obj.destroyed = true; break;
            }
        }

        // End of frame: destroys what is due, including what OnDestroy handlers queue meanwhile.
        internal static void RunPendingDestroys()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].due > Time.time + 1e-5f) continue;
                var o = pending[i].obj;
                pending.RemoveAt(i--);
                DestroyNow(o);
            }
            All.RemoveAll(o => o.destroyed);
        }
    }
}
