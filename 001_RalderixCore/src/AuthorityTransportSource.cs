/*
 * Bundles one zone's generation, revision, baseline and voxel field with a digest over both
 * documents. The public constructor derives the digest from the field's and baseline's own digests
 * through AuthorityFullSnapshot.ComputeDigest, and the internal one accepts a digest computed
 * earlier. Both require the baseline and field to share the same floor.
 */
using System;

namespace Ralderix.Core
{
    public sealed class AuthorityTransportSource
    {
        public AuthorityTransportSource(ZoneKey zone,
            AuthorityGeneration generation, ulong revision,
            AuthorityBaselineDocument baseline, VoxelSnapshotDocument field)
            : this(zone, generation, revision, baseline, field,
                ComputeDigest(baseline, field))
        {
        }

        internal AuthorityTransportSource(ZoneKey zone,
            AuthorityGeneration generation, ulong revision,
            AuthorityBaselineDocument baseline, VoxelSnapshotDocument field,
            VoxelSnapshotDigest digest)
        {
            Zone = zone;
            Generation = generation ?? throw new ArgumentNullException(nameof(generation));
            Revision = revision;
            Baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
            Field = field ?? throw new ArgumentNullException(nameof(field));
            Digest = digest ?? throw new ArgumentNullException(nameof(digest));
            // The floor check runs after the null checks, so both documents are known to exist.
            if (!baseline.Floor.Equals(field.Floor))
            {
                throw new ArgumentException("field and baseline floors must match");
            }
        }

        public ZoneKey Zone { get; }
        public AuthorityGeneration Generation { get; }
        public ulong Revision { get; }
        public AuthorityBaselineDocument Baseline { get; }
        public VoxelSnapshotDocument Field { get; }
        public VoxelSnapshotDigest Digest { get; }

        private static VoxelSnapshotDigest ComputeDigest(
            AuthorityBaselineDocument baseline, VoxelSnapshotDocument field)
        {
            // These null checks are needed because this method runs as an argument to the chained
            // constructor, before that constructor's own null checks.
            if (baseline == null) throw new ArgumentNullException(nameof(baseline));
            if (field == null) throw new ArgumentNullException(nameof(field));
            return AuthorityFullSnapshot.ComputeDigest(field.Digest, baseline.Digest);
        }
    }
}
