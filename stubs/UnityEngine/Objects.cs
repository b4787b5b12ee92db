// Stand-in for Unity's object model: Object (and its search for a live behaviour), GameObject, Component, MonoBehaviour, Transform,
// coroutines, Debug and Time. The engine itself is not rebuilt; Loop is the stand-in's own
// frame driver that the host calls, running the message methods in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        /// <summary>
        /// Destruction happens at once, running OnDisable and OnDestroy inside this call; Unity
        /// defers it until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored and the object is destroyed at once, unlike Unity, which waits t
        /// seconds.
        /// </summary>
        public static void Destroy(Object o, float t) { Destroy(o); }
        public static void DestroyImmediate(Object o) { Destroy(o); }
        /// <summary>Kept across scene changes: the object's GameObject, with all on it (Loop.Clear spares it).</summary>
        public static void DontDestroyOnLoad(Object o) { var c = o as Component; (c != null ? c.gameObject : o).kept = true; }
        internal bool kept;
        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// A runtime hash code, which two objects may share; Unity's instance ID is unique among
        /// loaded objects.
        /// </summary>
        public int GetInstanceID() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        /// <summary>The first live behaviour of that type, or null.</summary>
        public static Object FindObjectOfType(Type t) { foreach (var mb in Loop.Live) if (t.IsInstanceOfType(mb) && mb) return mb; return null; }
        public override string ToString() { return name; }
    }

    public class GameObject : Object
    {
        readonly List<Component> comps = new List<Component>();
        public Transform transform;
        public bool activeSelf = true;
        public int layer;

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            comps.Add(transform);
        }

        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Reads only activeSelf, so an inactive parent does not hide a child, unlike Unity.
        /// </summary>
        public bool activeInHierarchy { get { return activeSelf; } }
        /// <summary>
        /// Sets the flag only; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool on) { activeSelf = on; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            c.name = name;
            comps.Add(c);
            var mb = c as MonoBehaviour;
            // Awake and OnEnable run here even on an inactive GameObject; Unity holds them until
            // it becomes active.
            if (mb != null) Loop.Attach(mb);
            return c;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (var c in comps) if (c is T && c) return c as T;
            return null;
        }
        public Component GetComponent(Type t)
        {
            foreach (var c in comps) if (t.IsInstanceOfType(c) && c) return c;
            return null;
        }
        public T[] GetComponents<T>() where T : class
        {
            var l = new List<T>();
            foreach (var c in comps) if (c is T && c) l.Add(c as T);
            return l.ToArray();
        }
        /// <summary>
        /// Inactive children are searched too; Unity skips them by default.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in transform.children) { var x = ch.gameObject.GetComponentInChildren<T>(); if (x != null) return x; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() where T : class
        {
            var l = new List<T>(GetComponents<T>());
            foreach (var ch in transform.children) l.AddRange(ch.gameObject.GetComponentsInChildren<T>());
            return l.ToArray();
        }
        internal void Remove(Component c) { comps.Remove(c); }
        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (var c in comps.ToArray()) c.DestroyNow();
        }
        /// <summary>
        /// Always null; Unity returns an active GameObject with that name.
        /// </summary>
        public static GameObject Find(string name) { return null; }
        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            var go = new GameObject(t.ToString());
            // Every primitive type gets this cube mesh and no renderer or collider, unlike Unity,
            // which builds the matching shape with both.
            go.AddComponent<MeshFilter>().mesh = Mesh.Cube();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject == null ? null : gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type t) { return gameObject.GetComponent(t); }
        public T[] GetComponents<T>() where T : class { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() where T : class { return gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentsInChildren<T>(); }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            base.DestroyNow();
            var mb = this as MonoBehaviour;
            if (mb != null) Loop.Detach(mb);
            if (gameObject != null && !(this is Transform)) gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeSelf; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator e)
        {
            var c = new Coroutine(e, this);
            routines.Add(c);
            c.Step(false);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; }
        /// <summary>
        /// Calls the method at once, ignoring the delay; Unity calls it after that many seconds.
        /// </summary>
        public void Invoke(string method, float delay) { Loop.Call(this, method); }
        public void CancelInvoke() { }
        public static void print(object o) { Debug.Log(o); }
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float s) { seconds = s; }
    }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float s) { seconds = s; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal bool done, fixedWait;
        internal float until = -1;

        internal Coroutine(IEnumerator e, MonoBehaviour o) { stack.Push(e); owner = o; }

        // Runs until the routine yields; what it yields says when it runs next.
        internal void Step(bool inFixed)
        {
            if (done) return;
            if (fixedWait && !inFixed) return;
            if (!fixedWait && inFixed) return;
            if (until >= 0 && Time.time < until) return;
            fixedWait = false; until = -1;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator) { stack.Push((IEnumerator)y); continue; }
                // Any other yield, including WaitForEndOfFrame or a Coroutine, resumes at the next
                // frame's step; Unity resumes WaitForEndOfFrame later in the same frame and waits
                // for a yielded Coroutine to finish.
                if (y is WaitForFixedUpdate) fixedWait = true;
                else if (y is WaitForSeconds) until = Time.time + ((WaitForSeconds)y).seconds;
                else if (y is WaitForSecondsRealtime) until = Time.time + ((WaitForSecondsRealtime)y).seconds;
                return;
            }
            done = true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        /// <summary>
        /// Stored in world space on its own, so moving or rotating a parent leaves its children in
        /// place, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return parentT; }
            set { if (parentT != null) parentT.children.Remove(this); parentT = value; if (value != null) value.children.Add(this); }
        }
        public void SetParent(Transform p) { parent = p; }
        /// <summary>
        /// worldStays is ignored and world position is always kept; Unity with false keeps the
        /// local values instead.
        /// </summary>
        public void SetParent(Transform p, bool worldStays) { parent = p; }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public Vector3 localPosition
        {
            get { return parentT == null ? position : Quaternion.Inverse(parentT.rotation) * (position - parentT.position); }
            set { position = parentT == null ? value : parentT.position + parentT.rotation * value; }
        }
        public Quaternion localRotation
        {
            get { return parentT == null ? rotation : Quaternion.Inverse(parentT.rotation) * rotation; }
            set { rotation = parentT == null ? value : parentT.rotation * value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 TransformDirection(Vector3 v) { return rotation * v; }
        public Vector3 InverseTransformDirection(Vector3 v) { return Quaternion.Inverse(rotation) * v; }
        /// <summary>
        /// localScale is applied neither here nor in TransformVector, unlike Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 v) { return position + rotation * v; }
        public Vector3 InverseTransformPoint(Vector3 v) { return Quaternion.Inverse(rotation) * (v - position); }
        public Vector3 TransformVector(Vector3 v) { return rotation * v; }
        public Vector3 InverseTransformVector(Vector3 v) { return Quaternion.Inverse(rotation) * v; }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            // Matches a direct child's name only; Unity also takes a slash-separated path.
            foreach (var c in children) if (c.name == n) return c;
            return null;
        }
        public IEnumerator GetEnumerator() { return children.GetEnumerator(); }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return m;
        }
    }
    /// <summary>
    /// Both properties share one field; Unity's mesh getter gives the object its own copy.
    /// </summary>
    public class MeshFilter : Component { public Mesh mesh; public Mesh sharedMesh { get { return mesh; } set { mesh = value; } } }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Every line logged, in order; the host decides where it goes.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static Action<LogType, string> Sink;
        static void Put(LogType t, object o)
        {
            string s = o == null ? "Null" : o.ToString();
            lock (Lines) Lines.Add(s);
            var k = Sink;
            if (k != null) k(t, s);
        }
        public static void Log(object o) { Put(LogType.Log, o); }
        public static void LogWarning(object o) { Put(LogType.Warning, o); }
        public static void LogError(object o) { Put(LogType.Error, o); }
        public static void LogException(Exception e) { Put(LogType.Exception, e); }
        public static void LogFormat(string f, params object[] a) { Put(LogType.Log, string.Format(f, a)); }
        public static void LogWarningFormat(string f, params object[] a) { Put(LogType.Warning, string.Format(f, a)); }
        public static void LogErrorFormat(string f, params object[] a) { Put(LogType.Error, string.Format(f, a)); }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
    }

    public static class Time
    {
        public static float time, fixedTime, unscaledTime, realtimeSinceStartup, deltaTime, unscaledDeltaTime;
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// Loop.Frame never reads this, so time and deltaTime advance unscaled, unlike Unity.
        /// </summary>
        public static float timeScale = 1f;
        public static int frameCount;
    }

    public static class Application
    {
        public static string dataPath = "";
        public static bool isPlaying = true;
        public static string version = "stand-in";
    }

    /// <summary>
    /// The stand-in's frame driver (not a Unity type): the host calls Frame and FixedFrame, and
    /// each live MonoBehaviour gets Awake at AddComponent, Start before its first frame, then
    /// FixedUpdate / Update / LateUpdate / OnGUI, with its coroutines stepped.
    /// </summary>
    public static class Loop
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void Attach(MonoBehaviour mb)
        {
            live.Add(mb);
            Call(mb, "Awake");
            Call(mb, "OnEnable");
        }
        internal static void Detach(MonoBehaviour mb)
        {
            if (!live.Remove(mb)) return;
            Call(mb, "OnDisable");
            Call(mb, "OnDestroy");
        }

        public static IList<MonoBehaviour> Live { get { return live.AsReadOnly(); } }

        /// <summary>Calls a message method by name; its exception is logged, as Unity does.</summary>
        public static object Call(MonoBehaviour mb, string method)
        {
            var m = Find(mb.GetType(), method);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
        static MethodInfo Find(Type t, string method)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, All | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static void Starts()
        {
            foreach (var mb in live.ToArray())
            {
                if (mb.started || !mb || !mb.enabled) continue;
                mb.started = true;
                var r = Call(mb, "Start") as IEnumerator;
                if (r != null) mb.StartCoroutine(r);
            }
        }

        static void Each(string method)
        {
            foreach (var mb in live.ToArray())
                if (mb && mb.started && mb.enabled && mb.gameObject.activeSelf) Call(mb, method);
        }

        static void Routines(bool inFixed)
        {
            foreach (var mb in live.ToArray())
            {
                if (!mb) continue;
                foreach (var c in mb.routines.ToArray()) c.Step(inFixed);
                mb.routines.RemoveAll(c => c.done);
            }
        }

        /// <summary>One physics frame: the clock advances by the fixed step, then FixedUpdate.</summary>
        public static void FixedFrame()
        {
            Starts();
            Time.fixedTime += Time.fixedDeltaTime;
            Each("FixedUpdate");
            Routines(true);
        }

        /// <summary>One rendered frame: Update, coroutines, LateUpdate, the main camera's cull, OnGUI (a Repaint).</summary>
        public static void Frame(float dt)
        {
            Starts();
            Time.deltaTime = dt; Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            Each("Update");
            Routines(false);
            Each("LateUpdate");
            var cull = Camera.onPreCull;
            if (cull != null && Camera.main) cull(Camera.main);
            Event.current = new Event { type = EventType.Repaint };
            GUI.Drawn.Clear();
            Each("OnGUI");
            Event.current = null;
        }

        /// <summary>Destroys every live behaviour (a scene change, or with all a new session), but on a scene
        /// change those on a GameObject kept by DontDestroyOnLoad.</summary>
        public static void Clear(bool all = false)
        {
            foreach (var mb in live.ToArray()) if (all || !mb.gameObject.kept) Object.Destroy(mb);
            live.RemoveAll(mb => all || !mb.gameObject.kept);
        }
    }
}
