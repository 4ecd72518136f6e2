namespace Ralderix.Core;

/// <summary>
/// A level above the unbounded sentinel (-10000) is finite and requires a
/// receiver position; the sentinel level publishes none.
/// </summary>
public static class LiquidLevelPolicy
{
    /// <summary>
    /// Exactly -10000, any lower level, and NaN all return false.
    /// </summary>
    public static bool RequiresReceiverPosition(float level)
        => level > -10000f;
}
