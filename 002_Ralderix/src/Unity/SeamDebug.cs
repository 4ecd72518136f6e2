/*
 * Captures diagnostic data for voxel terrain meshes around a world point and writes it to a new
 * UTC-stamped folder under the BepInEx config directory. CaptureAtCrosshair finds the point by
 * raycasting from the game camera. Capture clamps the radius and turns any exception into a reply
 * string. CaptureInner copies each mesh from VoxelZone.CaptureSeamMeshes into world space, then
 * runs edge topology at two tolerances, submesh material boundaries, cross-mesh vertex channel
 * checks and renderer comparisons on those copies. Assessment ranks the results into one line,
 * which is written into a text report alongside an OBJ file and two TSV tables, and returned with
 * the folder path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Ralderix.Core;

namespace Ralderix.Unity;

/// <summary>
/// Holds no mutable state: each capture builds its own lists and files, so calls do not depend on
/// each other or on call order.
/// </summary>
internal static class SeamDebug
{
    /// <summary>
    /// Every number formatter here uses this culture, so reports use '.' as the decimal separator
    /// whatever the player's locale is.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Material float-array property that is read by name with GetFloatArray, after the enumerated
    /// shader properties of each material.
    /// </summary>
    private const string OceanDepth = "_depth";
    /// <summary>
    /// Capture clamps every requested radius into MinRadius..MaxRadius; DefaultRadius applies only
    /// when the crosshair entry point gets no argument.
    /// </summary>
    private const float DefaultRadius = 4f;
    private const float MinRadius = 1f;
    private const float MaxRadius = 12f;

    internal static string CaptureAtCrosshair(float requestedRadius = DefaultRadius)
    {
        // With no GameCamera instance there is no ray origin, so a message is returned instead of
        // throwing.
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (camera == null) return "voxel_meshdebug: no game camera";
        // RaycastAll gives hits in no guaranteed order, so the loop below finds the nearest
        // terrain hit itself instead of taking the first element.
        RaycastHit[] hits = Physics.RaycastAll(camera.position, camera.forward, 100f);
        bool hasHit = false;
        RaycastHit nearest = default;
        foreach (RaycastHit hit in hits)
        {
            // Only colliders with a Heightmap component count, so other objects in front of the
            // terrain are looked through rather than ending the search.
            if (hit.collider == null || hit.collider.GetComponent<Heightmap>() == null) continue;
            // hasHit keeps the default-initialised nearest from being used as a real distance on
            // the first qualifying hit.
            if (!hasHit || hit.distance < nearest.distance) { nearest = hit; hasHit = true; }
        }
        if (!hasHit) return "voxel_meshdebug: no terrain under the crosshair (within 100 m)";
        return Capture(nearest.point, requestedRadius);
    }

    internal static string Capture(Vector3 point, float requestedRadius)
    {
        // Example: a request of 20 becomes 12 and 0.5 becomes 1. This bounds the capture sphere
        // that every analysis below filters by.
        float radius = Mathf.Clamp(requestedRadius, MinRadius, MaxRadius);
        // Any exception from gathering, analysing or writing is logged with its stack trace and
        // reduced to a one-line reply, so the command never throws back to its caller.
        try { return CaptureInner(point, radius); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"seam capture failed: {e}");
            return $"voxel_meshdebug failed: {e.GetType().Name}: {e.Message}";
        }
    }

    private static string CaptureInner(Vector3 point, float radius)
    {
        // Each snapshot is one brick mesh near the point together with its renderers and rebuild
        // comparison data; an empty list still produces a full set of files.
        List<MeshSnapshot> snapshots = VoxelZone.CaptureSeamMeshes(point, radius);
        var meshes = new List<CapturedMesh>(snapshots.Count);
        var topologyMeshes = new List<SeamMesh>(snapshots.Count);
        var materialTopologyMeshes = new List<SeamMaterialMesh>(snapshots.Count);
        // The Core analyses take Float3 rather than Unity vectors, so the point and every vertex
        // list are converted once here.
        var worldPoint = new Float3(point.x, point.y, point.z);
        foreach (MeshSnapshot snapshot in snapshots)
        {
            CapturedMesh mesh = CopyMesh(snapshot);
            meshes.Add(mesh);
            var vertices = new List<Float3>(mesh.Vertices.Length);
            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                Vector3 vertex = mesh.Vertices[i];
                vertices.Add(new Float3(vertex.x, vertex.y, vertex.z));
            }
            // Positions are the world-space copies from CopyMesh, so edges from different bricks
            // can be matched by position.
            topologyMeshes.Add(new SeamMesh(snapshot.Name, vertices, mesh.Triangles));
            // The submesh index serves as the material slot number, so slotN in the reports means
            // the Nth submesh of that mesh.
            var materialSubmeshes = new List<SeamSubmesh>(mesh.SubmeshTriangles.Length);
            for (int i = 0; i < mesh.SubmeshTriangles.Length; i++)
                materialSubmeshes.Add(new SeamSubmesh(i, mesh.SubmeshTriangles[i]));
            // Per-mesh boundary analysis is stored on the captured mesh for the report's per-mesh
            // section; the combined analysis over all meshes runs after the loop.
            mesh.PaintBoundaries = SubmeshTopology.Analyze(
                vertices,
                materialSubmeshes,
                worldPoint,
                radius,
                int.MaxValue);
            materialTopologyMeshes.Add(new SeamMaterialMesh(
                snapshot.Name,
                vertices,
                materialSubmeshes));
        }
        // Tolerances scale with the first snapshot's Scale only. With Scale 1 the strict weld
        // tolerance is 0.00001 and the coarse one 0.001, a hundredfold gap; an empty capture falls
        // back to Scale 1.
        float scale = snapshots.Count > 0 ? snapshots[0].Scale : 1f;
        float strictTolerance = scale * 0.00001f;
        float coarseTolerance = scale * 0.001f;
        // The strict pass keeps up to 64 issue records, and the report prints them one per line.
        SeamTopologyResult strict = SeamTopology.Analyze(topologyMeshes, worldPoint,
            radius, strictTolerance, maxIssues: 64);
        // The coarse pass is called with maxIssues 0. Only its counts are read, to tell edges that
        // weld at the looser tolerance from true holes.
        SeamTopologyResult coarse = SeamTopology.Analyze(topologyMeshes, worldPoint,
            radius, coarseTolerance, maxIssues: 0);
        // Combined boundary analysis over every mesh at the strict tolerance; its Boundaries list
        // feeds material-boundaries.tsv and its BoundaryEdges count feeds Assessment.
        SubmeshTopologyResult paintBoundaries = SubmeshTopology.Analyze(
            materialTopologyMeshes, worldPoint, radius, strictTolerance, int.MaxValue);
        // Both summaries work on the world-space copies, not on the live meshes.
        ChannelSummary channels = AnalyzeChannels(meshes, point, radius, strictTolerance);
        RendererSummary renderers = AnalyzeRenderers(meshes);

        string root = Path.Combine(BepInEx.Paths.ConfigPath, "Ralderix-Seams");
        // The folder name is the UTC time to the millisecond with a literal Z suffix, so repeated
        // captures land in separate folders.
        string stamp = string.Format("seam-{0:yyyyMMdd-HHmmss-fff}Z",
            DateTime.UtcNow);
        string directory = Path.Combine(root, stamp);
        // CreateDirectory also creates the Ralderix-Seams root when it does not exist yet.
        Directory.CreateDirectory(directory);
        // Files are written one after another; an exception in a later writer reaches Capture's
        // catch and leaves the earlier files on disk.
        WriteReport(Path.Combine(directory, "report.txt"), point, radius, meshes, strict,
            coarse, paintBoundaries, channels, renderers, strictTolerance, coarseTolerance);
        WriteObj(Path.Combine(directory, "meshes.obj"), point, radius, meshes);
        WriteVertices(Path.Combine(directory, "vertices.tsv"), meshes);
        WriteMaterialBoundaries(
            Path.Combine(directory, "material-boundaries.tsv"),
            paintBoundaries);
        // The reply gives the path relative to the config directory, which is the folder the user
        // is told to send.
        string relative = Path.Combine("Ralderix-Seams", stamp);
        // WriteReport computes the same Assessment from the same inputs, so the reply and
        // report.txt show identical text.
        string assessment = Assessment(meshes, strict, coarse, paintBoundaries,
            channels, renderers);
        Plugin.Log.LogInfo($"[SeamDebug] point={Format(point)} radius={radius:F2} " +
            $"meshes={meshes.Count} assessment='{assessment}' capture='{directory}'");
        return $"voxel_meshdebug: {assessment}; send {relative}";
    }

    /// <summary>
    /// Per-brick state produced by VoxelZone.CaptureSeamMeshes and only read in this class: the
    /// mesh, its renderers and collider, scheduling flags, counts and deltas from a fresh rebuild,
    /// and encoded samples that the report copies verbatim.
    /// </summary>
    internal sealed class MeshSnapshot
    {
        internal string Name;
        internal Vector2i ZoneKey;
        internal Int3 BrickCoord;
        internal Vector3 ZonePosition;
        /// <summary>
        /// Scale drives the weld tolerances, the brick size (Scale * 16) and the zone size (Scale *
        /// ZoneWidth) in the report.
        /// </summary>
        internal float Scale;
        internal int ZoneWidth;
        internal Mesh Mesh;
        /// <summary>
        /// Renderer's transform places vertices in world space; SourceRenderer is compared against
        /// it in AnalyzeRenderers.
        /// </summary>
        internal MeshRenderer Renderer, SourceRenderer;
        internal MeshCollider Collider;
        internal bool Pending, ReadyToComplete;
        internal int PendingQueueCount;
        internal bool BrickQueued, DeferredRepairQueued;
        internal int ExpectedVertexCount, ExpectedTriangleIndexCount;
        /// <summary>
        /// If any mesh has FreshMatches false, Assessment reports stale geometry before looking at
        /// any other result.
        /// </summary>
        internal bool FreshMatches;
        internal float MaxPositionDelta, MaxNormalDelta;
        internal int TriangleMismatches;
        internal Int3 SampleOrigin, SampleDims;
        internal string SamplesBase64;
    }

    /// <summary>
    /// World-space copy of one snapshot's mesh plus derived index data; every analysis and writer
    /// reads these copies.
    /// </summary>
    private sealed class CapturedMesh
    {
        internal MeshSnapshot Snapshot;
        internal Vector3[] Vertices, Normals;
        internal Vector4[] Tangents;
        internal Vector2[] Uvs;
        internal Color32[] Colors;
        internal int[] Triangles;
        /// <summary>
        /// Per-submesh index arrays into Vertices; Triangles is their concatenation in submesh
        /// order.
        /// </summary>
        internal int[][] SubmeshTriangles;
        /// <summary>
        /// Per vertex, an ascending comma-separated list of the submeshes that use it, or an empty
        /// string when no triangle references it.
        /// </summary>
        internal string[] VertexSubmeshes;
        /// <summary>
        /// Result of the per-mesh submesh boundary analysis, set in CaptureInner after CopyMesh
        /// returns.
        /// </summary>
        internal SubmeshTopologyResult PaintBoundaries;
    }

    /// <summary>
    /// Attribute values of one vertex inside the capture sphere. MeshIndex lets same-mesh pairs be
    /// skipped, and ZoneKey splits UV and color mismatches into same-zone and cross-zone counts.
    /// </summary>
    private sealed class VertexRef
    {
        internal int MeshIndex;
        internal Vector2i ZoneKey;
        internal Vector3 Normal;
        internal Vector4 Tangent;
        internal Vector2 Uv;
        internal Color32 Color;
    }

    /// <summary>
    /// Pairs the welder handle with its vertex so the handle can be resolved after all welding is
    /// done.
    /// </summary>
    private sealed class WeldedVertexRef
    {
        internal int Handle;
        internal VertexRef Vertex;
    }

    /// <summary>
    /// Every field counts vertex pairs from different meshes at one welded position, not single
    /// vertices.
    /// </summary>
    private sealed class ChannelSummary
    {
        internal int SharedPositions, NormalMismatches, TangentMismatches,
            SameZoneUvMismatches, SameZoneColorMismatches,
            CrossZoneUvMismatches, CrossZoneColorMismatches;
    }

    /// <summary>
    /// BrickPairDifferences counts unordered brick renderer pairs that differ; SourceDifferences
    /// counts bricks whose renderer differs from its source renderer.
    /// </summary>
    private sealed class RendererSummary
    {
        internal int BrickPairDifferences, SourceDifferences;
    }

    /// <summary>
    /// Copies a snapshot's mesh into world space and records, for each vertex, which submeshes
    /// reference it.
    /// </summary>
    private static CapturedMesh CopyMesh(MeshSnapshot snapshot)
    {
        Mesh source = snapshot.Mesh;
        Vector3[] vertices = source.vertices;
        Vector3[] normals = source.normals;
        Vector4[] tangents = source.tangents;
        Transform transform = snapshot.Renderer != null ? snapshot.Renderer.transform : null;
        var world = new Vector3[vertices.Length];
        var worldNormals = new Vector3[normals.Length];
        var worldTangents = new Vector4[tangents.Length];
        // Sized by subMeshCount, so each material slot keeps its own index array even when it is
        // empty.
        var submeshes = new int[source.subMeshCount][];
        // Membership lists are created only for vertices that a triangle references; the rest stay
        // null and are reported as an empty string.
        var submeshMembership = new List<int>[vertices.Length];
        var allTriangles = new List<int>();
        for (int submesh = 0; submesh < source.subMeshCount; submesh++)
        {
            int[] indices = source.GetTriangles(submesh);
            submeshes[submesh] = indices;
            allTriangles.AddRange(indices);
            for (int i = 0; i < indices.Length; i++)
            {
                int vertex = indices[i];
                List<int> slots = submeshMembership[vertex];
                if (slots == null)
                    slots = submeshMembership[vertex] = new List<int>();
                // Submeshes are visited in increasing order, so checking only the last entry
                // prevents duplicates. A vertex used by many triangles in submeshes 0 and 2 ends
                // as [0,2].
                if (slots.Count == 0 || slots[slots.Count - 1] != submesh)
                    slots.Add(submesh);
            }
        }
        var vertexSubmeshes = new string[vertices.Length];
        for (int i = 0; i < submeshMembership.Length; i++)
        {
            vertexSubmeshes[i] = submeshMembership[i] == null
                ? string.Empty
                : string.Join(",", submeshMembership[i]);
        }
        // With a renderer, TransformPoint applies the full transform. Without one, positions are
        // only shifted by ZonePosition, and normals and tangents keep their mesh-space directions.
        for (int i = 0; i < vertices.Length; i++)
            world[i] = transform != null ? transform.TransformPoint(vertices[i]) : vertices[i] + snapshot.ZonePosition;
        for (int i = 0; i < normals.Length; i++)
            worldNormals[i] = transform != null ? transform.TransformDirection(normals[i]).normalized : normals[i];
        for (int i = 0; i < tangents.Length; i++)
        {
            Vector3 tangent = new Vector3(tangents[i].x, tangents[i].y, tangents[i].z);
            tangent = transform != null ? transform.TransformDirection(tangent).normalized : tangent;
            // Only xyz is transformed; w, the tangent handedness sign in Unity's convention, is
            // copied unchanged.
            worldTangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[i].w);
        }
        return new CapturedMesh
        {
            Snapshot = snapshot,
            Vertices = world,
            Normals = worldNormals,
            Tangents = worldTangents,
            Uvs = source.uv,
            Colors = source.colors32,
            Triangles = allTriangles.ToArray(),
            SubmeshTriangles = submeshes,
            VertexSubmeshes = vertexSubmeshes
        };
    }

    /// <summary>
    /// Finds positions shared by vertices of different meshes inside the sphere and counts how
    /// their normals, tangents, UVs and colors disagree.
    /// </summary>
    private static ChannelSummary AnalyzeChannels(List<CapturedMesh> meshes, Vector3 point,
        float radius, float tolerance)
    {
        var refs = new List<WeldedVertexRef>();
        var welder = new SeamPointWelder(tolerance);
        for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
        {
            CapturedMesh mesh = meshes[meshIndex];
            for (int index = 0; index < mesh.Vertices.Length; index++)
            {
                // Compares squared distances to skip the square root; with radius 4, a vertex
                // counts when its squared distance from the point is at most 16.
                if ((mesh.Vertices[index] - point).sqrMagnitude > radius * radius) continue;
                Vector3 v = mesh.Vertices[index];
                refs.Add(new WeldedVertexRef
                {
                    Handle = welder.Weld(new Float3(v.x, v.y, v.z)),
                    Vertex = new VertexRef
                    {
                        MeshIndex = meshIndex,
                        ZoneKey = mesh.Snapshot.ZoneKey,
                        Normal = At(mesh.Normals, index, Vector3.zero),
                        Tangent = At(mesh.Tangents, index, Vector4.zero),
                        Uv = At(mesh.Uvs, index, Vector2.zero),
                        Color = At(mesh.Colors, index, default)
                    }
                });
            }
        }
        // Buckets group vertices whose handles resolve to the same key, giving one bucket per
        // welded position.
        var buckets = new Dictionary<int, List<VertexRef>>();
        for (int i = 0; i < refs.Count; i++)
        {
            WeldedVertexRef entry = refs[i];
            int key = welder.Resolve(entry.Handle);
            if (!buckets.TryGetValue(key, out List<VertexRef> bucket))
            {
                bucket = new List<VertexRef>();
                buckets.Add(key, bucket);
            }
            bucket.Add(entry.Vertex);
        }
        var result = new ChannelSummary();
        foreach (List<VertexRef> bucket in buckets.Values)
        {
            // Compares every pair in a bucket: a position shared by three meshes gives three
            // pairs.
            for (int a = 0; a < bucket.Count; a++)
            {
                for (int b = a + 1; b < bucket.Count; b++)
                {
                    VertexRef va = bucket[a];
                    VertexRef vb = bucket[b];
                    // Same-mesh pairs are skipped, so only seams between separate meshes are
                    // counted.
                    if (va.MeshIndex == vb.MeshIndex) continue;
                    result.SharedPositions++;
                    // The threshold applies to squared length, so a difference longer than 0.00001
                    // counts; normals differing by 0.00002 in x give 4e-10 and are counted.
                    if ((va.Normal - vb.Normal).sqrMagnitude > 1e-10f) result.NormalMismatches++;
                    if ((va.Tangent - vb.Tangent).sqrMagnitude > 1e-10f) result.TangentMismatches++;
                    // Zone keys only split UV and color mismatches; normals and tangents count the
                    // same either way.
                    bool sameZone = va.ZoneKey == vb.ZoneKey;
                    if ((va.Uv - vb.Uv).sqrMagnitude > 1e-10f)
                    {
                        if (sameZone) result.SameZoneUvMismatches++;
                        else result.CrossZoneUvMismatches++;
                    }
                    // Color32 is compared byte for byte, with no tolerance.
                    if (!va.Color.Equals(vb.Color))
                    {
                        if (sameZone) result.SameZoneColorMismatches++;
                        else result.CrossZoneColorMismatches++;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// With n meshes this makes n source checks and n(n-1)/2 pair checks; four meshes give 4 and 6.
    /// </summary>
    private static RendererSummary AnalyzeRenderers(List<CapturedMesh> meshes)
    {
        var result = new RendererSummary();
        for (int i = 0; i < meshes.Count; i++)
        {
            MeshSnapshot a = meshes[i].Snapshot;
            if (!RendererEquivalent(a.Renderer, a.SourceRenderer, true)) result.SourceDifferences++;
            for (int j = i + 1; j < meshes.Count; j++)
                if (!RendererEquivalent(a.Renderer, meshes[j].Snapshot.Renderer, false))
                    result.BrickPairDifferences++;
        }
        return result;
    }

    private static bool RendererEquivalent(MeshRenderer a, MeshRenderer b, bool sourceRenderer)
    {
        // Two null renderers count as equal, and exactly one null counts as different.
        if (a == null || b == null) return a == b;
        // Compares probe, lightmap, shadow and occlusion settings, then materials, and only
        // whether a property block exists, not its contents.
        return a.lightProbeUsage == b.lightProbeUsage
            && a.reflectionProbeUsage == b.reflectionProbeUsage
            && a.probeAnchor == b.probeAnchor
            && a.lightmapIndex == b.lightmapIndex
            && a.realtimeLightmapIndex == b.realtimeLightmapIndex
            && a.lightmapScaleOffset == b.lightmapScaleOffset
            && a.realtimeLightmapScaleOffset == b.realtimeLightmapScaleOffset
            && a.shadowCastingMode == b.shadowCastingMode
            && a.receiveShadows == b.receiveShadows
            && a.allowOcclusionWhenDynamic == b.allowOcclusionWhenDynamic
            && MaterialsEquivalent(a, b, sourceRenderer)
            && a.HasPropertyBlock() == b.HasPropertyBlock();
    }

    private static bool MaterialsEquivalent(MeshRenderer a, MeshRenderer b, bool sourceRenderer)
    {
        Material[] left = a.sharedMaterials;
        Material[] right = b.sharedMaterials;
        // Source mode requires the brick to have exactly one material that is the very same object
        // as the source renderer's shared material.
        if (sourceRenderer)
        {
            Material sourceMaterial = b.sharedMaterial;
            return left.Length == 1 && sourceMaterial != null && left[0] == sourceMaterial;
        }
        // Pair mode requires one material on each side, so the loop below runs exactly once.
        if (left.Length != 1 || right.Length != 1) return false;
        for (int i = 0; i < left.Length; i++)
        {
            Material l = left[i], r = right[i];
            if (l == null || r == null)
            {
                if (l != r) return false;
            }
            else if (l.shader != r.shader || l.renderQueue != r.renderQueue) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the first matching diagnosis in a fixed order, from stale geometry through holes,
    /// shading channels, non-manifold edges and material boundaries to renderer state; later checks
    /// are reached only when all earlier ones are clean.
    /// </summary>
    private static string Assessment(List<CapturedMesh> meshes, SeamTopologyResult strict,
        SeamTopologyResult coarse, SubmeshTopologyResult paintBoundaries,
        ChannelSummary channels, RendererSummary renderers)
    {
        if (meshes.Count == 0) return "no voxel brick mesh intersects the capture sphere";
        int stale = 0;
        for (int i = 0; i < meshes.Count; i++) if (!meshes[i].Snapshot.FreshMatches) stale++;
        if (stale > 0) return $"STALE GEOMETRY: {stale} mesh(es) differ from a fresh live-SDF build";
        // Edges unmatched at strict tolerance but matched at coarse tolerance are cracks; e.g.
        // strict 5 and coarse 2 give 3 crack edges. The wording assumes a Scale of 1, where the
        // coarse tolerance is 0.001.
        if (strict.UnmatchedEdges > 0 && coarse.UnmatchedEdges < strict.UnmatchedEdges)
            return $"POSITIONAL CRACK: {strict.UnmatchedEdges - coarse.UnmatchedEdges} edge(s) weld only at 1 mm tolerance";
        // Edges still unmatched at the coarse tolerance are reported as holes, using the strict
        // count.
        if (strict.UnmatchedEdges > 0) return $"GEOMETRIC HOLE: {strict.UnmatchedEdges} unmatched edge(s) near the hit";
        if (channels.NormalMismatches > 0 || channels.TangentMismatches > 0)
            return $"SHADING CHANNEL SEAM: normals={channels.NormalMismatches}, tangents={channels.TangentMismatches}";
        if (channels.SameZoneUvMismatches > 0 || channels.SameZoneColorMismatches > 0)
            return $"SAME-ZONE ATTRIBUTE SEAM: uv={channels.SameZoneUvMismatches}, colors={channels.SameZoneColorMismatches}";
        if (strict.NonManifoldEdges > 0)
            return $"geometry welded; {strict.NonManifoldEdges} non-manifold edge(s) (possible Surface Nets saddle pinch)";
        if (paintBoundaries.BoundaryEdges > 0)
            return $"UNEXPECTED MATERIAL BOUNDARY: {paintBoundaries.BoundaryEdges} cross-material edge(s) near the hit";
        if (renderers.BrickPairDifferences > 0 || renderers.SourceDifferences > 0)
            return $"RENDERER STATE SEAM: brickPairs={renderers.BrickPairDifferences}, brickVsSource={renderers.SourceDifferences}";
        return "geometry and shared shading channels agree; suspect per-renderer lighting/probes or shader";
    }

    private static void WriteReport(string path, Vector3 point, float radius, List<CapturedMesh> meshes,
        SeamTopologyResult strict, SeamTopologyResult coarse, SubmeshTopologyResult paintBoundaries,
        ChannelSummary channels, RendererSummary renderers,
        float strictTolerance, float coarseTolerance)
    {
        // Builds the whole report in memory and writes it in one call at the end.
        var text = new StringBuilder(32 * 1024);
        text.AppendLine("Ralderix seam capture");
        text.AppendLine($"plugin={Plugin.PluginVersion} utc={DateTime.UtcNow:O} frame={Time.frameCount}");
        text.AppendLine($"point={Format(point)} radius={F(radius)} meshes={meshes.Count}");
        if (meshes.Count > 0)
        {
            // Grid sizes come from the first mesh; e.g. Scale 0.25 gives a brick size of 4.
            float brick = meshes[0].Snapshot.Scale * 16f;
            float zone = meshes[0].Snapshot.Scale * meshes[0].Snapshot.ZoneWidth;
            // Plane distances show how close the hit lies to brick and zone boundaries, which
            // helps decide whether a defect sits on a seam.
            text.AppendLine("grid brickSize=" + F(brick) + " zoneSize=" + F(zone) +
                " brickPlaneDistance=" + Format(GridDistance(point, brick)) +
                " zonePlaneDistanceXZ=" + Format(ZoneGridDistance(point, zone)));
        }
        text.AppendLine("assessment=" + Assessment(meshes, strict, coarse,
            paintBoundaries, channels, renderers));
        text.AppendLine();
        text.AppendLine("TOPOLOGY");
        text.AppendLine($"strictTolerance={F(strictTolerance)} edges={strict.EdgeCount} " +
            $"crossMeshWelds={strict.WeldedCrossMeshEdges} " +
            $"unmatched={strict.UnmatchedEdges} nonManifold={strict.NonManifoldEdges}");
        text.AppendLine($"coarseTolerance={F(coarseTolerance)} edges={coarse.EdgeCount} " +
            $"crossMeshWelds={coarse.WeldedCrossMeshEdges} " +
            $"unmatched={coarse.UnmatchedEdges} nonManifold={coarse.NonManifoldEdges}");
        // Lists the strict pass's issue records, at most 64 as requested in CaptureInner.
        for (int i = 0; i < strict.Issues.Count; i++)
        {
            SeamEdgeIssue issue = strict.Issues[i];
            text.AppendLine($"issue[{i}] uses={issue.Uses} meshes={issue.MeshCount} " +
                "a=" + Format(issue.Start) + " b=" + Format(issue.End));
        }
        text.AppendLine();
        text.AppendLine("SUBMESH MATERIAL TOPOLOGY");
        int crossMeshMaterialBoundaries = 0;
        // A boundary whose MeshCount exceeds 1 involves edges from more than one mesh.
        for (int i = 0; i < paintBoundaries.Boundaries.Count; i++)
            if (paintBoundaries.Boundaries[i].MeshCount > 1) crossMeshMaterialBoundaries++;
        text.AppendLine($"crossMaterialEdges={paintBoundaries.BoundaryEdges} " +
            $"crossMeshMaterialEdges={crossMeshMaterialBoundaries}");
        for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
        {
            CapturedMesh mesh = meshes[meshIndex];
            SubmeshTopologyResult result = mesh.PaintBoundaries;
            text.AppendLine($"mesh[{meshIndex}] submeshes={mesh.SubmeshTriangles.Length} " +
                $"edges={result.EdgeCount} crossMaterial={result.BoundaryEdges} " +
                $"open={result.OpenEdges} nonManifold={result.NonManifoldEdges}");
            // At most 64 boundaries per mesh are printed to keep the report readable.
            for (int boundary = 0; boundary < Math.Min(result.Boundaries.Count, 64); boundary++)
            {
                SubmeshBoundaryEdge edge = result.Boundaries[boundary];
                text.AppendLine($"  boundary[{boundary}] slots={MaterialSlot(edge.FirstSlot)}->" +
                    $"{MaterialSlot(edge.SecondSlot)} meshes={edge.MeshCount} " +
                    "a=" + Format(edge.Start) + " b=" + Format(edge.End));
            }
        }
        // The TSV holds every boundary of the combined analysis, not the per-mesh lists above.
        text.AppendLine("Full boundary list: material-boundaries.tsv");
        text.AppendLine();
        text.AppendLine("SHARED VERTEX CHANNELS");
        text.AppendLine($"pairs={channels.SharedPositions} normalsMismatch={channels.NormalMismatches} " +
            $"tangentsMismatch={channels.TangentMismatches} " +
            $"sameZoneUvMismatch={channels.SameZoneUvMismatches} " +
            $"sameZoneColorMismatch={channels.SameZoneColorMismatches} " +
            $"crossZoneUvMismatch={channels.CrossZoneUvMismatches} " +
            $"crossZoneColorMismatch={channels.CrossZoneColorMismatches}");
        text.AppendLine("Cross-zone UV/color differences are recorded but not diagnosed: vanilla terrain mapping resets UV0 per zone.");
        text.AppendLine();
        text.AppendLine("RENDERER STATE");
        text.AppendLine($"brickPairDifferences={renderers.BrickPairDifferences} " +
            $"brickVsSourceDifferences={renderers.SourceDifferences}");
        text.AppendLine();
        text.AppendLine("MESHES");
        // Appends one detailed block per captured mesh, in capture order.
        for (int i = 0; i < meshes.Count; i++) AppendMeshReport(text, i, meshes[i]);
        File.WriteAllText(path, text.ToString());
    }

    /// <summary>
    /// Places each mesh's actual array counts beside the expected counts and deltas from the fresh
    /// rebuild, then its scheduling flags, renderer state and sample data.
    /// </summary>
    private static void AppendMeshReport(StringBuilder text, int index, CapturedMesh mesh)
    {
        MeshSnapshot s = mesh.Snapshot;
        text.AppendLine($"mesh[{index}] name='{s.Name}' zone=({s.ZoneKey.x},{s.ZoneKey.y}) " +
            $"brick=({s.BrickCoord.X},{s.BrickCoord.Y},{s.BrickCoord.Z}) " +
            "zoneOrigin=" + Format(s.ZonePosition));
        text.AppendLine($"  actual vertices={mesh.Vertices.Length} triangleIndices={mesh.Triangles.Length} " +
            $"normals={mesh.Normals.Length} tangents={mesh.Tangents.Length} " +
            $"uv0={mesh.Uvs.Length} colors={mesh.Colors.Length}");
        for (int submesh = 0; submesh < mesh.SubmeshTriangles.Length; submesh++)
        {
            text.AppendLine($"  submesh[{submesh}] triangleIndices={mesh.SubmeshTriangles[submesh].Length} " +
                $"triangles={mesh.SubmeshTriangles[submesh].Length / 3}");
        }
        text.AppendLine($"  liveSdfFreshMatch={s.FreshMatches} expectedVertices={s.ExpectedVertexCount} " +
            $"expectedTriangleIndices={s.ExpectedTriangleIndexCount} " +
            "maxPositionDelta=" + F(s.MaxPositionDelta) + " maxNormalDelta=" + F(s.MaxNormalDelta) + " " +
            $"triangleMismatches={s.TriangleMismatches}");
        text.AppendLine($"  scheduling pending={s.Pending} readyToComplete={s.ReadyToComplete} " +
            $"pendingQueue={s.PendingQueueCount} brickQueued={s.BrickQueued} " +
            $"deferredRepairQueued={s.DeferredRepairQueued}");
        // colliderSameMesh is a reference check between the collider's mesh and the snapshot mesh.
        text.AppendLine($"  colliderSameMesh={(s.Collider != null && s.Collider.sharedMesh == s.Mesh)} " +
            $"rendererActive={(s.Renderer != null && s.Renderer.gameObject.activeInHierarchy)}");
        AppendRenderer(text, "brickRenderer", s.Renderer);
        AppendRenderer(text, "sourceHeightmapRenderer", s.SourceRenderer);
        text.AppendLine($"  sdf encoding=sbyte-base64 dims={s.SampleDims.X}x{s.SampleDims.Y}x{s.SampleDims.Z} " +
            $"origin=({s.SampleOrigin.X},{s.SampleOrigin.Y},{s.SampleOrigin.Z}) x-fastest");
        // Samples are copied exactly as stored in the snapshot, with dims and origin on the line
        // before so they can be decoded.
        text.AppendLine("  sdf=" + s.SamplesBase64);
    }

    /// <summary>
    /// Writes one summary line for a renderer, then every material slot in full.
    /// </summary>
    private static void AppendRenderer(StringBuilder text, string label, MeshRenderer renderer)
    {
        if (renderer == null)
        {
            text.AppendLine("  " + label + "=<null>");
            return;
        }
        Material material = renderer.sharedMaterial;
        text.AppendLine($"  {label} enabled={renderer.enabled} lightProbes={renderer.lightProbeUsage} " +
            $"reflectionProbes={renderer.reflectionProbeUsage} probeAnchor='" +
            (renderer.probeAnchor != null ? renderer.probeAnchor.name : "<null>") + "' " +
            $"lightmapIndex={renderer.lightmapIndex} realtimeLightmapIndex={renderer.realtimeLightmapIndex} " +
            $"shadows={renderer.shadowCastingMode} receiveShadows={renderer.receiveShadows} " +
            "lightmapScaleOffset=" + Format(renderer.lightmapScaleOffset) +
            " realtimeLightmapScaleOffset=" + Format(renderer.realtimeLightmapScaleOffset) +
            " boundsCenter=" + Format(renderer.bounds.center) + " boundsSize=" + Format(renderer.bounds.size) + " " +
            $"occlusion={renderer.allowOcclusionWhenDynamic} propertyBlock={renderer.HasPropertyBlock()} " +
            "material='" + (material != null ? material.name : "<null>") + "' " +
            $"materialId={(material != null ? material.GetInstanceID() : 0)} " +
            "shader='" + (material != null && material.shader != null ? material.shader.name : "<null>") + "'");
        Material[] materials = renderer.sharedMaterials;
        for (int i = 0; i < materials.Length; i++)
            AppendMaterial(text, $"{label}.material[{i}]", materials[i]);
        // With several material slots, only the first and the last are diffed.
        if (materials.Length > 1)
        {
            AppendMaterialDifferences(text,
                $"{label}.material[0-vs-{materials.Length - 1}]",
                materials[0], materials[materials.Length - 1]);
        }
    }

    /// <summary>
    /// Lists every property the material's shader enumerates, then the _depth float array.
    /// </summary>
    private static void AppendMaterial(StringBuilder text, string label, Material material)
    {
        if (material == null)
        {
            text.AppendLine("    " + label + "=<null>");
            return;
        }
        Shader shader = material.shader;
        // shaderKeywords is guarded against null so the join always gets an array.
        string keywords = string.Join(",", material.shaderKeywords ?? Array.Empty<string>());
        text.AppendLine($"    {label} name='{material.name}' id={material.GetInstanceID()} " +
            "shader='" + (shader != null ? shader.name : "<null>") + "' " +
            $"queue={material.renderQueue} instancing={material.enableInstancing} " +
            $"doubleSidedGI={material.doubleSidedGI} giFlags={material.globalIlluminationFlags} " +
            "keywords='" + keywords + "'");
        // Without a shader there is no property list to enumerate, so the _depth line is skipped
        // too.
        if (shader == null) return;
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            string name = shader.GetPropertyName(i);
            ShaderPropertyType type = shader.GetPropertyType(i);
            text.AppendLine($"      {name} ({type})={MaterialPropertyValue(material, name, type)}");
        }
        text.AppendLine("      _depth (float[])=" + FloatArrayValue(material, OceanDepth));
    }

    private static void AppendMaterialDifferences(StringBuilder text, string label,
        Material left, Material right)
    {
        text.AppendLine("    " + label + " differences:");
        if (left == null || right == null)
        {
            text.AppendLine($"      material-null left={left == null} right={right == null}");
            return;
        }
        int differences = 0;
        if (left.shader != right.shader)
        {
            AppendDifference(text, "shader",
                left.shader != null ? left.shader.name : "<null>",
                right.shader != null ? right.shader.name : "<null>");
            differences++;
        }
        if (left.renderQueue != right.renderQueue)
        {
            AppendDifference(text, "renderQueue", left.renderQueue.ToString(Invariant), right.renderQueue.ToString(Invariant));
            differences++;
        }
        string leftKeywords = string.Join(",", left.shaderKeywords ?? Array.Empty<string>());
        string rightKeywords = string.Join(",", right.shaderKeywords ?? Array.Empty<string>());
        if (!string.Equals(leftKeywords, rightKeywords, StringComparison.Ordinal))
        {
            AppendDifference(text, "keywords", leftKeywords, rightKeywords);
            differences++;
        }
        // Properties are compared only when both materials share one shader object, since
        // different shaders can list different properties.
        Shader shader = left.shader == right.shader ? left.shader : null;
        if (shader != null)
        {
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                string leftValue = MaterialPropertyValue(left, name, type);
                string rightValue = MaterialPropertyValue(right, name, type);
                // Values are compared as formatted strings; round-trip formatting gives distinct
                // floats distinct strings.
                if (!string.Equals(leftValue, rightValue, StringComparison.Ordinal))
                {
                    AppendDifference(text, name, leftValue, rightValue);
                    differences++;
                }
            }
        }
        string leftDepth = FloatArrayValue(left, OceanDepth);
        string rightDepth = FloatArrayValue(right, OceanDepth);
        if (!string.Equals(leftDepth, rightDepth, StringComparison.Ordinal))
        {
            AppendDifference(text, OceanDepth, leftDepth, rightDepth);
            differences++;
        }
        if (differences == 0) text.AppendLine("      <none>");
    }

    private static void AppendDifference(StringBuilder text, string property,
        string left, string right)
    {
        text.AppendLine("      " + property + ": left=" + left + " right=" + right);
    }

    /// <summary>
    /// HasProperty is checked first so a missing property reads as &lt;missing&gt; instead of a
    /// default value.
    /// </summary>
    private static string MaterialPropertyValue(Material material, string property,
        ShaderPropertyType type)
    {
        if (!material.HasProperty(property)) return "<missing>";
        switch (type)
        {
            case ShaderPropertyType.Color: return Format(material.GetColor(property));
            case ShaderPropertyType.Vector: return Format(material.GetVector(property));
            // Float and Range properties are both read with GetFloat; any other type is labelled
            // unsupported.
            case ShaderPropertyType.Float:
            case ShaderPropertyType.Range: return F(material.GetFloat(property));
            case ShaderPropertyType.Texture:
                Texture texture = material.GetTexture(property);
                return DescribeTexture(texture) +
                    " scale=" + Format(material.GetTextureScale(property)) +
                    " offset=" + Format(material.GetTextureOffset(property));
            default: return $"<unsupported {type}>";
        }
    }

    /// <summary>
    /// Any exception becomes an error marker, so one unreadable array cannot stop the whole report.
    /// </summary>
    private static string FloatArrayValue(Material material, string property)
    {
        try
        {
            float[] value = material.GetFloatArray(property);
            if (value == null) return "<null>";
            var builder = new StringBuilder();
            builder.Append('[');
            for (int i = 0; i < value.Length; i++)
            {
                if (i > 0) builder.Append(',');
                builder.Append(F(value[i]));
            }
            builder.Append(']');
            return builder.ToString();
        }
        catch (Exception ex)
        {
            return "<error " + ex.GetType().Name + ": " + ex.Message + ">";
        }
    }

    /// <summary>
    /// Adds format and mip count only for Texture2D and RenderTexture; other texture types get the
    /// common fields only.
    /// </summary>
    private static string DescribeTexture(Texture texture)
    {
        if (texture == null) return "<null>";
        string value = $"'{texture.name}' id={texture.GetInstanceID()} " +
            $"size={texture.width}x{texture.height} filter={texture.filterMode} " +
            $"wrap={texture.wrapMode} aniso={texture.anisoLevel}";
        if (texture is Texture2D t2D) value += $" format={t2D.format} mips={t2D.mipmapCount}";
        else if (texture is RenderTexture renderTexture)
            value += $" format={renderTexture.format} mips={renderTexture.mipmapCount}";
        return value;
    }

    /// <summary>
    /// Writes every mesh as one OBJ, with one group and usemtl slot per submesh.
    /// </summary>
    private static void WriteObj(string path, Vector3 point, float radius, List<CapturedMesh> meshes)
    {
        var text = new StringBuilder(64 * 1024);
        text.AppendLine("# Ralderix seam capture; world-space geometry");
        text.AppendLine("# point " + Format(point) + " radius " + F(radius));
        // OBJ indices start at 1 and run across the whole file, so each mesh's indices are offset
        // by the counts written before it.
        int vertexBase = 1, uvBase = 1, normalBase = 1;
        for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
        {
            CapturedMesh mesh = meshes[meshIndex];
            text.AppendLine($"g mesh_{meshIndex}_{SafeName(mesh.Snapshot.Name)}");
            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                Vector3 v = mesh.Vertices[i];
                text.AppendLine("v " + F(v.x) + " " + F(v.y) + " " + F(v.z));
            }
            for (int i = 0; i < mesh.Uvs.Length; i++)
            {
                Vector2 uv = mesh.Uvs[i];
                text.AppendLine("vt " + F(uv.x) + " " + F(uv.y));
            }
            for (int i = 0; i < mesh.Normals.Length; i++)
            {
                Vector3 n = mesh.Normals[i];
                text.AppendLine("vn " + F(n.x) + " " + F(n.y) + " " + F(n.z));
            }
            // Faces reference UVs and normals only when both arrays match the vertex count;
            // otherwise they use positions alone, although vt and vn lines are still written.
            bool attributeArraysMatch = mesh.Uvs.Length == mesh.Vertices.Length
                && mesh.Normals.Length == mesh.Vertices.Length;
            for (int submesh = 0; submesh < mesh.SubmeshTriangles.Length; submesh++)
            {
                int[] indices = mesh.SubmeshTriangles[submesh];
                text.AppendLine($"g mesh_{meshIndex}_{SafeName(mesh.Snapshot.Name)}_submesh_{submesh}");
                text.AppendLine($"usemtl material_slot_{submesh}");
                for (int i = 0; i < indices.Length; i += 3)
                {
                    // Example: if mesh 0 had 100 vertices, local index 0 of mesh 1 is written as
                    // 101.
                    int a = vertexBase + indices[i], b = vertexBase + indices[i + 1], c = vertexBase + indices[i + 2];
                    text.AppendLine(attributeArraysMatch
                        ? $"f {a}/{uvBase + indices[i]}/{normalBase + indices[i]} " +
                            $"{b}/{uvBase + indices[i + 1]}/{normalBase + indices[i + 1]} " +
                            $"{c}/{uvBase + indices[i + 2]}/{normalBase + indices[i + 2]}"
                        : $"f {a} {b} {c}");
                }
            }
            // Bases advance by each array's own length, since UV and normal counts may differ from
            // the vertex count.
            vertexBase += mesh.Vertices.Length;
            uvBase += mesh.Uvs.Length;
            normalBase += mesh.Normals.Length;
        }
        File.WriteAllText(path, text.ToString());
    }

    /// <summary>
    /// Writes one row per vertex of every mesh, with world position, normal, tangent, UV, color and
    /// submesh membership.
    /// </summary>
    private static void WriteVertices(string path, List<CapturedMesh> meshes)
    {
        var text = new StringBuilder(64 * 1024);
        text.AppendLine("mesh\tvertex\tsubmeshes\tx\ty\tz\tnx\tny\tnz\ttx\tty\ttz\ttw\t" +
            "u\tv\tr\tg\tb\ta");
        for (int meshIndex = 0; meshIndex < meshes.Count; meshIndex++)
        {
            CapturedMesh mesh = meshes[meshIndex];
            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                Vector3 v = mesh.Vertices[i];
                Vector3 n = At(mesh.Normals, i, Vector3.zero);
                Vector4 t = At(mesh.Tangents, i, Vector4.zero);
                Vector2 uv = At(mesh.Uvs, i, Vector2.zero);
                // Channels shorter than the vertex array are written as zeros; colors are written
                // as 0 to 255 bytes.
                Color32 c = At(mesh.Colors, i, default(Color32));
                text.AppendLine($"{meshIndex}\t{i}\t{mesh.VertexSubmeshes[i]}\t" +
                    F(v.x) + "\t" + F(v.y) + "\t" + F(v.z) + "\t" +
                    F(n.x) + "\t" + F(n.y) + "\t" + F(n.z) + "\t" +
                    F(t.x) + "\t" + F(t.y) + "\t" + F(t.z) + "\t" + F(t.w) + "\t" +
                    F(uv.x) + "\t" + F(uv.y) + "\t" + c.r + "\t" + c.g + "\t" + c.b + "\t" + c.a);
            }
        }
        File.WriteAllText(path, text.ToString());
    }

    /// <summary>
    /// Writes every boundary of the combined analysis, with no cap on the row count.
    /// </summary>
    private static void WriteMaterialBoundaries(string path, SubmeshTopologyResult paintBoundaries)
    {
        var text = new StringBuilder(16 * 1024);
        text.AppendLine("boundary\tmeshCount\tfirstMaterialSlot\tsecondMaterialSlot" +
            "\tax\tay\taz\tbx\tby\tbz");
        for (int i = 0; i < paintBoundaries.Boundaries.Count; i++)
        {
            SubmeshBoundaryEdge edge = paintBoundaries.Boundaries[i];
            text.AppendLine($"{i}\t{edge.MeshCount}\t{MaterialSlot(edge.FirstSlot)}\t" +
                MaterialSlot(edge.SecondSlot) + "\t" + F(edge.Start.X) + "\t" +
                F(edge.Start.Y) + "\t" + F(edge.Start.Z) + "\t" +
                F(edge.End.X) + "\t" + F(edge.End.Y) + "\t" + F(edge.End.Z));
        }
        File.WriteAllText(path, text.ToString());
    }

    private static string MaterialSlot(int slot) { return $"slot{slot}"; }

    /// <summary>
    /// Per axis, the distance from the point to the nearest multiple of spacing.
    /// </summary>
    private static Vector3 GridDistance(Vector3 point, float spacing)
    {
        return new Vector3(DistanceToGrid(point.x, spacing), DistanceToGrid(point.y, spacing), DistanceToGrid(point.z, spacing));
    }

    private static Vector3 ZoneGridDistance(Vector3 point, float spacing)
    {
        // Zone planes are assumed at odd multiples of half the zone size, so the point is shifted
        // by half before measuring; with zone 64, x = 32 gives 0. Y is not measured.
        return new Vector3(DistanceToGrid(point.x - spacing * 0.5f, spacing), 0f, DistanceToGrid(point.z - spacing * 0.5f, spacing));
    }

    /// <summary>
    /// Repeat keeps the remainder in [0, spacing) even for negative values. With spacing 4, 5.5
    /// gives min(1.5, 2.5) = 1.5, and -1 gives min(3, 1) = 1.
    /// </summary>
    private static float DistanceToGrid(float value, float spacing)
    {
        float r = Mathf.Repeat(value, spacing);
        return Mathf.Min(r, spacing - r);
    }

    /// <summary>
    /// Returns the fallback when the index is outside the array, which covers meshes with fewer or
    /// no attribute entries.
    /// </summary>
    private static T At<T>(T[] values, int index, T fallback)
    {
        return index >= 0 && index < values.Length ? values[index] : fallback;
    }

    /// <summary>
    /// Replaces spaces, parentheses, slashes and commas so the mesh name stays a single token in
    /// OBJ group lines.
    /// </summary>
    private static string SafeName(string value)
    {
        return value.Replace(' ', '_').Replace('(', '_').Replace(')', '_').Replace('/', '_').Replace(',', '_');
    }

    /// <summary>
    /// "R" round-trip formatting in the invariant culture prints enough digits to tell tiny
    /// position differences apart.
    /// </summary>
    private static string F(float value) { return value.ToString("R", Invariant); }
    private static string Format(Vector2 value) { return "(" + F(value.x) + "," + F(value.y) + ")"; }
    private static string Format(Vector3 value) { return "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + ")"; }
    private static string Format(Vector4 value) { return "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + "," + F(value.w) + ")"; }
    private static string Format(Color value) { return "(" + F(value.r) + "," + F(value.g) + "," + F(value.b) + "," + F(value.a) + ")"; }
    private static string Format(Float3 value) { return "(" + F(value.X) + "," + F(value.Y) + "," + F(value.Z) + ")"; }
}
