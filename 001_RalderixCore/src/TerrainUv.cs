namespace Ralderix.Core
{
    /// <summary>
    /// Local terrain UV: localCoordinate / terrainSize + 0.5.
    /// </summary>
    public static class TerrainUv
    {
        public static float Normalize(float localCoordinate, float terrainSize)
        {
            // -terrainSize/2 maps to 0, the centre to 0.5 and +terrainSize/2 to 1.
            return localCoordinate / terrainSize + 0.5f;
        }
    }
}
