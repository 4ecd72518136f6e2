// Stand-in for UnityEngine.Mesh and MeshFilter (Unity's triangle mesh and its holder); keeps what is set, not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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
            // Any length is stored here, and the same holds for the tangents, colors and UV
            // setters; Unity logs an error and ignores an array whose size differs from the vertex
            // count.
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

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }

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
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_UVs[channel] = uvs.ToArray();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            // Indices are stored without any range check in this stub, and the triangles setter
            // does the same; Unity logs an error and rejects indices that refer past the last
            // vertex.
            int[] copy = (int[])triangles.Clone();
            if (baseVertex != 0)
            {
                for (int i = 0; i < copy.Length; i++) copy[i] += baseVertex;
            }
            m_SubMeshes[submesh] = copy;
            if (calculateBounds) RecalculateBounds();
            Changed();
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here, and every attribute is emptied either way; in Unity a
        /// true value keeps the vertex attribute layout.
        /// </summary>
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

        public Mesh sharedMesh
        {
            get => m_SharedMesh;
            set
            {
                m_SharedMesh = value;
            }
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
            // Every type other than Sphere, Quad and Plane, including Capsule, gets the Cube mesh
            // here, unlike Unity, which gives Capsule a capsule mesh; the Plane is a single 10 by
            // 10 quad rather than Unity's subdivided grid.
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
            // No UVs are set, so the cube's uv array is empty, unlike Unity's built-in cube, which
            // carries UVs on every face.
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
