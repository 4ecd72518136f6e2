namespace Ralderix.Core
{
    /// <summary>
    /// Why a location proxy does not resolve to a registered location.
    /// </summary>
    public enum LocationProxyIssue
    {
        None,
        EmptyLocationHash,
        UnregisteredLocation,
        UnavailableAsset
    }
}
