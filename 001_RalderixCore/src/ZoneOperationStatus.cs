namespace Ralderix.Core
{
    /// <summary>
    /// Outcome of an operation in one zone, written as one byte. Zero is unused, so a default
    /// result is not a defined status.
    /// </summary>
    public enum ZoneOperationStatus : byte
    {
        Committed = 1,
        NoChange = 2,
        Blocked = 3,
        Invalid = 4,
        Unavailable = 5,
        SequenceExhausted = 6,
        ConsequenceFailed = 7
    }
}
