using System;

namespace Ralderix.Core
{
    /// <summary>
    /// The sphere-SDF sculpt tools as pure,
    /// self-contained voxel mutations: no client, no RPC, no save path. Each
    /// `Apply*` rewrites one shape's cells of a <see cref="VoxelField"/> and
    /// returns exactly the span it changed. Everything here is headlessly
    /// exercisable: the smoothing rule, sphere capture, min-thickness
    /// enforcement, and the op paths themselves.
    /// </summary>
    public static class SdfOps
    {
        /// <summary>
        /// Noise sample density: 2.5 voxels per hash sample. Also the lower
        /// bound of <see cref="VerticalReach"/>.
        /// </summary>
        private const float NoiseWavelength = 2.5f;

        /// <summary>
        /// Vertical reach of the column ops: one sphere diameter, but never
        /// less than the noise wavelength.
        /// </summary>
        public static float VerticalReach(float radiusVoxels) =>
            Math.Max(2f * radiusVoxels, NoiseWavelength);

        /// <summary>Radial noise: trilinear, in [-1, 1], keyed by
        /// `world_seed`.</summary>
        public readonly struct SphereNoise
        {
            public readonly float Amplitude;
            public readonly int Seed;

            /// <param name="amplitude">Peak displacement in voxels; at or
            /// below zero (or NaN, which fails the test) means no noise.</param>
            public SphereNoise(float amplitude, int seed)
            {
                Amplitude = amplitude > 0f ? amplitude : 0f;
                Seed = seed;
            }

            public bool Any => Amplitude > 0f;
        }

        /// <summary>
        /// The sphere SDF in voxel units: the exact distance with the
        /// radial noise field displacing the boundary.
        /// </summary>
        public static float SphereSdf(Float3 p, Float3 centerVoxels,
            float radiusVoxels, in SphereNoise noise)
        {
            float d = (p - centerVoxels).Length() - radiusVoxels;
            if (noise.Any)
                d += noise.Amplitude * (2f * ValueNoise(p.X / NoiseWavelength,
                    p.Y / NoiseWavelength, p.Z / NoiseWavelength, noise.Seed) - 1f);
            return d;
        }

        /// <summary>
        /// Lattice value noise: trilinear interpolation between per-cell hash
        /// values (<see cref="Hash01"/>), origin-anchored and therefore
        /// seam-exact across zones.
        /// </summary>
        private static float ValueNoise(float x, float y, float z, int seed)
        {
            // Floor rather than a cast, so negative coordinates land in the lower lattice cell. x
            // = -0.3 gives cell -1 with fraction 0.7, which keeps the lattice continuous across
            // zero.
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y), iz = (int)Math.Floor(z);
            float fx = x - ix, fy = y - iy, fz = z - iz;
            float c000 = Hash01(ix,     iy,     iz,     seed);
            float c100 = Hash01(ix + 1, iy,     iz,     seed);
            float c010 = Hash01(ix,     iy + 1, iz,     seed);
            float c110 = Hash01(ix + 1, iy + 1, iz,     seed);
            float c001 = Hash01(ix,     iy,     iz + 1, seed);
            float c101 = Hash01(ix + 1, iy,     iz + 1, seed);
            float c011 = Hash01(ix,     iy + 1, iz + 1, seed);
            float c111 = Hash01(ix + 1, iy + 1, iz + 1, seed);
            // Interpolate along x, then y, then z. The result stays within the range of the eight
            // corner hashes.
            float c00 = c000 + (c100 - c000) * fx, c10 = c010 + (c110 - c010) * fx;
            float c01 = c001 + (c101 - c001) * fx, c11 = c011 + (c111 - c011) * fx;
            float c0 = c00 + (c10 - c00) * fy, c1 = c01 + (c11 - c01) * fy;
            return c0 + (c1 - c0) * fz;
        }

