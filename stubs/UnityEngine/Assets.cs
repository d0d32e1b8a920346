// Stand-in for the Unity engine's run-time assets: meshes, shaders, materials and textures. They
// keep their data; nothing is drawn. PNG and other images decode through the StbImageSharp package.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public Vector3[] vertices => (Vector3[])_vertices.Clone();
        public Vector3[] normals => (Vector3[])_normals.Clone();
        public Vector2[] uv => (Vector2[])_uv.Clone();
        public int[] triangles => (int[])_triangles.Clone();

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uv = uvs.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (inTriangles.Any(i => i < 0 || i >= _vertices.Length))
                throw new ArgumentException("Mesh.SetTriangles: an index is out of the vertex range.");
            _triangles = inTriangles.ToArray();
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            _normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var min = new Vector3(_vertices.Min(v => v.x), _vertices.Min(v => v.y), _vertices.Min(v => v.z));
            var max = new Vector3(_vertices.Max(v => v.x), _vertices.Max(v => v.y), _vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };
        internal string[] properties;

        public static Shader Find(string name)
            => Known.TryGetValue(name, out var props) ? new Shader { name = name, properties = props } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) { if (HasProperty(name)) _floats[name] = value; }
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes the image and takes its size; false, with the texture unchanged, where it doesn't decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = image.Width;
            tex.height = image.Height;
            tex.pixels = image.Data;
            return true;
        }
    }
}
