/*
 * Builds an immutable, all-or-nothing list of per-zone save values from a ready
 * ZoneAuthorityService. TryCreate walks every record key, lets a caller-supplied callback bring a
 * dirty baseline up to date, and re-reads the record afterwards. Each zone must then have its own
 * non-empty carrier before its persistence bytes are copied. Any failure returns false with a
 * message naming the zone, and no batch.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    public sealed class AuthoritySaveBatch
    {
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<AuthoritySaveValue>
            _values;

        /// <summary>
        /// Private so that batches only come from TryCreate. The list is wrapped read-only.
        /// </summary>
        private AuthoritySaveBatch(List<AuthoritySaveValue> values)
        {
            _values = values.AsReadOnly();
        }

        public IReadOnlyList<AuthoritySaveValue> Values => _values;

        public static bool TryCreate(ZoneAuthorityService service,
            Func<ZoneKey, bool> ensureCurrent, out AuthoritySaveBatch batch, out string failure)
        {
            batch = null;
            failure = null;
            if (service == null || service.Phase != AuthorityServicePhase.Ready)
            {
                failure = "authority service is not ready";
                return false;
            }
            var values = new List<AuthoritySaveValue>(service.RecordCount);
            var carriers = new HashSet<AuthorityCarrierId>();
            foreach (ZoneKey zone in service.GetRecordKeys())
            {
                if (!service.TryGetRecord(zone, out AuthorityZoneRecord record))
                {
                    failure = $"zone {zone} disappeared during save preparation";
                    return false;
                }
                // Only unblocked zones with operations or overlay bricks need a baseline rebase.
                // Blocked or untouched zones are saved as they are.
                bool rebaseNeeded = !record.IsBlocked &&
                    (record.OperationSequence != 0 || record.Overlay.Bricks.Count != 0);
                // Such a zone with a dirty baseline needs the callback, and a missing callback or
                // a false return stops the whole save.
                if (rebaseNeeded && record.BaselineDirty &&
                    (ensureCurrent == null || !ensureCurrent(zone)))
                {
                    failure = $"zone {zone} could not finish its baseline rebase";
                    return false;
                }
                // The record is fetched again because the callback may have changed it. The fresh
                // record must no longer be dirty when a rebase was needed, and carriers must be
                // set and unique across zones, which the HashSet enforces.
                if (!service.TryGetRecord(zone, out record) ||
                    (rebaseNeeded && record.IsBlocked == false && record.BaselineDirty) ||
                    record.Carrier.IsNone || !carriers.Add(record.Carrier))
                {
                    failure = $"zone {zone} has an invalid or duplicate save carrier";
                    return false;
                }
                // A null value means the overlay could not be encoded, which also fails the whole
                // batch.
                byte[] value = record.CopyPersistenceValue();
                if (value == null)
                {
                    failure = $"zone {zone} could not encode its voxel overlay";
                    return false;
                }
                values.Add(new AuthoritySaveValue(zone, record.Carrier, value));
            }
            batch = new AuthoritySaveBatch(values);
            return true;
        }
    }
}
