using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Box (tri-planar) UVs: each triangle is projected along the dominant axis of its face
    /// normal. Axis 0 (X) maps U = z, V = y; axis 1 (Y) maps U = x, V = z; axis 2 (Z) maps
    /// U = x, V = y, in mesh units, the pairs MeshTangents.FillBox expects. A vertex used by
    /// faces of different axes is split into one copy per axis, each keeping its normal.
    /// </summary>
    public static class BoxUvMapper
    {
        public static Result Map(MeshData mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var result = new Result();
            // Copy per (source vertex, axis); a vertex whose faces all share one axis stays shared.
            var copies = new Dictionary<(int, int), int>();
            for (int t = 0; t + 2 < mesh.Triangles.Count; t += 3)
            {
                int ia = mesh.Triangles[t], ib = mesh.Triangles[t + 1], ic = mesh.Triangles[t + 2];
                Float3 a = mesh.Vertices[ia], b = mesh.Vertices[ib], c = mesh.Vertices[ic];
                Float3 face = Float3.Cross(b - a, c - a);
                float ax = Math.Abs(face.X), ay = Math.Abs(face.Y), az = Math.Abs(face.Z);
                // Ties go to Y, then X.
                int axis = ay >= ax && ay >= az ? 1 : ax >= az ? 0 : 2;
                result.Triangles.Add(Copy(mesh, result, copies, ia, axis));
                result.Triangles.Add(Copy(mesh, result, copies, ib, axis));
                result.Triangles.Add(Copy(mesh, result, copies, ic, axis));
            }
            return result;
        }

        private static int Copy(MeshData mesh, Result result, Dictionary<(int, int), int> copies,
            int source, int axis)
        {
            if (copies.TryGetValue((source, axis), out int existing)) return existing;
            int index = result.Vertices.Count;
            Float3 v = mesh.Vertices[source];
            result.Vertices.Add(v);
            result.Normals.Add(source < mesh.Normals.Count ? mesh.Normals[source] : new Float3(0f, 0f, 0f));
            result.U.Add(axis == 0 ? v.Z : v.X);
            result.V.Add(axis == 1 ? v.Z : v.Y);
            result.Axis.Add(axis);
            copies.Add((source, axis), index);
            return index;
        }

        /// <summary>Parallel per-vertex lists plus index triples into them.</summary>
        public sealed class Result
        {
            public readonly List<Float3> Vertices = new List<Float3>();
            public readonly List<Float3> Normals = new List<Float3>();
            public readonly List<float> U = new List<float>();
            public readonly List<float> V = new List<float>();
            public readonly List<int> Triangles = new List<int>();
            /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
            public readonly List<int> Axis = new List<int>();
        }
    }
}
