using System.Collections.Generic;
using Ralderix.Core;

namespace Ralderix.Unity
{
    internal sealed partial class VoxelZone
    {
        /// <summary>
        /// Re-applies tar protection to one column after a height edit: a column inside a tar
        /// footprint is collapsed over [yLo, yHi] to a single top no lower than the highest
        /// MinSurfaceY among the footprints that contain it, as the baseline's tar normalizer does.
        /// Returns the changed voxels, empty when no footprint covers the column.
        /// </summary>
        VoxelBounds CollapseProtectedColumn(int vx, int vz, List<TarPolicy.TarFootprint> footprints,
            int yLo, int yHi)
        {
            float surfaceY = float.NegativeInfinity;
            foreach (TarPolicy.TarFootprint footprint in footprints)
                if (footprint.Columns.Contains(vx, vz) && footprint.MinSurfaceY > surfaceY)
                    surfaceY = footprint.MinSurfaceY;
            if (float.IsNegativeInfinity(surfaceY)) return new VoxelBounds();
            return HeightFieldVoxelizer.CollapseColumnToTop(_field, vx, vz, yLo, yHi, surfaceY);
        }
    }
}