        /// <summary>
        /// Cross-platform integer hash over the lattice coordinates mapped
        /// to [0, 1]: the lattice contract the seam port must reproduce.
        /// </summary>
        public static float Hash01(int x, int y, int z, int seed)
        {
            // All arithmetic wraps modulo 2^32 and each rotation pair sums to 32 bits, so the same
            // inputs hash identically on every platform.
            uint h = unchecked((uint)seed * 0x9E3779B1u);
            h = (h ^ unchecked((uint)x)) * 0x85EBCA6Bu; h = (h << 13) | (h >> 19); h *= 0xC2B2AE35u;
            h = (h ^ unchecked((uint)y)) * 0x27D4EB2Fu; h = (h << 11) | (h >> 21); h *= 0x165667B1u;
            h = (h ^ unchecked((uint)z)) * 0x9E3779B1u;
            h ^= h >> 15; h *= 0x85EBCA6Bu; h ^= h >> 13;
            // Keeps the top 24 bits, which a float holds exactly, then scales by 2^-24. The result
            // lies in [0, 1) and never reaches 1; the largest value is 16777215/16777216.
            return (h >> 8) * (1f / 16777216f);
        }

        /// <summary>
        /// One Hit or Smudge: <see cref="SphereSdf"/>'s blend with the
        /// tool's polarity, only ever visiting the sphere's
        /// cells. The full-bounds overload is the unclipped path; the
        /// <paramref name="clip"/> overloads skip columns outside the
        /// clip. The default noise is none.
        /// </summary>
        public static VoxelBounds ApplySphere(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, bool carve)
            => ApplySphere(field, centerVoxels, radiusVoxels, carve, ColumnRect.All);

        /// <inheritdoc cref="ApplySphere(VoxelField, Float3, float, bool)"/>
        public static VoxelBounds ApplySphere(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, bool carve, ColumnRect clip)
            => ApplySphere(field, centerVoxels, radiusVoxels, carve, clip,
                default);

