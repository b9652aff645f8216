// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform) and its frame loop, which the host drives through Engine.Step. Plain: messages are
// found by name, Instantiate clones a hierarchy and points references inside it at the clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: each GameObject registers in Engine.AllGameObjects,
    /// components hang on it, Transforms compose parent position, rotation and scale, and Awake,
    /// OnEnable and OnDisable are sent through Engine.Message when activity changes. Cloner copies
    /// a hierarchy with memberwise copies, then rewrites references that point inside it to the
    /// matching clones.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        internal Object CloneShallow() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored, so the clone always keeps the original's local position
        /// under the new parent, unlike Unity, where true keeps its world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, position, rotation);

        public static void Destroy(Object obj) { if (obj) Engine.PendingDestroy.Add(obj); }
        public static void Destroy(Object obj, float delay) { if (obj) Engine.DelayedDestroy.Add((Time.time + delay, obj)); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);
        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object's root into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored, so no InstanceID ordering is applied, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            bool all = inactive == FindObjectsInactive.Include;
            return Engine.AllGameObjects.Where(g => g && (all || g.activeInHierarchy))
                .SelectMany(g => g.components).Where(c => c && !(c is Behaviour b && !b.enabled && !all)).OfType<T>()
                .Concat(Engine.AllGameObjects.Where(g => g && (all || g.activeInHierarchy)).OfType<T>()).ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public new string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null) mb.ActiveChanged(was);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal bool Done;
        internal object Wait;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until = -1f;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }


    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void ActiveChanged(bool wasActive)
        {
            bool now = isActiveAndEnabled;
            if (now == wasActive) return;
            if (now) { EnsureAwake(); if (!enabledCalled) { enabledCalled = true; Engine.Message(this, "OnEnable"); } }
            else if (enabledCalled) { enabledCalled = false; Engine.Message(this, "OnDisable"); }
        }

        internal void EnsureAwake()
        {
            if (awoken || gameObject == null || !gameObject.activeInHierarchy) return;
            awoken = true;
            Engine.Message(this, "Awake");
        }

        /// <summary>
        /// Starts even on an inactive GameObject, unlike Unity, which refuses to start a coroutine
        /// there.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; coroutines.Remove(co); } }
        public void StopAllCoroutines() { foreach (var co in coroutines.ToArray()) StopCoroutine(co); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            // A RectTransform among the types takes the place of the Transform, as in Unity.
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform { gameObject = this } : new Transform { gameObject = this };
            components.Add(transform);
            Engine.AllGameObjects.Add(this);
            foreach (Type t in types) if (t != typeof(RectTransform)) AddComponent(t);
        }

        internal GameObject(string name, Transform existing)
        {
            this.name = name;
            transform = existing;
            existing.gameObject = this;
            components.Add(existing);
            Engine.AllGameObjects.Add(this);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = SubtreeBehaviours().Select(b => (b, b.isActiveAndEnabled)).ToList();
            _activeSelf = value;
            foreach (var (b, was) in before) b.ActiveChanged(was);
            if (!value) foreach (var (b, _) in before) if (!b.gameObject.activeInHierarchy) b.StopAllCoroutines();
        }

        internal IEnumerable<MonoBehaviour> SubtreeBehaviours() =>
            transform.Subtree().SelectMany(t => t.gameObject.components.OfType<MonoBehaviour>()).ToList();

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.EnsureAwake();
                if (mb.enabled && !mb.enabledCalled && !mb.destroyed) { mb.enabledCalled = true; Engine.Message(mb, "OnEnable"); }
            }
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.Where(c => c).FirstOrDefault(t.IsInstanceOfType);
        public Component GetComponent(string typeName) => components.Where(c => c).FirstOrDefault(c => c.GetType().Name == typeName);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.Where(c => c).OfType<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.Where(c => c && type.IsInstanceOfType(c))).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
            return list.ToArray();
        }

        /// <summary>
        /// options is ignored, so a missing receiver raises no error, unlike Unity with
        /// RequireReceiver.
        /// </summary>
        public void SendMessage(string method, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var mb in components.OfType<MonoBehaviour>().ToList()) Engine.Message(mb, method);
        }

    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// A root gives 0 here, unlike Unity, which gives its position among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            var before = gameObject != null ? gameObject.SubtreeBehaviours().Select(b => (b, b.isActiveAndEnabled)).ToList() : null;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (before != null) foreach (var (b, was) in before) b.ActiveChanged(was);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c && c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t._parent) if (t == other) return true; return false; }

        internal IEnumerable<Transform> Subtree()
        {
            yield return this;
            foreach (var c in children.ToList()) foreach (var d in c.Subtree()) yield return d;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>Clones a GameObject hierarchy and points references inside it at the clones.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject root = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (root == null)
            {
                Object copy = original.CloneShallow();
                copy.destroyed = false;
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject cloneRoot = CloneTree(root, map);
            cloneRoot.name = root.name + "(Clone)";
            foreach (var kv in map.ToList())
                if (kv.Value is Component comp && !(comp is Transform)) Remap(comp, map, new HashSet<object>(ReferenceEqualityComparer.Instance));
            cloneRoot.transform.SetParent(parent, false);
            cloneRoot.transform.localPosition = root.transform.localPosition;
            cloneRoot.transform.localRotation = root.transform.localRotation;
            if (position.HasValue) cloneRoot.transform.position = position.Value;
            if (rotation.HasValue) cloneRoot.transform.rotation = rotation.Value;
            if (cloneRoot.activeInHierarchy)
            {
                var all = cloneRoot.SubtreeBehaviours().ToList();
                foreach (var mb in all) if (mb.gameObject.activeInHierarchy) mb.EnsureAwake();
                foreach (var mb in all)
                    if (mb.isActiveAndEnabled && !mb.enabledCalled && !mb.destroyed) { mb.enabledCalled = true; Engine.Message(mb, "OnEnable"); }
            }
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform tr = (Transform)src.transform.CloneShallow();
            typeof(Transform).GetField("children", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tr, new List<Transform>());
            typeof(Transform).GetField("_parent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tr, null);
            var dst = new GameObject(src.name, tr) { layer = src.layer, tag = src.tag };
            typeof(GameObject).GetField("_activeSelf", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dst, src.activeSelf);
            map[src] = dst;
            map[src.transform] = tr;
            foreach (Component c in src.components)
            {
                if (c is Transform || !c) continue;
                // Every field, private and unserialized ones included, keeps its value in the
                // copy, unlike Unity, which copies only serialized fields; ICloneAware lets a
                // component reset the rest.
                var copy = (Component)c.CloneShallow();
                copy.gameObject = dst;
                if (copy is MonoBehaviour mb)
                {
                    mb.awoken = mb.started = mb.enabledCalled = false;
                    typeof(MonoBehaviour).GetField("coroutines", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mb, new List<Coroutine>());
                }
                (copy as ICloneAware)?.OnCloned();
                dst.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(tr, false);
            }
            return dst;
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && f.FieldType != typeof(string)) yield return f;
        }

        private static void Remap(object target, Dictionary<Object, Object> map, HashSet<object> seen)
        {
            if (!seen.Add(target)) return;
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (f.Name == "coroutines") continue;
                object v = f.GetValue(target);
                object n = MapValue(v, map, seen);
                if (!ReferenceEquals(n, v)) f.SetValue(target, n);
            }
        }

        private static object MapValue(object v, Dictionary<Object, Object> map, HashSet<object> seen)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case UnityEngine.Events.UnityEventBase ev: return ev.CloneWithoutRuntimeListeners();
                case Array a:
                    // Arrays are copied (a clone must not share the storage of, say, a dictionary it copied).
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsPrimitive)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(MapValue(arr.GetValue(i), map, seen), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(MapValue(item, map, seen));
                    return copy;
            }
            Type t = v.GetType();
            if (t.IsClass && t.IsSerializable && !(v is Delegate) && t.Namespace != "System")
            {
                object c = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, null);
                Remap(c, map, seen);
                return c;
            }
            return v;
        }
    }

    /// <summary>A stand-in component that must reset private state when it is cloned.</summary>
    internal interface ICloneAware { void OnCloned(); }
}
