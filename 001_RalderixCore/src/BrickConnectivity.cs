using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Connectivity summary of one brick: its solid voxels split into face-connected components,
    /// each with the cells it occupies on the six brick faces.
    /// </summary>
    public sealed class BrickConnectivity
    {
        /// <summary>
        /// Faces 0/1, 2/3 and 4/5 are the low and high sides of X, Y and Z; face ^ 1 is the
        /// opposite face.
        /// </summary>
        public static readonly Int3[] FaceOffset =
        {
            new Int3(-1, 0, 0), new Int3(1, 0, 0),
            new Int3(0, -1, 0), new Int3(0, 1, 0),
            new Int3(0, 0, -1), new Int3(0, 0, 1),
        };

        private readonly List<Component> _components;

        private BrickConnectivity(List<Component> components)
        {
            _components = components;
        }

        public IReadOnlyList<Component> Components => _components;

        /// <summary>One face-connected set of solid voxels inside a brick.</summary>
        public sealed class Component
        {
            /// <summary>
            /// Six faces of four words: 256 bits per face, bit a + 16 * b for the face cell (a, b).
            /// a and b are (y, z) on the X faces, (x, z) on the Y faces and (x, y) on the Z faces,
            /// so a cell and its neighbour across the face share one bit position.
            /// </summary>
            public readonly ulong[] FaceMasks = new ulong[24];

            internal Component(Int3 seedLocal)
            {
                SeedLocal = seedLocal;
            }

            /// <summary>Local coordinate of the component's first voxel in storage order.</summary>
            public Int3 SeedLocal { get; }

            public int VoxelCount { get; internal set; }

            /// <summary>
            /// True when a voxel lies in a column on or beyond the footprint's edge, where the
            /// material may continue outside the footprint.
            /// </summary>
            public bool TouchesBorder { get; internal set; }

            public bool HasFaceContact(int face)
            {
                int at = face * 4;
                return (FaceMasks[at] | FaceMasks[at + 1] | FaceMasks[at + 2] | FaceMasks[at + 3]) != 0;
            }
        }

        /// <summary>Reusable buffers for Analyze and CollectComponent.</summary>
        public sealed class Scratch
        {
            internal readonly bool[] Visited = new bool[16 * 16 * 16];
            internal readonly int[] Queue = new int[16 * 16 * 16];
        }

        /// <summary>
        /// Splits the brick's solid voxels into 6-connected components. Seeds are visited in
        /// storage order, so the components and their seeds do not depend on anything else.
        /// </summary>
        public static BrickConnectivity Analyze(Brick brick, Int3 brickCoord, ColumnRect footprint,
            Scratch scratch)
        {
            var components = new List<Component>();
            Array.Clear(scratch.Visited, 0, scratch.Visited.Length);
            int baseX = brickCoord.X << 4;
            int baseZ = brickCoord.Z << 4;
            for (int z = 0; z < 16; z++)
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                int index = Brick.Index(x, y, z);
                if (scratch.Visited[index] || !Density.IsInside(brick.Get(x, y, z)))
                    continue;
                var component = new Component(new Int3(x, y, z));
                int count = Flood(brick, index, scratch);
                for (int i = 0; i < count; i++)
                {
                    int cell = scratch.Queue[i];
                    int cx = cell & 15, cy = (cell >> 4) & 15, cz = cell >> 8;
                    int wx = baseX + cx, wz = baseZ + cz;
                    if (wx <= footprint.X0 || wx >= footprint.X1 || wz <= footprint.Z0 || wz >= footprint.Z1)
                        component.TouchesBorder = true;
                    if (cx == 0) SetFaceBit(component, 0, cy, cz);
                    if (cx == 15) SetFaceBit(component, 1, cy, cz);
                    if (cy == 0) SetFaceBit(component, 2, cx, cz);
                    if (cy == 15) SetFaceBit(component, 3, cx, cz);
                    if (cz == 0) SetFaceBit(component, 4, cx, cy);
                    if (cz == 15) SetFaceBit(component, 5, cx, cy);
                }
                component.VoxelCount = count;
                components.Add(component);
            }
            return new BrickConnectivity(components);
        }

        /// <summary>
        /// Appends the local coordinates of the solid component containing seedLocal. A seed that
        /// is no longer solid appends nothing.
        /// </summary>
        public static void CollectComponent(Brick brick, Int3 seedLocal, List<Int3> output, Scratch scratch)
        {
            if (!Density.IsInside(brick.Get(seedLocal.X, seedLocal.Y, seedLocal.Z)))
                return;
            Array.Clear(scratch.Visited, 0, scratch.Visited.Length);
            int count = Flood(brick, Brick.Index(seedLocal.X, seedLocal.Y, seedLocal.Z), scratch);
            for (int i = 0; i < count; i++)
            {
                int cell = scratch.Queue[i];
                output.Add(new Int3(cell & 15, (cell >> 4) & 15, cell >> 8));
            }
        }

        /// <summary>
        /// True when the component's cells on the face overlap the other component's cells on the
        /// opposite face, that is, when the two touch across the face.
        /// </summary>
        public static bool FaceMasksOverlap(Component component, int face, Component neighbour)
        {
            int at = face * 4;
            int opposite = (face ^ 1) * 4;
            for (int word = 0; word < 4; word++)
            {
                if ((component.FaceMasks[at + word] & neighbour.FaceMasks[opposite + word]) != 0)
                    return true;
            }
            return false;
        }

        private static void SetFaceBit(Component component, int face, int a, int b)
        {
            int pos = a + (b << 4);
            component.FaceMasks[face * 4 + (pos >> 6)] |= 1UL << (pos & 63);
        }

        /// <summary>
        /// Breadth-first fill over solid face neighbours from the start index. The reached indices
        /// are left in scratch.Queue[0..count) and marked in scratch.Visited.
        /// </summary>
        private static int Flood(Brick brick, int start, Scratch scratch)
        {
            bool[] visited = scratch.Visited;
            int[] queue = scratch.Queue;
            int head = 0, tail = 0;
            visited[start] = true;
            queue[tail++] = start;
            while (head < tail)
            {
                int cell = queue[head++];
                int x = cell & 15, y = (cell >> 4) & 15, z = cell >> 8;
                if (x > 0) Visit(brick, x - 1, y, z, visited, queue, ref tail);
                if (x < 15) Visit(brick, x + 1, y, z, visited, queue, ref tail);
                if (y > 0) Visit(brick, x, y - 1, z, visited, queue, ref tail);
                if (y < 15) Visit(brick, x, y + 1, z, visited, queue, ref tail);
                if (z > 0) Visit(brick, x, y, z - 1, visited, queue, ref tail);
                if (z < 15) Visit(brick, x, y, z + 1, visited, queue, ref tail);
            }
            return tail;
        }

        private static void Visit(Brick brick, int x, int y, int z, bool[] visited, int[] queue, ref int tail)
        {
            int index = Brick.Index(x, y, z);
            if (visited[index] || !Density.IsInside(brick.Get(x, y, z)))
                return;
            visited[index] = true;
            queue[tail++] = index;
        }
    }
}
