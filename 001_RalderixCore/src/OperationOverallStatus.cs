namespace Ralderix.Core
{
    /// <summary>
    /// Overall outcome of a submitted operation, written as one byte. Zero is unused.
    /// </summary>
    public enum OperationOverallStatus : byte
    {
        Committed = 1,
        Partial = 2,
        Refused = 3,
        AlreadyProcessed = 4
    }
}
