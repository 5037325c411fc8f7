// Stand-in for the Unity engine: objects, GameObjects and components, the transform hierarchy,
// the MonoBehaviour lifecycle with coroutines, time, logging, and the frame driver (EngineLoop)
// that the example and the tests run instead of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs GameObjects, components and MonoBehaviour callbacks in-process. Objects register in
    /// static lists and Destroy queues them. EngineLoop.Frame drives Start, FixedUpdate, Update,
    /// coroutines, LateUpdate and the OnGUI passes, then flushes the destroy queue. Activation
    /// changes walk the transform tree to fire Awake, OnEnable and OnDisable, and Instantiate
    /// rebuilds a whole hierarchy, redirecting references between the copies.
    /// </summary>
    public class Object
    {
        string objectName = "";
        internal bool destroyed, destroyQueued;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override string ToString() => name + " (" + GetType().Name + ")";
        /// <summary>
        /// This comes from the runtime hash code, so two live objects can share an ID, unlike
        /// Unity's unique instance IDs.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => GetInstanceID();

        public static void Destroy(Object o) { if (!Dead(o) && !o.destroyQueued) { o.destroyQueued = true; EngineLoop.destroyQueue.Add(o); } }
        internal virtual void DestroyNow() { destroyed = true; }
        public static void DontDestroyOnLoad(Object o)
        {
            // Unity keeps only root objects and warns when given a child, but here the root of
            // whatever object is passed is marked, so its whole tree survives UnloadScene.
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }
        public static Object[] FindObjectsOfType(Type type) => GameObject.all.Where(g => !g.destroyed && g.activeInHierarchy)
            .SelectMany(g => g.components).Where(c => !c.destroyed && type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Copy();
            if (original is Component c) { var copy = c.gameObject.Copy(); return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)]; }
            var clone = (Object)original.MemberwiseCopy();
            clone.destroyed = clone.destroyQueued = false;
            clone.name = original.name + "(Clone)";
            return (T)clone;
        }
        internal object MemberwiseCopy()
        {
            var copy = MemberwiseClone();
            for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v is IList list && v.GetType().IsGenericType) f.SetValue(copy, Activator.CreateInstance(v.GetType(), list));
                }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = new Transform(); transform.gameObject = this; components.Add(transform); all.Add(this); }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) transform.ActivationChanged(!was);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) { EngineLoop.behaviours.Add(mb); if (activeInHierarchy) mb.Activated(); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            void Walk(GameObject g) { if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) return; result.AddRange(g.GetComponents<T>()); foreach (var child in g.transform.children) Walk(child.gameObject); }
            Walk(this);
            return result.ToArray();
        }
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Every primitive type gets the cube mesh and a BoxCollider here, whereas in Unity a
            // sphere, capsule or other type gets its own mesh and a matching collider.
            g.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh.Cube();
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (var c in components.ToArray()) c.Remove(wasActive);
            transform.parent?.children.Remove(transform);
            all.Remove(this);
            destroyed = true;
        }

        internal GameObject Copy()
        {
            var map = new Dictionary<object, object>();
            GameObject Clone(GameObject src, Transform parent)
            {
                var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, active = src.active };
                map[src] = g; map[src.transform] = g.transform;
                g.transform.localPosition = src.transform.localPosition; g.transform.localRotation = src.transform.localRotation; g.transform.localScale = src.transform.localScale;
                if (parent != null) { g.transform.parentTransform = parent; parent.children.Add(g.transform); }
                foreach (var c in src.components) if (!(c is Transform) && !c.destroyed) { var nc = (Component)Activator.CreateInstance(c.GetType(), true); nc.gameObject = g; g.components.Add(nc); map[c] = nc; }
                foreach (var child in src.transform.children) Clone(child.gameObject, g.transform);
                return g;
            }
            var root = Clone(this, null);
            root.name = name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform))
                {
                    if (c is Behaviour b) ((Behaviour)pair.Value).enabled = b.enabled;
                    // Every instance field declared by the component's own classes is copied,
                    // private and non-serialized ones too, whereas Unity's Instantiate copies only
                    // serialized fields. References into the copied hierarchy are redirected to
                    // their copies, arrays are cloned, and other values are shared.
                    for (var t = c.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var v = f.GetValue(c);
                            if (v != null && map.TryGetValue(v, out var mapped)) v = mapped;
                            else if (v is Array a) v = a.Clone();
                            f.SetValue(pair.Value, v);
                        }
                }
            foreach (var pair in map) if (pair.Value is MonoBehaviour mb) { EngineLoop.behaviours.Add(mb); }
            if (root.activeInHierarchy) root.transform.ActivationChanged(true);
            return root;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void DestroyNow() { if (this is Transform) gameObject.DestroyNow(); else Remove(gameObject.activeInHierarchy); }
        internal virtual void Remove(bool wasActive) { gameObject.components.Remove(this); destroyed = true; }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (gameObject.activeInHierarchy && this is MonoBehaviour mb) mb.EnabledChanged(value); }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform() { }
        public Transform parent => parentTransform;
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) ActivationChanged(!was);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => !c.destroyed && c.name == part); if (t == null) return null; }
            return t;
        }
        public Matrix4x4 localToWorldMatrix => parentTransform == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale { get { var s = localScale; for (var t = parentTransform; t != null; t = t.parentTransform) s = Vector3.Scale(s, t.localScale); return s; } }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// The space argument is ignored, so the turn is always about the local axis, whereas Unity
        /// turns about the world axis for Space.World.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }

        internal void ActivationChanged(bool nowActive)
        {
            foreach (var c in gameObject.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) { if (nowActive) mb.Activated(); else mb.Deactivated(); }
            foreach (var child in children.ToArray()) if (child.gameObject.activeSelf) child.ActivationChanged(nowActive);
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float resumeAt;
        internal Coroutine waitFor;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal void Activated()
        {
            if (!awoken) { awoken = true; EngineLoop.Call(this, "Awake"); }
            if (enabled && !destroyed && gameObject.activeInHierarchy) EngineLoop.Call(this, "OnEnable");
        }
        internal void Deactivated() { if (enabled) EngineLoop.Call(this, "OnDisable"); foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
        internal void EnabledChanged(bool value) { if (value) Activated(); else EngineLoop.Call(this, "OnDisable"); }
        internal override void Remove(bool wasActive)
        {
            if (wasActive && enabled) EngineLoop.Call(this, "OnDisable");
            if (awoken) EngineLoop.Call(this, "OnDestroy");
            StopAllCoroutines();
            EngineLoop.behaviours.Remove(this);
            base.Remove(wasActive);
        }
        /// <summary>
        /// This starts even when the object is inactive, where Unity refuses with an error. As in
        /// Unity, the routine runs to its first yield before this returns.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            EngineLoop.Step(co);
            return co;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { var o = (T)Activator.CreateInstance(typeof(T), true); EngineLoop.CallAny(o, "Awake"); EngineLoop.CallAny(o, "OnEnable"); return o; }
    }

    public sealed class Animation : Behaviour { }
    public sealed class Light : Behaviour { }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This is fixed at 0.02 seconds every frame, while Unity reports the measured length of
        /// each frame.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float unscaledDeltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
        // Real seconds, with each frame taking at least deltaTime, as in a game capped at 50 frames a second.
        public static float realtimeSinceStartup => (float)(clock.Elapsed.TotalSeconds + idle);
        static double idle, frameStart;
        internal static void Pace() { double now = clock.Elapsed.TotalSeconds + idle; if (now < frameStart + deltaTime) idle += frameStart + deltaTime - now; frameStart = clock.Elapsed.TotalSeconds + idle; }
    }

    public static class Debug
    {
        public static Action<string> Sink = Console.WriteLine;
        public static int ErrorCount, ExceptionCount;
        public static void Log(object message) => Sink("[LOG] " + message);
        public static void LogWarning(object message) => Sink("[WRN] " + message);
        public static void LogError(object message) { ErrorCount++; Sink("[ERR] " + message); }
        public static void LogException(Exception e) { ExceptionCount++; Sink("[EXC] " + e); }
    }

    /// <summary>Stand-in for the engine's player loop: the example and the tests run frames through it.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }
        internal static void CallAny(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static void Call(MonoBehaviour b, string name) { if (!b.destroyed) CallAny(b, name); }

        /// <summary>Runs one coroutine until its next yield; returns when it waits or ends.</summary>
        internal static void Step(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (co.done) break;
                if (!more) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case Coroutine other: co.waitFor = other; return;
                    // Any other yielded value, null or not, resumes on the next frame, whereas
                    // Unity makes some instructions, such as WaitForSeconds, wait longer.
                    default: co.resumeAt = Time.time; return;
                }
            }
            co.done = true;
            co.owner.coroutines.Remove(co);
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.isActiveAndEnabled;

        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime; Time.Pace();
            var list = behaviours.ToArray();
            foreach (var b in list) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
            // FixedUpdate runs exactly once a frame here, while Unity runs it as many times as
            // fixed steps fit into the elapsed time, possibly none.
            foreach (var b in list) if (Live(b) && b.started) Call(b, "FixedUpdate");
            foreach (var b in list) if (Live(b) && b.started) Call(b, "Update");
            foreach (var b in list)
                foreach (var co in b.coroutines.ToArray())
                    if (!co.done && !b.destroyed && (co.waitFor != null ? co.waitFor.done : co.resumeAt < Time.time - 1e-4f)) { co.waitFor = null; Step(co); }
            foreach (var b in list) if (Live(b) && b.started) Call(b, "LateUpdate");
            Camera.PreCullAll();
            // Like the engine, every GUI event is preceded by a layout pass; queued input comes as its own event before the repaint.
            var passes = GUIFrame.InputQueued ? new[] { EventType.Layout, EventType.KeyDown, EventType.Layout, EventType.Repaint } : new[] { EventType.Layout, EventType.Repaint };
            foreach (var pass in passes)
            {
                GUIFrame.Begin(pass);
                foreach (var b in behaviours.ToArray()) if (Live(b)) Call(b, "OnGUI");
            }
            GUIFrame.End();
            Input.EndFrame();
            FlushDestroyed();
        }

        internal static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) if (!o.destroyed) o.DestroyNow();
            }
        }

        /// <summary>Destroys every root object that was not marked DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadScene()
        {
            foreach (var g in GameObject.all.ToArray()) if (!g.destroyed && g.transform.parent == null && !g.keepOnLoad) Object.Destroy(g);
            FlushDestroyed();
        }
    }
}
