using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Freezes a complete materialized field as an accepted checkpoint.
    /// Unlike SparseOverlayDocument, it can intentionally contain every materialized brick.
    /// </summary>
    public static class FullFieldDocument
    {
        public static VoxelSnapshotDocument Freeze(VoxelField field, int operationSequence)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            // Each brick holds 4096 densities, 16 by 16 by 16.
            List<VoxelSnapshotBrick> bricks = new List<VoxelSnapshotBrick>(field.BrickCount);
            // One buffer is refilled for each brick. This is correct only if VoxelSnapshotBrick
            // copies the densities it receives.
            sbyte[] densities = new sbyte[4096];
            foreach (KeyValuePair<Int3, Brick> pair in field.Bricks)
            {
                pair.Value.CopyTo(densities);
                bricks.Add(new VoxelSnapshotBrick(pair.Key, densities));
            }

            VoxelSnapshotDocument document;
            if (!VoxelSnapshotDocument.TryCreate(
                field.Floor,
                operationSequence,
                bricks,
                out document))
            {
                // A materialized field beyond the document bounds cannot be checkpointed, so this
                // throws rather than returning false.
                throw new InvalidOperationException(
                    "the materialized field exceeds document bounds");
            }

            return document;
        }

        internal static VoxelSnapshotDocument FreezeChanged(
            VoxelField field,
            VoxelSnapshotDocument baseDocument,
            IReadOnlyCollection<Int3> changedBricks,
            int operationSequence)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            if (baseDocument == null)
            {
                throw new ArgumentNullException("baseDocument");
            }

            if (changedBricks == null)
            {
                throw new ArgumentNullException("changedBricks");
            }

            // A HashSet argument is used as it is, keeping its comparer. Other collections are
            // copied.
            HashSet<Int3> changed = changedBricks as HashSet<Int3>;
            if (changed == null)
            {
                changed = new HashSet<Int3>(changedBricks);
            }

            List<VoxelSnapshotBrick> bricks = new List<VoxelSnapshotBrick>(field.BrickCount);
            // Unchanged bricks are carried over from the base document without rereading the
            // field.
            foreach (VoxelSnapshotBrick brick in baseDocument.Bricks)
            {
                if (!changed.Contains(brick.Coordinate))
                {
                    bricks.Add(brick);
                }
            }

            sbyte[] densities = new sbyte[4096];
            foreach (Int3 coordinate in changed)
            {
                Brick brick;
                // A changed coordinate that is no longer in the field is dropped. This is how
                // removed bricks leave the document.
                if (field.TryGetBrick(coordinate, out brick))
                {
                    brick.CopyTo(densities);
                    bricks.Add(new VoxelSnapshotBrick(coordinate, densities));
                }
            }

            VoxelSnapshotDocument document;
            // The count check catches a field change missing from changedBricks, such as an
            // untracked new brick.
            if (bricks.Count != field.BrickCount ||
                !VoxelSnapshotDocument.TryCreate(
                field.Floor,
                operationSequence,
                bricks,
                out document))
            {
                throw new InvalidOperationException(
                    "tracked field transition does not match its base document");
            }

            return document;
        }
    }
}
