/*
 * Holds the client's state for each zone: public properties show subscription, phase, accepted
 * snapshot and status to callers, while only code in this assembly sets them; ClientTransfer
 * carries the reassembly state of one snapshot transfer.
 */
namespace Ralderix.Core
{
    public sealed class AuthorityClientZone
    {
        internal AuthorityClientZone(ZoneKey zone, ulong subscriptionId)
        {
            Zone = zone;
            SubscriptionId = subscriptionId;
        }

        public ZoneKey Zone { get; }
        public ulong SubscriptionId { get; }
        public AuthorityClientZonePhase Phase { get; internal set; }
        public AuthorityGeneration Generation { get; internal set; }
        public ulong Revision { get; internal set; }
        public AuthorityFullSnapshot Snapshot { get; internal set; }
        public string BlockedReason { get; internal set; }
        public bool ServerConfirmedUninitialized { get; internal set; }

        internal ClientTransfer Transfer { get; set; }
        internal bool SnapshotRequested { get; set; }
        /// <summary>
        /// Highest snapshot transfer id seen; a Begin must exceed it to be accepted.
        /// </summary>
        internal ulong TransferHighWater { get; set; }
    }

    internal sealed class ClientTransfer
    {
        internal ZoneSnapshotBeginMessage Begin;
        internal byte[] Compressed;
        internal int NextPage;
        internal int ReceivedBytes;
        internal long LastProgress;
    }
}