        /// <inheritdoc cref="ApplySphere(VoxelField, Float3, float, bool)"/>
        public static VoxelBounds ApplySphere(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, bool carve, ColumnRect clip,
            in SphereNoise noise)
        {
            VoxelBounds affected = default;
            // Half-width of the scanned cube around the rounded centre. Radius 2.3 gives 4, a
            // 9-cell span per axis, which covers the one-voxel band outside the surface.
            int r = (int)Math.Ceiling(radiusVoxels + 1f);
            int cx = (int)Math.Round(centerVoxels.X), cy = (int)Math.Round(centerVoxels.Y),
                cz = (int)Math.Round(centerVoxels.Z);
            for (int z = cz - r; z <= cz + r; z++)
                for (int y = cy - r; y <= cy + r; y++)
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        if (!clip.Contains(x, z)) continue;
                        Int3 v = new Int3(x, y, z);
                        float sphere = SphereSdf(new Float3(x, y, z),
                            centerVoxels, radiusVoxels, noise);
                        // Cells more than one voxel outside the shape are left untouched. Only the
                        // interior and the one-voxel band around the surface are blended.
                        if (sphere > 1f) continue;
                        Combine(field, v, sphere, carve, ref affected);
                    }
            return affected;
        }

        /// <summary>
        /// The Hit capture read: a no-mutation sibling of
        /// <see cref="ApplySphere"/> that reads the field's cells inside
        /// the capture grid (its one-cell border excluded) under the same
        /// sphere test and clip, and accumulates into the capture instead
        /// of writing.
        /// </summary>
        /// <returns>The number of cells the capture gains as solid.</returns>
        public static int ExtractSphere(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, ColumnRect clip, CaptureGrid target)
            => ExtractSphere(field, centerVoxels, radiusVoxels, clip, target,
                default);

        /// <inheritdoc cref="ExtractSphere(VoxelField, Float3, float, ColumnRect, CaptureGrid)"/>
        public static int ExtractSphere(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, ColumnRect clip, CaptureGrid target,
            in SphereNoise noise)
        {
            // Capture count before the scan. Only the difference is returned, so the result counts
            // just this call's gain.
            int before = target.SolidCount;
            Int3 o = target.Min, d = target.Dims;
            for (int lz = 1; lz < d.Z - 1; lz++)
                for (int ly = 1; ly < d.Y - 1; ly++)
                    for (int lx = 1; lx < d.X - 1; lx++)
                    {
                        int x = o.X + lx, y = o.Y + ly, z = o.Z + lz;
                        if (!clip.Contains(x, z)) continue;
                        float sphere = SphereSdf(new Float3(x, y, z),
                            centerVoxels, radiusVoxels, noise);
                        if (sphere > 1f) continue;
                        // The max of two SDFs is their intersection. The capture therefore
                        // receives only material that is both in the field and inside the sphere,
                        // the same cells a carve with this sphere would remove.
                        float existing = Density.ToSdf(
                            field.Get(new Int3(x, y, z)));
                        target.Accumulate(lx, ly, lz,
                            Density.FromSdf(Math.Max(existing, sphere)));
                    }
            return target.SolidCount - before;
        }

        /// <summary>
        /// Level's per-column plane snap: within the disc (or square),
        /// air is forced above the plane up to the vertical reach, and
        /// material is forced below it down to the same reach.
        /// </summary>
        public static VoxelBounds ApplyLevel(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, float planeY, bool square, ColumnRect clip)
        {
            VoxelBounds affected = default;
            float reach = VerticalReach(radiusVoxels);
            // The footprint spans radius + 1 on either side of the centre on X and Z. Centre X
            // 10.4 with radius 3 scans 6 to 15.
            int footpadMinX = (int)Math.Floor(centerVoxels.X - radiusVoxels - 1f);
            int footpadMaxX = (int)Math.Ceiling(centerVoxels.X + radiusVoxels + 1f);
            int footpadMinZ = (int)Math.Floor(centerVoxels.Z - radiusVoxels - 1f);
            int footpadMaxZ = (int)Math.Ceiling(centerVoxels.Z + radiusVoxels + 1f);
            // The column runs one voxel past the reach in both directions, so the blend bands at
            // the slab ends are written too.
            int colMinY = (int)Math.Floor(planeY - reach - 1f);
            int colMaxY = (int)Math.Ceiling(planeY + reach + 1f);
            for (int z = footpadMinZ; z <= footpadMaxZ; z++)
                for (int y = colMinY; y <= colMaxY; y++)
                    for (int x = footpadMinX; x <= footpadMaxX; x++)
                    {
                        if (!clip.Contains(x, z)) continue;
                        float rx = x - centerVoxels.X, rz = z - centerVoxels.Z;
                        float horizontal = square
                            ? Math.Max(Math.Abs(rx), Math.Abs(rz))
                            : (float)Math.Sqrt(rx * rx + rz * rz);
                        float footprint = horizontal - radiusVoxels;
                        if (footprint > 1f) continue;
                        Int3 v = new Int3(x, y, z);
                        // Air slab: negative only where the cell is in the footprint and planeY <=
                        // y <= planeY + reach. The carve applies it.
                        float air = Math.Max(footprint, Math.Max(planeY - y, y - (planeY + reach)));
                        if (air <= 1f)
                            Combine(field, v, air, carve: true, ref affected);
                        // Solid slab: planeY - reach <= y <= planeY. Well inside the disc, a cell
                        // within a voxel of the plane gets both passes with opposite bounds and
                        // ends at y - planeY after quantization. A cell at planeY + 0.5 ends at
                        // SDF 0.5 whatever it held before.
                        float solid = Math.Max(footprint, Math.Max(y - planeY, planeY - reach - y));
                        if (solid <= 1f)
                            Combine(field, v, solid, carve: false, ref affected);
                    }
            return affected;
        }

        /// <summary>
        /// The raise/lower profile family: a per-column
        /// cylinder with the membership test `square ? chebyshev :
        /// euclidean`. Lowering carves from the profiled height up through
        /// the vertical reach; raising fills from two voxels below the
        /// centre up to the profiled height. For round tools a positive
        /// `power` shapes the height as a falloff toward the rim.
        /// </summary>
        public static VoxelBounds ApplyRaise(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, float deltaVoxels, bool square, float power,
            ColumnRect clip)
        {
            VoxelBounds affected = default;
            bool lowering = deltaVoxels < 0f;
            float reach = VerticalReach(radiusVoxels);
            int footpadMinX = (int)Math.Floor(centerVoxels.X - radiusVoxels - 1f);
            int footpadMaxX = (int)Math.Ceiling(centerVoxels.X + radiusVoxels + 1f);
            int footpadMinZ = (int)Math.Floor(centerVoxels.Z - radiusVoxels - 1f);
            int footpadMaxZ = (int)Math.Ceiling(centerVoxels.Z + radiusVoxels + 1f);
            // Rows start three voxels below the centre, plus any downward delta: two for the
            // raise's base and one for the blend band.
            int colMinY = (int)Math.Floor(centerVoxels.Y + Math.Min(deltaVoxels, 0f) - 2f - 1f);
            // Lowering carves up through the reach; raising only needs rows up to the raised
            // height.
            int colMaxY = (int)Math.Ceiling(centerVoxels.Y + (lowering ? reach : deltaVoxels) + 1f);
            for (int z = footpadMinZ; z <= footpadMaxZ; z++)
                for (int y = colMinY; y <= colMaxY; y++)
                    for (int x = footpadMinX; x <= footpadMaxX; x++)
                    {
                        if (!clip.Contains(x, z)) continue;
                        float rx = x - centerVoxels.X, rz = z - centerVoxels.Z;
                        float euclidean = (float)Math.Sqrt(rx * rx + rz * rz);
                        float footprint = (square ? Math.Max(Math.Abs(rx), Math.Abs(rz)) : euclidean)
                                          - radiusVoxels;
                        if (footprint > 1f) continue;
                        // Clamped at zero because band cells lie up to a voxel past the rim, where
                        // a negative base would make Math.Pow return NaN for fractional powers.
                        // Power 2 at half radius gives 0.25, so that column rises a quarter of
                        // delta, and the rim stays at centre height.
                        float profile = !square && power > 0f
                            ? (float)Math.Pow(Math.Max(0f, 1f - euclidean / radiusVoxels), power)
                            : 1f;
                        float profiledY = centerVoxels.Y + deltaVoxels * profile;
                        Int3 v = new Int3(x, y, z);
                        // Lowering carves profiledY <= y <= profiledY + reach. Raising fills
                        // centre.Y - 2 <= y <= profiledY.
                        float blend = lowering
                            ? Math.Max(footprint, Math.Max(profiledY - y, y - (profiledY + reach)))
                            : Math.Max(footprint, Math.Max(y - profiledY, centerVoxels.Y - 2f - y));
                        if (blend <= 1f)
                            Combine(field, v, blend, lowering, ref affected);
                    }
            return affected;
        }

        /// <summary>
        /// Smoothing: blend each cell's density toward the plane at
        /// `planeY`. The blend weight falls off horizontally as
        /// `1 - t^power` over a euclidean cylinder (no square knob) and
        /// vertically linearly over the vertical reach.
        /// </summary>
        public static VoxelBounds ApplySmooth(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, float planeY, float power, ColumnRect clip)
        {
            VoxelBounds affected = default;
            float reach = VerticalReach(radiusVoxels);
            int footpadMinX = (int)Math.Floor(centerVoxels.X - radiusVoxels - 1f);
            int footpadMaxX = (int)Math.Ceiling(centerVoxels.X + radiusVoxels + 1f);
            int footpadMinZ = (int)Math.Floor(centerVoxels.Z - radiusVoxels - 1f);
            int footpadMaxZ = (int)Math.Ceiling(centerVoxels.Z + radiusVoxels + 1f);
            // No extra voxel is needed here because planeWeight is already zero at reach from the
            // plane.
            int colMinY = (int)Math.Floor(planeY - reach);
            int colMaxY = (int)Math.Ceiling(planeY + reach);
            for (int z = footpadMinZ; z <= footpadMaxZ; z++)
                for (int y = colMinY; y <= colMaxY; y++)
                    for (int x = footpadMinX; x <= footpadMaxX; x++)
                    {
                        if (!clip.Contains(x, z)) continue;
                        float rx = x - centerVoxels.X, rz = z - centerVoxels.Z;
                        float horizontal = (float)Math.Sqrt(rx * rx + rz * rz);
                        if (horizontal > radiusVoxels) continue;
                        float t = horizontal / radiusVoxels;
                        float columnWeight =
                            1f - (power == 3f ? t * t * t : (float)Math.Pow(t, power));
                        // Linear in distance from the plane. With reach 5, a cell 2 voxels off
                        // gives 0.6.
                        float planeWeight = 1f - Math.Abs(y - planeY) / reach;
                        // A power at or below zero makes columnWeight zero or negative in every
                        // column, so the op then changes nothing.
                        if (columnWeight <= 0f || planeWeight <= 0f) continue;
                        Int3 v = new Int3(x, y, z);
                        sbyte before = field.Get(v);
                        float sdf = Density.ToSdf(before);
                        // The target is a flat surface at planeY, clamped to the [-1, 1] band.
                        float plane = Math.Max(-1f, Math.Min(1f, y - planeY));
                        sbyte after = Density.FromSdf(
                            sdf + (plane - sdf) * columnWeight * planeWeight);
                        // Only cells whose quantized density changes are written and counted in
                        // the span.
                        if (after != before)
                        {
                            field.Set(v, after);
                            affected.Include(v);
                        }
                    }
            return affected;
        }

        /// <summary>
        /// A pass over a span (padded by one voxel): every inside voxel
        /// with air on both sides along some axis is a one-cell sliver and
        /// is set to the 0.5 surface level. Columns outside
        /// <paramref name="clip"/> are left alone. Returns the changed span.
        /// </summary>
        public static VoxelBounds EnforceMinThickness(VoxelField field, Int3 min,
            Int3 max, ColumnRect clip)
            => EnforceMinThickness(field, min, max, clip, new System.Collections.Generic.List<Int3>(),
                protection: null);

        /// <summary>
        /// Authority-side variant for edits whose full affected zone set is
        /// known before the mutation: cells the protection covers are
        /// skipped.
        /// </summary>
        internal static VoxelBounds EnforceMinThickness(VoxelField field, Int3 min,
            Int3 max, ColumnRect clip, ColumnRewriteProtection protection)
            => EnforceMinThickness(field, min, max, clip, new System.Collections.Generic.List<Int3>(),
                protection);

        /// <summary>
        /// Caller-owned buffer overload for edit loops: the buffer can be
        /// reused across every span an edit dirties, so a discrete edit
        /// generates no garbage.
        /// </summary>
        public static VoxelBounds EnforceMinThickness(VoxelField field, Int3 min,
            Int3 max, ColumnRect clip, System.Collections.Generic.List<Int3> thin)
            => EnforceMinThickness(field, min, max, clip, thin, protection: null);

        /// <summary>
        /// Shared core. A null protection skips no cells.
        /// </summary>
        private static VoxelBounds EnforceMinThickness(VoxelField field, Int3 min,
            Int3 max, ColumnRect clip,
            System.Collections.Generic.List<Int3> thin, ColumnRewriteProtection protection)
        {
            VoxelBounds affected = default;
            // Cells outside the clip never count as air.
            bool Air(int x, int y, int z)
                => clip.Contains(x, z) && !Density.IsInside(field.Get(new Int3(x, y, z)));

            // The buffer's previous contents are discarded. On return it holds exactly the cells
            // this call thinned.
            thin.Clear();
            for (int z = min.Z - 1; z <= max.Z + 1; z++)
                for (int y = min.Y - 1; y <= max.Y + 1; y++)
                    for (int x = min.X - 1; x <= max.X + 1; x++)
                    {
                        var v = new Int3(x, y, z);
                        if (!clip.Contains(x, z)
                            || (protection?.Contains(v) ?? false)
                            || !Density.IsInside(field.Get(v)))
                            continue;
                        // Axes are tried in the order x, y, z and stop at the first hit, so a cell
                        // is added at most once.
                        bool thinX = Air(x - 1, y, z) && Air(x + 1, y, z);
                        bool thinY = !thinX && Air(x, y - 1, z) && Air(x, y + 1, z);
                        bool thinZ = !thinX && !thinY && Air(x, y, z - 1) && Air(x, y, z + 1);
                        if (thinX || thinY || thinZ)
                            thin.Add(v);
                    }

            // Collected before any mutation so the tests read the unchanged
            // field and the result does not depend on visiting order.
            foreach (Int3 v in thin)
            {
                field.Set(v, Density.FromSdf(0.5f));
                affected.Include(v);
            }
            return affected;
        }

        /// <summary>
        /// With negative meaning inside, carving subtracts the shape (max with its negation) and
        /// filling unions it (min). The span grows only for cells whose stored value changes, so an
        /// op that alters nothing returns default bounds.
        /// </summary>
        private static void Combine(VoxelField field, Int3 voxel, float shapeSdf,
            bool carve, ref VoxelBounds bounds)
        {
            sbyte current = field.Get(voxel);
            float sdf = Density.ToSdf(current);
            sbyte blended = Density.FromSdf(carve ? Math.Max(sdf, -shapeSdf) : Math.Min(sdf, shapeSdf));
            if (blended == current) return;
            field.Set(voxel, blended);
            bounds.Include(voxel);
        }
    }
}
