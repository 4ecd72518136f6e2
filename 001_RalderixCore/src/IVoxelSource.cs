namespace Ralderix.Core
{
    /// <summary>Read access to a density field by voxel coordinate.</summary>
    public interface IVoxelSource
    {
        sbyte Get(Int3 voxel);
    }
}
