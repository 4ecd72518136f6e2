/*
 * Tests for the sphere, level, raise and smooth edits on a fresh 10 m flat field, in two families:
 * SdfOps edits voxels by a signed distance, and ColumnSurfaceOps moves whole column tops. Each
 * test applies one edit around a point and then checks the result with TestTerrain.Solid for
 * single voxels or TestTerrain.Top for column heights. Every test checks at least one column or
 * voxel outside the edit's reach, which must keep its old state. The expected heights are within
 * 0.6 of the target for the SDF edits, and to two decimals for the column edits, which land
 * exactly.
 */
using Ralderix.Core;
using Xunit;

namespace Ralderix.Tests.Core
{
    /// <summary>The edits behind voxel_carve, Hoe Carve/Add and the pickaxe and hoe tools.</summary>
    public sealed class SdfEditTests
    {
        private static readonly Float3 Center = new Float3(0f, 10f, 0f);
        /// <summary>
        /// A fresh field per test, because xUnit builds a new instance for each test, so no edit
        /// leaks into another test.
        /// </summary>
        private readonly VoxelField _field = TestTerrain.Field(10f);

        [Fact]
        public void CarveRemovesSolidInsideTheSphereOnly()
        {
            // With the radius 3 around (0, 10, 0), the voxel (0, 8) is 2 away and (2, 9) about
            // 2.24 away, so both become air. The voxels (0, 5) and (5, 9) are about 5 away and
            // stay solid.
            VoxelBounds changed = SdfOps.ApplySphere(_field, Center, 3f, carve: true, TestTerrain.Owned);

            Assert.False(TestTerrain.Solid(_field, 0, 8, 0));
            Assert.False(TestTerrain.Solid(_field, 2, 9, 0));
            Assert.True(TestTerrain.Solid(_field, 0, 5, 0));
            Assert.True(TestTerrain.Solid(_field, 5, 9, 0));
            // The sphere reaches down to y 7 and out to x 2, so the bounds it returns must cover
            // both.
            Assert.True(changed.Any && changed.Min.Y <= 7 && changed.Max.X >= 2);
        }

        [Fact]
        public void NoiseMovesASphereBoundaryBothInAndOut()
        {
            // The loop counts lattice points in the cube from -6 to 6 whose sign under the noisy
            // SDF disagrees with their plain distance from radius 4. It needs at least one
            // disagreement in each direction.
            var noise = new SdfOps.SphereNoise(1.5f, 7);
            int bulged = 0, shrunk = 0;
            for (int z = -6; z <= 6; z++)
                for (int y = -6; y <= 6; y++)
                    for (int x = -6; x <= 6; x++)
                    {
                        var p = new Float3(x, y, z);
                        float distance = p.Length();
                        float sdf = SdfOps.SphereSdf(p, new Float3(0f, 0f, 0f), 4f, noise);
                        if (sdf < 0f && distance > 4f) bulged++;
                        if (sdf > 0f && distance < 4f) shrunk++;
                    }

            Assert.True(bulged > 0, "the noisy sphere never bulges");
            Assert.True(shrunk > 0, "the noisy sphere never shrinks");
        }

        [Fact]
        public void AddFillsTheSphereAboveGround()
        {
            // The centre (0, 13) with radius 2 lies wholly above the ground at 10. So the edit
            // only adds material.
            SdfOps.ApplySphere(_field, new Float3(0f, 13f, 0f), 2f, carve: false, TestTerrain.Owned);

            Assert.True(TestTerrain.Solid(_field, 0, 14, 0));
            Assert.True(TestTerrain.Solid(_field, 1, 12, 0));
            Assert.False(TestTerrain.Solid(_field, 0, 16, 0));
            // The voxel (0, 16) is 3 from the centre and (4, 12) about 4.1 away. Both lie outside
            // radius 2 and above the ground, so they stay air.
            Assert.False(TestTerrain.Solid(_field, 4, 12, 0));
        }

        [Fact]
        public void AnEditLeavesColumnsOutsideItsClipAlone()
        {
            // The clip ends at x 0. Column 1 lies inside the sphere, yet it keeps its solid voxel
            // at y 9.
            SdfOps.ApplySphere(_field, Center, 3f, carve: true, new ColumnRect(-32, 0, -32, 31));

            Assert.False(TestTerrain.Solid(_field, 0, 9, 0));
            Assert.True(TestTerrain.Solid(_field, 1, 9, 0));
        }

        [Theory]
        [InlineData(13f)]
        [InlineData(7f)]
        public void LevelMovesTheDiscToThePlane(float plane)
        {
            SdfOps.ApplyLevel(_field, Center, 4f, plane, square: false, TestTerrain.Owned);

            // Columns 0 and 3 lie inside the radius 4 disc and move to the plane, whether it is
            // above (13) or below (7) the 10 m ground. Column 7 lies outside and keeps 10.
            Assert.InRange(TestTerrain.Top(_field, 0, 0), plane - 0.6f, plane + 0.6f);
            Assert.InRange(TestTerrain.Top(_field, 3, 0), plane - 0.6f, plane + 0.6f);
            Assert.Equal(10f, TestTerrain.Top(_field, 7, 0));
        }

