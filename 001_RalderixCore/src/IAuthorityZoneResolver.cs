namespace Ralderix.Core
{
    /// <summary>
    /// Loads a zone's authority state, initializing it when needed. On false, failure says why.
    /// </summary>
    public interface IAuthorityZoneResolver
    {
        bool TryResolve(ZoneKey zone, out AuthorityZoneState state, out bool initializedNow,
            out AuthorityFailure failure);
    }
}
