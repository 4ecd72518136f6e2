/*
 * Tests for the terrain rules other than edits: island detection and despawn, the stored-brick
 * override of the solid floor, air pockets, the sky and liquid policies, parsing of orphan ids,
 * and the headless baseline build. Most of the tests run on a fresh 10 m flat field, where density
 * -127 marks a solid voxel and 127 marks air. The island test shows the required order of calls:
 * change voxels, report the change to the detector with InvalidateVoxels, search again, then
 * despawn what was found. The baseline tests build zones twice from the same input to show that
 * the fingerprint and the digest depend on the input alone.
 */
using System.Collections.Generic;
using Ralderix.Core;
using Xunit;

namespace Ralderix.Tests.Core
{
    /// <summary>Island cleanup, unburial, roof and liquid rules, orphan ids and the baseline build.</summary>
    public sealed class TerrainRuleTests
    {
        private readonly VoxelField _field = TestTerrain.Field(10f);

        /// <summary>
        /// This fills the column at (x, z) with solid from yFrom to yTo inclusive, on top of
        /// whatever is already there.
        /// </summary>
        private void Pillar(int x, int z, int yFrom, int yTo)
        {
            for (int y = yFrom; y <= yTo; y++) _field.Set(new Int3(x, y, z), -127);
        }

        [Fact]
        public void ACutOffColumnIsAnIslandAndAGroundedOneIsNot()
        {
            // The pillar rises from the ground at 10 to y 24, so it touches the terrain and is
            // grounded.
            Pillar(0, 0, 10, 24);
            // A footprint past the stored terrain leaves the solid floor as the only anchor.
            var footprint = new ColumnRect(-100, 100, -100, 100);
            var detector = new IslandDetector();
            Assert.Empty(detector.FindDetached(_field, footprint));

            // Setting y 13 to air cuts the pillar in two. The detector is told which voxel changed
            // before it searches again.
            VoxelBounds cut = default;
            _field.Set(new Int3(0, 13, 0), 127);
            cut.Include(new Int3(0, 13, 0));
            detector.InvalidateVoxels(cut);
            List<IslandDetector.Island> islands = detector.FindDetached(_field, footprint);

            IslandDetector.Island island = Assert.Single(islands);
            // The cut leaves y 14 to 24 standing free, which is 11 voxels.
            Assert.Equal(11, island.VoxelCount);
            detector.Despawn(_field, island, out Float3 spawn);
            Assert.False(TestTerrain.Solid(_field, 0, 20, 0));
            // The voxels from 10 to 12 stay as a stub that is still joined to the ground.
            Assert.True(TestTerrain.Solid(_field, 0, 12, 0));
            // The despawn returns y 19, the middle of the run from 14 to 24.
            Assert.Equal(new Float3(0f, 19f, 0f), spawn);
        }

        [Fact]
        public void TerrainReachingTheZoneBorderIsNotAnIsland()
        {
            // This bar at y 20 floats above the ground, but it runs to column 31, the last owned
            // column. So the detector counts it as anchored.
            for (int x = 20; x <= 31; x++) _field.Set(new Int3(x, 20, 0), -127);

            Assert.Empty(new IslandDetector().FindDetached(_field, TestTerrain.Owned));
        }

        [Fact]
        public void StoredBricksOverrideTheFloorRule()
        {
            // The loop clears the column at x 0 to air from one below the floor rule's Y up to 20.
            int floorTop = _field.Floor.Y - 1;
            for (int y = floorTop; y <= 20; y++) _field.Set(new Int3(0, y, 0), 127);
            // The scan must report floorTop - 1, one below the lowest cleared voxel. This shows
            // that the stored air overrides the floor rule.
            Assert.Equal(floorTop - 1, _field.SolidScanCeiling(0, 0, floorTop - 20));

            // An apron whose edge band reaches past its outermost bricks still reads their edits.
            _field.Set(new Int3(-14, 30, 0), -127);
            var apron = new VoxelBoundaryApron(_field, -32, -32, 64, 20);
            Assert.True(apron.TryGet(new Int3(-14, 30, 0), out sbyte density));
            Assert.Equal(-127, density);
        }

        [Theory]
        [InlineData(1, 1, 5)]
        [InlineData(2, 0, 10)]
        public void AnAirPocketIsTheNearestOpenColumnOfTheHeadroom(int headroom, int expectedX, int expectedY)
        {
            // This opens a single air voxel beside the start at (0, 5), deep under the 10 m
            // surface.
            _field.Set(new Int3(1, 5, 0), 127);

            Assert.True(AirPocketFinder.TryFind(_field, new Int3(0, 5, 0), 8, headroom, TestTerrain.Owned, out Int3 pocket));
            // With headroom 1, the one-voxel hole at (1, 5) is enough. With headroom 2 it is not,
            // and the search finds the open surface of column 0 at y 10.
            Assert.Equal(new Int3(expectedX, expectedY, 0), pocket);
        }

