// Plain stand-in for the engine (UnityEngine): objects with components in a transform tree, the
// maths types, the frame clock, the keyboard, coroutines and the few rendering types Skald makes.
// Nothing is drawn; the host advances the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum CursorLockMode { None, Locked }
    public enum TextAnchor { MiddleLeft }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    public enum KeyCode { None, Tab, Escape, M, F10 }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        internal bool Destroyed;

        protected Object()
        {
            lock (Live) Live.Add(this);
        }

        /// <summary>
        /// Unity defers destruction until the end of the frame. This stub marks the object
        /// destroyed at once, so it compares equal to null right after the call. A GameObject is
        /// also detached, and its components and children are destroyed straight away.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.Destroyed = true;
            lock (Live) Live.Remove(obj);
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var c in go.Components.ToList()) Destroy(c);
                foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
            }
        }

        internal static List<T> All<T>() where T : Object
        {
            lock (Live) return Live.OfType<T>().ToList();
        }

        // A destroyed object compares equal to null, as the engine's do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("GameObject") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity would also send OnEnable or OnDisable to the object's
        /// components.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public Component AddComponent(Type type)
        {
            // Unity calls Awake on a component when it is added to an active object. This stub
            // only constructs the component, so no Awake, OnEnable or Start runs.
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            foreach (var required in type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                if (GetComponent(required.Type) == null) AddComponent(required.Type);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => !((Object)(object)c).Destroyed);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.Children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        /// <summary>
        /// Unity's version without arguments skips inactive objects, while this one collects from
        /// every descendant, active or not.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>(Components.OfType<T>());
            foreach (var child in transform.Children) list.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return list.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type Type { get; }
        public RequireComponent(Type type) { Type = type; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal virtual void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 lossyScale => Vector3.one;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored, and position is kept as stored, since no local position
        /// is held.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Unity centres rect on the pivot and sizes it from the anchors. This stub always starts
        /// at (0, 0) and uses sizeDelta alone.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);

        /// <summary>No layout runs here: the corners are this rectangle's own size around its position.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            var p = position;
            fourCorners[0] = new Vector3(p.x, p.y - sizeDelta.y, 0);
            fourCorners[1] = new Vector3(p.x, p.y, 0);
            fourCorners[2] = new Vector3(p.x + sizeDelta.x, p.y, 0);
            fourCorners[3] = new Vector3(p.x + sizeDelta.x, p.y - sizeDelta.y, 0);
        }
    }

    /// <summary>A routine stepped once a frame by Time.Advance, waiting out its WaitForSeconds.</summary>
    public sealed class Coroutine
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly IEnumerator _routine;
        private float _wait;

        private Coroutine(IEnumerator routine) { _routine = routine; }

        /// <summary>
        /// The owner is ignored, so unlike in Unity, destroying or deactivating it does not stop
        /// the routine. As in Unity, the routine runs at once up to its first yield.
        /// </summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(routine);
            if (c.Step(0f)) Running.Add(c);
            return c;
        }

        internal void Stop() => Running.Remove(this);

        private bool Step(float dt)
        {
            _wait -= dt;
            if (_wait > 0f) return true;
            if (!_routine.MoveNext()) return false;
            _wait = _routine.Current is WaitForSeconds w ? w.Seconds : 0f;
            return true;
        }

        internal static void StepAll(float dt)
        {
            foreach (var c in Running.ToList())
                if (!c.Step(dt)) Running.Remove(c);
        }
    }

    public sealed class WaitForSeconds
    {
        public float Seconds { get; }
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>The frame clock. The host calls Advance once a frame.</summary>
    public static class Time
    {
        public static float deltaTime { get; private set; }
        /// <summary>
        /// There is no timeScale here, so unscaled time and real time both follow the host's
        /// Advance calls.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static float realtimeSinceStartup => time;

        public static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            Coroutine.StepAll(dt);
        }
    }

    /// <summary>The keyboard: keys the host presses count as down for the next frame only.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Keys are not tracked while held, so GetKey is true only in the frame after Press, like
        /// GetKeyDown.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);

        public static void Press(KeyCode key) => Down.Add(key);
        public static void EndFrame() => Down.Clear();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    // Nothing is drawn here, so a texture keeps its size but not its pixels.
    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is ignored in this stub.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasRenderer : Component
    {
        public float Alpha { get; private set; } = 1f;
        public void SetAlpha(float alpha) => Alpha = alpha;
    }
}
