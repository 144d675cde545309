// Stand-in for the game engine's core module (UnityEngine): objects, game objects with a component
// hierarchy, vectors, math, time, input and the renderer, material and collider types the plug-in
// touches. No rendering or physics: it keeps the state the code reads and writes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        /// <summary>
        /// This stub destroys at once, while the engine's Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }
        internal virtual void OnDestroyed() { }
        /// <summary>
        /// The engine copies a game object's whole hierarchy with new components; this stub makes a
        /// shallow memberwise copy, so a cloned GameObject shares its component list and transform
        /// with the original.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        internal virtual Object Clone() => (Object)MemberwiseClone();
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public partial class GameObject : Object
    {
        private readonly List<Component> components = new();
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        /// <summary>
        /// This stub only sets the flag; the engine also sends OnEnable or OnDisable to the
        /// behaviours involved.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(new T());
        public Component AddComponent(Type type) => AddComponent((Component)Activator.CreateInstance(type));
        private Component AddComponent(Component component)
        {
            component.owner = this;
            components.Add(component);
            component.Attached();
            return component;
        }
        internal void Detach(Component component) => components.Remove(component);
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public Component GetComponentInParent(Type type) =>
            GetComponent(type) ?? (transform.parent is { } p ? p.gameObject.GetComponentInParent(type) : null);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeInHierarchy ? GetComponents<T>() : Array.Empty<T>())
            .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        public T GetComponentInParent<T>() =>
            GetComponent<T>() is T found && found is not null ? found : transform.parent is { } p ? p.gameObject.GetComponentInParent<T>() : default;
        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            transform.SetParent(null);
            foreach (Component component in components.ToArray()) DestroyImmediate(component);
        }
    }

    public partial class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }
        public string tag => owner.tag;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
        public Component GetComponentInChildren(Type type) => owner.GetComponentsInChildren(type).FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        internal virtual void Attached() { }
        internal override void OnDestroyed() => owner?.Detach(this);
    }

    public partial class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        /// <summary>
        /// Unlike the engine, position and localPosition are separate values here: setting one
        /// leaves the other as it was, and moving a parent doesn't move its children.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
                if ((current = current.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return current;
        }
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Engine messages (Awake, Start, Update) are found by name, as the engine does. The host calls
    /// RunStart once and RunFrame for each frame.
    /// </summary>
    public partial class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> live = new();
        private bool started;
        internal override void Attached()
        {
            live.Add(this);
            // Awake is sent here even on an inactive game object; the engine holds it back until
            // the object first becomes active.
            Send("Awake");
        }
        internal override void OnDestroyed()
        {
            live.Remove(this);
            Send("OnDestroy");
            base.OnDestroyed();
        }
        private void Send(string message) =>
            GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        public static void RunStart()
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
        }
        public static void RunFrame()
        {
            RunStart();
            Time.frameCount++;
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (behaviour.isActiveAndEnabled) behaviour.Send("Update");
        }
    }

    public partial class Material : Object
    {
        /// <summary>
        /// Float properties aren't copied here, so a copy's floats start empty, unlike the engine,
        /// which copies all of the source's properties.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
        }
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public partial class Shader : Object { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }

    public partial class Renderer : Component
    {
        private Material[] shared = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Bounds bounds { get; set; }
        public Material sharedMaterial { get => shared.FirstOrDefault(); set => shared = new[] { value }; }
        public Material[] sharedMaterials { get => shared.ToArray(); set => shared = value.ToArray(); }
        /// <summary>Like the engine, reading material gives this renderer its own copy.</summary>
        public Material material
        {
            get
            {
                if (shared.Length > 0 && shared[0] != null && !owned) { shared[0] = new Material(shared[0]); owned = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; owned = true; }
        }
        /// <summary>
        /// Unlike the engine, where materials gives the renderer its own copy of every material,
        /// this stub returns the shared ones uncopied.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        private bool owned;
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// These bounds ignore rotation and scale, and a MeshCollider's have zero size at the
        /// transform's position; the engine's bounds cover the collider's actual shape.
        /// </summary>
        public Bounds bounds => new(transform.position + center, size);
        internal virtual Vector3 center => Vector3.zero;
        internal virtual Vector3 size => Vector3.zero;
    }

    public partial class BoxCollider : Collider
    {
        public new Vector3 center { get; set; }
        public new Vector3 size { get; set; }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        /// <summary>Like the engine, equality allows a tiny distance.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public partial struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        /// <summary>
        /// This stub compares exactly; the engine counts two rotations as equal when their dot
        /// product is within a small tolerance of 1.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object other) => other is Quaternion q && this == q;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public static partial class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static float Sqrt(float value) => MathF.Sqrt(value);
    }

    /// <summary>The host loop advances frameCount and time.</summary>
    public static partial class Time
    {
        public static int frameCount { get; set; }
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
    }

    /// <summary>Keys held down this frame are set by the host.</summary>
    public static partial class Input
    {
        public static readonly HashSet<KeyCode> pressed = new();
        /// <summary>
        /// GetKeyDown here is true on every frame the key is held, like GetKey; the engine's is
        /// true only on the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; }
    }

    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public partial class Button : MonoBehaviour { }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine
{
    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}
