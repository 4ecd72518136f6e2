// Stand-in for UnityEngine.Mesh and MeshFilter (Unity's triangle mesh and its holder); keeps what is set, not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color32[] m_Colors = Array.Empty<Color32>();
        private Vector2[][] m_UVs = new Vector2[8][];
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds m_Bounds;
        private int m_Version;
        private StandInTriangleTree m_Tree;
        private int m_TreeVersion = -1;

        public Mesh()
        {
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        private void Changed() => m_Version++;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                RecalculateBounds();
                Changed();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone();
        }

        public Color32[] colors32
        {
            get => (Color32[])m_Colors.Clone();
            set => m_Colors = value == null ? Array.Empty<Color32>() : (Color32[])value.Clone();
        }

        public Color[] colors
        {
            get => Array.ConvertAll(m_Colors, c => (Color)c);
            set => m_Colors = value == null ? Array.Empty<Color32>() : Array.ConvertAll(value, c => (Color32)c);
        }

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV(2); set => SetUV(2, value); }
        public Vector2[] uv4 { get => GetUV(3); set => SetUV(3, value); }

        private Vector2[] GetUV(int channel) => (Vector2[])m_UVs[channel].Clone();
        private void SetUV(int channel, Vector2[] value) => m_UVs[channel] = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone();

        // All sub-meshes' triangles, one after another.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { value == null ? Array.Empty<int>() : (int[])value.Clone() };
                RecalculateBounds();
                Changed();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                Changed();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ConvertAll(c => (Color32)c).ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => m_UVs[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs);

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(m_Vertices);
        }

        public void GetNormals(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(m_Normals);
        }

        public void GetUVs(int channel, List<Vector2> result)
        {
            result.Clear();
            result.AddRange(m_UVs[channel]);
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            int[] copy = (int[])triangles.Clone();
            if (baseVertex != 0)
            {
                for (int i = 0; i < copy.Length; i++) copy[i] += baseVertex;
            }
            m_SubMeshes[submesh] = copy;
            if (calculateBounds) RecalculateBounds();
            Changed();
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetTriangles(indices.ToArray(), submesh);

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(m_SubMeshes[submesh]);
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color32>();
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = Array.Empty<int>();
            m_Bounds = default;
            Changed();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = m_Vertices[sub[i]], b = m_Vertices[sub[i + 1]], c = m_Vertices[sub[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[sub[i]] += face;
                    n[sub[i + 1]] += face;
                    n[sub[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Tangents from the first UV channel, made orthogonal to the normals.
        public void RecalculateTangents()
        {
            Vector2[] uv0 = m_UVs[0];
            var t = new Vector3[m_Vertices.Length];
            if (uv0.Length == m_Vertices.Length)
            {
                foreach (int[] sub in m_SubMeshes)
                {
                    for (int i = 0; i + 2 < sub.Length; i += 3)
                    {
                        int i0 = sub[i], i1 = sub[i + 1], i2 = sub[i + 2];
                        Vector3 e1 = m_Vertices[i1] - m_Vertices[i0], e2 = m_Vertices[i2] - m_Vertices[i0];
                        Vector2 d1 = uv0[i1] - uv0[i0], d2 = uv0[i2] - uv0[i0];
                        float r = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(r) < 1e-12f) continue;
                        Vector3 dir = (e1 * d2.y - e2 * d1.y) / r;
                        t[i0] += dir;
                        t[i1] += dir;
                        t[i2] += dir;
                    }
                }
            }
            var result = new Vector4[m_Vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 tangent = (t[i] - n * Vector3.Dot(n, t[i])).normalized;
                if (tangent.sqrMagnitude == 0f) tangent = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                result[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
            }
            m_Tangents = result;
        }

        // Nothing to upload without a GPU.
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }

        internal StandInTriangleTree StandInTriangleTree()
        {
            if (m_Tree == null || m_TreeVersion != m_Version)
            {
                m_Tree = new StandInTriangleTree(m_Vertices, triangles);
                m_TreeVersion = m_Version;
            }
            return m_Tree;
        }

        internal override Object StandInCloneAsset()
        {
            var copy = (Mesh)base.StandInCloneAsset();
            copy.m_UVs = (Vector2[][])m_UVs.Clone();
            copy.m_SubMeshes = new List<int[]>(m_SubMeshes);
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_SharedMesh;
        private bool m_OwnsInstance;

        public Mesh sharedMesh
        {
            get => m_SharedMesh;
            set
            {
                m_SharedMesh = value;
                m_OwnsInstance = false;
            }
        }

        // As in Unity, reading mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!m_OwnsInstance && m_SharedMesh != null)
                {
                    Mesh copy = Object.Instantiate(m_SharedMesh);
                    copy.name = m_SharedMesh.name + " Instance";
                    m_SharedMesh = copy;
                    m_OwnsInstance = true;
                }
                return m_SharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    // Meshes and the default material of GameObject.CreatePrimitive.
    internal static class StandInPrimitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_Default;

        internal static Material DefaultMaterial => s_Default ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        internal static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            m = type == PrimitiveType.Sphere ? Sphere() : type == PrimitiveType.Quad || type == PrimitiveType.Plane ? Quad(type == PrimitiveType.Plane ? 10f : 1f, type == PrimitiveType.Plane) : Cube();
            m.name = type.ToString();
            s_Meshes[type] = m;
            return m;
        }

        private static Mesh Sphere()
        {
            const int rings = 16, segments = 24;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float phi = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)) * 0.5f);
                    uv.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            var m = new Mesh();
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            return m;
        }

        private static Mesh Cube()
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3[] normals = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 a = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 b = Vector3.Cross(n, a);
                int start = v.Count;
                v.Add((n - a - b) * 0.5f);
                v.Add((n + a - b) * 0.5f);
                v.Add((n + a + b) * 0.5f);
                v.Add((n - a + b) * 0.5f);
                t.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var m = new Mesh();
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            return m;
        }

        private static Mesh Quad(float size, bool horizontal)
        {
            float h = size * 0.5f;
            var m = new Mesh();
            m.vertices = horizontal
                ? new[] { new Vector3(-h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h), new Vector3(h, 0f, -h) }
                : new[] { new Vector3(-h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f), new Vector3(h, -h, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateNormals();
            return m;
        }
    }
}
