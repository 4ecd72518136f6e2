namespace Ralderix.Core
{
    /// <summary>Bounded processed-terrain floor primitive.</summary>
    public readonly struct SolidFloorRule
    {
        /// <summary>Exclusive terrain-coordinate top.</summary>
        public readonly int Y;

        /// <summary>Inclusive X bounds.</summary>
        public readonly int X0;

        /// <summary>Inclusive X bounds.</summary>
        public readonly int X1;

        /// <summary>Inclusive Z bounds.</summary>
        public readonly int Z0;

        /// <summary>Inclusive Z bounds.</summary>
        public readonly int Z1;

        /// <summary>Create one inclusive-bounds floor primitive.</summary>
        public SolidFloorRule(int y, int x0, int x1, int z0, int z1)
        {
            Y = y;
            X0 = x0;
            X1 = x1;
            Z0 = z0;
            Z1 = z1;
        }

        /// <summary>Empty floor primitive.</summary>
        public static SolidFloorRule None => new SolidFloorRule(int.MinValue, 0, -1, 0, -1);

        /// <summary>Return whether a voxel falls inside this primitive.</summary>
        public bool IsSolid(int x, int y, int z)
        {
            // Y is exclusive, so with Y 10 the voxels at y 9 and below are solid.
            return y < Y && x >= X0 && x <= X1 && z >= Z0 && z <= Z1;
        }
    }
}
