namespace Ralderix.Core
{
    /// <summary>
    /// Server side of a submitted terrain operation: returns the result sent back to the peer.
    /// </summary>
    public interface IAuthorityOperationHandler
    {
        OperationResultMessage Handle(long peerId, SubmitOperationMessage operation);
    }
}
