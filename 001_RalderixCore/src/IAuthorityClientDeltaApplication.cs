namespace Ralderix.Core
{
    /// <summary>
    /// Client application that can also apply a verified delta; snapshot is the patched result.
    /// </summary>
    public interface IAuthorityClientDeltaApplication : IAuthorityClientApplication
    {
        bool TryApplyDelta(ZoneKey zone, ulong subscriptionId, AuthorityGeneration generation,
            ulong revision, AuthorityFullSnapshot snapshot, VoxelSnapshotPatch patch);
    }
}
