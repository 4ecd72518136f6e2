using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Clips a mesh to the vertical prism x0 &lt;= x &lt;= x1, z0 &lt;= z &lt;= z1. Each triangle
    /// is clipped against the four planes in turn and the remaining polygon is fanned back into
    /// triangles. A cut vertex is keyed by its edge and plane, so triangles that share an edge
    /// share the cut vertex too; its normal is the renormalized interpolation of the edge's ends.
    /// </summary>
    public static class MeshRectClipper
    {
        /// <summary>
        /// dst is cleared first and must differ from src. It receives only the vertices its
        /// triangles use, in first-use order; unusable slivers left by a cut are dropped.
        /// </summary>
        public static void Clip(MeshData src, float x0, float x1, float z0, float z1,
            Scratch scratch, MeshData dst)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (scratch == null) throw new ArgumentNullException(nameof(scratch));
            if (dst == null) throw new ArgumentNullException(nameof(dst));
            if (ReferenceEquals(src, dst))
                throw new ArgumentException("source and result must differ", nameof(dst));

            dst.Clear();
            int count = src.Vertices.Count;
            if (scratch.Remap.Length < count) scratch.Remap = new int[count];
            for (int i = 0; i < count; i++) scratch.Remap[i] = -1;
            scratch.Cuts.Clear();
            scratch.CutPositions.Clear();
            scratch.CutNormals.Clear();
            scratch.CutRemap.Clear();

            List<int> polygon = scratch.PolygonA;
            List<int> next = scratch.PolygonB;
            for (int t = 0; t + 2 < src.Triangles.Count; t += 3)
            {
                polygon.Clear();
                polygon.Add(src.Triangles[t]);
                polygon.Add(src.Triangles[t + 1]);
                polygon.Add(src.Triangles[t + 2]);
                // Plane p keeps the side where Distance(p, v) >= 0.
                for (int plane = 0; plane < 4 && polygon.Count >= 3; plane++)
                {
                    float bound = plane == 0 ? x0 : plane == 1 ? x1 : plane == 2 ? z0 : z1;
                    next.Clear();
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        int a = polygon[i];
                        int b = polygon[(i + 1) % polygon.Count];
                        float da = Distance(plane, bound, Position(src, scratch, a));
                        float db = Distance(plane, bound, Position(src, scratch, b));
                        if (da >= 0f) next.Add(a);
                        // An end on the plane needs no cut; it is kept as it is.
                        if ((da > 0f && db < 0f) || (da < 0f && db > 0f))
                            next.Add(Cut(src, scratch, a, b, plane, bound));
                    }
                    List<int> swap = polygon;
                    polygon = next;
                    next = swap;
                }
                // A fan from the first vertex; the clipped polygon is convex and keeps the
                // triangle's winding.
                for (int i = 1; i + 1 < polygon.Count; i++)
                {
                    int a = polygon[0], b = polygon[i], c = polygon[i + 1];
                    if (!MeshTrianglePolicy.IsUsableTriangle(
                        Position(src, scratch, a), Position(src, scratch, b), Position(src, scratch, c)))
                        continue;
                    dst.Triangles.Add(Emit(src, scratch, dst, a));
                    dst.Triangles.Add(Emit(src, scratch, dst, b));
                    dst.Triangles.Add(Emit(src, scratch, dst, c));
                }
                // The lists may have swapped roles; keep them for the next triangle.
                scratch.PolygonA = polygon;
                scratch.PolygonB = next;
            }
        }

        // Signed distance to the kept side: planes 0 and 2 keep x >= x0 and z >= z0, planes 1 and
        // 3 keep x <= x1 and z <= z1.
        private static float Distance(int plane, float bound, Float3 p)
        {
            switch (plane)
            {
                case 0: return p.X - bound;
                case 1: return bound - p.X;
                case 2: return p.Z - bound;
                default: return bound - p.Z;
            }
        }

        // Ids below the source vertex count are source vertices; the rest are cut vertices.
        private static Float3 Position(MeshData src, Scratch scratch, int id)
        {
            int count = src.Vertices.Count;
            return id < count ? src.Vertices[id] : scratch.CutPositions[id - count];
        }

        private static Float3 Normal(MeshData src, Scratch scratch, int id)
        {
            int count = src.Vertices.Count;
            if (id >= count) return scratch.CutNormals[id - count];
            return id < src.Normals.Count ? src.Normals[id] : new Float3(0f, 0f, 0f);
        }

        private static int Cut(MeshData src, Scratch scratch, int a, int b, int plane, float bound)
        {
            // Ordering the ends gives both triangles of a shared edge the same key and the same
            // interpolation.
            if (a > b) { int swap = a; a = b; b = swap; }
            var key = (a, b, plane);
            if (scratch.Cuts.TryGetValue(key, out int existing)) return existing;

            Float3 pa = Position(src, scratch, a), pb = Position(src, scratch, b);
            float da = Distance(plane, bound, pa), db = Distance(plane, bound, pb);
            // The ends lie on opposite sides, so da - db is non-zero and t is in [0, 1].
            float t = da / (da - db);
            Float3 p = pa + (pb - pa) * t;
            // The cut lands exactly on the plane, so both sides of a zone border meet there.
            p = plane < 2 ? new Float3(bound, p.Y, p.Z) : new Float3(p.X, p.Y, bound);
            Float3 na = Normal(src, scratch, a), nb = Normal(src, scratch, b);
            Float3 n = (na + (nb - na) * t).Normalized();

            int id = src.Vertices.Count + scratch.CutPositions.Count;
            scratch.CutPositions.Add(p);
            scratch.CutNormals.Add(n);
            scratch.CutRemap.Add(-1);
            scratch.Cuts.Add(key, id);
            return id;
        }

        private static int Emit(MeshData src, Scratch scratch, MeshData dst, int id)
        {
            int count = src.Vertices.Count;
            int mapped = id < count ? scratch.Remap[id] : scratch.CutRemap[id - count];
            if (mapped >= 0) return mapped;
            mapped = dst.Vertices.Count;
            dst.Vertices.Add(Position(src, scratch, id));
            dst.Normals.Add(Normal(src, scratch, id));
            if (id < count) scratch.Remap[id] = mapped;
            else scratch.CutRemap[id - count] = mapped;
            return mapped;
        }

        /// <summary>Reusable buffers; never used from two concurrent calls.</summary>
        public sealed class Scratch
        {
            internal int[] Remap = Array.Empty<int>();
            internal readonly Dictionary<(int, int, int), int> Cuts = new Dictionary<(int, int, int), int>();
            internal readonly List<Float3> CutPositions = new List<Float3>();
            internal readonly List<Float3> CutNormals = new List<Float3>();
            internal readonly List<int> CutRemap = new List<int>();
            internal List<int> PolygonA = new List<int>();
            internal List<int> PolygonB = new List<int>();
        }
    }
}
