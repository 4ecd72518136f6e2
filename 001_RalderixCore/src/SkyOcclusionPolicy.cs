namespace Ralderix.Core
{
    /// <summary>
    /// Shared policy for sky occlusion decisions.
    /// </summary>
    public static class SkyOcclusionPolicy
    {
        /// <summary>
        /// Authoritative voxels extend the vanilla roof test.
        /// </summary>
        public static bool IsUnderRoof(bool vanillaUnderRoof, bool voxelQueryAnswered, bool voxelSkyOccluded)
        {
            // A voxel answer can only add a roof and never removes the vanilla one. An unanswered
            // query falls back to the vanilla result.
            return vanillaUnderRoof || (voxelQueryAnswered && voxelSkyOccluded);
        }

        /// <summary>
        /// Suppress precipitation only when the voxel query answered
        /// and confirms occlusion.
        /// </summary>
        public static bool ShouldSuppressWeatherParticle(
            bool voxelQueryAnswered,
            bool voxelSkyOccluded)
        {
            // The vanilla roof is ignored here, so only a confirmed voxel occlusion suppresses
            // particles.
            return voxelQueryAnswered && voxelSkyOccluded;
        }
    }
}
