using System;

namespace Ralderix.Core
{
    /// <summary>
    /// One 16 x 16 x 16 block of <see cref="Density"/> values. A brick whose voxels all hold
    /// one value keeps just that fill; writing a different value expands it to a dense array.
    /// A shared brick reuses another brick's array until either of them writes (copy on write).
    /// </summary>
    public sealed class Brick
    {
        private const int VoxelCount = 16 * 16 * 16;

        // Null while the brick is homogeneous.
        private sbyte[] _densities;
        private sbyte _fill;
        // True while _densities may also be referenced by another brick.
        private bool _shared;
        private Action _changed;

        public Brick(sbyte fill)
        {
            _fill = fill;
        }

        /// <summary>
        /// Storage order, x fastest, then y, then z: index = x + 16 * (y + 16 * z). The dense
        /// array, CopyTo, FromDensities, the snapshot runs and the snapshot digests all use it.
        /// </summary>
        public static int Index(int x, int y, int z)
        {
            return x | (y << 4) | (z << 8);
        }

        public bool IsHomogeneous { get { return _densities == null; } }

        /// <summary>The single value of a homogeneous brick.</summary>
        public sbyte Fill { get { return _fill; } }

        public sbyte Get(int x, int y, int z)
        {
            return _densities == null ? _fill : _densities[Index(x, y, z)];
        }

        public void Set(int x, int y, int z, sbyte value)
        {
            int index = Index(x, y, z);
            if (_densities == null)
            {
                if (value == _fill) return;
                _densities = new sbyte[VoxelCount];
                if (_fill != 0) Array.Fill(_densities, _fill);
            }
            else
            {
                if (_densities[index] == value) return;
                if (_shared)
                {
                    _densities = (sbyte[])_densities.Clone();
                    _shared = false;
                }
            }
            _densities[index] = value;
            _changed?.Invoke();
        }

        /// <summary>
        /// Turns a dense brick whose voxels all hold one value back into a fill. Returns whether
        /// the brick is homogeneous afterwards.
        /// </summary>
        public bool TryCollapse()
        {
            if (_densities == null) return true;
            sbyte first = _densities[0];
            for (int i = 1; i < _densities.Length; i++)
            {
                if (_densities[i] != first) return false;
            }
            _fill = first;
            _densities = null;
            _shared = false;
            return true;
        }

        /// <summary>
        /// A new brick with the same content that shares this brick's array; whichever of the
        /// two writes first takes its own copy. The new brick has no change observer.
        /// </summary>
        public Brick ShareForCopyOnWrite()
        {
            var copy = new Brick(_fill);
            if (_densities != null)
            {
                copy._densities = _densities;
                copy._shared = true;
                _shared = true;
            }
            return copy;
        }

        /// <summary>Sets the callback run after each write that changes a voxel.</summary>
        public void ObserveChanges(Action changed)
        {
            _changed = changed;
        }

        /// <summary>Writes all 4096 values in <see cref="Index"/> order.</summary>
        public void CopyTo(sbyte[] destination)
        {
            if (_densities == null) Array.Fill(destination, _fill, 0, VoxelCount);
            else Array.Copy(_densities, destination, VoxelCount);
        }

        /// <summary>A brick holding a copy of 4096 values in <see cref="Index"/> order.</summary>
        public static Brick FromDensities(sbyte[] densities)
        {
            if (densities == null || densities.Length != VoxelCount)
                throw new ArgumentException("a brick needs exactly 4096 densities", nameof(densities));
            var brick = new Brick(densities[0]);
            brick._densities = (sbyte[])densities.Clone();
            return brick;
        }
    }
}
