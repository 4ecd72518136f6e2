/*
 * Rebuilds a zone's voxel field after its baseline inputs change, and replaces the field's
 * contents only after the new field passes validation. The generated terrain comes from the
 * registry. The floor is lowered if the current field's floor sits lower. Voxels in edited bricks
 * that differ from the old generated terrain are copied across unless a new TAR descriptor covers
 * their column. The field is then compacted, validated over a widened scan range and diffed
 * against the current field, and that diff becomes the reported bounds.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Recomposes a zone field after its inputs changed. The generated terrain
    /// is rebuilt in full through the baseline registry, which yields the *new*
    /// floor and protection by construction. Only authored voxels that lie
    /// outside the *new* protected region are carried over from the current
    /// field – a voxel the new TAR footprints protect belongs to the generator
    /// again.
    /// </summary>
    public static class BaselineRebaser
    {
        /// <summary>
        /// BrickShift and BrickSize must agree (1 &lt;&lt; 4 == 16). Shifting a brick coordinate
        /// left by BrickShift gives its voxel origin.
        /// </summary>
        private const int BrickShift = 4;
        private const int BrickSize = 16;
        /// <summary>
        /// The number of voxels an edited brick may reach below the floor or above the initial scan
        /// top. Both ValidateEditedBrick and the scan widening in Recompose use this band.
        /// </summary>
        private const int EditedBrickMargin = 1024;
        /// <summary>
        /// These are the values SampleBrick reports for a voxel in a missing brick, chosen by the
        /// floor rule.
        /// </summary>
        private const sbyte SdfSolid = -127;
        private const sbyte SdfAir = 127;

        /// <summary>
        /// The constructor is internal, so only the rebaser creates results. The early exit in
        /// Recompose returns AnyChange false with empty brick sets and the caller's old scan range.
        /// </summary>
        public sealed class Result
        {
            internal Result(
                bool anyChange,
                int changedColumnCount,
                VoxelBounds changed,
                int newFloorY,
                bool floorLowered,
                int scanLo,
                int scanHi,
                HashSet<Int3> touchedEditedBricks,
                HashSet<Int3> redundantEditedBricks)
            {
                AnyChange = anyChange;
                ChangedColumnCount = changedColumnCount;
                Changed = changed;
                NewFloorY = newFloorY;
                FloorLowered = floorLowered;
                ScanLo = scanLo;
                ScanHi = scanHi;
                TouchedEditedBricks = touchedEditedBricks;
                RedundantEditedBricks = redundantEditedBricks;
            }

            /// <summary>
            /// False only on the early exit for unchanged inputs. Every other successful call
            /// reports true, even if no voxel actually differs.
            /// </summary>
            public bool AnyChange { get; }
            /// <summary>
            /// Counts the columns whose effective height differs between the old and new baselines.
            /// It does not look at voxels.
            /// </summary>
            public int ChangedColumnCount { get; }
            /// <summary>
            /// Covers the voxels that differ between the old and new field contents. It stays
            /// default if nothing differs.
            /// </summary>
            public VoxelBounds Changed { get; }
            public int NewFloorY { get; }
            /// <summary>
            /// True when the replacement floor is below the current field's floor. Recompose never
            /// raises the floor, only keeps or lowers it.
            /// </summary>
            public bool FloorLowered { get; }

            /// <summary>
            /// Vertical voxel range the replacement field was validated over.
            /// </summary>
            public int ScanLo { get; }
            public int ScanHi { get; }

            /// <summary>
            /// Every edited brick examined during the rebase.
            /// </summary>
            public HashSet<Int3> TouchedEditedBricks { get; }

            /// <summary>
            /// Edited bricks whose authored differences all lie in protected
            /// columns, so none of them was carried over.
            /// </summary>
            public HashSet<Int3> RedundantEditedBricks { get; }
        }

        /// <summary>
        /// Recomposes <paramref name="field"/> from <paramref name="newBaseline"/>,
        /// carrying across every authored voxel that lies outside the new
        /// protected region. Old and new input must share geometry.
        /// </summary>
        public static Result Rebase(
            VoxelField field,
            HeadlessBaselineResult oldBaseline,
            HeadlessBaselineResult newBaseline,
            ICollection<Int3> editedBricks,
            int oldScanLo,
            int oldScanHi) =>
            Recompose(
                field, oldBaseline, newBaseline, editedBricks,
                oldScanLo, oldScanHi, VoxelBaselinePipeline.Registry);
        /// <summary>
        /// Same as the public overload, but the registry is supplied by the caller instead of
        /// VoxelBaselinePipeline.Registry.
        /// </summary>
        internal static Result Rebase(
            VoxelField field,
            HeadlessBaselineResult oldBaseline,
            HeadlessBaselineResult newBaseline,
            ICollection<Int3> editedBricks,
            int oldScanLo,
            int oldScanHi,
            VoxelBaselineRegistry registry) =>
            Recompose(
                field, oldBaseline, newBaseline, editedBricks,
                oldScanLo, oldScanHi, registry);
        /// <summary>
        /// Every argument check and all validation throw before field.ReplaceWith, so a failing
        /// call leaves the field as it was.
        /// </summary>
        private static Result Recompose(
            VoxelField field,
            HeadlessBaselineResult oldBaseline,
            HeadlessBaselineResult newBaseline,
            ICollection<Int3> editedBricks,
            int oldScanLo,
            int oldScanHi,
            VoxelBaselineRegistry registry)
        {
            if (registry == null)
                throw new ArgumentNullException(nameof(registry));
            ValidateArguments(field, oldBaseline, newBaseline);
            // Identical inputs produce bit-identical fields, sizes and
            // protection: recomposing would rebuild the entire field for a
            // provable no-op.
            if (oldBaseline.InputFingerprint.Equals(newBaseline.InputFingerprint) ||
                (!registry.IsCustomized &&
                    oldBaseline.Input.Tar.Count == 0 &&
                    newBaseline.Input.Tar.Count == 0 &&
                    oldBaseline.Floor.Equals(newBaseline.Floor) &&
                    oldBaseline.EffectiveDigest.Equals(
                        newBaseline.EffectiveDigest)))
            {
                // Field untouched. The old scan range is passed through unchanged, and the current
                // floor is reported as the new one.
                return new Result(
                    false, 0, default(VoxelBounds), field.Floor.Y, false,
                    oldScanLo, oldScanHi, new HashSet<Int3>(), new HashSet<Int3>());
            }
            var newContext = VoxelBaselineContext.From(newBaseline);
            var hasEdited = editedBricks != null && editedBricks.Count > 0;
            // The old generated terrain is needed only to tell authored voxels apart from
            // generated ones. It is built only when there are edited bricks to examine.
            var oldGenerated = hasEdited
                ? registry.Build(VoxelBaselineContext.From(oldBaseline))
                : null;
            var regenerated = registry.Build(newContext);

            // All edits go to the clone. regenerated.Field stays intact as the source
            // LowerGeneratedFloor reads from.
            var replacement = HeadlessVoxelField.Clone(regenerated.Field);
            // The floor never rises above the current field's floor. Example: current floor Y -64,
            // regenerated -32, so newFloorY is -64, and the layer y -64..-33 is filled from the
            // generated field.
            var newFloorY = Math.Min(
                replacement.Floor.Y, field.Floor.Y);
            if (newFloorY < replacement.Floor.Y)
                LowerGeneratedFloor(
                    replacement, regenerated.Field, newContext, newFloorY);
            var touched = new HashSet<Int3>();
            var redundant = new HashSet<Int3>();
            // The validation range is extended down to the possibly lowered floor, so the filled
            // layer is validated too.
            var scanLo = Math.Min(regenerated.ScanLo, newFloorY);
            var scanHi = regenerated.ScanHi;
            if (hasEdited)
            {
                foreach (var coordinate in editedBricks)
                {
                    // Throws before anything is written if the brick lies outside the zone, so
                    // invalid input never reaches the replacement.
                    ValidateEditedBrick(newContext, coordinate);
                    touched.Add(coordinate);
                    // Brick to voxel origin. Brick X 3 gives x0 48 and covers 48..63. Brick X -1
                    // gives -16.
                    var x0 = coordinate.X << BrickShift;
                    var y0 = coordinate.Y << BrickShift;
                    var z0 = coordinate.Z << BrickShift;
                    var editedFloor = newContext.Floor.Y -
                        EditedBrickMargin;
                    var editedCeiling = newContext.InitialScanHi +
                        EditedBrickMargin;
                    // Widens the scan range to include this brick, clamped to the margin band.
                    // Example: floor Y 0, brick Y -2 gives y0 -32, and scanLo becomes min(scanLo,
                    // max(-32, -1024)).
                    scanLo = Math.Min(
                        scanLo, Math.Max(y0, editedFloor));
                    scanHi = Math.Max(
                        scanHi, Math.Min(
                            y0 + BrickSize - 1, editedCeiling));
                    // oldGenerated is non-null here because hasEdited was true when it was built.
                    var transferred = TransferAuthoredBrick(
                        field,
                        oldGenerated.Field,
                        replacement,
                        newBaseline.Input.Tar,
                        x0, y0, z0,
                        out var hadAuthoredDifference);
                    // Marked redundant when the brick held authored differences but every one of
                    // them fell in a protected column.
                    if (hadAuthoredDifference && !transferred)
                        redundant.Add(coordinate);
                }
            }
            // Compaction runs before validation and comparison, so both see the final
            // representation.
            replacement.Compact();
            VoxelBaselineValidator.ValidateField(
                newContext, replacement, scanLo, scanHi);

            // This must run before ReplaceWith, because it reads the current field's original
            // contents.
            var changedBounds = CompareFields(
                field, replacement, touched);
            var changedColumns = CountChangedColumns(oldBaseline, newBaseline);
            var floorLowered = replacement.Floor.Y < field.Floor.Y;
            // Reached only after validation passed, so the field is never left half-rebased.
            field.ReplaceWith(replacement);
            return new Result(
                true, changedColumns, changedBounds,
                replacement.Floor.Y, floorLowered, scanLo, scanHi,
                touched, redundant);
        }

        /// <summary>
        /// Moves the floor rule down to targetFloorY while keeping its X/Z extent. Each voxel
        /// between the new and old floor heights is validated and then written explicitly with the
        /// value read from the generated field.
        /// </summary>
        private static void LowerGeneratedFloor(
            VoxelField replacement,
            VoxelField generated,
            VoxelBaselineContext context,
            int targetFloorY)
        {
            var old = replacement.Floor;
            replacement.SetFloor(new SolidFloorRule(
                targetFloorY, old.X0, old.X1, old.Z0, old.Z1));
            for (var z = old.Z0; z <= old.Z1; z++)
            for (var x = old.X0; x <= old.X1; x++)
            for (var y = targetFloorY; y < old.Y; y++)
            {
                var coordinate = new Int3(x, y, z);
                VoxelBaselineValidator.ValidateVoxel(context, coordinate);
                replacement.Set(coordinate, generated.Get(coordinate));
            }
        }

        /// <summary>
        /// Transfers every authored voxel of a brick that lies outside the new
        /// protected footprints, resolving sparse/homogeneous representation on
        /// each side via <see cref="SampleBrick"/>.
        ///
        /// Protection is a property of the column (TAR presence), not of the
        /// value.
        /// </summary>
        private static bool TransferAuthoredBrick(
            VoxelField current,
            VoxelField oldGenerated,
            VoxelField replacement,
            IReadOnlyList<TarDescriptor> newTar,
            int x0,
            int y0,
            int z0,
            out bool hadAuthoredDifference)
        {
            // An authored voxel is one whose current value differs from the old generated value at
            // the same position.
            hadAuthoredDifference = false;
            var transferred = false;
            var brick = VoxelField.BrickCoord(new Int3(x0, y0, z0));
            // For a missing brick, SampleBrick is passed null and answers from that field's floor
            // rule.
            current.TryGetBrick(brick, out var currentBrick);
            oldGenerated.TryGetBrick(brick, out var oldBrick);
            for (var lz = 0; lz < BrickSize; lz++)
            for (var ly = 0; ly < BrickSize; ly++)
            for (var lx = 0; lx < BrickSize; lx++)
            {
                var coordinate = new Int3(x0 + lx, y0 + ly, z0 + lz);
                var value = SampleBrick(
                    currentBrick, current.Floor, coordinate, lx, ly, lz);
                // A match with the old generated value means the voxel was not authored. The
                // replacement keeps the regenerated value.
                if (value == SampleBrick(
                        oldBrick, oldGenerated.Floor, coordinate, lx, ly, lz))
                {
                    continue;
                }
                hadAuthoredDifference = true;
                // Protection is checked against the new TAR list only. A protected voxel counts as
                // a difference but is not written.
                if (IsTarProtected(newTar, coordinate.X, coordinate.Z))
                    continue;
                transferred = true;
                replacement.Set(coordinate, value);
            }
            // True if at least one voxel of the brick was written into the replacement.
            return transferred;
        }

        /// <summary>
        /// Linear scan that stops at the first descriptor containing the column. An empty list
        /// protects nothing.
        /// </summary>
        private static bool IsTarProtected(
            IReadOnlyList<TarDescriptor> tar, int x, int z)
        {
            for (var i = 0; i < tar.Count; i++)
                if (tar[i].Contains(x, z))
                    return true;
            return false;
        }

        /// <summary>
        /// The brick must fit fully inside the floor's X/Z extent, but vertically it only has to
        /// overlap the band from Floor.Y - 1024 to InitialScanHi + 1024. Example: floor Y 0 gives
        /// scanLo -1024, so brick Y -65 (voxels -1040..-1025) throws, and brick Y -64 passes.
        /// </summary>
        private static void ValidateEditedBrick(
            VoxelBaselineContext context,
            Int3 coordinate)
        {
            var x0 = coordinate.X << BrickShift;
            var y0 = coordinate.Y << BrickShift;
            var z0 = coordinate.Z << BrickShift;
            var scanLo = context.Floor.Y - EditedBrickMargin;
            var scanHi = context.InitialScanHi + EditedBrickMargin;
            if (x0 < context.Floor.X0 ||
                x0 + BrickSize - 1 > context.Floor.X1 ||
                z0 < context.Floor.Z0 ||
                z0 + BrickSize - 1 > context.Floor.Z1 ||
                y0 + BrickSize - 1 < scanLo ||
                y0 > scanHi)
            {
                throw new InvalidOperationException(
                    "an edited brick is outside the supported zone bounds");
            }
        }

        /// <summary>
        /// Heights are stored in rows of width + 1 entries, and only the first width entries of
        /// each row are compared. Example: width 4 gives stride 5, so z 1, x 2 reads index 7.
        /// </summary>
        private static int CountChangedColumns(
            HeadlessBaselineResult oldBaseline,
            HeadlessBaselineResult newBaseline)
        {
            var width = newBaseline.Input.Width;
            var oldHeights = oldBaseline.EffectiveHeights;
            var newHeights = newBaseline.EffectiveHeights;
            var stride = width + 1;
            var count = 0;
            for (var z = 0; z < width; z++)
            for (var x = 0; x < width; x++)
            {
                var index = z * stride + x;
                if (oldHeights[index] != newHeights[index])
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Bounds the voxels that may differ between the two fields, which are
        /// at most the edited bricks plus everything either field stores
        /// explicitly plus the span of a floor change. Everything else is equal
        /// by construction.
        /// </summary>
        private static VoxelBounds CompareFields(
            VoxelField current,
            VoxelField replacement,
            IEnumerable<Int3> editedBricks)
        {
            // Union of brick keys stored in either field plus the edited bricks. A brick absent
            // from both and not edited is decided by the floor rules alone.
            var candidates = new HashSet<Int3>();
            foreach (var entry in current.Bricks)
                candidates.Add(entry.Key);
            foreach (var entry in replacement.Bricks)
                candidates.Add(entry.Key);
            if (editedBricks != null)
                foreach (var brick in editedBricks)
                    candidates.Add(brick);
            var bounds = default(VoxelBounds);
            foreach (var brick in candidates)
            {
                current.TryGetBrick(brick, out var left);
                replacement.TryGetBrick(brick, out var right);
                // Two homogeneous bricks carrying the same fill are the same
                // field in any representation, so cells inside them cannot
                // differ. Everything else is compared cell by cell.
                if (left != null && right != null &&
                    left.IsHomogeneous && right.IsHomogeneous &&
                    left.Fill == right.Fill)
                {
                    continue;
                }
                // Missing bricks are sampled through each field's own floor rule. This way a
                // stored brick is compared correctly against one implied by a floor.
                var x0 = brick.X << BrickShift;
                var y0 = brick.Y << BrickShift;
                var z0 = brick.Z << BrickShift;
                for (var lz = 0; lz < BrickSize; lz++)
                for (var ly = 0; ly < BrickSize; ly++)
                for (var lx = 0; lx < BrickSize; lx++)
                {
                    var coordinate = new Int3(
                        x0 + lx, y0 + ly, z0 + lz);
                    if (SampleBrick(
                            left, current.Floor, coordinate, lx, ly, lz) !=
                        SampleBrick(
                            right, replacement.Floor, coordinate, lx, ly, lz))
                    {
                        bounds.Include(coordinate);
                    }
                }
            }
            // A floor change adds the layer between the two floor heights across the replacement
            // floor's X/Z extent. Example: floors -64 and -96 add y -96..-65.
            if (!current.Floor.Equals(replacement.Floor))
            {
                var lo = Math.Min(
                    current.Floor.Y, replacement.Floor.Y);
                var hi = Math.Max(
                    current.Floor.Y, replacement.Floor.Y) - 1;
                bounds.Include(new Int3(
                    replacement.Floor.X0, lo, replacement.Floor.Z0));
                bounds.Include(new Int3(
                    replacement.Floor.X1, hi, replacement.Floor.Z1));
            }
            return bounds;
        }

        /// <summary>
        /// Indexes a brick without materialising it. A missing brick is
        /// decided by the floor rule at the queried voxel.
        /// </summary>
        private static sbyte SampleBrick(
            Brick brick,
            SolidFloorRule floor,
            Int3 voxel,
            int localX,
            int localY,
            int localZ)
        {
            if (brick == null)
            {
                return floor.IsSolid(voxel.X, voxel.Y, voxel.Z)
                    ? SdfSolid
                    : SdfAir;
            }
            return brick.Get(localX, localY, localZ);
        }

        /// <summary>
        /// Only null inputs and geometry are checked here. TAR, heights and floor may differ
        /// between the baselines.
        /// </summary>
        private static void ValidateArguments(
            VoxelField field,
            HeadlessBaselineResult oldBaseline,
            HeadlessBaselineResult newBaseline)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            if (oldBaseline == null)
                throw new ArgumentNullException(nameof(oldBaseline));
            if (newBaseline == null)
                throw new ArgumentNullException(nameof(newBaseline));
            if (oldBaseline.Input.Width != newBaseline.Input.Width ||
                oldBaseline.Input.Scale != newBaseline.Input.Scale ||
                oldBaseline.Input.CenterX != newBaseline.Input.CenterX ||
                oldBaseline.Input.CenterY != newBaseline.Input.CenterY ||
                oldBaseline.Input.CenterZ != newBaseline.Input.CenterZ)
            {
                throw new ArgumentException(
                    "a rebase requires identical zone geometry");
            }
        }
    }
}
