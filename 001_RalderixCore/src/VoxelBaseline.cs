/*
 * Defines the bounds of a zone's voxel baseline and enforces them while the baseline is built.
 * VoxelBaselineContext derives and checks the zone's column footprint from the height grid and
 * center. It also fixes a vertical window from 1024 below the floor to 1024 above the initial scan
 * top. VoxelBaselineBuilder writes voxels through the validator and widens its scan range as it
 * goes. On Complete it folds in brick bounds, then compacts and validates the field before
 * wrapping it in a result. The tar normalizer widens the scan range and collapses each column
 * covered by tar descriptors to the highest descriptor surface.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Shared bounds and validation for the edit-free voxel baseline of a zone.
    /// </summary>
    public sealed class VoxelBaselineContext
    {
        /// <summary>
        /// Requires the grid width and the derived origin to be multiples of 16, so the zone covers
        /// whole bricks, and the floor's X0..X1 and Z0..Z1 to equal exactly those columns. Example:
        /// Width 64, Scale 1 and centerX 96 give originX 96-32 = 64, so the floor must span X0 64
        /// to X1 127.
        /// </summary>
        public VoxelBaselineContext(
            HeightGrid heights,
            SolidFloorRule floor,
            float centerX,
            float centerY,
            float centerZ,
            int initialScanLo,
            int initialScanHi,
            HeadlessBaselineResult headlessBaseline = null,
            int worldSeed = 0,
            IReadOnlyList<TarDescriptor> tar = null)
        {
            Heights = heights ?? throw new ArgumentNullException(nameof(heights));
            if (initialScanLo > initialScanHi)
                throw new ArgumentException("scan bounds must be ordered");
            int originX = HeadlessGeometry.RoundToInt(centerX / heights.Scale) - heights.Width / 2;
            int originZ = HeadlessGeometry.RoundToInt(centerZ / heights.Scale) - heights.Width / 2;
            // & 15 tests for multiples of 16 and also works for negative origins under two's
            // complement; -16 & 15 is 0.
            if ((heights.Width & 15) != 0 || (originX & 15) != 0 || (originZ & 15) != 0)
                throw new ArgumentException($"voxel baseline zones must align to {16}-voxel brick boundaries");
            if (floor.X0 != originX || floor.X1 != originX + heights.Width - 1 ||
                floor.Z0 != originZ || floor.Z1 != originZ + heights.Width - 1)
                throw new ArgumentException("floor footprint must match the owned zone columns", nameof(floor));
            Heights = heights;
            Floor = floor;
            CenterX = centerX;
            CenterY = centerY;
            CenterZ = centerZ;
            InitialScanLo = initialScanLo;
            InitialScanHi = initialScanHi;
            HeadlessBaseline = headlessBaseline;
            WorldSeed = worldSeed;
            // An explicit tar list takes precedence over the one in headlessBaseline's input, and
            // either may be null.
            var suppliedTar = tar ?? headlessBaseline?.Input.Tar;
            if (suppliedTar is null || suppliedTar.Count == 0)
            {
                Tar = Array.Empty<TarDescriptor>();
                return;
            }
            // Copied into a new array and wrapped read-only, so later changes to the caller's list
            // do not reach Tar; a null entry throws.
            var copy = new TarDescriptor[suppliedTar.Count];
            for (int i = 0; i < suppliedTar.Count; i++)
                copy[i] = suppliedTar[i] ?? throw new ArgumentException("tar cannot contain null", nameof(tar));
            Tar = Array.AsReadOnly(copy);
        }

        public HeightGrid Heights { get; }
        public SolidFloorRule Floor { get; }
        public float CenterX { get; }
        public float CenterY { get; }
        public float CenterZ { get; }
        public int InitialScanLo { get; }
        public int InitialScanHi { get; }
        public int WorldSeed { get; }
        public IReadOnlyList<TarDescriptor> Tar { get; }
        public HeadlessBaselineResult HeadlessBaseline { get; }

        public int Width => Heights.Width;
        public float Scale => Heights.Scale;
        /// <summary>
        /// The constructor has already forced the floor to match the derived origin, so reading it
        /// here gives that origin.
        /// </summary>
        public int OriginX => Floor.X0;
        public int OriginZ => Floor.Z0;

        /// <summary>
        /// Rebuilds a context from a headless baseline's effective grid and floor; the
        /// constructor's alignment and footprint checks apply to that baseline as well.
        /// </summary>
        internal static VoxelBaselineContext From(HeadlessBaselineResult baseline)
        {
            if (baseline == null)
                throw new ArgumentNullException(nameof(baseline));
            return new VoxelBaselineContext(
                baseline.EffectiveGrid(),
                baseline.Floor,
                baseline.Input.CenterX,
                baseline.Input.CenterY,
                baseline.Input.CenterZ,
                baseline.InitialScanLo,
                baseline.InitialScanHi,
                baseline,
                baseline.Input.WorldSeed,
                baseline.Input.Tar);
        }
    }

    /// <summary>
    /// Accumulates an absolute voxel baseline within the zone's supported bounds
    /// and tracks the vertical scan range it touches.
    /// </summary>
    public sealed class VoxelBaselineBuilder
    {
        private readonly VoxelBaselineContext _context;

        /// <summary>
        /// The scan range starts at the context's initial bounds and only widens from there.
        /// </summary>
        internal VoxelBaselineBuilder(VoxelBaselineContext context)
        {
            _context = context;
            Field = new VoxelField(context.Scale);
            ScanLo = context.InitialScanLo;
            ScanHi = context.InitialScanHi;
        }

        public VoxelField Field { get; }
        public int ScanLo { get; private set; }
        public int ScanHi { get; private set; }

        public void SetFloor(SolidFloorRule floor)
        {
            Field.SetFloor(floor);
        }

        /// <summary>
        /// Each write is checked against the zone's columns and vertical window before it is
        /// stored, and the voxel's height then joins the scan range.
        /// </summary>
        public void Set(Int3 voxel, sbyte density)
        {
            VoxelBaselineValidator.ValidateVoxel(_context, voxel);
            Field.Set(voxel, density);
            IncludeY(voxel.Y, voxel.Y);
        }

        /// <summary>
        /// Only widens the range. Including 10..12 after 0..20 changes nothing, while 25..30 raises
        /// ScanHi to 30.
        /// </summary>
        public void IncludeY(int minimum, int maximum)
        {
            if (minimum > maximum)
                throw new ArgumentException("bounds must be ordered");
            ScanLo = Math.Min(ScanLo, minimum);
            ScanHi = Math.Max(ScanHi, maximum);
        }

        /// <summary>
        /// Brick bounds are folded in before compaction and validation, so the validator checks the
        /// final floor, scan range and bricks together.
        /// </summary>
        internal VoxelBaselineBuildResult Complete()
        {
            IncludeFieldBounds();
            Field.Compact();
            VoxelBaselineValidator.ValidateField(_context, Field, ScanLo, ScanHi);
            return new VoxelBaselineBuildResult(Field, ScanLo, ScanHi);
        }

        /// <summary>
        /// Extends the scan range down to the field's floor and over each stored brick's 16-voxel
        /// span, each clamped to the window the validator accepts. For example, brick y 2 covers
        /// 32..47.
        /// </summary>
        internal void IncludeFieldBounds()
        {
            var floor = Field.Floor;
            ScanLo = Math.Min(ScanLo, floor.Y);
            int minimumY = _context.Floor.Y - 1024;
            int maximumY = _context.InitialScanHi + 1024;
            foreach (var entry in Field.Bricks)
            {
                int y = entry.Key.Y << 4;
                ScanLo = Math.Min(ScanLo, Math.Max(y, minimumY));
                ScanHi = Math.Max(ScanHi, Math.Min(y + 15, maximumY));
            }
        }
    }

    public sealed class VoxelBaselineBuildResult
    {
        internal VoxelBaselineBuildResult(VoxelField field, int scanLo, int scanHi)
        {
            Field = field;
            ScanLo = scanLo;
            ScanHi = scanHi;
        }

        public VoxelField Field { get; }
        public int ScanLo { get; }
        public int ScanHi { get; }
    }

    /// <summary>
    /// Both checks use the same vertical window: from floor Y - 1024 up to InitialScanHi + 1024.
    /// </summary>
    internal static class VoxelBaselineValidator
    {
        internal static void ValidateVoxel(VoxelBaselineContext context, Int3 voxel)
        {
            int minimumY = context.Floor.Y - 1024;
            int maximumY = context.InitialScanHi + 1024;
            if (voxel.X < context.Floor.X0 || voxel.X > context.Floor.X1 ||
                voxel.Z < context.Floor.Z0 || voxel.Z > context.Floor.Z1 ||
                voxel.Y < minimumY || voxel.Y > maximumY)
            {
                throw new InvalidOperationException("a baseline extension wrote outside the supported zone bounds");
            }
        }

        /// <summary>
        /// The field's floor may sit up to 1024 below the context floor but never above it. scanLo
        /// must reach down to that floor. Each brick must lie wholly inside the footprint columns
        /// and at least partly inside the vertical window.
        /// </summary>
        internal static void ValidateField(VoxelBaselineContext context, VoxelField field, int scanLo, int scanHi)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            var floor = field.Floor;
            var expectedFloor = context.Floor;
            int minimumY = expectedFloor.Y - 1024;
            int maximumY = context.InitialScanHi + 1024;
            if (field.VoxelSize != context.Scale ||
                floor.X0 != expectedFloor.X0 || floor.X1 != expectedFloor.X1 ||
                floor.Z0 != expectedFloor.Z0 || floor.Z1 != expectedFloor.Z1 ||
                floor.Y > expectedFloor.Y || floor.Y < minimumY)
            {
                throw new InvalidOperationException("a baseline field has invalid scale, footprint, or floor");
            }
            if (scanLo > scanHi || scanLo > floor.Y || scanLo < minimumY || scanHi > maximumY)
                throw new InvalidOperationException("a baseline field has invalid operational scan bounds");
            foreach (var entry in field.Bricks)
            {
                int x = entry.Key.X << 4;
                int y = entry.Key.Y << 4;
                int z = entry.Key.Z << 4;
                if (x < expectedFloor.X0 || x + 15 > expectedFloor.X1 ||
                    z < expectedFloor.Z0 || z + 15 > expectedFloor.Z1 ||
                    y + 15 < minimumY || y > maximumY)
                {
                    throw new InvalidOperationException("a baseline field contains a brick outside the supported zone bounds");
                }
            }
        }
    }

    internal static class VoxelBaselineTarNormalizer
    {
        /// <summary>
        /// Only descriptors whose rectangle overlaps the zone footprint raise peakY; if none do,
        /// the builder is left untouched.
        /// </summary>
        internal static void Normalize(VoxelBaselineContext context, VoxelBaselineBuilder builder)
        {
            IReadOnlyList<TarDescriptor> tar = context.Tar;
            float peakY = float.NegativeInfinity;
            for (int i = 0; i < tar.Count; i++)
            {
                var descriptor = tar[i];
                if (descriptor.X1 >= context.Floor.X0 && descriptor.X0 <= context.Floor.X1 &&
                    descriptor.Z1 >= context.Floor.Z0 && descriptor.Z0 <= context.Floor.Z1)
                {
                    peakY = Math.Max(peakY, descriptor.MinSurfaceY);
                }
            }
            if (float.IsNegativeInfinity(peakY))
                return;

            // The collapse range runs from the lower of scan bottom and floor up to at least two
            // voxels above the rounded-up peak tar surface. The scan range is widened to match
            // before any column changes.
            int lo = Math.Min(builder.ScanLo, builder.Field.Floor.Y);
            int hi = Math.Max(builder.ScanHi, HeadlessGeometry.CeilToInt(peakY) + 2);
            builder.IncludeY(lo, hi);
            for (int z = context.Floor.Z0; z <= context.Floor.Z1; z++)
            {
                for (int x = context.Floor.X0; x <= context.Floor.X1; x++)
                {
                    // For each column, overlapping descriptors resolve to the highest MinSurfaceY;
                    // columns that no descriptor contains are left unchanged.
                    float surfaceY = float.NegativeInfinity;
                    for (int i = 0; i < tar.Count; i++)
                    {
                        var descriptor = tar[i];
                        if (descriptor.Contains(x, z))
                            surfaceY = Math.Max(surfaceY, descriptor.MinSurfaceY);
                    }
                    if (float.IsNegativeInfinity(surfaceY))
                        continue;
                    HeightFieldVoxelizer.CollapseColumnToTop(builder.Field, x, z, lo, hi, surfaceY);
                }
            }
        }
    }
}
