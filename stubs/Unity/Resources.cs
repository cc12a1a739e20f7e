// Stand-in for UnityEngine's Resources and ScriptableObject (UnityEngine.CoreModule): assets come from a registry the other stand-ins fill by path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly List<(string path, Object asset)> assets = new List<(string, Object)>();
        static GameObject holder;

        // Host side (not a Unity API). A GameObject without a parent is kept under an inactive holder, like a
        // prefab asset: its scripts stay dormant and it is not in the scene; register it before adding scripts
        // so that none of them wakes. Instantiate makes live copies.
        public static void Register(string path, Object asset)
        {
            assets.Add((path.Trim('/'), asset));
            if (asset is GameObject go && go.transform.parent == null)
            {
                if (!holder)
                {
                    holder = new GameObject("Resources");
                    holder.SetActive(false);
                    holder.kept = true;
                }
                go.transform.SetParent(holder.transform, false);
            }
        }

        public static T Load<T>(string path) where T : Object
        {
            path = path.Trim('/');
            foreach (var (p, a) in assets)
                if (p == path && a is T t && t) return t;
            return null;
        }

        // Everything of type T at the path or in the folder below it.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = path.Trim('/');
            var found = new List<T>();
            foreach (var (p, a) in assets)
                if ((path.Length == 0 || p == path || p.StartsWith(path + "/")) && a is T t && t) found.Add(t);
            return found.ToArray();
        }

        // Every live object of type T: scene objects, inactive ones and assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.All)
                if (o is T t && t) found.Add(t);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
