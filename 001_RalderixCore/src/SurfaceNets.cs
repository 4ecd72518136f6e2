/*
 * Extracts a quad mesh from a 3D grid of signed samples, where a negative value is inside, using a
 * surface-nets scheme. A vertex pass puts one vertex in each cell whose eight corners do not all
 * share a sign. The vertex sits at the mean of the interpolated edge crossings, with a normal
 * built from corner differences. A quad pass joins the four cells around each sign-changing sample
 * edge within the requested range, and Compact copies only the referenced vertices into the
 * result. Scratch holds the buffers the passes share; the public overloads differ only in quad
 * range and in whether a fresh Scratch and result are created.
 */
using System;

namespace Ralderix.Core
{
    public static class SurfaceNets
    {
        /// <summary>
        /// Corner i sits at offset (CornerX[i], CornerY[i], CornerZ[i]), so x is bit 0, y bit 1 and
        /// z bit 2 of i, matching the cubeIndex bit order.
        /// </summary>
        private static readonly int[] CornerX = { 0, 1, 0, 1, 0, 1, 0, 1 };
        private static readonly int[] CornerY = { 0, 0, 1, 1, 0, 0, 1, 1 };
        private static readonly int[] CornerZ = { 0, 0, 0, 0, 1, 1, 1, 1 };
        /// <summary>
        /// The 12 cell edges as corner pairs: entries 0-3 run along x, 4-7 along y and 8-11 along
        /// z.
        /// </summary>
        private static readonly int[] EdgeA = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        private static readonly int[] EdgeB = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };

        /// <summary>
        /// Default quad range, for samples[x + nx*(y + ny*z)] with density phi &lt; 0 inside.
        /// dims.X must be at least 2: cells span sample pairs along every axis, and a
        /// one-sample axis has no cell for the triangulation to reach.
        /// </summary>
        public static MeshData Generate(
            float[] samples, Int3 dims, Float3 origin, float cellSize)
        {
            // There are dims-1 cells per axis, so 0..dims-2 covers every cell; with dims.X 5, that
            // is cells 0..3.
            return Generate(
                samples, dims, origin, cellSize,
                new Int3(0, 0, 0), new Int3(dims.X - 2, dims.Y - 2, dims.Z - 2));
        }

        /// <summary>
        /// quadMin/quadMax are inclusive cell indices bounding the quad fire range.
        /// </summary>
        public static MeshData Generate(
            float[] samples, Int3 dims, Float3 origin, float cellSize,
            Int3 quadMin, Int3 quadMax)
        {
            // Creates a new Scratch for each call, so this overload shares no buffers with other
            // calls.
            var result = new MeshData();
            Generate(samples, dims, origin, cellSize, quadMin, quadMax,
                new Scratch(), result);
            return result;
        }

