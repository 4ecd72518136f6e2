using System;

namespace Ralderix.Core {

/// <summary>
/// Per-column heightfield in voxel units, indexed locally: (0, 0) is the min
/// corner of the focus halo. Column (x, z) carries the ground height of world
/// column (originX + x, originZ + z).
/// </summary>
public sealed class HeightGrid
{
    private readonly float[] _heights;

    public int Width { get; }
    public float Scale { get; }
    public float Min { get; }
    public float Max { get; }

    public HeightGrid(int width, float scale, float[] heights)
    {
        // Row-major by z: index z * (Width + 1) + x; with Width 2, column (1, 2) is index 7.
        int n = (width + 1) * (width + 1);
        if (heights == null || heights.Length != n)
            throw new ArgumentException(string.Format("heights length {0} != ({1}+1)² = {2}",
                heights != null ? heights.Length : 0, width, n));
        Width = width; Scale = scale;
        _heights = (float[])heights.Clone();
        // Min and Max are computed once from the private copy.
        float min = float.MaxValue, max = float.MinValue;
        foreach (float v in _heights) { if (v < min) min = v; if (v > max) max = v; }
        Min = min; Max = max;
    }

    /// <summary>Column height with coordinates clamped to the halo.</summary>
    public float this[int x, int z]
    {
        get
        {
            // Out-of-range reads return the edge height; x = −3 reads column 0.
            if (x < 0) x = 0; else if (x > Width) x = Width;
            if (z < 0) z = 0; else if (z > Width) z = Width;
            return _heights[z * (Width + 1) + x];
        }
    }
}
}
