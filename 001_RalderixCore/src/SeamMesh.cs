/*
 * Checks whether a set of triangle meshes meets cleanly along shared seams near a point.
 * SeamTopology.Analyze first welds every vertex of every mesh through one SeamPointWelder, a
 * union-find over tolerance-sized grid cells, and then resolves each handle to its final root. It
 * keys each triangle edge whose midpoint lies within the radius by its unordered pair of welded
 * ids, and counts how often each key is used and by which meshes. An edge used once is unmatched,
 * and one used more than twice is non-manifold; both are reported as issues, capped at maxIssues.
 * Welding must finish for all meshes before any edge is keyed, because later welds can merge
 * earlier roots.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    public sealed class SeamMesh
    {
        /// <summary>
        /// Stores the given lists as they are; Analyze reads Triangles in groups of three, each an
        /// index into Vertices, and throws on any null argument.
        /// </summary>
        public SeamMesh(string name, IReadOnlyList<Float3> vertices, IReadOnlyList<int> triangles)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
            Triangles = triangles ?? throw new ArgumentNullException(nameof(triangles));
        }

        public string Name { get; }
        public IReadOnlyList<Float3> Vertices { get; }
        public IReadOnlyList<int> Triangles { get; }
    }

    public sealed class SeamEdgeIssue
    {
        /// <summary>
        /// Start and End are the raw positions from the first triangle edge that created the key;
        /// MeshCount is the number of distinct mesh indices that used it.
        /// </summary>
        internal SeamEdgeIssue(Float3 start, Float3 end, int uses, int meshCount)
        { Start = start; End = end; Uses = uses; MeshCount = meshCount; }

        public Float3 Start { get; }
        public Float3 End { get; }
        public int Uses { get; }
        public int MeshCount { get; }
    }

    public sealed class SeamTopologyResult
    {
        /// <summary>
        /// Counts distinct welded edges whose midpoint passed the radius test, not all edges of the
        /// meshes.
        /// </summary>
        public int EdgeCount { get; internal set; }
        public int WeldedCrossMeshEdges { get; internal set; }
        public int UnmatchedEdges { get; internal set; }
        public int NonManifoldEdges { get; internal set; }
        public IReadOnlyList<SeamEdgeIssue> Issues => MutableIssues;

        /// <summary>
        /// Issues may hold fewer entries than UnmatchedEdges plus NonManifoldEdges, because Analyze
        /// stops adding at maxIssues.
        /// </summary>
        internal readonly List<SeamEdgeIssue> MutableIssues = new List<SeamEdgeIssue>();
    }

    /// <summary>Welding of equivalent vertices (union-find, grid cells sized to the tolerance).</summary>
    public sealed class SeamPointWelder
    {
        private readonly float _tolerance;
        private readonly double _toleranceSquared;
        private int _nextId;
        /// <summary>
        /// Every Weld call adds one entry to its cell, even for a repeated position, so lookups see
        /// every point ever welded.
        /// </summary>
        private readonly Dictionary<CellKey, List<WeldedPoint>> _cells = new Dictionary<CellKey, List<WeldedPoint>>();
        /// <summary>
        /// Union-find parent array indexed by handle; handles are issued sequentially, so _nextId
        /// always equals its count.
        /// </summary>
        private readonly List<int> _parents = new List<int>();

        public SeamPointWelder(float tolerance)
        {
            if (tolerance <= 0f) throw new ArgumentOutOfRangeException(nameof(tolerance));
            _tolerance = tolerance;
            // Kept in double to match the double-precision squared distances computed in Weld.
            _toleranceSquared = tolerance * (double)tolerance;
        }

        public int Weld(Float3 point)
        {
            CellKey key = new CellKey(point, _tolerance);
            int handle = -1;
            // Cells are one tolerance wide, so any point within tolerance lies in the same or an
            // adjacent cell, and the 27 neighbouring cells hold every candidate. With tolerance
            // 0.1, (0.25,0,0) falls in cell 2 and joins a stored point (0.31,0,0) in cell 3 at
            // distance 0.06.
            for (long z = -1; z <= 1; z++) for (long y = -1; y <= 1; y++) for (long x = -1; x <= 1; x++)
            {
                CellKey neighbour = new CellKey(key.X + x, key.Y + y, key.Z + z);
                if (!_cells.TryGetValue(neighbour, out List<WeldedPoint> points)) continue;
                for (int i = 0; i < points.Count; i++)
                {
                    Float3 d = points[i].Position - point;
                    if (d.X * (double)d.X + d.Y * (double)d.Y + d.Z * (double)d.Z > _toleranceSquared) continue;
                    int existing = Resolve(points[i].Id);
                    // When the new point is within tolerance of several groups, they are all
                    // unioned, so welding is transitive and two points farther apart than the
                    // tolerance can end up sharing a root.
                    handle = handle < 0 ? existing : Union(handle, existing);
                }
            }
            if (handle < 0)
            {
                // No neighbour matched, so the point gets a fresh handle that is its own root.
                handle = _nextId++;
                _parents.Add(handle);
            }
            // Stored under the handle found now; later merges are reached through Resolve, not by
            // rewriting stored ids.
            WeldedPoint weldedPoint = new WeldedPoint { Id = handle, Position = point };
            if (!_cells.TryGetValue(key, out List<WeldedPoint> bucket))
            {
                bucket = new List<WeldedPoint>();
                _cells.Add(key, bucket);
            }
            bucket.Add(weldedPoint);
            return handle;
        }

        /// <summary>Final identity of a handle (union-find root, path compression).</summary>
        public int Resolve(int handle)
        {
            // Throws for any handle this welder has not issued.
            if (handle < 0 || handle >= _parents.Count) throw new ArgumentOutOfRangeException(nameof(handle));
            int root = handle;
            while (_parents[root] != root) root = _parents[root];
            // Path compression: every node on the walked chain is repointed straight at the root,
            // so later resolves stay short.
            while (_parents[handle] != handle) { int next = _parents[handle]; _parents[handle] = root; handle = next; }
            return root;
        }

        // Keep the numerically smallest root.
        private int Union(int a, int b)
        {
            int ra = Resolve(a), rb = Resolve(b);
            if (ra == rb) return ra;
            // The smaller root wins, so a group keeps the id of its earliest point regardless of
            // merge order.
            int keep = Math.Min(ra, rb);
            _parents[Math.Max(ra, rb)] = keep;
            return keep;
        }

        private sealed class WeldedPoint
        {
            internal int Id;
            internal Float3 Position;
        }

        private readonly struct CellKey : IEquatable<CellKey>
        {
            internal CellKey(Float3 point, float cellSize)
            {
                // Floor maps negative coordinates into the correct cell: -0.05 with cell size 0.1
                // goes to cell -1, not 0.
                X = (long)Math.Floor(point.X / cellSize);
                Y = (long)Math.Floor(point.Y / cellSize);
                Z = (long)Math.Floor(point.Z / cellSize);
            }

            internal CellKey(long x, long y, long z) { X = x; Y = y; Z = z; }
            internal long X { get; }
            internal long Y { get; }
            internal long Z { get; }
            public bool Equals(CellKey other) => X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object obj) => obj is CellKey other && Equals(other);
            public override int GetHashCode() => ((X.GetHashCode() * 397) ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        }
    }

    public static class SeamTopology
    {
        /// <summary>
        /// A radius of zero is allowed and keeps only edges whose midpoint is exactly at center; a
        /// maxIssues of 0 still fills every counter but records no issues.
        /// </summary>
        public static SeamTopologyResult Analyze(
            IReadOnlyList<SeamMesh> meshes,
            Float3 center,
            float radius,
            float weldTolerance,
            int maxIssues = 64)
        {
            if (meshes == null) throw new ArgumentNullException(nameof(meshes));
            if (radius < 0f) throw new ArgumentOutOfRangeException(nameof(radius));
            if (weldTolerance <= 0f) throw new ArgumentOutOfRangeException(nameof(weldTolerance));
            if (maxIssues < 0) throw new ArgumentOutOfRangeException(nameof(maxIssues));

            float radiusSquared = radius * radius;
            Dictionary<EdgeKey, EdgeUse> edges = new Dictionary<EdgeKey, EdgeUse>();
            SeamPointWelder welder = new SeamPointWelder(weldTolerance);
            var weldedHandles = new List<int[]>(meshes.Count);
            for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
            {
                SeamMesh mesh = meshes[meshIndex];
                // Checked before any welding of that mesh, so a malformed mesh throws and Analyze
                // returns nothing.
                if (mesh.Triangles.Count % 3 != 0)
                    throw new ArgumentException(
                        "mesh '" + mesh.Name + "' triangle index count is not divisible by 3");
                int[] handles = new int[mesh.Vertices.Count];
                // Vertices outside the radius are welded too; only edges are filtered by distance.
                for (int i = 0; i < mesh.Vertices.Count; i++) handles[i] = welder.Weld(mesh.Vertices[i]);
                weldedHandles.Add(handles);
            }

            // All vertices are welded above; every edge key uses the
            // handle's final resolved identity.
            for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
            {
                SeamMesh mesh = meshes[meshIndex];
                int[] weldedVertices = weldedHandles[meshIndex];
                // Resolving in this second pass picks up unions made by vertices of meshes welded
                // after this one.
                for (int i = 0; i < weldedVertices.Length; i++)
                    weldedVertices[i] = welder.Resolve(weldedVertices[i]);
                for (int triangle = 0; triangle < mesh.Triangles.Count; triangle += 3)
                {
                    AddEdge(mesh, weldedVertices, meshIndex,
                        mesh.Triangles[triangle], mesh.Triangles[triangle + 1],
                        center, radiusSquared, edges);
                    AddEdge(mesh, weldedVertices, meshIndex,
                        mesh.Triangles[triangle + 1], mesh.Triangles[triangle + 2],
                        center, radiusSquared, edges);
                    AddEdge(mesh, weldedVertices, meshIndex,
                        mesh.Triangles[triangle + 2], mesh.Triangles[triangle],
                        center, radiusSquared, edges);
                }
            }

            SeamTopologyResult result = new SeamTopologyResult { EdgeCount = edges.Count };
            foreach (EdgeUse edge in edges.Values)
            {
                // Counted independently of the issue checks below; an edge used twice within a
                // single mesh counts as neither an issue nor a cross-mesh weld.
                if (edge.Uses == 2 && edge.Meshes.Count > 1) result.WeldedCrossMeshEdges++;
                if (edge.Uses == 1)
                {
                    result.UnmatchedEdges++;
                    AddIssue(result, edge, maxIssues);
                }
                else if (edge.Uses != 2)
                {
                    result.NonManifoldEdges++;
                    AddIssue(result, edge, maxIssues);
                }
            }
            return result;
        }

        private static void AddEdge(
            SeamMesh mesh,
            int[] weldedVertices,
            int meshIndex,
            int aIndex,
            int bIndex,
            Float3 center,
            float radiusSquared,
            Dictionary<EdgeKey, EdgeUse> edges)
        {
            // Each index is validated before use, so an out-of-range index throws
            // ArgumentException naming the mesh.
            if (aIndex < 0 || aIndex >= mesh.Vertices.Count || bIndex < 0 || bIndex >= mesh.Vertices.Count)
                throw new ArgumentException("mesh '" + mesh.Name + "' contains an out-of-range index");
            Float3 a = mesh.Vertices[aIndex];
            Float3 b = mesh.Vertices[bIndex];
            // The test uses the edge midpoint: with center at the origin and radius 1, an edge
            // from (0,0,0) to (1.8,0,0) has midpoint 0.9 and is kept.
            Float3 delta = (a + b) * 0.5f - center;
            if (Float3.Dot(delta, delta) > radiusSquared) return;
            EdgeKey key = new EdgeKey(weldedVertices[aIndex], weldedVertices[bIndex]);
            if (!edges.TryGetValue(key, out EdgeUse edge))
            {
                edge = new EdgeUse { Start = a, End = b };
                edges.Add(key, edge);
            }
            edge.Uses++;
            // A HashSet, so repeated uses within one mesh add that mesh only once.
            edge.Meshes.Add(meshIndex);
        }

        private static void AddIssue(SeamTopologyResult result, EdgeUse edge, int maxIssues)
        {
            // Later issues are silently dropped once the cap is reached; the counters still
            // include them.
            if (result.MutableIssues.Count < maxIssues)
                result.MutableIssues.Add(new SeamEdgeIssue(edge.Start, edge.End, edge.Uses, edge.Meshes.Count));
        }

        private sealed class EdgeUse
        {
            internal Float3 Start;
            internal Float3 End;
            internal int Uses;
            internal readonly HashSet<int> Meshes = new HashSet<int>();
        }

        private readonly struct EdgeKey : IEquatable<EdgeKey>
        {
            internal EdgeKey(int a, int b)
            {
                // Orders the pair so that (a,b) and (b,a) give the same key, letting adjacent
                // triangles with opposite winding share an edge.
                if (a <= b) { A = a; B = b; } else { A = b; B = a; }
            }

            private int A { get; }
            private int B { get; }
            public bool Equals(EdgeKey other) => A.Equals(other.A) && B.Equals(other.B);
            public override bool Equals(object obj) => obj is EdgeKey other && Equals(other);
            public override int GetHashCode() => A.GetHashCode() * 397 ^ B.GetHashCode();
        }
    }
}
