using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralderix.Core
{
    /// <summary>
    /// A frozen logical reconstruction input: the accepted baseline plus every
    /// materialized sparse voxel.
    /// </summary>
    public sealed class AuthorityFullSnapshot
    {
        internal AuthorityFullSnapshot(
            AuthorityBaselineDocument baseline,
            VoxelSnapshotDocument field)
        {
            Baseline = baseline;
            Field = field;
            // Both arguments must be non-null. The digest is fixed at construction and binds the
            // field to the baseline.
            Digest = ComputeDigest(field.Digest, baseline.Digest);
        }

        public AuthorityBaselineDocument Baseline { get; }

        public VoxelSnapshotDocument Field { get; }

        public VoxelSnapshotDigest Digest { get; }

        public static VoxelSnapshotDigest ComputeDigest(
            VoxelSnapshotDigest fieldDigest,
            VoxelSnapshotDigest baselineDigest)
        {
            if (fieldDigest == null)
            {
                throw new ArgumentNullException("fieldDigest");
            }

            if (baselineDigest == null)
            {
                throw new ArgumentNullException("baselineDigest");
            }

            // This writes the tag, then the field digest, then the baseline digest, each as raw
            // bytes with no length prefix. Swapping the two digests gives a different result.
            using (SHA256 sha = SHA256.Create())
            using (CryptoStream stream = new CryptoStream(
                Stream.Null,
                sha,
                CryptoStreamMode.Write))
            using (BinaryWriter writer = new BinaryWriter(
                stream,
                Encoding.UTF8,
                true))
            {
                writer.Write(new char[]
                {
                    's', 'n', 'a', 'p', 's', 'h', 'o', 't'
                });
                writer.Write(fieldDigest.ToArray());
                writer.Write(baselineDigest.ToArray());
                writer.Flush();
                stream.FlushFinalBlock();
                return new VoxelSnapshotDigest(sha.Hash);
            }
        }
    }
}