        /// <summary>
        /// Core overload: it clears and refills result and reuses the scratch buffers, growing them
        /// only when a larger grid needs more cells or vertices. Samples are laid out with x
        /// fastest, then y, then z.
        /// </summary>
        public static void Generate(
            float[] samples, Int3 dims, Float3 origin, float cellSize,
            Int3 quadMin, Int3 quadMax, Scratch scratch, MeshData result)
        {
            int nx = dims.X;
            int ny = dims.Y;
            int nz = dims.Z;
            if (samples.Length != nx * ny * nz)
            {
                throw new ArgumentException(
                    $"sample count {samples.Length} != dims {nx}*{ny}*{nz}");
            }

            // Cell counts per axis; cell (x,y,z) spans samples x..x+1, y..y+1 and z..z+1.
            int cx = nx - 1, cy = ny - 1, cz = nz - 1;
            MeshData mesh = scratch.Raw;

            int SampleIndex(int a, int b, int c) => a + nx * (b + ny * c);
            int CellIndex(int a, int b, int c) => a + cx * (b + cy * c);

            // flip swaps v1 and v3, which reverses the quad's winding depending on which end of
            // the sample edge is outside.
            void EmitQuad(int v0, int v1, int v2, int v3, bool flip)
            {
                if (flip)
                {
                    int t = v3; v3 = v1; v1 = t;
                }
                MeshTriangulator.AddQuad(mesh, v0, v1, v2, v3);
            }

            // scratch.Raw persists between calls on the same Scratch, so it must be emptied before
            // this call adds to it.
            mesh.Clear();
            result.Clear();

            // Vertex pass. Bit i of cubeindex <=> corner i is inside, corner order
            // (0,0,0),(1,0,0),(0,1,0),(1,1,0),(0,0,1),...
            int maxCells = cx * cy * cz;
            if (scratch.CellVertex.Length < maxCells)
            {
                scratch.CellVertex = new int[maxCells];
            }
            int[] cellVertex = scratch.CellVertex;
            // -1 marks a cell with no vertex. Only the first maxCells entries are reset, which is
            // every index CellIndex can produce for this grid.
            for (int i = 0; i < maxCells; i++)
            {
                cellVertex[i] = -1;
            }

            float[] cornerSdf = scratch.CornerSdf;
            for (int z = 0; z < cz; z++)
            {
                for (int y = 0; y < cy; y++)
                {
                    for (int x = 0; x < cx; x++)
                    {
                        int cubeIndex = 0;
                        for (int i = 0; i < 8; i++)
                        {
                            cornerSdf[i] = samples[SampleIndex(
                                x + CornerX[i], y + CornerY[i], z + CornerZ[i])];
                            if (cornerSdf[i] < 0f)
                            {
                                cubeIndex |= 1 << i;
                            }
                        }
                        // A cell with all corners outside (0) or all inside (255) holds no surface
                        // and keeps -1.
                        if (cubeIndex == 0 || cubeIndex == 255)
                        {
                            continue;
                        }

                        float mx = 0f, my = 0f, mz = 0f;
                        int crossings = 0;
                        for (int e = 0; e < 12; e++)
                        {
                            int a = EdgeA[e];
                            int b = EdgeB[e];
                            if ((cornerSdf[a] < 0f) == (cornerSdf[b] < 0f))
                            {
                                continue;
                            }
                            // t is where linear interpolation between the two corner values
                            // reaches zero. One value is negative and the other is not, so the
                            // denominator is never zero; for example, -1 and 3 give t = 0.25.
                            float t = cornerSdf[a] / (cornerSdf[a] - cornerSdf[b]);
                            mx += CornerX[a] + t * (CornerX[b] - CornerX[a]);
                            my += CornerY[a] + t * (CornerY[b] - CornerY[a]);
                            mz += CornerZ[a] + t * (CornerZ[b] - CornerZ[a]);
                            crossings++;
                        }
                        // A mixed cubeIndex always has at least one sign-changing edge, so
                        // crossings is at least 1 and the mean is defined.
                        float inv = 1f / crossings;
                        var position = new Float3(
                            origin.X + (x + mx * inv) * cellSize,
                            origin.Y + (y + my * inv) * cellSize,
                            origin.Z + (z + mz * inv) * cellSize);

                        // Gradient estimate: each component is the four corners on the high side
                        // of that axis minus the four on the low side, so it points from inside
                        // (negative) towards outside.
                        var normal = new Float3(
                            cornerSdf[1] + cornerSdf[3] + cornerSdf[5] + cornerSdf[7]
                                - cornerSdf[0] - cornerSdf[2] - cornerSdf[4] - cornerSdf[6],
                            cornerSdf[2] + cornerSdf[3] + cornerSdf[6] + cornerSdf[7]
                                - cornerSdf[0] - cornerSdf[1] - cornerSdf[4] - cornerSdf[5],
                            cornerSdf[4] + cornerSdf[5] + cornerSdf[6] + cornerSdf[7]
                                - cornerSdf[0] - cornerSdf[1] - cornerSdf[2] - cornerSdf[3]
                        ).Normalized();

                        // Stores the raw vertex index so the quad pass can find this cell's
                        // vertex.
                        cellVertex[CellIndex(x, y, z)] = mesh.Vertices.Count;
                        mesh.Vertices.Add(position);
                        mesh.Normals.Add(normal);
                    }
                }
            }

            // Quad pass: a sign change between two neighbouring samples seams the
            // four cells around that edge.
            int iMin = Math.Max(quadMin.X, 0);
            int iMax = Math.Min(quadMax.X, cx - 1);
            int jMin = Math.Max(quadMin.Y, 0);
            int jMax = Math.Min(quadMax.Y, cy - 1);
            int kMin = Math.Max(quadMin.Z, 0);
            int kMax = Math.Min(quadMax.Z, cz - 1);

            // The axis along the sample edge may start at 0, but the two perpendicular axes start
            // at 1 because the quad also uses the cells at index-1. Every upper bound is clamped
            // to cells-1, so the index+1 sample stays inside the grid.
            int i0 = Math.Max(quadMin.X, 1);
            int i1 = Math.Min(quadMax.X, cx - 1);
            int j0 = Math.Max(quadMin.Y, 1);
            int j1 = Math.Min(quadMax.Y, cy - 1);
            int k0 = Math.Max(quadMin.Z, 1);
            int k1 = Math.Min(quadMax.Z, cz - 1);

            // x-directed sample edges: the quad joins the four cells sharing edge
            // (i,j,k)-(i+1,j,k), at j-1..j and k-1..k. Each of those cells contains both signs, so
            // none of the lookups returns -1. The winding flips when the low-end sample is
            // outside.
            for (int k = k0; k <= k1; k++)
            {
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = iMin; i <= iMax; i++)
                    {
                        float a = samples[SampleIndex(i, j, k)];
                        float b = samples[SampleIndex(i + 1, j, k)];
                        if ((a < 0f) != (b < 0f))
                        {
                            EmitQuad(
                                cellVertex[CellIndex(i, j - 1, k - 1)],
                                cellVertex[CellIndex(i, j, k - 1)],
                                cellVertex[CellIndex(i, j, k)],
                                cellVertex[CellIndex(i, j - 1, k)],
                                a >= 0f);
                        }
                    }
                }
            }
            // y-directed sample edges, using the same scheme with the cells at i-1..i and k-1..k.
            for (int k = k0; k <= k1; k++)
            {
                for (int j = jMin; j <= jMax; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        float a = samples[SampleIndex(i, j, k)];
                        float b = samples[SampleIndex(i, j + 1, k)];
                        if ((a < 0f) != (b < 0f))
                        {
                            EmitQuad(
                                cellVertex[CellIndex(i - 1, j, k - 1)],
                                cellVertex[CellIndex(i - 1, j, k)],
                                cellVertex[CellIndex(i, j, k)],
                                cellVertex[CellIndex(i, j, k - 1)],
                                a >= 0f);
                        }
                    }
                }
            }
            // z-directed sample edges, using the same scheme with the cells at i-1..i and j-1..j.
            for (int k = kMin; k <= kMax; k++)
            {
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        float a = samples[SampleIndex(i, j, k)];
                        float b = samples[SampleIndex(i, j, k + 1)];
                        if ((a < 0f) != (b < 0f))
                        {
                            EmitQuad(
                                cellVertex[CellIndex(i - 1, j - 1, k)],
                                cellVertex[CellIndex(i, j - 1, k)],
                                cellVertex[CellIndex(i, j, k)],
                                cellVertex[CellIndex(i - 1, j, k)],
                                a >= 0f);
                        }
                    }
                }
            }

            // Drops vertices that no quad used, such as cells on the grid edge or outside the quad
            // range.
            Compact(mesh, scratch, result);
        }

        // Keeps the referenced vertices in first-use triangle order.
        private static void Compact(MeshData mesh, Scratch scratch, MeshData compacted)
        {
            // Triangles are read in order, so the first triangle to reference a raw vertex fixes
            // its new index; a remap value of -1 means the vertex has not been copied yet.
            int count = mesh.Vertices.Count;
            if (scratch.Remap.Length < count)
            {
                scratch.Remap = new int[count];
            }
            int[] remap = scratch.Remap;
            for (int i = 0; i < count; i++)
            {
                remap[i] = -1;
            }

            for (int t = 0; t < mesh.Triangles.Count; t++)
            {
                int index = mesh.Triangles[t];
                if (remap[index] < 0)
                {
                    remap[index] = compacted.Vertices.Count;
                    compacted.Vertices.Add(mesh.Vertices[index]);
                    compacted.Normals.Add(mesh.Normals[index]);
                }
                compacted.Triangles.Add(remap[index]);
            }
        }

        /// <summary>
        /// Reusable per-worker buffers for the streaming hot path; never used from two
        /// concurrent calls. The one-shot <see cref="Generate(float[], Int3, Float3, float)"/>
        /// overload uses a fresh instance.
        /// </summary>
        public sealed class Scratch
        {
            /// <summary>
            /// Grown on demand and never shrunk; their contents are reset each time they are used.
            /// </summary>
            internal int[] CellVertex = Array.Empty<int>();
            internal int[] Remap = Array.Empty<int>();
            /// <summary>
            /// Holds the current cell's eight corner values during the vertex pass.
            /// </summary>
            internal readonly float[] CornerSdf = new float[8];
            /// <summary>
            /// Uncompacted mesh built by the quad pass, which Compact copies from.
            /// </summary>
            internal readonly MeshData Raw = new MeshData();
        }
    }
}
