/*
 * Stand-in for the Unity engine (UnityEngine), which hosts the game and the plug-in. It holds only
 * what the plug-in and its tests call: game objects with their components and transforms, where
 * AddComponent and Instantiate call Awake as Unity does, and the meshes, materials, textures and
 * sprites as plain data. Nothing is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Only a null reference is false in this stub, unlike Unity, where a destroyed object also
        /// tests false.
        /// </summary>
        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null); }

        /// <summary>
        /// A game object is copied with its children and components, and Awake is called on each
        /// copied component; any other object is copied field by field.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // A component passed here is copied alone and keeps its old gameObject in this stub,
            // unlike Unity, which copies the component's whole game object and returns the
            // matching component on the copy.
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            if (copy is GameObject clone)
                foreach (var component in clone.GetComponentsInChildren<Component>(true)) component.Wake();
            return copy;
        }

        internal virtual Object Copy() { return (Object)MemberwiseClone(); }
    }

    public sealed class GameObject : Object
    {
        private List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Scene scene { get; set; }
        public Transform transform { get { return (Transform)components[0]; } }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            component.Wake();
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = components.OfType<T>().ToList();
            foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal override Object Copy()
        {
            var copy = (GameObject)base.Copy();
            copy.components = new List<Component>();
            foreach (var component in components)
            {
                // References between copied components, such as a SkinnedMeshRenderer's bones and
                // rootBone, still point at the original's objects in this stub, unlike Unity,
                // which points references inside the copied hierarchy at the copies.
                var part = (Component)component.Copy();
                part.gameObject = copy;
                copy.components.Add(part);
            }
            foreach (Transform child in transform) ((GameObject)child.gameObject.Copy()).transform.parent = copy.transform;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        /// <summary>
        /// Calls the nearest Awake of the component's class or its base classes, private or not.
        /// </summary>
        internal void Wake()
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                awake.Invoke(this, null);
                return;
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component, IEnumerable
    {
        private List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform) parentTransform.children.Remove(this);
                parentTransform = value;
                if (value) value.children.Add(this);
            }
        }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        internal override Object Copy()
        {
            var copy = (Transform)base.Copy();
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } }
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public SkinQuality quality;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public bool allowOcclusionWhenDynamic = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        private int[][] triangles = { new int[0] };
        /// <summary>
        /// These are plain fields that hand out their own arrays in this stub, unlike Unity, whose
        /// vertices, normals, uv, bindposes and boneWeights properties return and take copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public BoneWeight[] boneWeights;
        public Bounds bounds;
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// gives false.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return vertices.Length; } }

        public int subMeshCount
        {
            get { return triangles.Length; }
            set
            {
                var old = triangles.Length;
                Array.Resize(ref triangles, value);
                for (var i = old; i < value; i++) triangles[i] = new int[0];
            }
        }

        public uint GetIndexCount(int submesh) { return (uint)triangles[submesh].Length; }
        public int[] GetTriangles(int submesh) { return (int[])triangles[submesh].Clone(); }

        public void SetTriangles(int[] indices, int submesh, bool calculateBounds)
        {
            // Indices are not checked against vertexCount in this stub, unlike Unity, which
            // reports an error and does not set the triangles when an index is out of range.
            triangles[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds) { SetTriangles(indices.ToArray(), submesh, calculateBounds); }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var vertex in vertices) bounds.Encapsulate(vertex);
        }

        /// <summary>Tangents only feed the renderer, which this stand-in does not have.</summary>
        public void RecalculateTangents() { }

        internal override Object Copy()
        {
            var copy = (Mesh)base.Copy();
            copy.triangles = (int[][])triangles.Clone();
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }

        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, which returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>
    /// A material holds the properties that were set on it or on the material it copies, so
    /// HasProperty tells which slots its shader would have.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>
        /// The shader is ignored, so a new material has no properties and HasProperty is false for
        /// every name, unlike Unity, where the shader's properties exist from the start.
        /// </summary>
        public Material(Shader shader) { }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(int id) { return properties.ContainsKey(id); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public void SetTexture(int id, Texture2D value) { properties[id] = value; }
        public void SetTexture(string name, Texture2D value) { SetTexture(Shader.PropertyToID(name), value); }
        public Texture2D GetTexture(string name) { return properties.TryGetValue(Shader.PropertyToID(name), out var value) ? value as Texture2D : null; }
        public void SetFloat(string name, float value) { properties[Shader.PropertyToID(name)] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D blackTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" };
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int anisoLevel { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG data and gives the texture the image's size; data that cannot be
        /// decoded leaves the texture as it was and returns false.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            // Only the size is kept and markNonReadable is ignored in this stub, unlike Unity,
            // which also stores the decoded pixels.
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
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
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
    }

    /// <summary>The rows that MultiplyPoint3x4 uses; the last row is taken as 0, 0, 0, 1.</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point);
            center = (low + high) * .5f;
            extents = (high - low) * .5f;
        }

        public void Expand(float amount) { extents += new Vector3(amount, amount, amount) * .5f; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2;
        public float weight0, weight1, weight2;
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }
}
