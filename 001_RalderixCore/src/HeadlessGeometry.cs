using System;

namespace Ralderix.Core
{
    /// <summary>
    /// Game-side rounding and overlap rules that the headless baseline shares with the plug-in.
    /// </summary>
    public static class HeadlessGeometry
    {
        /// <summary>
        /// Rounds halves to the even neighbour, as the engine does: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int RoundToInt(float value)
        {
            return (int)Math.Round(value, MidpointRounding.ToEven);
        }

        public static int CeilToInt(float value)
        {
            return (int)Math.Ceiling(value);
        }

        /// <summary>
        /// Whether a modifier's square reach around (x, z) overlaps the zone square of half side
        /// halfExtent around its centre. Touching edges count as overlap.
        /// </summary>
        public static bool TerrainVSModifier(float x, float z, float radius, float centerX, float centerZ, float halfExtent)
        {
            return x + radius >= centerX - halfExtent && x - radius <= centerX + halfExtent &&
                z + radius >= centerZ - halfExtent && z - radius <= centerZ + halfExtent;
        }

        /// <summary>
        /// The largest radius among the modifier's enabled parts; 0 when none is enabled.
        /// </summary>
        public static float ModifierRadius(bool level, float levelRadius, bool smooth, float smoothRadius,
            bool paintCleared, float paintRadius)
        {
            float radius = 0f;
            if (level && levelRadius > radius) radius = levelRadius;
            if (smooth && smoothRadius > radius) radius = smoothRadius;
            if (paintCleared && paintRadius > radius) radius = paintRadius;
            return radius;
        }
    }
}
