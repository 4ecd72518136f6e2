using System;

namespace Ralderix.Core;

/// Splits a quad along the diagonal whose smaller triangle has the larger
/// area, so a folded quad keeps its usable triangle rather than a degenerate
/// one.
public static class MeshTriangulator
{
    public static void AddQuad(MeshData mesh, int ia, int ib, int ic, int id)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        var a = mesh.Vertices[ia];
        var b = mesh.Vertices[ib];
        var c = mesh.Vertices[ic];
        var d = mesh.Vertices[id];
        // acb and acd split the quad along a–c; abd and bcd split it along b–d.
        float acb = Quality(a, b, c), acd = Quality(a, c, d);
        float abd = Quality(a, b, d), bcd = Quality(b, c, d);
        float minACB = Math.Min(acb, acd), minABD = Math.Min(abd, bcd);
        // The b–d split wins only if its smaller triangle is larger, or on a tie if its total is
        // larger. Both splits keep the a, b, c, d winding.
        if (minABD > minACB
            || (minABD == minACB && abd + bcd > acb + acd))
        {
            AddTriangle(mesh, ia, ib, id);
            AddTriangle(mesh, ib, ic, id);
        }
        else
        {
            AddTriangle(mesh, ia, ib, ic);
            AddTriangle(mesh, ia, ic, id);
        }
    }

    private static float Quality(Float3 a, Float3 b, Float3 c)
    {
        // A non-finite area counts as zero.
        float quality = MeshTrianglePolicy.AreaSquared(a, b, c);
        return float.IsNaN(quality) || float.IsInfinity(quality) ? 0f : quality;
    }

    private static void AddTriangle(MeshData mesh, int ia, int ib, int ic)
    {
        // Unusable triangles are dropped, so a quad may yield one triangle or none.
        if (!MeshTrianglePolicy.IsUsableTriangle(
            mesh.Vertices[ia], mesh.Vertices[ib], mesh.Vertices[ic]))
            return;
        mesh.Triangles.Add(ia);
        mesh.Triangles.Add(ib);
        mesh.Triangles.Add(ic);
    }
}
