namespace Ralderix.Core
{
    /// <summary>
    /// Pure activation rule for a procedural terrain piece. The host can release
    /// body inputs only after the mesh is installed, the Server voxel snapshot is
    /// local, and collision construction has been confirmed for that same mesh.
    /// </summary>
    public static class TerrainSimulationPolicy
    {
        /// <summary>
        /// Only X and Z are widened; Y is unchanged. For example, (4, 10, 4) with margin 1 gives
        /// (5, 10, 5).
        /// </summary>
        public static Float3 ExpandCollisionExtents(Float3 queryExtents, float samplingMargin)
        {
            return new Float3(queryExtents.X + samplingMargin, queryExtents.Y,
                queryExtents.Z + samplingMargin);
        }

        /// <summary>Derives the one offline simulation state for a piece. Authoritative absence over never-snapshotted voxels is accepted only for an unmodified shared zone; edited zones wait for their voxel snapshot.</summary>
        public static TerrainSimulationState Evaluate(
            bool expected,
            bool active,
            AuthorityClientZonePhase? authorityPhase,
            bool installedSnapshot,
            bool confirmedUninitialized,
            bool pendingCollision)
        {
            // The order sets priority. An unexpected piece is always Vanilla, Blocked wins over
            // inactive, and the snapshot is checked before collision.
            if (!expected)
            {
                return TerrainSimulationState.Vanilla;
            }
            if (authorityPhase == AuthorityClientZonePhase.Blocked)
            {
                return TerrainSimulationState.Blocked;
            }
            if (!active)
            {
                return TerrainSimulationState.WaitingForActivation;
            }
            // Ready needs an installed snapshot, and Provisional needs confirmed uninitialized
            // voxels. A null phase or any other phase waits for authority.
            bool snapshotConfirmed = authorityPhase == AuthorityClientZonePhase.Ready
                ? installedSnapshot
                : authorityPhase == AuthorityClientZonePhase.Provisional && confirmedUninitialized;
            if (!snapshotConfirmed)
            {
                return TerrainSimulationState.WaitingForAuthority;
            }
            return pendingCollision
                ? TerrainSimulationState.WaitingForColliders
                : TerrainSimulationState.Ready;
        }

        /// <summary>True for both deliberately non-procedural and locally prepared pieces.</summary>
        public static bool CanSimulate(TerrainSimulationState state)
        {
            return state == TerrainSimulationState.Vanilla || state == TerrainSimulationState.Ready;
        }
    }
}
