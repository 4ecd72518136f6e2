using System;

namespace Ralderix.Core
{
    /// <summary>
    /// Quantized signed distance: the SDF band [-1, 1] (in voxels, negative inside) maps
    /// linearly to -127..127. -127 is fully solid, 127 is fully air, and 0 lies on the surface.
    /// </summary>
    public static class Density
    {
        /// <summary>A negative density is inside the material; the surface itself (0) is air.</summary>
        public static bool IsInside(sbyte density)
        {
            return density < 0;
        }

        /// <summary>Clamps the SDF to [-1, 1] and rounds to the nearest step, symmetric about zero.</summary>
        public static sbyte FromSdf(float sdf)
        {
            float clamped = Math.Max(-1f, Math.Min(1f, sdf));
            return (sbyte)Math.Round(clamped * 127f, MidpointRounding.AwayFromZero);
        }

        public static float ToSdf(sbyte density)
        {
            return density / 127f;
        }
    }
}
