// Stand-in for Unity's player loop (host side, not a Unity API): frames, message dispatch by name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // One frame: the physics step (rigidbodies move, as before Unity's Update), Start for behaviours not
        // yet started, Update, LateUpdate, OnGUI (a Layout then a Repaint pass), the due Destroys, then Time
        // advances. Behaviours created during the frame join the next one.
        public static void Step(float dt = 1f / 60f)
        {
            Time.BeginFrame(dt);
            Physics.Simulate(Time.deltaTime);
            var list = new List<MonoBehaviour>();
            foreach (var o in Object.All)
                if (o is MonoBehaviour b && !b.destroyed) list.Add(b);
            foreach (var b in list)
                if (b.live && !b.started) StartNow(b);
            foreach (var b in list)
                if (b.live && (b.started || StartNow(b))) b.Message(Msg.Update);
            foreach (var b in list)
                if (b.live && b.started) b.Message(Msg.LateUpdate);
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
            {
                if (type == EventType.Repaint) { GUI.Drawn.Clear(); GUI.DrawnTextures.Clear(); }
                Event.current = new Event { type = type };
                foreach (var b in list)
                    if (b.live && b.started && Messages.Has(b, Msg.OnGUI))
                    {
                        GUI.BeginPass();
                        b.Message(Msg.OnGUI);
                    }
            }
            Event.current = null;
            Object.RunPendingDestroys();
            Time.EndFrame();
        }

        static bool StartNow(MonoBehaviour b)
        {
            b.started = true;
            b.Message(Msg.Start);
            return b.live;
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (int n = (int)Math.Ceiling(seconds / dt - 1e-3); n > 0; n--) Step(dt);
        }

        // A scene load, as when the game moves to the next level: every root object not kept by
        // DontDestroyOnLoad is destroyed at once.
        public static void LoadScene()
        {
            foreach (var o in Object.All.ToArray())
                if (o is GameObject go && !go.kept && go.transform.parent == null) Object.DestroyNow(go);
        }
    }

    internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

    // Unity messages found by name on the concrete type and its bases (any access), once per type.
    internal static class Messages
    {
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] For(Type type)
        {
            if (cache.TryGetValue(type, out var found)) return found;
            found = new MethodInfo[8];
            for (int i = 0; i < found.Length; i++)
                for (var t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(((Msg)i).ToString(),
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[type] = found;
        }

        internal static bool Has(MonoBehaviour b, Msg m) => For(b.GetType())[(int)m] != null;

        // An exception is logged and the frame goes on.
        internal static void Call(MonoBehaviour b, Msg m)
        {
            var method = For(b.GetType())[(int)m];
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
