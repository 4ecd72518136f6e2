/*
 * Rejects triangles that have bad indices, non-finite vertices or near-zero area, and either
 * counts them or copies the remaining triangles into a compact mesh. Both passes share
 * TriangleIsRejected. Sanitize uses a caller-supplied Scratch map so each referenced source vertex
 * is copied once and its triangles are rewritten to the new index.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core;

/// A triangle with a non-finite vertex or an area below a tiny threshold
/// cannot be oriented; removing only such slivers leaves every represented
/// surface intact.
public static class MeshTrianglePolicy
{
    public const float MinimumTriangleArea = 1e-5f;
    /// <summary>
    /// Comparing squared areas avoids a square root; the squared threshold is 1e-10.
    /// </summary>
    private const float MinimumTriangleAreaSquared =
        MinimumTriangleArea * MinimumTriangleArea;

    /// <summary>
    /// The finite checks come first. A NaN area would also fail the comparison, because NaN &gt;=
    /// anything is false.
    /// </summary>
    public static bool IsUsableTriangle(Float3 a, Float3 b, Float3 c)
        => IsFinite(a)
            && IsFinite(b)
            && IsFinite(c)
            && AreaSquared(a, b, c) >= MinimumTriangleAreaSquared;

    /// Squared triangle area: a quarter of the squared cross-product length.
    public static float AreaSquared(Float3 a, Float3 b, Float3 c)
    {
        var cross = Float3.Cross(b - a, c - a);
        // The cross product's length is twice the area. For example, (0,0,0), (1,0,0), (0,1,0)
        // gives cross (0,0,1), dot 1, times 0.25 = 0.25, which is the square of area 0.5.
        return Float3.Dot(cross, cross) * 0.25f;
    }

    public static int CountRejectedTriangles(MeshData source)
    {
        ValidateSource(source);
        var rejected = 0;
        // Steps one triangle at a time; ValidateSource guarantees the index count is a multiple of
        // three.
        for (int i = 0; i < source.Triangles.Count; i += 3)
            if (TriangleIsRejected(source, i))
                rejected++;
        return rejected;
    }

    /// Copies the accepted triangles into result with only the vertices they
    /// reference, in source triangle order, and returns the number rejected.
    public static int Sanitize(MeshData source, Scratch scratch, MeshData result)
    {
        ValidateSource(source);
        if (scratch == null) throw new ArgumentNullException(nameof(scratch));
        if (result == null) throw new ArgumentNullException(nameof(result));
        // If source and result were the same object, result.Clear would erase the source before it
        // is read.
        if (ReferenceEquals(source, result))
            throw new ArgumentException("source and result must differ", nameof(result));

        result.Clear();
        // Mappings from an earlier call are dropped so every index refers to the new result.
        scratch.VertexRemap.Clear();
        int rejected = 0;
        for (int i = 0; i < source.Triangles.Count; i += 3)
        {
            if (TriangleIsRejected(source, i))
            {
                rejected++;
                continue;
            }
            result.Triangles.Add(AddVertex(source.Triangles[i], source, scratch, result));
            result.Triangles.Add(AddVertex(source.Triangles[i + 1], source, scratch, result));
            result.Triangles.Add(AddVertex(source.Triangles[i + 2], source, scratch, result));
        }
        return rejected;
    }

    private static bool TriangleIsRejected(MeshData source, int triangleOffset)
    {
        int a = source.Triangles[triangleOffset];
        int b = source.Triangles[triangleOffset + 1];
        int c = source.Triangles[triangleOffset + 2];
        // Index checks run before Vertices is indexed, so a negative or out-of-range index rejects
        // the triangle instead of throwing.
        return !ValidIndex(a, source.Vertices.Count)
            || !ValidIndex(b, source.Vertices.Count)
            || !ValidIndex(c, source.Vertices.Count)
            || !IsUsableTriangle(source.Vertices[a], source.Vertices[b], source.Vertices[c]);
    }

    private static int AddVertex(int sourceIndex, MeshData source, Scratch scratch, MeshData result)
    {
        // A vertex shared by several accepted triangles is copied once; later references reuse its
        // new index.
        if (scratch.VertexRemap.TryGetValue(sourceIndex, out var existing))
            return existing;

        var index = result.Vertices.Count;
        result.Vertices.Add(source.Vertices[sourceIndex]);
        // A missing normal (when Normals is shorter than Vertices) or a non-finite one becomes
        // zero, so result.Normals always has the same length as result.Vertices.
        var normal = sourceIndex < source.Normals.Count
            ? source.Normals[sourceIndex]
            : new Float3(0f, 0f, 0f);
        result.Normals.Add(IsFinite(normal) ? normal : new Float3(0f, 0f, 0f));
        scratch.VertexRemap.Add(sourceIndex, index);
        return index;
    }

    private static void ValidateSource(MeshData source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (source.Triangles.Count % 3 != 0)
            throw new ArgumentException("triangle index count must be divisible by three", nameof(source));
    }

    private static bool ValidIndex(int index, int vertexCount)
        => index >= 0 && index < vertexCount;

    private static bool IsFinite(Float3 value)
        => IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);

    private static bool IsFinite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    public sealed class Scratch
    {
        internal readonly Dictionary<int, int> VertexRemap = new();
    }
}
