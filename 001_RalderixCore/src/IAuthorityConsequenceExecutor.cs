namespace Ralderix.Core
{
    /// <summary>
    /// Runs a committed operation's consequence on the server. Returns the carrier it created, or
    /// the default id when none was created.
    /// </summary>
    public interface IAuthorityConsequenceExecutor
    {
        AuthorityCarrierId Execute(long peerId, ulong requestId, AuthorityConsequence consequence);
    }
}
