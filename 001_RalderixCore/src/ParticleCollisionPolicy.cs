namespace Ralderix.Core;

public static class ParticleCollisionPolicy
{
    /// <summary>
    /// A terrain layer is included only when it is configured and the particle
    /// system collides with the world.
    /// </summary>
    public static bool ShouldIncludeTerrainLayer(
        bool configured,
        bool collisionEnabled,
        bool worldCollision)
        => configured && collisionEnabled && worldCollision;

    /// <summary>
    /// Layers outside 0..31 leave the mask unchanged; otherwise the shift count would wrap and set
    /// the wrong bit.
    /// </summary>
    public static int IncludeLayer(int mask, int layer)
        => layer is < 0 or >= 32 ? mask : mask | (1 << layer);
}
