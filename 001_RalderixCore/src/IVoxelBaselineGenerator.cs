namespace Ralderix.Core
{
    /// <summary>
    /// Writes a zone's edit-free voxel field. Only one generator runs per build; Id and Revision
    /// go into the pipeline fingerprint.
    /// </summary>
    public interface IVoxelBaselineGenerator
    {
        string Id { get; }
        string Revision { get; }
        void Generate(VoxelBaselineContext context, VoxelBaselineBuilder builder);
    }
}
