// Stand-in for Unity's object model: Object with Unity's null for destroyed objects, deferred
// Destroy, Instantiate that copies a hierarchy and remaps references into the copy,
// InstantiateAsync finishing on a later frame, GameObject, Component, Behaviour and
// MonoBehaviour with coroutines, and FindObjectsOfType over active objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>Fields with this mark are not copied by Instantiate (and in this stand-in, neither
    /// is the engine's own bookkeeping).</summary>
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string _name = "";
        [NonSerialized] HideFlags _hideFlags;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get => _hideFlags; set => _hideFlags = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o) { if (!IsNull(o)) Frames.DestroyLater(o); }

        public static void DestroyImmediate(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) c.Kill();
            else o.destroyed = true;
        }

        /// <summary>
        /// Has no effect here: UnloadAll destroys these objects too, while Unity keeps them across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false);

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var op = new AsyncInstantiateOperation<T>();
            Frames.Later(() => { if (op.cancelled) return; op.Result = new[] { Copy(original, parent, false) }; op.isDone = true; });
            return op;
        }

        static T Copy<T>(T original, Transform parent, bool keepWorld) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can also instantiate other objects, such as ScriptableObjects and materials;
            // this stub throws for them.
            if (src == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            var copy = Clone(src, map);
            foreach (var kv in map) if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
            copy.name = src.name + "(Clone)";
            if (keepWorld) { copy.transform.position = src.transform.position; copy.transform.rotation = src.transform.rotation; }
            else if (parent != null) copy.transform.SetParent(parent, false);
            copy.Wake();
            return (T)map[original];
        }

        static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.activeSelfRaw = src.activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            var t = src.transform;
            go.transform.localPosition = t.localPosition; go.transform.localRotation = t.localRotation; go.transform.localScale = t.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
            foreach (var child in t.children.ToList()) Clone(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false)) yield return f;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Copies every instance field not marked [NonSerialized], private ones included; Unity
            // copies only serialized fields (public or [SerializeField]) and leaves the rest at
            // their initial values.
            foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        /// <summary>References into the copied hierarchy point at the copy; lists, arrays, structs
        /// and [Serializable] classes of the game's own are copied by value; everything else is kept.</summary>
        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) l.Add(CopyValue(e, map));
                return l;
            }
            if (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t))
            {
                var n = t.IsValueType ? v : Activator.CreateInstance(t, true);
                foreach (var f in Fields(t)) f.SetValue(n, CopyValue(f.GetValue(v), map));
                return n;
            }
            return v;
        }

        /// <summary>Components of T on active, undestroyed objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are searched, so asking for GameObject or ScriptableObject types
            // gives an empty array, unlike Unity.
            var r = new List<T>();
            foreach (var go in GameObject.all.ToList())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components) if (c is T t) r.Add(t);
            return r.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class AsyncInstantiateOperation<T> : AsyncOperation
    {
        public T[] Result { get; internal set; }
        internal bool cancelled;
        public void Cancel() => cancelled = true;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfRaw = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy => !destroyed && activeSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Awake is the only message ever sent on activation; this stub calls no OnEnable, Start or
        /// OnDisable, which Unity sends on activation, before the first Update and on deactivation.
        /// </summary>
        public void SetActive(bool on) { activeSelfRaw = on; if (on) Wake(); }
        public bool CompareTag(string t) => tag == t;

        internal void Attach(Component c) { c.go = this; components.Add(c); }

        /// <summary>Awake runs once, when the object first is active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToList()) if (c is MonoBehaviour m) m.Wake();
            foreach (var child in transform.children.ToList()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour m && activeInHierarchy) m.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }

        /// <summary>Depth first, this object first.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }

        void Collect<T>(bool includeInactive, List<T> result)
        {
            if (destroyed || !includeInactive && !activeInHierarchy) return;
            result.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(includeInactive, result);
        }

        internal void Kill()
        {
            if (destroyed) return;
            transform.SetParentRaw(null);
            Die();
        }

        void Die()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.Die();
            // Unity sends OnDisable before OnDestroy, which this stub never does.
            foreach (var c in components) { if (c is MonoBehaviour m && m.awake) Frames.Call(m, "OnDestroy"); c.destroyed = true; }
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : ""; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal void Kill() { go?.components.Remove(this); destroyed = true; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so setting it sends no OnEnable or OnDisable, as Unity's property
        /// does.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awake;

        internal void Wake()
        {
            if (awake || destroyed) return;
            awake = true;
            Frames.Call(this, "Awake");
        }

        /// <summary>Runs to the first yield at once; each yield then waits one frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            // Whatever the routine yields, including WaitForSeconds or a nested coroutine, it
            // resumes on the next Step; Unity honours those yield instructions.
            if (routine.MoveNext()) Frames.coroutines.Add(c);
            return c;
        }
    }

    /// <summary>
    /// The stand-in's frame step, called by the start program and the tests in place of Unity's
    /// player loop.
    /// </summary>
    public static class Frames
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static List<Action> later = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static int Count { get; private set; }

        internal static void DestroyLater(Object o) => destroyQueue.Add(o);
        internal static void Later(Action a) => later.Add(a);

        internal static void Call(MonoBehaviour m, string message)
        {
            var key = (m.GetType(), message);
            if (!methods.TryGetValue(key, out var mi))
            {
                for (var t = m.GetType(); t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(m, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static List<MonoBehaviour> Live()
        {
            var l = new List<MonoBehaviour>();
            foreach (var go in GameObject.all.ToList())
                if (go.activeInHierarchy)
                    foreach (var c in go.components) if (c is MonoBehaviour m && m.enabled && m.awake) l.Add(m);
            return l;
        }

        /// <summary>One frame: time, Update, coroutines, LateUpdate, OnGUI (Repaint), then the
        /// frame's Destroy calls and the asynchronous work that finishes this frame.</summary>
        public static void Step(float deltaTime)
        {
            Count++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (var m in Live()) if (!m.destroyed) Call(m, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (!coroutines.Contains(c)) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { coroutines.Remove(c); continue; }
                bool more;
                try { more = c.routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; }
                if (!more) coroutines.Remove(c);
            }
            foreach (var m in Live()) if (!m.destroyed) Call(m, "LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            Screen.BeginRepaint();
            foreach (var m in Live()) if (!m.destroyed) Call(m, "OnGUI");
            Screen.EndRepaint();
            Event.current = null;
            foreach (var o in destroyQueue.ToList()) Object.DestroyImmediate(o);
            destroyQueue.Clear();
            var now = later;
            later = new List<Action>();
            foreach (var a in now) a();
        }

        /// <summary>Destroys every object and drops the pending work, as loading a new scene does.</summary>
        public static void UnloadAll()
        {
            foreach (var go in GameObject.all.ToList()) Object.DestroyImmediate(go);
            coroutines.Clear();
            destroyQueue.Clear();
            later.Clear();
        }

        /// <summary>Steps frames of deltaTime until seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Advances by each Step's deltaTime rather than by the wall clock that Unity reads.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}
