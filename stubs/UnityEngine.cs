// Stand-in for the Unity engine, so the plug-in runs outside the game: only the members that the plug-in,
// the example and the other stand-ins call. It renders nothing; the maths hands on to System.Numerics, and
// Time.Step is the frame step that the host calls.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        bool dead;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o is not null && !o.dead;
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void Destroy(Object o)
        {
            // The object is destroyed at once; Unity defers Destroy to the end of the frame, and
            // only DestroyImmediate acts at once.
            if (!o) return;
            if (o is GameObject g) { foreach (Transform t in g.transform.Cast<Transform>().ToArray()) Destroy(t.gameObject); g.transform.SetParent(null, false); foreach (var c in g.components.ToArray()) Destroy(c); }
            if (o is Component k) { k.gameObject.components.Remove(k); k.Send("OnDestroy"); }
            o.dead = true;
        }
        /// <summary>
        /// Copies a GameObject with its children and components, or any other object alone. Fields holding
        /// [Serializable] classes, lists and arrays are copied deep; engine objects outside the copy are shared.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var inside = new HashSet<object>(ReferenceEqualityComparer.Instance) { original };
            if (original is GameObject g) foreach (var t in g.GetComponentsInChildren<Transform>(true)) inside.UnionWith(t.gameObject.components.Append<object>(t.gameObject));
            // The copy keeps the original's name and none of its Awake methods run, whereas Unity
            // appends "(Clone)" to the name and runs Awake on the copy's components.
            var copy = (T)Copy(original, inside, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            if (copy is GameObject root) root.transform.parent = null;
            return copy;
        }
        static object Copy(object v, HashSet<object> inside, Dictionary<object, object> done)
        {
            var t = v?.GetType();
            if (v == null || t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Object && !inside.Contains(v) || !(t.IsArray || t.IsValueType || t.IsSerializable || v is Object)) return v;
            if (done.TryGetValue(v, out var copy)) return copy;
            copy = t.IsArray ? ((Array)v).Clone() : t.IsValueType ? v : RuntimeHelpers.GetUninitializedObject(t);
            if (!t.IsValueType) done[v] = copy;
            if (copy is Array a) { if (!t.GetElementType().IsPrimitive) for (int i = 0; i < a.Length; i++) a.SetValue(Copy(a.GetValue(i), inside, done), i); }
            else for (var x = t; x != null; x = x.BaseType) foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(copy, Copy(f.GetValue(v), inside, done));
            if (copy is Component k) Component.live.Add(k);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf = true;
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; components.Add(transform); }
        /// <summary>
        /// Only the flag is set; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        internal bool Live => this && activeSelf && (transform.parent == null || transform.parent.gameObject.Live);
        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); Component.live.Add(c); c.Send("Awake"); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => !includeInactive && !activeSelf ? new T[0] : components.OfType<T>().Concat(transform.Cast<Transform>().SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        static Mesh cube;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity's cube has 24 vertices with a flat normal per face and a default material;
            // this one has 8 shared corners, averaged normals and no material.
            if (cube == null)
            {
                cube = new Mesh { name = type.ToString(), vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f)).ToArray() };
                cube.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
                cube.RecalculateNormals(); cube.RecalculateBounds();
            }
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = cube; go.AddComponent<MeshRenderer>(); go.AddComponent<BoxCollider>().size = Vector3.one;
            return go;
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new();
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// Inactive objects are not skipped here, whereas Unity skips them by default.
        /// </summary>
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) if (t.GetComponent<T>() is T c) return c; return default; }
        internal void Send(string message)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
                if (t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is MethodInfo m) { m.Invoke(this, null); return; }
        }
    }
    public class MonoBehaviour : Component { }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent;
        readonly List<Transform> children = new();
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public IEnumerator GetEnumerator() => children.GetEnumerator();
        /// <summary>
        /// worldPositionStays is ignored and local values are kept, which Unity does only when the
        /// argument is false.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
        internal N.Matrix4x4 World => N.Matrix4x4.CreateScale(localScale) * N.Matrix4x4.CreateFromQuaternion(localRotation.q) * N.Matrix4x4.CreateTranslation(localPosition) * (parent?.World ?? N.Matrix4x4.Identity);
        public Vector3 position => World.Translation;
        public Vector3 InverseTransformPoint(Vector3 p) { N.Matrix4x4.Invert(World, out var i); return N.Vector3.Transform(p, i); }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        bool own;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>The renderer's own copy of its material, made on first use.</summary>
        public Material material { get { if (!own) { own = true; sharedMaterial = new Material(sharedMaterial); } return sharedMaterial; } }
        /// <summary>The mesh's bounds in world space.</summary>
        public Bounds bounds
        {
            get
            {
                var b = (this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>().sharedMesh).bounds; var w = transform.World;
                return Bounds.Around(Enumerable.Range(0, 8).Select(i => N.Vector3.Transform((N.Vector3)b.center + (N.Vector3)b.size * new N.Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f), w)));
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        /// <summary>Nothing is skinned here, so the baked mesh is the current shared mesh.</summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); mesh.normals = (Vector3[])sharedMesh.normals?.Clone(); }
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; } }
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public float size;
        public void SetLODs(LOD[] value) => lods = value;
        public LOD[] GetLODs() => lods;
        public void RecalculateBounds() { var b = Bounds.Around(lods.SelectMany(l => l.renderers).SelectMany(r => new N.Vector3[] { r.bounds.Min, r.bounds.Max })); size = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z)); }
    }
    public class Collider : Component { }
    public class BoxCollider : Collider { public Vector3 center, size; }
    public class Rigidbody : Component { public float mass = 1; public bool useGravity = true, isKinematic; public CollisionDetectionMode collisionDetectionMode; }

    public class Mesh : Object
    {
        /// <summary>
        /// vertices is a plain field, so writing into the array changes the mesh, whereas Unity's
        /// getter returns a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        int[][] triangles = new int[1][];
        public int subMeshCount { get => triangles.Length; set => Array.Resize(ref triangles, value); }
        public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();
        /// <summary>
        /// Unity rejects indices beyond the vertex count and recomputes bounds when triangles are
        /// assigned; neither happens here.
        /// </summary>
        public void SetTriangles(int[] value, int submesh) => triangles[submesh] = (int[])value.Clone();
        public void SetTriangles(List<int> value, int submesh) => triangles[submesh] = value.ToArray();
        public void SetVertices(List<Vector3> value) => vertices = value.ToArray();
        public void SetUVs(int channel, List<Vector2> value) => uv = value.ToArray();
        /// <summary>
        /// Aggregate throws for a mesh with no vertices, where Unity gives empty bounds.
        /// </summary>
        public void RecalculateBounds() => bounds = Bounds.Around(vertices.Select(v => (N.Vector3)v));
        public void RecalculateNormals()
        {
            var sum = new N.Vector3[vertices.Length];
            foreach (var t in triangles) for (int i = 0; i < t.Length; i += 3)
            {
                var n = N.Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
            }
            normals = sum.Select(n => (Vector3)N.Vector3.Normalize(n)).ToArray();
        }
    }

    public class Shader : Object
    {
        internal readonly string[] properties;
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
    }
    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        readonly Dictionary<string, object> values = new();
        internal readonly HashSet<string> keywords = new();
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { shader = source.shader; name = source.name; mainTexture = source.mainTexture; mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset; values = new(source.values); keywords = new(source.keywords); }
        /// <summary>A property exists where the shader declares it.</summary>
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.GetValueOrDefault(property) as Texture;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
    public class Texture : Object { public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode; }
    /// <summary>
    /// The format, mip chain and linear flag are dropped; only the size is kept.
    /// </summary>
    public class Texture2D : Texture { public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { this.width = width; this.height = height; } }
    public static class ImageConversion
    {
        static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>Takes a PNG's size from its header; false for data that is no PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Unity's LoadImage also accepts JPG and decodes the pixels; this one reads only a PNG
            // header's width and height and keeps no pixels.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)); texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        /// <summary>
        /// pivot and pixelsPerUnit are dropped here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } public static Vector2 zero => default; public static Vector2 one => new(1, 1); }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public Vector3 normalized => N.Vector3.Normalize(this);
        public static Vector3 Cross(Vector3 a, Vector3 b) => N.Vector3.Cross(a, b);
        public static Vector3 Max(Vector3 a, Vector3 b) => N.Vector3.Max(a, b);
        public static Vector3 operator +(Vector3 a, Vector3 b) => (N.Vector3)a + (N.Vector3)b;
        public static Vector3 operator -(Vector3 a, Vector3 b) => (N.Vector3)a - (N.Vector3)b;
        public static Vector3 operator -(Vector3 a) => -(N.Vector3)a;
        public static Vector3 operator *(Vector3 a, float d) => (N.Vector3)a * d;
        public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
        /// <summary>
        /// Unity prints a fixed number of decimals, whereas this drops trailing zeros and keeps up
        /// to three.
        /// </summary>
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }
    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z); }
    public struct Quaternion
    {
        internal N.Quaternion q;
        public static Quaternion identity => new() { q = N.Quaternion.Identity };
        public static Quaternion Euler(float x, float y, float z) => new() { q = N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180, x * MathF.PI / 180, z * MathF.PI / 180) };
    }
    /// <summary>Indexed [row, column] for column vectors; held transposed for System.Numerics' row vectors.</summary>
    public struct Matrix4x4
    {
        N.Matrix4x4 m;
        public float this[int row, int column] { get => m[column, row]; set => m[column, row] = value; }
        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(m, out var i); return new() { m = i }; } }
        public Quaternion rotation { get { N.Matrix4x4.Decompose(m, out _, out var r, out _); return new() { q = r }; } }
        public Vector3 lossyScale { get { N.Matrix4x4.Decompose(m, out var s, out _, out _); return s; } }
        public Vector4 GetColumn(int column) => new(this[0, column], this[1, column], this[2, column], this[3, column]);
    }
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        internal Vector3 Min => (N.Vector3)center - (N.Vector3)size / 2;
        internal Vector3 Max => (N.Vector3)center + (N.Vector3)size / 2;
        public void Encapsulate(Bounds b) => this = Around(new N.Vector3[] { Min, Max, b.Min, b.Max });
        internal static Bounds Around(IEnumerable<N.Vector3> points) { N.Vector3 lo = points.Aggregate(N.Vector3.Min), hi = points.Aggregate(N.Vector3.Max); return new((lo + hi) / 2, hi - lo); }
    }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; } public static Color white => new(1, 1, 1, 1); }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min exceeds max; Unity's Mathf.Clamp returns a value instead.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }
    public static class Time
    {
        public static float time;
        /// <summary>One frame: advances the clock and runs LateUpdate on every live component that has one, in execution order.</summary>
        public static void Step(float seconds)
        {
            time += seconds;
            Component.live.RemoveAll(c => !c);
            foreach (var c in Component.live.OrderBy(c => c.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray()) if (c.gameObject.Live) c.Send("LateUpdate");
        }
    }
    /// <summary>
    /// This always reports Vulkan, whereas Unity reports the device actually in use.
    /// </summary>
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan; }
    public class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) => this.order = order; }
    public enum PrimitiveType { Cube }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CollisionDetectionMode { Discrete, Continuous }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum IndexFormat { UInt32 }
}
