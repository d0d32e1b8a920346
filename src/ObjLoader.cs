/*
 * Turns an OBJ text file into a single Unity Mesh and a PNG file into a Texture2D, and pairs a
 * texture with a lit material, all built at run time from files on disk. LoadObj reads the file
 * line by line into raw position, UV and normal lists. It then expands each face corner into a
 * mesh vertex, reusing one vertex per distinct index triple, and splits each face into triangles;
 * ParseIndex turns the file's index numbers into list positions for it. LoadObj and LoadPng log
 * and return null when their file is missing, so callers must check the result before passing a
 * texture on. All three kinds of object are flagged to hide and not be saved, so they persist
 * across scene loads until destroyed by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalnoRex
{
    /// <summary>
    /// Loads Wavefront OBJ models and PNG textures from disk without needing a
    /// mesh importer or an asset bundle.
    ///
    /// The parser is intentionally minimal and handles v / vt / vn / f lines
    /// (f with v/vt/vn indices). Faces with more than 3 vertices are fan-
    /// triangulated. Negative and relative indices are handled.
    /// </summary>
    public static class ObjLoader
    {
        /// <summary>
        /// Load an OBJ file and resolve it into a single Mesh. Faces are fan-
        /// triangulated. Vertex/uv/normal tuples are deduplicated via dictionary
        /// so indexed mesh format stays tight.
        /// </summary>
        public static Mesh LoadObj(string path, string meshName)
        {
            // A missing file is logged and returns null instead of throwing, but in a present file
            // a number that does not parse makes float.Parse or int.Parse throw out of this
            // method.
            if (!File.Exists(path))
            {
                Plugin.Log.LogError($"[ObjLoader] Missing OBJ file: {path}");
                return null;
            }

            // The raw lists keep attributes in file order so OBJ indices map straight onto them,
            // while the mesh lists hold one entry per distinct corner.
            List<Vector3> positions = new List<Vector3>(1500);
            List<Vector2> uvs       = new List<Vector2>(1500);
            List<Vector3> normals   = new List<Vector3>(1500);

            List<Vector3> meshPos = new List<Vector3>(2000);
            List<Vector2> meshUv  = new List<Vector2>(2000);
            List<Vector3> meshNrm = new List<Vector3>(2000);
            List<int>     meshIdx = new List<int>(4000);

            // Keys are zero-based (position, uv, normal) indices with -1 for an absent uv or
            // normal, so corner "3/5/2" used by two faces shares one mesh vertex, while "3/6/2"
            // makes a second vertex at the same position with a different UV.
            var faceToIndex = new Dictionary<(int, int, int), int>(2000);
            bool hasUserNormals = false;

            // Invariant culture makes "0.5" parse the same on systems whose decimal separator is a
            // comma.
            var inv = CultureInfo.InvariantCulture;

            foreach (var raw in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string line = raw.Trim();
                // Trimming first lets indented lines match the prefixes below, and lines with
                // other keywords such as o, g or usemtl match no branch and are ignored.
                if (line.Length < 2 || line[0] == '#') continue;

                // The trailing space in each prefix keeps "vt" and "vn" lines out of this branch.
                if (line.StartsWith("v "))
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A fourth component after x y z is ignored, and a line with too few is
                    // skipped, which shifts every later index by one.
                    if (p.Length >= 4)
                    {
                        positions.Add(new Vector3(
                            float.Parse(p[1], inv),
                            float.Parse(p[2], inv),
                            float.Parse(p[3], inv)));
                    }
                }
                else if (line.StartsWith("vt "))
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only u and v are read, so a third texture coordinate is dropped.
                    if (p.Length >= 3)
                    {
                        uvs.Add(new Vector2(
                            float.Parse(p[1], inv),
                            float.Parse(p[2], inv)));
                    }
                }
                else if (line.StartsWith("vn "))
                {
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4)
                    {
                        normals.Add(new Vector3(
                            float.Parse(p[1], inv),
                            float.Parse(p[2], inv),
                            float.Parse(p[3], inv)));
                    }
                }
                else if (line.StartsWith("f "))
                {
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Fewer than three corners cannot form a triangle.
                    if (parts.Length < 4) continue;   // malformed or line fragment

                    int faceVertCount = parts.Length - 1;
                    var faceIdx = new int[faceVertCount];

                    for (int i = 1; i < parts.Length; i++)
                    {
                        // Each corner is v/vt/vn. vt or vn may be empty.
                        var sub = parts[i].Split('/');
                        // Negative indices resolve against the counts read so far, so the vertex
                        // lines a face refers back to must come before it.
                        int v  = ParseIndex(sub[0], positions.Count);
                        // A corner written "7//3" has an empty middle part, so vt stays -1 while
                        // the normal is still parsed.
                        int vt = sub.Length > 1 && sub[1].Length > 0 ? ParseIndex(sub[1], uvs.Count)     : -1;
                        int vn = sub.Length > 2 && sub[2].Length > 0 ? ParseIndex(sub[2], normals.Count) : -1;

                        var key = (v, vt, vn);
                        if (!faceToIndex.TryGetValue(key, out int meshVertIndex))
                        {
                            // The new vertex takes the current count as its index, so the first
                            // distinct corner gets 0, the next 1, and so on.
                            meshVertIndex = meshPos.Count;
                            faceToIndex[key] = meshVertIndex;

                            // Out-of-range indices, including 0, which ParseIndex maps to -1, fall
                            // back to a zero position or UV instead of throwing.
                            meshPos.Add(v  >= 0 && v  < positions.Count ? positions[v]  : Vector3.zero);
                            meshUv .Add(vt >= 0 && vt < uvs.Count       ? uvs[vt]       : Vector2.zero);
                            // One supplied normal anywhere switches the whole mesh to supplied
                            // normals, and corners without one get the up vector.
                            if (vn >= 0 && vn < normals.Count) { meshNrm.Add(normals[vn]); hasUserNormals = true; }
                            else                               { meshNrm.Add(Vector3.up); }
                        }
                        faceIdx[i - 1] = meshVertIndex;
                    }

                    // Fan-triangulate: for an n-gon, emit (0,1,2), (0,2,3), (0,3,4), ...
                    for (int i = 1; i < faceIdx.Length - 1; i++)
                    {
                        // A quad with corners a b c d runs this loop for i = 1 and 2, giving
                        // triangles (a,b,c) and (a,c,d); an n-corner face yields n-2 triangles in
                        // file winding order.
                        meshIdx.Add(faceIdx[0]);
                        meshIdx.Add(faceIdx[i]);
                        meshIdx.Add(faceIdx[i + 1]);
                    }
                }
            }

            Mesh m = new Mesh();
            m.name = meshName;
            // HideAndDontSave keeps the mesh out of the hierarchy and stops scene changes from
            // unloading it, so it must be destroyed explicitly.
            m.hideFlags = HideFlags.HideAndDontSave;
            // Default 16-bit indices are capped at 65,535 vertices.
            if (meshPos.Count > 65535) m.indexFormat = IndexFormat.UInt32;

            // Vertices go in before triangles because SetTriangles checks its indices against the
            // current vertex count.
            m.SetVertices(meshPos);
            m.SetUVs(0, meshUv);
            m.SetTriangles(meshIdx, 0);

            // RecalculateNormals derives normals from the triangles, so it has to run after
            // SetTriangles.
            if (hasUserNormals) m.SetNormals(meshNrm);
            else                m.RecalculateNormals();

            m.RecalculateBounds();

            // meshIdx.Count / 3 is the triangle count because every face adds indices in groups of
            // three.
            Plugin.Log.LogInfo($"[ObjLoader] Loaded '{meshName}': {meshPos.Count} verts, {meshIdx.Count / 3} tris, bounds={m.bounds.size}");
            return m;
        }

        private static int ParseIndex(string s, int count)
        {
            // Examples: "1" gives 0; with 10 positions read, "-1" gives 9, the latest one; "0"
            // gives -1, which the caller treats as absent.
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            // OBJ indices are 1-based; negative are relative from the end.
            if (i < 0) return count + i;
            return i - 1;
        }

        /// <summary>Load a PNG byte-buffer into a Texture2D. No texture loader needed for plain PNG.</summary>
        public static Texture2D LoadPng(string path, string texName)
        {
            if (!File.Exists(path))
            {
                Plugin.Log.LogError($"[ObjLoader] Missing PNG file: {path}");
                return null;
            }

            byte[] bytes = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder that LoadImage replaces with the PNG's own size, and
            // markNonReadable false below keeps a CPU copy so the pixels stay readable.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
            tex.name = texName;
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Clamp keeps UVs at the edges from sampling the opposite side of the image.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            if (!tex.LoadImage(bytes, markNonReadable: false))
            {
                Plugin.Log.LogError($"[ObjLoader] ImageConversion.LoadImage failed for: {path}");
                // The empty texture is destroyed because its hide flags would otherwise leave it
                // alive after a failed load.
                UnityEngine.Object.Destroy(tex);
                return null;
            }

            Plugin.Log.LogInfo($"[ObjLoader] Loaded texture '{texName}': {tex.width}x{tex.height}");
            return tex;
        }

        /// <summary>
        /// Build a material using Unity's Standard shader, falling back to
        /// Legacy Diffuse or Sprites/Default when it is not available.
        /// </summary>
        public static Material CreateTexturedMaterial(Texture2D tex, string matName, float smoothness = 0.25f)
        {
            // Try the Standard shader first.
            var shader = Shader.Find("Standard");
            // Each lookup runs only if the one before returned null.
            if (shader == null) shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) shader = Shader.Find("Sprites/Default");

            Plugin.Log.LogInfo($"[ObjLoader] Creating material '{matName}' with shader '{(shader != null ? shader.name : "NULL")}'");

            Material m = new Material(shader);
            m.name = matName;
            m.hideFlags = HideFlags.HideAndDontSave;
            m.mainTexture = tex;
            // A white tint leaves the texture's colours unchanged.
            m.color = Color.white;

            // HasProperty guards these calls because the fallback shaders lack these properties;
            // metallic is forced to 0 and smoothness defaults to 0.25.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", 0f);

            return m;
        }
    }
}
