namespace Ralderix.Core
{
    /// <summary>
    /// Lifecycle of the zone authority service. It starts in Loading, becomes Ready once, and
    /// ends in ShuttingDown.
    /// </summary>
    public enum AuthorityServicePhase
    {
        Loading,
        Ready,
        ShuttingDown
    }
}
