namespace Ralderix.Core
{
    /// <summary>Inclusive rectangle of voxel columns (x, z). X0 &gt; X1 or Z0 &gt; Z1 makes it empty.</summary>
    public readonly struct ColumnRect
    {
        /// <summary>Inclusive X bounds.</summary>
        public readonly int X0;

        /// <summary>Inclusive X bounds.</summary>
        public readonly int X1;

        /// <summary>Inclusive Z bounds.</summary>
        public readonly int Z0;

        /// <summary>Inclusive Z bounds.</summary>
        public readonly int Z1;

        public ColumnRect(int x0, int x1, int z0, int z1)
        {
            X0 = x0;
            X1 = x1;
            Z0 = z0;
            Z1 = z1;
        }

        /// <summary>Rectangle that covers every column.</summary>
        public static ColumnRect All => new ColumnRect(int.MinValue, int.MaxValue, int.MinValue, int.MaxValue);

        /// <summary>Return whether a column falls inside the rectangle.</summary>
        public bool Contains(int x, int z)
        {
            return x >= X0 && x <= X1 && z >= Z0 && z <= Z1;
        }
    }
}
