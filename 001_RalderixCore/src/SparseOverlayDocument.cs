using System;
using System.Collections.Generic;
using System.IO;

namespace Ralderix.Core
{
    /// <summary>
    /// An immutable accepted set of touched 16x16x16 overlay bricks. The absent generated
    /// baseline is referenced by terrain evidence and floor without being stored here.
    /// </summary>
    public sealed class SparseOverlayDocument
    {
        private readonly VoxelSnapshotDocument _document;

        private SparseOverlayDocument(VoxelSnapshotDocument document)
        {
            _document = document;
        }

        public SolidFloorRule Floor { get { return _document.Floor; } }
        public int OperationSequence { get { return _document.Sequence; } }
        public IReadOnlyList<VoxelSnapshotBrick> Bricks { get { return _document.Bricks; } }
        public VoxelSnapshotDigest Digest { get { return _document.Digest; } }

        /// <summary>Canonical bytes for zone storage; the digest remains transient evidence.</summary>
        public byte[] WritePersistenceValue()
        {
            return _document.WriteCanonical();
        }

        internal void WritePersistenceValue(Stream destination)
        {
            _document.WriteCanonical(destination);
        }

        /// <summary>Returns mutable copies for bounded structural operation planning.</summary>
        public Dictionary<Int3, sbyte[]> CopyMap()
        {
            Dictionary<Int3, sbyte[]> map = new Dictionary<Int3, sbyte[]>(_document.Bricks.Count);
            foreach (VoxelSnapshotBrick brick in _document.Bricks)
            {
                // These are deep copies, so planning edits never reach this immutable document.
                sbyte[] copy = new sbyte[4096];
                for (int i = 0; i < copy.Length; i++)
                {
                    copy[i] = brick.Densities[i];
                }

                map.Add(brick.Coordinate, copy);
            }

            return map;
        }

        /// <summary>
        /// Installs exactly this accepted overlay. Callers wrap an accepted baseline field
        /// to restore checkpoint terrain while leaving every untouched brick procedural.
        /// </summary>
        public void ApplyTo(VoxelField field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            foreach (VoxelSnapshotBrick saved in _document.Bricks)
            {
                // Shifting by 4 multiplies by the 16-voxel brick size and keeps the sign. For
                // example, brick (2, -1, 0) starts at voxel (32, -16, 0).
                int baseX = saved.Coordinate.X << 4;
                int baseY = saved.Coordinate.Y << 4;
                int baseZ = saved.Coordinate.Z << 4;
                for (int z = 0; z < 16; z++)
                {
                    for (int y = 0; y < 16; y++)
                    {
                        for (int x = 0; x < 16; x++)
                        {
                            // All 4096 voxels of each brick are written, whether or not they
                            // differ from the field.
                            field.Set(
                                new Int3(baseX + x, baseY + y, baseZ + z),
                                saved.Densities[Brick.Index(x, y, z)]);
                        }
                    }
                }
            }
        }

        public static bool TryCreate(
            SolidFloorRule floor,
            int operationSequence,
            IReadOnlyDictionary<Int3, sbyte[]> overlay,
            out SparseOverlayDocument document)
        {
            document = null;
            // A document allows at most 4096 bricks, each with 4096 densities and a coordinate
            // that VoxelBlob accepts.
            if (overlay == null || overlay.Count > VoxelBlob.MaxBrickCount)
            {
                return false;
            }

            List<VoxelSnapshotBrick> bricks = new List<VoxelSnapshotBrick>(overlay.Count);
            foreach (KeyValuePair<Int3, sbyte[]> pair in overlay)
            {
                if (pair.Value == null ||
                    pair.Value.Length != 4096 ||
                    !VoxelBlob.IsSafeBrickCoord(pair.Key))
                {
                    return false;
                }

                bricks.Add(new VoxelSnapshotBrick(pair.Key, pair.Value));
            }

            VoxelSnapshotDocument canonical;
            if (!VoxelSnapshotDocument.TryCreate(floor, operationSequence, bricks, out canonical))
            {
                return false;
            }

            document = new SparseOverlayDocument(canonical);
            return true;
        }

        /// <summary>
        /// Builds a new bounded overlay from this accepted one. Callers
        /// pass owned replacement buffers and keys; existing documents remain immutable.
        /// </summary>
        internal bool TryReplaceOwned(
            SolidFloorRule floor,
            int operationSequence,
            IReadOnlyDictionary<Int3, sbyte[]> replacements,
            ISet<Int3> removals,
            out SparseOverlayDocument document)
        {
            document = null;
            // Negative sequences are rejected. Replacements and removals are each capped at 4096
            // before any work is done.
            if (replacements == null ||
                operationSequence < 0 ||
                replacements.Count > VoxelBlob.MaxBrickCount ||
                (removals != null && removals.Count > VoxelBlob.MaxBrickCount))
            {
                return false;
            }

            if (removals != null)
            {
                foreach (Int3 coordinate in removals)
                {
                    // Removals are validated before the list is built, so a bad removal fails
                    // without partial work.
                    if (!VoxelBlob.IsSafeBrickCoord(coordinate))
                    {
                        return false;
                    }
                }
            }

            List<VoxelSnapshotBrick> bricks = new List<VoxelSnapshotBrick>(
                Math.Min(VoxelBlob.MaxBrickCount, Bricks.Count + replacements.Count));
            // An existing brick is dropped when it is replaced or removed. A coordinate found in
            // both sets ends up replaced, because the replacement is added afterwards.
            foreach (VoxelSnapshotBrick existing in Bricks)
            {
                if (!replacements.ContainsKey(existing.Coordinate) &&
                    (removals == null || !removals.Contains(existing.Coordinate)))
                {
                    bricks.Add(existing);
                }
            }
            foreach (KeyValuePair<Int3, sbyte[]> replacement in replacements)
            {
                // bricks.Count is checked before each add, so the result never exceeds 4096
                // bricks.
                if (replacement.Value == null ||
                    replacement.Value.Length != 4096 ||
                    !VoxelBlob.IsSafeBrickCoord(replacement.Key) ||
                    bricks.Count >= VoxelBlob.MaxBrickCount)
                {
                    return false;
                }

                // Callers hand these buffers over and must not change them after this call.
                bricks.Add(new VoxelSnapshotBrick(replacement.Key, replacement.Value, true));
            }

            VoxelSnapshotDocument canonical;
            if (!VoxelSnapshotDocument.TryCreate(floor, operationSequence, bricks, out canonical))
            {
                return false;
            }

            document = new SparseOverlayDocument(canonical);
            return true;
        }

        /// <summary>
        /// This behaves like the overload above with no removals.
        /// </summary>
        internal bool TryReplaceOwned(
            SolidFloorRule floor,
            int operationSequence,
            IReadOnlyDictionary<Int3, sbyte[]> replacements,
            out SparseOverlayDocument document)
        {
            return TryReplaceOwned(
                floor,
                operationSequence,
                replacements,
                null,
                out document);
        }

        public static bool TryRead(byte[] value, out SparseOverlayDocument document)
        {
            document = null;
            VoxelSnapshotDocument canonical;
            // Any bytes that VoxelSnapshotDocument rejects yield false with a null document.
            if (!VoxelSnapshotDocument.TryRead(value, out canonical))
            {
                return false;
            }

            document = new SparseOverlayDocument(canonical);
            return true;
        }
    }
}
