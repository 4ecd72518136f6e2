/*
 * Holds vertex and normal lists plus a flat triangle index list, read three indices at a time;
 * Clear empties all three for reuse.
 */
using System.Collections.Generic;

namespace Ralderix.Core;

public sealed class MeshData
{
    public readonly List<Float3> Vertices = new();
    public readonly List<Float3> Normals = new();
    public readonly List<int> Triangles = new();

    public void Clear()
    {
        Vertices.Clear();
        Normals.Clear();
        Triangles.Clear();
    }
}
