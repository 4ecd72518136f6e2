using System;
using System.Collections.Generic;


namespace Ralderix.Core
{
    /// <summary>
    /// One material's triangle ownership for a compiled seam body. Triangle indices
    /// reference the parent mesh's shared vertex pool; the published body holds one
    /// collider but one renderer material slot per submesh, so adjacent-material
    /// boundaries (dirt against rock) keep their own texture.
    /// </summary>
    public sealed class SeamSubmesh
    {
        public SeamSubmesh(int materialSlot, IReadOnlyList<int> triangles)
        {
            // Only the slot is range-checked. A negative slot could not index a renderer material
            // array.
            if (materialSlot < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(materialSlot));
            }
            MaterialSlot = materialSlot;
            // The list is kept as given, so later changes by the caller show through this submesh.
            Triangles = triangles ?? throw new ArgumentNullException(nameof(triangles));
        }

        public int MaterialSlot { get; }

        public IReadOnlyList<int> Triangles { get; }
    }

    /// <summary>
    /// One baseline-relative mesh with its named material and per-material submeshes.
    /// </summary>
    public sealed class SeamMaterialMesh
    {
        public SeamMaterialMesh(
            string name,
            IReadOnlyList<Float3> vertices,
            IReadOnlyList<SeamSubmesh> submeshes)
        {
            // The lists are stored by reference, not copied. Vertices is the pool that submesh
            // triangle indices point into.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
            Submeshes = submeshes ?? throw new ArgumentNullException(nameof(submeshes));
        }

        public string Name { get; }

        public IReadOnlyList<Float3> Vertices { get; }

        public IReadOnlyList<SeamSubmesh> Submeshes { get; }
    }
}
