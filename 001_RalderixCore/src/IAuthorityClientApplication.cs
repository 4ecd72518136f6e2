namespace Ralderix.Core
{
    /// <summary>
    /// Client side that installs a verified zone snapshot. False rejects it, which re-requests.
    /// </summary>
    public interface IAuthorityClientApplication
    {
        bool TryApply(ZoneKey zone, ulong subscriptionId, AuthorityGeneration generation,
            ulong revision, AuthorityFullSnapshot snapshot);
    }
}
