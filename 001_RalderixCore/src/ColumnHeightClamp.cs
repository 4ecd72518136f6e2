using System;

namespace Ralderix.Core
{
    /// <summary>
    /// Keeps column-mode level and raise edits within the zone input's LevelMaxDelta of the
    /// vanilla base height, as the game bounds its own terrain edits. Heights are in voxel units
    /// and columns in world voxel coordinates.
    /// </summary>
    public sealed class ColumnHeightClamp
    {
        private readonly HeightGrid _baseHeights;
        private readonly int _originX;
        private readonly int _originZ;
        private readonly float _maxDelta;

        public ColumnHeightClamp(HeadlessBaselineResult baseline)
        {
            if (baseline == null) throw new ArgumentNullException(nameof(baseline));
            HeadlessZoneInput input = baseline.Input;
            float[] heights = input.CopyVanillaBaseHeights();
            for (int i = 0; i < heights.Length; i++) heights[i] /= input.Scale;
            _baseHeights = new HeightGrid(input.Width, input.Scale, heights);
            _originX = baseline.Floor.X0;
            _originZ = baseline.Floor.Z0;
            _maxDelta = input.LevelMaxDelta / input.Scale;
        }

        /// <summary>
        /// Limits a column top to base ± LevelMaxDelta. With base 10 and delta 8, 20 gives 18 and
        /// 1 gives 2. Columns outside the zone read the nearest edge base height.
        /// </summary>
        public float Clamp(int x, int z, float top)
        {
            float baseHeight = _baseHeights[x - _originX, z - _originZ];
            return Math.Min(Math.Max(top, baseHeight - _maxDelta), baseHeight + _maxDelta);
        }
    }
}
