namespace Ralderix.Core
{
    /// <summary>
    /// Changes the generated field after the generator ran. Contributors run by Order, then by
    /// ordinal Id; Order, Id and Revision go into the pipeline fingerprint.
    /// </summary>
    public interface IVoxelBaselineContributor
    {
        int Order { get; }
        string Id { get; }
        string Revision { get; }
        void Apply(VoxelBaselineContext context, VoxelBaselineBuilder builder);
    }
}
