// Stand-in for UnityEngine.AI (Unity's navigation mesh): walkable triangles, nearest-point sampling, off-mesh links and a plain builder; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition;
        public Vector3 endPosition;
        public float costModifier;
        public bool bidirectional;
        public float width;
        public int area;
        public int agentTypeID;
    }

    public struct NavMeshLinkInstance
    {
        internal int m_Id;
    }

    public struct NavMeshDataInstance
    {
        internal int m_Id;
        public bool valid => m_Id != 0 && NavMesh.s_Instances.ContainsKey(m_Id);
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    // Walkable triangles for one agent type, all of one area, in the data's own space
    // (placed in the world by the pose it is added with).
    public sealed class NavMeshData : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private int[] m_Indices = Array.Empty<int>();

        public NavMeshData() : this(0) { }

        public NavMeshData(int agentTypeID)
        {
            this.agentTypeID = agentTypeID;
        }

        public int agentTypeID { get; set; }
        public int area { get; set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Bounds sourceBounds { get; private set; }

        public int triangleCount => m_Indices.Length / 3;

        // Replaces the triangles (three indices each into vertices).
        public void SetTriangles(IList<Vector3> vertices, IList<int> indices)
        {
            m_Vertices = new List<Vector3>(vertices).ToArray();
            m_Indices = new List<int>(indices).ToArray();
            var b = new Bounds(m_Vertices.Length > 0 ? m_Vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            sourceBounds = b;
            NavMesh.s_Version++;
        }

        internal void GetTriangle(int i, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = m_Vertices[m_Indices[i * 3]];
            b = m_Vertices[m_Indices[i * 3 + 1]];
            c = m_Vertices[m_Indices[i * 3 + 2]];
        }
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = Array.Empty<Vector3>();

        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            m_Corners = Array.Empty<Vector3>();
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh
    {
        internal sealed class Placed
        {
            public NavMeshData Data;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        internal static readonly Dictionary<int, Placed> s_Instances = new Dictionary<int, Placed>();
        private static readonly Dictionary<int, NavMeshLinkData> s_Links = new Dictionary<int, NavMeshLinkData>();
        private static int s_NextId;
        internal static int s_Version;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            if (navMeshData == null) return default;
            int id = ++s_NextId;
            s_Instances[id] = new Placed { Data = navMeshData, Position = position, Rotation = rotation };
            s_Version++;
            return new NavMeshDataInstance { m_Id = id };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle)
        {
            if (s_Instances.Remove(handle.m_Id)) s_Version++;
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = ++s_NextId;
            s_Links[id] = link;
            s_Version++;
            return new NavMeshLinkInstance { m_Id = id };
        }

        public static bool IsLinkValid(NavMeshLinkInstance handle) => handle.m_Id != 0 && s_Links.ContainsKey(handle.m_Id);

        public static void RemoveLink(NavMeshLinkInstance handle)
        {
            if (s_Links.Remove(handle.m_Id)) s_Version++;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            Sample(sourcePosition, out hit, maxDistance, filter.agentTypeID, filter.areaMask);

        private static bool Matches(Placed placed, int? agentTypeID, int areaMask) =>
            Object.IsAlive(placed.Data) && (!agentTypeID.HasValue || placed.Data.agentTypeID == agentTypeID.Value) &&
            (areaMask & (1 << placed.Data.area)) != 0 && placed.Data.triangleCount > 0;

        // Nearest point on the added triangles of the agent type and areas, within maxDistance.
        private static bool Sample(Vector3 p, out NavMeshHit hit, float maxDistance, int? agentTypeID, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };
            float bestSqr = maxDistance * maxDistance;
            bool found = false;
            foreach (Placed placed in s_Instances.Values)
            {
                if (!Matches(placed, agentTypeID, areaMask)) continue;
                NavMeshData data = placed.Data;
                // Rigid placement: work in the data's space, where distances are the same.
                Quaternion inverse = Quaternion.Inverse(placed.Rotation);
                Vector3 local = inverse * (p - placed.Position);
                if (data.sourceBounds.SqrDistance(local) > bestSqr) continue;
                for (int i = 0; i < data.triangleCount; i++)
                {
                    data.GetTriangle(i, out Vector3 a, out Vector3 b, out Vector3 c);
                    Vector3 q = ClosestPointOnTriangle(local, a, b, c);
                    float d = (q - local).sqrMagnitude;
                    if (d > bestSqr) continue;
                    bestSqr = d;
                    found = true;
                    Vector3 n = placed.Rotation * Vector3.Cross(b - a, c - a).normalized;
                    hit = new NavMeshHit
                    {
                        position = placed.Position + placed.Rotation * q, normal = n.y < 0f ? -n : n, distance = Mathf.Sqrt(d),
                        mask = 1 << data.area, hit = true
                    };
                }
            }
            return found;
        }

        // Region test on the triangle's barycentric coordinates.
        internal static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // A* over the triangles (neighbours share an edge within one added NavMeshData; separate
        // data join only through links, which join the triangles nearest their two ends). Corners
        // are the path's edge crossings, straightened where the straight line stays on the mesh.
        // An unreachable target gives a partial path to the reachable point nearest to it.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            FindPath(sourcePosition, targetPosition, filter.agentTypeID, filter.areaMask, path);

        private const float EndSearch = 2f;

        private static bool FindPath(Vector3 source, Vector3 target, int? agentTypeID, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Sample(source, out NavMeshHit start, EndSearch, agentTypeID, areaMask)) return false;
            StandInNavGraph graph = StandInNavGraph.Get(agentTypeID, areaMask);
            int from = graph.Nearest(start.position);
            bool targetOnMesh = Sample(target, out NavMeshHit end, EndSearch, agentTypeID, areaMask);
            int to = targetOnMesh ? graph.Nearest(end.position) : -1;
            if (from < 0) return false;
            List<int> route = graph.Search(from, to, targetOnMesh ? end.position : target, out bool reached);
            var points = new List<Vector3> { start.position };
            for (int i = 1; i < route.Count; i++) points.Add(graph.Crossing(route[i - 1], route[i]));
            Vector3 last = reached ? end.position : graph.ClosestOn(route[route.Count - 1], target);
            points.Add(last);
            path.m_Corners = Straighten(points, agentTypeID, areaMask).ToArray();
            path.status = reached ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        /// <summary>
        /// Unity's corner search pulls the path tight against the polygon edges. This one only
        /// drops a crossing when samples every half unit along the shortcut find mesh within half a
        /// unit vertically. Corners can therefore stay at edge midpoints, where Build puts the
        /// crossings, rather than at the mesh's true turning points.
        /// </summary>
        private static List<Vector3> Straighten(List<Vector3> points, int? agentTypeID, int areaMask)
        {
            var result = new List<Vector3> { points[0] };
            int i = 0;
            while (i < points.Count - 1)
            {
                int j = points.Count - 1;
                while (j > i + 1 && !OnMeshLine(points[i], points[j], agentTypeID, areaMask)) j--;
                result.Add(points[j]);
                i = j;
            }
            return result;
        }

        private static bool OnMeshLine(Vector3 a, Vector3 b, int? agentTypeID, int areaMask)
        {
            float length = Vector3.Distance(a, b);
            int steps = Math.Max(1, (int)(length / 0.5f));
            for (int s = 1; s < steps; s++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)s / steps);
                if (!Sample(p, out NavMeshHit h, 0.5f, agentTypeID, areaMask) || Math.Abs(h.position.y - p.y) > 0.5f) return false;
            }
            return true;
        }

        internal static IEnumerable<Placed> Placements(int? agentTypeID, int areaMask)
        {
            foreach (Placed placed in s_Instances.Values)
            {
                if (Matches(placed, agentTypeID, areaMask)) yield return placed;
            }
        }

        internal static IEnumerable<NavMeshLinkData> Links(int? agentTypeID, int areaMask)
        {
            foreach (NavMeshLinkData link in s_Links.Values)
            {
                if ((!agentTypeID.HasValue || link.agentTypeID == agentTypeID.Value) && (areaMask & (1 << link.area)) != 0) yield return link;
            }
        }
    }

    // The walkable triangles in world space with their neighbours, rebuilt when the navmesh changes.
    internal sealed class StandInNavGraph
    {
        private static readonly Dictionary<(int?, int), StandInNavGraph> s_Cache = new Dictionary<(int?, int), StandInNavGraph>();

        private readonly List<Vector3[]> m_Triangles = new List<Vector3[]>();
        private readonly List<List<(int to, float cost, Vector3 crossing)>> m_Edges = new List<List<(int, float, Vector3)>>();
        private int m_Version = -1;

        internal static StandInNavGraph Get(int? agentTypeID, int areaMask)
        {
            if (!s_Cache.TryGetValue((agentTypeID, areaMask), out StandInNavGraph g)) s_Cache[(agentTypeID, areaMask)] = g = new StandInNavGraph();
            if (g.m_Version != NavMesh.s_Version) g.Build(agentTypeID, areaMask);
            return g;
        }

        private static (long, long, long) Key(Vector3 v) =>
            ((long)Math.Round(v.x * 1000f), (long)Math.Round(v.y * 1000f), (long)Math.Round(v.z * 1000f));

        private Vector3 Centroid(int t) => (m_Triangles[t][0] + m_Triangles[t][1] + m_Triangles[t][2]) / 3f;

        private void Build(int? agentTypeID, int areaMask)
        {
            m_Version = NavMesh.s_Version;
            m_Triangles.Clear();
            m_Edges.Clear();
            foreach (NavMesh.Placed placed in NavMesh.Placements(agentTypeID, areaMask))
            {
                var byEdge = new Dictionary<((long, long, long), (long, long, long)), List<int>>();
                for (int i = 0; i < placed.Data.triangleCount; i++)
                {
                    placed.Data.GetTriangle(i, out Vector3 a, out Vector3 b, out Vector3 c);
                    var tri = new[] { placed.Position + placed.Rotation * a, placed.Position + placed.Rotation * b, placed.Position + placed.Rotation * c };
                    int index = m_Triangles.Count;
                    m_Triangles.Add(tri);
                    m_Edges.Add(new List<(int, float, Vector3)>());
                    for (int e = 0; e < 3; e++)
                    {
                        var k1 = Key(tri[e]);
                        var k2 = Key(tri[(e + 1) % 3]);
                        var edge = k1.CompareTo(k2) < 0 ? (k1, k2) : (k2, k1);
                        if (!byEdge.TryGetValue(edge, out List<int> list)) byEdge[edge] = list = new List<int>();
                        foreach (int other in list)
                        {
                            Vector3 mid = (tri[e] + tri[(e + 1) % 3]) * 0.5f;
                            float cost = Vector3.Distance(Centroid(index), Centroid(other));
                            m_Edges[index].Add((other, cost, mid));
                            m_Edges[other].Add((index, cost, mid));
                        }
                        list.Add(index);
                    }
                }
            }
            // Link width is never read, so every link acts as one point-to-point connection
            // between the two nearest triangles. In Unity, a positive width spreads the link along
            // a segment at each end.
            foreach (NavMeshLinkData link in NavMesh.Links(agentTypeID, areaMask))
            {
                int a = Nearest(link.startPosition), b = Nearest(link.endPosition);
                if (a < 0 || b < 0 || a == b) continue;
                float cost = Vector3.Distance(link.startPosition, link.endPosition) * (link.costModifier > 0f ? link.costModifier : 1f);
                m_Edges[a].Add((b, cost + Vector3.Distance(Centroid(a), link.startPosition), link.startPosition));
                if (link.bidirectional) m_Edges[b].Add((a, cost + Vector3.Distance(Centroid(b), link.endPosition), link.endPosition));
            }
        }

        internal int Nearest(Vector3 p)
        {
            int best = -1;
            float bestSqr = float.PositiveInfinity;
            for (int i = 0; i < m_Triangles.Count; i++)
            {
                Vector3[] t = m_Triangles[i];
                float d = (NavMesh.ClosestPointOnTriangle(p, t[0], t[1], t[2]) - p).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = i;
                }
            }
            return best;
        }

        internal Vector3 ClosestOn(int triangle, Vector3 p)
        {
            Vector3[] t = m_Triangles[triangle];
            return NavMesh.ClosestPointOnTriangle(p, t[0], t[1], t[2]);
        }

        internal Vector3 Crossing(int from, int to)
        {
            foreach (var e in m_Edges[from])
            {
                if (e.to == to) return e.crossing;
            }
            return Centroid(to);
        }

        // Triangles from start to goal (or to the reached triangle nearest the target).
        internal List<int> Search(int start, int goal, Vector3 target, out bool reached)
        {
            var cameFrom = new Dictionary<int, int>();
            var cost = new Dictionary<int, float> { [start] = 0f };
            var open = new PriorityQueue<int, float>();
            open.Enqueue(start, Vector3.Distance(Centroid(start), target));
            int nearest = start;
            float nearestDistance = Vector3.Distance(ClosestOn(start, target), target);
            reached = false;
            while (open.Count > 0)
            {
                int current = open.Dequeue();
                if (current == goal)
                {
                    reached = true;
                    nearest = current;
                    break;
                }
                float d = Vector3.Distance(ClosestOn(current, target), target);
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = current;
                }
                foreach (var e in m_Edges[current])
                {
                    float g = cost[current] + e.cost;
                    if (cost.TryGetValue(e.to, out float known) && known <= g) continue;
                    cost[e.to] = g;
                    cameFrom[e.to] = current;
                    open.Enqueue(e.to, g + Vector3.Distance(Centroid(e.to), target));
                }
            }
            var route = new List<int> { nearest };
            while (cameFrom.TryGetValue(route[route.Count - 1], out int previous)) route.Add(previous);
            route.Reverse();
            return route;
        }
    }

    public enum NavMeshBuildSourceShape { Mesh = 0 }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
    }

    // A plain builder: walkable triangles are the source mesh triangles that face up within the agent's slope.
    public static class NavMeshBuilder
    {
        /// <summary>
        /// agentRadius, agentHeight and agentClimb are never read, so the walkable area is not
        /// shrunk by the agent's radius and no clearance or step height is checked. Unity's builder
        /// voxelizes the sources and applies all three. Here only the slope limit and localBounds
        /// decide which source triangles are kept, and the kept triangles are copied unchanged.
        /// </summary>
        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            // Triangles go into the data's own space (its position and rotation); localBounds is in that space too.
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            Matrix4x4 toLocal = Matrix4x4.TRS(data.position, data.rotation, Vector3.one).inverse;
            float slope = buildSettings.agentSlope > 0f ? buildSettings.agentSlope : 45f;
            float minUp = Mathf.Cos(slope * Mathf.Deg2Rad);
            foreach (NavMeshBuildSource s in sources)
            {
                if (!(s.sourceObject is Mesh mesh) || mesh == null) continue;
                Vector3[] v = mesh.vertices;
                int[] t = mesh.triangles;
                Matrix4x4 m = toLocal * s.transform;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m.MultiplyPoint3x4(v[t[i]]), b = m.MultiplyPoint3x4(v[t[i + 1]]), c = m.MultiplyPoint3x4(v[t[i + 2]]);
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                    if (Vector3.Dot(data.rotation * n, Vector3.up) < minUp || !localBounds.Contains((a + b + c) / 3f)) continue;
                    indices.Add(vertices.Count);
                    vertices.Add(a);
                    indices.Add(vertices.Count);
                    vertices.Add(b);
                    indices.Add(vertices.Count);
                    vertices.Add(c);
                }
            }
            data.agentTypeID = buildSettings.agentTypeID;
            data.SetTriangles(vertices, indices);
            return true;
        }

        // The work is done at once; the operation is already complete when returned.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds)
        {
            // Unity runs the build in the background and isDone turns true only on a later frame.
            // Here the data is already replaced before the operation is returned, so a caller that
            // waits on it sees no delay.
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            var op = new AsyncOperation();
            op.MarkDone();
            return op;
        }
    }
}
