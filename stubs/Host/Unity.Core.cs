// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour) and its frame loop. Plain: enough for the plugin's code to run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// In this stub the delay t is ignored and the object is destroyed at once, while Unity
        /// destroys it after t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);

        // Unity destroys at the end of the frame; here it happens at once.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'."); break;
                case Component c: c.Owner.RemoveComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            World.Objects.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) =>
            World.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).Where(type.IsInstanceOfType).ToArray();
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string what) : base("The object of type '" + what + "' has been destroyed but you are still trying to access it.") { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private readonly Transform _transform;
        public Transform transform => destroyed ? throw new MissingReferenceException("GameObject") : _transform;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Attach(this);
            Components.Add(_transform);
            World.Objects.Add(this);
            foreach (var c in components) AddComponent(c);
        }

        /// <summary>
        /// In this stub, switching an object off calls no OnDisable. Switching it back on calls no
        /// OnEnable either, because Awake skips behaviours that are already awake. Unity calls both
        /// each time the active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) World.Activated(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) World.Awake(mb);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            Components.Remove(c);
            World.Destroyed(c);
        }

        internal void DestroyTree()
        {
            foreach (var child in _transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToList()) if (!(c is Transform)) RemoveComponent(c);
            _transform.SetParent(null);
            _transform.destroyed = true;
            destroyed = true;
            World.Objects.Remove(this);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        // A plain name finds any active object of that name; a path "a/b" walks down from a root.
        public static GameObject Find(string name)
        {
            if (!name.Contains('/'))
                return World.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
            var parts = name.TrimStart('/').Split('/');
            foreach (var root in World.Objects.Where(g => g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy))
            {
                Transform t = root.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

    }

    public class Component : Object
    {
        private GameObject _gameObject;
        // As in Unity, a destroyed component can't be used any more.
        public GameObject gameObject => destroyed ? throw new MissingReferenceException(GetType().Name) : _gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => _gameObject?.name; set => _gameObject.name = value; }
        internal GameObject Owner => _gameObject;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        internal void Attach(GameObject go) => _gameObject = go;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here calls no OnEnable or OnDisable, while Unity calls them whenever the
        /// value changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => !destroyed && enabled && Owner.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        /// <summary>
        /// This stub starts the coroutine even on an inactive or disabled object, while Unity
        /// refuses and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            Routines.Add(co);
            World.Advance(co); // runs to its first yield at once, as Unity does
            return co;
        }
        public void StopAllCoroutines() { foreach (var r in Routines) r.Done = true; Routines.Clear(); }
    }

    /// <summary>Stand-in's own frame loop: the host's part of a run steps it.</summary>
    public static class World
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Message(Type type, string name)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue((type, name), out var m))
                {
                    for (var t = type; t != null && m == null; t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Messages[(type, name)] = m;
                }
                return m;
            }
        }

        // Unity's message calls: an exception is logged and the loop goes on.
        internal static object Call(MonoBehaviour mb, string message)
        {
            var m = Message(mb.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.Awoken) return;
            mb.Awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Call(mb, "OnEnable");
        }

        internal static void Activated(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>()) Awake(mb);
        }

        /// <summary>
        /// Only OnDestroy is called here, while Unity first calls OnDisable on a behaviour that was
        /// enabled and active.
        /// </summary>
        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.Awoken) Call(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        private static List<MonoBehaviour> Live() =>
            Objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<MonoBehaviour>().ToList()).ToList();

        /// <summary>Runs Start for every live behaviour that has not started yet.</summary>
        public static void StartPending()
        {
            foreach (var mb in Live())
                if (!mb.Started && mb.isActiveAndEnabled)
                {
                    mb.Started = true;
                    var r = Call(mb, "Start");
                    if (r is IEnumerator e) mb.StartCoroutine(e);
                }
        }

        /// <summary>One frame: time moves on, then Start (once), FixedUpdate, Update, coroutines, LateUpdate.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            StartPending();
            // In this stub FixedUpdate runs exactly once per frame, while Unity runs it on its own
            // fixed timestep, zero or more times a frame.
            foreach (var name in new[] { "FixedUpdate", "Update" })
                foreach (var mb in Live())
                    if (mb.isActiveAndEnabled) Call(mb, name);
            foreach (var mb in Live())
                foreach (var co in mb.Routines.ToList())
                    if (mb.isActiveAndEnabled) Advance(co);
            foreach (var mb in Live())
                if (mb.isActiveAndEnabled) Call(mb, "LateUpdate");
        }

        public static void Run(int frames, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void RunFor(float seconds, float deltaTime = 0.1f)
        {
            float until = Time.time + seconds - deltaTime / 2;
            while (Time.time < until) Step(deltaTime);
        }

        internal static void Advance(Coroutine co)
        {
            if (co.Done) return;
            if (co.Waiting is (float until, bool real))
            {
                if ((real ? Time.realtimeSinceStartup : Time.time) < until) return;
                co.Waiting = null;
            }
            else if (co.Waiting is Coroutine inner && !inner.Done) return;
            else if (co.Waiting is CustomYieldInstruction cy && cy.keepWaiting) return;
            while (co.Stack.Count > 0)
            {
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co.Stack.Clear(); break; }
                if (!more) { co.Stack.Pop(); continue; }
                var y = top.Current;
                if (y is WaitForSeconds ws) { co.Waiting = (Time.time + ws.Seconds, false); return; }
                if (y is CustomYieldInstruction c) { if (!c.keepWaiting) continue; co.Waiting = c; return; }
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                if (y is Coroutine other) { if (other.Done) continue; co.Waiting = other; return; }
                co.Waiting = null;
                return;
            }
            co.Done = true;
            co.Owner?.Routines.Remove(co);
        }

        /// <summary>Empties the scene and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (var g in Objects.ToList()) if (!g.destroyed && g.transform.parent == null) Object.Destroy(g);
            Objects.Clear();
            Time.Reset();
        }
    }
}
