namespace Ralderix.Core
{
    /// <summary>
    /// A zone corner's biome. The values are the game's Heightmap.Biome flags, so the two enums
    /// cast into each other unchanged.
    /// </summary>
    public enum HeadlessBiome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}
