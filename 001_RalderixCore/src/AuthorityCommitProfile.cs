/*
 * Stopwatch tick counts per stage of one ZoneAuthorityService.Commit call, filled in as each stage
 * finishes or is interrupted.
 */
namespace Ralderix.Core
{
    internal enum AuthorityCommitStage { Clone, Mutation, Snapshot, Persistence, Publication }

    internal struct AuthorityCommitProfile
    {
        internal long CloneTicks;
        internal long MutationTicks;
        internal long SnapshotTicks;
        internal long PersistenceTicks;
        internal long PublicationTicks;
    }
}
