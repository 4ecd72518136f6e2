namespace Ralderix.Core
{
    /// <summary>
    /// Current sendable state of a zone for the server transport. Only Ready sets the source;
    /// Blocked sets the reason.
    /// </summary>
    public interface IAuthorityTransportSource
    {
        AuthorityTransportZoneStatus TryGetCurrent(ZoneKey zone, out AuthorityTransportSource source,
            out string blockedReason);
    }
}
