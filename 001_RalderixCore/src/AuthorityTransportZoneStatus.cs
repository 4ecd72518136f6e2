namespace Ralderix.Core
{
    /// <summary>
    /// Whether a zone can be sent: Ready comes with a source; the others say why not.
    /// </summary>
    public enum AuthorityTransportZoneStatus
    {
        NotReady,
        Uninitialized,
        Blocked,
        Ready
    }
}
