// Stand-in for the Unity engine (UnityEngine): a plain object/component model with only the members
// the plug-in calls. No rendering, physics or asset loading: enough for the plug-in's code to run.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        // As in the engine, a destroyed object equals null, and destroying a GameObject destroys its components.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => (other == null || other is Object) && this == other as Object;
        public override int GetHashCode() => instanceId;
        /// <summary>
        /// Unity waits until the end of the frame to destroy an object, and it also destroys child
        /// GameObjects. This stub marks the object at once and, for a GameObject, marks only its
        /// own components.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (ReferenceEquals(o, null)) return;
            o.destroyed = true;
            if (o is GameObject go) foreach (var c in go.components) c.destroyed = true;
        }
        public override string ToString() => name;
        private static int nextId;
        private readonly int instanceId = ++nextId;
        public int GetInstanceID() => instanceId;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject() : this("GameObject") { }
        public GameObject(string name) { this.name = name; var t = new Transform(); Attach(t); }
        /// <summary>
        /// Always true, and there is no SetActive, so every object counts as active here, unlike in
        /// Unity.
        /// </summary>
        public bool activeSelf { get; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T(); Attach(c);
            // Only Awake is called; Unity also calls OnEnable at once and calls Start before the
            // object's first update.
            typeof(T).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
        public T GetComponent<T>() where T : class => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.Where(c => c).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> found) where T : class
        {
            if (!inactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children) Collect(child, inactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Transform parent => parentTransform;
        public void SetParent(Transform p) { parentTransform?.children.Remove(this); parentTransform = p; p?.children.Add(this); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 zero => new Vector3();
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public float sqrMagnitude => x * x + y * y + z * z;
    }
    /// <summary>
    /// This returns the default struct, where Unity returns a rotation that faces forward.
    /// </summary>
    public struct Quaternion { public static Quaternion LookRotation(Vector3 forward) => new Quaternion(); }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; } }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; } }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    /// <summary>Game clock; the host (tests, example) advances it.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float fixedTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public class Texture : Object { public int width { get; internal set; } public int height { get; internal set; } public TextureWrapMode wrapMode { get; set; } }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header; anything that is not a PNG fails, as in the engine.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity also decodes JPG data and fills in the pixels; this stub accepts only PNG and
            // copies nothing but the width and height from the header.
            if (data == null || data.Length < 24 || !sig.SequenceEqual(data.Take(8))) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => new Sprite { texture = tex, rect = rect };
    }

    public class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var a) ? a as T : null;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public Shader shader { get; set; }
        public bool HasProperty(int id) => textures.ContainsKey(id);
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        public void SetTexture(int id, Texture t) => textures[id] = t;
    }

    public class Mesh : Object { public object[] bindposes { get; set; } = new object[0]; }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
    }
    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T> { internal T result; public T WaitForCompletion() => result; }

    /// <summary>Asset keys the host registered; an unknown key gives null.</summary>
    public static class Addressables
    {
        public static readonly Dictionary<string, object> Assets = new Dictionary<string, object>();
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T> { result = Assets.TryGetValue(key as string ?? "", out var a) && a is T t ? t : default };
    }
}
