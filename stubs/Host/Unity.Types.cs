// Stand-in for Unity's value types, Transform, Time, Debug, Application and a few engine
// components (Rigidbody, colliders, AudioSource). Plain: no rendering, no real physics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public void Normalize() => this = normalized;
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) { var nn = n.normalized; return v - nn * Dot(v, nn); }
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        // Angles in degrees, applied around Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            Product(Product(Around(y, 0, 1, 0), Around(x, 1, 0, 0)), Around(z, 0, 0, 1));
        private static Quaternion Around(float degrees, float ax, float ay, float az)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }
        private static Quaternion Product(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        // v rotated by q: v + w t + u x t, with u the vector part and t = 2 u x v
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var t = new Vector3(2 * (q.y * v.z - q.z * v.y), 2 * (q.z * v.x - q.x * v.z), 2 * (q.x * v.y - q.y * v.x));
            return v + t * q.w + new Vector3(q.y * t.z - q.z * t.y, q.z * t.x - q.x * t.z, q.x * t.y - q.y * t.x);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color grey => gray;
        public static Color red => new Color(1, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public Vector3 position
        {
            // Here a child's position is just its parent's position plus localPosition, and
            // rotation belongs to this transform alone. Unity also applies the parent's rotation
            // and scale.
            get => destroyed ? throw new MissingReferenceException("Transform") : _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t?.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public IEnumerator<Transform> GetEnumerator() => Children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledTime => time;
        public static double unscaledTimeAsDouble => time;
        /// <summary>
        /// Real time is game time in this stub, so it moves only when World steps, while Unity's
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
        internal static void Reset() { time = 0; frameCount = 0; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public static class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> StackTraces = new Dictionary<LogType, StackTraceLogType>();
        public static bool isPlaying => true;
        /// <summary>
        /// This stub returns a fixed value, while Unity returns the game's own version.
        /// </summary>
        public static string version => "0.0.0";
        public static void SetStackTraceLogType(LogType type, StackTraceLogType st) => StackTraces[type] = st;
        public static StackTraceLogType GetStackTraceLogType(LogType type) =>
            StackTraces.TryGetValue(type, out var st) ? st : StackTraceLogType.ScriptOnly;
    }

    // Every Unity log line goes to BepInEx's Unity log source, as BepInEx hooks it in the game.
    public static class Debug
    {
        private static void Send(object message, LogType type)
        {
            string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : Environment.StackTrace;
            BepInEx.Logging.UnityLogSource.Receive(message?.ToString() ?? "Null", trace, type);
        }
        public static void Log(object message) => Send(message, LogType.Log);
        public static void Log(object message, Object context) => Send(message, LogType.Log);
        public static void LogWarning(object message) => Send(message, LogType.Warning);
        public static void LogWarning(object message, Object context) => Send(message, LogType.Warning);
        public static void LogError(object message) => Send(message, LogType.Error);
        public static void LogError(object message, Object context) => Send(message, LogType.Error);
        public static void LogException(Exception e) => Send(e.GetType().Name + ": " + e.Message, LogType.Exception);
        public static void LogException(Exception e, Object context) => LogException(e);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        /// <summary>
        /// No physics runs in this stub: velocity and angular velocity are stored but never move
        /// the body, and no gravity applies, unlike Unity.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Bounds here ignore the transform's rotation and scale, while Unity's collider bounds are
        /// the world box after both are applied.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size / 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public Vector3 ClosestPoint(Vector3 p) =>
            new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// In this stub any names give all layers and NameToLayer gives 0 for any name, while Unity
        /// gives the named layers' bits and -1 for an unknown name.
        /// </summary>
        public static int GetMask(params string[] names) => ~0;
        public static int NameToLayer(string name) => 0;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // Box colliders only: a ray is stepped along its length, a capsule tested by its segment.
    public static class Physics
    {
        private static IEnumerable<Collider> Colliders() =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled);

        /// <summary>
        /// Several things differ from Unity here. layerMask and the trigger setting are ignored,
        /// and the hit point falls on a 0.05 step. An infinite ray stops at 1000, and a collider
        /// that holds the origin is hit at distance 0. Unity filters by mask and skips colliders
        /// the ray starts inside.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            float length = float.IsInfinity(maxDistance) ? 1000f : maxDistance;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders())
                for (float d = 0; d <= length; d += 0.05f)
                {
                    var p = origin + dir * d;
                    if (c.bounds.Contains(p)) { hits.Add(new RaycastHit { collider = c, point = p, distance = d }); break; }
                }
            return hits.ToArray();
        }

        /// <summary>
        /// layerMask and the trigger setting are ignored here, unlike Unity, and the segment is
        /// tested against each collider's box only at steps of 0.05 along it.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = ~0,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Colliders())
                for (float t = 0; t <= 1.0001f; t += 0.05f)
                {
                    var p = Vector3.Lerp(point0, point1, t);
                    if ((c.bounds.ClosestPoint(p) - p).magnitude <= radius) { found.Add(c); break; }
                }
            return found.ToArray();
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// In this stub Play only sets isPlaying, which never turns false again, while Unity's
        /// source stops playing when its clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub calls no Awake or OnEnable on the new instance, while Unity's CreateInstance
        /// calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Canvas : Behaviour { }
}
