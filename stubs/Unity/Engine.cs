// Stand-in for Unity's player loop, Time and Debug. Engine.Step(dt) is one frame:
// rigidbodies, Start, Update, nav agents, coroutines, LateUpdate, audio, then the destroys asked for during the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> AllGameObjects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<(float At, Object Obj)> DelayedDestroy = new List<(float, Object)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs before the Update pass of every frame (the host's network pump, for one).</summary>
        public static event Action BeforeUpdate;

        /// <summary>Destroys every object and resets the clock: a fresh process, for tests.</summary>
        public static void Reset()
        {
            foreach (var g in AllGameObjects.ToList()) if (g && g.transform.parent == null) DestroyNow(g);
            AllGameObjects.Clear();
            PendingDestroy.Clear();
            DelayedDestroy.Clear();
            BeforeUpdate = null;
            Time.time = 0f;
            Time.frameCount = 0;
        }

        /// <summary>The script's method of that name taking those argument types, as Unity finds a message's receiver (each message has one signature).</summary>
        internal static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
            return Methods[(type, name)] = m;
        }

        internal static void Message(MonoBehaviour mb, string name, params object[] args)
        {
            MethodInfo m = Find(mb.GetType(), name, Type.GetTypeArray(args));
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, args);
                if (r is IEnumerator e && (name == "Start" || m.ReturnType == typeof(IEnumerator))) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }

        /// <summary>The frame time: 64 frames a second, which sum to whole seconds exactly.</summary>
        public const float FrameTime = 1f / 64f;

        /// <summary>Runs frames of at most FrameTime until the given time has passed.</summary>
        public static void Run(float seconds, float frame = FrameTime)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += frame) Step(Math.Min(frame, seconds - t));
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            BeforeUpdate?.Invoke();
            Rigidbody.StepAll(dt);
            var behaviours = AllGameObjects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var mb in behaviours)
                if (mb && mb.isActiveAndEnabled && !mb.started) { mb.started = true; Message(mb, "Start"); }
            foreach (var mb in behaviours) if (mb && mb.isActiveAndEnabled && mb.started) Message(mb, "Update");
            UnityEngine.AI.NavMeshAgent.StepAll(dt);
            foreach (var mb in behaviours)
                foreach (var co in mb.coroutines.ToList()) if (mb && mb.gameObject.activeInHierarchy) Advance(co);
            foreach (var mb in behaviours) if (mb && mb.isActiveAndEnabled && mb.started) Message(mb, "LateUpdate");
            AudioSource.MixAll(dt);
            foreach (var d in DelayedDestroy.Where(d => d.At <= Time.time).ToList()) { DelayedDestroy.Remove(d); PendingDestroy.Add(d.Obj); }
            var pending = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (var o in pending) DestroyNow(o);
        }

        internal static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                switch (co.Wait)
                {
                    case WaitForSeconds w when Time.time < w.Until: return;
                    case Coroutine inner when !inner.Done: return;
                }
                bool fresh = co.Wait != null;
                co.Wait = null;
                if (co.Stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(co); return; }
                if (!more) { co.Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: co.Wait = null; return;
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    case WaitForSeconds w: w.Until = Time.time + w.Seconds; co.Wait = w; return;
                    case Coroutine inner: co.Wait = inner; if (inner.Done) continue; return;
                    default: return;
                }
            }
        }

        private static void Finish(Coroutine co) { co.Done = true; co.Owner?.coroutines.Remove(co); }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToList()) if (!(c is Transform)) DestroyNow(c);
                g.transform.parent?.children.Remove(g.transform);
                g.destroyed = true;
                g.transform.destroyed = true;
                AllGameObjects.Remove(g);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
                // refuses to destroy a Transform component and logs an error instead.
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.enabledCalled) { mb.enabledCalled = false; Message(mb, "OnDisable"); }
                    mb.StopAllCoroutines();
                    if (mb.awoken) Message(mb, "OnDestroy");
                }
                c.gameObject?.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Engine.FrameTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This is game time here, the same value as Time.time and advanced only by Engine.Step,
        /// unlike Unity, where it counts real seconds since startup.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public static class Debug
    {
        public static Action<string> Sink = Console.WriteLine;
        public static void LogWarning(object m) => Sink("[Unity:Warning] " + m);
        public static void LogError(object m) => Sink("[Unity:Error] " + m);
        public static void LogException(Exception e) => Sink("[Unity:Exception] " + e);
    }
}
