/*
 * Shared vocabulary for the zone authority: consequence kinds, the failure reasons carried by
 * commit results, byte-coded wire messages and operations, client-side zone phases, and the
 * mutation callback that Commit runs against a working copy.
 */
namespace Ralderix.Core
{
    public enum AuthorityConsequenceKind
    {
        TearChunk,
        IslandLoot,
        PickaxeLoot
    }

    /// <summary>
    /// ZoneAuthorityService puts these in refused results; None goes with both real commits and
    /// no-ops.
    /// </summary>
    public enum AuthorityFailure
    {
        None,
        AuthorityNotReady,
        AuthorityShuttingDown,
        ZoneUninitialized,
        ZoneBlocked,
        BaselineDirty,
        InvalidBaseline,
        CapacityExhausted,
        SequenceExhausted,
        RevisionExhausted,
        InvalidMutation,
        PreparationFailed,
        StalePreparation
    }

    public enum AuthorityMessageKind : byte
    {
        SubscribeZone = 1,
        UnsubscribeZone = 2,
        AuthorityNotReady = 3,
        ZoneUninitialized = 4,
        ZoneBlocked = 5,
        SnapshotBegin = 6,
        SnapshotPage = 7,
        SnapshotAck = 9,
        ZoneDelta = 10,
        SubmitOperation = 11,
        OperationResult = 12,
        RequestSnapshot = 13
    }

    /// <summary>
    /// Commit calls this once on a cloned field and reads the copy's scan bounds back afterwards;
    /// an exception thrown here turns the commit into a PreparationFailed refusal and leaves the
    /// live state untouched.
    /// </summary>
    public delegate void AuthorityMutation(AuthorityWorkingCopy workingCopy);

    public enum AuthorityOperationKind : byte
    {
        Carve = 1,
        Add = 2,
        Tear = 3,
        Level = 4,
        Raise = 5,
        Smooth = 6
    }

    public enum AuthorityClientZonePhase
    {
        Provisional,
        Initializing,
        Ready,
        Blocked
    }
}