        [Fact]
        public void NoAirPocketWithinReachIsReported()
        {
            // From y 2 the surface at 10 is 8 voxels up, beyond the reach of 4, so the search
            // fails.
            Assert.False(AirPocketFinder.TryFind(_field, new Int3(0, 2, 0), 4, 2, TestTerrain.Owned, out _));
        }

        [Theory]
        [InlineData(false, true, true, true)]
        [InlineData(true, true, false, true)]
        [InlineData(false, false, true, false)]
        [InlineData(false, true, false, false)]
        public void AVoxelRoofAddsToTheVanillaRoofButNeverRemovesIt(bool vanilla, bool answered, bool occluded, bool roof)
        {
            // The rows show that a vanilla roof always stays. An answered occluded query adds a
            // roof, and an unanswered query or an open sky adds none.
            Assert.Equal(roof, SkyOcclusionPolicy.IsUnderRoof(vanilla, answered, occluded));
            Assert.Equal(answered && occluded, SkyOcclusionPolicy.ShouldSuppressWeatherParticle(answered, occluded));
        }

        [Theory]
        [InlineData(30f, true)]
        [InlineData(-10000f, false)]
        [InlineData(float.NaN, false)]
        public void OnlyAFiniteLiquidLevelNeedsAReceiver(float level, bool needs)
        {
            // Only the row with 30 needs a receiver. The rows with -10000 and NaN do not.
            Assert.Equal(needs, LiquidLevelPolicy.RequiresReceiverPosition(level));
        }

        [Theory]
        [InlineData("-5:4294967295", true, -5L, 4294967295u)]
        [InlineData("5:-12", false, 0L, 0u)]
        [InlineData("5:4294967296", false, 0L, 0u)]
        [InlineData("1:2:3", false, 0L, 0u)]
        [InlineData(":3", false, 0L, 0u)]
        [InlineData("3:", false, 0L, 0u)]
        [InlineData(" ", false, 0L, 0u)]
        public void OrphanIdsParseAsUserColonId(string text, bool ok, long user, uint id)
        {
            // The accepted text is a signed long user and an unsigned 32-bit id, split by one
            // colon. A negative id, an id one past the uint range, a third part, an empty side or
            // blank text all fail.
            Assert.Equal(ok, LocationProxyRepairPolicy.TryParseZdoId(text, out long parsedUser, out uint parsedId));
            if (ok) Assert.Equal((user, id), (parsedUser, parsedId));
        }

        [Fact]
        public void TheBaselineFingerprintFollowsTheInputAndNothingElse()
        {
            var zone = new ZoneKey(1, -1);
            HeadlessBaselineResult first = HeadlessBaselineBuilder.Build(TestTerrain.Input(zone, slope: 0.1f));
            HeadlessBaselineResult again = HeadlessBaselineBuilder.Build(TestTerrain.Input(zone, slope: 0.1f));

            Assert.Equal(first.InputFingerprint, again.InputFingerprint);
            Assert.Equal(first.EffectiveDigest, again.EffectiveDigest);
            // Changing only the seed, or only the base height, must change the fingerprint.
            Assert.NotEqual(first.InputFingerprint, HeadlessBaselineBuilder.Build(TestTerrain.Input(zone, slope: 0.1f, seed: 1)).InputFingerprint);
            Assert.NotEqual(first.InputFingerprint, HeadlessBaselineBuilder.Build(TestTerrain.Input(zone, 10.5f, slope: 0.1f)).InputFingerprint);
            Assert.Equal(new SolidFloorRule(0, 32, 95, -96, -33), first.Floor);
        }

        [Fact]
        public void ALevellingModifierFlattensTheEffectiveHeights()
        {
            var zone = new ZoneKey(1, 0);
            // The 70 and 3 match world (70, 3), the corner at gx 38, gz 35 by the mapping given
            // below.
            var level = new ModifierDescriptor(70f, 12f, 3f, true, 0, 1, 0.5f, true, 4f, false, 0f, 0f, false);
            HeadlessBaselineResult plain = HeadlessBaselineBuilder.Build(TestTerrain.Input(zone, slope: 0.5f));
            HeadlessBaselineResult levelled = HeadlessBaselineBuilder.Build(
                TestTerrain.Input(zone, slope: 0.5f, modifiers: new[] { level }));

            HeightGrid grid = levelled.EffectiveGrid();
            // Corner (gx, gz) lies at world (32 + gx, -32 + gz); the modifier sits at gx 38, gz 35.
            Assert.Equal(12.5f, grid[38, 35]);
            // The corners 3 columns out in x and 4 out in z are flattened to 12.5 as well. The
            // corner 5 columns out keeps the plain slope.
            Assert.Equal(12.5f, grid[41, 35]);
            Assert.Equal(12.5f, grid[38, 31]);
            Assert.Equal(plain.EffectiveGrid()[43, 35], grid[43, 35]);
            Assert.NotEqual(plain.EffectiveDigest, levelled.EffectiveDigest);
            Assert.NotEqual(plain.InputFingerprint, levelled.InputFingerprint);
        }
    }
}