        [Theory]
        [InlineData(3f)]
        [InlineData(-3f)]
        public void RaiseMovesTheDiscByItsDelta(float delta)
        {
            // Column 6 lies outside the radius 3 disc, so a raise or a lowering of 3 leaves it at
            // 10.
            SdfOps.ApplyRaise(_field, Center, 3f, delta, square: false, 0f, TestTerrain.Owned);

            Assert.InRange(TestTerrain.Top(_field, 0, 0), 10f + delta - 0.6f, 10f + delta + 0.6f);
            Assert.Equal(10f, TestTerrain.Top(_field, 6, 0));
        }

        [Fact]
        public void SmoothPullsTheSurfaceTowardThePlaneMostAtTheCentre()
        {
            // The plane at 12 lies above the ground. The centre must rise past 10.5 but not beyond
            // the plane, and the rim at x 3 must rise less than the centre.
            SdfOps.ApplySmooth(_field, Center, 4f, 12f, 1f, TestTerrain.Owned);

            float centre = TestTerrain.Top(_field, 0, 0);
            float rim = TestTerrain.Top(_field, 3, 0);
            Assert.InRange(centre, 10.5f, 12.01f);
            Assert.InRange(rim, 10f, centre - 0.1f);
            Assert.Equal(10f, TestTerrain.Top(_field, 6, 0));
        }

        [Theory]
        [InlineData(13f, 13f)]
        [InlineData(25f, 18f)]
        [InlineData(-5f, 2f)]
        public void ColumnLevelMovesTopsWithinTheGameBound(float plane, float expected)
        {
            // The clamp is built from the same 10 m baseline the field came from.
            var clamp = new ColumnHeightClamp(TestTerrain.Baseline(new ZoneKey(0, 0)));

            ColumnSurfaceOps.ApplyLevel(_field, Center, 3f, plane, false, TestTerrain.Owned, 0, 40,
                new ColumnRewriteProtection(), clamp);

            // From the inline data, a plane inside the bound lands as given (13). The planes 25
            // and -5 are cut to 18 and 2. Column (2, 2) lies about 2.83 out, inside the radius 3,
            // and column 5 lies outside it.
            Assert.Equal(expected, TestTerrain.Top(_field, 0, 0), 2);
            Assert.Equal(expected, TestTerrain.Top(_field, 2, 2), 2);
            Assert.Equal(10f, TestTerrain.Top(_field, 5, 0));
        }

        [Fact]
        public void ColumnLoweringLeavesAnOverhangStanding()
        {
            // This lays a solid slab of three voxels at y 15 over the centre column, above the
            // ground at 10.
            for (int x = -1; x <= 1; x++) _field.Set(new Int3(x, 15, 0), -127);

            ColumnSurfaceOps.ApplyLevel(_field, Center, 3f, 7f, false, TestTerrain.Owned, 0, 40,
                new ColumnRewriteProtection(), null);

            // The lowering still reaches 7 at (2, 2). The slab at y 15 survives, and y 12 under it
            // stays open rather than filled.
            Assert.Equal(7f, TestTerrain.Top(_field, 2, 2), 2);
            Assert.True(TestTerrain.Solid(_field, 0, 15, 0));
            Assert.False(TestTerrain.Solid(_field, 0, 12, 0));
        }

        [Theory]
        [InlineData(3f)]
        [InlineData(-3f)]
        public void ColumnRaiseMovesTopsByItsDelta(float delta)
        {
            ColumnSurfaceOps.ApplyRaise(_field, Center, 3f, delta, false, 0f, TestTerrain.Owned, 0, 40,
                new ColumnRewriteProtection(), null);

            // Unlike the SDF raise, the column raise lands exactly on 10 ± 3.
            Assert.Equal(10f + delta, TestTerrain.Top(_field, 0, 0), 2);
            Assert.Equal(10f, TestTerrain.Top(_field, 5, 0));
        }

        [Theory]
        [InlineData(10.9f, 10.5f)]
        [InlineData(10.3f, 10.6f)]
        public void ColumnLevelWithinOneVoxelReachesItsTarget(float height, float plane)
        {
            // The starting heights of 10.9 and 10.3 each sit less than one voxel from their planes
            // of 10.5 and 10.6. So these cases cover a lowering and a raising that are smaller
            // than one voxel.
            VoxelField field = TestTerrain.Field(height);

            ColumnSurfaceOps.ApplyLevel(field, Center, 3f, plane, false, TestTerrain.Owned, 0, 40,
                new ColumnRewriteProtection(), null);

            Assert.Equal(plane, TestTerrain.Top(field, 0, 0), 2);
            Assert.Equal(height, TestTerrain.Top(field, 5, 0), 2);
        }

        [Fact]
        public void ColumnSmoothBlendsTopsTowardThePlaneByDistance()
        {
            ColumnSurfaceOps.ApplySmooth(_field, Center, 4f, 12f, 1f, TestTerrain.Owned, 0, 40,
                new ColumnRewriteProtection());

            // Column 2 is halfway out in the radius 4 disc, so its top moves halfway from 10
            // toward 12, giving 11. The centre reaches 12, and column 5 lies outside and stays at
            // 10.
            Assert.Equal(12f, TestTerrain.Top(_field, 0, 0), 1);
            Assert.Equal(11f, TestTerrain.Top(_field, 2, 0), 1);
            Assert.Equal(10f, TestTerrain.Top(_field, 5, 0));
        }
    }
}
