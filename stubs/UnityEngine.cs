// Stand-in for the parts of Unity (UnityEngine, Unity.Collections, UnityEngine.Rendering) that the plugin and
// the example call. Unity can't be had here: there is no engine and no renderer, only objects in memory that
// keep what is set on them and give it back, send Awake and OnApplicationQuit as Unity does, and an AssetBundle
// that reads its assets from a zip archive.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;

        public virtual string name { get; set; }

        public int GetInstanceID() { return id; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// As in Unity, a MonoBehaviour gets its Awake as soon as it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.live.Add(mb);
                mb.Send("Awake");
            }
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// The components of type T on this object and on every object below it.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, as nothing here is ever inactive; in Unity, false leaves
            // out inactive objects.
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children) { Collect(child, found); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unity also takes the transform out of its old parent's children; here it is only added
        /// to the new one, so a second SetParent leaves it listed under both.
        /// </summary>
        public void SetParent(Transform p) { p.children.Add(this); }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// Calls the message method if this class has one, public or not, as Unity does.
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            // Quit here only sends OnApplicationQuit to each MonoBehaviour added so far, in the
            // order they were added, and returns; Unity ends the player.
            foreach (MonoBehaviour mb in MonoBehaviour.live.ToArray()) { mb.Send("OnApplicationQuit"); }
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always a new Shader of that name; Unity gives null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    /// Holds the properties that are set on it; a copy holds the same.
    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures;
        private readonly Dictionary<string, Color> colors;

        public Material(Shader shader)
        {
            this.shader = shader;
            textures = new Dictionary<string, Texture>();
            colors = new Dictionary<string, Color>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Shader shader { get; }

        /// <summary>
        /// Only the textures set so far; Unity lists every texture property of the shader.
        /// </summary>
        public string[] GetTexturePropertyNames() { return textures.Keys.ToArray(); }

        public Texture GetTexture(string name)
        {
            textures.TryGetValue(name, out Texture t);
            return t;
        }

        public void SetTexture(string name, Texture value) { textures[name] = value; }

        public void SetColor(string name, Color value) { colors[name] = value; }

        public Color GetColor(string name)
        {
            colors.TryGetValue(name, out Color c);
            return c;
        }

        /// <summary>
        /// True only for properties set so far; Unity asks the shader whether it has the property.
        /// </summary>
        public bool HasProperty(string name) { return textures.ContainsKey(name) || colors.ContainsKey(name); }
    }

    /// A zip archive whose entries are the assets; image entries load as a Texture2D named after the file.
    public class AssetBundle : Object
    {
        private static readonly string[] imageTypes = { ".png", ".jpg", ".tga" };
        private ZipArchive zip;

        /// Null for a file that is not a bundle, as in Unity.
        public static AssetBundle LoadFromFile(string path)
        {
            FileStream s = File.OpenRead(path);
            try { return new AssetBundle { zip = new ZipArchive(s) }; }
            catch (InvalidDataException) { s.Dispose(); return null; }
        }

        /// Asset paths in lower case, as Unity gives them.
        public string[] GetAllAssetNames()
        {
            return zip.Entries.Where(e => e.Name != "").Select(e => e.FullName.ToLowerInvariant()).ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            ZipArchiveEntry e = zip.Entries.FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (e == null || !imageTypes.Contains(Path.GetExtension(e.Name).ToLowerInvariant()) || !typeof(T).IsAssignableFrom(typeof(Texture2D))) { return null; }
            return (T)(Object)new Texture2D { name = Path.GetFileNameWithoutExtension(e.Name) };
        }
    }

    /// Keeps every attribute it is given and gives it back; readable until UploadMeshData(true).
    public class Mesh : Object
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector4> tangents = new List<Vector4>();
        private readonly List<Color32> colors = new List<Color32>();
        private readonly List<Vector4>[] uvs = new List<Vector4>[8];
        private readonly int[] uvDims = new int[8];
        private readonly List<int[]> indices = new List<int[]> { new int[0] };
        private byte[] bonesPerVertex = new byte[0];
        private BoneWeight1[] boneWeights = new BoneWeight1[0];

        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// Always 0, as no blend shapes are kept; Unity counts the mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public int vertexCount => vertices.Count;

        public int subMeshCount
        {
            get => indices.Count;
            set
            {
                while (indices.Count < value) { indices.Add(new int[0]); }
                indices.RemoveRange(value, indices.Count - value);
            }
        }

        public void SetVertices(List<Vector3> v) { Fill(vertices, v); }
        public void SetNormals(List<Vector3> v) { Fill(normals, v); }
        public void SetTangents(List<Vector4> v) { Fill(tangents, v); }
        public void SetColors(List<Color32> v) { Fill(colors, v); }
        public void GetVertices(List<Vector3> into) { Fill(into, vertices); }
        public void GetNormals(List<Vector3> into) { Fill(into, normals); }
        public void GetTangents(List<Vector4> into) { Fill(into, tangents); }
        public void GetColors(List<Color32> into) { Fill(into, colors); }

        public void SetUVs(int channel, List<Vector2> uv) { SetUVs(channel, uv.Select(u => new Vector4(u.x, u.y, 0, 0)), 2); }
        public void SetUVs(int channel, List<Vector3> uv) { SetUVs(channel, uv.Select(u => new Vector4(u.x, u.y, u.z, 0)), 3); }
        public void SetUVs(int channel, List<Vector4> uv) { SetUVs(channel, uv, 4); }
        public void GetUVs(int channel, List<Vector4> into) { Fill(into, uvs[channel] ?? new List<Vector4>()); }

        private void SetUVs(int channel, IEnumerable<Vector4> uv, int dim)
        {
            uvs[channel] = uv.ToList();
            uvDims[channel] = dim;
        }

        public bool HasVertexAttribute(VertexAttribute a) { return GetVertexAttributeDimension(a) > 0; }

        public int GetVertexAttributeDimension(VertexAttribute a)
        {
            return a == VertexAttribute.Color ? (colors.Count > 0 ? 4 : 0) : uvDims[a - VertexAttribute.TexCoord0];
        }

        /// <summary>
        /// calculateBounds is ignored and bounds stay as set; Unity recomputes them when it is
        /// true.
        /// </summary>
        public void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds) { indices[submesh] = triangles.ToArray(); }
        public int[] GetIndices(int submesh) { return (int[])indices[submesh].Clone(); }
        public uint GetIndexCount(int submesh) { return (uint)indices[submesh].Length; }

        /// As in Unity, one bone count per point.
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            if (bonesPerVertex.Length != vertexCount) { throw new ArgumentException("bonesPerVertex has " + bonesPerVertex.Length + " entries, the mesh " + vertexCount + " points"); }
            this.bonesPerVertex = bonesPerVertex.ToArray();
            boneWeights = weights.ToArray();
        }

        public NativeArray<byte> GetBonesPerVertex() { return new NativeArray<byte>(bonesPerVertex, Allocator.Temp); }
        public NativeArray<BoneWeight1> GetAllBoneWeights() { return new NativeArray<BoneWeight1>(boneWeights, Allocator.Temp); }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes: the getters still give the data afterwards, while Unity
            // refuses to read a mesh that isn't readable.
            if (markNoLongerReadable) { isReadable = false; }
        }

        private static void Fill<T>(List<T> to, List<T> from)
        {
            to.Clear();
            to.AddRange(from);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// A zero vector gives NaN parts here; Unity's normalized gives a zero vector.
        /// </summary>
        public Vector3 normalized => this * (1f / (float)Math.Sqrt(Dot(this, this)));
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector2(Vector4 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    /// Only kept and handed on here.
    public struct Matrix4x4 { }

    /// Only kept and handed on here.
    public struct Bounds { }

    public static class Mathf
    {
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7 }

    public enum IndexFormat { UInt16, UInt32 }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;

        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }

        public int Length => items.Length;

        public T[] ToArray() { return (T[])items.Clone(); }

        public void Dispose() { items = null; }
    }
}
