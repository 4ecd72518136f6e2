/*
 * Tick counters for one operation, holding server, resolve and transition time alongside the five
 * per-stage commit timings.
 */
namespace Ralderix.Core
{
    internal struct AuthorityOperationProfile
    {
        internal long ServerTicks;
        internal long ResolveTicks;
        internal long TransitionTicks;
        internal long CloneTicks;
        internal long MutationTicks;
        internal long SnapshotTicks;
        internal long PersistenceTicks;
        internal long PublicationTicks;
    }
}
