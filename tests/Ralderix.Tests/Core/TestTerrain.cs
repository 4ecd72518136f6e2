/*
 * Builds the terrain inputs shared by the core tests: a 64 m zone of corner heights, its headless
 * baseline, and the voxel field made from it. The field is always built for zone (0, 0). Solid and
 * Top read a field through IVoxelSource, so the tests check voxels and column heights without
 * knowing how the field is stored.
 */
using System.Collections.Generic;
using Ralderix.Core;
using Xunit;

namespace Ralderix.Tests.Core
{
    /// <summary>Flat and sloped 64 m zones at scale 1, as the game's heightmaps are.</summary>
    internal static class TestTerrain
    {
        internal const int Width = 64;

        internal static HeadlessZoneInput Input(ZoneKey zone, float height = 10f,
            IList<ModifierDescriptor> modifiers = null, int seed = 0, float slope = 0f, float rough = 0f)
        {
            // A zone of 64 cells has 65 by 65 corners, 4225 in all, stored row by row with x = i %
            // 65 and z = i / 65.
            var heights = new float[(Width + 1) * (Width + 1)];
            for (int i = 0; i < heights.Length; i++)
                heights[i] = height + slope * (i % (Width + 1)) + rough * SdfOps.Hash01(i % (Width + 1), 0, i / (Width + 1), 3);
            // The zone origin is its key times 64 on both axes, at height 0.
            return new HeadlessZoneInput(zone.X * Width, 0f, zone.Z * Width, Width, 1f,
                HeadlessBiome.Meadows, HeadlessBiome.Meadows, HeadlessBiome.Meadows, HeadlessBiome.Meadows,
                heights, modifiers, worldSeed: seed);
        }

        internal static HeadlessBaselineResult Baseline(ZoneKey zone, float height = 10f, float rough = 0f)
            => HeadlessBaselineBuilder.Build(Input(zone, height, rough: rough));

        internal static VoxelField Field(float height = 10f)
            => HeadlessVoxelField.Create(Baseline(new ZoneKey(0, 0), height));

        /// <summary>
        /// These are the 64 columns from -32 to 31 on both axes.
        /// </summary>
        internal static ColumnRect Owned => new ColumnRect(-32, 31, -32, 31);

        internal static bool Solid(IVoxelSource field, int x, int y, int z)
            => Density.IsInside(field.Get(new Int3(x, y, z)));

        internal static float Top(IVoxelSource field, int x, int z)
        {
            // Top searches from y -20 to 60 and fails the calling test when a column has no top in
            // that range.
            Assert.True(SurfaceEnvelope.TryGetTop(field, x, z, -20, 60, out float top));
            return top;
        }
    }
}
