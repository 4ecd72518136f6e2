using System;
using System.Collections.Generic;
using System.IO;

namespace Ralderix.Core
{
    /// <summary>
    /// A bounded compressed codec for one zone's sparse voxel overlay.
    /// Callers own digest creation and persistent storage.
    /// </summary>
    public static class AuthorityPersistenceCodec
    {
        /// <summary>
        /// The limits are 64 MiB raw and 8 MiB compressed.
        /// </summary>
        public const int MaxRawBytes = 67108864;
        public const int MaxCompressedBytes = 8388608;

        public static bool TryEncode(SparseOverlayDocument overlay, out byte[] value)
        {
            value = null;
            if (overlay == null)
            {
                return false;
            }

            // This is only a starting capacity of 32 bytes plus 128 per brick, so 10 bricks start
            // at 1312 bytes. The stream grows as needed.
            using (MemoryStream raw = new MemoryStream(
                Math.Min(MaxRawBytes, 32 + overlay.Bricks.Count * 128)))
            {
                overlay.WritePersistenceValue(raw);
                // The size is checked after writing, so an oversize overlay is fully written
                // before it is rejected.
                if (raw.Length > MaxRawBytes)
                {
                    return false;
                }

                ArraySegment<byte> bytes;
                // A MemoryStream built with a capacity exposes its buffer, so no copy is made.
                // raw.Length is passed because the buffer may be longer than the data.
                return raw.TryGetBuffer(out bytes) &&
                    BoundedGzip.TryCompress(
                        bytes.Array,
                        bytes.Offset,
                        (int)raw.Length,
                        MaxCompressedBytes,
                        out value);
            }
        }

        public static bool TryDecode(byte[] value, out SparseOverlayDocument overlay)
        {
            overlay = null;
            byte[] raw;
            // The compressed size is checked before any decompression work.
            return value != null &&
                value.Length <= MaxCompressedBytes &&
                BoundedGzip.TryDecompressExact(value, MaxRawBytes, out raw) &&
                SparseOverlayDocument.TryRead(raw, out overlay);
        }
    }

    /// <summary>
    /// A copy of one client's durable voxel-overlay value after a restart.
    /// The bytes remain opaque until the authority service validates and freezes them.
    /// </summary>
    public sealed class AuthorityPersistenceValue
    {
        private readonly byte[] _value;

        public AuthorityPersistenceValue(
            ZoneKey zone,
            AuthorityCarrierId carrier,
            byte[] value)
        {
            if (carrier.IsNone || value == null)
            {
                throw new ArgumentException("a persistence value requires a carrier and bytes");
            }

            Zone = zone;
            Carrier = carrier;
            // The bytes are copied so later changes to the caller's array do not alter the stored
            // value.
            _value = (byte[])value.Clone();
        }

        public ZoneKey Zone { get; }

        public AuthorityCarrierId Carrier { get; }

        public byte[] CopyValue()
        {
            return (byte[])_value.Clone();
        }
    }

    /// <summary>
    /// Imports durable voxel-overlay values into an empty loading authority service,
    /// at most one per zone and per carrier.
    /// </summary>
    public static class AuthorityPersistenceImporter
    {
        /// <summary>
        /// The limit of 1048576 caps both the copies per carrier and the records per import.
        /// </summary>
        public const int MaxRecords = 1048576;

        /// <summary>
        /// Builds one startup persistence value from a carrier's stored copies.
        /// Differing copies are rejected, so the caller must keep that carrier blocked.
        /// </summary>
        public static bool TryConsolidateCopies(
            ZoneKey zone,
            AuthorityCarrierId carrier,
            IEnumerable<byte[]> copies,
            out AuthorityPersistenceValue value,
            out string failure)
        {
            value = null;
            failure = null;
            if (carrier.IsNone || copies == null)
            {
                failure = "persistence copies require an elected carrier";
                return false;
            }

            // This holds the first copy, and every later copy must match it byte for byte.
            byte[] firstCopy = null;
            int count = 0;
            foreach (byte[] copy in copies)
            {
                // This check runs before comparing, so a null copy fails even after matching
                // copies.
                if (copy == null || count >= MaxRecords)
                {
                    failure = "persistence copies contain a null or excessive value";
                    return false;
                }

                if (firstCopy == null)
                {
                    firstCopy = (byte[])copy.Clone();
                }
                else if (!BytesEqual(firstCopy, copy))
                {
                    failure = string.Format(
                        "zone {0} contains conflicting voxel overlay copies",
                        zone);
                    return false;
                }

                count++;
            }

            // Having no copies at all is a failure, not an empty value.
            if (firstCopy == null)
            {
                failure = "persistence copies are empty";
                return false;
            }

            value = new AuthorityPersistenceValue(zone, carrier, firstCopy);
            return true;
        }

        public static bool TryImport(
            ZoneAuthorityService service,
            IEnumerable<AuthorityPersistenceValue> values,
            out string failure)
        {
            failure = null;
            if (service == null || values == null || service.Phase != AuthorityServicePhase.Loading ||
                service.RecordCount != 0)
            {
                failure = "authority service is not an empty loading service";
                return false;
            }

            // All records are built before any is imported. A null, duplicate or excess entry
            // found late therefore fails before the service receives anything.
            List<AuthorityZoneRecord> imported = new List<AuthorityZoneRecord>();
            HashSet<ZoneKey> zones = new HashSet<ZoneKey>();
            HashSet<AuthorityCarrierId> carriers = new HashSet<AuthorityCarrierId>();
            foreach (AuthorityPersistenceValue input in values)
            {
                // A zone or a carrier that appears twice fails the whole import.
                if (input == null || imported.Count >= MaxRecords ||
                    !zones.Add(input.Zone) || !carriers.Add(input.Carrier))
                {
                    failure = "persistence values contain a null, duplicate, or excessive record";
                    return false;
                }

                byte[] value = input.CopyValue();
                AuthorityZoneRecord record;
                SparseOverlayDocument overlay;
                if (AuthorityPersistenceCodec.TryDecode(value, out overlay))
                {
                    record = AuthorityZoneRecord.CreateHealthy(input.Zone, input.Carrier, overlay);
                }
                else
                {
                    // A malformed or oversize value does not fail the import. It becomes a blocked
                    // record that keeps the raw bytes.
                    record = AuthorityZoneRecord.CreateBlocked(
                        input.Zone,
                        input.Carrier,
                        "the saved voxel overlay is malformed or outside bounds",
                        value);
                }

                imported.Add(record);
            }

            foreach (AuthorityZoneRecord record in imported)
            {
                if (!service.TryImportRecord(record))
                {
                    failure = "authority service rejected a validated persistence record";
                    return false;
                }
            }

            return true;
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// A frozen logical value for one zone. The caller serializes and stores it under its ZoneKey.
    /// </summary>
    public sealed class AuthoritySaveValue
    {
        private readonly byte[] _value;

        internal AuthoritySaveValue(ZoneKey zone, AuthorityCarrierId carrier, byte[] value)
        {
            Zone = zone;
            Carrier = carrier;
            // The bytes are copied so the caller's array cannot change the saved value.
            _value = (byte[])value.Clone();
        }

        public ZoneKey Zone { get; }

        public AuthorityCarrierId Carrier { get; }

        public byte[] CopyValue()
        {
            return (byte[])_value.Clone();
        }
    }
}
