namespace Ralderix.Core
{
    /// <summary>
    /// Simulation state of one terrain piece, as derived by TerrainSimulationPolicy.Evaluate.
    /// Only Vanilla and Ready may simulate.
    /// </summary>
    public enum TerrainSimulationState
    {
        Vanilla,
        Blocked,
        WaitingForActivation,
        WaitingForAuthority,
        WaitingForColliders,
        Ready
    }
}
