/*
 * Finds where triangles of different material slots meet inside a sphere, by counting how often
 * each undirected edge is used. Both Analyze overloads validate their input and turn every
 * triangle into three edges. Edges whose midpoint lies outside the sphere are dropped, and the
 * rest are gathered in a dictionary keyed by an unordered vertex pair. Summarize then turns that
 * dictionary into counts and a capped list of boundary edges. The single-list overload keys edges
 * by raw vertex index. The multi-mesh overload first welds positions across all meshes, so edges
 * from separate meshes that coincide within the tolerance share one key.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// One edge used by exactly two triangles from two distinct material slots. FirstSlot is the
    /// smaller slot and SecondSlot the larger. Start and End come from the first triangle that
    /// added the edge, and MeshCount is the number of distinct input meshes among its uses.
    /// </summary>
    public sealed class SubmeshBoundaryEdge
    {
        internal SubmeshBoundaryEdge(
            Float3 start,
            Float3 end,
            int firstSlot,
            int secondSlot,
            int meshCount)
        {
            Start = start;
            End = end;
            FirstSlot = firstSlot;
            SecondSlot = secondSlot;
            MeshCount = meshCount;
        }

        public Float3 Start { get; }
        public Float3 End { get; }
        public int FirstSlot { get; }
        public int SecondSlot { get; }
        public int MeshCount { get; }
    }

    /// <summary>
    /// EdgeCount counts distinct in-sphere edges, and OpenEdges, NonManifoldEdges and BoundaryEdges
    /// are tallied over all of them. Boundaries can be shorter than BoundaryEdges because it is
    /// capped.
    /// </summary>
    public sealed class SubmeshTopologyResult
    {
        public int EdgeCount { get; internal set; }
        public int BoundaryEdges { get; internal set; }
        public int OpenEdges { get; internal set; }
        public int NonManifoldEdges { get; internal set; }

        /// <summary>
        /// Filled only by Summarize; callers see it through the read-only Boundaries view.
        /// </summary>
        internal readonly List<SubmeshBoundaryEdge> MutableBoundaries = new List<SubmeshBoundaryEdge>();
        public IReadOnlyList<SubmeshBoundaryEdge> Boundaries => MutableBoundaries;
    }

    public static class SubmeshTopology
    {
        /// <summary>
        /// Works on one shared vertex list, where an edge is the unordered pair of vertex indices.
        /// Two submeshes therefore share an edge only if they reference the same indices, not
        /// merely equal positions. A submesh whose index count is not a multiple of 3, or that
        /// holds an out-of-range index, throws, and the partly filled dictionary is never returned.
        /// </summary>
        public static SubmeshTopologyResult Analyze(
            IReadOnlyList<Float3> vertices,
            IReadOnlyList<SeamSubmesh> submeshes,
            Float3 center,
            float radius,
            int maxBoundaries = 64)
        {
            if (vertices == null)
            {
                throw new ArgumentNullException(nameof(vertices));
            }
            if (submeshes == null)
            {
                throw new ArgumentNullException(nameof(submeshes));
            }
            if (radius < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(radius));
            }
            if (maxBoundaries < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxBoundaries));
            }

            // Compared against the squared midpoint distance so no square root is needed; radius 0
            // keeps only edges whose midpoint equals center exactly.
            float radiusSquared = radius * radius;
            var edges = new Dictionary<EdgeKey, EdgeUse>();
            for (int submesh = 0; submesh < submeshes.Count; submesh++)
            {
                var part = submeshes[submesh];
                if (part.Triangles.Count % 3 != 0)
                {
                    throw new ArgumentException(
                        $"material slot {part.MaterialSlot} index count is not divisible by 3");
                }
                // Edges are taken as (i,i+1), (i+1,i+2), (i+2,i), so each triangle adds three
                // uses. A triangle listed twice adds its edges twice and can push them to
                // non-manifold.
                for (int i = 0; i < part.Triangles.Count; i += 3)
                {
                    AddEdge(vertices, part, part.Triangles[i], part.Triangles[i + 1], center, radiusSquared, edges);
                    AddEdge(vertices, part, part.Triangles[i + 1], part.Triangles[i + 2], center, radiusSquared, edges);
                    AddEdge(vertices, part, part.Triangles[i + 2], part.Triangles[i], center, radiusSquared, edges);
                }
            }
            return Summarize(edges, maxBoundaries);
        }

        /// <summary>
        /// Same analysis across meshes that each have their own vertex list. Each vertex is first
        /// mapped to a welded index shared by all meshes, so edges whose endpoints coincide within
        /// weldTolerance count as one edge even across meshes. weldTolerance must be strictly
        /// positive.
        /// </summary>
        public static SubmeshTopologyResult Analyze(
            IReadOnlyList<SeamMaterialMesh> meshes,
            Float3 center,
            float radius,
            float weldTolerance,
            int maxBoundaries = 64)
        {
            if (meshes == null)
            {
                throw new ArgumentNullException(nameof(meshes));
            }
            if (radius < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(radius));
            }
            if (weldTolerance <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(weldTolerance));
            }
            if (maxBoundaries < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxBoundaries));
            }

            var welder = new SeamPointWelder(weldTolerance);
            var welded = new List<int[]>(meshes.Count);
            for (int mesh = 0; mesh < meshes.Count; mesh++)
            {
                var material = meshes[mesh];
                var indices = new int[material.Vertices.Count];
                for (int vertex = 0; vertex < material.Vertices.Count; vertex++)
                {
                    // Every vertex of every mesh is welded before any index is resolved, so
                    // resolution runs only after the welder has seen all points.
                    indices[vertex] = welder.Weld(material.Vertices[vertex]);
                }
                welded.Add(indices);
            }
            for (int mesh = 0; mesh < meshes.Count; mesh++)
            {
                var indices = welded[mesh];
                for (int vertex = 0; vertex < indices.Length; vertex++)
                {
                    // Overwrites each stored weld result in place with Resolve's value; the edge
                    // keys below are built from these resolved indices.
                    indices[vertex] = welder.Resolve(indices[vertex]);
                }
            }

            float radiusSquared = radius * radius;
            var edges = new Dictionary<EdgeKey, EdgeUse>();
            for (int mesh = 0; mesh < meshes.Count; mesh++)
            {
                var material = meshes[mesh];
                var indices = welded[mesh];
                for (int submesh = 0; submesh < material.Submeshes.Count; submesh++)
                {
                    var part = material.Submeshes[submesh];
                    // Same divisibility rule as the single-list overload, checked just before this
                    // submesh's triangles are read.
                    ValidateTriangleCount(part);
                    for (int i = 0; i < part.Triangles.Count; i += 3)
                    {
                        AddWeldedEdge(material, indices, mesh, part, part.Triangles[i], part.Triangles[i + 1],
                            center, radiusSquared, edges);
                        AddWeldedEdge(material, indices, mesh, part, part.Triangles[i + 1], part.Triangles[i + 2],
                            center, radiusSquared, edges);
                        AddWeldedEdge(material, indices, mesh, part, part.Triangles[i + 2], part.Triangles[i],
                            center, radiusSquared, edges);
                    }
                }
            }
            return Summarize(edges, maxBoundaries);
        }

        /// <summary>
        /// Adds one use of edge a-b if its midpoint is inside the sphere. The index range is
        /// checked before the sphere test, so a bad index throws even for an edge that would be
        /// skipped.
        /// </summary>
        private static void AddEdge(
            IReadOnlyList<Float3> vertices,
            SeamSubmesh submesh,
            int aIndex,
            int bIndex,
            Float3 center,
            float radiusSquared,
            Dictionary<EdgeKey, EdgeUse> edges)
        {
            if (aIndex < 0 || aIndex >= vertices.Count || bIndex < 0 || bIndex >= vertices.Count)
            {
                throw new ArgumentException(
                    $"material slot {submesh.MaterialSlot} contains an out-of-range index");
            }
            var midpoint = (vertices[aIndex] + vertices[bIndex]) * 0.5f;
            var delta = midpoint - center;
            if (Float3.Dot(delta, delta) > radiusSquared)
            {
                return;
            }
            // EdgeKey orders the pair, so edge 7-4 from a neighbouring triangle finds the same
            // entry as 4-7.
            var key = new EdgeKey(aIndex, bIndex);
            if (!edges.TryGetValue(key, out var edge))
            {
                // Start and End keep the direction of whichever triangle reaches the edge first;
                // later uses only raise Uses and add to the sets.
                edge = new EdgeUse { Start = vertices[aIndex], End = vertices[bIndex] };
                edges.Add(key, edge);
            }
            edge.Uses++;
            edge.MaterialSlots.Add(submesh.MaterialSlot);
            // This overload has a single vertex list, so every edge is tagged mesh 0 and reports
            // MeshCount 1.
            edge.Meshes.Add(0);
        }

        /// <summary>
        /// Like AddEdge, except that the range check uses this mesh's vertex count, the sphere test
        /// uses the unwelded positions, and the key uses the welded indices.
        /// </summary>
        private static void AddWeldedEdge(
            SeamMaterialMesh mesh,
            int[] welded,
            int meshIndex,
            SeamSubmesh submesh,
            int aIndex,
            int bIndex,
            Float3 center,
            float radiusSquared,
            Dictionary<EdgeKey, EdgeUse> edges)
        {
            if (aIndex < 0 || aIndex >= mesh.Vertices.Count ||
                bIndex < 0 || bIndex >= mesh.Vertices.Count)
            {
                throw new ArgumentException(
                    $"mesh '{mesh.Name}' material slot {submesh.MaterialSlot} contains an out-of-range index");
            }
            var a = mesh.Vertices[aIndex];
            var b = mesh.Vertices[bIndex];
            var midpoint = (a + b) * 0.5f;
            var delta = midpoint - center;
            if (Float3.Dot(delta, delta) > radiusSquared)
            {
                return;
            }
            var key = new EdgeKey(welded[aIndex], welded[bIndex]);
            if (!edges.TryGetValue(key, out var edge))
            {
                edge = new EdgeUse { Start = a, End = b };
                edges.Add(key, edge);
            }
            edge.Uses++;
            edge.MaterialSlots.Add(submesh.MaterialSlot);
            // Meshes is a set, so a seam between two meshes gets MeshCount 2 however many
            // triangles each mesh contributes.
            edge.Meshes.Add(meshIndex);
        }

        private static void ValidateTriangleCount(SeamSubmesh submesh)
        {
            if (submesh.Triangles.Count % 3 != 0)
            {
                throw new ArgumentException(
                    $"material slot {submesh.MaterialSlot} index count is not divisible by 3");
            }
        }

        /// <summary>
        /// Every dictionary entry has Uses of at least 1, so each edge is open (1), manifold (2) or
        /// non-manifold (3 or more). Example: an edge used once by slot 1 and once by slot 3 has
        /// Uses 2 and slots {1,3}, so it is a boundary with FirstSlot 1 and SecondSlot 3. The same
        /// edge used twice by slot 1 has slots {1} and is interior.
        /// </summary>
        private static SubmeshTopologyResult Summarize(
            Dictionary<EdgeKey, EdgeUse> edges,
            int maxBoundaries)
        {
            var result = new SubmeshTopologyResult { EdgeCount = edges.Count };
            foreach (var edge in edges.Values)
            {
                if (edge.Uses == 1)
                {
                    result.OpenEdges++;
                }
                else if (edge.Uses != 2)
                {
                    result.NonManifoldEdges++;
                }
                // Only two-use edges with exactly two distinct slots are boundaries; a three-use
                // edge touching two slots counts only as non-manifold.
                if (edge.Uses != 2 || edge.MaterialSlots.Count != 2)
                {
                    continue;
                }
                result.BoundaryEdges++;
                // BoundaryEdges keeps counting past the cap. Which edges make the list follows the
                // dictionary's enumeration order, and maxBoundaries 0 leaves the list empty.
                if (result.MutableBoundaries.Count >= maxBoundaries)
                {
                    continue;
                }
                // Finds the two smallest slots in one pass; with exactly two slots in the set this
                // sorts them, so {5,2} gives first 2 and second 5.
                int first = int.MaxValue;
                int second = int.MaxValue;
                foreach (var slot in edge.MaterialSlots)
                {
                    if (slot < first)
                    {
                        second = first;
                        first = slot;
                    }
                    else if (slot < second)
                    {
                        second = slot;
                    }
                }
                result.MutableBoundaries.Add(new SubmeshBoundaryEdge(
                    edge.Start, edge.End, first, second, edge.Meshes.Count));
            }
            return result;
        }

        /// <summary>
        /// Mutable per-edge tally, updated by every AddEdge or AddWeldedEdge call in one analysis.
        /// </summary>
        private sealed class EdgeUse
        {
            internal Float3 Start;
            internal Float3 End;
            internal int Uses;
            internal readonly HashSet<int> MaterialSlots = new HashSet<int>();
            internal readonly HashSet<int> Meshes = new HashSet<int>();
        }

        /// <summary>
        /// Unordered pair key: the constructor stores the smaller index in A, so equality and
        /// hashing ignore edge direction.
        /// </summary>
        private readonly struct EdgeKey : IEquatable<EdgeKey>
        {
            internal EdgeKey(int a, int b)
            {
                if (a <= b)
                {
                    A = a;
                    B = b;
                }
                else
                {
                    A = b;
                    B = a;
                }
            }

            internal int A { get; }
            internal int B { get; }

            public bool Equals(EdgeKey other) => A == other.A && B == other.B;
            public override bool Equals(object obj) => obj is EdgeKey other && Equals(other);
            /// <summary>
            /// Multiplication binds before ^, so the hash is (A*397) XOR B; unchecked lets the
            /// product wrap instead of throwing in a checked context.
            /// </summary>
            public override int GetHashCode() => unchecked(A * 397 ^ B);
        }
    }
}
