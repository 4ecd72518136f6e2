/*
 * Checks and freezes the inputs for one terrain zone: center, grid width and scale, four corner
 * biomes, a (width+1)² grid of base heights, modifiers, legacy delta grids and tar regions. Each
 * constructor rejects non-finite or out-of-range values with an argument exception. It copies the
 * caller's arrays and lists and exposes them only through read-only views. Modifiers whose reach
 * does not touch the zone are dropped and the rest are sorted with CompareVanilla. Tar descriptors
 * are kept in full and sorted with CompareCanonical, so the stored order comes from the comparers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ralderix.Core {

public sealed class HeadlessZoneInput
{
    /// <summary>
    /// Wraps the filtered, sorted list built in the constructor; no other field refers to that
    /// list.
    /// </summary>
    private readonly ReadOnlyCollection<ModifierDescriptor> _modifierView;
    private readonly ReadOnlyCollection<TarDescriptor> _tarView;
    /// <summary>
    /// A private clone of the caller's array. The view below wraps this same array, while
    /// CopyVanillaBaseHeights hands out a fresh clone on each call.
    /// </summary>
    private readonly float[] _vanillaBaseHeights;
    private readonly ReadOnlyCollection<float> _vanillaBaseHeightView;

    public const float DefaultLevelMaxDelta = 8f;
    /// <summary>
    /// Extra distance added to each modifier's Radius when the constructor tests whether it touches
    /// the zone; a modifier with radius 6 is tested as if its radius were 10.
    /// </summary>
    public const float ModifierReach = 4f;

    /// <summary>
    /// Lets callers pass every argument except the seed; WorldSeed becomes 0.
    /// </summary>
    public HeadlessZoneInput(
        float centerX, float centerY, float centerZ, int width, float scale,
        HeadlessBiome corner0, HeadlessBiome corner1, HeadlessBiome corner2, HeadlessBiome corner3,
        float[] vanillaBaseHeights,
        IList<ModifierDescriptor> modifiers,
        LegacyCompilerDeltas legacy,
        IList<TarDescriptor> tar,
        float levelMaxDelta)
        : this(centerX, centerY, centerZ, width, scale, corner0, corner1, corner2, corner3,
               vanillaBaseHeights, modifiers, legacy, tar, levelMaxDelta, 0)
    {
    }

    /// <summary>
    /// A null modifiers or tar list becomes an empty list. A null legacy is stored as null.
    /// </summary>
    public HeadlessZoneInput(
        float centerX, float centerY, float centerZ, int width, float scale,
        HeadlessBiome corner0, HeadlessBiome corner1, HeadlessBiome corner2, HeadlessBiome corner3,
        float[] vanillaBaseHeights,
        IList<ModifierDescriptor> modifiers = null,
        LegacyCompilerDeltas legacy = null,
        IList<TarDescriptor> tar = null,
        float levelMaxDelta = DefaultLevelMaxDelta,
        int worldSeed = 0)
    {
        if (width < 1) throw new ArgumentOutOfRangeException("width");
        // NaN fails the IsFinite test as well, so a NaN scale is rejected here.
        if (scale <= 0f || !IsFinite(scale)) throw new ArgumentException("scale must be positive and finite", "scale");
        if (!IsFinite(centerX) || !IsFinite(centerY) || !IsFinite(centerZ)) throw new ArgumentException("center must be finite", "centerX");
        // The finiteness test comes first because NaN < 0 is false, so a NaN would pass the range
        // check alone.
        if (!IsFinite(levelMaxDelta) || levelMaxDelta < 0f) throw new ArgumentOutOfRangeException("levelMaxDelta");
        // A width of w cells has w+1 height samples per side; for example, width 4 needs 25
        // heights.
        int baseCount = (width + 1) * (width + 1);
        if (vanillaBaseHeights == null || vanillaBaseHeights.Length != baseCount)
            throw new ArgumentException("vanilla base grid must contain (width+1)^2 values", "vanillaBaseHeights");
        foreach (float height in vanillaBaseHeights) {
            if (!IsFinite(height)) throw new ArgumentException("vanilla base grid must be finite", "vanillaBaseHeights");
        }
        CenterX = centerX; CenterY = centerY; CenterZ = centerZ;
        Width = width; Scale = scale;
        Corner0 = corner0; Corner1 = corner1; Corner2 = corner2; Corner3 = corner3;
        // Cloned so that later writes to the caller's array cannot change this input.
        _vanillaBaseHeights = (float[])vanillaBaseHeights.Clone();
        _vanillaBaseHeightView = Array.AsReadOnly(_vanillaBaseHeights);
        Legacy = legacy;
        LevelMaxDelta = levelMaxDelta;
        WorldSeed = worldSeed;
        var modifierCopy = modifiers != null ? new List<ModifierDescriptor>(modifiers) : new List<ModifierDescriptor>();
        // This null check must come before RemoveAll, whose predicate reads m.X and m.Radius on
        // every entry.
        if (modifierCopy.Exists(modifier => modifier == null)) throw new ArgumentException("modifiers cannot contain null", "modifiers");
        // Half the zone's side length in world units; for example, width 64 at scale 0.5 gives 16.
        float half = width * scale * 0.5f;
        // Removes each modifier for which HeadlessGeometry.TerrainVSModifier returns false when
        // given the modifier's position, its Radius plus ModifierReach, the zone center and the
        // half side.
        modifierCopy.RemoveAll(m => !HeadlessGeometry.TerrainVSModifier(m.X, m.Z, m.Radius + ModifierReach, centerX, centerZ, half));
        // Sorting runs after filtering, so only the modifiers that are kept get compared.
        modifierCopy.Sort(ModifierDescriptor.CompareVanilla);
        _modifierView = modifierCopy.AsReadOnly();
        var tarCopy = tar != null ? new List<TarDescriptor>(tar) : new List<TarDescriptor>();
        if (tarCopy.Exists(descriptor => descriptor == null)) throw new ArgumentException("tar cannot contain null", "tar");
        // Tar regions are not filtered by position here, only ordered.
        tarCopy.Sort(TarDescriptor.CompareCanonical);
        _tarView = tarCopy.AsReadOnly();
    }

    public float CenterX { get; }
    public float CenterY { get; }
    public float CenterZ { get; }
    public int Width { get; }
    public float Scale { get; }
    public HeadlessBiome Corner0 { get; }
    public HeadlessBiome Corner1 { get; }
    public HeadlessBiome Corner2 { get; }
    public HeadlessBiome Corner3 { get; }
    public IReadOnlyList<float> VanillaBaseHeights => _vanillaBaseHeightView;
    public IReadOnlyList<ModifierDescriptor> Modifiers => _modifierView;
    public LegacyCompilerDeltas Legacy { get; }
    public IReadOnlyList<TarDescriptor> Tar => _tarView;
    public float LevelMaxDelta { get; }
    public int WorldSeed { get; }
    internal float[] CopyVanillaBaseHeights() => (float[])_vanillaBaseHeights.Clone();

    /// <summary>
    /// Rejects NaN and both infinities. ModifierDescriptor, LegacyCompilerDeltas and TarDescriptor
    /// also use it for their own checks.
    /// </summary>
    internal static bool IsFinite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
}

/// <summary>
/// An immutable modifier record. The constructor checks only that the position and float parameters
/// are finite, not their sign or range.
/// </summary>
public sealed class ModifierDescriptor
{
    public ModifierDescriptor(
        float x, float y, float z, bool playerModification, int sortOrder, long creationTime,
        float levelOffset, bool level, float levelRadius, bool smooth, float smoothRadius,
        float smoothPower, bool square,
        bool paintCleared = false, float paintRadius = 0f)
    {
        if (!HeadlessZoneInput.IsFinite(x) || !HeadlessZoneInput.IsFinite(y) || !HeadlessZoneInput.IsFinite(z))
            throw new ArgumentException("position must be finite");
        if (!HeadlessZoneInput.IsFinite(levelOffset) || !HeadlessZoneInput.IsFinite(levelRadius) ||
            !HeadlessZoneInput.IsFinite(smoothRadius) || !HeadlessZoneInput.IsFinite(smoothPower) ||
            !HeadlessZoneInput.IsFinite(paintRadius))
            throw new ArgumentException("modifier parameters must be finite");
        X = x; Y = y; Z = z; PlayerModification = playerModification;
        SortOrder = sortOrder; CreationTime = creationTime; LevelOffset = levelOffset;
        Level = level; LevelRadius = levelRadius; Smooth = smooth; SmoothRadius = smoothRadius;
        SmoothPower = smoothPower; Square = square; PaintCleared = paintCleared;
        PaintRadius = paintRadius;
    }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public bool PlayerModification { get; }
    public int SortOrder { get; }
    public long CreationTime { get; }
    public float LevelOffset { get; }
    public bool Level { get; }
    public float LevelRadius { get; }
    public bool Smooth { get; }
    public float SmoothRadius { get; }
    public float SmoothPower { get; }
    public bool Square { get; }
    public bool PaintCleared { get; }
    public float PaintRadius { get; }
    /// <summary>
    /// Computed on each read from the level, smooth and paint settings through
    /// HeadlessGeometry.ModifierRadius.
    /// </summary>
    public float Radius => HeadlessGeometry.ModifierRadius(Level, LevelRadius, Smooth, SmoothRadius, PaintCleared, PaintRadius);

    /// <summary>
    /// Orders non-player modifiers before player ones, since false sorts before true. Ties then go
    /// to ascending SortOrder, then CreationTime, then distance from the world origin. For example,
    /// two modifiers with equal flags, order and time at (1,0,0) and (0,0,2) compare by 1 &lt; 4.
    /// </summary>
    public static int CompareVanilla(ModifierDescriptor a, ModifierDescriptor b)
    {
        if (a.PlayerModification != b.PlayerModification) return a.PlayerModification.CompareTo(b.PlayerModification);
        if (a.SortOrder != b.SortOrder) return a.SortOrder.CompareTo(b.SortOrder);
        if (a.CreationTime != b.CreationTime) return a.CreationTime.CompareTo(b.CreationTime);
        // Squared distance keeps the same order as true distance for non-negative values without a
        // square root. Equal distances return 0.
        float da = a.X * a.X + a.Y * a.Y + a.Z * a.Z;
        float db = b.X * b.X + b.Y * b.Y + b.Z * b.Z;
        return da.CompareTo(db);
    }
}

/// <summary>
/// Holds two (width+1)² grids of finite level and smooth deltas, copied on construction and exposed
/// read-only.
/// </summary>
public sealed class LegacyCompilerDeltas
{
    private readonly ReadOnlyCollection<float> _levelDelta;
    private readonly ReadOnlyCollection<float> _smoothDelta;

    public LegacyCompilerDeltas(float[] levelDelta, float[] smoothDelta, int width)
    {
        if (width < 1) throw new ArgumentOutOfRangeException("width");
        // For example, width 2 requires 9 values in each array.
        int n = (width + 1) * (width + 1);
        if (levelDelta == null || levelDelta.Length != n)
            throw new ArgumentException(string.Format("levelDelta must hold ({0}+1)² values", width), "levelDelta");
        if (smoothDelta == null || smoothDelta.Length != n)
            throw new ArgumentException(string.Format("smoothDelta must hold ({0}+1)² values", width), "smoothDelta");
        // One pass checks both arrays at the same index. Either holding NaN or an infinity rejects
        // the whole object.
        for (int i = 0; i < n; i++) {
            if (!HeadlessZoneInput.IsFinite(levelDelta[i]) || !HeadlessZoneInput.IsFinite(smoothDelta[i]))
                throw new ArgumentException("legacy deltas must be finite");
        }
        Width = width;
        // Wrapping clones means later writes to the caller's arrays do not show through LevelDelta
        // or SmoothDelta.
        _levelDelta = new ReadOnlyCollection<float>((float[])levelDelta.Clone());
        _smoothDelta = new ReadOnlyCollection<float>((float[])smoothDelta.Clone());
    }

    public int Width { get; }
    public IReadOnlyList<float> LevelDelta => _levelDelta;
    public IReadOnlyList<float> SmoothDelta => _smoothDelta;
}

/// <summary>
/// A tar region with an integer rectangle [X0..X1] × [Z0..Z1] and float parameters. Width, scale
/// and maxDepth default to 0.
/// </summary>
public sealed class TarDescriptor
{
    public TarDescriptor(
        float centerX, float centerZ, int x0, int x1, int z0, int z1, float minSurfaceY,
        float width = 0f, float scale = 0f, float maxDepth = 0f)
    {
        if (!HeadlessZoneInput.IsFinite(centerX) || !HeadlessZoneInput.IsFinite(centerZ) ||
            !HeadlessZoneInput.IsFinite(minSurfaceY) || !HeadlessZoneInput.IsFinite(width) ||
            !HeadlessZoneInput.IsFinite(scale) || !HeadlessZoneInput.IsFinite(maxDepth))
            throw new ArgumentException("tar descriptor must be finite");
        // Equal bounds are allowed, so a region can be a single row, a single column or one cell.
        if (x0 > x1 || z0 > z1)
            throw new ArgumentException("tar descriptor bounds must be ordered");
        CenterX = centerX; CenterZ = centerZ;
        X0 = x0; X1 = x1; Z0 = z0; Z1 = z1;
        MinSurfaceY = minSurfaceY; Width = width; Scale = scale; MaxDepth = maxDepth;
    }

    public float CenterX { get; }
    public float CenterZ { get; }
    public int X0 { get; }
    public int X1 { get; }
    public int Z0 { get; }
    public int Z1 { get; }
    public float Width { get; }
    public float Scale { get; }
    public float MaxDepth { get; }
    public float MinSurfaceY { get; }
    /// <summary>
    /// Both ends are inclusive: X0 = 2 and X1 = 4 contain x = 2, 3 and 4.
    /// </summary>
    public bool Contains(int x, int z)
    {
        return x >= X0 && x <= X1 && z >= Z0 && z <= Z1;
    }

    /// <summary>
    /// Compares the integer bounds first, then MinSurfaceY, Width, Scale and MaxDepth, and last the
    /// center. The result is 0 only when all ten values compare equal.
    /// </summary>
    internal static int CompareCanonical(TarDescriptor a, TarDescriptor b)
    {
        int compare = a.X0.CompareTo(b.X0); if (compare != 0) return compare;
        compare = a.X1.CompareTo(b.X1); if (compare != 0) return compare;
        compare = a.Z0.CompareTo(b.Z0); if (compare != 0) return compare;
        compare = a.Z1.CompareTo(b.Z1); if (compare != 0) return compare;
        compare = a.MinSurfaceY.CompareTo(b.MinSurfaceY); if (compare != 0) return compare;
        compare = a.Width.CompareTo(b.Width); if (compare != 0) return compare;
        compare = a.Scale.CompareTo(b.Scale); if (compare != 0) return compare;
        compare = a.MaxDepth.CompareTo(b.MaxDepth); if (compare != 0) return compare;
        compare = a.CenterX.CompareTo(b.CenterX); return compare != 0 ? compare : a.CenterZ.CompareTo(b.CenterZ);
    }
}
}
